using System;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Defines type to define a get and set command with property converter
    /// </summary>
    public class FirmwareCommandData:IFirmwareCommandData
    {
        /// <summary>
        /// Gets the getter id.
        /// </summary>
        /// <value>The getter id.</value>
        public ushort Getter
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the setter id.
        /// </summary>
        /// <value>The setter id.</value>
        public ushort Setter
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the property converter.
        /// </summary>
        /// <value>The property converter.</value>
        public IPropertyConverter PropertyConverter
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates the new instance with the given command id.
        /// </summary>
        public FirmwareCommandData(ushort getCommandId, ushort setCommandId, IPropertyConverter converter)
        {
            // Fixed after construction, since the setters are private. None of the values is
            // checked.
            Getter = getCommandId;
            Setter = setCommandId;
            PropertyConverter = converter;
        }
    }

    /// <summary>
    /// Byte-converter counterpart of FirmwareCommandData, pairing a get and a set command id.
    /// </summary>
    public class FirmwareByteCommandData<T> :IFirmwareCommandData
    {
        /// <summary>
        /// Gets the getter.
        /// </summary>
        /// <value>
        /// The getter.
        /// </value>
        public ushort Getter
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the setter.
        /// </summary>
        /// <value>
        /// The setter.
        /// </value>
        public ushort Setter
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the converter.
        /// </summary>
        /// <value>
        /// The converter.
        /// </value>
        public IByteConverter<T> Converter
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a new instance of the class <see cref="FirmwareByteCommandData"/>
        /// </summary>
        public static FirmwareByteCommandData<T> Create(ushort getter, ushort setter, IByteConverter<T> converter)
        {
            // No constructor is declared, so new() outside Create also compiles and leaves both
            // ids at 0 and Converter null.
            return new FirmwareByteCommandData<T>()
            {
                Getter = getter,
                Setter = setter,
                Converter = converter,
            };
        }
    }
}
