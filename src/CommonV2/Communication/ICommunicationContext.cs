using System.Collections.Generic;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// The driver side of a communication: the symbol groups whose status commands receive the
    /// replies, the audit trail, and the way to drop the connection.
    /// </summary>
    public interface ICommunicationContext
    {
        /// <summary>
        /// Gets the symbol groups; read by Communication.UpdateStatusCommandCollection.
        /// </summary>
        IEnumerable<ISymbolGroup> CmSymbolGroups { get; }

        /// <summary>
        /// Writes a message to the audit trail.
        /// </summary>
        void AuditMessage(AuditLevel level, string message);

        /// <summary>
        /// Disconnects the driver after a communication failure.
        /// </summary>
        void DisconnectDriver();
    }
}
