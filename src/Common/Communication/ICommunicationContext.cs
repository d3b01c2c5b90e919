using System.Collections.Generic;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// The driver side of a communication: the symbol groups whose status commands are polled,
    /// the audit trail, and the way to drop the connection.
    /// </summary>
    public interface ICommunicationContext
    {
        /// <summary>
        /// Gets the symbol groups. Read afresh on every status poll.
        /// </summary>
        IEnumerable<ISymbolGroup> SymbolGroups { get; }

        /// <summary>
        /// Writes a message to the audit trail.
        /// </summary>
        /// <param name="level">The audit level.</param>
        /// <param name="message">The message.</param>
        void AuditMessage(AuditLevel level, string message);

        /// <summary>
        /// Disconnects the driver after a communication failure.
        /// </summary>
        void DisconnectDriver();
    }
}
