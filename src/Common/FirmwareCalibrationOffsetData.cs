using System;
using System.Text;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Container for a firmware calibration offset.
    /// </summary>
    public class FirmwareCalibrationOffsetData : ITransmittable
    {
        /// <summary>
        /// Date of the offset in DateTimeOffset minutes
        /// </summary>
        public uint Date
        {
            get;
            set;
        }

        /// <summary>
        /// The calibration offset in 2^-16 units.
        /// </summary>
        public int Offset
        {
            // Example: an offset of 1.5 is stored as 1.5 × 65536 = 98304; −0.5 as −32768.
            get;
            set;
        }

        /// <summary>
        /// Creates a new instance of the FirmwareCalibrationOffsetData object.
        /// </summary>
        /// <param name="date">the offset date as DateTimeOffset minutes.</param>
        /// <param name="offset">The offset.</param>
        public FirmwareCalibrationOffsetData(uint date, int offset)
        {
            Date = date;
            Offset = offset;
        }

        /// <summary>
        /// Default contructor.
        /// </summary>
        public FirmwareCalibrationOffsetData()
        {
        }

        /// <summary>
        /// Converts a FirmwareCalibrationOffsetData object into a transmittable object (bytes)
        /// </summary>
        /// <param name="data">A FirmwareCalibrationOffsetData object.</param>
        /// <returns>A transmittable object (byte array) representing a FirmwareCalibrationOffsetData object.</returns>
        public static byte[] ToBytes(FirmwareCalibrationOffsetData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            byte[] result = new byte[data.Size];
            // The offset goes first, the date after it, and FromBytes reads in that same order.
            Array.Copy(BitConverter.GetBytes(data.Offset), 0, result, 0, sizeof(int));
            Array.Copy(BitConverter.GetBytes(data.Date), 0, result, sizeof(int), sizeof(uint));
            return result;
        }

        /// <summary>
        /// Converts a transmittable object (bytes) into a FirmwareCalibrationOffsetData object.
        /// </summary>
        /// <param name="value">The transmittable object containing a FirmwareCalibrationOffsetData object represented as a byte array.</param>
        /// <returns>A FirmwareCalibrationOffsetData object.</returns>
        public static FirmwareCalibrationOffsetData FromBytes(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            // sizeof(uint) equals sizeof(int), 4, so the date is read at offset 4, where ToBytes
            // wrote it. Input shorter than 8 bytes makes the reads throw.
            return new FirmwareCalibrationOffsetData()
            {
                Offset = BitConverter.ToInt32(value, 0),
                Date = BitConverter.ToUInt32(value, sizeof(uint))
            };
        }

        /// <summary>
        /// Converts a FirmwareCalibrationOffsetData object into a transmittable object (byte array).
        /// </summary>
        /// <returns>A transmittable object (byte array) representing a FirmwareCalibrationOffsetData object.</returns>
        public byte[] ToBytes()
        {
            return ToBytes(this);
        }


        /// <summary>
        /// The size in bytes of the transmittable object (currently always 8).
        /// </summary>
        public int Size
        {
            // Must equal sizeof(int) + sizeof(uint), the two fields ToBytes writes.
            get { return 8; }
        }
    }
}
