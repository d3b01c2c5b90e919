namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Passed to the callback of a <see cref="CommunicationLockBase"/>.
    /// </summary>
    public enum CommunicationLockState
    {
        /// <summary>The lock command itself is being executed.</summary>
        Locked,
        /// <summary>A command the lock does not permit was not sent.</summary>
        Ignored,
        /// <summary>The lock was released.</summary>
        Finished
    }
}
