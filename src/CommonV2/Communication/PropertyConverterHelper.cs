using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    ///     PropertyConverter helper
    /// </summary>
    public static class PropertyConverterHelper
    {
        /// <summary>
        ///     Serial number converter.
        ///     This converter must only be used in the instrument DDK.
        /// </summary>
        public static readonly IPropertyConverter SerialNumberConverter = new FirmwareStringPropertyConverter(CommonConstants.SerialNumberSize);
        /// <summary>
        ///     Allows converting to and from a property for a reported module ID string.
        /// </summary>
        public static readonly IPropertyConverter IdStringConverter = new FirmwareStringPropertyConverter(CommonConstants.ModelVariantSize);
        /// <summary>
        /// Converters registered at run time through SetCustomConverter. The table is static, so a
        /// registration is shared by every driver in the process for the lifetime of the
        /// application domain.
        /// </summary>
        private static readonly Dictionary<Type, Object> s_CustomConverters = new Dictionary<Type, object>();
        /// <summary>
        /// Built-in converters keyed by value type. Integer types read SetIntPropertyEventArgs and
        /// write through IIntProperty, double and float use the double variants, and string and
        /// FirmwareString use the string variants. A null NewValue becomes 0 through
        /// GetValueOrDefault, and bool maps any nonzero value to true and writes back 1 or 0. Args
        /// of the wrong subclass throw InvalidCastException, which the Try methods below turn into
        /// false.
        /// </summary>
        private static readonly Dictionary<Type, Object> s_DefaultConverters = new Dictionary<Type, object>
        {
            { typeof(byte), new PropertyConverter<byte>(args => (byte)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update(value)) },
            { typeof(bool), new PropertyConverter<bool>(args => ((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault() != 0,
                (property, value) => ((IIntProperty)property).Update(value ? 1 : 0)) },
            { typeof(char), new PropertyConverter<char>(args => (char)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update(value)) },
            { typeof(double), new PropertyConverter<double>(args => (double)((SetDoublePropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IDoubleProperty)property).Update(value)) },
            { typeof(float), new PropertyConverter<float>(args => (float)((SetDoublePropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IDoubleProperty)property).Update(value)) },
            { typeof(int), new PropertyConverter<int>(args => (int)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update(value)) },
            { typeof(long), new PropertyConverter<long>(args => (long)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update((int)value)) },
            { typeof(short), new PropertyConverter<short>(args => (short)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update(value)) },
            { typeof(uint), new PropertyConverter<uint>(args => (uint)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update((int)value)) },
            { typeof(ulong), new PropertyConverter<ulong>(args => (ulong)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update((int)value)) },
            { typeof(ushort), new PropertyConverter<ushort>(args => (ushort)((SetIntPropertyEventArgs)args).NewValue.GetValueOrDefault(),
                (property, value) => ((IIntProperty)property).Update(value)) },
            { typeof(string), new PropertyConverter<string>(args => ((SetStringPropertyEventArgs)args).NewValue,
                (property, value) => ((IStringProperty)property).Update(value)) },
            { typeof(FirmwareString), new PropertyConverter<FirmwareString>(args => new FirmwareString(((SetStringPropertyEventArgs)args).NewValue),
                (property, value) => ((IStringProperty)property).Update(value.ToString(CultureInfo.InvariantCulture))) }
        };

        /// <summary>
        /// Sets the <see cref="IPropertyConverter" /> to use for a given type.
        /// </summary>
        /// <typeparam name="T">The type associated with the custom converter via IPropertyConverter&lt;T&gt; provided as fromPropertyConversion.</typeparam>
        /// <param name="fromPropertyConversion">The delegate invoked for converting <typeparamref name="T" /> to a SymbolId value for reading a property.</param>
        public static void SetCustomConverter<T>(Func<SetPropertyEventArgs, T> fromPropertyConversion)
        {
            // A second registration for the same type replaces the earlier one. This overload
            // leaves the update action null, so the converter can read values but cannot update a
            // property; TryUpdateProperty then catches the resulting exception and returns false.
            s_CustomConverters[typeof(T)] = new PropertyConverter<T>(fromPropertyConversion);
        }

        /// <summary>
        /// Sets the <see cref="IPropertyConverter" /> to use for a given type.
        /// </summary>
        /// <typeparam name="T">The type associated with the custom converter via IPropertyConverter&lt;T&gt; provided as fromPropertyConversion.</typeparam>
        /// <param name="fromPropertyConversion">The delegate invoked for converting <typeparamref name="T" /> to a SymbolId value for reading a property.</param>
        /// <param name="updatePropertyAction">The delegate invoked to update a property with value of <typeparamref name="T" />.</param>
        public static void SetCustomConverter<T>(Func<SetPropertyEventArgs, T> fromPropertyConversion, Action<IProperty, T> updatePropertyAction)
        {
            s_CustomConverters[typeof(T)] = new PropertyConverter<T>(fromPropertyConversion, updatePropertyAction);
        }

        /// <summary>
        /// Defaults are searched before custom converters. A custom converter registered for a type
        /// that already has a default is therefore never reached by the lookups below.
        /// </summary>
        private static IEnumerable<Dictionary<Type, Object>> Converters
        {
            get { return new[] { s_DefaultConverters, s_CustomConverters }; }
        }

        /// <summary>
        /// Returns an <see cref="IPropertyConverter" /> for a given type.
        /// </summary>
        /// <typeparam name="T">The type for which to get an <see cref="IPropertyConverter" />.</typeparam>
        public static IPropertyConverter GetConverter<T>()
        {
            // The first entry that is an IPropertyConverter wins. An entry of another type is
            // skipped and the search moves on to the next dictionary.
            foreach (var dictionary in Converters)
            {
                if (dictionary.ContainsKey(typeof(T)))
                {
                    var converter = dictionary[typeof(T)] as IPropertyConverter;
                    if (converter != null)
                    {
                        return converter;
                    }
                }
            }

            // An unregistered type throws rather than returning null.
            throw new InvalidOperationException("No known PropertyConverter for this type.");
        }

        /// <summary>
        /// Try to convert to a different value for given object.
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="args">The arguments for the set.</param>
        /// <param name="value">The result of the conversion.</param>
        public static bool TryConvertToValue<TValue>(SetPropertyEventArgs args, out TValue value)
        {
            foreach (var dictionary in Converters)
            {
                if (dictionary.ContainsKey(typeof(TValue)))
                {
                    var converter = dictionary[typeof(TValue)] as IPropertyConverter<TValue>;
                    if (converter != null)
                    {
                        // Any exception from the conversion is swallowed, including a cast failure
                        // when the args do not match the expected subclass, and the next
                        // dictionary is tried. Only when none succeeds does the method return
                        // false together with default(TValue).
                        try
                        {
                            value = converter.FromProperty(args);
                            return true;
                        }
                        catch { }
                    }
                }
            }

            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Try to update property to a different value for given object.
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="property">The back end property that is to be updated.</param>
        /// <param name="value">The value to be written into the property.</param>
        public static bool TryUpdateProperty<TValue>(IProperty property, TValue value)
        {
            foreach (var dictionary in Converters)
            {
                if (dictionary.ContainsKey(typeof(TValue)))
                {
                    var converter = dictionary[typeof(TValue)] as IPropertyConverter<TValue>;
                    if (converter != null)
                    {
                        // As in TryConvertToValue, a failing update is swallowed and the next
                        // dictionary is tried. A converter built without an update action also
                        // ends up here.
                        try
                        {
                            converter.UpdateProperty(property, value);
                            return true;
                        }
                        catch { }
                    }
                }
            }
            // This also returns false when no converter is registered for TValue at all.
            return false;
        }
    }
}
