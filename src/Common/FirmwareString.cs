namespace Mivotor.Chromeleon.DDK.IC.Common
{
    using System;
    using System.Linq;

    /// <summary>
    /// Provides support for characters that are transferred to or read from Smart or micro Host/Module
    /// firmware. These characters are not just limited to those that can be represented by Chromeleon's
    /// string data type.
    /// </summary>
    public class FirmwareString : ITransmittable, IConvertible
    {
        /// <summary>
        /// Holds one byte per character. Each character is cast to a byte, so only its low 8 bits
        /// reach firmware.
        /// </summary>
        private readonly byte[] m_Bytes;

        /// <summary>
        /// Initializes a new instance of the  Mivotor.DDKCommon.FirmwareString class.
        /// </summary>
        /// <param name="bytes">The byte array read from firmware.</param>
        public FirmwareString(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            // The bytes are copied into a new array, so later changes to the caller's array do not
            // alter this instance.
            m_Bytes = new byte[bytes.Length];
            Array.Copy(bytes, m_Bytes, m_Bytes.Length);
        }

        /// <summary>
        /// Initializes a new instance of the Mivotor.DDKCommon.FirmwareString class based on the array of 
        /// bytes read from firmware. Only the first length bytes of the byte array will be used, even if 
        /// the length of that array is greater. 
        /// </summary>
        /// <param name="bytes">The byte array read from firmware</param>
        /// <param name="length">The size in bytes to use from the array</param>
        public FirmwareString(byte[] bytes, int length)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            // A length larger than the array is clamped. For example, 10 bytes with length 4 keep
            // 4 bytes, and with length 20 keep all 10. A negative length makes the allocation
            // throw.
            int len = Math.Min(bytes.Length, length);
            m_Bytes = new byte[len];
            Array.Copy(bytes, m_Bytes, m_Bytes.Length);
        }

        /// <summary>
        /// Initializes a new instance of the Mivotor.DDKCommon.FirmwareString class. The incoming string
        /// is adjusted to a size as specified by the length parameter.
        /// </summary>
        /// <param name="value">The string to be sent to firmware</param>
        /// <param name="length">The length in bytes to be sent to firmware.</param>
        public FirmwareString(string value, int length)
        {
            // A null or empty value becomes a single space. The buffer is always exactly length
            // bytes: longer text is cut, and shorter text is followed by zero bytes. For example,
            // "AB" with length 4 gives 'A', 'B', 0, 0.
            value = GetSpaceIfEmpty(value);

            m_Bytes = new byte[length];
            int count = Math.Min(value.Length, m_Bytes.Length);
            for (int i = 0; i < count; i++)
            {
                // The cast drops the high byte of characters above 0xFF, so such characters are
                // not preserved.
                m_Bytes[i] = (byte)value[i];
            }
        }

        /// <summary>
        /// Initializes a new instance of the Mivotor.DDKCommon.FirmwareString class. A string for fix sized firmware variables.
        /// </summary>
        /// <param name="value">The string to be converted to a byte array for fix sized firmware variables.</param>
        /// <param name="firmwareSize">The size of the firmware variable.</param>
        /// <param name="fillChar">The character used to fill the unused firmware variable.</param>
        public FirmwareString(string value, int firmwareSize, char fillChar)
        {
            // Starts with every byte set to fillChar, then overwrites the front with the text. For
            // example, "AB" with size 4 and fill ' ' gives 'A', 'B', ' ', ' '. Unlike the other
            // string constructors, an empty value stays all fill bytes and is not replaced by a
            // space. A null value throws.
            m_Bytes = Enumerable.Repeat((byte)fillChar, firmwareSize).ToArray();
            byte[] incomingBytes = value.ToCharArray().Select(c => (byte)c).ToArray();
            // Size equals firmwareSize here, so text longer than the firmware variable is cut.
            Array.Copy(incomingBytes, m_Bytes, Math.Min(Size, incomingBytes.Length));
        }

        /// <summary>
        /// Initializes a new instance of the Mivotor.DDKCommon.FirmwareString class. The incoming string
        /// corresponds to an empty byte array as sent to or received from firmware.
        /// </summary>
        public FirmwareString()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Mivotor.DDKCommon.FirmwareString class. The incoming string
        /// corresponds to a byte array as sent to or received from firmware.
        /// </summary>
        public FirmwareString(string value)
        {
            // Because empty becomes a space, this constructor never yields a zero-size string. The
            // parameterless constructor therefore holds one space byte.
            value = GetSpaceIfEmpty(value);
            m_Bytes = new byte[value.Length];
            for (int i = 0; i < m_Bytes.Length; i++)
            {
                m_Bytes[i] = (byte)value[i];
            }
        }
        private static string GetSpaceIfEmpty(string value) => string.IsNullOrEmpty(value) ? " " : value;

        /// <summary>
        /// Converts the byte array to a string value.
        /// </summary>
        public override string ToString()
        {
            return Helper.GetTextTrimmedZeroTerminated(m_Bytes);
        }

        /// <summary>
        /// Converts the byte array to a string value and trims trailing characters. This is useful when 
        /// converting fixed-size byte arrays.
        /// </summary>
        /// <param name="trimCharacters">The list of characters to trim.</param>
        /// <returns>The string result.</returns>
        public string ToString(char[] trimCharacters)
        {
            // Each byte maps to the character with the same code. Zero bytes stay in the text
            // unless they are listed in trimCharacters. For example, 'A', 'B', 0, 0 trimmed with
            // '\0' gives "AB".
            string name = new string(m_Bytes.Select(b => (char)b).ToArray());
            return name.TrimEnd(trimCharacters);
        }

        /// <summary>
        /// Gets the byte array to transmit to firmware.
        /// </summary>
        /// <returns>The byte array.</returns>
        public byte[] ToBytes()
        {
            // Returns the internal array itself, not a copy. Writes by the caller change this
            // instance.
            return m_Bytes;
        }

        /// <summary>
        /// A static value which represents the "Simulation" string
        /// </summary>
        public static readonly FirmwareString Simulation = new FirmwareString(CommonStringId.Simulation.ToString());

        /// <summary>
        /// Gets the size of the firmware string in bytes.
        /// </summary>
        public int Size
        {
            get
            {
                return m_Bytes.Length;
            }
        }
        /// <summary>
        /// Every IConvertible member converts the text from ToString(). A numeric conversion
        /// therefore succeeds or fails exactly as it would for that string, for example "12" to 12.
        /// </summary>
        private IConvertible Convertible => ToString();

        /// <summary>
        /// Gets the System.TypeCode for this instance.
        /// </summary>
        /// <returns>The enumerated constant that is the System.TypeCode of the class or value type that implements this System.IConvertible interface.</returns>
        public TypeCode GetTypeCode() => TypeCode.Object;

        /// <summary>Converts the value of this instance to an equivalent Boolean value using the specified culture-specific formatting information.</summary>
        /// <returns>A Boolean value equivalent to the value of this instance.</returns>
        public bool ToBoolean(IFormatProvider provider) => Convertible.ToBoolean(provider);

        /// <summary>Converts the value of this instance to an equivalent Char value using the specified culture-specific formatting information.</summary>
        /// <returns>A Char value equivalent to the value of this instance.</returns>
        public char ToChar(IFormatProvider provider) => Convertible.ToChar(provider);

        /// <summary>Converts the value of this instance to an equivalent SByte value using the specified culture-specific formatting information.</summary>
        /// <returns>An SByte value equivalent to the value of this instance.</returns>
        public sbyte ToSByte(IFormatProvider provider) => Convertible.ToSByte(provider);

        /// <summary>Converts the value of this instance to an equivalent Byte value using the specified culture-specific formatting information.</summary>
        /// <returns>A Byte value equivalent to the value of this instance.</returns>
        public byte ToByte(IFormatProvider provider) => Convertible.ToByte(provider);

        /// <summary>Converts the value of this instance to an equivalent Int16 value using the specified culture-specific formatting information.</summary>
        /// <returns>An Int16 value equivalent to the value of this instance.</returns>
        public short ToInt16(IFormatProvider provider) => Convertible.ToInt16(provider);

        /// <summary>Converts the value of this instance to an equivalent UInt16 value using the specified culture-specific formatting information.</summary>
        /// <returns>A UInt16 value equivalent to the value of this instance.</returns>
        public ushort ToUInt16(IFormatProvider provider) => Convertible.ToUInt16(provider);

        /// <summary>Converts the value of this instance to an equivalent Int32 value using the specified culture-specific formatting information.</summary>
        /// <returns>An Int32 value equivalent to the value of this instance.</returns>
        public int ToInt32(IFormatProvider provider) => Convertible.ToInt32(provider);

        /// <summary>Converts the value of this instance to an equivalent UInt32 value using the specified culture-specific formatting information.</summary>
        /// <returns>A UInt32 value equivalent to the value of this instance.</returns>
        public uint ToUInt32(IFormatProvider provider) => Convertible.ToUInt32(provider);

        /// <summary>Converts the value of this instance to an equivalent Int64 value using the specified culture-specific formatting information.</summary>
        /// <returns>An Int64 value equivalent to the value of this instance.</returns>
        public long ToInt64(IFormatProvider provider) => Convertible.ToInt64(provider);

        /// <summary>Converts the value of this instance to an equivalent UInt64 value using the specified culture-specific formatting information.</summary>
        /// <returns>A UInt64 value equivalent to the value of this instance.</returns>
        public ulong ToUInt64(IFormatProvider provider) => Convertible.ToUInt64(provider);

        /// <summary>Converts the value of this instance to an equivalent Single value using the specified culture-specific formatting information.</summary>
        /// <returns>A Single value equivalent to the value of this instance.</returns>
        public float ToSingle(IFormatProvider provider) => Convertible.ToSingle(provider);

        /// <summary>Converts the value of this instance to an equivalent Double value using the specified culture-specific formatting information.</summary>
        /// <returns>A Double value equivalent to the value of this instance.</returns>
        public double ToDouble(IFormatProvider provider) => Convertible.ToDouble(provider);

        /// <summary>Converts the value of this instance to an equivalent Decimal value using the specified culture-specific formatting information.</summary>
        /// <returns>A Decimal value equivalent to the value of this instance.</returns>
        public decimal ToDecimal(IFormatProvider provider) => Convertible.ToDecimal(provider);

        /// <summary>Converts the value of this instance to an equivalent DateTime value using the specified culture-specific formatting information.</summary>
        /// <returns>A DateTime value equivalent to the value of this instance.</returns>
        public DateTime ToDateTime(IFormatProvider provider) => Convertible.ToDateTime(provider);

        /// <summary>Converts the value of this instance to an equivalent String value using the specified culture-specific formatting information.</summary>
        /// <returns>A String value equivalent to the value of this instance.</returns>
        public string ToString(IFormatProvider provider) => Convertible.ToString(provider);

        /// <summary>Converts the value of this instance to an System.Object of the specified System.Type that has an equivalent value, using the specified culture-specific formatting information.</summary>
        /// <returns>An System.Object instance of type conversionType whose value is equivalent to the value of this instance.</returns>
        public object ToType(Type conversionType, IFormatProvider provider) => Convertible.ToType(conversionType, provider);
    }
}
