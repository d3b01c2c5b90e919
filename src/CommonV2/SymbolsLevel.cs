using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Selects the audit levels given to the symbols a group creates.
    /// </summary>
    public enum SymbolsLevel
    {
        /// <summary>
        /// Every symbol keeps the audit level its group asks for.
        /// </summary>
        Default
    }

    /// <summary>
    /// Maps the audit level a group asks for to the one used at a SymbolsLevel.
    /// </summary>
    public static class SymbolsLevelExtensions
    {
        public static AuditLevel GetAuditLevel(this SymbolsLevel symbolsLevel, AuditLevel auditLevel)
        {
            // Default is the only level, and it keeps the requested level unchanged.
            return auditLevel;
        }
    }
}
