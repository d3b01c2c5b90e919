namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    using System;

    using Contracts;

/// <summary>
/// Data annotation attribute that allows automatic update of the property that it is attached to
/// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public class SetStatusAttribute : Attribute
    {
        /// <summary>
        /// Identifies the device command tied to the property. Several attributes may share one
        /// property.
        /// </summary>
        public int CommandId { get; private set; }
        public IStatusBridge StatusBridge { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="commandId"></param>
        /// <param name="firmwareType"></param>
        public SetStatusAttribute(int commandId, Type firmwareType)
        {
            CommandId = commandId;
            // Built from the firmware type through the same factory as GetStatusAttribute.
            StatusBridge = StatusBridgeFactory.CreateStatusBridge(firmwareType);
        }

        /// <summary>
        /// Constructor for a String status type
        /// </summary>
        /// <param name="commandId"></param>
        /// <param name="stringLength"> the length of the string</param>
        public SetStatusAttribute(int commandId, int stringLength)
        {
            CommandId = commandId;
            // Same length-based string bridge as in GetStatusAttribute.
            StatusBridge = new StringStatusBridge(stringLength);
        }
    }
}
