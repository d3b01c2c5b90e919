namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

using Mivotor.Chromeleon.DDK.IC.Common;
using FirmwareCalibrationData = Mivotor.Chromeleon.DDK.IC.CommonV2.FirmwareCalibrationData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

/// <summary>
/// A static class to handle conversions to and from bytes.
/// </summary>
public static class ByteConverterHelper
{
    /// <summary>
    /// Stores custom converters.
    /// </summary>
    private static readonly Dictionary<Type, object> s_CustomConverters = new Dictionary<Type, object>();

    /// <summary>
    /// Reads default converters.
    /// </summary>
    private static readonly Dictionary<Type, object> s_DefaultConverters = new Dictionary<Type, object>
    {
        {typeof(byte), new ByteConverter<byte>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => byte.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(bool), new ByteConverter<bool>(data => Encoding.ASCII.GetBytes(data.ToString()), data => bool.Parse(Encoding.ASCII.GetString(data)))},
        {typeof(char), new ByteConverter<char>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => char.Parse(Encoding.ASCII.GetString(data)))},
        {typeof(double), new ByteConverter<double>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => double.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(float), new ByteConverter<float>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => float.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(int), new ByteConverter<int>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => int.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(long), new ByteConverter<long>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => long.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(short), new ByteConverter<short>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => short.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(uint), new ByteConverter<uint>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => uint.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(ulong), new ByteConverter<ulong>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => ulong.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(ushort), new ByteConverter<ushort>(data => Encoding.ASCII.GetBytes(data.ToString(CultureInfo.InvariantCulture)), data => ushort.Parse(Encoding.ASCII.GetString(data), CultureInfo.InvariantCulture))},
        {typeof(byte[]), new ByteConverter<byte[]>(data => data, data => data)},
        {typeof(char[]), new ByteConverter<char[]>(data => Encoding.ASCII.GetBytes(data), Encoding.ASCII.GetChars)},
        {typeof(FirmwareCalibrationData), new ByteConverter<FirmwareCalibrationData>(calibrationData => calibrationData.ToBytes(), FirmwareCalibrationData.FromBytes)},
        {typeof(FirmwareString), new ByteConverter<FirmwareString>(response => response.ToBytes(), data => new FirmwareString(data))}, 
    };

    /// <summary>
    /// From left to right priority.
    /// </summary>
    private static readonly Dictionary<Type, object>[] s_Converters =
    {
        s_DefaultConverters, s_CustomConverters
    };

    /// <summary>
    /// Sets a custom converter.
    /// </summary>
    /// <param name="toBytesConversion">The converter function to binary.</param>
    /// <param name="fromBytesConversion">The converter function from binary.</param>
    /// <typeparam name="T">The type to converter to and from.</typeparam>
    public static void SetCustomConverter<T>(Func<T, byte[]> toBytesConversion, Func<byte[], T> fromBytesConversion)
    {
        // Replaces any earlier custom converter for T process-wide, since the dictionary is
        // static. It also takes precedence over a default converter for the same type, as
        // explained in TryGetConverter.
        s_CustomConverters[typeof(T)] = new ByteConverter<T>(toBytesConversion, fromBytesConversion);
    }

    /// <summary>
    /// Tries to convert given input to bytes according to known converters.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <param name="bytes">The bytes denoting the converted value.</param>
    /// <typeparam name="TValue">The type to convert from.</typeparam>
    /// <returns>True if the conversion was possible, false otherwise.</returns>
    public static bool TryConvertToBytes<TValue>(TValue value, out byte[] bytes)
    {
        if (TryGetConverter<TValue>(out var converter))
        {
            try
            {
                // With the default converters, numeric values travel as invariant-culture ASCII
                // text. For example, 12.5 becomes the four bytes of "12.5", and a byte[] passes
                // through as the same array.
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
    /// Tries to convert the given data to another type.
    /// </summary>
    /// <param name="bytes">The data to convert from.</param>
    /// <param name="value">The converted input as output.</param>
    /// <typeparam name="TValue">The type to convert to.</typeparam>
    /// <returns>True if the conversion was possible, false otherwise.</returns>
    public static bool TryConvertToValue<TValue>(byte[] bytes, out TValue value)
    {
        if (TryGetConverter<TValue>(out var converter))
        {
            try
            {
                value = converter.FromBytes(bytes);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are traced, not thrown. The caller gets false and default(TValue).
                Trace.WriteLine(string.Format("ByteConverterHelper.TryConvertToValue failed: {0}", ex.Message));
            }
        }
        value = default(TValue);
        return false;
    }

    /// <summary>
    /// Gets the best suited converter for a given value according to its type.
    /// </summary>
    /// <typeparam name="T">The type to get a converter for.</typeparam>
    /// <returns>A matching converter.</returns>
    public static IByteConverter<T> GetConverter<T>()
    {
        if (TryGetConverter<T>(out var converter))
        {
            return converter;
        }

        throw new InvalidOperationException("No known ByteConverter for this type.");
    }

    /// <summary>
    /// Try to get an IByteConverter.
    /// </summary>
    /// <param name="converter">The matching converter, or null if none is known.</param>
    /// <typeparam name="TValue">The type to get a converter for.</typeparam>
    /// <returns>True if a converter was found, false otherwise.</returns>
    private static bool TryGetConverter<TValue>(out IByteConverter<TValue> converter)
    {
        converter = null;
        // Every dictionary is checked and a later match overwrites an earlier one. A custom
        // converter for a type therefore wins over the default one.
        foreach (var converters in s_Converters)
        {
            if (converters.ContainsKey(typeof(TValue)))
            {
                // The as cast yields null when the stored object is not an IByteConverter<TValue>,
                // and the lookup then reports false.
                converter = converters[typeof(TValue)] as IByteConverter<TValue>;
            }
        }
        return converter != null;
    }
}
