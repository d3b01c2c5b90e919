using System;
using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
	/// Represents an external trigger input state and its related characteristics.
	/// </summary>
	public class InputState : ConnectableSymbolGroup
	{
		#region Members

	    /// <summary>
	    /// Current DDK instance
	    /// </summary>
	    readonly IDDK m_Ddk;
        /// <summary>
        /// Parent device.
        /// </summary>
        readonly IDevice m_OwnerDevice;

		/// <summary>
		/// Device to which our properties are attached.
		/// </summary>
        IDevice m_Device;

		/// <summary>
		/// Trigger mode property.
		/// </summary>
        IIntProperty m_TriggerModeProperty;

		/// <summary>
		/// Status property.
		/// </summary>
        IIntProperty m_StateProperty;
        
        /// <summary>
		/// Function property.
		/// </summary>
        IIntProperty m_FunctionsProperty;

		/// <summary>
		/// name of the device
		/// </summary>
        readonly string m_Name;

		/// <summary>
		/// string to display the state of TTL
		/// </summary>
        readonly string[] m_StateText = s_DefaultStateText;

        /// <summary>
		/// string to display the modes of Trigger
		/// </summary>
        readonly string[] m_ModesText = s_DefaultModesText;
        
        /// <summary>
		/// Get/set InputPort provider 
		/// </summary>
        public IInputPort_Provider InputPort { get; set; }
        
        /// <summary>
        /// The emulator state belongs to this instance and starts at zero for mode and control
        /// function.
        /// </summary>
        readonly InputStateEmulator m_Emulator = new InputStateEmulator();

	    /// <summary>
	    /// This must hold entries for Mode, GetInput and InputCtrlFunc. A missing key throws
	    /// KeyNotFoundException during construction.
	    /// </summary>
	    readonly IDictionary<CommandKey, CommandData> m_CommandData;
        IDictionary<IProperty, CommandData> m_PropertiesData;
        
        #endregion
		#region CommandKey Enum
		/// <summary>
		/// Represents the commands mandatory to the input state.
		/// </summary>
		public enum CommandKey
		{
            /// <summary>
            /// GetSetMode command key.
            /// </summary>
			Mode,

            /// <summary>
            /// InputCtrlFunc command key
            /// </summary>
            InputCtrlFunc,

            /// <summary>
            /// GetInput command key.
            /// </summary>
			GetInput,
		};
		#endregion

		#region Construction

		/// <summary>
		/// Initialize new instance of the InputStateDDK class.
		/// </summary>
		/// <param name="ddk">A DDK object to create the device and it's symbols with.</param>
        /// <param name="owner">The parent device.</param>
		/// <param name="communicationProvider">The device's CommunicationProvider.</param>
		/// <param name="name">The name of the device.</param>
		/// <param name="commandData">The Commands object which hold the calling informations for the input state.</param>
		/// <param name="stateText">A collection of two strings containing the 
        ///     activated and the deactivated string.</param>
		/// <param name="modesText">A collection which contains a string 
        ///     for each available trigger mode.</param>
		public InputState(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, 
                          string name, IDictionary<CommandKey, CommandData> commandData, 
                          string[] stateText, string[] modesText)
		{
			if (ddk == null)
			{
				throw new ArgumentNullException("ddk");
			}

			if (communicationProvider == null)
			{
				throw new ArgumentNullException("communicationProvider");
			}

            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }

			// An empty name is also rejected, with ArgumentNullException.
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}

            if (commandData == null) 
            {
                throw new ArgumentNullException("commandData");
            }

			// With null, the defaults stay. Exactly two entries are required, because
			// CreateProperties reads indices 0 and 1.
			if (stateText != null)
			{
				// Check length.
				if (2 != stateText.Length)
				{
					throw new ArgumentOutOfRangeException("stateText");
				}

				// Initialize the member containing the states possibilities.
				m_StateText = stateText;
			}

			// At least one mode is required, because the mode range is 0..Length-1 and would
			// otherwise have a maximum of -1.
			if (modesText != null)
			{
				// Check length.
				if (1 > modesText.Length)
				{
					throw new ArgumentOutOfRangeException("modesText");
				}

				// Initialize the member containing the mode possibilities.
				m_ModesText = modesText;
			}

            // The provider must be set before anything reads Communication.
            CommunicationProvider = communicationProvider;
        
			m_Ddk = ddk;
            m_OwnerDevice = owner;
			m_Name = name;
			m_CommandData = commandData;

			//-- Create device & properties --//
			CreateDevice();
			// CreateDevice must run first, because the properties are created on m_Device.
			CreateProperties();
            
            // Mode and InputCtrlFunc get both get and set emulation. GetInput registers only its
            // getter, so the input is read-only.
            EmulatorHelper.Add(m_CommandData[CommandKey.Mode].CommandInfos,
                m_Emulator.GetMode,
                m_Emulator.SetMode);

            EmulatorHelper.Add(m_CommandData[CommandKey.GetInput].Getter(),
                               m_Emulator.GetInput);
            
            EmulatorHelper.Add(m_CommandData[CommandKey.InputCtrlFunc].CommandInfos,
                m_Emulator.GetCtrlFunc,
                m_Emulator.SetCtrlFunc);

		}

		/// <summary>
		/// Initialize new instance of the InputStateDDK class using default string representations.
		/// </summary>
		/// <param name="ddk">A DDK object to create the device and it's symbols with.</param>
        /// <param name="owner">The parent device.</param>
		/// <param name="communicationProvider">The device's CommunicationProvider.</param>
		/// <param name="name">The name of the device.</param>
		/// <param name="commandData">The commands objects which contains the commands informations for the input state.</param>
        public InputState(IDDK ddk, IDevice owner, ICommunicationProvider communicationProvider, 
                          string name, IDictionary<CommandKey, CommandData> commandData)
            : this(ddk, owner, communicationProvider, name, commandData, s_DefaultStateText, s_DefaultModesText)
        {
        }
        #endregion

		#region Methods

		/// <summary>
		/// Creates a new device  under host Device.
		/// </summary>
		private void CreateDevice()
		{
			m_Device = m_Ddk.CreateDevice(m_Name, HelpId.InputDevice);
			m_Device.SetOwner(m_OwnerDevice);
		}

		/// <summary>
		/// Creates all Chromeleon properties for this input state.
		/// </summary>
		private void CreateProperties()
		{
            // One named value per mode text. Three texts give the range 0..2, named by index.
            ITypeInt modeType = m_Ddk.CreateInt(0, m_ModesText.Length - 1);

            for (int j = 0; j < m_ModesText.Length; ++j)
            {
                modeType.AddNamedValue(m_ModesText[j], j);
            }
            
            m_TriggerModeProperty = m_Device.CreateProperty(
                CommonStringId.Mode.ToString(), HelpId.InputMode, modeType);
            // These start at 0 so they show a value before the first poll reply.
            m_TriggerModeProperty.Update(0);

            PropertiesData[m_TriggerModeProperty] = m_CommandData[CommandKey.Mode];


            m_StateProperty = m_Device.CreateBooleanProperty(
                CommonStringId.State.ToString(), HelpId.InputState,
                m_StateText[0], m_StateText[1]);
            m_StateProperty.Update(0);
            
            PropertiesData[m_StateProperty] = m_CommandData[CommandKey.GetInput];

            var functionsType = m_Ddk.CreateInt(0, int.MaxValue);
            m_FunctionsProperty = m_Device.CreateProperty(
                CommonStringId.Function.ToString(), HelpId.InputFunction, functionsType);
            m_FunctionsProperty.Update(0);
            // Changes to the function value are written to the audit trail at Behavior level.
            m_FunctionsProperty.AuditLevel = AuditLevel.Behavior;

            PropertiesData[m_FunctionsProperty] = m_CommandData[CommandKey.InputCtrlFunc];
		}

        /// <summary>
        /// Initialize Mode
        /// </summary>
        /// <param name="mode">Mode value</param>
        public void InitializeMode(short mode)
        {
            // Mode is sent through the CommandData overload. The function below goes explicitly
            // through its Setter.
            DriverHelper.AddCommand(Communication, PropertiesData[m_TriggerModeProperty], mode);
        }

        /// <summary>
        /// Initialize InputFunction
        /// </summary>
        /// <param name="function">Input Ctrl Function value</param>
        public void InitializeFunction(int function)
        {
            DriverHelper.AddCommand(Communication, PropertiesData[m_FunctionsProperty].Setter(), function);
        }

		#region Polling
        IDictionary<IProperty, CommandData> PropertiesData
        {
            get
            {
                return m_PropertiesData ?? (m_PropertiesData = new Dictionary<IProperty, CommandData>());
            }
        }

	    /// <summary>
	    /// Returns all of the firmware commands needed for polling
	    /// </summary>
        protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
        {
            var commands = new List<IFirmwareCommand>();
            foreach(var symbol in PropertiesData.Keys)
            {
                // Only the state property gets a custom callback, and only if InputPort was
                // assigned before the status commands were first built. They are cached, so a
                // later assignment has no effect.
                if (symbol == m_StateProperty && InputPort != null)
                {
                    commands.Add(new FirmwareCommand(PropertiesData[symbol].Getter(), x =>
                    {
                        // A null reply is ignored, and the property keeps its last value.
                        if (x != null)
                        {
                            var dataAsShort = DriverHelper.ConvertValue<short, short>(x);
                            m_StateProperty.Update(dataAsShort);
                            // Only the value 1 counts as active. Any other value, including other
                            // nonzero ones, is reported as false.
                            InputPort.Update(dataAsShort == 1);
                        }
                    }));
                }
                else
                {
                    commands.Add(DriverHelper.CreateUpdateCommand(symbol, m_Device, PropertiesData[symbol]));
                }
            }

            return commands;
        }
		#endregion

		#endregion

        /// <summary>
		/// Default text pair for the TTL states.
		/// </summary>
        static readonly string[] s_DefaultStateText = 
        {
            CommonConstants.TtlOn,
            CommonConstants.TtlOff
        };

        /// <summary>
		/// Default list of possible trigger modes.
        /// Has to contain at least one possibility.
		/// </summary>
        static readonly string[] s_DefaultModesText = CommonConstants.DefaultModesText;

        /// <summary>
        /// An emulator for the InputState commands.
        /// </summary>
        private class InputStateEmulator
        {
            /// <summary>
            /// The mode.
            /// </summary>
            short m_Mode;

            /// <summary>
            /// This is never assigned, so the emulated input always answers 0, which polling turns
            /// into InputPort.Update(false).
            /// </summary>
            readonly short m_Input;

            /// <summary>
            /// The input control function.
            /// </summary>
            int m_CtrlFunc;

            /// <summary>
            /// Get the mode.
            /// </summary>
            /// <returns>The command response.</returns>
            public byte[] GetMode(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Mode);
            }

            /// <summary>
            /// Set the mode.
            /// </summary>
            /// <returns>The command response.</returns>
            public byte[] SetMode(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_Mode);
            }

            /// <summary>
            /// Get the input.
            /// </summary>
            /// <returns>The command response.</returns>
            public byte[] GetInput(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Input);
            }

            /// <summary>
            /// Get the control function.
            /// </summary>
            /// <returns>The command response.</returns>
            public byte[] GetCtrlFunc(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CtrlFunc);
            }

            /// <summary>
            /// Set the control function.
            /// </summary>
            /// <returns>The command response.</returns>
            public byte[] SetCtrlFunc(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CtrlFunc);
            }
        }
	}
}
