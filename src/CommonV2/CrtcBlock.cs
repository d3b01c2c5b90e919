/*
 * Holds one week of CRTC block history, maps it to and from a week record and publishes it as
 * device properties. The first 12 bytes of the record hold a 4-byte date followed by four UInt16
 * values stored in tenths. CrtcBlockWeekProperties creates five properties for one week slot under
 * a numbered prefix. UpdateWeekData then fills them from a CrtcBlockWeekData, converting flow from
 * milliliters and pressure from psi into the units chosen at Create, and ResetProperties blanks
 * them. Create must run first, since the property fields stay null until then.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    public class CrtcBlockWeekData
    {
        /// <summary>
        /// Divisor on read and multiplier on write for the four UInt16 fields, giving one decimal
        /// place.
        /// </summary>
        internal static readonly float s_WeekDataFactor = 10.0f;
        private static readonly float s_DefaultBackgroundConductivity = 1.0f;
        private static readonly float s_DefaultAverageFlowrate = 3.0f;
        private static readonly float s_DefaultAverageCurrent = 2.0f;
        private static readonly float s_DefaultAveragePumpPressure = 200.0f;

        internal uint Date { get; set; }

        internal float BackgroundConductivity { get; set; }

        internal float AverageFlowrate { get; set; }

        internal float AverageCurrent { get; set; }

        internal float AveragePumpPressure { get; set; }

        /// <summary>
        /// Fills the given instance with fixed defaults and a date set back from nowDate by
        /// (s_TotalWeeks - index) week offsets. With 26 weeks, index 0 is 26 offsets back and index
        /// 25 is one offset back. The values land in data itself, and the method returns null.
        /// </summary>
        public static CrtcBlockWeekData GetDefaultWeekData(CrtcBlockWeekData data, int index, uint nowDate)
        {
            data.AverageCurrent = s_DefaultAverageCurrent;
            data.BackgroundConductivity = s_DefaultBackgroundConductivity;
            data.AverageFlowrate = s_DefaultAverageFlowrate;
            data.Date = nowDate - ((CrtcBlockProperties.s_TotalWeeks - (uint)index) * CrtcBlockData.s_OneWeekOffset);
            data.AveragePumpPressure = s_DefaultAveragePumpPressure;

            return null;
        }

        /// <summary>
        /// Reads bytes 0–3 as the date, then four UInt16 values in tenths: background conductivity
        /// at byte 4, flowrate at 6, current at 8 and pump pressure at 10. A raw pressure of 2000
        /// reads as 200.0.
        /// </summary>
        public static CrtcBlockWeekData FromBytes(byte[] weekBytes)
        {
            if (weekBytes == null)
            {
                throw new ArgumentNullException("weekBytes");
            }

            // Longer arrays are allowed; only the first 12 bytes are read.
            if (weekBytes.Length < CrtcBlockData.s_BytesPerWeek)
            {
                throw new InvalidOperationException("invalid weekBytes length");
            }

            CrtcBlockWeekData data = new CrtcBlockWeekData();

            int index = 0;

            data.Date = BitConverter.ToUInt32(weekBytes, index);
            index += 4;
            data.BackgroundConductivity = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;
            index += 2;
            data.AverageFlowrate = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;
            index += 2;
            data.AverageCurrent = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;
            index += 2;
            data.AveragePumpPressure = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;

            return data;
        }

        /// <summary>
        /// Values are scaled by 10 and truncated toward zero, so 2.57 is stored as 25 and reads
        /// back as 2.5. They round-trip unchanged only from 0 to 6553.5, which fits the UInt16
        /// written here and read by FromBytes.
        /// </summary>
        public static byte[] ToBytes(CrtcBlockWeekData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            Byte[] bytes = new Byte[CrtcBlockData.s_BytesPerWeek];

            int index = 0;

            // Copy week values
            Array.Copy(BitConverter.GetBytes(data.Date), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes((UInt16)(data.BackgroundConductivity * s_WeekDataFactor)), 0, bytes, index, 2);
            index += 2;
            Array.Copy(BitConverter.GetBytes((UInt16)(data.AverageFlowrate * s_WeekDataFactor)), 0, bytes, index, 2);
            index += 2;
            Array.Copy(BitConverter.GetBytes((UInt16)(data.AverageCurrent * s_WeekDataFactor)), 0, bytes, index, 2);
            index += 2;
            Array.Copy(BitConverter.GetBytes((UInt16)(data.AveragePumpPressure * s_WeekDataFactor)), 0, bytes, index, 2);

            return bytes;
        }
    }

    /// <summary>
    /// Owns the Chromeleon properties for one week slot. The units are fixed at Create and applied
    /// on every update.
    /// </summary>
    internal class CrtcBlockWeekProperties
    {
        private static readonly string s_Date = "Date";
        private static readonly string s_BackgroundConductivity = "BackgroundConductivity";
        private static readonly int s_BackgroundConductivityPrecision = 2;

        private static readonly string s_AveragePressure = "AveragePressure";
        /// <summary>
        /// The 0–6000 property range applies to the value after conversion into the configured
        /// pressure unit.
        /// </summary>
        private static readonly int s_PressureMaximum = 6000; // PSI
        private static readonly int s_PressurePrecision = 1;

        private static readonly string s_AverageFlowrate = "AverageFlowrate";
        private static readonly double s_FlowMaximum = 10.0;
        private static readonly int s_FlowPrecision = 1;

        private Mivotor.Chromeleon.DDK.IC.Common.PressureUnitType PressureUnit { get; set; }
        private Mivotor.Chromeleon.DDK.IC.Common.FlowrateUnitType FlowrateUnit { get; set; }

        private Mivotor.Chromeleon.Symbols.IStringProperty DateProperty { get; set; }
        private Mivotor.Chromeleon.Symbols.IDoubleProperty BackgroundConductivityProperty { get; set; }
        private Mivotor.Chromeleon.Symbols.IDoubleProperty AverageFlowProperty { get; set; }
        private Mivotor.Chromeleon.Symbols.IDoubleProperty AverageCurrentProperty { get; set; }
        private Mivotor.Chromeleon.Symbols.IDoubleProperty AveragePressureProperty { get; set; }

        /// <summary>
        /// Builds the five week properties, with pageIndex as the zero-based week slot. Slot 0 gets
        /// the prefix WeekPrefix plus "01", giving names such as that prefix plus "Date". Each
        /// property gets the given audit level, and the call ends by blanking them so a slot
        /// without data shows dashes and empty values.
        /// </summary>
        internal void Create(IDDK ddk, Mivotor.Chromeleon.Symbols.IDevice device,
                            int pageIndex, Mivotor.Chromeleon.Symbols.AuditLevel level,
                            Mivotor.Chromeleon.DDK.IC.Common.PressureUnitType pressureUnit,
                            Mivotor.Chromeleon.DDK.IC.Common.FlowrateUnitType flowrateUnit)
        {
            PressureUnit = pressureUnit;
            FlowrateUnit = flowrateUnit;

            string prefix = ProductDataHelper.WeekPrefix + (pageIndex + 1).ToString("D2");

            // Date property
            Mivotor.Chromeleon.Symbols.ITypeString dateType = ddk.CreateString(CrtcBlockProperties.s_DateSize);
            DateProperty = device.CreateProperty(prefix + s_Date, Chromeleon.DDK.IC.Common.Properties.HelpId.WeeklyStartDate, dateType);
            DateProperty.AuditLevel = level;

            // BackgroundConductivity Property
            Mivotor.Chromeleon.Symbols.ITypeDouble bCdType = ddk.CreateDouble(Chromeleon.DDK.IC.Common.CDConstants.CDSignalMin, Chromeleon.DDK.IC.Common.CDConstants.CDSignalMax, s_BackgroundConductivityPrecision);
            bCdType.Unit = Chromeleon.DDK.IC.Common.DetectorConstants.DefaultCDUnit;
            BackgroundConductivityProperty = device.CreateProperty(prefix + s_BackgroundConductivity, Chromeleon.DDK.IC.Common.Properties.HelpId.WeeklyBackgroundConductivity, bCdType);
            BackgroundConductivityProperty.AuditLevel = level;

            // AverageFlow Property
            Mivotor.Chromeleon.Symbols.ITypeDouble afRateType = ddk.CreateDouble(0.0, s_FlowMaximum, s_FlowPrecision);
            AverageFlowProperty = device.CreateProperty(prefix + s_AverageFlowrate, Chromeleon.DDK.IC.Common.Properties.HelpId.AverageFlowrate, afRateType);
            AverageFlowProperty.AuditLevel = level;
            // The flow unit name comes from flowrateUnit, the same unit UpdateWeekData converts
            // into.
            afRateType.Unit = Chromeleon.DDK.IC.Common.SharedHelper.GetFlowUnitName(flowrateUnit);

            // CurrentMean Property
            Mivotor.Chromeleon.Symbols.ITypeDouble acCurrentType = ddk.CreateDouble(0.0, CrtcBlockProperties.CurrentMaximum, CrtcBlockProperties.CurrentPrecision);
            AverageCurrentProperty = device.CreateProperty(prefix + CrtcBlockProperties.CurrentName, Chromeleon.DDK.IC.Common.Properties.HelpId.AverageCurrent, acCurrentType);
            acCurrentType.Unit = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.PL_Ampere);
            AverageCurrentProperty.AuditLevel = level;

            //AveragePressure
            Mivotor.Chromeleon.Symbols.ITypeDouble apPressureType = ddk.CreateDouble(0.0, (double)s_PressureMaximum, s_PressurePrecision);
            AveragePressureProperty = device.CreateProperty(prefix + s_AveragePressure, Chromeleon.DDK.IC.Common.Properties.HelpId.AveragePressure, apPressureType);
            AveragePressureProperty.AuditLevel = level;
            apPressureType.Unit = Chromeleon.DDK.IC.Common.SharedHelper.GetPressureUnitName(pressureUnit);

            ResetProperties();
        }

        /// <summary>
        /// The date is formatted from the firmware date value, and flow and pressure are converted
        /// into the FlowrateUnit and PressureUnit saved by Create. Conductivity and current pass
        /// through unchanged.
        /// </summary>
        internal void UpdateWeekData(CrtcBlockWeekData data)
        {
            DateProperty.Update(Mivotor.Chromeleon.DDK.IC.Common.DateTimeHelper.GetFirmwareDateString(data.Date));
            BackgroundConductivityProperty.Update(data.BackgroundConductivity);
            AverageFlowProperty.Update(Chromeleon.DDK.IC.Common.SharedHelper.ConvertFlowFromMilliLiter(FlowrateUnit, data.AverageFlowrate));
            AverageCurrentProperty.Update(data.AverageCurrent);
            AveragePressureProperty.Update(Chromeleon.DDK.IC.Common.SharedHelper.ConvertPressureFromPsi(PressureUnit, data.AveragePumpPressure));
        }

        /// <summary>
        /// The date shows dashes and the numeric properties get null. The caller uses this for week
        /// slots whose date is 0.
        /// </summary>
        public void ResetProperties()
        {
            DateProperty.Update(Chromeleon.DDK.IC.Common.DateTimeHelper.Dashes);
            BackgroundConductivityProperty.Update(null);
            AverageFlowProperty.Update(null);
            AverageCurrentProperty.Update(null);
            AveragePressureProperty.Update(null);
        }
    }
}
