namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// An instrument error as the driver knows it, with the counts the <see cref="ErrorManager"/>
    /// keeps for it.
    /// </summary>
    public class DriverError
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The text reported for the error.</param>
        public DriverError(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The text reported for the error.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// How often the error was received since it was last cleared; 0 when cleared.
        /// </summary>
        public int RepeatCount { get; set; }

        /// <summary>
        /// How many passes the error has been inactive since it was last received.
        /// </summary>
        public int ClearCount { get; set; }
    }
}
