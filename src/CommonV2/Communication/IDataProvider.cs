/*
 * Declares a disposable device channel: opening, closing and reopening it, reading and writing
 * caller buffers, and product and USB identity.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    public interface IDataProvider : IDisposable
    {
        void Open();
        void Close();
        void ReOpen();
        bool IsOpen();
        bool IsOpenUsb();

        uint SelectBootCfg();

        /// <summary>
        /// Both reads and writes report the byte count through their ref parameter.
        /// </summary>
        long Read(byte[] buffer, uint size, ref uint bytes);
        void Write(byte[] buffer, uint size, ref uint written);

        string ProductName { get; }
        string UsbAddress { get; }
        ICommunicationContext Context { get; set; }

    }
}
