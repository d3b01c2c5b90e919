/*
 * Holds the ranges, digit counts and physical quantity for a detector channel's signal, noise,
 * drift and delta values. They are picked from constants according to the detector family of the
 * config node: the CD, QD or ED nodes. DetectorChannel reads these when it creates its signal
 * type, its channel and its noise/drift calculator. The second constructor also attaches the
 * ChannelParameters that DetectorChannel needs for the name, unit and factor.
 */
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public class DetectorChannelData
    {
        /// <summary>
        /// Limits and digits for the channel's signal data type.
        /// </summary>
        public double SignalMin { get; set; }
        public double SignalMax { get; set; }
        public int SignalDigits { get; set; }
        public int SignalFactorDigits { get; set; }
        public string PhysicalQuantity { get; set; }

        /// <summary>
        /// Limits, digits and default limit passed to the channel's noise/drift calculator.
        /// </summary>
        public double DriftMin { get; set; }
        public double DriftMax { get; set; }
        public int DriftDigits { get; set; }
        public double DefaultDriftLimit { get; set; }

        public double NoiseMin { get; set; }
        public double NoiseMax { get; set; }
        public int NoiseDigits { get; set; }
        public double DefaultNoiseLimit { get; set; }

        public double DeltaMin { get; set; }
        public double DeltaMax { get; set; }
        public int DeltaDigits { get; set; }

        /// <summary>
        /// Null after the one-argument constructor; the DetectorChannel constructor that takes this
        /// data rejects it in that case.
        /// </summary>
        public ChannelParameters ChannelParameters { get; set; }

        /// <summary>
        /// A node outside the three families matches no case, so all numbers stay zero and
        /// PhysicalQuantity stays null.
        /// </summary>
        public DetectorChannelData(ConfigNode configNode)
        {
            switch (configNode)
            {
                // The main and total nodes of both CD channels share one set of values.
                case ConfigNode.CD1Main:
                case ConfigNode.CD1Total:
                case ConfigNode.CD2Main:
                case ConfigNode.CD2Total:
                    SignalMin = CDConstants.CDSignalMin;
                    SignalMax = CDConstants.CDSignalMax;
                    SignalDigits = CDConstants.CDSignalDigits;
                    SignalFactorDigits = CDConstants.CDSignalFactorDigits;
                    PhysicalQuantity = CDConstants.CDPhysicalQuantity;

                    DeltaMin = CDConstants.CDDeltaMin;
                    DeltaMax = CDConstants.CDDeltaMax;
                    DeltaDigits = CDConstants.CDDeltaDigits;

                    DriftMin = CDConstants.CDDriftMin;
                    DriftMax = CDConstants.CDDriftMax;
                    DefaultDriftLimit = CDConstants.CDDefaultDriftLimit;
                    DriftDigits = CDConstants.CDDriftDigits;

                    NoiseMin = CDConstants.CDNoiseMin;
                    NoiseMax = CDConstants.CDNoiseMax;
                    DefaultNoiseLimit = CDConstants.CDDefaultNoiseLimit;
                    NoiseDigits = CDConstants.CDNoiseDigits;
                    break;
                // Only the first QD channel's nodes are listed here.
                case ConfigNode.QD1Main:
                case ConfigNode.QD1Total:
                    SignalMin = QDConstants.QDSignalMin;
                    SignalMax = QDConstants.QDSignalMax;
                    SignalDigits = QDConstants.QDSignalDigits;
                    SignalFactorDigits = QDConstants.QDSignalFactorDigits;
                    PhysicalQuantity = QDConstants.QDPhysicalQuantity;

                    DeltaMin = QDConstants.QDDeltaMin;
                    DeltaMax = QDConstants.QDDeltaMax;
                    DeltaDigits = QDConstants.QDDeltaDigits;

                    DriftMin = QDConstants.QDDriftMin;
                    DriftMax = QDConstants.QDDriftMax;
                    DefaultDriftLimit = QDConstants.QDDefaultDriftLimit;
                    DriftDigits = QDConstants.QDDriftDigits;

                    NoiseMin = QDConstants.QDNoiseMin;
                    NoiseMax = QDConstants.QDNoiseMax;
                    DefaultNoiseLimit = QDConstants.QDDefaultNoiseLimit;
                    NoiseDigits = QDConstants.QDNoiseDigits;
                    break;
                // DC and integrated amperometry nodes of both ED channels share the same ranges;
                // the mode shows only in the DeviceType name that DetectorChannel sets.
                case ConfigNode.ED1DCAmpMain:
                case ConfigNode.ED1DCAmpTotal:
                case ConfigNode.ED1IntAmpMain:
                case ConfigNode.ED1IntAmpTotal:
                case ConfigNode.ED2DCAmpMain:
                case ConfigNode.ED2DCAmpTotal:
                case ConfigNode.ED2IntAmpMain:
                case ConfigNode.ED2IntAmpTotal:
                    SignalMin = EDConstants.EDSignalMin;
                    SignalMax = EDConstants.EDSignalMax;
                    SignalDigits = EDConstants.EDSignalDigits;
                    SignalFactorDigits = EDConstants.EDSignalFactorDigits;
                    PhysicalQuantity = EDConstants.EDPhysicalQuantity;

                    DeltaMin = EDConstants.EDDeltaMin;
                    DeltaMax = EDConstants.EDDeltaMax;
                    DeltaDigits = EDConstants.EDDeltaDigits;

                    DriftMin = EDConstants.EDDriftMin;
                    DriftMax = EDConstants.EDDriftMax;
                    DefaultDriftLimit = EDConstants.EDDefaultDriftLimit;
                    DriftDigits = EDConstants.EDDriftDigits;

                    NoiseMin = EDConstants.EDNoiseMin;
                    NoiseMax = EDConstants.EDNoiseMax;
                    DefaultNoiseLimit = EDConstants.EDDefaultNoiseLimit;
                    NoiseDigits = EDConstants.EDNoiseDigits;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs the range selection first, then sets the parameters.
        /// </summary>
        public DetectorChannelData(ConfigNode configNode, ChannelParameters channelParameters)
            : this(configNode)
        {
            ChannelParameters = channelParameters;
        }
    }
}
