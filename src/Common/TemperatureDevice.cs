/*
 * Exposes a temperature-controlled unit as a Chromeleon DDK device. It creates symbols only for
 * the options that have entries in TemperatureParameters.CommandsData, and it links each created
 * property to its firmware command data in PropertiesData. User writes go out through
 * OnSetProperty as one-way firmware commands. The status poll built by CreateStatusCommands reads
 * the mapped properties, then UpdateTemperatureData derives status and ready state from mode, set
 * point and actual temperature. Preflight handlers copy the set point into
 * PreflightSharedParameters, and a nested Emulator, registered through EmulatorHelper, answers the
 * same firmware commands by moving its actual temperature toward the set point on each read.
 */
using System;
using System.Collections.Generic;

using CmHelpers;
using CmHelpers.UnitConversion;

using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public class TemperatureDevice : ConnectableSymbolGroup
  {
    /// <summary>
    /// Holds the range, digits, default value, device type and per-option command data; the
    /// constructor rejects null, so Create can use it without checks.
    /// </summary>
    private TemperatureParameters Parameters { get; set; }

    private IIntProperty ModeProperty { get; set; }
    private IDoubleProperty TemperatureSetProperty { get; set; }
    private IDoubleProperty TemperatureActualProperty { get; set; }
    private IIntProperty TemperatureStatusProperty { get; set; }
    private IIntProperty TemperatureStateProperty { get; set; }
    private IStringProperty SerialNoProperty { get; set; }
    private IStringProperty SetSerialNoProperty { get; set; }
    /// <summary>
    /// Tolerance used by UpdateTemperatureData: a gap below 0.2 between actual and set point is
    /// reported as Constant, whatever status the firmware returned.
    /// </summary>
    private static readonly double s_TemperatureMargin = 0.2;
    private IDoubleProperty HeatsinkTemperatureProperty { get; set; }
    private IDoubleProperty ReadyTempDeltaProperty { get; set; }
    /// <summary>
    /// Last raw status read by the status poll. It is not written to TemperatureStatusProperty
    /// directly; UpdateTemperatureData decides whether to publish it.
    /// </summary>
    private int TemperatureStatusValue { get; set; }

    public IDevice Device { get; private set; }

    /// <summary>
    /// Maps each firmware-backed property to its getter and setter command data. Properties created
    /// without an entry here (state and heatsink temperature) are never polled or written by the
    /// generic paths.
    /// </summary>
    private IDictionary<IProperty, FirmwareCommandData> m_PropertiesData;

    /// <summary>
    /// Created on first access, so Create can add entries without an explicit initialisation step.
    /// </summary>
    private IDictionary<IProperty, FirmwareCommandData> PropertiesData
    {
      get
      {
        if (null == m_PropertiesData)
        {
          m_PropertiesData = new Dictionary<IProperty, FirmwareCommandData>();
        }

        return m_PropertiesData;
      }
    }

    /// <summary>
    /// Simulated firmware registers. Each Get/Set pair builds its reply with the
    /// CommunicationHelper default responses; Set methods store the incoming value through ref.
    /// </summary>
    private class Emulator
    {
      /// <summary>
      /// Step size of the simulated drift: the actual temperature moves 0.5 toward the set point on
      /// each actual-temperature read.
      /// </summary>
      private static readonly float s_TemperatureDeltaPerPoll = 0.5f;

      /// <summary>
      /// The simulated mode starts On, which matches the initial value given to ModeProperty in
      /// Create.
      /// </summary>
      private Int16 m_Mode = CommonConstants.On;
      private Int16 m_Status;
      /// <summary>
      /// Internal rather than private so Create can seed it, together with the actual temperature,
      /// from the configured default.
      /// </summary>
      internal float m_SetPoint;
      internal float m_ActualTemperature;
      private int m_ControlValue;
      private FirmwareString m_SerialNo = new FirmwareString(CommonStringId.Simulation.ToString());
      private Int16 m_FrontFanControl;
      private Int16 m_RearFanControl;
      private Int16 m_DoorSwitchSensor;

      public byte[] GetMode(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_Mode);
      }

      public byte[] SetMode(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_Mode);
      }

      public byte[] GetStatus(byte[] data)
      {
        // Uses exact equality, so Heat or Cool is reported until GetActualTemperature has snapped
        // the value onto the set point. With the mode Off the status is always Constant.
        m_Status = ((m_ActualTemperature == m_SetPoint) || (CommonConstants.Off == m_Mode)) ? (Int16)TemperatureStatus.Constant :
                                              (m_ActualTemperature < m_SetPoint) ? (Int16)TemperatureStatus.Heat : (Int16)TemperatureStatus.Cool;
        return CommunicationHelper.DefaultGetResponse(data, m_Status);
      }

      public byte[] GetSetPoint(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_SetPoint);
      }

      public byte[] SetSetPoint(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_SetPoint);
      }

      public byte[] GetActualTemperature(byte[] data)
      {
        // Drift trace with actual 20 and set point 21.2: the first read gives 20.5, the second
        // 21.0, and the third finds a gap of 0.2, below 0.5, so it lands exactly on 21.2.
        if (m_ActualTemperature != m_SetPoint)
        {
          if (Math.Abs(m_ActualTemperature - m_SetPoint) < s_TemperatureDeltaPerPoll)
          {
            // Snapping to the set point instead of stepping again keeps the value from
            // overshooting and oscillating around the target.
            m_ActualTemperature = m_SetPoint;
          }
          else
          {
            m_ActualTemperature += ((m_ActualTemperature > m_SetPoint) ? -1f : +1f) * s_TemperatureDeltaPerPoll;
          }
        }

        return CommunicationHelper.DefaultGetResponse(data, m_ActualTemperature);
      }

      public byte[] GetControlValue(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_ControlValue);
      }

      public byte[] SetControlValue(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_ControlValue);
      }

      public byte[] GetSerialNo(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_SerialNo);
      }

      public byte[] SetSerialNo(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_SerialNo);
      }

      public byte[] GetFrontFanControl(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_FrontFanControl);
      }

      public byte[] SetFrontFanControl(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_FrontFanControl);
      }

      public byte[] GetRearFanControl(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_RearFanControl);
      }

      public byte[] SetRearFanControl(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_RearFanControl);
      }

      public byte[] GetDoorSwitchSensor(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_DoorSwitchSensor);
      }

      public byte[] SetDoorSwitchSensor(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_DoorSwitchSensor);
      }
    }

    private readonly Emulator m_Emulator = new Emulator();

    /// <summary>
    /// Throws for a null ddk, an empty or null name, or null parameters. The communication provider
    /// is stored as given, and all symbols are built immediately in Create.
    /// </summary>
    public TemperatureDevice(IDDK ddk, IDevice owner, string deviceName, string deviceHelp, ICommunicationProvider communicationProvider, TemperatureParameters tempearatureParameters)
    {
      if (null == ddk)
      {
        throw new ArgumentNullException("ddk");
      }

      if (string.IsNullOrEmpty(deviceName))
      {
        throw new ArgumentNullException("deviceName");
      }

      if (null == tempearatureParameters)
      {
        throw new ArgumentNullException("tempearatureParameters");
      }

      Parameters = tempearatureParameters;
      CommunicationProvider = communicationProvider;
      Create(ddk, owner, deviceName, deviceHelp);
    }

    /// <summary>
    /// Each option block follows the same pattern: create the property, set its audit level and
    /// initial value, attach handlers if writable, record its command data, and register the
    /// emulator handlers. Blocks for missing options are skipped, which leaves the matching
    /// property null.
    /// </summary>
    private void Create(IDDK ddk, IDevice owner, string deviceName, string deviceHelp)
    {
      Device = ddk.CreateDevice(deviceName, deviceHelp);
      Device.SetOwner(owner);

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.Mode))
      {
        ModeProperty = Device.CreateBooleanProperty(CommonStringId.Mode.ToString(), HelpId.TemperatureMode, CommonStringId.Off.ToString(), CommonStringId.On.ToString());
        ModeProperty.Writeable = true;
        ModeProperty.AuditLevel = AuditLevel.ManualChange;
        // The starting value On matches the emulator's initial mode and keeps
        // UpdateTemperatureData from treating the device as Off before the first poll.
        ModeProperty.Update((int)CommonConstants.On);
        ModeProperty.OnSetProperty += OnSetProperty;

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.Mode];
        PropertiesData[ModeProperty] = firmwareCommandData;

        EmulatorHelper.Add(firmwareCommandData, m_Emulator.GetMode, m_Emulator.SetMode);
      }

      // One type is shared by the set point and actual properties, so both use the configured Min,
      // Max and Digits and the platform temperature unit.
      var temperatureType = ddk.CreateDouble(Parameters.Min, Parameters.Max, Parameters.Digits);
      temperatureType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.kPhysUnit_Temperature);

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.SetPoint))
      {
        TemperatureSetProperty = Device.CreateProperty(TemperatureSymbolData.TemperatureSet, HelpId.TemperatureSet, temperatureType);

        TemperatureSetProperty.Writeable = true;
        TemperatureSetProperty.AuditLevel = AuditLevel.ManualChange;
        TemperatureSetProperty.Update(Parameters.DefaultValue);
        // The preflight handler records the new set point for the run. The set handler then sends
        // it to the firmware and also switches the mode on.
        TemperatureSetProperty.OnPreflightSetProperty += OnPreflightSetProperty;
        TemperatureSetProperty.OnSetProperty += OnSetProperty;

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.SetPoint];
        PropertiesData[TemperatureSetProperty] = firmwareCommandData;

        EmulatorHelper.Add(firmwareCommandData, m_Emulator.GetSetPoint, m_Emulator.SetSetPoint);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.Actual))
      {
        TemperatureActualProperty = Device.CreateProperty(TemperatureSymbolData.TemperatureActual, HelpId.TemperatureActual, temperatureType);
        TemperatureActualProperty.AuditLevel = AuditLevel.ManualChange;
        TemperatureActualProperty.Update(Parameters.DefaultValue);
        // Seeds the emulator with equal actual and set point values so the simulation starts at
        // Constant with no drift. This happens only when the Actual option exists.
        m_Emulator.m_ActualTemperature = (float)Parameters.DefaultValue;
        m_Emulator.m_SetPoint = m_Emulator.m_ActualTemperature;

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.Actual];
        PropertiesData[TemperatureActualProperty] = firmwareCommandData;

        // Only a getter is registered, because the actual temperature is read-only in both the
        // symbol and the emulator.
        EmulatorHelper.Add(firmwareCommandData.Getter, m_Emulator.GetActualTemperature);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.Status))
      {
        TemperatureStatusProperty = DriverHelper.CreateNamedValueIntProperty(ddk, Device, CommonStringId.Status.ToString(),
          HelpId.TemperatureStatus, typeof(TemperatureStatus));
        TemperatureStatusProperty.AuditLevel = AuditLevel.ManualChange;

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.Status];
        PropertiesData[TemperatureStatusProperty] = firmwareCommandData;

        // Only the getter is registered. The value read from the firmware is later filtered
        // through UpdateTemperatureData rather than shown as is.
        EmulatorHelper.Add(firmwareCommandData.Getter, m_Emulator.GetStatus);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.ControlValue))
      {
        var controlValueType = ddk.CreateInt(TemperatureSymbolData.ControlValueMin, TemperatureSymbolData.ControlValueMax);
        var property = Device.CreateProperty(TemperatureSymbolData.ControlValue, HelpId.ControlValue, controlValueType);
        property.AuditLevel = AuditLevel.ManualChange;
        // Not made writable, so it is only updated by the status poll. The starting value is 1.
        property.Update(1);

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.ControlValue];
        PropertiesData[property] = firmwareCommandData;

        EmulatorHelper.Add(firmwareCommandData, m_Emulator.GetControlValue, m_Emulator.SetControlValue);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.SerialNumber))
      {
        // The serial number has no setter here. It is read once after connecting in
        // DoTasksAfterConnect and is left out of the periodic poll.
        SerialNoProperty = Device.CreateStandardProperty(StandardPropertyID.SerialNumber, ddk.CreateString(CommonConstants.SerialNumberSize));
        SerialNoProperty.AuditLevel = AuditLevel.Log;
        SerialNoProperty.Update(CommonStringId.Simulation.ToString());

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.SerialNumber];
        PropertiesData[SerialNoProperty] = firmwareCommandData;

        EmulatorHelper.Add(PropertiesData[SerialNoProperty].Getter, m_Emulator.GetSerialNo);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.SetSerialNumber))
      {
        // Write-only companion to the serial number: only the firmware setter is registered, and
        // CreateStatusCommands skips it.
        SetSerialNoProperty = DriverHelper.CreateSetSerialNumberProperty(ddk, Device);
        SetSerialNoProperty.OnSetProperty += OnSetProperty;
        SetSerialNoProperty.OnPreflightSetProperty += OnPreflightSetProperty;

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.SetSerialNumber];
        PropertiesData[SetSerialNoProperty] = firmwareCommandData;

        EmulatorHelper.Add(firmwareCommandData.Setter, m_Emulator.SetSerialNo);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.TECFrontFanControl))
      {
        // Fan control is an unsigned byte range from 0 to 255.
        var fanControlType = ddk.CreateInt(0, 255);
        var property = Device.CreateProperty(TemperatureSymbolData.TECFrontFanControl, HelpId.TECFrontFanControl, fanControlType);
        property.AuditLevel = AuditLevel.Log;
        property.Update(0);

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.TECFrontFanControl];
        PropertiesData[property] = firmwareCommandData;

        EmulatorHelper.Add(firmwareCommandData, m_Emulator.GetFrontFanControl, m_Emulator.SetFrontFanControl);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.TECRearFanControl))
      {
        var fanControlType = ddk.CreateInt(0, 255);
        var property = Device.CreateProperty(TemperatureSymbolData.TECRearFanControl, HelpId.TECRearFanControl, fanControlType);
        property.AuditLevel = AuditLevel.Log;
        property.Update(0);

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.TECRearFanControl];
        PropertiesData[property] = firmwareCommandData;

        EmulatorHelper.Add(firmwareCommandData, m_Emulator.GetRearFanControl, m_Emulator.SetRearFanControl);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.DoorSwitchSensor))
      {
        // Boolean symbol shown as Closed for 0 and Open for 1. It starts at 0.
        var property = Device.CreateBooleanProperty(TemperatureSymbolData.DoorSwitchSensor, HelpId.DoorSwitchSensor, CommonStringId.Closed.ToString(), CommonStringId.Open.ToString());
        property.AuditLevel = AuditLevel.Log;
        property.Update(0);

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.DoorSwitchSensor];
        PropertiesData[property] = firmwareCommandData;

        EmulatorHelper.Add(firmwareCommandData, m_Emulator.GetDoorSwitchSensor, m_Emulator.SetDoorSwitchSensor);
      }

      // No command data is recorded for the state, so it is never polled. It is computed by
      // UpdateTemperatureData from the gap between the actual temperature and the set point.
      if (Parameters.CommandsData.ContainsKey(TemperatureOption.State))
      {
        TemperatureStateProperty = DriverHelper.CreateNamedValueIntProperty(ddk, Device, TemperatureSymbolData.TemperatureState,
          HelpId.TemperatureState, typeof(TemperatureState));
        TemperatureStateProperty.AuditLevel = AuditLevel.ManualChange;
        TemperatureStateProperty.Update((int)TemperatureState.Ready);
      }

      if (Parameters.CommandsData.ContainsKey(TemperatureOption.ReadyDelta))
      {
        // The range runs from 0 to ReadyDeltaMax, and 0 is named None. The set handler only
        // updates the symbol locally, but the value is still in PropertiesData, so the status poll
        // reads it back.
        var readyDeltaType = ddk.CreateDouble(0, Parameters.ReadyDeltaMax, TemperatureSymbolData.ReadyTempDeltaDigits);
        readyDeltaType.AddNamedValue(CommonStringId.None.ToString(), 0);
        readyDeltaType.Unit = temperatureType.Unit;
        ReadyTempDeltaProperty = Device.CreateProperty(TemperatureSymbolData.ReadyTempDelta, HelpId.ReadyTempDelta, readyDeltaType);
        ReadyTempDeltaProperty.Writeable = true;
        ReadyTempDeltaProperty.AuditLevel = AuditLevel.ManualChange;
        ReadyTempDeltaProperty.Update(0);
        ReadyTempDeltaProperty.OnSetProperty += args => { DriverHelper.SimplyUpdateProperty(args); };
        ReadyTempDeltaProperty.OnPreflightSetProperty += OnPreflightSetProperty;

        var firmwareCommandData = Parameters.CommandsData[TemperatureOption.ReadyDelta];
        PropertiesData[ReadyTempDeltaProperty] = firmwareCommandData;
      }

      // Displayed for diagnostics only. It has no PropertiesData entry, so nothing in this class
      // polls or updates it after the initial 0.
      if (Parameters.CommandsData.ContainsKey(TemperatureOption.HeatsinkTemperature))
      {
        var heatsinkTemperatureType = ddk.CreateDouble(0, TemperatureSymbolData.HeatsinkTemperatureMax, TemperatureSymbolData.HeatsinkTemperatureDigits);
        heatsinkTemperatureType.Unit = temperatureType.Unit;
        HeatsinkTemperatureProperty = Device.CreateProperty(TemperatureSymbolData.HeatsinkTemperature, HelpId.HeatsinkTemperature, heatsinkTemperatureType);
        HeatsinkTemperatureProperty.AuditLevel = AuditLevel.Diagnostic;
        HeatsinkTemperatureProperty.Update(0);
      }

      DriverHelper.AddReadOnlyStringSymbol(ddk, Device, CommonStringId.DeviceType.ToString(), HelpId.InternalUsed,
                                            Parameters.DeviceType, CommonConstants.DeviceTypeSize, AuditLevel.Diagnostic);

      // Both preflight hooks are attached to the device itself, so they run for every preflight of
      // this device.
      Device.OnPreflightBegin += OnPreflightBegin;
      Device.OnPreflightEnd += OnPreflightEnd;
    }

    private void OnPreflightEnd(PreflightEventArgs args)
    {
    }

    /// <summary>
    /// The first handler to find a null CustomData creates the shared parameter object; later
    /// handlers in the same run context reuse it. In manual runs the current set point is copied
    /// into the field chosen by the device type.
    /// </summary>
    private void OnPreflightBegin(PreflightEventArgs args)
    {
      if (args.RunContext.CustomData == null)
      {
        args.RunContext.CustomData = new PreflightSharedParameters();
      }

      var preflightSharedParameters = args.RunContext.CustomData as PreflightSharedParameters;
      if (args.RunContext.IsManual)
      {
        // The device type string is compared with ConfigNode names to pick which shared field
        // receives the set point. Any other type records nothing.
        if (Parameters.DeviceType == ConfigNode.CellHeater.ToString())
        {
          preflightSharedParameters.CdCellHeaterSetPoint = this.TemperatureSetProperty.Value;
        }
        else if (Parameters.DeviceType == ConfigNode.Compartment_TC.ToString())
        {
          preflightSharedParameters.CompartmentHeaterSetPoint = this.TemperatureSetProperty.Value;
        }
        else if (Parameters.DeviceType == ConfigNode.Column_TC.ToString())
        {
          preflightSharedParameters.ColumnHeaterSetPoint = this.TemperatureSetProperty.Value;
        }
      }
    }

    /// <summary>
    /// Checks serial-number writes through DriverHelper. For set point writes it stores the
    /// proposed value, not the current one, in the shared field for this device type.
    /// </summary>
    private void OnPreflightSetProperty(SetPropertyEventArgs args)
    {
      if (args.Property == SetSerialNoProperty)
      {
        DriverHelper.PreflightSetSerialNo(Device, args);
      }
      else if (args.Property == TemperatureSetProperty)
      {
        var param = args as SetDoublePropertyEventArgs;
        var preflightSharedParameters = args.RunContext.CustomData as PreflightSharedParameters;
        if (param != null)
        {
          if (Parameters.DeviceType == ConfigNode.CellHeater.ToString())
          {
            preflightSharedParameters.CdCellHeaterSetPoint = param.NewValue;
          }
          else if (Parameters.DeviceType == ConfigNode.Compartment_TC.ToString())
          {
            preflightSharedParameters.CompartmentHeaterSetPoint = param.NewValue;
          }
          else if (Parameters.DeviceType == ConfigNode.Column_TC.ToString())
          {
            preflightSharedParameters.ColumnHeaterSetPoint = param.NewValue;
          }
        }
      }
    }

    /// <summary>
    /// Used for Mode, SetPoint and SetSerialNo. Each of these has a PropertiesData entry, so the
    /// lookup finds command data for any property routed here.
    /// </summary>
    private void OnSetProperty(SetPropertyEventArgs args)
    {
      Communication.Execute(Command.CreateOneWayCommand(PropertiesData[args.Property].Setter, args, PropertiesData[args.Property].PropertyConverter));

      // Writing a set point also sends an On mode command when the Mode option exists, so a new
      // set point turns regulation on. ModeProperty itself changes only on the next poll.
      if (args.Property == TemperatureSetProperty && ModeProperty != null)
      {
        Communication.Execute(Command.CreateOneWayCommand<Int16>(PropertiesData[ModeProperty].Setter, CommonConstants.On));
      }
    }

    /// <summary>
    /// Builds the poll list from PropertiesData. The null command at the end calls
    /// UpdateTemperatureData after all read commands in the list.
    /// </summary>
    protected override IEnumerable<Command> CreateStatusCommands()
    {
      var commands = new List<Command>();

      foreach (var property in PropertiesData.Keys)
      {
        if (property == TemperatureStatusProperty)
        {
          // Reads a 16-bit status into TemperatureStatusValue instead of updating the property. A
          // null reply keeps the previous value.
          commands.Add(new Command(PropertiesData[TemperatureStatusProperty].Getter, null, sizeof(Int16),
                                          delegate(byte[] x)
                                          {
                                            if (null != x)
                                            {
                                              TemperatureStatusValue = BitConverter.ToInt16(x, 0);
                                            }
                                          }));
        }
        else if ((property != SerialNoProperty) &&
                 (property != SetSerialNoProperty))
        {
          // The serial number is read once after connecting, and the set-serial symbol has no
          // getter, so both are left out of the poll.
          AddStatusCommand(commands, property);
        }
      }

      commands.Add(Command.CreateNullCommand(UpdateTemperatureData));

      return commands;
    }

    /// <summary>
    /// Does nothing unless mode, set point and actual temperature all exist and hold values; in
    /// that case status and state keep their last values.
    /// </summary>
    private void UpdateTemperatureData()
    {
      if (ModeProperty != null && ModeProperty.Value != null &&
          TemperatureSetProperty != null && TemperatureSetProperty.Value != null &&
          TemperatureActualProperty != null && TemperatureActualProperty.Value != null)
      {
        int mode = (int)ModeProperty.Value;
        double setpoint = (double)TemperatureSetProperty.Value;
        double actual = (double)TemperatureActualProperty.Value;

        if (null != TemperatureStatusProperty)
        {
          // Example with set point 40: an actual of 39.85 gives a gap of 0.15, below 0.2, so the
          // status is Constant; an actual of 39.5 publishes the firmware status. A mode of Off
          // always gives Constant.
          TemperatureStatusProperty.Update((mode == CommonConstants.Off || (Math.Abs(actual - setpoint) < s_TemperatureMargin))
                                             ? (int)TemperatureStatus.Constant
                                             : TemperatureStatusValue);
        }

        if (TemperatureStateProperty != null)
        {
          if (ReadyTempDeltaProperty != null)
          {
            // Example with delta 0.5 and set point 40: an actual of 39.6 is 0.4 away, so the state
            // is Ready; an actual of 39.4 is Busy. A delta equal to CommonConstants.None always
            // reports Ready.
            TemperatureStateProperty.Update(((ReadyTempDeltaProperty.Value == CommonConstants.None) || (Math.Abs(actual - setpoint) <= ReadyTempDeltaProperty.Value))
                                              ? (int)TemperatureState.Ready
                                              : (int)TemperatureState.Busy);
          }
          else if (TemperatureStatusProperty != null)
          {
            // Without a ready delta, the state follows the status just published above: Constant
            // gives Ready, and Heat or Cool gives Busy.
            TemperatureStateProperty.Update((TemperatureStatusProperty.Value == (int)TemperatureStatus.Constant)
                                              ? (int)TemperatureState.Ready
                                              : (int)TemperatureState.Busy);
          }
        }
      }
    }

    /// <summary>
    /// Skips properties that have no command data, since CreateUpdateCommand needs their getter and
    /// converter.
    /// </summary>
    private void AddStatusCommand(List<Command> commands, IProperty property)
    {
      if (PropertiesData.ContainsKey(property))
      {
        commands.Add(DriverHelper.CreateUpdateCommand(property, PropertiesData[property]));
      }
    }

    /// <summary>
    /// Reads the serial number once after connecting. The reply is decoded as a string of at most
    /// SerialNumberSize bytes, and the property is written only if the converter's TryUpdate call
    /// accepts the data.
    /// </summary>
    public override void DoTasksAfterConnect()
    {
      if (SerialNoProperty != null && PropertiesData.ContainsKey(SerialNoProperty))
      {
        var converter = new FirmwareStringPropertyConverter(CommonConstants.SerialNumberSize);
        var command = new Command(PropertiesData[SerialNoProperty].Getter, CommonConstants.SerialNumberSize,
                                      delegate(byte[] data)
                                      {
                                        converter.TryUpdatePropertyFromBytes(SerialNoProperty, data);
                                      });
        Communication.Execute(command);
      }
    }
  }
}
