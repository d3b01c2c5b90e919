/*
 * Holds calibration values as floats plus a firmware date as an unsigned integer, and converts
 * them to and from bytes. ToBytes writes the value bytes, one FieldDelimiter and then the date
 * bytes. FromBytes reads each field that ends in a delimiter as a float and any bytes after the
 * last delimiter as the date.
 */
using System;
using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    public class FirmwareCalibrationData
    {        
        private IList<float> m_Values;
        /// <summary>
        /// Created on first read, so setting null yields a fresh empty list the next time it is
        /// read.
        /// </summary>
        public IList<float> Values
        {
            get
            {
                if (null == m_Values)
                {
                    m_Values = new List<float>();
                }
                return m_Values;
            }
            set
            {
                m_Values = value;
            }
        }
        /// <summary>
        /// Throws when there are no values.
        /// </summary>
        public float Value
        {
            get { return Values[0]; }
        }

        public uint Date { get; set; }

        public FirmwareCalibrationData()
        { }
        public FirmwareCalibrationData(float value)
            : this(value, 0)
        { }

        /// <summary>
        /// Copies the values into a new list, so changes to either object's list do not affect the
        /// other.
        /// </summary>
        public FirmwareCalibrationData(FirmwareCalibrationData data)
            : this(data.Values, data.Date)
        { }

        public FirmwareCalibrationData(float value, uint date)
        {
            Values = new List<float> { value };
            Date = date;
        }

        public FirmwareCalibrationData(IList<float> values, uint date)
        {
            Values = new List<float>(values);
            Date = date;
        }

        public static byte[] ToBytes(FirmwareCalibrationData data)
        {
            if (null == data)
                throw new ArgumentNullException("data");
            var bytesOfValues = DriverHelper.GetBytesFromListOfValues(data.Values);
            var bytesOfDate = DriverHelper.GetBytesFromListOfValues(new List<uint> { data.Date });
            // One extra byte holds the delimiter. With 5 value bytes and 4 date bytes the array is
            // 10 long, the delimiter sits at index 5 and the date fills indexes 6 to 9.
            var bytes = new byte[bytesOfValues.Length + bytesOfDate.Length + 1];

            Array.Copy(bytesOfValues, 0, bytes, 0, bytesOfValues.Length);
            bytes[bytesOfValues.Length] = CommunicationHelper.FieldDelimiter;
            Array.Copy(bytesOfDate, 0, bytes, bytesOfValues.Length + 1, bytesOfDate.Length);

            return bytes;
        }

        /// <summary>
        /// An empty array gives no values and a date of 0.
        /// </summary>
        public static FirmwareCalibrationData FromBytes(byte[] bytes)
        {
            if (null == bytes)
                throw new ArgumentNullException("bytes");
            var result = new FirmwareCalibrationData();
            var index = 0;
            var start = 0;
            // Each delimiter closes a value field; bytes between two adjacent delimiters form an
            // empty field that is still converted.
            for (index = 0; index < bytes.Length; index++)
            {
                if (bytes[index] == CommunicationHelper.FieldDelimiter)
                {
                    var newBytes = new byte[index - start];
                    Array.Copy(bytes, start, newBytes, 0, index - start);
                    result.Values.Add(DriverHelper.ConvertValue<float, float>(newBytes));
                    start = index + 1;
                }
            }

            // With no bytes after the last delimiter, Date keeps its default of 0.
            var count = bytes.Length - start;
            if (count > 0)
            {
                var bytesOfDate = new byte[count];
                Array.Copy(bytes, start, bytesOfDate, 0, count);
                result.Date = DriverHelper.ConvertValue<uint, uint>(bytesOfDate);
            }
            return result;
        }

        public byte[] ToBytes()
        {
            return ToBytes(this);
        }
    }
}
