/*
 * Drives the V1 driver through V1Session as the host would: tests write properties, run commands
 * and then poll the property text until the driver's read-back shows the expected value. WaitFor
 * and Until are the shared waiting pair, and V1ServiceTests calls them too. Until only sleeps and
 * returns, so the assertion in WaitFor is what fails a test when a value never arrives. Set, Text
 * and Run reach symbols by their dotted path. AssertNoFailedCommand ends most tests by scanning
 * the session's audit trail. Each test opens its own session in a using block, so the driver is
 * disconnected even when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.HostStub;
using Xunit;

namespace Tests
{
    /// <summary>Analog out, temperature, relays and valves, TTL inputs and calibrations, through the driver.</summary>
    public class V1DeviceTests
    {
        /// <summary>Waits until the property shows the text: the driver reads the firmware back once a second.</summary>
        internal static void WaitFor(Ddk ddk, string path, string text, double seconds = 4)
        {
            // The property is looked up once, so each poll below only rereads ValueText instead of
            // searching the symbol tree again; a path naming a symbol that is not a Property
            // throws InvalidCastException here.
            var property = (Property)ddk.Find(path);
            // Until returns quietly on timeout, so a slow read-back is reported by the next
            // assertion as a mismatch that shows the last text seen, not as a timeout.
            Until(() => property.ValueText == text, seconds);
            Assert.Equal(text, property.ValueText);
        }

        /// <summary>
        /// Polls the condition every 20 ms until it holds or the given seconds have passed, and
        /// never throws. The condition is tested before the clock, so a condition that is already
        /// true returns without sleeping, and one last check runs after the time is up; the default
        /// 4 s in WaitFor allows about 200 polls.
        /// </summary>
        internal static void Until(Func<bool> condition, double seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(20);
            }
        }

        private static void Set(V1Session session, string path, string value)
        {
            // SetFromHost takes the value as host text, so numbers are given as strings such as
            // "0.01" and the driver parses them.
            session.Find<Property>(path).SetFromHost(value);
        }

        private static string Text(V1Session session, string path)
        {
            // ValueText is the formatted display text with units, so an Offset_Level written as
            // "10" reads back as "10 %".
            return session.Find<Property>(path).ValueText;
        }

        private static void Run(V1Session session, string path, params string[] parameters)
        {
            // Each parameter is "name=value"; for example "Duration=1" becomes the entry Duration
            // → 1. A parameter without '=' throws IndexOutOfRangeException, a repeated name makes
            // ToDictionary throw, and text after a second '=' is dropped because only the first
            // two parts are used. With no parameters, the command gets an empty dictionary.
            session.Find<Command>(path).Execute(parameters.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]));
        }

        private static void AssertNoFailedCommand(V1Session session)
        {
            // The whole trail of the session is searched, so a "failed" entry logged at any point
            // in the test fails it; the match is a case-sensitive substring.
            Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Text.Contains("failed"));
        }

        [Fact]
        public void AnalogOutSettingsAreSentAndReadBack()
        {
            using (var session = new V1Session())
            {
                // Property paths are the device path plus the property name, so the prefix keeps
                // its trailing dot.
                const string ao = "ED.ED_1_Analog_Out.";
                Set(session, ao + "Polarity", "Positive");
                Set(session, ao + "Offset_Level", "10");
                Set(session, ao + "Recorder_Calibration", "Zero");
                Set(session, ao + "Full_Scale", "0.01");
                Set(session, ao + "Recorder_Range", "2.5");
                // Mark is run with no parameters, which Run turns into an empty dictionary.
                Run(session, ao + "Mark");

                // Full scale is not polled: the write shows at once.
                Assert.Equal("0.01", Text(session, ao + "Full_Scale"));
                // Waiting on the recorder range stands in for waiting on one poll; the remaining
                // settings are then asserted without waiting, because they are expected from the
                // same read-back. The "2.5" written comes back formatted as "2.500 nA".
                WaitFor(session.Ddk, ao + "Recorder_Range", "2.500 nA");
                Assert.Equal("Positive", Text(session, ao + "Polarity"));
                Assert.Equal("10 %", Text(session, ao + "Offset_Level"));
                Assert.Equal("Zero", Text(session, ao + "Recorder_Calibration"));
                AssertNoFailedCommand(session);
            }
        }

        [Fact]
        public void TemperatureSetPointIsReachedWithStatusAndReadyState()
        {
            using (var session = new V1Session())
            {
                const string heater = "DC.CellHeater.";
                Set(session, heater + "ReadyTempDelta", "0.1");
                // The ready delta is written before the set point, so the delta is already in
                // place when the heater starts moving toward 36.
                Set(session, heater + "TemperatureSet", "36");

                // The emulator moves 0.5 a poll: 35.5 is heating and outside the ready delta.
                WaitFor(session.Ddk, heater + "TemperatureState", "Busy");
                // Status is read right after Busy appears, without a wait, because both come from
                // the same poll.
                Assert.Equal("Heat", Text(session, heater + "Status"));
                // The 4 s default wait must cover the whole climb at 0.5 per poll from the
                // starting temperature.
                WaitFor(session.Ddk, heater + "TemperatureState", "Ready");
                Assert.Equal("36.0 °C", Text(session, heater + "TemperatureActual"));
                Assert.Equal("36.0 °C", Text(session, heater + "TemperatureSet"));
                Assert.Equal("Constant", Text(session, heater + "Status"));
                // The ready delta is kept by the driver, not overwritten by the poll.
                Assert.Equal("0.1 °C", Text(session, heater + "ReadyTempDelta"));

                Set(session, heater + "Mode", "Off");
                // Mode is read back through polling, so the test waits instead of asserting at
                // once.
                WaitFor(session.Ddk, heater + "Mode", "Off");
                AssertNoFailedCommand(session);
            }
        }

        [Fact]
        public void ProgrammedSetPointsAreSharedWithTheDetectorsPreflight()
        {
            using (var session = new V1Session())
            {
                // A manual context holds one program step that assigns 40 to the cell heater.
                // Preflight checks that step without sending it to the device and leaves its
                // findings in context.CustomData.
                RunContext context = Ddk.ManualContext();
                context.ProgramSteps.Add(new PropertyAssignmentStep(session.Find<Property>("DC.CellHeater.TemperatureSet"), "40"));
                session.Ddk.Preflight(context);

                // The cast assumes the preflight stored a PreflightSharedParameters in CustomData;
                // any other type throws InvalidCastException.
                var shared = (PreflightSharedParameters)context.CustomData;
                Assert.Equal(40, shared.CdCellHeaterSetPoint);
                // Only the cell heater is in the program, so the column and compartment set points
                // keep the 30 they hold otherwise.
                Assert.Equal(30, shared.ColumnHeaterSetPoint);
                Assert.Equal(30, shared.CompartmentHeaterSetPoint);
            }
        }

        [Fact]
        public void RelaySwitchedOnForADurationSwitchesBack()
        {
            using (var session = new V1Session())
            {
                // Closed is a command with a Duration parameter, here 1 s, after which the relay
                // is expected to switch back by itself.
                Run(session, "DC.Relay_1.Closed", "Duration=1");

                // The duration is shown at once with two decimals, before any poll.
                Assert.Equal("1.00 s", Text(session, "DC.Relay_1.Duration"));
                WaitFor(session.Ddk, "DC.Relay_1.State", "Closed");
                WaitFor(session.Ddk, "DC.Relay_1.State", "Open");
                // Once the relay has switched back, the duration is cleared and shows "<unknown>".
                Assert.Equal("<unknown>", Text(session, "DC.Relay_1.Duration"));
                AssertNoFailedCommand(session);
            }
        }

        [Fact]
        public void OutputRules_DurationAloneRevertsTheStateAndInTransitIsNotSettable()
        {
            using (var session = new V1Session())
            {
                // A duration set on its own counts down from the current (open) state and then reverses it.
                Set(session, "DC.Relay_2.Duration", "0.5");
                // Relay_2 was open, so the countdown first switches it to Closed; the test only
                // checks that reversed state.
                WaitFor(session.Ddk, "DC.Relay_2.State", "Closed");

                // A preflight of "Intransit" is refused: the refusal is logged as an Error against
                // InjectValve_2 instead of being thrown.
                session.Find<Property>("DC.InjectValve_2.State").PreflightFromHost("Intransit");
                Assert.Contains(session.Ddk.AuditTrail.Entries, entry => entry.Device == "InjectValve_2" && entry.Level == Mivotor.Chromeleon.Symbols.AuditLevel.Error);
                // A duration set right after a state counts down from that state.
                Set(session, "DC.InjectValve_2.State", "InjectPosition");
                Set(session, "DC.InjectValve_2.Duration", "1");
                WaitFor(session.Ddk, "DC.InjectValve_2.State", "InjectPosition");
                WaitFor(session.Ddk, "DC.InjectValve_2.State", "LoadPosition");
                // InjectValve_1 was never written, so it is expected to remain in LoadPosition.
                Assert.Equal("LoadPosition", Text(session, "DC.InjectValve_1.State"));
            }
        }

        [Fact]
        public void TtlInputModeFunctionAndStateArePolled()
        {
            using (var session = new V1Session())
            {
                // The first InputState group is taken as TTL_Input_1; its mode and function are
                // given as numbers, and the next polls are expected to show mode 2 as Normal_Pulse
                // and function 5 as "5".
                InputState input = session.Driver.SymbolGroups.OfType<InputState>().First();
                input.InitializeMode(2);
                input.InitializeFunction(5);

                WaitFor(session.Ddk, "DC.TTL_Input_1.Mode", "Normal_Pulse");
                WaitFor(session.Ddk, "DC.TTL_Input_1.Function", "5");
                Assert.Equal(CommonConstants.TtlOn, Text(session, "DC.TTL_Input_1.State"));
                // TTL_Input_2 is not touched and keeps Normal_Edge.
                Assert.Equal("Normal_Edge", Text(session, "DC.TTL_Input_2.Mode"));
                AssertNoFailedCommand(session);
            }
        }

        [Fact]
        public void EachCalibrationRunsUnderItsLockAndRotatesItsHistory()
        {
            using (var session = new V1Session())
            {
                const string ed = "ED.ED_Calibration.";
                // The current date is captured before the run so that, after the rotation, it can
                // be found again as the previous date.
                string currentDate = Text(session, ed + "pHElectronicOffsetCurrentDate");
                Run(session, ed + "pHElectronicOffset");
                // The lock is taken as soon as the command runs, before any poll.
                Assert.Equal("True", Text(session, ed + "CalibrationInProgress"));
                // The count is taken so that only the entries logged by the second run are
                // searched.
                int before = session.Ddk.AuditTrail.Entries.Count;
                Run(session, ed + "pHOffset");
                // A second calibration under the lock is refused and reported in the audit trail,
                // not thrown.
                Assert.Contains(session.Ddk.AuditTrail.Entries.Skip(before), entry => entry.Text.Contains("in progress"));

                // The lock expires after 3 s; the results are then read and the history rotated.
                WaitFor(session.Ddk, ed + "CalibrationInProgress", "False", 6);
                // The previous value is the old current one; the download test shows 11 as the
                // current pH electronic offset in the sample data.
                Assert.Equal("11.000000", Text(session, ed + "pHElectronicOffsetPreviousVal"));
                Assert.Equal(currentDate, Text(session, ed + "pHElectronicOffsetPreviousDate"));
                Assert.NotEqual(currentDate, Text(session, ed + "pHElectronicOffsetCurrentDate"));
                Assert.Equal("Pass", Text(session, ed + "pHCalibrationResult"));

                // CD and QD: the lock is released at once, as when the firmware ends it.
                foreach (string command in new[] { "CD.CD_Calibration.CellOffset", "QD.QD_Calibration.SlopeOffset" })
                {
                    // The prefix keeps the last dot, so "CD.CD_Calibration.CellOffset" gives
                    // "CD.CD_Calibration.".
                    string device = command.Substring(0, command.LastIndexOf('.') + 1);
                    currentDate = Text(session, device + "FineOffsetCurrentDate");
                    string currentValue = Text(session, device + "FineOffsetCurrentVal");
                    Run(session, command);
                    Assert.Equal("True", Text(session, device + "CalibrationInProgress"));
                    // Clearing CommunicationLock releases the lock at once, and the history
                    // rotates in the same call, so the assertions below need no wait.
                    session.Driver.Communication.CommunicationLock = null;
                    Assert.Equal("False", Text(session, device + "CalibrationInProgress"));
                    Assert.Equal(currentDate, Text(session, device + "FineOffsetPreviousDate"));
                    Assert.Equal(currentValue, Text(session, device + "FineOffsetPreviousVal"));
                }
                // After both CD and QD runs, the CD mid offset history is expected to hold
                // 777.000000 as its previous value.
                Assert.Equal("777.000000", Text(session, "CD.CD_Calibration.MidOffsetPreviousVal"));
                AssertNoFailedCommand(session);
            }
        }

        [Fact]
        public void CalibrationDownloadsCopyAHistoryIntoCurrentOrFactory()
        {
            using (var session = new V1Session())
            {
                const string ed = "ED.ED_Calibration.";
                // The Previous parameter names which history is copied into current.
                Run(session, ed + "DownloadCalibration", "DownloadCalibrationParameter=Previous");
                // The previous values become current, the old current becomes previous.
                Assert.Equal("33.000000", Text(session, ed + "pHElectronicOffsetCurrentVal"));
                Assert.Equal("11.000000", Text(session, ed + "pHElectronicOffsetPreviousVal"));
                // The pH offset shows its mV unit, while the electronic offset has none.
                Assert.Equal("88.000000 mV", Text(session, ed + "pHOffsetCurrentVal"));

                Run(session, ed + "DownloadFactoryCal");
                // The factory value takes the 33 that became current above, so the factory
                // download copies the current value.
                Assert.Equal("33.000000", Text(session, ed + "pHElectronicOffsetFactoryVal"));
                // Downloads leave no calibration lock behind.
                Assert.Equal("False", Text(session, ed + "CalibrationInProgress"));
                AssertNoFailedCommand(session);
            }
        }
    }
}
