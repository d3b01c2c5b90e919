// Stand-in for the host's ion-chromatography device notifications (Mivotor.Chromeleon.Devices.IC),
// declared as the drivers use them.
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.Devices.IC
{
	public delegate void FlowRateChanged(float newFlowRate);
	public delegate void PumpModeChanged(PumpMode newMode);

	/// <summary>Pump notifications as Common detectors receive them.</summary>
	public interface IPumpFlow
	{
		event FlowRateChanged FlowRateChange;
		event PumpModeChanged PumpModeChange;
	}
}
