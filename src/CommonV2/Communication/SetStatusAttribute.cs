/*
 * Marks a property with a firmware command that writes its value, pairing the command info with a
 * status bridge. A firmware type selects a bridge from StatusBridgeFactory, and a string length
 * creates a StringStatusBridge. The short constructors default to CommandType.Set.
 */
using System;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public sealed class SetStatusAttribute : Attribute
    {
        public SetStatusAttribute(ushort commandId, string commandString, Type firmwareType)
            : this(CommandType.Set, commandId, commandString, firmwareType)
        { }

        /// <summary>
        /// This constructor is public, so a property can pair a firmware type with a command type
        /// other than Set.
        /// </summary>
        public SetStatusAttribute(CommandType commandType, ushort commandId, string commandString, Type firmwareType)
        {
            FirmwareCommandInfo = new FirmwareCommandInfo(commandType, commandId, commandString);
            StatusBridge = StatusBridgeFactory.CreateStatusBridge(firmwareType);
        }

        public SetStatusAttribute(ushort commandId, string commandString, int stringLength)
            : this(CommandType.Set, commandId, commandString, stringLength)
        { }

        public SetStatusAttribute(CommandType commandType, ushort commandId, string commandString, int stringLength)
        {
            FirmwareCommandInfo = new FirmwareCommandInfo(commandType, commandId, commandString);
            StatusBridge = new StringStatusBridge(stringLength);
        }

        public IFirmwareCommandInfo FirmwareCommandInfo { get; private set; }
        public IStatusBridge StatusBridge { get; private set; }
    }
}
