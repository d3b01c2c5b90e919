/*
 * Checks how firmware dates are converted: minutes counted from the module's epoch, a zero shown
 * as dashes, and one-wire dates as whole OLE Automation days.
 */
using System;
using System.Globalization;
using Mivotor.Chromeleon.DDK.IC.Common;
using Xunit;

namespace Tests
{
    public class DateTimeHelperTests
    {
        [Fact]
        public void FirmwareDateCountsMinutesFromTheModuleEpochAndZeroShowsDashes()
        {
            uint minutes = DateTimeHelper.GetFirmwareDateTimeOffsetMinutes("1990-01-02T12:00:00Z");

            // 1440 minutes is one day, so the epoch is 1990-01-01 12:00 UTC.
            Assert.Equal(1440u, minutes);
            string expected = new DateTime(1990, 1, 2, 12, 0, 0, DateTimeKind.Utc).ToLocalTime()
                .ToString("g", DateTimeFormatInfo.CurrentInfo);
            Assert.Equal(expected, DateTimeHelper.GetFirmwareDateTimeString(minutes));
            Assert.Equal(DateTimeHelper.Dashes, DateTimeHelper.GetFirmwareDateTimeString(0));
        }

        [Fact]
        public void OneWireDateIsTheWholeDayAfterNoonToo()
        {
            // At 18:00 the OLE date has a fraction of 0.75, and casting it to uint leaves only the
            // day number that the helper must return.
            Assert.Equal((uint)new DateTime(2026, 12, 13).ToOADate(), DateTimeHelper.GetOleAutomationDate(new DateTime(2026, 12, 13, 18, 0, 0)));
        }
    }
}
