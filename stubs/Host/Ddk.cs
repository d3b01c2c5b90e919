// Stand-in for the host's driver kit (Mivotor.Chromeleon.DDK): the factory handed to drivers, ports
// between drivers and the configuration-time exchange, declared as the drivers use them.
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK
{
	public enum InstrumentID
	{
	}

	public enum PortTypes
	{
		Flow,
		chPORT_TYPE_PUMP_FLOWPATH,
		/// <summary>The input port of a driver's digital input (a TTL input or an inject valve).</summary>
		Input,
	}

	/// <summary>
	/// Pump-flow port messages. Drivers fire the pport_message_* values and receive the others as
	/// int (two naming families of the received messages are in use).
	/// </summary>
	public enum PumpFlowPort_MessageEN
	{
		pport_message_source_connect,
		pport_message_source_disconnect,
		eservRelease,
		et_Normal,
		et_PrimeEnd,
		et_Disconnect,
		et_Down,
		et_Flow0,
		et_Prime,
		et_Purge,
		et_PurgeEnd,
		PumpFlowPort_ConnectDone,
		PumpFlowPort_Ready,
		PumpFlowPort_Refresh,
		PumpFlowPort_Disconnect,
		PumpFlowPort_Error,
		PumpFlowPort_StateOff,
		PumpFlowPort_Prime,
	}

	/// <summary>Factory the host hands to a driver for its devices, channels and value types.</summary>
	public interface IDDK
	{
		IDevice CreateDevice(string name, string helpText);
		IChannel CreateChannel(string name, string helpText, ITypeDouble signalType);
		ITypeInt CreateInt(int minimum, int maximum);
		ITypeDouble CreateDouble(double minimum, double maximum, int digits);
		ITypeString CreateString(int length);
		string GetInstrumentName(InstrumentID instrumentId);
		/// <summary>Links the driver to the port named by link ("driver\port").</summary>
		IPort AllocatePort(IPortUsingDriver driver, PortTypes portType, string link);
	}

	public interface IPort
	{
	}

	/// <summary>Implemented by a driver that allocates ports.</summary>
	public interface IPortUsingDriver
	{
	}

	public delegate void PortEventHandlerI(IPort port, int value);
	public delegate void PortEventHandlerF(IPort port, float value);
	public delegate void PortEventHandlerRCF(IPort port, IRunContext runContext, float value);

	/// <summary>Detector side of the pump-flow port: flow rate and pump messages.</summary>
	public interface IPumpFlowPort_User : IPort
	{
		float GetFlowRate();
		string GetPumpDeviceName();
		bool IsVirtualMode();
		bool IsCapillaryPumpType();
		event PortEventHandlerI OnPumpMessage;
		event PortEventHandlerF OnSetFlowRate;
		event PortEventHandlerRCF PreflightOnSetFlowRate;
	}

	public interface IPumpFlowPort_Provider : IPort
	{
		void FirePumpMessage(PumpFlowPort_MessageEN message);
	}

	/// <summary>Publishes a digital input state.</summary>
	public interface IInputPort_Provider : IPort
	{
		void Update(bool state);
	}

	/// <summary>Text request/response with the driver at configuration time.</summary>
	public interface IConfigSendReceive
	{
		void SendReceive(string request, out string response);
	}

	public interface IConfigDriverExchange
	{
		/// <summary>portNames: &lt;PortNames&gt;&lt;Driver name=..&gt;&lt;Port name=../&gt;&lt;/Driver&gt;&lt;/PortNames&gt;</summary>
		void GetPortNames(PortTypes portType, out string portNames);
		void FilterSuitablePorts(string portNames, ref string suitablePorts, int unitSet);
	}
}
