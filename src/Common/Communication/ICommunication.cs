using System;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// A link to the instrument that executes commands, implemented by
    /// <see cref="SerialPortCommunication"/>.
    /// </summary>
    public interface ICommunication : IDisposable
    {
        /// <summary>
        /// Executes the command synchronously.
        /// </summary>
        /// <param name="cmd">The command to execute.</param>
        /// <returns><c>true</c> if the command was completed, otherwise <c>false</c>.</returns>
        bool Execute(Command cmd);

        /// <summary>
        /// Opens the connection.
        /// </summary>
        /// <returns><c>true</c> if the connection was opened, otherwise <c>false</c>.</returns>
        bool Open();

        /// <summary>
        /// Gets or sets the lock on the communication. Only commands the lock permits are executed
        /// while it is set.
        /// </summary>
        CommunicationLock CommunicationLock { get; set; }

        /// <summary>
        /// Gets the USB address (instrument serial number).
        /// </summary>
        string UsbAddress { get; }
    }
}
