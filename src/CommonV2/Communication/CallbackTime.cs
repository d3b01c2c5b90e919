namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// When Communication calls the DeviceCallback of a sent command.
    /// </summary>
    public enum CallbackTime
    {
        /// <summary>
        /// The callback is not called for the sent command.
        /// </summary>
        None,

        /// <summary>
        /// Called with null right after the command was written.
        /// </summary>
        AfterSent,

        /// <summary>
        /// Called when the response (or its ack) has been received.
        /// </summary>
        AfterReceived
    }
}
