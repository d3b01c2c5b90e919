using System;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// One CD or QD data point as the firmware sends it.
    /// </summary>
    /// <remarks>
    /// Firmware layout, Size = 8 bytes per point, two floats in BitConverter's byte order, in
    /// constructor order: TotalValue, Offset. An array is the points one after the other.
    /// </remarks>
    public class CDQDData
    {
        public static readonly int Size = 2 * sizeof(float);

        public float TotalValue { get; set; }

        public float Offset { get; set; }

        public CDQDData(float total, float offset)
        {
            TotalValue = total;
            Offset = offset;
        }

        public static byte[] ToBytes(CDQDData[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var bytes = new byte[data.Length * Size];
            for (int i = 0; i < data.Length; i++)
            {
                int index = i * Size;
                Array.Copy(BitConverter.GetBytes(data[i].TotalValue), 0, bytes, index, sizeof(float));
                Array.Copy(BitConverter.GetBytes(data[i].Offset), 0, bytes, index + sizeof(float), sizeof(float));
            }
            return bytes;
        }

        /// <summary>
        /// Reads every whole point in bytes; trailing bytes that do not make a whole point are
        /// ignored.
        /// </summary>
        public static CDQDData[] FromBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            var data = new CDQDData[bytes.Length / Size];
            for (int i = 0; i < data.Length; i++)
            {
                int index = i * Size;
                data[i] = new CDQDData(BitConverter.ToSingle(bytes, index),
                                       BitConverter.ToSingle(bytes, index + sizeof(float)));
            }
            return data;
        }
    }
}
