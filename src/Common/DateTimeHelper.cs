using System;
using System.Globalization;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary> DateTime Helper </summary>
    public static class DateTimeHelper
    {
        /// <summary> Default DateTime format. </summary>
        public const string DefaultDateTimeFormat = "g";

        /// <summary> Seconds per minute. </summary>
        public const int SecondsPerMinute = 60;

        /// <summary> Default time display. </summary>
        static readonly string m_DefaultTimeDisplay = "0:00";

        /// <summary> Initial module release date (UTC). </summary>
        static DateTime s_InitialModuleReleaseDateUtc = new DateTime(1990, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Sets the initiall DateTime to zero.
        /// </summary>
        public static void SetInitialDateTimeToZero()
        {
            // Moves the epoch back 12 hours for every later call in the process, so the same
            // minute count reads 720 minutes earlier: 60 means 01:00 UTC instead of 13:00.
            s_InitialModuleReleaseDateUtc = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary> Displays the time in minute:second. </summary>
        public static string DisplayTimeInMinuteSecond(int timeInSeconds)
        {
            string timeDisplay = m_DefaultTimeDisplay;
            // Zero and negative input both show "0:00". 125 seconds gives "2:05"; minutes are not
            // folded into hours, so 3600 gives "60:00".
            if (timeInSeconds > 0)
            {
                int minute = (timeInSeconds / SecondsPerMinute);
                string minuteText = minute.ToString();
                int second = (timeInSeconds % SecondsPerMinute);
                string secondText = second.ToString();
                timeDisplay = String.Format(CultureInfo.CurrentCulture, "{0}:{1}", minuteText, secondText.PadLeft(2, '0'));
            }
            return timeDisplay;
        }

        /// <summary> Gets the time in seconds. </summary>
        public static int TimeInSeconds(string displayTimeInMinuteSecond)
        {
            if (String.IsNullOrEmpty(displayTimeInMinuteSecond))
            {
                throw new ArgumentNullException("displayTimeInMinuteSecond");
            }

            // Text without exactly one colon returns -1, and non-numeric parts throw from
            // int.Parse. Seconds are not range-checked: "1:75" gives 135.
            int result = -1;

            string[] times = displayTimeInMinuteSecond.Split(':');
            if (times.Length == 2)
            {
                result = int.Parse(times[0]) * SecondsPerMinute + int.Parse(times[1]);
            }
            return result;
        }

        /// <summary> Gets the firmware date time offset in minutes. </summary>
        /// <param name="dateTimeText"> The date time text. </param>
        /// <returns> The firmware date time offset in minutes. </returns>
        public static uint GetFirmwareDateTimeOffsetMinutes(string dateTimeText)
        {
            if (String.IsNullOrEmpty(dateTimeText))
            {
                throw new ArgumentNullException("dateTimeText");
            }

            DateTime dateTime;
            // Text without an offset is read as local time and converted to UTC below.
            bool okDate = DateTime.TryParse(dateTimeText, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateTime);

            // Unparseable text yields 0, which GetFirmwareDateTimeString shows as Dashes. The cast
            // drops partial minutes.
            uint result = 0;
            if (okDate)
            {
                result = (uint)(dateTime.ToUniversalTime() - s_InitialModuleReleaseDateUtc).TotalMinutes;
            }

            return result;
        }

        /// <summary> Gets the firmware date time string. </summary>
        /// <param name="minutesUtc"> The minutes UTC. </param>
        /// <param name="format"> The timestamp format. Defaults to the g. </param>
        /// <returns> The firmware date time string. </returns>
        public static string GetFirmwareDateTimeString(uint minutesUtc, string format = DefaultDateTimeFormat)
        {
            string result = Dashes;
            // 0 and the all-ones value both mean no timestamp. 1440 is one day after the epoch,
            // shown in local time.
            if (minutesUtc > 0 && minutesUtc != s_WrongInitialDate)
            {
                var firmwareDateTime = s_InitialModuleReleaseDateUtc.AddMinutes(minutesUtc);
                result = firmwareDateTime.ToLocalTime().ToString(format, DateTimeFormatInfo.CurrentInfo);
            }
            return result;
        }

        /// <summary> Gets the firmware date string. </summary>
        public static string GetFirmwareDateString(uint minutesUtc)
        {
            return GetFirmwareDateTimeString(minutesUtc, DateTimeDateFormat);
        }

        /// <summary> Gets the firmware date time offset in minutes.any accpet constant date. </summary>
        /// <param name="date"> The date string. </param>
        /// <returns> The firmware date time offset in minutes. </returns>
        public static uint GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(string date)
        {
            if (String.IsNullOrEmpty(date))
            {
                throw new ArgumentNullException("date");
            }

            // Dashes is what GetFirmwareDateTimeString returns for no timestamp; passing it back
            // here yields the current time rather than 0. The comparison is ordinal.
            return date.Equals(Dashes) ? GetFirmwareDateTimeNowOffsetMinutes : GetFirmwareDateTimeOffsetMinutes(date);
        }

        /// <summary> Gets the firmware date time now offset in minutes. </summary>
        public static uint GetFirmwareDateTimeNowOffsetMinutes
        {
            get
            {
                return (uint)(DateTime.UtcNow - s_InitialModuleReleaseDateUtc).TotalMinutes;
            }
        }

        /// <summary> Gets the date time UTC now text. </summary>
        public static string GetDateTimeUtcNowText()
        {
            return GetDateTimeUtcText(DateTimeOffset.UtcNow);
        }

        /// <summary> Gets the date time UTC text. </summary>
        public static string GetDateTimeUtcText(string dateTimeUtcText)
        {
            if (String.IsNullOrEmpty(dateTimeUtcText))
            {
                throw new ArgumentNullException("dateTimeUtcText");
            }

            return GetDateTimeUtcText(GetDateTimeUtc(dateTimeUtcText));
        }

        /// <summary> Gets the date time UTC text. </summary>
        private static string GetDateTimeUtcText(DateTimeOffset dateTimeUtc)
        {
            // Six comma-separated UTC fields year,MM,dd,HH,mm,ss, the form GetDateTimeUtc reads
            // back. The default epoch reads "1990,01,01,12,00,00".
            return dateTimeUtc.Year.ToString(CultureInfo.InvariantCulture) + s_FirmwareDateTimePartSprt +
                   dateTimeUtc.Month.ToString("00", CultureInfo.InvariantCulture) + s_FirmwareDateTimePartSprt +
                   dateTimeUtc.Day.ToString("00", CultureInfo.InvariantCulture) + s_FirmwareDateTimePartSprt +
                   dateTimeUtc.Hour.ToString("00", CultureInfo.InvariantCulture) + s_FirmwareDateTimePartSprt +
                   dateTimeUtc.Minute.ToString("00", CultureInfo.InvariantCulture) + s_FirmwareDateTimePartSprt +
                   dateTimeUtc.Second.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary> Gets the date time. </summary>
        /// <param name="dateTimeUtcText"> The date time UTC text. </param>
        /// <returns> The date time. </returns>
        public static DateTimeOffset GetDateTime(string dateTimeUtcText)
        {
            return GetDateTimeUtc(dateTimeUtcText).ToLocalTime();
        }

        /// <summary> Gets the date time UTC. </summary>
        /// <param name="dateTimeUtcText"> The date time UTC text. </param>
        /// <returns> The date time UTC. </returns>
        public static DateTimeOffset GetDateTimeUtc(string dateTimeUtcText)
        {
            if (String.IsNullOrEmpty(dateTimeUtcText))
            {
                throw new ArgumentNullException("realTimeText");
            }
            
            // Decompose
            var dateTimeParts = dateTimeUtcText.Split(s_FirmwareDateTimePartSprt);

            // Missing or empty fields count as 0. That is accepted for the time fields, but a zero
            // month or day makes the DateTimeOffset constructor throw. Fields after the sixth are
            // ignored.
            int index = -1;
            index++;
            int year = GetDateTimePart(dateTimeParts, index);

            index++;
            int month = GetDateTimePart(dateTimeParts, index);

            index++;
            int day = GetDateTimePart(dateTimeParts, index);

            index++;
            int hour = GetDateTimePart(dateTimeParts, index);

            index++;
            int minute = GetDateTimePart(dateTimeParts, index);

            index++;
            int second = GetDateTimePart(dateTimeParts, index);

            // The offset is zero, so the fields are taken as UTC.
            return new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero);
        }

        /// <summary> Gets the date time part. </summary>
        private static int GetDateTimePart(string[] dateTimeParts, int index)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            int result = 0;
            if (index >= dateTimeParts.Length)
            {
                return result;
            }

            string dateTimePart = dateTimeParts[index];
            if (String.IsNullOrEmpty(dateTimePart))
            {
                return result;
            }

            // int.Parse uses the current culture and throws on a non-numeric field.
            result = int.Parse(dateTimePart);
            return result;
        }

        #region EGC Specific methods

        /// <summary> Minimum capillary egc date. </summary>
        static readonly uint s_MinCapillaryEGCDate = 1;

        /// <summary> Gets the OLE Automation date. </summary>
        /// <remarks>
        /// Specific method for EGC timestamps, not the firmware time stamp.
        /// </remarks>
        public static uint GetOleAutomationDate(DateTime dateTime)
        {
            // Falls back to day 1 when ToOADate overflows.
            double oleAutomationDate = s_MinCapillaryEGCDate;
            try
            {
                oleAutomationDate = dateTime.ToOADate();
            }
            catch (OverflowException)
            {
                oleAutomationDate = s_MinCapillaryEGCDate;
            }
            // Whole days: any time of a day gives that day's number.
            return (uint)Math.Floor(oleAutomationDate);
        }

        /// <summary> Gets the current date in Ole Automation format. </summary>
        public static uint GetOneWiredTodayDate()
        {
            // Uses local time.
            return GetOleAutomationDate(DateTime.Now);
        }

        /// <summary> Gets the capillary egc days passed. </summary>
        static uint GetCapillaryEGCDaysPassed(uint activationDate)
        {
            activationDate = CheckToConvertActivationDate(activationDate);
            // Activation 0 counts as no days passed.
            if (activationDate == 0)
            {
                return 0;
            }

            return GetOneWiredTodayDate() - activationDate;
        }

        /// <summary> Gets the egc expiration date string. </summary>
        public static string GetCapillaryEGCExpirationDateString(uint activationDate, double remainingPercentage)
        {
            activationDate = CheckToConvertActivationDate(activationDate);
            // Caps the percentage at 100 so the lifetime extrapolation never divides by a
            // negative.
            remainingPercentage = Math.Min(100, remainingPercentage);

            // Any ArgumentException while computing or formatting the date yields NotApplicable.
            try
            {
                return GetOneWiredDateString(GetCapillaryEGCExpirationDate(activationDate, remainingPercentage));
            }
            catch (ArgumentException)
            {
            }

            return Properties.Resources.NotApplicable;
        }

        /// <summary> Maximum EGC capillary total days. </summary>
        static readonly uint s_CapillaryEGCTotalDays = 548;

        /// <summary> Gets the analytical egc expiration date. </summary>
        public static DateTime? GetAnalyticalEgcExpirationDate(string egcNumber)
        {
            if (String.IsNullOrEmpty(egcNumber))
            {
                throw new ArgumentOutOfRangeException("egcNumber");
            }
            // hasEgc is true when the number equals the NotApplicable text, ignoring case. That
            // text skips the length check below and yields null.
            bool hasEgc = String.Equals(egcNumber, Properties.Resources.NotApplicable, StringComparison.CurrentCultureIgnoreCase);
            if (egcNumber.Length < s_EgcNumberLength && !hasEgc)
            {
                throw new InvalidOperationException("egcNumber");
            }
            // A number made only of spaces also yields null.
            if (String.IsNullOrEmpty(egcNumber.TrimEnd(' ')) || hasEgc)
            {
                return null;
            }

            // Digits 0-1 are the year, 2-3 the month and 5-6 the day; index 4 is skipped.
            // Non-digits throw from Convert.ToInt32.
            int year = Convert.ToInt32(egcNumber.Substring(s_EgcYearIndex, s_EgcDateInfoLength));
            int month = Convert.ToInt32(egcNumber.Substring(s_EgcMonthIndex, s_EgcDateInfoLength));
            int date = Convert.ToInt32(egcNumber.Substring(s_EgcDateIndex, s_EgcDateInfoLength));

            DateTime dateNow = DateTime.Now;
            // Places the two-digit year in the current century, and steps back one century if that
            // lands in the future. With a current year ending 25, digits 20 stay in this century
            // and digits 30 move to the previous one.
            int yearNow = dateNow.Year - (dateNow.Year % s_YearFactor) + year;

            // Year 88, month 08, day 08 marks a test box, which always stays in the current
            // century.
            bool testBoxEgc = year == s_TestBoxEgcYear && month == s_TestBoxEgcMonth && date == s_TestBoxEgcDate;

            year = (yearNow > dateNow.Year && !testBoxEgc) ? yearNow - s_YearFactor : yearNow;
            // Expiry is two years after the encoded date. A 29 February date throws in the
            // constructor below when the target year is not a leap year.
            year += s_EgcExpiredYear;

            return new DateTime(year, month, date);
        }
        #region testbox
        /// <summary> Test box egc year. </summary>
        static readonly int s_TestBoxEgcYear = 88;
        /// <summary> Test box egc month. </summary>
        static readonly int s_TestBoxEgcMonth = 8;
        /// <summary> Test box egc date. </summary>
        static readonly int s_TestBoxEgcDate = 8;
        #endregion

        /// <summary> Gets the analytical egc expiration date string. </summary>
        public static string GetAnalyticalEgcExpirationDateString(string egcNumber)
        {
            DateTime? result = GetAnalyticalEgcExpirationDate(egcNumber);
            if (result == null)
            {
                return Properties.Resources.NotApplicable;
            }

            return result.Value.ToString(DateTimeDateFormat, DateTimeFormatInfo.CurrentInfo);
        }

        /// <summary> Gets the analytical egc remaining days . </summary>
        public static int GetAnalyticalEGCRemainingDays(string egcNumber)
        {
            DateTime? result = GetAnalyticalEgcExpirationDate(egcNumber);
            if (result == null)
            {
                // Int32.MinValue marks no cartridge number, distinct from any real day count.
                return Int32.MinValue;
            }

            // Expiry falls at midnight and the cast truncates toward zero, so 1.9 days left
            // reports 1. A negative value means expired.
            return (int)(result.Value - DateTime.Now).TotalDays;
        }

        #region One-Wired Date Format (EGC & Firmwaer time stamp specifil)

        /// <summary> Default one wired date format. </summary>
        public static readonly string DateTimeDateFormat = "d";
        /// <summary>
        /// Both the display for an unset firmware timestamp and, on input, a request for the
        /// current time.
        /// </summary>
        public static readonly string Dashes = "---";

        /// <summary> EGC number total length. </summary>
        static readonly int s_EgcNumberLength = 12;

        /// <summary> EGC date per info length as to year, month & date. </summary>
        static readonly int s_EgcDateInfoLength = 2;

        /// <summary> EGC year index. </summary>
        static readonly int s_EgcYearIndex = 0;

        /// <summary> EGC month index. </summary>
        static readonly int s_EgcMonthIndex = 2;

        /// <summary> EGC date index.  </summary>
        static readonly int s_EgcDateIndex = 5;

        /// <summary> Years per century; EGC expires after 2 years. </summary>
        static readonly int s_YearFactor = 100;
        /// <summary>
        /// Years added to the date encoded in the cartridge number.
        /// </summary>
        static readonly int s_EgcExpiredYear = 2;

        /// <summary> Gets the one wired date string. </summary>
        public static string GetOneWiredDateString(uint date)
        {
            return GetOneWiredDateString(date, DateTimeDateFormat);
        }

        /// <summary> Gets the one wired date string. </summary>
        public static string GetOneWiredDateString(uint date, string format)
        {
            string result = Properties.Resources.NotApplicable;
            // 0 and the all-ones marker mean unset. Values that FromOADate rejects also fall back
            // to NotApplicable.
            if (date > 0 && date != s_WrongInitialDate)
            {
                try
                {
                    DateTime dateTime = DateTime.FromOADate(date); // Really this is UTC now.
                    result = dateTime.ToLocalTime().ToString(format, DateTimeFormatInfo.CurrentInfo);
                }
                catch (ArgumentException)
                {
                }
            }
            return result;
        }

        /// <summary> Wrong Initial date. </summary>
        static readonly uint s_WrongInitialDate = 0xFFFFFFFF;

        /// <summary> Third party egc activation date check. </summary>
        static uint CheckToConvertActivationDate(uint activationDate)
        {
            // Returns the value unchanged. Every capillary method calls it first, so a conversion
            // added here reaches all of them.
            return activationDate;
        }


        /// <summary> Gets the default expiration date as 18months for EGC. </summary>
        static uint GetDefaultExpirationDate()
        {
            // Today plus 548 days, the full cartridge life.
            return GetOneWiredTodayDate() + s_CapillaryEGCTotalDays;
        }

        /// <summary>
        /// Separator for the year,MM,dd,HH,mm,ss firmware text.
        /// </summary>
        static char s_FirmwareDateTimePartSprt = ',';

        /// <summary> Gets the egc expiration date. </summary>
        static uint GetCapillaryEGCExpirationDate(uint activationDate, double remainingPercentage)
        {
            activationDate = CheckToConvertActivationDate(activationDate);
            // An unset or same-day activation has no usage history, so the full life from today is
            // assumed.
            if (activationDate == 0 || activationDate == GetOneWiredTodayDate())
            {
                return GetDefaultExpirationDate();
            }
            remainingPercentage = Math.Min(100, remainingPercentage);

            uint daysPassed = GetCapillaryEGCDaysPassed(activationDate);
            // Past the full life, expiry is fixed at activation plus 548 whatever the percentage.
            if (daysPassed > s_CapillaryEGCTotalDays)
            {
                return activationDate + s_CapillaryEGCTotalDays;
            }
            uint remainingDate = activationDate + s_CapillaryEGCTotalDays;
            // Extrapolates total life from usage so far, capped at 548 days. With 100 days passed
            // and 60% remaining, 100 * 100 / 40 = 250, so expiry is activation + 250. Exactly 100%
            // takes the first branch so nothing divides by zero. A negative percentage gives a
            // life shorter than the days passed, so the expiry is already past.
            uint totalDays = 100 == remainingPercentage || activationDate == 0
                ? s_CapillaryEGCTotalDays
                : (uint)Math.Round(100 * daysPassed / (100.0 - remainingPercentage), 0);
            return Math.Min(remainingDate, activationDate + totalDays);

        }

        /// <summary> Gets the capillary egc remaining days. </summary>
        public static int GetCapillaryEGCRemainingDays(uint activationDate, double remainingPercentage)
        {
            activationDate = CheckToConvertActivationDate(activationDate);
            remainingPercentage = Math.Min(100, remainingPercentage);
            uint expiredDate = GetCapillaryEGCExpirationDate(activationDate, remainingPercentage);
            uint today = GetOneWiredTodayDate();
            // Past expiry, the uint difference wraps and the int cast turns it back into a
            // negative count: 3 days late gives -3. Expiry today gives 0.
            if (expiredDate <= today)
            {
                return (int)(expiredDate - today);
            }
            // Future results are capped at 548 days.
            return (int)Math.Min(GetCapillaryEGCExpirationDate(activationDate, remainingPercentage) - GetOneWiredTodayDate(), s_CapillaryEGCTotalDays);
        }

        #endregion
        #endregion
    }
}
