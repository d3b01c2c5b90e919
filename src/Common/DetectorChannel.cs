/*
 * Wraps one detector signal channel of a device. The constructors build the channel's symbols from
 * a DetectorChannelData set of ranges, hook the acquisition and preflight events, and create a
 * DetectorFilter that holds this channel. At run time UpdateChannelData takes raw long samples
 * while acquisition runs and BufferFlushed is set, and passes them either straight to AddPoint or
 * through the filter. AddPoint scales each sample by ConversionFactor, stamps it with a retention
 * time and sends it to the channel. Acquisition on and data finished both clear BufferFlushed, so
 * samples are dropped until it is set again. Preflight events collect acquisition on/off times and
 * Average settings so method edits can be checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters;
using Mivotor.Chromeleon.DDK.IC.Common.Driver.Helper;
using Mivotor.Chromeleon.DDK.IC.Common.Driver.Symbols;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// As IDataFilter&lt;long&gt; this channel is the last stage of a filter chain: it takes points
    /// through AddPoint and has no next filter.
    /// </summary>
    public class DetectorChannel : ConnectableSymbolGroup, IDataFilter<long>
    {
        /// <summary>
        /// Replaced with empty lists at each preflight begin; it is null until the first preflight,
        /// which PreflightAcqOnTime and PreflightAcqOffTime treat as no commands seen.
        /// </summary>
        public Preflight PreflightData { get; private set; }
        /// <summary>
        /// Points already sent to the channel. Convert multiplies this index by Interval, so it
        /// must grow by one per stored point and restart at zero with each run.
        /// </summary>
        private int StoredDataPoints { get; set; }

        /// <summary>
        /// Used when the data collection rate gives no time step divisor or a zero one.
        /// </summary>
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(10.0);

        private static readonly int s_DataCollectionRateDigits = 4;

        /// <summary>
        /// With 4 digits the factor is 10^4 = 10000, so a rate is kept to four decimals as an
        /// integer divisor.
        /// </summary>
        private static readonly int s_DataCollectionRateFactor = (int)Math.Pow(10.0, s_DataCollectionRateDigits);
        private static readonly int s_TimeStepMin = 1;
        /// <summary>
        /// The maximum is 100 * 10000 = 1,000,000; UpdateDataCollectionRateData always writes this
        /// value as the time step factor.
        /// </summary>
        private static readonly int s_TimeStepMax = 100 * s_DataCollectionRateFactor;

        /// <summary>
        /// Multiplies each raw sample in Convert. It is separate from the SignalFactor property,
        /// which UpdateSignalFactor sets alongside it.
        /// </summary>
        public double ConversionFactor { get; set; }

        private ConfigNode ConfigNode { get; set; }

        /// <summary>
        /// True for the eight ED nodes, DC and integrated amperometry on both ED channels; only
        /// these get a DeviceType symbol.
        /// </summary>
        private bool EDConfigNode
        {
            get { return ConfigNode == ConfigNode.ED1DCAmpMain || ConfigNode == ConfigNode.ED1DCAmpTotal || ConfigNode == ConfigNode.ED1IntAmpMain || ConfigNode == ConfigNode.ED1IntAmpTotal || ConfigNode == ConfigNode.ED2DCAmpMain || ConfigNode == ConfigNode.ED2DCAmpTotal || ConfigNode == ConfigNode.ED2IntAmpMain || ConfigNode == ConfigNode.ED2IntAmpTotal; }
        }
        /// <summary>
        /// Raw samples taken in while acquisition runs and the buffer is flushed, counted before
        /// any filtering, so it can differ from StoredDataPoints when a filter changes the number
        /// of points.
        /// </summary>
        public int AcquiredDataPoints { get; private set; }

        public DateTime AcquisitionOnDateTime { get; private set; }

        /// <summary>
        /// Time since acquisition on, restarted then and by InitData.
        /// </summary>
        public Stopwatch AcquisitionOnStopwatch { get; } = new Stopwatch();

        /// <summary>
        /// Acquisition-on retention time in milliseconds, from hundredths of a second times ten;
        /// every Convert timestamp starts from it.
        /// </summary>
        private int AcquisitionOnOffsetMilliseconds { get; set; }

        public DetectorFilter DetectorFilter { get; set; }

        public IChannel Channel { get; set; }

        public DetectorChannelData DetectorChannelData { get; set; }

        public bool OutputRawDataEnabled { get; set; }

        /// <summary>
        /// Cleared to null by each ResetData.
        /// </summary>
        public int? FirFilterLongDownsampling { get; set; }

        /// <summary>
        /// When null or empty no log is written; otherwise each log method appends to this file,
        /// opening and closing it on every call.
        /// </summary>
        public string OutputRawDataFilename { get; set; }

        /// <summary>
        /// Sampling period per stored point, set by UpdateDataCollectionRateData and zero until
        /// that method first runs.
        /// </summary>
        public TimeSpan Interval { get; private set; }
        /// <summary>
        /// Gate for UpdateChannelData: samples are taken in only while this is true.
        /// </summary>
        public bool BufferFlushed { get; set; }

        /// <summary>
        /// True when the state has a value other than Idle; a state with no value counts as not
        /// running.
        /// </summary>
        public bool AcquisitionRunning
        {
            get
            {
                return Channel.AcquisitionStateProperty.Value.HasValue &&
                       Channel.AcquisitionStateProperty.Value.Value !=
                       (int)CommonConstants.AcquisitionState.Idle;
            }
        }

        /// <summary>
        /// Set only for ED config nodes and stays null for the others.
        /// </summary>
        public IStringProperty DeviceType { get; set; }

        /// <summary>
        /// Checks both the data and its ChannelParameters up front, because Create reads the name,
        /// unit and factor from them.
        /// </summary>
        public DetectorChannel(IDDK ddk, IDevice ownerDevice, string helpId, ConfigNode configNode,
                               DetectorChannelData detectorChannelData)
        {
            if (detectorChannelData == null)
            {
                throw new ArgumentNullException("detectorChannelData");
            }
            if (detectorChannelData.ChannelParameters == null)
            {
                throw new ArgumentNullException("detectorChannelData.ChannelParameters");
            }
            Init(ddk, ownerDevice, helpId, configNode, detectorChannelData);
        }

        /// <summary>
        /// Builds the range data from configNode itself, so the caller passes only the parameters.
        /// </summary>
        public DetectorChannel(IDDK ddk, IDevice ownerDevice, string helpId, ConfigNode configNode,
                               ChannelParameters channelParameters)
        {
            if (channelParameters == null)
            {
                throw new ArgumentNullException("channelParameters");
            }
            var data = new DetectorChannelData(configNode, channelParameters);
            Init(ddk, ownerDevice, helpId, configNode, data);
        }

        /// <summary>
        /// ConfigNode and DetectorChannelData must be set before Create, which reads both.
        /// </summary>
        private void Init(IDDK ddk, IDevice owner, String helpId, ConfigNode configNode,
                          DetectorChannelData detectorChannelData)
        {
            ConfigNode = configNode;
            DetectorChannelData = detectorChannelData;

            Create(ddk, owner, helpId);
        }

        [SuppressMessage("Microsoft.Usage", "CA1806")]
        private IDevice Create(IDDK ddk, IDevice ownerDevice, string helpId)
        {
            // The limits and digits of the signal type come from the detector family's data.
            var itype = ddk.CreateDouble(DetectorChannelData.SignalMin, DetectorChannelData.SignalMax,
                                                DetectorChannelData.SignalDigits);
            itype.Unit = DetectorChannelData.ChannelParameters.Unit;

            Channel = ddk.CreateChannel(DetectorChannelData.ChannelParameters.Name, helpId, itype);

            Channel.SetOwner(ownerDevice);

            Channel.PhysicalQuantity = DetectorChannelData.PhysicalQuantity;

            Channel.AuditLevel = AuditLevel.User | AuditLevel.Instrument | AuditLevel.PrintConfiguration;

            Channel.CreateNoiseDriftCalculator(DetectorChannelData.DefaultNoiseLimit,
                                                      DetectorChannelData.DefaultDriftLimit,
                                                      DetectorChannelData.NoiseMin,
                                                      DetectorChannelData.NoiseMax,
                                                      DetectorChannelData.NoiseDigits,
                                                      DetectorChannelData.DriftMin,
                                                      DetectorChannelData.DriftMax,
                                                      DetectorChannelData.DriftDigits);

            if (EDConfigNode)
            {
                DeviceType = DriverHelper.AddReadOnlyStringSymbol(ddk, Channel,
                                                                         CommonStringId.DeviceType.ToString(),
                                                                         Properties.HelpId.InternalUsed, EDModeName(),
                                                                         CommonConstants.DeviceTypeSize,
                                                                         AuditLevel.Method | AuditLevel.Instrument |
                                                                         AuditLevel.PrintConfiguration);
            }

            // Channel must exist before its properties can be set up.
            InitializeChannel();

            Channel.AcquisitionOnCommand.OnCommand += OnAcquisitionOn;
            Channel.OnDataFinished += OnDataFinished;

            // Created after Channel is ready; the filter is given this channel.
            DetectorFilter = new DetectorFilter(this);

            return Channel;
        }

        private void InitializeChannel()
        {
            // Factor and divisor share the range 1 to 1,000,000 and are not writeable, so the rate
            // is set only through UpdateDataCollectionRateData.
            Channel.TimeStepFactorProperty.DataType.Minimum = s_TimeStepMin;
            Channel.TimeStepFactorProperty.DataType.Maximum = s_TimeStepMax;
            Channel.TimeStepFactorProperty.Writeable = false;
            Channel.TimeStepFactorProperty.AuditLevel = AuditLevel.PrintMethod | AuditLevel.PrintConfiguration;

            Channel.TimeStepDivisorProperty.DataType.Minimum = s_TimeStepMin;
            Channel.TimeStepDivisorProperty.DataType.Maximum = s_TimeStepMax;
            Channel.TimeStepDivisorProperty.Writeable = false;
            Channel.TimeStepDivisorProperty.AuditLevel = AuditLevel.PrintMethod | AuditLevel.PrintConfiguration;

            Channel.SignalFactorProperty.DataType.Digits = DetectorChannelData.SignalFactorDigits;
            Channel.SignalFactorProperty.AuditLevel = AuditLevel.PrintMethod | AuditLevel.PrintConfiguration;
            // Initial signal factor from the channel parameters; UpdateChannelData refuses data
            // while this has no value.
            Channel.SignalFactorProperty.Update(DetectorChannelData.ChannelParameters.Factor);

            Channel.AcquisitionStateProperty.AuditLevel = AuditLevel.PrintMethod | AuditLevel.PrintConfiguration;

            Channel.NeedsIntegration = true;

            Channel.AverageProperty.ExcludeFromSymbolTable = false;
            // Average starts on and is shown in the symbol table; changes to it during preflight
            // are checked by OnPreflightSetProperty.
            Channel.AverageProperty.Update((int)CommonConstants.On);

            Channel.AverageProperty.OnPreflightSetProperty += OnPreflightSetProperty;

            Channel.AcquisitionOnCommand.OnPreflightCommand += OnPreflightCommand;
            Channel.AcquisitionOffCommand.OnPreflightCommand += OnPreflightCommand;

            Channel.OnPreflightBegin += OnPreflightBegin;
            Channel.OnPreflightEnd += OnPreflightEnd;
        }

        /// <summary>
        /// Maps DC amperometry nodes to DCAmp and integrated ones to IntAmp. Any other node gets an
        /// empty string, which Create never reaches because it calls this only for ED nodes.
        /// </summary>
        private string EDModeName()
        {
            switch (ConfigNode)
            {
                case ConfigNode.ED1DCAmpMain:
                case ConfigNode.ED1DCAmpTotal:
                case ConfigNode.ED2DCAmpMain:
                case ConfigNode.ED2DCAmpTotal:
                    return EDConstants.EdMode.DCAmp.ToString();
                case ConfigNode.ED1IntAmpMain:
                case ConfigNode.ED1IntAmpTotal:
                case ConfigNode.ED2IntAmpMain:
                case ConfigNode.ED2IntAmpTotal:
                    return EDConstants.EdMode.IntAmp.ToString();
                default:
                    break;
            }
            return string.Empty;
        }

        /// <summary>
        /// Starts a run. ResetData clears BufferFlushed, so incoming data is dropped until it is
        /// set again. The counters restart and the retention offset comes from the command's time:
        /// a command at 1.50 min has 9000 hundredths, giving an offset of 90000 ms.
        /// </summary>
        private void OnAcquisitionOn(CommandEventArgs args)
        {
            ResetData();

            StoredDataPoints = 0;
            AcquiredDataPoints = 0;

            AcquisitionOnOffsetMilliseconds = args.RetentionTime.HundredthSeconds * 10;

            // The wall-clock start is what the log methods use for ElapsedMs.
            AcquisitionOnDateTime = DateTime.Now;
            AcquisitionOnStopwatch.Restart();
        }

        /// <summary>
        /// Restarts the run's data: both counters restart at zero and the stopwatch restarts.
        /// BufferFlushed takes the given value.
        /// </summary>
        public void InitData(bool bufferFlushed)
        {
            BufferFlushed = bufferFlushed;
            StoredDataPoints = 0;
            AcquiredDataPoints = 0;
            AcquisitionOnStopwatch.Restart();
        }

        /// <summary>
        /// End of data clears BufferFlushed and the FIR downsampling value, as acquisition on does.
        /// </summary>
        private void OnDataFinished(DataFinishedEventArgs args)
        {
            ResetData();
        }

        /// <summary>
        /// The configured factor goes to the displayed SignalFactor property; only conversionFactor
        /// scales samples in Convert.
        /// </summary>
        public void UpdateSignalFactor(double configuredFactor, double conversionFactor)
        {
            Channel.SignalFactorProperty.Update(configuredFactor);
            ConversionFactor = conversionFactor;
        }

        /// <summary>
        /// Stores the rate as factor 1,000,000 over divisor rate*10000, so Interval works out to
        /// 1000/rate ms, rounded. For rate 10 the divisor is 100000, 1000000/100000 = 10, and 10 *
        /// 10 = 100 ms. Rate 0 rounds to divisor 0, and Interval falls back to 10 ms.
        /// </summary>
        public void UpdateDataCollectionRateData(double rate)
        {
            Channel.TimeStepFactorProperty.Update(s_TimeStepMax);
            Channel.TimeStepDivisorProperty.Update((int)Math.Round(rate * s_DataCollectionRateFactor));

            var timeStepFactor = Channel.TimeStepFactorProperty.Value;
            var timeStepDivisor = Channel.TimeStepDivisorProperty.Value;

            // Values are read back from the properties rather than taken from the computed
            // numbers, so Interval matches what the channel holds.
            if (timeStepFactor.HasValue && timeStepDivisor.HasValue)
            {
                var divisor = (double?)Channel.TimeStepDivisorProperty.Value;

                if (divisor.GetValueOrDefault() != 0)
                {
                    Interval =
                        TimeSpan.FromMilliseconds(
                            Math.Round((double)Channel.TimeStepFactorProperty.Value.Value /
                                       Channel.TimeStepDivisorProperty.Value.Value * 10.0));
                    return;
                }
            }
            Interval = DefaultInterval;
        }

        /// <summary>
        /// Throws on null input or a missing signal factor even when the data would be dropped.
        /// Samples are taken only while acquisition runs and BufferFlushed is set; otherwise the
        /// array is dropped and AcquiredDataPoints stays unchanged.
        /// </summary>
        public void UpdateChannelData(long[] dataPoints)
        {
            if (dataPoints == null)
            {
                throw new ArgumentNullException("dataPoints");
            }
            if (!Channel.SignalFactorProperty.Value.HasValue)
            {
                throw new InvalidOperationException("Must set SignalFactor.");
            }
            if (AcquisitionRunning && BufferFlushed)
            {
                if (DetectorFilter.FilterType == FilterType.NoFilter)
                {
                    // Logging runs before the AddPoint calls, so StoredDataPoints still holds the
                    // batch start.
                    LogAcquiredData(dataPoints);
                    Array.ForEach(dataPoints, AddPoint);
                }
                else
                {
                    LogFilterInputData(dataPoints);
                    FilterHelper.AddPoints(DetectorFilter, dataPoints);
                }
                // Counts raw samples before filtering; the log methods add the batch length
                // because they read this value before the increment.
                AcquiredDataPoints += dataPoints.Length;
            }
        }

        /// <summary>
        /// Tells the channel that no more data will come.
        /// </summary>
        internal void OnHardwareError()
        {
            Channel.NoMoreData();
        }

        /// <summary>
        /// After connecting, the acquisition state is set to Idle, so AcquisitionRunning starts out
        /// false.
        /// </summary>
        public override void DoTasksAfterConnect()
        {
            Channel.AcquisitionStateProperty.Update((int)CommonConstants.AcquisitionState.Idle);
        }

        private void ResetData()
        {
            BufferFlushed = false;
            FirFilterLongDownsampling = null;
        }

        /// <summary>
        /// Writes one line per raw sample with its raw value, timestamp and scaled value.
        /// StoredDataPoints does not advance inside this loop, so every line of a batch shows the
        /// retention time of the batch's first point.
        /// </summary>
        private void LogAcquiredData(long[] dataPoints)
        {
            if (!string.IsNullOrEmpty(OutputRawDataFilename) && dataPoints.Length > 0)
            {
                using (var sw = new StreamWriter(OutputRawDataFilename, true))
                {
                    for (var i = 0; i < dataPoints.Length; i++)
                    {
                        var dataPoint = Convert(dataPoints[i]);
                        sw.WriteLine(
                            "Name = {0}, interval = {1} ms, ElapsedMs = {2}, oldData = {3}, startTimestamp = {4}, newData = {5}, length = {6}, totalAcquiredPoints = {7}",
                            Channel.Name, Interval.TotalMilliseconds, (DateTime.Now - AcquisitionOnDateTime).TotalMilliseconds,
                            dataPoints[i].ToString("F0", CultureInfo.CurrentCulture),
                            dataPoint.Retention.ToString("F6", CultureInfo.CurrentCulture),
                            dataPoint.Data.ToString("F12", CultureInfo.CurrentCulture), dataPoints.Length,
                            AcquiredDataPoints + dataPoints.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one header per batch with the expected count of output points for the filter
        /// type, using integer division. With Step 10 and 1000 samples in total, the average filter
        /// gives (1000 - (512 + 15)) / 10 + 1 = 48, downsampling gives 999 / 10 + 1 = 100, and the
        /// long FIR filter gives 1000 / 10 = 100. Other types leave zero.
        /// </summary>
        private void LogFilterInputData(long[] dataPoints)
        {
            if (!string.IsNullOrEmpty(OutputRawDataFilename))
            {
                var totalAcquiredPoints = AcquiredDataPoints + dataPoints.Length;
                using (var sw = new StreamWriter(OutputRawDataFilename, true))
                {
                    var expectedPoints = 0;
                    switch (DetectorFilter.FilterType)
                    {
                        case FilterType.AverageFilter:
                            expectedPoints = (totalAcquiredPoints - (512 + 3 * DetectorFilter.Step / 2))/
                                             DetectorFilter.Step + 1;
                            break;
                        case FilterType.DownsamplingFilter:
                            expectedPoints = ((totalAcquiredPoints - 1)/DetectorFilter.Step) + 1;
                            break;
                        case FilterType.FirFilterLong:
                            expectedPoints = totalAcquiredPoints/DetectorFilter.Step;
                            break;
                    }
                    sw.WriteLine(
                        "Name = {0}, interval = {1} ms, ElapsedMs = {2}, Step = {3}, filterType = {4}, TimeStepFactor = {5}, TimeStepDivisor = {6}",
                        Channel.Name, Interval.TotalMilliseconds, (DateTime.Now - AcquisitionOnDateTime).TotalMilliseconds,
                        DetectorFilter.Step, DetectorFilter.FilterType, Channel.TimeStepFactorProperty.Value.Value,
                        Channel.TimeStepDivisorProperty.Value.Value);
                    sw.WriteLine("TotalAcquiredPoints = {0}, expectedPoints = {1}, dataPoints = {2}",
                                 totalAcquiredPoints, expectedPoints, dataPoints.Length);
                    sw.WriteLine(
                        "========== Stored data: ChannelName, index, timestamp, value, filtered data, signal factor (filtered data * signal factor = value)");
                }
            }
        }

        /// <summary>
        /// Writes one line per stored point: index, retention time, scaled value, the point as
        /// given and ConversionFactor, so that value = point * factor can be checked.
        /// </summary>
        private void LogFilteredPoint(long point, DataPointEx dataPoint)
        {
            if (!string.IsNullOrEmpty(OutputRawDataFilename))
            {
                using (var sw = new StreamWriter(OutputRawDataFilename, true))
                {
                    sw.WriteLine("{0}, {1}, {2}, {3} {4} {5}", Channel.Name, StoredDataPoints,
                                 dataPoint.Retention,
                                 dataPoint.Data.ToString("F12", CultureInfo.CurrentCulture), point,
                                 ConversionFactor.ToString("F12", CultureInfo.CurrentCulture));
                }
            }
        }

        /// <summary>
        /// Final step for every point, filtered or not: it converts the point, sends it to the
        /// channel, logs it, and then advances StoredDataPoints so the next point's time is one
        /// Interval later.
        /// </summary>
        public void AddPoint(long point)
        {
            var dataPoint = Convert(point);
            Channel.UpdateDataEx(new[]{dataPoint});
            LogFilteredPoint(point, dataPoint);
            StoredDataPoints++;
        }

        /// <summary>
        /// This channel ends the chain, so it has no next filter; both getting and setting throw.
        /// </summary>
        public IDataFilter<long> NextFilter
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// With offset 90000 ms, Interval 100 ms and 5 stored points, the retention time is 90500;
        /// the value is the point times ConversionFactor.
        /// </summary>
        private DataPointEx Convert(long point)
        {
            return new DataPointEx(
                AcquisitionOnOffsetMilliseconds + Interval.TotalMilliseconds * StoredDataPoints,
                point * ConversionFactor);
        }

        /// <summary>
        /// Each preflight starts with empty on and off lists and no Average, so results from an
        /// earlier preflight are dropped.
        /// </summary>
        private void OnPreflightBegin(PreflightEventArgs args)
        {
            PreflightData = new Preflight
                               {
                                   AcqOnRetentionTimes = new List<RetentionTime>(),
                                   AcqOffRetentionTimes = new List<RetentionTime>()
                               };
        }

        /// <summary>
        /// An error is audited when Average is set while acquisition would be running at that time
        /// and the value differs from the last one set in this preflight, or from the current
        /// property value if none was set. The new value is recorded either way.
        /// </summary>
        private void OnPreflightSetProperty(SetPropertyEventArgs args)
        {
            if (args.Property == Channel.AverageProperty)
            {
                var averageArgs = args as SetIntPropertyEventArgs;
                if (averageArgs != null)
                {
                    if (PreflightAcquisitionRunning(args.RetentionTime) &&
                        (((PreflightData.Average != null) &&
                          (averageArgs.NewValue != PreflightData.Average)) ||
                         ((PreflightData.Average == null) &&
                          (averageArgs.NewValue != Channel.AverageProperty.Value))))
                    {
                        Channel.AuditMessage(AuditLevel.Error, Resources.CantChangeAcquisitionParameters);
                    }
                    PreflightData.Average = averageArgs.NewValue;
                }
            }
        }

        /// <summary>
        /// Records each acquisition on and off time in command order; only the first entry of each
        /// list is read later.
        /// </summary>
        private void OnPreflightCommand(CommandEventArgs args)
        {
            if (args.Command == Channel.AcquisitionOnCommand)
            {
                PreflightData.AcqOnRetentionTimes.Add(args.RetentionTime);
            }
            else if (args.Command == Channel.AcquisitionOffCommand)
            {
                PreflightData.AcqOffRetentionTimes.Add(args.RetentionTime);
            }
        }

        private void OnPreflightEnd(PreflightEventArgs args)
        {
        }

        /// <summary>
        /// True if an acquisition on was recorded, no off was recorded at all, and the time is at
        /// or after the first on time; a live running acquisition also counts. An off at any time
        /// makes the preflight part false.
        /// </summary>
        public bool PreflightAcquisitionRunning(RetentionTime retentionTime)
        {
            return ((PreflightAcqOnTime != null) && (PreflightAcqOffTime == null) &&
                    (retentionTime != null) && !(retentionTime < PreflightData.AcqOnRetentionTimes[0])) ||
                   AcquisitionRunning;
        }

        /// <summary>
        /// Same preflight test, without the live acquisition state.
        /// </summary>
        public bool PreflightOnlyAcquisitionRunning(RetentionTime retentionTime)
        {
            return ((PreflightAcqOnTime != null) && (PreflightAcqOffTime == null) && (retentionTime != null) &&
                    !(retentionTime < PreflightData.AcqOnRetentionTimes[0]));
        }

        /// <summary>
        /// First recorded on time, or null before any preflight or when none was recorded.
        /// </summary>
        public RetentionTime PreflightAcqOnTime
        {
            get
            {
                return ((PreflightData == null) || (PreflightData.AcqOnRetentionTimes.Count <= 0)
                            ? null
                            : PreflightData.AcqOnRetentionTimes[0]);
            }
        }

        public RetentionTime PreflightAcqOffTime
        {
            get
            {
                return ((PreflightData == null) || (PreflightData.AcqOffRetentionTimes.Count <= 0)
                            ? null
                            : PreflightData.AcqOffRetentionTimes[0]);
            }
        }

        /// <summary>
        /// True once Average has been set during the current preflight.
        /// </summary>
        public bool PreflightAverage
        {
            get { return PreflightData.Average != null; }
        }

        /// <summary>
        /// Data gathered during one preflight pass.
        /// </summary>
        public class Preflight
        {
            public IList<RetentionTime> AcqOnRetentionTimes { get; set; }
            public IList<RetentionTime> AcqOffRetentionTimes { get; set; }
            public int? Average { get; set; }
        }
    }
}
