/*
 * Exposes a USB device as a data provider by delegating to one MUsbTcpComm instance bound to a
 * device id built from the product name and address. Open selects the boot configuration only when
 * the USB link actually opened, and Close acts only when it is open. Read gathers a requested
 * count across several partial reads, waiting between empty ones, while Write passes straight
 * through.
 */
namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    using System;

    public class UsbDataProvider : IDataProvider, IDisposable
    {
        private readonly MUsbTcpComm m_UsbTcp = new MUsbTcpComm();
        private readonly MUsbTcpDeviceId m_UsbDeviceId;

        protected MUsbTcpComm UsbTcp
        {
            get { return m_UsbTcp; }
        }

        protected MUsbTcpDeviceId UsbDeviceId
        {
            get { return m_UsbDeviceId; }
        }

        public UsbDataProvider(string usbAddress, string productName)
        {
            m_UsbDeviceId = new MUsbTcpDeviceId();
            m_UsbDeviceId.SetProduct(productName);
            m_UsbDeviceId.SetAddress2(usbAddress);
        }

        public void Open()
        {
            UsbTcp.Open(UsbDeviceId);

            if (UsbTcp.IsOpenUSB())
            {
                UsbTcp.SelectBootCfg();
            }
        }

        public void Close()
        {
            if (UsbTcp.IsOpenUSB())
            {
                UsbTcp.Close();
            }
        }

        private bool m_Disposed;

        protected bool Disposed { get { lock (this) return m_Disposed; } }

        /// <summary>
        /// Disposes both the connection and the device id at most once; the finalizer passes false
        /// and so releases neither.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (m_Disposed) return;
                Dispose(true);

                m_Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (UsbTcp != null) UsbTcp.Dispose();
                if (UsbDeviceId != null) UsbDeviceId.Dispose();
            }
        }

        ~UsbDataProvider()
        {
            Dispose(false);
        }

        protected void CheckDisposed()
        {
            if (Disposed) throw new ObjectDisposedException(ToString());
        }

        public void ReOpen()
        {
            UsbTcp.ReOpen();
        }

        public bool IsOpen()
        {
            return UsbTcp.IsOpen();
        }

        public bool IsOpenUsb()
        {
            return UsbTcp.IsOpenUSB();
        }

        public uint SelectBootCfg()
        {
            return UsbTcp.SelectBootCfg();
        }

        /// <summary>
        /// Read's wait after each empty poll and its limit on consecutive empty polls.
        /// </summary>
        private static readonly uint s_WaitForIO = 10;
        private static readonly int s_ReadMax = 10;

        public void Read(byte[] buffer, uint size, ref uint bytes)
        {
            // Each call asks only for the bytes still missing, and the scratch buffer is copied
            // into buffer at the running offset: for size 8, a first read of 5 bytes lands at
            // offset 0 and the next call requests 3.
            byte[] tmpBuffer = new byte[SerialPortCommunication.m_MaxUsbBufferSize];
            uint totalBytesRead = 0;
            uint bytesRead;
            int timeOutCount = 0;

            while (totalBytesRead < size)
            {
                bytesRead = 0;
                UsbTcp.Read(tmpBuffer, size - totalBytesRead, ref bytesRead);

                if (bytesRead == 0)
                {
                    // Counting from 0 with a > test, the 12th consecutive empty read returns after
                    // 11 waits, reporting the bytes read so far.
                    if (timeOutCount > s_ReadMax)
                    {
                        bytes = totalBytesRead;
                        return;
                    }
                    UsbTcp.WaitForIO(s_WaitForIO);
                    ++timeOutCount;
                }
                else
                {
                    Array.Copy(tmpBuffer, 0, buffer, totalBytesRead, bytesRead);
                    totalBytesRead += bytesRead;
                    // Only consecutive empty reads count toward the limit; any data resets it.
                    timeOutCount = 0;
                }
            }

            // Reached once the requested count has been collected; the early return above reports
            // a shorter count instead.
            bytes = totalBytesRead;
        }

        public void Write(byte[] buffer, uint size, ref uint written)
        {
            UsbTcp.Write(buffer, size, ref written);
        }
    }
}
