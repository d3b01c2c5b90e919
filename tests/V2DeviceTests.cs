/*
 * Drives the V2 devices end to end, as the host would: it sets properties and runs commands
 * through a session connected in simulation mode, then polls the shown values until the emulator's
 * replies arrive. Every wait goes through Until. Value and Audited read a property's formatted
 * text and search the audit trail, so the checks compare display strings such as "37.0 °C" rather
 * than raw numbers. One test builds the driver without a session so it can read values before and
 * after Connect. Another test adds a module-side change through a nested symbol group that answers
 * a single simulated-changes request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK.IC.CommonV2;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Driver;
using Mivotor.Chromeleon.HostStub;
using Mivotor.Chromeleon.Symbols;
using Xunit;
using UsbCommunication = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.Communication;

namespace Tests
{
    /// <summary>
    /// The V2 devices as the host program drives them, on the sample config in
    /// simulation mode.
    /// </summary>
    public class V2DeviceTests
    {
        /// <summary>
        /// Checks the condition, and if it is false checks the deadline before sleeping 50 ms and
        /// trying again. A condition that is already true returns at once, and one that never holds
        /// fails with "timed out" after about the given number of seconds instead of hanging.
        /// </summary>
        internal static void Until(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Find throws ArgumentException for a missing path or a symbol that is not a Property, so
        /// a misspelt path fails with the path in the message. ValueText is the formatted text,
        /// with units, "&lt;unknown&gt;" or "---".
        /// </summary>
        private static string Value(V2Session session, string path)
        {
            return session.Find<Property>(path).ValueText;
        }

        /// <summary>
        /// The device must match exactly, but the text only has to contain the fragment. Every
        /// entry so far is searched, including those written by earlier steps of the same test.
        /// </summary>
        private static bool Audited(V2Session session, string device, string text)
        {
            return session.Ddk.AuditTrail.Entries.Any(entry => entry.Device == device && entry.Text.Contains(text));
        }

        [Fact]
        public void TemperatureSetPointTurnsTheModeOnAndIsReachedStepByStep()
        {
            using (var session = new V2Session())
            {
                // Forcing Mode Off first, and waiting for it, makes the later "On" a result of the
                // set point and not a state left over from the connect.
                session.Find<Property>("DC.CellHeater.Mode").SetFromHost("Off");
                Until(() => Value(session, "DC.CellHeater.Mode") == "Off");
                session.Find<Property>("DC.CellHeater.TemperatureSet").SetFromHost("37");

                // The set point queues Mode On after it; the emulator ramps 0.5 ° per poll.
                Until(() => Value(session, "DC.CellHeater.Status") == "Heat" && Value(session, "DC.CellHeater.TemperatureState") == "NotReady");
                // Checked only after Heat and NotReady are seen, which shows that the queued Mode
                // On has already been processed.
                Assert.Equal("On", Value(session, "DC.CellHeater.Mode"));
                // The ramp has to land exactly on the formatted "37.0 °C" together with Ready
                // within Until's default ten seconds. After that, Status is expected to have
                // settled at Constant.
                Until(() => Value(session, "DC.CellHeater.TemperatureActual") == "37.0 °C" && Value(session, "DC.CellHeater.TemperatureState") == "Ready");
                Assert.Equal("Constant", Value(session, "DC.CellHeater.Status"));
            }
        }

        [Fact]
        public void RelaySwitchesForItsDurationValveCountsAndInputIsPolled()
        {
            using (var session = new V2Session())
            {
                // These values come from the reads made while connecting, before any command is
                // sent.
                Assert.Equal("0v", Value(session, "DC.TTL_Input_1.State"));
                Assert.Equal("Normal_Edge", Value(session, "DC.TTL_Input_1.Mode"));

                // State shows what was requested and ActualState what the module reports, so the
                // test waits on ActualState.
                session.Find<Command>("DC.Relay_1.Closed").Execute(new Dictionary<string, string> { { "Duration", "1" } });
                Until(() => Value(session, "DC.Relay_1.ActualState") == "Closed");
                Assert.Equal("Closed", Value(session, "DC.Relay_1.State"));
                // The duration timer sends the other state, then clears the duration.
                Until(() => Value(session, "DC.Relay_1.ActualState") == "Open");
                // Once the timer has cleared it, the duration shows as "<unknown>" instead of a
                // number.
                Assert.Equal("<unknown>", Value(session, "DC.Relay_1.Duration"));

                session.Find<Command>("DC.InjectValve_1.InjectPosition").Execute();
                Until(() => Value(session, "DC.InjectValve_1.ActualState") == "InjectPosition");

                // Counter 11 against a warning of 5: a batch warns; a warning above the limit is an error.
                session.Find<Property>("DC.InjectValve_1.ValveCycle.LowAlarm").SetFromHost("5");
                // Waiting for the read-back makes sure the preflight compares the counter against
                // the threshold the module actually holds.
                Until(() => Value(session, "DC.InjectValve_1.ValveCycle.LowAlarm") == "5");
                // The counter check is made by the preflight. Each call adds audit entries, which
                // Audited then searches.
                session.Ddk.BatchPreflight(new BatchPreflight());
                Assert.True(Audited(session, "InjectValve_1", "(11) has reached its warning threshold of 5"));
                // A warning of 16000 lies above the limit, so the next preflight audits the limit
                // message instead of the warning.
                session.Find<Property>("DC.InjectValve_1.ValveCycle.LowAlarm").SetFromHost("16000");
                Until(() => Value(session, "DC.InjectValve_1.ValveCycle.LowAlarm") == "16000");
                session.Ddk.BatchPreflight(new BatchPreflight());
                Assert.True(Audited(session, "InjectValve_1", "must not exceed the limit"));

                session.Find<Command>("DC.InjectValve_1.ResetValveCycle").Execute();
                // The reset is confirmed only when ProgrammedValue reads back "0".
                Until(() => Value(session, "DC.InjectValve_1.ValveCycle.ProgrammedValue") == "0");
            }
        }

        [Fact]
        public void InjectValveStateReachesItsInputPortAndASampleCountsTheInjection()
        {
            using (var session = new V2Session())
            {
                // The port takes a backslash path, not the dotted symbol path. Waiting for false
                // makes sure the port already shows the valve's starting position before the test
                // switches it.
                var port = (InputPort)session.Ddk.AllocatePort(session.Driver, Mivotor.Chromeleon.DDK.PortTypes.Input, "DC\\InjectValve_1");
                Until(() => port.State == false);
                // With a sample begun, the switch counts as an injection, so the counter goes from
                // 11 to 12.
                session.Ddk.Broadcast(Broadcast.BeginSample);
                session.Find<Command>("DC.InjectValve_1.InjectPosition").Execute();

                Until(() => port.State == true);
                Until(() => Value(session, "DC.InjectValve_1.ValveCycle.ProgrammedValue") == "12");
            }
        }

        [Fact]
        public void AnalogOutSettingsAreSentAndReadBack()
        {
            using (var session = new V2Session())
            {
                // All four settings and Mark are sent one after another with no waits in between.
                session.Find<Property>("ED.ED_1_Analog_Out.Polarity").SetFromHost("Positive");
                session.Find<Property>("ED.ED_1_Analog_Out.Offset_Level").SetFromHost("10");
                session.Find<Property>("ED.ED_1_Analog_Out.Recorder_Calibration").SetFromHost("FullScale");
                session.Find<Property>("ED.ED_1_Analog_Out.Recorder_Range").SetFromHost("50");
                session.Find<Command>("ED.ED_1_Analog_Out.Mark").Execute();

                // Recorder_Range was the last one set, so once its read-back "50.000 nA" appears,
                // the settings sent before it are expected to be read back as well.
                Until(() => Value(session, "ED.ED_1_Analog_Out.Recorder_Range") == "50.000 nA");
                Assert.Equal("Positive", Value(session, "ED.ED_1_Analog_Out.Polarity"));
                Assert.Equal("10 %", Value(session, "ED.ED_1_Analog_Out.Offset_Level"));
                Assert.Equal("FullScale", Value(session, "ED.ED_1_Analog_Out.Recorder_Calibration"));
                // The QD output still shows Negative, so setting ED's polarity did not reach the
                // other detector's output.
                Assert.Equal("Negative", Value(session, "QD.QD_1_Analog_Out.Polarity"));
                Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Level == AuditLevel.Error);
            }
        }

        [Fact]
        public void CalibrationHoldsTheLockThenMovesCurrentToPrevious()
        {
            using (var session = new V2Session())
            {
                // Captured before calibrating so the test can check later that the current date
                // moved into previous and the factory date stayed as it was.
                string oldDate = Value(session, "CD.CD_Calibration.FineOffsetCurrentDate");
                string factoryDate = Value(session, "CD.CD_Calibration.FineOffsetFactoryDate");
                session.Find<Command>("CD.CD_Calibration.CellOffset").Execute();
                // Checked with no wait: "Calibrating..." is already audited when Execute returns.
                Assert.True(Audited(session, "CD_Calibration", "Calibrating..."));

                // While the lock is held: another calibration is refused, another device's command dropped.
                session.Find<Command>("QD.QD_Calibration.OffsetSlope").Execute();
                // The refusal is checked at once and is expected as an Alert entry under the
                // second calibration device.
                Assert.Contains(session.Ddk.AuditTrail.Entries, entry => entry.Device == "QD_Calibration" && entry.Level == AuditLevel.Alert);
                // A set on a device other than the one holding the lock is dropped, and the
                // message about it is audited under CD_Calibration.
                session.Find<Property>("DC.Relay_2.State").SetFromHost("Closed");
                Until(() => Audited(session, "CD_Calibration", "The command is ignored."));

                // One history per change poll: fine, mid, then coarse.
                Until(() => Value(session, "CD.CD_Calibration.CoarseOffsetCurrentVal") == "1.000000");
                // Coarse is the last of the three histories, so once it reads 1.000000 the fine
                // one has already shifted: its previous value and date take the old current ones,
                // and its factory date keeps its value.
                Assert.Equal("1.000000", Value(session, "CD.CD_Calibration.FineOffsetCurrentVal"));
                Assert.Equal("0.000000", Value(session, "CD.CD_Calibration.FineOffsetPreviousVal"));
                Assert.Equal(oldDate, Value(session, "CD.CD_Calibration.FineOffsetPreviousDate"));
                Assert.Equal(factoryDate, Value(session, "CD.CD_Calibration.FineOffsetFactoryDate"));

                // Gets 6 seconds instead of the default 10. Relay_2 still shows Open afterwards
                // because its Closed set was dropped while the lock was held.
                Until(() => Audited(session, "CD_Calibration", "Calibration finished."), 6);
                Assert.Equal("Open", Value(session, "DC.Relay_2.State"));
                // The refused calibration must never have started.
                Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Device == "QD_Calibration" && entry.Text == "Calibrating...");
            }
        }

        [Fact]
        public void TemperatureCalibrationResetKeepsTheFactoryHistory()
        {
            using (var session = new V2Session())
            {
                session.Find<Command>("DC.Column_TC.Column_TC_Calibration.ResetSlopeAndOffset").Execute();
                string calibration = "DC.Column_TC.Column_TC_Calibration.";
                // After the reset, each current value moves into previous while the factory value
                // and date stay: slope goes from 0.8 back to 1, and offset goes from -1 back to 0.
                Until(() => Value(session, calibration + "Temperature2SlopeCurrentVal") == "1.000000");
                Assert.Equal("0.800000", Value(session, calibration + "Temperature2SlopePreviousVal"));
                Assert.Equal("1.200000", Value(session, calibration + "Temperature2SlopeFactoryVal"));
                Assert.Equal("---", Value(session, calibration + "Temperature2SlopeFactoryDate"));
                Until(() => Value(session, calibration + "TemperatureOffsetCurrentVal") == "0.000000");
                Assert.Equal("-1.000000", Value(session, calibration + "TemperatureOffsetPreviousVal"));
                Assert.Equal("1.000000", Value(session, calibration + "TemperatureOffsetFactoryVal"));
            }
        }

        [Fact]
        public void UsageBlocksShowResetValuesUntilTheModuleReportsThem()
        {
            // Built without a session so the values can be read before Connect, while the blocks
            // still show their reset text: "---", "0" and "<unknown>".
            var ddk = new Ddk();
            var driver = new IcDriverV2(ddk, V2Session.SampleConfig);
            Func<string, string> value = path => ((Property)ddk.Find(path)).ValueText;
            Assert.Equal("---", value("DC.Cartridge.InstalledDate"));
            Assert.Equal("0", value("DC.Suppressor.TotalInjections"));
            Assert.Equal("<unknown>", value("DC.Suppressor.Week01Voltage"));
            // Connect fills the blocks from the module's replies. The finally block disconnects
            // even when an assertion fails.
            driver.Connect();
            try
            {
                Assert.Equal("4000", value("DC.Cartridge.TotalInjections"));
                Assert.Equal("KOH", value("DC.Cartridge.EluentTypeSeen01"));
                Assert.Equal("200.0 psi", value("DC.Cartridge.Week26AveragePressure"));
                Assert.Equal("Steril", value("DC.Suppressor.EluentTypeSeen01"));
                // An eluent slot the module did not fill shows as an empty string, not as
                // "<unknown>".
                Assert.Equal(string.Empty, value("DC.Suppressor.EluentTypeSeen05"));
                // Andromeda weeks keep current before voltage.
                Assert.Equal("2.0 A", value("DC.Suppressor.Week01Current"));
                Assert.Equal("3.0 V", value("DC.Suppressor.Week01Voltage"));
                Assert.Equal("5 A/V-h", value("DC.Suppressor.TotalSetPointHoursSeen"));
            }
            finally
            {
                driver.Disconnect();
            }

            // With that config flag set to false, the week values read the same, but the hours
            // come from TotalCurrentSetHoursSeen in A-h and MaxVoltageSeen gets a value.
            using (var session = new V2Session(V2Session.SampleConfig.Replace("<Andromeda>true</Andromeda>", "<Andromeda>false</Andromeda>")))
            {
                Assert.Equal("2.0 A", Value(session, "DC.Suppressor.Week01Current"));
                Assert.Equal("3.0 V", Value(session, "DC.Suppressor.Week01Voltage"));
                Assert.Equal("5 A-h", Value(session, "DC.Suppressor.TotalCurrentSetHoursSeen"));
                Assert.Equal("2.0 V", Value(session, "DC.Suppressor.MaxVoltageSeen"));
            }
        }

        [Fact]
        public void HardwareOptionRemovedByTheModuleIsReported()
        {
            using (var session = new V2Session())
            {
                // A concurrent queue is used because the handler may run on a thread other than
                // the test's, which is reading the queue inside Until.
                var changes = new System.Collections.Concurrent.ConcurrentQueue<OptionChangedEventArgs>();
                session.Driver.HardwareOptionChanged += (sender, args) => changes.Enqueue(args);
                // Index 1 is the option expected to be Column_TC, and index 0 is expected to stay
                // installed.
                HardwareOption option = session.Driver.HardwareOptions[1];
                // The casts expect the link to be the USB communication whose data provider, in
                // simulation mode, is the emulator.
                var emulator = (Emulator)((UsbCommunication)session.Driver.Communication).DataProvider;
                // The module reports the column heater removed, as a change.
                emulator.SymbolGroups = emulator.SymbolGroups.Concat(new[] { new ModuleChange(option.FirmwareCommandInfo, 0) }).ToList();

                OptionChangedEventArgs change = null;
                // TryPeek hands out the first queued event once there is one. Assert.Single then
                // checks that exactly one change was raised.
                Until(() => changes.TryPeek(out change));
                Assert.Single(changes);
                Assert.Equal(Mivotor.Chromeleon.DDK.IC.Common.ConfigNode.Column_TC, change.ConfigNode);
                Assert.False(change.NewOption);
                Assert.False(option.Installed);
                // OptionChanged is expected to be false once the driver has handled the removal.
                Assert.False(option.OptionChanged);
                Assert.True(Audited(session, "DC", "Hardware option Column_TC removed."));
                Assert.True(session.Driver.HardwareOptions[0].Installed);
            }
        }

        /// <summary>Stand-in for the module's side: one simulated change, the reply to a Get.</summary>
        private sealed class ModuleChange : SymbolGroup
        {
            /// <summary>
            /// Holds the reply bytes until the first request and is null after that.
            /// </summary>
            private byte[] m_Change;

            /// <summary>
            /// Builds the Get response for the getter, carrying the value, and registers a handler
            /// for the simulated-changes command. The handler returns the reply on the first
            /// request and null on every later one, so the change is reported only once.
            /// </summary>
            public ModuleChange(IFirmwareCommandInfo getter, short value)
            {
                m_Change = CommunicationHelper.DefaultGetResponse(FirmwareCommand.ToBytes(FirmwareCommand.CreateCommand(getter)), value);
                EmulatorHelper.Add(GetSimulatedChangesCommand.FirmwareCommandInfo, request =>
                {
                    byte[] change = m_Change;
                    m_Change = null;
                    return change;
                });
            }

            /// <summary>
            /// With no status commands, polling sends nothing for this group; it only exists for
            /// its handler.
            /// </summary>
            protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
            {
                return new IFirmwareCommand[0];
            }
        }
    }
}
