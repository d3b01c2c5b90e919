using System;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Device information shared across device types.
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        /// <summary>
        /// With USB-based devices, the VID/PID as a string.
        /// </summary>
        public string VidPid { get; set; }

        /// <summary>
        /// For USB-based devices, the bus/port identifier. For serial devices, the COM port number.
        /// </summary>
        public string UsbAddress { get; set; }

        /// <summary>
        /// The serial number of the device.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// The device firmware version.
        /// </summary>
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// The process ID of the process running the device driver.
        /// </summary>
        public int DriverProcessId { get; set; }

        /// <summary>
        /// The process start time of the process running the device driver.
        /// </summary>
        public DateTime DriverStartTime { get; set; }

        /// <summary>
        /// Constructs a DeviceInfo instance.
        /// </summary>
        public DeviceInfo(string vidPid, string usbAddress, string serialNumber, string firmwareVersion)
        {
            // All four values are required but may be empty. DriverProcessId and DriverStartTime
            // keep their defaults, 0 and DateTime.MinValue.
            VidPid = vidPid ?? throw new ArgumentNullException(nameof(vidPid));
            UsbAddress = usbAddress ?? throw new ArgumentNullException(nameof(usbAddress));
            SerialNumber = serialNumber ?? throw new ArgumentNullException(nameof(serialNumber));
            FirmwareVersion = firmwareVersion ?? throw new ArgumentNullException(nameof(firmwareVersion));
        }

        /// <summary>
        /// Constructs a DeviceInfo instance by copying from an existing instance.
        /// </summary>
        public DeviceInfo(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }

            // Only the four strings are copied. DriverProcessId and DriverStartTime of the copy
            // keep their defaults.
            VidPid = deviceInfo.VidPid;
            UsbAddress = deviceInfo.UsbAddress;
            SerialNumber = deviceInfo.SerialNumber;
            FirmwareVersion = deviceInfo.FirmwareVersion;
        }

        /// <summary>
        /// Default constructor to use for serialization.
        /// </summary>
        public DeviceInfo()
        {
            // Empty strings keep every string property non-null until the serializer or a caller
            // sets it.
            VidPid = string.Empty;
            UsbAddress = string.Empty;
            SerialNumber = string.Empty;
            FirmwareVersion = string.Empty;
        }
    }
}
