/*
 * Checks connect and disconnect of the V2 driver: the configured devices exist after connecting,
 * the values read while connecting have arrived, and the link is closed after Dispose. The second
 * test switches simulation off and expects the link to fall back to the emulator with a warning.
 */
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.HostStub;
using Mivotor.Chromeleon.Symbols;
using Xunit;

namespace Tests
{
    /// <summary>The V2 driver's start on the sample config in simulation mode.</summary>
    public class V2StartTests
    {
        [Fact]
        public void ConnectCreatesEveryConfiguredDeviceGetAllIsAnsweredAndDisconnectClosesTheLink()
        {
            // Declared outside the using so the link can be checked after Dispose has disconnected
            // it.
            ICommunication link;
            using (var session = new V2Session())
            {
                link = session.Driver.Communication;
                string[] devices = session.Ddk.AllSymbols().OfType<Device>().Select(device => device.Path).ToArray();
                foreach (string name in new[] { "DC", "ED", "ED.ED_1_Analog_Out", "ED.ED_Calibration", "QD", "QD.QD_1_Analog_Out",
                    "QD.QD_Calibration", "CD", "CD.CD_Calibration", "DC.CellHeater", "DC.Column_TC.Column_TC_Calibration",
                    "DC.Compartment_TC", "DC.Relay_1", "DC.InjectValve_2", "DC.TTL_Input_2", "DC.Cartridge", "DC.Suppressor" })
                {
                    Assert.Contains(name, devices);
                }
                // ED_1_DCAmp is checked among all symbols, not among the devices.
                Assert.Contains(session.Ddk.AllSymbols(), symbol => symbol.Path == "ED.ED_1_DCAmp");
                // Read from the emulator by the GetAll while connecting.
                Assert.NotEqual("---", session.Find<Property>("DC.Cartridge.InstalledDate").ValueText);
                Assert.Equal("6.0 V", session.Find<Property>("DC.Suppressor.OneWireRecommendedVoltage").ValueText);
                // Every configured hardware option has to be reported as installed.
                Assert.All(session.Driver.HardwareOptions, option => Assert.True(option.Installed));
                Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Level == AuditLevel.Error);
            }
            Assert.True(Communication.IsClosed(link));
        }

        [Fact]
        public void UsbLinkWithoutDeviceFallsBackToTheEmulator()
        {
            // With no USB device present, opening fails: a warning containing "did not open" is
            // audited, and values still come from the emulator.
            using (var session = new V2Session(V2Session.SampleConfig.Replace("<SimulationMode>True", "<SimulationMode>False")))
            {
                Assert.Contains(session.Ddk.AuditTrail.Entries, entry => entry.Level == AuditLevel.Warning && entry.Text.Contains("did not open"));
                Assert.Equal("6.0 V", session.Find<Property>("DC.Suppressor.OneWireRecommendedVoltage").ValueText);
                Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Text.Contains("invalid waveform"));
            }
        }
    }
}
