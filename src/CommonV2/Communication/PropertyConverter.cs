using System;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Generic converter of symbol to bytes and vice versa.
    /// </summary>
    /// <typeparam name="T">The data type of the object being converted.</typeparam>
    public class PropertyConverter<T> : IPropertyConverter<T>
    {
        readonly Func<SetPropertyEventArgs, T> m_FromPropertyConversion;
        /// <summary>
        /// This is null when the converter was built with the single-argument constructor.
        /// </summary>
        readonly Action<IProperty, T> m_UpdatePropertyAction;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fromPropertyConversion"></param>
        public PropertyConverter(Func<SetPropertyEventArgs, T> fromPropertyConversion)
            : this(fromPropertyConversion, null)
        {}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fromPropertyConversion"></param>
        /// <param name="updatePropertyAction"></param>
        public PropertyConverter(Func<SetPropertyEventArgs, T> fromPropertyConversion, Action<IProperty, T> updatePropertyAction)
        {
            // Neither delegate is checked here. A null delegate fails only when it is first
            // invoked.
            m_FromPropertyConversion = fromPropertyConversion;
            m_UpdatePropertyAction   = updatePropertyAction;
        }

        /// <summary>
        /// Returns the converted value for given args.
        /// </summary>
        public T FromProperty(SetPropertyEventArgs args)
        {
            return m_FromPropertyConversion(args);
        }

        /// <summary>
        /// Updates the property with given value.
        /// </summary>        
        public void UpdateProperty(IProperty property, T value)
        {
            // This throws if the converter was built without an update action.
            m_UpdatePropertyAction(property, value);
        }

        /// <summary>
        /// The number of bytes required to transmit the data, if known. -1 otherwise.
        /// </summary>
        public int FirmwareTransmitSize
        {
            // The size comes from DriverHelper for T and is -1 when it is not known, as for
            // variable-length strings.
            get { return DriverHelper.GetTransmitSize<T>(); }
        }

        /// <summary>
        /// The type of data that is being converted.
        /// </summary>
        public Type FirmwareDataType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Converts a property value into bytes suitable to write to an instrument.
        /// </summary>
        /// <param name="args">The arguments for the IProperty Set.</param>
        /// <param name="bytes">The bytes representing min device value.</param>
        /// <returns>True if the conversion is successful.</returns>
        public bool TryGetBytesFromProperty(SetPropertyEventArgs args, out byte[] bytes)
        {
            // FromProperty runs before the byte conversion, so an exception from the conversion
            // delegate propagates out of this method instead of producing false.
            return ByteConverterHelper.TryConvertToBytes(FromProperty(args), out bytes);
        }

        /// <summary>
        /// Tries to convert given bytes to drive specific value and update property.
        /// </summary>
        /// <param name="property">The back end property that is to be updated.</param>
        /// <param name="bytes">The bytes read from the instrument.</param>
        /// <returns>True if the conversion and update is successful.</returns>
        public bool TryUpdatePropertyFromBytes(IProperty property, byte[] bytes)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            T value;
            // When the bytes cannot be converted, the property is left untouched and false is
            // returned. An exception thrown by the update action still propagates to the caller.
            if (ByteConverterHelper.TryConvertToValue(bytes, out value))
            {
                UpdateProperty(property, value);
                return true;
            }
            return false;
        }
    }
}
