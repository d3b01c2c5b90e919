namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Event that arms the trend of a value to the audit trail. The numbers are stored in
    /// config.xml (Trend/Record, ConfigManager.GetDetectorTrendFunction reads -1 to 3) and are
    /// the item indexes of the trend combo box of DetectorConfigTab: 0 the time zero entry, 1
    /// program start, 2 acquisition on, 3 acquisition off. Nothing (-1) is a missing entry.
    /// </summary>
    /// <remarks>
    /// The other names are aliases used by the symbol groups: ProgramTime (V1) and None (V2) arm
    /// the time zero trend on a broadcast, StartOk/StopOk (V1 DetectorBase) and
    /// AcquisitionOn/AcquisitionOff (V2 DetectorBase) report the detector's acquisition start and
    /// stop, which TrendableSymbolGroup compares with AcqOn/AcqOff.
    /// </remarks>
    public enum TrendFunction
    {
        Nothing = -1,
        TimeZero = 0,
        ProgramStart = 1,
        AcqOn = 2,
        AcqOff = 3,

        ProgramTime = TimeZero,
        None = TimeZero,
        StartOk = AcqOn,
        AcquisitionOn = AcqOn,
        StopOk = AcqOff,
        AcquisitionOff = AcqOff,
    }
}
