/*
 * Runs a background worker thread that takes firmware commands from a queue, writes each one as a
 * packet through the data provider, reads length-prefixed response packets and hands their data to
 * the callbacks of registered status commands. Open must be called first: it resets the counters,
 * opens the provider and starts the thread, and Close or Dispose undo this. Queued commands and
 * status polling stay held until a GetAll multi-packet sequence has finished. After that, the
 * thread polls the changes count, then single changes, then errors. The thread and outside callers
 * share m_CanExecuteCommand, m_GetAllDone and m_ChangesCount. Execute serialises each send and
 * read under m_LockObject, and an optional CommunicationLock can limit which commands get through
 * until the status timer expires it.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Symbols = Mivotor.Chromeleon.Symbols;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using Mivotor.Chromeleon.DDK.IC.Common;
using System.Text;
using System.Globalization;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    public class Communication : ICommunication, IDisposable
    {
        /// <summary>
        /// Audit level used for the trace-style messages about blocking, syncing and long reads.
        /// </summary>
        private static readonly Symbols.AuditLevel s_DebugLevel = Symbols.AuditLevel.Debug;

        /// <summary>
        /// Commands whose reply is a series of packets ended by the end-of-multiple marker. Sending
        /// one blocks queued commands and polling until that marker arrives, and the end of GetAll
        /// also sets m_GetAllDone.
        /// </summary>
        public static readonly IDictionary<MultiplePacketsType, IFirmwareCommandInfo> MultiplePacketsCommands =
                new Dictionary<MultiplePacketsType, IFirmwareCommandInfo>
                {
                    { MultiplePacketsType.GetAll, new FirmwareCommandInfo(CommandType.Handshake,  2, "get all") },
                    { MultiplePacketsType.GetConfig, new FirmwareCommandInfo(CommandType.Handshake,  5, "get config") },
                };

        /// <summary>
        /// Firmware download commands also block other commands. Their responses are read with the
        /// longer FirmwareDownloadResponseTimeout, and only the End command re-enables execution
        /// when its response arrives.
        /// </summary>
        public static readonly IDictionary<FirmwareDownloadCmd, IFirmwareCommandInfo> FirmwareDownloadCommands =
                new Dictionary<FirmwareDownloadCmd, IFirmwareCommandInfo>
                {
                    { FirmwareDownloadCmd.Start, new FirmwareCommandInfo(CommandType.DownloadFirmware, 1, "start download") },
                    { FirmwareDownloadCmd.Download, new FirmwareCommandInfo(CommandType.DownloadFirmware, 2, "firmware download") },
                    { FirmwareDownloadCmd.End, new FirmwareCommandInfo(CommandType.DownloadFirmware, 3, "end download") },
                };

        /// <summary>
        /// Polled when the local change count is zero; HandledChangesCountPacket parses its reply
        /// into m_ChangesCount.
        /// </summary>
        public static readonly IFirmwareCommand ChangesCountCommand = FirmwareCommand.CreateCommand(new FirmwareCommandInfo(CommandType.Handshake, 6, "get change count"));

        /// <summary>
        /// Sent once for each pending change. Its reply carries another command's id, so
        /// CheckResponseMatching skips it.
        /// </summary>
        public static readonly IFirmwareCommand SingleChangeCommand = FirmwareCommand.CreateCommand(new FirmwareCommandInfo(CommandType.Handshake, 7, "get single change"));

        /// <summary>
        /// Sent after every changes-count poll and again while MoreError stays true; error-type
        /// replies are handled by HandledErrorPacket.
        /// </summary>
        public static readonly IFirmwareCommand GetErrorCommand = FirmwareCommand.CreateCommand(new FirmwareCommandInfo(CommandType.Error, 0, "get error"));

        /// <summary>
        /// Cached so that firmware error codes at or below s_CommandErrorCodeStart can be routed to
        /// the status callbacks registered under the GetError id.
        /// </summary>
        private static readonly uint s_GetErrorCommandUniqueId = GetErrorCommand.FirmwareCommandInfo.UniqueCommandId;

        /// <summary>
        /// Seed list for a CommunicationLock assigned without PermittedCommands; the setter copies
        /// it and appends every status command id, so polling keeps running while the lock is held.
        /// </summary>
        private static readonly List<uint> s_AllowedCommmandsDuringCalibration = new List<uint>
        {
            SingleChangeCommand.FirmwareCommandInfo.UniqueCommandId,
            ChangesCountCommand.FirmwareCommandInfo.UniqueCommandId,
            GetErrorCommand.FirmwareCommandInfo.UniqueCommandId,
        };


        public static readonly string AckString = "ack";

        private static readonly string s_WorkerThreadNameFormat = "Communication thread: {0}";

        /// <summary>
        /// Measures time since the last changes-count poll. Open restarts it, the end of GetAll
        /// restarts it, and DoTasks stops it and resumes it so the elapsed time keeps accumulating
        /// between polls.
        /// </summary>
        private readonly Stopwatch m_Stopwatch = new Stopwatch();

        /// <summary>
        /// Filled by TransmitCommand inside Execute's m_LockObject section; its size caps the
        /// length of an outgoing packet.
        /// </summary>
        private readonly byte[] m_SendBuffer = new byte[MaxUsbBufferSize];

        /// <summary>
        /// ReadPacket assembles the length bytes and the body here. Any part of a body beyond
        /// MaxUsbBufferSize is not copied.
        /// </summary>
        private readonly byte[] m_ReceivedBuffer = new byte[MaxUsbBufferSize];

        /// <summary>
        /// Pending commands, accessed only under a lock on the queue itself. AddCmdToQueue rejects
        /// duplicates, and only TryGetNextCommand on the worker thread removes commands from the
        /// front.
        /// </summary>
        private readonly Queue<IFirmwareCommand> m_CommandsQueue = new Queue<IFirmwareCommand>();

        private int m_MaxRetries = 3;
        /// <summary>
        /// Each of these limits caps how many errors of one kind LogCommunicationError audits. Open
        /// sums the three into m_MaxFailedCmds, so with the defaults that is 5 + 5 + 5 = 15.
        /// </summary>
        private int m_MaxReadResponseError = 5;
        private int m_MaxSendCmdTimeoutError = 5;
        private int m_MaxWrongDataSizeError = 5;
        private readonly int m_MaxCommandMismatchError = 5;

        /// <summary>
        /// Serialises Execute's send-and-read section with the CommunicationLock setter, so a lock
        /// change cannot interleave with a command in flight.
        /// </summary>
        private readonly object m_LockObject = new object();
        /// <summary>
        /// StopThread sets this event. The worker also uses it as an interruptible sleep by waiting
        /// on it with timeouts. Dispose sets it to null, and StopTask treats that as a stop
        /// request.
        /// </summary>
        private AutoResetEvent m_ThreadStopEvent = new AutoResetEvent(false);

        /// <summary>
        /// Status commands grouped by unique command id. Several commands may share an id, and each
        /// of their callbacks receives the response data.
        /// </summary>
        private readonly IDictionary<uint, IList<IFirmwareCommand>> m_StatusCommands = new Dictionary<uint, IList<IFirmwareCommand>>();

        private CommunicationLock m_CommunicationLock;

        /// <summary>
        /// False until a GetAll response sequence ends. TransmitCommand clears it each time GetAll
        /// is sent, and TryGetNextCommand and status polling both wait for it.
        /// </summary>
        private bool m_GetAllDone;

        /// <summary>
        /// Cleared by CheckBlockingExecution before a multi-packet or firmware download command is
        /// sent, and set again when that sequence ends; queued commands and polling run only while
        /// it is true.
        /// </summary>
        private bool m_CanExecuteCommand;

        /// <summary>
        /// Change count reported by the last changes-count response. DoTasks decrements it once for
        /// each SingleChangeCommand it sends.
        /// </summary>
        private short m_ChangesCount;

        /// <summary>
        /// True after Open or a USB reopen, so the next Execute first drains stale packets through
        /// CheckSyncCommands.
        /// </summary>
        private bool m_FirstExecutedCommandAfterOpen;

        private System.Timers.Timer m_StatusUpdateTimer;

        /// <summary>
        /// Reset to zero by Open; TempLog writes only while it is above zero.
        /// </summary>
        private int m_SuccessiveBadStatusPolls;

        private int m_TotalReadResponseError;

        private int m_TotalSendCmdTimeoutError;

        private int m_TotalWrongDataSizeError;

        /// <summary>
        /// Number of mismatch warnings written since Open; CheckResponseMatching stops warning
        /// after m_MaxCommandMismatchError of them.
        /// </summary>
        private int m_CommandMismatchLoggedCount;

        private int m_MaxFailedCmds;

        /// <summary>
        /// Counts command-related firmware errors that have been audited; HandledErrorPacket stops
        /// auditing them once this reaches MaxFailedCmds.
        /// </summary>
        private ushort m_TotalFailedCmds;

        private Thread m_Thread;

        /// <summary>
        /// ASCII bytes of AckString; a response whose data equals these bytes is treated as a bare
        /// acknowledgement by HandledAckPacket.
        /// </summary>
        internal static readonly byte[] AckBytes = System.Text.Encoding.ASCII.GetBytes(AckString);

        /// <summary>
        /// Size of both the send and the receive buffer; responses longer than this are truncated
        /// when copied.
        /// </summary>
        internal static readonly ushort MaxUsbBufferSize = 13388;

        private static readonly TimeSpan s_DefaultResponseTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Short read timeout used while draining pending packets. ReadPacket compares against it
        /// so that these expected timeouts are not counted as errors.
        /// </summary>
        private static readonly TimeSpan s_SyncResponseTimeout = TimeSpan.FromMilliseconds(500);

        private static readonly TimeSpan s_DefaultFirmwareDownloadResponseTimeout = TimeSpan.FromSeconds(15);

        private static readonly TimeSpan s_DefaultStopThreadTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Interval of the lock-expiry timer, and also the minimum gap in milliseconds between
        /// changes-count polls in DoTasks.
        /// </summary>
        private static readonly int m_DefaultStatusUpdateInterval = 500;

        /// <summary>
        /// Registry value, read under the provider's product name, that sets the pause after each
        /// send and between queued commands; the default applies only when reading it throws.
        /// </summary>
        private static readonly string s_SleepTimeBetweenCommandsKey = "SleepMsBetweenCommands";
        private static readonly double s_SleepTimeBetweenCommandsDefault = 1;

        /// <summary>
        /// Reads that wait longer than this are audited by LogLongTimeToRead.
        /// </summary>
        private static readonly long s_LogTimeout = 100; // ms

        private static readonly int s_MaxBytesLogged = 32;

        /// <summary>
        /// Pause between opening the data provider and starting the worker thread.
        /// </summary>
        private static readonly TimeSpan s_DelayBeforeStart = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Firmware error codes above this value are command errors, and subtracting it gives the
        /// ResponseError value, so a code of 9993 becomes ResponseError 3. Codes at or below it are
        /// treated as status error codes.
        /// </summary>
        private static readonly ushort s_CommandErrorCodeStart = 9990; // Refer to table in "Command error handling concept V2.4.pdf" sheet "Error Numbers"

        /// <summary>
        /// Only stores the context and the provider and gives the provider the same context;
        /// nothing is opened until Open is called.
        /// </summary>
        public Communication(ICommunicationContext context, IDataProvider dataProvider)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (dataProvider == null)
            {
                throw new ArgumentNullException(nameof(dataProvider));
            }

            Context = context;
            DataProvider = dataProvider;
            DataProvider.Context = context;
        }

        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        public static int GetTimeout(int value)
        {
            return value;
        }

        /// <summary>
        /// Calls to this method are removed outside DEBUG builds. It traces the caller's method
        /// name and breaks only when a debugger is attached.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void BreakIfDebuggerIsAttached(string text = null)
        {
            Trace.WriteLine("BreakIfDebuggerIsAttached" + (string.IsNullOrEmpty(text) ? string.Empty : " - " + text) + " - called from " + CallerMethodName);
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        //This function is called in driver's main thread, NOT communication thread.
        public bool SendBlockingCommand<T>(IFirmwareCommandInfo firmwareCommand, T data, System.Action<byte[]> callback,
                    bool disconnectCommand, TimeSpan timeout)
        {
            // A closed communication returns true without sending anything, so callers cannot tell
            // this apart from a completed command.
            if (IsCommunicationClosed)
            {
                return true;
            }

            // Setting this flag makes StopTask true, so the worker takes no more queued commands.
            // The command itself is passed to Execute with checkStopTask set to false, which lets
            // it be sent anyway. Upload commands at the front of the queue are dropped first.
            SentDisconnectCommand = disconnectCommand;
            if (disconnectCommand)
            {
                RemoveFrontUploadCommands();
            }

            // The command runs synchronously on this thread through Execute, with a wrapper
            // callback that sets this manual-reset event. The wrapper runs only where
            // ProcessPacket's handlers call the sent command's own AfterReceived callback: for an
            // ack, the end of a multi-packet sequence or a firmware download response. Because the
            // event stays set, a callback that has already fired makes WaitOne return at once.
            using (var callbackEvent = new ManualResetEvent(false))
            {
                if (data == null)
                {
                    Execute(FirmwareCommand.CreateCommand(firmwareCommand,
                        buffer =>
                        {
                            if (callback != null)
                            {
                                callback(buffer);
                            }

                            callbackEvent.Set();
                        }
                        , CallbackTime.AfterReceived)
                        , !disconnectCommand);
                }
                else
                {
                    Execute(FirmwareCommand.CreateCommand(firmwareCommand, data,
                        buffer =>
                        {
                            if (callback != null)
                            {
                                callback(buffer);
                            }

                            callbackEvent.Set();
                        }
                        , CallbackTime.AfterReceived)
                        , !disconnectCommand);
                }
                // If no such callback fires within the timeout, a CommunicationException naming
                // the command is thrown.
                if (!callbackEvent.WaitOne(timeout))
                {
                    throw new CommunicationException(string.Format(CultureInfo.CurrentCulture, Error.TimeoutToCompleteBlockingCommand, firmwareCommand));
                }
            }

            if (disconnectCommand)
            {
                DriverHelper.DebugLog(Context, "sent disconnect, queued cmds = {0}", m_CommandsQueue.Count);
            }

            return true;
        }

        [DebuggerStepThrough]
        private static string GetMethodName(MethodBase method)
        {
            if (method == null)
            {
                return string.Empty;
            }

            if (method.DeclaringType == null)
            {
                return method.Name;
            }

            return method.DeclaringType.Name + "." + method.Name;
        }

        /// <summary>
        /// Frame 2 skips this getter and the method that reads it, giving the name of that method's
        /// caller.
        /// </summary>
        private static string CallerMethodName
        {
            [DebuggerStepThrough]
            get { return GetMethodName(new StackFrame(2).GetMethod()); }
        }

        // blocking
        public bool Open()
        {
            // Open resets all per-session counters and flags before opening the provider.
            // m_GetAllDone starts as false and TryGetNextCommand requires it, so the first GetAll
            // has to go through Execute or SendBlockingCommand rather than the queue.
            m_MaxFailedCmds = this.MaxReadResponseError + this.MaxSendCmdTimeoutError + this.MaxWrongDataSizeError;
            m_ChangesCount = 0;
            SentDisconnectCommand = false;
            MoreError = false;
            // The getter creates and starts the timer on first use; the timer's only job here is
            // to expire CommunicationLock.
            StatusUpdateTimer.Start();

            m_SuccessiveBadStatusPolls = 0;
            m_TotalReadResponseError = 0;
            m_TotalSendCmdTimeoutError = 0;
            m_TotalWrongDataSizeError = 0;
            m_CanExecuteCommand = true; // true when open
            m_GetAllDone = false;
            m_FirstExecutedCommandAfterOpen = true;
            FirmwareDownloadResponseTimeout = s_DefaultFirmwareDownloadResponseTimeout;
            ResponseTimeout = s_DefaultResponseTimeout;
            m_CommandMismatchLoggedCount = 0;

            m_Stopwatch.Reset();
            m_Stopwatch.Start();
            var successful = true;

            // The order matters: the provider must be open before the worker thread starts reading
            // from it. The sleep time is read from the registry only after the thread has started.
            try
            {
                DataProvider.Open();
                Thread.Sleep(s_DelayBeforeStart);
                StartThread();
                GetSleepTimeBetweenCommands();
            }
            catch (SEHException ex)
            {
                AuditException(Symbols.AuditLevel.Error, ex);
                Context.DisconnectDriver();
                successful = false;
            }
            catch (Exception ex)
            {
                AuditException(Symbols.AuditLevel.Error, ex);
                Context.DisconnectDriver();
                successful = false;
            }

            IsCommunicationClosed = !successful;
            return successful;
        }

        // blocking
        public void Close()
        {
            try
            {
                // Close stops the timer, empties the queue and marks the communication closed,
                // which makes StopTask true, before it stops the thread. The provider is closed in
                // finally, even if stopping the thread throws.
                if (m_StatusUpdateTimer != null)
                {
                    m_StatusUpdateTimer.Stop();
                }
                m_CommandsQueue.Clear();
                IsCommunicationClosed = true;
                StopThread();
            }
            catch (SEHException ex)
            {
                Context.DisconnectDriver();
                AuditException(Symbols.AuditLevel.Error, ex);
            }
            catch (Exception ex)
            {
                Context.DisconnectDriver();
                AuditException(Symbols.AuditLevel.Error, ex);
            }
            finally
            {
                DataProvider.Close();
            }
        }

        // Adds firmware command to the commands queue - this operation is asynchronous
        public void QueueCmd(IFirmwareCommandInfo firmwareCommand)
        {
            if (firmwareCommand == null)
            {
                throw new ArgumentNullException(nameof(firmwareCommand));
            }

            AddCmdToQueue(new FirmwareCommand(firmwareCommand));
        }

        public void QueueCmd(IFirmwareCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            AddCmdToQueue(command);
        }

        private void AddCmdToQueue(IFirmwareCommand command)
        {
            // The duplicate check is a linear scan using Equals; a command equal to one already
            // pending is dropped silently.
            lock (m_CommandsQueue)
            {
                if (!m_CommandsQueue.Any(commandInQueue => commandInQueue.Equals(command)))
                {
                    m_CommandsQueue.Enqueue(command);
                }
            }
        }

        // Remove upload commands from the front of the queue.
        // Need a lock to prevent asynchronous modification of the queue.
        private void RemoveFrontUploadCommands()
        {
            // Removal stops at the first command that is not an upload, so later upload commands
            // stay queued; for example, [upload, upload, status, upload] becomes [status, upload].
            lock (m_CommandsQueue)
            {
                while (m_CommandsQueue.Count > 0 && m_CommandsQueue.Peek() is IFirmwareCommand command && CommunicationHelper.IsUploadCommand(command.FirmwareCommandInfo))
                {
                    m_CommandsQueue.Dequeue();
                }
            }
        }

        // blocking
        public bool SendCommand(IFirmwareCommand command)
        {
            // Only writes the packet and runs an AfterSent callback with null data; Execute reads
            // the response.
            if (TransmitCommand(command))
            {
                if (HasCallbackAfterSent(command))
                {
                    command.DeviceCallback(null);
                }
                return true;
            }

            return false;
        }

        //begin comm thread methods
        private void CreateThread()
        {
            // The thread name includes the provider's product name.
            m_Thread = new Thread(ThreadProcedure)
            {
                Name = string.Format(CultureInfo.InvariantCulture, s_WorkerThreadNameFormat, DataProvider.ProductName)
            };
        }

        // To simplify, exceptions won't be caught
        private void StartThread()
        {
            // Created only when needed. A Thread object cannot be started twice, so StopThread
            // clears the field and the next Open creates a new thread.
            if (m_Thread == null)
            {
                CreateThread();
            }

            m_Thread.Start();
            IsCommunicationClosed = false;
        }

        private void StopThread()
        {
            // StopThread signals the stop event and joins for up to two seconds. If the thread has
            // not ended by then, it aborts the thread and joins again. The join is skipped when
            // Close runs on the worker thread itself, for example from LogCommunicationError or
            // Execute's SEH handler, because a thread cannot join itself.
            if (m_Thread == null)
            {
                return;
            }

            m_ThreadStopEvent.Set();
            if (m_Thread != Thread.CurrentThread)
            {
                var hasThreadEnded = m_Thread.Join(s_DefaultStopThreadTimeout);
                if (!hasThreadEnded)
                {
                    DriverHelper.DebugLog(Context, "Aborting communication thread");
                    m_Thread.Abort();
                    hasThreadEnded = m_Thread.Join(s_DefaultStopThreadTimeout);
                    if (!hasThreadEnded)
                    {
                        DriverHelper.DebugLog(Context, string.Format(CultureInfo.CurrentCulture, "Communication thread could be terminated after {0} seconds", 2 * s_DefaultStopThreadTimeout.Seconds));
                    }
                    else
                    {
                        DriverHelper.DebugLog(Context, string.Format(CultureInfo.CurrentCulture, "Communication thread terminates after {0} seconds", s_DefaultStopThreadTimeout.Seconds));
                    }

                    m_Thread = null;
                }
                else
                {
                    DriverHelper.DebugLog(Context, "Communication thread terminates.");
                }
            }
            m_Thread = null;
        }

        protected void ThreadProcedure()
        {
            // Each pass waits 1 ms on the stop event and then runs DoTasks. Exceptions are audited
            // and the loop goes on; after an abort, ResetAbort cancels the rethrow so that the
            // loop condition decides whether to exit.
            while (!StopTask && !m_ThreadStopEvent.WaitOne(1))
            {
                try
                {
                    DoTasks();
                }
                catch (ThreadAbortException ex)
                {
                    Thread.ResetAbort();
                    DriverHelper.DebugLog(Context, ex.Message);
                }
                catch (Exception ex)
                {
                    AuditException(Symbols.AuditLevel.Error, ex);
                }
            }
        }

        // Called in creating communication and when new firmware downloaded
        public void UpdateStatusCommandCollection()
        {
            // Rebuilds the id-to-commands map from every symbol group in the context under the
            // map's lock. Null groups, and groups without status commands, are skipped with a
            // debug note.
            lock (m_StatusCommands)
            {
                m_StatusCommands.Clear();

                foreach (var symbolGroup in Context.CmSymbolGroups)
                {
                    if (symbolGroup != null && symbolGroup.StatusCommands != null)
                    {
                        foreach (IFirmwareCommand firmwareCommand in symbolGroup.StatusCommands)
                        {
                            var id = firmwareCommand.FirmwareCommandInfo.UniqueCommandId;
                            if (!m_StatusCommands.ContainsKey(id))
                            {
                                m_StatusCommands[id] = new List<IFirmwareCommand>();
                            }
                            m_StatusCommands[id].Add(firmwareCommand);
                        }
                    }
                    else
                    {
                        DriverHelper.DebugLog(Context, "Assert: either symbol group or its StatusCommands is null");
                    }
                }

                DriverHelper.DebugLog(Context, "Complete GetStatusCommands");
            }
        }

        private IEnumerable<uint> GetStatusCommandUniqueIds()
        {
            // Simultaneous calls to this method will raise an InvalidOperationException exception. Adding or removing elements from the collection while an enumeration is
            // in progress will result in undefined behavior, throw an exception, or corrupt the state of the iterator.
            lock (m_StatusCommands)
            {
                // Returns the dictionary's own Keys view rather than a copy; the CommunicationLock
                // setter copies it straight into a list.
                return m_StatusCommands != null ? m_StatusCommands.Keys : null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Close runs first so that the thread has stopped before the stop event is closed.
            // Setting the event to null keeps StopTask true from then on, and the timer handler is
            // detached before the timer is disposed.
            if (disposing)
            {
                Close();

                m_ThreadStopEvent.Close();
                m_ThreadStopEvent = null;

                if (m_StatusUpdateTimer != null)
                {
                    m_StatusUpdateTimer.Elapsed -= OnTimeElapsed;
                    m_StatusUpdateTimer.Close();
                    m_StatusUpdateTimer.Dispose();
                    m_StatusUpdateTimer = null;
                }

                DataProvider.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal ICommunicationContext Context { get; set; }

        /// <summary>
        /// Pause after each send before reading, and between queued commands. It keeps its current
        /// value, zero at first, when the registry value is absent without an exception.
        /// </summary>
        private TimeSpan SleepTimeBetweenCommands { get; set; }

        public bool CanExecuteCommand
        {
            get { return m_CanExecuteCommand; }
        }

        public IDataProvider DataProvider { get; private set; }

        public string UsbAddress { get { return DataProvider.UsbAddress; } }

        public int MaxRetries
        {
            get { return m_MaxRetries; }
            set { m_MaxRetries = value; }
        }

        public int MaxReadResponseError
        {
            get { return m_MaxReadResponseError; }
            set { m_MaxReadResponseError = value; }
        }

        public int MaxSendCmdTimeoutError
        {
            get { return m_MaxSendCmdTimeoutError; }
            set { m_MaxSendCmdTimeoutError = value; }
        }

        public int MaxWrongDataSizeError
        {
            get { return m_MaxWrongDataSizeError; }
            set { m_MaxWrongDataSizeError = value; }
        }

        /// <summary>
        /// Open overwrites this with the sum of the three error limits, so a value set before Open
        /// does not survive it.
        /// </summary>
        public int MaxFailedCmds
        {
            get { return m_MaxFailedCmds; }
            set { m_MaxFailedCmds = value; }
        }

        /// <summary>
        /// True while the last error packet carried a nonzero code; DoTasks keeps sending
        /// GetErrorCommand until a zero code clears it.
        /// </summary>
        private bool MoreError { get; set; }

        private bool StopTask
        {
            // The worker stops when the communication is closed, after a disconnect command has
            // been sent, or after Dispose has set the stop event to null.
            get { return IsCommunicationClosed || SentDisconnectCommand || m_ThreadStopEvent == null; }
        }

        public static bool IsClosed(ICommunication iCommunication)
        {
            // Null and any other ICommunication implementation both count as closed.
            Communication communication = iCommunication as Communication;
            return communication == null || (communication.SendBuffer == null) || communication.IsCommunicationClosed;
        }

        public bool IsCommunicationClosed { get; private set; }

        /// <summary>
        /// Used by ReadPacket instead of ResponseTimeout when the sent command is a firmware
        /// download command; Open resets both timeouts to their defaults.
        /// </summary>
        public TimeSpan FirmwareDownloadResponseTimeout { get; set; }

        public TimeSpan ResponseTimeout { get; set; }

        public TimeSpan DelayBeforeCheckResponse { get; set; }

        public TimeSpan IntervalToCheckResponse { get; set; }

        protected byte[] SendBuffer { get { return m_SendBuffer; } }

        protected byte[] ReceivedBuffer { get { return m_ReceivedBuffer; } }

        private System.Timers.Timer StatusUpdateTimer
        {
            // Created lazily with the 500 ms interval, and started when it is created;
            // OnTimeElapsed runs on every tick.
            get
            {
                if (m_StatusUpdateTimer == null)
                {
                    m_StatusUpdateTimer = new System.Timers.Timer { Interval = m_DefaultStatusUpdateInterval };
                    m_StatusUpdateTimer.Elapsed += OnTimeElapsed;
                    m_StatusUpdateTimer.Start();
                }

                return m_StatusUpdateTimer;
            }
        }

        public CommunicationLock CommunicationLock
        {
            get { return m_CommunicationLock; }
            set
            {
                // Held under m_LockObject so that a command in Execute sees either the old lock or
                // the new one. A new lock without permitted commands gets the calibration list
                // plus all status ids. Clearing the lock to null sends Finished to the previous
                // lock's callback after the field has changed; replacing one lock with another
                // sends no callback.
                lock (m_LockObject)
                {
                    if (m_CommunicationLock != value)
                    {
                        Action<CommunicationLockState> callback = null;
                        if (value != null && value.PermittedCommands == null)
                        {
                            var permittedCommands = new List<uint>(s_AllowedCommmandsDuringCalibration);
                            permittedCommands.AddRange(GetStatusCommandUniqueIds());
                            value.PermittedCommands = permittedCommands;
                        }
                        if (value == null)
                        {
                            callback = m_CommunicationLock.Callback;
                        }

                        m_CommunicationLock = value;
                        callback?.Invoke(CommunicationLockState.Finished);
                    }
                }
            }
        }

        /// <summary>
        /// Set by SendBlockingCommand and cleared by Open; while it is true, StopTask is true.
        /// </summary>
        private bool SentDisconnectCommand { get; set; }

        internal bool ReadPacket(IFirmwareCommand sentCommand, out byte[] readPacket)
        {
            // Firmware download requires a longer delay since they can take a long time to be processed.
            return ReadPacket(sentCommand, out readPacket, IsFirmwareDownloadCommand(sentCommand.FirmwareCommandInfo) ? FirmwareDownloadResponseTimeout : ResponseTimeout);
        }

        internal bool ReadPacket(IFirmwareCommand sentCommand, out byte[] readPacket, TimeSpan timeoutTimeSpan)
        {
            if (this.DataProvider == null)
            {
                throw new InvalidOperationException("Attempt to write to closed emulator");
            }

            // ReadPacket loops until it succeeds or the timeout passes. Each packet starts with
            // LengthBytes bytes that hold the total packet length, these bytes included. The
            // elapsed time is checked only between reads, so a blocking provider read can overrun
            // the timeout.
            readPacket = null;
            bool successful = false;
            uint bytesRead = 0;
            byte[] lengthBytes = new byte[CommunicationHelper.LengthBytes];
            int timeout = (int)(timeoutTimeSpan.TotalMilliseconds);

            var stopwatch = Stopwatch.StartNew();
            while (!successful && stopwatch.ElapsedMilliseconds < timeout)
            {
                // A read that returns fewer than LengthBytes bytes loops and tries again until the
                // time is up.
                long waitMax = this.DataProvider.Read(lengthBytes, CommunicationHelper.LengthBytes, ref bytesRead);

                int totalBytes = CommunicationHelper.GetPacketLength(lengthBytes);
                LogLongTimeToRead(waitMax, lengthBytes, totalBytes);

                if (bytesRead == CommunicationHelper.LengthBytes)
                {
                    // Found the bytes to represent the length of one packet. 

                    Array.Copy(lengthBytes, 0, ReceivedBuffer, 0, lengthBytes.Length);

                    // Part of the get multiple command is complete when the "LengthBytes" string is returned as a response.
                    if (CommunicationHelper.IsEndOfGetMultipleResponse(ReceivedBuffer))
                    {
                        successful = true;
                    }
                    else // The rest of a packet is starting to arrive
                    {
                        // A total length shorter than the length header cannot be valid; it counts
                        // as a wrong data size error and the read fails.
                        if (totalBytes < CommunicationHelper.LengthBytes)
                        {
                            LogCommunicationError(sentCommand, Symbols.AuditLevel.Message, ref m_TotalWrongDataSizeError, MaxWrongDataSizeError,
                                Error.WrongDataSizeToRead, Error.MaxWrongDataSizeErrorReached, false);
                            return false;
                        }

                        // Reset for read
                        bytesRead = 0;
                        // The body must arrive in one read. With a total length of 20, for
                        // example, the provider is asked for 20 - LengthBytes bytes.
                        byte[] buffer = new byte[totalBytes - CommunicationHelper.LengthBytes];
                        waitMax = this.DataProvider.Read(buffer, (uint)(totalBytes - CommunicationHelper.LengthBytes), ref bytesRead);
                        if (bytesRead == buffer.Length)
                        {
                            // A negative value means the packet is longer than ReceivedBuffer;
                            // this is audited and only the part that fits is copied.
                            int bytesLost = ReceivedBuffer.Length - lengthBytes.Length - buffer.Length;
                            if (bytesLost < 0)
                            {
                                Context.AuditMessage(Symbols.AuditLevel.Message, string.Format(CultureInfo.CurrentCulture, Error.AllocatedBufferShort, Math.Abs(bytesLost), buffer.Length));
                            }
                            Array.Copy(buffer, 0, ReceivedBuffer, lengthBytes.Length, Math.Min(ReceivedBuffer.Length - lengthBytes.Length, buffer.Length));

                            byte[] byteArray = new byte[totalBytes];
                            Array.Copy(ReceivedBuffer, 0, byteArray, 0, Math.Min(ReceivedBuffer.Length, totalBytes));
                            LogLongTimeToRead(waitMax, byteArray, totalBytes);

                            // The last byte of the assembled packet must be the packet delimiter.
                            // A successful read resets the read-error counter.
                            if (CheckPacketDelimiter(byteArray))
                            {
                                successful = true;
                                m_TotalReadResponseError = 0;
                            }
                            else
                            {
                                Context.AuditMessage(Symbols.AuditLevel.Message, string.Format(CultureInfo.CurrentCulture, Error.InvalidPacketDelimiter, totalBytes / 16, totalBytes % 16, BitConverter.ToString(byteArray).Substring(0, Math.Min(s_MaxBytesLogged, byteArray.Length))));
                                return false;
                            }
                        }
                        else if (bytesRead != 0u)
                        {
                            LogCommunicationError(sentCommand, Symbols.AuditLevel.Message, ref m_TotalWrongDataSizeError, MaxWrongDataSizeError,
                                Error.WrongDataSizeToRead, Error.MaxWrongDataSizeErrorReached, false);
                            return false;
                        }
                    }
                }
            }

            if (successful)
            {
                // Deserialize the packet using the length just found.
                int bytesToCut = Math.Max(0, Math.Min(CommunicationHelper.GetPacketLength(ReceivedBuffer), ReceivedBuffer.Length));
                readPacket = new byte[bytesToCut];
                Array.Copy(ReceivedBuffer, 0, readPacket, 0, bytesToCut);
            }
            else if (timeoutTimeSpan != s_SyncResponseTimeout)
            {
                // Timeouts while draining with s_SyncResponseTimeout are expected, because
                // draining ends by timing out, so only other timeouts count as read errors.
                LogCommunicationError(sentCommand, Symbols.AuditLevel.Message, ref m_TotalReadResponseError, MaxReadResponseError,
                    Error.TimeoutToReadResponse, Error.MaxTimeoutToReceiveResponse, false);
            }

            return successful;
        }

        private bool HandledEndOfMultipleResponses(IFirmwareCommand sentCommand, byte[] packet)
        {
            // At the end marker, execution is enabled again and an AfterReceived callback runs
            // with null data. For GetAll, m_GetAllDone is set and the stopwatch restarts, so the
            // first changes-count poll follows about 500 ms later.
            if (CommunicationHelper.IsEndOfGetMultipleResponse(packet))
            {
                m_CanExecuteCommand = true;
                if (HasCallbackAfterReceived(sentCommand))
                {
                    sentCommand.DeviceCallback(null);
                }
                Context.AuditMessage(s_DebugLevel, "+++ End of multiple packets m_CanExecuteCommand = true");

                if (IsGetAllCommand(sentCommand))
                {
                    m_GetAllDone = true;
                    m_Stopwatch.Reset();
                    m_Stopwatch.Start();
                }

                return true;
            }

            return false;
        }

        private void LogLongTimeToRead(long waitMax, byte[] bytes, int totalBytes)
        {
            // Bare length-byte reads, and packets whose first two bytes are zero, are never
            // logged; other packets are logged only when the read waited longer than s_LogTimeout.
            if (bytes.Length != CommunicationHelper.LengthBytes)
            {
                if (bytes[0] != 0 || bytes[1] != 0)
                {
                    if (waitMax > s_LogTimeout)
                    {
                        string message = string.Format(CultureInfo.CurrentCulture, Error.ReadPacketWaitOverlimit, waitMax, (totalBytes / 16), totalBytes % 16, System.BitConverter.ToString(bytes));
                        Context.AuditMessage(s_DebugLevel, message.Substring(0, Math.Min(message.Length, s_MaxBytesLogged)));
                    }
                }
            }
        }

        [Conditional("DEBUG")]
        internal void LogNotUpdatedStatus(IFirmwareCommand sentCommand)
        {
            // Only in DEBUG builds: after a GetAll it reports every status id that got no response
            // during the sequence, skipping groups that hold only upload or GetError commands. It
            // then clears the recorded ids.
            if (IsGetAllCommand(sentCommand))
            {
                foreach (var notResponedCommands in m_StatusCommands)
                {
                    if (!ResponsesFromGetAll.Contains(notResponedCommands.Key)) // respond command does not appear in GetAll responds
                    {
                        if (NeedToLogCommand(notResponedCommands.Value) && notResponedCommands.Value.Count > 0)
                        {
                            Context.AuditMessage(s_DebugLevel, string.Format(CultureInfo.CurrentCulture, "GetAll: no state update for command: {0}", notResponedCommands.Value[0]));
                        }
                    }
                }

                ResponsesFromGetAll = null;
            }
        }

        internal void LogMessage(string message)
        {
            LogMessage(s_DebugLevel, message);
        }

        /// <summary>
        /// Writes the message both to the debug log and to the context's audit trail.
        /// </summary>
        internal void LogMessage(Symbols.AuditLevel level, string message)
        {
            DriverHelper.DebugLog(Context, message);
            Context.AuditMessage(level, message);
        }

        /// <summary>
        /// Returns true as soon as one command in the group is neither an upload command nor
        /// GetErrorCommand; returns false for an empty group.
        /// </summary>
        private bool NeedToLogCommand(IList<IFirmwareCommand> commands) // Avoid logging too much messages
        {
            foreach (var command in commands)
            {
                // not Upload data command
                // not status polling to get error
                if (command.FirmwareCommandInfo.CommandType != CommandType.UploadData && !(command.Equals(GetErrorCommand)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Non-null only from the moment GetAll is sent until LogNotUpdatedStatus clears it;
        /// ProcessPacket records the id of every status response in it.
        /// </summary>
        private IList<uint> ResponsesFromGetAll { get; set; }

        /// <param name="checkMismatching">
        /// false: the response is not checked against the sent command.
        /// </param>
        internal bool ProcessPacket(IFirmwareCommand sentCommand, byte[] packet, bool checkMismatching = true)
        {
            // The end marker is checked before parsing because it is not a command. A packet of
            // type None is audited and is the only case that returns false.
            if (HandledEndOfMultipleResponses(sentCommand, packet))
            {
                return true;
            }

            // The received byte array is always interpreted as a command from Control
            IFirmwareCommand receivedCommand = FirmwareCommand.FromBytes(packet);
            if (receivedCommand.FirmwareCommandInfo.CommandType == CommandType.None)
            {
                Context.AuditMessage(Symbols.AuditLevel.Message, string.Format(CultureInfo.CurrentCulture, Error.CommandTypeNone, sentCommand));
                return false;
            }

            // The first handler that claims the packet wins. Error packets are checked before
            // firmware download so that an error reply to a download never reaches the download
            // callback.
            if (HandledErrorPacket(sentCommand, receivedCommand, packet) ||
                HandledChangesCountPacket(receivedCommand) ||
                HandledFirmwareDownload(sentCommand, receivedCommand) ||
                HandledAckPacket(sentCommand, receivedCommand))
            {
                return true;
            }

            // ignore: changes count, single change, error
            CheckResponseMatching(sentCommand, receivedCommand, checkMismatching);

            var uniqueId = receivedCommand.FirmwareCommandInfo.UniqueCommandId;
            if (ResponsesFromGetAll != null)
            {
                ResponsesFromGetAll.Add(uniqueId);
            }
            HandleCallbacksForResponse(uniqueId, sentCommand, receivedCommand, receivedCommand.CommandData);
            return true;
        }

        private void HandleCallbacksForResponse(uint uniqueId, IFirmwareCommand sentCommand, IFirmwareCommand receivedCommand, byte[] data)
        {
            // Callbacks run while the map's lock is held. An exception from one callback is
            // audited as a warning, and the remaining callbacks for that id still run.
            lock (m_StatusCommands)
            {
                if (m_StatusCommands.ContainsKey(uniqueId))
                {
                    foreach (var statusCommand in m_StatusCommands[uniqueId])
                    {
                        if (statusCommand.DeviceCallback != null)
                        {
                            try
                            {
                                statusCommand.DeviceCallback(data);
                            }
                            catch (Exception ex)
                            {
                                var error = string.Format(CultureInfo.CurrentCulture, Error.ResponseHandlerException, statusCommand, sentCommand, ex.Message);
                                AuditException(Symbols.AuditLevel.Warning, ex);
                                Context.AuditMessage(Symbols.AuditLevel.Warning, error);
                            }
                        }
                    }
                }
            }
        }

        private bool HandledAckPacket(IFirmwareCommand sentCommand, IFirmwareCommand receivedCommand)
        {
            // A response whose data equals the ack bytes calls the sent command's AfterReceived
            // callback with null data.
            if (receivedCommand != null && DriverHelper.ArrayEquals(AckBytes, receivedCommand.CommandData))
            {
                if (HasCallbackAfterReceived(sentCommand))
                {
                    sentCommand.DeviceCallback(null);
                }

                return true;
            }

            return false;
        }

        private bool HandledFirmwareDownload(IFirmwareCommand sentCommand, IFirmwareCommand receivedCommand)
        {
            // Any response to a download command is consumed here. Only the End command re-enables
            // execution, and the callback receives the received command's name as ASCII bytes
            // rather than its data.
            var receivedCommandInfo = receivedCommand.FirmwareCommandInfo;
            if (IsFirmwareDownloadCommand(sentCommand.FirmwareCommandInfo))
            {
                if (IsEndFirmwareDownloadCommand(sentCommand.FirmwareCommandInfo))
                {
                    m_CanExecuteCommand = true;
                    Context.AuditMessage(s_DebugLevel, "+++ IsEndFirmwareDownloadCommand m_CanExecuteCommand = true");
                }

                if (HasCallbackAfterReceived(sentCommand))
                {
                    sentCommand.DeviceCallback(Encoding.ASCII.GetBytes(receivedCommandInfo.CommandName));
                    return true;
                }

                DriverHelper.DebugLog(Context, "Error: invalid response for {0}", receivedCommand);
                return true;
            }

            return false;
        }

        private bool HandledChangesCountPacket(IFirmwareCommand command)
        {
            // If the received message is a STATUS COUNT message, update the local copy of the message count
            if (command.FirmwareCommandInfo.Equals(ChangesCountCommand.FirmwareCommandInfo) && ByteConverterHelper.TryConvertToValue(command.CommandData, out m_ChangesCount))
            {
                return true;
            }
            return false;
        }

        private bool CheckResponseMatching(IFirmwareCommand sentCommand, IFirmwareCommand receivedCommand, bool checkMismatching)
        {
            bool responseMatches = true;
            // Warnings are skipped for multi-packet commands, whose replies carry many ids, and
            // for SingleChangeCommand. After five warnings since Open, no more are written.
            if (checkMismatching && m_CommandMismatchLoggedCount < m_MaxCommandMismatchError && !ProcessingMultipleResonsesCommand(sentCommand)
            && !sentCommand.Equals(SingleChangeCommand)
            && receivedCommand.FirmwareCommandInfo.UniqueCommandId != sentCommand.FirmwareCommandInfo.UniqueCommandId)
            {
                // Check for mismatch ignore single change
                var error = string.Format(CultureInfo.CurrentCulture, Error.ProcessedResponseMismatch, receivedCommand, sentCommand);
                Context.AuditMessage(Symbols.AuditLevel.Warning, error);
                ++m_CommandMismatchLoggedCount;
                responseMatches = false;
            }
            return responseMatches;
        }

        private bool IsGetAllCommand(IFirmwareCommand command)
        {
            // Compares command info with the GetAll entry; returns false for null.
            return command != null && Communication.MultiplePacketsCommands[MultiplePacketsType.GetAll].Equals(command.FirmwareCommandInfo);
        }

        public static bool IsUploadDataCommand(IFirmwareCommandInfo command)
        {
            return command.CommandType == CommandType.UploadData;
        }

        private static bool IsFirmwareDownloadCommand(IFirmwareCommandInfo command)
        {
            return FirmwareDownloadCommands.Values.Any(cmd => cmd.Equals(command));
        }

        private static bool IsEndFirmwareDownloadCommand(IFirmwareCommandInfo command)
        {
            return command.Equals(FirmwareDownloadCommands[FirmwareDownloadCmd.End]);
        }

        public static bool IsMultipleResponsesCommand(IFirmwareCommandInfo command)
        {
            return MultiplePacketsCommands.Values.Any(cmd => cmd.Equals(command));
        }

        private bool ProcessingMultipleResonsesCommand(IFirmwareCommand sentCommand)
        {
            // Null-safe form of IsMultipleResponsesCommand that takes the whole command.
            return sentCommand != null && Communication.MultiplePacketsCommands.Values.Contains(sentCommand.FirmwareCommandInfo);
        }

        private bool HasCallbackAfterSent(IFirmwareCommand sentCommand)
        {
            return sentCommand.DeviceCallback != null &&
                    sentCommand.CallbackTime == CallbackTime.AfterSent;
        }

        private bool HasCallbackAfterReceived(IFirmwareCommand sentCommand)
        {
            return sentCommand.DeviceCallback != null &&
                    sentCommand.CallbackTime == CallbackTime.AfterReceived;
        }

        private bool HandledErrorPacket(IFirmwareCommand sentCommand, IFirmwareCommand receivedCommand, byte[] packet)
        {
            // The type is read from the raw packet bytes. A code of zero clears MoreError and ends
            // the error polling.
            if (CommunicationHelper.GetCommandType(packet) == CommandType.Error)
            {
                Common.FirmwareError error = CommunicationHelper.FromBytes(packet);
                MoreError = error.Code != 0;
                if (MoreError)
                {
                    // For example, code 9995 gives ResponseError 5. Once MaxFailedCmds command
                    // errors have been audited, later ones go only to the debug log.
                    if (error.Code > s_CommandErrorCodeStart)
                    {
                        var responseError = (Common.Communication.ResponseError)(error.Code - s_CommandErrorCodeStart);
                        string errorMessage = Common.DriverHelper.GetErrorMessage(responseError);
                        if (m_TotalFailedCmds < MaxFailedCmds)
                        {
                            ++m_TotalFailedCmds;
                            Context.AuditMessage(Symbols.AuditLevel.Message, string.Format(CultureInfo.CurrentCulture, Error.ExecuteCommandError2, sentCommand, errorMessage));
                            if (m_TotalFailedCmds == MaxFailedCmds)
                            {
                                var maxFailedCmdStr = string.Format(CultureInfo.CurrentCulture, Error.MaxFailedCmdsReached, MaxFailedCmds);
                                Context.AuditMessage(Symbols.AuditLevel.Message, maxFailedCmdStr);
                            }
                        }
                        else
                        {
                            DriverHelper.DebugLog(Context, "Error: {0} (command related error not logged due to over {1})", errorMessage, MaxFailedCmds);
                        }
                    }
                    else // Status polling to get error code
                    {
                        // assert command is GetErrorCommand
                        HandleCallbacksForResponse(s_GetErrorCommandUniqueId, sentCommand, receivedCommand, packet);
                    }
                }
                return true;
            }
            return false;
        }

        private bool CheckPacketDelimiter(byte[] packet)
        {
            // The last byte of a packet must be the delimiter
            return packet[packet.Length - 1] == CommunicationHelper.PacketDelimiter;
        }

        private bool BlockingExecutionCommand(IFirmwareCommand command)
        {
            return BlockingExecutionCommand(command.FirmwareCommandInfo);
        }

        private bool BlockingExecutionCommand(IFirmwareCommandInfo commandInfo)
        {
            // These are the commands that hold all other commands until their whole response
            // sequence is done.
            return IsMultipleResponsesCommand(commandInfo) || IsFirmwareDownloadCommand(commandInfo);
        }

        private void GetSleepTimeBetweenCommands()
        {
            // A missing value leaves the sleep time unchanged. A value that is not an int makes
            // the cast throw, and the 1 ms default is then used.
            try
            {
                object value = null;
                if (Common.SharedHelper.TryGetRegistryKeyValue(DataProvider.ProductName, s_SleepTimeBetweenCommandsKey, ref value))
                {
                    SleepTimeBetweenCommands = TimeSpan.FromMilliseconds((int)value);
                }
            }
            catch (Exception)
            {
                SleepTimeBetweenCommands = TimeSpan.FromMilliseconds(s_SleepTimeBetweenCommandsDefault);
            }
        }

        private void DoTasks()
        {
            // DoTasks first runs queued commands, pausing SleepTimeBetweenCommands after each one,
            // and returns early if stopping. It polls status only when nothing is blocking and
            // GetAll has finished.
            IFirmwareCommand command;

            // if transmit and process packet from queue succeeded, sleep and check m_ThreadStopEvent.
            // else do it in next loop.
            while (!StopTask && TryGetNextCommand(out command))
            {
                CheckBlockingExecution(command);

                Execute(command);
                if (StopTask || m_ThreadStopEvent.WaitOne(SleepTimeBetweenCommands))
                {
                    return;
                }
            }

            // If no command is currently executing, then execute a status command
            if (!StopTask && m_CanExecuteCommand && m_GetAllDone)
            {
                bool mustCheckError = false;
                m_Stopwatch.Stop();
                // With no pending changes and at least 500 ms since the last poll, it asks for the
                // changes count and then the error. Otherwise the stopwatch resumes, and one
                // SingleChangeCommand is sent for each pass: a count of 3 takes three passes (3,
                // 2, 1, 0) before the next poll.
                if (m_ChangesCount == 0 && m_Stopwatch.ElapsedMilliseconds >= m_DefaultStatusUpdateInterval)
                {
                    m_Stopwatch.Reset();
                    m_Stopwatch.Start();
                    Execute(ChangesCountCommand);
                    mustCheckError = true;
                }
                else
                {
                    m_Stopwatch.Start();
                    if (m_ChangesCount > 0)
                    {
                        Execute(SingleChangeCommand);
                        --m_ChangesCount;
                    }
                }
                // GetError follows every changes-count poll, and follows every pass while the last
                // error code was nonzero.
                if (mustCheckError || MoreError)
                {
                    Execute(GetErrorCommand);
                }
            }
        }

        private void CheckSyncCommands(IFirmwareCommand command)
        {
            // Runs once after Open or a reopen. It reads and processes packets with the 500 ms
            // timeout, without mismatch checks, until a read times out or the thread stops; the
            // flag is then cleared.
            if (m_FirstExecutedCommandAfterOpen)
            {
                int packetCount = 0;
                byte[] packet;
                // ReadPacket will audit error message if receives nothing.
                while (ReadPacket(command, out packet, s_SyncResponseTimeout))
                {
                    ProcessPacket(command, packet, false); // Pass "checkMismatching=false" since unexpected concurrency might occur during process.
                    Context.AuditMessage(s_DebugLevel, string.Format(CultureInfo.CurrentCulture, "### Sync ProcessPacket for cmd = {0}", command));
                    if (StopTask || m_ThreadStopEvent.WaitOne(0))
                        break;
                    ++packetCount;
                }
                Context.AuditMessage(s_DebugLevel, string.Format(CultureInfo.CurrentCulture, "### Sync ReadPacketCount = {0}", packetCount));
                m_FirstExecutedCommandAfterOpen = false;
            }
        }

        private void CheckBlockingExecution(IFirmwareCommand command)
        {
            // Multi-packet and firmware download commands clear m_CanExecuteCommand before
            // sending. It is set again by the end-of-multiple marker, by the response to the
            // end-download command, or when reading a multi-packet response ends early, so queued
            // commands and polling are held for the whole sequence.
            if (BlockingExecutionCommand(command))
            {
                // Block the execution of commands until we get all the packets.
                m_CanExecuteCommand = false;
                Context.AuditMessage(Symbols.AuditLevel.Debug, string.Format(CultureInfo.CurrentCulture, "+++ BlockingExecutionCommand cmd = {0}, m_CanExecuteCommand = {1}", command, m_CanExecuteCommand));
            }
        }

        private void OnTimeElapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on the timer's thread. Clearing an expired lock through the setter sends
            // Finished to that lock's callback.
            if (CommunicationLock != null && CommunicationLock.HasLockTimeElapsed)
            {
                CommunicationLock = null;
            }
        }

        // this function is also used to synchronously execute command with check error feature
        private bool Execute(IFirmwareCommand command, bool checkStopTask)
        {
            // While a lock is held, its own locking command reports Locked and is still sent. Any
            // command the lock does not permit reports Ignored and returns false without being
            // sent.
            if (m_CommunicationLock != null)
            {
                if (command.FirmwareCommandInfo.UniqueCommandId == m_CommunicationLock.LockCommandId)
                {
                    // This is the command that locks the communication
                    m_CommunicationLock.Callback(CommunicationLockState.Locked);
                }
                else if (!m_CommunicationLock.CanExecuteCommand(command))
                {
                    m_CommunicationLock.Callback(CommunicationLockState.Ignored);
                    Context.AuditMessage(Symbols.AuditLevel.Debug, string.Format(CultureInfo.CurrentCulture, "Ignored command id = {0:x}", command.FirmwareCommandInfo.CommandId));
                    return false;
                }
            }

            var success = false;

            try
            {
                byte[] packetBytes = null;
                // Sending and reading happen under m_LockObject, so the worker thread and
                // SendBlockingCommand callers cannot interleave packets on the device.
                lock (m_LockObject)
                {
                    CheckBlockingExecution(command);

                    // When checkStopTask is false, the command is sent even after StopTask has
                    // become true; this is how the disconnect command still goes out.
                    if (!StopTask || !checkStopTask)
                    {
                        if (!DataProvider.IsOpenUsb())
                        {
                            DataProvider.ReOpen();
                            m_FirstExecutedCommandAfterOpen = true; // after reopening, pending packets are read first
                            TempLog("### After ReOpen IsOpenUsb = {0}", DataProvider.IsOpenUsb());
                        }

                        CheckSyncCommands(command);
                        success = SendCommand(command);
                        if (success)
                        {
                            // The wait also serves as the pause before reading. If stopping is
                            // signalled during it, or the event has been disposed, nothing is read
                            // and success keeps the result of the send.
                            if (m_ThreadStopEvent != null && !m_ThreadStopEvent.WaitOne(SleepTimeBetweenCommands))
                            {
                                // Use ProcessPacket to read all responses instead of loop here.
                                if (IsMultipleResponsesCommand(command.FirmwareCommandInfo))
                                {
                                    // Reads go on until the end marker re-enables execution. If a
                                    // read fails or the thread is stopping, execution is
                                    // re-enabled anyway so the queue is not held forever, and
                                    // GetAll is marked done even though it may be incomplete.
                                    while (!m_CanExecuteCommand && ReadPacket(command, out packetBytes))
                                    {
                                        ProcessPacket(command, packetBytes, true); // Extend to loop to receive other states and responses.
                                        if (StopTask || m_ThreadStopEvent.WaitOne(0)) // Exit loop, when this thread is stopping
                                        {
                                            break;
                                        }
                                    }
                                    if (!m_CanExecuteCommand)
                                    {
                                        m_CanExecuteCommand = true;
                                        if (IsGetAllCommand(command))
                                        {
                                            m_GetAllDone = true;
                                        }
                                    }
                                    packetBytes = null;
                                }
                                else
                                {
                                    success = ReadPacket(command, out packetBytes);
                                }
                            }
                        }
                    }
                }

                // Move process packet out of loop to return as early as possible.
                // Receive response
                if (packetBytes != null)
                {
                    // The single response is processed outside the lock, so its callbacks run
                    // without m_LockObject held; a packet shorter than the length header throws
                    // and is audited below.
                    if (packetBytes.Length >= CommunicationHelper.LengthBytes)
                    {
                        success = ProcessPacket(command, packetBytes);
                    }
                    else
                    {
                        throw new CommunicationException();
                    }
                }
            }
            catch (SEHException ex)
            {
                // A native SEH failure closes the communication and disconnects the driver; other
                // exceptions are audited only.
                AuditException(Symbols.AuditLevel.Error, ex);
                Close();
                Context.DisconnectDriver();
                success = false;
            }
            catch (Exception ex)
            {
                AuditException(Symbols.AuditLevel.Message, ex);
                success = false;
            }
            return success;
        }

        // blocking
        public bool Execute(IFirmwareCommand command)
        {
            // A closed communication returns false without sending.
            return IsCommunicationClosed ? false : Execute(command, true);
        }

        private bool TryGetNextCommand(out IFirmwareCommand command)
        {
            var commandFound = false;
            command = null;
            lock (m_CommandsQueue)
            {
                // A command is taken only when nothing is blocking, the queue is not empty and
                // GetAll has finished.
                if (m_CanExecuteCommand && m_CommandsQueue.Count > 0 && m_GetAllDone)
                {
                    command = m_CommandsQueue.Dequeue();
                    commandFound = true;
                }
            }
            return commandFound;
        }

        private bool TransmitCommand(IFirmwareCommand command)
        {
            // The packet is built into the shared send buffer; the copy in bytes is kept for debug
            // auditing.
            uint bytesToSend = CommunicationHelper.CreateHostToDevicePacket(command, m_SendBuffer);
            bool successful = false;
            uint bytesSent = 0;

            // For debug audit
            var bytes = new byte[bytesToSend];
            Array.Copy(SendBuffer, 0, bytes, 0, bytesToSend);

            // The following must be true so that the comm module can handle more than one GetAll command, which sends
            // series of packets.
            if (IsGetAllCommand(command))
            {
                // ResponsesFromGetAll and m_GetAllDone are reset before writing, so the ids
                // collected belong only to this GetAll sequence.
                ResponsesFromGetAll = new List<uint>();
                m_GetAllDone = false;
            }

            DataProvider.Write(SendBuffer, bytesToSend, ref bytesSent);

            // A short write counts both as a wrong size error and as a send error, and reaching
            // the send-error limit closes the communication and disconnects the driver. A full
            // write resets the send-error counter.
            if (bytesSent < bytesToSend)
            {
                LogCommunicationError(command, Symbols.AuditLevel.Message, ref m_TotalWrongDataSizeError, MaxWrongDataSizeError,
                    Error.WrongDataSizeToRead, Error.MaxWrongDataSizeErrorReached, false);

                if (bytesSent == 0)
                {
                    DriverHelper.DebugLog(Context, "Command ({0}): DataProvider.Write returns 0. If this happens in simulation mode, check whether emulation handler or status commands are missing", command);
                }
            }
            else
            {
                successful = true;
                //reset total send cmd timeout error
                m_TotalSendCmdTimeoutError = 0;
            }

            if (!successful)
            {
                LogCommunicationError(command, Symbols.AuditLevel.Error, ref m_TotalSendCmdTimeoutError, MaxSendCmdTimeoutError,
                    Error.TimeoutToSendCommand, Error.MaxTimeoutToSendCommand, true);
            }

            return successful;
        }

        private void LogCommunicationError(IFirmwareCommand command, Symbols.AuditLevel auditLevel, ref int totalTimeoutError, int maxTimeoutError,
            string errorMessage, string maxErrorMessage, bool disconnectDriver)
        {
            // The first maxTimeoutError errors are audited, the last of them together with a
            // summary message and, if requested, a close and disconnect; later errors are silent.
            // With a maximum of 5, errors 1 to 5 are audited and the 6th and later ones are not.
            ++totalTimeoutError;
            if (totalTimeoutError <= maxTimeoutError)
            {
                Context.AuditMessage(auditLevel, string.Format(CultureInfo.CurrentCulture, errorMessage, command));
                if (totalTimeoutError == maxTimeoutError)
                {
                    Context.AuditMessage(auditLevel, string.Format(CultureInfo.CurrentCulture, maxErrorMessage, maxTimeoutError));
                    if (disconnectDriver)
                    {
                        this.Close();
                        Context.DisconnectDriver();
                    }
                }
            }
        }

        private void TempLog(string format, params object[] args)
        {
            // Writes a debug audit only while m_SuccessiveBadStatusPolls is above zero.
            if (m_SuccessiveBadStatusPolls > 0)
            {
                Context.AuditMessage(s_DebugLevel, string.Format(CultureInfo.CurrentCulture, format, args));
            }
        }

        private void AuditException(Symbols.AuditLevel level, Exception e)
        {
            // The exception message is audited at the given level, and the stack trace at debug
            // level.
            Context.AuditMessage(level, e.Message);
            Context.AuditMessage(s_DebugLevel, e.StackTrace);
        }
    }
}
