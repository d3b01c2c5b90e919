// Stand-in for the host's unit helpers (CmHelpers, CmHelpers.UnitConversion): unit names for
// display, and pressure and flow conversion, as the drivers use them.
using System;
using System.Collections.Generic;
using CmHelpers.UnitConversion;

namespace CmHelpers.UnitConversion
{
	/// <summary>
	/// Physical units. None = 0 means "no unit"; pH = 58 as the drivers write it. Other numbers
	/// are placeholders.
	/// </summary>
	public enum PhysUnitEnum
	{
		None = 0,
		Ampere,
		puiAmpere,
		PL_Ampere,
		pec_CellCurrentMicroAmp,
		Volt,
		Voltage,
		puiVolts,
		PhysUnit_Volt,
		pecd_CellVoltage,
		Celsius,
		Degree,
		kPhysUnit_Temperature,
		K,
		Conductivity,
		Sqrt_H,
		Second,
		Sec,
		s,
		PL_Second,
		ElecTime,
		Minute,
		Hour,
		PL_Hour,
		Hertz,
		Freq,
		Liter,
		PL_Milliliter,
		Flow,
		mLPerMinute,
		FlowMilliLiter,
		FlowMicroLiter,
		PhysUnitPercent,
		PhysUnit_Percent,
		PressurePsi,
		PressureBar,
		PressureMPa,
		PressureATM,
		PressureMillitorr,
		pH = 58,
	}
}

namespace CmHelpers
{
	public static class UnitConversionEx
	{
		static readonly Dictionary<PhysUnitEnum, string> s_Names = new Dictionary<PhysUnitEnum, string>
		{
			{ PhysUnitEnum.None, string.Empty },
			{ PhysUnitEnum.Ampere, "A" },
			{ PhysUnitEnum.puiAmpere, "A" },
			{ PhysUnitEnum.PL_Ampere, "A" },
			{ PhysUnitEnum.pec_CellCurrentMicroAmp, "µA" },
			{ PhysUnitEnum.Volt, "V" },
			{ PhysUnitEnum.Voltage, "V" },
			{ PhysUnitEnum.puiVolts, "V" },
			{ PhysUnitEnum.PhysUnit_Volt, "V" },
			{ PhysUnitEnum.pecd_CellVoltage, "V" },
			{ PhysUnitEnum.Celsius, "°C" },
			{ PhysUnitEnum.Degree, "°C" },
			{ PhysUnitEnum.kPhysUnit_Temperature, "°C" },
			{ PhysUnitEnum.K, "K" },
			{ PhysUnitEnum.Conductivity, "µS" },
			{ PhysUnitEnum.Sqrt_H, "√h" },
			{ PhysUnitEnum.Second, "s" },
			{ PhysUnitEnum.Sec, "s" },
			{ PhysUnitEnum.s, "s" },
			{ PhysUnitEnum.PL_Second, "s" },
			{ PhysUnitEnum.ElecTime, "s" },
			{ PhysUnitEnum.Minute, "min" },
			{ PhysUnitEnum.Hour, "h" },
			{ PhysUnitEnum.PL_Hour, "h" },
			{ PhysUnitEnum.Hertz, "Hz" },
			{ PhysUnitEnum.Freq, "Hz" },
			{ PhysUnitEnum.Liter, "l" },
			{ PhysUnitEnum.PL_Milliliter, "ml" },
			{ PhysUnitEnum.Flow, "ml/min" },
			{ PhysUnitEnum.mLPerMinute, "ml/min" },
			{ PhysUnitEnum.FlowMilliLiter, "ml/min" },
			{ PhysUnitEnum.FlowMicroLiter, "µl/min" },
			{ PhysUnitEnum.PhysUnitPercent, "%" },
			{ PhysUnitEnum.PhysUnit_Percent, "%" },
			{ PhysUnitEnum.PressurePsi, "psi" },
			{ PhysUnitEnum.PressureBar, "bar" },
			{ PhysUnitEnum.PressureMPa, "MPa" },
			{ PhysUnitEnum.PressureATM, "atm" },
			{ PhysUnitEnum.PressureMillitorr, "mTorr" },
			{ PhysUnitEnum.pH, "mV" },
		};

		// Pressure in Pa per unit.
		static readonly Dictionary<PhysUnitEnum, double> s_Pressure = new Dictionary<PhysUnitEnum, double>
		{
			{ PhysUnitEnum.PressurePsi, 6894.757293168 },
			{ PhysUnitEnum.PressureBar, 100000.0 },
			{ PhysUnitEnum.PressureMPa, 1000000.0 },
			{ PhysUnitEnum.PressureATM, 101325.0 },
			{ PhysUnitEnum.PressureMillitorr, 101325.0 / 760000.0 },
		};

		// Flow in ml/min per unit.
		static readonly Dictionary<PhysUnitEnum, double> s_Flow = new Dictionary<PhysUnitEnum, double>
		{
			{ PhysUnitEnum.FlowMilliLiter, 1.0 },
			{ PhysUnitEnum.FlowMicroLiter, 0.001 },
		};

		/// <summary>Display string of the unit, e.g. "psi" or "ml/min".</summary>
		public static string PhysUnitName(PhysUnitEnum unit)
		{
			string name;
			return s_Names.TryGetValue(unit, out name) ? name : unit.ToString();
		}

		/// <summary>
		/// Converts value from one pressure unit to another, or from one flow unit to another.
		/// The same unit on both sides returns the value unchanged.
		/// </summary>
		public static double PhysUnitConvert(PhysUnitEnum from, PhysUnitEnum to, double value)
		{
			if (from == to)
			{
				return value;
			}

			double fromFactor, toFactor;
			if ((s_Pressure.TryGetValue(from, out fromFactor) && s_Pressure.TryGetValue(to, out toFactor)) ||
				(s_Flow.TryGetValue(from, out fromFactor) && s_Flow.TryGetValue(to, out toFactor)))
			{
				return value * fromFactor / toFactor;
			}

			throw new ArgumentException(string.Format("cannot convert {0} to {1}.", from, to));
		}
	}
}
