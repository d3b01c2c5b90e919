/*
 * Holds the noise and drift ranges, digit counts and default limits for a detector channel. The
 * constructor fills them from the CD, QD or ED constants that match the config node.
 * DetectorChannelData builds one of these from the same node when the caller supplies none, so its
 * signal defaults and these values come from the same family. The setters are public, so callers
 * can change the limits after construction.
 */
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	public class NoiseDriftParameters
	{
		public double DriftMin { get; set; }
		public double DriftMax { get; set; }
		public int DriftDigits { get; set; }
		public double DefaultDriftLimit { get; set; }
		public double NoiseMin { get; set; }
		public double NoiseMax { get; set; }
		public int NoiseDigits { get; set; }
		public double DefaultNoiseLimit { get; set; }

		/// <summary>
		/// Uses the same grouping of nodes into families as DetectorChannelData.SetDefaultValues,
		/// so a channel built from one node gets consistent defaults.
		/// </summary>
		public NoiseDriftParameters(ConfigNode configNode)
		{
			// In each case all eight properties are set from one constant class. Main and total
			// variants, and both numbered detectors of a family, share values. A node with no case
			// leaves every value at zero.
			switch (configNode)
			{
				case ConfigNode.CD1Main:
				case ConfigNode.CD1Total:
				case ConfigNode.CD2Main:
				case ConfigNode.CD2Total:
					DriftMin          = CDConstants.CDDriftMin;
					DriftMax          = CDConstants.CDDriftMax;
					DefaultDriftLimit = CDConstants.CDDefaultDriftLimit;
					DriftDigits       = CDConstants.CDDriftDigits;
					NoiseMin          = CDConstants.CDNoiseMin;
					NoiseMax          = CDConstants.CDNoiseMax;
					DefaultNoiseLimit = CDConstants.CDDefaultNoiseLimit;
					NoiseDigits       = CDConstants.CDNoiseDigits;
					break;
				case ConfigNode.QD1Main:
				case ConfigNode.QD1Total:
					DriftMin          = QDConstants.QDDriftMin;
					DriftMax          = QDConstants.QDDriftMax;
					DefaultDriftLimit = QDConstants.QDDefaultDriftLimit;
					DriftDigits       = QDConstants.QDDriftDigits;
					NoiseMin          = QDConstants.QDNoiseMin;
					NoiseMax          = QDConstants.QDNoiseMax;
					DefaultNoiseLimit = QDConstants.QDDefaultNoiseLimit;
					NoiseDigits       = QDConstants.QDNoiseDigits;
					break;
				case ConfigNode.ED1DCAmpMain:
				case ConfigNode.ED1DCAmpTotal:
				case ConfigNode.ED1IntAmpMain:
				case ConfigNode.ED1IntAmpTotal:
				case ConfigNode.ED2DCAmpMain:
				case ConfigNode.ED2DCAmpTotal:
				case ConfigNode.ED2IntAmpMain:
				case ConfigNode.ED2IntAmpTotal:
					DriftMin          =  EDConstants.EDDriftMin;
					DriftMax          = EDConstants.EDDriftMax;
					DefaultDriftLimit = EDConstants.EDDefaultDriftLimit;
					DriftDigits       = EDConstants.EDDriftDigits;
					NoiseMin          = EDConstants.EDNoiseMin;
					NoiseMax          = EDConstants.EDNoiseMax;
					DefaultNoiseLimit = EDConstants.EDDefaultNoiseLimit;
					NoiseDigits       = EDConstants.EDNoiseDigits;
					break;
			}
		}
	}
}
