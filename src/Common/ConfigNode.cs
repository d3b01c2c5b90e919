namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Element names of config.xml. ConfigManager writes and reads each node under the member
    /// name (ToString), so renaming a member renames the element and an existing file falls back
    /// to defaults.
    /// </summary>
    public enum ConfigNode
    {
        None,

        // Document structure
        Configuration,
        Driver,

        // General page
        General,
        ModuleName,
        Location,
        SimulationMode,
        Connection,
        FirmwareVersion,
        UsbAddress,
        SerialNumber,

        // Options
        Option,
        PressureUnit,
        Type,

        // Detectors and their settings
        Detectors,
        CD,
        CD2,
        ED,
        ED2,
        QD,
        Name,
        Unit,
        Factor,
        Checked,
        PumpFlowPortLink,
        AnalogOut,
        Trend,
        Record,
        Seconds,
        Demo,
        File,
        QdBoardType,

        // Detector channels
        CD1Main,
        CD1Total,
        CD2Main,
        CD2Total,
        ED1DCAmpMain,
        ED1DCAmpTotal,
        ED1IntAmpMain,
        ED1IntAmpTotal,
        ED2DCAmpMain,
        ED2DCAmpTotal,
        ED2IntAmpMain,
        ED2IntAmpTotal,
        QD1Main,
        QD1Total,

        // Temperature devices (TemperatureParameters.DeviceType holds the name)
        CellHeater,
        Compartment_TC,
        Column_TC
    }
}
