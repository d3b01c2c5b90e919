using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.ServiceModel;
using System.Windows.Forms;
using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;


namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    public static class SerialPortCommunicationHelper
    {
        #region constants

        private static readonly ushort m_PacketMarkerSize = 2;
        private static readonly ushort m_PacketPreambleSize = 4;
        private static readonly ushort m_PacketHeaderSize = 6;
        private static readonly ushort m_CrcSize = 4;
        private static readonly ushort m_TerminatorLength = 2;

        #endregion

        #region Fields
        /// <summary>
        /// The crc table
        /// </summary>
        private static ushort[] m_CrcTable;
        #endregion

        /// <summary>
        /// Creates the crc16 lookup table.
        /// </summary>
        public static void CreateCrc16LookupTable()
        {
            // Least-significant-bit-first table for the reflected polynomial 0xA001, rebuilt on
            // every Open. It must exist before ComputeCRC16 or either packet builder runs.
            m_CrcTable = new ushort[256];
            ushort currentEntry;
            byte currentBit;
            for (ushort index = 0; index < m_CrcTable.Length; index++)
            {
                currentEntry = index;
                for (uint nbit = 0; nbit < 8; nbit++)
                {
                    currentBit = (byte)(currentEntry & 0x0001);
                    if (currentBit != 0)
                    {
                        currentEntry = (ushort)((currentEntry >> 1) ^ 0xA001);
                    }
                    else
                    {
                        currentEntry >>= 1;
                    }
                }
                m_CrcTable[index] = currentEntry;
            }
        }

        /// <summary>
        /// Computes the CRC16 from a packet. The CRC is calculated from the CMD ID until the last byte of Data.
        /// </summary>
        /// <param name="data">The packet.</param>
        /// <param name="size">The byte count.</param>
        /// <returns>The CRC16 checksum for this packet.</returns>
        public static ushort ComputeCRC16(byte[] data, ushort size)
        {
            // Starts from 0xFFFF with no final inversion. Reads size bytes from the start of data,
            // so data must be at least that long.
            ushort lookupVal, tableEntry = 0xFFFF;
            for (uint index = 0; index < size; index += 1)
            {
                lookupVal = (ushort)((tableEntry ^ data[index]) & 0xFF);
                // Masking and shifting together amount to tableEntry >> 8.
                tableEntry &= 0xFF00;
                tableEntry >>= 8;
                tableEntry ^= m_CrcTable[lookupVal];
            }
            return tableEntry;
        }

        /// <summary>
        /// Converts the ushort to ASCII bytes hexadecimal format.
        /// </summary>
        /// <param name="value">The ushort value.</param>
        /// <returns>ASCII value.</returns>
        internal static byte[] ConvertUshortToAsciiBytes(ushort value)
        {
            // Always four upper-case hex digits with leading zeros, e.g. 0x00AF gives "00AF";
            // m_CrcSize relies on that fixed width.
            var hexString = value.ToString("X4", CultureInfo.InvariantCulture);
            return Encoding.ASCII.GetBytes(hexString);
        }

        /// <summary>
        /// Converts the ASCII bytes to US INT.
        /// </summary>
        /// <param name="asciiBytes">The ascii bytes.</param>
        /// <returns>ASCII Bytes in US int format.</returns>
        internal static ushort ConvertAsciiBytesToUshort(byte[] asciiBytes)
        {
            ushort value = 0xffff;
            try
            {
                // Input that is not hex yields 0xFFFF, which the caller then compares with the
                // computed CRC.
                value = ushort.Parse(Encoding.ASCII.GetString(asciiBytes), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

            }
            catch (Exception)
            {
                //if parsing failed return invalid CRC
            }

            return value;
        }

        /// <summary>
        /// Builds the host to device packet. 
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="sendBuffer">The send buffer.</param>
        /// <returns>Number of bytes in the packet.</returns>
        public static uint BuildHostToDevicePacket(Command cmd, byte[] sendBuffer)
        {
            ushort dataBytes = (ushort)cmd.CmdDataSize;
            sendBuffer[0] = 0x25;//marker
            sendBuffer[1] = 0x43;//ASCII transfer mode
            // The length field counts the two command bytes plus the data: 3 data bytes give 5,
            // sent as 0x80 0x05 with the ASCII flag in the top bit.
            ushort byteForCRCPayloadAndTerminators = (ushort)(m_PacketMarkerSize + dataBytes);
            sendBuffer[2] = (byte)(byteForCRCPayloadAndTerminators >> 8);
            sendBuffer[2] |= 0x80;//set transfer mode to ASCII
            sendBuffer[3] = (byte)(byteForCRCPayloadAndTerminators & 0x00FF);
            ushort combindedCmds = CombineCmds(cmd.SystemCmdId, cmd.CmdId);
            sendBuffer[4] = (byte)(combindedCmds >> 8);
            sendBuffer[5] = (byte)(combindedCmds & 0x00FF);
            if (cmd.CmdData != null && cmd.CmdDataSize > 0)
            {
                Array.Copy(cmd.CmdData, 0, sendBuffer, m_PacketHeaderSize, cmd.CmdDataSize);
            }
            // The CRC covers marker through data, bytes 0–8 for 3 data bytes, and is written as
            // four ASCII hex characters at bytes 9–12.
            Array.Copy(ConvertUshortToAsciiBytes(ComputeCRC16(sendBuffer, (ushort)(m_PacketHeaderSize + dataBytes))), 0, sendBuffer, dataBytes + m_PacketHeaderSize, m_CrcSize);
            sendBuffer[dataBytes + m_PacketHeaderSize + m_CrcSize] = 0x0D;
            // Example: 3 data bytes give 14 bytes to write, ending in the single 0x0D.
            return (uint)(dataBytes + m_PacketHeaderSize + m_CrcSize + 1);
        }


        public static ushort CombineCmds(byte systemCmd, ushort subCmd)
        {
            // The top 4 bits carry the system command and the low 12 the command id; higher id
            // bits are dropped. Example: system 3 with id 0x002 gives 0x3002.
            return (ushort)((systemCmd << 12) | (subCmd & 0x0FFF));
        }

        public static byte GetSystemCmd(byte highCmdByte)
        {
            // The system command is the top nibble of the command field's high byte, the inverse
            // of CombineCmds. Example: 0x30 (from 0x3002) gives 3, an error reply 0xF.
            return (byte)(highCmdByte >> 4);
        }

        public static ushort GetSubCmd(ushort combinedCmds)
        {
            // The command id is the low 12 bits of the command field. Example: 0x3002 gives 0x002.
            return (ushort)(combinedCmds & 0x0FFF);
        }

        public static byte[] DevicePacketPayload(byte[] packet)
        {
            // The payload with its command field turned low byte first, the order in which
            // EmulatorHelper.TryWrite reads it (system command from byte 1, the field through
            // BitConverter). Example: command field 0x30 0x02 gives 0x02 0x30, data unchanged.
            byte[] payload = DevicePacketPayloadSmallEndian(packet);
            Array.Reverse(payload, 0, 2);
            return payload;
        }

        public static byte[] DevicePacketPayloadSmallEndian(byte[] packet)
        {
            // The payload of a host-to-device packet as sent: command field (high byte first) and
            // data, without preamble, CRC and terminator. The length field counts exactly these
            // bytes, so the packet may sit in a longer buffer. EmulatorHelper.TryWriteSmallEndian
            // reads the command field in this order.
            int payloadSize = ((packet[2] & 0x7F) << 8) | packet[3];
            byte[] payload = new byte[payloadSize];
            Array.Copy(packet, m_PacketPreambleSize, payload, 0, payloadSize);
            return payload;
        }

        public static byte[] CreateDeviceToHostPacket(byte[] payload)
        {
            // Here the payload already includes the two command bytes, so its length goes straight
            // into the length field. Example: a 5-byte payload gives a 15-byte packet.
            byte[] result = new byte[m_PacketPreambleSize + payload.Length + m_CrcSize + m_TerminatorLength];

            //Set preamble
            result[0] = 0x25;
            result[1] = 0x43;//ASCII transfer mode
            Array.Copy(
                BitConverter.GetBytes((Int16)payload.Length), 0,
                result, m_PacketMarkerSize, 2
            );

            // BitConverter gives the low byte first on this platform; reversing puts the high byte
            // first, as TryGetResponse reads it.
            Array.Reverse(result, 2, 2);
            result[2] |= 0x80;//set transfer mode to ASCII

            //Set payload
            Array.Copy(
                payload, 0,
                result, m_PacketPreambleSize, payload.Length
                );

            //Calculated and set the checksum
            Array.Copy(
                ConvertUshortToAsciiBytes(ComputeCRC16(result, (ushort)(payload.Length + m_PacketPreambleSize))), 0,
                result, payload.Length + m_PacketPreambleSize, m_CrcSize
                );

            //Add 0D0A terminator
            Array.Copy(
                BitConverter.GetBytes((UInt32)0xA0D), 0,
                result, payload.Length + m_PacketPreambleSize + m_CrcSize, m_TerminatorLength
                );

            return result;
        }

        #region Simulation Helper methods

        public static byte[] DefaultGetResponse<T>(byte[] data, T value)
        {
            byte[] converted;
            if (ByteConverterHelper.TryConvertToBytes<T>(value, out converted))
            {
                // The first two bytes of data, the command field, are echoed in front of the
                // value's bytes.
                return CreateDeviceToHostPacket(data.Take(2).Concat(converted).ToArray());
            }
            throw new InvalidOperationException("data type not supported");
        }

        public static byte[] DefaultSetResponse<T>(byte[] data, ref T value)
        {
            // Everything after the two command bytes is parsed into value; the reply echoes only
            // the command field.
            if (ByteConverterHelper.TryConvertToValue<T>(data.Skip(2).ToArray(), out value))
            {
                return CreateDeviceToHostPacket(data.Take(2).ToArray());
            }
            throw new InvalidOperationException("data type not supported");
        }

        public static byte[] DefaultCommandResponse(byte[] data)
        {
            return CreateDeviceToHostPacket(data.Take(2).ToArray());
        }
        #endregion

        public static string GetErrorMessage(SerialPortResponseError responseError, UInt16 cmdId)
        {
            string errorMessage = string.Empty;

            switch (responseError)
            {
                case SerialPortResponseError.InvalidParameter:
                    errorMessage = String.Format(CultureInfo.CurrentCulture, Error.InvalidParameter, cmdId);
                    break;

                case SerialPortResponseError.UnknownCommand:
                    errorMessage = String.Format(CultureInfo.CurrentCulture, Error.UnknownCommand, cmdId);
                    break;

                case SerialPortResponseError.InvalidState:
                    errorMessage = String.Format(CultureInfo.CurrentCulture, Error.InvalidState, cmdId);
                    break;

                case SerialPortResponseError.DiagnosticIsRunning:
                    errorMessage = String.Format(CultureInfo.CurrentCulture, Error.DiagnosticIsRunning, cmdId);
                    break;

                case SerialPortResponseError.CalibrationIsRunning:
                    errorMessage = String.Format(CultureInfo.CurrentCulture, Error.CalibrationIsRunning, cmdId);
                    break;

                case SerialPortResponseError.CRCChecksumFailed:
                    errorMessage = String.Format(CultureInfo.CurrentCulture, Error.CRCChecksumFailed, cmdId);
                    break;

                default:
                    // Unknown codes report the code itself rather than the command id.
                    errorMessage = String.Format(CultureInfo.CurrentCulture, Error.UnknownError, responseError);
                    break;
            }
            return errorMessage;
        }
    }
}
