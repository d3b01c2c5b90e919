namespace Mivotor.Chromeleon.DDK.IC.Common
{
    using System;

    /// <summary>
    /// A function converter between a type and byte array rounds trip.
    /// </summary>
    /// <typeparam name="T">the type we want to convert to or from</typeparam>
    public class ByteConverter<T> : IByteConverter<T>
    {
        /// <summary>
        /// The delegates are stored as given, without null checks. A null delegate fails only when
        /// its direction is called. A round trip holds only if the two functions are inverses.
        /// </summary>
        private readonly Func<T, byte[]> m_ToBytesConversion;
        private readonly Func<byte[], T> m_FromBytesConversion;

        /// <summary>
        /// Defines the intended conversions in both directions.
        /// </summary>
        /// <param name="toBytesConversion">the function converting T to bytes</param>
        /// <param name="fromBytesConversion">the function converting bytes to T</param>
        public ByteConverter(Func<T, byte[]> toBytesConversion, Func<byte[], T> fromBytesConversion)
        {
            m_ToBytesConversion = toBytesConversion;
            m_FromBytesConversion = fromBytesConversion;
        }

        /// <summary>
        /// Calls the defined function to convert T bytes
        /// </summary>
        /// <param name="value">the value in T</param>
        /// <returns>the bytes of value in T</returns>
        public byte[] ToBytes(T value)
        {
            return m_ToBytesConversion(value);
        }

        /// <summary>
        /// Calls the defined function to convert bytes to T
        /// </summary>
        /// <param name="bytes">the bytes of value in T</param>
        /// <returns>the value in T</returns>
        public T FromBytes(byte[] bytes)
        {
            return m_FromBytesConversion(bytes);
        }
    }
}
