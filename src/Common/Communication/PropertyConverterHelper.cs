using Mivotor.Chromeleon.Symbols;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Utility methods for working with IPropertyConverters
    /// </summary>
    public static class PropertyConverterHelper
    {

        /// <summary>
        /// Gets a well known property converter for a value type.
        /// </summary>
        public static readonly IPropertyConverter SerialNumberConverter = new FirmwareStringPropertyConverter(CommonConstants.SerialNumberSize);
        /// <summary>
        /// Shared instances kept outside the dictionaries. GetConverter&lt;FirmwareString&gt;()
        /// returns the default entry, not these.
        /// </summary>
        public static readonly IPropertyConverter IdStringConverter = new FirmwareStringPropertyConverter(CommonConstants.ModelVariantSize);

        /// <summary>
        /// Allows to configure custom converters in addition to the converters defined in DDKCommon.
        /// </summary>
        private static Dictionary<Type, object> m_CustomConverters = new Dictionary<Type, object>();

        /// <summary>
        /// Sets a converter for which we cannot define more generic logic in the DDKCommon.
        /// <example>
        ///   DDKDevice should register a converter for RampedValue or similar complex types that it wants to convert. 
        ///   DDKCommon offers generic logic for primitive or simple types only.
        /// </example>
        /// </summary>
        public static void SetCustomConverter<T>(Func<SetPropertyEventArgs, T> fromPropertyConversion)
        {
            // Replaces any converter already registered for T. Defaults are searched first, so a
            // custom converter for a type in m_DefaultConverters is never returned by
            // GetConverter. The Try methods reach it only after the default one throws.
            m_CustomConverters[typeof(T)] = (object)new PropertyConverter<T>(fromPropertyConversion);
        }

        /// <summary>
        /// Sets a converter for which we cannot define more generic logic in the DDKCommon.
        /// <example>
        ///   DDKDevice should register a converter for RampedValue or similar complex types that it wants to convert. 
        ///   DDKCommon offers generic logic for primitive or simple types only.
        /// </example>
        /// </summary>
        public static void SetCustomConverter<T>(Func<SetPropertyEventArgs, T> fromPropertyConversion, Action<IProperty, T> updatePropertyAction)
        {
            // Same replacement rule. This overload also supplies the update action that
            // TryUpdateProperty needs.
            m_CustomConverters[typeof(T)] = (object)new PropertyConverter<T>(fromPropertyConversion, updatePropertyAction);
        }

        /// <summary>
        /// Each entry casts the event args to the expected subtype, and mismatched args throw
        /// InvalidCastException, which the Try methods catch. For bool, any nonzero value is true
        /// and is written back as 1 or 0. Wider types are cast to int on update.
        /// </summary>
        static readonly Dictionary<Type, object> m_DefaultConverters = new Dictionary<Type, object>()
            {
                { typeof(byte), new PropertyConverter<byte>(args => (byte)((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update(value))},
                { typeof(bool), new PropertyConverter<bool>(args => ((SetIntPropertyEventArgs)args).NewValue.Value != 0, (property, value) => ((IIntProperty)property).Update(value ? 1 : 0))},
                { typeof(char), new PropertyConverter<char>(args => (char)((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update(value))},
                { typeof(double), new PropertyConverter<double>(args => (double)((SetDoublePropertyEventArgs)args).NewValue.Value, (property, value) => ((IDoubleProperty)property).Update(value))},
                { typeof(float), new PropertyConverter<float>(args => (float)((SetDoublePropertyEventArgs)args).NewValue.Value, (property, value) => ((IDoubleProperty)property).Update(value))},
                { typeof(int), new PropertyConverter<int>(args => ((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update(value))},
                { typeof(long), new PropertyConverter<long>(args => ((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update((int)value))},
                { typeof(short), new PropertyConverter<short>(args => (short)((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update((int)value))},
                { typeof(uint), new PropertyConverter<uint>(args => (uint)((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update((int)value))},
                { typeof(ulong), new PropertyConverter<ulong>(args => (ulong)((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update((int)value))},
                { typeof(ushort), new PropertyConverter<ushort>(args => (ushort)((SetIntPropertyEventArgs)args).NewValue.Value, (property, value) => ((IIntProperty)property).Update((int)value))},
                { typeof(string), new PropertyConverter<string>(args => ((SetStringPropertyEventArgs)args).NewValue, (property, value) => ((IStringProperty)property).Update(value))},
                { typeof(FirmwareString), new PropertyConverter<FirmwareString>(args => new FirmwareString(((SetStringPropertyEventArgs)args).NewValue), (property, value) => ((IStringProperty)property).Update(value.ToString()))},
            };

        /// <summary>
        /// Gets a PropertyConverter based on its type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">No known converter for the type.</exception>
        public static IPropertyConverter GetConverter<T>()
        {
            // For the same type, default entries win over custom ones.
            foreach (var converters in Converters)
            {
                if (converters.ContainsKey(typeof(T)))
                {
                    // Every entry is a PropertyConverter<T> keyed by typeof(T), so the cast
                    // succeeds for entries added in this class.
                    IPropertyConverter converter = converters[typeof(T)] as IPropertyConverter;
                    if (converter != null)
                    {
                        return converter;
                    }
                }
            }
            // Thrown when T is in neither dictionary.
            throw new InvalidOperationException("No known PropertyConverter for this type.");
        }

        /// <summary>
        /// Gets the default and the custom converters, in search order.
        /// </summary>
        private static Dictionary<Type, object>[] Converters
        {
            get
            {
                // The array order sets the precedence. A new array is built on each call.
                return new Dictionary<Type, object>[] { m_DefaultConverters, m_CustomConverters };
            }
        }

        /// <summary>
        /// Tries to convert the args to a value using a known converter.
        /// </summary>
        /// <typeparam name="TValue">The type from value.</typeparam>
        /// <param name="args">The args.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static bool TryConvertToValue<TValue>(SetPropertyEventArgs args, out TValue value)
        {
            foreach (var converters in Converters)
            {
                if (converters.ContainsKey(typeof(TValue)))
                {
                    IPropertyConverter<TValue> converter = converters[typeof(TValue)] as IPropertyConverter<TValue>;
                    if (converter != null)
                    {
                        try
                        {
                            // Any exception, including args of the wrong subtype, moves the search
                            // on to the next dictionary. The result is false with default(TValue)
                            // when none succeeds.
                            value = converter.FromProperty(args);
                            return true;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Tries to update the property with a value using a know converter.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="property">The property.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static bool TryUpdateProperty<TValue>(IProperty property, TValue value)
        {
            foreach (var converters in Converters)
            {
                if (converters.ContainsKey(typeof(TValue)))
                {
                    IPropertyConverter<TValue> converter = converters[typeof(TValue)] as IPropertyConverter<TValue>;
                    if (converter != null)
                    {
                        try
                        {
                            // Same fallback: a throwing update moves on to the next dictionary,
                            // and the result is false when none succeeds.
                            converter.UpdateProperty(property, value);
                            return true;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }
            value = default(TValue);
            return false;
        }

    }
}
