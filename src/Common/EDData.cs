using System;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// One ED data point as the firmware sends it.
    /// </summary>
    /// <remarks>
    /// Firmware layout, Size = 12 bytes per point, three floats in BitConverter's byte order, in
    /// constructor order: AverageCurrent, Offset, ConversionFactor. An array is the points one
    /// after the other.
    /// </remarks>
    public class EDData
    {
        public static readonly int Size = 3 * sizeof(float);

        public float AverageCurrent { get; set; }

        public float Offset { get; set; }

        public float ConversionFactor { get; set; }

        public EDData(float averageCurrent, float offset, float conversionFactor)
        {
            AverageCurrent = averageCurrent;
            Offset = offset;
            ConversionFactor = conversionFactor;
        }

        public static byte[] ToBytes(EDData[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var bytes = new byte[data.Length * Size];
            for (int i = 0; i < data.Length; i++)
            {
                int index = i * Size;
                Array.Copy(BitConverter.GetBytes(data[i].AverageCurrent), 0, bytes, index, sizeof(float));
                Array.Copy(BitConverter.GetBytes(data[i].Offset), 0, bytes, index + sizeof(float), sizeof(float));
                Array.Copy(BitConverter.GetBytes(data[i].ConversionFactor), 0, bytes, index + 2 * sizeof(float), sizeof(float));
            }
            return bytes;
        }

        /// <summary>
        /// Reads every whole point in bytes; trailing bytes that do not make a whole point are
        /// ignored.
        /// </summary>
        public static EDData[] FromBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            var data = new EDData[bytes.Length / Size];
            for (int i = 0; i < data.Length; i++)
            {
                int index = i * Size;
                data[i] = new EDData(BitConverter.ToSingle(bytes, index),
                                     BitConverter.ToSingle(bytes, index + sizeof(float)),
                                     BitConverter.ToSingle(bytes, index + 2 * sizeof(float)));
            }
            return data;
        }
    }
}
