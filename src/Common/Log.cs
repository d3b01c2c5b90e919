using Mivotor.Chromeleon.Symbols;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// The static class logging messages to debug window
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Initialize an optional log delegate of fine, warning, error messages.
        /// </summary>
        /// <param name="logger">The logging delegae targeted at your device</param>
        /// <remarks>By design, you only need to to initialize this singleton log statically,
        /// for example, in a static constructor of your DDK, only once every lifetime of the 
        /// application loading your module causing the configuration file labeled by your DDK to be 
        /// reread</remarks>
        public static void Init(ILogger logger = null)
        {
            // Passing null removes the logger, and messages then go only to Trace.
            m_Logger = logger;
        }
        private static ILogger m_Logger;
        private static readonly string m_Sprt = "\t";
        private static readonly string m_DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// The category of the trace messages written by this class
        /// </summary>
        public static  readonly string TraceCategory = "CmDrv";
        /// <summary>
        /// Starts at stack frame 3, the standard depth 2 plus 1, counted from GetCallerMethodName:
        /// the caller of the Log method that reads it.
        /// </summary>
        private static string CallerMethodName { [DebuggerStepThrough] get => GetCallerMethodName(1); }

        /// <summary>
        /// The standard stack depth to count three deep, your caller, the log caller, and method base for
        /// </summary>
        public const int CallerStandardStackDepth = 2;

        /// <summary>
        /// Get a method name appropriate for logging
        /// </summary>
        /// <param name="method">the method base as queried by the stack</param>
        /// <returns>String version of the method and its class name as declared</returns>
        [DebuggerStepThrough]
        public static string GetMethodName(MethodBase method)
        {
            if (method == null)
            {
                // A null method gives an empty name.
                return string.Empty; // default to success, no caller
            }

            Type classType = method.DeclaringType;
            if (classType == null)
            {
                return method.Name; // global function
            }

            return classType.Name + "." + method.Name;
        }

        /// <summary>
        /// Get the caller's method traversing down the stack until you are not on the same method.
        /// </summary>
        /// <param name="nesting">Optional nesting starting from the standard caller depth</param>
        /// <param name="skipTheseMethods">If defined, any named methods from the test will not be considered</param>
        /// <returns>Name of the caller in the stack defined by what you pass in and optionally what you skip</returns>
        [DebuggerStepThrough]
        public static string GetCallerMethodName(int nesting = 0, Func<MethodBase, bool> skipTheseMethods = null)
        {
            // With nesting 0 the search starts at frame 2.
            int stackDepth = CallerStandardStackDepth + nesting;
            for (;;)
            {
                StackFrame frame = new StackFrame(stackDepth);
                MethodBase method = frame.GetMethod();
                // Running past the end of the stack gives "Caller Unknown". A skip predicate that
                // matches every frame ends the same way.
                if (method == null)
                {
                    return "Caller Unknown";
                }

                if (skipTheseMethods != null && skipTheseMethods(method))
                {
                    // skip any recursive calls
                    stackDepth++;
                }
                else
                {
                    return GetMethodName(method);
                }
            }
        }

        /// <summary>
        /// A null exception gives null text, which then concatenates as empty. Otherwise the
        /// details follow two line breaks, indented by six spaces.
        /// </summary>
        private static string GetErrorText(Exception ex) => (ex == null) ? null : Environment.NewLine + Environment.NewLine + "      " + ex.ToString() + Environment.NewLine;  // indent 6 spaces
        #region alert logging

        /// <summary>
        /// Log an exception format in the following way:
        /// Error: your prefix name: message
        /// 
        ///      exception details
        /// </summary>
        /// <param name="name">The name of your module to identify the source of the message</param>
        /// <param name="ex">The exception details being logged</param>
        /// <param name="callerMethodName">The method who the caller is if you need to pass it in.</param>
        /// <param name="prefixText">Possible descriptive text</param>
        public static void Error(string name, Exception ex, string callerMethodName = null, string prefixText = null)
        {
            // The caller is resolved here, before delegating, because the name depends on the
            // stack depth at which it is looked up.
            if (callerMethodName == null)
            {
                callerMethodName = CallerMethodName;
            }

            string text = GetErrorText(ex);
            Error(name, text, callerMethodName, prefixText);
        }

        /// <summary>
        /// Log text formatted as an error in the following way: 
        /// Error: your prefix name: message
        /// </summary>
        /// <param name="name">The name of this module to identify this message</param>
        /// <param name="text">The error message</param>
        /// <param name="callerMethodName">The method where the error was caller, skipping recursive calls</param>
        /// <param name="prefixText">Possible prefix text to identify state in debugging (eg, before, after)</param>
        public static void Error(string name, string text, string callerMethodName = null, string prefixText = null)
        {
            if (callerMethodName == null)
            {
                callerMethodName = CallerMethodName;
            }

            // A null prefix concatenates as empty. For example, prefix "before " with text "x"
            // gives "Error: before x".
            text = "Error: " + prefixText + text;
            WriteLine(name, text, callerMethodName, LogLevel.Error);
        }

        /// <summary>
        /// Works like Error, except it formats warnings.
        /// </summary>
        /// <param name="name">The name of this module to identify this message</param>
        /// <param name="text">The error message</param>
        /// <param name="callerMethodName">The method where the error was caller, skipping recursive calls</param>
        /// <param name="prefixText">Possible prefix text to identify state in debugging (eg, before, after)</param>
        public static void Warning(string name, string text, string callerMethodName = null, string prefixText = null)
        {
            if (callerMethodName == null)
            {
                callerMethodName = CallerMethodName;
            }

            text = "Warning: " + prefixText + text;
            WriteLine(name, text, callerMethodName, LogLevel.Warn);
        }

        /// <summary>
        /// Abort is logged as Error, and any level not listed falls to Fine.
        /// </summary>
        static LogLevel GetLogLevel(AuditLevel auditLevel)
        {
            switch (auditLevel)
            {
                case AuditLevel.Error:
                case AuditLevel.Abort:
                    return LogLevel.Error;
                case AuditLevel.Warning:
                    return LogLevel.Warn;
                case AuditLevel.Normal:
                    return LogLevel.Info;
                default:
                    return LogLevel.Fine;
            }
        }
        /// <summary>
        /// Log an exception as an error, prefixed by its audit level, in the following way:
        /// Error: AuditLevel.level 
        /// 
        ///      exception details
        /// </summary>
        /// <param name="name">The name of your module to identify the source of the message</param>
        /// <param name="auditLevel">The audit level written in front of the exception details</param>
        /// <param name="ex">The exception details being logged</param>
        /// <param name="callerMethodName">The method who the caller is if you need to pass it in.</param>
        public static void WriteLine(string name, AuditLevel auditLevel, Exception ex, string callerMethodName)
        {
            // Always logs at Error level. The audit level appears only in the text, for example
            // "Error: AuditLevel.Warning " followed by the details.
            Error(name, ex, callerMethodName, "AuditLevel." + auditLevel.ToString() + " ");
        }

        /// <summary>
        /// Log text prefixed by its audit level, with the log level that corresponds to the audit level.
        /// </summary>
        /// <param name="name">The name of this module to identify this message</param>
        /// <param name="auditLevel">The audit level of the message</param>
        /// <param name="text">The message</param>
        /// <param name="callerMethodName">The method where the message was caused, skipping recursive calls</param>
        /// <param name="prefixText">Possible prefix text to identify state in debugging (eg, before, after)</param>
        public static void WriteLine(string name, AuditLevel auditLevel, string text, string callerMethodName, string prefixText = null)
        {
            // Here prefixText comes before the audit level. The log level follows the audit level
            // as mapped by GetLogLevel.
            WriteLine(name, prefixText + "AuditLevel." + auditLevel.ToString() + " " + text, callerMethodName, GetLogLevel(auditLevel));
        }

        /// <summary>
        /// Instead of using debug or trace window only, by injecting your ILogger delegate in a static Init() call,
        /// you can send messages to clients in a cross-platform way.
        /// </summary>
        /// <param name="name">The module name identifying trace messages, preceded by DDK Name, and the instrument serial number</param>
        /// <param name="text">Your message</param>
        /// <param name="callerMethodName">The caller's method which you may explicitly pass in or let us lookup for you</param>
        /// <param name="logLevel">Log level specifies informational, error or debug levels.</param>
        public static void WriteLine(string name, string text, string callerMethodName = null, LogLevel logLevel = LogLevel.Info)
        {
            if (callerMethodName == null)
            {
                callerMethodName = CallerMethodName;
            }

            // The line is always written to Trace, even with no logger. The logger receives the
            // text without the time and thread columns.
            string trace = TraceWriteLine(name, text, callerMethodName);

            // This is where you inject your logger to send notifications to
            m_Logger?.LogMessage(logLevel, name, trace);
        }

        private static string TraceWriteLine(string name, string text, string callerMethodName = null)
        {
            string time = DateTimeOffset.Now.ToString(m_DateTimeFormat);

            if (callerMethodName == null)
            {
                callerMethodName = CallerMethodName;
            }

            string trace = callerMethodName + m_Sprt + text;
            Thread thread = Thread.CurrentThread;

            // Tab-separated columns are time, apartment state, thread id, name, caller and text.
            // With no thread, two tabs keep the same column count.
            Trace.WriteLine(time + m_Sprt
                + (thread == null ? m_Sprt : thread.GetApartmentState().ToString() + m_Sprt + thread.ManagedThreadId.ToString()) + m_Sprt
                + name + m_Sprt + trace, TraceCategory);
            return trace;
        }
        #endregion alert logging
    }
}
