using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using CmHelpers;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;
using ByteConverterHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.ByteConverterHelper;
using PropertyConverterHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.PropertyConverterHelper;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Helpers of the symbol groups that talk to a module through the V2 (ASCII) protocol:
    /// queuing commands, building status commands, converting firmware bytes and set-property
    /// arguments, and tracing.
    /// </summary>
    /// <remarks>
    /// This class lives in the namespace that encloses CommonV2.Communication, so an unqualified
    /// DriverHelper in CommonV2 code binds here before the imported
    /// Mivotor.Chromeleon.DDK.IC.Common.DriverHelper; the V1 helpers are called as
    /// Common.DriverHelper. Values travel as invariant-culture ASCII text (see
    /// <see cref="ByteConverterHelper"/>), not in the binary layout of the V1 helpers.
    /// </remarks>
    public static class DriverHelper
    {
        #region Commands

        /// <summary>
        /// Queues the Set command of the command data, with the new value of the set-property
        /// event converted by the command data's property converter.
        /// </summary>
        /// <exception cref="InvalidOperationException">The value cannot be converted.</exception>
        public static void AddCommand(ICommunication communication, CommandData commandData, SetPropertyEventArgs args)
        {
            communication.QueueCmd(FirmwareCommand.CreateCommand(commandData.Setter(), args, commandData.PropertyConverter));
        }

        /// <summary>
        /// Queues the Set command of the command data with the given value.
        /// </summary>
        public static void AddCommand(ICommunication communication, CommandData commandData, short value)
        {
            AddCommand(communication, commandData.Setter(), value);
        }

        /// <summary>
        /// Queues the Set command of the command data with the given value.
        /// </summary>
        public static void AddCommand(ICommunication communication, CommandData commandData, int value)
        {
            AddCommand(communication, commandData.Setter(), value);
        }

        /// <summary>
        /// Queues the Set command of the command data with the given value.
        /// </summary>
        public static void AddCommand(ICommunication communication, CommandData commandData, uint value)
        {
            AddCommand(communication, commandData.Setter(), value);
        }

        /// <summary>
        /// Queues the command without data, for example a Set that starts an action.
        /// </summary>
        public static void AddCommand(ICommunication communication, IFirmwareCommandInfo commandInfo)
        {
            communication.QueueCmd(commandInfo);
        }

        /// <summary>
        /// Queues the command with the value converted to bytes, for example 12.5f sends "12.5".
        /// </summary>
        /// <exception cref="InvalidOperationException">T has no byte converter.</exception>
        public static void AddCommand<T>(ICommunication communication, IFirmwareCommandInfo commandInfo, T value)
        {
            communication.QueueCmd(FirmwareCommand.CreateCommand(commandInfo, value));
        }

        /// <summary>
        /// Queues the command without data; the callback is called at the given time.
        /// </summary>
        public static void AddCommand(ICommunication communication, IFirmwareCommandInfo commandInfo, Action<byte[]> callback, CallbackTime callbackTime)
        {
            communication.QueueCmd(FirmwareCommand.CreateCommand(commandInfo, callback, callbackTime));
        }

        /// <summary>
        /// Queues a ready-made command.
        /// </summary>
        public static void AddCommand(ICommunication communication, IFirmwareCommand command)
        {
            communication.QueueCmd(command);
        }

        /// <summary>
        /// Creates the status command that reads a property through the Get command of the command
        /// data and updates the property through its property converter. A null reply leaves the
        /// property unchanged; a reply that cannot be converted is traced for the device.
        /// </summary>
        public static IFirmwareCommand CreateUpdateCommand(IProperty property, IDevice device, CommandData commandData)
        {
            IPropertyConverter converter = commandData.PropertyConverter;
            return new FirmwareCommand(commandData.Getter(), data =>
            {
                if (data != null && !converter.TryUpdatePropertyFromBytes(property, data))
                {
                    DebugLog(device, "Cannot update {0} from reply \"{1}\"", property.Name, Encoding.ASCII.GetString(data));
                }
            });
        }

        /// <summary>
        /// Adds the update command of a property to the status commands, if the property exists
        /// and has command data.
        /// </summary>
        public static void AddStatusCommand(IDevice device, List<IFirmwareCommand> commands, IDictionary<ISymbol, CommandData> symbolsData, IProperty property)
        {
            if (property != null && symbolsData.ContainsKey(property))
            {
                commands.Add(CreateUpdateCommand(property, device, symbolsData[property]));
            }
        }

        /// <summary>
        /// Creates the status command that reads the result value of a calibration id (the Get
        /// command at id.GetResultId()) as T and shows it in the property.
        /// </summary>
        /// <param name="unitConverter">Converts the firmware value to the property unit; null
        /// shows it unconverted.</param>
        /// <returns>The command, or null if the command data has no result entry for the id.</returns>
        public static IFirmwareCommand CreateUpdateCommand<T>(this IDoubleProperty property, IDevice device, CalibrationId id,
                                                              IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData,
                                                              UnitConverter unitConverter)
        {
            FirmwareByteCommandData<FirmwareCalibrationData> commandData;
            if (!commandsData.TryGetValue(id.GetResultId(), out commandData))
            {
                return null;
            }

            UnitConverter converter = unitConverter ?? (value => value);
            return new FirmwareCommand(commandData.Getter(), data =>
            {
                T value;
                if (data == null)
                {
                    return;
                }
                if (ByteConverterHelper.TryConvertToValue(data, out value))
                {
                    property.Update(converter(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                }
                else
                {
                    DebugLog(device, "Cannot update {0} from reply \"{1}\"", property.Name, Encoding.ASCII.GetString(data));
                }
            });
        }

        #endregion

        #region Conversions

        /// <summary>
        /// Converts firmware bytes to a TFirmware value with its byte converter, then to TValue.
        /// </summary>
        /// <example>ConvertValue&lt;short, short&gt;(bytes of "12") returns 12.</example>
        /// <exception cref="InvalidOperationException">TFirmware has no byte converter.</exception>
        public static TValue ConvertValue<TFirmware, TValue>(byte[] data)
        {
            object value = ByteConverterHelper.GetConverter<TFirmware>().FromBytes(data);
            if (value is TValue)
            {
                return (TValue)value;
            }
            return (TValue)Convert.ChangeType(value, typeof(TValue), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tells whether both arrays are null or hold the same bytes.
        /// </summary>
        public static bool ArrayEquals(byte[] first, byte[] second)
        {
            if (first == null || second == null)
            {
                return first == second;
            }
            return first.SequenceEqual(second);
        }

        /// <summary>
        /// Converts the values to bytes and joins them with the field delimiter, for example
        /// 1.5f, 2f gives "1.5,2".
        /// </summary>
        /// <returns>The bytes, or null if a value cannot be converted.</returns>
        public static byte[] GetBytesFromListOfValues<T>(IEnumerable<T> values)
        {
            var bytes = new List<byte>();
            foreach (T value in values)
            {
                byte[] valueBytes;
                if (!ByteConverterHelper.TryConvertToBytes(value, out valueBytes))
                {
                    return null;
                }
                if (bytes.Count > 0)
                {
                    bytes.Add(CommunicationHelper.FieldDelimiter);
                }
                bytes.AddRange(valueBytes);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Splits the bytes at the field delimiter and converts each field to T, the reverse of
        /// <see cref="GetBytesFromListOfValues{T}"/>.
        /// </summary>
        /// <returns>The values, or null if a field cannot be converted.</returns>
        public static List<T> GetListOfValuesFromBytes<T>(byte[] bytes)
        {
            var values = new List<T>();
            int start = 0;
            for (int i = 0; i <= bytes.Length; i++)
            {
                if (i == bytes.Length || bytes[i] == CommunicationHelper.FieldDelimiter)
                {
                    var field = new byte[i - start];
                    Array.Copy(bytes, start, field, 0, field.Length);
                    T value;
                    if (!ByteConverterHelper.TryConvertToValue(field, out value))
                    {
                        return null;
                    }
                    values.Add(value);
                    start = i + 1;
                }
            }
            return values;
        }

        /// <summary>
        /// Converts the new value of a set-property event to the firmware bytes of T.
        /// </summary>
        /// <exception cref="InvalidOperationException">The value cannot be converted.</exception>
        [Obsolete("Use the PropertyConverter of the command data.")]
        public static byte[] GetBytesFromPropertyV2<T>(SetPropertyEventArgs args)
        {
            byte[] bytes;
            if (PropertyConverterHelper.GetConverter<T>().TryGetBytesFromProperty(args, out bytes))
            {
                return bytes;
            }
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No converter available for type {0}", typeof(T)));
        }

        /// <summary>
        /// Gets the new value of a set-property event as T.
        /// </summary>
        /// <exception cref="InvalidOperationException">The value cannot be converted.</exception>
        public static T GetNewValueV2<T>(SetPropertyEventArgs args)
        {
            T value;
            if (PropertyConverterHelper.TryConvertToValue(args, out value))
            {
                return value;
            }
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No converter available for type {0}", typeof(T)));
        }

        /// <summary>
        /// Shows the new value of a set-property event in its property, without sending anything
        /// to the module.
        /// </summary>
        public static void SimplyUpdatePropertyV2(SetPropertyEventArgs args)
        {
            Common.DriverHelper.SimplyUpdateProperty(args);
        }

        /// <summary>
        /// Gets the number of bytes a value of T takes in the binary layout, or -1 if T has no
        /// fixed size (for example a string).
        /// </summary>
        public static int GetTransmitSize<T>()
        {
            try
            {
                return Common.DriverHelper.GetTransmitSize<T>();
            }
            catch (InvalidOperationException)
            {
                return -1;
            }
        }

        #endregion

        #region Symbols

        /// <summary>
        /// Gets the audit level a symbol gets at the symbols level.
        /// </summary>
        public static AuditLevel GetAuditLevel(SymbolsLevel symbolsLevel, AuditLevel auditLevel)
        {
            return symbolsLevel.GetAuditLevel(auditLevel);
        }

        /// <summary>
        /// Creates an int property with the members of an enum as named values.
        /// </summary>
        public static IIntProperty CreateNamedValueIntProperty(IDDK ddk, IDevice device, string name, string helpText, Type enumType)
        {
            return Common.DriverHelper.CreateNamedValueIntProperty(ddk, device, name, helpText, enumType);
        }

        /// <summary>
        /// Creates an int property that takes only the given values, each shown as a named value.
        /// </summary>
        public static IIntProperty CreateLegalValuesIntProperty(IDDK ddk, IDevice device, string name, string helpText, int[] legalValues, string unit)
        {
            ITypeInt type = ddk.CreateInt(legalValues.Min(), legalValues.Max());
            type.Unit = unit;
            foreach (int value in legalValues)
            {
                type.AddNamedValue(value.ToString(CultureInfo.InvariantCulture), value);
            }
            type.NamedValuesOnly = true;
            return device.CreateProperty(name, helpText, type);
        }

        /// <summary>
        /// Creates a double property ranging from minimum to maximum, whose minimum is shown with
        /// the given name (for example "None" for 0).
        /// </summary>
        public static IDoubleProperty CreateNameRangeDoubleProperty(IDDK ddk, IDevice device, string name, string helpText, string minimumName,
                                                                    double minimum, double maximum, int digits, UnitConversion.PhysUnitEnum unit)
        {
            ITypeDouble type = ddk.CreateDouble(minimum, maximum, digits);
            type.Unit = UnitConversionEx.PhysUnitName(unit);
            type.AddNamedValue(minimumName, minimum);
            return device.CreateProperty(name, helpText, type);
        }

        #endregion

        #region Channels and preflight

        /// <summary>
        /// Tells whether the channel node is a total (unsuppressed) signal channel rather than a
        /// main one.
        /// </summary>
        public static bool IsTotalChannel(ConfigNode channelNode)
        {
            return Common.DetectorBase.IsTotalChannel(channelNode);
        }

        /// <summary>
        /// Tells whether the pump delivers flow at this point of the preflight. A virtual pump
        /// recorded in the shared V2 parameters always does; otherwise the V1 rule applies
        /// (shared flow above zero and, if recorded, pump mode flow).
        /// </summary>
        public static bool PreflightPumpOn(IRunContext runContext)
        {
            var sharedParameters = runContext.CustomData as PreflightSharedParametersV2;
            return Common.DriverHelper.PreflightPumpOn(runContext, sharedParameters != null && sharedParameters.VirtualPump);
        }

        #endregion

        #region Averaging

        /// <summary>
        /// Averages the values after dropping the lowest and the highest one.
        /// </summary>
        public static double OlympicAverage(this List<double> values)
        {
            return Common.DriverHelper.OlympicAverage(values);
        }

        #endregion

        #region Tracing

        /// <summary>
        /// Writes a message of the communication to the trace. The audit trail is not written.
        /// </summary>
        public static void DebugLog(ICommunicationContext context, string format, params object[] args)
        {
            DebugTrace(format, args);
        }

        /// <summary>
        /// Writes a message of the device to the trace, after the device name. The audit trail
        /// is not written.
        /// </summary>
        public static void DebugLog(IDevice device, string format, params object[] args)
        {
            Trace.WriteLine(device.Name + ": " + Format(format, args));
        }

        /// <summary>
        /// Writes a message to the trace. Without arguments the text is written as it is, so it
        /// may contain braces.
        /// </summary>
        public static void DebugTrace(string format, params object[] args)
        {
            Trace.WriteLine(Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        #endregion
    }
}
