namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Marks a command-table entry (CommandData, FirmwareByteCommandData).
    /// </summary>
    public interface ICommandData
    {
    }
}
