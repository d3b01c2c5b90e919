namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Level of a firmware error. An error packet carries the level as its name field (for example
    /// "info"), matched to these names ignoring case; an unknown name gives None.
    /// </summary>
    public enum FirmwareErrorLevel : ushort
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
