/*
 * Packs seven single-precision slope calibration parameters into a 28-byte block and back. Each
 * float takes four bytes in BitConverter's machine byte order, at offset 4 times its index.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public class SlopeParameterData
    {
        public float[] SlopeCalibrationParameteters
        {
            get { return SlopeParameters; }
            set { SlopeParameters = value; }
        }

        public static byte[] ToBytes(SlopeParameterData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Size is 7 × 4 = 28 bytes. The data array must hold at least seven entries.
            var result = new byte[Size];

            int singleSize = sizeof(float);

            for (int i = 0; i < m_ParameterCount; i++)
            {
                Array.Copy(BitConverter.GetBytes(data.SlopeCalibrationParameteters[i]), 0, result, singleSize * i, singleSize);
            }

            return result;
        }

        /// <summary>
        /// The input must hold at least 28 bytes. Shorter input makes BitConverter throw, and bytes
        /// beyond 28 are ignored.
        /// </summary>
        public static SlopeParameterData FromBytes(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var data = new SlopeParameterData();

            int singleSize = sizeof(float);

            for (int i = 0; i < m_ParameterCount; i++)
            {
                data.SlopeCalibrationParameteters[i] = BitConverter.ToSingle(value, singleSize * i);
            }

            return data;
        }

        public static int Size
        {
            get { return sizeof(float) * m_ParameterCount; }
        }

        private float[] SlopeParameters = new float[m_ParameterCount];

        private static readonly int m_ParameterCount = 7;
    }
}
