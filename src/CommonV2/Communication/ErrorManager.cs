using System.Collections.Generic;
using System.Globalization;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Tracks instrument errors. Each pass takes a snapshot (every active error becomes inactive),
    /// records the errors just received as active, then reports them through the context.
    /// </summary>
    public class ErrorManager
    {
        /// <summary>
        /// Receives the reports.
        /// </summary>
        protected readonly IErrorContext m_Context;

        /// <summary>
        /// Known errors by firmware code. Codes missing from the table are added when received.
        /// </summary>
        protected readonly Dictionary<ushort, DriverError> m_ErrorTable;

        /// <summary>
        /// Errors received in the current pass.
        /// </summary>
        protected readonly Dictionary<ushort, DriverError> m_ActiveErrors = new Dictionary<ushort, DriverError>();

        /// <summary>
        /// Errors received before but not in the current pass.
        /// </summary>
        protected readonly Dictionary<ushort, DriverError> m_InactiveErrors = new Dictionary<ushort, DriverError>();

        /// <summary>
        /// An active error is reported while its RepeatCount is at most this value, so a repeating
        /// error is reported once.
        /// </summary>
        protected int m_MaxErrorDisplay = 1;

        /// <summary>
        /// Passes an error must stay inactive before it is reported as cleared.
        /// </summary>
        protected int m_MinErrorClearCount = 3;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">Receives the reports.</param>
        /// <param name="errorTable">Known errors by firmware code.</param>
        public ErrorManager(IErrorContext context, Dictionary<ushort, DriverError> errorTable)
        {
            m_Context = context;
            m_ErrorTable = errorTable;
        }

        /// <summary>
        /// Process an error buffer laid out as a <see cref="FirmwareErrorResponse"/>, which lists
        /// every error active in the instrument.
        /// </summary>
        public virtual void ProcessErrorBuffer(byte[] errorBuffer)
        {
            var response = FirmwareErrorResponse.FromBytes(errorBuffer);
            TakeSnapshot();
            foreach (var error in response.Errors)
            {
                ProcessError(error);
            }
            HandleError();
        }

        /// <summary>
        /// Starts a pass: every active error becomes inactive until it is received again.
        /// </summary>
        protected void TakeSnapshot()
        {
            foreach (var active in m_ActiveErrors)
            {
                m_InactiveErrors[active.Key] = active.Value;
            }
            m_ActiveErrors.Clear();
        }

        /// <summary>
        /// Records a received error as active: its RepeatCount grows and its ClearCount restarts.
        /// </summary>
        protected void ProcessError(FirmwareError firmwareError)
        {
            var code = firmwareError.Code;
            DriverError error;
            if (!m_ErrorTable.TryGetValue(code, out error))
            {
                error = new DriverError(string.Format(CultureInfo.CurrentCulture, IC.Common.Properties.Error.UnknownError, code));
                m_ErrorTable[code] = error;
            }

            m_InactiveErrors.Remove(code);
            m_ActiveErrors[code] = error;
            error.RepeatCount++;
            error.ClearCount = 0;
        }

        /// <summary>
        /// Reports the active errors up to m_MaxErrorDisplay times each, and reports an inactive
        /// error as cleared once it has stayed inactive for m_MinErrorClearCount passes.
        /// </summary>
        protected virtual void HandleError()
        {
            foreach (var active in m_ActiveErrors)
            {
                if (active.Value.RepeatCount <= m_MaxErrorDisplay)
                {
                    m_Context.Respond(active.Key, active.Value);
                }
            }

            foreach (DriverError error in m_InactiveErrors.Values)
            {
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
