namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;

using Mivotor.Chromeleon.DDK.IC.Common;
// The usings sit inside the namespace, so without this alias DriverHelper would bind to the V1 Common.DriverHelper.
using DriverHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.DriverHelper;
using Mivotor.Chromeleon.Symbols;

/// <summary>
/// Bridges firmware USB communication and Chromeleon symbol handling.
/// </summary>
/// <typeparam name="TFirmwareType">The firmware type of the status.</typeparam>
internal class StatusBridge<TFirmwareType> : IStatusBridge
    where TFirmwareType : new()
{
    /// <summary>
    /// Precomputes size for performance purposes.
    /// </summary>
    private static int? s_DataSize;

    /// <summary>
    /// Store value for better performance.
    /// </summary>
    private TFirmwareType m_Value;

    /// <summary>
    /// Gets or sets the property info for the status property.
    /// </summary>
    public PropertyInfo PropertyInfo { get; set; }

    /// <summary>
    /// Gets or sets the object to return the property from.
    /// </summary>
    public object Target { get; set; }

    /// <summary>
    /// Gets the data size.
    /// </summary>
    public int DataSize
    {
        // The size comes from the type's transmit size until UpdateProperty stores an
        // ITransmittable value in m_Value. After that, the stored value's own Size is used.
        get { return (m_Value is ITransmittable) ? (m_Value as ITransmittable).Size : GetDataSize(); }
    }

    /// <summary>
    /// Gets the data size.
    /// </summary>
    /// <returns>The number of bytes the type is in firmware.</returns>
    private static int GetDataSize()
    {
        // s_DataSize is static per closed generic type. The size is computed once for each
        // TFirmwareType and shared by all its bridges.
        if (!s_DataSize.HasValue || s_DataSize == default(int?))
        {
            s_DataSize = Common.DriverHelper.GetTransmitSize<TFirmwareType>();
        }

        return s_DataSize.Value;
    }

    /// <summary>
    /// Updates the property.
    /// </summary>
    /// <param name="data">The value to update.</param>
    public void UpdateProperty(byte[] data)
    {
        // PropertyInfo and Target are assigned when status commands are built. Without them there
        // is no property to write.
        if (default(PropertyInfo) == PropertyInfo || Target == null)
        {
            // our StatusBridge is not correctly initialized
            throw new InvalidOperationException("StatusBridge not initialized");
        }

        // Stops here with the property name in the message, instead of failing inside the Update
        // calls below.
        if (PropertyInfo.GetValue(Target, null) == null)
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, Common.Properties.Resources.UpdatePropertyNullError, PropertyInfo.Name));
        }

        // convert type to int or double before property set for maintaining type safe property
        if (PropertyInfo.PropertyType == typeof(IIntProperty))
        {
            ((IIntProperty)PropertyInfo.GetValue(Target, null)).Update(DriverHelper.ConvertValue<TFirmwareType, int>(data));
        }
        else if (PropertyInfo.PropertyType == typeof(IDoubleProperty))
        {
            ((IDoubleProperty)PropertyInfo.GetValue(Target, null)).Update(DriverHelper.ConvertValue<TFirmwareType, double>(data));
        }
        // convert other type using value converter. 
        // for example int.Parse(Encoding.ASCII.GetString(data)) for ASCII of Numeric string.
        else if (ByteConverterHelper.TryConvertToValue(data, out m_Value))
        {
            // Reached only after a successful conversion. A failed conversion leaves the property
            // untouched but resets m_Value to default, and the int and double branches never touch
            // m_Value.
            PropertyInfo.SetValue(Target, m_Value, null);
        }
    }

    /// <summary>
    /// Gets a property converter.
    /// </summary>
    /// <returns>A converter for USB communication and Chromeleon property handling.</returns>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "We return the object and the caller needs to handle disposing.")]
    public IPropertyConverter PropertyConverter
    {
        get
        {
            // The caller owns the returned converter and handles disposing it.
            return PropertyConverterHelper.GetConverter<TFirmwareType>();
        }
    }
}
