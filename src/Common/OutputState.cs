/*
 * Exposes one switchable output of an instrument as a device with a writable state property, a
 * duration property and two commands that switch the state off or on. Writing the state, running a
 * command or writing the duration sends the state through the firmware command stored under
 * CommandKey.State and can start a one-shot timer. When that timer fires, the opposite state is
 * sent and the duration cleared, so the output stays switched for that many seconds.
 * PropertiesData maps each property to its firmware command for status polling, and an emulator
 * answers the same command from a stored value. When the inject valve state texts are passed, the
 * poll also forwards the state to InputPort.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    #pragma warning disable 1591

    /// <summary>
    /// Provides a common base implementation for a general function
    /// </summary>
    public class OutputState : ConnectableSymbolGroup
    {
        /// <summary>
        /// Durations are limited to 0.01 to 59999.9 seconds with two decimals; the same limits
        /// serve the Duration property and both command parameters.
        /// </summary>
        private static readonly double m_DurationMinimum = 0.01;
        private static readonly double m_DurationMaximum = 59999.9;
        private static readonly int m_DurationPrecision = 2;


        #region Constructor

        public OutputState(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, string name, IDictionary<CommandKey, FirmwareCommandData> commandData)
            : this(ddk, owner, communicationProvider, name, commandData, m_StateDefaultText)
        { }


        public OutputState(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, string name, IDictionary<CommandKey, FirmwareCommandData> commandData, string[] stateText)
            : this(ddk, owner, communicationProvider, name, commandData, stateText, m_CommandHelpDefaultText)
        { }


        public OutputState(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, string name, IDictionary<CommandKey, FirmwareCommandData> commandData, string[] stateText, string[] commandHelpText)
        {
            // A null stateText or commandHelpText keeps the defaults from the field initializers;
            // other null arguments and an empty name throw.
            if (communicationProvider == null)
                throw new ArgumentNullException("communicationProvider");
            if (commandData == null)
                throw new ArgumentNullException("commandData");
            if (ddk == null)
                throw new ArgumentNullException("ddk");
            if (owner == null)
                throw new ArgumentNullException("owner");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if(stateText != null)
            {
                // Two or three texts are accepted; here only the first two are read, as the
                // Boolean property's names and as the names of the off and on commands.
                if (stateText.Length != 2 && stateText.Length != 3)
                    throw new ArgumentOutOfRangeException("stateText");
                m_StateText = stateText;
            }
            // CreateCommands reads entries 0 and 1 as help texts for the off and on commands, so
            // at least two entries are needed.
            if (commandHelpText != null)
                m_CommandHelpText = commandHelpText;

            CommunicationProvider = communicationProvider;
            m_CommandData = commandData;
            // This is a reference comparison on the parameter: it is true only when the caller
            // passes one of those two shared arrays itself, not a copy with equal texts, and false
            // for null.
            this.InjectValveDevice = (stateText == CommonConstants.InjectValveStates || stateText == CommonConstants.InjectValve3States);
            // Runs after m_CommandData is set because CreateProperties reads the state command
            // from it.
            Create(ddk, owner, name);
        }

        private void Create(IDDK ddk, IDevice owner, string name)
        {
            m_Device = ddk.CreateDevice(name, HelpId.State);
            m_Device.SetOwner(owner);
            // Properties come before commands; both rely on m_Device created just above.
            CreateProperties(ddk);
            CreateCommands(ddk);
        }

        #endregion


        #region Managed Resources

        #region Emulator

        /// <summary>
        /// Stores the single state value used to answer the emulated get and set of the state
        /// command.
        /// </summary>
        private OutputStateEmulator m_Emulator = new OutputStateEmulator();
        class OutputStateEmulator
        {
            public byte[] GetState(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_State);
            }

            public byte[] SetState(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_State);
            }

            short m_State;
        }

        #endregion

        #endregion

        #region Unmanaged Resources

        protected IDevice m_Device;
        protected readonly string[] m_StateText = m_StateDefaultText;
        private readonly static string[] m_StateDefaultText = { CommonStringId.Open.ToString(), CommonStringId.Closed.ToString() };
        private readonly static string[] m_CommandHelpDefaultText = { HelpId.DeviceOff, HelpId.DeviceOn };
        private readonly string[] m_CommandHelpText = m_CommandHelpDefaultText;
        private IDictionary<CommandKey, FirmwareCommandData> m_CommandData;
        private IDoubleProperty m_PropertyDuration;
        /// <summary>
        /// Guards the timer callback, which System.Timers.Timer raises on a thread-pool thread.
        /// </summary>
        private object m_SyncObject = new object();

        private IDictionary<IProperty, FirmwareCommandData> m_PropertiesData;
        /// <summary>
        /// One-shot timer for the current duration; it is replaced on each restart and is disposed
        /// and cleared when it fires.
        /// </summary>
        private Timer m_DurationTimer;

        private IDoubleParameter m_OffCommandDurationParameter;
        private IDoubleParameter m_OnCommandDurationParameter;
        private ICommand m_OffCommand;
        private ICommand m_OnCommand;

        /// <summary>
        /// Set by CreateStateProperty; every send of the state goes through the command stored for
        /// it in PropertiesData.
        /// </summary>
        protected IIntProperty PropertyState { get; set; }
        public IInputPort_Provider InputPort { get; set; }
        private bool InjectValveDevice { get; set; }

        public enum CommandKey
        {
            State,
        }

        protected IDictionary<IProperty, FirmwareCommandData> PropertiesData
        {
            // Created on first access; CreateProperties adds the state property's entry.
            get { if (m_PropertiesData == null) m_PropertiesData = new Dictionary<IProperty, FirmwareCommandData>(); return m_PropertiesData; }
        }

        #endregion


        #region Methods

        private void CreateProperties(IDDK ddk)
        {
            CreateStateProperty(ddk);
            var stateData = m_CommandData[CommandKey.State];
            // The state property is the entry PropertiesData gets here; the duration property is
            // not added here.
            this.PropertiesData[PropertyState] = stateData;

            ITypeDouble type = ddk.CreateDouble(m_DurationMinimum, m_DurationMaximum, m_DurationPrecision);
            type.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.Sec);
            m_PropertyDuration = m_Device.CreateProperty(CommonStringId.Duration.ToString(), HelpId.DeviceStateDuration, type);
            // Writing the duration calls OnSetDurationProperty, which stores the value, starts the
            // timer and resends the current state.
            m_PropertyDuration.Writeable = true;
            m_PropertyDuration.OnSetProperty += OnSetDurationProperty;

            EmulatorHelper.Add(stateData, m_Emulator.GetState, m_Emulator.SetState);
        }



        /// <summary>
        /// Virtual so derived classes can build a different state property. An override must set
        /// PropertyState, because CreateProperties uses it right after. The override runs during
        /// the base constructor, before any derived constructor body.
        /// </summary>
        protected virtual void CreateStateProperty(IDDK ddk)
        {
            PropertyState = m_Device.CreateBooleanProperty(CommonStringId.State.ToString(), HelpId.DeviceState, m_StateText[0], m_StateText[1]);
            PropertyState.Writeable = true;
            PropertyState.Update(0);
            PropertyState.OnSetProperty += new SetPropertyEventHandler(delegate(SetPropertyEventArgs args)
            {
                // The timer starts before the send, using whatever duration is stored; if none is
                // stored the state simply stays.
                InitiateDurationTimer();
                Communication.Execute(Command.CreateOneWayCommand(PropertiesData[args.Property].Setter, args, PropertiesData[args.Property].PropertyConverter));
                // Shown at once, so that the timer reverts this state even before the poll reads it.
                DriverHelper.SimplyUpdateProperty(args);
            });
        }

        private void CreateCommands(IDDK ddk)
        {
            // The off command takes its name from state text 0 and the on command from state text
            // 1; both get an optional Duration parameter of the same range.
            m_OffCommand = m_Device.CreateCommand(m_StateText[0], m_CommandHelpText[0]);
            m_OnCommand = m_Device.CreateCommand(m_StateText[1], m_CommandHelpText[1]);
            ITypeDouble type = ddk.CreateDouble(m_DurationMinimum, m_DurationMaximum, m_DurationPrecision);
            type.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.Sec);
            m_OffCommandDurationParameter = m_OffCommand.AddParameter(CommonStringId.Duration.ToString(), HelpId.DeviceStateDuration, type);
            m_OnCommandDurationParameter = m_OnCommand.AddParameter(CommonStringId.Duration.ToString(), HelpId.DeviceStateDuration, type);
            m_OnCommand.OnCommand += OnOnCommand;
            m_OffCommand.OnCommand += OnOffCommand;
        }

        private void OnOffCommand(CommandEventArgs args)
        {
            IDoubleParameterValue duration = args.ParameterValue(m_OffCommand.FindParameter(CommonStringId.Duration.ToString())) as IDoubleParameterValue;
            // Passes the optional duration and CommonConstants.Off; OnOnCommand does the same with
            // CommonConstants.On.
            DoCommand(duration, CommonConstants.Off);
        }

        private void OnOnCommand(CommandEventArgs args)
        {
            IDoubleParameterValue duration = args.ParameterValue(m_OnCommand.FindParameter(CommonStringId.Duration.ToString())) as IDoubleParameterValue;
            DoCommand(duration, CommonConstants.On);
        }

        private void DoCommand(IDoubleParameterValue duration, short state)
        {
            // A null duration means the parameter was not given; then the stored duration and any
            // running timer are left as they are.
            if (duration != null)
            {
                // The duration is stored first because InitiateDurationTimer reads it from
                // m_PropertyDuration.
                m_PropertyDuration.Update(duration.Value);
                InitiateDurationTimer();
            }
            Communication.Execute(
                Command.CreateOneWayCommand<short>(PropertiesData[PropertyState].Setter, state));
            // Shown at once, so that the timer reverts this state even before the poll reads it.
            PropertyState.Update(state);
        }

        private void OnSetDurationProperty(SetPropertyEventArgs args)
        {
            DriverHelper.SimplyUpdateProperty(args);
            InitiateDurationTimer();
            // The current state is resent unchanged; the timer started above later sends its
            // opposite.
            short newState = (short)PropertyState.Value.Value;
            Communication.Execute(Command.CreateOneWayCommand<short>(PropertiesData[PropertyState].Setter, newState));
        }

        protected void InitiateDurationTimer()
        {
            // Without a stored duration no timer starts and any running timer keeps going.
            if (!m_PropertyDuration.Value.HasValue)
                return;

            // A running timer is disposed first, so the countdown restarts from this call rather
            // than two timers toggling the state.
            if (m_DurationTimer != null)
            {
                m_DurationTimer.Dispose();
                m_DurationTimer = null;
            }

            m_DurationTimer = new Timer();
            double seconds = m_PropertyDuration.Value.Value;
            // Seconds to milliseconds: 2.5 s gives 2500 ms, and the duration limits give 10 ms to
            // 59,999,900 ms.
            m_DurationTimer.Interval = seconds * 1000;
            m_DurationTimer.Elapsed += OnDurationTimer;
            // AutoReset false makes the timer fire once.
            m_DurationTimer.AutoReset = false;
            m_DurationTimer.Start();
        }

        void OnDurationTimer(object sender, ElapsedEventArgs e)
        {
            lock (m_SyncObject)
            {
                // Flips the state: 0 becomes 1, and 1 or any other value becomes 0; PropertyState
                // itself is not updated here.
                short newState = ((short)PropertyState.Value.Value == 0) ? (short)1 : (short)0;
                Communication.Execute(Command.CreateOneWayCommand<short>(PropertiesData[PropertyState].Setter, newState));
                // Clearing the duration means later state writes start no timer until a new
                // duration is set.
                m_PropertyDuration.Update(null);
                if (m_DurationTimer != null)
                {
                    m_DurationTimer.Dispose();
                    m_DurationTimer = null;
                }
            }
        }
        #endregion

        protected override IEnumerable<Command> CreateStatusCommands()
        {
            List<Command> results = new List<Command>();
            foreach (IProperty property in PropertiesData.Keys)
            {
                // InjectValveDevice and InputPort are checked per property, so when both hold,
                // every entry in PropertiesData uses the forwarding command. StatusCommands caches
                // the result, so InputPort must be set before it is first read.
                if (InjectValveDevice && InputPort != null)
                    results.Add(new Command(PropertiesData[property].Getter, 2, x =>
                    {
                        if (x != null)
                        {
                            short state = DriverHelper.ConvertValue<short, short>(x);
                            this.PropertyState.Update(state);
                            // Only exactly 1 is forwarded as true; 0 or any other value gives
                            // false.
                            InputPort.Update(state == 1);
                        }
                    }));
                else
                    results.Add(DriverHelper.CreateUpdateCommand(property, this.PropertiesData[property]));
            }
            return results;
        }

        public void SetState(ushort state)
        {
            // Sends the state without updating PropertyState or touching the duration timer.
            Communication.Execute(Command.CreateOneWayCommand<ushort>(PropertiesData[PropertyState].Setter, state));
        }
    }
}
