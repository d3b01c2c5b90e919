/*
 * Encodes and decodes the byte packets exchanged with the instrument firmware, and builds the
 * stock replies an emulator returns. A packet is a two-byte little-endian length, one operation
 * character, a four-digit ASCII command id, a comma, the command name, a comma, the data and a
 * closing carriage return. The private offset constants at the end of the class fix these
 * positions, and every reader relies on them. Readers find a packet's end from its length header,
 * so GetBytesBetweenDelimiters, which splits out name and data, scans only inside that declared
 * length. Requests are written by CreateHostToDevicePacket, while replies copy the request and
 * switch a Set marker to the Get marker.
 */
using Mivotor.Chromeleon.DDK.IC.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    public static class CommunicationHelper
    {
        private static byte[] s_NoErrorResponse;

        internal static byte[] NoErrorResponse
        {
            get
            {
                // Built on first read and then reused: a packet with the GetErrorCommand type and
                // id, the name "info" and the ASCII text "No Error" as data.
                if (s_NoErrorResponse == null)
                {
                    s_NoErrorResponse = FirmwareCommand.ToBytes(new FirmwareCommand(new FirmwareCommandInfo(Communication.GetErrorCommand.FirmwareCommandInfo.CommandType, Communication.GetErrorCommand.FirmwareCommandInfo.CommandId, s_Info), Encoding.ASCII.GetBytes(s_NoError)));
                }
                return s_NoErrorResponse;
            }
        }

        /// <summary>
        /// Reads the declared total length from the first two bytes, low byte first, so an array
        /// may hold more than one packet and only the header decides where this one ends.
        /// </summary>
        public static int GetPacketLength(byte[] packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Length < LengthBytes)
            {
                throw new InvalidOperationException("invalid packet length");
            }

            // The '+' CR end marker has no length header, so it is given a size of 2 before its
            // two bytes can be misread as a length.
            if (IsEndOfGetMultipleResponse(packet))
            {
                return s_DelimiterSize * 2;
            }

            // Example: header bytes 0x16, 0x00 give 22; bytes 0x00, 0x01 give 256.
            return (packet[1] << 8) + packet[0];
        }

        public static ushort GetPacketLength(IFirmwareCommand command)
        {
            // Sums every field of the wire layout: 2 length bytes, 1 operation byte, 4 id digits,
            // a comma, the name, a comma, the data and the closing CR. Example: name "temp" with 2
            // data bytes gives 2+1+4+1+4+1+2+1 = 16. The total has to fit the two-byte length
            // header.
            return (ushort)(LengthBytes + s_OperationSize + s_CommandIdSize + s_DelimiterSize + command.FirmwareCommandInfo.CommandName.Length + s_DelimiterSize + (long)command.CommandDataSize + s_DelimiterSize);
        }

        public static CommandType GetCommandType(byte[] packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Length <= s_OperationByteIndex)
            {
                throw new InvalidOperationException("invalid packet length");
            }

            // Reverse lookup in the type-to-character table: the first type whose character
            // matches the byte at index 2 wins, and an unknown character gives CommandType.None.
            foreach (var item in FirmwareCommandInfo.CommandTypeChars)
            {
                if (item.Value == packet[s_OperationByteIndex])
                {
                    return item.Key;
                }
            }

            return CommandType.None;
        }

        public static ushort GetCommandId(byte[] packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            // Needs at least 8 bytes so that the four id digits at indices 3 to 6 can be read.
            if (packet.Length <= s_CommandIdByteIndex + s_CommandIdSize)
            {
                throw new InvalidOperationException("invalid packet length");
            }

            byte[] commandId = new byte[s_CommandIdSize];
            Array.Copy(packet, s_CommandIdByteIndex, commandId, 0, s_CommandIdSize);
            ushort value;
            // When ByteConverterHelper cannot convert the four id bytes, the result is
            // CommonConstants.NotAvailable rather than an exception.
            return ByteConverterHelper.TryConvertToValue(commandId, out value) ? value : CommonConstants.NotAvailable;
        }

        public static string GetCommandName(byte[] packet)
        {
            // Field 0 starts after the comma at index 7. It ends at the next comma, or at a CR
            // only if that CR is the packet's last byte.
            byte[] commandName = GetBytesBetweenDelimiters(packet, 0, FieldDelimiter, new[] { FieldDelimiter, PacketDelimiter });
            return Encoding.ASCII.GetString(commandName);
        }

        public static byte[] GetCommandData(byte[] packet)
        {
            // Field 1 starts after the second comma and ends only at the CR in the last byte, so
            // commas and CR bytes inside the data stay part of it. An empty data field gives null.
            return GetBytesBetweenDelimiters(packet, 1, FieldDelimiter, new[] { PacketDelimiter });
        }

        public static string GetErrorCommand(byte[] packet)
        {
            // Field 2 begins after a third comma, which lies inside the data field. Everything
            // from there up to the final CR is returned as ASCII text, or an empty string when no
            // such field exists.
            byte[] data = GetBytesBetweenDelimiters(packet, s_ErrorCommandFieldDelimiterIndex, FieldDelimiter, new[] { PacketDelimiter });
            return data != null ? Encoding.ASCII.GetString(data) : string.Empty;
        }

        /// <summary>
        /// Shared splitter for the name, data and error fields. position counts commas from index
        /// 7, where 0 means the comma before the name. start and end use 0 for "not found", which
        /// works because any real field starts at index 8 or later.
        /// </summary>
        private static byte[] GetBytesBetweenDelimiters(byte[] packet, int position, byte startDelimiter, byte[] endDelimiters)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            int length = GetPacketLength(packet);
            int fieldCount = 0;
            int start = 0;
            int end = 0;

            // The scan stops at the header length, not the array length, so the header must not
            // claim more bytes than the array holds.
            for (int i = s_StringIdByteIndex - 1; i < length; i++)
            {
                if (packet[i] == startDelimiter)
                {
                    if (fieldCount == position)
                    {
                        start = i + 1;
                    }
                    fieldCount++;
                }

                // A byte ends the field if it is one of endDelimiters, lies at or after start and,
                // when it is a CR, is also the packet's last byte. Any earlier CR bytes are
                // treated as data.
                if (endDelimiters.Where(t => packet[i] == t && start != 0 && i >= start).Any(t => packet[i] != PacketDelimiter || i == (length - 1)))
                {
                    // end is inclusive, so it points at the byte before the delimiter. Trace with
                    // the name "temp": the comma at 7 sets start to 8, the comma at 12 sets end to
                    // 11, and bytes 8 to 11 are copied.
                    end = i > start ? i - 1 : i;
                }

                if (end != 0)
                {
                    break;
                }
            }

            if (start != 0 && end != 0 && start < length && end < length && start <= end)
            {
                // A lone CR in the final byte means the field was empty, so null is returned
                // instead of a one-byte array holding the CR.
                if (packet[start] != PacketDelimiter || start != length - 1)
                {
                    var resultLength = end - start + 1;
                    byte[] result = new byte[resultLength];
                    Array.Copy(packet, start, result, 0, resultLength);
                    return result;
                }
            }
            return null; // no data found
        }

        /// <summary>
        /// Returns the bytes after the last comma that has at least one byte following it, or null
        /// if there is none. The scan ignores CR, so a trailing CR stays in the result.
        /// </summary>
        public static byte[] GetLastDataBytes(this byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            // field typically seperated by a delimiter
            for (var i = bytes.Length - 1; i >= 0; i--)
            {
                // find delimiter
                if (bytes[i] == FieldDelimiter)
                {
                    var dataLength = bytes.Length - i - 1;
                    if (dataLength > 0)
                    {
                        var data = new byte[dataLength];
                        Array.Copy(bytes, i + 1, data, 0, dataLength);
                        return data;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a request into senderBuffer in the wire layout and returns command.CommandSize,
        /// the value placed in the length header. The caller sizes the buffer, and fewer bytes may
        /// actually be written when the data is clipped.
        /// </summary>
        public static uint CreateHostToDevicePacket(IFirmwareCommand command, byte[] senderBuffer)
        {
            uint fullCommandLength = command.CommandSize;
            var index = 0;

            //
            // length [2 bytes]
            //
            senderBuffer[index++] = (byte)(fullCommandLength & 0xff);
            // The length is written low byte first, matching GetPacketLength. Example: 300 is
            // written as 0x2C, 0x01.
            senderBuffer[index++] = (byte)(fullCommandLength >> 8);

            //
            // operator [1 byte]
            //
            if (FirmwareCommandInfo.CommandTypeChars.ContainsKey(command.FirmwareCommandInfo.CommandType))
            {
                // Only types listed in CommandTypeChars get an operation byte. For any other type
                // nothing is written here, and every later field starts one byte earlier.
                senderBuffer[index++] = FirmwareCommandInfo.CommandTypeChars[command.FirmwareCommandInfo.CommandType];
            }

            //
            // command id [4 bytes]
            //
            var commandIdStr = command.FirmwareCommandInfo.CommandId.ToString("D" + s_CommandIdSize);
            // The id is written as zero-padded decimal digits, so 12 becomes "0012". Exactly four
            // characters are copied, so an id above 9999 keeps only its first four digits.
            Array.Copy(Encoding.ASCII.GetBytes(commandIdStr), 0, senderBuffer, index, s_CommandIdSize);
            index += s_CommandIdSize;

            //
            // first delimiter
            //
            senderBuffer[index++] = FieldDelimiter;

            //
            // command name
            //
            byte[] commandNameBytes = Encoding.ASCII.GetBytes(command.FirmwareCommandInfo.CommandName);
            if (commandNameBytes.Length > 0)
            {
                Array.Copy(commandNameBytes, 0, senderBuffer, index, commandNameBytes.Length);
                index += commandNameBytes.Length;
            }

            //
            // second delimiter
            //
            senderBuffer[index++] = FieldDelimiter;

            //
            // command data
            //
            if (command.CommandData != null)
            {
                // One byte is held back for the closing CR, and data longer than the remaining
                // space is cut to fit. The CR is then written directly after the last data byte,
                // not necessarily at the end of the buffer.
                var spaceLefted = senderBuffer.Length - index - 1;
                var copyLength = Math.Min((long)command.CommandDataSize, (long)spaceLefted);
                Array.Copy(command.CommandData, 0, senderBuffer, index, copyLength);
                index += (int)copyLength;
            }

            //
            // end delimiter
            //
            senderBuffer[index] = PacketDelimiter;

            return fullCommandLength;
        }

        /// <summary>
        /// Turns a received request into its reply. The header-declared number of bytes is copied,
        /// then a Set operation byte becomes the Get byte and any other operation byte stays as it
        /// is. Throws if the array is shorter than its header claims.
        /// </summary>
        public static byte[] CreateDeviceToHostPacket(byte[] packet)
        {
            //
            // validate length
            //
            var packetLength = GetPacketLength(packet);

            //
            // create buffer
            //
            var buffer = new byte[packetLength];
            Array.Copy(packet, buffer, packetLength);

            //
            // change response operation type
            //
            buffer[s_OperationByteIndex] = GetResponseOperationTypeChar(packet[s_OperationByteIndex]);

            return buffer;
        }

        /// <summary>
        /// Replies to a Get by re-serialising the request with the value's bytes as its data. A
        /// type that ByteConverterHelper cannot convert raises InvalidOperationException.
        /// </summary>
        public static byte[] DefaultGetResponse<T>(byte[] data, T value)
        {
            byte[] resultBytes;
            if (ByteConverterHelper.TryConvertToBytes<T>(value, out resultBytes))
            {
                var cmd = FirmwareCommand.FromBytes(data);
                cmd.CommandData = resultBytes;
                return FirmwareCommand.ToBytes(cmd);
            }

            throw new InvalidOperationException("data type not supported");
        }

        /// <summary>
        /// Reads the request's data field into value and echoes the request as the reply. value is
        /// passed on as an out argument, so it is overwritten even when conversion fails and the
        /// exception follows.
        /// </summary>
        public static byte[] DefaultSetResponse<T>(byte[] data, ref T value)
        {
            if (ByteConverterHelper.TryConvertToValue<T>(GetCommandData(data), out value))
            {
                return CreateDeviceToHostPacket(data);
            }

            throw new InvalidOperationException("data type not supported");
        }

        /// <summary>
        /// Plain acknowledgement: the request is echoed back with Set turned into Get.
        /// </summary>
        public static byte[] DefaultCommandResponse(byte[] data)
        {
            return CreateDeviceToHostPacket(data);
        }

        /// <summary>
        /// The packet's command id becomes the error id, and its command name is read as the error
        /// level.
        /// </summary>
        internal static FirmwareError FromBytes(byte[] bytes)
        {
            ushort id = GetCommandId(bytes);
            ushort level = GetErrorLevel(GetCommandName(bytes));
            return new FirmwareError(id, level);
        }

        /// <summary>
        /// Checks only the first two bytes, '+' then CR, so any array that starts with them counts
        /// as the end marker.
        /// </summary>
        internal static bool IsEndOfGetMultipleResponse(byte[] bytes)
        {
            return bytes.Length >= LengthBytes && bytes[0] == EndOfGetAll && bytes[LengthBytes - 1] == PacketDelimiter;
        }

        /// <summary>
        /// The ack is the given command with AckBytes as its data, serialised into a buffer of
        /// exactly CommandSize bytes.
        /// </summary>
        internal static byte[] CreateAckPacket(IFirmwareCommandInfo command)
        {
            var ackCommand = FirmwareCommand.CreateCommand(command, Communication.AckBytes);
            var ackBytes = new byte[ackCommand.CommandSize];
            CreateHostToDevicePacket(ackCommand, ackBytes);
            return ackBytes;
        }

        internal static bool IsUploadCommand(IFirmwareCommandInfo command)
        {
            return command != null && command.CommandType == CommandType.UploadData;
        }

        public static bool IsGetOperationType(byte[] response)
        {
            return response != null && response.Length > s_OperationByteIndex &&
                   response[s_OperationByteIndex] == FirmwareCommandInfo.CommandTypeChars[CommandType.Get];
        }

        /// <summary>
        /// A command-related error is marked by '9' as the first id digit, which means ids 9000 to
        /// 9999 in the ASCII form that CreateHostToDevicePacket writes.
        /// </summary>
        internal static bool IsCommandRelatedError(byte[] response)
        {
            return response != null && response.Length > s_CommandIdByteIndex &&
                   response[s_CommandIdByteIndex] == s_CommandRelatedErrorByte;
        }

        /// <summary>
        /// Concatenates the packets in list order and skips null entries. The first pass sums their
        /// sizes so the result is allocated only once. An empty list gives an empty array.
        /// </summary>
        public static byte[] PacketListToBytesArray(List<byte[]> list)
        {
            var resultLength = 0;
            foreach (var bytes in list.Where(bytes => bytes != null))
            {
                resultLength += bytes.Length;
            }

            var result = new byte[resultLength];
            var index = 0;
            foreach (var bytes in list.Where(bytes => bytes != null))
            {
                Array.Copy(bytes, 0, result, index, bytes.Length);
                index += bytes.Length;
            }
            return result;
        }

        /// <summary>
        /// Inverse of PacketListToBytesArray: the input must be whole packets placed back to back,
        /// each starting with its own length header.
        /// </summary>
        public static List<byte[]> BytesArrayToPacketList(byte[] bytes)
        {
            var result = new List<byte[]>();
            var index = 0;
            while (index < bytes.Length)
            {
                // Only the two header bytes are passed, so a '+' CR marker is split off as its own
                // 2-byte packet.
                var length = GetPacketLength(new byte[] { bytes[index], bytes[index + 1] });
                var packet = new byte[length];
                Array.Copy(bytes, index, packet, 0, length);
                result.Add(packet);
                index += length;
            }

            return result;
        }

        /// <summary>
        /// When function is given, its result replaces changedField first; with no function, the
        /// current field value is sent. In both cases the reply is built from commandInfo and that
        /// value.
        /// </summary>
        public static byte[] CreateSimulateResponse<T>(Func<T> function, IFirmwareCommandInfo commandInfo, ref T changedField)
        {
            if (function != null)
            {
                changedField = function();
            }
            var command = FirmwareCommand.CreateCommand(commandInfo, changedField);
            return FirmwareCommand.ToBytes(command);
        }

        public static byte[] GetBytes(byte[] bytes, int startIndex, int length)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            // Rejects any range that runs past the end of the array.
            if (bytes.Length < startIndex + length)
            {
                throw new InvalidOperationException("invalid bytes length");
            }

            var newBytes = new byte[length];
            Array.Copy(bytes, startIndex, newBytes, 0, length);
            return newBytes;
        }

        /// <summary>
        /// Set maps to Get, so the reply to a Set is read as a Get; every other operation character
        /// is returned unchanged.
        /// </summary>
        private static byte GetResponseOperationTypeChar(byte operationTypeChar)
        {
            var typeChar = operationTypeChar;
            if (operationTypeChar == FirmwareCommandInfo.CommandTypeChars[CommandType.Set])
            {
                typeChar = FirmwareCommandInfo.CommandTypeChars[CommandType.Get];
            }
            return typeChar;
        }

        /// <summary>
        /// Matches the text case-insensitively against the FirmwareErrorLevel member names. When
        /// nothing matches, FirstOrDefault yields 0.
        /// </summary>
        private static ushort GetErrorLevel(string levelString)
        {
            return Enum.GetValues(typeof(FirmwareErrorLevel))
                .Cast<FirmwareErrorLevel>()
                .Where(level => level.ToString().Equals(levelString, StringComparison.InvariantCultureIgnoreCase))
                .Select(level => (ushort)level)
                .FirstOrDefault();
        }

        /// <summary>
        /// Default upload data command per configuration node. IsUploadCommand checks the command
        /// type, so a detector's own upload data command counts as well.
        /// </summary>
        public static readonly IDictionary<ConfigNode, IFirmwareCommandInfo> UploadDataCommands = new Dictionary
            <ConfigNode, IFirmwareCommandInfo>
        {
            {ConfigNode.CD, new FirmwareCommandInfo(CommandType.UploadData, 0, "CD data")},
            {ConfigNode.ED, new FirmwareCommandInfo(CommandType.UploadData, 1, "ED data")},
            {ConfigNode.QD, new FirmwareCommandInfo(CommandType.UploadData, 3, "QD data")}
        };

        private static readonly string s_Info = "info";
        private static readonly string s_NoError = "No Error";

        internal static readonly byte PacketDelimiter = 0x0D; // DELIMITER_CARRIAGE_RETURN
        internal static readonly byte EndOfGetAll = 0x2B; // GETALL_END
        internal static readonly byte FieldDelimiter = 0x2C; // DELIMITER_COMMA
        /// <summary>
        /// Size of the length header; the packet offsets below are derived from it.
        /// </summary>
        internal static readonly ushort LengthBytes = 2;

        private static readonly ushort s_OperationSize = 1;
        private static readonly ushort s_DelimiterSize = 1;
        private static readonly ushort s_CommandIdSize = 4;
        /// <summary>
        /// Derived offsets: the operation byte is at 2, the id digits are at 3 to 6, and the name
        /// starts at 8, after the comma at 7.
        /// </summary>
        private static readonly int s_OperationByteIndex = LengthBytes;
        private static readonly int s_CommandIdByteIndex = s_OperationByteIndex + s_OperationSize;
        private static readonly byte s_CommandRelatedErrorByte = 57; // '9'
        private static readonly int s_StringIdByteIndex = s_CommandIdByteIndex + s_CommandIdSize + s_DelimiterSize;
        /// <summary>
        /// Selects the third comma, the one inside the data field that comes before the error
        /// command text.
        /// </summary>
        private static readonly int s_ErrorCommandFieldDelimiterIndex = 2;

        /// <summary>
        /// GetAll packet has no header and ending like a big packet
        /// end with '+' and CR.
        /// </summary>
        public static readonly byte[] GetAllResponse = new[] { EndOfGetAll, PacketDelimiter };
    }
}
