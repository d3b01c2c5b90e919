/*
 * Marks a property with a Get firmware command, pairing the command info with the status bridge
 * that converts the property's value. AllowMultiple lets one property carry several such commands.
 * Passing a firmware type takes the bridge from StatusBridgeFactory, while passing a string length
 * creates a StringStatusBridge of that length.
 */
using System;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public sealed class GetStatusAttribute : Attribute
    {
        public GetStatusAttribute(ushort commandId, string commandString, Type firmwareType)
            : this(CommandType.Get, commandId, commandString, firmwareType)
        { }

        public GetStatusAttribute(ushort commandId, string commandString, int stringLength)
            : this(CommandType.Get, commandId, commandString, stringLength)
        { }

        /// <summary>
        /// Both general constructors are private, so this attribute always carries CommandType.Get.
        /// </summary>
        private GetStatusAttribute(CommandType commandType, ushort commandId, string commandString, Type firmwareType)
        {
            FirmwareCommandInfo = new FirmwareCommandInfo(commandType, commandId, commandString);
            StatusBridge = StatusBridgeFactory.CreateStatusBridge(firmwareType);
        }

        private GetStatusAttribute(CommandType commandType, ushort commandId, string commandString, int stringLength)
        {
            FirmwareCommandInfo = new FirmwareCommandInfo(commandType, commandId, commandString);
            StatusBridge = new StringStatusBridge(stringLength);
        }

        public IFirmwareCommandInfo FirmwareCommandInfo { get; private set; }
        public IStatusBridge StatusBridge { get; private set; }
    }
}
