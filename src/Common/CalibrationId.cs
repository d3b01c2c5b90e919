namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Names a calibration. The named members are only the calibrations themselves; the ids under
    /// which their commands, histories and results are kept in a device's command table are
    /// derived from them by CalibrationIdHelper and are unnamed values of this type.
    /// </summary>
    public enum CalibrationId
    {
        /// <summary>
        /// No calibration. Also the value while no calibration is running.
        /// </summary>
        None = 0,
        Cell,
        CellConstant,
        Fine,
        Mid,
        Coarse,
        Extended,
        Range1,
        Range2,
        Range3,
        Range4,
        DAC,
        VoltageDAC,
        Electronic,
        pH,
        pHElectronic,
        Temperature,
        Temperature2,
        CoefficientLow,
        CoefficientHigh,
        OffsetLow,
        OffsetHigh
    }

    /// <summary>
    /// The histories kept for a calibration value. The values are consecutive from 0, in this
    /// order: they are used as indexes and as offsets from the current history id.
    /// </summary>
    public enum CalibrationHistory
    {
        Current = 0,
        Previous = 1,
        Factory = 2
    }
}
