using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver
{
    /// <summary>
    /// The driver the host calls for a module: reads config.xml, creates every device it names,
    /// connects (the emulator in simulation mode, a serial or USB link otherwise), polls their
    /// status and answers the configuration program's requests (SendReceive).
    /// </summary>
    /// <remarks>
    /// config.xml (element names are ConfigNode names): General holds the module name, the
    /// simulation mode and Connection (UsbAddress, or the serial port Name, BaudRate, Parity,
    /// DataBits, StopBits and Handshake); Detectors holds CD, CD2, ED, ED2 and QD; Option holds the
    /// temperature devices (CellHeater, Column_TC, Compartment_TC) and the relays, valves and TTL
    /// inputs of InputsOutputs, each present when its Checked is true.
    /// </remarks>
    public class IcDriver : ICommunicationProvider, ICommunicationContext, IPortUsingDriver, ILogger
    {
        internal enum InputOutputKind { Relay, InjectValve, IntransitValve, TtlInput }

        internal static readonly Tuple<string, InputOutputKind>[] InputsOutputs =
        {
            Tuple.Create("Relay_1", InputOutputKind.Relay),
            Tuple.Create("Relay_2", InputOutputKind.Relay),
            Tuple.Create("InjectValve_1", InputOutputKind.InjectValve),
            Tuple.Create("InjectValve_2", InputOutputKind.IntransitValve),
            Tuple.Create("TTL_Input_1", InputOutputKind.TtlInput),
            Tuple.Create("TTL_Input_2", InputOutputKind.TtlInput),
        };

        // Minimum, maximum and default temperature.
        internal static readonly IDictionary<ConfigNode, double[]> TemperatureRanges = new Dictionary<ConfigNode, double[]>
        {
            { ConfigNode.CellHeater, new[] { 15.0, 60.0, 35.0 } },
            { ConfigNode.Column_TC, new[] { 5.0, 85.0, 30.0 } },
            { ConfigNode.Compartment_TC, new[] { 10.0, 40.0, 30.0 } },
        };

        // The calibrations each detector offers; its table gets every offset, slope and result id of these.
        private static readonly IDictionary<ConfigNode, CalibrationId[]> s_Calibrations = new Dictionary<ConfigNode, CalibrationId[]>
        {
            { ConfigNode.CD, new[] { CalibrationId.Cell, CalibrationId.Fine, CalibrationId.Mid, CalibrationId.Coarse } },
            { ConfigNode.CD2, new[] { CalibrationId.Cell, CalibrationId.Fine, CalibrationId.Mid, CalibrationId.Coarse } },
            { ConfigNode.ED, new[] { CalibrationId.pHElectronic, CalibrationId.pH } },
            { ConfigNode.ED2, new[] { CalibrationId.pHElectronic, CalibrationId.pH } },
            { ConfigNode.QD, new[] { CalibrationId.Fine, CalibrationId.Coarse, CalibrationId.Range1, CalibrationId.Range2,
                                     CalibrationId.Range3, CalibrationId.Range4, CalibrationId.DAC } },
        };

        internal static readonly string LinkNotOpen = "The instrument link did not open; the module runs in simulation mode.";
        internal static readonly double[] QdDataCollectionRates = { 1, 2, 5, 10, 20, 25, 50, 100 };
        internal static readonly int TrendPrecision = 3;
        private static readonly int s_DownloadBlockSize = 1024;
        private static readonly string s_DemoFileExtension = ".ICS4000";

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
            { DetectorCommandType.SetSerialNo, s_SerialNo },
            { EDCommandType.PhProperty, s_Float },
            { QDCommandType.Voltage, s_Float },
            { QDCommandType.AppliedVoltage, s_Float },
            { QDCommandType.CellRunningHours, s_UInt },
            { QDCommandType.CellActivationDate, s_UInt },
            { QDCommandType.CellSerialNo, s_SerialNo },
            { QDCommandType.SetCellSerialNo, s_SerialNo },
            { QDCommandType.PreAmpSerialNo, s_SerialNo },
            { QDCommandType.SetPreAmpSerNo, s_SerialNo },
            { TemperatureOption.SetPoint, s_Float },
            { TemperatureOption.Actual, s_Float },
            { TemperatureOption.ControlValue, s_Int },
            { TemperatureOption.SerialNumber, s_SerialNo },
            { TemperatureOption.SetSerialNumber, s_SerialNo },
            { AnalogOutCommandType.Recorder_Range, s_Float },
            { InputState.CommandKey.InputCtrlFunc, s_Int },
        };

        private readonly IDDK m_Ddk;
        private readonly ConfigManager m_Config;
        private readonly IDevice m_Module;
        private readonly List<ISymbolGroup> m_SymbolGroups = new List<ISymbolGroup>();
        private readonly IDictionary<DetectorBase, ConfigNode> m_Detectors = new Dictionary<DetectorBase, ConfigNode>();
        private readonly List<IIcPumpFlowPortUser> m_PumpFlowPortUsers = new List<IIcPumpFlowPortUser>();
        private ICommunication m_Communication;
        private bool m_PreviousRealCommunicationExisted;
        private bool m_Connected;
        private byte[] m_Firmware;
        private int m_FirmwarePosition;

        /// <summary>
        /// Reads the configuration and creates the module device and every device it names.
        /// </summary>
        public IcDriver(IDDK ddk, string configXml)
        {
            m_Ddk = ddk;
            m_Config = new ConfigManager(configXml);
            m_Module = ddk.CreateDevice(m_Config.ModuleName, string.Empty);
            m_SymbolGroups.Add(new DownloadEmulator());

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
                    double[] range = TemperatureRanges[temperature.Key];
                    // No emulator reads the ready delta, so it has no firmware command.
                    var parameters = new TemperatureParameters(Table<TemperatureOption>(temperature.Value, TemperatureOption.ReadyDelta),
                        range[0], range[1], range[2], temperature.Key.ToString());
                    m_SymbolGroups.Add(new TemperatureDevice(ddk, m_Module, temperature.Key.ToString(), string.Empty, this, parameters));
                }
            }

            for (int i = 0; i < InputsOutputs.Length; i++)
            {
                string name = InputsOutputs[i].Item1;
                if (SharedHelper.IsTrue(m_Config.GetNodeValue(ConfigNode.Option, name, ConfigNode.Checked.ToString(), CommonConstants.False)))
                {
                    CreateInputOutput(name, InputsOutputs[i].Item2, FirmwareIds.InputsOutputs + FirmwareIds.InputOutputSize * i);
                }
            }
        }

        #region Connection

        /// <summary>
        /// Connects: the emulator in simulation mode, otherwise the USB address or serial port the
        /// configuration names (falling back to the emulator when it does not open); then starts the
        /// status polling, the devices' connect tasks, the trends and the pump flow links.
        /// </summary>
        public void Connect()
        {
            bool real = false;
            if (!m_Config.IsSimulationMode)
            {
                if (m_Config.UsbAddress != CommonConstants.Demo)
                {
                    var usb = new UsbDataProvider(m_Config.UsbAddress, m_Config.ModuleName);
                    m_Communication = new SerialPortCommunication(this, usb);
                    // The USB library's Open finds no device without failing; then the link is not open.
                    real = m_Communication.Open() && usb.IsOpenUsb();
                    if (!real)
                    {
                        SerialPortHelper.CloseCommunication(ref m_Communication, ref m_PreviousRealCommunicationExisted);
                    }
                }
                else
                {
                    real = SerialPortHelper.CreateRealCommunication(this, ref m_Communication, GetSerialPortParameters(), ref m_PreviousRealCommunicationExisted);
                }
                if (!real)
                {
                    AuditMessage(AuditLevel.Warning, LinkNotOpen);
                }
            }
            if (!real)
            {
                SerialPortHelper.CreateVirtualCommunication(this, m_SymbolGroups, ref m_Communication, ref m_PreviousRealCommunicationExisted);
            }

            ((SerialPortCommunication)m_Communication).ExecuteStatusCommands = true;
            foreach (var group in m_SymbolGroups.OfType<IConnectableSymbolGroup>())
            {
                group.DoTasksAfterConnect();
            }
            StartTrendsAndPumpLinks(m_Detectors, m_Config, m_PumpFlowPortUsers, (detector, function, seconds, unit) =>
                detector.InitializeTrend(m_Ddk, detector.Device, function, seconds, TrendPrecision, unit, null));
            Log.Init(this);
            m_Connected = true;
        }

        /// <summary>
        /// Disconnects: the devices' disconnect tasks, the pump flow links revoked, the link
        /// closed and the detectors' timers disposed.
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
            SerialPortHelper.CloseCommunication(ref m_Communication, ref m_PreviousRealCommunicationExisted);
            foreach (var group in m_SymbolGroups.OfType<IDisposable>())
            {
                group.Dispose();
            }
            Log.Init();
        }

        /// <summary>
        /// Starts each detector's trend in the unit of its second channel (its timer reads the data)
        /// and its pump flow link.
        /// </summary>
        internal static void StartTrendsAndPumpLinks<T>(IDictionary<T, ConfigNode> detectors, ConfigManager config,
            List<IIcPumpFlowPortUser> pumpFlowPortUsers, Action<T, TrendFunction, int, string> initializeTrend) where T : IIcPumpFlowPortUser
        {
            foreach (var detector in detectors)
            {
                IList<ConfigNode> channels = DetectorConstants.DetectorConfigNodes[detector.Value];
                string unit = config.GetNodeValue(ConfigNode.Detectors, detector.Value, channels[1], ConfigNode.Unit,
                    DetectorConstants.ChannelsDefault[channels[1]].Unit);
                initializeTrend(detector.Key, config.GetDetectorTrendFunction(detector.Value), config.GetDetectorTrendSeconds(detector.Value), unit);
                PumpFlowPortUserHelper.AddPumpFlowPortUserDevice(pumpFlowPortUsers, detector.Key);
            }
        }

        private SerialPortParameters GetSerialPortParameters()
        {
            // The elements under General/Connection are named as SerialPortParameters' properties.
            Func<string, string, string> get = (name, value) => m_Config.GetNodeValue(ConfigNode.General, ConfigNode.Connection, name, value);
            return new SerialPortParameters(get(nameof(SerialPortParameters.Name), "COM1"),
                int.Parse(get(nameof(SerialPortParameters.BaudRate), "9600"), CultureInfo.InvariantCulture),
                (Parity)Enum.Parse(typeof(Parity), get(nameof(SerialPortParameters.Parity), Parity.None.ToString())),
                int.Parse(get(nameof(SerialPortParameters.DataBits), "8"), CultureInfo.InvariantCulture),
                (StopBits)Enum.Parse(typeof(StopBits), get(nameof(SerialPortParameters.StopBits), StopBits.One.ToString())),
                (Handshake)Enum.Parse(typeof(Handshake), get(nameof(SerialPortParameters.Handshake), Handshake.None.ToString())));
        }

        #endregion

        #region Devices

        private void CreateDetector(ConfigNode node, int block)
        {
            string name = m_Config.GetNodeValue(ConfigNode.Detectors, node, ConfigNode.Name, node.ToString());
            var calibrations = CalibrationTable(block + FirmwareIds.CalibrationCommands, s_Calibrations[node]);
            if (node == ConfigNode.CD || node == ConfigNode.CD2)
            {
                // Common has no CD detector; the CD node brings its calibration.
                m_SymbolGroups.Add(new CDCalibration(m_Ddk, this, m_Ddk.CreateDevice(name, string.Empty), calibrations));
                return;
            }

            IList<ConfigNode> channels = DetectorConstants.DetectorConfigNodes[node];
            bool createAnalogOut = m_Config.IsChecked(ConfigNode.Detectors, node, ConfigNode.AnalogOut, false);
            // Recorder range in the main signal's unit; the source per ED mode (IntAmp, DCAmp).
            var analogOut = new AnalogOutParams(m_Config.GetAnalogOutName(node, ConfigNode.AnalogOut), 0.001, 100000, 100, 3,
                DetectorConstants.ChannelsDefault[channels[0]].Unit, Table<AnalogOutCommandType>(block + FirmwareIds.AnalogOutCommands), new short[] { 0, 1 });

            DetectorBase detector;
            if (node == ConfigNode.QD)
            {
                var qd = new QDDevice(m_Ddk, this, m_SymbolGroups, m_Config, channels, node.ToString(), m_Module);
                // Without a location the QD is not an Arca QD.
                qd.CommandsData = Table<QDCommandType>(block + FirmwareIds.DeviceCommands);
                qd.CommandsData.Remove(QDCommandType.DetectorLocation);
                qd.CellControlOptions = new List<string>(QDConstants.QDCellControlOptions);
                PrepareDetector(qd, block);
                qd.Create(name, createAnalogOut, analogOut, calibrations,
                    new DetectorParams(QdDataCollectionRates, 5.0, QDConstants.QDModuleDataCollectionRate));
                detector = qd;
            }
            else
            {
                var ed = new EDDevice(m_Ddk, this, m_SymbolGroups, m_Config, channels, node.ToString());
                ed.CommandsData = Table<EDCommandType>(block + FirmwareIds.DeviceCommands);
                ed.PhMinimum = 0f;
                ed.PhMaximum = 14f;
                PrepareDetector(ed, block);
                ed.Create(name, createAnalogOut, analogOut, calibrations,
                    new DetectorParams(null, EDConstants.EDDefaultDataCollectionRate, EDConstants.EDDefaultDataCollectionRate));
                detector = ed;
            }
            // Create adds the analog out and the calibration, not the detector itself.
            m_SymbolGroups.Add(detector);
            m_Detectors.Add(detector, node);
        }

        private void PrepareDetector(DetectorBase detector, int block)
        {
            detector.DetectorBaseCommandsData = Table<DetectorCommandType>(block + FirmwareIds.DetectorCommands);
            // The pump flow link shows the pump's name in this property (DetectorBase.InitPumpFlowPortUser).
            detector.AddPumpDeviceNameProperty = true;
        }

        private void CreateInputOutput(string name, InputOutputKind kind, int block)
        {
            switch (kind)
            {
                case InputOutputKind.Relay:
                    m_SymbolGroups.Add(new OutputState(m_Ddk, m_Module, this, name, Table<OutputState.CommandKey>(block),
                        CommonConstants.RelayOpenClosedStates, CommonConstants.RelayOpenClosedHelpIds));
                    break;
                case InputOutputKind.InjectValve:
                    m_SymbolGroups.Add(new OutputState(m_Ddk, m_Module, this, name, Table<OutputState.CommandKey>(block),
                        CommonConstants.InjectValveStates, CommonConstants.LoadInjectHelpIds) { InputPort = AllocateInputPort(m_Ddk, this, m_Config, name) });
                    break;
                case InputOutputKind.IntransitValve:
                    m_SymbolGroups.Add(new IntransitOutputState(m_Ddk, m_Module, this, name, Table<OutputState.CommandKey>(block),
                        CommonConstants.InjectValve3States, CommonConstants.LoadInjectHelpIds) { InputPort = AllocateInputPort(m_Ddk, this, m_Config, name) });
                    break;
                default:
                    m_SymbolGroups.Add(new InputState(m_Ddk, m_Module, this, name, Table<InputState.CommandKey>(block))
                        { InputPort = AllocateInputPort(m_Ddk, this, m_Config, name) });
                    break;
            }
        }

        /// <summary>
        /// The host's input port "module\device" of a TTL input or inject valve, which hands its
        /// state on to the host (asked for as the pump flow link asks for its port).
        /// </summary>
        internal static IInputPort_Provider AllocateInputPort(IDDK ddk, IPortUsingDriver driver, ConfigManager config, string name)
        {
            return ddk.AllocatePort(driver, PortTypes.Input, config.ModuleName + "\\" + name) as IInputPort_Provider;
        }

        /// <summary>
        /// The command table of every key of TKey, numbered from block (see FirmwareIds); the keys
        /// in notAvailable get no firmware command.
        /// </summary>
        private static IDictionary<TKey, FirmwareCommandData> Table<TKey>(int block, params TKey[] notAvailable)
        {
            var table = new Dictionary<TKey, FirmwareCommandData>();
            foreach (TKey key in Enum.GetValues(typeof(TKey)))
            {
                int index = Convert.ToInt32(key, CultureInfo.InvariantCulture);
                IPropertyConverter converter;
                if (!s_Converters.TryGetValue(key, out converter))
                {
                    converter = s_Short;
                }
                table[key] = notAvailable.Contains(key)
                    ? new FirmwareCommandData(CommonConstants.NotAvailable, CommonConstants.NotAvailable, converter)
                    : new FirmwareCommandData(FirmwareIds.Getter(block, index), FirmwareIds.Setter(block, index), converter);
            }
            return table;
        }

        private static IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CalibrationTable(int block, CalibrationId[] calibrations)
        {
            var histories = (CalibrationHistory[])Enum.GetValues(typeof(CalibrationHistory));
            var ids = calibrations.SelectMany(id => new[] { id.GetOffsetCommandId(), id.GetSlopeCommandId(), id.GetResultId() }
                .Concat(histories.Select(history => id.GetOffsetHistoryId(history)))
                .Concat(histories.Select(history => id.GetSlopeHistoryId(history)))).ToList();
            IByteConverter<FirmwareCalibrationData> converter = ByteConverterHelper.GetConverter<FirmwareCalibrationData>();
            return ids.ToDictionary(id => id, id => FirmwareByteCommandData<FirmwareCalibrationData>.Create(
                FirmwareIds.Getter(block, ids.IndexOf(id)), FirmwareIds.Setter(block, ids.IndexOf(id)), converter));
        }

        /// <summary>
        /// Answers the firmware download commands in simulation.
        /// </summary>
        private class DownloadEmulator : SymbolGroup
        {
            public DownloadEmulator()
            {
                foreach (ushort id in new[] { FirmwareIds.DownloadStart, FirmwareIds.DownloadBlock, FirmwareIds.DownloadEnd })
                {
                    EmulatorHelper.Add(FirmwareIds.DownloadSystemCommand, id, CommunicationHelper.DefaultCommandResponse);
                }
            }
        }

        #endregion

        #region Configuration program

        /// <summary>
        /// Answers a request of the configuration program (IConfigSendReceive): "GetUnitSet",
        /// "GetVirtualModeFiles#node" and the firmware download of DownloadForm.
        /// </summary>
        public string SendReceive(string request)
        {
            string[] parts = request.Split(CommonConstants.DelimiterChar);
            switch (parts[0])
            {
                case "GetUnitSet":
                    // The driver keeps no unit set, so the dialogs offer every pump flow port.
                    return string.Empty;
                case "GetVirtualModeFiles":
                    return new XElement("VirtualModeFiles",
                        Directory.GetFiles(SharedHelper.GetDemoFileFullName(string.Empty), "*" + s_DemoFileExtension)
                            .Select(file => new XElement("File", new XElement("Name", Path.GetFileName(file))))).ToString();
                case "StartDownloadFirmware":
                    return StartDownload(parts[2]);
                case "DownloadFirmware":
                    return DownloadBlock();
                case "EndDownloadFirmware":
                    return EndDownload();
                case "GetSerialNumber_FirmwareVersion_HardwareOptions":
                    return m_Config.SerialNumber + CommonConstants.Delimiter + m_Config.FirmwareVersion + CommonConstants.Delimiter;
                default:
                    return string.Empty;
            }
        }

        private string StartDownload(string fileName)
        {
            if (m_Communication == null || !File.Exists(fileName))
            {
                return CommonConstants.Abort;
            }
            m_Firmware = File.ReadAllBytes(fileName);
            m_FirmwarePosition = 0;
            // The module stops its normal work while the firmware is sent.
            ((SerialPortCommunication)m_Communication).ExecuteStatusCommands = false;
            return m_Communication.Execute(Command.CreateOneWayCommand(FirmwareIds.DownloadStart, FirmwareIds.DownloadSystemCommand))
                ? CommonConstants.OK : CommonConstants.Abort;
        }

        private string DownloadBlock()
        {
            int size = Math.Min(s_DownloadBlockSize, m_Firmware.Length - m_FirmwarePosition);
            byte[] block = new byte[size];
            Array.Copy(m_Firmware, m_FirmwarePosition, block, 0, size);
            m_FirmwarePosition += size;
            if (!m_Communication.Execute(new Command(FirmwareIds.DownloadBlock, block, 0, FirmwareIds.DownloadSystemCommand)))
            {
                return CommonConstants.Abort;
            }
            return m_FirmwarePosition < m_Firmware.Length ? CommonConstants.OK : CommonConstants.Done;
        }

        private string EndDownload()
        {
            bool done = m_Communication.Execute(Command.CreateOneWayCommand(FirmwareIds.DownloadEnd, FirmwareIds.DownloadSystemCommand));
            ((SerialPortCommunication)m_Communication).ExecuteStatusCommands = true;
            return done ? Resources.DownloadOK : Resources.DownloadFailed;
        }

        #endregion

        #region ICommunicationProvider, ICommunicationContext, ILogger

        public ICommunication Communication
        {
            get { return m_Communication; }
        }

        public IEnumerable<ISymbolGroup> SymbolGroups
        {
            get { return m_SymbolGroups; }
        }

        public void AuditMessage(AuditLevel level, string message)
        {
            m_Module.AuditMessage(level, message);
        }

        /// <summary>
        /// A failed link disconnects the driver; the communication thread that reports it is not
        /// the one that stops it. A failure while connecting is handled by Connect.
        /// </summary>
        public void DisconnectDriver()
        {
            if (m_Connected)
            {
                ThreadPool.QueueUserWorkItem(state => Disconnect());
            }
        }

        void ILogger.LogMessage(LogLevel logLevel, string name, string text)
        {
            if (logLevel >= LogLevel.Warn)
            {
                AuditMessage(logLevel == LogLevel.Error ? AuditLevel.Error : AuditLevel.Warning, name + ": " + text);
            }
        }

        #endregion
    }
}
