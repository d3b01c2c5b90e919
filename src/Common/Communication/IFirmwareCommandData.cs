namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// The get and set command ids of a firmware value; CommonConstants.NotAvailable marks a
    /// missing one.
    /// </summary>
    public interface IFirmwareCommandData
    {
        ushort Getter { get; }

        ushort Setter { get; }
    }
}
