/*
 * Tests the firmware error manager, the manufacturing date converter, attribute-based status
 * mapping and gradient data on their own, each with a freshly built Ddk. ErrorPacket builds the
 * Error-type packets the manager reads, and the audit trail shows what each pass reported. The
 * nested group maps its properties through GetStatus and SetStatus attributes, and it collects the
 * Set commands produced by property changes in a list instead of sending them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mivotor.Chromeleon.DDK.IC.CommonV2;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Driver;
using Mivotor.Chromeleon.HostStub;
using Mivotor.Chromeleon.Symbols;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Firmware errors, manufacturing date, status mapping by attribute
    /// and gradient data, through their classes directly (the emulator never reports an error
    /// and the driver has no user of the others).
    /// </summary>
    public class V2ServiceTests
    {
        /// <summary>
        /// An Error-type command carries the code as its id and ASCII "error" as its data,
        /// serialized by ToBytes.
        /// </summary>
        private static byte[] ErrorPacket(ushort code)
        {
            return FirmwareCommand.ToBytes(new FirmwareCommand(new FirmwareCommandInfo(CommandType.Error, code, "Error"), Encoding.ASCII.GetBytes("error")));
        }

        [Fact]
        public void FirmwareErrorIsDecodedAuditedOnceAndClearedAfterThreeOtherPasses()
        {
            var ddk = new Ddk();
            var driver = new IcDriverV2(ddk, V2Session.SampleConfig);
            // Only code 17 is in the table, so any other code is audited as "Unknown error N.".
            // The table entry keeps the repeat and clear counts.
            var errors = new Dictionary<ushort, DriverError> { { 17, new DriverError("Leak detected.") } };
            var manager = new AsciiErrorManager(driver, errors, null);

            manager.ProcessErrorBuffer(ErrorPacket(17));
            // The same code twice is audited only once, and its RepeatCount goes to 2.
            manager.ProcessErrorBuffer(ErrorPacket(17));
            Assert.Equal(new[] { "[audit] DC: Error: Leak detected." }, ddk.AuditTrail.Entries.Select(entry => entry.ToString()));
            Assert.Equal(2, errors[17].RepeatCount);

            // Each pass with another code raises 17's ClearCount. On the third pass "Error
            // cleared" is audited and RepeatCount goes back to 0, while code 5 itself is audited
            // only once.
            manager.ProcessErrorBuffer(ErrorPacket(5));
            manager.ProcessErrorBuffer(ErrorPacket(5));
            Assert.Equal(2, errors[17].ClearCount);
            manager.ProcessErrorBuffer(ErrorPacket(5));
            Assert.Equal(new[] { "Leak detected.", "Unknown error 5.", "Error cleared: Leak detected." }, ddk.AuditTrail.Entries.Select(entry => entry.Text));
            Assert.Equal(0, errors[17].RepeatCount);

            // A code on the always-log list is audited on every pass.
            var alwaysLog = new AsciiErrorManager(driver, new Dictionary<ushort, DriverError>(), new List<ushort> { 9 });
            alwaysLog.ProcessErrorBuffer(ErrorPacket(9));
            alwaysLog.ProcessErrorBuffer(ErrorPacket(9));
            Assert.Equal(2, ddk.AuditTrail.Entries.Count(entry => entry.Text == "Unknown error 9."));
        }

        [Fact]
        public void ManufacturingDateIsShownAsAShortDate()
        {
            var ddk = new Ddk();
            IStringProperty date = ddk.CreateDevice("Module", string.Empty).CreateProperty("ManufacturingDate", string.Empty, ddk.CreateString(20));
            // With YYMMDD, "240315" reads as 15 March 2024 and is shown as a short date in the
            // current culture.
            var converter = new ManufacturingDatePropertyConverter(ManufacturingDateFormat.YYMMDD);

            Assert.True(converter.TryUpdatePropertyFromBytes(date, Encoding.ASCII.GetBytes("240315")));
            Assert.Equal(new System.DateTime(2024, 3, 15).ToShortDateString(), date.Value);
            // No date (zeros) and an impossible date both show empty.
            Assert.True(converter.TryUpdatePropertyFromBytes(date, Encoding.ASCII.GetBytes("000000")));
            Assert.Equal(string.Empty, date.Value);
            // Setting "x" first shows that the next empty result was written by the converter and
            // is not a value left over from before.
            date.Update("x");
            // Month 13 cannot be parsed: the value becomes empty but the call still returns true.
            Assert.True(converter.TryUpdatePropertyFromBytes(date, Encoding.ASCII.GetBytes("241345")));
            Assert.Equal(string.Empty, date.Value);
            // A property that is not a string property gives false.
            Assert.False(converter.TryUpdatePropertyFromBytes(ddk.CreateDevice("Other", string.Empty).CreateProperty("N", string.Empty, ddk.CreateInt(0, 1)), Encoding.ASCII.GetBytes("240315")));
        }

        [Fact]
        public void StatusIsMappedByAttributeBothWays()
        {
            var group = new AttributedGroup(new Ddk());
            // There is one status command per GetStatus attribute. Their order is not relied on,
            // so the ids are sorted before comparing.
            IFirmwareCommand[] status = group.StatusCommands.ToArray();
            Assert.Equal(new ushort[] { 10, 11, 12 }, status.Select(command => command.FirmwareCommandInfo.CommandId).OrderBy(id => id));

            status.Single(command => command.FirmwareCommandInfo.CommandId == 10).DeviceCallback(Encoding.ASCII.GetBytes("2"));
            status.Single(command => command.FirmwareCommandInfo.CommandId == 11).DeviceCallback(Encoding.ASCII.GetBytes("40.5"));
            // The serial reply is padded with zero bytes, which are cut off to give "AB".
            status.Single(command => command.FirmwareCommandInfo.CommandId == 12).DeviceCallback(new byte[] { 0x41, 0x42, 0, 0 });
            Assert.Equal(2, group.Mode.Value);
            Assert.Equal(40.5, group.Temperature.Value);
            Assert.Equal("AB", group.Serial.Value);

            ((Property)group.Mode).SetFromHost("3");
            // SetFromHost raises OnSetProperty, and the handler asks the base class for a change
            // command: a Set with id 10 and the ASCII text of the new value.
            IFirmwareCommand set = group.Sent.Single();
            Assert.Equal(CommandType.Set, set.FirmwareCommandInfo.CommandType);
            Assert.Equal(10, set.FirmwareCommandInfo.CommandId);
            Assert.Equal("3", Encoding.ASCII.GetString(set.CommandData));
            // A property without a SetStatus attribute gives no command.
            ((Property)group.Temperature).SetFromHost("20");
            // Temperature has no SetStatus attribute, so TryGetPropertyChangeCommand gives nothing
            // and Sent still holds one command.
            Assert.Single(group.Sent);
        }

        [Fact]
        public void GradientDataRoundTripsThroughFirmwareBytes()
        {
            byte[] bytes = GradientData.ToBytes(new GradientData(10.5f, 40f, 12.25f, 3));
            // Serialized as comma-separated ASCII text, with trailing zeros dropped, as in "40".
            Assert.Equal("10.5,40,12.25,3", Encoding.ASCII.GetString(bytes));
            GradientData data = GradientData.FromBytes(bytes);
            Assert.Equal(new[] { 10.5f, 40f, 12.25f }, new[] { data.StartConcentration, data.EndConcentration, data.Duration });
            Assert.Equal(3, data.Curve);

            // A constant step: start and end equal, no duration, curve 5.
            Assert.Equal("(7, 7), 0 min, curve 5", new GradientData((double?)7).ToString());
            // A curve field that is not a number makes the whole parse return null.
            Assert.Null(GradientData.FromBytes(Encoding.ASCII.GetBytes("1,2,3,x")));
        }

        /// <summary>A driver writer's symbol group whose properties are mapped by attribute.</summary>
        private sealed class AttributedGroup : SymbolGroup
        {
            /// <summary>
            /// Only Mode and Temperature are writeable and get the handler. Serial is read only.
            /// </summary>
            public AttributedGroup(Ddk ddk)
            {
                IDevice device = ddk.CreateDevice("Heater", string.Empty);
                Mode = device.CreateProperty("Mode", string.Empty, ddk.CreateInt(0, 3));
                Temperature = device.CreateProperty("Temperature", string.Empty, ddk.CreateDouble(0, 100, 1));
                Serial = device.CreateProperty("Serial", string.Empty, ddk.CreateString(8));
                foreach (IProperty property in new IProperty[] { Mode, Temperature })
                {
                    property.Writeable = true;
                    property.OnSetProperty += args =>
                    {
                        IFirmwareCommand command;
                        if (TryGetPropertyChangeCommand(args, out command))
                        {
                            Sent.Add(command);
                        }
                    };
                }
            }

            /// <summary>
            /// Collects the change commands in place of sending them, so the test can inspect them.
            /// </summary>
            public List<IFirmwareCommand> Sent { get; } = new List<IFirmwareCommand>();

            /// <summary>
            /// Get and Set share id 10 and the short type, so a read and a write of Mode use the
            /// same command id.
            /// </summary>
            [GetStatus(10, "mode", typeof(short))]
            [SetStatus(10, "mode", typeof(short))]
            public IIntProperty Mode { get; private set; }

            [GetStatus(11, "temperature", typeof(float))]
            public IDoubleProperty Temperature { get; private set; }

            /// <summary>
            /// A fixed string length of 8 is given in place of a value type.
            /// </summary>
            [GetStatus(12, "serial", 8)]
            public IStringProperty Serial { get; private set; }
        }
    }
}
