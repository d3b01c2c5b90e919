using Mivotor.Chromeleon.DDK.IC.Common.Attributes;
using Mivotor.Chromeleon.Symbols;
using System;
using System.Linq;
using System.Reflection;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Bridges fixed-length char data from the firmware to a string property.
    /// </summary>
    internal class StringStatusBridge : IStatusBridge
    {
        private char[] m_Value;

        public StringStatusBridge(int length)
        {
            // The length sets DataSize and the size of the converter returned below.
            m_Value = new char[length];
        }

        /// <summary>
        /// Gets or sets the property info.
        /// </summary>
        /// <value>
        /// The property info.
        /// </value>
        public PropertyInfo PropertyInfo { get; set; }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        /// <value>
        /// The target.
        /// </value>
        public object Target { get; set; }

        /// <summary>
        /// Gets the size of the data.
        /// </summary>
        /// <value>
        /// The size of the data.
        /// </value>
        public int DataSize
        {
            get { return m_Value.Length; }
        }

        /// <summary>
        /// Updates the property from byte array.
        /// </summary>
        public void UpdateProperty(byte[] data)
        {
            if (null == PropertyInfo || Target == null)
            {
                throw new InvalidOperationException("StatusBridge not initialized");
            }

            // On success the converted array replaces m_Value, so afterwards DataSize is the length
            // of the converted array.
            char[] converted;
            if (ByteConverterHelper.TryConvertToValue(data, out converted))
            {
                m_Value = converted;
                // Trailing NUL padding is dropped: "AB\0\0" becomes "AB".
                var value = new string(m_Value).TrimEnd(new char[] { '\0' });

                // Symbol properties are updated in place. Any other property type must accept a
                // string through SetValue.
                if (PropertyInfo.PropertyType == typeof(IStringProperty))
                {
                    ((IStringProperty)PropertyInfo.GetValue(Target, null)).Update(value);
                }
                else
                {
                    PropertyInfo.SetValue(Target, value, null);
                }
            }
        }

        /// <summary>
        /// Gets the property converter.
        /// </summary>
        /// <value>
        /// The property converter.
        /// </value>
        public IPropertyConverter PropertyConverter
        {
            get
            {
                // A new converter on each call, sized to DataSize.
                return new FirmwareStringPropertyConverter(DataSize);
            }
        }

    }

    /// <summary>
    /// Class StatusBridge provides a bridge between firmware status data and the symbol system.
    /// <para>Formal limitation: firmware status data must conform to
    /// one of the master data types of <see cref="T:System.IConvertible" />;
    /// this is understood and respected without explicit declaration.</para>
    /// </summary>
    /// <typeparam name="TFirmwareType">The data type transmitted by the device.</typeparam>
    internal class StatusBridge<TFirmwareType> : IStatusBridge where TFirmwareType : new()
    {
        #region Private member variables

        /// <summary>
        /// Holds the current value.
        /// </summary>
        private TFirmwareType m_Value;
        /// <summary>
        /// Static per closed generic type, so it is computed once per TFirmwareType and shared by
        /// all its instances.
        /// </summary>
        private static int? m_DataSize;

        #endregion

        /// <summary>
        /// Gets or sets the property info.
        /// </summary>
        /// <value>
        /// The property info.
        /// </value>
        public PropertyInfo PropertyInfo { get; set; }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        /// <value>
        /// The target.
        /// </value>
        public object Target { get; set; }

        /// <summary>
        /// Gets the size of the data.
        /// </summary>
        /// <value>
        /// The size of the data.
        /// </value>
        public int DataSize
        {
            get 
            {
                // A transmittable value reports its own size. m_Value starts at its default and
                // changes only in the last branch of UpdateProperty.
                if (m_Value is ITransmittable)
                {
                    return (m_Value as ITransmittable).Size;
                }
                return GetDataSize();
            }
        }

        private static int GetDataSize()
        {
            if (!m_DataSize.HasValue)
            {
                m_DataSize = DriverHelper.GetTransmitSize<TFirmwareType>();
            }
            return m_DataSize.Value;
        }

        /// <summary>
        /// Updates the property from byte array.
        /// </summary>
        public void UpdateProperty(byte[] data)
        {
            // PropertyInfo and Target must both be set before the first update.
            if (null == PropertyInfo || Target == null)
            {
                throw new InvalidOperationException("StatusBridge not initialized");
            }

            //currently only int properties are defined by symbols xml
            if (PropertyInfo.PropertyType == typeof(IIntProperty))
            {
                ((IIntProperty)PropertyInfo.GetValue(Target, null)).Update(DriverHelper.ConvertValue<TFirmwareType, int>(data));
                return;
            }
            // Checked in order: int, then double, then direct assignment. The int and double paths
            // return without storing m_Value.
            if (PropertyInfo.PropertyType == typeof(IDoubleProperty))
            {
                ((IDoubleProperty)PropertyInfo.GetValue(Target, null)).Update(DriverHelper.ConvertValue<TFirmwareType, double>(data));
                return;
            }
            // The property is left unchanged when the bytes cannot be converted.
            if (ByteConverterHelper.TryConvertToValue(data, out m_Value))
            {
                PropertyInfo.SetValue(Target, m_Value, null);
            }
        }

        /// <summary>
        /// Gets the property converter.
        /// </summary>
        /// <value>
        /// The property converter.
        /// </value>
        public IPropertyConverter PropertyConverter
        {
            get
            {
                // Throws InvalidOperationException for types without a converter. Every type
                // StatusBridgeFactory builds has a default entry.
                return PropertyConverterHelper.GetConverter<TFirmwareType>();
            }
        }

    }
}
