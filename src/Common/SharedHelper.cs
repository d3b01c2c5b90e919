/*
 * Gathers driver-wide helpers for reading values under the driver registry key, parsing flags,
 * locating files beside the assembly and mapping pressure and flow unit enums to CmHelpers
 * physical units. Pressure conversions go through UnitConversionEx with psi as the pivot unit, and
 * flow conversions use milliliters. The enum-based overloads use the enum's integer value as an
 * index into the two unit tables and throw InvalidOperationException past the table end. Compare
 * and GetEpsilonFromDigits give rounding-tolerant comparison of doubles at a chosen number of
 * decimal digits.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using CmDDK;
using CmHelpers;
using CmHelpers.UnitConversion;
using Mivotor.Chromeleon.DDK.IC.Common.Status;
using Microsoft.Win32;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

#endregion

namespace Mivotor.Chromeleon.DDK.IC.Common
{
	public static class SharedHelper
	{
		/// <summary>
		/// Indexed by the integer value of FlowrateUnitType in the flow conversion and unit-name
		/// methods, so its order decides which unit each enum value means.
		/// </summary>
		public static readonly PhysUnitEnum[] FlowPhysicalUnitTable = { PhysUnitEnum.FlowMilliLiter, PhysUnitEnum.FlowMicroLiter };

		/// <summary>
		/// Indexed by the integer value of PressureUnitType in the enum-based pressure overloads;
		/// entry order decides which physical unit each enum value converts through.
		/// </summary>
		public static readonly PhysUnitEnum[] PressurePhysicalUnitTable = { PhysUnitEnum.PressurePsi, PhysUnitEnum.PressureMPa, PhysUnitEnum.PressureBar };

		public static readonly string RegistryKeyPath = @"Software\Mivotor\Chromeleon\Drivers\";

		public static readonly string NoLinkFormat = @"<{0}>";

		private static readonly string s_AndromedaFamily = "003";
		private static readonly int s_AndromedaFamilyIndex = 2;

		/// <summary>
		/// Reads one string from each resource class, so a missing resource fails in debug builds;
		/// calls are dropped in release.
		/// </summary>
		[Conditional("DEBUG")]
		public static void CheckResourceFiles()
		{
			var text = Mivotor.Chromeleon.DDK.IC.Common.Properties.Error.AllocatedBufferShort;
			text += ";" + Mivotor.Chromeleon.DDK.IC.Common.Properties.HelpId.ActivationDate;
			text += ";" + Mivotor.Chromeleon.DDK.IC.Common.Properties.Resources.DownloadOK;
			text += ";" + WellnessHelpId.Calibration;

			Trace.WriteLine("CheckResourceFiles text: " + text);
		}

		public static string GetNoLinkString()
		{
			return String.Format(NoLinkFormat, Resources.None, System.Globalization.CultureInfo.CurrentCulture);
		}

		public static bool TryGetRegistryKeyValue(string subKey, string valueName, ref object value)
		{
			if (String.IsNullOrEmpty(subKey)) 
				throw new ArgumentNullException("subKey");

			if (String.IsNullOrEmpty(valueName)) 
				throw new ArgumentNullException("valueName");

			try
			{
				// Opens HKLM\RegistryKeyPath+subKey read-only. Any exception is swallowed and
				// reported as false, and value is left unchanged unless the key exists.
				var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath + subKey);

				if (key != null)
				{
					value = key.GetValue(valueName);
					return (value != null);
				}
			}
			catch (Exception)
			{
			}

			return false;
		}

		/// <summary>
		/// Returns true only for text Boolean.TryParse accepts as true, such as "TRUE"; null or
		/// unparsable text gives false.
		/// </summary>
		public static bool IsTrue(string value)
		{
			bool boolValue;

			if (Boolean.TryParse(value, out boolValue))
			{
				return boolValue;
			}

			return false;
		}

		public static bool IsAndromedaSuppressor(string productType)
		{
			// True only when the first occurrence of the family code starts at index 2. For
			// example, "AB003" matches, but "003003" does not, because its first match is at 0.
			return !string.IsNullOrEmpty(productType) && productType.IndexOf(s_AndromedaFamily) == s_AndromedaFamilyIndex;
		}

		public static string GetDemoFileFullName(string demoFileName)
		{
			// Resolves the name against the folder that holds this assembly, not the current
			// directory.
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), demoFileName);
		}

		public static PhysUnitEnum GetPhysicalPressureUnitType(PressureUnitType pressureUnitType)
		{
			PhysUnitEnum physunit;

			switch (pressureUnitType)
			{
				case PressureUnitType.MPa:
					physunit = PhysUnitEnum.PressureMPa;
					break;
				case PressureUnitType.bar:
					physunit = PhysUnitEnum.PressureBar;
					break;
				case PressureUnitType.ATM:
					physunit = PhysUnitEnum.PressureATM;
					break;
				case PressureUnitType.mmHg:
					physunit = PhysUnitEnum.PressureMillitorr;
					break;
				case PressureUnitType.psi:
				// psi and any unlisted value both map to psi.
				default:
					physunit = PhysUnitEnum.PressurePsi;
					break;
			}

			return physunit;
		}

		public static PhysUnitEnum GetPhysicalFlowRateUnit(FlowrateUnitType unitType)
		{
			switch (unitType)
			{
				case FlowrateUnitType.MilliLitersPerMin:
					return PhysUnitEnum.FlowMilliLiter;

				case FlowrateUnitType.MicroLitersPerMin:
					return PhysUnitEnum.FlowMicroLiter;

				// Unknown flow units fall back to milliliters.
				default:
					return PhysUnitEnum.FlowMilliLiter;
			}
		}

		public static double GetEpsilonFromDigits(int digits)
		{
			// Gives half a unit in the last kept decimal: digits 2 gives 5 / 10^3 = 0.005.
			// Negative digits throw.
			if (digits < 0)
				throw new System.ArgumentException("digits");
			return 5.0 / Math.Pow(10.0, digits + 1);
		}

		/// <summary>
		/// compare value with 'digits' digits
		/// </summary>
		/// <param name="fromValue">left value to be compared</param>
		/// <param name="toValue">right value to be compared</param>
		/// <param name="digits">how many digits needed to be equal</param>
		/// <returns>
		/// 0: if fromValue == toValue in 'digits' position
		/// 1: if fromValue > toValue in 'digits' position
		/// -1: if fromValue &lt; toValue in 'digits' position
		/// </returns>
		public static int Compare(double fromValue, double toValue, int digits)
		{
			var epsilon = GetEpsilonFromDigits(digits);

			// With digits 2: 1.004 vs 1.0 differ by 0.004, which is below 0.005, so the result is
			// 0. 1.006 exceeds 1.0 + 0.005, so the result is 1. 0.994 gives -1.
			if (Math.Abs(fromValue - toValue) < epsilon)
				return 0;

			if (fromValue > toValue + epsilon)
				return 1;

			return -1;

		}//end of Compare

		public static float ConvertPressureToPsi(PhysUnitEnum unit, double pressure)
		{
			// The result is narrowed to float after conversion, so precision beyond float is lost.
			return (float)(UnitConversionEx.PhysUnitConvert(unit, PhysUnitEnum.PressurePsi, pressure));
		}

		public static float ConvertPressureFromPsi(PhysUnitEnum unit, double pressure)
		{
			return (float)(UnitConversionEx.PhysUnitConvert(PhysUnitEnum.PressurePsi, unit, pressure));
		}

		public static float ConvertPressureToPsi(PressureUnitType unit, double pressure)
		{
			// Enum values at or past the table length throw here instead of failing with an index
			// error.
			if ((int)unit >= PressurePhysicalUnitTable.Length)
			{
				throw new InvalidOperationException("invalid unit.");
			}

			return ConvertPressureToPsi(PressurePhysicalUnitTable[(int)unit], pressure);
		}

		public static float ConvertPressureFromPsi(PressureUnitType unit, double pressure)
		{
			if ((int)unit >= PressurePhysicalUnitTable.Length)
			{
				throw new InvalidOperationException("invalid unit.");
			}

			return ConvertPressureFromPsi(PressurePhysicalUnitTable[(int)unit], pressure);
		}

		public static string GetPressureUnitName(PressureUnitType unit)
		{
			if ((int)unit >= PressurePhysicalUnitTable.Length)
			{
				throw new InvalidOperationException("invalid unit.");
			}

			return UnitConversionEx.PhysUnitName(PressurePhysicalUnitTable[(int)unit]);
		}

		public static string GetPressureUnitName(PhysUnitEnum unit)
		{
			return UnitConversionEx.PhysUnitName(unit);
		}

		public static float ConvertFlowFromMilliLiter(FlowrateUnitType unit, double flowrate)
		{
			if ((int)unit >= FlowPhysicalUnitTable.Length)
			{
				throw new InvalidOperationException("invalid unit.");
			}

			return (float)(UnitConversionEx.PhysUnitConvert(PhysUnitEnum.FlowMilliLiter, FlowPhysicalUnitTable[(int)unit], flowrate));
		}

		public static float ConvertFlowToMilliLiter(FlowrateUnitType unit, double flowrate)
		{
			if ((int)unit >= FlowPhysicalUnitTable.Length)
			{
				throw new InvalidOperationException("invalid unit.");
			}

			return (float)(UnitConversionEx.PhysUnitConvert(FlowPhysicalUnitTable[(int)unit], PhysUnitEnum.FlowMilliLiter, flowrate));
		}

		public static string GetFlowUnitName(FlowrateUnitType unit)
		{
			int indx = (int)unit;
			if (indx >= FlowPhysicalUnitTable.Length)
			{
				throw new InvalidOperationException("invalid unit.");
			}

			return UnitConversionEx.PhysUnitName(FlowPhysicalUnitTable[indx]);
		}

	}//end of SharedHelper

}//end of namespace Mivotor.Chromeleon.DDK.IC.Common
