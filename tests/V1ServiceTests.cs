/*
 * Exercises the driver's shared services away from the device tree. Log lines land in the audit
 * trail. Module data is saved per instrument to an XML file and loaded again. A USB link with no
 * device falls back to simulation, and the master list keeps one entry per address. StatusGroup is
 * polled and written through attribute-mapped firmware commands over a virtual serial link. Small
 * helpers are checked last. Module data is static and keyed by instrument, so the tests that use
 * it reset it before and after. The polling checks reuse V1DeviceTests.WaitFor and Until.
 */
using System;
using System.IO;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.HostStub;
using Mivotor.Chromeleon.Symbols;
using Xunit;

namespace Tests
{
    /// <summary>Logging, module data, USB and master list, status mapping and helpers.</summary>
    public class V1ServiceTests
    {
        /// <summary>A module's service data, as a driver derives it.</summary>
        public class CounterData : ModuleDataBase
        {
            /// <summary>
            /// The counter is the data that is saved and must survive the reload.
            /// </summary>
            public int Injections { get; set; }

            public void Inject()
            {
                Injections++;
                // The data is flagged as changed; the save test then waits for the file that this
                // change should produce.
                MarkModified();
            }

            public static void Reset(string instrumentName)
            {
                // Calls the base class's reset so the tests can clear the static instance; the
                // name passed selects the instrument, and the tests also pass null.
                _UnitTestReset(instrumentName);
            }
        }

        [Fact]
        public void LogLinesReachTheDriversLoggerWithTheirCaller()
        {
            using (var session = new V1Session())
            {
                // Warning carries a level into the audit trail, but WriteLine does not: the Single
                // below shows that only one "Probe: " entry appears.
                Log.Warning("Probe", "checked");
                Log.WriteLine("Probe", "only traced");

                AuditEntry entry = session.Ddk.AuditTrail.Entries.Single(e => e.Text.StartsWith("Probe: "));
                Assert.Equal(AuditLevel.Warning, entry.Level);
                // The entry text is source, then caller class and method, a tab, the level and the
                // message.
                Assert.Equal("Probe: V1ServiceTests.LogLinesReachTheDriversLoggerWithTheirCaller\tWarning: checked", entry.Text);
            }
        }

        [Fact]
        public void ModuleDataIsSavedInTheBackgroundAndLoadedAgain()
        {
            // Its own instrument name keeps this test's file apart from the other module-data
            // test.
            const string instrument = "V1ServiceTests";
            CounterData.Reset(instrument);
            try
            {
                // The id "42" becomes part of the file name, giving "IcDriver.42.Data.xml" below.
                var data = ModuleDataBase.CreateInstance<CounterData>(instrument, "IcDriver", "42");
                data.Inject();
                ModuleDataBase.StartBackgroundSaveTask();
                string file = InstrumentData.GetFullFileName(instrument, "IcDriver.42.Data.xml");
                // Until does not fail on timeout; if the file never appears, the reload below
                // finds Injections at 0 instead of 1.
                V1DeviceTests.Until(() => File.Exists(file), 3);
                ModuleDataBase.StopBackgroundSaveTask();

                // Resetting with null drops the instance in memory, so the next CreateInstance
                // must build a new one from the saved file.
                CounterData.Reset(null);
                var loaded = ModuleDataBase.CreateInstance<CounterData>(instrument, "IcDriver", "42");
                Assert.NotSame(data, loaded);
                Assert.Equal(1, loaded.Injections);
                // GetInstance returns the instance just loaded.
                Assert.Same(loaded, ModuleDataBase.GetInstance<CounterData>());
            }
            finally
            {
                // The reset in finally runs even when an assertion throws, so the next test starts
                // with no instance.
                CounterData.Reset(instrument);
            }
        }

        [Fact]
        public void ModuleDataRules_OneInstanceOfOneTypeAndFailedSavesReported()
        {
            const string instrument = "V1ServiceTestsBlocked";
            CounterData.Reset(instrument);
            // Before any CreateInstance, GetInstance throws.
            Assert.Throws<InvalidOperationException>(() => ModuleDataBase.GetInstance<CounterData>());
            // An empty instrument name is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => ModuleDataBase.CreateInstance<CounterData>("", "IcDriver", null));
            string reported = null;
            // A file where the instrument's folder belongs makes every save fail.
            string folder = InstrumentData.GetConfigFolder(instrument);
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            // A file is written at the path of the instrument's folder, so saves cannot create
            // that folder.
            File.WriteAllText(folder, string.Empty);
            try
            {
                // The callback records the message that a failed save reports.
                var data = ModuleDataBase.CreateInstance<CounterData>(instrument, "IcDriver", null, (ex, message) => reported = message);
                // A second CreateInstance of the same type returns the existing instance, whatever
                // its arguments.
                Assert.Same(data, ModuleDataBase.CreateInstance<CounterData>("Other", "Other", "1"));
                // GetInstance for a type that was never created throws.
                Assert.Throws<InvalidOperationException>(() => ModuleDataBase.GetInstance<string>());

                // With a null id the file name has an empty id part, hence the two dots in
                // "IcDriver..Data.xml".
                data.SaveToDisk(true);
                Assert.Equal(string.Format(Mivotor.Chromeleon.DDK.IC.Common.Properties.Resources.ModuleData_FailedToSaveToDisk,
                    InstrumentData.GetFullFileName(instrument, "IcDriver..Data.xml")), reported);
            }
            finally
            {
                File.Delete(folder);
                CounterData.Reset(null);
            }
        }

        [Fact]
        public void UsbLinkWithoutDeviceFallsBackToSimulationAndTheMasterListKeepsLiveDrivers()
        {
            // Simulation is switched off and a USB address is set, so the driver tries a real link
            // that cannot open; the "did not open" entry and the "Simulation" serial number show
            // the fallback.
            string config = V1Session.SampleConfig.Replace("<SimulationMode>True", "<SimulationMode>False").Replace("<UsbAddress>Demo", "<UsbAddress>USB-1");
            using (var session = new V1Session(config))
            {
                Assert.Contains(session.Ddk.AuditTrail.Entries, entry => entry.Text.Contains("did not open"));
                Assert.Equal("Simulation", session.Find<Property>("ED.SerialNo").ValueText);
            }

            const string vidPid = "VID_0000&PID_0001";
            MasterList.AddDevice(new DeviceInfo(vidPid, "USB-9", "SN9", "1.0"));
            MasterList.AddDevice(new DeviceInfo(vidPid, "USB-9", "SN10", "1.1"));
            // Both devices share VID/PID and USB address, so the second entry replaces the first
            // and only SN10 with firmware 1.1 remains.
            Assert.Equal(new[] { "SN10" }, MasterList.GetConfiguredSerialNumbers(vidPid));
            Assert.Equal(new[] { "1.1" }, MasterList.GetConfiguredFirmwareVersions(vidPid));
            // Removal is done with empty serial and firmware, and still clears the address.
            MasterList.RemoveDevice(new DeviceInfo(vidPid, "USB-9", string.Empty, string.Empty));
            Assert.Empty(MasterList.GetConfiguredUsbAddresses(vidPid));
        }

        /// <summary>A driver writer's symbol group mapped by attributes; it is its own link's provider and context.</summary>
        private sealed class StatusGroup : ConnectableSymbolGroup, ICommunicationProvider, ICommunicationContext
        {
            /// <summary>
            /// The emulated firmware value starts at 7, which is the first value the poll shows.
            /// </summary>
            private short m_Level = 7;
            /// <summary>
            /// A public field so that it can be passed by ref when the link is created and closed.
            /// </summary>
            public ICommunication Link;

            public StatusGroup(Mivotor.Chromeleon.DDK.IDDK ddk)
            {
                // The group is its own provider, so its Communication resolves to Link.
                CommunicationProvider = this;
                IDevice device = ddk.CreateDevice("Status", string.Empty);
                Level = device.CreateProperty("Level", string.Empty, ddk.CreateInt(0, 100));
                Level.Writeable = true;
                // Each host write is turned into a firmware command from the SetStatus attribute
                // and sent over the link; the assertion fails the handler if no command can be
                // built.
                Level.OnSetProperty += args =>
                {
                    Mivotor.Chromeleon.DDK.IC.Common.Communication.Command command;
                    Assert.True(TryGetPropertyChangeCommand(args, out command));
                    Communication.Execute(command);
                };
                Name = device.CreateProperty("Name", string.Empty, ddk.CreateString(8));
                // Answers for the attributed command ids: 0x10 returns m_Level, 0x11 writes it
                // through the ref, and 0x12 returns a fixed 8-character "Pump".
                EmulatorHelper.Add(0x10, data => SerialPortCommunicationHelper.DefaultGetResponse(data, m_Level));
                EmulatorHelper.Add(0x11, data => SerialPortCommunicationHelper.DefaultSetResponse(data, ref m_Level));
                EmulatorHelper.Add(0x12, data => SerialPortCommunicationHelper.DefaultGetResponse(data, new FirmwareString("Pump", 8)));
            }

            /// <summary>
            /// Level is read with 0x10 and written with 0x11, both as a short.
            /// </summary>
            [GetStatus(0x10, typeof(short))]
            [SetStatus(0x11, typeof(short))]
            public IIntProperty Level { get; }

            [GetStatus(0x12, 8, true)]
            public IStringProperty Name { get; }

            ICommunication ICommunicationProvider.Communication => Link;

            /// <summary>
            /// The group lists only itself, so the link polls just this group.
            /// </summary>
            public System.Collections.Generic.IEnumerable<ISymbolGroup> SymbolGroups => new[] { this };

            public void AuditMessage(AuditLevel level, string message)
            {
            }

            public void DisconnectDriver()
            {
            }
        }

        [Fact]
        public void AttributeMappedPropertiesArePolledAndSent()
        {
            // A bare Ddk without a driver, so only StatusGroup's symbols exist.
            var ddk = new Ddk();
            var group = new StatusGroup(ddk);
            bool real = false;
            // Fills Link with a virtual serial link, and real with whether a real port was used.
            SerialPortHelper.CreateVirtualCommunication(group, group.SymbolGroups, ref group.Link, ref real);
            try
            {
                ((SerialPortCommunication)group.Link).ExecuteStatusCommands = true;
                // Runs the once-only reads done on connecting, such as Name.
                group.DoTasksAfterConnect();
                // The name is read once when connecting, the level on every poll.
                Assert.Equal("Pump", ((Property)ddk.Find("Status.Name")).ValueText);
                V1DeviceTests.WaitFor(ddk, "Status.Level", "7");
                ((Property)ddk.Find("Status.Level")).SetFromHost("42");
                V1DeviceTests.WaitFor(ddk, "Status.Level", "42");
                // A closed link opens again and carries commands as before.
                var link = (SerialPortCommunication)group.Link;
                link.Close();
                Assert.True(link.Open());
                // Polling is switched on again after reopening, as the test does not count on the
                // flag surviving Close.
                link.ExecuteStatusCommands = true;
                ((Property)ddk.Find("Status.Level")).SetFromHost("9");
                V1DeviceTests.WaitFor(ddk, "Status.Level", "9");
                // A string status without a length is refused.
                Assert.Throws<ArgumentException>(() => new GetStatusAttribute(1, typeof(string)));
            }
            finally
            {
                // Closing in finally releases the link even if an assertion threw.
                SerialPortHelper.CloseCommunication(ref group.Link, ref real);
            }
        }

        [Fact]
        public void HelpersCompareByDigitsParseFlagsAndShowNoLink()
        {
            // Two digits give half of 0.01, which is 0.005.
            Assert.Equal(0.005, SharedHelper.GetEpsilonFromDigits(2), 10);
            // 1.004 − 1.0 = 0.004 is below 0.005, so the values compare equal; 0.01 is above it,
            // so 1.01 compares greater.
            Assert.Equal(0, SharedHelper.Compare(1.004, 1.0, 2));
            Assert.Equal(1, SharedHelper.Compare(1.01, 1.0, 2));
            Assert.Equal(-1, SharedHelper.Compare(0.99, 1.0, 2));
            // The match ignores case for "true", but other words such as "yes" are false.
            Assert.True(SharedHelper.IsTrue("TRUE"));
            Assert.False(SharedHelper.IsTrue("yes"));
            Assert.Equal("<None>", SharedHelper.GetNoLinkString());
            // The text ends at the first zero byte, so the byte after it is dropped.
            Assert.Equal("AB", Helper.GetTextTrimmedZeroTerminated(new byte[] { 65, 66, 0, 67 }));
            // 125 s is 2 min 5 s, shown as "2:05", and "02:05" parses back to 125.
            Assert.Equal("2:05", DateTimeHelper.DisplayTimeInMinuteSecond(125));
            Assert.Equal(125, DateTimeHelper.TimeInSeconds("02:05"));
            // 1 bar converts to about 14.5038 psi, compared to 3 decimals.
            Assert.Equal(14.5038, SharedHelper.ConvertPressureToPsi(PressureUnitType.bar, 1), 3);
        }
    }
}
