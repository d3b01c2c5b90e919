using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using static Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.CommandType;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Firmware Command Info Implementation.
    /// </summary>
    public class FirmwareCommandInfo : IFirmwareCommandInfo
    {
        /// <summary>
        /// Maps each packet type to its single ASCII letter. None maps to a space.
        /// </summary>
        internal static readonly IDictionary<CommandType, byte> CommandTypeChars = new Dictionary<CommandType, byte>
        {
            { Get,                (byte)'G' },
            { Set,                (byte)'S' },
            { Control,            (byte)'C' },
            { Handshake,          (byte)'H' },
            { UploadData,         (byte)'U' },
            { DownloadFirmware,   (byte)'D' },
            { Error,              (byte)'E' },
            { Read,               (byte)'R' },
            { Write,              (byte)'W' },
            { None,               (byte)' ' }
        };

        /// <summary>
        /// Finds the index of the pair for the command type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public int IndexOfPair(CommandType type)
        {
            // The index is the enum value minus one, so a type whose value is 1 gives index 0.
            return (int)type - 1;
        }

        /// <summary>
        /// PacketType taken from parent command data.
        /// </summary>
        public CommandType CommandType { get; private set; }

        /// <summary>
        /// The 4-digit command id associated with the command.
        /// </summary>
        public ushort CommandId { get; private set; }

        /// <summary>
        /// The command name.
        /// </summary>
        public string CommandName { get; private set; }

        /// <summary>
        /// The factor keeps the type and the id apart. CommandId is a ushort of at most 65535,
        /// below 100000, so the id never spills into the type digits.
        /// </summary>
        static readonly uint s_PacketTypeFactor = 100000;

        /// <summary>
        /// A unique command ID created by high digit being the packet type and low digits being the Firmware command id. This creates unique command ID for each packet type.
        /// </summary>
        public uint UniqueCommandId
        {
            // Example: a type with enum value 2 and id 104 gives 2 * 100000 + 104 = 200104.
            // Equality and the communication lock both compare this value.
            get { return ((uint) CommandType)*s_PacketTypeFactor + CommandId; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="commandType"></param>
        /// <param name="commandId"></param>
        /// <param name="commandName"></param>
        public FirmwareCommandInfo(CommandType commandType, ushort commandId, string commandName)
        {
            CommandType = commandType;
            CommandId = commandId;
            CommandName = commandName;
        }

        /// <summary>
        /// Construct FirmwareCommandInfo from given bytes.
        /// </summary>
        /// <param name="packet"></param>
        public static IFirmwareCommandInfo FromBytes(byte[] packet)
        {
            // Type, id and name are all read from the same packet through CommunicationHelper.
            return new FirmwareCommandInfo(CommunicationHelper.GetCommandType(packet), CommunicationHelper.GetCommandId(packet), CommunicationHelper.GetCommandName(packet));
        }

        /// <summary>
        /// A helper method to encapsulate the creation of command info pairs, such as for Gets and Sets.
        /// </summary>
        /// <param name="commandId"></param>
        /// <param name="commandName"></param>
        public static IEnumerable<IFirmwareCommandInfo> CreatePair(ushort commandId, string commandName)
        {
            // The list holds a Get then a Set with the same id and name. Their UniqueCommandIds
            // differ only in the type part, so both can sit in the same permitted set or lookup
            // without clashing.
            return new List<IFirmwareCommandInfo>
            {
                new FirmwareCommandInfo(Get, commandId, commandName),
                new FirmwareCommandInfo(Set, commandId, commandName)
            };
        }

        /// <summary>
        /// A helper method to create a single command.
        /// </summary>
        /// <param name="commandType"></param>
        /// <param name="commandId"></param>
        /// <param name="commandName"></param>
        public static IEnumerable<IFirmwareCommandInfo> CreateSingle(CommandType commandType, ushort commandId, string commandName)
        {
            return new List<IFirmwareCommandInfo>
            {
                new FirmwareCommandInfo(commandType, commandId, commandName)
            };
        }

        /// <summary>
        /// Display the object in the form: G0104, which is a packet of type Get with command id 0104, followed by the command name.
        /// </summary>
        public override string ToString()
        {
            // The letter is the first character of the enum name, not the byte from
            // CommandTypeChars, so None prints as 'N' rather than a space. The id is padded to at
            // least four digits: a Get with id 104 prints "G0104 name", and ids above 9999 print
            // all five digits.
            return CommandType.ToString()[0] + CommandId.ToString("D4") + " " + CommandName;
        }

        /// <summary>
        /// Indicates that if either FirmwareCommandInfo has the same associated command and pair.
        /// </summary>
        /// <param name="other">The other FirmwareCommandInfo to check.</param>
        /// <returns>True if Packet Type and Command Id are the same.</returns>
        public bool Equals(IFirmwareCommandInfo other)
        {
            // CommandName takes no part in equality, so infos with the same type and id but
            // different names are equal.
            return other != null && UniqueCommandId == other.UniqueCommandId;
        }
    }

    /// <summary>
    /// Extension methods to FirmwareCommandInfo.
    /// </summary>
    public static class FirmwareCommandInfoExtensions
    {
        /// <summary>
        /// Helper function to return the first command-data object for given packet type. NULL is returned if not found.
        /// </summary>
        /// <param name="commandInfos"></param>
        /// <param name="type"></param>
        public static IFirmwareCommandInfo GetCommandInfo(this IEnumerable<IFirmwareCommandInfo> commandInfos, CommandType type)
        {
            // This never returns null. A null collection throws ArgumentNullException, an empty
            // one throws ArgumentException, and a collection without the requested type throws
            // from First after the debug trace.
            if (commandInfos == null)
            {
                throw new System.ArgumentNullException("commandInfos");
            }
            if (!commandInfos.Any())
            {
                throw new System.ArgumentException("commandInfos");
            }
            try
            {
                return commandInfos.First(item => item.CommandType == type);
            }
            catch (System.Exception)
            {
                // The first info is traced to identify the command that lacks the type, and the
                // bare throw keeps the original exception and its stack.
                DriverHelper.DebugTrace("Error: Invalid CommandType for command {0}", commandInfos.First());
                throw;
            }
        }

        /// <summary>
        /// Return the Get FirmwareCommandData from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo Getter(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            return GetCommandInfo(commandInfos, Get);
        }

        /// <summary>
        /// Return the Set FirmwareCommandInfo from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo Setter(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            return GetCommandInfo(commandInfos, Set);
        }

        /// <summary>
        /// Return the Read FirmwareCommandInfo from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo Reader(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            return GetCommandInfo(commandInfos, Read);
        }

        /// <summary>
        /// Return the Write FirmwareCommandInfo from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo Writer(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            return GetCommandInfo(commandInfos, Write);
        }

        /// <summary>
        /// Return the Control FirmwareCommandInfo from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo Controller(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            return GetCommandInfo(commandInfos, Control);
        }

        /// <summary>
        /// Return the UploadData FirmwareCommandInfo from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo UploadData(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            // The method name UploadData hides the statically imported enum member inside this
            // class, so the enum value must be qualified with CommandType.
            return GetCommandInfo(commandInfos, CommandType.UploadData);
        }

        /// <summary>
        /// Return the Handshake FirmwareCommandInfo from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo Handshaker(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            return GetCommandInfo(commandInfos, Handshake);
        }

        /// <summary>
        /// Return the Error FirmwareCommandInfo from the collection of given command info objects.
        /// </summary>
        /// <param name="commandInfos"></param>
        public static IFirmwareCommandInfo Error(this IEnumerable<IFirmwareCommandInfo> commandInfos)
        {
            // The method name Error hides the imported enum member here, so the enum value must be
            // qualified with CommandType.
            return GetCommandInfo(commandInfos, CommandType.Error);
        }

        /// <summary>
        /// extension methods for generic byte command data type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="byteCommandData">The T8CommandData to operate on.</param>
        public static IFirmwareCommandInfo Getter<T>(this FirmwareByteCommandData<T> byteCommandData)
        {
            // Like the other wrappers, this throws when the requested type is missing from
            // CommandInfos, because GetCommandInfo never returns null.
            return byteCommandData.CommandInfos.Getter();
        }

        /// <summary>
        /// extension methods for generic byte command data type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="byteCommandData">The T8CommandData to operate on.</param>
        public static IFirmwareCommandInfo Setter<T>(this FirmwareByteCommandData<T> byteCommandData)
        {
            return byteCommandData.CommandInfos.Setter();
        }

        /// <summary>
        /// extension methods for generic byte command data type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="byteCommandData">The T8CommandData to operate on.</param>
        public static IFirmwareCommandInfo Reader<T>(this FirmwareByteCommandData<T> byteCommandData)
        {
            return byteCommandData.CommandInfos.Reader();
        }

        /// <summary>
        /// extension methods for generic byte command data type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="byteCommandData">The T8CommandData to operate on.</param>
        public static IFirmwareCommandInfo Writer<T>(this FirmwareByteCommandData<T> byteCommandData)
        {
            return byteCommandData.CommandInfos.Writer();
        }

        /// <summary>
        /// extension methods for generic byte command data type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="byteCommandData">The T8CommandData to operate on.</param>
        public static IFirmwareCommandInfo Controller<T>(this FirmwareByteCommandData<T> byteCommandData)
        {
            return byteCommandData.CommandInfos.Controller();
        }

        /// <summary>
        /// extension methods for simple CommandData type.
        /// </summary>
        /// <param name="commandData">The CommandData to operate on.</param>
        public static IFirmwareCommandInfo Getter(this CommandData commandData)
        {
            return commandData.CommandInfos.Getter();
        }

        /// <summary>
        /// extension methods for simple CommandData type.
        /// </summary>
        /// <param name="commandData">The CommandData to operate on.</param>
        public static IFirmwareCommandInfo Setter(this CommandData commandData)
        {
            return commandData.CommandInfos.Setter();
        }

        /// <summary>
        /// extension methods for simple CommandData type.
        /// </summary>
        /// <param name="commandData">The CommandData to operate on.</param>
        public static IFirmwareCommandInfo Reader(this CommandData commandData)
        {
            return commandData.CommandInfos.Reader();
        }

        /// <summary>
        /// extension methods for simple CommandData type.
        /// </summary>
        /// <param name="commandData">The CommandData to operate on.</param>
        public static IFirmwareCommandInfo Writer(this CommandData commandData)
        {
            return commandData.CommandInfos.Writer();
        }

        /// <summary>
        /// extension methods for simple CommandData type.
        /// </summary>
        /// <param name="commandData">The CommandData to operate on.</param>
        public static IFirmwareCommandInfo UploadData(this CommandData commandData)
        {
            return commandData.CommandInfos.UploadData();
        }

        /// <summary>
        /// extension methods for simple CommandData type.
        /// </summary>
        /// <param name="commandData">The CommandData to operate on.</param>
        public static IFirmwareCommandInfo Controller(this CommandData commandData)
        {
            return commandData.CommandInfos.Controller();
        }
    }
}
