using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Helper class for constructing a ByteConverter object.  The helper class contains a static dictionary for 
    /// holding ByteConverter objects. There are default ByteConverter objects defined for C# primitive types.
    /// Users can add their own converter objects to the helper class via the SetCustomConverter method.
    /// </summary>
    public static class ByteConverterHelper
    {
        private static Dictionary<Type, object> m_CustomConverters = new Dictionary<Type, object>();
        /// <summary>
        /// Built-in converters. The byte converter reads only data[0]. byte[] passes the same array
        /// through without copying. char[] keeps only the low byte of each char, so characters
        /// above 0xFF do not round-trip. Composite types delegate to their own ToBytes and
        /// FromBytes.
        /// </summary>
        private static readonly Dictionary<Type, object> m_DefaultConverters = new Dictionary<Type, object>()
        {
            {typeof(byte), new ByteConverter<byte>(
                data => new byte[] { data },
                data => data[0])},
            {typeof (bool),new ByteConverter<bool>(BitConverter.GetBytes, data => BitConverter.ToBoolean(data, 0)) },
            { typeof(char), new ByteConverter<char>(BitConverter.GetBytes, data => BitConverter.ToChar(data, 0)) },
            { typeof(double), new ByteConverter<double>(BitConverter.GetBytes, data => BitConverter.ToDouble(data, 0)) },
            { typeof(float), new ByteConverter<float>(BitConverter.GetBytes, data => BitConverter.ToSingle(data, 0)) },
            { typeof(int), new ByteConverter<int>(BitConverter.GetBytes, data => BitConverter.ToInt32(data, 0)) },
            { typeof(long), new ByteConverter<long>(BitConverter.GetBytes, data => BitConverter.ToInt64(data, 0)) },
            { typeof(short),new ByteConverter<short>(BitConverter.GetBytes, data => BitConverter.ToInt16(data, 0)) },
            { typeof(uint), new ByteConverter<uint>(BitConverter.GetBytes, data => BitConverter.ToUInt32(data, 0)) },
            { typeof(ulong), new ByteConverter<ulong>(BitConverter.GetBytes, data => BitConverter.ToUInt64(data, 0)) },
            { typeof(ushort), new ByteConverter<ushort>(BitConverter.GetBytes, data => BitConverter.ToUInt16(data, 0)) },
            { typeof(byte[]), new ByteConverter<byte[]>(data => data, data => data) },
            { typeof(char[]), new ByteConverter<char[]>(
                    data => data.Select(item =>(byte) item).ToArray(), data => data.Select(item => (char) item).ToArray())
            },
            { typeof(FirmwareErrorResponse), new ByteConverter<FirmwareErrorResponse>(
                response => response.ToBytes(),data => FirmwareErrorResponse.FromBytes(data))
                
            },
            { typeof(FirmwareCalibrationData), new ByteConverter<FirmwareCalibrationData>(
                calibrationData => calibrationData.ToBytes(), data => FirmwareCalibrationData.FromBytes(data))
                
            },
            { typeof(FirmwareString), new ByteConverter<FirmwareString>(
                response => response.ToBytes(),data => new FirmwareString( data))
                
            },
            { typeof(FirmwareDiagnosticData), new ByteConverter<FirmwareDiagnosticData>(
                diagnosticData => diagnosticData.ToBytes(), data => FirmwareDiagnosticData.FromBytes(data))
                
            }
        };

        private static Dictionary<Type, object>[] Converters
        {
            get
            {
                // Order matters: TryGetConverter keeps the match from the later dictionary, so a
                // custom converter overrides a default one for the same type.
                return new Dictionary<Type, object>[] {m_DefaultConverters, m_CustomConverters};
            }
        }

        /// <summary>
        /// Sets a custom converter.  If a converter already exists of the specified type, the new converter replaces it.
        /// </summary>
        /// <typeparam name="T">The type of the ByteConverter</typeparam>
        /// <param name="toBytesConversion">A function for converting a T object to a byte array</param>
        /// <param name="fromBytesConversion">A function for converting an array of bytes into a T object</param>
        public static void SetCustomConverter<T>(Func<T, byte[]> toBytesConversion, Func<byte[], T> fromBytesConversion)
        {
            // Stored under typeof(T), so the next lookup for T finds it and a second call for the
            // same T replaces the first.
            m_CustomConverters[typeof(T)] = new ByteConverter<T>(toBytesConversion, fromBytesConversion);
        }

        /// <summary>
        /// Converts an object of the specified type into a byte array
        /// </summary>
        /// <typeparam name="TValue">The type of value being converted</typeparam>
        /// <param name="value">The object to convert</param>
        /// <param name="bytes">Receives the converted bytes.</param>
        /// <returns>True if a converter could be found and the conversion succeeded, False otherwise.</returns>
        public static bool TryConvertToBytes<TValue>(TValue value, out byte[] bytes)
        {
            IByteConverter<TValue> converter;
            // No converter, or an exception during conversion, yields false with bytes null;
            // exceptions are never passed on.
            if (TryGetConverter(out converter))
            {
                try
                {
                    bytes = converter.ToBytes(value);
                    return true;
                }
                catch
                {
                }
            }
            bytes = null;
            return false;
        }

        /// <summary>
        /// Converts an array of bytes to a value of the specified type
        /// </summary>
        /// <typeparam name="TValue">The type of value being converted</typeparam>
        /// <param name="bytes">The object to convert, must not be null</param>
        /// <param name="value">Receives the converted value</param>
        /// <returns>True if a converter could be found and the conversion succeeded, False otherwise.</returns>
        public static bool TryConvertToValue<TValue>(byte[] bytes, out TValue value)
        {
            IByteConverter<TValue> converter;
            // A null array returns false without calling the converter.
            if (bytes != null && TryGetConverter(out converter))
            {
                try
                {
                    value = converter.FromBytes(bytes);
                    return true;
                }
                catch
                {
                }
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Gets a converter for converting an instance of type T.
        /// </summary>
        /// <typeparam name="T">The type to convert</typeparam>
        /// <returns>An instance of IByteConverter</returns>
        /// <exception cref="InvalidOperationException">No converter for this type could be found.</exception>
        public static IByteConverter<T> GetConverter<T>()
        {
            IByteConverter<T> result;
            if (TryGetConverter<T>(out result))
            {
                return result;
            }
            // Thrown only when neither dictionary holds a converter usable for T.
            throw new InvalidOperationException("No known ByteConverter for this type.");
        }

        private static bool TryGetConverter<TValue>(out IByteConverter<TValue> converter)
        {
            converter = null;

            // Every dictionary is checked, not just the first hit, so a later match replaces an
            // earlier one.
            foreach (var dictionary in Converters)
            {
                if (dictionary.ContainsKey(typeof(TValue)))
                {
                    // `as` gives null when the stored object is not an IByteConverter<TValue>, and
                    // that null also replaces any converter found earlier.
                    converter = dictionary[typeof(TValue)] as IByteConverter<TValue>;
                }
            }

            return converter != null;
        }
    }
}
