using System.Collections.Generic;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Symbol names and limits of the QD detector. Signals are cell currents in µA.
    /// </summary>
    public static class QDConstants
    {
        /// <summary>
        /// Values of the QdReady and ReadyForAcq properties.
        /// </summary>
        public enum QdReady
        {
            Unready,
            Ready
        }

        /// <summary>
        /// Values of the Location property; the configured location is compared with the names.
        /// </summary>
        public enum Location
        {
            Left,
            Right
        }

        /// <summary>
        /// Values of the BoardType property: board 1 has the fine and coarse ranges, board 2 four
        /// ranges (see QDCalibration).
        /// </summary>
        public enum QdBoardType
        {
            None = 0,
            TwoRanges = 1,
            FourRanges = 2
        }

        /// <summary>
        /// Cell control values of the Integrion QD. Off and On have the values of the
        /// QDCellControlOptions entries.
        /// </summary>
        public enum IntegrionQdCellControls
        {
            Off,
            On,
            CouldNotRead
        }

        #region Symbol names

        public static readonly string CellOff = "Off";
        public static readonly string CellOn = "On";

        /// <summary>
        /// Cell control named values; a value is the index of its name.
        /// </summary>
        public static readonly IList<string> QDCellControlOptions = new List<string> { CellOff, CellOn };

        public static readonly string Current = "Current";
        public static readonly string TotalCurrent = "TotalCurrent";
        public static readonly string Voltage = "Voltage";
        public static readonly string AppliedVoltage = "AppliedVoltage";
        public static readonly string CellRunningHours = "CellRunningHours";
        public static readonly string CellActivationDate = "CellActivationDate";
        public static readonly string CellInstalled = "CellInstalled";
        public static readonly string SetCellSerialNo = "SetCellSerialNo";
        public static readonly string SetPreAmpSerNum = "SetPreAmpSerNum";

        #endregion

        #region Audit levels

        /// <summary>
        /// Commanded values (cell control, voltage).
        /// </summary>
        public static readonly AuditLevel DefaultPropertyAuditLevel = unchecked((AuditLevel)(-16));

        /// <summary>
        /// Values read often that are not stored (running hours, applied voltage).
        /// </summary>
        public static readonly AuditLevel AuditLevelNoStorage = unchecked((AuditLevel)(-64));

        #endregion

        #region Channel limits

        public static readonly double QDSignalMin = -1000.0;
        public static readonly double QDSignalMax = 1000.0;
        public static readonly int QDSignalDigits = 4;
        public static readonly int QDSignalFactorDigits = 3;
        public static readonly string QDPhysicalQuantity = "Current";

        /// <summary>
        /// Raw signals are multiplied by this and stored as whole numbers, which keeps
        /// QDSignalDigits decimals.
        /// </summary>
        public static readonly float QDUnitConversionFactor = 10000f;

        /// <summary>
        /// A delta spans at most the whole signal range.
        /// </summary>
        public static readonly double QDDeltaMin = -2000.0;
        public static readonly double QDDeltaMax = 2000.0;
        public static readonly int QDDeltaDigits = 4;

        public static readonly double QDDriftMin = 0.0;
        public static readonly double QDDriftMax = 1000.0;
        public static readonly int QDDriftDigits = 4;
        public static readonly double QDDefaultDriftLimit = 0.01;

        public static readonly double QDNoiseMin = 0.0;
        public static readonly double QDNoiseMax = 100.0;
        public static readonly int QDNoiseDigits = 4;
        public static readonly double QDDefaultNoiseLimit = 0.001;

        #endregion

        #region Data collection

        /// <summary>
        /// Points per data read; 500 CDQDData records fit one USB/serial buffer.
        /// </summary>
        public static readonly int QDDataPointsMax = 500;

        /// <summary>
        /// Rate at which the module delivers points, in Hz (the top of the module rate range).
        /// </summary>
        public static readonly double QDModuleDataCollectionRate = 100.0;

        #endregion
    }
}
