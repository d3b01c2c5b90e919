/*
 * Turns a date reported by firmware into a short date string on a string property.
 * TryUpdatePropertyFromBytes reads a fixed-length FirmwareString and passes it to GetDateTime,
 * which splits the number as YYMMDD and builds a DateTime. A zero value, a parse failure or an
 * invalid date yields an empty string. A property that is not a string property is left unchanged
 * and the method returns false.
 */
using System;
using System.Globalization;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	public class ManufacturingDatePropertyConverter : FirmwareStringPropertyConverter
	{
		private readonly ManufacturingDateFormat m_Format;
		private static readonly int YYMMDDLength = 6;

		public ManufacturingDatePropertyConverter(ManufacturingDateFormat format)
		{
			m_Format = format;
			// m_Length is six for every format value and sets how many bytes FirmwareString reads.
			m_Length = format == ManufacturingDateFormat.YYMMDD ? YYMMDDLength : YYMMDDLength;
		}
		public override bool TryUpdatePropertyFromBytes(IProperty property, byte[] bytes)
		{
			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}

			if (bytes == null)
			{
				throw new ArgumentNullException(nameof(bytes));
			}

			var stringProperty = property as IStringProperty;
			if (stringProperty != null)
			{
				var firmwareString = new FirmwareString(bytes, m_Length);
				var dateTime = GetDateTime(firmwareString);
				stringProperty.Update(!dateTime.HasValue ? string.Empty : dateTime.Value.ToShortDateString());
				return true;
			}
			return false;
		}
		private DateTime? GetDateTime(FirmwareString firmwareString)
		{
			// Stays null for zero, for a format other than YYMMDD, or when parsing or DateTime
			// construction throws, because the catch swallows the exception.
			var result = default(DateTime?);
			try
			{
				if (m_Format == ManufacturingDateFormat.YYMMDD)
				{
					var yymmdd = firmwareString.ToInt32(CultureInfo.CurrentUICulture);
					if (yymmdd != 0)
					{
						// Peels off the digits by division: 451399 gives year 45 with remainder
						// 1399, then month 13 and day 99, which DateTime rejects, so the result
						// stays null.
						var year  = Math.DivRem(yymmdd, 10000, out var intermediate);
						var month = Math.DivRem(intermediate, 100, out intermediate);
						result = new DateTime(Get4LetterYear(year), month, intermediate);
					}
				}
			}
			catch
			{
				// ignored
			}
			return result;
		}

		private static readonly int s_BestUsedPeriod = 10;

		/// <summary>
		/// Uses the current century unless the current two-digit year minus the input is 90 or
		/// more, in which case it uses the next century. With the current year ending in 99, input
		/// 05 gives a difference of 94, so the next century is used. Input 50 gives 49, so the
		/// current century is kept. The Substring calls need a year string of at least four digits.
		/// </summary>
		private static int Get4LetterYear(int twoLetterYear)
		{
			var today = DateTime.Now;
			var century = Convert.ToInt32(today.Year.ToString(CultureInfo.CurrentCulture).Substring(2, 2)) - twoLetterYear < 100 - s_BestUsedPeriod ? 0 : 1;
			return (Convert.ToInt32(today.Year.ToString(CultureInfo.CurrentCulture).Substring(0, 2)) + century) * 100 + twoLetterYear;
		}
	}
}
