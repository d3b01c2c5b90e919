/*
 * Implements IDataProvider over a System.IO.Ports.SerialPort built from a SerialPortParameters
 * set. Open, Close and IsOpen pass straight to the port; Write sends a buffer in one call, and
 * Read fills one byte by byte once data has arrived. The USB, reopen and boot configuration
 * members throw NotSupportedException. Dispose closes an open port and then releases it, guarded
 * by a flag under a lock.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    public class SerialPortDataProvider : IDataProvider, IDisposable
    {
        /// <summary>
        /// Created in the constructor and owned by this instance; it is released only through
        /// Dispose.
        /// </summary>
        private readonly SerialPort m_SerialPort;
        private bool m_Disposed = false;

        public SerialPortDataProvider(SerialPortParameters serialPortParameters)
        {
            m_SerialPort = new SerialPort(serialPortParameters.Name, serialPortParameters.BaudRate, serialPortParameters.Parity, serialPortParameters.DataBits, serialPortParameters.StopBits);
            // Handshake is not among the SerialPort constructor arguments, so it is assigned
            // separately before the port is opened.
            m_SerialPort.Handshake = serialPortParameters.Handshake;

        }
        public void Close()
        {
            m_SerialPort.Close();
        }

        public bool IsOpen()
        {
            return m_SerialPort.IsOpen;
        }

        public bool IsOpenUsb()
        {
            throw new NotSupportedException();
        }

        public void Open()
        {
            m_SerialPort.Open();
        }

        public void ReOpen()
        {
            throw new NotSupportedException();
        }

        public void Read(byte[] buffer, uint size, ref uint bytes)
        {
            // When nothing is waiting yet, the method returns at once and leaves bytes unchanged,
            // so the caller sees whatever value it passed in.
            if (m_SerialPort.BytesToRead > 0)
            {
                uint readBytes = 0;

                byte[] data = new byte[size];

                int readByte = 0;
                // Once any data is present, ReadByte blocks for each remaining byte until exactly
                // size bytes are collected, so a short response waits, subject to the port's
                // ReadTimeout.
                do
                {
                    readByte = m_SerialPort.ReadByte();
                    data[readBytes++] = (byte)readByte;
                } while (readBytes < size);

                // The caller's buffer must hold at least size bytes, because the copy starts at
                // index 0.
                data.CopyTo(buffer, 0);

                bytes = readBytes;
            }
        }

        public uint SelectBootCfg()
        {
            throw new NotSupportedException();
        }

        public void Write(byte[] buffer, uint size, ref uint written)
        {
            m_SerialPort.Write(buffer, 0, (int)size);

            // The count is reported as the full size, since SerialPort.Write returns no partial
            // count.
            written = size;
        }

        #region Dispose pattern
        /// <summary>
        /// Gets a value indicating whether this instance was disposed or not.
        /// </summary>
        /// <value><c>true</c> if disposed; otherwise, <c>false</c>.</value>
        protected bool Disposed
        {
            [SuppressMessage("Microsoft.Threading", "CA8001:AvoidCodeWithUnverifiableConcurrencyRequirements")]
            get { lock (this) { return m_Disposed; } }
        }

        /// <summary>
        /// Releases managed resources.
        /// </summary>
        [SuppressMessage("Microsoft.Threading", "CA8001:AvoidCodeWithUnverifiableConcurrencyRequirements")]
        public void Dispose()
        {
            lock (this)
            {
                if (!m_Disposed)
                {
                    // Everything runs inside the lock and the flag is checked first, so repeated
                    // or concurrent calls release the port once.
                    Dispose(true);
                    m_Disposed = true;
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Releases managed and/or unmanaged resources.
        /// </summary>
        /// <param name="disposing">
        /// <see langword="true"/> to release both managed and unmanaged resources;
        /// <see langword="false"/> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && m_SerialPort != null)
            {
                // Close is called only on an open port, before the port itself is disposed.
                if (m_SerialPort.IsOpen) { m_SerialPort.Close(); }

                m_SerialPort.Dispose();
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SerialPortDataProvider"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Used by Dispose pattern")]
        ~SerialPortDataProvider() { Dispose(false); }

        /// <summary>
        /// Checks if disposed and throws exception if it is.
        /// </summary>
        protected void CheckDisposed()
        {
            if (Disposed)
            {
                // ToString supplies the object name carried by the exception.
                throw new ObjectDisposedException(ToString());
            }
        }
        #endregion
    }
}
