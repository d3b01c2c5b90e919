using System;
using System.Collections.Generic;
using System.Globalization;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Manages instrument errors received over communication channel.
    /// </summary>
    public class AsciiErrorManager : ErrorManager
    {
        /// <summary>
        /// Error codes in this list will always log errors to audit trail.
        /// </summary>
        private IList<ushort> AlwaysLogErrorCodes { get; set; }

        /// <summary>
        /// Constructs the AsciiErrorManager
        /// </summary>
        public AsciiErrorManager(IErrorContext context, Dictionary<ushort, DriverError> errorTable, IList<ushort> alwaysLogErrorCodes) : base(context, errorTable)
        {
            // A null list is accepted. HandleError then reports active errors by the repeat-count
            // limit alone.
            AlwaysLogErrorCodes = alwaysLogErrorCodes;
        }

        /// <summary>
        /// Process errors received from instrument.
        /// </summary>
        public override void ProcessErrorBuffer(byte[] errorBuffer)
        {
            if (errorBuffer == null)
            {
                throw new ArgumentNullException("errorBuffer");
            }

            // The order is snapshot, decode, record, then report. HandleError runs last so that it
            // sees the error ProcessError has just recorded.
            TakeSnapshot();
            // The whole buffer is decoded into one error code, so each call records exactly one
            // error.
            var errorCode = CommunicationHelper.FromBytes(errorBuffer);
            ProcessError(errorCode);
            HandleError();
        }

        /// <summary>
        /// Handle the received error.
        /// </summary>
        protected override void HandleError()
        {   
            // Generate AuditTrail message for the new errors.
            foreach (var active in m_ActiveErrors)
            {
                // Codes in the always-log list are reported on every pass. Other codes are
                // reported only while RepeatCount is at most m_MaxErrorDisplay, so a repeating
                // error stops being reported once it passes that limit.
                if (((AlwaysLogErrorCodes != null) && AlwaysLogErrorCodes.Contains(active.Key)) || (active.Value.RepeatCount <= m_MaxErrorDisplay))
                {
                    m_Context.Respond(active.Key, active.Value);
                }
            }

            foreach (DriverError error in m_InactiveErrors.Values)
            {
                // An inactive error is cleared only after it has stayed inactive for
                // m_MinErrorClearCount passes. For example, with a limit of 3 the cleared message
                // is logged on the third pass. Setting RepeatCount to 0 then stops further
                // counting, so the cleared message is logged once per occurrence.
                if (error.RepeatCount > 0)
                {
                    error.ClearCount++;
                    if (error.ClearCount >= m_MinErrorClearCount)
                    {
                        error.RepeatCount = 0;
                        var msg = string.Format(CultureInfo.CurrentCulture, IC.Common.Properties.Error.ErrorCleared, error.Message);
                        m_Context.Audit(AuditLevel.Normal, msg);
                    }
                }
            }
        }
    }
}
