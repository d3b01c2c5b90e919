/*
 * Holds the display settings for one detector channel: signal and delta ranges, digit counts and
 * the physical quantity. The constructor picks the set of constants that matches the channel's
 * config node. The one-argument constructor builds the noise/drift parameters for the same node
 * and then chains to the two-argument constructor. The two-argument constructor fills the signal
 * and delta fields and stores the noise/drift parameters it is given. ChannelParameters is not
 * assigned by either constructor.
 */
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	public class DetectorChannelData
	{

		public double SignalMin { get; set; }
		public double SignalMax { get; set; }
		public int    SignalDigits { get; set; }
		public int    SignalFactorDigits { get; set; }
		public string PhysicalQuantity { get; set; }
		public double DeltaMin { get; set; }
		public double DeltaMax { get; set; }
		public int    DeltaDigits { get; set; }
		public NoiseDriftParameters NoiseDriftParameters { get; set; }
		public ChannelParameters    ChannelParameters { get; set; }

		/// <summary>
		/// Builds the noise/drift parameters from the same node, so both sets of defaults come from
		/// the same detector family.
		/// </summary>
		public DetectorChannelData(ConfigNode configNode) : this (configNode, new NoiseDriftParameters(configNode))
		{

		}

		/// <summary>
		/// Lets a caller supply its own noise/drift parameters while the signal and delta defaults
		/// still follow configNode.
		/// </summary>
		public DetectorChannelData(ConfigNode configNode, NoiseDriftParameters noiseDriftParameters)
		{
			SetDefaultValues(configNode);
			NoiseDriftParameters = noiseDriftParameters;
		}

		private void SetDefaultValues(ConfigNode configNode)
		{
			// Main and total nodes share one constant set, and so do both numbered detectors of a
			// family. A node with no case leaves the numeric fields at 0 and PhysicalQuantity
			// null.
			switch (configNode)
			{
				case ConfigNode.CD1Main:
				case ConfigNode.CD1Total:
				case ConfigNode.CD2Main:
				case ConfigNode.CD2Total:
					SignalMin          = CDConstants.CDSignalMin;
					SignalMax          = CDConstants.CDSignalMax;
					SignalDigits       = CDConstants.CDSignalDigits;
					SignalFactorDigits = CDConstants.CDSignalFactorDigits;
					PhysicalQuantity   = CDConstants.CDPhysicalQuantity;
					DeltaMin           = CDConstants.CDDeltaMin;
					DeltaMax           = CDConstants.CDDeltaMax;
					DeltaDigits        = CDConstants.CDDeltaDigits;
					break;
				case ConfigNode.QD1Main:
				case ConfigNode.QD1Total:
					SignalMin          = QDConstants.QDSignalMin;
					SignalMax          = QDConstants.QDSignalMax;
					SignalDigits       = QDConstants.QDSignalDigits;
					SignalFactorDigits = QDConstants.QDSignalFactorDigits;
					PhysicalQuantity   = QDConstants.QDPhysicalQuantity;
					DeltaMin           = QDConstants.QDDeltaMin;
					DeltaMax           = QDConstants.QDDeltaMax;
					DeltaDigits        = QDConstants.QDDeltaDigits;
					break;
				case ConfigNode.ED1DCAmpMain:
				case ConfigNode.ED1DCAmpTotal:
				case ConfigNode.ED1IntAmpMain:
				case ConfigNode.ED1IntAmpTotal:
				case ConfigNode.ED2DCAmpMain:
				case ConfigNode.ED2DCAmpTotal:
				case ConfigNode.ED2IntAmpMain:
				case ConfigNode.ED2IntAmpTotal:
					SignalMin          = EDConstants.EDSignalMin;
					SignalMax          = EDConstants.EDSignalMax;
					SignalDigits       = EDConstants.EDSignalDigits;
					SignalFactorDigits = EDConstants.EDSignalFactorDigits;
					PhysicalQuantity   = EDConstants.EDPhysicalQuantity;
					DeltaMin           = EDConstants.EDDeltaMin;
					DeltaMax           = EDConstants.EDDeltaMax;
					DeltaDigits        = EDConstants.EDDeltaDigits;
					break;
			}
		}

	}
}
