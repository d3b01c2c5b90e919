/*
 * Exposes a suppressor block's contents as DDK device properties. Create must run first: it builds
 * the properties for install date, hours seen, maximum data seen, eluent volume, injections, ten
 * eluent type strings and 26 week groups, then resets them to placeholders. Update copies an
 * ISuppressorBlockData into these properties, turning the date and the eluent codes into text and
 * dividing cumulative exposure by 60 for the hours value. ResetProperties restores dashes and
 * zeros. The Andromeda flag chosen in Create switches names, units and precision between a
 * current-based and a voltage-based variant, and also governs three optional calibration
 * properties.
 */
using System;
using System.Diagnostics;

using CmHelpers;

using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    internal class SuppressorBlockProperties
    {
        #region Public Constnats

        public static readonly double VoltageMaximum = 100;
        public static readonly int VoltagePrecision = 1;
        public static readonly string VoltageName = "Voltage";
        public static readonly string VoltageSet = "VoltageSet";

        public static readonly int CurrentMaximum = 500;
        /// <summary>
        /// Max(500, 100) evaluates to 500.
        /// </summary>
        internal static readonly double DataMaximum = Math.Max((double)CurrentMaximum, VoltageMaximum);
        public static readonly string CurrentName = "Current";
        internal static readonly int CurrentPrecision = 0;
        public static readonly string CurrentSet = "CurrentSet";

        internal static readonly int s_TotalPages = 16;
        /// <summary>
        /// 26 weeks = two per page on pages 3 to 15 of 16, the same layout that SuppressorBlockData
        /// decodes.
        /// </summary>
        internal static readonly uint s_TotalWeeks = 26;
        internal static readonly int s_TotalEluentTypes = 10;
        internal static readonly int s_WeekStartPage = 3;

        /// <summary>
        /// Maximum string lengths passed to ddk.CreateString for the date and eluent type
        /// properties.
        /// </summary>
        internal static readonly int s_DateSize = 64;
        internal static readonly int s_EluentTypeSize = 64;

        #endregion

        #region Description Fields

        private static readonly string s_EluentTypeSeen = "EluentTypeSeen";
        private static readonly string s_TotalEluentVolumeSeen = "TotalEluentVolumeSeen";
        private static readonly int s_TotalEluentVolumeSeenPrecision = 3;

        private static readonly string s_TotalCurrentHoursSeen = "TotalCurrentSetHoursSeen";
        private static readonly string s_TotalSetPointHoursSeen = "TotalSetPointHoursSeen";
        private static readonly string s_Hyphen = "-";
        private static readonly string s_Or = "/";
        private static readonly string s_InstalledDate = "InstalledDate";

        #endregion

        #region Private Properties

        /// <summary>
        /// Set by Create and read by ResetProperties and UpdatePage1Properties; it is false until
        /// Create runs.
        /// </summary>
        private bool Andromeda { get; set; }

        private IStringProperty InstalledDateProperty { get; set; }
        private IDoubleProperty RecommendedVoltageSettingProperty { get; set; }
        private IDoubleProperty SuppressorConstantProperty { get; set; }
        private IDoubleProperty RecordedCurrentProperty { get; set; }
        private IIntProperty TotalSetPointHoursSeenProperty { get; set; }
        private IDoubleProperty MaxDataSeenProperty { get; set; }
        private IDoubleProperty TotalEluentVolumeSeenProperty { get; set; }
        private IIntProperty TotalInjectionsProperty { get; set; }
        private IStringProperty[] EluentTypesSeen
        {
            get { return m_EluentTypesSeen; }
        }
        /// <summary>
        /// Ten string properties, one per eluent slot, all created in Create; Update and
        /// ResetProperties dereference every entry.
        /// </summary>
        private readonly IStringProperty[] m_EluentTypesSeen = new IStringProperty[s_TotalEluentTypes];

        private SuppressorBlockWeekProperties[] WeeksData
        {
            get { return m_WeeksData; }

        }
        private readonly SuppressorBlockWeekProperties[] m_WeeksData = new SuppressorBlockWeekProperties[s_TotalWeeks];

        #endregion

        #region User Functions

        public void Create(IDDK ddk, IDevice device, AuditLevel level, bool andromeda)
        {
            Andromeda = andromeda;

            ITypeString installedTypeString = ddk.CreateString(s_DateSize);
            InstalledDateProperty = device.CreateProperty(s_InstalledDate, HelpId.InstalledDate, installedTypeString);
            InstalledDateProperty.AuditLevel = level;

            string currentUnit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Ampere);
            string voltageUnit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Volt);

            // The hours value is an int from 0 to Int32.MaxValue. Its unit is the current unit
            // (current/voltage for Andromeda), a hyphen, then the hour unit.
            ITypeInt dataHourTypeInt = ddk.CreateInt(0, Int32.MaxValue);
            dataHourTypeInt.Unit = (andromeda ? currentUnit + s_Or + voltageUnit : currentUnit) + 
                s_Hyphen + UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Hour);
            // One property field serves both variants; only its name and help id change.
            string hoursSeenName = andromeda ? s_TotalSetPointHoursSeen : s_TotalCurrentHoursSeen;
            string hoursSeenHelpId = andromeda ? HelpId.TotalVoltageSetHoursSeen : HelpId.TotalCurrentHoursSeen;
            TotalSetPointHoursSeenProperty = device.CreateProperty(hoursSeenName, hoursSeenHelpId, dataHourTypeInt);
            TotalSetPointHoursSeenProperty.AuditLevel = level;

            ITypeDouble dataSeenVoltageCurrentType = ddk.CreateDouble(0.0, float.MaxValue,
                                                                andromeda ? CurrentPrecision : VoltagePrecision);
            dataSeenVoltageCurrentType.Unit = andromeda ? currentUnit : voltageUnit;
            // The Andromeda variant reports current with precision 0; the other variant reports
            // voltage with precision 1.
            MaxDataSeenProperty = ProductDataHelper.CreateMaxDataSeenProperty(ddk, device,
                andromeda ? ProductDataHelper.MaxCurrentSeen : ProductDataHelper.MaxVoltageSeen,
                andromeda ? HelpId.MaxCurrentSeen : HelpId.MaxVoltageSeen,
                andromeda ? currentUnit : voltageUnit, level,
                andromeda ? CurrentPrecision : VoltagePrecision);

            // The upper bound 4294967295 equals 2^32 − 1, and the value carries three decimals in
            // liters.
            ITypeDouble totalEluentVolumeType =
                ddk.CreateDouble(0.0, 4294967295.0, s_TotalEluentVolumeSeenPrecision);
            totalEluentVolumeType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Liter);
            TotalEluentVolumeSeenProperty = device.CreateProperty(s_TotalEluentVolumeSeen,
                HelpId.TotalEluentVolumeSeen, totalEluentVolumeType);
            TotalEluentVolumeSeenProperty.AuditLevel = level;

            TotalInjectionsProperty = ProductDataHelper.CreateTotalInjectionsProperty(ddk, device,
                ProductDataHelper.TotalInjections, HelpId.TotalInjections, level);

            ITypeString eluentTypeTypeString = ddk.CreateString(s_EluentTypeSize);
            for (int i = 0; i < s_TotalEluentTypes; ++i)
            {
                // The D2 format produces names EluentTypeSeen01 to EluentTypeSeen10, and all of
                // them share one string type.
                m_EluentTypesSeen[i] = device.CreateProperty(s_EluentTypeSeen + (i + 1).ToString("D2"),
                    HelpId.EluentTypesSeen, eluentTypeTypeString);
                m_EluentTypesSeen[i].AuditLevel = level;
            }

            for (int i = 0; i < s_TotalWeeks; ++i)
            {
                m_WeeksData[i] = new SuppressorBlockWeekProperties();
                m_WeeksData[i].Create(ddk, device, i, level, andromeda);
            }

            // Runs before the Andromeda properties exist, so the null checks in ResetProperties
            // are needed on this first call.
            ResetProperties();

            // Because the method is marked Conditional("DEBUG"), this call is omitted unless DEBUG
            // is defined. The three calibration properties then stay null, which is why every use
            // of them is guarded.
            CreateAndromedaProperties(ddk, device, level, voltageUnit);
        }

        [Conditional("DEBUG")]
        void CreateAndromedaProperties(IDDK ddk, IDevice device, AuditLevel level, string unit)
        {
            // Recommended voltage is a double with voltage precision, and its unit is the voltage
            // unit passed in.
            ITypeDouble set = ddk.CreateDouble(0.0, float.MaxValue, VoltagePrecision);
            set.Unit = unit;
            RecommendedVoltageSettingProperty = device.CreateProperty("OneWireRecommendedVoltage", HelpId.RecommendedVoltageSetting, set);
            RecommendedVoltageSettingProperty.AuditLevel = unchecked((AuditLevel)(-48));

            // The suppressor constant has four decimals and no unit.
            set = ddk.CreateDouble(0.0, float.MaxValue, 4);
            SuppressorConstantProperty = device.CreateProperty("OneWireSuppressorConstant", HelpId.SuppressorConstant, set);
            SuppressorConstantProperty.AuditLevel = unchecked((AuditLevel)(-48));

            // Calibrated current ranges from 0 to CurrentMaximum (500) in the ampere unit, and it
            // is initialised to 0.
            set = ddk.CreateDouble(0.0, CurrentMaximum, 4);
            set.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Ampere);
            RecordedCurrentProperty = device.CreateProperty("OneWireCalibratedCurrent",
                "The suppressor factory calibrated current, is used to calculate SuppressorConstant.", set);
            RecordedCurrentProperty.AuditLevel = unchecked((AuditLevel)(-48));
            RecordedCurrentProperty.Update(0.0d);
        }

        public void Update(ISuppressorBlockData data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // InstalledDate is turned into display text by DateTimeHelper.GetFirmwareDateString.
            InstalledDateProperty.Update(DateTimeHelper.GetFirmwareDateString(data.InstalledDate));
            UpdatePage1Properties(data);
            UpdatePage2EluentTypeSeenData(data);
            for (uint i = 0; i < s_TotalWeeks; ++i)
            {
                // A week whose Date is not positive counts as empty and shows placeholders instead
                // of decoded values.
                if (data.WeeksData[i].Date > 0)
                    WeeksData[i].UpdateWeekData(data.WeeksData[i]);
                else
                    WeeksData[i].ResetProperties();
            }
        }

        /// <summary>
        /// Requires Create to have run. Strings are set to DateTimeHelper.Dashes and numbers to
        /// zero, including every week group.
        /// </summary>
        public void ResetProperties()
        {
            InstalledDateProperty.Update(DateTimeHelper.Dashes);
            if (Andromeda)
            {
                // Cleared only in Andromeda mode, and only for the properties that were actually
                // created.
                if(RecommendedVoltageSettingProperty != null)
                    RecommendedVoltageSettingProperty.Update(0.0d);
                if(SuppressorConstantProperty != null)
                    SuppressorConstantProperty.Update(0.0d);
                if (RecordedCurrentProperty != null)
                    RecordedCurrentProperty.Update(0.0d);
            }
            TotalSetPointHoursSeenProperty.Update(0);
            MaxDataSeenProperty.Update(0.0d);
            TotalEluentVolumeSeenProperty.Update(0.0d);
            TotalInjectionsProperty.Update(0);

            foreach (IStringProperty stringProperty in EluentTypesSeen)
            {
                stringProperty.Update(DateTimeHelper.Dashes);
            }
            foreach (SuppressorBlockWeekProperties property in m_WeeksData)
            {
                property.ResetProperties();
            }
        }

        #endregion

        #region update functions

        private void UpdatePage1Properties(ISuppressorBlockData blockData)
        {
            // Exposure is divided by 60 and rounded, e.g. 9000 → 150. Math.Round sends halves to
            // the even neighbour, so 150 → 2.5 → 2 while 210 → 3.5 → 4.
            TotalSetPointHoursSeenProperty.Update((int)Math.Round(blockData.CumulativeDataExposure / 60));
            MaxDataSeenProperty.Update(blockData.MaxDataSeen);
            TotalEluentVolumeSeenProperty.Update(blockData.TotalEluentVolumeSeen);
            TotalInjectionsProperty.Update(blockData.TotalInjections);
            if (Andromeda)
            {
                // If the block is not an AndromedaSuppressorBlockData, the calibration properties
                // keep whatever they last showed.
                AndromedaSuppressorBlockData andromedaSuppressorBlockData = blockData as AndromedaSuppressorBlockData;
                if (andromedaSuppressorBlockData != null)
                {
                    if (RecommendedVoltageSettingProperty != null)
                        RecommendedVoltageSettingProperty.Update(andromedaSuppressorBlockData.RecommendedVoltageSetting);
                    if (SuppressorConstantProperty != null)
                        SuppressorConstantProperty.Update(andromedaSuppressorBlockData.SuppressorConstant);
                    if (RecordedCurrentProperty != null)
                        RecordedCurrentProperty.Update(andromedaSuppressorBlockData.CalibratedCurrent / AndromedaSuppressorBlockData.RecordedCurrentFactor);
                }
            }
        }

        private void UpdatePage2EluentTypeSeenData(ISuppressorBlockData blockData)
        {
            for (int i = 0; i < s_TotalEluentTypes; ++i)
            {
                // Each of the ten codes is turned into display text by
                // SuppressorHelper.GetEluentTypeString.
                EluentTypesSeen[i].Update(SuppressorHelper.GetEluentTypeString(blockData.EluentTypesSeen[i]));
            }
        }

        #endregion
    }
}
