namespace Mivotor.Chromeleon.DDK.IC.Common
{
    using Mivotor.Chromeleon.Symbols;
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Handles converting properties to and from bytes when firmware does not support a unicode (UTF-8) string.
    /// </summary>
    public class FirmwareStringPropertyConverter : IPropertyConverter
    {
        /// <summary>
        /// The length of the IProperty. Instrument driver will have to be set with the approparaite length.
        /// </summary>
        protected int m_Length;

        /// <summary>
        /// Initialize the length in the constructor.
        /// </summary>
        protected FirmwareStringPropertyConverter()
        {
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="length">The IProperty length</param>
        public FirmwareStringPropertyConverter(int length)
        {
            // The protected constructor leaves the length at 0. A derived class must set it, or
            // every conversion works with zero bytes.
            m_Length = length;
        }

        /// <summary>
        /// The length of the IProperty
        /// </summary>
        public int FirmwareTransmitSize
        {
            [DebuggerStepThrough]
            get
            {
                return m_Length;
            }
        }

        /// <summary>
        /// The data type we're transmitting
        /// </summary>
        public Type FirmwareDataType
        {
            [DebuggerStepThrough]
            get
            {
                return typeof(byte[]);
            }
        }

        /// <summary>
        /// Try to convert the incoming bullet proof string into bytes of the approriate length
        /// </summary>
        /// <param name="args">the string SetProperty event to convert</param>
        /// <param name="bytes">The bytes to send out</param>
        /// <returns>true if bytes were created</returns>
        public bool TryGetBytesFromProperty(SetPropertyEventArgs args, out byte[] bytes)
        {
            bytes = null;
            SetStringPropertyEventArgs setStringArgs = args as SetStringPropertyEventArgs;
            if (setStringArgs != null)
            {
                // The text is padded with zero bytes or cut to m_Length, and a null or empty value
                // becomes one space. Any other kind of event leaves bytes null.
                FirmwareString firmwareString = new FirmwareString(setStringArgs.NewValue, m_Length);
                bytes = firmwareString.ToBytes();
            }

            // When the cast succeeds the constructor always produces an array, so the result tells
            // only whether args was a string event.
            return (bytes != null);
        }

        /// <summary>
        /// Try to update the incoming ie.OwnProperty with a string created out of the bytes
        /// </summary>
        /// <param name="property">The property to update</param>
        /// <param name="bytes">The firmware bytes sent by the module</param>
        public virtual bool TryUpdatePropertyFromBytes(IProperty property, byte[] bytes)
        {
            bool updated = false;

            IStringProperty stringProperty = property as IStringProperty;

            // is it a bullet proof string?
            if (stringProperty != null)
            {
                // At most m_Length bytes are used. A null array throws ArgumentNullException. A
                // property that is not a string property is left untouched and false is returned.
                string updatedString = new FirmwareString(bytes, m_Length).ToString();
                stringProperty.Update(updatedString);
                updated = true;
            }

            return updated;
        }
    }
}
