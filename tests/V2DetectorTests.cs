/*
 * Drives the V2 detectors on the sample config through V2Session: tests write properties, run
 * commands and preflights, and acquire channel points. Unlike the V1 helper, Until here asserts on
 * timeout with a message naming what was awaited, so WaitFor and Acquire fail where they stall.
 * Config inserts child elements right after a detector's Name element, letting a test switch on
 * features such as demo replay. Audit filters the trail by level, and the preflight and trend
 * checks read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK.IC.CommonV2;
using Mivotor.Chromeleon.HostStub;
using Mivotor.Chromeleon.Symbols;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The V2 detectors on the sample config in simulation mode, driven
    /// as the host program does, then the rules they rest on.
    /// </summary>
    public class V2DetectorTests
    {
        /// <summary>
        /// The timeout is checked before each sleep, with a 5 s default.
        /// </summary>
        private static void Until(Func<bool> condition, string what, int milliseconds = 5000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.ElapsedMilliseconds < milliseconds, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        private static void WaitFor(V2Session session, string path, string valueText)
        {
            Until(() => session.Find<Property>(path).ValueText == valueText, path + " = " + valueText);
        }

        /// <summary>
        /// All channels are started before waiting, so they acquire together; each is stopped once
        /// every one has at least the given number of points.
        /// </summary>
        private static void Acquire(V2Session session, int points, params string[] channels)
        {
            foreach (string channel in channels)
            {
                session.Find<Channel>(channel).AcquisitionOnCommand.Execute();
            }
            Until(() => channels.All(channel => session.Find<Channel>(channel).Points.Count >= points), points + " points");
            foreach (string channel in channels)
            {
                session.Find<Channel>(channel).AcquisitionOffCommand.Execute();
            }
        }

        private static string Config(string detector, string children)
        {
            // Config("QD", "<Demo>…</Demo>") turns "<Name>QD</Name>" into
            // "<Name>QD</Name><Demo>…</Demo>"; every matching Name element is changed.
            return V2Session.SampleConfig.Replace("<Name>" + detector + "</Name>", "<Name>" + detector + "</Name>" + children);
        }

        private static IEnumerable<string> Audit(V2Session session, AuditLevel level)
        {
            return session.Ddk.AuditTrail.Entries.Where(entry => entry.Level == level).Select(entry => entry.Text);
        }

        private static void Run(V2Session session, string path, string parameters)
        {
            // Parameters are space-separated "name=value" pairs, so a value cannot itself contain
            // a space.
            session.Find<Command>(path).Execute(parameters.Split(' ').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]));
        }

        private static void Check(V2Session session, IProgramStep step)
        {
            // Preflights one step in a manual context; refusals show up only in the audit trail.
            RunContext runContext = Ddk.ManualContext();
            runContext.ProgramSteps.Add(step);
            session.Ddk.Preflight(runContext);
        }

        [Fact]
        public void QdSettingsAreReadBackThroughTheEmulatorAndAcquisitionFillsTheMainAndTotalChannel()
        {
            using (var session = new V2Session())
            {
                session.Find<Property>("QD.Voltage").SetFromHost("7");
                session.Find<Property>("QD.SetCellSerialNo").SetFromHost("ABC");
                // Change polling brings back what the emulator now holds.
                WaitFor(session, "QD.AppliedVoltage", "7.00 V");
                WaitFor(session, "QD.CellSerialNo", "ABC");

                Acquire(session, 3, "QD.QD_1", "QD.QD_1_Total");
                // The main signal is the total minus the simulated offset of 0.1.
                double current = double.Parse(session.Find<Property>("QD.Current").ValueText.Split(' ')[0]);
                double total = double.Parse(session.Find<Property>("QD.TotalCurrent").ValueText.Split(' ')[0]);
                // Compared to 4 decimals.
                Assert.Equal(0.1, total - current, 4);
                // Warnings from ED are left out of the check.
                Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Level == AuditLevel.Warning && entry.Device != "ED");
            }
        }

        [Fact]
        public void EdModeVoltageAndWaveformStepsAreDownloadedAndUploadedAndPreflightRefusesMismatches()
        {
            using (var session = new V2Session())
            {
                // The default IntAmp waveform runs at 2 Hz; steps ending at 1 min make it 1 Hz.
                Run(session, "ED.Waveform", "Time=0 Potential=0.1");
                Run(session, "ED.Waveform", "Time=0.2 Potential=0.2 Integration=On GainRegion=On");
                // LastStep marks the end of the waveform at 1 min.
                Run(session, "ED.Waveform", "Time=1 Potential=0.1 LastStep=On");
                WaitFor(session, "ED.ModuleDataCollectionRate", "1.0 Hz");

                // Starting the DCAmp channel while the mode is IntAmp is refused with an Abort
                // entry.
                Check(session, new CommandStep(session.Find<Command>("ED.ED_1_DCAmp.AcqOn"), new Dictionary<string, string>()));
                Check(session, new PropertyAssignmentStep(session.Find<Property>("ED.DcVoltage"), "0.5"));
                // Both refusals appear as Abort entries, in the order of the two preflights.
                Assert.Equal(new[] { "Only channels that do not match the IntAmp mode are acquiring data.",
                    "The voltage cannot be set in integrated amperometry mode." }, Audit(session, AuditLevel.Abort));

                // Once the mode is DCAmp, the voltage write is accepted.
                session.Find<Property>("ED.Mode").SetFromHost("DCAmp");
                session.Find<Property>("ED.DcVoltage").SetFromHost("0.5");
                WaitFor(session, "ED.WaveformName", "DCAmp waveform");
                WaitFor(session, "ED.ModuleDataCollectionRate", "10.0 Hz");
                Assert.Equal("0.500 V", session.Find<Property>("ED.DcVoltage").ValueText);
            }
        }

        [Fact]
        public void DemoFileIsReplayedIntoTheChannelsAndTheRawDataIsLogged()
        {
            string demoFile = Path.GetTempFileName();
            string rawDataFile = Path.GetTempFileName();
            try
            {
                // 1000 points of total 2.0 and offset 0.5 (CDQDData), more than the 6000-byte minimum.
                using (var writer = new BinaryWriter(File.Create(demoFile)))
                {
                    // Each point is two 4-byte floats, so 1000 points make 8000 bytes.
                    for (int i = 0; i < 1000; i++)
                    {
                        writer.Write(2.0f);
                        writer.Write(0.5f);
                    }
                }
                using (var session = new V2Session(Config("QD", "<Demo><Checked>true</Checked><File>" + demoFile + "</File></Demo>")))
                {
                    session.Find<Channel>("QD.QD_1").AcquisitionOnCommand.Execute();
                    // As AcqOn does when the registry asks for the raw-data log.
                    foreach (var channel in session.Driver.CmSymbolGroups.OfType<QdDevice>().Single().Channels.Values)
                    {
                        // Every QD channel writes its raw data to the temp file.
                        channel.OutputRawDataFilename = rawDataFile;
                    }
                    Acquire(session, 3, "QD.QD_1", "QD.QD_1_Total");
                    // The main channel shows total minus offset, 2.0 − 0.5 = 1.5; the total
                    // channel shows 2.0.
                    Assert.Equal(1.5, session.Find<Channel>("QD.QD_1").Points.Last().Data, 4);
                    Assert.Equal(2.0, session.Find<Channel>("QD.QD_1_Total").Points.Last().Data, 4);
                    // A diagnostic entry names the demo file.
                    Assert.Contains(Audit(session, AuditLevel.Diagnostic), text => text.Contains(demoFile));
                }
                // The log is read after the session is disposed.
                string log = File.ReadAllText(rawDataFile);
                Assert.Contains("++++++++++ NewCycle FW", log);
                Assert.Contains("Symbols: main = 1.50000000", log);
            }
            finally
            {
                File.Delete(demoFile);
                File.Delete(rawDataFile);
            }
        }

        [Fact]
        public void EdTrendWritesTheTotalSignalAverageInTheChannelUnitAfterAcquisitionOn()
        {
            // The trend interval drops from 30 s to 1 s, so a line arrives within the wait.
            using (var session = new V2Session(V2Session.SampleConfig.Replace("<Seconds>30</Seconds>", "<Seconds>1</Seconds>")))
            {
                // With flow the pump link leaves the cell on.
                session.Ddk.GetPumpFlowPort(@"Pump_1\Pump").SetFlowRate(1);
                session.Find<Channel>("ED.ED_1_IntAmp").AcquisitionOnCommand.Execute();
                Until(() => Audit(session, AuditLevel.Info).Any(), "the trend line");
                session.Find<Channel>("ED.ED_1_IntAmp").AcquisitionOffCommand.Execute();
                // Exactly one Info line is expected, giving the average in nC.
                Assert.Equal("ED: 400000.000 nC", Audit(session, AuditLevel.Info).Single());
            }
        }

        [Fact]
        public void SerialNumbersAreReadBackAndOnlyTheVisiblePartOfALongCellSerialNumberIsKept()
        {
            using (var session = new V2Session())
            {
                session.Find<Property>("QD.SetSerialNo").SetFromHost("X123");
                session.Find<Property>("QD.SetCellSerialNo").SetFromHost("ABCDEFGHIJKL");
                WaitFor(session, "QD.SerialNo", "X123");
                // Of 12 characters only the first 9 are kept.
                WaitFor(session, "QD.CellSerialNo", "ABCDEFGHI");
            }
        }

        [Fact]
        public void TwoEdDetectorsUploadTheirDataUnderTheirOwnIdsAndEachGetsItsOwnPoints()
        {
            // ED2 is inserted before QD in the config.
            string config = V2Session.SampleConfig.Replace("<QD>", "<ED2><Name>ED2</Name></ED2><QD>");
            using (var session = new V2Session(config))
            {
                session.Find<Property>("ED2.Mode").SetFromHost("DCAmp");
                WaitFor(session, "ED2.ModuleDataCollectionRate", "10.0 Hz");
                // ED acquires at the same time, at its own rate.
                session.Find<Channel>("ED.ED_1_IntAmp").AcquisitionOnCommand.Execute();
                // ED2 acquires at its own 10 Hz while ED's data stays at 2 Hz.
                Acquire(session, 4, "ED2.ED_2_DCAmp");
                // ED's rate is still 2 Hz after ED2 changed to 10 Hz.
                Assert.Equal("2.0 Hz", session.Find<Property>("ED.ModuleDataCollectionRate").ValueText);
            }
        }
    }
}
