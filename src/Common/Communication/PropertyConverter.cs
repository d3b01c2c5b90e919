using Mivotor.Chromeleon.Symbols;
using System;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Converts a IProperty to / from a value type
    /// Converts a value type to / from bytes
    /// </summary>
    public class PropertyConverter<T> : IPropertyConverter<T>, IPropertyConverter
    {

        private readonly Func<SetPropertyEventArgs, T> m_FromPropertyConversion;
        private readonly Action<IProperty, T> m_UpdatePropertyAction;

        /// <summary>
        /// Creates a new converter with the given data
        /// </summary>
        /// <param name="fromPropertyConversion">The from property conversion.</param>
        public PropertyConverter(Func<SetPropertyEventArgs, T> fromPropertyConversion)
            : this(fromPropertyConversion, null)
        { }


        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyConverter" /> class.
        /// </summary>
        /// <param name="fromPropertyConversion">The from property conversion.</param>
        /// <param name="updatePropertyAction">The update property action.</param>
        public PropertyConverter(Func<SetPropertyEventArgs, T> fromPropertyConversion, Action<IProperty, T> updatePropertyAction)
        {
            // Neither delegate is checked for null here.
            m_FromPropertyConversion = fromPropertyConversion;            
            m_UpdatePropertyAction = updatePropertyAction;
        }

        public T FromProperty(SetPropertyEventArgs args)
        {
            return m_FromPropertyConversion(args);
        }

        public void UpdateProperty(IProperty property, T value)
        {
            // Usable only when an update action was given. The single-argument constructor leaves
            // it null, and invoking it then throws NullReferenceException.
            m_UpdatePropertyAction(property, value);
        }

        /// <summary>
        /// Gets the size of the firmware transmit.
        /// </summary>
        /// <value>
        /// The size of the firmware transmit.
        /// </value>
        public int FirmwareTransmitSize
        {
            get { return DriverHelper.GetTransmitSize<T>(); }
        }

        /// <summary>
        /// Gets the type of the firmware data.
        /// </summary>
        /// <value>
        /// The type of the firmware data.
        /// </value>
        public Type FirmwareDataType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Tries to convert a property to a byte array.
        /// </summary>
        public bool TryGetBytesFromProperty(SetPropertyEventArgs args, out byte[] bytes)
        { 
            // Exceptions from the conversion delegate propagate. Only the byte conversion reports
            // failure through the return value.
            return ByteConverterHelper.TryConvertToBytes(FromProperty(args), out bytes);
        }

        /// <summary>
        /// Tries to update a property for a byte array.
        /// </summary>
        public bool TryUpdatePropertyFromBytes(IProperty property, byte[] bytes)
        {
            T value;
            // The property is left unchanged when the bytes cannot be converted.
            if (ByteConverterHelper.TryConvertToValue(bytes, out value))
            {
                UpdateProperty(property, value);
                return true;
            }
            return false;
        }
    }
}
