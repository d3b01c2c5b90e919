namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Layout of a manufacturing date sent by the firmware as a string.
    /// </summary>
    public enum ManufacturingDateFormat
    {
        /// <summary>
        /// Six digits: two-digit year, month, day.
        /// </summary>
        YYMMDD
    }
}
