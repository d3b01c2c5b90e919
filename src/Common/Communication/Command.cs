using Mivotor.Chromeleon.Symbols;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Defines the command data transmitted to the instrument.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "cmd", Justification = "Null check is performed.")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "args", Justification = "Null check is performed, but violation is triggered by the [strConnStart].")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "converter", Justification = "Null check is performed.")]
    public class Command : IEquatable<Command>
    {

        #region Properties

        /// <summary>
        /// Gets the firmware command id.
        /// </summary>
        public ushort CmdId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the callback handling the device response data.
        /// </summary>
        public Action<byte[]> DeviceCallback
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the command data transmitted to instrument.
        /// </summary>
        public byte[] CmdData
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the size of the data in CmdData buffer; null can be interpreted as comand with no data.
        /// </summary>
        protected internal uint CmdDataSize => CmdData != null ? (uint)CmdData.Length : 0;

        /// <summary>
        /// Gets or sets the number of bytes to read when expecting a response.  (Any extra bytes read will be thrown away.)
        /// </summary>
        public int ExpectedResponseDataSize { get; set; }

        /// <summary>
        /// This field is only used when SendSimpleCommand is called.
        /// </summary>
        public byte SystemCmdId { get; set; }

        /// <summary>
        /// Gets the SetPropertyEventEventArgs used to create the Command.
        /// </summary>
        internal SetPropertyEventArgs Arguments
        {
            get;
            private set;
        }

        /// <summary>
        /// DataType that will be transmitted as a firmware message; value that hosts the value of property reflecting firmware message
        /// will be preconverted to the FirmwareDataType appropriate types (example Minutes to Milliseconds). That information may be used when processing
        /// firmware responses without specifying explicitely type again.
        /// </summary>
        internal Type FirmwareDataType
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        public Command() { Initialize(0, null, 0, null, 1); }

        /// <summary>
        /// Clone constructor.
        /// </summary>
        /// <param name="cmd">Cmd to clone</param>
        public Command(Command cmd)
        {
            // The clone shares the CmdData array with cmd instead of copying it. Arguments and
            // FirmwareDataType are not carried over and stay null.
            if (cmd == null)
            {
                throw new ArgumentNullException("cmd");
            }

            CmdId = cmd.CmdId;
            CmdData = cmd.CmdData;
            ExpectedResponseDataSize = cmd.ExpectedResponseDataSize;
            SystemCmdId = cmd.SystemCmdId;
            DeviceCallback = cmd.DeviceCallback;
        }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="cmdData">The command data.</param>
        public Command(ushort cmdId, byte[] cmdData) { Initialize(cmdId, cmdData, 0, null, 1); }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="expectedResponseDataSize">The number of bytes expected in the response</param>
        public Command(ushort cmdId, int expectedResponseDataSize) { Initialize(cmdId, null, expectedResponseDataSize, null, 1); }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="expectedResponseDataSize">The number of bytes expected in the response.</param>
        /// <param name="deviceCallback">The callback supplied to perform handling of the expected response.</param>
        public Command(ushort cmdId, int expectedResponseDataSize, Action<byte[]> deviceCallback) { Initialize(cmdId, null, expectedResponseDataSize, deviceCallback, 1); }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="expectedResponseDataSize">The number of bytes expected in the response.</param>
        /// <param name="deviceCallback">The callback supplied to perform handling of the expected response.</param>
        /// <param name="systemCommand">The data provider uses this byte in command to determine the mode for the command execution.</param>
        public Command(ushort cmdId, int expectedResponseDataSize, Action<byte[]> deviceCallback, byte systemCommand) { Initialize(cmdId, null, expectedResponseDataSize, deviceCallback, systemCommand); }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="cmdData">The command data.</param>
        /// <param name="deviceCallback">The callback.</param>
        public Command(ushort cmdId, byte[] cmdData, Action<byte[]> deviceCallback) { Initialize(cmdId, cmdData, 0, deviceCallback, 1); }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="cmdData">The command data.</param>
        /// <param name="expectedResponseDataSize">The number of bytes expected in the response.</param>
        public Command(ushort cmdId, byte[] cmdData, int expectedResponseDataSize) { Initialize(cmdId, cmdData, expectedResponseDataSize, null, 1); }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="cmdData">The command data.</param>
        /// <param name="expectedResponseDataSize">The number of bytes expected in the response.</param>
        /// <param name="systemCommand">The data provider uses this byte in command to determine the mode for the command execution.</param>
        public Command(ushort cmdId, byte[] cmdData, int expectedResponseDataSize, byte systemCommand) { Initialize(cmdId, cmdData, expectedResponseDataSize, null, systemCommand); }

        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="cmdData">The command data.</param>
        /// <param name="expectedResponseDataSize">The number of bytes expected in the response.</param>
        /// <param name="deviceCallback">The callback supplied to perform handling of the expected response.</param>
        public Command(ushort cmdId, byte[] cmdData, int expectedResponseDataSize, Action<byte[]> deviceCallback) { Initialize(cmdId, cmdData, expectedResponseDataSize, deviceCallback, 1); }
        /// <summary>
        /// Constructs an instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <param name="cmdData">The command data.</param>
        /// <param name="expectedResponseDataSize">The number of bytes expected in the response.</param>
        /// <param name="deviceCallback">The callback supplied to perform handling of the expected response.</param>
        /// <param name="systemCmdType">The data provider uses this byte in command to determine the mode for the command execution.</param>
        public Command(ushort cmdId, byte[] cmdData, int expectedResponseDataSize, Action<byte[]> deviceCallback, byte systemCmdType) { Initialize(cmdId, cmdData, expectedResponseDataSize, deviceCallback, systemCmdType); }

        #endregion

        #region Public static methods

        /// <summary>
        /// Creates a command with no data.
        /// </summary>
        /// <param name="cmdId">The command id.</param>
        /// <returns>The created command.</returns>
        public static Command CreateOneWayCommand(ushort cmdId)
        {
            // Null data with zero expected response size; 1 is the system command type used by
            // every overload that does not take one.
            return new Command(cmdId, null, 0, null, 1);
        }

        /// <summary>
        /// Creates a command with no data.
        /// </summary>
        /// <remarks>
        /// The data provider uses this byte in command to determine the mode for the command execution.
        /// </remarks>
        /// <param name="cmdId">The command id.</param>
        /// <param name="systemCommandType">The system command type.</param>
        /// <returns>The created command.</returns>
        public static Command CreateOneWayCommand(ushort cmdId, byte systemCommandType)
        {
            return new Command(cmdId, null, 0, null, systemCommandType);
        }

        /// <summary>
        /// Creates a command with one value attached.
        /// </summary>
        /// <typeparam name="T">The data type of the command data.</typeparam>
        /// <param name="commandId">The command id.</param>
        /// <param name="value">The command data.</param>
        /// <returns>The created command.</returns>
        public static Command CreateOneWayCommand<T>(ushort commandId, T value)
        {
            return CreateOneWayCommand<T>(commandId, value, 1);
        }

        /// <summary>
        /// Creates a command with one value attached.
        /// </summary>
        /// <typeparam name="T">The data type of the command data.</typeparam>
        /// <param name="commandId">The command id.</param>
        /// <param name="value">The command data.</param>
        /// <param name="systemCommandType">The command type.</param>
        /// <returns>The created command.</returns>
        public static Command CreateOneWayCommand<T>(ushort commandId, T value, byte systemCommandType)
        {
            byte[] buffer;
            // Throws instead of sending an empty command when no byte converter is registered for
            // T.
            if (ByteConverterHelper.TryConvertToBytes<T>(value, out buffer))
            {
                return new Command(commandId, buffer, 0, null, systemCommandType);
            }
            else
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, "No converter available for type {0}", typeof(T)));
            }
        }

        /// <summary>
        /// Creates a command with data for reflecting status.
        /// </summary>
        /// <remarks>
        /// The property PropertyInfo and Target will be assigned to StatusBridge of GetStatusAttribute that decorates the property.
        /// </remarks>
        /// <param name="symbolGroup">The symbol group object for status property decorated with GetStatus attribute.</param>
        /// <returns>An enumerable of status type commands for polling status from the instrument.</returns>
        public static IEnumerable<Command> CreatePolledStatusCommands(object symbolGroup)
        {
            if (symbolGroup == null)
            {
                throw new ArgumentNullException("symbolGroup");
            }

            // Polled commands are the complement of the initialization commands. For a property
            // with a single GetStatus attribute, exactly one of the two sets contains it.
            return CreateStatusCommands(symbolGroup, getStatus => !getStatus.ExcludeFromPolling);
        }

        /// <summary>
        /// Creates a command with data for reflecting status.
        /// </summary>
        /// <remarks>
        /// If GetStatus does not contain all Properties of symbol group then use this factory instead.
        /// For non-polled properties only. Polled Status Items are included when DoPolling happens. They are part of callback - StatuspollUpdate.
        /// </remarks>
        /// <param name="symbolGroup">The symbol group object for status property decorated with GetStatus attribute.</param>
        /// <returns>An enumerable of status type commands for polling status from the instrument.</returns>
        public static IEnumerable<Command> CreateInitializationStatusCommands(object symbolGroup)
        {
            if (symbolGroup == null)
            {
                throw new ArgumentNullException("symbolGroup");
            }

            return CreateStatusCommands(symbolGroup, getStatus => getStatus.ExcludeFromPolling);
        }

        /// <summary>
        /// Allows user to control what status commands will be generated.
        /// </summary>
        /// <param name="symbolGroup">Symbol group that contains properties decorated with GetStatus attribute.</param>
        /// <param name="predicate">Predicate method for user control of which Get commands will be generated.</param>
        /// <returns></returns>
        public static IEnumerable<Command> CreateConditionalStatusCommands(object symbolGroup, Func<GetStatusAttribute, bool> predicate)
        {
            if (symbolGroup == null)
            {
                throw new ArgumentNullException("symbolGroup");
            }

            return CreateStatusCommands(symbolGroup, predicate);
        }
        /// <summary>
        /// Gets the commands for polling status.
        /// </summary>
        /// <param name="symbolGroup">The symbol group instance to verify for Statuses.</param>
        /// <param name="predicate">Predicate for selecting which Get attribute will be considered for generation of commands.</param>
        /// <returns>The command for polling status from the instrument.</returns>
        private static IEnumerable<Command> CreateStatusCommands(object symbolGroup, Func<GetStatusAttribute, bool> predicate)
        {
            // Produces at most one command per property, because only the first GetStatus
            // attribute that matches predicate is used.
            List<Command> commands = new List<Command>();

            // Non-public instance properties are scanned as well; static properties are not.
            var propertyInfos = symbolGroup.GetType().GetProperties(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            IEnumerable<GetStatusAttribute> getStatusAttributes;

            //Iterate all properties in Symbol Group looking for ones requiring polling or initialization.
            foreach (var item in propertyInfos)
            {
                // Passing false ignores attributes that would be inherited through overridden
                // properties.
                getStatusAttributes = item.GetCustomAttributes(false).OfType<GetStatusAttribute>();
                GetStatusAttribute attr = getStatusAttributes.FirstOrDefault(predicate);

                if (attr != null)
                {
                    //Based on the selected predicate we set all necessary information for Status bridge to perform full
                    //status update (from hardware to property).
                    attr.StatusBridge.PropertyInfo = item;
                    // The bridge is bound to this property and this instance before UpdateProperty
                    // is captured, so a response updates the right object.
                    attr.StatusBridge.Target = symbolGroup;
                    // The command carries no data; the bridge's DataSize becomes the number of
                    // response bytes to read.
                    commands.Add(new Command((ushort)attr.CommandId, null, attr.StatusBridge.DataSize, attr.StatusBridge.UpdateProperty));
                }
            }

            return commands;
        }

        /// <summary>
        /// Filters all Property attribute decorated property items from symbol group according to predicate and returns lookup where keys are <c>IProperty</c> items.
        /// </summary>
        /// <param name="symbolGroup">The symbol group to get knowledge about the set property commands.</param>
        /// <param name="predicate">Predicate to filter the properties decorated with <c>SetStatusAttribute</c>.</param>
        /// <returns>Lookup where key is <c>IProperty</c>-type item and value is <c>SetStatusAttribute</c>.</returns>
        public static IDictionary<IProperty, SetStatusAttribute> CreateSetPropertyLookup(object symbolGroup, Func<SetStatusAttribute, bool> predicate)
        {
            if (symbolGroup == null)
            {
                throw new ArgumentNullException("symbolGroup");
            }

            // Keyed by the IProperty instance a property returns, not by the reflected property.
            Dictionary<IProperty, SetStatusAttribute> returnValue = new Dictionary<IProperty, SetStatusAttribute>();

            //Iterate all properties in Symbol Group.
            foreach (var item in symbolGroup.GetType().GetProperties(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                //This one should be decorated with SetStatus attribute
                var setStatusAttribute = item.GetCustomAttributes(false).OfType<SetStatusAttribute>().FirstOrDefault(predicate);
                if (setStatusAttribute != null)
                {
                    //Whatever attribute decorated property is, it should be IProperty-type

                    var value = item.GetValue(symbolGroup, null) as IProperty;
                    // Properties whose value is null or does not implement IProperty are skipped
                    // without error.
                    if (value != null)
                    {
                        // Add throws ArgumentException if two decorated properties yield the same
                        // key.
                        returnValue.Add(value, setStatusAttribute);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Creates a one-way-type command for applying user set values to instrument via property command.
        /// </summary>
        /// <remarks>
        /// If users need to manually add this to command queue of the driver.
        /// </remarks>
        /// <typeparam name="TFirmwareDataType">Type of firmware value.  Typically will be string.</typeparam>
        /// <param name="cmdId">The command (message) id.</param>
        /// <param name="args">The event set property event args object.</param>
        /// <returns>Constructed command to be given to command queue for processing.</returns>
        public static Command CreateOneWayCommand<TFirmwareDataType>(ushort cmdId, SetPropertyEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // Arguments keeps the originating event args with the command; FirmwareDataType is
            // left unset.
            return new Command(cmdId, DriverHelper.GetBytesFromProperty<TFirmwareDataType>(args), 0, null, 1)
                    {
                        Arguments = args
                    };
        }

        /// <summary>
        /// Creates a one way command for those set status items having no direct one-to-one mapping to user-value to firmware message contents.
        /// Example: LOL has active low logig (false = alarm true = nonalarm).
        /// </summary>
        /// <remarks>
        /// Uses the provided converter to convert from user value to firmware value.
        /// Part of boundary API to create command from property with provided value converter.
        /// </remarks>
        /// <param name="cmdId">Command code as per firmware messages.</param>
        /// <param name="args">Property csharp Event args</param>
        /// <param name="converter">Converter used.</param>
        /// <returns>Constructed command.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Scope taken care by consumer.")]
        public static Command CreateOneWayCommand(ushort cmdId, SetPropertyEventArgs args, IPropertyConverter converter)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            if (converter == null)
            {
                throw new ArgumentNullException("converter");
            }

            byte[] buffer;
            // When the converter declines, an InvalidOperationException with no message is thrown
            // instead of returning a command.
            if (converter.TryGetBytesFromProperty(args, out buffer))
            {
                return new Command(cmdId, buffer, 0, null, 1)
                {
                    Arguments = args,
                };
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Creates dummy command with provided handler (typically will be action).
        /// </summary>
        /// <param name="deviceCallback">Callback to use for this command.</param>
        /// <returns>Created dummy command.</returns>
        private static Command CreateNullCommand(Action<byte[]> deviceCallback)
        {
            // Uses NotAvailable as the id, with no data and no expected response, so only the
            // callback matters.
            return new Command(CommonConstants.NotAvailable, null, 0, deviceCallback);
        }

        /// <summary>
        /// Creates dummy command with provided handler (typically will be action)/
        /// </summary>
        /// <remarks>
        /// Ignores provided byte[] data.  Use <c>CreateNullCommand(Action)</c> to avoid having unused variable on your method.
        /// </remarks>
        /// <param name="deviceCallback">Callback to use for this command.</param>
        /// <returns>Created dummy command.</returns>
        public static Command CreateNullCommand(Action deviceCallback)
        {
            if (deviceCallback == null)
            {
                throw new ArgumentNullException("deviceCallback");
            }

            // The lambda ignores the response bytes and only invokes the supplied action. Each
            // call creates a new delegate, so two null commands built from the same action are not
            // equal.
            return CreateNullCommand((byte[] data) => deviceCallback.Invoke());
        }

        #endregion

        #region Private methods

        /// <summary>
        /// cmdData is copied so later changes to the caller's array do not alter the command. Null
        /// stays null and means a command with no data, giving a CmdDataSize of 0.
        /// </summary>
        private void Initialize(ushort cmdId, byte[] cmdData, int expectedResponseDataSize, Action<byte[]> deviceCallback, byte systemCmdType)
        {
            CmdId = cmdId;
            if (cmdData != null)
            {
                CmdData = new byte[cmdData.Length];
                Array.Copy(cmdData, CmdData, cmdData.Length);
            }
            else
            {
                CmdData = null;
            }
            ExpectedResponseDataSize = expectedResponseDataSize;
            DeviceCallback = deviceCallback;
            SystemCmdId = systemCmdType;
        }
        #endregion

        #region IEquatable implementation

        private bool ArrayEquals(byte[] left, byte[] right)
        {
            // Null equals only null; an empty array is not equal to null.
            if (left == null && right == null) { return true; }

            return left != null && right != null && left.SequenceEqual(right);
        }

        public bool Equals(Command other)
        {
            if (other == null) { return false; }

            // ExpectedResponseDataSize, Arguments and FirmwareDataType play no part in equality.
            // Callbacks compare by delegate equality, meaning the same method and target.
            return (other.CmdId == CmdId) && (other.SystemCmdId == SystemCmdId) && (other.DeviceCallback == DeviceCallback) && ArrayEquals(other.CmdData, CmdData);
        }

        public override int GetHashCode()
        {
            // Hashes the same fields that Equals compares. For data bytes 1 and 2 the data part is
            // 17*31+1 = 528, then 528*31+2 = 16370. An empty array hashes as 17, while null hashes
            // as 0.
            return CmdId.GetHashCode() ^ SystemCmdId.GetHashCode() ^ (DeviceCallback == null ? 0 : DeviceCallback.GetHashCode()) ^ (CmdData == null ? 0 : CmdData.Aggregate(17, (hash, value) => unchecked(hash * 31 + value)));
        }
        #endregion
    }

    /// <summary>
    /// Defers to Command.Equals and GetHashCode. Two nulls are equal, and null hashes to 0.
    /// </summary>
    public class CommandComparer : IEqualityComparer<Command>
    {
        #region IEqualityComparer<Command> Members

        public bool Equals(Command x, Command y)
        {
            if (x == null && y == null) { return true; }

            return x != null && y != null && x.Equals(y);
        }

        public int GetHashCode(Command obj)
        {
            if (obj == null) { return 0; }

            return obj.GetHashCode();
        }
        #endregion
    }
}
