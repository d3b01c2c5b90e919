using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Provides a means of converting a calibration data object to bytes or creating a new instance of a calibration data object from bytes.
    /// </summary>
    public class FirmwareCalibrationData : ITransmittable
    {
        /// <summary>
        /// The base size of a calibration data object in bytes.
        /// </summary>
        public static readonly int BaseSize = sizeof(uint);
        
        /// <summary>
        /// The list of calibration values
        /// </summary>
        public IList<float> Values
        {
            get
            {
                return m_Values;
            }
            set
            {
                m_Values = value;
            }
        }
        /// <summary>
        /// Starts empty, so the Value getter throws on a new instance until a value is added.
        /// </summary>
        private IList<float> m_Values = new List<float>();
        /// <summary>
        /// The first calibration value
        /// </summary>
        public float Value
        {
            get
            {
                return m_Values[0];
            }
            set
            {
                // Adds the first element on an empty list so Value can be set on a new instance;
                // otherwise only the first value is overwritten.
                if(m_Values.Count == 0)
                    m_Values.Add(value);
                m_Values[0] = value;
            }
        }

        /// <summary>
        /// The calibration date in a DateTimeOffset format.
        /// </summary>
        public uint Date
        {
            get;
            set;
        }

        /// <summary>
        /// Creates a new instance of a Calibration data
        /// </summary>
        public FirmwareCalibrationData()
        {
        }

        private FirmwareCalibrationData(float value)
            : this(value, 0U)
        {
        }

        /// <summary>
        /// Creates a new instance of calibration data
        /// </summary>
        /// <param name="value">The calibration value</param>
        /// <param name="date">The calibration date given in a DateTimeOffset format</param>
        public FirmwareCalibrationData(float value, uint date)
        {
            Value = value;
            Date = date;
        }

        /// <summary>
        /// Converts a FirmwareCalibrationData object into its equivalent byte array representation
        /// </summary>
        /// <param name="data">The calibration data to convert.</param>
        public static byte[] ToBytes(FirmwareCalibrationData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            byte[] result = new byte[((ITransmittable)data).Size];
            // Each value occupies sizeof(float), that is 4 bytes.
            int valueSize = sizeof(float);

            for (int count = 0; count < data.Values.Count; count++)
                Array.Copy(BitConverter.GetBytes(data.Values[count]), 0, result, count * valueSize, valueSize);

            // The date follows the last value. Example: two values put the date at offset 8, in a
            // 12-byte result.
            Array.Copy(BitConverter.GetBytes(data.Date), 0, result, sizeof(float) * data.Values.Count, sizeof(uint));
            return result;
        }
        
        /// <summary>
        /// Creates a new instance of a calibration data object from a byte array.
        /// </summary>
        /// <param name="value">The value to convert. Cannot be null.</param>
        public static FirmwareCalibrationData FromBytes(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            var data = new FirmwareCalibrationData();
            int valueSize = sizeof(float);
            // Every whole 4-byte block before the trailing date is a value; leftover bytes are
            // ignored. Example: 14 bytes give (14 − 4) / 4 = 2 values and the date at offset 8.
            // Fewer than 4 bytes make ToUInt32 throw.
            int arraySize = (value.Length - sizeof(uint)) / valueSize;

            for (int count = 0; count < arraySize; count++)
                data.Values.Add(BitConverter.ToSingle(value, valueSize * count));

            data.Date = BitConverter.ToUInt32(value, arraySize * valueSize);
            return data;
        }

        /// <summary>
        /// Converts a FirmwareCalibrationData object into its equivalent byte array representation
        /// </summary>
        /// <returns>A byte array representing the data object</returns>
        public byte[] ToBytes()
        {
            return ToBytes(this);
        }

        int ITransmittable.Size
        {
            // Example: three values give 3 × 4 + 4 = 16 bytes, the length ToBytes allocates.
            get { return m_Values.Count * sizeof(float) + BaseSize; }
        }
    }
}
