/*
 * Exposes one digital input of an instrument as a device with three properties: an input mode, a
 * read-only on/off state and a control function. Each property is bound to a firmware command
 * taken from the caller's command table. The constructor checks its arguments, creates the device
 * and the properties, records each property's command in PropertiesData, then registers emulator
 * handlers for the same commands. CreateStatusCommands turns that property table into poll
 * commands. For the state property, the poll also forwards the read value to InputPort when one is
 * attached. InitializeMode and InitializeFunction write values straight to the firmware through
 * the same table.
 */
using System;
using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Provides a common base implementation for a general function
    /// </summary>
    public class InputState : ConnectableSymbolGroup
    {
        #region Constructor


        /// <summary>
        /// Creates and initializes the symbol group
        /// </summary>
        /// <param name="ddk">The DDK container for this instance</param>
        /// <param name="owner">The owner of this instance</param>
        /// <param name="communicationProvider">The provider of serial or USB communication</param>
        /// <param name="name">The name</param>
        /// <param name="commandData">The commands</param>
        /// <param name="stateText">The state text</param>
        /// <param name="modesText">The mode text</param>
        public InputState(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, string name, IDictionary<CommandKey, FirmwareCommandData> commandData, string[] stateText, string[] modesText)
        {
            // A null stateText or modesText is allowed and keeps the defaults set by the field
            // initializers; any other argument that is null, or an empty name, throws.
            if (ddk == null)
                throw new ArgumentNullException("ddk");
            if (communicationProvider == null)
                throw new ArgumentNullException("communicationProvider");
            if (owner == null)
                throw new ArgumentNullException("owner");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (commandData == null)
                throw new ArgumentNullException("commandData");
            if (stateText != null)
            {
                // Exactly two entries are needed because CreateProperties passes entries 0 and 1
                // as the names of the Boolean state values.
                if (stateText.Length != 2)
                    throw new ArgumentOutOfRangeException("stateText");
                m_StateText = stateText;
            }
            if (modesText != null)
            {
                // At least one mode is needed, since the mode type's range is 0 to Length - 1;
                // with an empty array the maximum would be -1.
                if (1 > modesText.Length)
                    throw new ArgumentOutOfRangeException("modesText");
                m_ModesText = modesText;
            }
            CommunicationProvider = communicationProvider;

            m_DDK = ddk;
            m_OwnerDevice = owner;
            m_Name = name;
            m_CommandData = commandData;

            // The device must exist before CreateProperties, which creates every property on
            // m_Device. CreateProperties and the emulator lines below read all three CommandKey
            // entries from commandData, so each must be present or the indexer throws.
            CreateDevice();
            CreateProperties();

            // Mode and control function get both a getter and a setter handler, while the input
            // state registers only its getter, matching the read-only state property.
            EmulatorHelper.Add(m_CommandData[CommandKey.Mode], m_Emulator.GetMode, m_Emulator.SetMode);
            EmulatorHelper.Add(m_CommandData[CommandKey.GetInput].Getter, m_Emulator.GetInput);
            EmulatorHelper.Add(m_CommandData[CommandKey.InputCtrlFunc], m_Emulator.GetCtrlFunc, m_Emulator.SetCtrlFunc);

        }

        /// <summary>
        /// Creates and initializes the symbol group
        /// </summary>
        /// <param name="ddk">The DDK container for this instance</param>
        /// <param name="owner">The owner of this instance</param>
        /// <param name="communicationProvider">The provider of serial or USB communication</param>
        /// <param name="name">The name</param>
        /// <param name="commandData">The commands</param>
        public InputState(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, string name, IDictionary<CommandKey, FirmwareCommandData> commandData)
            : this(ddk, owner, communicationProvider, name, commandData, m_DefaultStateText, m_DefaultModesText)
        { }

        #endregion


        #region Managed Resources

        private void CreateDevice()
        {
            m_Device = m_DDK.CreateDevice(m_Name, HelpId.InputDevice);
            m_Device.SetOwner(m_OwnerDevice);
        }

        private void CreateProperties()
        {
            // Add user selectable input modes
            ITypeInt type = m_DDK.CreateInt(0, m_ModesText.Length - 1);
            // Each mode text becomes the name of its index, so with three texts the property
            // accepts 0, 1 and 2 and shows the matching names.
            for (int i = 0; i < m_ModesText.Length; i++)
                type.AddNamedValue(m_ModesText[i], i);
            m_TriggerModeProperty = m_Device.CreateProperty(CommonStringId.Mode.ToString(), HelpId.InputMode, type);
            // The mode starts at 0, the first mode text, until a poll or write changes it.
            m_TriggerModeProperty.Update(0);
            // PropertiesData links each property to its firmware command; CreateStatusCommands
            // polls every entry, and InitializeMode and InitializeFunction look up their setters
            // here.
            this.PropertiesData[m_TriggerModeProperty] = m_CommandData[CommandKey.Mode];

            // create read only state property
            m_StateProperty = m_Device.CreateBooleanProperty(CommonStringId.State.ToString(), HelpId.InputState, m_StateText[0], m_StateText[1]);
            m_StateProperty.Update(0);
            this.PropertiesData[m_StateProperty] = m_CommandData[CommandKey.GetInput];

            // create ctrl func property
            // (no names and limits for function values since this is overwritten based on the firmware control function in the derived classes).	
            ITypeInt funcType = m_DDK.CreateInt(0, int.MaxValue);
            m_FunctionsProperty = m_Device.CreateProperty(CommonStringId.Function.ToString(), HelpId.InputFunction, funcType);
            m_FunctionsProperty.Update(0);
            // AuditLevel must be MSB
            m_FunctionsProperty.AuditLevel = AuditLevel.Msb;
            this.PropertiesData[m_FunctionsProperty] = m_CommandData[CommandKey.InputCtrlFunc];
        }

        private readonly static string[] m_DefaultStateText = { CommonConstants.TtlOn, CommonConstants.TtlOff };
        private readonly static string[] m_DefaultModesText = CommonConstants.DefaultModesText;
        private readonly string[] m_StateText = m_DefaultStateText;
        private readonly string[] m_ModesText = m_DefaultModesText;

        #region Emulator

        /// <summary>
        /// Holds the values that the emulator handlers registered in the constructor read and
        /// write.
        /// </summary>
        private InputStateEmulator m_Emulator = new InputStateEmulator();

        /// <summary>
        /// Keeps one stored value per command. Each Get method answers a request with its stored
        /// value through CommunicationHelper. Each Set method passes its field by reference so the
        /// helper can replace it from the request.
        /// </summary>
        class InputStateEmulator
        {
            public byte[] GetMode(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Mode);
            }

            public byte[] SetMode(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_Mode);
            }

            public byte[] GetInput(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Input);
            }

            public byte[] GetCtrlFunc(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CtrlFunc);
            }

            public byte[] SetCtrlFunc(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CtrlFunc);
            }

            short m_Mode;
            short m_Input;
            int m_CtrlFunc;
        }

        #endregion

        #endregion


        #region Methods

        /// <summary>
        /// Initializes the mode of the InputEvent
        /// </summary>
        /// <param name="mode">The mode</param>
        public void InitializeMode(short mode)
        {
            // Sends the mode as a one-way command through the mode command's setter;
            // m_TriggerModeProperty itself is not updated here.
            Communication.Execute(Command.CreateOneWayCommand<short>(this.PropertiesData[m_TriggerModeProperty].Setter, mode));
        }


        /// <summary>
        /// Initializes the function of the InputEvent
        /// </summary>
        /// <param name="function">The function</param>
        public void InitializeFunction(int function)
        {
            // Sends the function through the control function command's setter without updating
            // m_FunctionsProperty.
            Communication.Execute(Command.CreateOneWayCommand<int>(this.PropertiesData[m_FunctionsProperty].Setter, function));
        }

        #endregion


        #region Fields

        private IDDK m_DDK;
        private IDevice m_OwnerDevice;
        private IDevice m_Device;
        private IIntProperty m_TriggerModeProperty;
        private IIntProperty m_StateProperty;
        private IIntProperty m_FunctionsProperty;
        private string m_Name;

        /// <summary>
        /// Optional receiver of the input state as a bool. It must be set before StatusCommands is
        /// first read, because the base class builds and caches the poll commands once and the
        /// check happens only then.
        /// </summary>
        public IInputPort_Provider InputPort { get; set; }

        #endregion

        #region Mapping

        /// <summary>
        /// Keys of the command table passed to the constructor; all three must be present.
        /// </summary>
        public enum CommandKey
        {
            Mode,
            InputCtrlFunc,
            GetInput,
        }

        private IDictionary<CommandKey, FirmwareCommandData> m_CommandData;
        private IDictionary<IProperty, FirmwareCommandData> m_PropertiesData;
        private IDictionary<IProperty, FirmwareCommandData> PropertiesData
        {
            // Created on first access; it holds one entry per property added in CreateProperties.
            get { if (m_PropertiesData == null)m_PropertiesData = new Dictionary<IProperty, FirmwareCommandData>(); return m_PropertiesData; }
        }

        #endregion

        protected override IEnumerable<Command> CreateStatusCommands()
        {
            List<Command> results = new List<Command>();
            foreach (IProperty property in PropertiesData.Keys)
            {
                // The state property gets a custom command when an input port is attached; every
                // other property, and the state property without a port, uses the plain update
                // command.
                if (property == m_StateProperty && InputPort != null)
                    results.Add(new Command(PropertiesData[property].Getter, 2, x =>
                    {
                        // A null reply is ignored, so the property and the port keep their last
                        // values.
                        if (x != null)
                        {
                            short state = DriverHelper.ConvertValue<short, short>(x);
                            m_StateProperty.Update(state);
                            // Only a value of exactly 1 counts as on: 1 gives true, while 0 or any
                            // other value gives false.
                            InputPort.Update(state == 1);
                        }
                    }));
                else
                    results.Add(DriverHelper.CreateUpdateCommand(property, this.PropertiesData[property]));
            }
            return results;
        }
    }
}
