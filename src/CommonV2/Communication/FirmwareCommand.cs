namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK.IC.Common;
// The usings sit inside the namespace, so without this alias DriverHelper would bind to the V1 Common.DriverHelper.
using DriverHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.DriverHelper;

/// <summary>
/// This class defines a firmware command with optional data.
/// Include the firmware command info and the command data.
/// It also can include a delegate method to allow the system to callback if the firmware returns some specific status info.
/// </summary>
public class FirmwareCommand : IFirmwareCommand, IEquatable<IFirmwareCommand>
{
    /// <summary>
    /// The firmware command info.
    /// </summary>
    public IFirmwareCommandInfo FirmwareCommandInfo { get; private set; }

    /// <summary>
    /// The delegate method used to conduct the following process while the firmware returns the IEC command.
    /// </summary>
    public Action<byte[]> DeviceCallback { get; private set; }

    /// <summary>
    /// The callback time.
    /// </summary>
    public CallbackTime CallbackTime { get; private set; }

    /// <summary>
    /// The firmware command data.
    /// </summary>
    public byte[] CommandData { get; set; }

    /// <summary>
    /// The firmware command data size.
    /// </summary>
    public uint CommandDataSize => CommandData == null ? 0 : (uint)CommandData.Length;

    /// <summary>
    /// The firmware command packet size.
    /// </summary>
    public uint CommandSize => CommunicationHelper.GetPacketLength(this);

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    public FirmwareCommand()
    {
        // Leaves FirmwareCommandInfo and CommandData null and CallbackTime at None. ToString then
        // falls back to the type name.
        Initialize(null, null, null);
    }

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    /// <param name="firmwareCommandInfo">The firmware command info.</param>
    public FirmwareCommand(IFirmwareCommandInfo firmwareCommandInfo)
    {
        if (firmwareCommandInfo == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommandInfo));
        }
        Initialize(firmwareCommandInfo, null, null);
    }

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    /// <param name="firmwareCommandInfo">The firmware command info.</param>
    /// <param name="commandData">The firmware command data.</param>
    public FirmwareCommand(IFirmwareCommandInfo firmwareCommandInfo, byte[] commandData)
    {
        if (firmwareCommandInfo == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommandInfo));
        }

        // commandData may be null here, which gives a CommandDataSize of 0. The constructors that
        // also take a callback reject null data.
        Initialize(firmwareCommandInfo, commandData, null);
    }

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    /// <param name="firmwareCommandInfo">The firmware command info.</param>
    /// <param name="deviceCallback">The callback method.</param>
    public FirmwareCommand(IFirmwareCommandInfo firmwareCommandInfo, Action<byte[]> deviceCallback)
    {
        if (firmwareCommandInfo == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommandInfo));
        }

        // A callback given without a time fires AfterReceived. Constructors without a callback
        // keep the CallbackTime.None default of Initialize.
        Initialize(firmwareCommandInfo, null, deviceCallback, CallbackTime.AfterReceived);
    }

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    /// <param name="firmwareCommandInfo">The firmware command info.</param>
    /// <param name="commandData">The firmware command data.</param>
    /// <param name="deviceCallback">The callback method.</param>
    public FirmwareCommand(IFirmwareCommandInfo firmwareCommandInfo, byte[] commandData, Action<byte[]> deviceCallback)
    {
        if (firmwareCommandInfo == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommandInfo));
        }
        if (commandData == null)
        {
            throw new ArgumentNullException(nameof(commandData));
        }

        // Data is required whenever a callback is supplied, even an empty array, because null is
        // rejected above.
        Initialize(firmwareCommandInfo, commandData, deviceCallback, CallbackTime.AfterReceived);
    }

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    /// <param name="firmwareCommandInfo">The firmware command info.</param>
    /// <param name="deviceCallback">The callback method.</param>
    /// <param name="callbackTime">Time to sending callback. Before or After the device reply data.</param>
    public FirmwareCommand(IFirmwareCommandInfo firmwareCommandInfo, Action<byte[]> deviceCallback, CallbackTime callbackTime)
    {
        if (firmwareCommandInfo == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommandInfo));
        }

        Initialize(firmwareCommandInfo, null, deviceCallback, callbackTime);
    }

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    /// <param name="firmwareCommandInfo">The firmware command info.</param>
    /// <param name="commandData">The firmware command data.</param>
    /// <param name="deviceCallback">The callback method.</param>
    /// <param name="callbackTime">Time to sending callback. Before or After the device reply data.</param>
    public FirmwareCommand(IFirmwareCommandInfo firmwareCommandInfo, byte[] commandData, Action<byte[]> deviceCallback, CallbackTime callbackTime)
    {
        if (firmwareCommandInfo == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommandInfo));
        }
        if (commandData == null)
        {
            throw new ArgumentNullException(nameof(commandData));
        }

        Initialize(firmwareCommandInfo, commandData, deviceCallback, callbackTime);
    }

    /// <summary>
    /// Constructor for FirmwareCommand.
    /// </summary>
    /// <param name="commandTypes">The firmware command type.</param>
    /// <param name="commandId">The firmware command id.</param>
    /// <param name="commandName">The firmware command name.</param>
    public FirmwareCommand(CommandType commandTypes, ushort commandId, string commandName) :
        this(new FirmwareCommandInfo(commandTypes, commandId, commandName))
    {
    }

    /// <summary>
    /// Restore a IFirmwareCommand from the byte array which covers the entire packet including communication header, command header and command data.
    /// </summary>
    /// <param name="packet">The packet to decode from (entire packet).</param>
    /// <returns>Instance of IFirmwareCommand from then entire packet.</returns>
    public static IFirmwareCommand FromBytes(byte[] packet)
    {
        // packet must be the whole packet with the communication header. Both helpers read their
        // own part from this same array.
        return new FirmwareCommand(Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.FirmwareCommandInfo.FromBytes(packet), CommunicationHelper.GetCommandData(packet));
    }

    /// <summary>
    /// Command to its entire packet bytes which covers communication header, command header and command data.
    /// </summary>
    /// <param name="command">The command to convert to bytes.</param>
    /// <returns>Bytes of entire command packet.</returns>
    public static byte[] ToBytes(IFirmwareCommand command)
    {
        // Sized from CommandSize so the buffer matches the length CommunicationHelper computes for
        // this command's header and data.
        var packet = new byte[command.CommandSize];

        CommunicationHelper.CreateHostToDevicePacket(command, packet);

        return packet;
    }

    /// <summary>
    /// Creates an IFirmwareCommand based on the FirmwareCommandInfo and data.
    /// </summary>
    /// <param name="firmwareCommand">The firmware command info.</param>
    /// <returns>IFirmwareCommand instance.</returns>
    public static IFirmwareCommand CreateCommand(IFirmwareCommandInfo firmwareCommand)
    {
        if (firmwareCommand == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommand));
        }

        return new FirmwareCommand(firmwareCommand);
    }

    /// <summary>
    /// Creates an IFirmwareCommand based on the FirmwareCommandInfo and callback.
    /// </summary>
    /// <param name="firmwareCommand">The firmware command info.</param>
    /// <param name="callback">The callback method.</param>
    /// <returns>IFirmwareCommand instance.</returns>
    public static IFirmwareCommand CreateCommand(IFirmwareCommandInfo firmwareCommand, Action<byte[]> callback)
    {
        if (firmwareCommand == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommand));
        }

        return new FirmwareCommand(firmwareCommand, callback);
    }

    /// <summary>
    /// Creates an IFirmwareCommand based on the FirmwareCommandInfo and callback.
    /// </summary>
    /// <param name="firmwareCommand">The firmware command info.</param>
    /// <param name="callback">The callback method.</param>
    /// <param name="callbackTime">Time to sending callback. Before or after the device reply data.</param>
    /// <returns>IFirmwareCommand instance.</returns>
    public static IFirmwareCommand CreateCommand(IFirmwareCommandInfo firmwareCommand, Action<byte[]> callback, CallbackTime callbackTime)
    {
        if (firmwareCommand == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommand));
        }

        return new FirmwareCommand(firmwareCommand, callback, callbackTime);
    }

    /// <summary>
    /// Creates an IFirmwareCommand based on the FirmwareCommandInfo and information to transform from.
    /// </summary>
    /// <param name="firmwareCommand">The firmware command info.</param>
    /// <param name="value">The data to convert.</param>
    /// <typeparam name="TFirmwareDataType">Type of the firmware command data.</typeparam>
    /// <returns>IFirmwareCommand instance.</returns>
    public static IFirmwareCommand CreateCommand<TFirmwareDataType>(IFirmwareCommandInfo firmwareCommand, TFirmwareDataType value)
    {
        if (firmwareCommand == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommand));
        }

        // TryConvertToBytes returns false both when no converter is registered and when a
        // registered converter throws. The exception below covers both cases.
        if (ByteConverterHelper.TryConvertToBytes(value, out var data))
        {
            return new FirmwareCommand(firmwareCommand, data);
        }

        throw new InvalidOperationException(
            string.Format(CultureInfo.InvariantCulture, "No converter available for type {0}", typeof(TFirmwareDataType)));
    }

    /// <summary>
    /// Creates an IFirmwareCommand based on the FirmwareCommandInfo and information to transform from.
    /// </summary>
    /// <param name="firmwareCommand">The firmware command info.</param>
    /// <param name="value">The data to convert.</param>
    /// <param name="callback">The callback method.</param>
    /// <param name="callbackTime">Time to sending callback. Before or After the device reply data.</param>
    /// <typeparam name="TFirmwareDataType">Type of the firmware command data.</typeparam>
    /// <returns>IFirmwareCommand instance.</returns>
    public static IFirmwareCommand CreateCommand<TFirmwareDataType>(IFirmwareCommandInfo firmwareCommand, TFirmwareDataType value, Action<byte[]> callback,
        CallbackTime callbackTime)
    {
        if (firmwareCommand == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommand));
        }

        if (ByteConverterHelper.TryConvertToBytes(value, out var data))
        {
            return new FirmwareCommand(firmwareCommand, data, callback, callbackTime);
        }

        throw new InvalidOperationException(
            string.Format(CultureInfo.InvariantCulture, "No converter available for type {0}", typeof(TFirmwareDataType)));
    }

    /// <summary>
    /// Creates an IFirmwareCommand based on the FirmwareCommandInfo and information to transform from.
    /// </summary>
    /// <param name="firmwareCommand">The firmware command info.</param>
    /// <param name="args">Get the value to convert from args.</param>
    /// <typeparam name="TFirmwareDataType">Type of the firmware command data.</typeparam>
    /// <returns>IFirmwareCommand instance.</returns>
    public static IFirmwareCommand CreateCommand<TFirmwareDataType>(IFirmwareCommandInfo firmwareCommand, SetPropertyEventArgs args)
    {
        if (firmwareCommand == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommand));
        }
        if (args == null)
        {
            throw new ArgumentNullException(nameof(args));
        }
#pragma warning disable CS0618 // Type or member is obsolete
        return new FirmwareCommand(firmwareCommand, DriverHelper.GetBytesFromPropertyV2<TFirmwareDataType>(args));
#pragma warning restore CS0618 // Type or member is obsolete
    }

    /// <summary>
    /// Creates an IFirmwareCommand based on the FirmwareCommandInfo and information to transform from.
    /// </summary>
    /// <param name="firmwareCommand">The firmware command info.</param>
    /// <param name="args">Get the value to convert from args.</param>
    /// <param name="converter">IPropertyConverter to specify how to convert the setting property to array of bytes.</param>
    /// <returns>IFirmwareCommand instance.</returns>
    public static IFirmwareCommand CreateCommand(IFirmwareCommandInfo firmwareCommand, SetPropertyEventArgs args, IPropertyConverter converter)
    {
        if (firmwareCommand == null)
        {
            throw new ArgumentNullException(nameof(firmwareCommand));
        }
        if (args == null)
        {
            throw new ArgumentNullException(nameof(args));
        }
        if (converter == null)
        {
            throw new ArgumentNullException(nameof(converter));
        }

        if (converter.TryGetBytesFromProperty(args, out var data))
        {
            // A null callback cannot bind to CallbackTime, so this resolves to the (info, data,
            // callback) constructor. That constructor rejects null data even after a successful
            // conversion, and it records CallbackTime.AfterReceived with no callback.
            return new FirmwareCommand(firmwareCommand, data, null);
        }

        throw new InvalidOperationException();
    }

    /// <summary>
    /// Create firmware command list for polled status.
    /// </summary>
    /// <param name="symbolGroup">symbol group.</param>
    /// <returns>collection of created firmware command.</returns>
    public static IEnumerable<IFirmwareCommand> CreatePolledStatusCommands(object symbolGroup)
    {
        if (symbolGroup == null)
        {
            throw new ArgumentNullException(nameof(symbolGroup));
        }

        // Every GetStatus attribute qualifies, so each decorated property yields exactly one poll
        // command.
        return CreateStatusCommands(symbolGroup, getStatus => true);
    }

    /// <summary>
    /// Create firmware command list with provided predicate.
    /// </summary>
    /// <param name="symbolGroup">symbol group.</param>
    /// <param name="predicate">predicate for creating command.</param>
    /// <returns>collection of created firmware command.</returns>
    public static IEnumerable<IFirmwareCommand> CreateConditionalStatusCommands(object symbolGroup, Func<GetStatusAttribute, bool> predicate)
    {
        if (symbolGroup == null)
        {
            throw new ArgumentNullException(nameof(symbolGroup));
        }

        return CreateStatusCommands(symbolGroup, predicate);
    }

    /// <summary>
    /// Scans the group's properties and builds one status command per matching GetStatus attribute.
    /// The reply bytes of each command are routed into that property.
    /// </summary>
    private static IEnumerable<IFirmwareCommand> CreateStatusCommands(object symbolGroup, Func<GetStatusAttribute, bool> predicate)
    {
        IList<IFirmwareCommand> commands = new List<IFirmwareCommand>();

        // Private properties declared on base classes are not returned by GetProperties. Status
        // properties must therefore be declared on the group's own type or be public.
        var members = symbolGroup.GetType().GetProperties(BindingFlags.Public |
                                                          BindingFlags.Instance |
                                                          BindingFlags.NonPublic);

        foreach (var propertyInfo in members)
        {
            // Only the first attribute on a property that the predicate accepts is used; further
            // matches are ignored. A null predicate makes FirstOrDefault throw
            // ArgumentNullException.
            var attribute = propertyInfo.GetCustomAttributes(false).OfType<GetStatusAttribute>().FirstOrDefault(predicate);
            if (attribute == null)
            {
                continue;
            }

            // Binds the attribute's bridge to this property and object. The callback added below
            // writes reply bytes through this binding, and the bridge throws if either part is
            // unset.
            attribute.StatusBridge.PropertyInfo = propertyInfo;
            attribute.StatusBridge.Target = symbolGroup;

            commands.Add(new FirmwareCommand(attribute.FirmwareCommandInfo, attribute.StatusBridge.UpdateProperty));
        }

        // The list is built eagerly, so reflection and binding run once per call and not on each
        // enumeration.
        return commands;
    }

    /// <summary>
    /// Create dictionary for status to command.
    /// </summary>
    /// <param name="symbolGroup">symbol group.</param>
    /// <param name="predicate">predicate for creating command.</param>
    /// <returns>dictionary that contains key(property) to value(command) pair.</returns>
    public static IDictionary<IProperty, SetStatusAttribute> CreateSetPropertyLookup(object symbolGroup, Func<SetStatusAttribute, bool> predicate)
    {
        if (symbolGroup == null)
        {
            throw new ArgumentNullException(nameof(symbolGroup));
        }

        // Maps each settable property object to its SetStatus attribute, so a set request can find
        // the firmware command for its property.
        IDictionary<IProperty, SetStatusAttribute> retVal = new Dictionary<IProperty, SetStatusAttribute>();

        var members = symbolGroup.GetType().GetProperties(BindingFlags.Public |
                                                          BindingFlags.Instance |
                                                          BindingFlags.NonPublic);

        foreach (var propertyInfo in members)
        {
            var attribute = propertyInfo.GetCustomAttributes(false).OfType<SetStatusAttribute>().FirstOrDefault(predicate);
            if (attribute == null)
            {
                continue;
            }

            // Members whose current value is null or not an IProperty are skipped. The property
            // objects must already exist when this runs.
            if (propertyInfo.GetValue(symbolGroup, null) is IProperty property)
            {
                // Keys are IProperty instances. Two members returning the same instance make Add
                // throw ArgumentException.
                retVal.Add(property, attribute);
            }
        }

        return retVal;
    }

    /// <summary>
    /// Print the content of the command.
    /// </summary>
    public override string ToString()
    {
        if (FirmwareCommandInfo != null)
        {
            return FirmwareCommandInfo.ToString();
        }

        return base.ToString();
    }

    private void Initialize(IFirmwareCommandInfo firmwareCommandInfo,
                            byte[] commandData,
                            Action<byte[]> deviceCallback,
                            CallbackTime callbackTime = CallbackTime.None)
    {
        FirmwareCommandInfo = firmwareCommandInfo;
        // The copy means later changes to the caller's array do not alter the command. The public
        // CommandData setter assigns without copying.
        if (commandData != null)
        {
            CommandData = new byte[commandData.Length];
            Array.Copy(commandData, CommandData, commandData.Length);
        }
        else
        {
            CommandData = null;
        }

        DeviceCallback = deviceCallback;
        CallbackTime = callbackTime;
    }

    /// <summary>
    /// Check if other command has same value with current one.
    /// </summary>
    /// <param name="other">the FirmwareCommand instance which will be compared to.</param>
    /// <returns>true, if other has the same value in all properties.</returns>
    public bool Equals(IFirmwareCommand other)
    {
        if (other == null)
        {
            return false;
        }

        // Compares the command info and the data contents only. DeviceCallback and CallbackTime
        // play no part in equality.
        return other.FirmwareCommandInfo.Equals(FirmwareCommandInfo) && DriverHelper.ArrayEquals(other.CommandData, CommandData);
    }

    /// <summary>
    /// Creates a hash code for this object so it works well in
    /// hashtable like collections.
    /// </summary>
    /// <returns>An integer hash code.</returns>
    public override int GetHashCode()
    {
        // Hashes the data length, not its bytes. This stays consistent with Equals, because equal
        // data always has equal length.
        return FirmwareCommandInfo.CommandId.GetHashCode() ^ FirmwareCommandInfo.CommandName.GetHashCode()
            ^ (CommandData == null ? 0 : CommandData.Length.GetHashCode());
    }
}

/// <summary>
/// Implements compare ability for command.
/// </summary>
public class CommandComparer : IEqualityComparer<IFirmwareCommand>
{
    /// <summary>
    /// Check if all values in two firmware command are same or not.
    /// </summary>
    /// <param name="x">IFirmwareCommand, Can be Null.</param>
    /// <param name="y">IFirmwareCommand, Can be Null.</param>
    /// <returns>true, if x and y have same values. If x and y are null, it returns true.</returns>
    public bool Equals(IFirmwareCommand x, IFirmwareCommand y)
    {
        // Two nulls count as equal; a single null never equals a command.
        if (x == null && y == null)
        {
            return true;
        }
        return (x != null && y != null) && x.Equals(y);
    }

    /// <summary>
    /// Creates a hash code for this object so it works well in
    /// hashtable like collections.
    /// </summary>
    /// <param name="obj">the firmware command.</param>
    /// <returns>An integer hash code.</returns>
    public int GetHashCode(IFirmwareCommand obj)
    {
        return obj.GetHashCode();
    }
}
