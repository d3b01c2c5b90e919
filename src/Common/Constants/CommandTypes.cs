namespace Mivotor.Chromeleon.DDK.IC.Common
{
    // Keys of the command tables a driver builds for each device. Only the members are used as
    // keys; the values are plain sequential numbers. QDCommandType and AnalogOutCommandType
    // member names are also used as symbol names (ToString()).

    /// <summary>
    /// Commands common to all detectors (DetectorBase).
    /// </summary>
    public enum DetectorCommandType
    {
        AutoZero,
        DataCollectionRate,
        DataPolarity,
        ModelVariant,
        ResetDataPlotting,
        RiseTime,
        SerialNo,
        SetSerialNo
    }

    /// <summary>
    /// ED detector commands.
    /// </summary>
    public enum EDCommandType
    {
        CellControl,
        CellStatus,
        DCVoltage,
        DataPointsReady,
        Electrode,
        ElectrodeStatus,
        FlushBuffer,
        PdHElectrodePower,
        PhProperty,
        RunningWaveformNumber,
        UploadData,
        Waveform
    }

    /// <summary>
    /// QD detector commands. CellSerialNo and PreAmpSerialNo are also symbol names.
    /// </summary>
    public enum QDCommandType
    {
        AppliedVoltage,
        BoardType,
        CellActivationDate,
        CellControl,
        CellInstalled,
        CellRunningHours,
        CellSerialNo,
        CellStatus,
        CellType,
        DataPointsReady,
        DetectorLocation,
        EnableWriting,
        FlushBuffer,
        HeadAmpStatus,
        PreAmpSerialNo,
        QdReady,
        ReadyForAcq,
        SetCellSerialNo,
        SetPreAmpSerNo,
        UploadData,
        Voltage
    }

    /// <summary>
    /// Analog output commands. Except for AnalogOutSource, each name is also the symbol name.
    /// </summary>
    public enum AnalogOutCommandType
    {
        AnalogOutSource,
        Full_Scale,
        Mark,
        Offset_Level,
        Polarity,
        Recorder_Calibration,
        Recorder_Range
    }

    /// <summary>
    /// Temperature device options; a symbol is created for each option the table contains.
    /// </summary>
    public enum TemperatureOption
    {
        Mode,
        SetPoint,
        Actual,
        Display,
        Status,
        ControlValue,
        SerialNumber,
        SetSerialNumber,
        ControlFrequency,
        ManualOverride,
        TECFrontFanControl,
        TECRearFanControl,
        DoorSwitchSensor,
        State,
        ReadyDelta,
        HeatsinkTemperature,
        BlowerLowSpeedLimit,
        BlowerControlMode,
        BlowerControlValue
    }
}
