/*
 * Identifies a firmware command by type, numeric id, name and unique id, and supports equality
 * between command infos.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    public interface IFirmwareCommandInfo : IEquatable<IFirmwareCommandInfo>
    {
        CommandType CommandType { get; }
        ushort CommandId { get; }
        string CommandName { get; }
        uint UniqueCommandId { get; }

        new bool Equals(IFirmwareCommandInfo other);
    }
}
