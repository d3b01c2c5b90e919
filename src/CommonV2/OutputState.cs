/*
 * Builds a DDK device for a two-state output, such as a valve, with optional type, state,
 * actual-state and valve-cycle counter properties. Which optional parts exist depends on the keys
 * in the command-data dictionary. Each created property is recorded in PropertiesData against its
 * CommandData. Writes go out through DriverHelper.AddCommand, and CreateStatusCommands turns the
 * same map into polling commands. A duration property and a one-shot timer flip the state back
 * after a given number of seconds. A nested emulator is fed the same command data through
 * EmulatorHelper, so simulated replies match the real command set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Timers;
using CmHelpers;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
  public class OutputState : ConnectableSymbolGroup, IDisposable
  {
    /// <summary>
    /// Holds the simulated register values; its getters and setters are registered with
    /// EmulatorHelper as each property is created.
    /// </summary>
    private readonly OutputStateEmulator m_Emulator = new OutputStateEmulator();
    /// <summary>
    /// Taken only by OnDurationTimer.
    /// </summary>
    private readonly object m_SyncObject = new object();

    /// <summary>
    /// Inject valves start in state 1, and PreviousInjectLoadState starts at the same value so an
    /// initial poll of 1 is not treated as a transition.
    /// </summary>
    private static readonly short s_defaultInjectState = 1;

    /// <summary>
    /// Only validates and stores defaults; the device and its symbols are not built until Create,
    /// so text arrays and InjectValveDevice can still be changed in between.
    /// </summary>
    public OutputState(ICommunicationProvider communicationProvider, IDictionary<CommandKey, CommandData> commandData)
    {
      if (communicationProvider == null)
      {
        throw new ArgumentNullException(nameof(communicationProvider));
      }
      if (commandData == null)
      {
        throw new ArgumentNullException(nameof(commandData));
      }
      // Must be set before Create, because CreateStateProperty reads it once to pick the initial
      // state and the emulator hooks.
      InjectValveDevice = false;

      StateText = s_StateDefaultText;
      CommandHelpText = s_CommandHelpDefaultText;

      CommunicationProvider = communicationProvider;
      m_CommandData = commandData;
    }

    /// <summary>
    /// Null until Create runs.
    /// </summary>
    protected IDevice Device;

    /// <summary>
    /// The presence of each key decides whether the matching property, command or emulator hook is
    /// created.
    /// </summary>
    private readonly IDictionary<CommandKey, CommandData> m_CommandData;
    private IDoubleProperty m_PropertyDuration;

    /// <summary>
    /// Keys are every property that has command data; CreateStatusCommands polls each of them.
    /// </summary>
    private IDictionary<IProperty, CommandData> m_PropertiesData;

    /// <summary>
    /// Holds at most one pending timer; each InitiateDurationTimer call replaces it.
    /// </summary>
    private Timer m_DurationTimer;

    /// <summary>
    /// Must run once after construction; properties are built before commands, and CreateCommands
    /// indexes StateText and CommandHelpText at 0 and 1, so both need at least two entries.
    /// </summary>
    public void Create(IDDK ddk, IDevice owner, string name)
    {
      if (ddk == null)
      {
        throw new ArgumentNullException(nameof(ddk));
      }
      if (owner == null)
      {
        throw new ArgumentNullException(nameof(owner));
      }
      // An empty name is rejected with the same exception as null.
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException(nameof(name));
      }

      Device = ddk.CreateDevice(name, HelpId.State);
      // Broadcasts set RunningSample, which gates the injection counting in
      // SendIncrementInjection.
      Device.OnBroadcast += OnBroadcast;
      Device.SetOwner(owner);

      CreateProperties(ddk);
      CreateCommands(ddk);
    }

    private void CreateProperties(IDDK ddk)
    {
      // Type, State and ActualState are each created only when their key exists and the matching
      // text array has at least two entries.
      CreateTypeProperty();

      CreateStateProperty();

      CreateActualStateProperty(ddk);

      // The duration property is always created and has no command data of its own; setting it
      // restarts the timer and resends the current state.
      var durationType = ddk.CreateDouble(s_DurationMinimum, s_DurationMaximum, s_DurationPrecision);
      durationType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Second);
      m_PropertyDuration = Device.CreateProperty(CommonStringId.Duration.ToString(), HelpId.DeviceStateDuration,
        durationType);
      m_PropertyDuration.Writeable = true;
      m_PropertyDuration.OnSetProperty += OnSetDurationProperty;

      CreateValveCycleProperties(ddk);
    }

    private void CreateTypeProperty()
    {
      // ValveTypeText has no default, so the type property is skipped unless the text is assigned
      // before Create.
      if (m_CommandData.ContainsKey(CommandKey.Type) && ValveTypeText != null && ValveTypeText.Length > 1)
      {
        PropertyType = Device.CreateBooleanProperty(s_ValveType, HelpId.ValveType, ValveTypeText[0], ValveTypeText[1]);
        PropertyType.Writeable = true;
        // Starts at 0, the value shown with ValveTypeText[0].
        PropertyType.Update(0);
        PropertyType.OnSetProperty += args =>
          DriverHelper.AddCommand(Communication, PropertiesData[args.Property], args);
        var data = m_CommandData[CommandKey.Type];
        PropertiesData[PropertyType] = data;
        EmulatorHelper.Add(data.CommandInfos, m_Emulator.GetType, m_Emulator.SetType);
      }
    }

    private void CreateStateProperty()
    {
      if (m_CommandData.ContainsKey(CommandKey.State) && StateText != null && StateText.Length > 1)
      {
        PropertyState = Device.CreateBooleanProperty(CommonStringId.State.ToString(), HelpId.DeviceState, StateText[0], StateText[1]);
        PropertyState.Writeable = true;
        // Restarts the timer before queuing the command; InitiateDurationTimer does nothing while
        // the duration is null, so a plain set only sends.
        PropertyState.OnSetProperty += args =>
        {
          InitiateDurationTimer();
          DriverHelper.AddCommand(Communication, PropertiesData[args.Property], args);
        };
        var data = m_CommandData[CommandKey.State];
        PropertiesData[PropertyState] = data;
        EmulatorHelper.Add(data.CommandInfos, m_Emulator.GetState, m_Emulator.SetState);
        // Inject valves start at 1 rather than 0.
        if (InjectValveDevice)
        {
          PropertyState.Update(s_defaultInjectState);
          PreviousInjectLoadState = s_defaultInjectState;
          // The increment-injection setter is emulated only for inject valves.
          if (m_CommandData.ContainsKey(CommandKey.IncrementInjection))
          {
            EmulatorHelper.Add(m_CommandData[CommandKey.IncrementInjection].CommandInfos.Setter(),
              m_Emulator.SetIncrementInjection);
          }
        }
        else
        {
          PropertyState.Update(0);
        }
      }
    }

    private void CreateActualStateProperty(IDDK ddk)
    {
      if (m_CommandData.ContainsKey(CommandKey.ActualState) && StateText != null && StateText.Length > 1)
      {
        // Range 0 to 2, where 2 is the in-transit value; each StateText entry becomes a named
        // value equal to its index.
        var type = ddk.CreateInt(0, s_IntransitStateValue);
        for (var i = 0; i < StateText.Length; i++)
        {
          type.AddNamedValue(StateText[i], i);
        }
        type.NamedValuesOnly = true;
        PropertyActualState = Device.CreateProperty(CommandKey.ActualState.ToString(), HelpId.ActualState, type);
        PropertyActualState.Update(0);
        var data = m_CommandData[CommandKey.ActualState];
        PropertiesData[PropertyActualState] = data;
        // Lets the emulator answer a state set with a matching actual-state reply.
        m_Emulator.ActualStateCommandData = data;
        EmulatorHelper.Add(data.CommandInfos.Getter(), m_Emulator.GetActualState);
      }
    }

    /// <summary>
    /// Duration range in seconds, 0.01 to 59999.9 with two decimals.
    /// </summary>
    private static readonly double s_DurationMinimum = 0.01;
    private static readonly double s_DurationMaximum = 59999.9;
    private static readonly int s_DurationPrecision = 2;

    private void CreateValveCycleProperties(IDDK ddk)
    {
      // Separate types keep the Off name, added below for the expire limit, off the counter value.
      // The two limits share limitType, so the warning limit also shows that name when both keys
      // exist.
      var valueType = ddk.CreateInt(s_ValveCycleMin, s_ValveCycleMax);
      var limitType = ddk.CreateInt(s_ValveCycleMin, s_ValveCycleMax);
      // The struct and the preflight usage check exist when any of the three counter keys is
      // present.
      if (m_CommandData.ContainsKey(CommandKey.UsageCounter) ||
          m_CommandData.ContainsKey(CommandKey.UsageExpireLimit) || m_CommandData.ContainsKey(CommandKey.UsageWarningLimit))
      {
        ValveCycleStruct = Device.CreateStruct(s_ValveCycle, HelpId.ValveCyclesCounter);
        Device.OnBatchPreflightBegin += OnBatchPreflightBegin;
      }

      if (m_CommandData.ContainsKey(CommandKey.UsageCounter))
      {
        // The reset command exists only when there is a counter to reset.
        CreateResetValveCycleCommand();

        ValveCycleValueProperty =
          ValveCycleStruct.CreateStandardProperty(StandardPropertyID.ProgrammedValue, valueType);
        ValveCycleValueProperty.HelpText = HelpId.ValveCyclesCounterValue;
        ValveCycleValueProperty.Writeable = false;
        ValveCycleValueProperty.AuditLevel = AuditLevel.Off;
        ValveCycleValueProperty.Update(s_ValveCycleValueDefault);
        var data = m_CommandData[CommandKey.UsageCounter];
        PropertiesData[ValveCycleValueProperty] = data;
        m_Emulator.UsageCounterCommandData = data;
        EmulatorHelper.Add(data.CommandInfos, m_Emulator.GetValveCycleValue, m_Emulator.SetValveCycleValue);

        // Reading or writing the struct itself goes to the counter value.
        ValveCycleStruct.DefaultGetProperty = ValveCycleValueProperty;
        ValveCycleStruct.DefaultSetProperty = ValveCycleValueProperty;
      }

      if (m_CommandData.ContainsKey(CommandKey.UsageExpireLimit))
      {
        limitType.AddNamedValue(CommonStringId.Off.ToString(), 0);
        ValveCycleExpireProperty =
          ValveCycleStruct.CreateStandardProperty(StandardPropertyID.HighAlarm, limitType);
        ValveCycleExpireProperty.Update(s_ValveCycleExpireDefault);
        ValveCycleExpireProperty.Writeable = true;
        ValveCycleExpireProperty.HelpText = HelpId.ValveCyclesCounterError;
        // OnSetProperty forwards only properties that have an entry in PropertiesData.
        ValveCycleExpireProperty.OnSetProperty += OnSetProperty;
        var data = m_CommandData[CommandKey.UsageExpireLimit];
        PropertiesData[ValveCycleExpireProperty] = data;
        EmulatorHelper.Add(data.CommandInfos, m_Emulator.GetValveCycleLimit, m_Emulator.SetValveCycleLimit);
      }

      if (m_CommandData.ContainsKey(CommandKey.UsageWarningLimit))
      {
        ValveCycleWarningProperty =
          ValveCycleStruct.CreateStandardProperty(StandardPropertyID.LowAlarm, limitType);
        ValveCycleWarningProperty.Update(s_ValveCycleWarningDefault);
        ValveCycleWarningProperty.Writeable = true;
        ValveCycleWarningProperty.HelpText = HelpId.ValveCyclesCounterWarning;
        ValveCycleWarningProperty.OnSetProperty += OnSetProperty;
        var data = m_CommandData[CommandKey.UsageWarningLimit];
        PropertiesData[ValveCycleWarningProperty] = data;
        EmulatorHelper.Add(data.CommandInfos, m_Emulator.GetValveCycleWarning, m_Emulator.SetValveCycleWarning);
      }
    }

    /// <summary>
    /// Created on first use, because CreateTypeProperty and the other builders add entries through
    /// this property.
    /// </summary>
    internal IDictionary<IProperty, CommandData> PropertiesData
    {
      get
      {
        if (m_PropertiesData == null)
        {
          m_PropertiesData = new Dictionary<IProperty, CommandData>();
        }
        return m_PropertiesData;
      }
    }

    public string[] ValveTypeText { get; set; }
    public string[] StateText { get; set; }
    public string[] CommandHelpText { get; set; }

    /// <summary>
    /// Both duration parameters are read back through FindParameter in the handlers, so these
    /// fields are only assigned.
    /// </summary>
    IDoubleParameter m_OffCommandDurationParameter;
    IDoubleParameter m_OnCommandDurationParameter;
    ICommand m_OffCommand;
    ICommand m_OnCommand;

    /// <summary>
    /// The first command is named from StateText[0] and sends 0, the second from StateText[1] and
    /// sends 1; each takes an optional duration in seconds.
    /// </summary>
    private void CreateCommands(IDDK ddk)
    {
      m_OffCommand = Device.CreateCommand(StateText[0], CommandHelpText[0]);
      m_OnCommand = Device.CreateCommand(StateText[1], CommandHelpText[1]);

      var durationType = ddk.CreateDouble(s_DurationMinimum, s_DurationMaximum, s_DurationPrecision);
      durationType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Second);
      m_OffCommandDurationParameter = m_OffCommand.AddParameter(CommonStringId.Duration.ToString(),
        HelpId.DeviceStateDuration, durationType);
      m_OnCommandDurationParameter = m_OnCommand.AddParameter(CommonStringId.Duration.ToString(),
        HelpId.DeviceStateDuration, durationType);

      m_OnCommand.OnCommand += OnOnCommand;
      m_OffCommand.OnCommand += OnOffCommand;
    }

    private void OnOffCommand(CommandEventArgs args)
    {
      // Null when the value is not an IDoubleParameterValue; DoCommand then sends the state
      // without touching the duration.
      var durationParameter =
        args.ParameterValue(m_OffCommand.FindParameter(CommonStringId.Duration.ToString())) as
          IDoubleParameterValue;
      DoCommand(durationParameter, 0);
    }

    private void OnOnCommand(CommandEventArgs args)
    {
      var durationParameter =
        args.ParameterValue(m_OnCommand.FindParameter(CommonStringId.Duration.ToString())) as
          IDoubleParameterValue;
      DoCommand(durationParameter, 1);
    }

    /// <summary>
    /// Stores the duration before starting the timer, because InitiateDurationTimer reads the
    /// property. Example: the second command with Duration 2.5 stores 2.5, starts a 2500 ms timer
    /// and sends 1; on expiry OnDurationTimer sends 0.
    /// </summary>
    private void DoCommand(IDoubleParameterValue duration, short state)
    {
      if (duration != null)
      {
        m_PropertyDuration.Update(duration.Value);
        InitiateDurationTimer();
      }

      DriverHelper.AddCommand(Communication, PropertiesData[PropertyState], state);
    }

    /// <summary>
    /// Index 0 names state value 0 and index 1 names state value 1.
    /// </summary>
    private static readonly string[] s_StateDefaultText = new[]
    {
      CommonStringId.Open.ToString(),
      CommonStringId.Closed.ToString()
    };

    private static readonly string[] s_CommandHelpDefaultText = new[]
    {
      HelpId.DeviceOff,
      HelpId.DeviceOn
    };

    private void CreateResetValveCycleCommand()
    {
      // The name is the enum member name followed by ValveCycle.
      ValveCycleResetCommand = Device.CreateCommand(StandardCommandID.Reset.ToString() + s_ValveCycle, HelpId.ValveCyclesReset);
      ValveCycleResetCommand.AuditLevel = AuditLevel.Off;
      ValveCycleResetCommand.OnCommand += OnResetCommand;
    }

    private void OnResetCommand(CommandEventArgs args)
    {
      // Resetting writes 0 through the counter's command data, not through the property.
      DriverHelper.AddCommand(Communication, m_CommandData[CommandKey.UsageCounter], 0);
    }

    private void OnSetProperty(SetPropertyEventArgs args)
    {
      if (PropertiesData.ContainsKey(args.Property))
      {
        DriverHelper.AddCommand(Communication, PropertiesData[args.Property], args);
      }
    }

    private void OnSetDurationProperty(SetPropertyEventArgs args)
    {
      // Stores the new duration first so the timer uses it. The current state is then resent with
      // 0 used when the state has no value.
      DriverHelper.SimplyUpdatePropertyV2(args);
      InitiateDurationTimer();

      // deal with new durations: need another command based on the current open/close
      var value = (short)PropertyState.Value.GetValueOrDefault();
      DriverHelper.AddCommand(Communication, PropertiesData[PropertyState].Setter(), value);
    }

    /// <summary>
    /// One-shot timer: the duration in seconds times 1000 gives the interval in milliseconds, so
    /// 0.01 s gives 10 ms. An older timer is disposed first, so only the latest duration fires.
    /// </summary>
    protected void InitiateDurationTimer()
    {
      if (m_PropertyDuration.Value != null)
      {
        if (m_DurationTimer != null)
        {
          m_DurationTimer.Dispose();
          m_DurationTimer = null;
        }
        m_DurationTimer = new Timer();

        var interval = m_PropertyDuration.Value.Value;

        // converting seconds to milliseconds for the timer
        m_DurationTimer.Interval = (interval * 1000);

        m_DurationTimer.Elapsed += OnDurationTimer;
        m_DurationTimer.AutoReset = false;
        m_DurationTimer.Start();
      }
    }

    /// <summary>
    /// System.Timers raises Elapsed on a thread-pool thread, hence the lock. State 0 becomes 1 and
    /// any other value becomes 0. Clearing the duration stops later state sets from restarting the
    /// timer.
    /// </summary>
    private void OnDurationTimer(object sender, ElapsedEventArgs e)
    {
      lock (m_SyncObject)
      {
        var value = (short)PropertyState.Value.GetValueOrDefault();
        var newValue = value == 0 ? (short)1 : (short)0;
        DriverHelper.AddCommand(Communication, PropertiesData[PropertyState].Setter(), newValue);
        // 'clear' duration
        m_PropertyDuration.Update(null);

        if (m_DurationTimer != null)
        {
          m_DurationTimer.Dispose();
          m_DurationTimer = null;
        }
      }
    }

    /// <summary>
    /// A warning limit above the expire limit, both not Off, yields only that error and skips the
    /// counter checks. Otherwise the expire check comes first. Example: warning 14000, expire
    /// 15000, counter 14500 gives a warning; counter 15000 gives an error.
    /// </summary>
    private void CheckValveUsage()
    {
      if (ValveCycleWarning != CommonConstants.Off && ValveCycleExpire != CommonConstants.Off &&
          ValveCycleWarning > ValveCycleExpire)
      {
        Device.AuditMessage(AuditLevel.Error, Resources.WarningExceedsLimit);
      }
      else
      {
        if (ValveCycleValueProperty != null)
        {
          if (ValveCycleExpire != CommonConstants.Off && ValveCycleValue >= ValveCycleExpire)
          {
            Device.AuditMessage(AuditLevel.Error,
              string.Format(CultureInfo.CurrentCulture, Resources.CounterExceedsLimit, s_ValveCycle,
                ValveCycleValue,
                ValveCycleExpire));
          }
          else if (ValveCycleWarning != CommonConstants.Off && ValveCycleValue >= ValveCycleWarning)
          {
            Device.AuditMessage(AuditLevel.Warning,
              string.Format(CultureInfo.CurrentCulture, Resources.CounterExceedsWarning, s_ValveCycle,
                ValveCycleValue,
                ValveCycleWarning));
          }
        }
      }
    }

    /// <summary>
    /// Checks valve usage at the start of each batch preflight.
    /// </summary>
    private void OnBatchPreflightBegin(BatchPreflightEventArgs args)
    {
      CheckValveUsage();
    }

    /// <summary>
    /// The in-transit value of the actual-state property.
    /// </summary>
    private static readonly int s_IntransitStateValue = 2;

    public enum CommandKey
    {
      State,
      ActualState,
      UsageCounter,
      UsageWarningLimit,
      UsageExpireLimit,
      Type,
      IncrementInjection
    }

    private static readonly string s_ValveType = "ValveType";
    private static readonly string s_ValveCycle = "ValveCycle";
    private static readonly int s_ValveCycleMin = 0;
    private static readonly int s_ValveCycleMax = 30000;
    private static readonly int s_ValveCycleValueDefault = 11;
    private static readonly int s_ValveCycleWarningDefault = 14000;
    private static readonly int s_ValveCycleExpireDefault = 15000;

    private IStruct ValveCycleStruct { get; set; }
    private IIntProperty ValveCycleValueProperty { get; set; }
    private IIntProperty ValveCycleExpireProperty { get; set; }
    private IIntProperty ValveCycleWarningProperty { get; set; }

    /// <summary>
    /// Each of these returns CommonConstants.Off when its property was not created, and 0 when the
    /// property has no value.
    /// </summary>
    private int ValveCycleValue =>
      ValveCycleValueProperty != null ? ValveCycleValueProperty.Value.GetValueOrDefault() : CommonConstants.Off;

    private int ValveCycleExpire =>
      ValveCycleExpireProperty != null ? ValveCycleExpireProperty.Value.GetValueOrDefault() : CommonConstants.Off;

    private int ValveCycleWarning =>
      ValveCycleWarningProperty != null ? ValveCycleWarningProperty.Value.GetValueOrDefault() : CommonConstants.Off;

    private ICommand ValveCycleResetCommand { get; set; }

    /// <summary>
    /// Optional; for inject valves each state poll sets it true exactly when the state is 1.
    /// </summary>
    public IInputPort_Provider InputPort { get; set; }

    private IIntProperty PropertyType { get; set; }
    private IIntProperty PropertyState { get; set; }
    public bool InjectValveDevice { get; set; }
    private short PreviousInjectLoadState { get; set; }
    /// <summary>
    /// True between the BeginSample and EndSample broadcasts.
    /// </summary>
    private bool RunningSample { get; set; }
    private IIntProperty PropertyActualState { get; set; }

    /// <summary>
    /// One status command per mapped property. For an inject valve with an input port, the state
    /// poll instead updates the property and port, may send an injection increment, and then stores
    /// the previous state. That order matters, because SendIncrementInjection compares against the
    /// old value.
    /// </summary>
    protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
    {
      var statusCommands = new List<IFirmwareCommand>();
      foreach (var property in PropertiesData.Keys)
      {
        if (InjectValveDevice && InputPort != null && property == PropertyState)
        {
          statusCommands.Add(new FirmwareCommand(PropertiesData[property].Getter(), x =>
          {
            // A null reply leaves the state, port and previous state unchanged.
            if (x != null)
            {
              var value = DriverHelper.ConvertValue<short, short>(x);
              PropertyState.Update(value);
              InputPort.Update(value == 1);
              SendIncrementInjection(value);
              PreviousInjectLoadState = value;
            }
          }));
        }
        else
        {
          statusCommands.Add(DriverHelper.CreateUpdateCommand(property, Device, PropertiesData[property]));
        }
      }
      return statusCommands;
    }

    private void OnBroadcast(BroadcastEventArgs args)
    {
      switch (args.Broadcast)
      {
        case Broadcast.BeginSample:
          RunningSample = true;
          break;

        case Broadcast.EndSample:
          RunningSample = false;
          break;
      }
    }

    /// <summary>
    /// Sends only on a change to 1 while a sample runs. Example: previous 0 and a poll of 1 sends
    /// once; the next poll of 1 sends nothing, because the previous state is now 1.
    /// </summary>
    private void SendIncrementInjection(short value)
    {
      if (m_CommandData.ContainsKey(CommandKey.IncrementInjection) && value == 1 && value != PreviousInjectLoadState && RunningSample)
      {
        DriverHelper.AddCommand(Communication, m_CommandData[CommandKey.IncrementInjection].CommandInfos.Setter(), UserDataHelper.InjectionIncrementParameter);
        UserDataHelper.LogUserData(Device, UserDataName.InjectionIncrement, UserDataHelper.InjectionIncrementParameter);
      }
    }

    /// <summary>
    /// Sends the state directly, without touching the duration timer.
    /// </summary>
    public void SetState(ushort state)
    {
      DriverHelper.AddCommand(Communication, PropertiesData[PropertyState].Setter(), state);
    }

    #region implement IDisposable

    /// <summary>
    /// Unsubscribes before closing so a pending timer cannot raise OnDurationTimer on a disposed
    /// object.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // do we have a timer initialized ? - clean it
        if (m_DurationTimer != null)
        {
          m_DurationTimer.Elapsed -= OnDurationTimer;
          m_DurationTimer.Close();
          m_DurationTimer.Dispose();
          m_DurationTimer = null;
        }
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion implement IDisposable

    /// <summary>
    /// Simulated register values start at the same defaults the driver shows for counter, warning
    /// and expire limits.
    /// </summary>
    private class OutputStateEmulator
    {
      /// <summary>
      /// Set only when the ActualState or UsageCounter keys exist; null otherwise.
      /// </summary>
      internal CommandData ActualStateCommandData { private get; set; }
      internal CommandData UsageCounterCommandData { private get; set; }
      
      private short m_Type;
      private short m_State;
      private short m_Actual;
      private int m_ValveCycleValue = s_ValveCycleValueDefault;
      private int m_ValveCycleWarning = s_ValveCycleWarningDefault;
      private int m_ValveCycleExpire = s_ValveCycleExpireDefault;
      private short m_IncrementInjectionParameter = UserDataHelper.InjectionIncrementParameter;

      public byte[] GetType(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_Type);
      }

      public byte[] SetType(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_Type);
      }

      public byte[] GetState(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_State);
      }

      /// <summary>
      /// Answers the set and, when actual state is emulated, also returns an actual-state reply
      /// built from the getter command that copies the new state. Both replies are joined into one
      /// byte array.
      /// </summary>
      public byte[] SetState(byte[] data)
      {
        var response = CommunicationHelper.DefaultSetResponse(data, ref m_State);
        byte[] actualResponse = null;
        if (ActualStateCommandData != null)
        {
          actualResponse = CommunicationHelper.CreateSimulateResponse(() =>
              {
                m_Actual = m_State;
                return m_Actual;
              },
            ActualStateCommandData.Getter(), ref m_Actual);
        }
        return CommunicationHelper.PacketListToBytesArray(new List<byte[]> { response, actualResponse });
      }

      public byte[] GetActualState(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_Actual);
      }

      public byte[] GetValveCycleValue(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_ValveCycleValue);
      }

      public byte[] SetValveCycleValue(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_ValveCycleValue);
      }

      public byte[] GetValveCycleLimit(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_ValveCycleExpire);
      }

      public byte[] SetValveCycleLimit(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_ValveCycleExpire);
      }

      public byte[] GetValveCycleWarning(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_ValveCycleWarning);
      }

      public byte[] SetValveCycleWarning(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_ValveCycleWarning);
      }

      /// <summary>
      /// The simulated module counts each injection in the valve's usage counter and reports it.
      /// </summary>
      internal byte[] SetIncrementInjection(byte[] data)
      {
        var response = CommunicationHelper.DefaultSetResponse(data, ref m_IncrementInjectionParameter);
        // The lambda yields the counter plus the stored increment; the counter field is passed by
        // reference together with the counter's getter command, so the extra reply has the form of
        // a counter read.
        var counterResponse = UsageCounterCommandData == null ? null : CommunicationHelper.CreateSimulateResponse(
          () => m_ValveCycleValue + m_IncrementInjectionParameter, UsageCounterCommandData.Getter(), ref m_ValveCycleValue);
        return CommunicationHelper.PacketListToBytesArray(new List<byte[]> { response, counterResponse });
      }
    }
  }
}
