namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

/// <summary>
/// Dedicated StatusBridge for Chromeleon strings
/// </summary>
internal class StringStatusBridge : IStatusBridge
{
    /// <summary>
    /// Intermediate values as returned from unmarshalling.
    /// </summary>
    private char[] m_Chars;

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="length">Length of the expected string.</param>
    public StringStatusBridge(int length)
    {
        // length only seeds DataSize. A successful update replaces m_Chars with the converted
        // reply, and DataSize then reports that reply's length.
        m_Chars = new char[length];
    }

    /// <summary>
    /// the property info.
    /// </summary>
    public PropertyInfo PropertyInfo { get; set; }

    /// <summary>
    /// The target object.
    /// </summary>
    public object Target { get; set; }

    /// <summary>
    /// Gets the memory size in bytes of the status value.
    /// </summary>
    public int DataSize
    {
        get
        {
            return m_Chars.Length;
        }
    }

    /// <summary>
    /// Updates the status property with the correct Chromeleon IStringProperty instance.
    /// </summary>
    /// <param name="bytes">The bytes to unmarshall.</param>
    public void UpdateProperty(byte[] bytes)
    {
        // PropertyInfo and Target are assigned when status commands are built. An unbound bridge
        // throws instead of dropping the reply.
        if (default(PropertyInfo) == PropertyInfo || Target == null)
        {
            // our StatusBridge is not correctly initialized
            throw new InvalidOperationException("StatusBridge not initialized");
        }

        
        // When conversion fails, the property is left unchanged.
        if (ByteConverterHelper.TryConvertToValue(bytes, out char[] chars))
        {
            m_Chars = chars;
            var result = Helper.GetTextTrimmedZeroTerminated(m_Chars);

            // An IStringProperty is updated in place. Any other property type receives the string
            // directly, so it must accept a string value.
            if (PropertyInfo.PropertyType == typeof(IStringProperty))
            {
                ((IStringProperty)PropertyInfo.GetValue(Target, null)).Update(result);
            }
            else
            {
                PropertyInfo.SetValue(Target, result, null);
            }
        }
    }

    /// <summary>
    /// Converts property to firmware string value
    /// </summary>
    /// <returns>Property converter.</returns>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "We return the object and the caller needs to handle disposing.")]
    public IPropertyConverter PropertyConverter
    {
        get
        {
            // Returns a new converter on each get, sized from the current DataSize. The caller
            // owns and disposes it.
            return new FirmwareStringPropertyConverter(DataSize);
        }
    }
}
