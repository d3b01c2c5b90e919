using Mivotor.Chromeleon.Symbols;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using System.Timers;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Communication for IC serial com ports
    /// </summary>
    public class SerialPortCommunication: ICommunication
    {
        #region private constants
        /// <summary>
        /// The position of the transfer-mode byte.
        /// </summary>
        private static readonly int m_TransferModePosition = 0;
        /// <summary>
        /// The position of the length's high byte.
        /// </summary>
        private static readonly int m_LengthHighByte = 1;
        /// <summary>
        /// The position of the length's low byte.
        /// </summary>
        private static readonly int m_LengthLowByte = 2;
        /// <summary>
        /// The packet header size.
        /// </summary>
        private static readonly ushort m_PacketHeaderSize = 6;
        /// <summary>
        /// The error code postion.
        /// </summary>
        private static readonly ushort m_ErrorCodePostion = 5;
        /// <summary>
        /// The maximum USB buffer size (4KB).
        /// </summary>
        internal readonly static ushort m_MaxUsbBufferSize = 4096;
        /// <summary>
        /// The default response timeout.
        /// </summary>
        private static readonly TimeSpan m_DefaultResponseTimeout = TimeSpan.FromSeconds(0.7);
        /// <summary>
        /// The time to wait before checking the response
        /// </summary>
        private static readonly TimeSpan m_DefaultDelayBeforeCheckResponse = TimeSpan.FromMilliseconds(2.0);
        /// <summary>
        /// The delay between two checks of the response
        /// </summary>
        private static readonly TimeSpan m_DefaultIntervalToCheckResponse = TimeSpan.FromMilliseconds(10.0);
        /// <summary>
        /// The timeout when downloading new firmware
        /// </summary>
        private static readonly TimeSpan m_DefaultTimeoutForFirmwareDownloadCmd = TimeSpan.FromSeconds(15.0);
        /// <summary>
        /// Allows for duplicate priority values. 
        /// </summary>
        private static readonly CommandComparer s_CommandComparer = new CommandComparer();
        /// <summary>
        /// The time to wait for terminating the communication thread.
        /// 
        /// Before aborting the thread the same time is waited again.
        /// </summary>
        private static readonly TimeSpan m_DefaultStopThreadTimeout = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// The default for updating symbol status in milliseconds.
        /// UpdateStatus for H2, TC and vein interface are default at 1000 milliseconds, 
        /// which is a heavy hit to comunication performance. 
        /// Update status only for status commands.
        /// </summary>
        private static readonly int m_DefaultSymbolStatusUpdateInterval = 1000;
        #endregion private constants

        #region private fields

        /// <summary>
        /// Max number of retries when sending the command.
        /// 
        /// To re-send the command it is checked if it timed out.
        /// </summary>
        private int m_MaxRetries =20;
        /// <summary>
        /// The Max response error.
        /// 
        /// To re-send the command it is checked if the instrument responded with an error.
        /// </summary>
        private int m_MaxResponseError = 3;
        /// <summary>
        /// The Max wrong data size error.
        /// 
        /// It's counting the number of time when the max length is reached for sending a command.
        /// If the maximum value is reached, an exception is thrown to generate a "Wrong Device reported" error in Mivotor Service.
        /// </summary>
        private int m_MaxWrongDataSizeError = 3;
        /// <summary>
        /// The Max command timeout error.
        /// 
        /// It's counting the number of time when no response (even retry when there is a time out) from the instrument is received. 
        /// If the maximum value is reached, an exception is thrown to generate a "Wrong Device reported" error in Mivotor Service.
        /// </summary>
        private int m_MaxCmdTimeoutError = 3;
        /// <summary>
        /// The Max CRC checksum error.
        /// 
        /// Checksum is calculated when sending a command and compared to what the instrument send back. 
        /// If the CRC doesn't match it's counted. If the maximum value is reached, an exception is thrown to generate a "Wrong Device reported" error in Mivotor Service.
        /// </summary>
        private int m_MaxCrcChecksumError = 3;
        /// <summary>
        /// The Max crc check error.
        /// </summary>
        private int m_MaxCrcCheckError = 3;

        /// <summary>
        /// The object used to synchronize access to the communication device.
        /// </summary>
        private readonly object m_LockObject = new object();

        /// <summary>
        /// The object to signal the communication thread to stop.
        /// </summary>
        private readonly AutoResetEvent m_ThreadStopEvent = new AutoResetEvent(false);

        /// <summary>
        /// The object to contain commands that have to be executed.
        /// </summary>
        private readonly Queue<Command> m_CommandQueue = new Queue<Command>();

        #endregion private fields

        #region protected fields and properties
        /// <summary>
        /// The data provider.
        /// </summary>
        private readonly IDataProvider m_DataProvider;
        /// <summary>
        /// The communication context.
        /// </summary>
        private readonly ICommunicationContext m_Context;
        /// <summary>
        /// The communication lock
        /// </summary>
        private CommunicationLock m_CommunicationLock;

        /// <summary>
        /// The total response error count.
        /// </summary>
        private int m_TotalResponseError;
        /// <summary>
        /// The max failed commands number.
        /// </summary>
        private int m_MaxFailedCmds;
        /// <summary>
        /// The total failed commands number.
        /// </summary>
        private ushort m_TotalFailedCmds;
        /// <summary>
        /// The total wrong data size error count.
        /// </summary>
        private int m_TotalWrongDataSizeError;
        /// <summary>
        /// The total command timeout error count.
        /// </summary>
        private int m_TotalCmdTimeoutError;
        /// <summary>
        /// The total crc checksum error count.
        /// </summary>
        private int m_TotalCrcChecksumError;
        /// <summary>
        /// The total crc check error count.
        /// </summary>
        private int m_TotalCrcCheckError;

        /// <summary>
        /// The last sent command id.
        /// </summary>
        private ushort m_LastSentCommandId;
        /// <summary>
        /// The last sent system command ID.
        /// </summary>
        private ushort m_LastSentSystemCommandId;

        /// <summary>
        /// The thread which executes the commands.
        /// </summary>
        private Thread m_Thread;
        #endregion protected fields and properties

        #region outgoing packet buffers
        /// <summary>
        /// Gets or sets the sending buffer.
        /// </summary>
        /// <value>
        /// The sending buffer.
        /// </value>
        protected byte[] SendBuffer { get; set; }

        #endregion outgoing packet buffers

        #region incoming packet buffers
        /// <summary>
        /// Gets or sets the received buffer.
        /// </summary>
        /// <value>
        /// The received buffer.
        /// </value>
        protected byte[] ReceivedBuffer { get; set; }
        #endregion incoming packet buffer

        #region public methods
        /// <summary>
        /// Resets only the overall failure count that Execute compares with MaxFailedCmds. The
        /// per-type totals keep counting until the next Open.
        /// </summary>
        public void ResetCommandFailCount()
        {
            m_TotalFailedCmds = 0;
        }
        #endregion public methods

        #region public properties
        /// <summary>
        /// Gets or sets the response timeout used when downloading new firmware
        /// </summary>
        /// <value>
        /// The response timeout used when downloading new firmware.
        /// </value>
        public TimeSpan TimeoutForFirmwareDownloadCmd { get; set; }

        /// <summary>
        /// Gets or sets the response timeout.
        /// </summary>
        /// <value>
        /// The response timeout.
        /// </value>
        public TimeSpan ResponseTimeout { get; set; }

        /// <summary>
        /// Gets or sets the the number of command failures after which the communication is considered as corrupt.
        /// </summary>
        /// <value>
        /// The number of failed commands after which it's considered a comunication corruption.
        /// </value>
        public int MaxFailedCmds
        {
            // Open overwrites this with the sum of the five per-type limits, so a value set before
            // Open is lost. With the defaults it becomes 3 + 3 + 3 + 3 + 3 = 15.
            get { return m_MaxFailedCmds; }
            set { m_MaxFailedCmds = value; }
        }

        /// <summary>
        /// Gets or sets the max number of retries to send a command.
        /// </summary>
        /// <value>
        /// The max number of retries to send a command.
        /// </value>
        public int MaxRetries
        {
            // Number of send attempts per command, each followed by a full wait in TryGetResponse.
            // With the defaults of 20 attempts and 0.7 s each, a silent instrument holds the
            // caller for at least 14 s; for the firmware-download commands it is 20 × 15 s = 300
            // s.
            get { return m_MaxRetries; }
            set { m_MaxRetries = value; }
        }

        /// <summary>
        /// Gets or sets the max wrong data size error.
        /// 
        /// It's counting the number of time when the max length is reached for sending a command.
        /// If the maximum value is reached, an exception is thrown to generate a "Wrong Device reported" error in Mivotor Service.

        /// </summary>
        /// <value>
        /// The max wrong data size error.
        /// </value>
        public int MaxWrongDataSizeError
        {
            get { return m_MaxWrongDataSizeError; }
            set { m_MaxWrongDataSizeError = value; }
        }

        /// <summary>
        /// Gets or sets the max command timeout error.
        /// </summary>
        /// <value>
        /// The max command timeout error.
        /// </value>
        /// <remarks>
        /// It's counting the number of time when no response (even retry when there is a time out) from the instrument is received. 
        /// If the maximum value is reached, an exception is thrown to generate a "Wrong Device reported" error in Mivotor Service.
        /// </remarks>
        public int MaxCmdTimeoutError
        {
            // Only used as a term in the MaxFailedCmds sum computed by Open; TransmitCommand
            // counts timeouts without comparing them with this limit.
            get { return m_MaxCmdTimeoutError; }
            set { m_MaxCmdTimeoutError = value; }
        }

        /// <summary>
        /// Gets the last sent command id.
        /// </summary>
        /// <value>
        /// The last sent command id.
        /// </value>
        public ushort LastSentCommandId
        {
            // Set by TransmitCommand before the packet is written; TryGetResponse compares the
            // reply's command field with it.
            get { return m_LastSentCommandId; }
        }

        /// <summary>
        /// Gets the last sent system CMD ID.
        /// </summary>
        /// <value>
        /// The last sent system CMD ID.
        /// </value>
        public ushort LastSentSystemCommandId
        {
            get { return m_LastSentSystemCommandId; }
        }

        /// <summary>
        /// Gets or sets the Interval To Check Response.
        /// </summary>
        /// <value>
        /// The Interval To Check Response.
        /// </value>
        public TimeSpan IntervalToCheckResponse { get; set; }

        /// <summary>
        /// Gets or sets the Delay Before Checking Response.
        /// </summary>
        /// <value>
        /// The Delay Before Checking Response.
        /// </value>
        public TimeSpan DelayBeforeCheckResponse { get; set; }

        /// <summary>
        /// Gets or sets the max CRC checksum error.
        /// 
        /// Checksum is calculated when sending a command and compared to what the instrument send back. 
        /// If the CRC doesn't match it's counted. If the maximum value is reached, an exception is thrown to generate a "Wrong Device reported" error in Mivotor Service.
        /// </summary>
        /// <value>
        /// The max CRC checksum error.
        /// </value>
        public int MaxCrcChecksumError
        {
            get { return m_MaxCrcChecksumError; }
            set { m_MaxCrcChecksumError = value; }
        }

        /// <summary>
        /// Gets or sets the max crc check error.
        /// </summary>
        /// <value>
        /// The max crc check error.
        /// </value>
        public int MaxCrcCheckError
        {
            get { return m_MaxCrcCheckError; }
            set { m_MaxCrcCheckError = value; }
        }
        /// <summary>
        /// Gets or sets the max response error.
        /// 
        /// To re-send the command it is checked if the instrument responded with an error.
        /// </summary>
        /// <value>
        /// The max response error.
        /// </value>
        public int MaxResponseError
        {
            get { return m_MaxResponseError; }
            set { m_MaxResponseError = value; }
        }
        #endregion public properties

        #region ICommunication implementation

        /// <summary>
        /// Determines whether this instance is closed the specified i communication.
        /// </summary>
        /// <param name="iCommunication">The i communication.</param>
        /// <returns>
        ///   <c>true</c> if the specified i communication is closed; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsClosed(ICommunication iCommunication)
        {
            // A null SendBuffer means Open has not allocated the buffers, so the link counts as
            // closed.
            var serialPort = iCommunication as SerialPortCommunication;
            if (serialPort == null || serialPort.SendBuffer == null)
            {
                return true;
            }
            return serialPort.IsCommunicationClosed;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialPortCommunication"/> class.
        /// </summary>
        /// <param name="context">The communication context.</param>
        /// <param name="dataProvider">The data Provider.</param>
        public SerialPortCommunication(ICommunicationContext context, IDataProvider dataProvider)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (context == null)
            {
                throw new ArgumentNullException("dataProvider");
            }
            m_DataProvider = dataProvider;
            m_Context = context;
            DelayBeforeCheckResponse = m_DefaultDelayBeforeCheckResponse;
            IntervalToCheckResponse = m_DefaultIntervalToCheckResponse;
            TimeoutForFirmwareDownloadCmd = m_DefaultTimeoutForFirmwareDownloadCmd;
            ResponseTimeout = m_DefaultResponseTimeout;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this module should execute all status commands in an infinite loop.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this module should execute all status commands in an infinite loop; otherwise, <c>false</c>.
        /// </value>
        public bool ExecuteStatusCommands
        {
            set
            {
                if (StatusUpdateTimer != null)
                {
                    if (value)
                    {
                        // Each tick queues all status commands. System.Timers.Timer raises Elapsed
                        // on a thread-pool thread, so this runs alongside the communication
                        // thread.
                        StatusUpdateTimer.Start();
                    }
                    else
                    {
                        StatusUpdateTimer.Stop();
                    }

                }
            }
        }


        /// <summary>
        /// Adds the commands to a queue. The commands are sent asynchronously from a communication thread.
        /// </summary>
        /// <param name="cmds">Commands to add to a queue.</param>
        public void Add(params Command[] cmds)
        {
            // Returns as soon as the commands are queued; results arrive through each command's
            // DeviceCallback on the communication thread.
            AddCmdToQueue(cmds);
        }
        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Close()
        {
            try
            {
                // Polling is stopped and the queue emptied before the thread is stopped, and
                // IsCommunicationClosed is set before StopThread so ProcessCommandQueue stops
                // dequeuing between commands while StopThread waits.
                StatusUpdateTimer.Stop();
                m_CommandQueue.Clear();
                IsCommunicationClosed = true;
                StopThread();

            }
            catch (SEHException exception)
            {
                m_Context.DisconnectDriver();
                m_Context.AuditMessage(AuditLevel.MAINTENANCE_AUDIT_ERROR, exception.Message);
            }
            catch (Exception exception)
            {
                m_Context.DisconnectDriver();
                m_Context.AuditMessage(AuditLevel.MAINTENANCE_AUDIT_ERROR, exception.Message);
            }
            finally
            {
                // The data provider is closed even when stopping the thread threw.
                m_DataProvider.Close();
            }
        }

        /// <summary>
        /// Gets or sets the lock on the communication. Only the holder of a lock can execute commands.
        /// The lock is released either when the lock timeout specified in the lock parameters is reached or when the lock is set to null.
        /// </summary>
        /// <value>
        /// The communication CommunicationLock.
        /// </value>
        public CommunicationLock CommunicationLock
        {
            get { return m_CommunicationLock; }
            set
            {
                if (m_CommunicationLock != value)
                {
                    Action<CommunicationLockState> callback = null;
                    // A lock without its own command list permits the status commands, so polling
                    // continues while the lock is held.
                    if (value != null && value.PermittedCommands == null)
                    {
                        value.PermittedCommands = GetStatusCommandIds();
                    }
                    // When the lock is released its callback is read before the field is cleared
                    // and invoked afterwards, outside m_LockObject, so it already sees no lock in
                    // place.
                    if (value == null)
                    {
                        callback = m_CommunicationLock.Callback;
                    }
                    // Taking m_LockObject means the lock is swapped only between commands, never
                    // while Execute is transmitting.
                    lock (m_LockObject)
                    {
                        m_CommunicationLock = value;
                    }
                    if (callback != null)
                    {
                        callback.Invoke(CommunicationLockState.Finished);
                    }
                }
            }
        }

        /// <summary>
        /// Executes the specified command synchronously. Execution of the command halts the thread until the request completes.
        /// </summary>
        /// <param name="cmd">The command to execute.</param>
        /// <returns><c>True</c> if the command was completed, <c>False</c> if the command was terminated due to a communication
        /// locked that was received when executing the command. </returns>
        public bool Execute(Command cmd)
        {
            bool result = false;
            // The lock check runs before m_LockObject is taken. The lock command itself reports
            // Locked and is still executed; any other command the lock does not permit reports
            // Ignored and returns false without being sent.
            if (m_CommunicationLock!=null)
            {
                if (cmd.CmdId == m_CommunicationLock.LockCommandId)
                {
                    m_CommunicationLock.Callback(CommunicationLockState.Locked);
                }
                else
                {
                    if (!m_CommunicationLock.CanExecuteCommand(cmd))
                    {
                        m_CommunicationLock.Callback(CommunicationLockState.Ignored);
                        m_Context.AuditMessage(AuditLevel.DEVELOPER_AUDIT_INFO, string.Format(CultureInfo.CurrentCulture, "Ignored command id = {0:x}", cmd.CmdId));
                        return result;
                    }
                }
            }
            lock (m_LockObject)
            {
                try
                {
                    // Commands with the NotAvailable id are never sent; the callback gets null
                    // data and the call counts as completed.
                    if (cmd.CmdId == CommonConstants.NotAvailable)
                    {
                        cmd.DeviceCallback(null);
                        return true;
                    }
                    // TransmitCommand either returns true or throws, so ProcessResponse runs only
                    // once a framed reply with a matching command field and CR LF terminator is in
                    // ReceivedBuffer.
                    if (TransmitCommand(cmd))
                    {
                        result = ProcessResponse(cmd);
                    }

                }
                catch (SEHException exception)
                {
                    // A SEHException closes the whole link instead of counting as a failed
                    // command.
                    m_Context.AuditMessage(AuditLevel.INSTRUMENT_AUDIT_WARNING, exception.Message);
                    Close();
                }
                catch (Exception exception)
                {
                    //the exception is rethrows when is not recoverable
                    if (m_TotalFailedCmds < MaxFailedCmds)
                    {
                        // Failures below the limit are audited and swallowed, so Execute returns
                        // false. The one that brings the count to MaxFailedCmds is rethrown, and
                        // ThreadProcedure then closes the link. Once the count has reached the
                        // limit, further failures are neither audited nor rethrown.
                        m_TotalFailedCmds++;

                        m_Context.AuditMessage(AuditLevel.INSTRUMENT_AUDIT_WARNING, String.Format(CultureInfo.CurrentCulture, Error.ExecuteCommandError, cmd.SystemCmdId, cmd.CmdId, exception.Message));
                        if (m_TotalFailedCmds == MaxFailedCmds)
                        {
                            string message = String.Format(CultureInfo.CurrentCulture, Error.MaxFailedCmdsReached, MaxFailedCmds);
                            m_Context.AuditMessage(AuditLevel.INSTRUMENT_AUDIT_WARNING, message);
                           
                            throw;

                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        /// <returns><c>true</c>Connection was open. Otherwise <c>false</c>.</returns>
        public bool Open()
        {
            // Every Open starts all error counters from zero and recomputes the overall limit from
            // the current per-type limits.
            m_TotalFailedCmds = 0;
            m_TotalCrcCheckError = 0;
            m_TotalCrcChecksumError = 0;
            m_TotalCmdTimeoutError = 0;
            m_TotalResponseError = 0;
            m_TotalWrongDataSizeError = 0;
            m_MaxFailedCmds = MaxResponseError + MaxCmdTimeoutError + MaxCrcChecksumError + MaxCrcCheckError + MaxWrongDataSizeError;
            bool result = true;
            try
            {
                m_DataProvider.Open();
                // The CRC table must exist before any packet is built or checked. The buffers are
                // allocated before StartThread so the communication thread never sees them null.
                SerialPortCommunicationHelper.CreateCrc16LookupTable();
                SendBuffer = new byte[m_MaxUsbBufferSize];
                ReceivedBuffer = new byte[m_MaxUsbBufferSize];
                StartThread();
            }
            catch (SEHException exception)
            {
                m_Context.AuditMessage(AuditLevel.MAINTENANCE_AUDIT_ERROR, exception.Message);
                m_Context.DisconnectDriver();
                result = false;
            }
            catch (Exception exception)
            {
                m_Context.AuditMessage(AuditLevel.MAINTENANCE_AUDIT_ERROR, exception.Message);
                m_Context.DisconnectDriver();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Gets the USB address (instrument serial number).
        /// </summary>
        /// <value>
        /// The USB address.
        /// </value>
        public string UsbAddress
        {
            get { throw new NotSupportedException(); }
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Close stops the communication thread first; that thread waits on
                // m_ThreadStopEvent, so the event may be closed only after the thread has ended.
                Close();
                m_ThreadStopEvent.Close();
                
                if (m_StatusUpdateTimer != null)
                {
                    // The handler is detached before the timer is closed so later ticks do not
                    // reach OnAddStatusCommands.
                    m_StatusUpdateTimer.Elapsed -= OnAddStatusCommands;
                    m_StatusUpdateTimer.Close();
                    m_StatusUpdateTimer.Dispose();
                    m_StatusUpdateTimer = null;
                    
                }
                m_DataProvider.Dispose();
            }
        }

        /// <summary>
        /// Releases unmanaged and managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion ICommunication implementation

        #region private methods

        /// <summary>
        /// Transmits the command. 
        /// Will retry to send it for the "Max retries count" in case the response is not received before timeout
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <returns><c>true</c> if response is received <c>false</c> the command times out.</returns>
        private bool TransmitCommand(Command cmd)
        {
            m_LastSentCommandId = cmd.CmdId;
            m_LastSentSystemCommandId = cmd.SystemCmdId;
            // The packet is built once, and the same bytes are rewritten on every retry.
            uint totalBytesToSend = SerialPortCommunicationHelper.BuildHostToDevicePacket(cmd, SendBuffer);
            int retries = 0;
            bool responseReceived = false;
            while (retries < MaxRetries && !responseReceived)
            {
                UInt32 NumberOfBytesWritten = 0;
                m_DataProvider.Write(SendBuffer, totalBytesToSend, ref NumberOfBytesWritten);
                // A short write throws only while the wrong-size count is below its limit, and the
                // write that reaches the limit is audited as well. After that, a mismatch is
                // passed over and the reply is still awaited.
                if (NumberOfBytesWritten != totalBytesToSend)
                {
                    if (m_TotalWrongDataSizeError < MaxWrongDataSizeError)
                    {
                        m_TotalWrongDataSizeError++;
                        if (m_TotalWrongDataSizeError == MaxWrongDataSizeError)
                        {
                            string message = String.Format(CultureInfo.CurrentCulture, Error.MaxWrongDataSizeErrorReached, MaxWrongDataSizeError);
                            m_Context.AuditMessage(AuditLevel.INSTRUMENT_AUDIT_WARNING, message);
                        }
                        throw new CommunicationException(Error.SerialCommunicationSentWrongDataSize);
                    }
                }
                if (TryGetResponse(cmd))
                {
                    responseReceived = true;
                }
                else
                {
                    // Each timeout leads to the whole packet being written again; after MaxRetries
                    // silent attempts the command fails with CommandTimeout.
                    Trace.WriteLine("TransmitCommand(): Send command timeout");
                    retries++;
                }
            }

            if (!responseReceived)
            {
                // Counted on every timeout, with no limit check here.
                m_TotalCmdTimeoutError++;
                throw new CommunicationException(Resources.CommandTimeout);
            }

            return responseReceived;
        }


        /// <summary>
        /// Tries to get a response in ASCII format.
        /// </summary>
        /// <param name="cmd">The command to execute.</param>
        /// <returns><c>True</c> when the command is executed and response received, <c>false</c> otherwise.</returns>
        private bool TryGetResponse(Command cmd)
        {
            // The first read happens no earlier than DelayBeforeCheckResponse after the write.
            Thread.Sleep(DelayBeforeCheckResponse);
            bool responseReceived = false;
            // System command 3 with command id 2 or 3 gets TimeoutForFirmwareDownloadCmd (15 s by
            // default) instead of ResponseTimeout (0.7 s).
            TimeSpan responseTimeout = cmd.SystemCmdId == 3 && (cmd.CmdId == 3 || cmd.CmdId == 2) ? TimeoutForFirmwareDownloadCmd : ResponseTimeout;
            DateTime startTime = DateTime.Now;
            byte[] readBuffer = new byte[m_MaxUsbBufferSize];

            while (!responseReceived && (DateTime.Now - startTime) < responseTimeout)
            {
                UInt32 NumberOfBytesRead = 0;

                // Bytes are read one at a time until the marker appears, so stray bytes before a
                // frame are skipped. The bytes of a frame rejected below are already consumed and
                // are lost.
                m_DataProvider.Read(readBuffer, 1, ref NumberOfBytesRead);
                if (NumberOfBytesRead == 1 && readBuffer[0] == 0x25)//marker
                {
                    ReceivedBuffer[0] = readBuffer[0];
                    NumberOfBytesRead = 0;
                    m_DataProvider.Read(readBuffer, 3, ref NumberOfBytesRead);
                    if (NumberOfBytesRead == 3 && readBuffer[0] == 0x43)//transfer mode (should be ASCII)
                    {
                        ReceivedBuffer[1] = readBuffer[m_TransferModePosition];
                        ReceivedBuffer[2] = readBuffer[m_LengthHighByte];
                        ReceivedBuffer[3] = readBuffer[m_LengthLowByte];
                        // The top bit of the length field is the ASCII flag and is masked off. The
                        // length counts the two command bytes plus the data: bytes 0x80 0x0A give
                        // 10, and 10 + 6 = 16 bytes are read next, being 2 command bytes, 8 data
                        // bytes, 4 CRC characters and CR LF.
                        UInt16 responseDataSize = (UInt16)((readBuffer[1] & 0x7F) << 8);//only 15 LSB
                        responseDataSize += readBuffer[2];

                        //Add to get the full payload.
                        //2 Data field on instrument is the sum of "Query-bytes in the payload" and "CRC - 2 bytes" 
                        // part of the 2 preamble bytes plus the two terminator bytes
                        responseDataSize += 2; //the size of the CRC - after encoding into ASCII text

                        responseDataSize += 2;//the two preamble size bytes 
                        responseDataSize += 2;//the two terminators

                        NumberOfBytesRead = 0;
                        // The read is skipped when the frame would not fit the 4096-byte buffers
                        // after the 4 preamble bytes. The byte count then stays 0, which can never
                        // equal the size of at least 6, so the frame is dropped.
                        if (responseDataSize <= readBuffer.Length &&
                            m_PacketHeaderSize - 2 + responseDataSize <= ReceivedBuffer.Length)
                        {
                            m_DataProvider.Read(readBuffer, responseDataSize, ref NumberOfBytesRead);
                        }
                        if (NumberOfBytesRead == responseDataSize)
                        {
                            // The rest lands after the 4 preamble bytes, giving ReceivedBuffer the
                            // layout ProcessResponse expects: preamble at 0–3, command field at
                            // 4–5, data from 6.
                            Array.Copy(readBuffer, 0, ReceivedBuffer, m_PacketHeaderSize - 2, responseDataSize);
                            UInt16 respCombindedCmd = (UInt16)(ReceivedBuffer[m_PacketHeaderSize - 2] << 8);
                            respCombindedCmd += ReceivedBuffer[m_PacketHeaderSize - 1];
                            byte systemCmdId = (byte)(ReceivedBuffer[4] >> 4); //only 12 LSBits are CmdID; the 4 MSBits form the system command, in this case Error message 0xF
                            // A reply whose top nibble is 0xF is accepted whatever its command
                            // field, so instrument error replies reach ProcessResponse. Any other
                            // reply must match both the last command id (the low 12 bits) and the
                            // last system command id.
                            if ((0xF == systemCmdId || (LastSentCommandId == SerialPortCommunicationHelper.GetSubCmd(respCombindedCmd)) &&
                                (LastSentSystemCommandId == systemCmdId)))
                            {
                                // Adding the 4 preamble bytes gives the frame's full length, so
                                // the two bytes just before it must be CR LF; with length 10 these
                                // are bytes 18 and 19.
                                responseDataSize += 4;//CMD ID and prefix lenght, not calculated in responseDataSize
                                if (ReceivedBuffer[responseDataSize - 1] == 0x0A &&
                                    ReceivedBuffer[responseDataSize - 2] == 0x0D)
                                {
                                    responseReceived = true;
                                }
                            }
                        }
                    }
                }
                // This sleep runs after every pass, including the one that accepted a reply.
                Thread.Sleep(IntervalToCheckResponse);
            }

            return responseReceived;
        }

        /// <summary>
        /// Processes the response.
        /// Verifies the CRC and responded Error msg.
        /// Invokes the callback.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <returns><c>true</c> if the response was processed,<c>false</c> if error code is received or if CRC is wrong.</returns>
        /// <exception cref="System.ServiceModel.CommunicationException"></exception>
        private bool ProcessResponse(Command cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("cmd");
            }
            bool eventAccepted = false;
            // Example: length 10 gives 8 data bytes. The CRC covers bytes 0–13 (preamble, command
            // field and data), its four hex characters sit at 14–17, and the callback receives
            // bytes 6–13.
            uint responseDataSize = ((uint)ReceivedBuffer[2] << 8); //1 MSB is to indicate ASCII, the other 15 LSBits contains the length for the response
            responseDataSize += ReceivedBuffer[3];
            responseDataSize &= 0x7FFF;

            //in bytes for Data field on instrument is the sum of "Query-bytes in the payload" 
            uint responseQueryBytesDataSize = responseDataSize - 2;//the CRC, in bytes for Data field on instrument is the sum of "Query-bytes in the payload"
            
            //CRC16 calculation for received packet
            byte[] crcResponse = new byte[4];

            ushort responseCrcChecksum = SerialPortCommunicationHelper.ComputeCRC16(ReceivedBuffer, (ushort)(m_PacketHeaderSize + responseQueryBytesDataSize));
            Array.Copy(ReceivedBuffer, (m_PacketHeaderSize + responseQueryBytesDataSize), crcResponse, 0, 4);

            //CRC check
            if (SerialPortCommunicationHelper.ConvertAsciiBytesToUshort(crcResponse) == responseCrcChecksum)
            {
                // Error replies, marked by system command 0xF, skip the size check and the
                // callback.
                byte respSysCmd = CommunicationHelper.GetSystemCmd(ReceivedBuffer[m_PacketHeaderSize - 2]);
                //check command is executed successfully and response is received from the device
                //if Error message then send error event and audit message and a corresponding exception 
                if (0xF != respSysCmd)
                {
                    //CRC16 calculation for received packet (find the number of bytes to be received from the header byte of the response)
                    if (responseQueryBytesDataSize > cmd.ExpectedResponseDataSize && m_TotalCrcCheckError < MaxCrcCheckError)
                    {

                        m_TotalCrcCheckError++;

                        if (m_TotalCrcCheckError == MaxCrcCheckError)
                        {
                            string message = String.Format(CultureInfo.CurrentCulture, Error.MaxCrcCheckErrorReached, MaxCrcCheckError);
                            m_Context.AuditMessage(AuditLevel.INSTRUMENT_AUDIT_WARNING, message);
                        }

                        throw new CommunicationException(Error.SerialCommunicationCrcCheckError);

                    }

                    //Response received, marshal the buffer to a proper data structure

                    byte[] data = new byte[responseQueryBytesDataSize];
                    Array.Copy(ReceivedBuffer, m_PacketHeaderSize, data, 0, responseQueryBytesDataSize);

                    // The callback runs on the thread calling Execute while m_LockObject is held.
                    if(cmd.DeviceCallback !=null)
                    {
                        cmd.DeviceCallback(data);
                    }

                    //Event should be processed. 
                    eventAccepted = true;
                }
                else
                {
                    // An error reply carries its code in byte 5, the low byte of the command
                    // field.
                    var respError = (SerialPortResponseError)ReceivedBuffer[m_ErrorCodePostion];

                    string errorMessage = SerialPortCommunicationHelper.GetErrorMessage(respError, cmd.CmdId);
                    // If the message is empty or the limit has been reached, nothing is thrown and
                    // the method returns false.
                    if (errorMessage.Length > 0 && m_TotalResponseError < MaxResponseError)
                    {
                        m_TotalResponseError++;

                        if (m_TotalResponseError == MaxResponseError)
                        {
                            string message = String.Format(CultureInfo.CurrentCulture,
                                                           Error.MaxResponseErrorReached, MaxResponseError);
                            m_Context.AuditMessage(AuditLevel.INSTRUMENT_AUDIT_WARNING, message);
                        }
                        throw new CommunicationException(errorMessage);
                    }
                }
            }
            else if (m_TotalCrcChecksumError < MaxCrcChecksumError)
            {
                // A CRC mismatch throws while below the limit. After that, mismatching replies
                // return false without reaching the callback.
                m_TotalCrcChecksumError++;

                if (m_TotalCrcChecksumError == MaxCrcChecksumError)
                {
                    string message = String.Format(CultureInfo.CurrentCulture,
                                                   Error.MaxCrcChecksumErrorReached, MaxCrcChecksumError);
                    m_Context.AuditMessage(AuditLevel.INSTRUMENT_AUDIT_WARNING, message);
                }
                throw new CommunicationException(Error.CRCChecksumFailed);
            }

            return eventAccepted;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is connection closed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is connection closed; otherwise, <c>false</c> if this instance is connection is open.
        /// </value>
        public bool IsCommunicationClosed { get; private set; }

        /// <summary>
        /// Creates the communication thread.
        /// </summary>
        private void CreateThread()
        {
            m_Thread = new Thread(ThreadProcedure);
            m_Thread.Name = "Serial Port communication thread";
        }

        /// <summary>
        /// Starts the communication thread.
        /// </summary>
        private void StartThread()
        {
            if (m_Thread == null || (m_Thread.ThreadState & System.Threading.ThreadState.Stopped) != 0)
            {
                CreateThread();
            }
            m_Thread.Start();
            IsCommunicationClosed = false;
        }

        /// <summary>
        /// Stops the communication thread.
        /// </summary>
        private void StopThread()
        {
            if (m_Thread == null)
            {
                return;
            }
            // The thread checks the event between queue passes. A pass that is executing commands
            // only notices it once the queue is empty or IsCommunicationClosed is set.
            m_ThreadStopEvent.Set();
            //wait until thread is terminated
            if (!m_Thread.Join(m_DefaultStopThreadTimeout))
            {
                Trace.WriteLine("Aborting communication thread");
                // After 2 s the thread is aborted and given another 2 s; the reference is dropped
                // only on this path.
                m_Thread.Abort();
                //if thread didn't react on a terminate signal, try abort.
                if (!m_Thread.Join(m_DefaultStopThreadTimeout))
                {
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Communication thread could be terminated after {0} seconds", (2 * m_DefaultStopThreadTimeout.Seconds)));
                }
                else
                {
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Communication thread terminates after {0} seconds", m_DefaultStopThreadTimeout.Seconds));
                }
                m_Thread = null;
            }
            else
            {
                Trace.WriteLine("Communication thread terminates.");
            }
        }

        /// <summary>
        /// Executes next commands in the queue.
        /// </summary>
        protected void ThreadProcedure()
        {
            // WaitOne(1) both polls the stop event and limits an idle loop to about one pass per
            // millisecond.
            while (!m_ThreadStopEvent.WaitOne(1))
            {
                try
                {
                    ProcessCommandQueue();
                }
                catch (ThreadAbortException exception)
                {
                    // ResetAbort keeps the thread alive long enough to return to WaitOne. The stop
                    // event set by StopThread is still signalled, so the loop then ends.
                    Thread.ResetAbort();
                    Trace.WriteLine(exception.Message);
                }
                catch (Exception exception)
                {
                    // Any other exception, including the one Execute rethrows at the failure
                    // limit, closes the link from this thread.
                    m_Context.AuditMessage(AuditLevel.MAINTENANCE_AUDIT_ERROR, exception.Message);
                    Close();
                }
            }
        }


        public IEnumerable<Command> GetStatusCommands()
        {
            List<Command> statusCommands = new List<Command>();
            // Queried afresh on every call, so symbol groups added later are picked up at the next
            // tick.
            foreach (ISymbolGroup symbolGroup in m_Context.SymbolGroups)
            {
                statusCommands.AddRange(symbolGroup.StatusCommands);
            }
            return statusCommands;
        }

        /// <summary>
        /// Called when status update timer is elapsed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
        private void OnAddStatusCommands(object sender, ElapsedEventArgs e)
        {
            // An expired lock is cleared on the timer tick, which fires its Finished callback on
            // the timer thread.
            if (CommunicationLock != null && CommunicationLock.HasLockTimeElapsed)
            {
                CommunicationLock = null;
            }
            AddCmdToQueue(GetStatusCommands());
        }
        
        /// <summary>
        /// Gets the status command ids.
        /// </summary>
        /// <returns>An enumeration of the status command ids.</returns>
        private IEnumerable<uint> GetStatusCommandIds()
        {
            // Select is deferred, so each enumeration of the returned ids rebuilds the status
            // command list.
            return GetStatusCommands().Select<Command, uint>(command => command.CmdId);
        }
        /// <summary>
        /// Processes the command queue containing the commands to execute
        /// </summary>
        private void ProcessCommandQueue()
        {
            Command command;
            // IsCommunicationClosed is checked before each dequeue so Close stops the loop between
            // commands.
            while (!IsCommunicationClosed && TryGetNextCommand(out command))
            {
                Execute(command);
            }
        }

        /// <summary>
        /// Tries to get next command from the queue.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns><c>true</c> when the command is available.</returns>
        private bool TryGetNextCommand(out Command command)
        {
            bool result = false;
            command = null;
            // The queue is locked because the timer thread and callers of Add enqueue while this
            // thread dequeues.
            lock (m_CommandQueue)
            {
                if (m_CommandQueue.Count > 0)
                {
                    command = m_CommandQueue.Dequeue();
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the commands to a queue.
        /// </summary>
        /// <param name="commands">The commands.</param>
        private void AddCmdToQueue(IEnumerable<Command> commands)
        {
            lock (m_CommandQueue)
            {
                // Except skips commands already waiting and also collapses duplicates within the
                // batch, both judged by s_CommandComparer, so status polls do not pile up while
                // the thread is behind.
                foreach (Command command in commands.Except(m_CommandQueue, s_CommandComparer))
                {
                    m_CommandQueue.Enqueue(command);
                }
            }
        }
        #endregion private methods

        #region Status Update timer management
        /// <summary>
        /// timer to updates status
        /// </summary>
        private System.Timers.Timer m_StatusUpdateTimer;

        /// <summary>
        /// Uses timer to updates status.
        /// </summary>
        /// <value>
        /// The timer to updates status.
        /// </value>
        private System.Timers.Timer StatusUpdateTimer
        {
            get
            {
                if (m_StatusUpdateTimer == null)
                {
                    // Created lazily on first use with the 1000 ms default. AutoReset stays true,
                    // so it keeps firing until stopped.
                    m_StatusUpdateTimer = new System.Timers.Timer();
                    m_StatusUpdateTimer.Interval = m_DefaultSymbolStatusUpdateInterval;
                    m_StatusUpdateTimer.Elapsed += OnAddStatusCommands;
                }
                return m_StatusUpdateTimer;
            }
        }

        /// <summary>
        /// Gets or sets the symbols status update interval.
        /// </summary>
        /// <value>
        /// The symbols status update interval.
        /// </value>
        public double SymbolsStatusUpdateInterval
        {
            get { return StatusUpdateTimer.Interval; }
            // In milliseconds; System.Timers.Timer rejects values of zero or less.
            set { StatusUpdateTimer.Interval = value; }
        }
        #endregion Status Update timer management
    }
}
