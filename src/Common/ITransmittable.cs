namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Firmware data whose transmitted size depends on the instance.
    /// </summary>
    public interface ITransmittable
    {
        /// <summary>
        /// Gets the number of bytes the instance takes in the firmware message.
        /// </summary>
        int Size { get; }
    }
}
