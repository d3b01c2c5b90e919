using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Builds and tears down the ICommunication used by a driver, over either a real serial port or
    /// the Emulator.
    /// </summary>
    public static class SerialPortHelper
    {
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Comments added.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "If DataAcquisition is not availbale then parameters will be default.")]
        //Boolean return value is to confirm for user whether real/virtual communication
        public static bool CreateRealCommunication(ICommunicationContext communicationContext, ref ICommunication communication,
                    SerialPortParameters parameters, ref bool previousRealCommunicationExisted)
        {
            // Any existing communication is disposed first, releasing its port before a new one is
            // opened, possibly on the same port name.
            CloseCommunication(ref communication, ref previousRealCommunicationExisted);

            //Create a new driver interface implementation using given data provider as a parameter.
            IDataProvider dataProvider = new SerialPortDataProvider(parameters);

            communication = new SerialPortCommunication(communicationContext, dataProvider);

            bool result = communication.Open();

            //If it is not  successfully opened, close it and go back to simulated mode
            if (!result)
            {
                // After a failed open, communication ends up null rather than holding an unopened
                // object.
                CloseCommunication(ref communication, ref previousRealCommunicationExisted);
            }

            //Return result of the open, so use can be advised if using simulated mode
            return result;
        }

        public static void CreateVirtualCommunication(ICommunicationContext communicationContext, IEnumerable<ISymbolGroup> symbolGroups, ref ICommunication communication,
            ref bool previousRealCommunicationExisted)
        {
            CloseCommunication(ref communication, ref previousRealCommunicationExisted);

            //Create a new driver interface implementation using simulator as a data provider.
            IDataProvider dataProvider = new Emulator(symbolGroups);
            // The Emulator is built from symbolGroups and stands in for the serial port; the
            // result of Open is not checked here.
            communication = new SerialPortCommunication(communicationContext, dataProvider);
            communication.Open();

            previousRealCommunicationExisted = false;
        }

        /// <summary>
        /// Does nothing when communication is already null, and the flag is then left unchanged.
        /// </summary>
        public static void CloseCommunication(ref ICommunication communication, ref bool previousRealCommunicationExisted)
        {
            if (communication != null)
            {
                communication.Dispose();
                communication = null;

                previousRealCommunicationExisted = false;
            }
        }
    }
}
