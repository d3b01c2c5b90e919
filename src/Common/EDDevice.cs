/*
 * Drives a detector module that measures current at an electrode: it creates the module's
 * properties and commands through the DDK, maps each one to a firmware command in SymbolsData,
 * sends user changes over Communication, polls and converts data points into channel signals,
 * assembles electrode waveforms step by step from commands, and validates procedures during
 * preflight. The inner EdDeviceEmulator answers the same firmware commands from in-memory state
 * and a demo data stream, so the driver runs without hardware. CommandsData, PhMinimum and
 * PhMaximum must be set before Create, because CreateEDSymbols reads them to decide which symbols
 * exist and how they are bounded. Waveform state lives in m_WaveformStepsList for live commands
 * and in PreflightData for checks; PreflightData is rebuilt by OnPreflightBegin, and every
 * preflight handler assumes that has already run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using CmHelpers;
using CmHelpers.UnitConversion;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Dialogs;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Pulsed Amperometric Detection
    /// </summary>
    public class EDDevice : DetectorBase
    {
        #region Inner Classes & Enums

        /// <summary>
        /// cell Control Partial Option.
        /// </summary>
        private enum CellControlPartialOption
        {
            /// <summary>
            /// Off
            /// </summary>
            Off,
            /// <summary>
            /// On
            /// </summary>
            On,
            /// <summary>
            /// Dummy_Cell_On
            /// </summary>
            Dummy_Cell_On
        };

        /// <summary>
        /// cell Control Full Option list
        /// received from Procedures.
        /// </summary>
        private enum CellControlOption
        {
            /// <summary>
            /// Off
            /// </summary>
            Off,
            /// <summary>
            /// On
            /// </summary>
            On,
            /// <summary>
            /// Dummy_Cell_On
            /// </summary>
            Dummy_Cell_On,
            /// <summary>
            /// Fixed_Gain_Range_0
            /// </summary>
            FixedGainRange0,
            /// <summary>
            /// Fixed_Gain_Range_1
            /// </summary>
            FixedGainRange1,
            /// <summary>
            /// Fixed_Gain_Range_2
            /// </summary>
            FixedGainRange2,
            /// <summary>
            /// Fixed_Gain_Range_3
            /// </summary>
            FixedGainRange3,
            /// <summary>
            /// Fixed_Gain_Range_4
            /// </summary>
            FixedGainRange4,
            /// <summary>
            /// Fixed_Gain_Range_5
            /// </summary>
            FixedGainRange5,
            /// <summary>
            /// Fixed_Gain_Range_6
            /// </summary>
            FixedGainRange6,
            /// <summary>
            /// Fixed_Gain_Range_7
            /// </summary>
            FixedGainRange7,
            /// <summary>
            /// auto_range_only_over_ranges_0_1
            /// </summary>
            auto_range_only_over_ranges_0_1,
            /// <summary>
            /// auto_range_only_over_ranges_0_2
            /// </summary>
            auto_range_only_over_ranges_0_2,
            /// <summary>
            /// auto_range_only_over_ranges_0_3
            /// </summary>
            auto_range_only_over_ranges_0_3,
            /// <summary>
            /// auto_range_only_over_ranges_0_4
            /// </summary>
            auto_range_only_over_ranges_0_4,
            /// <summary>
            /// auto_range_only_over_ranges_0_5
            /// </summary>
            auto_range_only_over_ranges_0_5,
            /// <summary>
            /// auto_range_only_over_ranges_0_6
            /// </summary>
            auto_range_only_over_ranges_0_6,
        };

        /// <summary>
        /// Eluent Type List
        /// </summary>
        private enum EluentType
        {
            /// <summary>
            /// Acid
            /// </summary>
            Acid,
            /// <summary>
            /// Base
            /// </summary>
            Base,
        };

        /// <summary>
        /// This inner class is used instead of the real module, as a helper to emulate the module
        /// when it is necessary.
        /// </summary>
        private class EdDeviceEmulator
        {
            /// <summary>
            /// The emulator starts with cell control, electrode status and cell status all on, and
            /// returns these values to getter commands until a setter changes them.
            /// </summary>
            private short m_CellControl = CommonConstants.On;
            private short m_ElectrodeStatus = CommonConstants.On;
            private short m_CellStatus = CommonConstants.On;
            private short m_PdHPower;
            private short m_Electrode;
            /// <summary>
            /// Incoming requests carry two bytes before their payload; DownloadWaveform skips them,
            /// and GetData reads its point count from this same offset.
            /// </summary>
            private static readonly int s_WaveformStartIndex = 2;
            /// <summary>
            /// Raw waveform bytes as last downloaded. UploadWaveform returns them unchanged, so an
            /// upload always mirrors the most recent download.
            /// </summary>
            private byte[] m_WaveformBuffer;
            private EDData[] m_DataBuffer;
            /// <summary>
            /// Count computed by GetDataPointsReady on each call; it only holds the value most
            /// recently reported.
            /// </summary>
            private short m_DataPointsReady;
            /// <summary>
            /// Points per second taken from the current waveform; GetDataPointsReady turns it into
            /// a time per point.
            /// </summary>
            private float m_DataCollectionRate;
            /// <summary>
            /// Baseline for the points-ready calculation; both GetDataPointsReady and FlushBuffer
            /// reset it to the current time.
            /// </summary>
            private DateTime m_LastGetDataPointsTime = DateTime.Now;
            /// <summary>
            /// The emulated pH never changes: it stays at the lower limit constant for every GetPh
            /// request.
            /// </summary>
            private float m_Ph = (float)EDConstants.EDIntAmpPhLowerLimit;
            /// <summary>
            /// Holds the last value written by SetRunningWaveformNumber; nothing else in the
            /// emulator reads it.
            /// </summary>
            private short m_RunningWaveformNumber = Waveform.RunningWaveformNumber;
            /// <summary>
            /// Device reference used only to reach its DemoReader when emulated data should come
            /// from a recorded demo file.
            /// </summary>
            private DetectorBase m_Device;

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="device"></param>
            public EdDeviceEmulator(DetectorBase device)
            {
                // Seeds the waveform buffer and rate from the default waveform for the default
                // mode and DC voltage, so UploadWaveform and GetDataCollectionRate have an answer
                // before anything is downloaded.
                m_Device = device;
                Waveform waveform = GetDefaultWaveform(EDDevice.s_DefaultMode, EDDevice.s_DefaultDCVoltage);
                m_DataCollectionRate = (float)waveform.DataCollectionRate;
                m_WaveformBuffer = waveform.ToBytes();
            }

            /// <summary>
            /// Download Waveform
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] DownloadWaveform(byte[] data)
            {
                // Everything after the two leading bytes is the waveform payload. A request
                // shorter than two bytes makes the length negative, and the array allocation
                // throws.
                m_WaveformBuffer = new byte[data.Length - s_WaveformStartIndex];
                Array.Copy(data, s_WaveformStartIndex, m_WaveformBuffer, 0, m_WaveformBuffer.Length);

                Waveform waveform = new Waveform();
                // The bytes are parsed only to refresh the data collection rate, so later
                // GetDataPointsReady calls pace data at the newly downloaded waveform's rate.
                waveform.FromBytes(m_WaveformBuffer);
                m_DataCollectionRate = (float)waveform.DataCollectionRate;
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            /// <summary>
            /// Get Waveform
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] UploadWaveform(byte[] data)
            {
                // Returns the stored bytes exactly as last downloaded or seeded by the
                // constructor.
                return CommunicationHelper.DefaultGetResponse(data, m_WaveformBuffer);
            }

            /// <summary>
            /// Set Waveform dataCollectionRate property
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetDataCollectionRate(byte[] data)
            {
                // Reports the rate from the last downloaded waveform, or from the default waveform
                // if nothing has been downloaded yet.
                return CommunicationHelper.DefaultGetResponse(data, m_DataCollectionRate);
            }

            /// <summary>
            /// get cellOn
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetCellControl(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CellControl);
            }

            /// <summary>
            /// Set cellOn
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] SetCellControl(byte[] data)
            {
                // Stores the requested value in m_CellControl by reference, and later
                // GetCellControl calls return it.
                return CommunicationHelper.DefaultSetResponse(data, ref m_CellControl);
            }

            /// <summary>
            /// get cell status, (for dummy cell)
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetCellStatus(byte[] data)
            {
                // Nothing in the emulator changes the cell status, so it always reports the
                // initial on value.
                return CommunicationHelper.DefaultGetResponse(data, m_CellStatus);
            }

            /// <summary>
            /// get electrode state
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetElectrode(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Electrode);
            }

            /// <summary>
            /// set electrode type
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] SetElectrode(byte[] data)
            {
                // Stores the electrode type; GetElectrode returns it, starting from the field's
                // default of zero.
                return CommunicationHelper.DefaultSetResponse(data, ref m_Electrode);
            }

            /// <summary>
            /// get electrode status
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetElectrodeStatus(byte[] data)
            {
                // Always reports the initial on value, because the emulator never changes it.
                return CommunicationHelper.DefaultGetResponse(data, m_ElectrodeStatus);
            }

            /// <summary>
            /// get power in pdh electrode
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetPdHPower(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_PdHPower);
            }

            /// <summary>
            /// set power in pdh electrode
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] SetPdHPower(byte[] data)
            {
                // Stores the PdH power state; it starts at the field's default of zero until a
                // setter writes it.
                return CommunicationHelper.DefaultSetResponse(data, ref m_PdHPower);
            }

            /// <summary>
            /// get current Ph value
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetPh(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_Ph);
            }

            /// <summary>
            /// get data
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetData(byte[] data)
            {
                // Point count requested by the device's GetData, which sends it as a UInt16 right
                // after the two leading bytes.
                int points = BitConverter.ToInt16(data, 2);
                if (m_Device.DemoReader == null)
                {
                    // Without a demo file, synthesizes a V-shaped series: average current |n -
                    // points/2| * 100000, offset 400000, conversion factor 1. For points = 4 the
                    // averages are 200000, 100000, 0, 100000.
                    m_DataBuffer = Enumerable.Range(0, points).Select(n => new EDData(Math.Abs(n - (points / 2))*100000f, 400000f, 1f)).ToArray();
                }
                else
                {
                    // Reads exactly the number of bytes the requested points occupy from the demo
                    // file recorded by SaveDemoData.
                    byte[] bytes = new byte[EDData.Size*points];
                    int readCount = m_Device.DemoReader.Read(bytes, 0, bytes.Count());
                    // When the file ends before the buffer is full, it rewinds to the start and
                    // reads the rest, so demo data plays in a loop. Only one rewind is attempted
                    // per request.
                    if (readCount != bytes.Count())
                    {
                        int restCount = bytes.Count() - readCount;
                        m_Device.DemoReader.BaseStream.Seek(0, SeekOrigin.Begin);
                        m_Device.DemoReader.Read(bytes, readCount, restCount);
                    }
                    // Rebuilds the points from the raw bytes. The response below turns this array
                    // back into bytes through the converter that the EDDevice constructor
                    // registers.
                    m_DataBuffer = EDData.FromBytes(bytes);
                }
                // The response carries the whole array of points for the device's GetData callback
                // to decode.
                return CommunicationHelper.DefaultGetResponse(data, m_DataBuffer);            
            }
            
            /// <summary>
            /// get ready points count
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] GetDataPointsReady(byte[] data)
            {
                // Converts the rate in points per second into milliseconds per point. For example,
                // 5 points/s gives 200 ms per point.
                double millisecondsPerPoint = 1000d/m_DataCollectionRate;
                
                // Elapsed time divided by the time per point, rounded: at 200 ms per point, 1030
                // ms since the last call reports 5 points. Only time since the previous call
                // counts.
                m_DataPointsReady = (short) Math.Round((DateTime.Now - m_LastGetDataPointsTime).TotalMilliseconds / millisecondsPerPoint);
                // Resetting the baseline here means each call reports only the points that
                // accumulated since the previous call.
                m_LastGetDataPointsTime = DateTime.Now;
                return CommunicationHelper.DefaultGetResponse(data, m_DataPointsReady);
            }

            /// <summary>
            /// flush data buffer command
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] FlushBuffer(byte[] data)
            {
                // Flushing restarts the elapsed-time baseline, so points that accumulated before
                // the flush are never reported as ready.
                m_LastGetDataPointsTime = DateTime.Now;
                return CommunicationHelper.DefaultCommandResponse(data);
            }
            
            /// <summary>
            /// set runningWaveformNumber
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public byte[] SetRunningWaveformNumber(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_RunningWaveformNumber);
            }
        }
        #endregion

        #region members

        /// <summary>
        /// data buffer
        /// </summary>
        private EDData[] m_DataBuffer;

        /// <summary>
        /// IIntProperty for DetectorName.ElectrodeStatus
        /// </summary>
        private IIntProperty m_ElectrodeStatusProperty;

        /// <summary>
        /// IIntProperty for DetectorType.PdHElectrodePower
        /// </summary>
        private IIntProperty m_PdHElectrodePowerProperty;

        /// <summary>
        /// FPh structure to update pH property
        /// </summary>
        private IStruct m_PhStruct;

        /// <summary>
        /// IDoubleProperty for DetectorType.pH
        /// </summary>
        private IDoubleProperty m_PhValue;

        /// <summary>
        /// IDoubleProperty for DetectorType.pH.UpperLimit
        /// </summary>
        private IDoubleProperty m_PhUpperLimit;

        /// <summary>
        /// IDoubleProperty for DetectorType.pH.LowerLimit
        /// </summary>
        private IDoubleProperty m_PhLowerLimit;

        /// <summary>
        /// IStringProperty for WaveformName
        /// </summary>
        private IStringProperty m_WaveformName;

        /// <summary>
        /// IStringProperty for WaveformDescription
        /// </summary>
        private IStringProperty m_WaveformDescription;

        /// <summary>
        /// IDoubleParameter for WaveformStep.Time
        /// </summary>
        private IDoubleParameter m_StepTime;

        /// <summary>
        /// IDoubleParameter for WaveformStep.Potential
        /// </summary>
        private IDoubleParameter m_Potential;

        /// <summary>
        /// emulator
        /// </summary>
        private EdDeviceEmulator m_Emulator;

        /// <summary>
        /// Flow required message must be shown 
        /// for the first EnableCell while AcqOn
        /// </summary>
        private bool m_DoFlowRequiredMessage;

        #endregion

        /// <summary>
        /// Mode used by the emulator's constructor, by ModeProperty's first value, and by DCMode
        /// and IntAmpMode before ModeProperty exists.
        /// </summary>
        private static readonly EDConstants.EdMode s_DefaultMode = EDConstants.EdMode.IntAmp;
        /// <summary>
        /// DC voltage for the emulator's default waveform and the initial value of the DcVoltage
        /// property.
        /// </summary>
        private static readonly double s_DefaultDCVoltage = 0;
        /// <summary>
        /// Compared in PreflightCellControl against retention times measured in hundredths of a
        /// second.
        /// </summary>
        private static readonly int s_CellOffDelay = 1200; // 12 seconds in cs (hundredth seconds)

        /// <summary>
        /// channels
        /// </summary>
        protected override IDictionary<ConfigNode, DetectorChannel> AllChannels
        {
            // The full set of channels that CreateChannels builds; SetChannelsData selects the
            // subset for the current mode into Channels.
            get { return m_EDChannels; }
        }

        /// <summary>
        /// PreflightData
        /// </summary>
        private Preflight PreflightData
        {
            // Replaced by a new Preflight object in OnPreflightBegin; every preflight handler
            // below dereferences it and so depends on that call coming first.
            get;
            set;
        }

        /// <summary>
        /// EDCalibration
        /// </summary>
        private EDCalibration EDCalibration
        {
            // Created in Create; PreflightAcqOn reads its pH calibration failure flags.
            get;
            set;
        }

        ///<summary>
        /// PhMin
        /// </summary>
        public float PhMinimum
        {
            // Must be set before Create: CreateEDSymbols uses it as the lower bound of the pH type
            // and the initial lower limit.
            get;
            set;
        }

        /// <summary>
        /// PhMax
        /// </summary>
        public float PhMaximum
        {
            // Must be set before Create: CreateEDSymbols uses it as the upper bound of the pH type
            // and the initial upper limit.
            get;
            set;
        }

        /// <summary>
        /// commands
        /// </summary>
        public IDictionary<EDCommandType, FirmwareCommandData> CommandsData
        {
            // Must be set before Create. Most entries are optional and only switch symbols on, but
            // DataPointsReady, FlushBuffer and RunningWaveformNumber are indexed without a check,
            // so a missing key throws KeyNotFoundException.
            get;
            set;
        }

        /// <summary>
        /// is DC amp mode
        /// </summary>
        private bool DCMode
        {
            get
            {
                // Falls back to the static default while ModeProperty does not exist yet. If
                // ModeProperty exists but holds no value, the lifted comparison gives false, so
                // DCMode and IntAmpMode are then both false.
                return ModeProperty != null
                    ? ModeProperty.Value == (short)EDConstants.EdMode.DCAmp
                    : s_DefaultMode == EDConstants.EdMode.DCAmp;
            }
        }

        /// <summary>
        /// is int amp mode
        /// </summary>
        private bool IntAmpMode
        {
            get
            {
                // Same fallback as DCMode. The two can be false together when ModeProperty has no
                // value.
                return ModeProperty != null
                    ? ModeProperty.Value == (short)EDConstants.EdMode.IntAmp
                    : s_DefaultMode == EDConstants.EdMode.IntAmp;
            }
        }

        /// <summary>
        /// cell Control
        /// </summary>
        private IIntProperty CellControlProperty { get; set; }

        /// <summary>
        /// Property access for CellControl.
        /// </summary>
        public short CellControl
        {
            get
            {
                // Reads the user-facing cell control. It throws if the CellControl command was not
                // configured, because the property is then never created, or if the property has
                // no value.
                return (short)(CellControlProperty.Value.Value);
            }
            set
            {
                // Only updates the symbol; sending the value to the module goes through
                // OnSetProperty and the service property's setter.
                CellControlProperty.Update(value);
            }
        }

        /// <summary>
        /// IIntProperty for DetectorNameCellControl
        /// </summary>
        private IIntProperty CellControlServiceProperty { get; set; }

        /// <summary>
        /// IIntProperty for DetectorNameCellStatus
        /// </summary>
        private IIntProperty CellStatusProperty { get; set; }

        /// <summary>
        /// Property access for CellStatus.
        /// (for dummy cell)
        /// </summary>
        public short CellStatus
        {
            get
            {
                // Valid only when the CellStatus command was configured; the property is read-only
                // and refreshed through status polling.
                return (short)(CellStatusProperty.Value.Value);
            }
            set
            {
                CellStatusProperty.Update(value);
            }
        }

        /// <summary>
        /// IIntProperty for DetectorNameElectrode
        /// </summary>
        private IIntProperty ElectrodeProperty { get; set; }

        /// <summary>
        /// Property access for Electrode.
        /// </summary>
        public short Electrode
        {
            get
            {
                // Valid only when the Electrode command was configured; the Nullable is unwrapped
                // without a check.
                return (short)(ElectrodeProperty.Value.Value);
            }
            set
            {
                ElectrodeProperty.Update(value);
            }
        }

        /// <summary>
        /// Property access for ElectrodeStatus.
        /// </summary>
        public short ElectrodeStatus
        {
            get
            {
                // Valid only when the ElectrodeStatus command was configured.
                return (short)(m_ElectrodeStatusProperty.Value.Value);
            }
            set
            {
                m_ElectrodeStatusProperty.Update(value);
            }
        }

        /// <summary>
        /// Property access for PdHElectrodePower.
        /// </summary>
        public short PdHElectrodePower
        {
            get
            {
                // Valid only when the PdHElectrodePower command was configured.
                return (short)(m_PdHElectrodePowerProperty.Value.Value);
            }
            set
            {
                m_PdHElectrodePowerProperty.Update(value);
            }
        }

        /// <summary>
        /// IDoubleProperty for DetectorNameSignalValue
        /// </summary>
        private IDoubleProperty SignalValueProperty { get; set; }

        /// <summary>
        /// IDoubleProperty for DetectorNameTotalSignalValue
        /// </summary>
        private IDoubleProperty TotalSignalValueProperty { get; set; }

        /// <summary>
        /// IIntProperty for DetectorNameMode
        /// </summary>
        private IIntProperty ModeProperty { get; set; }

        /// <summary>
        /// IIntProperty for DetectorNameEluentType
        /// </summary>
        private IIntProperty EluentTypeProperty { get; set; }

        /// <summary>
        /// IDoubleProperty for DetectorNameConcentration
        /// </summary>
        private IDoubleProperty ConcentrationProperty { get; set; }

        /// <summary>
        /// IDoubleProperty for DetectorNameDetectorTemperature
        /// </summary>
        private IDoubleProperty DetTemperatureProperty { get; set; }

        /// <summary>
        /// IDoubleProperty for DetectorNameDCVoltage
        /// </summary>
        private IDoubleProperty DcVoltage { get; set; }

        /// <summary>
        /// ICommand for ED Waveform
        /// </summary>
        private ICommand WaveformCommand { get; set; }

        /// <summary>
        /// WaveformStepSetList hold info in waaveform bytes
        /// </summary>
        private List<WaveformStep> m_WaveformStepsList = new List<WaveformStep>();

        
        /// <summary>
        /// active channels
        /// </summary>
        protected IDictionary<ConfigNode, DetectorChannel> m_EDChannels = new Dictionary<ConfigNode, DetectorChannel>();

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="ddk">IDDK object of the device</param>
        /// <param name="communicationProvider">communicationProvider of the device</param>
        /// <param name="symbolGroups">symbolGroups of the device</param>
        /// <param name="configManager">configManager of the device</param>
        /// <param name="channelNodes">channelNodes of the device</param>
        /// <param name="modelNo">model number</param>
        public EDDevice(IDDK ddk,
            ICommunicationProvider communicationProvider,
            List<ISymbolGroup> symbolGroups,
            ConfigManager configManager,
            IList<ConfigNode> channelNodes,
            string modelNo)
            : base(ddk, communicationProvider, symbolGroups, configManager, channelNodes, modelNo)
        {
            // Registers byte converters for data points and waveform steps. The emulator's GetData
            // response and the device's GetData decoding via TryConvertToValue both depend on
            // these being in place.
            ByteConverterHelper.SetCustomConverter(EDData.ToBytes, EDData.FromBytes);
            ByteConverterHelper.SetCustomConverter(WaveformStep.ToBytes, WaveformStep.FromBytes);
            // The emulator exists from construction, but its handlers are attached to firmware
            // commands only later, in CreateEDSymbols.
            m_Emulator = new EdDeviceEmulator(this);
        }

        /// <summary>
        /// Creates specific Symbols for the device and its channel children.
        /// </summary>
        /// <param name="name">name of the device</param>
        /// <param name="createAnalogOut">flag to create analog out</param>
        /// <param name="analogOutParams">analogOutParams</param>
        /// <param name="calCommandsData">calCommandsData</param>
        /// <param name="detectorParams">detectorParams</param>
        /// <returns>device device</returns>
        public IDevice Create(string name,
            bool createAnalogOut,
            AnalogOutParams analogOutParams,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> calCommandsData,
            DetectorParams detectorParams)
        {
            // Create must run once after construction. Every later step adds symbols to this
            // Device, so it must be created first.
            Device = DDK.CreateDevice(name, CommonResources.GetResource<string>(ResourcesType.HelpId,CommonResourceId.EDDevice));

            // Builds the channels and adds them to SymbolGroups, making them available before
            // SetChannelsData later picks the active ones.
            CreateEDChannels(DDK);

            // Analog output is optional; SetAnalogOutSource and SetChannelsData check for null
            // before using it.
            if (createAnalogOut)
            {
                AnalogOut = new AnalogOut(DDK, Device, CommunicationProvider, analogOutParams);
                SymbolGroups.Add(AnalogOut);
            }

            // Calibration symbols are a separate group that uses the calibration command table
            // passed in, not CommandsData.
            EDCalibration = new EDCalibration(DDK, CommunicationProvider, Device, calCommandsData);
            SymbolGroups.Add(EDCalibration);

            // create common device symbols
            CreateCommonSymbols(DetectorBaseCommandsData, detectorParams, false);

            // creare emulator symbols
            CreateEDSymbols();

            // Returns the device that now carries all symbols created above.
            return Device;
        }

        /// <summary>
        /// Create non-interface required device and channel symbols
        /// for EDDevice module.
        /// </summary>
        private void CreateEDSymbols()
        {
            // Mode is an integer bounded by the two named modes. ModeProperty.Value - 1 becomes
            // the waveform's mode and the analog-out source index, and UploadWaveform reverses
            // this with Mode + 1.
            ITypeInt mode = DDK.CreateInt((int)EDConstants.EdMode.IntAmp,(int)EDConstants.EdMode.DCAmp);
            mode.AddNamedValue(EDConstants.EdMode.IntAmp.ToString(), (int)EDConstants.EdMode.IntAmp);
            mode.AddNamedValue(EDConstants.EdMode.DCAmp.ToString(), (int)EDConstants.EdMode.DCAmp);
            // OnSetModeProperty handles real changes by switching channels and downloading a
            // waveform, while PreflightMode records the mode for procedure checks.
            ModeProperty = Device.CreateProperty(CommonStringId.Mode.ToString(), HelpId.Mode, mode);
            ModeProperty.Writeable = true;
            ModeProperty.AuditLevel = AuditLevel.Service;
            // Set directly through Update, which writes the value without going through
            // OnSetModeProperty.
            ModeProperty.Update((int)s_DefaultMode);
            ModeProperty.OnSetProperty += OnSetModeProperty;
            ModeProperty.OnPreflightSetProperty += PreflightMode;

            // Eluent type, concentration and detector temperature below are kept only as local
            // values through SimplyUpdateProperty; none of them is mapped to a firmware command.
            ITypeInt type = DDK.CreateInt((int)EluentType.Acid, (int)EluentType.Base);
            type.AddNamedValue(EluentType.Acid.ToString(), (int)EluentType.Acid);
            type.AddNamedValue(EluentType.Base.ToString(), (int)EluentType.Base);
            EluentTypeProperty = Device.CreateProperty(EDConstants.EluentType, HelpId.EluentType, type);
            EluentTypeProperty.OnSetProperty += ((args) => { DriverHelper.SimplyUpdateProperty(args); });
            EluentTypeProperty.AuditLevel = AuditLevel.Qualification;
            EluentTypeProperty.Update((int)EluentType.Acid);

            // Concentration ranges from 1 to 1000 with one decimal digit and starts at 1.0.
            ITypeDouble conc = DDK.CreateDouble(1.0, 1000, 1);
            conc.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Sqrt_H);
            ConcentrationProperty = Device.CreateProperty(EDConstants.Concentration, HelpId.Concentration, conc);
            ConcentrationProperty.Writeable = true;
            ConcentrationProperty.AuditLevel = AuditLevel.Qualification;
            ConcentrationProperty.Update(1.0);
            ConcentrationProperty.OnSetProperty += ((args) => { DriverHelper.SimplyUpdateProperty(args); });

            // Temperature ranges from 10 to 40 with one decimal digit and starts at 15.0.
            ITypeDouble temp = DDK.CreateDouble(10.0, 40.0, 1);
            temp.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.K);
            DetTemperatureProperty = Device.CreateProperty(EDConstants.DetTemperature, HelpId.DetTemperature, temp);
            DetTemperatureProperty.Writeable = true;
            DetTemperatureProperty.AuditLevel = AuditLevel.Qualification;            
            DetTemperatureProperty.Update(15.0);
            DetTemperatureProperty.OnSetProperty += ((args) => { DriverHelper.SimplyUpdateProperty(args); });

            // Two symbols share one firmware command. The user-facing property offers Off, On and
            // Dummy_Cell_On, while the service property offers the full option list, including
            // fixed gain and auto-range values.
            if (CommandsData.ContainsKey(EDCommandType.CellControl))
            {
                CellControlProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, DetectorConstants.CellControl, HelpId.CellControl, typeof(CellControlPartialOption));
                CellControlProperty.Writeable = true;
                CellControlProperty.AuditLevel = AuditLevel.Daily;
                CellControlProperty.Update((int)CellControlPartialOption.On);
                // The user property has no SymbolsData entry; OnSetProperty detects it by
                // reference and forwards its value through the service property's setter.
                CellControlProperty.OnSetProperty += OnSetProperty;
                CellControlProperty.OnPreflightSetProperty += PreflightCellControl;

                CellControlServiceProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, DetectorConstants.CellControlService, HelpId.CellControl, typeof(CellControlOption));
                CellControlServiceProperty.Writeable = true;
                CellControlServiceProperty.AuditLevel = AuditLevel.Debug;
                // Both properties start On. Status polling later overwrites them with the value
                // read back from the module.
                CellControlServiceProperty.Update((int)CellControlPartialOption.On);
                CellControlServiceProperty.OnSetProperty += OnSetProperty;
                CellControlServiceProperty.OnPreflightSetProperty += PreflightCellControl;
                
                // Only the service property is mapped to the command, and the emulator is attached
                // for both get and set.
                SymbolsData[CellControlServiceProperty] = CommandsData[EDCommandType.CellControl];
                EmulatorHelper.Add(SymbolsData[CellControlServiceProperty], m_Emulator.GetCellControl, m_Emulator.SetCellControl);
            }

            if (CommandsData.ContainsKey(EDCommandType.CellStatus))
            {
                // Read-only connection status. Only the getter is emulated, and
                // PreflightCellControl blocks Off and On when this reads off.
                CellStatusProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, DetectorConstants.CellStatus, HelpId.CellStatus, typeof(CommonConstants.ConnectionStatus));
                CellStatusProperty.AuditLevel = AuditLevel.Daily;
                CellStatusProperty.Update((int)CommonConstants.ConnectionStatus.Connected);
                SymbolsData[CellStatusProperty] = CommandsData[EDCommandType.CellStatus];
                EmulatorHelper.Add(SymbolsData[CellStatusProperty].Getter, m_Emulator.GetCellStatus);
            }

            if (CommandsData.ContainsKey(EDCommandType.Electrode))
            {
                // Electrode type starts at InlineAuxiliary. Choosing the PdH electrode makes
                // OnSetProperty also switch PdH power on.
                ElectrodeProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, EDConstants.Electrode, HelpId.Electrode, typeof(EDConstants.ElectrodeOption));
                ElectrodeProperty.Writeable = true;
                ElectrodeProperty.AuditLevel = AuditLevel.Daily;
                ElectrodeProperty.Update((int)EDConstants.ElectrodeOption.InlineAuxiliary);
                ElectrodeProperty.OnPreflightSetProperty += PreflightElectrode;
                ElectrodeProperty.OnSetProperty += OnSetProperty;
                SymbolsData[ElectrodeProperty] = CommandsData[EDCommandType.Electrode];
                EmulatorHelper.Add(SymbolsData[ElectrodeProperty], m_Emulator.GetElectrode, m_Emulator.SetElectrode);
            }

            // Main and total signal values share one numeric type. ProcessData updates both only
            // after the last read batch.
            ITypeDouble signalValueType = DDK.CreateDouble(EDConstants.EDSignalMin, EDConstants.EDSignalMax, EDConstants.EDSignalDigits);
            SignalValueProperty = Device.CreateProperty(EDConstants.SignalValue, HelpId.IntegratedDataReading, signalValueType);
            SignalValueProperty.AuditLevel = AuditLevel.Daily;
            TotalSignalValueProperty = Device.CreateProperty(EDConstants.TotalSignalValue, HelpId.TotalIntegratedDataReading, signalValueType);
            TotalSignalValueProperty.AuditLevel = AuditLevel.Daily;

            if (CommandsData.ContainsKey(EDCommandType.ElectrodeStatus))
            {
                // Read-only connection status of the electrode, filled by status polling.
                m_ElectrodeStatusProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, EDConstants.ElectrodeStatus, HelpId.ElectrodeStatus, typeof(CommonConstants.ConnectionStatus));
                m_ElectrodeStatusProperty.AuditLevel = AuditLevel.Qualification;
                m_ElectrodeStatusProperty.Update((int)CommonConstants.ConnectionStatus.Connected);
                SymbolsData[m_ElectrodeStatusProperty] = CommandsData[EDCommandType.ElectrodeStatus];
                EmulatorHelper.Add(SymbolsData[m_ElectrodeStatusProperty].Getter, m_Emulator.GetElectrodeStatus);
            }

            if (CommandsData.ContainsKey(EDCommandType.PdHElectrodePower))
            {
                // PdH power starts Off. Setting it goes through OnSetProperty, which can also
                // switch the cell, and PreflightPdHElectrodePower requires the PdH electrode.
                m_PdHElectrodePowerProperty = DriverHelper.CreateNamedValueIntProperty(DDK, Device, EDConstants.PdHElectrodePower, HelpId.PdHElectrodePower, typeof(CommonConstants.OffOnState));
                m_PdHElectrodePowerProperty.Writeable = true;
                m_PdHElectrodePowerProperty.AuditLevel = AuditLevel.Daily;
                m_PdHElectrodePowerProperty.Update((int)CommonConstants.OffOnState.Off);
                m_PdHElectrodePowerProperty.OnSetProperty += OnSetProperty;
                m_PdHElectrodePowerProperty.OnPreflightSetProperty += PreflightPdHElectrodePower;
                SymbolsData[m_PdHElectrodePowerProperty] = CommandsData[EDCommandType.PdHElectrodePower];
                EmulatorHelper.Add(SymbolsData[m_PdHElectrodePowerProperty], m_Emulator.GetPdHPower, m_Emulator.SetPdHPower);
            }

            if (CommandsData.ContainsKey(EDCommandType.PhProperty))
            {
                // The pH value and both limits share one type bounded by PhMinimum and PhMaximum
                // with two decimal digits.
                ITypeDouble phType = DDK.CreateDouble((double)PhMinimum, (double)PhMaximum, 2);
                m_PhStruct = Device.CreateStruct(EDConstants.pH, HelpId.pH);

                // The Value member is the struct's default get and set target, and is the only pH
                // member mapped to a firmware getter.
                m_PhValue = m_PhStruct.CreateStandardProperty(StandardPropertyID.Value, phType);
                m_PhValue.HelpText = HelpId.PhValue;
                m_PhValue.AuditLevel = AuditLevel.Daily;
                m_PhValue.Update(0.0);
                m_PhStruct.DefaultGetProperty = m_PhValue;
                m_PhStruct.DefaultSetProperty = m_PhValue;
                SymbolsData[m_PhValue] = CommandsData[EDCommandType.PhProperty];
                EmulatorHelper.Add(SymbolsData[m_PhValue].Getter, m_Emulator.GetPh);

                // The limits are never sent to the module. They are stored locally and copied into
                // PreflightData, where PreflightAcqOn compares the live pH against them.
                m_PhUpperLimit = m_PhStruct.CreateStandardProperty(StandardPropertyID.UpperLimit, phType);
                m_PhUpperLimit.Update((double) PhMaximum);
                m_PhUpperLimit.Writeable = true;
                m_PhUpperLimit.HelpText = HelpId.PhLimit;
                m_PhUpperLimit.OnSetProperty += ((args) => { DriverHelper.SimplyUpdateProperty(args); });
                m_PhUpperLimit.OnPreflightSetProperty += PhPreflightUpperLimit;

                m_PhLowerLimit = m_PhStruct.CreateStandardProperty(StandardPropertyID.LowerLimit, phType);
                m_PhLowerLimit.Update((double)PhMinimum);
                m_PhLowerLimit.Writeable = true;
                m_PhLowerLimit.HelpText = HelpId.PhLimit;
                m_PhLowerLimit.OnSetProperty += ((args) => { DriverHelper.SimplyUpdateProperty(args); });
                m_PhLowerLimit.OnPreflightSetProperty += PhPreflightLowerLimit;
            }

            if (CommandsData.ContainsKey(EDCommandType.Waveform))
            {
                // The name (up to 64 characters) and description (up to 128) are stored locally by
                // OnSetStringProperty and packed into the Waveform that OnWaveformCommand
                // downloads.
                m_WaveformName = Device.CreateProperty(EDConstants.WaveformName, HelpId.WavewformName, DDK.CreateString(64));
                m_WaveformName.AuditLevel = AuditLevel.Daily;
                m_WaveformName.Writeable = true;
                m_WaveformName.OnSetProperty += OnSetStringProperty;

                m_WaveformDescription = Device.CreateProperty(EDConstants.WaveformDescription, HelpId.WaveformDescription, DDK.CreateString(128));
                m_WaveformDescription.AuditLevel = AuditLevel.Daily;
                m_WaveformDescription.Writeable = true;
                m_WaveformDescription.OnSetProperty += OnSetStringProperty;

                // Each call of this command adds one waveform step. OnWaveformCommand collects the
                // steps, and OnPreflightWaveformCmd checks them in the same order.
                WaveformCommand = Device.CreateCommand(EDConstants.Waveform, HelpId.Waveform);
                WaveformCommand.AuditLevel = AuditLevel.Daily;
                WaveformCommand.OnCommand += OnCommand;
                WaveformCommand.OnPreflightCommand += OnPreflightWaveformCmd;

                // Step time in seconds from 0 to 2 with two decimal digits. Both handlers scale it
                // by MilliFactor into the integer step time.
                ITypeDouble timeType = DDK.CreateDouble(0.0, 2.0, 2);
                timeType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.s);
                m_StepTime = WaveformCommand.AddParameter(EDConstants.Time, HelpId.Time, timeType);
                m_StepTime.Required = true;

                // Step potential in volts; it is scaled by MilliFactor and stored as a short.
                ITypeDouble potentialType = DDK.CreateDouble(-2.04, 2.04, 2);
                potentialType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Volt);
                m_Potential = WaveformCommand.AddParameter(EDConstants.Potential, HelpId.Potential, potentialType);
                m_Potential.Required = true;

                // These four flags are optional. LastStep defaults to off, while the other three
                // inherit the previous step's setting when omitted.
                ITypeInt onOffType = DriverHelper.CreateNamedValueIntType(DDK, typeof(CommonConstants.OffOnState));
                WaveformCommand.AddParameter(EDConstants.LastStep, HelpId.LastStep, onOffType);
                WaveformCommand.AddParameter(EDConstants.Ramp, HelpId.Ramp, onOffType);
                WaveformCommand.AddParameter(EDConstants.GainRegion, HelpId.GainRegion, onOffType);
                WaveformCommand.AddParameter(EDConstants.Integration, HelpId.Integration, onOffType);

                SymbolsData[WaveformCommand] = CommandsData[EDCommandType.Waveform];
                // The getter and setter of the waveform command map to the emulator's upload and
                // download. DownloadWaveform and UploadWaveform use the same command pair.
                EmulatorHelper.Add(SymbolsData[WaveformCommand], m_Emulator.UploadWaveform, m_Emulator.DownloadWaveform);
            }

            if (CommandsData.ContainsKey(EDCommandType.DCVoltage))
            {
                // DC voltage ranges from -2.048 to 2.047 V. DownloadWaveform(null) reads it
                // without a null check and SetDataFromWaveform writes it, so waveform handling
                // assumes this command exists.
                ITypeDouble voltageType = DDK.CreateDouble(-2.048, 2.047, 3);
                voltageType.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Volt);
                DcVoltage = Device.CreateProperty(EDConstants.DcVoltage, HelpId.DcVoltage, voltageType);
                DcVoltage.Writeable = true;
                DcVoltage.AuditLevel = AuditLevel.Service;
                DcVoltage.Update(s_DefaultDCVoltage);
                // A new voltage only takes effect once OnSetDcVoltageProperty downloads a new
                // default waveform.
                DcVoltage.OnSetProperty += OnSetDcVoltageProperty;
                DcVoltage.OnPreflightSetProperty += PreflightDcVoltage;                
            }

            // create emulator remote emulator symbols
            EmulatorHelper.Add(CommandsData[EDCommandType.DataPointsReady].Getter, m_Emulator.GetDataPointsReady);
            // Registered under the same raw pair of command values that GetData uses for its
            // request, so the emulator receives the data reads.
            EmulatorHelper.Add((byte)2, (ushort)1, m_Emulator.GetData);
            // Emulated flush resets the emulator's time baseline; the device sends it from
            // DoTasksBeforeAcquisition.
            EmulatorHelper.Add(CommandsData[EDCommandType.FlushBuffer].Setter, m_Emulator.FlushBuffer);
            // The emulated rate comes from the last downloaded waveform, not from the rate
            // property that the driver sets.
            EmulatorHelper.Add(DetectorBaseCommandsData[DetectorCommandType.DataCollectionRate].Getter, m_Emulator.GetDataCollectionRate);
            EmulatorHelper.Add(CommandsData[EDCommandType.RunningWaveformNumber].Setter, m_Emulator.SetRunningWaveformNumber);
            // Hooks for the end of a batch preflight and for preflight synchronisation.
            // OnPreflightSync checks whether the cell may be enabled without pump flow.
            Device.OnBatchPreflightEnd += OnBatchPreflightEnd;
            Device.OnPreflightSync += OnPreflightSync;
        }

        /// <summary>
        /// Create ED channels which holds its symbols.
        /// </summary>
        /// <param name="ddk">IDDK</param>
        private void CreateEDChannels(IDDK ddk)
        {
            // After CreateChannels fills AllChannels, every channel that is also a symbol group is
            // added so it takes part in symbol handling.
            CreateChannels();
            SymbolGroups.AddRange(AllChannels.Values.OfType<ISymbolGroup>());
        }

        /// <summary>
        /// Call back for before-change-state event of EDDevice-Symbols.
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        protected override void OnSetProperty(SetPropertyEventArgs args)
        {
            try
            {
                // The user-facing cell control has no SymbolsData entry of its own, so it is
                // caught by reference and sent through the service property's setter and
                // converter. This branch does not update CellControlProperty; CreateStatusCommands
                // sets it from the read-back service value.
                if (CellControlProperty == args.Property)
                {
                    //set service.CellOn every time the user changes the symbol
                    Communication.Execute(Command.CreateOneWayCommand(
                        SymbolsData[CellControlServiceProperty].Setter,
                        args,
                        SymbolsData[CellControlServiceProperty].PropertyConverter));

                    // AND turn PdH power ON if it is turned ON and cell is on
                    if(((SetIntPropertyEventArgs) args).NewValue.Value == CommonConstants.On
                        && ElectrodeProperty.Value == (short)EDConstants.ElectrodeOption.PdH)
                    {
                        // Turning the cell On while the PdH electrode is selected also powers the
                        // PdH electrode. This reads ElectrodeProperty, so it assumes the Electrode
                        // command was configured.
                        Communication.Execute(Command.CreateOneWayCommand(
                            SymbolsData[m_PdHElectrodePowerProperty].Setter,
                            CommonConstants.On));
                    }
                }
                else if (SymbolsData.ContainsKey(args.Property))
                {

                    //info: setter is 0 for some cases -> not available so this will not send any message!
                    if (SymbolsData[args.Property].Setter != CommonConstants.NotAvailable)
                    {
                        // Send command in setting-mode
                        Communication.Execute(Command.CreateOneWayCommand(
                            SymbolsData[args.Property].Setter,
                            args,
                            SymbolsData[args.Property].PropertyConverter));

                    }

                    // AND turn PdH power ON if the PdH electrode is selected
                    if (args.Property == ElectrodeProperty &&
                        ((SetIntPropertyEventArgs)args).NewValue.Value ==(short)EDConstants.ElectrodeOption.PdH)
                    {
                        // Selecting the PdH electrode immediately sends PdH power On, in addition
                        // to sending the electrode value itself.
                        Communication.Execute(Command.CreateOneWayCommand(
                            SymbolsData[m_PdHElectrodePowerProperty].Setter,
                            CommonConstants.On));
                    }

                    // AND turn PdH Power OFF(ON) if it is turned OFF(ON) and cell on(service on)
                    if (args.Property == m_PdHElectrodePowerProperty)
                    {
                        // PdH power Off with the PdH electrode selected also sends cell control
                        // Off through the service setter; with other electrodes only the power
                        // command is sent.
                        if(((SetIntPropertyEventArgs)args).NewValue.Value == CommonConstants.Off)
                        {
                            //WORKAROUND:turn Off cell on Firmware
                            if(ElectrodeProperty.Value == (short) EDConstants.ElectrodeOption.PdH)
                            {
                                Communication.Execute(Command.CreateOneWayCommand(
                                    SymbolsData[CellControlServiceProperty].Setter,
                                    CommonConstants.Off));
                            }
                        }
                        // PdH power On with the PdH electrode selected also sends cell control On,
                        // so power and cell are switched together.
                        if(((SetIntPropertyEventArgs)args).NewValue.Value == CommonConstants.On)
                        {
                            //WORKAROUND:turn On cell on Firmware
                            if(ElectrodeProperty.Value == (short) EDConstants.ElectrodeOption.PdH)
                            {
                                Communication.Execute(Command.CreateOneWayCommand(
                                    SymbolsData[CellControlServiceProperty].Setter,
                                    CommonConstants.On));
                            }
                        }
                    }
                }
                else
                {
                    // Call base.OnSetProperty() for not EDDevice-Symbols
                    base.OnSetProperty(args);
                }
            }
            catch (CommunicationException ex)
            {
                // Communication failures are reported as audit errors and not rethrown; any other
                // exception still propagates to the caller.
                Device.AuditMessage(AuditLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// detection modle
        /// </summary>
        /// <param name="arguments">SetPropertyEventArgs</param>
        protected void OnSetModeProperty(SetPropertyEventArgs arguments)
        {
            // Nothing happens when the new value equals the current one, so setting the same mode
            // again sends no waveform.
            int? valueBefore = ModeProperty.Value;
            SetIntPropertyEventArgs args = arguments as SetIntPropertyEventArgs;
            int? valueNew = args.NewValue.Value;
            if (valueNew != valueBefore)
            {
                // ChangeMode writes the new mode before the check below, so DCMode already
                // reflects the new value.
                ChangeMode(valueNew);
                // send waveform to channel
                if (arguments.RunContext.IsManual || DCMode)
                {
                    // Sends the default waveform for the new mode when set by hand or when
                    // switching to DC mode. A procedure switching to IntAmp instead relies on its
                    // own waveform commands.
                    DownloadWaveform(null);
                }
            }
        }

        /// <summary>
        /// Change mode
        /// </summary>
        /// <param name="newMode">int?</param>
        private void ChangeMode(int? newMode)
        {
            // The mode is written first, because SetAnalogOutSource indexes by ModeProperty and
            // SetChannelsData reads DCMode.
            ModeProperty.Update(newMode);            
            SetAnalogOutSource();            
            SetChannelsData();
        }

        /// <summary>
        /// Change signal fator and current channel acording to acquisition mode
        /// </summary>
        private void SetChannelsData()
        {
            // Clears both signal nodes first, so a node stays None unless its channel exists for
            // the new mode.
            SignalNode = ConfigNode.None;
            TotalSignalNode = ConfigNode.None;
            ConfigNode signalSource = ConfigNode.None;
            ConfigNode totalSignalSource = ConfigNode.None;

            // Only ED and ED2 have channel mappings; any other detector node leaves both sources
            // at None.
            switch (DetectorNode)
            {
                case ConfigNode.ED:
                    // DC mode picks the DCAmp main and total channels, otherwise the IntAmp ones,
                    // for the first detector.
                    signalSource = DCMode ? ConfigNode.ED1DCAmpMain : ConfigNode.ED1IntAmpMain;
                    totalSignalSource = DCMode ? ConfigNode.ED1DCAmpTotal : ConfigNode.ED1IntAmpTotal;
                    break;
                case ConfigNode.ED2:
                    // Same selection for the second detector's channels.
                    signalSource = DCMode ? ConfigNode.ED2DCAmpMain : ConfigNode.ED2IntAmpMain;
                    totalSignalSource = DCMode ? ConfigNode.ED2DCAmpTotal : ConfigNode.ED2IntAmpTotal;
                    break;
                default:
                    break;
            }

            // The factor comes from configuration as an invariant-culture string, with the channel
            // default used when the entry is absent.
            float mainFactor = Convert.ToSingle(ConfigManager.GetNodeValue(
                ConfigNode.Detectors,
                DetectorNode,
                signalSource,
                ConfigNode.Factor,
                DetectorConstants.ChannelsDefault[signalSource].Factor.ToString(CultureInfo.InvariantCulture)),
                CultureInfo.InvariantCulture);
            // The float ratio goes through decimal, which keeps about seven significant digits. A
            // float 0.1 then becomes 0.1, not 0.100000001490116, before widening to double.
            SignalFactor = (double)(decimal)(mainFactor / UnitConversionFactor);

            // The total channel's factor is read the same way, with its own default.
            float totalFactor = Convert.ToSingle(ConfigManager.GetNodeValue(
                ConfigNode.Detectors,
                DetectorNode,
                totalSignalSource,
                ConfigNode.Factor,
                DetectorConstants.ChannelsDefault[totalSignalSource].Factor.ToString(CultureInfo.InvariantCulture)),
                CultureInfo.InvariantCulture);
            // Same conversion as the main factor; ProcessData multiplies total values by this for
            // the trend and the total signal property.
            TotalSignalFactor = (double)(decimal)(totalFactor / UnitConversionFactor);

            // Channels is rebuilt to contain only the main and total channels of the current mode
            // that actually exist.
            Channels.Clear();
            if (AllChannels.ContainsKey(signalSource))
            {
                Channels[signalSource] = AllChannels[signalSource];
                // SignalNode is set only when the channel exists, so ProcessData skips the main
                // signal arrays for a missing channel.
                SignalNode = signalSource;
            }
            if (AllChannels.ContainsKey(totalSignalSource))
            {
                Channels[totalSignalSource] = AllChannels[totalSignalSource];
                TotalSignalNode = totalSignalSource;
            }
            // FirstChannel is null when neither channel exists, and later raw-data logging
            // dereferences it.
            FirstChannel = (Channels.Count > 0) ? Channels.Values.First() : null;
            // Clears data arrays keyed by the previous mode's nodes; ProcessData recreates them
            // for the new nodes.
            DataPoints.Clear();

            // The trend unit is empty when there is no total source, otherwise it comes from the
            // total channel's configuration or default.
            TrendUnit = (totalSignalSource == ConfigNode.None) ? string.Empty :
                ConfigManager.GetNodeValue(ConfigNode.Detectors,
                DetectorNode,
                totalSignalSource,
                ConfigNode.Unit,
                DetectorConstants.ChannelsDefault[totalSignalSource].Unit);
            if (AnalogOut != null)
            {
                // The analog output gets the main factor before division by UnitConversionFactor,
                // and rounded through decimal like the signal factors.
                AnalogOut.RangeFactor = (double)(decimal)mainFactor;
            }
        }

        /// <summary>
        /// Call back for before-change-state event of DCVoltage Symbols.
        /// In case of command over test driver-panel - command is supported,
        /// in case of a value set by the user - set value is supported.
        /// </summary>
        /// <param name="arguments">SetPropertyEventArgs</param>
        protected void OnSetDcVoltageProperty(SetPropertyEventArgs arguments)
        {
            // Stores the new voltage first, because DownloadWaveform(null) reads DcVoltage to
            // build the default waveform.
            DriverHelper.SimplyUpdateProperty(arguments);
            SetDoublePropertyEventArgs args = arguments as SetDoublePropertyEventArgs;
            if (args != null)
            {
                // Rebuilds and sends the default waveform for the current mode with the new
                // voltage, then sends the cell-control service On.
                DownloadWaveform(null);
                //WORKAROUND: turn On cell on Firmware
                Communication.Execute(Command.CreateOneWayCommand(
                    SymbolsData[CellControlServiceProperty].Setter, CommonConstants.On));                
            }
        }

        /// <summary>
        /// Call back for before-change-state event of string Symbols(WF-name, WF-Comment).
        /// In case of command over test driver-panel - command is supported,
        /// in case of a value set by the user - set value is supported.
        /// </summary>
        /// <param name="arguments">SetPropertyEventArgs</param>
        protected void OnSetStringProperty(SetPropertyEventArgs arguments)
        {
            // Waveform name and description only become local values; they reach the module inside
            // the next downloaded waveform.
            SetStringPropertyEventArgs args = arguments as SetStringPropertyEventArgs;
            // Send command in manual-mode or by sample table-service
            if (args != null)
            {
                ((IStringProperty)arguments.Property).Update(args.NewValue.ToString());
            }
        }

        /// <summary>
        /// Command execution check wich actions should be done before.
        /// </summary>
        /// <param name="args">CommandEventArgs</param>
        protected override void OnCommand(CommandEventArgs args)
        {
            try
            {
                // Only the waveform command is handled here; all other commands go to the base
                // class.
                if (args.Command == WaveformCommand)
                {
                    OnWaveformCommand(args);
                }
                else
                {
                    base.OnCommand(args);
                }
            }
            catch (CommunicationException ex)
            {
                // As in OnSetProperty, a communication failure becomes an audit error, and other
                // exceptions propagate.
                Device.AuditMessage(AuditLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// save previous data and write blck to device
        /// </summary>
        /// <param name="args">CommandEventArgs</param>
        private void OnWaveformCommand(CommandEventArgs args)
        {
            // In DC mode, steps are rejected with an error and not collected.
            if (DCMode)
            {
                // (ignore setting during SampleSequence)
                Device.AuditMessage(AuditLevel.Error, Resources.WFNotAllowedInDCAmpMode);
            }
            else
            {
                // Time is converted from seconds to integer units by MilliFactor. A step at time 0
                // starts a new waveform, discarding the steps collected so far.
                WaveformStep step = new WaveformStep();
                IDoubleParameterValue doubleValue = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Time)) as IDoubleParameterValue;
                step.Time = (int)(doubleValue.Value * CommonConstants.MilliFactor);
                if (step.Time == 0)
                {
                    m_WaveformStepsList.Clear();
                }

                // Ramp, gain region and integration default to the last collected step's flags, so
                // a flag stays in effect until a later step changes it. With no previous step they
                // default to off.
                bool defaultRampFlag = false;
                bool defaultGainRegionFlag = false;
                bool defaultIntegrationFlag = false;
                WaveformStep lastStep = m_WaveformStepsList.LastOrDefault();
                if (lastStep != null)
                {
                    defaultRampFlag = lastStep.GetFlag(WaveformStep.Flags.Ramp);
                    defaultGainRegionFlag = lastStep.GetFlag(WaveformStep.Flags.GainRegion);
                    defaultIntegrationFlag = lastStep.GetFlag(WaveformStep.Flags.Integration);
                }

                doubleValue = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Potential)) as IDoubleParameterValue;
                // Potential in volts is scaled by MilliFactor and truncated to a short.
                step.Potential = (short)(doubleValue.Value * CommonConstants.MilliFactor);

                IIntParameterValue flagValue = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.LastStep)) as IIntParameterValue;
                // LastStep never inherits; it is set only when the parameter is present and
                // non-zero.
                step.SetFlag(WaveformStep.Flags.LastStep, flagValue != null && Convert.ToBoolean(flagValue.Value));

                flagValue = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Ramp)) as IIntParameterValue;
                // For example, if the step at 0 set Ramp on and the next step omits Ramp, the next
                // step also gets Ramp on.
                step.SetFlag(WaveformStep.Flags.Ramp, flagValue != null ? Convert.ToBoolean(flagValue.Value) : defaultRampFlag);

                flagValue = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.GainRegion)) as IIntParameterValue;
                step.SetFlag(WaveformStep.Flags.GainRegion, flagValue != null ? Convert.ToBoolean(flagValue.Value) : defaultGainRegionFlag);

                flagValue = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Integration)) as IIntParameterValue;
                step.SetFlag(WaveformStep.Flags.Integration, flagValue != null ? Convert.ToBoolean(flagValue.Value) : defaultIntegrationFlag);
                // The step is appended in arrival order; DownloadWaveform sorts the whole waveform
                // before sending it.
                m_WaveformStepsList.Add(step);

                // The waveform is sent only on a LastStep step while a mode is known. Its mode is
                // ModeProperty - 1, and the collected list becomes its steps.
                if (step.GetFlag(WaveformStep.Flags.LastStep) && ModeProperty.Value != null)
                {
                    DownloadWaveform(new Waveform(m_WaveformName.Value, m_WaveformDescription.Value, ModeProperty.Value.Value-1, m_WaveformStepsList));
                }
            }
        }

        /// <summary>
        /// upload current waveform
        /// </summary>
        /// <returns>Waveform</returns>
        public Waveform UploadWaveform()
        {
            // Returns null when there is no communication; otherwise it returns a Waveform filled
            // by the read callback.
            Waveform waveform = null;
            if (Communication != null)
            {
                waveform = new Waveform();
                // Reads Waveform.Size bytes with the waveform getter. A null reply leaves the new
                // Waveform in its default state.
                Communication.Execute(new Command(CommandsData[EDCommandType.Waveform].Getter,
                    Waveform.Size,
                    delegate(byte[] x)
                    {
                        if (x != null)
                        {
                            waveform.FromBytes(x);
                        }
                    }));

                if (waveform != null)
                {                    
                    // Copies name, description, voltage and steps into the symbols and the live
                    // steps list.
                    SetDataFromWaveform(waveform);
                    // do NOT call DownloadWaveform() -> use the downloaded wf and mode.
                    // not all downloaded commands are converted to the steps list.
                    ChangeMode(waveform.Mode + 1);
                }
            }
            return waveform;
        }

        /// <summary>
        /// Adjust DCR with increasing FIR filter's downsampling factor.
        /// For each downsampling factor, the DCR = ModuleDataCollectionRate / FIR_Downsampling.
        /// </summary>
        /// <param name="rate">in: set DCR, out: adjust DCR</param>
        /// <param name="downsampling">value of FIR_Downsampling</param>
        private void GetFirFilterLongInfo(ref double rate, ref int downsampling)
        {
            // Candidate divisors run from 1 to module rate divided by the minimum rate, truncated.
            // With a module rate of 100 and a minimum of 10 there are 10 candidates.
            var count = (int)(ModuleDataCollectionRateProperty.Value.Value / EDConstants.EDDataCollectionRateMin);
            var currentRate = rate;
            // Each candidate pairs a divisor with the module rate divided by it, so the rates fall
            // as the divisor grows.
            var all = Enumerable.Range(1, count).Select(value => new { value, Rate = ModuleDataCollectionRateProperty.Value / value });
            // Picks the first rate at or below the requested one, or the slowest candidate if none
            // qualifies. Requesting 30 from 100 gives 100, 50, 33.33, 25, so the divisor is 4 and
            // the rate 25.
            var item = all.FirstOrDefault((entry) => entry.Rate <= currentRate) ?? all.Last();

            // The adjusted rate is rounded to four decimals, and the divisor goes back through the
            // downsampling argument.
            var adjustedRate = Math.Round(item.Rate.Value, 4);
            downsampling = item.value;

            // When raw data output is configured, all candidates and the choice are appended to
            // the file. This dereferences FirstChannel, so a current channel must exist.
            if (!string.IsNullOrEmpty(FirstChannel.OutputRawDataFilename))
            {
                using (StreamWriter file = new StreamWriter(FirstChannel.OutputRawDataFilename, true))
                {
                    foreach (var it in all)
                    {
                        file.WriteLine("{0}", it); 
                    }
                    file.WriteLine("setDCR = {0:F4}, adjustedDCRByFir = {1:F4}, FIRFilterDownsampling = {2}", rate, adjustedRate, downsampling);
                }
            }

            // The caller's rate is overwritten only at the end, so the log above can still show
            // the originally requested rate.
            rate = adjustedRate;
        }

        /// <summary>
        /// if the waveform given upload it, otherwise 
        /// upload default.
        /// </summary>
        /// <param name="waveform">Waveform</param>
        private void DownloadWaveform(Waveform waveform)
        {
            // A null argument means the default waveform for the current mode and the current DC
            // voltage.
            if (waveform == null)
            {                
                waveform = GetDefaultWaveform((EDConstants.EdMode)ModeProperty.Value, DcVoltage.Value.Value);
            }
            if (Communication != null && waveform != null)
            {
                // The running waveform number is sent first, then the sorted waveform bytes with
                // the waveform setter.
                Communication.Execute(Command.CreateOneWayCommand(
                    CommandsData[EDCommandType.RunningWaveformNumber].Setter, Waveform.RunningWaveformNumber));                
                
                waveform.Sort();
                Communication.Execute(new Command(CommandsData[EDCommandType.Waveform].Setter,
                    waveform.ToBytes()));                
            }

            // do it independent on module scope, use downloaded data and manual mode
            // ! not all downloaded commands are converted to the steps list.
            SetDataFromWaveform(waveform);
        }

        /// <summary>
        /// returns default waveform by mode.
        /// </summary>
        /// <param name="mode">ED mode</param>
        /// <param name="voltage">voltage</param>
        /// <returns></returns>
        internal static Waveform GetDefaultWaveform(EDConstants.EdMode mode, double voltage)
        {
            // Returns null for any mode other than DCAmp and IntAmp. The emulator constructor also
            // calls this.
            Waveform waveform = null;                  
            if (mode == EDConstants.EdMode.DCAmp)
            {
                waveform = Waveform.GetDefaultDCAmpWaveform(voltage);
            }
            else if (mode == EDConstants.EdMode.IntAmp)
            {
                waveform = Waveform.GetDefaultIntAmpWaveform();
            }
            return waveform;
        }

        /// <summary>
        /// Number of data points that the amplifer is ready to provide
        /// </summary>
        /// <param name="channelNode">channelNode</param>
        /// <returns></returns>
        protected override int GetNumberOfDataPoints(ConfigNode channelNode)
        {
            // channelNode is not used: one ready count is read for the whole module, and it stays
            // 0 if the callback never runs.
            Int16 value = 0;
            Communication.Execute(new Command(CommandsData[EDCommandType.DataPointsReady].Getter,
                sizeof(Int16),
                (x) => value = DriverHelper.ConvertValue<Int16, Int16>(x)));
            return (value);
        }

        /// <summary>
        /// Get data from device(include data collection)
        /// </summary>
        /// <param name="points">points to get</param>
        /// <param name="channelNode">channelNode to ask its data</param>
        /// <remarks>
        /// Call method only if device can collect so many points: <see cref="GetNumberOfDataPoints"/>
        /// </remarks>
        protected override void GetData(int points, ConfigNode channelNode)
        {
            // Each point has a fixed size, so the expected reply length is points times
            // EDData.Size.
            int byteCount = points * EDData.Size;

            if (Communication != null)
            {
                // The request payload is the point count as a UInt16, which the emulator reads
                // right after its two leading bytes.
                Communication.Execute(new Command((ushort)1,
                    BitConverter.GetBytes((UInt16)points),
                    byteCount,
                    delegate(byte[] x)
                    {
                        if (x != null)
                        {
                            // A successful conversion replaces m_DataBuffer, which ProcessData,
                            // OutputRawData and SaveDemoData read next. An unconvertible reply
                            // throws ArgumentException from the callback.
                            if (!ByteConverterHelper.TryConvertToValue(x, out m_DataBuffer))
                            { throw new ArgumentException("Invalid float bytes detected"); }
                        }
                    },
                    (byte)2));
            }
        }

        /// <summary>
        /// Output the raw data to a text file.
        /// </summary>
        /// <param name="file">Text file</param>
        protected override void OutputRawData(StreamWriter file)
        {
            // Writes one line per point from the latest read, with twelve decimals in the current
            // culture.
            file.WriteLine("---------- Raw data: index, averageCurrent, offset, conversionFactor");
            for (int i = 0; i < m_DataBuffer.Length; i++)
            {
                file.WriteLine("{0}, {1}, {2}, {3}",
                    i,
                    m_DataBuffer[i].AverageCurrent.ToString("F12", CultureInfo.CurrentCulture),
                    m_DataBuffer[i].Offset.ToString("F12", CultureInfo.CurrentCulture),
                    m_DataBuffer[i].ConversionFactor.ToString("F12", CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// Save data for demo mode.
        /// </summary>
        /// <param name="file">Binary file</param>
        protected override void SaveDemoData(BinaryWriter file)
        {
            // Writes the latest points in the same byte layout that the emulator's GetData reads
            // back through DemoReader, so recorded data can be replayed.
            byte[] buffer = EDData.ToBytes(m_DataBuffer);
            file.Write(buffer, 0, buffer.Count());
        }

        /// <summary>
        /// On device part, data processing will be performed here
        /// Note:
        ///
        /// main signal values are always applied to the device channels
        /// total signals as well, if the channel exists, otherwise they
        /// will not be touched.
        /// The main signal symbol result may stop recording while total
        /// signal continues if a main signal channel does not exist.
        /// </summary>
        /// <param name="channelNode">channelNode</param>
        /// <param name="lastRead">indicate last read data batch</param>
        protected override void ProcessData(ConfigNode channelNode, bool lastRead)
        {
            // init only when there are data, device will be reset if ConnectionState.Connecting
            if (SignalNode != ConfigNode.None)
            {
                // Arrays are sized to the current batch, and only for nodes whose channels exist.
                DataPoints[SignalNode] = new long[m_DataBuffer.Length];
            }
            if (TotalSignalNode != ConfigNode.None)
            {
                DataPoints[TotalSignalNode] = new long[m_DataBuffer.Length];
            }

            // Any value above Off counts as on, so Dummy_Cell_On also produces data. This reads
            // the user-facing value, which status polling clamps to at most Dummy_Cell_On.
            bool cellOn = CellControlProperty.Value > (int)CellControlPartialOption.Off;

            for (int i = 0; i < m_DataBuffer.Length; i++)
            {
                long mainValue;
                long totalValue;
                // A cell that is off yields zero for both values.
                GetSignalValues(m_DataBuffer[i], cellOn, out mainValue, out totalValue);

                if (SignalNode != ConfigNode.None)
                {
                    DataPoints[SignalNode][i] = mainValue;
                }

                if (TotalSignalNode != ConfigNode.None)
                {
                    DataPoints[TotalSignalNode][i] = totalValue;
                }

                // The trend always receives the total value times TotalSignalFactor, even when no
                // total channel exists.
                double? trendValue = totalValue * TotalSignalFactor;
                EnqueueTrendData(trendValue);

                // The result properties are set once per acquisition read, from the last point of
                // the last batch, not from every point.
                if (lastRead && i == m_DataBuffer.Length - 1)
                {
                    // update signal value result properties only after last read
                    SignalValueProperty.Update(mainValue * SignalFactor);
                    TotalSignalValueProperty.Update(trendValue);
                    // When raw output is configured, the final symbol values and both factors are
                    // appended to the file.
                    if (!string.IsNullOrEmpty(FirstChannel.OutputRawDataFilename))
                    {
                        using (StreamWriter file = new StreamWriter(FirstChannel.OutputRawDataFilename, true))
                        {
                            file.WriteLine("Symbols: main = {0:F8}, mainFactor = {1:F8}; total = {2:F8}, totalFactor = {3:F8}",
                                SignalValueProperty.Value,
                                SignalFactor,
                                TotalSignalValueProperty.Value,
                                TotalSignalFactor);
                        }
                    }
                }
            }

            // send data available directly after symbol values have been updated
            if (AcquisitionRunning)
            {
                // channels data stop is a pre-requisite of UpdateChannelsData()
                foreach (DetectorChannel channel in AllChannels.Values)
                {
                    // With the cell off, every channel is told no more data comes before
                    // UpdateChannelsData sends what was collected.
                    if (!cellOn)
                    {
                        channel.Channel.NoMoreData();
                    }
                }
                UpdateChannelsData();
            }
        }

        /// <summary>
        /// Get values from ChipSet data
        /// </summary> 
        /// <param name="data">ChipSet data</param>
        /// <param name="cellOn">flag if cell is on</param>
        /// <param name="mainValue">main value</param>
        /// <param name="totalValue">avgValue and offsetValue</param>
        private void GetSignalValues(EDData data, bool cellOn, out long mainValue, out long totalValue)
        {
            // get a spectrum value with average, offset values
            //The picoamps(PAV) = (X -offset) * A = (Ave - offset)* B * A 
            //The peakHeight(PH) =(X - offset)* A = (Ave - offset)* B * A
            //A is (T + 2048)/40000, and T is -2048 ~ 2048. So A is 0.0389 ~ 0.1645.
            //B is the conversionFactor
            //PAV = (ave-offset)*conversionFactor*(T+2048)/40000
            //PH = (ave-offset)*conversionFactor*(T+2048)/40000
            //Note: Factors reading from Chip has 0.000001 nA resolution. Loss of accuracy is acceptable.
            float factor = DCMode ? 1f : data.ConversionFactor;
            float averageValue = data.AverageCurrent * factor;
            float offsetValue = data.Offset * factor;
            
            // The main value uses the average only, while the total adds the offset. For the
            // emulator's first synthetic point with 4 points, the average is 200000 and the total
            // is 600000 before GetFactoredValue.
            mainValue = cellOn ? GetFactoredValue(averageValue, UnitConversionFactor) : 0;
            totalValue = cellOn ? GetFactoredValue(averageValue + offsetValue, UnitConversionFactor) : 0;
        }

        /// <summary>
        /// flush buffer
        /// </summary>
        /// <param name="args">CommandEventArgs</param>
        protected override void DoTasksBeforeAcquisition(CommandEventArgs args)
        {
            // The buffer is flushed before the base acquisition tasks, and the reply callback
            // marks it flushed. In the emulator this also restarts the points-ready timing.
            Communication.Execute(new Command(CommandsData[EDCommandType.FlushBuffer].Setter, 0,
                x => SetBufferFlushed()));
            base.DoTasksBeforeAcquisition(args);                    
        }

        /// <summary>
        /// channels filter setting
        /// </summary>
        /// <param name="args">CommandEventArgs</param>
        protected override void SetDetectorFilterData(CommandEventArgs args)
        {
            // Does nothing unless the rates are valid, and only for a channel in Channels that
            // matches the command's device.
            if (ValidDataCollectionRates)
            {
                DetectorChannel commandChannel = Channels.Values.FirstOrDefault(value => value.Channel == args.Command.Device);
                if (commandChannel != null)
                {
                    double dataCollectionRate = DataCollectionRateProperty.Value.Value;
                    // Valid Input Range: [0.1 - ModuleDataCollectionRate]
                    //EDDataCollectionRateMin >= 260000/2^k (in Firmware layer, min = 260000/2^4 = 16.25)
                    if (DataCollectionRateProperty.Value - ModuleDataCollectionRateProperty.Value > DataCollectionRateEpsilon)
                    {
                        Device.AuditMessage(AuditLevel.Warning,
                            string.Format(Resources.EDValidDataCollectionRate,
                                ModuleDataCollectionRateProperty.Value,
                                CultureInfo.CurrentCulture));
                        dataCollectionRate = ModuleDataCollectionRateProperty.Value.Value;
                    }

                    // FIR Downsampling calculation
                    // Set default FIR_Downsampling = 1
                    int downsampling = 1;
                    // A downsampling factor already stored on any current channel is reused, so
                    // all filtered channels share one factor.
                    DetectorChannel downsamplingChannel = Channels.Values.FirstOrDefault((value) => value.FirFilterLongDownsampling != null);
                    if (downsamplingChannel != null)
                    {
                        downsampling = downsamplingChannel.FirFilterLongDownsampling.Value;
                    }
                    else
                    {
                        // With no stored factor, the first averaging channel triggers the
                        // calculation, and the result is stored on the command's channel for later
                        // calls.
                        if (Channels.Values.Any((channel) => channel.Channel.AverageProperty.Value == CommonConstants.On))
                        {
                            // If at least one of 3 channels filter is ON, it will affect FIR_Downsampling
                            if (!Channels.Values.Any((channel) => channel.FirFilterLongDownsampling != null))
                            {
                                // First Channel - CalculatDownsampling () for FIR
                                double tempDataCollectionRate = dataCollectionRate;
                                GetFirFilterLongInfo(ref dataCollectionRate, ref downsampling);
                                // Save Downsampling in channel
                                commandChannel.FirFilterLongDownsampling = downsampling;
                                // Warns only when the FIR adjustment changed the rate by more than
                                // the epsilon.
                                if (Math.Abs(tempDataCollectionRate - dataCollectionRate) > DataCollectionRateEpsilon)
                                {
                                    Device.AuditMessage(AuditLevel.Warning, string.Format(Resources.SetNearestDataCollectionRateForFilitering, dataCollectionRate, CultureInfo.CurrentCulture));
                                }
                            }
                        }
                    }

                    // Send DCR to firmware
                    SetDataCollectionRate(dataCollectionRate);

                    // Send filter settings to firmware
                    foreach (DetectorChannel eachChannel in Channels.Values)
                    {
                        // Averaging channels get the long FIR filter with the shared downsampling
                        // factor; the others get a plain downsampling filter with FilterStep.
                        if (eachChannel.Channel.AverageProperty.Value == CommonConstants.On)
                        {
                            // Specify FIR filter with downsampling factor = downsampling for each filter step
                            eachChannel.DetectorFilter.SetFilterData(FilterType.FirFilterLong, downsampling);
                        }
                        else
                        {
                            // Specify Downsampling = 1 for each filter step
                            eachChannel.DetectorFilter.SetFilterData(FilterType.DownsamplingFilter, FilterStep);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// UnitConversionFactor
        /// </summary>
        protected override float UnitConversionFactor
        {
            get
            {
                return EDConstants.EDUnitConversionFactor;
            }
        }
        /// <summary>
        /// DataPointsMax
        /// </summary>
        protected override int DataPointsMax
        {
            get
            {
                return EDConstants.EDDataPointsMax;
            }
        }

        /// <summary>
        /// Create status commands to request status information
        /// </summary>
        /// <returns><see cref="Command"/>[]</returns>
        protected override IEnumerable<Command> CreateStatusCommands()
        {
            List<Command> commands = new List<Command>();
            // Service cell control is read first. The user property gets the same value, clamped
            // to Dummy_Cell_On: enum positions make FixedGainRange2 equal 5, which shows as
            // Dummy_Cell_On, 2.
            commands.Add(new Command(SymbolsData[CellControlServiceProperty].Getter,
                sizeof(Int16),
                delegate(byte[] x)
                {
                    if (x != null)
                    {
                        short value = DriverHelper.ConvertValue<Int16, Int16>(x);
                        CellControlServiceProperty.Update(value);
                        CellControlProperty.Update(value > (int)CellControlPartialOption.Dummy_Cell_On
                            ? (int)CellControlPartialOption.Dummy_Cell_On
                            : value);
                    }
                }));
            AddStatusCommand(commands, CellStatusProperty);
            AddStatusCommand(commands, ElectrodeProperty);
            AddStatusCommand(commands, m_ElectrodeStatusProperty);
            AddStatusCommand(commands, m_PdHElectrodePowerProperty);
            AddStatusCommand(commands, m_PhValue);
            AddStatusCommand(commands, ModuleDataCollectionRateProperty);
            // Device-specific status commands come before the base class's commands.
            commands.AddRange(base.CreateStatusCommands());
            return commands;
        }

        /// <summary>
        /// Do tasks in post connect
        /// </summary>
        public override void DoTasksAfterConnect()
        {
            base.DoTasksAfterConnect();
            // After connecting, the module's current waveform is read, so the symbols and mode
            // match the module instead of the driver's defaults.
            UploadWaveform();
        }

        /// <summary>
        /// Verifies waveform consistency
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugVerifyWaveform()
        {
            // Because of the Conditional attribute, calls to this method are removed from builds
            // without DEBUG defined.
            UploadWaveform();
        }

        /// <summary>
        /// Update analogOut source depend on acq mode
        /// </summary>
        private void SetAnalogOutSource()
        {
            if (AnalogOut != null)
            {
                if (AnalogOut.AnalogOutSource != null)
                {
                    if (ModeProperty.Value != null)
                    {
                        // The source sent is the entry at ModeProperty - 1 of AnalogOutSource, so
                        // the array must have an entry for each mode.
                        Communication.Execute( 
                            Command.CreateOneWayCommand(
                                AnalogOut.CommandsData[AnalogOutCommandType.AnalogOutSource].Setter,
                                AnalogOut.AnalogOutSource[(short)(ModeProperty.Value.Value) - 1]));                        
                    }
                }
            }
        }

        /// <summary>
        /// Download waveform information to corresponding symbols
        /// </summary>
        /// <param name="waveform">the waveform</param>
        private void SetDataFromWaveform(Waveform waveform)
        {
            // Overwrites the name, description and DC voltage symbols, and makes the waveform's
            // step list the live list that later waveform commands extend.
            m_WaveformName.Update(waveform.Name);
            m_WaveformDescription.Update(waveform.Description);
            DcVoltage.Update(waveform.Voltage);
            m_WaveformStepsList = waveform.Steps;
        }

        /// <summary>
        /// turn off all concerned properties
        /// </summary>
        /// <param name="reason">The reason</param>
        protected override void TurnOffProperties(string reason)
        {
            // Turns off the service cell control and PdH power, and appends the caller's reason to
            // each message.
            SetPropertyOff(CellControlServiceProperty, Resources.TurnOffCellControl + " " + reason);
            SetPropertyOff(m_PdHElectrodePowerProperty, Resources.TurnOffElectrodePower + " " + reason);
        }

        /// <summary>
        /// turn off property and show error message
        /// </summary>
        /// <param name="property">property</param>
        /// <param name="errorMessage">errorMessage</param>
        private void SetPropertyOff(IIntProperty property, string errorMessage)
        {
            // Sends Off with a warning unless the value is already Off. A property with no value
            // also counts as not Off and is switched off.
            if (property.Value != CommonConstants.Off)
            {
                Device.AuditMessage(AuditLevel.Warning, errorMessage);
                Communication.Execute(Command.CreateOneWayCommand(
                    SymbolsData[property].Setter, CommonConstants.Off));
            }
        }

        /// <summary>
        /// initilizes preflight data
        /// </summary>
        /// <param name="args">PreflightEventArgs</param>
        protected override void OnPreflightBegin(PreflightEventArgs args)
        {
            base.OnPreflightBegin(args);

            // Each preflight starts from a fresh record, and later handlers update it as the
            // procedure's steps are checked.
            PreflightData = new Preflight();
            // Only a manual run starts from the live mode, cell control and DC voltage. In other
            // runs they stay unset until the procedure sets them, and PreflightAcqOn aborts
            // without a mode.
            if (args.RunContext.IsManual)
            {
                PreflightData.Mode = ModeProperty.Value;
                DriverHelper.SetPreflightCellControl(
                  args.RunContext, DetectorNode, CellControlProperty.Value);
                PreflightData.DcVoltage = DcVoltage.Value;
            }

            // pH limits and electrode always start from the live values.
            PreflightData.pHLowerLimit = m_PhLowerLimit.Value;
            PreflightData.pHUpperLimit = m_PhUpperLimit.Value;
            PreflightData.Electrode = Electrode;
            PreflightData.WaveformStepsList.Clear();
            PreflightData.wfState = WfState.notYetStarted;
            PreflightData.acqState = AcqState.acqNotYetOn;
            PreflightData.WaveformAmount = 0;
            PreflightData.WaveformPeriod = 0;
            // Lets OnPreflightSync report the flow problem once per preflight.
            m_DoFlowRequiredMessage = true;
        }

        /// <summary>
        /// this makes sure the call back is triggered when needed
        /// </summary>
        /// <param name="args">PreflightEventArgs</param>
        private void OnPreflightSync(PreflightEventArgs args)
        {
            // Checked only when no pump flow port user is attached, because flow information then
            // comes from the run context's shared parameters.
            if(PumpFlowPortUser == null) // No pumpFlowPortUser
            {
                // get shared custom data
                PreflightSharedParameters sharedParameters = args.RunContext.CustomData as PreflightSharedParameters;

                // Cell can work even with flowrate 0. Show Procedure-validation error if
                // acquisition is on and user want to Activate/Enable cell when pump is off.
                int? commandCellControl = DriverHelper.GetPreflightCellControl(args.RunContext, DetectorNode);
                // In non-manual runs, a cell set above Off needs positive flow in flow mode.
                // Missing or non-positive flow, or a pump mode other than Flow, gives one error.
                if (m_DoFlowRequiredMessage && !args.RunContext.IsManual &&
                    commandCellControl.HasValue && commandCellControl > (int)CellControlPartialOption.Off)
                {
                    if (sharedParameters.Flow == null || sharedParameters.Flow <= 0.0 ||
                        (sharedParameters.Mode != null && sharedParameters.Mode != (int)PumpMode.Flow))
                    {
                        Device.AuditMessage(AuditLevel.Error, Resources.CantTurnOnCell);
                        m_DoFlowRequiredMessage = false;
                    }
                }
            }
        }

        /// <summary>
        /// BeforePreflightAcqOn
        /// </summary>
        /// <param name="args">CommandEventArgs</param>
        protected override void PreflightAcqOn(CommandEventArgs args)
        {
            // Marks acquisition as on for the first acquisition-on command; PreflightMode then
            // aborts mode changes.
            if (PreflightData.acqState == AcqState.acqNotYetOn)
            {
                PreflightData.acqState = AcqState.acqOn;
            }
            // The pH range is checked only in IntAmp mode with a non-PdH electrode, comparing the
            // live pH against the limits recorded for this preflight.
            if (PreflightData.Mode == (int)EDConstants.EdMode.IntAmp
                 && PreflightData.Electrode != (int)EDConstants.ElectrodeOption.PdH)
            {
                if (m_PhValue.Value < PreflightData.pHLowerLimit || m_PhValue.Value > PreflightData.pHUpperLimit)
                {
                    Device.AuditMessage(AuditLevel.Warning, String.Format(Resources.PhOutsideRange,
                        (double)m_PhValue.Value,
                        PreflightData.pHLowerLimit,
                        PreflightData.pHUpperLimit));
                }
            }

            // the cell must be on before the acquisition is turned on
            int? commandCellControl = DriverHelper.GetPreflightCellControl(args.RunContext, DetectorNode);
            // The cell must be on at acquisition-on time. An unset preflight cell value also
            // aborts.
            if (!commandCellControl.HasValue || commandCellControl.Value == (int)CellControlPartialOption.Off)
            {
                Device.AuditMessage(AuditLevel.Abort, Resources.CellMustOnBeforeAcqOn);
            }

            // A mode must be known, either from the live value in a manual run or from an earlier
            // mode command.
            if (!PreflightData.Mode.HasValue)
            {
                Device.AuditMessage(AuditLevel.Abort, Resources.MustSetModeBeforeAcqOn);
            }

            // Failed pH offset or slope calibration only warns; it does not stop the run.
            if (EDCalibration.pHOffsetFailed || EDCalibration.pHSlopFailed)
            {
                Device.AuditMessage(AuditLevel.Warning, Resources.pHCalibrationFailed);
            }
        }

        /// <summary>
        /// BeforePreflightAcqOn
        /// </summary>
        /// <param name="args">PreflightEventArgs</param>
        protected override void OnPreflightEnd(PreflightEventArgs args)
        {
            base.OnPreflightEnd(args);

            // Setting a DC voltage while the preflight mode is IntAmp aborts semantic checks and
            // sample runs.
            if (args.RunContext.IsSemanticCheck || args.RunContext.IsSample)
            {
                if (PreflightData.Mode == (int)EDConstants.EdMode.IntAmp && PreflightData.DcVoltage.HasValue)
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.IntAmpCantSetVoltage);
                }
            }

            //if we have some dc amp channels, and dc is not accessed, register a message
            bool anyChannelsModeMismatch = 
                AllChannels.Values.Count > 0 && AllChannels.Values.Any(
                    channel =>
                        (null != channel.PreflightAcqOnTime)
                        && (PreflightData.Mode != null)
                        && (channel.DeviceType != null)
                        && !channel.DeviceType.Value.Contains(((EDConstants.EdMode) PreflightData.Mode).ToString()));

            if (args.RunContext.IsSemanticCheck || args.RunContext.IsSample)
            {
                // A waveform still marked started means a form began at time 0 without ending in a
                // LastStep step.
                if (PreflightData.wfState == WfState.started)
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.WFNoLastStep);
                }

                // IntAmp acquisition that turned on with no waveform commands at all aborts.
                if ((PreflightData.Mode == (int)EDConstants.EdMode.IntAmp)
                    && (PreflightData.acqState == AcqState.acqOn)
                    && (PreflightData.wfState == WfState.notYetStarted))
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.WFNoCommands);
                }

                if (anyChannelsModeMismatch)
                {
                    Device.AuditMessage(AuditLevel.Warning,
                        string.Format(Resources.OnlyMismatchingChannel, ((EDConstants.EdMode)PreflightData.Mode).ToString()));
                }
            }

            // A mismatch only warns while some channel still matches the mode; if none match, it
            // aborts in every run type.
            if (anyChannelsModeMismatch)
            {
                //if no matching channels, give this error also
                if (AllChannels.Values.Count>0 && !AllChannels.Values.Any(
                    channel =>
                        (null != channel.PreflightAcqOnTime)
                        && (PreflightData.Mode != null)
                        && (channel.DeviceType != null)
                        && channel.DeviceType.Value.Contains(((EDConstants.EdMode)PreflightData.Mode).ToString())))
                {
                    Device.AuditMessage(AuditLevel.Abort,
                        string.Format(Resources.OnlyMismatchingChannel, ((EDConstants.EdMode)PreflightData.Mode).ToString()));
                }
            }
            
            // Acquisition state goes back to off at the end, so the next preflight segment can
            // start acquisition-on checks again.
            if (PreflightData.acqState == AcqState.acqOn)
            {
                PreflightData.acqState = AcqState.acqOff;
            }
        }

        /// <summary>
        /// Set and check Mode values to the preflight status
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        private void PreflightMode(SetPropertyEventArgs args)
        {
            SetIntPropertyEventArgs eventArgs = args as SetIntPropertyEventArgs;
            if (eventArgs != null)
            {
                // The mode cannot change once acquisition is on in preflight; the new value is
                // still recorded.
                if (PreflightData.acqState == AcqState.acqOn)
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.CantChangeModeDuringAcquisition);
                }
                PreflightData.Mode = eventArgs.NewValue;
            }
        }

        /// <summary>
        /// Set and check Electrode values to the preflight status
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        private void PreflightElectrode(SetPropertyEventArgs args)
        {
            SetIntPropertyEventArgs eventArgs = args as SetIntPropertyEventArgs;
            if (eventArgs != null)
            {
                // The PdH electrode requires the pump to be on in this run context, otherwise
                // there is an error. The electrode is recorded either way.
                if ((int)EDConstants.ElectrodeOption.PdH == eventArgs.NewValue)
                {
                    if (!PreflightPumpOn(args.RunContext))
                    {
                        Device.AuditMessage(AuditLevel.
                            Error, Resources.CantSetElectrodePdH);
                    }
                }
                PreflightData.Electrode = eventArgs.NewValue;
            }
        }

        /// <summary>
        /// Set and check PdHPower values to the preflight status
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        private void PreflightPdHElectrodePower(SetPropertyEventArgs args)
        {
            SetIntPropertyEventArgs eventArgs = args as SetIntPropertyEventArgs;
            if (eventArgs != null)
            {
                // Turning PdH power on requires the PdH electrode in the preflight state; turning
                // it off is never checked.
                if (eventArgs.NewValue == CommonConstants.On)
                {
                    if (PreflightData.Electrode != (int)EDConstants.ElectrodeOption.PdH)
                    {
                        Device.AuditMessage(AuditLevel.
                            Error, Resources.NeedPdHToTurnOnElectrodePower);
                    }
                }
            }
        }

        /// <summary>
        /// Set and check dcVoltage values to the preflight status
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        private void PreflightDcVoltage(SetPropertyEventArgs args)
        {
            SetDoublePropertyEventArgs eventArgs = args as SetDoublePropertyEventArgs;
            if (eventArgs != null)
            {
                // this may be a semantic check switch to IntAmp mode through pcl
                if (args.RunContext.IsManual && (PreflightData.Mode == (int)EDConstants.EdMode.IntAmp))
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.IntAmpCantSetVoltage);
                }

                // for manual switches to DCAmpMode, as well as for all other cases, keep the last DC value in preflight status
                PreflightData.DcVoltage = eventArgs.NewValue;
            }
        }

        /// <summary>
        /// Set and check CellControl values to the preflight status and
        /// to the runContext for PumpFlow
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        private void PreflightCellControl(SetPropertyEventArgs args)
        {
            SetIntPropertyEventArgs eventArgs = args as SetIntPropertyEventArgs;
            if (eventArgs != null)
            {
                // get cell on value
                CellControlOption cellControl = (CellControlOption)eventArgs.NewValue;
                // A disconnected cell blocks Off and On, but still allows Dummy_Cell_On and the
                // higher service options.
                if (CellStatusProperty.Value == CommonConstants.Off && (int)cellControl <= (int)CellControlOption.On)
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.CellControlDisconnected);
                }

                // Check if Acquisition is Running:
                if (cellControl == CellControlOption.Off)
                {   // cell off
                    // Error is raised if another procedure
                    // (Auto-Range-only on Channel1, Acquisition on Channel 3) is still acquiring
                    if (AllChannels.Count > 0 && AllChannels.Values.Any(
                            channel => channel.PreflightOnlyAcquisitionRunning(eventArgs.RetentionTime)))
                    {
                        Device.AuditMessage(AuditLevel.Abort, Resources.CantTurnOffCellDuringAcquisition);
                    }
                    // Issue an error if EnableCell is OFF but less than 12 seconds previously
                    // acq is turned Off, like if we switched from PAD/ED to autoRange only.
                    if (AllChannels.Values.Any(
                        channel =>
                            channel.PreflightAcqOffTime != null &&
                            channel.PreflightAcqOffTime.HundredthSeconds >
                            eventArgs.RetentionTime.HundredthSeconds - s_CellOffDelay))
                    {
                        Device.AuditMessage(AuditLevel.Abort, Resources.CellOffTooEarly);
                    }
                }
                else    // cell on
                {
                    // Error if there is no pump flow port user and the pump is off in manual mode
                    if (PumpFlowPortUser == null && args.RunContext.IsManual && !PreflightPumpOn(args.RunContext))
                    {
                        Device.AuditMessage(AuditLevel.
                            Abort, Resources.CantTurnOnCell);
                    }
                }

                // Every accepted or rejected value is recorded in the run context, where
                // PreflightAcqOn and OnPreflightSync read it back.
                DriverHelper.SetPreflightCellControl(args.RunContext, DetectorNode, (int)cellControl);
            }
        }

        /// <summary>
        /// Set and check phLowerLimit values to the preflight status
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        protected void PhPreflightLowerLimit(SetPropertyEventArgs args)
        {
            SetDoublePropertyEventArgs eventArgs = args as SetDoublePropertyEventArgs;
            if (eventArgs != null)
            {
                // Only records the limit; PreflightAcqOn uses it later.
                PreflightData.pHLowerLimit = eventArgs.NewValue;
            }
        }

        /// <summary>
        /// Set and check phUpperLimit values to the preflight status
        /// </summary>
        /// <param name="args">SetPropertyEventArgs</param>
        protected void PhPreflightUpperLimit(SetPropertyEventArgs args)
        {
            SetDoublePropertyEventArgs eventArgs = args as SetDoublePropertyEventArgs;
            if (eventArgs != null)
            {
                // Only records the limit; PreflightAcqOn uses it later.
                PreflightData.pHUpperLimit = eventArgs.NewValue;
            }
        }

        /// <summary>
        /// BeforePreflight of waveform command
        /// </summary>
        /// <param name="args">CommandEventArgs</param>
        protected void OnPreflightWaveformCmd(CommandEventArgs args)
        {
            // Waveform commands abort in DC mode; a preflight mode that is unset is not treated as
            // DC.
            if (PreflightData.Mode == (int)EDConstants.EdMode.DCAmp)
            {
                // cannot upload waveform when in DCAmp mode
                Device.AuditMessage(AuditLevel.Abort, Resources.WFNotAllowedInDcAmp);
            }
            else
            {
                WaveformStep currentStep = new WaveformStep();
                IDoubleParameterValue timeValue = args.ParameterValue(args.Command.FindParameter(EDConstants.Time)) as IDoubleParameterValue;
                currentStep.Time = (int)(timeValue.Value * CommonConstants.MilliFactor);
                // Outside manual runs, time 0 starts a new form. Starting again while a form is
                // still open means the previous one lacked a LastStep, so it aborts.
                if (currentStep.Time == 0 && !args.RunContext.IsManual)
                {
                    // doesn't work for manual, because it may only be a part of a form
                    PreflightData.WaveformStepsList.Clear();
                    if (PreflightData.wfState != WfState.started)
                    {
                        PreflightData.wfState = WfState.started;
                    }
                    else
                    {
                        Device.AuditMessage(AuditLevel.Abort, Resources.WFNoLastStep);
                    }
                }

                // test step time duplication, need this guard for manual commands
                if (PreflightData.WaveformStepsList.Any(step => (step.Time == currentStep.Time)))
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.WFTimeDuplicated);
                }

                // Steps are collected and forms completed only for semantic checks and sample
                // runs.
                if (args.RunContext.IsSemanticCheck || args.RunContext.IsSample)
                {
                    SetCurrentStepFlags(args, currentStep);
                    PreflightData.WaveformStepsList.Add(currentStep);

                    if (currentStep.GetFlag(WaveformStep.Flags.LastStep))
                    {
                        // Aborts when this form would exceed the maximum number of forms.
                        if (PreflightData.WaveformAmount >= EDConstants.MaxWaveformAmount)
                        { 
                            Device.AuditMessage(AuditLevel.Abort, Resources.WFOverlimit);
                        }

                        // The first completed form's last-step time becomes the period, and every
                        // later form must end at the same time.
                        if (PreflightData.WaveformPeriod == 0)
                        {
                            PreflightData.WaveformPeriod = currentStep.Time;
                            //If mode is dc/intAmp and No command, shouod give message for acq on
                            if (PreflightData.acqState != AcqState.acqNotYetOn)
                            {
                                // The first form must complete before acquisition turns on;
                                // otherwise there is an error.
                                Device.AuditMessage(AuditLevel.Error, Resources.WFFirstFormBeforeAcquisition);
                            }
                        }
                        else if (PreflightData.WaveformPeriod != currentStep.Time)
                        {
                            Device.AuditMessage(AuditLevel.Abort, Resources.WFSamePeriodForMultiForms);
                        }
                        //When the lateststep is the last step, need to check current formular.
                        PreflightCurrentWaveform();

                        PreflightData.WaveformStepsList.Clear();
                        PreflightData.WaveformAmount++;

                        // A form that had been started is now complete, so OnPreflightEnd will not
                        // report a missing last step.
                        if (PreflightData.wfState == WfState.started)
                        {
                            PreflightData.wfState = WfState.completed;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set flags to current step according the node
        /// </summary>
        /// <param name="args">CommandEventArgs</param>
        /// <param name="step">WaveformStepSet</param>
        private void SetCurrentStepFlags(CommandEventArgs args, WaveformStep step)
        {
            bool defaultRampFlag;
            bool defaultGainRegionFlag;
            bool defaultIntegrationFlag;
            // Same flag inheritance as OnWaveformCommand, but taken from the preflight list. The
            // first step of a form defaults to all flags off.
            if (PreflightData.WaveformStepsList.Count == 0)
            {
                defaultRampFlag = defaultGainRegionFlag = defaultIntegrationFlag = false;
            }
            else
            {
                WaveformStep previousStep = PreflightData.WaveformStepsList[PreflightData.WaveformStepsList.Count - 1];
                defaultRampFlag = previousStep.GetFlag(WaveformStep.Flags.Ramp);
                defaultGainRegionFlag = previousStep.GetFlag(WaveformStep.Flags.GainRegion);
                defaultIntegrationFlag = previousStep.GetFlag(WaveformStep.Flags.Integration);
            }

            IDoubleParameterValue potentialValue = args.ParameterValue(args.Command.FindParameter(EDConstants.Potential)) as IDoubleParameterValue;
            // Potential is scaled and truncated the same way as for the live command.
            step.Potential = (short)(potentialValue.Value * CommonConstants.MilliFactor);

            IIntParameterValue flagValue = args.ParameterValue(args.Command.FindParameter(EDConstants.LastStep)) as IIntParameterValue;
            // LastStep is never inherited; it is on only when given and non-zero.
            step.SetFlag(WaveformStep.Flags.LastStep, flagValue != null && Convert.ToBoolean(flagValue.Value));

            flagValue = args.ParameterValue(args.Command.FindParameter(EDConstants.Ramp)) as IIntParameterValue;
            step.SetFlag(WaveformStep.Flags.Ramp, flagValue != null ? Convert.ToBoolean(flagValue.Value) : defaultRampFlag);

            flagValue = args.ParameterValue(args.Command.FindParameter(EDConstants.GainRegion)) as IIntParameterValue;
            step.SetFlag(WaveformStep.Flags.GainRegion, flagValue != null ? Convert.ToBoolean(flagValue.Value) : defaultGainRegionFlag);

            flagValue = args.ParameterValue(args.Command.FindParameter(EDConstants.Integration)) as IIntParameterValue;
            step.SetFlag(WaveformStep.Flags.Integration, flagValue != null ? Convert.ToBoolean(flagValue.Value) : defaultIntegrationFlag);
        }

        /// <summary>
        /// Prepare the computation of preflight for the current waveform
        /// </summary>
        private void PreflightCurrentWaveform()
        {
            // Too few steps is an error, while too many aborts.
            int wfStepNum = PreflightData.WaveformStepsList.Count;
            if (wfStepNum < EDConstants.MinWaveformStepsCount)
            {
                Device.AuditMessage(AuditLevel.Error, Resources.WFTooLessSteps);
            }
            else if (wfStepNum > EDConstants.MaxWaveformStepsCount)
            {
                Device.AuditMessage(AuditLevel.Abort, Resources.WFTooManySteps);
            }

            // Steps are sorted by time before checking, so the order of commands within a form
            // does not matter.
            PreflightData.WaveformStepsList.Sort((step1, step2) => step1.Time.CompareTo(step2.Time));

            // The caller always adds the current step first, so the list has at least one entry.
            // The earliest step must be at time 0 and may not start integration or the gain
            // region.
            WaveformStep wStepToCheck = PreflightData.WaveformStepsList[0];
            if (wStepToCheck.Time != 0)
            {
                PreflightData.wfState = WfState.started;
                Device.AuditMessage(AuditLevel.Abort, Resources.WFBadFirstStepTime);
            }
            else if (wStepToCheck.GetFlag(WaveformStep.Flags.Integration))
            {
                Device.AuditMessage(AuditLevel.Error, Resources.WFNoIntegration);
            }
            else if (wStepToCheck.GetFlag(WaveformStep.Flags.GainRegion))
            {
                Device.AuditMessage(AuditLevel.Error, Resources.WFGainRegionOnFirstStep);
            }

            // The latest step's time is the form's period and must lie within the allowed period
            // range.
            wStepToCheck = PreflightData.WaveformStepsList[PreflightData.WaveformStepsList.Count - 1];
            if (wStepToCheck.Time < EDConstants.MinWaveformPeriod ||
                wStepToCheck.Time > EDConstants.MaxWaveformPeriod)
            {
                Device.AuditMessage(AuditLevel.Abort, Resources.WFBadLastStepTime);
            }

            //Step resolution should between MinStepResolution and MaxStepResolution.
            //OnFormStep(Start+Holdoff)<=100070-50=100020;
            //Offform step means: part of form but not on.
            //OffFormStep(Holdoff+End)>=MinWaveformPeriod-OnFormStep>=200-100020=99980;
            int lastStepTime;
            int stepTime = 0;
            // Each gap between neighbouring steps must lie within the step resolution limits; only
            // the first offending gap is reported.
            for (int i = 1; i < PreflightData.WaveformStepsList.Count; i++)
            {
                lastStepTime = PreflightData.WaveformStepsList[i - 1].Time;
                stepTime = PreflightData.WaveformStepsList[i].Time;
                if ((stepTime - lastStepTime) < EDConstants.MinStepResolution ||
                    (stepTime - lastStepTime) > EDConstants.MaxStepResolution)
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.WFStepResolution);
                    break;
                }
            }

            bool haveIntagrationBefore = false;
            bool haveIntagrationAfter = false;
            bool haveGainRegionBefore = false;
            bool haveGainRegionAfter = false;
            // Integration and gain region must each form one contiguous run ending before the last
            // step. Flags at 100 and 200 followed by an unflagged 300 pass, but a later flagged
            // step aborts as multiple.
            foreach (WaveformStep step in PreflightData.WaveformStepsList)
            {
                if (step.GetFlag(WaveformStep.Flags.Integration) && haveIntagrationAfter)
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.WFMultipleIntegration);
                    break;
                }
                else if (step.GetFlag(WaveformStep.Flags.Integration))
                {
                    haveIntagrationBefore = true;
                }
                else if (haveIntagrationBefore && !step.GetFlag(WaveformStep.Flags.LastStep))
                {
                    haveIntagrationAfter = true;
                }

                if (step.GetFlag(WaveformStep.Flags.GainRegion) && haveGainRegionAfter)
                {
                    Device.AuditMessage(AuditLevel.Abort, Resources.WFMultipleGainRegion);
                    break;
                }
                else if (step.GetFlag(WaveformStep.Flags.GainRegion))
                {
                    haveGainRegionBefore = true;
                }
                else if (haveGainRegionBefore && !step.GetFlag(WaveformStep.Flags.LastStep))
                {
                    haveGainRegionAfter = true;
                }
            }
            // No integration step at all is an error.
            if (!haveIntagrationBefore)
            {
                Device.AuditMessage(AuditLevel.Error, Resources.WFIntegrationPriorLastStep);
            }
            // Integration that never ends before the last step aborts.
            if (!haveIntagrationAfter)
            {
                Device.AuditMessage(AuditLevel.Abort, Resources.WFIntegrationEndsBeforeLastStep);
            }
            // No gain region step is an error.
            if (!haveGainRegionBefore)
            {
                Device.AuditMessage(AuditLevel.Error, Resources.WFGainRegionStart);
            }
            // A gain region that never ends before the last step aborts.
            if (!haveGainRegionAfter)
            {
                Device.AuditMessage(AuditLevel.Abort, Resources.WFGainRegionEnd);
            }
        }

        /// <summary>
        /// Preflight details
        /// </summary>
        private class Preflight
        {
            #region members
            /// <summary>
            /// Mode 
            /// </summary>
            public int? Mode { get; set; }

            /// <summary>
            /// pHLowerLimit
            /// </summary>
            public double? pHLowerLimit { get; set; }

            /// <summary>
            /// pHUpperLimit
            /// </summary>
            public double? pHUpperLimit { get; set; }

            /// <summary>
            /// DC voltage
            /// </summary>
            public double? DcVoltage { get; set; }

            /// <summary>
            /// Electrode
            /// </summary>
            public int? Electrode { get; set; }

            /// <summary>
            /// WaveformStepsList
            /// </summary>
            public List<WaveformStep> WaveformStepsList = new List<WaveformStep>();

            /// <summary>
            /// waveformPeriod
            /// </summary>
            public long WaveformPeriod = 0;

            /// <summary>
            /// waveformAmount
            /// </summary>
            public int WaveformAmount = 0;

            /// <summary>
            /// wfState
            /// </summary>
            public WfState wfState;

            /// <summary>
            /// accState
            /// </summary>
            public AcqState acqState;

            #endregion
        }
    }
}
