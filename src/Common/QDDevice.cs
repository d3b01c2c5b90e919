/*
 * Drives a detector with an electrochemical cell: it builds the device's properties, sends
 * property changes to the firmware, reads acquisition data and checks preflight settings. Create
 * sets up the channels, the optional analog output and calibration, and the common symbols. It
 * then calls CreateQdSymbols, which adds each optional property only when CommandsData has the
 * matching firmware command. Each property is mapped to its command in SymbolsData and to a
 * QdDeviceEmulator handler, so every property works the same way on hardware and in simulation.
 * During acquisition, GetNumberOfDataPoints and GetData fill m_DataBuffer, and ProcessData,
 * OutputRawData and SaveDemoData read that shared buffer. Status polling, the ReadyForAcq timer,
 * the writing-enable toggling and the preflight handlers keep the properties in step with the
 * firmware and warn about unsafe settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.IO;
using System.ServiceModel;
using CmHelpers;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;


namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// CommandsData and CellControlOptions must be assigned after construction and before Create,
    /// because CreateQdSymbols reads both of them to decide which properties exist.
    /// </summary>
    public class QDDevice : DetectorBase
    {
        #region Private members

        /// <summary>
        /// Cached raw one-wire date from the firmware. Zero means the cell has not been activated
        /// yet, and it is the only value that lets CheckToSetCellActivationDate write today's date.
        /// </summary>
        private uint m_CellActivationDate;
        /// <summary>
        /// Set in CreateQdSymbols only when the Location, BoardType and PreAmpSerialNo properties
        /// were all created. It controls the owner interlock in Create and the writing-enable
        /// toggling around acquisition.
        /// </summary>
        private bool m_IsArca;

        /// <summary>
        /// Holds the block most recently read by GetData. ProcessData, OutputRawData and
        /// SaveDemoData all read it, so they must run after a GetData whose reply was converted.
        /// </summary>
        private CDQDData[] m_DataBuffer;

        /// <summary>
        /// Recreated at the start of each preflight in OnPreflightBegin, and records the last
        /// CellControl value seen by OnPreflightSetProperty.
        /// </summary>
        private Preflight PreflightData { get; set; }

        /// <summary>
        /// Holds the simulated firmware values. Its Get/Set methods are registered with
        /// EmulatorHelper against the same command ids that the real properties use.
        /// </summary>
        private QdDeviceEmulator m_Emulator;

        /// <summary>
        /// Passed to Device.SetOwner only for m_IsArca devices; otherwise it is kept but not used.
        /// </summary>
        private IDevice m_Owner;

        /// <summary>
        /// Created only when the DetectorLocation command exists. It has no SymbolsData entry or
        /// emulator handler, so its value comes only from ConfigManager.Location in Create.
        /// </summary>
        private IIntProperty LocationProperty { get; set; }

        /// <summary>
        /// Initial value of BoardTypeProperty and of the emulator's board type. The constructor
        /// replaces the emulator value with the configured one.
        /// </summary>
        private static short s_DefaultBoardType = 2;

        /// <summary>
        /// Board type from the previous status poll. It starts at 0, so the first poll that returns
        /// a nonzero type also counts as a change and audits the board-changed warning, unless the
        /// USB address is the demo one.
        /// </summary>
        public int m_PrevBoardType;

        /// <summary>
        /// Its value is an index into CellControlOptions. ProcessData, TurnOffProperties and
        /// OnPreflightBegin dereference it without a null check, so they depend on the CellControl
        /// command and options being present.
        /// </summary>
        private IIntProperty CellControlProperty;
        private IIntProperty CellTypeProperty;
        private IIntProperty QdReadyProperty;

        /// <summary>
        /// Starts as Unready. The timer sets it to Ready after the data collection rate is set in a
        /// non-manual run, and AcqEnd or AcqStop sets it back to Unready.
        /// </summary>
        private IIntProperty ReadyForAcqProperty;

        /// <summary>
        /// Backing field for the lazily created ReadyForAcqTimer; access it only through that
        /// property so the Elapsed handler is attached once.
        /// </summary>
        private Timer m_ReadyForAcqTimer;

        public IIntProperty BoardTypeProperty { get; set; }

        /// <summary>
        /// Always created, unlike the optional properties. ProcessData updates it only on the last
        /// point of the last read.
        /// </summary>
        private IDoubleProperty CurrentProperty;

        private IDoubleProperty TotalCurrentProperty;

        /// <summary>
        /// Set true at each preflight begin and cleared after OnPreflightSync audits
        /// CantTurnOnCell, so that message appears at most once per preflight.
        /// </summary>
        private bool m_DoFlowRequiredMessage;

        /// <summary>
        /// The set-voltage range is 2 to 12 and the applied-voltage range is 1 to 12, both with 2
        /// decimal digits, so a readback may be lower than the lowest allowed setpoint.
        /// </summary>
        private static readonly double s_SetVoltageMin = 2.0;
        private static readonly double s_AppliedVoltageMin = 1.0;

        private static readonly double s_VoltageMax = 12.0;
        private static readonly int s_VoltageDigits = 2;
        /// <summary>
        /// Compared with the raw CellControl value in ProcessData and OnPreflightSync: 0 is off and
        /// any other value counts as on.
        /// </summary>
        private static readonly int s_CellOff = 0;
        /// <summary>
        /// Maximum length of the formatted activation date string shown in
        /// CellActivationDateProperty.
        /// </summary>
        private static readonly int s_CellActivationDateSize = 40;

        /// <summary>
        /// Used both as the length of the serial number string properties and as the expected reply
        /// size when the serial numbers are polled.
        /// </summary>
        private const int s_FirmwareStringSize = CommonConstants.SerialNumberSize;
        private const double s_DefaultCellVoltage = 6.0;
        /// <summary>
        /// Used as System.Timers.Timer.Interval, which is in milliseconds, so ReadyForAcq turns
        /// Ready about 0.3 s after the data collection rate is set.
        /// </summary>
        private const double s_ReadyForAcqTime = 300.0;
        /// <summary>
        /// GetData and the emulator registration in CreateQdSymbols both use this command type and
        /// id. They must stay identical, or the simulated data request gets no handler.
        /// </summary>
        private const byte s_GetDataCommandType = 2;
        private const ushort s_GetDataCommandId = 3;

        /// <summary>
        /// The first three levels are assigned to property AuditLevel; the success, failure and
        /// warning levels are passed to Device.AuditMessage.
        /// </summary>
        private const AuditLevel s_CommandAuditLevel = unchecked((AuditLevel)(-16));
        private const AuditLevel s_StatusAuditLevel = unchecked((AuditLevel)(-48));
        private const AuditLevel s_ReducedAuditLevel = unchecked((AuditLevel)(-64));
        private const AuditLevel s_SuccessMessageLevel = (AuditLevel)1;
        private const AuditLevel s_FailureMessageLevel = (AuditLevel)2;
        private const AuditLevel s_WarningMessageLevel = (AuditLevel)3;

        private IStringProperty PreAmpSerialNoProperty { get; set; }

        private IStringProperty SetPreAmpSerNumProperty { get; set; }

        private IIntProperty HeadAmpStatusProperty { get; set; }

        private IIntProperty CellStatusProperty { get; set; }

        private IDoubleProperty AppliedVoltageProperty { get; set; }

        private IDoubleProperty SetVoltageProperty { get; set; }

        /// <summary>
        /// Created on first access with AutoReset left at its default, so it would fire every
        /// interval. OnReadyForAcq stops it after the first tick. Elapsed runs on a thread-pool
        /// thread, not on the caller's thread.
        /// </summary>
        private Timer ReadyForAcqTimer
        {
            get
            {
                if (m_ReadyForAcqTimer == null)
                {
                    m_ReadyForAcqTimer = new Timer();
                    m_ReadyForAcqTimer.Interval = s_ReadyForAcqTime;
                    m_ReadyForAcqTimer.Elapsed += OnReadyForAcq;
                }
                return m_ReadyForAcqTimer;
            }
        }

        #endregion

        /// <summary>
        /// Display names of the cell control states; the CellControl property value is the index
        /// into this list. When it is null, CreateQdSymbols skips the CellControl property
        /// entirely.
        /// </summary>
        public List<string> CellControlOptions { get; set; }

        /// <summary>
        /// Set in the constructor so it is ready before Create uses it for the channel data and the
        /// Current/TotalCurrent property types.
        /// </summary>
        public int SignalDigits { get; set; }

        #region Properties

        private IStringProperty CellSerialNoProperty { get; set; }

        private IStringProperty SetCellSerialNoProperty { get; set; }

        private IDoubleProperty CellRunningHoursProperty { get; set; }

        // This property will only appear if the qd has the capability to notify whether the cell is physically present.
        private IIntProperty CellInstalledProperty { get; set; }

        /// <summary>
        /// Reads the double property value narrowed to float; setting it pushes the value to the
        /// property through Update.
        /// </summary>
        public float Current
        { 
            get { return (float)CurrentProperty.Value; }
            set { CurrentProperty.Update(value); }
        }

        public float TotalCurrent
        {
            get { return (float)TotalCurrentProperty.Value; }
            set { TotalCurrentProperty.Update(value); }
        }

        private IStringProperty CellActivationDateProperty { get; set; }

        /// <summary>
        /// Setting this updates the cached raw date and, when the property exists, also the
        /// displayed string formatted by GetOneWiredDateString.
        /// </summary>
        private uint CellActivationDate
        {
            get { return m_CellActivationDate; }
            set
            {
                m_CellActivationDate = value;
                if (CellActivationDateProperty != null)
                {
                    CellActivationDateProperty.Update(DateTimeHelper.GetOneWiredDateString(m_CellActivationDate));
                }
            }
        }

        #endregion

        #region Default Properties

        /// <summary>
        /// Passed to GetFactoredValue for every raw sample in GetSignalValues.
        /// </summary>
        protected override float UnitConversionFactor
        {
            get { return QDConstants.QDUnitConversionFactor; }
        }

        protected override int DataPointsMax
        {
            get { return QDConstants.QDDataPointsMax; }
        }

        #endregion

        /// <summary>
        /// Keys decide which optional properties exist. The DataPointsReady, FlushBuffer and
        /// EnableWriting entries are indexed without a ContainsKey check in CreateQdSymbols,
        /// GetNumberOfDataPoints and the acquisition handlers, so those keys must be present.
        /// </summary>
        public IDictionary<QDCommandType,FirmwareCommandData> CommandsData
        {
            get;
            set;
        }

        /// <summary>
        /// Tracks whether firmware memory writing is enabled. It starts true, is cleared just
        /// before acquisition, and is set again by OnTimerElapsed once acquisition stops; this
        /// happens only for m_IsArca devices outside simulation mode.
        /// </summary>
        private bool m_IsWritingEnabled = true;

        public QDDevice(IDDK ddk, ICommunicationProvider communicationProvider, List<ISymbolGroup> symbolGroups,
            ConfigManager configManager, IList<ConfigNode> channelNodes, string modelNo, IDevice owner)
            : base(ddk, communicationProvider, symbolGroups, configManager, channelNodes, modelNo)
        {
            // Registers the CDQDData array converter so TryConvertToValue in GetData can decode
            // the raw reply bytes into m_DataBuffer.
            ByteConverterHelper.SetCustomConverter<CDQDData[]>(CDQDData.ToBytes, CDQDData.FromBytes);
            SignalDigits = QDConstants.QDSignalDigits;

            // Get the board type for use with emulation mode
            short boardType = Convert.ToInt16(this.ConfigManager.GetNodeValue(
                                                        ConfigNode.Detectors,
                                                        ConfigNode.QD,
                                                        ConfigNode.QdBoardType,
                                                        "1"));

            // The emulator's board type comes from the config node, defaulting to "1", and
            // replaces s_DefaultBoardType for simulated board type reads.
            m_Emulator = new QdDeviceEmulator(this);
            m_Emulator.m_BoardType = boardType;

            m_Owner = owner;
        }

        /// <summary>
        /// Steps run in a fixed order: the channels are built first, then the optional analog
        /// output and calibration groups, then the common symbols. CreateQdSymbols must run before
        /// the owner, broadcast and location steps, because it creates LocationProperty and decides
        /// m_IsArca.
        /// </summary>
        public IDevice Create(string name, bool createAnalogOut, AnalogOutParams analogOutParams, 
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> calCommandsData, DetectorParams detectorParams)
        {
            Device = DDK.CreateDevice(name, CommonResources.GetResource<string>(ResourcesType.HelpId, CommonResourceId.QDDevice));
            CreateQDChannels(DDK);

            if (createAnalogOut)
            {
                AnalogOut = new AnalogOut(DDK, Device, CommunicationProvider, analogOutParams);
                SymbolGroups.Add(AnalogOut);
            }

            // The calibration group is added only when calibration commands were supplied. Its
            // board type is read from the same config node as in the constructor, but as Int32.
            if (calCommandsData.Count > 0)
            {
                // Get the board type for use with the calibration object.
                int boardType = Convert.ToInt32(this.ConfigManager.GetNodeValue(
                                                        ConfigNode.Detectors,
                                                        ConfigNode.QD,
                                                        ConfigNode.QdBoardType,
                                                        "1"));

                // Create the QD calibration object.
                var calibration = new QDCalibration(DDK, CommunicationProvider, Device, calCommandsData, boardType);
                SymbolGroups.Add(calibration);
            }

            CreateCommonSymbols(DetectorBaseCommandsData, detectorParams, true);

            CreateQdSymbols();

            // m_IsArca is known only after CreateQdSymbols, so this check cannot move above it.
            if (m_IsArca) // Do software interlock for Arca QDs.
            {
                Device.SetOwner(m_Owner);
            }

            Device.OnBroadcast += OnBroadcast;

            // Only an exact match with the text of Location.Right selects Right; any other
            // configured value, including an empty one, becomes Left.
            if (LocationProperty != null)
            {
                if (this.ConfigManager.Location == QDConstants.Location.Right.ToString())
                {
                    LocationProperty.Update((int)QDConstants.Location.Right);
                }
                else
                {
                    LocationProperty.Update((int)QDConstants.Location.Left);
                }
            }

            return Device;
        }

        /// <summary>
        /// Each optional block creates its property only when its firmware command exists, sets a
        /// placeholder value that status polling or a set later replaces, and stores the command
        /// mapping in SymbolsData. OnSetProperty and AddStatusCommand find the command through that
        /// mapping. Each block also registers the emulator handler for the same command.
        /// </summary>
        private void CreateQdSymbols()
        {
            // Cell Control                   
            if (CommandsData.ContainsKey(QDCommandType.CellControl) && CellControlOptions != null)
            {
                CellControlProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, DetectorConstants.CellControl,
                                                                               HelpId.CellControl, CellControlOptions);
                CellControlProperty.Writeable = true;
                CellControlProperty.AuditLevel = s_CommandAuditLevel;
                CellControlProperty.Update((int)CommonConstants.On);
                CellControlProperty.OnSetProperty += OnSetProperty;
                CellControlProperty.OnPreflightSetProperty += OnPreflightSetProperty;
                SymbolsData[CellControlProperty] = CommandsData[QDCommandType.CellControl];
                // The getter and setter are both emulated, so a simulated cell keeps the last
                // CellControl value written.
                EmulatorHelper.Add(SymbolsData[CellControlProperty], m_Emulator.GetCellControl, m_Emulator.SetCellControl);
            }

            // Cell Serial No
            if (CommandsData.ContainsKey(QDCommandType.CellSerialNo))
            {
                var typeString = DDK.CreateString(s_FirmwareStringSize);
                CellSerialNoProperty = Device.CreateProperty(QDCommandType.CellSerialNo.ToString(), HelpId.CellSerialNumber, typeString);
                CellSerialNoProperty.Writeable = false;
                CellSerialNoProperty.AuditLevel = s_StatusAuditLevel;
                // Shows the simulation text until the first status poll replaces it with the
                // firmware serial number.
                CellSerialNoProperty.Update(CommonStringId.Simulation.ToString());
                SymbolsData[CellSerialNoProperty] = CommandsData[QDCommandType.CellSerialNo];
                EmulatorHelper.Add(SymbolsData[CellSerialNoProperty].Getter, m_Emulator.GetCellSerialNo);
            }

            if (CommandsData.ContainsKey(QDCommandType.SetCellSerialNo))
            {
                // The set-serial properties also get the preflight handler, which sends them to
                // PreflightSetSerialNo instead of the base preflight checks.
                SetCellSerialNoProperty = DriverHelper.CreateSetSerialNumberProperty(DDK, Device, QDConstants.SetCellSerialNo, HelpId.SetCellSerialNumber);
                SetCellSerialNoProperty.OnSetProperty += OnSetProperty;
                SetCellSerialNoProperty.OnPreflightSetProperty += OnPreflightSetProperty;
                SymbolsData[SetCellSerialNoProperty] = CommandsData[QDCommandType.SetCellSerialNo];
                EmulatorHelper.Add(SymbolsData[SetCellSerialNoProperty].Setter, m_Emulator.SetCellSerialNo);
            }

            // Qd Ready
            if (CommandsData.ContainsKey(QDCommandType.QdReady))
            {
                QdReadyProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device,
                    DetectorConstants.QdReady, HelpId.QdReady, typeof(QDConstants.QdReady));
                QdReadyProperty.Writeable = false;
                QdReadyProperty.AuditLevel = s_StatusAuditLevel;
                QdReadyProperty.Update((int)QDConstants.QdReady.Ready);
                SymbolsData[QdReadyProperty] = CommandsData[QDCommandType.QdReady];
                EmulatorHelper.Add(SymbolsData[QdReadyProperty].Getter, m_Emulator.GetQdReady);
            }

            // ReadyForAcq
            if (CommandsData.ContainsKey(QDCommandType.ReadyForAcq))
            {
                ReadyForAcqProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device,
                    DetectorConstants.ReadyForAcq, HelpId.ReadyForAcq, typeof(QDConstants.QdReady));
                ReadyForAcqProperty.Writeable = false;
                ReadyForAcqProperty.AuditLevel = s_StatusAuditLevel;
                // Reuses the QdReady value set. It starts Unready, unlike QdReadyProperty, so an
                // acquisition waits for the timer first.
                ReadyForAcqProperty.Update((int)QDConstants.QdReady.Unready);
                SymbolsData[ReadyForAcqProperty] = CommandsData[QDCommandType.ReadyForAcq];
                EmulatorHelper.Add(SymbolsData[ReadyForAcqProperty].Getter, m_Emulator.GetReadyForAcq);
            }

            if (CommandsData.ContainsKey(QDCommandType.DetectorLocation))
            {
                // Only the property is created here. Create assigns its value later, and it is not
                // added to SymbolsData, so it is never polled.
                LocationProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, DetectorConstants.Location, HelpId.Location, typeof(QDConstants.Location));
                LocationProperty.Writeable = false;
                LocationProperty.AuditLevel = s_StatusAuditLevel;
            }

            // Board Type
            if (CommandsData.ContainsKey(QDCommandType.BoardType))
            {
                BoardTypeProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device,
                    DetectorConstants.BoardType, HelpId.BoardType, typeof(QDConstants.QdBoardType));
                BoardTypeProperty.Writeable = false;
                BoardTypeProperty.AuditLevel = s_StatusAuditLevel;
                BoardTypeProperty.Update(s_DefaultBoardType);
                SymbolsData[BoardTypeProperty] = CommandsData[QDCommandType.BoardType];
                EmulatorHelper.Add(SymbolsData[BoardTypeProperty].Getter, m_Emulator.GetBoardType);
            }

            // Cell Type
            if (CommandsData.ContainsKey(QDCommandType.CellType))
            {
                CellTypeProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device,
                    DetectorConstants.CellType, HelpId.CellType, typeof(CommonConstants.enQdCellType));
                CellTypeProperty.Writeable = false;
                CellTypeProperty.AuditLevel = s_StatusAuditLevel;
                CellTypeProperty.Update((int)CommonConstants.enQdCellType.qdLowVolume);
                SymbolsData[CellTypeProperty] = CommandsData[QDCommandType.CellType];
                EmulatorHelper.Add(SymbolsData[CellTypeProperty].Getter, m_Emulator.GetCellType);
            }

            // Cell Running Hours
            if (CommandsData.ContainsKey(QDCommandType.CellRunningHours))
            {
                // The range is 0 to uint.MaxValue with 0 digits, because the status poll reads the
                // running hours as a uint.
                var typeDouble = DDK.CreateDouble(0, uint.MaxValue, 0);
                CellRunningHoursProperty = Device.CreateProperty(QDConstants.CellRunningHours, HelpId.CellRunningHours, typeDouble);
                CellRunningHoursProperty.Update(0);
                CellRunningHoursProperty.AuditLevel = s_ReducedAuditLevel;
                SymbolsData[CellRunningHoursProperty] = CommandsData[QDCommandType.CellRunningHours];
                EmulatorHelper.Add(SymbolsData[CellRunningHoursProperty].Getter, m_Emulator.GetCellRunningHours);
            }

            // Cell Activation Date
            if (CommandsData.ContainsKey(QDCommandType.CellActivationDate))
            {
                var typeString = DDK.CreateString(s_CellActivationDateSize);
                CellActivationDateProperty = Device.CreateProperty(QDConstants.CellActivationDate, 
                                                                    HelpId.CellActivationDate, typeString);
                // Shows NotApplicable until DoTasksAfterConnect reads the real date from the
                // firmware.
                CellActivationDateProperty.Update(Resources.NotApplicable);
                CellActivationDateProperty.AuditLevel = s_StatusAuditLevel;
                SymbolsData[CellActivationDateProperty] = CommandsData[QDCommandType.CellActivationDate];
                // The setter is emulated too, because CheckToSetCellActivationDate writes the date
                // when the cell is first turned on.
                EmulatorHelper.Add(SymbolsData[CellActivationDateProperty], m_Emulator.GetCellActivationDate, m_Emulator.SetCellActivationDate);
            }

            // Cell Status
            if (CommandsData.ContainsKey(QDCommandType.CellStatus))
            {
                CellStatusProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device,
                    DetectorConstants.CellStatus, HelpId.CellStatus, typeof(CommonConstants.ConnectionStatus));
                // The Writeable flag is not set here, unlike the other status properties, so it
                // keeps whatever the created property defaults to.
                CellStatusProperty.AuditLevel = s_CommandAuditLevel;
                CellStatusProperty.Update((int)CommonConstants.ConnectionStatus.NotAvailable);
                SymbolsData[CellStatusProperty] = CommandsData[QDCommandType.CellStatus];
                EmulatorHelper.Add(SymbolsData[CellStatusProperty].Getter, m_Emulator.GetCellStatus);
            }

            // HeadAmpStatus
            if (CommandsData.ContainsKey(QDCommandType.HeadAmpStatus))
            {
                HeadAmpStatusProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device,
                    DetectorConstants.HeadAmpStatus, HelpId.HeadAmpStatus, typeof(CommonConstants.ConnectionStatus));
                HeadAmpStatusProperty.Writeable = false;
                HeadAmpStatusProperty.AuditLevel = s_StatusAuditLevel;
                HeadAmpStatusProperty.Update((int)CommonConstants.ConnectionStatus.Connected);
                SymbolsData[HeadAmpStatusProperty] = CommandsData[QDCommandType.HeadAmpStatus];
                EmulatorHelper.Add(SymbolsData[HeadAmpStatusProperty].Getter, m_Emulator.GetHeadAmpStatus);
            }

            // Preamp Serial No
            if (CommandsData.ContainsKey(QDCommandType.PreAmpSerialNo))
            {
                var typeString = DDK.CreateString(s_FirmwareStringSize);
                PreAmpSerialNoProperty = Device.CreateProperty(QDCommandType.PreAmpSerialNo.ToString(), HelpId.PreAmpSerialNumber, typeString);
                PreAmpSerialNoProperty.Writeable = false;
                PreAmpSerialNoProperty.AuditLevel = s_StatusAuditLevel;
                PreAmpSerialNoProperty.Update(CommonStringId.Simulation.ToString());
                SymbolsData[PreAmpSerialNoProperty] = CommandsData[QDCommandType.PreAmpSerialNo];
                EmulatorHelper.Add(SymbolsData[PreAmpSerialNoProperty].Getter, m_Emulator.GetPreAmpSerNum);
            }

            if (CommandsData.ContainsKey(QDCommandType.SetPreAmpSerNo))
            {
                SetPreAmpSerNumProperty = DriverHelper.CreateSetSerialNumberProperty(DDK, Device, QDConstants.SetPreAmpSerNum, HelpId.SetPreAmpSerNum);
                // Only the set-serial properties use the reduced audit level; CellRunningHours and
                // AppliedVoltage use it too.
                SetPreAmpSerNumProperty.AuditLevel = s_ReducedAuditLevel;
                SetPreAmpSerNumProperty.OnSetProperty += OnSetProperty;
                SetPreAmpSerNumProperty.OnPreflightSetProperty += OnPreflightSetProperty;
                SymbolsData[SetPreAmpSerNumProperty] = CommandsData[QDCommandType.SetPreAmpSerNo];
                EmulatorHelper.Add(SymbolsData[SetPreAmpSerNumProperty].Setter, m_Emulator.SetPreAmpSerNum);
            }

            // Set Cell Voltage
            if (CommandsData.ContainsKey(QDCommandType.Voltage))
            {
                // The setpoint range starts at 2.0, but the applied-voltage readback below starts
                // at 1.0.
                var typeDouble = DDK.CreateDouble(s_SetVoltageMin, s_VoltageMax, s_VoltageDigits);
                typeDouble.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pecd_CellVoltage);
                SetVoltageProperty = Device.CreateProperty(QDConstants.Voltage,
                                                    HelpId.QDVoltage, typeDouble);
                SetVoltageProperty.Writeable = true;
                SetVoltageProperty.AuditLevel = s_CommandAuditLevel;
                SetVoltageProperty.Update(s_DefaultCellVoltage);
                // Only OnSetProperty is attached here, so voltage changes go through the base
                // preflight checks without any QD-specific ones.
                SetVoltageProperty.OnSetProperty += OnSetProperty;
                SymbolsData[SetVoltageProperty] = CommandsData[QDCommandType.Voltage];
                EmulatorHelper.Add(SymbolsData[SetVoltageProperty], m_Emulator.GetVoltage, m_Emulator.SetVoltage);
            }

            // Applied Cell Voltage
            if (CommandsData.ContainsKey(QDCommandType.AppliedVoltage))
            {
                // The applied voltage is a readback polled by status, so it is not writeable; in
                // simulation it follows the last set voltage.
                var typeDouble = DDK.CreateDouble(s_AppliedVoltageMin, s_VoltageMax, s_VoltageDigits);
                typeDouble.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pecd_CellVoltage);
                AppliedVoltageProperty = Device.CreateProperty(QDConstants.AppliedVoltage,
                                                    HelpId.QDAppliedVoltage, typeDouble);
                AppliedVoltageProperty.Writeable = false;
                AppliedVoltageProperty.AuditLevel = s_ReducedAuditLevel;
                AppliedVoltageProperty.Update(s_DefaultCellVoltage);
                SymbolsData[AppliedVoltageProperty] = CommandsData[QDCommandType.AppliedVoltage];
                EmulatorHelper.Add(SymbolsData[AppliedVoltageProperty].Getter, m_Emulator.GetAppliedVoltage);
            }

            // Current
            var currentType = DDK.CreateDouble(QDConstants.QDSignalMin, QDConstants.QDSignalMax, SignalDigits);
            currentType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pec_CellCurrentMicroAmp);
            CurrentProperty = Device.CreateProperty(QDConstants.Current, CommonResources.GetResource<string>(ResourcesType.HelpId, QDConstants.Current), currentType);
            CurrentProperty.AuditLevel = s_CommandAuditLevel;
            CurrentProperty.Update(1.0);

            // TotalCurrent
            var totalCurrentType = DDK.CreateDouble(QDConstants.QDSignalMin, QDConstants.QDSignalMax, SignalDigits);
            totalCurrentType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pec_CellCurrentMicroAmp);
            TotalCurrentProperty = Device.CreateProperty(QDConstants.TotalCurrent, CommonResources.GetResource<string>(ResourcesType.HelpId, QDConstants.TotalCurrent), totalCurrentType);
            TotalCurrentProperty.AuditLevel = s_CommandAuditLevel;
            TotalCurrentProperty.Update(1.0);

            // CellInstalled (only available if installed in the hardware board)
            if (CommandsData.ContainsKey(QDCommandType.CellInstalled))
            {
                // The presence helper creates the property. The emulator is registered through
                // CommandsData directly, which holds the same command object that SymbolsData maps
                // to.
                CellInstalledProperty = DriverHelper.CreateHardwarePresenceProperty(Device, QDConstants.CellInstalled, s_StatusAuditLevel);
                    
                SymbolsData[CellInstalledProperty] = CommandsData[QDCommandType.CellInstalled];
                EmulatorHelper.Add(CommandsData[QDCommandType.CellInstalled].Getter, m_Emulator.GetCellInstalled);
            }

            // Determine whether Arca or classic
            if (LocationProperty != null && BoardTypeProperty != null && PreAmpSerialNoProperty != null)
            {
                m_IsArca = true;
            }

            // Special Arca Commands, simulation only.
            EmulatorHelper.Add(CommandsData[QDCommandType.DataPointsReady].Getter, m_Emulator.GetDataPointsReady);
            // The data-request handler is registered by raw type and id instead of a CommandsData
            // entry, using the same constants GetData sends. The DataPointsReady and FlushBuffer
            // keys are read without checks here, so a missing key throws.
            EmulatorHelper.Add(s_GetDataCommandType, s_GetDataCommandId, m_Emulator.GetData);
            EmulatorHelper.Add(CommandsData[QDCommandType.FlushBuffer].Setter, m_Emulator.FlushBuffer);
            // These handlers drive the once-per-preflight flow warning and the end-of-batch
            // processing.
            Device.OnBatchPreflightEnd += OnBatchPreflightEnd;
            Device.OnPreflightSync += OnPreflightSync;
        }

        private void CreateQDChannels(IDDK ddk)
        {
            // Only the main channel node is created; its digits come from SignalDigits.
            var mainChannelData = new DetectorChannelData(ConfigNode.QD1Main);
            mainChannelData.SignalDigits = SignalDigits;

            CreateChannels(mainChannelData);
            // The channels become symbol groups next to AnalogOut and calibration.
            SymbolGroups.AddRange(Channels.Values.OfType<ISymbolGroup>());
        }

        #region Overrides of DetectorBase

        /// <summary>
        /// Properties found in SymbolsData are sent directly as one-way firmware commands, unless
        /// their setter is NotAvailable. Other properties go to the base handler. A
        /// CommunicationException is audited as a failure and not rethrown, so the property change
        /// appears to finish.
        /// </summary>
        protected override void OnSetProperty(SetPropertyEventArgs arguments)
        {
            try
            {
                if (SymbolsData.ContainsKey(arguments.Property))
                {
                    if (SymbolsData[arguments.Property].Setter != CommonConstants.NotAvailable)
                    {
                        Communication.Execute(Command.CreateOneWayCommand(SymbolsData[arguments.Property].Setter, arguments,
                                              SymbolsData[arguments.Property].PropertyConverter));
                    }
                    
                    // Setting the voltage also sends CellControlOptions.IndexOf(CellOn) as the new
                    // cell control value. If CellOn is not in the list, IndexOf returns -1 and -1
                    // is sent.
                    if (SetVoltageProperty == arguments.Property) // Always turn the cell on if voltage is set.
                    {
                        Communication.Execute(
                            Command.CreateOneWayCommand<int>(
                                SymbolsData[CellControlProperty].Setter,
                                        CellControlOptions.IndexOf(QDConstants.CellOn)));
                    }

                    // Runs after the command was sent, so the activation date is written only once
                    // the cell-on command was accepted without an exception.
                    CheckToSetCellActivationDate(arguments);
                }
                else
                {
                    // In automated runs, setting the data collection rate starts the ReadyForAcq
                    // countdown before the base handler runs.
                    if (!arguments.RunContext.IsManual && DataCollectionRateProperty == arguments.Property && CommandsData.ContainsKey(QDCommandType.ReadyForAcq))
                    {
                        ReadyForAcqTimer.Start();
                    }

                    base.OnSetProperty(arguments);
                }
            }
            catch (CommunicationException exc)
            {
                Device.AuditMessage(s_FailureMessageLevel, exc.Message);
                return;
            }
        }

        /// <summary>
        /// Runs on the timer thread. It marks acquisition ready and stops the timer, so each Start
        /// yields one update.
        /// </summary>
        private void OnReadyForAcq(object source, ElapsedEventArgs e)
        {
            if (CommandsData.ContainsKey(QDCommandType.ReadyForAcq))
            {
                ReadyForAcqProperty.Update((int)QDConstants.QdReady.Ready);
                ReadyForAcqTimer.Stop();
            }
        }

        /// <summary>
        /// Writes today's one-wire date only when the CellControl property is changed to a value
        /// other than the Off index of QDConstants.QDCellControlOptions and the cached date is
        /// still 0. For example, a first switch-on writes the date; later switch-ons see a nonzero
        /// cache and skip.
        /// </summary>
        private void CheckToSetCellActivationDate(SetPropertyEventArgs arguments)
        {
            if (CellControlProperty == arguments.Property
                && CellActivationDateProperty != null
                && DriverHelper.GetNewValue<int>(arguments) != QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOff)
                && CellActivationDate == 0)
            {
                uint oneWireDate = DateTimeHelper.GetOneWiredTodayDate();

                Communication.Execute(Command.CreateOneWayCommand(SymbolsData[CellActivationDateProperty].Setter,
                    oneWireDate));

                // Updating the cache here keeps repeated cell-on sets in the same session from
                // writing the date again.
                CellActivationDate = oneWireDate;
            }
        }

        /// <summary>
        /// Reads the count of points waiting in the firmware buffer as a short. If the reply
        /// callback never runs, the 0 initial value is returned.
        /// </summary>
        protected override int GetNumberOfDataPoints(ConfigNode channelNode)
        {
            short data = 0;

            Communication.Execute(new Command(
                CommandsData[QDCommandType.DataPointsReady].Getter,
                sizeof(short),
                x => data = DriverHelper.ConvertValue<short, short>(x)
                ));

            return data;
        }

        /// <summary>
        /// Requests the points as a 2-byte UInt16 payload and expects points * CDQDData.Size bytes
        /// back; for example, 10 points expect 10 * Size bytes. The emulator reads the count at
        /// byte offset 2 of the frame it receives.
        /// </summary>
        protected override void GetData(int points, ConfigNode channelNode)
        {
            var dataSize = points * CDQDData.Size;

            Communication.Execute(new Command(
                s_GetDataCommandId,
                BitConverter.GetBytes((UInt16)points),
                dataSize,
                x =>
                {
                    // A null reply leaves the previous m_DataBuffer in place. Bytes that fail to
                    // convert throw, which aborts this read.
                    if (x != null && !ByteConverterHelper.TryConvertToValue(x, out m_DataBuffer))
                    {
                        throw new ArgumentException("Invalid float bytes detected");
                    }
                },
                s_GetDataCommandType
                ));
        }

        /// <summary>
        /// Writes one line per buffered point: the index, the total value and the offset, each with
        /// 12 decimals in the current culture.
        /// </summary>
        protected override void OutputRawData(StreamWriter file)
        {
            file.WriteLine("---------- Raw data: index, total, offset");
            for (int index = 0; index < m_DataBuffer.Length; index++)
            {
                file.WriteLine("{0}, {1}, {2}",
                    index,
                    m_DataBuffer[index].TotalValue.ToString("F12", CultureInfo.CurrentCulture),
                    m_DataBuffer[index].Offset.ToString("F12", CultureInfo.CurrentCulture)
                    );
            }
        }

        /// <summary>
        /// Writes the buffer in the same CDQDData byte layout that the emulator's GetData decodes
        /// from DemoReader.
        /// </summary>
        protected override void SaveDemoData(BinaryWriter file)
        {
            byte[] bytes = CDQDData.ToBytes(m_DataBuffer);
            file.Write(bytes, 0, bytes.Count());
        }

        /// <summary>
        /// Arrays are sized to the buffer for each configured node. Each point is split into a main
        /// value (total minus offset) and a total value. Only the main value goes through polarity
        /// inversion. The total, scaled by TotalSignalFactor, feeds the trend. The final point of
        /// the last read also updates the Current properties and the raw-output file.
        /// </summary>
        protected override void ProcessData(ConfigNode channelNode, bool lastRead)
        {
            if (SignalNode != ConfigNode.None)
            {
                DataPoints[SignalNode] = new long[m_DataBuffer.Length];
            }

            if (TotalSignalNode != ConfigNode.None)
            {
                DataPoints[TotalSignalNode] = new long[m_DataBuffer.Length];
            }

            // A null CellControl value counts as off, so with no value both signals become 0.
            var cellOn = CellControlProperty.Value.HasValue && CellControlProperty.Value != s_CellOff;

            for (int i = 0; i < m_DataBuffer.Length; i++)
            {
                long mainValue; long totalValue;
                GetSignalValues(m_DataBuffer[i], cellOn, out mainValue, out totalValue);
                CheckToInvertValue(DataPolarityProperty, ref mainValue);
                
                if (SignalNode != ConfigNode.None)
                {
                    DataPoints[SignalNode][i] = mainValue;
                }

                if (TotalSignalNode != ConfigNode.None)
                {
                    DataPoints[TotalSignalNode][i] = totalValue;
                }

                // The trend always uses the total signal, even when no main signal node is
                // configured.
                double? totalSignal = totalValue * TotalSignalFactor;
                EnqueueTrendData(totalSignal);

                // Update current read values.
                if (lastRead && i == m_DataBuffer.Length - 1)
                {
                    // The main value is scaled by SignalFactor, and the total reuses the trend
                    // value that was already scaled.
                    CurrentProperty.Update(mainValue * SignalFactor);
                    TotalCurrentProperty.Update(totalSignal);

                    // Opens the raw-output file in append mode, so the factor line follows the raw
                    // data lines already written.
                    if (!String.IsNullOrEmpty(FirstChannel.OutputRawDataFilename))
                    {
                        // Write signal-related factors to the output file.
                        using (var file = new StreamWriter(FirstChannel.OutputRawDataFilename, true))
                        {
                            file.WriteLine(
                                "Symbols: main = {0:F8}, mainFactor = {1:F8}; total = {2:F8}, totalFactor = {3:F8}",
                                CurrentProperty.Value,
                                SignalFactor,
                                TotalCurrentProperty.Value,
                                TotalSignalFactor);
                        }
                    }
                }
            }

            if (AcquisitionRunning)
            {
                UpdateChannelsData();
            }
        }

        /// <summary>
        /// For example, TotalValue 5.0 and Offset 1.0 give main = GetFactoredValue(4.0) and total =
        /// GetFactoredValue(5.0). With the cell off, both are 0 no matter what the raw data is.
        /// </summary>
        private void GetSignalValues(CDQDData data, bool cellOn, out long mainValue, out long totalValue)
        {
            mainValue = cellOn ? GetFactoredValue(data.TotalValue - data.Offset, UnitConversionFactor) : 0;
            totalValue = cellOn ? GetFactoredValue(data.TotalValue, UnitConversionFactor) : 0;
        }

        /// <summary>
        /// Flushes the firmware buffer first, so the first data count after this starts from the
        /// flush; the emulator's FlushBuffer resets its clock in the same way. Then, for m_IsArca
        /// hardware, memory writing is turned off before the base starts polling.
        /// </summary>
        protected override void DoTasksBeforeAcquisition(CommandEventArgs args)
        {
            Communication.Execute(new Command(CommandsData[QDCommandType.FlushBuffer].Setter, 0, x => SetBufferFlushed()));

            // if this is an arca qd then turn off writable memory
            if (m_IsArca)
            {
                // turn off memory writes just before acquisition data collection begins (just before polling)  
                // only disable writes if this is needed and write hasn't completed yet
                if (m_IsWritingEnabled && !ConfigManager.IsSimulationMode && m_IsWritingEnabled)
                {
                    // Sends 0 to disable writing and clears the flag, so OnTimerElapsed knows it
                    // must enable writing again after acquisition.
                    Communication.Execute(Command.CreateOneWayCommand(CommandsData[QDCommandType.EnableWriting].Setter, (short)0));
                    m_IsWritingEnabled = false;
                }
            }

            base.DoTasksBeforeAcquisition(args);
        }

        /// <summary>
        /// Either end of acquisition resets ReadyForAcq to Unready, so the next run waits for the
        /// timer again.
        /// </summary>
        private void OnBroadcast(BroadcastEventArgs args)
        {
            switch (args.Broadcast)
            {
                case Broadcast.AcqEnd:
                case Broadcast.AcqStop:
                    if (CommandsData.ContainsKey(QDCommandType.ReadyForAcq))
                    {
                        ReadyForAcqProperty.Update((int)QDConstants.QdReady.Unready);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs the base tick first, then enables writing again once acquisition has stopped. The
        /// flag is set before the command is sent, so later ticks do not send it again.
        /// </summary>
        protected override void OnTimerElapsed(object source, ElapsedEventArgs args)
        {
            base.OnTimerElapsed(source, args);

            // Detect when transition from acq to standby has occurred
            if (m_IsArca && !AcquisitionRunning && !ConfigManager.IsSimulationMode && !m_IsWritingEnabled)
            {
                m_IsWritingEnabled = true;
                Communication.Execute(
                    Command.CreateOneWayCommand(
                        CommandsData[QDCommandType.EnableWriting].Setter,
                        (short)1));
            }
        }

        /// <summary>
        /// The simple properties go through AddStatusCommand. Running hours, the serial numbers and
        /// the board type need custom decoding, so each gets its own command, guarded by a null and
        /// SymbolsData check. The base status commands are appended last.
        /// </summary>
        protected override IEnumerable<Command> CreateStatusCommands()
        {
            var commands = new List<Command>();

            AddStatusCommand(commands, AppliedVoltageProperty);
            AddStatusCommand(commands, SetVoltageProperty);
            AddStatusCommand(commands, CellInstalledProperty);
            AddStatusCommand(commands, CellTypeProperty);
            AddStatusCommand(commands, BoardTypeProperty);
            AddStatusCommand(commands, HeadAmpStatusProperty);
            AddStatusCommand(commands, CellStatusProperty);
            AddStatusCommand(commands, QdReadyProperty);
            AddStatusCommand(commands, CellControlProperty);

            // The reply is read as a uint and stored in the double property; a null reply leaves
            // the old value.
            if (CellRunningHoursProperty != null && SymbolsData.ContainsKey(CellRunningHoursProperty))
            {
                commands.Add(new Command(
                    SymbolsData[CellRunningHoursProperty].Getter,
                    sizeof(uint),
                    x =>
                    {
                        if (x != null)
                        {
                            uint cellRunningHours = DriverHelper.ConvertValue<uint, uint>(x);
                            CellRunningHoursProperty.Update(cellRunningHours);
                        }
                    }));
            }

            // Firmware serials are cut to the first QdVisibleCellSerialNumberBits characters; for
            // example, with a count of 4, "ABCDEFG" becomes "ABCD". The simulation placeholder is
            // left whole.
            if (CellSerialNoProperty != null && SymbolsData.ContainsKey(CellSerialNoProperty))
            {
                commands.Add(new Command(
                    SymbolsData[CellSerialNoProperty].Getter,
                    null,
                    s_FirmwareStringSize,
                    x =>
                    {
                        if (x != null)
                        {
                            string firmwareSerialNo = new FirmwareString(x).ToString();
                            // Keep only the visible part of the cell serial number
                            if (firmwareSerialNo.CompareTo(CommonStringId.Simulation.ToString()) != 0)
                            {
                                firmwareSerialNo = firmwareSerialNo.Remove(CommonConstants.QdVisibleCellSerialNumberBits);
                            }
                            CellSerialNoProperty.Update(firmwareSerialNo);
                        }
                    }));
            }

            if (PreAmpSerialNoProperty != null && SymbolsData.ContainsKey(PreAmpSerialNoProperty))
            {
                commands.Add(new Command(
                    SymbolsData[PreAmpSerialNoProperty].Getter,
                    null,
                    s_FirmwareStringSize,
                    x =>
                    {
                        if (x != null)
                        {
                            string firmwarePreAmpSerNum = new FirmwareString(x).ToString();
                            PreAmpSerialNoProperty.Update(firmwarePreAmpSerNum);
                        }
                    }));
            }

            if (BoardTypeProperty != null && SymbolsData.ContainsKey(BoardTypeProperty))
            {
                commands.Add(new Command(
                    SymbolsData[BoardTypeProperty].Getter,
                    sizeof(int),
                    x =>
                    {
                        if (x != null)
                        {
                            int boardType = DriverHelper.ConvertValue<byte, int>(x);
                            bool showMessage = false;
                            // Detects a change from the previous poll. The property is updated
                            // before the warning, and m_PrevBoardType is updated last, so each
                            // change warns once.
                            if (m_PrevBoardType != boardType)
                            {
                                showMessage = true;
                            }
                            BoardTypeProperty.Update(boardType);
                            // Show a message that the QD board has changed.
                            if (showMessage &&
                                ConfigManager.UsbAddress.CompareTo(CommonConstants.Demo) != 0)
                            {
                                Device.AuditMessage(s_WarningMessageLevel, Resources.QdBoardChanged);
                            }
                            m_PrevBoardType = boardType;
                        }
                    }
                    ));
            }

            commands.AddRange(base.CreateStatusCommands());

            return commands;
        }

        /// <summary>
        /// The activation date is read only here, once per connection. If the reply never sets the
        /// value, 0 is cached, which lets the next cell-on write today's date.
        /// </summary>
        public override void DoTasksAfterConnect()
        {
            base.DoTasksAfterConnect();

            // Setup the AnalogOut Source Fixed Value.
            if (AnalogOut != null)
            {
                AnalogOut.SetAnalogOutSource();
            }

            // Get the Cell Activation Date from firmware (only done at connect since it can only be set once)
            if (CellActivationDateProperty != null &&
                SymbolsData.ContainsKey(CellActivationDateProperty))
            {
                uint cellActivationDate = 0;
                Communication.Execute(new Command(
                    SymbolsData[CellActivationDateProperty].Getter,
                    sizeof(uint),
                    x => cellActivationDate = DriverHelper.ConvertValue<uint, uint>(x)));

                CellActivationDate = cellActivationDate;
            }
        }

        /// <summary>
        /// Sends CommonConstants.Off only when the cell is not already off, and audits the reason
        /// first, so repeated calls do not send it again.
        /// </summary>
        protected override void TurnOffProperties(string reason)
        {
            if (CellControlProperty.Value != CommonConstants.Off)
            {
                Device.AuditMessage(s_SuccessMessageLevel, Resources.TurnOffCellControl + " " + reason);

                Communication.Execute(
                    Command.CreateOneWayCommand(
                        SymbolsData[CellControlProperty].Setter,
                        CommonConstants.Off));
            }
        }

        /// <summary>
        /// A fresh Preflight is created each time. In manual runs, the current cell control value
        /// is stored in the run context, so later preflight checks start from the live state.
        /// </summary>
        protected override void OnPreflightBegin(PreflightEventArgs args)
        {
            base.OnPreflightBegin(args);

            PreflightData = new Preflight();

            if (args.RunContext.IsManual)
            {
                DriverHelper.SetPreflightCellControl(args.RunContext, DetectorNode, 
                                                    CellControlProperty.Value);
            }

            // Only show this warning once.
            m_DoFlowRequiredMessage = true;
        }

        /// <summary>
        /// Periodically check if preflight turns the QD off when flow stops.
        /// If so, audit a warning message that flow is required for the QD to turn on.
        /// </summary>
        /// <param name="args">Preflight event arguments, basically the current retention time</param>
        private void OnPreflightSync(PreflightEventArgs args)
        {
            // Make sure the expected pump configuration is consistent with the actual configuration.
            if ((!ExternalPump && PumpFlowPortUser == null) ||
                (ExternalPump && PumpFlowPortUser != null))
            {
                // The checks run only when the pump setup is consistent: an internal pump with no
                // flow port user, or an external pump with one. The run's custom data is expected
                // to carry the shared flow and mode values.
                PreflightSharedParameters sharedParameters = args.RunContext.CustomData as PreflightSharedParameters;

                int? cellControl = DriverHelper.GetPreflightCellControl(args.RunContext, DetectorNode);

                // Only check flow status during a preflight validation and if cell is turned on.
                if (m_DoFlowRequiredMessage && args.RunContext.IsSemanticCheck && cellControl != null && cellControl > s_CellOff)
                {
                    // Check for a valid flow and mode in the preflight shared properties
                    if (sharedParameters.Flow == null || sharedParameters.Flow <= 0 ||
                        (sharedParameters.Mode != null && sharedParameters.Mode != 1))
                    {
                        // The message is audited when the flow is missing or not positive, or when
                        // a mode is given that is not 1. For example, Flow 0.5 with no mode
                        // passes, but Flow 0.5 with mode 2 audits it.
                        Device.AuditMessage(s_FailureMessageLevel, Resources.CantTurnOnCell);
                        m_DoFlowRequiredMessage = false;
                    }
                }
            }
        }

        /// <summary>
        /// Serial-number sets are handled by PreflightSetSerialNo alone and skip the base checks.
        /// For CellControl, a change away from Off checks the pump, cell presence and readiness. A
        /// change that stops the cell during acquisition warns. Every CellControl change is
        /// recorded for later preflight steps.
        /// </summary>
        protected override void OnPreflightSetProperty(SetPropertyEventArgs args)
        {
            if (args.Property == SetCellSerialNoProperty || args.Property == SetPreAmpSerNumProperty)
            {
                DriverHelper.PreflightSetSerialNo(Device, args);
                return;
            }
            base.OnPreflightSetProperty(args);

            if (args.Property == CellControlProperty)
            {
                var changeProperty = args as SetIntPropertyEventArgs;

                if (changeProperty != null)
                {
                    if (changeProperty.NewValue != QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOff))
                    {
                        // With an internal pump, the message is audited only in manual runs with
                        // no flow port user and no pump that preflight shows as running.
                        if (!ExternalPump)
                        {
                            // If there's no pump that's capable of providing flow, then complain
                            if (PumpFlowPortUser == null && 
                                args.RunContext.IsManual &&
                                !PreflightPumpOn(args.RunContext))
                            {
                                Device.AuditMessage(s_FailureMessageLevel, Resources.CantTurnOnCell);
                            }
                        }
                        else
                        {
                            // Make sure the connected pump is compatible with the cell
                            if (PumpFlowPortUser != null)
                            {
                                // The qdAny cell type accepts any pump. A capillary pump needs
                                // qdMicro, and any other pump needs qdStandard or qdLowVolume; a
                                // mismatch only warns.
                                if (CellTypeProperty.Value != (int)CommonConstants.enQdCellType.qdAny)
                                {
                                    if (PumpFlowPortUser.IsCapillaryPumpType())
                                    {
                                        if (CellTypeProperty.Value != (int)CommonConstants.enQdCellType.qdMicro)
                                        {
                                            Device.AuditMessage(s_WarningMessageLevel, Resources.IncompatiblePump);
                                        }
                                    }
                                    else
                                    {
                                        if (!(CellTypeProperty.Value == (int)CommonConstants.enQdCellType.qdStandard ||
                                            CellTypeProperty.Value == (int)CommonConstants.enQdCellType.qdLowVolume))
                                        {
                                            Device.AuditMessage(s_WarningMessageLevel, Resources.IncompatiblePump);
                                        }
                                    }
                                }
                            }

                            // If there's no pump on that's capable of providing flow, then complain
                            if (args.RunContext.IsManual &&
                                (PumpFlowPortUser == null
                                || !PreflightPumpOn(args.RunContext)))
                            {
                                // With an external pump, manual runs fail the check when there is
                                // no flow port user or the preflight pump is off.
                                Device.AuditMessage(s_FailureMessageLevel, Resources.CantTurnOnCell);
                            }

                        }
                        
                        // Cell presence check
                        if (CellInstalledProperty != null && CellInstalledProperty.Value == (int)CommonConstants.InstallState.Not_Installed)
                        {
                            // A cell reported as not installed audits a failure; when presence
                            // cannot be reported, the property is null and the check is skipped.
                            Device.AuditMessage(s_FailureMessageLevel, Resources.QDCellNotInstalled);
                        }

                        // QD ready check (only for manual runs, last attempt to alert user of error)
                        if (args.RunContext.IsManual && QdReadyProperty != null 
                            && QdReadyProperty.Value == (int)QDConstants.QdReady.Unready)
                        {
                            // Runs only in manual runs and when the firmware reported Unready at
                            // the last poll.
                            Device.AuditMessage(s_FailureMessageLevel, Resources.QDetNotReady);
                        }
                    }

                    // With an internal pump, only a switch to Off while any channel acquires at
                    // this retention time warns. With an external pump, any value other than On
                    // warns.
                    if (!ExternalPump)
                    {
                        // Only complain if cell is on and will be turned off
                        if (changeProperty.NewValue ==
                            QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOff)
                            && AllChannels.Count > 0
                            && AllChannels.Values.Any(channel => channel.PreflightOnlyAcquisitionRunning(args.RetentionTime)))
                        {
                            Device.AuditMessage(s_WarningMessageLevel,
                                Resources.CantTurnOffCellDuringAcquisition);
                        }
                    }
                    else
                    {
                        // Only complain if cell will not be on
                        if (changeProperty.NewValue !=
                            QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOn)
                            && AllChannels.Count > 0
                            && AllChannels.Values.Any(channel => channel.PreflightOnlyAcquisitionRunning(args.RetentionTime)))
                        {
                            Device.AuditMessage(s_WarningMessageLevel,
                                Resources.CantTurnOffCellDuringAcquisition);
                        }
                    }
                }

                // Stored in both the Preflight object and the run context, so OnPreflightSync and
                // PreflightAcqOn see the planned value.
                PreflightData.CellControl = changeProperty.NewValue;
                DriverHelper.SetPreflightCellControl(args.RunContext, DetectorNode, changeProperty.NewValue);
            }
        }

        /// <summary>
        /// Checks the planned cell state when acquisition is switched on in preflight. With an
        /// external pump, anything other than the On index warns, including no stored value. With
        /// an internal pump, only the Off index warns, so no stored value passes.
        /// </summary>
        protected override void PreflightAcqOn(CommandEventArgs args)
        {
            int? cellControl = DriverHelper.GetPreflightCellControl(args.RunContext, DetectorNode);

            // If the acq will be turned on make sure the cell is also turned on
            if (ExternalPump && cellControl != QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOn))
            {
                Device.AuditMessage(s_WarningMessageLevel,
                    Resources.CellMustOnBeforeAcqOn);
            }
           if (!ExternalPump && cellControl == QDConstants.QDCellControlOptions.IndexOf(QDConstants.CellOff))
           {
               Device.AuditMessage(s_WarningMessageLevel,
                   Resources.CellMustOnBeforeAcqOn);
           }
        }

        #endregion

        /// <summary>
        /// Holds simulated firmware values. Each Get method answers from a field, and each Set
        /// method stores the request into its field through DefaultSetResponse.
        /// </summary>
        class QdDeviceEmulator
        {
            /// <summary>
            /// Separate from the outer m_DataBuffer; it holds the last simulated data reply.
            /// </summary>
            CDQDData[] m_DataBuffer;

            private short m_DataPointsReady;

            /// <summary>
            /// Start of the interval whose length GetDataPointsReady converts into a point count;
            /// FlushBuffer also resets it.
            /// </summary>
            private DateTime m_LastGetDataPointsTime = System.DateTime.Now;

            private DetectorBase m_Device;

            private uint m_RunningHours = 0;

            /// <summary>
            /// Data rate in points per second; one point therefore takes 1000 / rate milliseconds.
            /// </summary>
            private float m_DataRate = (float)QDConstants.QDModuleDataCollectionRate;

            // Default nominal values
            private short m_CellControl = CommonConstants.On;
            /// <summary>
            /// Public so the outer constructor can apply the configured board type.
            /// </summary>
            public short m_BoardType = s_DefaultBoardType;
            private short m_QdReady = (short)QDConstants.QdReady.Ready;
            private short m_ReadyForAcq = (short)QDConstants.QdReady.Ready;
            private short m_CellType = (short)CommonConstants.enQdCellType.qdLowVolume;
            private short m_CellStatus = (short)CommonConstants.ConnectionStatus.Connected;
            private short m_HeadAmpStatus = (short)CommonConstants.ConnectionStatus.Connected;
            private float m_Voltage = 6f;
            private float m_AppliedVoltage = 6f;
            private FirmwareString m_SerialNo = new FirmwareString(CommonStringId.Simulation.ToString());
            private FirmwareString m_PreAmpSerNum = new FirmwareString(CommonStringId.Simulation.ToString());
            private short m_CellInstalled = (short)CommonConstants.InstallState.Installed;
            /// <summary>
            /// Starts as today's date, so a simulated connect reads a nonzero date and never writes
            /// a new activation date.
            /// </summary>
            private uint m_CellActivationDate = DateTimeHelper.GetOneWiredTodayDate();

            public QdDeviceEmulator(DetectorBase device)
            {
                m_Device = device;
            }

            #region Emulation Methods

            public byte[] GetCellSerialNo(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_SerialNo);
            }
            public byte[] SetCellSerialNo(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_SerialNo);
            }
            public byte[] GetCellControl(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CellControl);
            }
            
            public byte[] GetCellRunningHours(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_RunningHours);
            }

            public byte[] SetCellControl(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CellControl);
            }

            public byte[] GetBoardType(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_BoardType);
            }

            public byte[] GetQdReady(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_QdReady);
            }

            public byte[] GetReadyForAcq(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ReadyForAcq);
            }

            public byte[] GetCellType(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CellType);
            }
            
            public byte[] GetCellStatus(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CellStatus);
            }

            public byte[] GetPreAmpSerNum(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_PreAmpSerNum);
            }

            public byte[] SetPreAmpSerNum(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_PreAmpSerNum);
            }

            public byte[] GetHeadAmpStatus(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_HeadAmpStatus);
            }

            public byte[] GetVoltage(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Voltage);
            }

            /// <summary>
            /// Copies the new setpoint into the applied voltage, so simulated readbacks follow the
            /// setpoint at once.
            /// </summary>
            public byte[] SetVoltage(byte[] data)
            {
                byte[] response = CommunicationHelper.DefaultSetResponse(data, ref m_Voltage);
                m_AppliedVoltage = m_Voltage;
                return response;
            }

            public byte[] GetAppliedVoltage(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_AppliedVoltage);
            }

            public byte[] GetCellInstalled(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CellInstalled);
            }

            public byte[] GetCellActivationDate(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CellActivationDate);
            }

            public byte[] SetCellActivationDate(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CellActivationDate);
            }

            /// <summary>
            /// The requested count is read at byte offset 2. Without a demo file, it builds a
            /// V-shaped profile |n - points/2| * 0.4 with offset 0.1; for 5 points, points/2 is 2,
            /// giving totals 0.8, 0.4, 0, 0.4, 0.8. With a demo file, it reads points * Size bytes.
            /// </summary>
            public Byte[] GetData(Byte[] data)
            {
                int points = BitConverter.ToInt16(data, 2);

                // Emulate signal values vs. time
                if (m_Device.DemoReader == null)
                {
                    m_DataBuffer = Enumerable.Range(0, points)
                    .Select(n => new CDQDData(Math.Abs(n - points / 2) * 0.4f, 0.1f)).ToArray();
                }
                else
                {
                    byte[] demoData = new byte[CDQDData.Size * points];
                    int bytesRead = m_Device.DemoReader.Read(demoData, 0, demoData.Count());
                    // On a short read, the demo file is rewound and the rest is read from the
                    // start, so playback loops over the file.
                    if (bytesRead != demoData.Count())
                    {
                        int bytesLeft = demoData.Count() - bytesRead;
                        // Go back to beginning of file
                        m_Device.DemoReader.BaseStream.Seek(0, SeekOrigin.Begin);
                        // Read the rest of the data
                        m_Device.DemoReader.Read(demoData, bytesRead, bytesLeft);
                    }
                    m_DataBuffer = CDQDData.FromBytes(demoData);
                }

                return CommunicationHelper.DefaultGetResponse(data, m_DataBuffer);
            }

            /// <summary>
            /// Returns the number of points that would have been collected since the last call. For
            /// example, at rate 10 one point takes 100 ms, so 250 ms gives 2.5, and Math.Round's
            /// default to-even rounding gives 2.
            /// </summary>
            public Byte[] GetDataPointsReady(Byte[] data) 
            {
                double oneDataPointTime = 1000 / m_DataRate;
                m_DataPointsReady = (short)Math.Round(
                    (System.DateTime.Now - m_LastGetDataPointsTime).TotalMilliseconds / oneDataPointTime);
 
                m_LastGetDataPointsTime = System.DateTime.Now;

                return CommunicationHelper.DefaultGetResponse(data, m_DataPointsReady);
            }

            /// <summary>
            /// Resets the point clock, so a flush discards any points counted before it.
            /// </summary>
            public Byte[] FlushBuffer(Byte[] data) 
            {
                m_LastGetDataPointsTime = System.DateTime.Now;
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            #endregion
        }

        /// <summary>
        /// Per-preflight record of the planned cell control value; OnPreflightBegin creates a new
        /// one each time.
        /// </summary>
        class Preflight
        {
            public int? CellControl;
        }
    }
}
