// Stand-in for the USB library (classes MUsbTcpComm and MUsbTcpDeviceId, global namespace), as the
// drivers' UsbDataProvider uses it. It finds no device: Open leaves it closed, and Read and Write
// move no bytes.
using System;
using System.Threading;

/// <summary>Identifies the USB device to open: product name and address.</summary>
public class MUsbTcpDeviceId : IDisposable
{
	private string m_Product;
	private string m_Address;

	public void SetProduct(string productName)
	{
		m_Product = productName;
	}

	public void SetAddress2(string address)
	{
		m_Address = address;
	}

	public void Dispose()
	{
	}
}

/// <summary>USB transport to one device.</summary>
public class MUsbTcpComm : IDisposable
{
	/// <summary>Looks for the device; none is found, so the connection stays closed.</summary>
	public void Open(MUsbTcpDeviceId deviceId)
	{
	}

	public void ReOpen()
	{
	}

	public void Close()
	{
	}

	/// <summary>Connection open and cable connected.</summary>
	public bool IsOpen()
	{
		return false;
	}

	/// <summary>Connection open.</summary>
	public bool IsOpenUSB()
	{
		return false;
	}

	/// <summary>Selects the USB configuration and returns it (0: none).</summary>
	public uint SelectBootCfg()
	{
		return 0;
	}

	public void Read(byte[] buffer, uint size, ref uint bytesRead)
	{
		bytesRead = 0;
	}

	public void Write(byte[] buffer, uint size, ref uint bytesWritten)
	{
		bytesWritten = 0;
	}

	/// <summary>Waits up to milliseconds for I/O; with no device the whole time passes.</summary>
	public void WaitForIO(uint milliseconds)
	{
		Thread.Sleep((int)milliseconds);
	}

	public void Dispose()
	{
	}
}
