using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// The driver side of an <see cref="ErrorManager"/>.
    /// </summary>
    public interface IErrorContext
    {
        /// <summary>
        /// Reports an active instrument error.
        /// </summary>
        /// <param name="errorCode">The firmware error code.</param>
        /// <param name="error">The error, with its message and counts.</param>
        void Respond(ushort errorCode, DriverError error);

        /// <summary>
        /// Writes a message to the audit trail.
        /// </summary>
        void Audit(AuditLevel level, string message);
    }
}
