/*
 * Emulates a device connection in memory. Write decodes a firmware command from the buffer, builds
 * an acknowledgement and sometimes a further response from the symbol groups, and queues the
 * acknowledgement bytes for Read to drain. Get-type responses are split into packets and kept in a
 * separate queue. The changes-count command reports how many packets are stored, and each
 * single-change command hands one back. Open and Close create and drop the byte queue, and one
 * lock serializes all access to it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

public class Emulator : IDataProvider, IDisposable
{
    /// <summary>
    /// Stands in for the port: null means closed, and both Read and Write throw while it is null.
    /// </summary>
    private Queue<byte> m_Port = new();
    private readonly object m_StreamLock = new();
    private IEnumerable<ISymbolGroup> m_SymbolGroups = null!;
    /// <summary>
    /// Packets kept from get-type responses, waiting to be returned one per single-change command.
    /// </summary>
    private readonly Queue<byte[]> m_ChangePackets = new();

    public ICommunicationContext Context { get; set; } = null!;

    public IEnumerable<ISymbolGroup> SymbolGroups
    {
        // Falls back to an empty list when the setter was given null, so callers never enumerate
        // null.
        get { return m_SymbolGroups ??= new List<ISymbolGroup>(); }
        set => m_SymbolGroups = value;
    }
    public string ProductName { get; private set; }
    public string UsbAddress { get; private set; }

    internal static readonly int GetAllBufferSize = Communication.MaxUsbBufferSize;
    /// <summary>
    /// Scratch capacity for CreateGetAllResponses: the combined length of all group get-all
    /// responses must fit in it, or Array.Copy throws.
    /// </summary>
    internal static readonly int GetAllBufferTotalSize = Communication.MaxUsbBufferSize * 50;
    internal static readonly int GetSimulatedChangesBufferSize = Communication.MaxUsbBufferSize;
    /// <summary>
    /// Scratch capacity for CreateGetSimulatedChangesResponses, with the same rule as the get-all
    /// capacity.
    /// </summary>
    internal static readonly int GetSimulatedChangesBufferTotalSize = Communication.MaxUsbBufferSize * 10;

    public Emulator(IEnumerable<ISymbolGroup> symbolGroups, string usbAddress, string productName)
    {
        SymbolGroups = symbolGroups;
        UsbAddress = usbAddress;
        ProductName = productName;
    }
    public void Open()
    {
        lock (m_StreamLock)
        {
            // it's time to open the connection (again)
            if (m_Port == null)
            {
                // Runs only when closed, so calling Open on an open emulator keeps any unread
                // bytes.
                m_Port = new Queue<byte>();
            }
        }

    }

    public void Close()
    {
        lock (m_StreamLock)
        {
            // Dropping the queue discards any response bytes that were not yet read.
            m_Port = null!;
        }
    }

    protected bool Disposed
    {
        get
        {
            // Uses the same lock as Dispose, so the flag is read consistently with a Dispose
            // running on another thread.
            lock (this)
            {
                return m_Disposed;
            }
        }
    }
    private bool m_Disposed;

    public void Dispose()
    {
        lock (this)
        {
            if (!m_Disposed)
            {
                // The port is closed before the flag is set. A second Dispose call does nothing.
                Dispose(true);

                // Emulator is disposed now, mark it disposed

                m_Disposed = true;

                // take yourself off the Finalization queue
                // to prevent finalization code for this object
                // from executing a second time.
                GC.SuppressFinalize(this);
            }
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // close stream
            Close();
        }
    }

    // Use C# destructor syntax for finalization code.
    // This destructor will run only if the Dispose method
    // does not get called.
    ~Emulator()
    {
        // The finalizer path passes false, so Close is not called from finalization.
        Dispose(false);
    }

    /// <summary>
    /// Throws an <see cref="ObjectDisposedException"/> if this <see cref="Emulator"/> is disposed.
    /// </summary>
    protected void CheckDisposed()
    {
        // throw an exception if the object is closed or disposed
        if (Disposed)
        {
            throw new ObjectDisposedException(ToString());
        }
    }

    public bool IsOpen()
    {
        return m_Port != null;
    }

    public bool IsOpenUsb()
    {
        return IsOpen();
    }

    public void ReOpen()
    {
        // close and open the connection
        lock (m_StreamLock)
        {
            // The lock is reentrant, so the nested locks in Close and Open do not deadlock, and no
            // other caller can see the closed state in between. The net effect is an empty new
            // queue.
            Close();
            Open();
        }
    }

    public uint SelectBootCfg()
    {
        return 0;
    }

    public long Read(byte[] buffer, uint size, ref uint bytes)
    {
        lock (m_StreamLock)
        {
            if (!IsOpen())
            {
                throw new InvalidOperationException("Attempt to read from closed emulator");
            }

            // Copies up to size bytes and stops early when the queue runs dry. For example, size
            // 64 with 10 queued bytes leaves bytes at 10. The return value is 0 in every case.
            bytes = 0;
            while (bytes < size)
            {
                if (m_Port.Count <= 0)
                {
                    break;
                }

                buffer[bytes] = m_Port.Dequeue();
                bytes++;
            }
        }
        return 0;
    }

    public void Write(byte[] buffer, uint size, ref uint written)
    {
        lock (m_StreamLock)
        {
            if (!IsOpen())
            {
                throw new InvalidOperationException("Attempt to write to closed emulator");
            }
            byte[]? response = null;

            IFirmwareCommandInfo commandInfo = FirmwareCommandInfo.FromBytes(buffer);
            byte[]? ackResponse = null;

            var isMultipleResponsesCommand = Communication.IsMultipleResponsesCommand(commandInfo);
            var isUploadDataCommand = Communication.IsUploadDataCommand(commandInfo);

            bool canEmulate;
            // The acknowledgement carries the count of stored packets before this call. The
            // simulated-changes response built here is then packetized and stored by the block
            // below. So with 0 stored, the ack reports 0 and the new packets are served to later
            // single-change commands.
            if (commandInfo.Equals(Communication.ChangesCountCommand.FirmwareCommandInfo))
            {
                ackResponse = FirmwareCommand.ToBytes(FirmwareCommand.CreateCommand(commandInfo, m_ChangePackets.Count()));
                response = CreateGetSimulatedChangesResponses();
                canEmulate = true;
            }
            else if (commandInfo.Equals(Communication.SingleChangeCommand.FirmwareCommandInfo))
            {
                // Queue.Dequeue throws InvalidOperationException when no change packet is stored.
                ackResponse = m_ChangePackets.Dequeue();
                canEmulate = true;
            }
            else if (commandInfo.Equals(Communication.GetErrorCommand.FirmwareCommandInfo))
            {
                ackResponse = CommunicationHelper.NoErrorResponse;
                canEmulate = true;
            }
            else if (isMultipleResponsesCommand)
            {
                // The whole get-all output goes straight into the port as the acknowledgement,
                // with no separate response.
                ackResponse = CreateGetAllResponses();
                canEmulate = true;
            }
            else if (isUploadDataCommand)
            {
                // Any stops at the first group that accepts the buffer, and that group's output
                // becomes the acknowledgement.
                canEmulate = SymbolGroups.Any(item => item != null && item.EmulateWrite(buffer, out ackResponse));
            }
            else
            {
                // Other commands get a generic acknowledgement. The first accepting group may also
                // supply a response.
                ackResponse = CommunicationHelper.CreateAckPacket(commandInfo);
                canEmulate = SymbolGroups.Any(item => item != null && item.EmulateWrite(buffer, out response));
            }

            if (canEmulate)
            {
                // Reports the whole buffer as consumed.
                written = size;
                foreach (var item in ackResponse!)
                {
                    m_Port.Enqueue(item);
                }
                // Response bytes never reach the port. They are only split into packets and
                // stored, and only when they are of get-type.
                if (response is { } && !isMultipleResponsesCommand && !isUploadDataCommand)
                {
                    foreach (var value in CommunicationHelper.BytesArrayToPacketList(response))
                        if (CommunicationHelper.IsGetOperationType(response))
                            m_ChangePackets.Enqueue(value);
                }
            }
            else
            {
                // A zero count tells the caller that nothing was handled and nothing was queued.
                written = 0;

                DriverHelper.DebugTrace("+++ Emulator could not find a handler for command {0}",
                    commandInfo);
            }
        }
    }

    private byte[] CreateGetAllResponses()
    {
        var responses = new byte[GetAllBufferTotalSize];
        var length = 0;
        foreach (var item in SymbolGroups)
        {
            var groupResponse = item.EmulateGetAll();
            // Groups with nothing to report add no bytes.
            if (groupResponse is null || groupResponse.Length == 0) continue;
            Array.Copy(groupResponse, 0, responses, length, groupResponse.Length);
            length += groupResponse.Length;
        }

        var getAllResponse = CommunicationHelper.GetAllResponse;
        // Group outputs are concatenated and the get-all terminator is appended. For example,
        // groups of 3 and 5 bytes with a 2-byte terminator give 10 bytes.
        var newResponse = new byte[length + getAllResponse.Length];
        Array.Copy(responses, 0, newResponse, 0, length);
        Array.Copy(getAllResponse, 0, newResponse, length, getAllResponse.Length);

        return newResponse;
    }

    private byte[] CreateGetSimulatedChangesResponses()
    {
        var responses = new byte[GetSimulatedChangesBufferTotalSize];
        var length = 0;
        foreach (var item in SymbolGroups)
        {
            var groupResponse = item.EmulateGetSimulatedChanges();
            if (groupResponse is null || groupResponse.Length == 0) continue;
            Array.Copy(groupResponse, 0, responses, length, groupResponse.Length);
            length += groupResponse.Length;
        }

        // Trims the result to the bytes actually used. Unlike get-all, no terminator is appended.
        var newResponse = new byte[length];
        Array.Copy(responses, 0, newResponse, 0, length);

        return newResponse;
    }
}
