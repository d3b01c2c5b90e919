/*
 * Publishes a CRTC block's contents as Chromeleon device properties. Create builds, once per
 * device, the block-level properties, ten eluent-type properties and 26 week property sets, then
 * resets them all to blank or zero. Update copies a CrtcBlockData into them in page order: the
 * installed date, the page 1 totals, and the page 2 cartridge codes turned into names by
 * GetEgcTypeUsed. Each week follows, and a week is blanked when its date is 0. ResetProperties
 * returns every property to its initial display.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    internal class CrtcBlockProperties
    {
        internal enum EgcType
        {
            KOH = 1,
            MSA = 2,
            CO3 = 3,
            NAOH = 4,
            LIOH = 5,
            PHMOD = 6,
            KOH_500 = 31,
            MSA_500 = 32,
            CO3_500 = 33,
            NaOH_500 = 34,
            LiOH_500 = 35,
            KOH_500_2MM = 41,
            MSA_500_2MM = 42,
            CO3_500_2MM = 43,
            NaOH_500_2MM = 44,
            LiOH_500_2MM = 45,
        }

        /// <summary>
        /// CurrentMaximum bounds each week's average current, and CurrentName forms each week's
        /// current property name. CurrentPrecision is shared with the max-current-seen property.
        /// </summary>
        public static readonly double CurrentMaximum = 500.0;
        public static readonly string CurrentName = "Current";
        internal static readonly int CurrentPrecision = 1;

        // block info page of CRT CB Data
        internal static readonly int s_TotalPages = 16;

        /// <summary>
        /// Must stay equal to two weeks for each page from s_WeekStartPage through s_TotalPages -
        /// 1, because it sizes the week property array and bounds the Update loop.
        /// </summary>
        internal static readonly uint s_TotalWeeks = 26;
        /// <summary>
        /// Sizes the eluent-type property array and bounds the Update loop, so CrtcBlockData must
        /// supply at least this many codes.
        /// </summary>
        internal static readonly int s_TotalEgcTypes = 10;
        internal static readonly int s_WeekStartPage = 3;
        internal static readonly int s_DateSize = 64;

        private static readonly int s_EgcTypeSize = 64;
        private static readonly string s_EgcTypeUsed = "EluentTypeSeen";
        private static readonly string s_TotalEluentVolumeSeen = "TotalEluentVolumeSeen";
        private static readonly int s_TotalEluentVolumeSeenPrecision = 3;
        private static readonly string s_TotalVoltageHoursSeen = "TotalVoltageHoursSeen";
        private static readonly string s_Hyphen = "-";

        // CRT common properties
        private static readonly string s_InstalledDate = "InstalledDate";
        private Mivotor.Chromeleon.Symbols.IDoubleProperty MaxCurrentSeenProperty { get; set; }
        private Mivotor.Chromeleon.Symbols.IIntProperty TotalInjectionsProperty { get; set; }

        // CRT specific CB data
        private Mivotor.Chromeleon.Symbols.IIntProperty TotalVoltageHoursSeenProperty { get; set; }
        private Mivotor.Chromeleon.Symbols.IDoubleProperty TotalEluentVolumeSeenProperty { get; set; }
        private Mivotor.Chromeleon.Symbols.IStringProperty InstalledDateProperty { get; set; }

        /// <summary>
        /// Fixed-size arrays whose elements stay null until Create fills them, so Update and
        /// ResetProperties must not run before Create.
        /// </summary>
        private readonly Mivotor.Chromeleon.Symbols.IStringProperty[] m_EgcTypesUsed = new Mivotor.Chromeleon.Symbols.IStringProperty[s_TotalEgcTypes];
        private Mivotor.Chromeleon.Symbols.IStringProperty[] EgcTypesUsed
        {
            get
            {
                return m_EgcTypesUsed;
            }
        }

        private readonly CrtcBlockWeekProperties[] m_WeeksData = new CrtcBlockWeekProperties[s_TotalWeeks];
        private CrtcBlockWeekProperties[] WeeksData
        {
            get
            {
                return m_WeeksData;
            }
        }

        public CrtcBlockProperties()
        {
        }

        /// <summary>
        /// The total eluent volume always uses the milliliter unit name, independent of the
        /// flowrateUnit passed on to the week properties.
        /// </summary>
        public void Create(IDDK ddk, Mivotor.Chromeleon.Symbols.IDevice device, Mivotor.Chromeleon.Symbols.AuditLevel level,
                            Mivotor.Chromeleon.DDK.IC.Common.PressureUnitType pressureUnit, Mivotor.Chromeleon.DDK.IC.Common.FlowrateUnitType flowrateUnit)
        {
            string flowUnitName = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.PL_Milliliter); // Milliliter

            // Block info properties
            Mivotor.Chromeleon.Symbols.ITypeString dateType = ddk.CreateString(s_DateSize);
            InstalledDateProperty = device.CreateProperty(s_InstalledDate, Mivotor.Chromeleon.DDK.IC.Common.Properties.HelpId.InstalledDate, dateType);
            InstalledDateProperty.AuditLevel = level;

            string timeUnitName = CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.PL_Hour); // Hour
            Mivotor.Chromeleon.Symbols.ITypeInt hoursType = ddk.CreateInt(0, int.MaxValue);
            // The unit text joins the hour name, a hyphen and the second name.
            hoursType.Unit = timeUnitName + s_Hyphen + CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.PL_Second);

            TotalVoltageHoursSeenProperty = device.CreateProperty(s_TotalVoltageHoursSeen, Chromeleon.DDK.IC.Common.Properties.HelpId.CrtcTotalDrivingVoltageHoursSeen, hoursType);
            TotalVoltageHoursSeenProperty.AuditLevel = level;

            MaxCurrentSeenProperty = ProductDataHelper.CreateMaxDataSeenProperty(ddk, device,
                ProductDataHelper.MaxCurrentSeen, Mivotor.Chromeleon.DDK.IC.Common.Properties.HelpId.MaxCurrentSeen,
                CmHelpers.UnitConversionEx.PhysUnitName(CmHelpers.UnitConversion.PhysUnitEnum.PL_Ampere), level, CurrentPrecision);

            Mivotor.Chromeleon.Symbols.ITypeDouble tevDataType = ddk.CreateDouble(0.0, 4.294967295e+9, s_TotalEluentVolumeSeenPrecision);
            tevDataType.Unit = flowUnitName;
            TotalEluentVolumeSeenProperty = device.CreateProperty(s_TotalEluentVolumeSeen, Mivotor.Chromeleon.DDK.IC.Common.Properties.HelpId.TotalEluentVolumeSeen, tevDataType);
            TotalEluentVolumeSeenProperty.AuditLevel = level;

            TotalInjectionsProperty = ProductDataHelper.CreateTotalInjectionsProperty(ddk, device,
                ProductDataHelper.TotalInjections, Mivotor.Chromeleon.DDK.IC.Common.Properties.HelpId.TotalInjections, level);

            // Weeks Info Properties are stored in page 3 ~ page 15, 2 Weeks a page, 13 pages, total 26 weeks
            Mivotor.Chromeleon.Symbols.ITypeString egcType = ddk.CreateString(s_EgcTypeSize);

            // All ten eluent-type properties share the one string type object, and their names run
            // from EluentTypeSeen01 to EluentTypeSeen10.
            for (int i = 0; i < s_TotalEgcTypes; i++)
            {
                m_EgcTypesUsed[i] = device.CreateProperty(s_EgcTypeUsed + (i + 1).ToString("D2"), Chromeleon.DDK.IC.Common.Properties.HelpId.EgcTypesUsed, egcType);
                m_EgcTypesUsed[i].AuditLevel = level;
            }

            // Week slot i gets its own property set numbered i + 1, so names run from 01 to 26.
            for (uint i = 0; i < s_TotalWeeks; i++)
            {
                m_WeeksData[i] = new CrtcBlockWeekProperties();
                m_WeeksData[i].Create(ddk, device, (int)i, level, pressureUnit, flowrateUnit);
            }

            // Leaves every property at its blank or zero state until the first Update.
            ResetProperties();
        }

        /// <summary>
        /// Requires Create first. It throws ArgumentNullException for null data and expects
        /// data.WeeksData to hold at least s_TotalWeeks entries.
        /// </summary>
        public void Update(CrtcBlockData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            InstalledDateProperty.Update(Mivotor.Chromeleon.DDK.IC.Common.DateTimeHelper.GetFirmwareDateString(data.InstalledDate));

            // Update properties in first page
            UpdatePage1Properties(data);

            // Update EGC type used in 2nd page
            UpdatePage2EgcTypeUsedData(data);

            // Update weekly data
            for (int i = 0; i < s_TotalWeeks; i++)
            {
                // If the date value is 0, tree view should not be generated for this entry
                if (data.WeeksData[i].Date > 0)
                {
                    WeeksData[i].UpdateWeekData(data.WeeksData[i]);
                }
                else
                {
                    WeeksData[i].ResetProperties();
                }
            }
        }

        public void ResetProperties()
        {
            // Block-level numbers reset to 0, while week properties reset to null. The date and
            // eluent type strings show dashes.
            InstalledDateProperty.Update(Mivotor.Chromeleon.DDK.IC.Common.DateTimeHelper.Dashes);
            TotalVoltageHoursSeenProperty.Update(0);
            MaxCurrentSeenProperty.Update(0.0);
            TotalEluentVolumeSeenProperty.Update(0.0);
            TotalInjectionsProperty.Update(0);

            foreach (Mivotor.Chromeleon.Symbols.IStringProperty p in m_EgcTypesUsed)
            {
                p.Update(Mivotor.Chromeleon.DDK.IC.Common.DateTimeHelper.Dashes);
            }

            foreach (CrtcBlockWeekProperties p in m_WeeksData)
            {
                p.ResetProperties();
            }
        }

        private void UpdatePage1Properties(CrtcBlockData blockData)
        {
            // min->hour
            double hour = Math.Round((double)(blockData.CumulativeVoltageExposure / 60f));
            // Math.Round uses to-even midpoint rounding, so 90 minutes gives 1.5, which rounds to
            // 2 hours, while 150 minutes gives 2.5, which also rounds to 2. The result is then
            // cast to int.
            TotalVoltageHoursSeenProperty.Update((int)hour);
            MaxCurrentSeenProperty.Update(blockData.MaxCurrentSeen);
            TotalEluentVolumeSeenProperty.Update(blockData.TotalEluentVolumeSeen);
            TotalInjectionsProperty.Update(blockData.TotalInjections);
        }

        /// <summary>
        /// Code slot i of the block feeds property i, for the first s_TotalEgcTypes slots.
        /// </summary>
        private void UpdatePage2EgcTypeUsedData(CrtcBlockData blockData)
        {
            for (int i = 0; i < s_TotalEgcTypes; i++)
            {
                EgcTypesUsed[i].Update(GetEgcTypeUsed(blockData.EgcTypesUsed[i]));
            }
        }

        /// <summary>
        /// Maps a cartridge code to its display name. A code found in
        /// CommonConstantsV2.AllCartridges gives that name. Otherwise a code of 0 gives an empty
        /// string and any other code gives the Unknown resource text.
        /// </summary>
        internal static string GetEgcTypeUsed(short egcType)
        {
            string egcTypeName = string.Empty;

            if (CommonConstantsV2.AllCartridges.ContainsKey((Cartridge)egcType))
            {
                egcTypeName = CommonConstantsV2.AllCartridges[(Cartridge)egcType];
            }
            else if (egcType != 0)
            {
                egcTypeName = Mivotor.Chromeleon.DDK.IC.Common.Properties.Resources.Unknown;
            }

            return egcTypeName;
        }
    }
}
