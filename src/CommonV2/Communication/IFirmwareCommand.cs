/*
 * Describes one firmware command: its command info, its payload bytes and sizes, and a device
 * callback that receives a byte array, with a timing value.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    public interface IFirmwareCommand : IEquatable<IFirmwareCommand>
    {
        IFirmwareCommandInfo FirmwareCommandInfo { get; }
        Action<byte[]> DeviceCallback { get; }
        CallbackTime CallbackTime { get; } 

        byte[] CommandData { get; set; }

        uint CommandDataSize { get; }
        uint CommandSize { get; }

        /// <summary>
        /// Declared with new, so this hides the inherited IEquatable member.
        /// </summary>
        new bool Equals(IFirmwareCommand other);
    }

    public enum MultiplePacketsType
    {
        GetAll,
        GetConfig
    }
}
