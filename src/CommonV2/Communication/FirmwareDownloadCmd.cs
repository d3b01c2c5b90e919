namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Steps of a firmware download, keys of Communication.FirmwareDownloadCommands.
    /// </summary>
    public enum FirmwareDownloadCmd
    {
        Start,
        Download,
        End
    }
}
