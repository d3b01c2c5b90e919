/*
 * Provides shared behaviour for detector drivers: it builds the detector's channels and common
 * symbols from configuration, polls the hardware for acquired data on a timer, and tracks the flow
 * rate reported by a linked pump. Setup runs through CreateChannels and CreateCommonSymbols, which
 * map each symbol to its firmware command in SymbolsData and hook property, command and preflight
 * events. On each timer tick OnTimeElapsed calls ReadChannelsData, which sets AcquiringChannelNode
 * and queues the upload command; UploadDataCallback, when given the returned bytes, passes them to
 * the derived class's ReadData and ProcessData and writes demo data. AcqOn and data-finished
 * events open and close the demo and raw-data files and decide whether multi-channel updates must
 * wait for every channel. Pump port messages and flow changes update FlowRate and call
 * TurnOffProperties, which derived classes override.
 */
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

using CmHelpers;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Timers;
using CmHelpers.UnitConversion;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// DetectorBase is a base class of DetectorBase driver, it contains all common properties for Detectors
    /// </summary>
    public abstract class DetectorBase : TrendableSymbolGroup, IIcPumpFlowPortUser, IDetectorBase
    {
        #region Fields

        /// <summary>
        /// Root folder for the raw-data debug logs, under the machine-wide application data folder;
        /// SetOutputRawDataFileName appends the instrument name as a subfolder.
        /// </summary>
        private static readonly string s_RawDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                        "Mivotor\\Chromeleon\\Log\\DebugPurposeRawData");

        /// <summary>
        /// Registry subkey and value name read once in CreateChannels to decide whether every
        /// channel logs raw data.
        /// </summary>
        private static readonly string s_DDKDetectorSubKey = @"DDKDetector";
        private static readonly string s_LogRawDataKeyValue = @"LogRawData";
        /// <summary>
        /// Range and digits of the ModuleDataCollectionRate property type created in
        /// CreateCommonSymbols: 1 to 100 Hz with one decimal digit.
        /// </summary>
        private static readonly double s_DataCollectionRateMin = 1;
        private static readonly double s_DataCollectionRateMax = 100;
        private static readonly int s_DataCollectionRateDigits = 1;
        /// <summary> Audit level of the serial-number-like properties of the detectors. </summary>
        protected static readonly AuditLevel SerialNumberAuditLevel = AuditLevel.Instrument | AuditLevel.User | AuditLevel.Numeric;

        /// <summary>
        /// Milliseconds OnTimeElapsed waits after InitPumpFlowPortUser started ConnectStopwatch
        /// before it reads the pump flow for the first time.
        /// </summary>
        private static readonly int s_PumpFlowPortGetFlowWaitTime = 3000;

        /// <summary>
        /// Channel nodes handed to the constructor; only a non-empty sequence is stored, and its
        /// first node decides DetectorNode.
        /// </summary>
        private IEnumerable<ConfigNode> m_ChannelNodes;
        /// <summary>
        /// Backing dictionary shared by Channels and AllChannels unless a derived class overrides
        /// AllChannels.
        /// </summary>
        private readonly IDictionary<ConfigNode, DetectorChannel> m_Channels = new Dictionary<ConfigNode, DetectorChannel>();
        /// <summary>
        /// Minimum milliseconds between upload requests, checked in IsTimeToGetData; derived
        /// classes change it through GetDataInterval.
        /// </summary>
        private int m_GetDataInterval = 440; // Default - acqOn sets value.
        /// <summary>
        /// Created on first use by the DataPoints getter; UpdateChannelsData reads one array per
        /// channel key from it.
        /// </summary>
        private IDictionary<ConfigNode, long[]> m_DataPoints = null;
        /// <summary>
        /// Guards GetDataStopwatch, which the timer thread checks in IsTimeToGetData and
        /// OnAcquisitionOn resets.
        /// </summary>
        private readonly object m_GetDataLock = new object();
        /// <summary>
        /// Serializes channel data updates, buffer flushes and raw-data file name changes so a
        /// channel is not updated while its buffer or file name is being replaced.
        /// </summary>
        private readonly object m_UpdateDataLock = new object();
        /// <summary>
        /// Acquisition state seen on the previous timer tick; OnTimeElapsed compares against it to
        /// write a trend mark only when the state changes.
        /// </summary>
        private bool m_PreviousAcquisitionRunning;


        /// <summary>
        /// Values gathered during one preflight run; OnPreflightBegin replaces the instance, so
        /// nothing carries over between runs.
        /// </summary>
        private class Preflight
        {
            // Nullable, can be null if DCR symbol is hidden
            public double? DataCollectionRate { get; set; }
            /// <summary>
            /// Set after the first AcqOn preflight check so that further AcqOn commands in the same
            /// run are not checked again.
            /// </summary>
            public bool AcquisitionOnChecked { get; set; }
        }

        /// <summary>
        /// Pump whose flow and mode events this detector follows; only changed through the PumpFlow
        /// setter, which moves the event subscriptions.
        /// </summary>
        private IPumpFlowV2 m_PumpFlow;

        /// <summary>
        /// Simulated firmware state; its handlers are registered per command through EmulatorHelper
        /// in CreateCommonSymbols.
        /// </summary>
        private readonly Emulator m_Emulator = new Emulator();

        /// <summary>
        /// Symbol groups passed to the constructor and exposed unchanged through SymbolGroups.
        /// </summary>
        private readonly List<ISymbolGroup> m_SymbolGroups;

        /// <summary>
        /// Demo file stream shared by m_DemoWriter and m_DemoReader; at most one of the two is
        /// created per open, and CloseDemoFile releases all three.
        /// </summary>
        private FileStream m_DemoFileStream;

        private BinaryWriter m_DemoWriter;

        private BinaryReader m_DemoReader;

        /// <summary>
        /// Demo files shorter than this many bytes are rejected in OpenDemoFileForReading.
        /// </summary>
        private static readonly int m_MinimumDemoFileSize = 6000; // the minimum demo file size is 5.89K; we use 6000 here.
        
        /// <summary>
        /// Divisor applied to the configured channel factor in UpdateChannelSignalFactors to get
        /// the conversion factor.
        /// </summary>
        protected abstract float UnitConversionFactor { get; }
        protected abstract int DataPointsMax { get; }
        /// <summary>
        /// Parses one upload response and returns the number of data points it held;
        /// UploadDataCallback does nothing further when this is zero or less.
        /// </summary>
        protected abstract int ReadData(byte[] data);
        /// <summary>
        /// Called by UploadDataCallback with AcquiringChannelNode once ReadData reported points.
        /// </summary>
        protected abstract void ProcessData(ConfigNode channelNode);
        /// <summary>
        /// Writes the latest data to the open demo file; called only for non-total channels while a
        /// demo writer is open.
        /// </summary>
        protected abstract void SaveDemoData(BinaryWriter file);
        /// <summary>
        /// Appends the detector's raw data to the debug log opened by LogDataPoints.
        /// </summary>
        protected abstract void OutputRawData(StreamWriter file);

        /// <summary>
        /// Tolerance derived from the digit count of the DCR type chosen in CreateCommonSymbols,
        /// for use when DCR values are compared.
        /// </summary>
        protected double DataCollectionRateEpsilon { get; set; }
        protected int GetDataInterval
        {
            get
            {
                return m_GetDataInterval;
            }
            set
            {
                m_GetDataInterval = value;
            }
        }

        /// <summary>
        /// Measures time since the last upload request; started in the constructor and restarted on
        /// connect, on AcqOn and whenever IsTimeToGetData returns true.
        /// </summary>
        private Stopwatch GetDataStopwatch { get; set; }

        /// <summary>
        /// need synchronize or no need synchronize
        /// </summary>
        private bool NeedToSynchronize { get; set; }

        /// <summary>
        /// Created in OnPreflightBegin; PreflightAcquisitionOn and OnPreflightSetProperty expect it
        /// to exist.
        /// </summary>
        private Preflight PreflightData { get; set; }

        /// <summary>
        /// Indicates whether the driver is using an Emulated or External pump.
        /// </summary>
        public bool VirtualPump { get; set; }

        /// <summary>
        /// Indicates whether the driver is controlled by the pump or by an EO manager.
        /// </summary>
        public bool ExternalPump { get; set; }

        /// <summary>
        /// Indicates whether the FlowRate property is included in the instrument or not.
        /// </summary>
        public bool HideFlowRateProperty { get; set; }

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Stores the collaborators and configuration only; channels and symbols are created later
        /// by CreateChannels and CreateCommonSymbols. A null or empty modelNo throws
        /// ArgumentNullException.
        /// </summary>
        protected DetectorBase(IDDK ddk, Communication.ICommunicationProvider communicationProvider, List<ISymbolGroup> symbolGroups, ConfigManager configManager, IEnumerable<ConfigNode> channelNodes, string modelNo)
        {
            if (string.IsNullOrEmpty(modelNo))
            {
                throw new ArgumentNullException("modelNo");
            }
            
            Ddk = ddk;
            CommunicationProvider = communicationProvider;
            m_SymbolGroups = symbolGroups;
            ConfigManager = configManager;
            // Must run before CreateChannels, since setting ChannelNodes also sets DetectorNode,
            // which every configuration lookup uses.
            ChannelNodes = channelNodes;
            ModelNo = modelNo;

            // No pump flow read is pending until InitPumpFlowPortUser or a pump message requests
            // one.
            PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.None;
            ExternalPump = false;

            // Started here so the first upload request can go out once GetDataInterval has passed.
            GetDataStopwatch = Stopwatch.StartNew();
        }

        #endregion

        #region Setup configuration

        /// <summary>
        /// Name of the pump flow port linked to this detector, read from the detector's
        /// configuration node; the helper's no-link string is the default when nothing is
        /// configured.
        /// </summary>
        protected virtual string PumpFlowPortLink
        {
            get
            {
                // NOTE:  For CD QD 2, we assume Cells have same pump.
                return ConfigManager.GetNodeValue(ConfigNode.Detectors,
                                                  DetectorNode,
                                                  ConfigNode.PumpFlowPortLink,
                                                  ConfigNode.Name,
                                                  Chromeleon.DDK.IC.Common.SharedHelper.GetNoLinkString());
            }
        }

        protected PumpFlowPortInfo PumpFlowPortInfo { get; set; }

        public IPumpFlowPort_User PumpFlowPortUser { get; set; }

        public IPumpFlowV2 PumpFlow
        {
            get
            {
                return m_PumpFlow;
            }
            set
            {
                // Same-reference assignments are ignored, so handlers are never added twice to one
                // pump.
                if (!ReferenceEquals(m_PumpFlow, value))
                {
                    if (m_PumpFlow != null)
                    {
                        // Handlers are removed from the old pump before the field changes, so its
                        // events no longer reach this detector.
                        m_PumpFlow.FlowRateChange -= OnFlowRateChanged;
                        m_PumpFlow.PumpModeChange -= OnPumpModeChanged;
                    }

                    m_PumpFlow = value;

                    if (m_PumpFlow != null)
                    {
                        m_PumpFlow.FlowRateChange += OnFlowRateChanged;
                        m_PumpFlow.PumpModeChange += OnPumpModeChanged;
                    }
                }
            }
        }

        protected IDDK Ddk { get; private set; }

        private string ModelNo { get; set; }

        public IDevice Device { get; set; }

        /// <summary>
        /// Detector parent node.
        /// </summary>
        protected ConfigNode DetectorNode { get; set; }

        public IDictionary<DetectorCommandType, CommandData> DetectorBaseCommandsData { get; set; }

        public IFirmwareCommandInfo ModuleDataCollectionRateCommandInfo
        {
            get
            {
                // Returns null when no DCR command was supplied; DetectorBaseCommandsData itself
                // must be set before this is read.
                if (!DetectorBaseCommandsData.ContainsKey(DetectorCommandType.DataCollectionRate)) 
                {
                    return null;
                }
                return DetectorBaseCommandsData[DetectorCommandType.DataCollectionRate].Getter();
            }
        }

        public AnalogOut AnalogOut { get; set; }

        public DetectorChannelData DetectorChannelData { get; set; }

        /// <summary>
        /// Detector Channels, only acquiring channels, total channel is not included.
        /// </summary>
        public IDictionary<ConfigNode, DetectorChannel> Channels
        {
            get { return m_Channels; }
        }

        /// <summary>
        /// Detector Channels, contains total channel.
        /// </summary>
        public virtual IDictionary<ConfigNode, DetectorChannel> AllChannels
        {
            get { return m_Channels; }
        }

        /// <summary>
        /// Indicates first channel in the list, normally CD Main Channel, 
        /// For some Dual channels detector, first channel is a Main channel
        /// </summary>
        protected DetectorChannel FirstChannel { get; set; }

        /// <summary>
        /// The command will be executed periodically to upload data from detector, 
        /// GetAllData or GetAllDataV2 for CD
        /// </summary>
        protected IFirmwareCommandInfo UploadDataCommand { get; set; }

        /// <summary>
        /// Saves main signal node config node, 
        /// for CD it is CD1Main(CD2Main) for QD it is QD1Main, for ED it is ED1IntAmmpMain(ED2InAmpMain)
        /// </summary>
        protected ConfigNode SignalNode { get; set; }

        /// <summary>
        /// Saves total signal config node, for CD, it is CD1Total(CD2Total), for QD it is QD1Total,
        /// for ED, it is ED1IntAmpTotal(ED2InAmpTotal);
        /// </summary>
        protected ConfigNode TotalSignalNode { get; set; }

        /// <summary>
        /// Saves the current node to get data used for individual UploadDataCallback.
        /// </summary>
        protected ConfigNode AcquiringChannelNode { get; set; }

        /// <summary>
        /// Caches main signal factor, if it is ED main signal factor is not used, main signal factor used for all detectors.
        /// </summary>
        protected double SignalFactor { get; set; }

        /// <summary>
        /// Caches total signal factor, total signal factor not used for DCMotor_ED
        /// </summary>
        protected double TotalSignalFactor { get; set; }

        /// <summary>
        /// Common commands
        /// </summary>
        private ICommand AutozeroCommand { get; set; }

        /// <summary>
        /// Validates the Module Data Collection Rate and the DCR to make sure they are not null nor zero
        /// validates the incoming double nullable values. old style (non fixed DCR)
        /// </summary>
        protected bool ValidDataCollectionRates
        {
            get
            {
                // True only when both properties exist, both hold a value and the DCR is not zero,
                // which is what FilterStep needs to divide safely.
                return ((ModuleDataCollectionRateProperty != null) && (ModuleDataCollectionRateProperty.Value != null) && 
                        (DataCollectionRateProperty != null) && (DataCollectionRateProperty.Value != null) && (DataCollectionRateProperty.Value != 0));
            }
        }

        /// <summary>
        /// Retrieves the filter valued using the ModuleDataCollectionRate and the DCR values.
        /// </summary>
        protected int FilterStep
        {
            get
            {
                // Call only when ValidDataCollectionRates is true. Math.Round uses banker's
                // rounding here: module rate 100 Hz and DCR 5 Hz give 20; 100 and 40 give 2.5,
                // which rounds to 2.
                double? rateRatio = ModuleDataCollectionRateProperty.Value / DataCollectionRateProperty.Value;
                return (int)Math.Round(rateRatio.Value, 0);
            }
        }

        /// <summary>
        /// saves instrument name
        /// </summary>
        protected string InstrumentName { get; private set; }

        /// <summary>
        /// Saves data points for each channel.
        /// </summary>
        protected IDictionary<ConfigNode, long[]> DataPoints
        {
            get
            {
                // Created lazily so derived classes can fill it from ProcessData without a
                // separate setup step.
                if (m_DataPoints == null)
                {
                    m_DataPoints = new Dictionary<ConfigNode, long[]>();
                }

                return m_DataPoints;
            }
        }

        protected ConfigManager ConfigManager { get; set; }

        protected List<ISymbolGroup> SymbolGroups
        {
            get { return m_SymbolGroups; }
        }

        /// <summary>
        /// Chanel number of detectors, a maximum of 4 channels.
        /// </summary>
        private IEnumerable<ConfigNode> ChannelNodes
        {
            get
            {
                return m_ChannelNodes;
            }
            set
            {
                // A null or empty sequence is ignored, leaving the previous nodes and DetectorNode
                // as they were.
                if (value != null && value.Any())
                {
                    m_ChannelNodes = value;
                    // The first channel node alone picks the detector node through
                    // GetDetectorNode.
                    DetectorNode = GetDetectorNode(value.First());
                }
            }
        }

        private string ConnectedUsbAddress { get; set; }

        protected bool IsEstablishedCommunication
        {
            get
            {
                // Compares the address saved on connect with the current one ignoring case, so
                // data is only requested from the module that connected.
                return string.Equals(ConnectedUsbAddress, Communication.UsbAddress,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Module Data Collection Rate. Value is set at on initial connect. 
        /// If pump substitute a new pump and reconnect, value does not change.
        /// </summary>
        protected IDoubleProperty ModuleDataCollectionRateProperty { get; set; }

        /// <summary>
        /// DCR
        /// </summary>
        protected IDoubleProperty DataCollectionRateProperty { get; set; }

        protected IIntProperty DataPolarityProperty { get; private set; } // CD2, QD2, 

        /// <summary>
        /// External Pump name for the first pump used in a cell.
        /// </summary>
        protected IStringProperty PumpDeviceNameProperty { get; set; }

        /// <summary>
        /// Property to add device name in a hidden property in the instrument,
        /// used for detectors so an EO manager can know what pump they are linked to.
        /// </summary>
        public bool AddPumpDeviceNameProperty { get; set; }

        /// <summary>
        /// Flow rate used by the connected pump
        /// </summary>
        protected IDoubleProperty FlowRateProperty { get; set; }

        protected float FlowRate
        {
            get
            {
                // Without a FlowRate property (HideFlowRateProperty was set) the flow reads as 0.
                if (FlowRateProperty == null)
                {
                    return 0;
                }

                // A property with no value also reads as 0.
                return (float)(FlowRateProperty.Value ?? 0);
            }
            set
            {
                // Writes are dropped when the FlowRate property was never created.
                if (FlowRateProperty != null)
                {
                    FlowRateProperty.Update(value);
                }
            }
        }

        private PumpFlowPortGetFlowTime PumpFlowPortGetFlowTime { get; set; }
        private Stopwatch ConnectStopwatch { get; set; }

        protected PumpMode PumpMode {get; set; }

        private IDoubleProperty RiseTimeProperty { get; set; }

        private IStringProperty DemoFileNameProperty { get; set; }

        public IStringProperty SerialNoProperty { get; private set; }

        public IStringProperty SetSerialNoProperty { get; set; }

        private IStringProperty ModelVariantProperty { get; set; }
        #endregion

        #region Create Instrument Method

        /// <summary>
        /// Rebuilds AllChannels from ChannelNodes and hooks each channel's AcqOn, preflight AcqOn
        /// and data-finished events to this class. Needs DetectorChannelData, Device and
        /// ChannelNodes set beforehand.
        /// </summary>
        protected virtual void CreateChannels()
        {
            if (DetectorChannelData == null)
            {
                throw new ArgumentNullException("DetectorChannelData");
            }

            // Cached for SetOutputRawDataFileName, which uses it as a folder name.
            InstrumentName = Ddk.GetInstrumentName((InstrumentID)Device.InstrumentMap);

            // Clearing first means UpdateChannelSignalFactors below finds no existing channel and
            // leaves the factors to the object initializer.
            AllChannels.Clear();

            var channelHelpId = Chromeleon.DDK.IC.Common.CommonResources.GetResource<string>(
                                    Chromeleon.DDK.IC.Common.ResourcesType.HelpId, DetectorConstants.DetectorChannelHelpId);

            // Save with each instance of DetectorBase for use in GetData and ProcessData.
            SignalNode = ConfigNode.None;
            TotalSignalNode = ConfigNode.None;

            // Starts as false and is passed by reference to the registry helper; Convert.ToBoolean
            // below turns whatever it holds into the channel's raw-data logging flag.
            object shouldLogRawData = false;
            Chromeleon.DDK.IC.Common.SharedHelper.TryGetRegistryKeyValue(s_DDKDetectorSubKey, s_LogRawDataKeyValue, ref shouldLogRawData);
            // Only nodes that have a default entry and whose configuration Checked value is true
            // become channels; others are skipped silently.
            foreach (var channelNode in ChannelNodes)
            {
                // filtering 1 channel from IC.DCMotor_CD2, total channel always filtered out.
                if (DetectorConstants.ChannelsDefault.ContainsKey(channelNode) && CanCreateChannel(DetectorNode, channelNode))
                {
                    // Default channel setting in config file. 
                    // **CdRule: always have two nodes for each channel, none of the accessor methods could return NULL value
                    

                    bool isTotalChannel;
                    // Starting values, kept as zero when UpdateChannelSignalFactors returns early.
                    float configuredFactor = 0f;
                    double conversionFactor = 0;
                    // Also stores the detector-wide SignalFactor or TotalSignalFactor for this
                    // node.
                    UpdateChannelSignalFactors(channelNode, out isTotalChannel, ref configuredFactor, ref conversionFactor);

                    // Name and unit come from the configuration, falling back to the node's
                    // defaults; the parameters are placed on the shared DetectorChannelData just
                    // before the channel that reads them is created.
                    DetectorChannelData.ChannelParameters = new ChannelParameters(
                        ConfigManager.GetNodeValue(ConfigNode.Detectors, DetectorNode,
                                                channelNode, ConfigNode.Name,
                                                DetectorConstants.ChannelsDefault[channelNode].Name),
                        ConfigManager.GetNodeValue(ConfigNode.Detectors, DetectorNode,
                                                channelNode, ConfigNode.Unit,
                                                DetectorConstants.ChannelsDefault[channelNode].Unit),
                        configuredFactor);

                    // The conversion factor is given here because the channel is not yet in the
                    // dictionary when the factors are computed.
                    DetectorChannel detectorCell = new DetectorChannel(Ddk, Device, channelHelpId, channelNode, DetectorChannelData)
                    {
                        ConversionFactor = conversionFactor,
                        OutputRawDataEnabled = Convert.ToBoolean(shouldLogRawData)
                    };

                    // Indexing by node means a repeated node replaces the earlier channel instead
                    // of throwing.
                    AllChannels[channelNode] = detectorCell;

                    // Every channel's AcqOn, preflight AcqOn and data-finished events run the same
                    // detector-wide handlers.
                    detectorCell.Channel.AcquisitionOnCommand.OnCommand += new CommandEventHandler(OnAcquisitionOn);
                    detectorCell.Channel.OnDataFinished += new DataFinishedEventHandler(OnDataFinished);
                    detectorCell.Channel.AcquisitionOnCommand.OnPreflightCommand += new CommandEventHandler(PreflightAcquisitionOn);

                    // Save Cell Main node and detector Total node
                    if (isTotalChannel)
                    {
                        TotalSignalNode = channelNode;
                    }
                    else
                    {
                        SignalNode = channelNode;
                    }
                }

                // Runs on each pass of the loop; after the loop it holds the first channel in the
                // dictionary, or null when no channel was created.
                FirstChannel = AllChannels.Count > 0 ? AllChannels.Values.First() : null;
            }
        }

        /// <summary>
        /// Reads the configured factor for one channel and derives the conversion factor, storing
        /// it in SignalFactor or TotalSignalFactor and in the channel when it already exists. Nodes
        /// without a default entry only get isTotalChannel and leave both factors untouched.
        /// </summary>
        protected void UpdateChannelSignalFactors(ConfigNode channelNode, out bool isTotalChannel, ref float configuredFactor, ref double conversionFactor)
        {
            isTotalChannel = DriverHelper.IsTotalChannel(channelNode);

            if (!DetectorConstants.ChannelsDefault.ContainsKey(channelNode))
            {
                return;
            }

            // The configured factor is parsed with the invariant culture, matching the invariant
            // default string, so a decimal point is read the same on every system locale.
            configuredFactor = Convert.ToSingle(ConfigManager.GetNodeValue(ConfigNode.Detectors,
                                                                    DetectorNode, channelNode,
                                                                    ConfigNode.Factor, DetectorConstants.ChannelsDefault[channelNode].Factor.ToString(CultureInfo.InvariantCulture)),
                                                                    CultureInfo.InvariantCulture);
            // The float quotient goes through decimal before becoming a double; the
            // float-to-decimal conversion keeps at most seven significant digits, so a factor of 1
            // over 1000 gives exactly 0.001 instead of the float's widened value near
            // 0.0010000000475.
            conversionFactor = Decimal.ToDouble((decimal)(configuredFactor / UnitConversionFactor));
            if (isTotalChannel)
            {
                TotalSignalFactor = conversionFactor;
            }
            else
            {
                SignalFactor = conversionFactor;
            }

            // Lets a later call refresh an existing channel; during CreateChannels this branch is
            // not reached.
            if (Channels != null && Channels.ContainsKey(channelNode))
            {
                Channels[channelNode].UpdateSignalFactor(configuredFactor, conversionFactor);
            }
        }

        /// <summary>
        /// Creates the symbols shared by all detector types, each only when commandsData has an
        /// entry for it, maps each symbol to its firmware command in SymbolsData and registers
        /// emulator handlers. The demo file name, model number and (unless hidden) flow rate are
        /// created in every case. Ends by hooking the device's preflight begin and end events.
        /// </summary>
        protected void CreateCommonSymbols(IDictionary<DetectorCommandType, CommandData> commandsData,
                                           DetectorParams detectorParams, bool fixedDataCollectionRates)
        {
            // Autozero
            if (commandsData.ContainsKey(DetectorCommandType.AutoZero))
            {
                // Autozero is a command, so OnCommand queues its setter when it is run.
                AutozeroCommand = Device.CreateCommand(DetectorConstants.Autozero,
                    Chromeleon.DDK.IC.Common.CommonResources.GetResource<string>(Chromeleon.DDK.IC.Common.ResourcesType.HelpId,
                    DetectorConstants.Autozero));

                AutozeroCommand.AuditLevel = AuditLevel.Method | AuditLevel.User | AuditLevel.Instrument;
                AutozeroCommand.OnCommand += OnCommand;
                SymbolsData[AutozeroCommand] = commandsData[DetectorCommandType.AutoZero];

                EmulatorHelper.Add(SymbolsData[AutozeroCommand].Setter(), m_Emulator.AutoZero);
            }
            
            if (commandsData.ContainsKey(DetectorCommandType.DataCollectionRate))
            {
                // Fixed-rate detectors get a property limited to the listed legal rates; others
                // get a continuous range using the ED constants.
                if (fixedDataCollectionRates)
                {
                    DataCollectionRateProperty = Chromeleon.DDK.IC.Common.DriverHelper.CreateLegalValuesDoubleProperty(
                                                        Ddk, Device, 
                                                        DetectorConstants.DataCollectionRate,
                                                        Chromeleon.DDK.IC.Common.Properties.HelpId.DataCollectionRate, 
                                                        detectorParams.DataCollectionRates,
                                                        DetectorConstants.s_DefaultDataCollectionRateDigits, 
                                                        DetectorConstants.DefaultHertz);
                    DataCollectionRateEpsilon = Chromeleon.DDK.IC.Common.SharedHelper.GetEpsilonFromDigits(DetectorConstants.s_DefaultDataCollectionRateDigits);
                }
                else
                {
                    var dcrType = Ddk.CreateDouble(EDConstants.EDDataCollectionRateMin, EDConstants.EDDataCollectionRateMax, EDConstants.EDDataCollectionRateDigits);
                    dcrType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Freq);
                    DataCollectionRateProperty = Device.CreateProperty(DetectorConstants.DataCollectionRate,
                                                                    Chromeleon.DDK.IC.Common.Properties.HelpId.DataCollectionRate,
                                                                    dcrType);
                    DataCollectionRateEpsilon = Chromeleon.DDK.IC.Common.SharedHelper.GetEpsilonFromDigits(EDConstants.EDDataCollectionRateDigits);
                }

                DataCollectionRateProperty.AuditLevel = AuditLevel.Instrument | AuditLevel.LegalKit | AuditLevel.Numeric;
                DataCollectionRateProperty.Writeable = true;
                // The DCR property has no SymbolsData entry, so OnSetProperty and
                // OnPreflightSetProperty handle it locally.
                DataCollectionRateProperty.OnSetProperty += OnSetProperty;
                DataCollectionRateProperty.OnPreflightSetProperty += OnPreflightSetProperty;

                // Runs after the property exists so the default rate also reaches every channel.
                SetDataCollectionRate(detectorParams.DefaultDataCollectionRate);

                var moduleDcrType = Ddk.CreateDouble(s_DataCollectionRateMin, s_DataCollectionRateMax, s_DataCollectionRateDigits);
                moduleDcrType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Freq);
                // Read-only module rate, used with the DCR to compute FilterStep and the timing in
                // LogDataPoints.
                ModuleDataCollectionRateProperty = Device.CreateProperty(DetectorConstants.ModuleDataCollectionRate,  Chromeleon.DDK.IC.Common.Properties.HelpId.ModuleDataCollectionRate, moduleDcrType);
                ModuleDataCollectionRateProperty.AuditLevel = AuditLevel.LegalKit | AuditLevel.Numeric;

                ModuleDataCollectionRateProperty.Update(detectorParams.ModuleDataCollectionRate);
                // The module rate property, not the DCR property, is tied to the DCR firmware
                // command.
                SymbolsData[ModuleDataCollectionRateProperty] = commandsData[DetectorCommandType.DataCollectionRate];
            }

            if (commandsData.ContainsKey(DetectorCommandType.RiseTime))
            {
                ITypeDouble doubleType = Ddk.CreateDouble(DetectorConstants.RiseTimeMin, DetectorConstants.RiseTimeMax, DetectorConstants.RiseTimeDigits);
                doubleType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.ElecTime);
                // Writable rise time, initialized to the default and sent to the firmware through
                // OnSetProperty.
                RiseTimeProperty = Device.CreateProperty(DetectorConstants.RiseTime,
                                                           Chromeleon.DDK.IC.Common.CommonResources.GetResource<string>(
                                                                Chromeleon.DDK.IC.Common.ResourcesType.HelpId, 
                                                                DetectorConstants.RiseTime),
                                                            doubleType);
                RiseTimeProperty.Writeable = true;
                RiseTimeProperty.AuditLevel = AuditLevel.Instrument | AuditLevel.LegalKit | AuditLevel.Numeric;

                RiseTimeProperty.Update(DetectorConstants.RiseTimeDefault);
                RiseTimeProperty.OnSetProperty += OnSetProperty;
                SymbolsData[RiseTimeProperty] = commandsData[DetectorCommandType.RiseTime];
                EmulatorHelper.Add(SymbolsData[RiseTimeProperty].CommandInfos, m_Emulator.GetRiseTime, m_Emulator.SetRiseTime);
            }

            if (commandsData.ContainsKey(DetectorCommandType.DataPolarity))
            {
                // Named-value property over the DataPolarityOptions enum; changes go to
                // OnSetDataPolarity instead of OnSetProperty.
                DataPolarityProperty = Chromeleon.DDK.IC.Common.DriverHelper.CreateNamedValueIntProperty(
                                                    Ddk, Device, 
                                                    DetectorConstants.DataPolarity,
                                                    Chromeleon.DDK.IC.Common.Properties.HelpId.DataPolarity,
                                                    typeof(DetectorConstants.DataPolarityOptions));
                DataPolarityProperty.Writeable = true;
                DataPolarityProperty.AuditLevel = AuditLevel.Instrument | AuditLevel.LegalKit | AuditLevel.Numeric;

                // Starts positive; CheckToInvertValue only flips values when this property reads
                // Negative.
                DataPolarityProperty.Update((int)DetectorConstants.DataPolarityOptions.Positive); // DP_POS
                DataPolarityProperty.OnSetProperty += OnSetDataPolarity;
                SymbolsData[DataPolarityProperty] = commandsData[DetectorCommandType.DataPolarity];
                EmulatorHelper.Add(SymbolsData[DataPolarityProperty].CommandInfos, m_Emulator.GetDataPolarity, m_Emulator.SetDataPolarity);
            }

            DemoFileNameProperty = Device.CreateProperty(CommonStringId.DemoFileName.ToString(),
                                                        Chromeleon.DDK.IC.Common.Properties.HelpId.DemoFilename,
                                                        Ddk.CreateString(CommonConstants.DemoFilenameSize));
            DemoFileNameProperty.AuditLevel = AuditLevel.Instrument | AuditLevel.User | AuditLevel.Numeric;
            // Empty when the demo state is off in the configuration; OnAcquisitionOn opens a demo
            // file only for a non-empty name.
            DemoFileNameProperty.Update(GetDemoFileName());

            var modelNoProperty = Device.CreateStandardProperty(StandardPropertyID.ModelNo, Ddk.CreateString(CommonConstants.ModelNoSize));
            modelNoProperty.AuditLevel = AuditLevel.LegalKit | AuditLevel.Numeric;
            modelNoProperty.Update(ModelNo);

            if (commandsData.ContainsKey(DetectorCommandType.ModelVariant))
            {
                // Read-only; it starts with the constant ID string until polling reads the
                // firmware value.
                ModelVariantProperty = Device.CreateProperty(CommonStringId.ModelVariant.ToString(), Chromeleon.DDK.IC.Common.Properties.HelpId.IDString, Ddk.CreateString(CommonConstants.ModelVariantSize));
                ModelVariantProperty.AuditLevel = AuditLevel.LegalKit | AuditLevel.Numeric;
                ModelVariantProperty.Writeable = false;
                ModelVariantProperty.Update(CommonConstants.IdString);

                SymbolsData[ModelVariantProperty] = commandsData[DetectorCommandType.ModelVariant];
                EmulatorHelper.Add(SymbolsData[ModelVariantProperty].CommandInfos, m_Emulator.GetModelVariant, m_Emulator.SetModelVariant);
            }

            if (commandsData.ContainsKey(DetectorCommandType.SerialNo))
            {
                SerialNoProperty = Device.CreateStandardProperty(StandardPropertyID.SerialNo, Ddk.CreateString(CommonConstants.SerialNumberSize));
                SerialNoProperty.AuditLevel = AuditLevel.Instrument | AuditLevel.User | AuditLevel.Numeric;
                // Starts with the simulation text until the firmware value is read.
                SerialNoProperty.Update(CommonStringId.Simulation.ToString());

                SymbolsData[SerialNoProperty] = commandsData[DetectorCommandType.SerialNo];
                EmulatorHelper.Add(SymbolsData[SerialNoProperty].Getter(), m_Emulator.GetSerialNo);

                // The writable serial number property exists only when the serial number command
                // has a setter.
                if (commandsData[DetectorCommandType.SerialNo].Setter() != null)
                {
                    SetSerialNoProperty = Chromeleon.DDK.IC.Common.DriverHelper.CreateSetSerialNumberProperty(Ddk, Device);
                    SetSerialNoProperty.OnSetProperty += OnSetProperty;
                    SetSerialNoProperty.OnPreflightSetProperty += OnPreflightSetProperty;

                    SymbolsData[SetSerialNoProperty] = commandsData[DetectorCommandType.SerialNo];
                    EmulatorHelper.Add(SymbolsData[SetSerialNoProperty].Setter(), m_Emulator.SetSerialNo);
                }
            }

            //CDRule: 10A, 10B, 10C - configurable form instrument.xml
            if (!HideFlowRateProperty)
            {
                // Flow range starts at 0 and stays at 0 until a pump reports its flow.
                ITypeDouble flowRateType = Ddk.CreateDouble(0, DetectorConstants.FlowRateMax, DetectorConstants.FlowRateDigits);
                flowRateType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Flow);
                FlowRateProperty = Device.CreateProperty(DetectorConstants.FlowRate,
                                                            Chromeleon.DDK.IC.Common.CommonResources.GetResource<string>(Chromeleon.DDK.IC.Common.ResourcesType.HelpId, DetectorConstants.FlowRate), flowRateType);
                FlowRateProperty.AuditLevel = AuditLevel.LegalKit | AuditLevel.Numeric;

                FlowRateProperty.Update(0);
            }

            // Holds the configured module name so other components can see which pump the detector
            // is linked to.
            if (AddPumpDeviceNameProperty)
            {
                PumpDeviceNameProperty = Device.CreateProperty(CommonStringId.PumpDeviceName.ToString(), Chromeleon.DDK.IC.Common.CommonResources.GetResource<string>(Chromeleon.DDK.IC.Common.ResourcesType.HelpId, CommonStringId.PumpDeviceName.ToString()),
                    Ddk.CreateString(CommonConstants.DeviceNameSize));
                PumpDeviceNameProperty.AuditLevel = AuditLevel.LegalKit | AuditLevel.Numeric;
                PumpDeviceNameProperty.Update(ConfigManager.ModuleName);
            }

            Device.OnPreflightBegin += new PreflightEventHandler(OnPreflightBegin);
            Device.OnPreflightEnd += OnPreflightEnd;
        }

        /// <summary>
        /// The DCR property must already exist. Every channel in AllChannels, including the total
        /// channel, gets the new rate.
        /// </summary>
        protected void SetDataCollectionRate(double rate)
        {
            DataCollectionRateProperty.Update(rate);
            // change data time elapse according to DCR
            foreach (var channel in AllChannels.Values)
            {
                channel.UpdateDataCollectionRateData(rate);
            }
        }

        #endregion

        #region Control GetAllData call

        /// <summary>
        /// Requests the data of each acquiring channel when the get data interval
        /// (440ms by default) has elapsed since the previous request.
        /// </summary>
        protected virtual void ReadChannelsData()
        {
            // Returns before IsTimeToGetData when a channel list, communication link, free lock or
            // matching connection is missing, so the stopwatch is not reset on those ticks.
            if (Channels.Count == 0 ||
                (Communication == null) ||
                Communication.CommunicationLock != null ||
                !IsEstablishedCommunication ||
                !IsTimeToGetData())
            {
                return;
            }

            // One upload request per channel; UploadDataCallback reads AcquiringChannelNode as it
            // stands when the response is handled.
            foreach (ConfigNode channelNode in Channels.Keys)
            {
                //CD2 & QD2 ignore the total channel, it is expected at DataSource level but removed here.
                if (Channels.Count <= 1 || !DriverHelper.IsTotalChannel(channelNode))
                {
                    // Begin Update channel data
                    AcquiringChannelNode = channelNode;
                    GetData();
                }
            }
        }

        /// <summary>
        /// Stops the stopwatch, compares elapsed time with GetDataInterval and restarts it,
        /// resetting to zero only on a true result. With 440 ms, a check at 300 ms returns false
        /// and keeps counting; at 450 ms it returns true and the next interval starts from zero.
        /// </summary>
        private bool IsTimeToGetData()
        {
            // To prevent concurrent calls into the stopwatch object.
            lock (m_GetDataLock)
            {
                // Need to stop the clock while we're checking the status.
                GetDataStopwatch.Stop();
                var isTimeToGetData = GetDataStopwatch.ElapsedMilliseconds > GetDataInterval;
                if (isTimeToGetData)
                {
                    GetDataStopwatch.Reset();
                }
                GetDataStopwatch.Start();
                return isTimeToGetData;
            }
        }

        /// <summary>
        /// Appends a cycle header and the derived class's raw data to the first channel's log file,
        /// only while a file name is set, that is between AcqOn and data finished.
        /// </summary>
        private void LogDataPoints(int dataPoints)
        {
            if ((Channels.Count > 0) && (FirstChannel != null) && (!String.IsNullOrEmpty(FirstChannel.OutputRawDataFilename)))
            {
                using (var outputFile = new StreamWriter(FirstChannel.OutputRawDataFilename, true))
                {
                    // Point interval in milliseconds from the module rate: 20 Hz gives 50 ms.
                    var elapsedMS = Math.Round((1000 / ModuleDataCollectionRateProperty.Value.GetValueOrDefault()), 4);
                    DetectorChannel firstRunningChannel = Channels.Values.FirstOrDefault(value => value.AcquisitionRunning);
                    outputFile.WriteLine("++++++++++ NewCycle FW: DCR = {0:F8}, interval = {1:F8} ms, CurrentReadPoints = {2}", 
                                                ModuleDataCollectionRateProperty.Value, elapsedMS, dataPoints);
                    // Expected points are the AcqOn run time divided by the interval: 1000 ms at
                    // 50 ms per point gives 20.
                    outputFile.WriteLine("FW: ExpectedTotalPoints = {0}, CMStoredPoints = {1}", (int)Math.Round((firstRunningChannel.AcquisitionOnStopwatch.ElapsedMilliseconds / elapsedMS)), firstRunningChannel.AcquiredDataPoints);
                    OutputRawData(outputFile);
                }
            }
        }

        /// <summary>
        /// Pushes the current DataPoints arrays to every acquiring channel, or ends their data when
        /// noMoreData is true. Each channel key must be present in DataPoints, since the indexer
        /// throws otherwise.
        /// </summary>
        protected virtual void UpdateChannelsData(bool noMoreData = false)
        {
            lock (m_UpdateDataLock)
            {
                var synchronized = true;

                // When channels must stay in step, nothing is delivered until every channel is
                // acquiring, so no channel gets data ahead of another.
                if (NeedToSynchronize)
                {
                    synchronized = Channels.Values.All(channel => channel.AcquisitionRunning);
                }

                if (synchronized)
                {
                    foreach (var pair in Channels)
                    {
                        if (noMoreData)
                        {
                            pair.Value.Channel.NoMoreData();
                        }
                        else
                        {
                            pair.Value.UpdateChannelData(DataPoints[pair.Key]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks every channel's buffer as flushed; synchronized channels have their data
        /// reinitialized at once, the others only get the BufferFlushed flag.
        /// </summary>
        internal void FlushBufferCallback(byte[] bytes)
        {
            lock (m_UpdateDataLock)
            {
                foreach (var channel in Channels.Values)
                {
                    if (NeedToSynchronize)
                    {
                        channel.InitData(true);
                    }
                    else
                    {
                        channel.BufferFlushed = true;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// An empty name means demo files are turned off for this detector.
        /// </summary>
        private string GetDemoFileName()
        {
            if (!ConfigManager.GetDetectorDemoState(DetectorNode))
            {
                return string.Empty;
            }
            return ConfigManager.GetDetectorDemoFile(DetectorNode);
        }

        #region Preflight

        /// <summary>
        /// Starts a new preflight record; only manual runs take the current DCR, so a method must
        /// set the DCR before AcqOn or PreflightAcquisitionOn reports it.
        /// </summary>
        protected virtual void OnPreflightBegin(PreflightEventArgs args)
        {
            PreflightData = new Preflight();

            if (args.RunContext.IsManual)
            {               
                PreflightData.DataCollectionRate = DataCollectionRateProperty.Value;

                // Check using ionic pump flow port, set null pump flow.
                Chromeleon.DDK.IC.Common.DriverHelper.SetPumpFlowPortPreflightFlow(PumpFlowPortUser, args.RunContext);
            }
        }

        #endregion

        #region OnPreflightSetProperty method

        /// <summary>
        /// Callback of OnPreflightSetProperty event, when value of any of instrument driver's properties is about
        /// to be changed
        /// </summary>
        protected virtual void OnPreflightSetProperty(SetPropertyEventArgs args)
        {
            // The serial number setter has its own preflight check and nothing else here applies
            // to it.
            if (args.Property == SetSerialNoProperty)
            {
                Chromeleon.DDK.IC.Common.DriverHelper.PreflightSetSerialNo(Device, args);
                return;
            }

            if (args.Property == DataCollectionRateProperty)
            {
                // Get Double Value
                var doubleArgs = args as SetDoublePropertyEventArgs;
                if (doubleArgs != null)
                {
                    // Semantic checks skip the running-acquisition warning; the new rate is still
                    // recorded below.
                    if (!args.RunContext.IsSemanticCheck)
                    {
                        // Warns when a channel is acquiring now or will be acquiring at the
                        // retention time of this step.
                        if (AcquisitionRunning)
                        {
                            Device.AuditMessage(AuditLevel.User|AuditLevel.Method, Chromeleon.DDK.IC.Common.Properties.Resources.CantChangeAcquisitionParameters);
                        }
                        else if (PreflightAcquisitionRunning(args.RetentionTime))
                        {
                            Device.AuditMessage(AuditLevel.User | AuditLevel.Method, Chromeleon.DDK.IC.Common.Properties.Resources.CantChangeAcquisitionParameters);
                        }
                    }
                    //Don't Assert(!IsNan());  It's allowed in preflight.

                    PreflightData.DataCollectionRate = doubleArgs.NewValue;
                }
            }
        }

        /// <summary>
        /// Checks for differences in each channel ED, CD, QD - resets sig factors, percar for CD/QD,  hold sequence for ED.
        /// </summary>
        protected void PreflightAcquisitionOn(CommandEventArgs args)
        {
            // Catch problems early for any detector implementation that has PreflightAcquisitionOn.
            if (!PreflightData.AcquisitionOnChecked)
            {
                // Derived checks run before the DCR check.
                PreflightAcqOn(args);
                // A null rate means the DCR was neither current in a manual run nor set earlier in
                // the method.
                if (!PreflightData.DataCollectionRate.HasValue)
                {
                    Device.AuditMessage(AuditLevel.Method | AuditLevel.User, Chromeleon.DDK.IC.Common.Properties.Resources.MustSetDCRBeforeAcqOn);
                }

                PreflightData.AcquisitionOnChecked = true;
            }
        }

        protected virtual void PreflightAcqOn(CommandEventArgs args)
        {
            // ED resets Hold Sequence.
            // CD resets SigFactor and PercAvail.
            // QD resets SigFactor.
        }

        /// <summary>
        /// True when any channel acquires now or, according to its preflight data, at the given
        /// retention time.
        /// </summary>
        protected bool PreflightAcquisitionRunning(RetentionTime retentionTime)
        {
            return AllChannels.Count > 0 && AllChannels.Values.Any(channel => channel.AcquisitionRunning || channel.PreflightAcquisitionRunning(retentionTime));
        }

        protected bool PreflightPumpOn(IRunContext runContext)
        {
            return DriverHelper.PreflightPumpOn(runContext);
        }

        /// <summary>
        /// Contains preflight checks for all cells.
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnPreflightEnd(PreflightEventArgs args)
        {
            // check for all channel acquisition on need synchronize reported by preflight event
            RetentionTime lastAcqOnTime = null;
            RetentionTime lastAcqOffTime = null;

            // Channels with no AcqOn or AcqOff time are skipped; each defined time is compared
            // with the last defined one, so with on times 0.0 and 0.5 the second channel causes an
            // AcqOn warning.
            foreach (var channel in AllChannels.Values)
            {
                CheckSameAcqTime(ref lastAcqOnTime,  channel.PreflightAcqOnTime,  Chromeleon.DDK.IC.Common.Properties.Resources.AcquisitionOnNotSameTime);
                CheckSameAcqTime(ref lastAcqOffTime, channel.PreflightAcqOffTime, Chromeleon.DDK.IC.Common.Properties.Resources.AcquisitionOffNotSameTime);
            }
        }

        /// <summary>
        /// Checks every batch entry for cell control turned on while the linked pump flow is zero;
        /// only runs when a pump flow port user exists.
        /// </summary>
        protected void OnBatchPreflightEnd(BatchPreflightEventArgs args)
        {
            if (PumpFlowPortUser != null)
            {
                foreach (IBatchEntryPreflight entry in args.BatchPreflight.Entries)
                {
                    if (entry != null && entry.RunContext != null && entry.RunContext.CustomData != null)
                    {
                        // Restrict prime pump to when cell is off.
                        var ionicSharedData = entry.RunContext.CustomData as PreflightSharedParametersV2;
                        // Applies when the shared preflight data holds a cell control for this
                        // detector: any value other than Off with flow 0 is reported.
                        if (ionicSharedData != null && ionicSharedData.CellControls.ContainsKey(DetectorNode))
                        {
                            // For CD, QD, and ED cell on not allowed when pump flow is off.  Catch in Preflight
                            if (ionicSharedData.CellControls[DetectorNode] != CommonConstants.Off &&
                                ionicSharedData.Flow == 0)
                            {
                                // Check Cell Control - must be OFF if Pump Flow is Zero
                                Device.AuditMessage(AuditLevel.User | AuditLevel.Method,
                                    Chromeleon.DDK.IC.Common.Properties.Resources.CantTurnOnCell);
                            }
                        }

                        // The second check only applies to an external pump and treats a missing
                        // flow like a zero flow; one entry can cause the message from both checks.
                        var noThrowCellControl = Chromeleon.DDK.IC.Common.DriverHelper.GetPreflightCellControl(entry.RunContext, DetectorNode);
                        if (ionicSharedData != null && ExternalPump && noThrowCellControl != null)
                        {
                            // For CD, QD, and ED, Turning ON cell with pump flow rate at zero throw an error in hardware.
                            if ((noThrowCellControl > 0) &&
                                                ((ionicSharedData.Flow == null) || (ionicSharedData.Flow == 0)))
                            {
                                Device.AuditMessage(
                                                AuditLevel.User | AuditLevel.Method,
                                                Chromeleon.DDK.IC.Common.Properties.Resources.CantTurnOnCell);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check if the pre-flight acquisitionOn is synchronized
        /// in other words, check if the acquisitionOn for cell & total are at the same
        /// retention time.
        /// </summary>
        private void CheckSameAcqTime(ref RetentionTime checkedTime, RetentionTime acqTime, string errorMessageId)
        {
            // A null time leaves checkedTime unchanged; otherwise the message is written when it
            // differs from the last time, and the new time becomes the one to compare against.
            if (acqTime != null)
            {
                if (checkedTime != null && acqTime != checkedTime)
                {
                    Device.AuditMessage(AuditLevel.User | AuditLevel.Method, errorMessageId);
                }
                checkedTime = acqTime;
            }
        }

        #endregion

        #region OnSetProperty method

        /// <summary>
        /// Callback of OnSetProperty event, when value of  any of instrument driver's properties changed,
        /// we need properly handle the property value change
        /// </summary>
        protected virtual void OnSetProperty(SetPropertyEventArgs args)
        {
            IFirmwareCommand cmd;
            // When a ready firmware command exists for this change it is queued and the other
            // cases are skipped.
            if (TryGetPropertyChangeCommand(args, out cmd))
            {
                DriverHelper.AddCommand(Communication, cmd);
                return;
            }

            try
            {
                // The DCR is handled locally: the new value is written to the property, then
                // passed to every channel.
                if (DataCollectionRateProperty == args.Property &&
                    DataCollectionRateProperty.Value != null)
                {
                    DriverHelper.SimplyUpdatePropertyV2(args);
                    
                    SetDataCollectionRate((double)DataCollectionRateProperty.Value);
                }
                else if (SymbolsData.ContainsKey(args.Property))
                {
                    DriverHelper.AddCommand(Communication, SymbolsData[args.Property], args);
                }
            }
            catch (CommunicationException comEx)
            {
                Device.AuditMessage(AuditLevel.Instrument, comEx.Message);
            }
        }

        /// <summary>
        /// OnSetProperty, only executed after property value has been changed
        /// </summary>
        protected virtual void OnSetDataPolarity(SetPropertyEventArgs args)
        {
            var property = args.Property;
            // Acts only for the polarity property when its command has a setter.
            if ((property == DataPolarityProperty) &&
                SymbolsData.ContainsKey(property) && (SymbolsData[property].Setter() != null))
            {
                DriverHelper.AddCommand(Communication, SymbolsData[property], args);

                // Switching to negative polarity queues an autozero after the polarity command.
                if (DriverHelper.GetNewValueV2<int>(args) == (int)DetectorConstants.DataPolarityOptions.Negative)
                {
                    if (AutozeroCommand != null && SymbolsData.ContainsKey(AutozeroCommand))
                    {
                        DriverHelper.AddCommand(Communication, SymbolsData[AutozeroCommand].Setter());
                    }
                }
            }
        }

        protected virtual void OnCommand(CommandEventArgs args)
        {
            // Commands without a SymbolsData entry are ignored.
            if (SymbolsData.ContainsKey(args.Command))
            {
                DriverHelper.AddCommand(Communication, SymbolsData[args.Command].Setter());
            }
        }
        #endregion

        /// <summary>
        /// Creates status type commands for polling
        /// </summary>
        /// <returns></returns>
        protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
        {
            // Polling order: rise time, polarity, model variant and serial number first, then the
            // commands from the base implementation.
            List<IFirmwareCommand> commandList = new List<IFirmwareCommand>();

            AddStatusCommand(commandList, RiseTimeProperty);
            AddStatusCommand(commandList, DataPolarityProperty);
            AddStatusCommand(commandList, ModelVariantProperty);            
            AddStatusCommand(commandList, SerialNoProperty);
            commandList.AddRange(base.CreateStatusCommands());

            return commandList;
        }

        protected void AddStatusCommand(List<IFirmwareCommand> commands,IProperty property)
        {
            DriverHelper.AddStatusCommand(Device, commands, SymbolsData, property);
        }

        /// <summary>
        /// Maps a channel node to its detector node; both main and total channels of a cell map to
        /// the same detector, and any node not listed falls back to CD.
        /// </summary>
        private ConfigNode GetDetectorNode(ConfigNode channelNode)
        {
            var detectorNode = ConfigNode.CD;

            switch (channelNode)
            {
                case ConfigNode.CD1Main:
                case ConfigNode.CD1Total:
                    detectorNode = ConfigNode.CD;
                    break;
                case ConfigNode.CD2Main:
                case ConfigNode.CD2Total:
                    detectorNode = ConfigNode.CD2;
                    break;
                case ConfigNode.ED1DCAmpMain:
                case ConfigNode.ED1DCAmpTotal:
                case ConfigNode.ED1IntAmpMain:
                case ConfigNode.ED1IntAmpTotal:
                    detectorNode = ConfigNode.ED;
                    break;
                case ConfigNode.ED2DCAmpMain:
                case ConfigNode.ED2DCAmpTotal:
                case ConfigNode.ED2IntAmpMain:
                case ConfigNode.ED2IntAmpTotal:
                    detectorNode = ConfigNode.ED2;
                    break;
                case ConfigNode.QD1Main:
                case ConfigNode.QD1Total:
                    detectorNode = ConfigNode.QD;
                    break;
                default:
                    break;
            }

            return detectorNode;
        }

        #region Access hardware

        /// <summary>
        /// Queues the upload data command
        /// </summary>
        protected virtual void GetData()
        {
            // Without a communication link the request is dropped and nothing is queued.
            if (Communication == null)
            {
                return;
            }

            // Queued with no callback attached here.
            Communication.QueueCmd(FirmwareCommand.CreateCommand(UploadDataCommand, (Action<byte[]>)null));
        }

        /// <summary>
        /// GetAllData callback, process data from GetAllData call.
        /// </summary>
        /// <param name="data"></param>
        internal virtual void UploadDataCallback(byte[] data)
        {
            // Number of points in this response; the derived ReadData decides how the bytes are
            // parsed.
            var dataPoints = ReadData(data);

            // An empty response is neither logged, processed nor written to the demo file.
            if (dataPoints > 0)
            {
                // Log Data Points
                LogDataPoints(dataPoints);
                ProcessData(AcquiringChannelNode);

                // Bug fix: Batch run with demo file analysis only has data from 1st msg.
                if (m_DemoWriter != null && !DriverHelper.IsTotalChannel(AcquiringChannelNode))
                {
                    SaveDemoData(m_DemoWriter);
                }
            }
        }

        #endregion

        /// <summary>
        /// Sets filter data. sets filter step and filter type. filters are used for non fixed DCR in VER 1.60 and lesser versions.
        /// </summary>
        protected virtual void SetDetectorFilterData(CommandEventArgs args)
        {
            //CD & QD Only
            if (ValidDataCollectionRates)
            {
                // The channel whose device issued the AcqOn command; no channel match means no
                // filter change.
                var activeChannel = Channels.Values.FirstOrDefault(value => value.Channel == args.Command.Device);
                if(activeChannel != null)
                {
                    // The channel's Average property picks an averaging filter when On and a
                    // moving filter otherwise, with FilterStep points per step.
                    activeChannel.DetectorFilter.SetFilterData(
                        (activeChannel.Channel.AverageProperty.Value == CommonConstants.On) ? FilterType.Average : FilterType.Moving, FilterStep);
                }                
            }
        }

        protected override void OnTimeElapsed(object source, ElapsedEventArgs args)
        {
            // Writes an AcqOn or AcqOff trend mark only on the tick where the acquisition state
            // changes.
            var acquisitionRunning = AcquisitionRunning;
            if (acquisitionRunning != m_PreviousAcquisitionRunning)
            {
                SetTrendDateTime(acquisitionRunning ? TrendFunction.AcquisitionOn : TrendFunction.AcquisitionOff);
            }

            m_PreviousAcquisitionRunning = acquisitionRunning;

            // Base timer work runs before data is read for this tick.
            base.OnTimeElapsed(source, args);

            // read channels data, see comments inside of the method
            ReadChannelsData();

            // Reads pump flow at most once per request: after connect only once 3000 ms have
            // passed on ConnectStopwatch, after Ready or Refresh on the next tick; the state
            // returns to None either way.
            switch (PumpFlowPortGetFlowTime)
            {
                case PumpFlowPortGetFlowTime.Connect:
                    if (ConnectStopwatch.ElapsedMilliseconds > s_PumpFlowPortGetFlowWaitTime)
                    {
                        DriverHelper.DebugLog(Device, string.Format("OnTimeElapsed threadId = {0}, IsThreadPoolThread = {1}, PumpFlowPortGetFlowTime = {2}",
                                    Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsThreadPoolThread.ToString(), PumpFlowPortGetFlowTime));
                        // SetFlowRate runs while the state is still Connect, so a zero flow right
                        // after connect always turns properties off.
                        SetFlowRate(GetFlowRate());
                        PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.None;
                    }
                    break;
                case PumpFlowPortGetFlowTime.Normal:
                    DriverHelper.DebugLog(Device, string.Format("OnTimerElapsed threadId = {0}, IsThreadPoolThread = {1}, PumpFlowPortGetFlowTime = {2}",
                                Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsThreadPoolThread.ToString(), PumpFlowPortGetFlowTime));
                    SetFlowRate(GetFlowRate());
                    PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.None;
                    break;
                default:
                    break;
            }
        }

        public BinaryReader DemoReader
        {
            get { return m_DemoReader; }
        }
        /// <summary>
        /// Creates or truncates the file; without write access the error is audited, no writer is
        /// created and acquisition continues without a demo file.
        /// </summary>
        private void OpenDemoFileForWriting(string path)
        {
            try
            {
                m_DemoFileStream = new FileStream(path, FileMode.Create);
            }
            catch (UnauthorizedAccessException ex)
            {
                string message = string.Format(CultureInfo.CurrentCulture, Chromeleon.DDK.IC.Common.Properties.Resources.DemoFileOpenWriteErrorFormat, ex.Message);
                Device.AuditMessage(AuditLevel.User, message);
            }
            if (m_DemoFileStream != null)
            {
                m_DemoWriter = new BinaryWriter(m_DemoFileStream);
            }
        }

        /// <summary>
        /// Opens for shared reading; a file under the minimum size, or one that is not found, is
        /// audited and leaves no reader.
        /// </summary>
        private void OpenDemoFileForReading(string path)
        {
            try
            {
                m_DemoFileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var fi = new FileInfo(path);
                if(fi.Length < m_MinimumDemoFileSize)
                {
                    string message = string.Format(CultureInfo.CurrentCulture, Chromeleon.DDK.IC.Common.Properties.Resources.DemoFileTooSmallErrorFormat, path);
                    Device.AuditMessage(AuditLevel.User, message);
                    // The stream is closed and cleared so the null check below creates no reader.
                    m_DemoFileStream.Close();
                    m_DemoFileStream = null;
                }
            }
            catch (FileNotFoundException ex)
            {
                string message = string.Format(CultureInfo.CurrentCulture, Chromeleon.DDK.IC.Common.Properties.Resources.DemoFileOpenReadErrorFormat, ex.Message);
                Device.AuditMessage(AuditLevel.User, message);
            }
            if (m_DemoFileStream != null)
            {
                m_DemoReader = new BinaryReader(m_DemoFileStream);
            }
        }
        #region AcqOn-AcqOff

        /// <summary>
        /// Handles AcqOn for every channel: restarts the data timer, decides synchronization, runs
        /// acquisition-dependent setup and opens the demo and raw-data files as needed.
        /// </summary>
        protected void OnAcquisitionOn(CommandEventArgs args)
        {
            // Must reset get data timer at on of AcqOn
            lock (m_GetDataLock)
            {
                // Restarted under the same lock as IsTimeToGetData so the first upload waits a
                // full interval after AcqOn.
                GetDataStopwatch.Reset();
                GetDataStopwatch.Start();
            }

            // Do before File.CheckDataSource.
            SetNeedToSynchronize();

            // Set Acquisition-dependent parameters, fall in between init and perform.
            if (Channels.Count > 0)
            {
                DoTasksBeforeAcquisition(args);
            }

            string demoFileName = DemoFileNameProperty.Value;
            if (!String.IsNullOrEmpty(demoFileName) && (FirstChannel != null))
            {
                // For CD, QD, and ED, read cannot be called on demo file until new GADV2 data has been stored in it.
                if (m_DemoFileStream == null)
                {
                    // Outside simulation mode the demo file is written; in simulation mode it is
                    // read instead.
                    if (!ConfigManager.IsSimulationMode)
                    {
                        OpenDemoFileForWriting(Chromeleon.DDK.IC.Common.SharedHelper.GetDemoFileFullName(demoFileName));
                    }
                    else
                    {
                        OpenDemoFileForReading(Chromeleon.DDK.IC.Common.SharedHelper.GetDemoFileFullName(demoFileName));

                        string message = string.Format(CultureInfo.CurrentCulture, Chromeleon.DDK.IC.Common.Properties.Resources.ReadingFromDemoFile, Chromeleon.DDK.IC.Common.SharedHelper.GetDemoFileFullName(demoFileName));
                        Device.AuditMessage(AuditLevel.Diagnostic, message);
                    }
                }
            }

            // Set Log Data Points File Name
            if (FirstChannel != null && FirstChannel.OutputRawDataEnabled && 
                                        String.IsNullOrEmpty(FirstChannel.OutputRawDataFilename))
            {
                SetOutputRawDataFileName();
            }
        }

        /// <summary>
        /// Synchronizes only when there are at least two channels, all with preflight data, and the
        /// first and last channels each have exactly one AcqOn retention time and these are equal.
        /// </summary>
        private void SetNeedToSynchronize()
        {
            NeedToSynchronize = false;
            if (Channels.Count > 1)
            {
                if (Channels.Values.All(channel => channel.PreflightData != null))
                {
                    // NOTE: DataSource does not support CD Main Data Channel & Signal channels
                    //       acquisition off before signal channel completes.  
                    // Also, dual channel detectors expect total channel to respond at one retention time.
                    // AcqOnState values that require two servo cal data packets,
                    //   (CmSymbols.E_CD_ACQON_STATE.NMCS_SIG_CHAR_ON)  "Signal Characteristic" OR
                    //   (CmSymbols.E_CD_ACQON_STATE.NMCS_MANUAL_AUTOZERO):  "Manual AutozeroDC Offset" 

                    if ((Channels.Values.First().PreflightData.AcqOnRetentionTimes.Count() == 1) &&
                        (Channels.Values.Last().PreflightData.AcqOnRetentionTimes.Count() == 1) &&
                        (Channels.Values.First().PreflightData.AcqOnRetentionTimes[0] == Channels.Values.Last().PreflightData.AcqOnRetentionTimes[0]))
                    {
                        NeedToSynchronize = true;
                    }
                }
            }
        }

        /// <summary>
        /// Closes writer and reader before the stream they share and clears every field, so the
        /// next AcqOn opens a fresh file.
        /// </summary>
        private void CloseDemoFile()
        {
            if (m_DemoWriter != null)
            {
                m_DemoWriter.Close();
                m_DemoWriter = null;
            }
            if (m_DemoReader != null)
            {
                m_DemoReader.Close();
                m_DemoReader = null;
            }
            if (m_DemoFileStream != null)
            {
                m_DemoFileStream.Close();
                m_DemoFileStream = null;
            }
        }

        /// <summary>
        /// AcquisitionOn specific data
        /// </summary>
        protected virtual void DoTasksBeforeAcquisition(CommandEventArgs args)
        {
            // Default setup only updates the filter; derived classes override this for their own
            // acquisition parameters.
            SetDetectorFilterData(args);
        }

        private void SetOutputRawDataFileName()
        {
            // Folder per instrument under the raw-data root.
            String rawDataDirectory = s_RawDataPath + @"\" + InstrumentName + @"\";
            StringBuilder fileNameBuilder = new StringBuilder();

            // Setup path if needed.
            if ((FirstChannel.OutputRawDataFilename == null) && !Directory.Exists(rawDataDirectory))
            {
                try
                {
                    Directory.CreateDirectory(rawDataDirectory);
                }
                catch (ArgumentException)
                {
                }
            }

            // Create an output file name that is out of the way of all the Detector Data
            DateTime now = DateTime.Now;

            // Name is the device name, year, month and day as two digits each, then the 24-hour
            // time with dashes, plus .txt.
            fileNameBuilder.AppendFormat("{0} {1} {2:00}{3:00} {4:00}-{5:00}-{6:00}.txt",
                              Device.Name, now.Year,
                              now.Month, now.Day,
                              now.Hour, now.Minute,
                              now.Second);

            String fileName = rawDataDirectory + fileNameBuilder;

            // Every acquiring channel gets the same file name under the update lock.
            lock (m_UpdateDataLock)
            {
                foreach (var channel in Channels.Values)
                {
                    channel.OutputRawDataFilename = fileName;
                }
            }
        }

        /// <summary>
        /// at the end of data file acquisition, we need flush buffered data
        /// </summary>
        /// <param name="args"></param>
        protected void OnDataFinished(DataFinishedEventArgs args)
        {
            // End State for Detectors 
            //   Clear the flag "Log Data Points"
            foreach (var channel in Channels.Values)
            {
                // Clearing the file name stops LogDataPoints and lets the next AcqOn create a new
                // file.
                channel.OutputRawDataFilename = null;
            }
            CloseDemoFile();
            NeedToSynchronize = false;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Indicates whether one of the channels is running
        /// </summary>
        /// <returns></returns>
        public bool AcquisitionRunning
        {
            // False with no channels; otherwise true when at least one acquiring channel is
            // running.
            get { return Channels.Count > 0 && Channels.Values.Any(channel => channel.AcquisitionRunning); }
        }

        /// <summary>
        /// Determines whether a channel should be created based on the config value.
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        protected virtual bool CanCreateChannel(ConfigNode parentNode, ConfigNode node)
        {
            // A channel is created unless its configuration Checked value says otherwise; True is
            // the default.
            return Chromeleon.DDK.IC.Common.DriverHelper.IsTrue(ConfigManager.GetNodeValue(ConfigNode.Detectors, parentNode,
                node, ConfigNode.Checked, CommonStringId.True.ToString()));
        }

        /// <summary>
        /// Non Fixed DCR used this method to filter out point. filter stop = acquisition frame expressed in 
        /// data collection rate / 20hz reference:  Legacy  NetworkMessage.cpp point_fct
        /// Vers 1.62, 1.58, quadVers 1.20
        /// </summary>
        /// <param name="value"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        protected virtual long GetFactoredValue(float value, double factor)
        {
            // The product is a double rounded with banker's rounding: value 2.5 with factor 5
            // gives 12.5, which becomes 12.
            return (long)(Math.Round(value * factor, 0));
        }

        #endregion

        #region Connected/Disconnected events

        public override void DoTasksAfterConnect()
        {
            // Saves the address IsEstablishedCommunication compares against.
            ConnectedUsbAddress = Communication.UsbAddress;
            
            // Restarted so the first upload after connect waits a full GetDataInterval.
            GetDataStopwatch.Reset();
            GetDataStopwatch.Start();
        }

        public override void DoTasksBeforeDisconnect()
        {
            base.DoTasksBeforeDisconnect();

            // Clearing the saved address stops the match with a non-null current address, so
            // ReadChannelsData no longer requests data.
            ConnectedUsbAddress = null;
        }

        protected void CheckToInvertValue(IIntProperty property, ref long value)
        {
            if (property != null)
            {
                // Negates the value only when the polarity property reads Negative: 250 becomes
                // -250.
                value = (property.Value == (int)DetectorConstants.DataPolarityOptions.Negative) ? -1 * value : value;
            }
        }

        #endregion

        #region BufferFlowPump implementation

        private void OnFlowRateChanged(float newFlowRate)
        {
            SetFlowRate(newFlowRate);
        }

        /// <summary>
        /// Turns properties off only on a change into FlowOff or Prime; a repeated mode does
        /// nothing.
        /// </summary>
        private void OnPumpModeChanged(PumpMode newMode)
        {
            if (PumpMode != newMode)
            {
                if (newMode == PumpMode.FlowOff)
                {
                    TurnOffProperties(Chromeleon.DDK.IC.Common.Properties.Resources.ReasonFlow0);
                }
                else if (newMode == PumpMode.Prime)
                {
                    TurnOffProperties(Chromeleon.DDK.IC.Common.Properties.Resources.ReasonPumpPriming);
                }
            }
            PumpMode = newMode;
        }

        /// <summary>
        /// Sets up the pump flow port link once; later calls return while a user exists. On
        /// success, the flow is read by OnTimeElapsed 3000 ms later.
        /// </summary>
        public void InitPumpFlowPortUser()
        {
            if (PumpFlowPortUser == null)
            {
                // Can yield null, in which case no handlers are hooked and no flow read is
                // scheduled.
                PumpFlowPortUser = PumpFlowPortUserHelper.InitPumpFlowPortUser(Ddk, CommunicationProvider as IPortUsingDriver, PumpFlowPortLink);

                if (PumpFlowPortUser != null)
                {
                    try
                    {
                        System.Diagnostics.Trace.WriteLine("kkk Connect1()");
                        PumpFlowPortInfo = new PumpFlowPortInfo(
                                            PumpFlowPortUser.IsVirtualMode(),
                                            1);
                        PumpFlowPortUser.OnPumpMessage += OnPumpMessage;
                        PumpFlowPortUser.OnSetFlowRate += OnSetFlowRate;
                        PumpFlowPortUser.PreflightOnSetFlowRate += PreflightOnSetFlowRate;

                        DriverHelper.DebugLog(Device, string.Format("DetectorBase.InitPumpFlowPortUser threadId = {0}, IsThreadPoolThread = {1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsThreadPoolThread.ToString()));
                        PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.Connect;
                        ConnectStopwatch = Stopwatch.StartNew();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                        throw new InvalidOperationException(Chromeleon.DDK.IC.Common.Properties.Resources.PumpFlowPortNotAvailable);
                    }
                }
            }
        }

        /// <summary>
        /// PumpFlowPortUser must be set, since its events are unhooked directly. Flow goes to 0
        /// before the link is dropped.
        /// </summary>
        public void RevokePumpFlowPortUser()
        {
            FlowRate = 0;
            PumpFlowPortInfo = null;
            PumpFlowPortUser.OnPumpMessage -= OnPumpMessage;
            PumpFlowPortUser.OnSetFlowRate -= OnSetFlowRate;
            PumpFlowPortUser.PreflightOnSetFlowRate -= PreflightOnSetFlowRate;
            PumpFlowPortUser = null;
        }
        #endregion

        #region Ionic.PumpPort_User implementation

        #region WrapperPumpFlowPort_User methods
        /// <summary>
        /// Returns Single.MinValue when there is no port user or the read throws; a thrown error is
        /// written to the audit trail first. Callers here pass the result straight to SetFlowRate.
        /// </summary>
        protected float GetFlowRate()
        {
            if (PumpFlowPortUser != null)
            {
                try
                {
                    return PumpFlowPortUser.GetFlowRate();
                }
                catch (Exception ex)
                {
                    Device.AuditMessage(AuditLevel.Instrument, ex.Message);
                }
            }
            return Single.MinValue;
        }

        /// <summary>
        /// Common message handler for pump port, subclasses can override to handle more messages.
        /// On connect and when the pump becomes ready or is refreshed, the flow rate is read again;
        /// on disconnect, pump error, flow off or priming, the detector properties are turned off.
        /// </summary>
        protected virtual void OnPumpMessage(IPort port, int pumpMessage)
        {
            DriverHelper.DebugLog(Device, string.Format("OnPumpMessage = {0}, threadId = {1}, IsThreadPoolThread = {2}",
                pumpMessage,
                 Thread.CurrentThread.ManagedThreadId,
                 Thread.CurrentThread.IsThreadPoolThread));
            // Ready and Refresh schedule a flow read on the next tick; ConnectDone schedules one
            // that waits for ConnectStopwatch.
            switch ((PumpFlowPort_MessageEN)pumpMessage)
            {
                case PumpFlowPort_MessageEN.PumpFlowPort_ConnectDone:
                    PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.Connect;
                    break;
                case PumpFlowPort_MessageEN.PumpFlowPort_Ready:
                case PumpFlowPort_MessageEN.PumpFlowPort_Refresh:
                    PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.Normal;
                    break;
                case PumpFlowPort_MessageEN.PumpFlowPort_Disconnect:
                    TurnOffProperties(Chromeleon.DDK.IC.Common.Properties.Resources.ReasonDisconnect);
                    break;
                case PumpFlowPort_MessageEN.PumpFlowPort_Error:
                    TurnOffProperties(Chromeleon.DDK.IC.Common.Properties.Resources.ReasonPumpError);
                    break;
                case PumpFlowPort_MessageEN.PumpFlowPort_StateOff:
                    TurnOffProperties(Chromeleon.DDK.IC.Common.Properties.Resources.ReasonFlow0);
                    break;
                case PumpFlowPort_MessageEN.PumpFlowPort_Prime:
                    TurnOffProperties(Chromeleon.DDK.IC.Common.Properties.Resources.ReasonPumpPriming);
                    break;
                default:
                    break;
            }
            
        }

        protected virtual void OnSetFlowRate(IPort port, float flowRate)
        {
            SetFlowRate(flowRate);
        }

        /// <summary>
        /// Hook for derived detectors to turn off properties that must not stay on without pump
        /// flow; reason is the audit text.
        /// </summary>
        protected virtual void TurnOffProperties(string reason)
        {
        }

        /// <summary>
        /// Zero flow within the helper's precision turns properties off when a connect read is
        /// pending or the stored flow was not already zero: 1.0 then 0 turns off, 0 then 0 does
        /// not. The value is stored in every case.
        /// </summary>
        protected virtual void SetFlowRate(float flowRate)
        {
            if (Chromeleon.DDK.IC.Common.SharedHelper.Compare(flowRate, 0, PumpFlowPortUserHelper.FlowPrecision) == 0)
            {
                if (PumpFlowPortGetFlowTime == PumpFlowPortGetFlowTime.Connect
                    || Chromeleon.DDK.IC.Common.SharedHelper.Compare(flowRate, FlowRate, PumpFlowPortUserHelper.FlowPrecision) != 0)
                {
                    TurnOffProperties(Chromeleon.DDK.IC.Common.Properties.Resources.ReasonFlow0);
                }
            }

            DriverHelper.DebugLog(Device, string.Format("SetFlowRate flow = {0}",
                flowRate));

            FlowRate = flowRate;
        }

        /// <summary>
        /// Passes the flow planned for this run to the pump flow port preflight helper.
        /// </summary>
        protected virtual void PreflightOnSetFlowRate(IPort port, IRunContext runContext, float flowRate)
        {
            Chromeleon.DDK.IC.Common.DriverHelper.SetPumpFlowPortPreflightFlow(PumpFlowPortUser, runContext, flowRate);            
        }
        #endregion



        #endregion


        /// <summary>
        /// Simulates firmware data 
        /// </summary>
        private class Emulator
        {
            /// <summary>
            /// Starting values match the defaults used by the properties: rise time 0.5 and
            /// positive polarity.
            /// </summary>
            private float m_RiseTime = .5F;
            private short m_DataPolarity = (short)DetectorConstants.DataPolarityOptions.Positive;
            private FirmwareString m_SerialNo = FirmwareString.Simulation;
            private FirmwareString m_ModuleVariant = new FirmwareString(CommonConstants.IdString);

            public byte[] AutoZero(byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public byte[] GetRiseTime(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_RiseTime);
            }

            public byte[] GetDataPolarity(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_DataPolarity);
            }

            public byte[] SetDataPolarity(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_DataPolarity);
            }

            public byte[] SetRiseTime(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_RiseTime);
            }

            public byte[] GetModelVariant(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ModuleVariant);
            }

            public byte[] SetModelVariant(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ModuleVariant);
            }

            public byte[] GetSerialNo(byte[] data)
            {                
                return CommunicationHelper.DefaultGetResponse(data, m_SerialNo);
            }

            public byte[] SetSerialNo(byte[] data)
            {                
                return CommunicationHelper.DefaultSetResponse(data, ref m_SerialNo);
            }
        }
    }
}
