/*
 * Builds one analog output device under an owner device. Each firmware command type in the
 * supplied command table becomes a command or property, and the SymbolsData map links each of
 * these to its firmware setter and getter. User writes go through OnSetProperty or OnCommand and
 * are sent as one-way commands. CreateStatusCommands turns the same map into poll commands that
 * refresh the properties. The Range value is scaled by RangeFactor in both directions. Each
 * created symbol's command codes are also registered with a nested Emulator, which keeps the last
 * value written to each.
 */
using CmHelpers;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
	#region Helper class

	/// <summary>
	/// Constructor arguments for AnalogOut. Min, Max, Digits and Unit shape the Range property, and
	/// RangeDefaultValue is its first displayed value. The keys of CommandsData decide which
	/// symbols are created, and RangeFactor converts between displayed and firmware Range values.
	/// </summary>
	public class AnalogOutParams
	{
		internal string Name { get; set; }

        internal double Min { get; set; }

        internal double Max { get; set; }

        internal double RangeDefaultValue { get; set; }

        internal int Digits { get; set; }

        internal string Unit { get; set; }

        internal IDictionary<AnalogOutCommandType, FirmwareCommandData> CommandsData { get; set; }

        internal Int16[] DetectorSource { get; set; }

        /// <summary>
        /// Publicly settable, and AnalogOut.RangeFactor reads and writes this same property, so a
        /// change applies to later Range writes and polls.
        /// </summary>
        public double RangeFactor { get; set; }

        public AnalogOutParams(string name, double min, double max, double defaultValue, int digits, string unit, IDictionary<AnalogOutCommandType, FirmwareCommandData> commandData, Int16[] detectorSource, double rangeFactor = 1.0)
		{
			Name = name;
			Min = min;
			Max = max;
			RangeDefaultValue = defaultValue;
			Digits = digits;
			Unit = unit;
			CommandsData = commandData;
			DetectorSource = detectorSource;
			RangeFactor = rangeFactor;
		}
    }
	#endregion

	public class AnalogOut : ConnectableSymbolGroup
	{
		#region Private fields

        /// <summary>
        /// Option texts for the named-value properties. Polarity and Calibration start at value 0,
        /// and Full_Scale starts at value 1.
        /// </summary>
        readonly static List<string> s_PolarityOptions = new List<string> { "Negative", "Positive" };
        readonly static List<string> s_CalibrationOptions = new List<string> { "Normal", "Zero", "FullScale" };
        readonly static List<string> s_FullScaleOptions = new List<string> { "1", "0.1", "0.01" };

        /// <summary>
        /// Filled by CreateProperties and created on first use through SymbolsData. Its keys are
        /// the only symbols that the handlers and the status polling act on.
        /// </summary>
        IDictionary<ISymbol, FirmwareCommandData> m_SymbolsCommandData;
		IDictionary<AnalogOutCommandType, FirmwareCommandData> m_CommandsData;
		Emulator m_Emulator;
		#endregion

		public IDevice Device { get; set; }

        private AnalogOutParams Parameters { get; set; }

        private IIntProperty PolarityProperty { get; set; }

        private IIntProperty OffsetProperty { get; set; }

        private IIntProperty CalibrationProperty { get; set; }

        private IIntProperty FullScaleProperty { get; set; }

        private IDoubleProperty RangeProperty { get; set; }

		private ICommand MarkCommand { get; set; }

        public double RangeFactor
        {
            get => Parameters.RangeFactor;
            set => Parameters.RangeFactor = value;
        }

		/// <summary>
		/// Initialised from the parameters' DetectorSource, but SetAnalogOutSource sends only
		/// element 0.
		/// </summary>
		public Int16[] AnalogOutSource { get; set; }

        public IDictionary<AnalogOutCommandType, FirmwareCommandData> CommandsData => m_CommandsData;

        private IDictionary<ISymbol, FirmwareCommandData> SymbolsData
		{
			get
			{
				if (m_SymbolsCommandData == null)
				{
					m_SymbolsCommandData = new Dictionary<ISymbol, FirmwareCommandData>();
				}
				return m_SymbolsCommandData;
			}
		}

		/// <summary>
		/// Parameters must be assigned before the Emulator is built and before CreateProperties
		/// runs, because both read RangeFactor and the range settings from it.
		/// </summary>
		public AnalogOut(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, AnalogOutParams parameters)
		{
            Device = ddk.CreateDevice(parameters.Name, HelpId.AnalogOut);
            Device.SetOwner(owner);

            Parameters = parameters;

            CommunicationProvider = communicationProvider;
			m_CommandsData = parameters.CommandsData;
			AnalogOutSource = parameters.DetectorSource;

			// The emulator stores the firmware-side Range value, so the default is divided by the
			// factor. For example, a default of 100 with RangeFactor 10 starts the emulator at 10.
			m_Emulator = new Emulator((float)(Parameters.RangeDefaultValue / Parameters.RangeFactor));
            CreateProperties(ddk);
		}

		/// <summary>
		/// Each block runs only when its command type is a key in CommandsData. A device whose
		/// table lacks a type simply has no symbol for it, and the handlers then ignore it.
		/// </summary>
		private void CreateProperties(IDDK ddk)
		{
			#region MarkCommand

			if (CommandsData.ContainsKey(AnalogOutCommandType.Mark))
			{
				#region Mark

				MarkCommand = Device.CreateCommand(AnalogOutCommandType.Mark.ToString(), HelpId.RecorderMark);
                MarkCommand.AuditLevel = AuditLevel.Method;
				SymbolsData[MarkCommand] = CommandsData[AnalogOutCommandType.Mark];
				MarkCommand.OnCommand += OnCommand;

                // Mark is a command with no value, so only its setter is given an emulator
                // response.
                EmulatorHelper.Add(SymbolsData[MarkCommand].Setter, m_Emulator.Mark);

				#endregion
			}
			#endregion

			#region PolarityProperty
			if (CommandsData.ContainsKey(AnalogOutCommandType.Polarity))
			{
				#region Polarity
				var namedValueInt = DriverHelper.CreateNamedValueIntProperty(ddk, Device, AnalogOutCommandType.Polarity.ToString(), HelpId.AnOutPolarity, s_PolarityOptions);
                namedValueInt.Writeable = true;
                namedValueInt.AuditLevel = AuditLevel.EmbeddedData;
                namedValueInt.Update(0);
				PolarityProperty = namedValueInt;
				SymbolsData[PolarityProperty] = CommandsData[AnalogOutCommandType.Polarity];
				PolarityProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[PolarityProperty], m_Emulator.GetPolarity, m_Emulator.SetPolarity);
                #endregion
			}
			#endregion

			#region OffsetProperty
			// Offset is an integer percentage from 0 to 100 and starts at 0.
			if (CommandsData.ContainsKey(AnalogOutCommandType.Offset_Level))
			{
				#region Offset

				var rangeType = ddk.CreateInt(0, 100);
                rangeType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.PhysUnit_Percent);
				OffsetProperty= Device.CreateProperty(AnalogOutCommandType.Offset_Level.ToString(), HelpId.AnOutOffset, rangeType);
                OffsetProperty.Writeable = true;
                OffsetProperty.AuditLevel = AuditLevel.EmbeddedData;
                OffsetProperty.Update(0);
				SymbolsData[OffsetProperty] = CommandsData[AnalogOutCommandType.Offset_Level];
				OffsetProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[OffsetProperty], m_Emulator.GetOffset, m_Emulator.SetOffset);
                #endregion
			}
			#endregion

			#region CalibrationProperty
			if (CommandsData.ContainsKey(AnalogOutCommandType.Recorder_Calibration))
			{
				#region Calibration

				var namedValueInt = DriverHelper.CreateNamedValueIntProperty(ddk, Device, AnalogOutCommandType.Recorder_Calibration.ToString(), HelpId.RecorderCalibration, s_CalibrationOptions);
                namedValueInt.Writeable = true;
                namedValueInt.AuditLevel = AuditLevel.EmbeddedData;
                namedValueInt.Update(0);
				CalibrationProperty = namedValueInt;
				SymbolsData[CalibrationProperty] = CommandsData[AnalogOutCommandType.Recorder_Calibration];
				CalibrationProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[CalibrationProperty], m_Emulator.GetCalibration, m_Emulator.SetCalibration);
				#endregion
			}
			#endregion

			#region FullScaleProperty
			if (CommandsData.ContainsKey(AnalogOutCommandType.Full_Scale))
			{
				#region Fullscale

				// A Full_Scale entry whose setter is NotAvailable gets a read-only property
				// instead of a writable choice list.
				if (CommandsData[AnalogOutCommandType.Full_Scale].Setter != CommonConstants.NotAvailable)
				{
					var namedValueInt = DriverHelper.CreateNamedValueIntProperty(ddk, Device, AnalogOutCommandType.Full_Scale.ToString(), HelpId.FullScale, s_FullScaleOptions, UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.PhysUnit_Volt));
                    namedValueInt.Writeable = true;
					namedValueInt.OnSetProperty += OnSetProperty;
                    FullScaleProperty = namedValueInt;
					SymbolsData[FullScaleProperty] = CommandsData[AnalogOutCommandType.Full_Scale];

                    EmulatorHelper.Add(SymbolsData[FullScaleProperty].Setter, m_Emulator.SetVoltage);
                }
				else
				{
					// The type's range is 1 to 1, so 1 V is the only value the property can show.
					// No write handler is attached.
					ITypeInt rangeType = ddk.CreateInt(1, 1);
                    rangeType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.PhysUnit_Volt);
					FullScaleProperty = Device.CreateProperty(AnalogOutCommandType.Full_Scale.ToString(), HelpId.FullScale, rangeType);
					SymbolsData[FullScaleProperty] = CommandsData[AnalogOutCommandType.Full_Scale];
                }
                FullScaleProperty.AuditLevel = AuditLevel.EmbeddedData;
				FullScaleProperty.Update(1);

                // Registered in both branches, so the full-scale getter always answers even when
                // there is no setter.
                EmulatorHelper.Add(SymbolsData[FullScaleProperty].Getter, m_Emulator.GetVoltage);
				#endregion
			}
            #endregion

            #region Range
            if (CommandsData.ContainsKey(AnalogOutCommandType.Recorder_Range))
            {
                // The property is in display units, and Min, Max and RangeDefaultValue are taken
                // as displayed values. The firmware value is the displayed value divided by
                // RangeFactor.
                ITypeDouble rangeType = ddk.CreateDouble(Parameters.Min, Parameters.Max, Parameters.Digits);
                rangeType.Unit = Parameters.Unit;
                RangeProperty = Device.CreateProperty(AnalogOutCommandType.Recorder_Range.ToString(), HelpId.RecorderRange, rangeType);
                RangeProperty.Writeable = true;
                RangeProperty.AuditLevel = AuditLevel.EmbeddedData;
                RangeProperty.Update(Parameters.RangeDefaultValue);
                SymbolsData[RangeProperty] = CommandsData[AnalogOutCommandType.Recorder_Range];
                RangeProperty.OnSetProperty += OnSetProperty;

                EmulatorHelper.Add(SymbolsData[RangeProperty], m_Emulator.GetRange, m_Emulator.SetRange);
            }
            #endregion

            // This line requires an AnalogOutSource entry in CommandsData. Unlike the blocks
            // above, it has no ContainsKey check, so the dictionary indexer throws if the entry is
            // missing.
            EmulatorHelper.Add(CommandsData[AnalogOutCommandType.AnalogOutSource].Setter, m_Emulator.SetAnalogOutSourc);
        }

		/// <summary>
		/// Writes to properties not in SymbolsData are ignored. Range is scaled and sent through
		/// SetRange. Every other property sends its setter code, the event arguments and the
		/// entry's PropertyConverter as a one-way command.
		/// </summary>
		protected void OnSetProperty(SetPropertyEventArgs arguments)
		{
			if (SymbolsData.ContainsKey(arguments.Property))
			{
				if (arguments.Property == RangeProperty)
				{
					var rangeArguments = arguments as SetDoublePropertyEventArgs;
                    // Skipping a zero factor prevents the division in SetRange. A Range write that
                    // does not carry double arguments is dropped.
                    if (rangeArguments != null && Parameters.RangeFactor != 0)
                    {
                        SetRange(rangeArguments.NewValue.Value);
                    }
                }
                else
                {
                    Communication.Execute(Command.CreateOneWayCommand(SymbolsData[arguments.Property].Setter, arguments, SymbolsData[arguments.Property].PropertyConverter));
                    // Full scale is not polled, so a write is shown here.
                    if (arguments.Property == FullScaleProperty)
                    {
                        DriverHelper.SimplyUpdateProperty(arguments);
                    }
                }
            }
		}

		/// <summary>
		/// Only commands registered in SymbolsData are sent. Mark sends just its setter code, with
		/// no value.
		/// </summary>
		protected virtual void OnCommand(CommandEventArgs arguments)
		{
			if (SymbolsData.ContainsKey(arguments.Command))
			{
				Communication.Execute(Command.CreateOneWayCommand(SymbolsData[arguments.Command].Setter));
			}
		}

		/// <summary>
		/// Builds one poll command for every property in SymbolsData except Full_Scale, which is
		/// never polled. Commands such as Mark are left out by the IProperty test.
		/// </summary>
		protected override IEnumerable<Command> CreateStatusCommands()
		{
			var commands = new List<Command>();
			foreach (var pair in SymbolsData)
			{
				if (pair.Key is IProperty && pair.Key != FullScaleProperty)
				{
					if (pair.Key == RangeProperty)
					{
                        // The firmware value is multiplied by RangeFactor before it is shown. For
                        // example, a reply of 5 with RangeFactor 10 displays 50. A null reply
                        // leaves the property unchanged.
                        commands.Add(new Command(SymbolsData[RangeProperty].Getter, 4, (x) =>
                        {
                            if (x != null)
                            {
                                float value = DriverHelper.ConvertValue<float, float>(x);
                                RangeProperty.Update(value * Parameters.RangeFactor);
                            }
                        }));
                    }
					else
					{
						commands.Add(DriverHelper.CreateUpdateCommand(pair.Key as IProperty, pair.Value));
					}
				}
			}
			return commands;
		}

		/// <summary>
		/// Sends only the first element of AnalogOutSource. An empty or null array throws here.
		/// </summary>
		public void SetAnalogOutSource()
		{
            Communication.Execute(Command.CreateOneWayCommand(CommandsData[AnalogOutCommandType.AnalogOutSource].Setter, AnalogOutSource[0]));
        }

        /// <summary>
        /// Does nothing when no Range property was created. This method is reached only through
        /// OnSetProperty, which has already rejected a zero factor.
        /// </summary>
        private void SetRange(double value)
        {
            if (SymbolsData.ContainsKey(RangeProperty))
            {
                // Divides by the factor and narrows the result to float. For example, 50 with
                // RangeFactor 10 sends 5.0.
                Communication.Execute(Command.CreateOneWayCommand(SymbolsData[RangeProperty].Setter, (float)(value / Parameters.RangeFactor)));
            }
        }

        class Emulator
        {
            private Int16 m_AnalogOutSource;
            private Int16 m_Polarity;
            private Int16 m_Offset;
            private Int16 m_Calibration;
            private Int16 m_FullScaleVoltage;
            private float m_Range;

            public Emulator(float defaultRange)
            {
                m_Range = defaultRange;
            }

            public byte[] SetAnalogOutSourc(byte[] data)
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

            public byte[] GetVoltage(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FullScaleVoltage);
            }

            public byte[] SetVoltage(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FullScaleVoltage);
            }

            public byte[] GetRange(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Range);
            }

            public byte[] SetRange(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_Range);
            }
        }
    }
}
