using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Pump Flow Port info is gives information about the pump
    /// </summary>
    public class PumpFlowPortInfo
    {
        /// <summary>
        /// true for simulation pumps
        /// </summary>
        public bool SimulationPump { get; set; }

        /// <summary>
        /// 1 for analytical, 2 for analytical capillary, 3 for micro pump
        ///
        /// </summary>
        ///
        public int PumpCategory { get; set; }

        /// <summary>
        /// The type of the PumpFlowPort implementation 
        /// IC: 1 for Smart, 2 for Micro and 3 for Mini
        /// </summary>
        ///
        public int PumpFlowPortType { get; set; }

        /// <summary>
        /// Construct the class with the appropriate values
        /// </summary>
        /// <param name="simulationPump">is it a simulation pump? true or false</param>
        /// <param name="pumpCategory">1 for analytical, 2 for analytical capillary, 3 for micro/mini pump</param>
        public PumpFlowPortInfo(bool simulationPump, int pumpCategory)
        {
            // PumpFlowPortType is not set here and stays 0 until assigned.
            SimulationPump = simulationPump;
            PumpCategory = pumpCategory;
        }
    }

    /// <summary>
    /// The static interface helper class
    /// </summary>
    public static class PumpFlowPortProviderHelper
    {
        /// <summary>
        /// Shared code behind OnGetPumpFlowPortType from any Pump FlowPortProvider which is the PortUser
        /// </summary>
        /// <returns>1, the pump flow port type of analytical pumps</returns>
        public static int OnGetPumpFlowPortType()
        {
            return 1;
        }

        /// <summary>
        /// Shared code behind OnIsSharable, a pump flow port s not sharable, so always return false
        /// </summary>
        /// <returns>false</returns>
        public static bool OnIsShareable() => false;

        // Call these code when you need them
        /// <summary>
        /// Shared code behind DoTasksAfterConnect from any Pump FlowPortProvider which is the PortUser
        /// </summary>
        /// <param name="pumpFlowPortProvider"></param>
        public static void DoTasksAfterConnect(IPumpFlowPort_Provider pumpFlowPortProvider)
        {
            // A null provider is ignored and no message is fired.
            pumpFlowPortProvider?.FirePumpMessage(PumpFlowPort_MessageEN.pport_message_source_connect);
        }
        /// <summary>
        /// Shared code behind DoTasksBeforeDisconnect from any Pump FlowPortProvider which is the PortUser
        /// </summary>
        /// <param name="pumpFlowPortProvider"></param>
        public static void DoTasksBeforeDisconnect(IPumpFlowPort_Provider pumpFlowPortProvider)
        {
            pumpFlowPortProvider?.FirePumpMessage(PumpFlowPort_MessageEN.pport_message_source_disconnect);
        }
    }
    
    /// <summary>
    /// The static interface helper class
    /// </summary>
    public static class PumpFlowPortUserHelper
    {
        /// <summary>
        /// Precision of flow in this implementation is 4 decimal places always
        /// </summary>
        public static readonly int FlowPrecision = 4;

        /// <summary>
        /// Allocate the pump flow port user
        /// </summary>
        /// <param name="ddk">The DDK making the call from</param>
        /// <param name="driver">driver implemented from IPortUsingDriver</param>
        /// <param name="pumpFlowPortLink"></param>
        /// <returns>an IPumpFlowPort_User object returned when configuring via CfgPumpFlowPortUser. Null if within Simulation at Pump Level (StandAlone).</returns>
        public static IPumpFlowPort_User InitPumpFlowPortUser(IDDK ddk, IPortUsingDriver driver, string pumpFlowPortLink)
        {
            IPumpFlowPort_User retPumpFlowPortUser = null;

            // Without a link, null is returned before ddk and driver are checked. Null arguments
            // are rejected only when a link is present.
            if (HasPumpFlowPortLink(pumpFlowPortLink))
            {
                if (ddk == null)
                {
                    throw new ArgumentNullException("ddk");
                }
                if (driver == null)
                {
                    throw new ArgumentNullException("driver", "You driver must implement IPortUsingDriver");
                }

                // The cast yields null, rather than throwing, when the allocated port is not an
                // IPumpFlowPort_User.
                retPumpFlowPortUser = ddk.AllocatePort(driver, PortTypes.chPORT_TYPE_PUMP_FLOWPATH, pumpFlowPortLink) as IPumpFlowPort_User;
            }

            return retPumpFlowPortUser;
        }

        /// <summary>
        /// is this pump flow port link, valid?
        /// </summary>
        /// <param name="link"></param>
        /// <returns></returns>
        public static bool HasPumpFlowPortLink(string link)
        {
            // A link counts as absent when it is null or empty, or when its first and last
            // characters equal the first and last characters of SharedHelper.NoLinkFormat. Only
            // those two characters are compared.
            return !string.IsNullOrEmpty(link) && !(link[0] == SharedHelper.NoLinkFormat[0] && link[link.Length - 1] == SharedHelper.NoLinkFormat[SharedHelper.NoLinkFormat.Length - 1]);
        }

        /// <summary>
        /// Add a device that uses the pump flow path if ws not already in the list
        /// </summary>
        /// <param name="list">the list of devices inqestion</param>
        /// <param name="addedDevice">device that should be added if it's not already there</param>
        public static void AddPumpFlowPortUserDevice(IList<IIcPumpFlowPortUser> list, IIcPumpFlowPortUser addedDevice)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            // Comparison is by reference. A null device or one already in the list is skipped.
            if (addedDevice != null && !list.Any((IIcPumpFlowPortUser device) => (device == addedDevice)))
            {
                list.Add(addedDevice);
                // Runs only for a newly added device, after it is in the list, so each device is
                // initialized once per list. If initialization throws, the device stays listed.
                addedDevice.InitPumpFlowPortUser();
            }
        }
    }
}
