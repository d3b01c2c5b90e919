/*
 * Simulates a device link in memory: each write is offered to the symbol groups, and the reply
 * bytes of the first group that accepts it are queued for later reads. The queue stands for the
 * port, so Open creates it, Close discards it along with any unread bytes, and IsOpen just tests
 * whether it exists. Read and Write share one lock over the queue, while disposal state uses a
 * separate lock on the instance.
 */
namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Contracts;

    public class Emulator : IDataProvider, IDisposable
    {
        /// <summary>
        /// The getter never returns null: a null from the constructor or setter is replaced by an
        /// empty list on first read, so Write then accepts no command.
        /// </summary>
        private IEnumerable<ISymbolGroup> m_SymbolGroups;
        public IEnumerable<ISymbolGroup> SymbolGroups
        {
            get
            {
                if (m_SymbolGroups == null)
                {
                    m_SymbolGroups = new List<ISymbolGroup>();
                }
                return m_SymbolGroups;
            }
            set { m_SymbolGroups = value; }
        }

        /// <summary>
        /// Starts created, so the emulator is open right after construction without calling Open.
        /// </summary>
        private Queue<byte> m_Port = new Queue<byte>();
        private readonly object m_StreamLock = new object();

        public Emulator(IEnumerable<ISymbolGroup> symbolGroups)
        {
            SymbolGroups = symbolGroups;
        }

        public void Open()
        {
            lock (m_StreamLock)
            {
                if (m_Port == null)
                {
                    m_Port = new Queue<byte>();
                }
            }
        }

        public void Close()
        {
            lock (m_StreamLock)
            {
                if (m_Port != null)
                {
                    m_Port = null;
                }
            }
        }

        private bool m_Disposed;

        protected bool Disposed
        {
            get { lock (this) return m_Disposed; }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (m_Disposed) return;
                // Only this explicit path closes the port; the finalizer passes false, which does
                // nothing.
                Dispose(true);

                m_Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Close();
        }

        ~Emulator()
        {
            Dispose(false);
        }

        protected void CheckDisposed()
        {
            if (Disposed) throw new ObjectDisposedException(ToString());
        }

        public bool IsOpen()
        {
            return m_Port != null;
        }

        public bool IsOpenUsb()
        {
            return IsOpen();
        }

        /// <summary>
        /// Close then Open leaves a fresh empty queue, so any reply not yet read is dropped.
        /// </summary>
        public void ReOpen()
        {
            Close();
            Open();
        }

        public uint SelectBootCfg()
        {
            return 0;
        }

        public void Read(byte[] buffer, uint size, ref uint bytes)
        {
            lock (m_StreamLock)
            {
                if (!IsOpen())
                    throw new InvalidOperationException("Attempt to read from closed emulator");

                bytes = 0;

                // Never waits for data: with 3 bytes queued and size 8, bytes ends at 3, and with
                // nothing queued it ends at 0.
                while (bytes < size && m_Port.Count > 0)
                {
                    buffer[bytes++] = m_Port.Dequeue();
                }
            }
        }

        public void Write(byte[] buffer, uint size, ref uint written)
        {
            byte[] response;
            lock (m_StreamLock)
            {
                if (!IsOpen())
                    throw new InvalidOperationException("Attempt to write to closed emulator");

                response = null;
                // Any stops at the first group whose EmulateWrite returns true, so the order of
                // SymbolGroups decides which group answers; the whole size is then reported as
                // written.
                if (SymbolGroups.Any(item => item.EmulateWrite(buffer, out response)))
                {
                    written = size;
                    for (int i = 0; i < response.Length; i++)
                    {
                        m_Port.Enqueue(response[i]);
                    }
                }
                else
                {
                    written = 0;
                    UInt16 cmd = BitConverter.ToUInt16(buffer, 4);
                }
            }
        }
    }
}
