/*
 * Checks that connecting the V1 driver on the sample config creates each listed device, and that
 * the simulated firmware answers while the driver connects.
 */
using System.Linq;
using Mivotor.Chromeleon.HostStub;
using Xunit;

namespace Tests
{
    /// <summary>The driver's start on the sample config in simulation mode.</summary>
    public class V1StartTests
    {
        [Fact]
        public void ConnectCreatesEveryConfiguredDeviceAndTheEmulatorAnswers()
        {
            using (var session = new V1Session())
            {
                // Device paths are collected once, and each expected name is looked up in that
                // array.
                string[] devices = session.Ddk.AllSymbols().OfType<Device>().Select(device => device.Path).ToArray();
                foreach (string name in new[] { "DC", "ED", "ED.ED_1_Analog_Out", "ED.ED_Calibration", "QD", "QD.QD_1_Analog_Out",
                    "QD.QD_Calibration", "CD", "CD.CD_Calibration", "DC.CellHeater", "DC.Column_TC", "DC.Compartment_TC",
                    "DC.Relay_1", "DC.InjectValve_2", "DC.TTL_Input_2" })
                {
                    Assert.Contains(name, devices);
                }
                // ED_1_DCAmp is searched among all symbols, not only devices.
                Assert.Contains(session.Ddk.AllSymbols(), symbol => symbol.Path == "ED.ED_1_DCAmp");
                // Read from the emulator while connecting.
                Assert.Equal("Simulation", session.Find<Property>("ED.SerialNo").ValueText);
                // No audit entry may mention "failed".
                Assert.DoesNotContain(session.Ddk.AuditTrail.Entries, entry => entry.Text.Contains("failed"));
            }
        }
    }
}
