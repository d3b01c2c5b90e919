namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// In-memory form of a suppressor usage block, shared by the standard and Andromeda layouts.
    /// </summary>
    internal interface ISuppressorBlockData
    {
        uint InstalledDate { get; set; }

        float CumulativeDataExposure { get; set; }

        float MaxDataSeen { get; set; }

        float TotalEluentVolumeSeen { get; set; }

        int TotalInjections { get; set; }

        /// <summary>
        /// The stored eluent type codes (EluentType values, 0 for an unused slot).
        /// </summary>
        short[] EluentTypesSeen { get; }

        ISuppressorBlockWeekData[] WeeksData { get; }
    }
}
