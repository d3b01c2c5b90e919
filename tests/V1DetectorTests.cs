/*
 * Runs the ED and QD detectors through a simulated session, setting properties and executing
 * commands as the host does. Changes that reach the emulator are polled with WaitFor, and
 * acquisition runs through Acquire, which switches the channels on until enough points arrive.
 * Preflight checks go through Check, which returns only the audit lines written by that preflight.
 * Start links a pump with flow, so the ED keeps its cell on. The filter test feeds points straight
 * into the filters and collects their output in a Sink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters;
using Mivotor.Chromeleon.HostStub;
using Mivotor.Chromeleon.Symbols;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ED and QD detectors, their channels, trend and pump
    /// link, driven as the host program does on the sample config in simulation mode.
    /// </summary>
    public class V1DetectorTests
    {
        /// <summary>
        /// This is the pump in the sample config that the ED is linked to.
        /// </summary>
        private const string PumpLink = @"Pump_1\Pump";

        [Fact]
        public void EdSettingsReachTheEmulatorAndTheWaveformIsUploadedAgain()
        {
            using (V1Session session = Start())
            {
                // DCAmp downloads the default DCAmp waveform, whose rate (10 Hz) the emulator reports.
                Set(session, "ED.Mode", "DCAmp");
                // Settings reach the emulator asynchronously, so the reported rate is polled.
                WaitFor(() => Text(session, "ED.ModuleDataCollectionRate") == "10.0 Hz");
                Assert.Equal("DCAmp waveform", Text(session, "ED.WaveformName"));
                // The PdH electrode also switches its power on.
                Set(session, "ED.Electrode", "PdH");
                WaitFor(() => Text(session, "ED.Electrode") == "PdH" && Text(session, "ED.PdHElectrodePower") == "On");

                Set(session, "ED.Mode", "IntAmp");
                Set(session, "ED.WaveformName", "Short");
                Command waveform = session.Find<Command>("ED.Waveform");
                // The last step at 0.4 s sets the waveform period, and 1 / 0.4 s gives the 2.5 Hz
                // awaited below.
                waveform.Execute(Arguments("Time=0", "Potential=0.1", "GainRegion=On"));
                waveform.Execute(Arguments("Time=0.1", "Potential=0.2", "Integration=On"));
                waveform.Execute(Arguments("Time=0.4", "Potential=-0.1", "LastStep=On"));
                WaitFor(() => Text(session, "ED.ModuleDataCollectionRate") == "2.5 Hz");
                // The name is not sent by itself; the next connect uploads the waveform's.
                Set(session, "ED.WaveformName", "Changed");
                session.Driver.Disconnect();
                session.Driver.Connect();
                // Reconnecting reads the waveform back from the module, so the name "Changed" that
                // was set locally is replaced by "Short".
                Assert.Equal("Short", Text(session, "ED.WaveformName"));
                Assert.Equal("IntAmp", Text(session, "ED.Mode"));
            }
        }

        [Fact]
        public void QdCellAndVoltageReachTheEmulatorAndAcquisitionGivesPoints()
        {
            using (V1Session session = Start())
            {
                // The emulator's board type is the config's QdBoardType 1.
                WaitFor(() => Text(session, "QD.BoardType") == "TwoRanges");
                Set(session, "QD.CellControl", "Off");
                WaitFor(() => Text(session, "QD.CellControl") == "Off");
                // Setting the voltage turns the cell on again.
                Set(session, "QD.Voltage", "7.5");
                // The voltage is shown with two decimals and the unit V.
                WaitFor(() => Text(session, "QD.AppliedVoltage") == "7.50 V" && Text(session, "QD.CellControl") == "On");

                IList<DataPointEx> points = Acquire(session, 3, "QD.QD_1");
                // 5 Hz of the module's 100 Hz, averaged by 20.
                Assert.Equal(new[] { 0.0, 200, 400 }, points.Take(3).Select(point => point.Retention));
                Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Text.Contains("failed"));
            }
        }

        [Fact]
        public void AcquisitionPutsFilteredPointsIntoTheMainAndTotalChannels()
        {
            using (V1Session session = Start())
            {
                IList<DataPointEx> points = Acquire(session, 4, "ED.ED_1_IntAmp", "ED.ED_1_IntAmp_Total");
                // 2 Hz from acquisition on; the total channel adds the emulator's offset (400000).
                Assert.Equal(new[] { 0.0, 500, 1000, 1500 }, points.Take(4).Select(point => point.Retention));
                // Zip pairs main and total points by index, and each difference must equal 400000
                // to three decimal places.
                Assert.All(points.Zip(session.Find<Channel>("ED.ED_1_IntAmp_Total").Points, (main, total) => total.Data - main.Data),
                    difference => Assert.Equal(400000, difference, 3));
                // The acquisition state has returned to Idle after Acquire switched acquisition
                // off.
                Assert.Equal("Idle", Text(session, "ED.ED_1_IntAmp.AcqState"));
            }
        }

        [Fact]
        public void TrendOfTheTotalSignalIsAuditedAtAcquisitionOff()
        {
            // Record 3: the trend is written when the acquisition stops.
            using (V1Session session = Start(V1Session.SampleConfig.Replace("<Record>2</Record>", "<Record>3</Record>")))
            {
                Acquire(session, 2, "ED.ED_1_IntAmp");
                // The trend entry is written after acquisition stops, so it is polled.
                WaitFor(() => session.Ddk.AuditTrail.Entries.Any(entry => entry.Level == AuditLevel.Info && entry.Text.StartsWith("ED: ")));
                // In IntAmp mode the trend has the unit of the IntAmp total channel.
                Assert.EndsWith(" nC", session.Ddk.AuditTrail.Entries.Last(entry => entry.Level == AuditLevel.Info).Text);
            }
        }

        [Fact]
        public void EdFollowsTheLinkedPump()
        {
            using (var session = new V1Session())
            {
                PumpFlowPort pump = session.Ddk.GetPumpFlowPort(PumpLink);
                // The session is made without Start, so the pump's flow is set here and its
                // display is checked.
                Assert.Equal("Pump", Text(session, "ED.PumpDeviceName"));
                pump.SetFlowRate(1.5f);
                Assert.Equal("1.5000 ml/min", Text(session, "ED.FlowRate"));

                // A prime message from the pump turns the ED cell off.
                pump.FirePumpMessage(PumpFlowPort_MessageEN.et_Prime);
                WaitFor(() => Text(session, "ED.CellControl") == "Off");
                Set(session, "ED.CellControl", "On");
                WaitFor(() => Text(session, "ED.CellControl") == "On");
                // Turning the cell on again and then stopping the flow shows that a flow of 0
                // turns the cell off by itself.
                pump.SetFlowRate(0);
                WaitFor(() => Text(session, "ED.CellControl") == "Off");
                string[] audit = session.Ddk.AuditTrail.Entries.Select(entry => entry.Text).ToArray();
                Assert.Contains("The cell control is turned off because the pump is priming.", audit);
                Assert.Contains("The cell control is turned off because the flow is 0.", audit);
            }
        }

        [Fact]
        public void PreflightRefusesWhatTheDetectorsRefuse()
        {
            using (V1Session session = Start())
            {
                // Each Check runs a manual preflight of the given steps and returns only the audit
                // lines that preflight wrote.
                Assert.Contains("ED: Abort: The voltage cannot be set in integrated amperometry mode.",
                    Check(session, Manual(), Assign(session, "ED.DcVoltage", "0.5")));
                // A DCAmp channel alone in IntAmp mode.
                Assert.Contains("ED: Abort: Only channels that do not match the IntAmp mode are acquiring data.",
                    Check(session, Manual(), Run(session, "ED.ED_1_DCAmp.AcqOn")));
                // Raising the lower pH limit to 1 puts a pH value of 0 outside the range, which
                // preflight reports as a warning.
                Assert.Contains("ED: Warning: The pH value 0 is outside the range 1 to 14.",
                    Check(session, Manual(), Assign(session, "ED.pH.LowerLimit", "1"), Run(session, "ED.ED_1_IntAmp.AcqOn")));
                // A program's waveform must end with a last step.
                Assert.Contains("ED: Abort: The waveform has no last step.",
                    Check(session, new RunContext { IsSample = true }, Run(session, "ED.Waveform", "Time=0", "Potential=0")));
                // The pump stops: the ED turns its cell off, and the QD may not turn its cell on.
                session.Ddk.GetPumpFlowPort(PumpLink).SetFlowRate(0);
                WaitFor(() => Text(session, "ED.CellControl") == "Off");
                Assert.Contains("ED: Abort: The cell must be turned on before data acquisition is turned on.",
                    Check(session, Manual(), Run(session, "ED.ED_1_IntAmp.AcqOn")));
                // The QD message text is not fixed in full, so only its device prefix and its
                // ending are matched.
                Assert.Contains(Check(session, Manual(), Assign(session, "QD.CellControl", "On")),
                    line => line.StartsWith("QD: ") && line.EndsWith("The cell cannot be turned on."));
            }
        }

        [Fact]
        public void EdRefusesValuesItCannotUseAndAdjustsTheRateToTheFilter()
        {
            using (V1Session session = Start())
            {
                // A voltage of 2.1 is out of range, and setting it throws instead of being
                // clamped.
                Assert.Throws<ArgumentOutOfRangeException>(() => Set(session, "ED.DcVoltage", "2.1"));

                // The FIR filter needs a whole fraction of the module's 2 Hz.
                Set(session, "ED.DataCollectionRate", "0.7");
                Acquire(session, 1, "ED.ED_1_IntAmp");
                // Whole fractions of 2 Hz are 1, 0.6667 and 0.5 Hz, and the nearest of them to 0.7
                // is 2 / 3, which is checked after an acquisition.
                Assert.Equal("0.6667 Hz", Text(session, "ED.DataCollectionRate"));
                Assert.Contains(session.Ddk.AuditTrail.Entries, entry => entry.Level == AuditLevel.Warning &&
                    entry.Text.StartsWith("The data collection rate is set to the nearest rate that supports filtering: 0"));

                Set(session, "ED.Mode", "DCAmp");
                // In DCAmp mode the waveform command is refused with an audit error rather than an
                // exception.
                session.Find<Command>("ED.Waveform").Execute(Arguments("Time=0", "Potential=0"));
                Assert.Contains(session.Ddk.AuditTrail.Entries, entry => entry.Level == AuditLevel.Error &&
                    entry.Text == "A waveform is not allowed in DC amperometry mode.");
            }
        }

        [Fact]
        public void DemoFileIsRecordedWithoutSimulationAndReplayedWithTheSignalFactor()
        {
            const string name = "V1DetectorTests.demo";
            string file = SharedHelper.GetDemoFileFullName(name);
            // Checking the demo option and naming the file turns on demo recording or replay.
            string demo = V1Session.SampleConfig.Replace("<Checked>false</Checked>", "<Checked>true</Checked>")
                .Replace("<File />", "<File>" + name + "</File>");
            try
            {
                // No simulation and a port that does not open: the driver falls back to the
                // emulator and records what it sends.
                using (V1Session session = Start(demo.Replace("<SimulationMode>True", "<SimulationMode>False")
                    .Replace("/dev/ttyS0", "/dev/none-V1DetectorTests")))
                {
                    Acquire(session, 3, "ED.ED_1_IntAmp");
                }
                EDData[] recorded = EDData.FromBytes(File.ReadAllBytes(file));
                Assert.True(recorded.Length >= 3);
                // Every record read back holds the emulator's offset of 400000.
                Assert.All(recorded, data => Assert.Equal(400000f, data.Offset));

                // Replayed in simulation: main = average * conversion factor * signal factor 2,
                // total = (average + offset) * conversion factor.
                File.WriteAllBytes(file, EDData.ToBytes(Enumerable.Repeat(new EDData(2f, 1f, 3f), 500).ToArray()));
                // The inserted Factor node gives the IntAmp main channel a signal factor of 2.
                using (V1Session session = Start(demo.Replace("<Name>ED</Name>", "<Name>ED</Name><ED1IntAmpMain><Factor>2</Factor></ED1IntAmpMain>")))
                {
                    IList<DataPointEx> points = Acquire(session, 2, "ED.ED_1_IntAmp", "ED.ED_1_IntAmp_Total");
                    Assert.All(points, point => Assert.Equal(12.0, point.Data));
                    Assert.All(session.Find<Channel>("ED.ED_1_IntAmp_Total").Points, point => Assert.Equal(9.0, point.Data));
                    Assert.Equal("2.000", Text(session, "ED.ED_1_IntAmp.SignalFactor"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FiltersAverageDownsampleAndWeighTheNewestPoint()
        {
            var average = new Sink();
            new SimpleAverageFilter(average, 2).AddPoints(new long[] { 1, 2, 3, 6, 7 });
            // Halves round to even; the unfinished bunch waits.
            Assert.Equal(new long[] { 2, 4 }, average);
            // A bunch width narrowed below the points already held averages them at the next point.
            var narrowed = new SimpleAverageFilter(average, 3);
            narrowed.AddPoints(new long[] { 1, 2 });
            narrowed.BunchWidth = 1;
            narrowed.AddPoints(new long[] { 3, 5 });
            // The second filter writes into the same sink, so 2 and 4 stay ahead of its output of
            // 2 and 5.
            Assert.Equal(new long[] { 2, 4, 2, 5 }, average);

            var downsampled = new Sink();
            new DownsamplingFilter<long>(downsampled, 3).AddPoints(new long[] { 1, 2, 3, 4, 5, 6, 7 });
            // Every third point is kept, starting with the first: 1, 4, 7.
            Assert.Equal(new long[] { 1, 4, 7 }, downsampled);

            // The first point fills the history; every second point gives an output.
            var fir = new Sink();
            new FirFilterLong(fir) { Downsampling = 2 }.AddPoints(new long[] { 0, 0, 0, 1000000 });
            // The three zero points contribute nothing, so the second output is the newest point
            // times the last coefficient over the sum of the coefficients, using integer division.
            Assert.Equal(new long[] { 0, 1000000L * FirFilterLong.LowPass.Last() / FirFilterLong.LowPass.Sum() }, fir);
        }

        #region Helpers

        /// <summary>
        /// Collects a filter's output; being a List, it can be compared directly with the expected
        /// values.
        /// </summary>
        private sealed class Sink : List<long>, IDataFilter<long>
        {
            public void AddPoint(long point)
            {
                Add(point);
            }
        }

        /// <summary>A session whose linked pump delivers flow, so the ED keeps its cell on.</summary>
        private static V1Session Start(string configXml = null)
        {
            var session = new V1Session(configXml);
            // A flow of 1 keeps the ED from turning its cell off when the flow is 0.
            session.Ddk.GetPumpFlowPort(PumpLink).SetFlowRate(1f);
            return session;
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The deadline of 8 seconds fails the test instead of letting it wait without end.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), "timed out");
                Thread.Sleep(50);
            }
        }

        private static string Text(V1Session session, string path)
        {
            return session.Find<Property>(path).ValueText;
        }

        private static void Set(V1Session session, string path, string value)
        {
            session.Find<Property>(path).SetFromHost(value);
        }

        private static IDictionary<string, string> Arguments(params string[] pairs)
        {
            // Each "name=value" string becomes one entry, and ToDictionary throws if a name
            // appears twice.
            return pairs.Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        /// <summary>Acquisition on for the channels until the first has count points, then off; its points.</summary>
        private static IList<DataPointEx> Acquire(V1Session session, int count, params string[] channels)
        {
            Channel[] found = channels.Select(session.Find<Channel>).ToArray();
            Array.ForEach(found, channel => channel.AcquisitionOnCommand.Execute());
            // Only the first channel is awaited, and the other channels are switched off at the
            // same moment.
            WaitFor(() => found[0].Points.Count >= count);
            Array.ForEach(found, channel => channel.AcquisitionOffCommand.Execute());
            // The returned list is the first channel's own Points collection.
            return found[0].Points;
        }

        private static RunContext Manual()
        {
            return Ddk.ManualContext();
        }

        private static IProgramStep Assign(V1Session session, string path, string value)
        {
            return new PropertyAssignmentStep(session.Find<Property>(path), value);
        }

        private static IProgramStep Run(V1Session session, string path, params string[] arguments)
        {
            return new CommandStep(session.Find<Command>(path), Arguments(arguments));
        }

        /// <summary>The audit lines ("device: level: text") of a preflight of the steps.</summary>
        private static string[] Check(V1Session session, RunContext runContext, params IProgramStep[] steps)
        {
            // Only entries added after this count are returned, so earlier audit lines do not
            // affect the check.
            int before = session.Ddk.AuditTrail.Entries.Count;
            runContext.ProgramSteps.AddRange(steps);
            session.Ddk.Preflight(runContext);
            // Each line reads "device: level: text", the form the preflight assertions match.
            return session.Ddk.AuditTrail.Entries.Skip(before).Select(entry => entry.Device + ": " + entry.Level + ": " + entry.Text).ToArray();
        }

        #endregion
    }
}
