// Stand-in for the host's pump-flow port between a pump driver and detector drivers: the detector
// side (IPumpFlowPort_User) reads the flow and receives pump messages; the pump side
// (IPumpFlowPort_Provider), the host program or a test fires messages and sets the flow. The host's
// input port of a driver's digital input keeps its state and prints each change.
using System;
using Mivotor.Chromeleon.DDK;

namespace Mivotor.Chromeleon.HostStub
{
	public class PumpFlowPort : IPumpFlowPort_User, IPumpFlowPort_Provider
	{
		/// <param name="link">"driver\port"; the pump device name is the port part.</param>
		public PumpFlowPort(string link)
		{
			PumpDeviceName = link.Substring(link.LastIndexOf('\\') + 1);
		}

		public string PumpDeviceName { get; set; }
		public float FlowRate { get; private set; }
		public bool VirtualMode { get; set; }
		public bool CapillaryPumpType { get; set; }

		public event PortEventHandlerI OnPumpMessage;
		public event PortEventHandlerF OnSetFlowRate;
		public event PortEventHandlerRCF PreflightOnSetFlowRate;

		public float GetFlowRate()
		{
			return FlowRate;
		}

		public string GetPumpDeviceName()
		{
			return PumpDeviceName;
		}

		public bool IsVirtualMode()
		{
			return VirtualMode;
		}

		public bool IsCapillaryPumpType()
		{
			return CapillaryPumpType;
		}

		/// <summary>Pump side: tells the detectors on this port of a pump event.</summary>
		public void FirePumpMessage(PumpFlowPort_MessageEN message)
		{
			OnPumpMessage?.Invoke(this, (int)message);
		}

		/// <summary>Pump side: the flow is set to flowRate (raises OnSetFlowRate).</summary>
		public void SetFlowRate(float flowRate)
		{
			FlowRate = flowRate;
			OnSetFlowRate?.Invoke(this, flowRate);
		}
	}

	public class InputPort : IInputPort_Provider
	{
		public InputPort(string link)
		{
			Link = link;
		}

		public string Link { get; }

		/// <summary>The last state the driver reported, or null before the first.</summary>
		public bool? State { get; private set; }

		public void Update(bool state)
		{
			if (State != state)
			{
				State = state;
				Console.Out.WriteLine("[input port] " + Link + ": " + (state ? "on" : "off"));
			}
		}
	}
}
