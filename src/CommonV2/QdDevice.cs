/*
 * Drives a current-measuring detector. It builds the device's symbols from the CommandsData table
 * and links each one to a firmware command and to an in-memory emulator, then turns uploaded
 * sample buffers into signal points. Create makes the device, the channels and the common symbols,
 * then calls CreateQdSymbols. That method fills SymbolsData, which OnSetProperty,
 * CreateStatusCommands and TurnOffProperties use later to find each property's command. ReadData
 * decodes the upload bytes into m_DataBuffer, and ProcessData, OutputRawData and SaveDemoData read
 * that buffer afterwards. The preflight handlers track the planned cell control value in the run
 * context, so that starting acquisition while the cell is off is reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.ServiceModel;

using CmHelpers;

using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using ByteConverterHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.ByteConverterHelper;
using Mivotor.Chromeleon.Symbols;

using CommandHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.CommunicationHelper;
using QDResources = Mivotor.Chromeleon.DDK.IC.Common.Properties.Resources;


namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	/// <summary>
	/// QD detector device driver
	/// </summary>
	public class QdDevice : DetectorBase
	{
		#region class member variables

		/// <summary>
		/// Initial board type, shared by the BoardType property and by the emulator's reply, so
		/// both report the same value.
		/// </summary>
		private static readonly short s_DefaultBoardType = (short)QDConstants.QdBoardType.FourRanges;

		/// <summary>
		/// Allowed range for the voltage the user can set: 2 to 12 V.
		/// </summary>
		private static readonly double s_SetVoltageMin = 2d;
		/// <summary>
		/// The applied voltage reported by the device may go as low as 1 V, which is below the
		/// lowest value the user can set.
		/// </summary>
		private static readonly double s_AppliedVoltageMin = 1d;
		private static readonly double s_VoltageMax = 12d;

		/// <summary>
		/// Initial value for the set voltage, the applied voltage and the emulator's voltages.
		/// </summary>
		private static readonly float s_DefaultVoltage = 6f;

		private static readonly int s_VoltageDigits = 2;
		/// <summary>
		/// Maximum length of the string that shows the activation date.
		/// </summary>
		private static readonly int s_CellActivationDateSize = 40;

		/// <summary>
		/// Raw activation date as reported by the device. A value of 0 means no date has been
		/// recorded, and CheckToSetCellActivationDate writes today's date only while it is 0.
		/// </summary>
		private uint m_CellActivationDate;

		/// <summary>
		/// Samples from the last upload. ReadData fills it, and ProcessData, OutputRawData and
		/// SaveDemoData read it afterwards.
		/// </summary>
		private CDQDData[] m_DataBuffer;

		/// <summary>
		/// Answers firmware commands in simulation from its own copies of the device values, wired
		/// up in CreateQdSymbols.
		/// </summary>
		private readonly QdDeviceEmulator m_Emulator;

		#endregion class member variables

		#region Properties

		/// <summary>
		/// Recreated at the start of each preflight and filled as cell control values are set in
		/// that preflight.
		/// </summary>
		private Preflight PreflightData { get; set; }
		private IIntProperty CellControlProperty { get; set; }
		private IIntProperty CellTypeProperty { get; set; }
		private IIntProperty BoardTypeProperty { get; set; }
		private IIntProperty HeadAmpStatusProperty { get; set; }
		private IIntProperty CellStatusProperty { get; set; }
		private IDoubleProperty AppliedVoltageProperty { get; set; }
		private IDoubleProperty SetVoltageProperty { get; set; }
		/// <summary>
		/// Display names for the cell control values. The position of a name in this list is the
		/// integer value sent to the device. When the list is null, no cell control symbol is
		/// created.
		/// </summary>
		public List<string> CellControlOptions { get; set; }
		/// <summary>
		/// Selects how IsCellOn reads the cell control value; see IsCellOn.
		/// </summary>
		public Type CellControlOptionsType { get; set; }

		/// <summary>
		/// Gets or sets the cell serial number property
		/// </summary>
		private IStringProperty CellSerialNoProperty { get; set; }

		/// <summary>
		/// Gets or sets the property used to set the cell serial number
		/// </summary>
		private IStringProperty SetCellSerialNoProperty { get; set; }

		private IDoubleProperty CellRunningHoursProperty { get; set; }
		private IIntProperty CellInstalledProperty { get; set; }

		/// <summary>
		/// Gets or sets the main LC Detector signal value
		/// </summary>
		private IDoubleProperty CurrentProperty { get; set; }

		/// <summary>
		/// Gets or sets the main LC Detector signal value
		/// </summary>
		public float Current
		{
			get
			{
				// Returns 0 when the property has no value yet.
				return (float)CurrentProperty.Value.GetValueOrDefault();
			}
			set
			{
				CurrentProperty.Update(value);
			}
		}

		/// <summary>
		/// Gets or sets TotalCurrent property
		/// <para>
		/// Total QD current readings without OffSet
		/// </para>
		/// </summary>
		private IDoubleProperty TotalCurrentProperty { get; set; }

		/// <summary>
		/// Gets or sets TotalCurrent value
		/// <para>
		///  Total QD current readings without OffSet
		/// </para>
		/// </summary>
		public float TotalCurrent
		{
			get
			{
				return (float)TotalCurrentProperty.Value.GetValueOrDefault();
			}

			set
			{
				TotalCurrentProperty.Update(value);
			}
		}

		/// <summary>
		/// Gets or sets the cell activation date property
		/// </summary>
		private IStringProperty CellActivationDateProperty { get; set; }

		/// <summary>
		/// Gets or sets the cell activation date
		/// </summary>
		private uint CellActivationDate
		{
			get { return m_CellActivationDate; }
			set
			{
				m_CellActivationDate = value;
				if (CellActivationDateProperty != null)
				{
					// Keeps the raw field and the displayed date string in step. The property
					// exists only when the command table has an activation date command, hence the
					// null check.
					CellActivationDateProperty.Update(DateTimeHelper.GetOneWiredDateString(m_CellActivationDate));
				}
			}
		}
		#endregion Properties

		#region Overrides of DetectorBase

		/// <summary>
		/// Gets the unit conversion factor of the QD current values
		/// </summary>
		protected override float UnitConversionFactor
		{
			get
			{
				return QDConstants.QDUnitConversionFactor;
			}
		}

		protected override int DataPointsMax
		{
			get
			{
				return QDConstants.QDDataPointsMax;
			}
		}

		#endregion Overrides of DetectorBase

		#region Construction

		/// <summary>
		/// Command table keyed by command type. It must be assigned before Create, because
		/// CreateQdSymbols reads it and makes a symbol only for the types it contains.
		/// </summary>
		public IDictionary<QDCommandType, CommandData> CommandsData { get; set; }

		public QdDevice(IDDK ddk, ICommunicationProvider communicationProvider, List<ISymbolGroup> symbolGroups,
			ConfigManager configManager, IEnumerable<ConfigNode> channelNodes, string modelNo)
			: base(ddk, communicationProvider, symbolGroups, configManager, channelNodes, modelNo)
		{
			// Registers how CDQDData arrays convert to and from bytes, which ReadData needs to
			// decode upload replies.
			ByteConverterHelper.SetCustomConverter<CDQDData[]>(CDQDData.ToBytes, CDQDData.FromBytes);
			// The emulator keeps a reference to this device so that GetData can read from
			// DemoReader.
			m_Emulator = new QdDeviceEmulator(this);
		}

		/// <summary>
		/// Builds the device in order: the channels first, then the common detector symbols, then
		/// the symbols specific to this detector. It returns the created device.
		/// </summary>
		public IDevice Create(string name, DetectorParams detectorParams)
		{
			//  Create the device and specify the help file
			Device = Ddk.CreateDevice(name, CommonResources.GetResource<String>(ResourcesType.HelpId, CommonResourceId.QDDevice));

			// Create the channels
			CreateQdChannels();

			// Create common symbols
			CreateCommonSymbols(DetectorBaseCommandsData, detectorParams, true);

			// Create symbols
			CreateQdSymbols();

			return Device;
		}

		private void CreateQdSymbols()
		{
			// The emulator needs the same table so that SetVoltage can build an applied-voltage
			// reply.
			m_Emulator.CommandsData = this.CommandsData;

			// Create detector package cell control symbol
			if (CommandsData.ContainsKey(QDCommandType.CellControl) && CellControlOptions != null)
			{
				// Cell control is a writable named-value property. It starts at On, and its writes
				// go through OnSetProperty and OnPreflightSetProperty.
				CellControlProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device, DetectorConstants.CellControl,
					Common.Properties.HelpId.CellControl, CellControlOptions);
				CellControlProperty.Writeable = true;
				CellControlProperty.AuditLevel = QDConstants.DefaultPropertyAuditLevel;
				CellControlProperty.Update(CommonConstants.On);
				CellControlProperty.OnSetProperty += OnSetProperty;
				CellControlProperty.OnPreflightSetProperty += OnPreflightSetProperty;
				// SymbolsData links each property to its command data. The set, status and
				// turn-off paths all look commands up here.
				SymbolsData[CellControlProperty] = CommandsData[QDCommandType.CellControl];
				EmulatorHelper.Add(SymbolsData[CellControlProperty].CommandInfos, m_Emulator.GetCellControl, m_Emulator.SetCellControl);
			}

			// Create QD package cell serial no symbol
			if (CommandsData.ContainsKey(QDCommandType.CellSerialNo))
			{
				ITypeString type = Ddk.CreateString(CommonConstants.SerialNumberSize);
				CellSerialNoProperty = Device.CreateProperty(QDCommandType.CellSerialNo.ToString(),
					Common.Properties.HelpId.CellSerialNumber, type);
				CellSerialNoProperty.Writeable = false;
				CellSerialNoProperty.AuditLevel = SerialNumberAuditLevel;
				// Shows the simulation text until a status reply supplies the real serial number.
				CellSerialNoProperty.Update(CommonStringId.Simulation.ToString());
				SymbolsData[CellSerialNoProperty] = CommandsData[QDCommandType.CellSerialNo];
				EmulatorHelper.Add(SymbolsData[CellSerialNoProperty].Getter(), m_Emulator.GetCellSerialNo);
				// A separate write-only property for the serial number exists only when the
				// command supports setting.
				if (CommandsData[QDCommandType.CellSerialNo].Setter() != null)
				{
					SetCellSerialNoProperty = Common.DriverHelper.CreateSetSerialNumberProperty(Ddk, Device, QDConstants.SetCellSerialNo,
						Common.Properties.HelpId.SetCellSerialNumber);
					SetCellSerialNoProperty.OnSetProperty += OnSetProperty;
					SetCellSerialNoProperty.OnPreflightSetProperty += OnPreflightSetProperty;
					SymbolsData[SetCellSerialNoProperty] = CommandsData[QDCommandType.CellSerialNo];
					EmulatorHelper.Add(SymbolsData[SetCellSerialNoProperty].Setter(), m_Emulator.SetCellSerialNo);
				}
			}

			// Create QD package board type symbol
			if (CommandsData.ContainsKey(QDCommandType.BoardType))
			{
				// Board type is read-only and filled by status polling.
				BoardTypeProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device,
					DetectorConstants.BoardType,
					Common.Properties.HelpId.BoardType,
					typeof(QDConstants.QdBoardType));
				BoardTypeProperty.Writeable = false;
				BoardTypeProperty.AuditLevel = DetectorConstants.DefaultPropertyAuditLevel;
				BoardTypeProperty.Update(s_DefaultBoardType);
				SymbolsData[BoardTypeProperty] = CommandsData[QDCommandType.BoardType];
				EmulatorHelper.Add(SymbolsData[BoardTypeProperty].Getter(), m_Emulator.GetBoardType);
			}

			// Create QD package cell type symbol
			if (CommandsData.ContainsKey(QDCommandType.CellType))
			{
				CellTypeProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device,
					DetectorConstants.CellType,
					Common.Properties.HelpId.CellType,
					typeof(CommonConstants.enQdCellType));
				CellTypeProperty.Writeable = false;
				CellTypeProperty.AuditLevel = DetectorConstants.DefaultPropertyAuditLevel;
				CellTypeProperty.Update((short)CommonConstants.enQdCellType.weQdCellTypeAWAC);
				SymbolsData[CellTypeProperty] = CommandsData[QDCommandType.CellType];
				EmulatorHelper.Add(SymbolsData[CellTypeProperty].Getter(), m_Emulator.GetCellType);
			}

			// Create QD package Cell running hours property
			if (CommandsData.ContainsKey(QDCommandType.CellRunningHours))
			{
				// Running hours are held as whole numbers from 0 up to uint.MaxValue, with no
				// decimals.
				ITypeDouble type = Ddk.CreateDouble(0, uint.MaxValue, 0);
				CellRunningHoursProperty = Device.CreateProperty(QDConstants.CellRunningHours, Common.Properties.HelpId.CellRunningHours, type);
				CellRunningHoursProperty.Update(0);
				CellRunningHoursProperty.AuditLevel = QDConstants.AuditLevelNoStorage;
				SymbolsData[CellRunningHoursProperty] = CommandsData[QDCommandType.CellRunningHours];
				EmulatorHelper.Add(SymbolsData[CellRunningHoursProperty].Getter(), m_Emulator.GetCellRunningHours);
			}

			// Create QD package Cell activation date property
			if (CommandsData.ContainsKey(QDCommandType.CellActivationDate))
			{
				ITypeString type = Ddk.CreateString(s_CellActivationDateSize);
				CellActivationDateProperty = Device.CreateProperty(QDConstants.CellActivationDate, Common.Properties.HelpId.CellActivationDate, type);
				// Shows the not-applicable text until the CellActivationDate setter receives a
				// date from a status reply.
				CellActivationDateProperty.Update(QDResources.NotApplicable);
				CellActivationDateProperty.AuditLevel = SerialNumberAuditLevel;
				SymbolsData[CellActivationDateProperty] = CommandsData[QDCommandType.CellActivationDate];
				EmulatorHelper.Add(SymbolsData[CellActivationDateProperty].CommandInfos, m_Emulator.GetCellActivationDate,
					m_Emulator.SetCellActivationDate);
			}

			// Create QD package cell status symbol
			if (CommandsData.ContainsKey(QDCommandType.CellStatus))
			{
				CellStatusProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device,
					DetectorConstants.CellStatus,
					Common.Properties.HelpId.CellStatus,
					typeof(CommonConstants.ConnectionStatus));
				CellStatusProperty.AuditLevel = DetectorConstants.PropertyAuditLevel;
				// Starts as Disconnected, while head amp status starts as Connected. Polling
				// replaces both.
				CellStatusProperty.Update((short)CommonConstants.ConnectionStatus.Disconnected);
				SymbolsData[CellStatusProperty] = CommandsData[QDCommandType.CellStatus];
				EmulatorHelper.Add(SymbolsData[CellStatusProperty].Getter(), m_Emulator.GetCellStatus);
			}

			// Create QD package head amp status symbol
			if (CommandsData.ContainsKey(QDCommandType.HeadAmpStatus))
			{
				HeadAmpStatusProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device,
					DetectorConstants.HeadAmpStatus,
					Common.Properties.HelpId.HeadAmpStatus,
					typeof(CommonConstants.ConnectionStatus));
				HeadAmpStatusProperty.Writeable = false;
				HeadAmpStatusProperty.AuditLevel = DetectorConstants.DefaultPropertyAuditLevel;
				HeadAmpStatusProperty.Update((short)CommonConstants.ConnectionStatus.Connected);
				SymbolsData[HeadAmpStatusProperty] = CommandsData[QDCommandType.HeadAmpStatus];
				EmulatorHelper.Add(SymbolsData[HeadAmpStatusProperty].Getter(), m_Emulator.GetHeadAmpStatus);
			}

			// Create QD package voltage symbol
			if (CommandsData.ContainsKey(QDCommandType.Voltage))
			{
				// The set voltage accepts 2 to 12 V with two decimals. Only a set handler is
				// attached, so preflight does not check voltage writes.
				ITypeDouble voltageType = Ddk.CreateDouble(s_SetVoltageMin, s_VoltageMax, s_VoltageDigits);
				voltageType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.puiVolts);
				SetVoltageProperty = Device.CreateProperty(QDConstants.Voltage, Common.Properties.HelpId.QDVoltage, voltageType);
				SetVoltageProperty.Writeable = true;
				SetVoltageProperty.AuditLevel = QDConstants.DefaultPropertyAuditLevel;
				SetVoltageProperty.Update(s_DefaultVoltage);
				SetVoltageProperty.OnSetProperty += OnSetProperty;
				SymbolsData[SetVoltageProperty] = CommandsData[QDCommandType.Voltage];
				EmulatorHelper.Add(SymbolsData[SetVoltageProperty].CommandInfos, m_Emulator.GetVoltage, m_Emulator.SetVoltage);
			}

			// Create QD package applied voltage symbol
			if (CommandsData.ContainsKey(QDCommandType.AppliedVoltage))
			{
				// Read-only mirror of the voltage actually applied, with a wider lower bound than
				// the set voltage.
				ITypeDouble appliedType = Ddk.CreateDouble(s_AppliedVoltageMin, s_VoltageMax, s_VoltageDigits);
				appliedType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.puiVolts);
				AppliedVoltageProperty = Device.CreateProperty(QDConstants.AppliedVoltage, Common.Properties.HelpId.QDAppliedVoltage, appliedType);
				AppliedVoltageProperty.Writeable = false;
				AppliedVoltageProperty.AuditLevel = QDConstants.AuditLevelNoStorage;
				AppliedVoltageProperty.Update(s_DefaultVoltage);
				SymbolsData[AppliedVoltageProperty] = CommandsData[QDCommandType.AppliedVoltage];
				EmulatorHelper.Add(SymbolsData[AppliedVoltageProperty].Getter(), m_Emulator.GetAppliedVoltage);
			}

			// Create QD package main signal symbol
			ITypeDouble currentType = Ddk.CreateDouble(QDConstants.QDSignalMin, QDConstants.QDSignalMax, DetectorChannelData.SignalDigits);
			// The main and total current properties are created whatever the table holds, because
			// the Current and TotalCurrent accessors and ProcessData use them. Both start at 1.
			currentType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.puiAmpere);
			CurrentProperty = Device.CreateProperty(QDConstants.Current, CommonResources.GetResource<String>(ResourcesType.HelpId,
				QDConstants.Current), currentType);
			CurrentProperty.AuditLevel = DetectorConstants.PropertyAuditLevel;
			CurrentProperty.Update(1);

			// Create QD package total signal symbol
			ITypeDouble totalCurrentType = Ddk.CreateDouble(QDConstants.QDSignalMin, QDConstants.QDSignalMax, DetectorChannelData.SignalDigits);
			totalCurrentType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.puiAmpere);
			TotalCurrentProperty = Device.CreateProperty(QDConstants.TotalCurrent, CommonResources.GetResource<String>(ResourcesType.HelpId,
				QDConstants.TotalCurrent), totalCurrentType);
			TotalCurrentProperty.AuditLevel = DetectorConstants.PropertyAuditLevel;
			TotalCurrentProperty.Update(1);

			// Detect QD Module cell installed
			if (CommandsData.ContainsKey(QDCommandType.CellInstalled))
			{
				// Hardware presence property. OnSetProperty and OnPreflightSetProperty read it to
				// decide whether to send cell-on or to warn.
				CellInstalledProperty = Common.DriverHelper.CreateHardwarePresenceProperty(Device, QDConstants.CellInstalled,
					Common.Properties.HelpId.CellInstalled, SerialNumberAuditLevel);
				SymbolsData[CellInstalledProperty] = CommandsData[QDCommandType.CellInstalled];
				EmulatorHelper.Add(CommandsData[QDCommandType.CellInstalled].Getter(), m_Emulator.GetCellInstalled);
			}

			// Only the emulator's handler is registered here. The flush command itself is sent in
			// DoTasksBeforeAcquisition.
			if (CommandsData.ContainsKey(QDCommandType.FlushBuffer))
			{
				EmulatorHelper.Add(CommandsData[QDCommandType.FlushBuffer].Setter(), m_Emulator.FlushBuffer);
			}
			// Uses the table's upload command when there is one, and otherwise falls back to the
			// default upload command for this detector node. The emulator's GetData answers it.
			UploadDataCommand = CommandsData.ContainsKey(QDCommandType.UploadData)
				? CommandsData[QDCommandType.UploadData].UploadData()
				: CommandHelper.UploadDataCommands[ConfigNode.QD];
			EmulatorHelper.Add(UploadDataCommand, m_Emulator.GetData);
            Device.OnBatchPreflightEnd += OnBatchPreflightEnd;
            Device.OnPreflightSync += this.OnPreflightSync;
		}

		private void CreateQdChannels()
		{
			// The channels are added to the symbol groups as well as to the device.
			CreateChannels();
			SymbolGroups.AddRange(Channels.OfType<ISymbolGroup>());
		}

		#endregion Construction

		/// <summary>
		/// Service Set Property event handler (all)
		/// </summary>
		/// <param name="arguments">the passed arguments</param>
		protected override void OnSetProperty(SetPropertyEventArgs arguments)
		{
			// Handles only properties listed in SymbolsData and passes every other property to the
			// base class. A command is queued only if the entry has a setter. A
			// CommunicationException becomes a warning audit message and ends the set.
			try
			{
				if (SymbolsData.ContainsKey(arguments.Property))
				{
					if (SymbolsData[arguments.Property].Setter() != null)
					{
						DriverHelper.AddCommand(Communication, SymbolsData[arguments.Property], arguments);
					}

					// For example, setting Voltage to 8 while CellInstalled reads Installed queues
					// two commands: the voltage write, then cell control at the index of CellOn in
					// CellControlOptions.
					if (SetVoltageProperty == arguments.Property && CellInstalledProperty != null &&
						CellInstalledProperty.Value == (int)CommonConstants.InstallState.Installed)
					{
						// Send the cell control ON command after setting the voltage
						DriverHelper.AddCommand(Communication, SymbolsData[CellControlProperty],
							CellControlOptions.IndexOf(QDConstants.CellOn));
					}
					// Called for every mapped property, but it acts only on cell control writes.
					CheckToSetCellActivationDate(arguments);
				}
				else
				{
					base.OnSetProperty(arguments);
				}
			}
			catch (CommunicationException ex)
			{
				Device.AuditMessage(AuditLevel.Warning, ex.Message);
				return;
			}
		}

		private void CheckToSetCellActivationDate(SetPropertyEventArgs arguments)
		{
			// Fires only on the first turn-on of the cell. The write must be to cell control, the
			// date symbol must exist, the new value must differ from the Off index in
			// QDCellControlOptions, and the stored date must still be 0.
			if (CellControlProperty == arguments.Property && CellActivationDateProperty != null &&
				DriverHelper.GetNewValueV2<int>(arguments) != QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOff)
				&& CellActivationDate == 0)
			{
				uint oneWiredTodayDate = DateTimeHelper.GetOneWiredTodayDate();
				DriverHelper.AddCommand(Communication, SymbolsData[CellActivationDateProperty], oneWiredTodayDate);
				// Storing the date locally makes the condition above false on later turn-ons, and
				// the setter also refreshes the displayed string.
				CellActivationDate = oneWiredTodayDate;
			}
		}

		/// <summary>
		/// Returns the number of decoded samples. Null data returns 0 and leaves m_DataBuffer as it
		/// was. Bytes that do not decode throw ArgumentException.
		/// </summary>
		protected override int ReadData(byte[] data)
		{
			int result = 0;

			if (data != null)
			{
				if (!ByteConverterHelper.TryConvertToValue(data, out m_DataBuffer))
				{
					throw new ArgumentException("Invalid float bytes detected");
				}
				result = m_DataBuffer.Length;
			}
			return result;
		}

		/// <summary>
		/// Appends one line per sample with its index, total value and offset, each to 12 decimals
		/// in the current culture.
		/// </summary>
		protected override void OutputRawData(StreamWriter file)
		{
			file.WriteLine("---------- Raw data: index, total, offset");

			for (int scan = 0; scan < m_DataBuffer.Length; scan++)
			{
				file.WriteLine("{0}, {1}, {2}", scan, m_DataBuffer[scan].TotalValue.ToString("F12", CultureInfo.CurrentCulture),
					m_DataBuffer[scan].Offset.ToString("F12", CultureInfo.CurrentCulture));
			}
		}

		/// <summary>
		/// Writes the buffer in the same CDQDData byte layout that the emulator decodes from
		/// DemoReader.
		/// </summary>
		protected override void SaveDemoData(BinaryWriter file)
		{
			byte[] data = CDQDData.ToBytes(m_DataBuffer);
			file.Write(data, 0, data.Count());
		}

		/// <summary>
		/// Fills one array per configured signal node, sized to the buffer. Each sample gives a
		/// main value and a total value, and the newest sample also updates the displayed
		/// properties.
		/// </summary>
		protected override void ProcessData(ConfigNode channelNode)
		{
			#region Arrange output into packets
			// General note: writing to the Signal property, means you enqueue
			//  trend data automatically. Build the packet of data values
			//  using the DataPoints dictionary.
			if (ConfigNode.None != SignalNode)
			{
				DataPoints[SignalNode] = new long[m_DataBuffer.Length];
			}
			if (ConfigNode.None != TotalSignalNode)
			{
				DataPoints[TotalSignalNode] = new long[m_DataBuffer.Length];
			}

			// Read once per batch, so every sample in a buffer uses the same cell state.
			bool cellOn = IsCellOn();

			for (int scan = 0; scan < m_DataBuffer.Length; scan++)
			{
				long mainValue;
				long totalValue;
				GetSignalValues(m_DataBuffer[scan], cellOn, out mainValue, out totalValue);

				// Polarity inversion applies to the main signal only. The total value and the
				// trend keep their sign.
				CheckToInvertValue(DataPolarityProperty, ref mainValue);

				if (ConfigNode.None != SignalNode)
				{
					DataPoints[SignalNode][scan] = mainValue;
				}

				if (ConfigNode.None != TotalSignalNode)
				{
					DataPoints[TotalSignalNode][scan] = totalValue;
				}

				// The trend is fed with the total value scaled by TotalSignalFactor, not with the
				// main value.
				double? totalSignalValue = totalValue * TotalSignalFactor;
				EnqueueTrendData(totalSignalValue);

				// Only the last sample of the batch updates Current and TotalCurrent, so the panel
				// shows the newest reading. When a raw data file is set, one summary line of these
				// values is appended.
				if (scan == m_DataBuffer.Length - 1)
				{
					// Note: Here is an important step in the DDK
					//  Here we populate the driver panel and device's properties
					CurrentProperty.Update(mainValue * SignalFactor);
					TotalCurrentProperty.Update(totalSignalValue);
					if (!string.IsNullOrEmpty(FirstChannel.OutputRawDataFilename))
					{
						using (StreamWriter file = new StreamWriter(FirstChannel.OutputRawDataFilename, true))
						{
							file.WriteLine("Symbols: main = {0:F8}, mainFactor = {1:F8}; total = {2:F8}, totalFactor = {3:F8}",
								CurrentProperty.Value, SignalFactor, TotalCurrentProperty.Value, TotalSignalFactor);
						}
					}
				}
			}
			// Hands the filled arrays to the channels once the whole buffer is processed.
			UpdateChannelsData(false);

			#endregion Arrange output into packets
		}

		#region Signal methods

		/// <summary>
		/// Checks if the cell is on
		/// </summary>
		/// <returns>true if on, false otherwise</returns>
		private bool IsCellOn()
		{
			// The cell counts as off when the property has no value. With the
			// IntegrionQdCellControls option type, any value other than CouldNotRead or Off counts
			// as on. Otherwise only exactly On counts.
			return CellControlProperty.Value.HasValue &&
				(CellControlOptionsType == typeof(QDConstants.IntegrionQdCellControls)
				? CellControlProperty.Value != (int)QDConstants.IntegrionQdCellControls.CouldNotRead && CellControlProperty.Value != (int)QDConstants.IntegrionQdCellControls.Off
				: CellControlProperty.Value == CommonConstants.On);
		}

		/// <summary>
		/// Gets the signal values (main and total) from the device data
		/// </summary>
		/// <param name="data">Data received from the device</param>
		/// <param name="cellOn">Whether the cell is on or off</param>
		/// <param name="mainValue">The main signal value</param>
		/// <param name="totalValue">The total signal value</param>
		private void GetSignalValues(CDQDData data, bool cellOn, out long mainValue, out long totalValue)
		{
			// Main is total minus offset, each converted with the unit factor before subtracting.
			// For example, total 2.0 and offset 0.1 give factored(2.0) minus factored(0.1). When
			// the cell is off, both outputs are 0.
			mainValue = cellOn
				? GetFactoredValue(data.TotalValue, UnitConversionFactor) - GetFactoredValue(data.Offset, UnitConversionFactor)
				: 0L;
			totalValue = cellOn ? GetFactoredValue(data.TotalValue, UnitConversionFactor) : 0L;
		}
		#endregion Signal methods

		protected override void DoTasksBeforeAcquisition(CommandEventArgs args)
		{
			// Buffer should be flushed to avoid using old readings when acquisition starts
			if (CommandsData.ContainsKey(QDCommandType.FlushBuffer))
			{
				// Queued before the base tasks, so the flush is sent ahead of whatever the base
				// class queues to start acquisition.
				DriverHelper.AddCommand(Communication, CommandsData[QDCommandType.FlushBuffer].Setter(), FlushBufferCallback, CallbackTime.AfterSent);
			}

			base.DoTasksBeforeAcquisition(args);
		}

		protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
		{
			var commands = new List<IFirmwareCommand>();

			// The upload command comes first in the status list, followed by the property reads,
			// the custom reads below, and finally the base class commands.
			commands.Add(new FirmwareCommand(UploadDataCommand, UploadDataCallback));

			AddStatusCommand(commands, AppliedVoltageProperty);
			AddStatusCommand(commands, SetVoltageProperty);
			AddStatusCommand(commands, CellInstalledProperty);
			AddStatusCommand(commands, CellTypeProperty);
			AddStatusCommand(commands, BoardTypeProperty);
			AddStatusCommand(commands, HeadAmpStatusProperty);
			AddStatusCommand(commands, CellStatusProperty);
			AddStatusCommand(commands, CellControlProperty);

			// The reply goes through the CellActivationDate setter, so the 0 check in
			// CheckToSetCellActivationDate sees the date stored on the device. A null reply
			// changes nothing.
			if (CellActivationDateProperty != null && SymbolsData.ContainsKey(CellActivationDateProperty))
			{
				commands.Add(new FirmwareCommand(SymbolsData[CellActivationDateProperty].Getter(),
					(x) =>
					{
						if (x != null)
						{
							CellActivationDate = DriverHelper.ConvertValue<uint, UInt32>(x);
						}
					}));
			}

			if (CellRunningHoursProperty != null && SymbolsData.ContainsKey(CellRunningHoursProperty))
			{
				commands.Add(new FirmwareCommand(SymbolsData[CellRunningHoursProperty].Getter(),
					(x) =>
						{
							if (x != null)
							{
								// The reply is decoded as uint and stored in the double property.
								uint runninghours = DriverHelper.ConvertValue<uint, UInt32>(x);
								CellRunningHoursProperty.Update(runninghours);
							}
						}));
			}

			if (CellSerialNoProperty != null && SymbolsData.ContainsKey(CellSerialNoProperty))
			{
				commands.Add(new FirmwareCommand(SymbolsData[CellSerialNoProperty].Getter(),
					((x) =>
					{
						if (x != null)
						{
							FirmwareString value = new FirmwareString(x);
							string newCellSerialNo = value.ToString(CultureInfo.InvariantCulture);
							// A real serial number longer than QdVisibleCellSerialNumberBits
							// characters keeps only its first characters up to that count. The
							// simulation text, compared ignoring case, is shown as it is.
							if (!string.Equals(newCellSerialNo, CommonStringId.Simulation.ToString(), StringComparison.InvariantCultureIgnoreCase)
								&& newCellSerialNo.Length > CommonConstants.QdVisibleCellSerialNumberBits)
							{
								newCellSerialNo = newCellSerialNo.Remove(CommonConstants.QdVisibleCellSerialNumberBits);
							}
							CellSerialNoProperty.Update(newCellSerialNo);
						}
					})));
			}

			commands.AddRange(base.CreateStatusCommands());

			return commands;
		}

		public override void DoTasksAfterConnect()
		{
			// Base connect tasks run first, then the analog output source is switched.
			base.DoTasksAfterConnect();
			if (AnalogOut != null)
			{
				// Since autozero can adjust the offset current to be much higher than the set analog out full scale,
				// we need to use the output source instead of the detector current when the detector is connected.
				AnalogOut.SetAnalogOutSource();
			}

			// Reset leaves the stopwatch stopped at zero, so the next GetData counts only the
			// carried remainder and restarts timing from that call.
			if (m_Emulator != null)
			{
				m_Emulator.m_GetDataStopwatch.Reset();
			}
		}

		/// <summary>
		/// Queues cell control Off with an audit message that includes the reason, unless the cell
		/// is already Off.
		/// </summary>
		protected override void TurnOffProperties(string reason)
		{
			if (CellControlProperty.Value != CommonConstants.Off)
			{
				Device.AuditMessage(AuditLevel.Normal, QDResources.TurnOffCellControl + " " + reason);
				DriverHelper.AddCommand(Communication, SymbolsData[CellControlProperty], CommonConstants.Off);
			}
		}

		#region Preflight methods
		protected override void OnPreflightBegin(PreflightEventArgs args)
		{
			base.OnPreflightBegin(args);
			// A new record for each preflight, so values from an earlier run do not carry over.
			PreflightData = new Preflight();
			// Manual runs seed the preflight cell control from the live value, so that
			// PreflightAcqOn has a value even if no cell control set occurs.
			if (args.RunContext.IsManual)
			{
				//reset preflight property
				Common.DriverHelper.SetPreflightCellControl(args.RunContext, DetectorNode, CellControlProperty.Value);
			}
		}

		private void OnPreflightSync(PreflightEventArgs args)
		{
		}

		/// <summary>
		/// Serial number writes are checked by the shared helper only. Other properties go to the
		/// base check first. A cell control value other than Off then warns when no pump is known
		/// to be on or when the cell is not installed.
		/// </summary>
		protected override void OnPreflightSetProperty(SetPropertyEventArgs args)
		{
			if (args.Property == SetCellSerialNoProperty)
			{
				Common.DriverHelper.PreflightSetSerialNo(Device, args);
			}
			else
			{
				base.OnPreflightSetProperty(args);
				if (args.Property == CellControlProperty)
				{
					SetIntPropertyEventArgs setIntPropertyArgs = args as SetIntPropertyEventArgs;
					if (setIntPropertyArgs != null)
					{
						if (setIntPropertyArgs.NewValue != QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOff))
						{
							if (PumpFlowPortUser == null && args.RunContext.IsManual && !PreflightPumpOn(args.RunContext))
							{
								Device.AuditMessage(AuditLevel.Warning, QDResources.CantTurnOnCell);
							}

							if (CellInstalledProperty != null &&
								CellInstalledProperty.Value == (int)CommonConstants.InstallState.Not_Installed)
							{
								Device.AuditMessage(AuditLevel.Warning, QDResources.QDCellNotInstalled);
							}
						}
					}
					// Records the planned value both locally and in the run context, where
					// PreflightAcqOn reads it.
					PreflightData.CellControl = setIntPropertyArgs.NewValue;
					Common.DriverHelper.SetPreflightCellControl(args.RunContext, DetectorNode, setIntPropertyArgs.NewValue);
				}
			}
		}

		/// <summary>
		/// With an external pump, the planned value must equal the CellOn index, so a missing value
		/// is also an error. Otherwise only an explicit Off index is an error.
		/// </summary>
		protected override void PreflightAcqOn(CommandEventArgs args)
		{
			int? preflightCellControl = Common.DriverHelper.GetPreflightCellControl(args.RunContext, DetectorNode);
			if (ExternalPump)
			{
				if (preflightCellControl != QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOn))
				{
					Device.AuditMessage(AuditLevel.Error, QDResources.CellMustOnBeforeAcqOn);
				}
			}
			else
			{
				if (preflightCellControl == QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOff))
				{
					Device.AuditMessage(AuditLevel.Error, QDResources.CellMustOnBeforeAcqOn);
				}
			}
		}

		#endregion Preflight methods
		/// <summary>
		/// Emulator class for QDDevice
		/// </summary>
		private class QdDeviceEmulator
		{
			/// <summary>
			/// Milliseconds left over from the last point count, carried so that partial intervals
			/// are not lost.
			/// </summary>
			private long m_LastRemainderMs;

			private CDQDData[] m_DataBuffer;

			private readonly IDetectorBase m_Device;

			internal IDictionary<QDCommandType, CommandData> CommandsData { get; set; }

			/// <summary>
			/// Runs from construction. DoTasksAfterConnect and FlushBuffer also restart it.
			/// </summary>
			internal readonly Stopwatch m_GetDataStopwatch = Stopwatch.StartNew();
			private readonly float m_DataRate = (float)QDConstants.QDModuleDataCollectionRate;
			/// <summary>
			/// Writable state changed by the emulator's set handlers. The readonly fields below
			/// give fixed replies.
			/// </summary>
			private short m_CellControl = CommonConstants.On;

			private readonly short m_BoardType = s_DefaultBoardType;
			private readonly short m_CellType = (int)CommonConstants.enQdCellType.weQdCellTypeAWAC;
			private readonly short m_CellStatus = (int)CommonConstants.ConnectionStatus.Connected;
			private readonly short m_HeadAmpStatus = (int)CommonConstants.ConnectionStatus.Connected;

			private float m_Voltage = s_DefaultVoltage;
			private float m_AppliedVoltage = s_DefaultVoltage;

			private FirmwareString m_CellSerialNo = FirmwareString.Simulation;
			private readonly uint m_RunningHours;
			private readonly short m_CellInstalled = (int)CommonConstants.InstallState.Installed;
			/// <summary>
			/// Starts at today's date, so a simulated cell reports a nonzero date and no activation
			/// date write is triggered.
			/// </summary>
			private uint m_CellActivationDate = DateTimeHelper.GetOneWiredTodayDate();

			public QdDeviceEmulator(DetectorBase device)
			{
				m_Device = device;
			}

			public byte[] GetCellSerialNo(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_CellSerialNo);
			}

			public byte[] SetCellSerialNo(byte[] data)
			{
				// The set handlers store the written value by reference, so the matching get
				// handler returns it afterwards.
				return CommandHelper.DefaultSetResponse(data, ref m_CellSerialNo);
			}

			public byte[] GetCellControl(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_CellControl);
			}

			public byte[] GetCellRunningHours(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_RunningHours);
			}

			public byte[] SetCellControl(byte[] data)
			{
				return CommandHelper.DefaultSetResponse(data, ref m_CellControl);
			}

			public byte[] GetBoardType(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_BoardType);
			}

			public byte[] GetCellType(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_CellType);
			}

			public byte[] GetCellStatus(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_CellStatus);
			}

			public byte[] GetHeadAmpStatus(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_HeadAmpStatus);
			}

			public byte[] GetVoltage(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_Voltage);
			}

			public byte[] SetVoltage(byte[] data)
			{
				// Stores the new voltage and copies it into the applied voltage at once. When the
				// table has an applied voltage command, the reply packs an applied-voltage packet
				// after the set response.
				var response = CommandHelper.DefaultSetResponse(data, ref m_Voltage);
				byte[] appliedVoltageCommandData = null;
				m_AppliedVoltage = m_Voltage;
				if (CommandsData != null && CommandsData.ContainsKey(QDCommandType.AppliedVoltage))
				{
					appliedVoltageCommandData = FirmwareCommand.ToBytes(FirmwareCommand.CreateCommand(CommandsData[QDCommandType.AppliedVoltage].CommandInfos.Getter(), m_AppliedVoltage));
				}

				return CommandHelper.PacketListToBytesArray(new List<byte[]> { response, appliedVoltageCommandData });
			}

			public byte[] GetAppliedVoltage(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_AppliedVoltage);
			}

			public byte[] GetCellInstalled(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_CellInstalled);
			}

			public byte[] GetCellActivationDate(byte[] data)
			{
				return CommandHelper.DefaultGetResponse(data, m_CellActivationDate);
			}

			public byte[] SetCellActivationDate(byte[] data)
			{
				return CommandHelper.DefaultSetResponse(data, ref m_CellActivationDate);
			}

			/// <summary>
			/// Get the data from the in-memory simulator
			/// </summary>
			/// <returns>the response holding the data points that are ready</returns>
			public byte[] GetData(byte[] data)
			{
				// Without a demo reader, the emulator builds a V shape from total equal to the
				// absolute value of n minus half the point count, times 0.4, with offset 0.1. For
				// 5 points this gives totals of 0.8, 0.4, 0, 0.4 and 0.8.
				int points = GetDataPointsReady();

				if (m_Device.DemoReader == null)
				{
					m_DataBuffer = Enumerable.Range(0, points).Select(n =>
								new CDQDData((Math.Abs(n - points / 2) * 0.4f), 0.1f)).ToArray();
				}
				else
				{
					// With a demo reader, the buffer is sized to exactly the number of ready
					// samples.
					byte[] demoBytes = new byte[CDQDData.Size * points];
					int actualSize = m_Device.DemoReader.Read(demoBytes, 0, demoBytes.Count());
					if (actualSize != demoBytes.Count())
					{
						// At the end of the stream it rewinds and fills the rest from the start.
						// For example, 100 bytes wanted with 60 read takes the last 40 bytes from
						// the beginning.
						int missingCount = demoBytes.Count() - actualSize;
						m_Device.DemoReader.BaseStream.Seek(0, SeekOrigin.Begin);
						m_Device.DemoReader.Read(demoBytes, actualSize, missingCount);
					}
					m_DataBuffer = CDQDData.FromBytes(demoBytes);
				}

				return CommandHelper.DefaultGetResponse(data, m_DataBuffer);
			}

			/// <summary>
			/// Calculate how many data points are ready to be retrieved
			/// </summary>
			/// <returns>how many data points are ready from last time this was called</returns>
			private int GetDataPointsReady()
			{
				// Convert to milliseconds
				long dataTime = (long)(1000d / m_DataRate);
				// At a rate of 10 points per second, dataTime is 100 ms. With 250 ms elapsed and
				// 30 ms carried over, 280 divided by 100 gives 2 points, and the remaining 80 ms
				// is carried to the next call.
				m_GetDataStopwatch.Stop();

				int readyPointsCount = (int)Math.DivRem(m_GetDataStopwatch.ElapsedMilliseconds + m_LastRemainderMs, dataTime,
					out m_LastRemainderMs);
				// Restarting after reading begins the next interval at this call.
				m_GetDataStopwatch.Reset();
				m_GetDataStopwatch.Start();
				return readyPointsCount;
			}

			public byte[] FlushBuffer(byte[] data)
			{
				// Restart the timer so that GetDataPointsReady() returns 0 on the next call
				m_GetDataStopwatch.Reset();
				// Clearing the stopwatch and the remainder makes the next data request start
				// counting from the flush.
				m_GetDataStopwatch.Start();

				// Reset how much time is remaining from the last buffer to return 0 on the next call
				m_LastRemainderMs = 0;
				return CommandHelper.DefaultCommandResponse(data);
			}
		}

		/// <summary>
		/// Class for storing temporary settings used for preflight checks
		/// </summary>
		private class Preflight
		{
			/// <summary>
			/// Planned cell control value, or null when no cell control set has been seen in this
			/// preflight.
			/// </summary>
			public int? CellControl;
		}
    }
}
