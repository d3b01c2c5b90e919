using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Driver;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;
using ByteConverterHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.ByteConverterHelper;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Driver
{
    // Inside CommonV2, Communication names the namespace.
    using UsbCommunication = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.Communication;

    /// <summary>
    /// The driver the host calls for a module of the USB generation: reads config.xml, creates
    /// every device it names, connects over the USB protocol (the emulator in simulation mode, the
    /// USB library otherwise), reads everything with GetAll, lets the link poll the changes and
    /// disconnects.
    /// </summary>
    /// <remarks>
    /// config.xml (element names are ConfigNode names where one exists): General holds the module
    /// name, the simulation mode and Connection/UsbAddress; Detectors holds CD, CD2, ED, ED2 and QD;
    /// Option holds the temperature devices (CellHeater, Column_TC, Compartment_TC), the relays,
    /// valves and TTL inputs of IcDriver.InputsOutputs, Cartridge and Suppressor (Andromeda true for the
    /// Andromeda block), each present when its Checked is true.
    /// </remarks>
    public class IcDriverV2 : ICommunicationProvider, ICommunicationContext, IPortUsingDriver, IErrorContext
    {
        private static readonly string s_Cartridge = "Cartridge";
        private static readonly string s_Suppressor = "Suppressor";
        private static readonly string s_Andromeda = "Andromeda";

        // The hardware options the module reports, in the order of their ids.
        private static readonly ConfigNode[] s_HardwareOptions = { ConfigNode.CellHeater, ConfigNode.Column_TC, ConfigNode.Compartment_TC };

        private static readonly CalibrationId[] s_TemperatureCalibrations = { CalibrationId.Temperature, CalibrationId.Temperature2,
            CalibrationId.CoefficientLow, CalibrationId.CoefficientHigh, CalibrationId.OffsetLow, CalibrationId.OffsetHigh };

        // The calibrations each device offers; its table gets every derived id of these.
        private static readonly IDictionary<ConfigNode, CalibrationId[]> s_Calibrations = new Dictionary<ConfigNode, CalibrationId[]>
        {
            { ConfigNode.CD, new[] { CalibrationId.Cell, CalibrationId.CellConstant, CalibrationId.Fine, CalibrationId.Mid, CalibrationId.Coarse } },
            { ConfigNode.CD2, new[] { CalibrationId.Cell, CalibrationId.CellConstant, CalibrationId.Fine, CalibrationId.Mid, CalibrationId.Coarse } },
            { ConfigNode.ED, new[] { CalibrationId.pHElectronic, CalibrationId.pH } },
            { ConfigNode.ED2, new[] { CalibrationId.pHElectronic, CalibrationId.pH } },
            { ConfigNode.QD, new[] { CalibrationId.Fine, CalibrationId.Mid, CalibrationId.Coarse, CalibrationId.Extended,
                                     CalibrationId.VoltageDAC, CalibrationId.Electronic } },
            { ConfigNode.CellHeater, s_TemperatureCalibrations },
            { ConfigNode.Column_TC, s_TemperatureCalibrations },
            { ConfigNode.Compartment_TC, s_TemperatureCalibrations },
        };

        // The keys each device gets a command for: every key its class reads.
        private static readonly DetectorCommandType[] s_DetectorKeys = { DetectorCommandType.AutoZero, DetectorCommandType.DataCollectionRate,
            DetectorCommandType.DataPolarity, DetectorCommandType.ModelVariant, DetectorCommandType.RiseTime, DetectorCommandType.SerialNo };
        private static readonly QDCommandType[] s_QdKeys = { QDCommandType.AppliedVoltage, QDCommandType.BoardType, QDCommandType.CellActivationDate,
            QDCommandType.CellControl, QDCommandType.CellInstalled, QDCommandType.CellRunningHours, QDCommandType.CellSerialNo,
            QDCommandType.CellStatus, QDCommandType.CellType, QDCommandType.FlushBuffer, QDCommandType.HeadAmpStatus, QDCommandType.UploadData, QDCommandType.Voltage };
        private static readonly EDCommandType[] s_EdKeys = { EDCommandType.CellControl, EDCommandType.CellStatus, EDCommandType.DCVoltage,
            EDCommandType.Electrode, EDCommandType.ElectrodeStatus, EDCommandType.FlushBuffer, EDCommandType.PdHElectrodePower,
            EDCommandType.PhProperty, EDCommandType.RunningWaveformNumber, EDCommandType.UploadData, EDCommandType.Waveform };
        private static readonly AnalogOutCommandType[] s_AnalogOutKeys = { AnalogOutCommandType.AnalogOutSource, AnalogOutCommandType.Mark,
            AnalogOutCommandType.Offset_Level, AnalogOutCommandType.Polarity, AnalogOutCommandType.Recorder_Calibration, AnalogOutCommandType.Recorder_Range };
        // No emulator answers the ready delta, so it has no firmware command.
        private static readonly TemperatureOption[] s_TemperatureKeys = Enum.GetValues(typeof(TemperatureOption)).Cast<TemperatureOption>()
            .Where(option => option != TemperatureOption.ReadyDelta).ToArray();
        private static readonly OutputState.CommandKey[] s_RelayKeys = { OutputState.CommandKey.State, OutputState.CommandKey.ActualState };
        private static readonly OutputState.CommandKey[] s_ValveKeys = { OutputState.CommandKey.State, OutputState.CommandKey.ActualState,
            OutputState.CommandKey.UsageCounter, OutputState.CommandKey.UsageWarningLimit, OutputState.CommandKey.UsageExpireLimit,
            OutputState.CommandKey.IncrementInjection };
        private static readonly InputState.CommandKey[] s_InputKeys = (InputState.CommandKey[])Enum.GetValues(typeof(InputState.CommandKey));

        // Keys of commands without a value to read: they get a Set command only.
        private static readonly HashSet<object> s_SetOnly = new HashSet<object>
        {
            DetectorCommandType.AutoZero, QDCommandType.FlushBuffer, EDCommandType.FlushBuffer, EDCommandType.RunningWaveformNumber,
            AnalogOutCommandType.AnalogOutSource, AnalogOutCommandType.Mark, OutputState.CommandKey.IncrementInjection,
        };

        // Each detector's own data upload command, so that two detectors never share one.
        private static readonly HashSet<object> s_Uploads = new HashSet<object> { QDCommandType.UploadData, EDCommandType.UploadData };

        // Firmware value types; every key not listed is a short.
        private static readonly IPropertyConverter s_Short = PropertyConverterHelper.GetConverter<short>();
        private static readonly IPropertyConverter s_Float = PropertyConverterHelper.GetConverter<float>();
        private static readonly IPropertyConverter s_Int = PropertyConverterHelper.GetConverter<int>();
        private static readonly IPropertyConverter s_UInt = PropertyConverterHelper.GetConverter<uint>();
        private static readonly IPropertyConverter s_SerialNo = PropertyConverterHelper.SerialNumberConverter;
        private static readonly IDictionary<object, IPropertyConverter> s_Converters = new Dictionary<object, IPropertyConverter>
        {
            { DetectorCommandType.DataCollectionRate, s_Float },
            { DetectorCommandType.RiseTime, s_Float },
            { DetectorCommandType.ModelVariant, PropertyConverterHelper.IdStringConverter },
            { DetectorCommandType.SerialNo, s_SerialNo },
            { EDCommandType.PhProperty, s_Float },
            { QDCommandType.Voltage, s_Float },
            { QDCommandType.AppliedVoltage, s_Float },
            { QDCommandType.CellRunningHours, s_UInt },
            { QDCommandType.CellActivationDate, s_UInt },
            { QDCommandType.CellSerialNo, s_SerialNo },
            { TemperatureOption.SetPoint, s_Float },
            { TemperatureOption.Actual, s_Float },
            { TemperatureOption.Display, s_Float },
            { TemperatureOption.SerialNumber, s_SerialNo },
            { TemperatureOption.SetSerialNumber, s_SerialNo },
            { TemperatureOption.BlowerLowSpeedLimit, s_Float },
            { AnalogOutCommandType.Recorder_Range, s_Float },
            { OutputState.CommandKey.UsageCounter, s_Int },
            { OutputState.CommandKey.UsageWarningLimit, s_Int },
            { OutputState.CommandKey.UsageExpireLimit, s_Int },
            { InputState.CommandKey.InputCtrlFunc, s_Int },
        };

        private readonly IDDK m_Ddk;
        private readonly ConfigManager m_Config;
        private readonly IDevice m_Module;
        private readonly List<ISymbolGroup> m_SymbolGroups = new List<ISymbolGroup>();
        private readonly ModuleGroup m_ModuleGroup = new ModuleGroup();
        private readonly IDictionary<DetectorBase, ConfigNode> m_Detectors = new Dictionary<DetectorBase, ConfigNode>();
        private readonly List<IIcPumpFlowPortUser> m_PumpFlowPortUsers = new List<IIcPumpFlowPortUser>();
        private UsbCommunication m_Communication;
        private bool m_Connected;

        /// <summary>
        /// Reads the configuration and creates the module device and every device it names.
        /// </summary>
        public IcDriverV2(IDDK ddk, string configXml)
        {
            m_Ddk = ddk;
            m_Config = new ConfigManager(configXml);
            m_Module = ddk.CreateDevice(m_Config.ModuleName, string.Empty);
            m_SymbolGroups.Add(m_ModuleGroup);

            foreach (var detector in FirmwareIds.Detectors)
            {
                if (m_Config.GetNodeValue(ConfigNode.Detectors, detector.Key, null) != null)
                {
                    CreateDetector(detector.Key, detector.Value);
                }
            }

            foreach (var temperature in FirmwareIds.Temperatures)
            {
                if (m_Config.IsChecked(ConfigNode.Option, temperature.Key, false))
                {
                    double[] range = IcDriver.TemperatureRanges[temperature.Key];
                    var device = new TemperatureDevice(this, new TemperatureParameters(Table(temperature.Value, s_TemperatureKeys),
                        range[0], range[1], range[2], temperature.Key.ToString()));
                    device.Create(ddk, m_Module, temperature.Key.ToString(), string.Empty);
                    var calibration = new TemperatureCalibration(ddk, this, device.Device,
                        CalibrationTable(temperature.Value + FirmwareIds.TemperatureCalibrationCommands, s_Calibrations[temperature.Key]));
                    calibration.Create(true);
                    m_SymbolGroups.Add(device);
                    m_SymbolGroups.Add(calibration);
                }
            }

            for (int i = 0; i < IcDriver.InputsOutputs.Length; i++)
            {
                if (IsOptionChecked(IcDriver.InputsOutputs[i].Item1))
                {
                    CreateInputOutput(IcDriver.InputsOutputs[i].Item1, IcDriver.InputsOutputs[i].Item2, FirmwareIds.InputsOutputs + FirmwareIds.InputOutputSize * i);
                }
            }

            CreateModuleItems();
        }

        /// <summary>
        /// Gets the hardware options the module reports, in the order of their ids.
        /// </summary>
        public IList<HardwareOption> HardwareOptions { get; } = new List<HardwareOption>();

        /// <summary>
        /// Raised, on the thread that reads the reply, when the module reports that a hardware
        /// option was installed or removed.
        /// </summary>
        public event EventHandler<OptionChangedEventArgs> HardwareOptionChanged;

        #region Connection

        /// <summary>
        /// Connects: the emulator in simulation mode, otherwise the USB address the configuration
        /// names (falling back to the emulator when it does not open); then reads every status with
        /// GetAll and starts the devices' connect tasks, the detectors' trends (their timers read the
        /// data) and the pump flow links.
        /// </summary>
        public void Connect()
        {
            if (!m_Config.IsSimulationMode)
            {
                var usb = new UsbDataProvider(m_Config.UsbAddress, m_Config.ModuleName);
                // The USB library's Open finds no device without failing; then the link is not open.
                if (Open(usb) && usb.IsOpenUsb())
                {
                    ConnectDevices();
                    return;
                }
                m_Communication.Close();
                m_Communication.Dispose();
                AuditMessage(AuditLevel.Warning, IcDriver.LinkNotOpen);
            }
            if (Open(new Emulator(m_SymbolGroups, m_Config.UsbAddress, m_Config.ModuleName)))
            {
                ConnectDevices();
            }
        }

        private bool Open(IDataProvider dataProvider)
        {
            m_Communication = new UsbCommunication(this, dataProvider);
            // The emulator's GetAll and the reply dispatch both need the groups' status commands.
            m_Communication.UpdateStatusCommandCollection();
            return m_Communication.Open();
        }

        private void ConnectDevices()
        {
            // Queued commands and polling wait for the end of a GetAll, so it cannot be queued.
            m_Communication.Execute(FirmwareCommand.CreateCommand(UsbCommunication.MultiplePacketsCommands[MultiplePacketsType.GetAll]));

            foreach (var group in m_SymbolGroups.OfType<IConnectableSymbolGroup>())
            {
                group.DoTasksAfterConnect();
            }
            IcDriver.StartTrendsAndPumpLinks(m_Detectors, m_Config, m_PumpFlowPortUsers, (detector, function, seconds, unit) =>
                detector.InitializeTrend(m_Ddk, detector.Device, function, seconds, IcDriver.TrendPrecision, unit, null));
            m_Connected = true;
        }

        /// <summary>
        /// Disconnects: the devices' disconnect tasks, the pump flow links revoked, the link closed
        /// and disposed, the timers disposed.
        /// </summary>
        public void Disconnect()
        {
            m_Connected = false;
            foreach (var group in m_SymbolGroups.OfType<IConnectableSymbolGroup>())
            {
                group.DoTasksBeforeDisconnect();
            }
            foreach (var detector in m_Detectors.Keys.Where(d => d.PumpFlowPortUser != null))
            {
                detector.RevokePumpFlowPortUser();
            }
            m_PumpFlowPortUsers.Clear();
            if (m_Communication != null)
            {
                m_Communication.Close();
                m_Communication.Dispose();
                m_Communication = null;
            }
            foreach (var group in m_SymbolGroups.OfType<IDisposable>())
            {
                group.Dispose();
            }
        }

        #endregion

        #region Devices

        private void CreateDetector(ConfigNode node, int block)
        {
            string name = m_Config.GetNodeValue(ConfigNode.Detectors, node, ConfigNode.Name, node.ToString());
            var calibrations = CalibrationTable(block + FirmwareIds.CalibrationCommands, s_Calibrations[node]);
            if (node == ConfigNode.CD || node == ConfigNode.CD2)
            {
                // CommonV2 has no CD detector; the CD node brings its calibration.
                var cdCalibration = new CdCalibration(m_Ddk, this, m_Ddk.CreateDevice(name, string.Empty), calibrations);
                cdCalibration.Create();
                m_SymbolGroups.Add(cdCalibration);
                return;
            }

            IList<ConfigNode> channels = DetectorConstants.DetectorConfigNodes[node];
            DetectorBase detector;
            if (node == ConfigNode.QD)
            {
                var qd = new QdDevice(m_Ddk, this, m_SymbolGroups, m_Config, channels, node.ToString());
                qd.CommandsData = Table(block + FirmwareIds.DeviceCommands, s_QdKeys);
                qd.CellControlOptions = new List<string>(QDConstants.QDCellControlOptions);
                PrepareDetector(qd, block, channels);
                qd.Create(name, new DetectorParams(IcDriver.QdDataCollectionRates, 5.0, QDConstants.QDModuleDataCollectionRate));
                var calibration = new QdCalibration(m_Ddk, this, qd.Device, calibrations)
                {
                    OffsetSlopeCommandName = QdCalibration.OffsetSlope,
                    ElectronicCommandName = QdCalibration.Electronic,
                };
                calibration.Create();
                m_SymbolGroups.Add(calibration);
                detector = qd;
            }
            else
            {
                var ed = new EdDevice(m_Ddk, this, m_SymbolGroups, m_Config, channels, node.ToString());
                ed.CommandsData = Table(block + FirmwareIds.DeviceCommands, s_EdKeys);
                ed.PhMinimum = 0f;
                ed.PhMaximum = 14f;
                PrepareDetector(ed, block, channels);
                ed.Create(name, new DetectorParams(null, EDConstants.EDDefaultDataCollectionRate, EDConstants.EDDefaultDataCollectionRate));
                ed.EdCalibration = new EdCalibration(m_Ddk, this, ed.Device, calibrations);
                ed.EdCalibration.Create();
                m_SymbolGroups.Add(ed.EdCalibration);
                detector = ed;
            }

            if (m_Config.IsChecked(ConfigNode.Detectors, node, ConfigNode.AnalogOut, false))
            {
                // Recorder range in the main signal's unit; the source per ED mode (IntAmp, DCAmp).
                detector.AnalogOut = new AnalogOut(m_Ddk, detector.Device, this, new AnalogOutParams(m_Config.GetAnalogOutName(node, ConfigNode.AnalogOut),
                    0.001, 100000, 100, 3, DetectorConstants.ChannelsDefault[channels[0]].Unit,
                    Table(block + FirmwareIds.AnalogOutCommands, s_AnalogOutKeys), new short[] { 0, 1 }));
                m_SymbolGroups.Add(detector.AnalogOut);
            }
            m_SymbolGroups.Add(detector);
            m_Detectors.Add(detector, node);
        }

        private void PrepareDetector(DetectorBase detector, int block, IList<ConfigNode> channels)
        {
            detector.DetectorBaseCommandsData = Table(block + FirmwareIds.DetectorCommands, s_DetectorKeys);
            detector.DetectorChannelData = new DetectorChannelData(channels[0]);
            // The pump flow link shows the pump's name in this property (DetectorBase.InitPumpFlowPortUser).
            detector.AddPumpDeviceNameProperty = true;
        }

        /// <summary>
        /// Both of V1's valve kinds are inject valves here: their actual state shows the transit.
        /// </summary>
        private void CreateInputOutput(string name, IcDriver.InputOutputKind kind, int block)
        {
            if (kind == IcDriver.InputOutputKind.TtlInput)
            {
                m_SymbolGroups.Add(new InputState(m_Ddk, m_Module, this, name, Table(block, s_InputKeys))
                    { InputPort = IcDriver.AllocateInputPort(m_Ddk, this, m_Config, name) });
                return;
            }

            var output = new OutputState(this, Table(block, kind == IcDriver.InputOutputKind.Relay ? s_RelayKeys : s_ValveKeys));
            if (kind == IcDriver.InputOutputKind.Relay)
            {
                output.StateText = CommonConstants.RelayOpenClosedStates;
                output.CommandHelpText = CommonConstants.RelayOpenClosedHelpIds;
            }
            else
            {
                output.InjectValveDevice = true;
                output.InputPort = IcDriver.AllocateInputPort(m_Ddk, this, m_Config, name);
                output.StateText = CommonConstants.InjectValve3States;
                output.CommandHelpText = CommonConstants.LoadInjectHelpIds;
            }
            output.Create(m_Ddk, m_Module, name);
            m_SymbolGroups.Add(output);
        }

        /// <summary>
        /// The module's own items, answered by its firmware: the error poll, the usage blocks and
        /// the hardware options.
        /// </summary>
        private void CreateModuleItems()
        {
            var errorManager = new AsciiErrorManager(this, new Dictionary<ushort, DriverError>(), null);
            m_ModuleGroup.Add(new FirmwareCommand(UsbCommunication.GetErrorCommand.FirmwareCommandInfo, errorManager.ProcessErrorBuffer), null);

            if (IsOptionChecked(s_Cartridge))
            {
                var properties = new CrtcBlockProperties();
                properties.Create(m_Ddk, CreateModuleDevice(s_Cartridge), AuditLevel.Service, m_Config.PressureUnitType, FlowrateUnitType.MilliLitersPerMin);
                var data = new CrtcBlockData();
                CrtcBlockData.GetDefaultData(data, true);
                AddBlock(FirmwareIds.CartridgeBlock, s_Cartridge, bytes => properties.Update(CrtcBlockData.FromBytes(bytes)), CrtcBlockData.ToBytes(data));
            }

            if (IsOptionChecked(s_Suppressor))
            {
                bool andromeda = SharedHelper.IsTrue(m_Config.GetNodeValue(ConfigNode.Option, s_Suppressor, s_Andromeda, CommonConstants.False));
                var properties = new SuppressorBlockProperties();
                properties.Create(m_Ddk, CreateModuleDevice(s_Suppressor), AuditLevel.Service, andromeda);
                if (andromeda)
                {
                    var data = new AndromedaSuppressorBlockData();
                    SuppressorBlockData.GetDefaultData(data);
                    AddBlock(FirmwareIds.SuppressorBlock, s_Suppressor, bytes => properties.Update(AndromedaSuppressorBlockData.FromBytes(bytes)),
                        AndromedaSuppressorBlockData.ToBytes(data));
                }
                else
                {
                    var data = new SuppressorBlockData();
                    SuppressorBlockData.GetDefaultData(data);
                    AddBlock(FirmwareIds.SuppressorBlock, s_Suppressor, bytes => properties.Update(SuppressorBlockData.FromBytes(bytes)),
                        SuppressorBlockData.ToBytes(data));
                }
            }

            for (int i = 0; i < s_HardwareOptions.Length; i++)
            {
                ConfigNode node = s_HardwareOptions[i];
                var option = new HardwareOption(new FirmwareCommandInfo(CommandType.Get, (ushort)(FirmwareIds.HardwareOptions + i), node.ToString()));
                HardwareOptions.Add(option);
                // The simulated module has the options the configuration names.
                short installed = (short)(m_Config.IsChecked(ConfigNode.Option, node, false) ? 1 : 0);
                m_ModuleGroup.Add(new FirmwareCommand(option.FirmwareCommandInfo, bytes => OnHardwareOption(node, option, bytes)),
                    request => CommunicationHelper.DefaultGetResponse(request, installed));
            }
        }

        private IDevice CreateModuleDevice(string name)
        {
            IDevice device = m_Ddk.CreateDevice(name, string.Empty);
            device.SetOwner(m_Module);
            return device;
        }

        private void AddBlock(ushort id, string name, Action<byte[]> update, byte[] simulatedBlock)
        {
            m_ModuleGroup.Add(new FirmwareCommand(new FirmwareCommandInfo(CommandType.Get, id, name), bytes =>
                {
                    if (bytes != null)
                    {
                        update(bytes);
                    }
                }),
                request => CommunicationHelper.DefaultGetResponse(request, simulatedBlock));
        }

        private void OnHardwareOption(ConfigNode node, HardwareOption option, byte[] bytes)
        {
            if (bytes == null)
            {
                return;
            }
            option.FromBytes(bytes);
            if (option.OptionChanged)
            {
                option.UpdateOption();
                AuditMessage(AuditLevel.Warning, string.Format(CultureInfo.InvariantCulture, "Hardware option {0} {1}.", node, option.Installed ? "installed" : "removed"));
                HardwareOptionChanged?.Invoke(this, new OptionChangedEventArgs(node, option.Installed));
            }
        }

        private bool IsOptionChecked(string name)
        {
            return SharedHelper.IsTrue(m_Config.GetNodeValue(ConfigNode.Option, name, ConfigNode.Checked.ToString(), CommonConstants.False));
        }

        /// <summary>
        /// The command table of the keys, numbered from block (see FirmwareIds): a Get/Set pair
        /// each, a Set only for the keys of s_SetOnly, or an UploadData only for those of s_Uploads.
        /// </summary>
        private static IDictionary<TKey, CommandData> Table<TKey>(int block, IEnumerable<TKey> keys)
        {
            return keys.ToDictionary(key => key, key =>
            {
                ushort id = (ushort)(block + Convert.ToInt32(key, CultureInfo.InvariantCulture));
                IPropertyConverter converter;
                if (!s_Converters.TryGetValue(key, out converter))
                {
                    converter = s_Short;
                }
                return new CommandData(s_Uploads.Contains(key) ? FirmwareCommandInfo.CreateSingle(CommandType.UploadData, id, key.ToString())
                    : s_SetOnly.Contains(key)
                    ? FirmwareCommandInfo.CreateSingle(CommandType.Set, id, key.ToString())
                    : FirmwareCommandInfo.CreatePair(id, key.ToString()), converter);
            });
        }

        private static IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CalibrationTable(int block, CalibrationId[] calibrations)
        {
            var histories = (CalibrationHistory[])Enum.GetValues(typeof(CalibrationHistory));
            var ids = calibrations.SelectMany(id => new[] { id.GetCommandId(), id.GetOffsetCommandId(), id.GetSlopeCommandId(), id.GetResultId() }
                .Concat(histories.SelectMany(history => new[] { id.GetHistoryId(history), id.GetOffsetHistoryId(history), id.GetSlopeHistoryId(history) })))
                .ToList();
            IByteConverter<FirmwareCalibrationData> converter = ByteConverterHelper.GetConverter<FirmwareCalibrationData>();
            return ids.ToDictionary(id => id, id => FirmwareByteCommandData<FirmwareCalibrationData>.Create(
                FirmwareCommandInfo.CreatePair((ushort)(block + ids.IndexOf(id)), "calibration"), converter));
        }

        /// <summary>
        /// The status commands and emulator answers of the module's own items.
        /// </summary>
        private class ModuleGroup : SymbolGroup
        {
            private readonly List<IFirmwareCommand> m_Commands = new List<IFirmwareCommand>();

            public void Add(IFirmwareCommand statusCommand, Func<byte[], byte[]> simulatedAnswer)
            {
                m_Commands.Add(statusCommand);
                if (simulatedAnswer != null)
                {
                    EmulatorHelper.Add(statusCommand.FirmwareCommandInfo, simulatedAnswer);
                }
            }

            protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
            {
                return m_Commands;
            }
        }

        #endregion

        #region ICommunicationProvider, ICommunicationContext, IErrorContext

        public ICommunication Communication
        {
            get { return m_Communication; }
        }

        public CommunicationSession CommunicationSession { get; set; }

        public IEnumerable<ISymbolGroup> CmSymbolGroups
        {
            get { return m_SymbolGroups; }
        }

        public void AuditMessage(AuditLevel level, string message)
        {
            m_Module.AuditMessage(level, message);
        }

        /// <summary>
        /// A failed link disconnects the driver; the communication thread that reports it is not
        /// the one that stops it. A failure while connecting leaves the driver disconnected.
        /// </summary>
        public void DisconnectDriver()
        {
            if (m_Connected)
            {
                ThreadPool.QueueUserWorkItem(state => Disconnect());
            }
        }

        void IErrorContext.Respond(ushort errorCode, DriverError error)
        {
            AuditMessage(AuditLevel.Error, error.Message);
        }

        void IErrorContext.Audit(AuditLevel level, string message)
        {
            AuditMessage(level, message);
        }

        #endregion
    }
}
