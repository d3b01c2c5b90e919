using CmHelpers;

using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Device properties for one suppressor history week, shaped like CrtcBlockWeekProperties.
    /// Create must run before UpdateWeekData or ResetProperties.
    /// </summary>
    internal class SuppressorBlockWeekProperties
    {
        private static readonly string s_Date = "Date";
        private static readonly string s_BackgroundConductivity = "BackgroundConductivity";
        private static readonly int s_BackgroundConductivityPrecision = 2;

        /// <summary>
        /// Weekly averages are stored in tenths (SuppressorBlockWeekData.s_WeekDataFactor), so one
        /// decimal shows them exactly.
        /// </summary>
        private static readonly int s_AveragePrecision = 1;
        private static readonly string s_AverageVoltageHelp = "Average suppressor voltage of the week.";

        private IStringProperty DateProperty { get; set; }
        private IDoubleProperty BackgroundConductivityProperty { get; set; }
        private IDoubleProperty AverageCurrentProperty { get; set; }
        private IDoubleProperty AverageVoltageProperty { get; set; }

        /// <summary>
        /// Both layouts hold the same four values; they differ only in byte order, which the week
        /// data classes handle, so andromeda does not change the properties.
        /// </summary>
        internal void Create(IDDK ddk, IDevice device, int week, AuditLevel level, bool andromeda)
        {
            // week 0 yields the prefix WeekPrefix + "01", so names run from week 01 to 26.
            string prefix = ProductDataHelper.WeekPrefix + (week + 1).ToString("D2");

            ITypeString dateType = ddk.CreateString(SuppressorBlockProperties.s_DateSize);
            DateProperty = device.CreateProperty(prefix + s_Date, HelpId.WeeklyStartDate, dateType);
            DateProperty.AuditLevel = level;

            ITypeDouble conductivityType = ddk.CreateDouble(CDConstants.CDSignalMin, CDConstants.CDSignalMax, s_BackgroundConductivityPrecision);
            conductivityType.Unit = DetectorConstants.DefaultCDUnit;
            BackgroundConductivityProperty = device.CreateProperty(prefix + s_BackgroundConductivity, HelpId.WeeklyBackgroundConductivity, conductivityType);
            BackgroundConductivityProperty.AuditLevel = level;

            ITypeDouble currentType = ddk.CreateDouble(0.0, SuppressorBlockProperties.CurrentMaximum, s_AveragePrecision);
            currentType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Ampere);
            AverageCurrentProperty = device.CreateProperty(prefix + SuppressorBlockProperties.CurrentName, HelpId.AverageCurrent, currentType);
            AverageCurrentProperty.AuditLevel = level;

            ITypeDouble voltageType = ddk.CreateDouble(0.0, SuppressorBlockProperties.VoltageMaximum, s_AveragePrecision);
            voltageType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Volt);
            AverageVoltageProperty = device.CreateProperty(prefix + SuppressorBlockProperties.VoltageName, s_AverageVoltageHelp, voltageType);
            AverageVoltageProperty.AuditLevel = level;

            ResetProperties();
        }

        internal void UpdateWeekData(ISuppressorBlockWeekData data)
        {
            DateProperty.Update(DateTimeHelper.GetFirmwareDateString(data.Date));
            BackgroundConductivityProperty.Update(data.BackgroundConductivity);
            AverageCurrentProperty.Update(data.AverageCurrent);
            AverageVoltageProperty.Update(data.AverageVoltage);
        }

        /// <summary>
        /// Numeric values are cleared to null rather than 0, so an unused week shows no value.
        /// </summary>
        public void ResetProperties()
        {
            DateProperty.Update(DateTimeHelper.Dashes);
            BackgroundConductivityProperty.Update(null);
            AverageCurrentProperty.Update(null);
            AverageVoltageProperty.Update(null);
        }
    }
}
