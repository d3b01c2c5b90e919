using System.Collections.Generic;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Symbol names, limits and channel defaults shared by all detectors.
    /// </summary>
    public static class DetectorConstants
    {
        /// <summary>
        /// Values of the DataPolarity property: 0 positive, 1 negative (inverted signal).
        /// </summary>
        public enum DataPolarityOptions
        {
            Positive,
            Negative
        }

        #region Symbol names

        public static readonly string Autozero = "Autozero";
        public static readonly string BoardType = "BoardType";
        public static readonly string CellControl = "CellControl";
        public static readonly string CellControlService = "CellControlService";
        public static readonly string CellStatus = "CellStatus";
        public static readonly string CellType = "CellType";
        public static readonly string DataCollectionRate = "DataCollectionRate";
        public static readonly string DataPolarity = "DataPolarity";
        public static readonly string FlowRate = "FlowRate";
        public static readonly string HeadAmpStatus = "HeadAmpStatus";
        public static readonly string Location = "Location";
        public static readonly string ModuleDataCollectionRate = "ModuleDataCollectionRate";
        public static readonly string QdReady = "QdReady";
        public static readonly string ReadyForAcq = "ReadyForAcq";
        public static readonly string RiseTime = "RiseTime";

        /// <summary>
        /// HelpId resource name of the detector channels.
        /// </summary>
        public static readonly string DetectorChannelHelpId = "DetectorChannel";

        /// <summary>
        /// Name prefixes of the two ED detectors; the default analog-out name is the prefix plus
        /// "_Analog_Out".
        /// </summary>
        public static readonly string ED1Prefix = "ED_1";
        public static readonly string ED2Prefix = "ED_2";

        #endregion

        #region Units and limits

        public static readonly string DefaultCDUnit = "µS";

        /// <summary>
        /// Default channel units: ED current (DCAmp) and charge (IntAmp), QD cell current.
        /// </summary>
        private static readonly string s_DCAmpUnit = "nA";
        private static readonly string s_IntAmpUnit = "nC";
        private static readonly string s_QDUnit = "µA";

        /// <summary>
        /// Unit of a data collection rate offered as fixed (legal) values.
        /// </summary>
        public static readonly string DefaultHertz = "Hz";
        public static readonly int s_DefaultDataCollectionRateDigits = 1;

        /// <summary>
        /// Rise time in seconds.
        /// </summary>
        public static readonly double RiseTimeMin = 0.0;
        public static readonly double RiseTimeMax = 10.0;
        public static readonly int RiseTimeDigits = 1;
        public static readonly double RiseTimeDefault = 0.5;

        /// <summary>
        /// Pump flow in ml/min; the digits match PumpFlowPortUserHelper.FlowPrecision.
        /// </summary>
        public static readonly double FlowRateMax = 10.0;
        public static readonly int FlowRateDigits = 4;

        #endregion

        #region Audit levels

        /// <summary>
        /// Commanded and measured values (cell status, current).
        /// </summary>
        public static readonly AuditLevel PropertyAuditLevel = unchecked((AuditLevel)(-16));

        /// <summary>
        /// Status values read from the module (board type, cell type, head amp status).
        /// </summary>
        public static readonly AuditLevel DefaultPropertyAuditLevel = unchecked((AuditLevel)(-48));

        #endregion

        #region Channels

        /// <summary>
        /// Channel defaults (name, unit, factor) per channel node, used when the configuration
        /// holds no value. A node without an entry gets no channel.
        /// </summary>
        public static readonly IDictionary<ConfigNode, ChannelParameters> ChannelsDefault =
            new Dictionary<ConfigNode, ChannelParameters>
            {
                { ConfigNode.CD1Main, new ChannelParameters("CD_1", DefaultCDUnit, 1.0f) },
                { ConfigNode.CD1Total, new ChannelParameters("CD_1_Total", DefaultCDUnit, 1.0f) },
                { ConfigNode.CD2Main, new ChannelParameters("CD_2", DefaultCDUnit, 1.0f) },
                { ConfigNode.CD2Total, new ChannelParameters("CD_2_Total", DefaultCDUnit, 1.0f) },
                { ConfigNode.ED1DCAmpMain, new ChannelParameters(ED1Prefix + "_DCAmp", s_DCAmpUnit, 1.0f) },
                { ConfigNode.ED1DCAmpTotal, new ChannelParameters(ED1Prefix + "_DCAmp_Total", s_DCAmpUnit, 1.0f) },
                { ConfigNode.ED1IntAmpMain, new ChannelParameters(ED1Prefix + "_IntAmp", s_IntAmpUnit, 1.0f) },
                { ConfigNode.ED1IntAmpTotal, new ChannelParameters(ED1Prefix + "_IntAmp_Total", s_IntAmpUnit, 1.0f) },
                { ConfigNode.ED2DCAmpMain, new ChannelParameters(ED2Prefix + "_DCAmp", s_DCAmpUnit, 1.0f) },
                { ConfigNode.ED2DCAmpTotal, new ChannelParameters(ED2Prefix + "_DCAmp_Total", s_DCAmpUnit, 1.0f) },
                { ConfigNode.ED2IntAmpMain, new ChannelParameters(ED2Prefix + "_IntAmp", s_IntAmpUnit, 1.0f) },
                { ConfigNode.ED2IntAmpTotal, new ChannelParameters(ED2Prefix + "_IntAmp_Total", s_IntAmpUnit, 1.0f) },
                { ConfigNode.QD1Main, new ChannelParameters("QD_1", s_QDUnit, 1.0f) },
                { ConfigNode.QD1Total, new ChannelParameters("QD_1_Total", s_QDUnit, 1.0f) },
            };

        /// <summary>
        /// Channel nodes of each detector node, in the order of the configuration dialog's signal
        /// list. The first entry is the main channel.
        /// </summary>
        public static readonly IDictionary<ConfigNode, IList<ConfigNode>> DetectorConfigNodes =
            new Dictionary<ConfigNode, IList<ConfigNode>>
            {
                { ConfigNode.CD, new List<ConfigNode> { ConfigNode.CD1Main, ConfigNode.CD1Total } },
                { ConfigNode.CD2, new List<ConfigNode> { ConfigNode.CD2Main, ConfigNode.CD2Total } },
                { ConfigNode.ED, new List<ConfigNode> { ConfigNode.ED1DCAmpMain, ConfigNode.ED1DCAmpTotal,
                                                        ConfigNode.ED1IntAmpMain, ConfigNode.ED1IntAmpTotal } },
                { ConfigNode.ED2, new List<ConfigNode> { ConfigNode.ED2DCAmpMain, ConfigNode.ED2DCAmpTotal,
                                                         ConfigNode.ED2IntAmpMain, ConfigNode.ED2IntAmpTotal } },
                { ConfigNode.QD, new List<ConfigNode> { ConfigNode.QD1Main, ConfigNode.QD1Total } },
            };

        #endregion
    }
}
