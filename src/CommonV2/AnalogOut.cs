/*
 * Presents one analog output as its own device under the owner. Its mark command and its polarity,
 * offset, calibration and range properties are each created only when the supplied command data
 * holds that command type, and each created symbol is mapped in SymbolsData to its command data.
 * User writes and commands are queued to Communication through DriverHelper, and status commands
 * read the mapped properties back. Range values are scaled by RangeFactor: the displayed value is
 * the firmware value times the factor. A private Emulator keeps per-setting state and answers the
 * get and set requests registered with EmulatorHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    public class AnalogOut : ConnectableSymbolGroup
    {
        public IDevice Device { get; set; }
        /// <summary>
        /// Stored in Parameters rather than here, so the status read-back, SetRange and the
        /// emulator's start value all use the same factor.
        /// </summary>
        public double RangeFactor
        {
            get { return Parameters.RangeFactor; }
            set { Parameters.RangeFactor = value; }
        }
        /// <summary>
        /// SetAnalogOutSource sends only the element at index 0.
        /// </summary>
        public short[] AnalogOutSource { get; set; }
        public IDictionary<AnalogOutCommandType, CommandData> CommandsData
        {
            get { return m_CommandsData; }
        }

        private static readonly List<string> s_PolarityOptions = new List<string> { "Negative", "Positive" };
        private static readonly List<string> s_CalibrationOptions = new List<string> { "Normal", "Zero", "FullScale" };

        private readonly IDictionary<AnalogOutCommandType, CommandData> m_CommandsData;
        private readonly Emulator m_Emulator;

        private AnalogOutParams Parameters { get; set; }

        private IIntProperty PolarityProperty { get; set; }
        private IIntProperty OffsetProperty { get; set; }
        private IIntProperty CalibrationProperty { get; set; }

        private IIntProperty FullScaleProperty { get; set; }
        private IDoubleProperty RangeProperty { get; set; }

        private ICommand MarkCommand { get; set; }

        public AnalogOut(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, AnalogOutParams parameters)
        {
            Device = ddk.CreateDevice(parameters.Name, HelpId.AnalogOut);
            Device.SetOwner(owner);

            Parameters = parameters;
            CommunicationProvider = communicationProvider;
            m_CommandsData = parameters.CommandsData;
            AnalogOutSource = parameters.DetectorSource;

            // The emulator stores range in firmware units. For example, a default of 10 with a
            // factor of 1000 starts it at 0.01, which status polling multiplies back to 10.
            m_Emulator = new Emulator((float) (Parameters.RangeDefaultValue/Parameters.RangeFactor));
            CreateProperties(ddk);
        }
        private void CreateProperties(IDDK ddk)
        {
            // When a type is absent its property stays null. No symbol is mapped for it, and the
            // comparisons in OnSetProperty and CreateStatusCommands never match it.
            if (CommandsData.ContainsKey(AnalogOutCommandType.Mark))
            {
                MarkCommand = Device.CreateCommand(AnalogOutCommandType.Mark.ToString(), HelpId.RecorderMark);
                MarkCommand.AuditLevel = AuditLevel.ExtendedCommand;
                SymbolsData[MarkCommand] = CommandsData[AnalogOutCommandType.Mark];
                MarkCommand.OnCommand += OnCommand;

                // Mark has only a setter, so the emulator gets a single handler that acknowledges
                // the command without storing state.
                EmulatorHelper.Add(SymbolsData[MarkCommand].Setter(), m_Emulator.Mark);
            }

            if (CommandsData.ContainsKey(AnalogOutCommandType.Polarity))
            {
                PolarityProperty = Common.DriverHelper.CreateNamedValueIntProperty(ddk, Device, AnalogOutCommandType.Polarity.ToString(), HelpId.AnOutPolarity, s_PolarityOptions);
                PolarityProperty.Writeable = true;
                PolarityProperty.AuditLevel = AuditLevel.ExtendedAnalysis;
                // Gives the property a value before the first status poll replaces it with the
                // firmware reading.
                PolarityProperty.Update(0);
                SymbolsData[PolarityProperty] = CommandsData[AnalogOutCommandType.Polarity];
                PolarityProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[PolarityProperty].CommandInfos, m_Emulator.GetPolarity, m_Emulator.SetPolarity);
            }

            if (CommandsData.ContainsKey(AnalogOutCommandType.Offset_Level))
            {
                // Offset is limited to whole percentages from 0 to 100.
                var typeInt = ddk.CreateInt(0, 100);
                typeInt.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.PhysUnitPercent);
                OffsetProperty = Device.CreateProperty(AnalogOutCommandType.Offset_Level.ToString(), HelpId.AnOutOffset, typeInt);
                OffsetProperty.Writeable = true;
                OffsetProperty.AuditLevel = AuditLevel.ExtendedAnalysis;
                OffsetProperty.Update(0);
                SymbolsData[OffsetProperty] = CommandsData[AnalogOutCommandType.Offset_Level];
                OffsetProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[OffsetProperty].CommandInfos, m_Emulator.GetOffset, m_Emulator.SetOffset);
            }

            if (CommandsData.ContainsKey(AnalogOutCommandType.Recorder_Calibration))
            {
                CalibrationProperty = Common.DriverHelper.CreateNamedValueIntProperty(ddk, Device, AnalogOutCommandType.Recorder_Calibration.ToString(), HelpId.RecorderCalibration, s_CalibrationOptions);
                CalibrationProperty.Writeable = true;
                CalibrationProperty.AuditLevel = AuditLevel.ExtendedAnalysis;
                CalibrationProperty.Update(0);
                SymbolsData[CalibrationProperty] = CommandsData[AnalogOutCommandType.Recorder_Calibration];
                CalibrationProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[CalibrationProperty].CommandInfos, m_Emulator.GetCalibration, m_Emulator.SetCalibration);
            }

            if (CommandsData.ContainsKey(AnalogOutCommandType.Recorder_Range))
            {
                // Bounds, digits and unit come from Parameters and are in displayed units, so the
                // firmware limits are these values divided by RangeFactor.
                var typeDouble = ddk.CreateDouble(Parameters.Min, Parameters.Max, Parameters.Digits);
                typeDouble.Unit = Parameters.Unit;
                RangeProperty = Device.CreateProperty(AnalogOutCommandType.Recorder_Range.ToString(), HelpId.RecorderRange, typeDouble);
                RangeProperty.Writeable = true;
                RangeProperty.AuditLevel = AuditLevel.ExtendedAnalysis;
                RangeProperty.Update(Parameters.RangeDefaultValue);
                SymbolsData[RangeProperty] = CommandsData[AnalogOutCommandType.Recorder_Range];
                RangeProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[RangeProperty].CommandInfos, m_Emulator.GetRange, m_Emulator.SetRange);
            }

            // This runs whatever types are present, so the command data must contain
            // AnalogOutSource or the indexer throws KeyNotFoundException.
            EmulatorHelper.Add(CommandsData[AnalogOutCommandType.AnalogOutSource].Setter(), m_Emulator.SetAnalogOutSource);
        }
        protected void OnSetProperty(SetPropertyEventArgs arguments)
        {
            // Ignores properties that have no command data mapped.
            if (!SymbolsData.ContainsKey(arguments.Property)) return;
            // Range writes are scaled before sending, and every other mapped property is forwarded
            // unchanged with its event arguments.
            if (arguments.Property == RangeProperty)
            {
                var rangeArguments = arguments as SetDoublePropertyEventArgs;
                // The factor must be larger than the smallest step that Parameters.Digits allows,
                // because SetRange divides by it. Otherwise, or when the arguments are not double
                // arguments, the write is not sent.
                if (rangeArguments != null && Parameters != null
                    && Math.Abs(Parameters.RangeFactor) > SharedHelper.GetEpsilonFromDigits(Parameters.Digits))
                {
                    SetRange(rangeArguments.NewValue.GetValueOrDefault());
                    return;
                }
            }
            else
                DriverHelper.AddCommand(Communication, SymbolsData[arguments.Property], arguments);
        }
        protected virtual void OnCommand(CommandEventArgs arguments)
        {
            if (!SymbolsData.ContainsKey(arguments.Command)) return;
            // Mark carries no value, so only the setter with no argument is queued.
            DriverHelper.AddCommand(Communication, SymbolsData[arguments.Command].Setter());
        }

        /// <summary>
        /// Builds one read-back command per mapped property. The range property gets its own
        /// scaling callback, and every other property uses the generic update command.
        /// </summary>
        protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
        {
            var commands = new List<IFirmwareCommand>();
            foreach (var item in SymbolsData)
            {
                var property = item.Key as IProperty;
                // Commands are not properties and are skipped, and FullScaleProperty is left out
                // of polling.
                if (property != null && property != FullScaleProperty)
                {
                    if (item.Key == RangeProperty)
                    {
                        commands.Add(new FirmwareCommand(SymbolsData[RangeProperty].Getter(), x =>
                        {
                            if (x != null)
                            {
                                // Converts the reply to a float before scaling: a reply of 0.01
                                // with a factor of 1000 updates the property to 10. A null reply
                                // leaves the shown value unchanged.
                                RangeProperty.Update(DriverHelper.ConvertValue<float, float>(x)*Parameters.RangeFactor);
                            }
                        }));
                    }
                    else
                    {
                        commands.Add(DriverHelper.CreateUpdateCommand(property, Device, item.Value));
                    }
                }
            }

            return commands;
        }

        public void SetAnalogOutSource()
        {
            // Throws if AnalogOutSource is null or empty, because index 0 is read unconditionally.
            DriverHelper.AddCommand(Communication, CommandsData[AnalogOutCommandType.AnalogOutSource].Setter(), AnalogOutSource[0]);
        }
        private void SetRange(double value)
        {
            // Sends the value in firmware units: 10 with a factor of 1000 goes out as 0.01f.
            // Nothing is sent when no range command was created.
            if (SymbolsData.ContainsKey(RangeProperty))
                DriverHelper.AddCommand(Communication, SymbolsData[RangeProperty].CommandInfos.Setter(), (float) (value/Parameters.RangeFactor));
        }

        /// <summary>
        /// Simulates the firmware side. Each setting is a field that set requests store and get
        /// requests report.
        /// </summary>
        private class Emulator
        {
            public Emulator(float defaultRange)
            {
                m_Range = defaultRange;
            }

            public byte[] SetAnalogOutSource(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_AnalogOutSource);
            }
            public byte[] Mark(byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }
            public byte[] GetPolarity(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Polarity);
            }
            public byte[] SetPolarity(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_Polarity);
            }
            public byte[] GetOffset(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Offset);
            }
            public byte[] SetOffset(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_Offset);
            }
            public byte[] GetCalibration(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Calibration);
            }
            public byte[] SetCalibration(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_Calibration);
            }
            public byte[] GetRange(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Range);
            }
            public byte[] SetRange(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_Range);
            }

            /// <summary>
            /// Apart from range, all settings are held as shorts.
            /// </summary>
            private short m_AnalogOutSource;
            private short m_Polarity;
            private short m_Offset;
            private short m_Calibration;
            private float m_Range;
        }
    }
}
