namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Severity of a Log message, from detail to error.
    /// </summary>
    public enum LogLevel
    {
        Fine,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Receiver of the Log messages, injected with Log.Init.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Logs one message.
        /// </summary>
        /// <param name="logLevel">The severity of the message.</param>
        /// <param name="name">The module name identifying the source.</param>
        /// <param name="text">The caller method and the message, tab separated.</param>
        void LogMessage(LogLevel logLevel, string name, string text);
    }
}
