using System;
using System.Collections.Generic;

using CmHelpers;
using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	/// <summary>
	/// Create a Temperature Device
	/// </summary>
	public class TemperatureDevice : ConnectableSymbolGroup
	{
		/// <summary>
		/// Parameters used to define the settings of the device
		/// </summary>
		private TemperatureParameters Parameters
		{
			get;
			set;
		}

		/// <summary>
		/// The mode property
		/// </summary>
		private IIntProperty ModeProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The TemperatureSet property
		/// </summary>
		private IDoubleProperty TemperatureSetProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The TemperatureActual property
		/// </summary>
		private IDoubleProperty TemperatureActualProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The TemperatureDisplay property
		/// </summary>
		private IDoubleProperty TemperatureDisplayProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The BlowerLowSpeedLimit property
		/// </summary>
		private IDoubleProperty BlowerLowSpeedLimitProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The BlowerControlMode property
		/// </summary>
		private IIntProperty BlowerControlModeProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The BlowerControlValue property
		/// </summary>
		private IIntProperty BlowerControlValueProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The TemperatureStatus property
		/// </summary>
		private IIntProperty TemperatureStatusProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The TemperatureState property
		/// </summary>
		private IIntProperty TemperatureStateProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The SerialNo property
		/// </summary>
		private IStringProperty SerialNoProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The SetSerialNo property
		/// </summary>
		private IStringProperty SetSerialNoProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The only legal control frequency values. The property rejects anything else.
		/// </summary>
		private static readonly int[] s_ControlFrequencyArray = { 10, 20, 30, 40, 50, 60, 80, 100, 140, 180, 200, 240, 300, 360, 400, 500, 600 };
		private static readonly short s_DefaultControlFrequency = 60;
		/// <summary>
		/// Blower low speed limit range 102 to 255, with one decimal digit. It defaults to the
		/// minimum.
		/// </summary>
		private static readonly double s_LowSpeedLimitMin = 102;
		private static readonly double s_LowSpeedLimitMax = 255;
		private static readonly double s_LowSpeedLimitDefault = s_LowSpeedLimitMin;
		private static readonly string s_LowSpeedLimit = "LowSpeedLimit";
		private static readonly int s_LowSpeedLimitDigits = 1;

		private static readonly string s_BlowerControlMode = "BlowerControlMode";
		private static readonly string s_BlowerControlValue = "BlowerControlValue";
		/// <summary>
		/// Blower control value range 0 to 255, with a default of 5.
		/// </summary>
		private static readonly short s_BlowerControlValueMin = 0;
		private static readonly short s_BlowerControlValueMax = 255;
		private static readonly short s_BlowerControlValueDefault = 5;
		/// <summary>
		/// Margin in degrees within which the displayed status is forced to Idle. It does not
		/// depend on the ready delta.
		/// </summary>
		private static readonly double s_TemperatureMargin = 0.2;

		/// <summary>
		/// A class to represent the blower control mode.
		/// </summary>
		public enum BlowerControlMode
		{
			Auto = 0,
			High = 1,
			Low = 2
		}

		/// <summary>
		/// The door switch sensor. Unmonitored = 0, Monitored = 1
		/// </summary>
		private short DoorSwitchSensor
		{
			// Written only by the door switch poll. It stays 0 until the first answer, and while
			// it is 0 no door warning is issued.
			get;
			set;
		}

		/// <summary>
		/// The HeatsinkTemperature property
		/// </summary>
		private IDoubleProperty HeatsinkTemperatureProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The ReadyTempDelta property
		/// </summary>
		private IDoubleProperty ReadyTempDeltaProperty
		{
			get;
			set;
		}

		/// <summary>
		/// The last known temperature status value.
		/// </summary>
		private int TemperatureStatusValue
		{
			// Last status value polled from the firmware. It is published only while the mode is
			// On and the temperature is outside the margin.
			get;
			set;
		}

		/// <summary>
		/// A class to emulate real firmware's behavior.
		/// </summary>
		private readonly Emulator m_Emulator = new Emulator();

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="communicationProvider">Communication provider.</param>
		/// <param name="tempearatureParameters">Tempeature parameters.</param>
		public TemperatureDevice(ICommunicationProvider communicationProvider, TemperatureParameters tempearatureParameters)
		{
			// Only the parameters are checked for null. The emulator shares their command data and
			// precision with the device.
			if (tempearatureParameters == null)
			{
				throw new ArgumentNullException("tempearatureParameters");
			}
			Parameters = tempearatureParameters;
			CommunicationProvider = communicationProvider;
			SymbolsLevel = DDK.IC.CommonV2.SymbolsLevel.Default;

			m_Emulator.CommandsData = tempearatureParameters.CommandsData;
			m_Emulator.Digits = tempearatureParameters.Digits;
		}

		/// <summary>
		/// The SymbolsLevel is used to set the audit level of the symbols.
		/// </summary>
		public SymbolsLevel SymbolsLevel
		{
			get;
			set;
		}

		/// <summary>
		/// The device created by this group.
		/// </summary>
		public IDevice Device
		{
			get;
			private set;
		}

		/// <summary>
		/// Create a Temperature Device.
		/// </summary>
		/// <param name="ddk">DDK is used to create Chromeleon symbols.</param>
		/// <param name="owner">Owner specifies who owns this symbol. Owner could be an instrument or driver.</param>
		/// <param name="deviceName">DeviceName specifies the name of the new device.</param>
		/// <param name="deviceHelp">DeviceHelp specifies the help text of the new device.</param>
		public void Create(IDDK ddk, IDevice owner, string deviceName, string deviceHelp)
		{
			// Builds the device symbols. Each symbol is created only when Parameters.CommandsData
			// has its option, so any of the property fields can stay null and later code checks
			// them before use. Symbols put into SymbolsData are polled by CreateStatusCommands and
			// sent to the firmware by OnSetProperty; symbols left out of it are only set locally.
			if (ddk == null)
			{
				throw new ArgumentNullException("ddk");
			}

			if (string.IsNullOrEmpty(deviceName))
			{
				throw new ArgumentNullException("deviceName");
			}

			//Create Device
			Device = ddk.CreateDevice(deviceName, deviceHelp);
			Device.SetOwner(owner);

			IIntProperty property;
			CommandData commandData;

			// Mode
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.Mode))
			{
				ModeProperty = Device.CreateBooleanProperty(CommonStringId.Mode.ToString(), HelpId.TemperatureMode2, CommonStringId.Off.ToString(), CommonStringId.On.ToString());
				ModeProperty.Writeable = true;
				ModeProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);
				// Mode starts On, matching the emulator's initial mode.
				ModeProperty.Update((int)CommonConstants.On);
				ModeProperty.OnSetProperty += new SetPropertyEventHandler(OnSetProperty);
				ModeProperty.OnPreflightSetProperty += OnPreflightSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.Mode];
				SymbolsData[ModeProperty] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetMode, m_Emulator.SetMode);
			}

			// Set Point, Control Range
			ITypeDouble tc = ddk.CreateDouble(Parameters.Min, Parameters.Max, Parameters.Digits);
			// Setpoint, actual and display share this one type, so all three use the Min to Max
			// range and Digits precision in Celsius.
			tc.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Celsius);

			if (Parameters.CommandsData.ContainsKey(TemperatureOption.SetPoint))
			{
				TemperatureSetProperty = Device.CreateProperty(TemperatureSymbolData.TemperatureSet, HelpId.TemperatureSet, tc);
				TemperatureSetProperty.Writeable = true;
				TemperatureSetProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);
				TemperatureSetProperty.Update(Parameters.DefaultValue);
				TemperatureSetProperty.OnPreflightSetProperty += OnPreflightSetProperty;
				TemperatureSetProperty.OnSetProperty += OnSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.SetPoint];
				SymbolsData[TemperatureSetProperty] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetSetPoint, m_Emulator.SetSetPoint);
			}

			// Actual
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.Actual))
			{
				TemperatureActualProperty = Device.CreateProperty(TemperatureSymbolData.TemperatureActual, HelpId.TemperatureActual, tc);
				TemperatureActualProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);
				TemperatureActualProperty.Update(Parameters.DefaultValue);

				// The emulated actual value and setpoint start equal, so simulation begins Idle
				// and sends no unsolicited changes.
				m_Emulator.Actual = (float)Parameters.DefaultValue;
				m_Emulator.SetPoint = m_Emulator.Actual;

				commandData = Parameters.CommandsData[TemperatureOption.Actual];
				SymbolsData[TemperatureActualProperty] = commandData;

				EmulatorHelper.Add(commandData.Getter(), m_Emulator.GetActualTemperature);
				// Unsolicited simulated changes exist only when the actual temperature option is
				// configured.
				EmulatorHelper.Add(GetSimulatedChangesCommand.FirmwareCommandInfo, m_Emulator.GetSimulatedChanges);
			}

			// Display
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.Display))
			{
				TemperatureDisplayProperty = Device.CreateProperty(TemperatureSymbolData.TemperatureDisplay, HelpId.TemperatureDisplay, tc);
				TemperatureDisplayProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);
				TemperatureDisplayProperty.Update(Parameters.DefaultValue);

				commandData = Parameters.CommandsData[TemperatureOption.Display];
				SymbolsData[TemperatureDisplayProperty] = commandData;

				EmulatorHelper.Add(commandData.Getter(), m_Emulator.GetDisplayTemperature);
			}

			// Status
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.Status))
			{
				TemperatureStatusProperty = Common.DriverHelper.CreateNamedValueIntProperty(ddk, Device, CommonStringId.Status.ToString(), HelpId.TemperatureStatus, typeof(TemperatureStatus));
				TemperatureStatusProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);

				commandData = Parameters.CommandsData[TemperatureOption.Status];
				SymbolsData[TemperatureStatusProperty] = commandData;

				EmulatorHelper.Add(commandData.Getter(), m_Emulator.GetStatus);
			}

			// Control Value
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.ControlValue))
			{
				ITypeInt intType = ddk.CreateInt(TemperatureSymbolData.ControlValueMin, TemperatureSymbolData.ControlValueMax);
				property = Device.CreateProperty(TemperatureSymbolData.ControlValue, HelpId.ControlValue, intType);
				property.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);
				property.Update(1);

				commandData = Parameters.CommandsData[TemperatureOption.ControlValue];
				SymbolsData[property] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetControlValue, m_Emulator.SetControlValue);
			}

			// Serial Number
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.SerialNumber))
			{
				SerialNoProperty = Device.CreateStandardProperty(StandardPropertyID.SerialNumber, ddk.CreateString(CommonConstants.SerialNumberSize));
				SerialNoProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Expert);
				// Shows the simulation text until the first serial number poll replaces it.
				SerialNoProperty.Update(CommonStringId.Simulation.ToString());

				commandData = Parameters.CommandsData[TemperatureOption.SerialNumber];
				SymbolsData[SerialNoProperty] = commandData;

				EmulatorHelper.Add(commandData.Getter(), m_Emulator.GetSerialNo);
			}

			// Set Serial Number
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.SetSerialNumber))
			{
				SetSerialNoProperty = Common.DriverHelper.CreateSetSerialNumberProperty(ddk, Device);
				SetSerialNoProperty.OnSetProperty += OnSetProperty;
				SetSerialNoProperty.OnPreflightSetProperty += OnPreflightSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.SetSerialNumber];
				SymbolsData[SetSerialNoProperty] = commandData;

				EmulatorHelper.Add(commandData.Setter(), m_Emulator.SetSerialNo);
			}

			// Control Frequency
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.ControlFrequency))
			{
				property = DriverHelper.CreateLegalValuesIntProperty(ddk, Device, TemperatureSymbolData.ControlFrequency, HelpId.ControlFrequency, s_ControlFrequencyArray, string.Empty);
				property.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Expert);
				// The default must be one of the legal values in s_ControlFrequencyArray.
				property.Update(s_DefaultControlFrequency);
				property.OnSetProperty += OnSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.ControlFrequency];
				SymbolsData[property] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetControlFrequency, m_Emulator.SetControlFrequency);
			}

			// Manual Override
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.ManualOverride))
			{
				property = Common.DriverHelper.CreateNamedValueIntProperty(ddk, Device, TemperatureSymbolData.ManualOverride, HelpId.ManualOverride, typeof(CommonConstants.DisableEnableState));
				property.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Expert);
				property.Update((int)CommonConstants.DisableEnableState.Disable);
				property.OnSetProperty += OnSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.ManualOverride];
				SymbolsData[property] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetManualOverride, m_Emulator.SetManualOverride);
			}

			// Temperature Compartment Control Front Fan Control
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.TECFrontFanControl))
			{
				ITypeInt temperatureCompartmentFanControl = ddk.CreateInt(0, 255);
				property = Device.CreateProperty(TemperatureSymbolData.TECFrontFanControl, HelpId.TECFrontFanControl, temperatureCompartmentFanControl);
				property.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Expert);
				property.Update(0);

				commandData = Parameters.CommandsData[TemperatureOption.TECFrontFanControl];
				SymbolsData[property] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetFrontFanControl, m_Emulator.SetFrontFanControl);
			}

			// Temperature Compartment Control Rear Fan Control
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.TECRearFanControl))
			{
				ITypeInt temperatureCompartmentFanControl = ddk.CreateInt(0, 255);
				property = Device.CreateProperty(TemperatureSymbolData.TECRearFanControl, HelpId.TECRearFanControl, temperatureCompartmentFanControl);
				property.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Expert);
				property.Update(0);

				commandData = Parameters.CommandsData[TemperatureOption.TECRearFanControl];
				SymbolsData[property] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetRearFanControl, m_Emulator.SetRearFanControl);
			}

			// DoorSwitchSensor
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.DoorSwitchSensor))
			{
				// The door switch gets no symbol. It is polled separately in CreateStatusCommands
				// and stored in DoorSwitchSensor.
				EmulatorHelper.Add(Parameters.CommandsData[TemperatureOption.DoorSwitchSensor].Getter(), m_Emulator.GetDoorSwitchSensor);
			}

			// Temperature State
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.State))
			{
				// State is not added to SymbolsData, so it is never polled and is set only by
				// UpdateTemperatureData.
				TemperatureStateProperty = Common.DriverHelper.CreateNamedValueIntProperty(ddk, Device, TemperatureSymbolData.TemperatureState, HelpId.TemperatureState, typeof(ReadyState));
				TemperatureStateProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);
				TemperatureStateProperty.Update((int)ReadyState.Ready);
			}

			// ReadyTempDelta
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.ReadyDelta))
			{
				// Ranges from 0 to ReadyDeltaMax, plus a named None value that makes the device
				// always ready.
				ReadyTempDeltaProperty = DriverHelper.CreateNameRangeDoubleProperty(ddk, Device, TemperatureSymbolData.ReadyTempDelta,
					HelpId.ReadyTempDelta, CommonStringId.None.ToString(), 0, Parameters.ReadyDeltaMax, TemperatureSymbolData.ReadyTempDeltaDigits, UnitConversion.PhysUnitEnum.Celsius);
				ReadyTempDeltaProperty.Writeable = true;
				ReadyTempDeltaProperty.AuditLevel = DriverHelper.GetAuditLevel(SymbolsLevel, AuditLevel.Normal);
				ReadyTempDeltaProperty.Update(0);
				ReadyTempDeltaProperty.OnSetProperty += OnSetProperty;
				ReadyTempDeltaProperty.OnPreflightSetProperty += OnPreflightSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.ReadyDelta];
				SymbolsData[ReadyTempDeltaProperty] = commandData;
			}

			// Heat Sink Temperature(Water), Heat Sink Temperature(Recycled Water) and Heat Sink Temperature(Air)
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.HeatsinkTemperature))
			{
				ITypeDouble tcHeatSink = ddk.CreateDouble(0, TemperatureSymbolData.HeatsinkTemperatureMax, TemperatureSymbolData.HeatsinkTemperatureDigits);
				tcHeatSink.Unit = tc.Unit;
				HeatsinkTemperatureProperty = Device.CreateProperty(TemperatureSymbolData.HeatsinkTemperature, HelpId.HeatsinkTemperature, tcHeatSink);
				// Not added to SymbolsData, so it is not polled and not sent.
				HeatsinkTemperatureProperty.AuditLevel = AuditLevel.Service;
				HeatsinkTemperatureProperty.Update(0);
			}

			// BlowerLowSpeedLimit
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.BlowerLowSpeedLimit))
			{
				ITypeDouble typeDouble = ddk.CreateDouble(s_LowSpeedLimitMin, s_LowSpeedLimitMax, s_LowSpeedLimitDigits);
				BlowerLowSpeedLimitProperty = Device.CreateProperty(s_LowSpeedLimit, HelpId.TemperatureLowSpeedLimit, typeDouble);
				BlowerLowSpeedLimitProperty.Writeable = true;
				BlowerLowSpeedLimitProperty.AuditLevel = AuditLevel.Expert;
				BlowerLowSpeedLimitProperty.Update(s_LowSpeedLimitDefault);
				BlowerLowSpeedLimitProperty.OnSetProperty += OnSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.BlowerLowSpeedLimit];
				SymbolsData[BlowerLowSpeedLimitProperty] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetLowSpeedLimit, m_Emulator.SetLowSpeedLimit);
			}

			// BlowerControlMode
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.BlowerControlMode))
			{
				BlowerControlModeProperty = Common.DriverHelper.CreateNamedValueIntProperty(ddk, Device, s_BlowerControlMode, HelpId.TemperatureBlowerControlMode, typeof(BlowerControlMode));
				BlowerControlModeProperty.Writeable = true;
				BlowerControlModeProperty.AuditLevel = AuditLevel.Service;
				BlowerControlModeProperty.Update((int)BlowerControlMode.Auto);
				BlowerControlModeProperty.OnSetProperty += OnSetProperty;

				commandData = Parameters.CommandsData[TemperatureOption.BlowerControlMode];
				SymbolsData[BlowerControlModeProperty] = commandData;

				EmulatorHelper.Add(commandData.CommandInfos, m_Emulator.GetBlowerControlMode, m_Emulator.SetBlowerControlMode);
			}

			// BlowerControlValue
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.BlowerControlValue))
			{
				ITypeInt typeInt = ddk.CreateInt(s_BlowerControlValueMin, s_BlowerControlValueMax);
				BlowerControlValueProperty = Device.CreateProperty(s_BlowerControlValue, HelpId.TemperatureBlowerControlValue, typeInt);
				BlowerControlValueProperty.AuditLevel = AuditLevel.Service;
				BlowerControlValueProperty.Update(s_BlowerControlValueDefault);

				commandData = Parameters.CommandsData[TemperatureOption.BlowerControlValue];
				SymbolsData[BlowerControlValueProperty] = commandData;

				// Only a getter is registered and the symbol is not writeable, so this value is
				// read-only.
				EmulatorHelper.Add(commandData.CommandInfos.Getter(), m_Emulator.GetBlowerControlValue);
			}

			// Create a string symbol for IC_Type
			Common.DriverHelper.AddReadOnlyStringSymbol(ddk, Device, CommonStringId.DeviceType.ToString(), HelpId.InternalUsed, Parameters.DeviceType, CommonConstants.DeviceTypeSize, AuditLevel.Service);

			// Preflight hooks record setpoints for the run before individual property checks
			// refine them.
			Device.OnPreflightBegin += new PreflightEventHandler(OnPreflightBegin);
			Device.OnPreflightEnd += new PreflightEventHandler(OnPreflightEnd);
		}

		/// <summary>
		/// Handle PreflightEnd
		/// </summary>
		/// <param name="args">Preflight Event Args</param>
		private void OnPreflightEnd(PreflightEventArgs args)
		{
			if (args.RunContext.IsSample)
			{
				foreach (IProgramStep programStep in args.RunContext.ProgramSteps)
				{
					var propertyAssignmentStep = programStep as IPropertyAssignmentStep;
					var commandStep = programStep as ICommandStep;
				}
			}
		}

		/// <summary>
		/// Handle PreflightBegin
		/// </summary>
		/// <param name="args">Preflight Event Args</param>
		private void OnPreflightBegin(PreflightEventArgs args)
		{
			// CustomData is created once per run context and shared, so other devices can read the
			// setpoints stored here during the same preflight.
			if (args.RunContext.CustomData == null)
			{
				args.RunContext.CustomData = new PreflightSharedParametersV2();
			}
			PreflightSharedParametersV2 psp = args.RunContext.CustomData as PreflightSharedParametersV2;
			// For manual runs the current setpoint is recorded under the slot for this device
			// type. Device types other than the three listed record nothing.
			if (args.RunContext.IsManual)
			{
				if (Parameters.DeviceType == ConfigNode.CellHeater.ToString())
				{
					psp.CdCellHeaterSetPoint = TemperatureSetProperty.Value;
				}
				else if (Parameters.DeviceType == ConfigNode.Compartment_TC.ToString())
				{
					psp.CompartmentHeaterSetPoint = TemperatureSetProperty.Value;
				}
				else if (Parameters.DeviceType == ConfigNode.Column_TC.ToString())
				{
					psp.ColumnHeaterSetPoint = TemperatureSetProperty.Value;
				}
			}
		}

		/// <summary>
		/// Handle Preflight while setting property.
		/// </summary>
		/// <param name="args">Property of set parameter.</param>
		private void OnPreflightSetProperty(SetPropertyEventArgs args)
		{
			// Checks the door for Mode and setpoint changes. A setpoint change also overwrites the
			// recorded setpoint with the new value, so later checks in the same preflight see it.
			if (args.Property == SetSerialNoProperty)
			{
				Common.DriverHelper.PreflightSetSerialNo(Device, args);
			}
			else if (args.Property == ModeProperty)
			{
				SetIntPropertyEventArgs modeEventArgs = args as SetIntPropertyEventArgs;
				CheckDoorOpened(modeEventArgs.NewValue.Value);
			}
			else if (args.Property == TemperatureSetProperty)
			{
				SetDoublePropertyEventArgs tempEventArgs = args as SetDoublePropertyEventArgs;
				CheckDoorOpened(tempEventArgs.NewValue);
				PreflightSharedParametersV2 psp = args.RunContext.CustomData as PreflightSharedParametersV2;
				if (tempEventArgs != null && psp != null)
				{
					if (Parameters.DeviceType == ConfigNode.CellHeater.ToString())
					{
						psp.CdCellHeaterSetPoint = tempEventArgs.NewValue;
					}
					else if (Parameters.DeviceType == ConfigNode.Compartment_TC.ToString())
					{
						psp.CompartmentHeaterSetPoint = tempEventArgs.NewValue;
					}
					else if (Parameters.DeviceType == ConfigNode.Column_TC.ToString())
					{
						psp.ColumnHeaterSetPoint = tempEventArgs.NewValue;
					}
				}
			}
		}

		/// <summary>
		/// Check to see if the door was open, and issue a warning if the door switch sensor is monitored.
		/// </summary>
		/// <param name="value">double?.</param>
		private void CheckDoorOpened(double? value)
		{
			// Warns only when the new value is above zero at Parameters.Digits precision and the
			// door switch sensor reads 1. A zero value, or a null one, never warns.
			if (value != null && SharedHelper.Compare(value.Value, 0, Parameters.Digits) > 0 && DoorSwitchSensor == 1)
			{
				Device.AuditMessage(AuditLevel.Warning, Resources.TemperatureDeviceDoorOpened);
			}
		}

		/// <summary>
		/// Handle the SetProperty event of ModeProperty, TemperatureSetProperty and ReadyTempDelta.
		/// </summary>
		/// <param name="args">Property of new value.</param>
		private void OnSetProperty(SetPropertyEventArgs args)
		{
			// ReadyTempDelta is only stored locally and triggers a new ready calculation. Every
			// other property is sent as a firmware command through its SymbolsData entry.
			if (args.Property == ReadyTempDeltaProperty)
			{
				DriverHelper.SimplyUpdatePropertyV2(args);
				UpdateTemperatureData();
			}
			else
			{
				DriverHelper.AddCommand(Communication, SymbolsData[args.Property], args);
				// If the set point temperature changes, then the mode should automatically switch to On
				if (args.Property == TemperatureSetProperty && ModeProperty != null)
				{
					// The mode command is queued after the setpoint command, so a new setpoint
					// always leaves the device On.
					DriverHelper.AddCommand(Communication, SymbolsData[ModeProperty], CommonConstants.On);
				}
			}
		}

		protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
		{
			// Mode, Status, setpoint and actual get their own callbacks so that each poll result
			// also recomputes Status and State. Every other polled symbol gets a generic update
			// command. Entries whose command data is null are not polled.
			List<IFirmwareCommand> firmwareCommands = new List<IFirmwareCommand>();
			foreach (ISymbol symbol in SymbolsData.Keys)
			{
				if (SymbolsData[symbol] != null)
				{
					if (symbol == ModeProperty)
					{
						firmwareCommands.Add(new FirmwareCommand(SymbolsData[symbol].Getter(), ModeCallback));
					}
					else if (symbol == TemperatureStatusProperty)
					{
						firmwareCommands.Add(new FirmwareCommand(SymbolsData[symbol].Getter(), StatusCallback));
					}
					else if (symbol == TemperatureSetProperty)
					{
						firmwareCommands.Add(new FirmwareCommand(SymbolsData[symbol].Getter(), SetCallback));
					}
					else if (symbol == TemperatureActualProperty)
					{
						firmwareCommands.Add(new FirmwareCommand(SymbolsData[symbol].Getter(), ActualCallback));
					}
					else
					{
						IProperty property = symbol as IProperty;
						if (property != null)
						{
							firmwareCommands.Add(DriverHelper.CreateUpdateCommand(property, Device, SymbolsData[symbol]));
						}
					}
				}
			}
			// Also poll door switch sensor since the user can change this setting manually. However, no symbol for this, hence special treatment.
			if (Parameters.CommandsData.ContainsKey(TemperatureOption.DoorSwitchSensor))
			{
				// A null response leaves the last known door switch setting in place.
				firmwareCommands.Add(new FirmwareCommand(Parameters.CommandsData[TemperatureOption.DoorSwitchSensor].Getter(),
					x =>
					{
						if (x != null)
						{
							DoorSwitchSensor = DriverHelper.ConvertValue<short, short>(x);
						}
					}));
			}
			return firmwareCommands;
		}

		/// <summary>
		/// Update the Temperature Data
		/// </summary>
		private void UpdateTemperatureData()
		{
			// Derives Status and the ready State from Mode, setpoint and actual. It does nothing
			// until all three symbols exist and have values, so the first poll callbacks may leave
			// both unchanged.
			if (ModeProperty != null && ModeProperty.Value != null && TemperatureSetProperty != null && TemperatureSetProperty.Value != null
				&& TemperatureActualProperty != null && TemperatureActualProperty.Value != null)
			{
				int mode = ModeProperty.Value.Value;
				double setTemp = TemperatureSetProperty.Value.Value;
				double actualTemp = TemperatureActualProperty.Value.Value;

				if (TemperatureStatusProperty != null)
				{
					// Within 0.2 degrees, or with the mode Off, Idle is shown whatever the
					// firmware reported. For example, setpoint 40.0 and actual 39.85 differ by
					// 0.15 and show Idle. At 39.7 the cached firmware status is shown instead.
					if (mode == CommonConstants.Off || (Math.Abs(actualTemp - setTemp) < s_TemperatureMargin))
					{
						TemperatureStatusProperty.Update((int)TemperatureStatus.Idle);
					}
					else
					{
						TemperatureStatusProperty.Update(TemperatureStatusValue);
					}
				}

				if (TemperatureStateProperty != null)
				{
					if (ReadyTempDeltaProperty != null)
					{
						// With a ready delta, readiness depends only on the gap: None means always
						// ready. Otherwise, for example, a delta of 1.0, setpoint 40.0 and actual
						// 39.2 give a gap of 0.8, which is Ready.
						bool ready = ReadyTempDeltaProperty.Value == CommonConstants.None || Math.Abs(actualTemp - setTemp) <= ReadyTempDeltaProperty.Value;
						TemperatureStateProperty.Update(ready ? (int)ReadyState.Ready : (int)ReadyState.NotReady);
					}
					else
					{
						// Without a ready delta, Ready follows Idle. This reads the status updated
						// just above, so the status block must stay before this one.
						if (TemperatureStatusProperty != null)
						{
							TemperatureStateProperty.Update(TemperatureStatusProperty.Value == (int)TemperatureStatus.Idle ? (int)ReadyState.Ready : (int)ReadyState.NotReady);
						}
					}
				}
			}
		}

		/// <summary>
		/// Update Mode symbol when poll callback is called.
		/// </summary>
		/// <param name="bytes">Mode value in byte data.</param>
		internal void ModeCallback(byte[] bytes)
		{
			ModeProperty.Update(DriverHelper.ConvertValue<short, short>(bytes));
			UpdateTemperatureData();
		}

		/// <summary>
		/// Update temperature status symbol when poll callback is called.
		/// </summary>
		/// <param name="bytes">Status value in byte data.</param>
		internal void StatusCallback(byte[] bytes)
		{
			// Cache the value, so if we can get the next value, we can calculate the temperature.
			TemperatureStatusValue = DriverHelper.ConvertValue<short, short>(bytes);
			// The firmware status is only cached here. UpdateTemperatureData decides whether it is
			// published or replaced by Idle.
			UpdateTemperatureData();
		}

		/// <summary>
		/// Update set point symbol when poll callback is called.
		/// </summary>
		/// <param name="bytes">SetPoint value in byte data.</param>
		internal void SetCallback(byte[] bytes)
		{
			TemperatureSetProperty.Update(DriverHelper.ConvertValue<float, float>(bytes));
			UpdateTemperatureData();
		}

		/// <summary>
		/// Update actual symbol when poll callback is called.
		/// </summary>
		/// <param name="bytes">Actual value in byte data.</param>
		internal void ActualCallback(byte[] bytes)
		{
			TemperatureActualProperty.Update(DriverHelper.ConvertValue<float, float>(bytes));
			UpdateTemperatureData();
		}

		/// <summary>
		/// Temperature simulation data.
		/// </summary>
		private class Emulator
		{
			/// <summary>
			/// Temperature status.
			/// </summary>
			private short m_Status;

			/// <summary>
			/// Temperature mode.
			/// </summary>
			private short m_Mode = CommonConstants.On;

			/// <summary>
			/// Set Point.
			/// </summary>
			internal float SetPoint;

			/// <summary>
			/// Actual temperature.
			/// </summary>
			internal float Actual;

			/// <summary>
			/// Change temperature value by 0.5 degree per poll.
			/// </summary>
			private static readonly float s_TemperatureDeltaPerPoll = 0.5f;

			/// <summary>
			/// Display temperature.
			/// </summary>
			private float m_Display;

			/// <summary>
			/// Control value.
			/// </summary>
			private short m_ControlValue;

			/// <summary>
			/// Serial number.
			/// </summary>
			private FirmwareString m_SerialNo = FirmwareString.Simulation;

			/// <summary>
			/// ControlFrequency.
			/// </summary>
			private short m_ControlFrequency = s_DefaultControlFrequency;

			/// <summary>
			/// ManualOverride.
			/// </summary>
			private short m_ManualOverride;

			/// <summary>
			/// FrontFanControl.
			/// </summary>
			private short m_FrontFanControl;

			/// <summary>
			/// RearFanControl.
			/// </summary>
			private short m_RearFanControl;

			/// <summary>
			/// DoorSwitchSensor.
			/// </summary>
			private readonly short m_DoorSwitchSensor;

			/// <summary>
			/// LowSpeedLimit.
			/// </summary>
			private float m_LowSpeedLimit = (float)s_LowSpeedLimitDefault;

			/// <summary>
			/// Blower Control Mode.
			/// </summary>
			private short m_BlowerControlMode;

			/// <summary>
			/// Blower Control Value.
			/// </summary>
			private readonly short m_BlowerControlValue = s_BlowerControlValueDefault;

			/// <summary>
			/// State of the simulated firmware. Getters answer from the fields, setters write them
			/// through ref, and actual, status and display are recomputed on each poll.
			/// </summary>
			internal IDictionary<TemperatureOption, CommandData> CommandsData
			{
				get;
				set;
			}

			internal int Digits
			{
				get;
				set;
			}

			private int CompareTemperatures
			{
				get
				{
					// Compares at Digits precision, so differences below the displayed resolution
					// count as equal and stop the ramp.
					return SharedHelper.Compare(Actual, SetPoint, Digits);
				}
			}

			public byte[] GetMode(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_Mode);
			}

			public byte[] SetMode(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_Mode);
			}

			/// <summary>
			/// Simulate getting status.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetStatus(byte[] data)
			{
				// The status is recomputed on every poll from the current actual temperature and
				// setpoint.
				m_Status = SimulateTemperatureStatus();
				return CommunicationHelper.DefaultGetResponse(data, m_Status);
			}

			/// <summary>
			/// Simulate getting set point.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetSetPoint(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, SetPoint);
			}

			/// <summary>
			/// Simulate setting set point.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetSetPoint(byte[] data)
			{
				// Writing the setpoint here makes the following actual polls ramp toward it.
				return CommunicationHelper.DefaultSetResponse(data, ref SetPoint);
			}

			/// <summary>
			/// Simulate getting actual temperature.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetActualTemperature(byte[] data)
			{
				// Each poll advances the emulated temperature by one step before answering.
				Actual = SimulateActualTemperature();
				return CommunicationHelper.DefaultGetResponse(data, Actual);
			}

			/// <summary>
			/// Simulate getting display temperature.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetDisplayTemperature(byte[] data)
			{
				m_Display = SimulateDisplayTemperature();
				return CommunicationHelper.DefaultGetResponse(data, m_Display);
			}

			/// <summary>
			/// Simulate getting control value.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetControlValue(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_ControlValue);
			}

			/// <summary>
			/// Simulate setting control value.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetControlValue(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_ControlValue);
			}

			/// <summary>
			/// Simulate getting serial number.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetSerialNo(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_SerialNo);
			}

			/// <summary>
			/// Simulate setting serial number.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetSerialNo(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_SerialNo);
			}

			/// <summary>
			/// Simulate getting control frequency.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetControlFrequency(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_ControlFrequency);
			}

			/// <summary>
			/// Simulate setting control frequency.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetControlFrequency(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_ControlFrequency);
			}

			/// <summary>
			/// Simulate getting manual override.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetManualOverride(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_ManualOverride);
			}

			/// <summary>
			/// Simulate setting manual override.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetManualOverride(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_ManualOverride);
			}

			/// <summary>
			/// Simulate getting front fan control value.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetFrontFanControl(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_FrontFanControl);
			}

			/// <summary>
			/// Simulate setting front fan control value.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetFrontFanControl(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_FrontFanControl);
			}

			/// <summary>
			/// Simulate getting rear fan control value.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetRearFanControl(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_RearFanControl);
			}

			/// <summary>
			/// Simulate setting rear fan control value.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetRearFanControl(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_RearFanControl);
			}

			/// <summary>
			/// Simulate getting door switch sensor.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetDoorSwitchSensor(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_DoorSwitchSensor);
			}

			/// <summary>
			/// Simulate getting changed responses in bytes.
			/// </summary>
			/// <returns>Changed responses in bytes.</returns>
			public byte[] GetSimulatedChanges(byte[] data)
			{
				// Sends unsolicited changes only while the emulated actual temperature still
				// differs from the setpoint at Digits precision. Once they match it returns null,
				// so nothing more is reported until a new setpoint is written.
				if (CompareTemperatures != 0 && CommandsData.ContainsKey(TemperatureOption.Actual))
				{
					// Actual goes first, so the status and display simulated after it work from
					// the Actual field as that call leaves it. An option missing from CommandsData
					// gives a null entry in the packet list.
					byte[] actualBytes = SimulateResponse(SimulateActualTemperature, TemperatureOption.Actual, ref Actual);
					byte[] statusBytes = SimulateResponse(SimulateTemperatureStatus, TemperatureOption.Status, ref m_Status);
					byte[] displayBytes = SimulateResponse(SimulateDisplayTemperature, TemperatureOption.Display, ref m_Display);
					return CommunicationHelper.PacketListToBytesArray(new List<byte[]> { actualBytes, statusBytes, displayBytes });
				}
				return null;
			}

			/// <summary>
			/// Simulate temperature status based on the comparison between setpoin and actual temperatures.
			/// </summary>
			/// <returns>Simulated temperature status.</returns>
			private short SimulateTemperatureStatus()
			{
				// Reports Heating when actual is below the setpoint and Cooling when it is above.
				// It reports Idle when they are equal at Digits precision or when the mode is Off.
				var compare = CompareTemperatures;
				if (compare != 0 && m_Mode != CommonConstants.Off)
				{
					return compare < 0 ? (short)TemperatureStatus.Heating : (short)TemperatureStatus.Cooling;
				}
				return (short)TemperatureStatus.Idle;
			}

			/// <summary>
			/// Simulate actual temperature by adding or subtracting the value in s_TemperatureDeltaPerPoll relative to setpoint.
			/// </summary>
			/// <returns>Simulated actual temperature.</returns>
			private float SimulateActualTemperature()
			{
				float actual = Actual;
				if (CompareTemperatures != 0)
				{
					// A gap smaller than one step snaps straight to the setpoint so the value
					// never overshoots. For example, actual 25.0 and setpoint 26.2 give 25.5, 26.0
					// and then 26.2.
					if (Math.Abs(Actual - SetPoint) < s_TemperatureDeltaPerPoll)
					{
						actual = SetPoint;
					}
					else
					{
						// Each call moves 0.5 degrees toward the setpoint, so every poll of the
						// actual temperature is one step of the ramp.
						actual += (Actual > SetPoint ? -1 : 1) * s_TemperatureDeltaPerPoll;
					}
				}
				return actual;
			}

			/// <summary>
			/// Simulate display temperature based on actual temperature and the formula used by firmware.
			/// </summary>
			/// <returns>Simulated display temperature.</returns>
			private float SimulateDisplayTemperature()
			{
				// Derives the display value from the emulated actual value. For example, actual
				// 40.0 gives (40.0 - 3.988) / 0.9466, which is about 38.04.
				return (Actual - 3.988f) / 0.9466f;
			}

			/// <summary>
			/// Simulate getting a command's data.
			/// </summary>
			/// <typeparam name="T">The type of value to be got.</typeparam>
			/// <param name="function">The function that simulates a value.</param>
			/// <param name="option">The command's option.</param>
			/// <param name="changedField">The value to be got.</param>
			/// <returns>The simulated data.</returns>
			private byte[] SimulateResponse<T>(Func<T> function, TemperatureOption option, ref T changedField)
			{
				if (CommandsData.ContainsKey(option))
				{
					return CommunicationHelper.CreateSimulateResponse(function, CommandsData[option].CommandInfos.Getter(), ref changedField);
				}
				return null;
			}

			/// <summary>
			/// Simulate getting LowSpeedLimit.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetLowSpeedLimit(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_LowSpeedLimit);
			}

			/// <summary>
			/// Simulate setting LowSpeedLimit.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetLowSpeedLimit(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_LowSpeedLimit);
			}

			/// <summary>
			/// Simulate getting BlowerControlMode.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetBlowerControlMode(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_BlowerControlMode);
			}

			/// <summary>
			/// Simulate setting BlowerControlMode.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] SetBlowerControlMode(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_BlowerControlMode);
			}

			/// <summary>
			/// Simulate getting BlowerControlValue.
			/// </summary>
			/// <param name="data">The data to send.</param>
			/// <returns>Response bytes.</returns>
			public byte[] GetBlowerControlValue(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_BlowerControlValue);
			}
		}
	}
}
