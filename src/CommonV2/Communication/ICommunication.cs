using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// A link to the instrument, implemented by <see cref="Communication"/>.
    /// </summary>
    public interface ICommunication : IDisposable
    {
        /// <summary>
        /// Opens the link and starts the worker thread; false on failure.
        /// </summary>
        bool Open();

        /// <summary>
        /// Stops the worker thread and closes the link.
        /// </summary>
        void Close();

        /// <summary>
        /// Sends the command and processes its response synchronously.
        /// </summary>
        bool Execute(IFirmwareCommand command);

        /// <summary>
        /// Queues the command for the worker thread.
        /// </summary>
        void QueueCmd(IFirmwareCommandInfo firmwareCommand);

        /// <summary>
        /// Queues the command for the worker thread.
        /// </summary>
        void QueueCmd(IFirmwareCommand command);

        /// <summary>
        /// Sends the command and waits up to timeout for its response callback.
        /// </summary>
        bool SendBlockingCommand<T>(IFirmwareCommandInfo firmwareCommand, T data, Action<byte[]> callback,
                    bool disconnectCommand, TimeSpan timeout);

        /// <summary>
        /// Gets or sets the lock on the communication. Only commands the lock permits are sent
        /// while it is set.
        /// </summary>
        CommunicationLock CommunicationLock { get; set; }

        /// <summary>
        /// Gets the USB address of the instrument.
        /// </summary>
        string UsbAddress { get; }
    }
}
