using System;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Byte channel under a communication: a serial port, a USB device or the
    /// <see cref="Emulator"/>.
    /// </summary>
    public interface IDataProvider : IDisposable
    {
        void Open();

        void Close();

        void ReOpen();

        bool IsOpen();

        bool IsOpenUsb();

        uint SelectBootCfg();

        /// <summary>
        /// Reads up to size bytes into buffer; bytes receives the number read.
        /// </summary>
        void Read(byte[] buffer, uint size, ref uint bytes);

        /// <summary>
        /// Writes size bytes from buffer; written receives the number written.
        /// </summary>
        void Write(byte[] buffer, uint size, ref uint written);
    }
}
