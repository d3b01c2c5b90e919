using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Helpers shared by the symbol groups: creating typed symbols on a device, building status
    /// commands, converting firmware bytes and set-property arguments, and keeping preflight
    /// state in the run context.
    /// </summary>
    public static class DriverHelper
    {
        /// <summary>
        /// Size of the set-serial-number strings, the same as the serial number read from
        /// firmware.
        /// </summary>
        private static readonly int s_SerialNumberSize = CommonConstants.SerialNumberSize;
        private static readonly string s_SetSerialNo = "SetSerialNo";
        private static readonly string s_SerialNoOnlyDirect = "The serial number can only be set by a direct command, not by a program.";

        #region Symbol creation

        /// <summary>
        /// Creates a read-only string property holding a fixed value.
        /// </summary>
        public static IStringProperty AddReadOnlyStringSymbol(IDDK ddk, IDevice device, string name, string helpText,
                                                              string value, int size, AuditLevel auditLevel)
        {
            IStringProperty property = device.CreateProperty(name, helpText, ddk.CreateString(size));
            property.Writeable = false;
            property.AuditLevel = auditLevel;
            property.Update(value);
            return property;
        }

        /// <summary>
        /// Creates an int type whose named values are the members of an enum, each with its
        /// numeric value. Only the named values can be set.
        /// </summary>
        public static ITypeInt CreateNamedValueIntType(IDDK ddk, Type enumType)
        {
            int[] values = Enum.GetValues(enumType).Cast<object>().Select(value => Convert.ToInt32(value, CultureInfo.InvariantCulture)).ToArray();
            ITypeInt type = ddk.CreateInt(values.Min(), values.Max());
            // Fields come in declaration order; an alias of an earlier value is left out.
            var added = new HashSet<int>();
            foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                int value = Convert.ToInt32(field.GetValue(null), CultureInfo.InvariantCulture);
                if (added.Add(value))
                {
                    type.AddNamedValue(field.Name, value);
                }
            }
            type.NamedValuesOnly = true;
            return type;
        }

        /// <summary>
        /// Creates an int type whose named values are the texts of a list, valued by their
        /// position (0, 1, ...). Only the named values can be set.
        /// </summary>
        public static ITypeInt CreateNamedValueIntType(IDDK ddk, IList<string> names)
        {
            ITypeInt type = ddk.CreateInt(0, names.Count - 1);
            for (int i = 0; i < names.Count; i++)
            {
                type.AddNamedValue(names[i], i);
            }
            type.NamedValuesOnly = true;
            return type;
        }

        /// <summary>
        /// Creates an int property with the members of an enum as named values.
        /// </summary>
        public static IIntProperty CreateNamedValueIntProperty(IDDK ddk, IDevice device, string name, string helpText, Type enumType)
        {
            return device.CreateProperty(name, helpText, CreateNamedValueIntType(ddk, enumType));
        }

        /// <summary>
        /// Creates an int property with the texts of a list as named values.
        /// </summary>
        public static IIntProperty CreateNamedValueIntProperty(IDDK ddk, IDevice device, string name, string helpText, IList<string> names)
        {
            return device.CreateProperty(name, helpText, CreateNamedValueIntType(ddk, names));
        }

        /// <summary>
        /// Creates an int property with the texts of a list as named values and a unit.
        /// </summary>
        public static IIntProperty CreateNamedValueIntProperty(IDDK ddk, IDevice device, string name, string helpText, IList<string> names, string unit)
        {
            ITypeInt type = CreateNamedValueIntType(ddk, names);
            type.Unit = unit;
            return device.CreateProperty(name, helpText, type);
        }

        /// <summary>
        /// Creates a double property ranging over the given values, each shown as a named value.
        /// </summary>
        /// <param name="legalValues">The values offered, for example the data collection rates.</param>
        /// <param name="digits">The digits of the type and of the value names.</param>
        /// <param name="unit">The unit of the type.</param>
        public static IDoubleProperty CreateLegalValuesDoubleProperty(IDDK ddk, IDevice device, string name, string helpText,
                                                                      double[] legalValues, int digits, string unit)
        {
            ITypeDouble type = ddk.CreateDouble(legalValues.Min(), legalValues.Max(), digits);
            type.Unit = unit;
            string format = "F" + digits.ToString(CultureInfo.InvariantCulture);
            foreach (double value in legalValues)
            {
                type.AddNamedValue(value.ToString(format, CultureInfo.InvariantCulture), value);
            }
            return device.CreateProperty(name, helpText, type);
        }

        /// <summary>
        /// Creates a read-only property telling whether a hardware part is installed (0 not
        /// installed, 1 installed). The help text is the HelpId resource of the same name.
        /// </summary>
        public static IIntProperty CreateHardwarePresenceProperty(IDevice device, string name, AuditLevel auditLevel)
        {
            return CreateHardwarePresenceProperty(device, name,
                                                  CommonResources.GetResource<string>(ResourcesType.HelpId, name), auditLevel);
        }

        /// <summary>
        /// Creates a read-only property telling whether a hardware part is installed (0 not
        /// installed, 1 installed).
        /// </summary>
        public static IIntProperty CreateHardwarePresenceProperty(IDevice device, string name, string helpText, AuditLevel auditLevel)
        {
            IIntProperty property = device.CreateBooleanProperty(name, helpText,
                                                                 CommonConstants.InstallState.Not_Installed.ToString(),
                                                                 CommonConstants.InstallState.Installed.ToString());
            property.Writeable = false;
            property.AuditLevel = auditLevel;
            return property;
        }

        /// <summary>
        /// Creates the writeable service property that sends a new serial number to the module,
        /// named SetSerialNo.
        /// </summary>
        public static IStringProperty CreateSetSerialNumberProperty(IDDK ddk, IDevice device)
        {
            return CreateSetSerialNumberProperty(ddk, device, s_SetSerialNo, Properties.HelpId.InternalUsed);
        }

        /// <summary>
        /// Creates a writeable service property that sends a new serial number to the module.
        /// </summary>
        public static IStringProperty CreateSetSerialNumberProperty(IDDK ddk, IDevice device, string name, string helpText)
        {
            IStringProperty property = device.CreateProperty(name, helpText, ddk.CreateString(s_SerialNumberSize));
            property.Writeable = true;
            property.AuditLevel = AuditLevel.Service;
            return property;
        }

        #endregion

        #region Commands and conversions

        /// <summary>
        /// Creates the status command that reads a property from the firmware through its getter
        /// and updates the property with the converter of the command data. A null reply (for a
        /// NotAvailable getter) leaves the property unchanged.
        /// </summary>
        public static Command CreateUpdateCommand(IProperty property, FirmwareCommandData commandData)
        {
            IPropertyConverter converter = commandData.PropertyConverter;
            return new Command(commandData.Getter, converter.FirmwareTransmitSize, data =>
            {
                if (data != null)
                {
                    converter.TryUpdatePropertyFromBytes(property, data);
                }
            });
        }

        /// <summary>
        /// Reads a firmware string of the given size through the getter and shows it in the
        /// property.
        /// </summary>
        public static void UpdateFirmwareStringProperty(ICommunication communication, ushort getter, IStringProperty property, int size)
        {
            var converter = new FirmwareStringPropertyConverter(size);
            communication.Execute(new Command(getter, size, data =>
            {
                if (data != null)
                {
                    converter.TryUpdatePropertyFromBytes(property, data);
                }
            }));
        }

        /// <summary>
        /// Gets the number of bytes a value of T takes on the wire: the size of a converted
        /// default value for fixed-size types, or the Size of a new transmittable object.
        /// </summary>
        /// <exception cref="InvalidOperationException">T has no fixed transmit size.</exception>
        public static int GetTransmitSize<T>()
        {
            byte[] bytes;
            if (typeof(T).IsValueType && ByteConverterHelper.TryConvertToBytes(default(T), out bytes))
            {
                return bytes.Length;
            }

            if (typeof(ITransmittable).IsAssignableFrom(typeof(T)))
            {
                return ((ITransmittable)Activator.CreateInstance(typeof(T))).Size;
            }

            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No known transmit size for type {0}", typeof(T)));
        }

        /// <summary>
        /// Converts firmware bytes to a TFirmware value with its byte converter, then to TValue.
        /// </summary>
        /// <example>ConvertValue&lt;byte, int&gt;(new byte[] { 3 }) returns 3.</example>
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
        /// Converts the new value of a set-property event to the firmware bytes of T.
        /// </summary>
        /// <exception cref="InvalidOperationException">The value cannot be converted.</exception>
        public static byte[] GetBytesFromProperty<T>(SetPropertyEventArgs args)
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
        public static T GetNewValue<T>(SetPropertyEventArgs args)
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
        public static void SimplyUpdateProperty(SetPropertyEventArgs args)
        {
            var intArgs = args as SetIntPropertyEventArgs;
            if (intArgs != null)
            {
                ((IIntProperty)args.Property).Update(intArgs.NewValue);
                return;
            }

            var doubleArgs = args as SetDoublePropertyEventArgs;
            if (doubleArgs != null)
            {
                ((IDoubleProperty)args.Property).Update(doubleArgs.NewValue);
                return;
            }

            var stringArgs = args as SetStringPropertyEventArgs;
            if (stringArgs != null)
            {
                ((IStringProperty)args.Property).Update(stringArgs.NewValue);
            }
        }

        /// <summary>
        /// Describes the failure of a sent command reported by a USB instrument. The caller
        /// (CommonV2 Communication) puts the command into its own message, so the text names only
        /// the error; an undefined code gives the unknown-error text with the number.
        /// </summary>
        public static string GetErrorMessage(ResponseError responseError)
        {
            if (Enum.IsDefined(typeof(ResponseError), responseError))
            {
                return responseError.ToString();
            }
            return string.Format(CultureInfo.CurrentCulture, Properties.Error.UnknownError, (int)responseError);
        }

        /// <summary>
        /// Parses a config text as a boolean; anything but "true" (any case) is false.
        /// </summary>
        public static bool IsTrue(string value)
        {
            return SharedHelper.IsTrue(value);
        }

        /// <summary>
        /// Averages the values after dropping the lowest and the highest one. With fewer than
        /// three values all are averaged. Example: 1, 2, 3, 10 gives (2 + 3) / 2 = 2.5.
        /// </summary>
        public static double OlympicAverage(List<double> values)
        {
            List<double> sorted = values.OrderBy(value => value).ToList();
            if (sorted.Count > 2)
            {
                sorted.RemoveAt(sorted.Count - 1);
                sorted.RemoveAt(0);
            }
            return sorted.Average();
        }

        #endregion

        #region Preflight

        /// <summary>
        /// Gets the preflight data shared by all modules of the run, creating it on first use.
        /// The V2 type is created so that V1 and V2 modules can share one object. Null if the run
        /// context holds other data.
        /// </summary>
        private static PreflightSharedParameters GetPreflightSharedParameters(IRunContext runContext)
        {
            if (runContext.CustomData == null)
            {
                runContext.CustomData = new PreflightSharedParametersV2();
            }
            return runContext.CustomData as PreflightSharedParameters;
        }

        /// <summary>
        /// Gets the cell control recorded for a detector in this preflight, or null if none was
        /// recorded.
        /// </summary>
        public static int? GetPreflightCellControl(IRunContext runContext, ConfigNode detectorNode)
        {
            var sharedParameters = runContext.CustomData as PreflightSharedParameters;
            int? cellControl;
            if (sharedParameters != null && sharedParameters.CellControls.TryGetValue(detectorNode, out cellControl))
            {
                return cellControl;
            }
            return null;
        }

        /// <summary>
        /// Records the cell control a detector will have at this point of the preflight.
        /// </summary>
        public static void SetPreflightCellControl(IRunContext runContext, ConfigNode detectorNode, int? cellControl)
        {
            var sharedParameters = GetPreflightSharedParameters(runContext);
            if (sharedParameters != null)
            {
                sharedParameters.CellControls[detectorNode] = cellControl;
            }
        }

        /// <summary>
        /// Records the current flow of the linked pump as the preflight flow. Does nothing
        /// without a linked pump.
        /// </summary>
        public static void SetPumpFlowPortPreflightFlow(IPumpFlowPort_User pumpFlowPortUser, IRunContext runContext)
        {
            if (pumpFlowPortUser != null)
            {
                SetPumpFlowPortPreflightFlow(pumpFlowPortUser, runContext, pumpFlowPortUser.GetFlowRate());
            }
        }

        /// <summary>
        /// Records the flow that the linked pump will have at this point of the preflight.
        /// </summary>
        public static void SetPumpFlowPortPreflightFlow(IPumpFlowPort_User pumpFlowPortUser, IRunContext runContext, float flowRate)
        {
            var sharedParameters = GetPreflightSharedParameters(runContext);
            if (sharedParameters != null)
            {
                sharedParameters.Flow = flowRate;
            }
        }

        /// <summary>
        /// Tells whether the pump delivers flow at this point of the preflight: a virtual pump
        /// always does; otherwise the shared flow must be above zero and the shared pump mode,
        /// if recorded, must be 1 (flow).
        /// </summary>
        public static bool PreflightPumpOn(IRunContext runContext, bool virtualPump)
        {
            if (virtualPump)
            {
                return true;
            }

            var sharedParameters = runContext.CustomData as PreflightSharedParameters;
            return sharedParameters != null && sharedParameters.Flow > 0 &&
                   (sharedParameters.Mode == null || sharedParameters.Mode == 1);
        }

        /// <summary>
        /// Checks a set-serial-number in a preflight: it is allowed only as a direct command, so
        /// a program that sets it gets an error.
        /// </summary>
        public static void PreflightSetSerialNo(IDevice device, SetPropertyEventArgs args)
        {
            if (!args.RunContext.IsManual)
            {
                device.AuditMessage(AuditLevel.Error, s_SerialNoOnlyDirect);
            }
        }

        #endregion
    }
}
