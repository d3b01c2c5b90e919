namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Gives symbol groups the link to the instrument. Implemented by the driver, which owns the
    /// communication and may replace it (real or simulated) or set it to null between calls.
    /// </summary>
    public interface ICommunicationProvider
    {
        /// <summary>
        /// Gets the current communication, or null while none is open.
        /// </summary>
        ICommunication Communication { get; }
    }
}
