namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

using System;
using System.Diagnostics;

using Mivotor.Chromeleon.Symbols;

/// <summary>
/// The driver for the Mivotor Chromeleon USB Communication protocol.
/// </summary>
public class UsbDataProvider : IDataProvider,IDisposable
{
    /// <summary>
    /// Passed to WaitForIO after each empty read in Read; with s_ReadMax it bounds how long Read
    /// waits for data.
    /// </summary>
    private static readonly uint s_WaitForIO = 10;

    /// <summary>
    /// maximum get data time value.
    /// </summary>
    private static readonly int s_ReadMax = 100;

    /// <summary>
    /// Usb Tcp Comm handler
    /// </summary>
    private global::MUsbTcpComm m_UsbTcp = new global::MUsbTcpComm();

    /// <summary>
    /// Usb device id.
    /// </summary>
    private  global::MUsbTcpDeviceId m_UsbDeviceId;

    /// <summary>
    /// Stopwatch for checking timeout.
    /// </summary>
    private readonly Stopwatch m_Stopwatch = new Stopwatch();

    /// <summary>
    /// Flag if this object is disposed.
    /// </summary>
    private bool m_Disposed = false;
    /// <summary>
    /// Gets or sets the communication context that is associated with this data provider 
    /// (if available).
    /// </summary>
    public ICommunicationContext Context { get; set; }

    /// <summary>
    /// UsbTcp object
    /// </summary>
    protected global::MUsbTcpComm UsbTcp
    {
        get { return m_UsbTcp; }
        private set { m_UsbTcp = value; }
    }

    /// <summary>
    /// usbDeviceId
    /// </summary>
    protected global::MUsbTcpDeviceId UsbDeviceId
    {
        get { return m_UsbDeviceId; }
        private set { m_UsbDeviceId = value; }
    }

    /// <summary>
    /// Gets or sets the unique name of the hardware device's product.
    /// </summary>
    public string ProductName
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets or sets the usb address of this data provider (if available).
    /// </summary>
    public string UsbAddress
    {
        get;
        private set;
    }

    /// <summary>
    /// Constructor for USB Data Provider.
    /// </summary>
    /// <param name="usbAddress">The usb address of the driver.</param>
    /// <param name="productName">the product name of the driver. Must be unique name.</param>
    public UsbDataProvider(string usbAddress, string productName)
    {
        m_UsbDeviceId = new global::MUsbTcpDeviceId();
        
        m_UsbDeviceId.SetProduct(productName);
        m_UsbDeviceId.SetAddress2(usbAddress);

        UsbAddress = usbAddress;
        ProductName = productName;
    }

    /// <summary>
    /// Open this object.
    /// </summary>
    public void Open()
    {
        // The boot configuration is selected only when the USB link actually opened.
        UsbTcp.Open(UsbDeviceId);
        if (UsbTcp.IsOpenUSB())
        {
            UsbTcp.SelectBootCfg();
        }
    }

    /// <summary>
    /// Close this object.
    /// </summary>
    public void Close()
    {
        // Skipped when the link is not open, so Close before Open, or a second Close, does nothing
        // to the link.
        if (UsbTcp.IsOpenUSB())
        {
            UsbTcp.Close();
        }
    }

    /// <summary>
    /// Check this object is already disposed.
    /// </summary>
    protected bool Disposed
    {
        get
        {
            lock (this)
            {
                return (m_Disposed); 
            }
        }
    }

    /// <summary>
    /// Dispose this Object.
    /// </summary>
    public void Dispose()
    {
        // Locks on this so concurrent Dispose calls release the native wrappers once. Later calls
        // do nothing.
        lock (this)
        {
            if (!m_Disposed)
            {
                // Afterwards m_UsbTcp and m_UsbDeviceId are null, so the members that go through
                // UsbTcp cannot be used again.
                Dispose(true);                // Dispose of managed resources.
                m_Disposed = true;            // Mark the object as disposed.
                GC.SuppressFinalize(this);    // Suppress finalization, our object has been disposed.
            }
        }
    }


    /// <summary>Dispose of this object
    /// Derived classes can override this method to release resources
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        // The native wrappers are released only on the disposing path. The finalizer path releases
        // nothing in this class.
        if (disposing)
        {
            if (m_UsbTcp != null)
            {
                m_UsbTcp.Dispose();
                m_UsbTcp = null;
            }

            if (m_UsbDeviceId != null)
            {
                m_UsbDeviceId.Dispose();
                m_UsbDeviceId = null;
            }
        }
    }


    /// <summary>
    /// Finalizer for this object in case the user forgets to call Dispose.
    /// </summary>
    ~UsbDataProvider()
    {
        // Calls the Dispose method with false passed as its parameter. 
        // Passing false tells the dispose method that it is being called 
        // from the finalizer.
        Dispose(false);
    }


    /// <summary>
    /// Check whether the object is disposed.
    /// </summary>
    protected void CheckDisposed()
    {
        if (Disposed)
        {
            throw new ObjectDisposedException(this.ToString());
        }
    }

    /// <summary>
    /// Forcefully close and reopen port, alternative to abort synchronous communication.
    /// </summary>
    public void ReOpen()
    {
        UsbTcp.ReOpen();
    }

    /// <summary>
    /// Determines if communications port is open. Check the connection of USB cable as well.
    /// </summary>
    /// <returns>true if connection is open, otherwise false.</returns>
    public bool IsOpen()
    {
        return UsbTcp.IsOpen();
    }

    /// <summary>
    /// Determines if communications port is open.
    /// </summary>
    /// <returns>true if connection is open, otherwise false.</returns>
    public bool IsOpenUsb()
    {
        return UsbTcp.IsOpenUSB();
    }

    /// <summary>
    /// Method to select the configuration for USB connection.
    /// </summary>
    /// <returns>the configuration.</returns>
    public uint SelectBootCfg()
    {
        return UsbTcp.SelectBootCfg();
    }

    /// <summary>
    /// Reads the specified number of bytes from the USB device.
    /// </summary>
    /// <param name="buffer">specifies an array of received bytes.</param>
    /// <param name="size">Specifies the number of  bytes expected to be received.</param>
    /// <param name="bytes">specifies actual number of received bytes.</param>
    /// <returns>elapsed time of read</returns>
    public long Read(byte[] buffer, uint size, ref uint bytes)
    {
        // Each chunk lands in this scratch buffer first and is then copied to buffer at offset
        // totalRead. buffer must hold at least size bytes.
        var tempBuffer = new byte[Communication.MaxUsbBufferSize];
        uint totalRead = 0;
        uint tempRead;
        // Counts consecutive empty reads only; any received data resets it to zero.
        var invalidCounter = 0;

        // Reset on every call so the returned time covers this call alone.
        m_Stopwatch.Reset();
        m_Stopwatch.Start();

        while (totalRead < size)
        {
            tempRead = 0;
            
            // Requests only the bytes still missing, so the total never exceeds size.
            UsbTcp.Read(tempBuffer, size - totalRead, ref tempRead);

            if (tempRead == 0)
            {
                // With s_ReadMax at 100, Read gives up on the 102nd empty read in a row, after 101
                // WaitForIO pauses.
                if (invalidCounter > s_ReadMax)
                {
                    //timeout
                    m_Stopwatch.Stop();
                    // On timeout, Read sets bytes to the count received so far and returns the
                    // elapsed time.
                    bytes = totalRead;
                    return m_Stopwatch.ElapsedMilliseconds;
                }

                UsbTcp.WaitForIO(s_WaitForIO);
                invalidCounter++;
            }
            else
            {
                Array.Copy(tempBuffer, 0, buffer, totalRead, tempRead);
                totalRead += tempRead;

                invalidCounter = 0;
            }
        }
        // On normal exit this always equals size, since each request is capped at the remainder.
        bytes = totalRead;

        m_Stopwatch.Stop();

        return m_Stopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    /// Writes a specified number of bytes to the USB device.
    /// </summary>
    /// <param name="buffer">the data to write.</param>
    /// <param name="size">the number of bytes to write.</param>
    /// <param name="written">specifies actual number of written data.</param>
    public void Write(byte[] buffer, uint size, ref uint written)
    {
        UsbTcp.Write(buffer, size, ref written);
    }
    
    /// <summary>
    /// Output trace message with properly considering if Context is initialized.
    /// </summary>
    private void Log(AuditLevel level, string message)
    {
        // Messages go to the debug trace until a Context is assigned.
        if (Context != null)
        {
            Context.AuditMessage(level, message);
        }
        else
        {
            DriverHelper.DebugTrace(message);
        }
    }
}
