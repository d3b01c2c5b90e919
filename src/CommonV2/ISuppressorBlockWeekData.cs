namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// One week of suppressor history. The byte layout depends on the suppressor type.
    /// </summary>
    internal interface ISuppressorBlockWeekData
    {
        uint Date { get; set; }

        float BackgroundConductivity { get; set; }

        float AverageCurrent { get; set; }

        float AverageVoltage { get; set; }

        /// <summary>
        /// Overwrites this instance from the week's bytes and returns it.
        /// </summary>
        ISuppressorBlockWeekData FromBytes(byte[] weekBytes);

        byte[] ToBytes();
    }
}
