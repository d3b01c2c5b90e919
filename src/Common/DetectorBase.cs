/*
 * Abstract base for ion-chromatography detector drivers. It builds detector channels and common
 * device properties from configuration, polls acquisition data from firmware and follows the flow
 * of a linked pump. The constructor stores the dependencies and derives DetectorNode from the
 * first channel node. A subclass then calls CreateChannels and CreateCommonSymbols, which record
 * in SymbolsData the firmware getter/setter behind each symbol and register Emulator handlers for
 * simulation. Status polling runs ReadChannelsData, which fetches points in chunks through the
 * abstract GetData/ProcessData pair and may record demo data. AcquisitionOn opens demo and
 * raw-data files, OnDataFinished closes them, and preflight and pump-flow-port events check
 * settings and update FlowRate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Timers;
using CmDDK.BaseForm;
using Mivotor.Chromeleon.Devices.IC;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;
using Resources = Mivotor.Chromeleon.DDK.IC.Common.Properties.Resources;

namespace Mivotor.Chromeleon.DDK.IC.Common {
    public abstract class DetectorBase : TrendableSymbolGroup, IIcPumpFlowPortUser {
        #region Private/Protected Members
        /// <summary>
        /// Folder for debug raw-data logs under the machine-wide application data folder;
        /// SetOutputRawDataFileName appends the instrument name and a timestamped file name.
        /// </summary>
        static readonly string s_RawDataPath = Path.Combine(
                                                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                @"Mivotor\Chromeleon\Log\DebugPurposeRawData");
        /// <summary>
        /// Registry subkey and value name read once per CreateChannels call; the value, converted
        /// to bool, becomes each channel's OutputRawDataEnabled, and it stays false when the key is
        /// absent.
        /// </summary>
        static readonly string s_DDKDetectorSubKey = "DDKDetector";
        static readonly string s_LogRawDataKeyValue = "LogRawData";
        /// <summary>
        /// Range and precision of the read-only module data collection rate property: 1.0 to 100.0
        /// Hz with one decimal digit.
        /// </summary>
        static readonly double s_DataCollectionRateMin = 1.0;
        static readonly double s_DataCollectionRateMax = 100.0;
        static readonly int s_DataCollectionRateDigits = 1;
        /// <summary>
        /// Milliseconds to wait after a pump flow port connect or release before OnTimerElapsed
        /// first asks the pump for its flow rate.
        /// </summary>
        static readonly int s_PumpFlowPortGetFlowWaitTime = 3000;
        /// <summary>
        /// Demo files shorter than this many bytes are rejected by OpenDemoFileForReading and no
        /// reader is created.
        /// </summary>
        static readonly int m_MinimumDemoFileSize = 6000;
        /// <summary>
        /// Assigned only through the ChannelNodes setter, and only when the given sequence has at
        /// least one node.
        /// </summary>
        IEnumerable<ConfigNode> m_ChannelNodes = null;
        /// <summary>
        /// Backing store for both Channels and AllChannels unless a subclass overrides AllChannels;
        /// keyed by the channel's configuration node.
        /// </summary>
        readonly IDictionary<ConfigNode, DetectorChannel> m_Channels = new Dictionary<ConfigNode, DetectorChannel>();
        /// <summary>
        /// Created lazily by DataPoints; UpdateChannelsData indexes it with every key of Channels,
        /// so an entry must exist for each channel or the indexer throws KeyNotFoundException.
        /// </summary>
        IDictionary<ConfigNode, long[]> m_DataPoints = null;
        /// <summary>
        /// Maps each created property or command to the firmware command data used to read or write
        /// it; created lazily by SymbolsData.
        /// </summary>
        IDictionary<ISymbol, FirmwareCommandData> m_SymbolsCommandData = null;
        /// <summary>
        /// Acquisition state seen on the previous timer tick, so a trend start or stop marker is
        /// set only when the state changes.
        /// </summary>
        bool m_PreviousAcquisitionRunning = false;
        IPumpFlow m_PumpFlow = null;
        readonly List<ISymbolGroup>      m_SymbolGroups;
        /// <summary>
        /// Stream behind the demo file. During live acquisition it feeds m_DemoWriter, in
        /// simulation m_DemoReader; CloseDemoFile releases all three.
        /// </summary>
        FileStream m_DemoFileStream = null;
        BinaryWriter m_DemoWriter = null;
        BinaryReader m_DemoReader = null;
        /// <summary>
        /// Simulated firmware state, answering the commands registered with EmulatorHelper in
        /// CreateCommonSymbols.
        /// </summary>
        readonly Emulator m_Emulator = new Emulator();
        /// <summary>
        /// Divisor that turns a configured channel factor into the conversion factor in
        /// UpdateChannelSignalFactors.
        /// </summary>
        protected abstract float UnitConversionFactor { get; }
        /// <summary>
        /// Largest number of points fetched by one GetData call; ReadChannelsData splits bigger
        /// reads into chunks of this size.
        /// </summary>
        protected abstract int DataPointsMax { get; }
        protected abstract int GetNumberOfDataPoints(ConfigNode channelId);
        protected abstract void GetData(int points, ConfigNode channelNode);
        protected abstract void ProcessData(ConfigNode channelNode, bool lastRead);
        /// <summary>
        /// Tolerance for comparing data collection rates, derived in CreateCommonSymbols from the
        /// digit count of the rate property actually created.
        /// </summary>
        protected double DataCollectionRateEpsilon { get; set; }

        /// <summary>
        /// Per-preflight scratch state; replaced in OnPreflightBegin and read by the preflight
        /// set-property and AcquisitionOn handlers, which therefore need a preflight to have begun.
        /// </summary>
        Preflight PreflightData { get; set; }
        public bool VirtualPump { get; set; }
        public bool ExternalPump { get; set; }
        public bool HideFlowRateProperty { get; set; }
        protected virtual string PumpFlowPortLink {
            get {
                // Reads the configured pump link name for this detector and falls back to the
                // no-link string when the configuration has none.
                return ConfigManager.GetNodeValue(ConfigNode.Detectors, DetectorNode,
                                                  ConfigNode.PumpFlowPortLink, ConfigNode.Name, SharedHelper.GetNoLinkString());
            }
        }
        protected PumpFlowPortInfo PumpFlowPortInfo { get; set; }
        public IPumpFlowPort_User PumpFlowPortUser { get; set; }
        public IPumpFlow PumpFlow {
            get { return m_PumpFlow; }
            set {
                // The equality check keeps re-assigning the same pump from subscribing its
                // handlers twice; the old pump is always unsubscribed before the new one is hooked
                // up.
                if (m_PumpFlow != value) {
                    if (m_PumpFlow != null) {
                        m_PumpFlow.FlowRateChange -= new FlowRateChanged(this.OnFlowRateChanged);
                        m_PumpFlow.PumpModeChange -= new PumpModeChanged(this.OnPumpModeChanged);
                    }

                    m_PumpFlow = value;

                    if (m_PumpFlow != null) {
                        m_PumpFlow.FlowRateChange += new FlowRateChanged(this.OnFlowRateChanged);
                        m_PumpFlow.PumpModeChange += new PumpModeChanged(this.OnPumpModeChanged);
                    }
                }
            }
        }
        #endregion Private/Protected Members

        #region Public and Protected Properties
        protected IDDK DDK { get; private set; }
        string ModelNo { get; set; }
        //
        // Property: Device
        //
        public IDevice Device {
            get; set;
        }

        //
        // Property: DetectorNode
        //

        protected ConfigNode DetectorNode {
            get; set;
        }

        // Property: CommandData
        //
        public IDictionary<DetectorCommandType, FirmwareCommandData> DetectorBaseCommandsData {
            get; set;
        }

        //
        // Property: AnalogOutput
        //
        protected AnalogOut AnalogOut { get; set; }

        protected IDictionary<ConfigNode, DetectorChannel> Channels {
            get { return m_Channels; }
        }

        protected virtual IDictionary<ConfigNode, DetectorChannel> AllChannels {
            get { return m_Channels; }
        }

        protected DetectorChannel FirstChannel { get; set; }
        protected ConfigNode SignalNode { get; set; }
        protected ConfigNode TotalSignalNode { get; set; }
        protected double SignalFactor { get; set; }
        protected double TotalSignalFactor { get; set; }

        protected bool ValidDataCollectionRates {
            get {
                // Guards FilterStep: both rates must be present and the user rate nonzero before
                // they are divided.
                return (ModuleDataCollectionRateProperty != null) &&
                           (ModuleDataCollectionRateProperty.Value.HasValue) &&
                           (DataCollectionRateProperty != null) &&
                           (DataCollectionRateProperty.Value.HasValue) &&
                           (DataCollectionRateProperty.Value.Value != 0.0);
            }
        }

        protected int FilterStep {
            get {
                // Ratio of module rate to user rate, rounded to the nearest integer with .NET's
                // default to-even rule; e.g. 100 Hz / 5 Hz gives 20, while 10 Hz / 4 Hz gives 2.5
                // and rounds to 2.
                double? step = ModuleDataCollectionRateProperty.Value / DataCollectionRateProperty.Value;
                return (int)System.Math.Round(step.Value, 0);
            }
        }

        protected string InstrumentName { get; private set; }

        protected IDictionary<ISymbol, FirmwareCommandData> SymbolsData {
            get {
                // Created on first use so subclasses and CreateCommonSymbols share one map.
                if (m_SymbolsCommandData == null) {
                    m_SymbolsCommandData = new Dictionary<ISymbol, FirmwareCommandData>();
                }

                return m_SymbolsCommandData;
            }
        }

        protected IDictionary<ConfigNode, long[]> DataPoints {
            get {
                if (m_DataPoints == null) {
                    m_DataPoints = new Dictionary<ConfigNode, long[]>();
                }
                return m_DataPoints;
            }
        }

        protected ConfigManager ConfigManager { get; set; }

        protected List<ISymbolGroup> SymbolGroups {
            get { return m_SymbolGroups; }
        }
        #endregion

        #region Private Properties

        IEnumerable<ConfigNode> ChannelNodes {
            get {
                return m_ChannelNodes;
            }

            set {
                // A null or empty value is ignored, leaving m_ChannelNodes null and DetectorNode
                // unchanged; CreateChannels and UpdateChannelsSignalFactors enumerate ChannelNodes
                // and then fail on null.
                if (value != null && value.Count() > 0) {
                    m_ChannelNodes = value;
                    // The detector node is derived from the first channel node only, so all
                    // channel nodes are expected to belong to the same detector.
                    DetectorNode = GetDetectorNode(value.First());
                }
            }
        }

        protected IDoubleProperty ModuleDataCollectionRateProperty { get; set; }
        protected IDoubleProperty DataCollectionRateProperty { get; set; }
        protected IIntProperty DataPolarityProperty { get; private set; }
        protected IStringProperty PumpDeviceNameProperty { get; set;}
        public bool AddPumpDeviceNameProperty { get; set; }
        protected IDoubleProperty FlowRateProperty {get; set;}
        protected float FlowRate {
            get {
                // Reads 0 when the flow rate property was not created (HideFlowRateProperty), and
                // writes are dropped in that case; CreateCommonSymbols seeds the property with 0.0
                // so Value has a value.
                return FlowRateProperty != null ? (float)FlowRateProperty.Value.Value : 0;
            }

            set {
                if (FlowRateProperty != null) {
                    FlowRateProperty.Update((double)value);
                }
            }
        }

        /// <summary>
        /// Pending flow-rate read: Connect waits s_PumpFlowPortGetFlowWaitTime after
        /// ConnectTickCount, Normal reads on the next timer tick, None reads nothing.
        /// </summary>
        PumpFlowPortGetFlowTime PumpFlowPortGetFlowTime {
            get; set;
        }

        /// <summary>
        /// Environment.TickCount captured when the pump flow port user was set up; the base time
        /// for the Connect wait.
        /// </summary>
        int ConnectTickCount {
            get; set;
        }

        protected PumpMode PumpMode {
            get; set;
        }

        IDoubleProperty RiseTimeProperty { get; set; }
        IStringProperty DemoFileNameProperty { get; set; }
        IStringProperty SerialNoProperty { get; set; }
        IStringProperty SetSerialNoProperty { get; set; }
        IStringProperty ModelVariantProperty { get; set; }

        ICommand AutozeroCommand { get; set; }
        #endregion

        #region Constructor
        protected DetectorBase(IDDK ddk, ICommunicationProvider communicationProvider,
                               List<ISymbolGroup> symbolGroups, ConfigManager configManager, IEnumerable<ConfigNode> channelNodes, string modelNo) {
            // A null or empty model number throws, since it is later shown in the standard ModelNo
            // property.
            if (string.IsNullOrEmpty(modelNo)) {
                throw new ArgumentNullException("modelNo");
            }

            this.DDK = ddk;
            CommunicationProvider = communicationProvider;
            m_SymbolGroups = symbolGroups;
            ConfigManager = configManager;
            // Also sets DetectorNode, through the ChannelNodes setter.
            ChannelNodes = channelNodes;
            ModelNo = modelNo;
            // No flow-rate read is pending until a pump flow port user is connected.
            PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.None;
        }
        #endregion Constructor

        #region Protected Methods
        protected virtual void CreateChannels() {
            // Builds every channel with its own parameters, with no shared DetectorChannelData.
            CreateChannels(null);
        }

        protected virtual void CreateChannels(DetectorChannelData detectorChannelData) {
            // Needs DDK and Device to be assigned before the call; InstrumentName is later used as
            // the raw-data subfolder.
            InstrumentName = DDK.GetInstrumentName((InstrumentID)(int)Device.InstrumentMap);
            // Rebuilding starts from an empty map, so calling CreateChannels again replaces all
            // channels and re-subscribes handlers on the new channel objects.
            AllChannels.Clear();

            string detChannelHelpId =
                CommonResources.GetResource<string>(ResourcesType.HelpId, DetectorConstants.DetectorChannelHelpId);

            // Reset so that a kind of channel that is not created this time leaves its node at
            // None.
            SignalNode = TotalSignalNode = ConfigNode.None;          // both channel are not total channel
            DetectorChannel detectorChannel;
            object logRawData = false;
            // logRawData stays false unless the registry value exists and is read.
            SharedHelper.TryGetRegistryKeyValue(s_DDKDetectorSubKey, s_LogRawDataKeyValue, ref logRawData);

            foreach (ConfigNode node in ChannelNodes) {
                // A node is turned into a channel only when it has built-in defaults and, by
                // default, its Checked entry in the configuration is true or absent.
                if (DetectorConstants.ChannelsDefault.ContainsKey(node) && CanCreateChannel(DetectorNode, node)) {
                    //Get the value from config file.
                    bool isTotalChannel = false;
                    float configuredFactor = 0;
                    double conversionFactor = 0;
                    // Also stores the node's conversion factor in SignalFactor or
                    // TotalSignalFactor as a side effect.
                    UpdateChannelSignalFactors(node, ref isTotalChannel, ref configuredFactor, ref conversionFactor);
                    // Name and unit come from the detector's configuration, falling back to the
                    // channel's built-in defaults.
                    var channelParameters = new ChannelParameters(ConfigManager.GetNodeValue(ConfigNode.Detectors, DetectorNode, node, ConfigNode.Name, DetectorConstants.ChannelsDefault[node].Name),
                                                                  ConfigManager.GetNodeValue(ConfigNode.Detectors, DetectorNode, node, ConfigNode.Unit, DetectorConstants.ChannelsDefault[node].Unit),
                                                                  configuredFactor);
                    if (detectorChannelData == null) {
                        detectorChannel = new DetectorChannel(DDK, Device, detChannelHelpId, node,
                                                              channelParameters);
                    } else {
                        // The shared data object is changed in place, so after the loop it holds
                        // the parameters of the last created channel.
                        detectorChannelData.ChannelParameters = channelParameters;
                        detectorChannel = new DetectorChannel(DDK, Device, detChannelHelpId, node,
                                                              detectorChannelData);
                    }

                    detectorChannel.ConversionFactor = conversionFactor;
                    detectorChannel.OutputRawDataEnabled = Convert.ToBoolean(logRawData);
                    // Duplicate nodes in ChannelNodes overwrite the earlier entry, but its event
                    // subscriptions were already made on the older channel object.
                    AllChannels[node] = detectorChannel;
                    // AcquisitionOn on any channel goes through OnAcquisitionOn, and data
                    // completion on any channel goes through OnDataFinished, so demo and raw-data
                    // files are shared per detector.
                    detectorChannel.Channel.AcquisitionOnCommand.OnCommand += new CommandEventHandler(OnAcquisitionOn);
                    detectorChannel.Channel.OnDataFinished += new DataFinishedEventHandler(OnDataFinished);
                    detectorChannel.Channel.AcquisitionOnCommand.OnPreflightCommand += new CommandEventHandler(PreflightAcquisitionOn);
                    // If several nodes of the same kind are created, the last one wins as
                    // SignalNode or TotalSignalNode.
                    if (isTotalChannel == true) {
                        TotalSignalNode = node;
                    } else {
                        SignalNode = node;
                    }
                }

                // Refreshed on every node, so after the loop it is the first value of AllChannels,
                // or null when no channel was created.
                FirstChannel = AllChannels.Count > 0 ? AllChannels.Values.First() : null;
            }
        }

        /// <summary>
        /// Refreshes the factors of every channel node; the ref arguments end up holding the values
        /// of the last node that has defaults.
        /// </summary>
        protected void UpdateChannelsSignalFactors(ref bool isTotalChannel, ref float configuredFactor, ref double conversionFactor) {
            foreach (ConfigNode node in ChannelNodes) {
                UpdateChannelSignalFactors(node, ref isTotalChannel, ref configuredFactor, ref conversionFactor);
            }
        }

        protected void UpdateChannelSignalFactors(ConfigNode channelNode,
                                                  ref bool isTotalChannel,
                                                  ref float configuredFactor,
                                                  ref double conversionFactor) {
            // Set for every node; the factor arguments change only for nodes with built-in
            // defaults.
            isTotalChannel = IsTotalChannel(channelNode);
            if (DetectorConstants.ChannelsDefault.ContainsKey(channelNode)) {
                // The factor text is parsed with the invariant culture, so a configured value such
                // as "0.5" reads the same on every system locale.
                configuredFactor = Convert.ToSingle(
                    ConfigManager.GetNodeValue(ConfigNode.Detectors, DetectorNode,
                                               channelNode, ConfigNode.Factor, DetectorConstants.ChannelsDefault[channelNode].Factor.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);

                // The float result goes through decimal, which keeps about seven significant
                // digits: factor 1 with UnitConversionFactor 3 gives 0.33333334f, then 0.3333333m,
                // then the double 0.3333333. A zero UnitConversionFactor makes the float division
                // infinite, and the decimal cast then throws OverflowException.
                conversionFactor = (double)(decimal)(configuredFactor / UnitConversionFactor);

                if (isTotalChannel == true) {
                    TotalSignalFactor = conversionFactor;
                } else {
                    SignalFactor = conversionFactor;
                }

                // Already created channels also take the new factors; during CreateChannels the
                // channel does not exist yet and the factors are passed in through its
                // constructor.
                if (Channels != null && Channels.ContainsKey(channelNode)) {
                    Channels[channelNode].UpdateSignalFactor(configuredFactor, conversionFactor);
                }
            }
        }

        /// <summary>
        /// Creates only the symbols whose firmware commands appear in commandsData, maps each to
        /// its command data in SymbolsData and registers matching Emulator handlers. The demo file
        /// name and model number are always created. HideFlowRateProperty and
        /// AddPumpDeviceNameProperty must be set before the call, and channels should already exist
        /// so they receive the default data collection rate.
        /// </summary>
        protected void CreateCommonSymbols(IDictionary<DetectorCommandType, FirmwareCommandData> commandsData,
                                           DetectorParams detectorParams,
                                           bool fixedDataCollectionRates) {

            if (commandsData.ContainsKey(DetectorCommandType.AutoZero)) {
                AutozeroCommand = Device.CreateCommand(DetectorConstants.Autozero, CommonResources.GetResource<string>(ResourcesType.HelpId, DetectorConstants.Autozero));
                AutozeroCommand.AuditLevel = AuditLevel.DeviceMessage | AuditLevel.WaveformMarker;
                AutozeroCommand.OnCommand += new CommandEventHandler(OnCommand);
                // AutoZero has only a setter handler in the emulator, since it is a command
                // without a value.
                SymbolsData[AutozeroCommand] = commandsData[DetectorCommandType.AutoZero];
                EmulatorHelper.Add(SymbolsData[AutozeroCommand].Setter, m_Emulator.AutoZero);
            }

            if (commandsData.ContainsKey(DetectorCommandType.DataCollectionRate)) {

                // Fixed rates give a property limited to the listed legal values; otherwise a
                // continuous range is created, and the epsilon follows the digit count of
                // whichever property was built.
                if (fixedDataCollectionRates) {
                    DataCollectionRateProperty = DriverHelper.CreateLegalValuesDoubleProperty (DDK, Device, DetectorConstants.DataCollectionRate, HelpId.DataCollectionRate, detectorParams.DataCollectionRates, DetectorConstants.s_DefaultDataCollectionRateDigits, DetectorConstants.DefaultHertz);
                    DataCollectionRateEpsilon = SharedHelper.GetEpsilonFromDigits(DetectorConstants.s_DefaultDataCollectionRateDigits);                    
                } else {
                    ITypeDouble dataCollectionRateProperties = DDK.CreateDouble(EDConstants.EDDataCollectionRateMin, EDConstants.EDDataCollectionRateMax,
                                                                            EDConstants.EDDataCollectionRateDigits);
                    dataCollectionRateProperties.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.Hertz);
                    DataCollectionRateProperty = Device.CreateProperty(DetectorConstants.DataCollectionRate, HelpId.DataCollectionRate, dataCollectionRateProperties);
                    DataCollectionRateEpsilon = SharedHelper.GetEpsilonFromDigits(EDConstants.EDDataCollectionRateDigits);
                }

                DataCollectionRateProperty.AuditLevel = AuditLevel.FileChangeMessage | AuditLevel.Method | AuditLevel.MethodUpdate;
                DataCollectionRateProperty.Writeable = true;
                // Changes of this property are handled locally in OnSetProperty, because the
                // property itself has no SymbolsData entry.
                DataCollectionRateProperty.OnSetProperty += new SetPropertyEventHandler(this.OnSetProperty);
                DataCollectionRateProperty.OnPreflightSetProperty += new SetPropertyEventHandler(this.OnPreflightSetProperty);

                // Pushes the default rate into the property and into every channel in AllChannels;
                // channels created after this call do not receive it from here.
                SetDataCollectionRate(detectorParams.DefaultDataCollectionRate);
                ITypeDouble moduleDataCollectionRateProperties = DDK.CreateDouble(s_DataCollectionRateMin, s_DataCollectionRateMax,
                                                                                            s_DataCollectionRateDigits);
                moduleDataCollectionRateProperties.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.Hertz);
                ModuleDataCollectionRateProperty = Device.CreateProperty(DetectorConstants.ModuleDataCollectionRate, HelpId.ModuleDataCollectionRate, moduleDataCollectionRateProperties);
                ModuleDataCollectionRateProperty.AuditLevel = AuditLevel.MethodUpdate;
                // The module rate is not writeable; it reports the firmware's rate, and its
                // SymbolsData entry carries the data collection rate firmware command.
                ModuleDataCollectionRateProperty.Update(detectorParams.ModuleDataCollectionRate);
                SymbolsData[ModuleDataCollectionRateProperty] = commandsData[DetectorCommandType.DataCollectionRate];
            }

            if (commandsData.ContainsKey(DetectorCommandType.RiseTime)) {
                ITypeDouble riseTimeProperties = DDK.CreateDouble(DetectorConstants.RiseTimeMin,
                                                                            DetectorConstants.RiseTimeMax,
                                                                            DetectorConstants.RiseTimeDigits);
                riseTimeProperties.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.Second);

                RiseTimeProperty = Device.CreateProperty(DetectorConstants.RiseTime,
                    CommonResources.GetResource<string>(ResourcesType.HelpId, DetectorConstants.RiseTime),
                                                         riseTimeProperties);
                RiseTimeProperty.Writeable = true;
                RiseTimeProperty.AuditLevel = AuditLevel.FileChangeMessage | AuditLevel.Method | AuditLevel.MethodUpdate;
                // Starts at the default rise time until the status command from
                // CreateStatusCommands reads the firmware value.
                RiseTimeProperty.Update(DetectorConstants.RiseTimeDefault);
                RiseTimeProperty.OnSetProperty += new SetPropertyEventHandler(OnSetProperty);
                SymbolsData[RiseTimeProperty] = commandsData[DetectorCommandType.RiseTime];
                EmulatorHelper.Add(SymbolsData[RiseTimeProperty], m_Emulator.GetRiseTime, m_Emulator.SetRiseTime);

            }

            if (commandsData.ContainsKey(DetectorCommandType.DataPolarity)) {

                DataPolarityProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, DetectorConstants.DataPolarity, HelpId.DataPolarity, typeof(DetectorConstants.DataPolarityOptions));

                DataPolarityProperty.Writeable = true;
                DataPolarityProperty.AuditLevel = AuditLevel.FileChangeMessage | AuditLevel.Method | AuditLevel.MethodUpdate;
                // Polarity 0 leaves values unchanged; 1 makes CheckToInvertValue negate them and
                // makes OnSetDataPolarity send an autozero.
                DataPolarityProperty.Update(0);
                DataPolarityProperty.OnSetProperty += new SetPropertyEventHandler(OnSetDataPolarity);
                SymbolsData[DataPolarityProperty] = commandsData[DetectorCommandType.DataPolarity];
                EmulatorHelper.Add(SymbolsData[DataPolarityProperty], m_Emulator.GetDataPolarity, m_Emulator.SetDataPolarity);
            }

            DemoFileNameProperty = Device.CreateProperty(CommonStringId.DemoFileName.ToString(), HelpId.DemoFilename, DDK.CreateString(CommonConstants.DemoFilenameSize));
            DemoFileNameProperty.AuditLevel = AuditLevel.MethodSetup;
            // Empty unless demo mode is enabled for this detector in the configuration; an empty
            // name keeps OnAcquisitionOn from opening any demo file.
            DemoFileNameProperty.Update(GetDemoFileName());

            IStringProperty modelNoProp = Device.CreateStandardProperty(StandardPropertyID.ModelNo, DDK.CreateString(CommonConstants.ModelNoSize));
            modelNoProp.AuditLevel = AuditLevel.MethodUpdate;
            modelNoProp.Update(ModelNo);

            if (commandsData.ContainsKey(DetectorCommandType.ModelVariant)) {
                ModelVariantProperty = Device.CreateProperty(CommonStringId.ModelVariant.ToString(), HelpId.IDString, DDK.CreateString(CommonConstants.ModelVariantSize));
                ModelVariantProperty.AuditLevel = AuditLevel.MethodUpdate;
                ModelVariantProperty.Writeable = false;
                SymbolsData[ModelVariantProperty] = commandsData[DetectorCommandType.ModelVariant];
                EmulatorHelper.Add(SymbolsData[ModelVariantProperty], m_Emulator.GetModelVariant, m_Emulator.SetModelVariant);
            }

            if (commandsData.ContainsKey(DetectorCommandType.SerialNo)) {
                SerialNoProperty = Device.CreateStandardProperty(StandardPropertyID.SerialNo, DDK.CreateString(CommonConstants.SerialNumberSize));
                SerialNoProperty.AuditLevel = AuditLevel.MethodSetup;
                // Shows the simulation placeholder until DoTasksAfterConnect reads the real serial
                // number from firmware.
                SerialNoProperty.Update(CommonStringId.Simulation.ToString());
                SymbolsData[SerialNoProperty] = commandsData[DetectorCommandType.SerialNo];
                EmulatorHelper.Add(SymbolsData[SerialNoProperty].Getter, m_Emulator.GetSerialNo);
            }

            if (commandsData.ContainsKey(DetectorCommandType.SetSerialNo)) {
                SetSerialNoProperty = DriverHelper.CreateSetSerialNumberProperty(DDK, Device);
                SetSerialNoProperty.OnSetProperty += new SetPropertyEventHandler(OnSetProperty);
                SetSerialNoProperty.OnPreflightSetProperty += new SetPropertyEventHandler(OnPreflightSetProperty);
                SymbolsData[SetSerialNoProperty] = commandsData[DetectorCommandType.SetSerialNo];
                EmulatorHelper.Add(SymbolsData[SetSerialNoProperty].Setter, m_Emulator.SetSerialNo);
            }

            if (!HideFlowRateProperty) {
                // Flow rate range starts at 0 mL/min; the value is not writeable here and is only
                // updated from the pump flow port.
                ITypeDouble flowRateProperties = DDK.CreateDouble(0.0, DetectorConstants.FlowRateMax,
                                                                            DetectorConstants.FlowRateDigits);
                flowRateProperties.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.mLPerMinute);
                FlowRateProperty = Device.CreateProperty(DetectorConstants.FlowRate, CommonResources.GetResource<string>(ResourcesType.HelpId, DetectorConstants.FlowRate), flowRateProperties);
                FlowRateProperty.AuditLevel = AuditLevel.MethodUpdate;
                FlowRateProperty.Update(0.0);
            }

            if (AddPumpDeviceNameProperty) {
                PumpDeviceNameProperty =
                    Device.CreateProperty(CommonStringId.PumpDeviceName.ToString(),
                                          CommonResources.GetResource<string>(ResourcesType.HelpId, CommonStringId.PumpDeviceName.ToString()),
                                          DDK.CreateString(CommonConstants.DeviceNameSize));
                PumpDeviceNameProperty.AuditLevel = AuditLevel.MethodUpdate;
                // Stays empty until InitPumpFlowPortUser fills in the linked pump's name;
                // InitPumpFlowPortUser and RevokePumpFlowPortUser use this property, so they need
                // this flag set.
                PumpDeviceNameProperty.Update(string.Empty);
            }

            // hook for reset device
            if (commandsData.ContainsKey(DetectorCommandType.ResetDataPlotting)) {
                // Reads DetectorBaseCommandsData rather than the commandsData argument, so that
                // property must already be assigned and hold the ResetDataPlotting entry when
                // commandsData has it.
                EmulatorHelper.Add(DetectorBaseCommandsData[DetectorCommandType.ResetDataPlotting].Setter, m_Emulator.ResetDataPlotting);
            }

            //hook for preflight
            Device.OnPreflightBegin += new PreflightEventHandler(OnPreflightBegin);
            // Preflight begin and end run once per preflight of the device; OnPreflightBegin must
            // run first so PreflightData exists for the other preflight handlers.
            Device.OnPreflightEnd += new PreflightEventHandler(OnPreflightEnd);

        }

        protected void SetDataCollectionRate(double rate) {
            // Only channels in AllChannels at this moment are updated.
            DataCollectionRateProperty.Update(rate);

            foreach (var channel in AllChannels.Values) {
                channel.UpdateDataCollectionRateData(rate);
            }
        }

        protected virtual void ReadChannelsData() {
            // Skipped while another party holds the communication lock, so a status poll never
            // interleaves a data read with an exclusive exchange.
            if (Channels.Count == 0 || Communication.CommunicationLock != null) {
                return;
            }

            foreach (ConfigNode node in Channels.Keys) {
                // With more than one channel, total channels are not read on their own, presumably
                // because their data arrives with the main channel read; a lone total channel is
                // still read.
                if (Channels.Count > 1 && IsTotalChannel(node))
                    continue;

                int points = GetNumberOfDataPoints(node);

                // Fixed problem where the detector hangs because we're in a loop, asking for zero
                // points of data. This detector waits for more data, but none comes because the integrator stopped.
                if (points < 1) {
                    // Breaks out of the whole channel loop, so channels after one with no data are
                    // not read on this poll either.
                    break;
                }

                int getPoints;
                int getAllPoints = points;
                bool moreData = true;

                // Splits the read into chunks of at most DataPointsMax: with 250 points and a
                // maximum of 100, the calls fetch 100, 100 and 50, and only the last ProcessData
                // call gets lastRead true.
                while (moreData) {
                    if (getAllPoints > DataPointsMax) {
                        getPoints = DataPointsMax;
                        getAllPoints -= DataPointsMax;
                    } else {
                        getPoints = getAllPoints;
                        moreData = false;
                    }

                    GetData(getPoints, node);

                    // Logs the total and the current chunk size; it writes only while the first
                    // channel has a raw-data file name.
                    LogDataPoints(points, getPoints);

                    ProcessData(node, !moreData);
                    // Demo data is recorded after each chunk of a non-total channel, and only in
                    // live mode, where OnAcquisitionOn created a writer.
                    if (m_DemoWriter != null && !IsTotalChannel(node)) {
                        SaveDemoData(m_DemoWriter);
                    }
                }
            }
        }
         protected abstract void SaveDemoData(BinaryWriter file);

        /// <summary>
        /// Appends diagnostics to the first channel's raw-data file: the firmware rate, the sample
        /// interval, and how many points elapsed time predicts against how many the channel stored.
        /// At a module rate of 10 Hz the interval is 100 ms, so 5 s after acquisition on about 50
        /// points are expected.
        /// </summary>
        private void LogDataPoints(int totalPoints, int currentGetPoints) {
            if (Channels.Count > 0 && FirstChannel != null && !string.IsNullOrEmpty(FirstChannel.OutputRawDataFilename)) {
                using (StreamWriter sw = new StreamWriter(FirstChannel.OutputRawDataFilename, true)) {
                    var intervalMsec = Math.Round(1000.0 / ModuleDataCollectionRateProperty.Value.Value, 4);
                    // Compares against the first channel whose acquisition is running, since its
                    // AcquisitionOnDateTime is the start of the expected count.
                    var channel = Channels.Values.FirstOrDefault(value => value.AcquisitionRunning);
                    sw.WriteLine("++++++++++ FW: DCR = {0:F8}, interval = {1:F8} ms, CurrentReadPoints = {2}, GetPoints = {3}",
                                 ModuleDataCollectionRateProperty.Value, intervalMsec, totalPoints, currentGetPoints);
                    sw.WriteLine("FW: ExpectedTotalPoints = {0}, CMStoredPoints = {1}",
                                 (DateTime.Now - channel.AcquisitionOnDateTime).TotalMilliseconds / intervalMsec,
                                 channel.AcquiredDataPoints);
                    OutputRawData(sw);
                }
            }
        }

        protected abstract void OutputRawData(StreamWriter file);

        protected virtual void UpdateChannelsData() {
            foreach (var pair in Channels) {
                // Needs a DataPoints entry for every channel key; the subclass fills it before
                // calling this.
                pair.Value.UpdateChannelData(DataPoints[pair.Key]);
            }
        }

        protected void SetBufferFlushed() {
            foreach (var channel in Channels.Values) {
                // Marks every channel's buffer as flushed; whatever the channel does with that
                // flag lives in DetectorChannel.
                channel.BufferFlushed = true;
            }
        }

        /// <summary>
        /// Main nodes and nodes not listed both give false; only the listed total nodes count as
        /// total channels.
        /// </summary>
        protected internal static bool IsTotalChannel(ConfigNode id) {
            switch (id) {
                case ConfigNode.CD1Main:
                case ConfigNode.CD2Main:
                case ConfigNode.ED1DCAmpMain:
                case ConfigNode.ED1IntAmpMain:
                case ConfigNode.ED2DCAmpMain:
                case ConfigNode.ED2IntAmpMain:
                case ConfigNode.QD1Main:
                    return false;

                case ConfigNode.CD1Total:
                case ConfigNode.CD2Total:
                case ConfigNode.ED1DCAmpTotal:
                case ConfigNode.ED1IntAmpTotal:
                case ConfigNode.ED2DCAmpTotal:
                case ConfigNode.ED2IntAmpTotal:

                case ConfigNode.QD1Total:
                    return true;

            }

            return false;
        }

        string GetDemoFileName() {
            // Demo mode off in the configuration gives an empty name, which disables demo
            // recording and playback.
            return !ConfigManager.GetDetectorDemoState(DetectorNode) ? string.Empty : ConfigManager.GetDetectorDemoFile(DetectorNode);
        }

        protected virtual void OnPreflightBegin(PreflightEventArgs args) {
            // Fresh state per preflight, so AcquisitionOnChecked and the rate from a previous run
            // do not leak into this one.
            PreflightData = new Preflight();
            // For a manual run the current rate counts as set; for a method run DataCollectionRate
            // stays null until the method sets it, so PreflightAcquisitionOn can report a missing
            // rate.
            if (args.RunContext.IsManual) {
                PreflightData.DataCollectionRate = DataCollectionRateProperty.Value;
                DriverHelper.SetPumpFlowPortPreflightFlow(PumpFlowPortUser, args.RunContext);
            }
        }

        protected virtual void OnPreflightSetProperty(SetPropertyEventArgs args) {
            if (args.Property == SetSerialNoProperty) {
                DriverHelper.PreflightSetSerialNo(Device, args);
            } else if (args.Property == DataCollectionRateProperty) {
                var setDoublePropertyEventArgs = args as SetDoublePropertyEventArgs;
                if (setDoublePropertyEventArgs != null) {
                    // Semantic-only checks skip the running-acquisition errors, but the new rate
                    // is still recorded so a later AcquisitionOn in the same preflight sees it.
                    if (!args.RunContext.IsSemanticCheck) {
                        if (AcquisitionRunning) {
                            Device.AuditMessage(AuditLevel.Error, Resources.CantChangeAcquisitionParameters);
                        } else if (PreflightAcquisitionRunning(args.RetentionTime)) {
                            Device.AuditMessage(AuditLevel.Error, Resources.CantChangeAcquisitionParameters);
                        }
                    }

                    PreflightData.DataCollectionRate = setDoublePropertyEventArgs.NewValue;
                }
            }
        }

        /// <summary>
        /// Runs its check once per preflight: the first AcquisitionOn of any channel reports at
        /// most one error, and later ones are skipped through AcquisitionOnChecked.
        /// </summary>
        protected void PreflightAcquisitionOn(CommandEventArgs args) {
            if (PreflightData.AcquisitionOnChecked == false) {
                PreflightAcqOn(args);
                bool found = false;
                // The test inside the loop does not depend on the channel, so with any channels
                // the missing rate is reported once, and with no channels it is not reported.
                foreach (var channel in AllChannels.Values) {
                    if (found == false) {
                        // We have to check if the rates are NULL here because of the AcqusitionOn-DCR Bug in CM.
                        // CM always calls AcquisitionOn once ahead of CM_OnPreflightAcquisitionOn.
                        if (PreflightData.DataCollectionRate == null) {
                            Device.AuditMessage(AuditLevel.Error, Resources.MustSetDCRBeforeAcqOn);
                            found = true;
                        }
                    }
                }
                PreflightData.AcquisitionOnChecked = true;
            }
        }

        /// <summary>
        /// Hook for subclasses to add their own AcquisitionOn preflight checks; called before the
        /// rate check, on the first AcquisitionOn only.
        /// </summary>
        protected virtual void PreflightAcqOn(CommandEventArgs args) {
        }


        /// <summary>
        /// True if any channel is acquiring now or would be acquiring at the given retention time
        /// in the checked program.
        /// </summary>
        protected bool PreflightAcquisitionRunning(RetentionTime retentionTime) {
            return AllChannels.Count > 0 &&
                   AllChannels.Values.Any(channel => channel.AcquisitionRunning || channel.PreflightAcquisitionRunning(retentionTime));
        }

        protected bool PreflightPumpOn(IRunContext runContext) {
            // Decided by DriverHelper from the run context and whether a virtual pump is used.
            return DriverHelper.PreflightPumpOn(runContext, VirtualPump);
        }

        /// <summary>
        /// Compares the first non-null on and off times with every later channel, e.g. on times
        /// 1.0, 1.0 and 2.0 report one mismatch at the third channel; channels without a time are
        /// skipped.
        /// </summary>
        protected virtual void OnPreflightEnd(PreflightEventArgs args) {
            // preflight check: all the cell channel should have the same AcqOn / AcqOff time
            RetentionTime acqOnTime = null, acqOffTime = null;
            foreach (var dc in AllChannels.Values) {
                CheckSameAcqTime(ref acqOnTime, dc.PreflightAcqOnTime, Resources.AcquisitionOnNotSameTime);
                CheckSameAcqTime(ref acqOffTime, dc.PreflightAcqOffTime, Resources.AcquisitionOffNotSameTime);
            }
        }
        protected void OnBatchPreflightEnd(BatchPreflightEventArgs args) {
            // cause all the device semantics are called before the batch semantic check
            // the PreflightAcquisitionOn check has done in OnPreflightBegin. Here we're going to check for the rest of comparability (Pump, DCR)
            // preflight check : if the cell is on, the virtual pump's flow must be greater than zero
            // or there maybe an external pump ( and must turn on the pump )

            if (PumpFlowPortUser != null) {
                foreach (var entry in args.BatchPreflight.Entries) {
                    if (entry != null && entry.RunContext != null && entry.RunContext.CustomData != null) {
                        var sharedParameters = entry.RunContext.CustomData as PreflightSharedParameters;
                        if (sharedParameters != null && sharedParameters.CellControls.ContainsKey(DetectorNode) &&
                            sharedParameters.CellControls[DetectorNode] != CommonConstants.Off &&
                            sharedParameters.Flow == 0) {
                                Device.AuditMessage(AuditLevel.Error, Resources.CantTurnOnCell);
                        }

                        int? cellControl = DriverHelper.GetPreflightCellControl(entry.RunContext, DetectorNode);
                        // A null cell control compares false against 0, so an entry without cell
                        // control passes this check.
                        if (sharedParameters != null && ExternalPump && cellControl > 0 && (sharedParameters.Flow == 0 || sharedParameters.Flow == null)) {
                            Device.AuditMessage(AuditLevel.Error, Resources.CantTurnOnCell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Remembers the first non-null time in checkedTime and reports an error whenever a later
        /// non-null time differs, using the type's != operator; checkedTime moves to the newest
        /// time after each comparison.
        /// </summary>
        void CheckSameAcqTime(ref RetentionTime checkedTime, RetentionTime acqTime, string errorMessageId) {
            if (null != acqTime) {
                if (null != checkedTime && acqTime != checkedTime) {
                    Device.AuditMessage(AuditLevel.Error, errorMessageId);
                }

                checkedTime = acqTime;
            }
        }

        protected virtual void OnSetProperty(SetPropertyEventArgs args) {
            Command command;
            // A command from TryGetPropertyChangeCommand takes priority, and the property-specific
            // handling below is then skipped.
            if (TryGetPropertyChangeCommand(args, out command)) {
                Communication.Execute(command);
                return;
            }

            try {
                // The data collection rate is not sent to firmware here; it is stored and passed
                // on to the channels, which use it when processing data.
                if (DataCollectionRateProperty == args.Property) {
                    DriverHelper.SimplyUpdateProperty(args);
                    SetDataCollectionRate((double)DataCollectionRateProperty.Value.Value);
                } else if (SymbolsData.ContainsKey(args.Property)) {
                    // Any other mapped property is sent one-way with its value converted by the
                    // entry's PropertyConverter; unmapped properties are ignored.
                    Communication.Execute(Command.CreateOneWayCommand(SymbolsData[args.Property].Setter, args,
                                                  SymbolsData[args.Property].PropertyConverter));
                }
            } catch (System.ServiceModel.CommunicationException exception) {
                // A communication failure becomes a warning in the audit trail instead of an
                // exception out of the set-property handler.
                Device.AuditMessage(AuditLevel.Warning, exception.Message);
            }
        }

        protected virtual void OnSetDataPolarity(SetPropertyEventArgs args) {
            IProperty property = args.Property;

            // Nothing is sent when polarity has no firmware setter (NotAvailable).
            if (property == DataPolarityProperty
                && SymbolsData.ContainsKey(property) && SymbolsData[property].Setter != CommonConstants.NotAvailable) {
                Communication.Execute(Command.CreateOneWayCommand(SymbolsData[property].Setter, args,
                                          SymbolsData[property].PropertyConverter));

                // After switching to polarity 1 an autozero is sent as well, if the device
                // supports autozero; switching back to 0 sends only the polarity.
                if ((short)DriverHelper.GetNewValue<int>(args) == 1
                    && AutozeroCommand != null && SymbolsData.ContainsKey(AutozeroCommand)) {
                    Communication.Execute(Command.CreateOneWayCommand(SymbolsData[AutozeroCommand].Setter));
                }
            }
        }

        protected virtual void OnCommand(CommandEventArgs args) {
            // Commands without a SymbolsData entry are ignored.
            if (SymbolsData.ContainsKey(args.Command)) {
                Communication.Execute(Command.CreateOneWayCommand(SymbolsData[args.Command].Setter));
            }
        }

        protected override IEnumerable<Command> CreateStatusCommands() {
            var commands = new List<Command>();

            // Data reading runs first in every status cycle, as a null command that calls
            // ReadChannelsData without a firmware exchange of its own.
            commands.Add(Command.CreateNullCommand(ReadChannelsData));

            AddStatusCommand(commands, RiseTimeProperty);
            AddStatusCommand(commands, DataPolarityProperty);

            // Call the base last
            commands.AddRange(base.CreateStatusCommands());

            return commands;
        }

        protected void AddStatusCommand(List<Command> commands, IProperty property) {
            // Properties that were not created or have no firmware mapping add no status command.
            if (property != null && SymbolsData.ContainsKey(property)) {
                commands.Add(DriverHelper.CreateUpdateCommand(property, SymbolsData[property]));
            }
        }

        ConfigNode GetDetectorNode(ConfigNode channelNode) {
            // Channel nodes outside the listed cases map to the default conductivity detector
            // node.
            ConfigNode retVal = ConfigNode.CD;
            switch (channelNode) {
                case ConfigNode.CD1Main:
                case ConfigNode.CD1Total:
                    retVal = ConfigNode.CD;
                    break;

                case ConfigNode.CD2Main:
                case ConfigNode.CD2Total:
                    retVal = ConfigNode.CD2;
                    break;

                case ConfigNode.ED1DCAmpMain:
                case ConfigNode.ED1DCAmpTotal:
                case ConfigNode.ED1IntAmpMain:
                case ConfigNode.ED1IntAmpTotal:
                    retVal = ConfigNode.ED;
                    break;

                case ConfigNode.ED2DCAmpMain:
                case ConfigNode.ED2DCAmpTotal:
                case ConfigNode.ED2IntAmpMain:
                case ConfigNode.ED2IntAmpTotal:
                    retVal = ConfigNode.ED2;
                    break;

                case ConfigNode.QD1Main:
                case ConfigNode.QD1Total:
                    retVal = ConfigNode.QD;
                    break;
            }
            return retVal;
        }

        protected virtual void SetDetectorFilterData(CommandEventArgs args) {
            if (ValidDataCollectionRates) {
                // Finds the channel whose symbol issued the command; the filter is set only for
                // that channel and only when both rates are valid.
                var detChannel = Channels.Values.FirstOrDefault(value => value.Channel == args.Command.Device);
                if (detChannel != null) {
                    DetectorFilter detFilter = detChannel.DetectorFilter;
                    // Averaging on selects the fast filter and off selects no filter; both use the
                    // module-to-user rate ratio from FilterStep as step.
                    detFilter.SetFilterData(detChannel.Channel.AverageProperty.Value == CommonConstants.On
                                                ? FilterType.FilterFast
                                                : FilterType.NoFilter, FilterStep);
                }
            }
        }

        protected override void OnTimerElapsed(Object source, ElapsedEventArgs args) {
            bool acquisitionRunning = AcquisitionRunning;
            // A trend start or stop marker is set only on a change of the combined acquisition
            // state, not on every tick.
            if (acquisitionRunning != m_PreviousAcquisitionRunning) {
                SetTrendDateTime(acquisitionRunning ? TrendFunction.StartOk : TrendFunction.StopOk);
            }
            m_PreviousAcquisitionRunning = acquisitionRunning;
            base.OnTimerElapsed(source, args);

            switch (PumpFlowPortGetFlowTime) {
                case PumpFlowPortGetFlowTime.Connect:
                    // After connect or release the flow is read once the wait time has passed;
                    // ticks before that leave the state at Connect.
                    if (Environment.TickCount - ConnectTickCount > s_PumpFlowPortGetFlowWaitTime) {
                        SetFlowRate(GetFlowRate());
                        PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.None;
                    }

                    break;

                case PumpFlowPortGetFlowTime.Normal:
                    // Messages that signal normal pump operation lead to one flow read on the next
                    // tick.
                    SetFlowRate(GetFlowRate());
                    PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.None;
                    break;
            }
        }

        public BinaryReader DemoReader {
            // Null unless a simulation-mode acquisition opened a demo file; subclasses read the
            // simulated data through it.
            get { return m_DemoReader; }
        }

        private void OpenDemoFileForWriting(string path) {
            try {
                // FileMode.Create truncates an existing demo file, so every new acquisition
                // overwrites the previous recording.
                m_DemoFileStream = new FileStream(path, FileMode.Create);
            } catch (UnauthorizedAccessException e) {
                string message = string.Format(CultureInfo.CurrentCulture, Resources.DemoFileOpenWriteErrorFormat,
                                               e.Message);
                Device.AuditMessage(AuditLevel.Message, message);
            }
            if (m_DemoFileStream != null) {
                m_DemoWriter = new BinaryWriter(m_DemoFileStream);
            }
        }
        private void OpenDemoFileForReading(string path) {
            try {
                m_DemoFileStream = new FileStream(path,
                                                  FileMode.Open,
                                                  FileAccess.Read,
                                                  FileShare.Read);

                FileInfo fileInfo = new FileInfo(path);

                // A file that is too small is closed and forgotten, so no reader is created and
                // nothing is played back.
                if (fileInfo.Length < m_MinimumDemoFileSize) {
                    string message = string.Format(CultureInfo.CurrentCulture, Resources.DemoFileTooSmallErrorFormat, path);
                    Device.AuditMessage(AuditLevel.Message, message);
                    m_DemoFileStream.Close();
                    m_DemoFileStream = null;
                }
            } catch (FileNotFoundException e) {
                string message = string.Format(CultureInfo.CurrentCulture, Resources.DemoFileOpenReadErrorFormat, e.Message);
                Device.AuditMessage(AuditLevel.Message, message);
            }

            if (m_DemoFileStream != null) {
                m_DemoReader = new BinaryReader(m_DemoFileStream);
            }
        }

        protected void OnAcquisitionOn(CommandEventArgs args) {
            string demoFile = DemoFileNameProperty.Value;
            // The stream check keeps a second channel's AcquisitionOn from reopening the file, so
            // one file serves the whole detector until OnDataFinished.
            if (!string.IsNullOrEmpty(demoFile) && FirstChannel != null && m_DemoFileStream == null) {
                // Live mode records to the demo file; simulation mode plays it back.
                if (!ConfigManager.IsSimulationMode) {
                    OpenDemoFileForWriting(SharedHelper.GetDemoFileFullName(demoFile));
                } else {
                    OpenDemoFileForReading(SharedHelper.GetDemoFileFullName(demoFile));
                    string message = string.Format(CultureInfo.CurrentCulture, Resources.ReadingFromDemoFile,
                                                   SharedHelper.GetDemoFileFullName(demoFile));
                    // Logged even if opening failed, in which case DemoReader stays null.
                    Device.AuditMessage(AuditLevel.Event, message);
                }
            }
            // The file name is set once per acquisition; OnDataFinished clears it so the next
            // acquisition gets a new file.
            if (FirstChannel != null && FirstChannel.OutputRawDataEnabled && string.IsNullOrEmpty(FirstChannel.OutputRawDataFilename)) {
                SetOutputRawDataFileName();
            }

            if (Channels.Count > 0) {
                // With no channels, no filter setup and no reset of data plotting is done.
                DoTasksBeforeAcquisition(args);
                // Reads DetectorBaseCommandsData, so that property must be assigned before the
                // first AcquisitionOn.
                if (DetectorBaseCommandsData.ContainsKey(DetectorCommandType.ResetDataPlotting)) {
                    Communication.Execute(Command.CreateOneWayCommand(DetectorBaseCommandsData[DetectorCommandType.ResetDataPlotting].Setter));
                }
            }
        }

        private void CloseDemoFile() {
            // Each reference is set to null so OnAcquisitionOn sees no open stream and can open a
            // new demo file next time.
            if (m_DemoWriter != null) {
                m_DemoWriter.Close();
                m_DemoWriter = null;
            }

            if (m_DemoReader != null) {
                m_DemoReader.Close();
                m_DemoReader = null;
            }

            if (m_DemoFileStream != null) {
                m_DemoFileStream.Close();
                m_DemoFileStream = null;
            }
        }

        protected virtual void DoTasksBeforeAcquisition(CommandEventArgs args) {
            // Subclasses can override this to send more settings before acquisition; the default
            // only sets up the channel filter.
            SetDetectorFilterData(args);
        }

        private void SetOutputRawDataFileName() {
            // Built by concatenation with backslash separators, so it follows the Windows path
            // convention.
            string rawDataFolder = s_RawDataPath + @"\" + InstrumentName + @"\";

            // The folder is created only when the name is null, not when it is an empty string; an
            // ArgumentException from creation is swallowed, while other I/O errors propagate.
            if (FirstChannel.OutputRawDataFilename == null) {
                if (!Directory.Exists(rawDataFolder)) {
                    try {
                        Directory.CreateDirectory(rawDataFolder);
                    } catch (ArgumentException) {
                    }
                }
            }

            var nowTime = DateTime.Now;
            // Names the file after the device and local time: the year, then month and day as two
            // zero-padded digits each with no separator, then hour, minute and second joined by
            // hyphens.
            string outputFilename = rawDataFolder + string.Format("{0} {1} {2:00}{3:00} {4:00}-{5:00}-{6:00}.txt",
                                                                  Device.Name, nowTime.Year, nowTime.Month, nowTime.Day,
                                                                  nowTime.Hour, nowTime.Minute, nowTime.Second);

            // All channels share one file name, so LogDataPoints, which uses FirstChannel's name,
            // writes one log per detector.
            foreach (var channel in Channels.Values) {
                channel.OutputRawDataFilename = outputFilename;
            }
        }

        /// <summary>
        /// The end of data on any channel stops raw-data logging and closes the demo file for all
        /// channels.
        /// </summary>
        protected void OnDataFinished(DataFinishedEventArgs args) {
            foreach (var channel in Channels.Values) {
                channel.OutputRawDataFilename = null;
            }
            CloseDemoFile();
        }

        public bool AcquisitionRunning {
            get {
                // True if any channel is acquiring; false when there are no channels.
                return Channels.Count > 0 &&
                       Channels.Values.Any(channel => channel.AcquisitionRunning);
            }
        }


        /// <summary>
        /// Overrid this method if there is tricky stuff that you want to do in order to decide if a channel has to be created or not
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        protected virtual bool CanCreateChannel(ConfigNode parentNode, ConfigNode node) {
            // The Checked entry defaults to true, so a channel with no entry in the configuration
            // is created.
            return
                DriverHelper.IsTrue(ConfigManager.GetNodeValue(ConfigNode.Detectors, parentNode,
                                                        node, ConfigNode.Checked, CommonStringId.True.ToString()));
        }

        protected virtual long GetFactoredValue(float value, double factor) {
            // Uses .NET's default to-even rounding: a product of 2.5 gives 2 and 3.5 gives 4.
            return (long)Math.Round(value * factor, 0);
        }

        public override void DoTasksAfterConnect() {
            // After connecting, the model variant and serial number are read from firmware into
            // their properties, replacing the startup placeholders.
            if (ModelVariantProperty != null && SymbolsData.ContainsKey(ModelVariantProperty)) {
                DriverHelper.UpdateFirmwareStringProperty(Communication, SymbolsData[ModelVariantProperty].Getter, ModelVariantProperty,
                                                   CommonConstants.ModelVariantSize);
            }

            if (SerialNoProperty != null && SymbolsData.ContainsKey(SerialNoProperty)) {
                // SerialNumberSize matches the size of SerialNoProperty.
                DriverHelper.UpdateFirmwareStringProperty(Communication, SymbolsData[SerialNoProperty].Getter, SerialNoProperty, CommonConstants.SerialNumberSize);
            }
        }

        protected void CheckToInvertValue(IIntProperty property, ref long value) {
            if (property != null) {
                // Polarity 1 negates the value, e.g. 150 becomes -150; any other polarity or a
                // missing property leaves it unchanged.
                value = property.Value == 1 ? -1 * value : value;
            }
        }

        #region Flow rate port support
        void OnFlowRateChanged(float newFlowRate) {
            SetFlowRate(newFlowRate);
        }

        private void OnPumpModeChanged(PumpMode newMode) {
            // Properties are turned off only on a change into Off or Prime; the new mode is always
            // stored, so repeated notices do not repeat the turn-off.
            if (PumpMode != newMode) {
                if (newMode == PumpMode.Off) {
                    TurnOffProperties(Resources.ReasonFlow0);
                } else if (newMode == PumpMode.Prime) {
                    TurnOffProperties(Resources.ReasonPumpPriming);
                }
            }

            PumpMode = newMode;
        }

        public void InitPumpFlowPortUser() {
            // Does nothing when a port user already exists; if none can be created, the detector
            // stays without a pump link.
            if (PumpFlowPortUser == null) {
                PumpFlowPortUser = PumpFlowPortUserHelper.InitPumpFlowPortUser(DDK, CommunicationProvider as IPortUsingDriver, PumpFlowPortLink);
                if (PumpFlowPortUser != null) {
                    try {
                        Trace.WriteLine("kkk Connect1()");
                        // PumpDeviceNameProperty must exist, which needs AddPumpDeviceNameProperty
                        // true before CreateCommonSymbols; any exception in this block is rethrown
                        // as InvalidOperationException.
                        PumpDeviceNameProperty.Update(PumpFlowPortUser.GetPumpDeviceName());
                        PumpFlowPortInfo = new PumpFlowPortInfo(PumpFlowPortUser.IsVirtualMode(), 1);
                        PumpFlowPortUser.OnPumpMessage += new PortEventHandlerI(OnPumpMessage);
                        PumpFlowPortUser.OnSetFlowRate += new PortEventHandlerF(OnSetFlowRate);
                        PumpFlowPortUser.PreflightOnSetFlowRate += new PortEventHandlerRCF(PreflightOnSetFlowRate);
                        // Puts the first flow read into the Connect wait handled in
                        // OnTimerElapsed.
                        PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.Connect;
                        ConnectTickCount = Environment.TickCount;
                    } catch (Exception ex) {
                        Trace.WriteLine(ex.Message);
                        throw new InvalidOperationException(Resources.PumpFlowPortNotAvailable);
                    }
                }
            }
        }

        public void RevokePumpFlowPortUser() {
            // Needs both the pump device name property and a current port user; clears the name
            // and flow shown, then unhooks the three port events.
            PumpDeviceNameProperty.Update(string.Empty);
            FlowRate = 0;
            PumpFlowPortInfo = null;
            PumpFlowPortUser.OnPumpMessage -= new PortEventHandlerI(OnPumpMessage);
            PumpFlowPortUser.OnSetFlowRate -= new PortEventHandlerF(OnSetFlowRate);
            PumpFlowPortUser.PreflightOnSetFlowRate -= new PortEventHandlerRCF(PreflightOnSetFlowRate);
            PumpFlowPortUser = null;
        }


        protected float GetFlowRate() {
            if (PumpFlowPortUser != null) {
                try {
                    // A failed read is audited as a warning, and the caller then gets
                    // float.MinValue, the same value returned when no port user exists.
                    return PumpFlowPortUser.GetFlowRate();
                } catch (Exception exp) {
                    Device.AuditMessage(AuditLevel.Warning, exp.Message);
                }
            }

            return float.MinValue;
        }

        protected virtual void OnPumpMessage(IPort port, int pumpMessage) {
            switch ((PumpFlowPort_MessageEN)pumpMessage) {
                case PumpFlowPort_MessageEN.eservRelease:
                    // Release restarts the Connect wait before the flow is read again.
                    PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.Connect;
                    break;

                case PumpFlowPort_MessageEN.et_Normal:
                case PumpFlowPort_MessageEN.et_PrimeEnd:
                    PumpFlowPortGetFlowTime = PumpFlowPortGetFlowTime.Normal;
                    break;

                case PumpFlowPort_MessageEN.et_Disconnect:
                    // Disconnect, pump error, zero flow and priming each pass their reason to
                    // TurnOffProperties; purge messages change nothing.
                    TurnOffProperties(Resources.ReasonDisconnect);
                    break;

                case PumpFlowPort_MessageEN.et_Down:
                    TurnOffProperties(Resources.ReasonPumpError);
                    break;

                case PumpFlowPort_MessageEN.et_Flow0:
                    TurnOffProperties(Resources.ReasonFlow0);
                    break;

                case PumpFlowPort_MessageEN.et_Prime:
                    TurnOffProperties(Resources.ReasonPumpPriming);
                    break;

                case PumpFlowPort_MessageEN.et_Purge:
                case PumpFlowPort_MessageEN.et_PurgeEnd:
                    break;
            }
        }

        protected virtual void OnSetFlowRate(IPort port, float flowRate) {
            SetFlowRate(flowRate);
        }

        /// <summary>
        /// Hook for subclasses to switch off flow-dependent settings, with a reason for the audit
        /// trail; the base does nothing.
        /// </summary>
        protected virtual void TurnOffProperties(String reason) {
        }

        protected virtual void SetFlowRate(float flowRate) {
            // Zero flow turns properties off only during the connect read or when the flow was
            // nonzero before: 1.0 to 0 turns off, while 0 to 0 in normal operation does not repeat
            // it.
            if (SharedHelper.Compare(flowRate, 0.0, PumpFlowPortUserHelper.FlowPrecision) == 0) {
                if (PumpFlowPortGetFlowTime == PumpFlowPortGetFlowTime.Connect || SharedHelper.Compare(flowRate, FlowRate, PumpFlowPortUserHelper.FlowPrecision) != 0) {
                    TurnOffProperties(Resources.ReasonFlow0);
                }
            }

            // The new flow is always stored, including zero.
            FlowRate = flowRate;
        }

        protected virtual void PreflightOnSetFlowRate(IPort port, IRunContext runContext, float flowRate) {
            // Passes the flow set by the pump's program to the preflight shared state for this run
            // context.
            DriverHelper.SetPumpFlowPortPreflightFlow(PumpFlowPortUser, runContext, flowRate);
        }
        #endregion
        #endregion

        #region Private Classes and Methods
        /// <summary>
        /// Values gathered during one preflight run; DataCollectionRate null means no rate was set
        /// before AcquisitionOn.
        /// </summary>
        class Preflight {
            public float? PumpFlowPortFlowRate { get; set; }
            public double? DataCollectionRate { get; set; }
            public bool AcquisitionOnChecked { get; set; }
        }

        #region Emulator

        /// <summary>
        /// Simulated firmware: getters answer with the current field, setters store the sent value
        /// in the field, and commands only return the default acknowledgement. Rise time starts at
        /// 0.5, polarity at 0, and the serial number at the simulation placeholder.
        /// </summary>
        class Emulator {
            float m_RiseTime = 0.5f;
            short m_DataPolarity;
            FirmwareString m_SerialNo = new FirmwareString(CommonStringId.Simulation.ToString());
            FirmwareString m_ModuleVariant = new FirmwareString(CommonConstants.IdString);

            public byte[] AutoZero(byte[] data) {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public byte[] ResetDataPlotting(byte[] data) {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public byte[] GetRiseTime(byte[] data) {
                return CommunicationHelper.DefaultGetResponse<float>(data, m_RiseTime);
            }

            public byte[] GetDataPolarity(byte[] data) {
                return CommunicationHelper.DefaultGetResponse<short>(data, m_DataPolarity);
            }

            public byte[] SetDataPolarity(byte[] data) {
                return CommunicationHelper.DefaultSetResponse<short>(data, ref m_DataPolarity);
            }

            public byte[] SetRiseTime(byte[] data) {
                return CommunicationHelper.DefaultSetResponse<float>(data, ref m_RiseTime);
            }

            public byte[] GetModelVariant(byte[] data) {
                return CommunicationHelper.DefaultGetResponse(data, m_ModuleVariant);
            }

            public byte[] SetModelVariant(byte[] data) {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ModuleVariant);
            }

            public byte[] GetSerialNo(byte[] data) {
                return CommunicationHelper.DefaultGetResponse(data, m_SerialNo);
            }

            public byte[] SetSerialNo(byte[] data) {
                return CommunicationHelper.DefaultSetResponse(data, ref m_SerialNo);
            }
        }
        #endregion
        #endregion
    }
}
