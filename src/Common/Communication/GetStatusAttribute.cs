namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    using System;

    using Contracts;

    /// <summary>
    /// Data annotation attribute that allows automatic update of the property that it is attached to
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public sealed class GetStatusAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets one property be tied to several status commands, one attribute each.
        /// </summary>
        public int CommandId { get; private set; }

        public bool ExcludeFromPolling { get; private set; }

        public IStatusBridge StatusBridge { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="commandId"></param>
        /// <param name="firmwareType"> </param>
        public GetStatusAttribute(int commandId, Type firmwareType)
            : this(commandId, firmwareType, false)
        {
        }

        /// <summary>
        /// Contructor 
        /// </summary>
        /// <param name="commandId"></param>
        /// <param name="firmwareType"> </param>
        /// <param name="excludeFromPolling"></param>
        public GetStatusAttribute(int commandId, Type firmwareType, bool excludeFromPolling)
        {
            // The two-argument constructor passes false here, so the property is polled unless
            // this is set.
            CommandId = commandId;
            ExcludeFromPolling = excludeFromPolling;
            // The bridge is chosen from the firmware type when the attribute instance is created.
            StatusBridge = StatusBridgeFactory.CreateStatusBridge(firmwareType);
        }

        /// <summary>
        /// Constructor for a String status typei
        /// </summary>
        /// <param name="commandId"></param>
        /// <param name="stringLength"> The length of the string</param>
        /// <param name="excludeFromPolling"></param>
        public GetStatusAttribute(int commandId, int stringLength, bool excludeFromPolling)
        {
            CommandId = commandId;
            ExcludeFromPolling = excludeFromPolling;
            // String statuses use a bridge fixed to stringLength, not one chosen by firmware type.
            StatusBridge = new StringStatusBridge(stringLength);
        }
    }
}
