using System;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Converts a property to and from the bytes the firmware transmits.
    /// </summary>
    public interface IPropertyConverter
    {
        /// <summary>
        /// Gets the number of bytes the firmware transmits.
        /// </summary>
        int FirmwareTransmitSize { get; }

        /// <summary>
        /// Gets the type the firmware transmits.
        /// </summary>
        Type FirmwareDataType { get; }

        /// <summary>
        /// Tries to convert the new value of a set-property event to bytes.
        /// </summary>
        bool TryGetBytesFromProperty(SetPropertyEventArgs args, out byte[] bytes);

        /// <summary>
        /// Tries to update a property from bytes.
        /// </summary>
        bool TryUpdatePropertyFromBytes(IProperty property, byte[] bytes);
    }

    /// <summary>
    /// Converts a property to and from a value of type T. It extends <see cref="IPropertyConverter"/>
    /// because the converter helpers look the generic converters up as the non-generic interface.
    /// </summary>
    public interface IPropertyConverter<T> : IPropertyConverter
    {
        /// <summary>
        /// Gets the value of a set-property event as T.
        /// </summary>
        T FromProperty(SetPropertyEventArgs args);

        /// <summary>
        /// Updates a property with a value of type T.
        /// </summary>
        void UpdateProperty(IProperty property, T value);
    }
}
