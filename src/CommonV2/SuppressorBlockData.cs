/*
 * Converts the suppressor's stored block between a byte image and a SuppressorBlockData object,
 * and fills a block with default values. It uses the same page scheme as CrtcBlockData: 16 pages
 * of 32 bytes (512 bytes in all), with the install date at byte 8, four totals from byte 32, ten
 * 16-bit eluent type codes from byte 64, and two 12-byte week records per page on pages 3 to 15.
 * That gives 26 weeks. The constructor creates every week object up front, so decoding and
 * defaulting fill existing week objects in place. The helpers take ISuppressorBlockData, and
 * GetDefaultData also sets the calibration fields when the object is an
 * AndromedaSuppressorBlockData.
 */
using System;

using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    #region SuppressorBlockData
    class SuppressorBlockData : ISuppressorBlockData
    {
        #region Public Properties

        public uint InstalledDate { get; set; }
        public float CumulativeDataExposure { get; set; }
        public float MaxDataSeen { get; set; }
        public float TotalEluentVolumeSeen { get; set; }
        public int TotalInjections { get; set; }

        public short[] EluentTypesSeen
        {
            get { return m_EluentTypesSeen; }

        }
        private readonly short[] m_EluentTypesSeen;

        public ISuppressorBlockWeekData[] WeeksData
        {
            get { return m_WeeksData; }

        }
        /// <summary>
        /// Holds a SuppressorBlockWeekData[] seen through the interface array type, so storing any
        /// other ISuppressorBlockWeekData implementation in a slot throws
        /// ArrayTypeMismatchException.
        /// </summary>
        private readonly ISuppressorBlockWeekData[] m_WeeksData;

        #endregion

        #region c'tor

        /// <summary>
        /// Week objects must exist before FromBytes or GetDefaultData runs, because both call
        /// methods on the existing entries instead of assigning new ones.
        /// </summary>
        public SuppressorBlockData()
        {
            m_EluentTypesSeen = new short[SuppressorBlockProperties.s_TotalEluentTypes];
            m_WeeksData = new SuppressorBlockWeekData[SuppressorBlockProperties.s_TotalWeeks];
            for (int i = 0; i < WeeksData.Length; ++i)
            {
                WeeksData[i] = new SuppressorBlockWeekData();
            }
        }

        #endregion

        #region From Bytes

        public static SuppressorBlockData FromBytes(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            // Only a minimum length is enforced; bytes past 512 are ignored.
            if (bytes.Length < s_BytesPerBlock)
                throw new InvalidOperationException("invalid bytes length");

            SuppressorBlockData blockData = new SuppressorBlockData();
            blockData.InstalledDate = BitConverter.ToUInt32(bytes, s_InstalledDateIndex);

            // Page 1 starts at byte 32; the helper advances this index past each field it reads.
            int index = s_BytesPerPages;
            GetPage1Data(blockData, bytes, ref index);
            GetPage2EluentTypeSeenData(blockData, bytes);

            for (int pageIndex = SuppressorBlockProperties.s_WeekStartPage;
                        pageIndex < SuppressorBlockProperties.s_TotalPages; ++pageIndex)
            {
                GetTwoWeeksData(blockData, bytes, pageIndex);
            }
            return blockData;
        }

        internal static bool GetPage1Data(ISuppressorBlockData blockData, byte[] bytes, ref int index)
        {
            // Fields come from bytes 32–35, 36–39, 40–43 and 44–47 when called from FromBytes.
            blockData.CumulativeDataExposure = BitConverter.ToSingle(bytes, index);
            index += 4;
            blockData.MaxDataSeen = BitConverter.ToSingle(bytes, index);
            index += 4;
            blockData.TotalEluentVolumeSeen = BitConverter.ToSingle(bytes, index);
            index += 4;
            blockData.TotalInjections = BitConverter.ToInt32(bytes, index);
            index += 4;
            BitConverter.ToInt32(bytes, index);
            index += 4;
            return true;
        }

        internal static bool GetPage2EluentTypeSeenData(ISuppressorBlockData blockData, byte[] blockBytes)
        {
            // Starts at 32 × 2 = 64 and reads ten two-byte codes, covering bytes 64–83.
            int index = s_BytesPerPages * s_EluentTypeSeeStartPage;
            for (int i = 0; i < SuppressorBlockProperties.s_TotalEluentTypes; ++i)
            {
                blockData.EluentTypesSeen[i] = BitConverter.ToInt16(blockBytes, index);
                index += 2;
            }
            return true;
        }

        internal static bool GetTwoWeeksData(ISuppressorBlockData blockData, byte[] blockBytes, int pageIndex)
        {
            int index = s_BytesPerPages * pageIndex;
            byte[] weekData = CommunicationHelper.GetBytes(blockBytes, index, s_BytesPerWeek);
            // Decodes into the existing week object in place. The slot is (pageIndex − 3) × 2, so
            // page 15 yields slots 24 and 25, the last two of the 26.
            blockData.WeeksData[(pageIndex - SuppressorBlockProperties.s_WeekStartPage) * 2].FromBytes(weekData);
            index += s_BytesPerWeek;
            weekData = CommunicationHelper.GetBytes(blockBytes, index, s_BytesPerWeek);
            blockData.WeeksData[(pageIndex - SuppressorBlockProperties.s_WeekStartPage) * 2 + 1].FromBytes(weekData);
            return true;
        }
        #endregion

        #region To Bytes

        public static byte[] ToBytes(SuppressorBlockData data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // The array starts zeroed, so any byte that no helper writes is emitted as zero.
            byte[] bytes = new byte[s_BytesPerBlock];
            GetPage0Bytes(data, bytes);
            int index = s_BytesPerPages;
            // Writes the four totals at bytes 32–47.
            GetPage1Bytes(data, bytes, ref index);
            GetPage2Bytes(data, bytes);

            for (int pageIndex = SuppressorBlockProperties.s_WeekStartPage;
                        pageIndex < SuppressorBlockProperties.s_TotalPages; ++pageIndex)
            {
                GetTwoWeeksBytes(data, bytes, pageIndex);
            }

            return bytes;
        }

        internal static void GetPage0Bytes(ISuppressorBlockData data, byte[] bytes)
        {
            int index = s_InstalledDateIndex;
            Array.Copy(BitConverter.GetBytes(data.InstalledDate), 0, bytes, index, 4);
        }

        internal static void GetPage1Bytes(ISuppressorBlockData data, byte[] bytes, ref int index)
        {
            Array.Copy(BitConverter.GetBytes(data.CumulativeDataExposure), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(data.MaxDataSeen), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(data.TotalEluentVolumeSeen), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(data.TotalInjections), 0, bytes, index, 4);
            index += 4;
        }

        internal static void GetPage2Bytes(ISuppressorBlockData data, byte[] bytes)
        {
            int index = s_BytesPerPages * s_EluentTypeSeeStartPage;
            for (int i = 0; i < SuppressorBlockProperties.s_TotalEluentTypes; ++i)
            {
                Array.Copy(BitConverter.GetBytes(data.EluentTypesSeen[i]), 0, bytes, index, 2);
                index += 2;
            }
        }

        internal static void GetTwoWeeksBytes(ISuppressorBlockData data, byte[] bytes, int pageIndex)
        {
            int index = s_BytesPerPages * pageIndex;
            int weeksIndex = (pageIndex - SuppressorBlockProperties.s_WeekStartPage) * 2;
            // Slots 2k and 2k+1 go to the page start and the page start + 12, leaving bytes 24–31
            // of each week page at zero.
            Array.Copy(data.WeeksData[weeksIndex].ToBytes(), 0, bytes, index, s_BytesPerWeek);
            index += s_BytesPerWeek;
            Array.Copy(data.WeeksData[weeksIndex + 1].ToBytes(), 0, bytes, index, s_BytesPerWeek);
        }

        #endregion

        #region Default Data

        internal static readonly int s_BytesPerWeek = 12;
        internal static readonly int s_BytesPerPages = 32;
        /// <summary>
        /// 16 pages × 32 bytes = 512 bytes.
        /// </summary>
        internal static readonly int s_BytesPerBlock = SuppressorBlockProperties.s_TotalPages * s_BytesPerPages;
        /// <summary>
        /// 10080 = 7 × 24 × 60, one week in minutes.
        /// </summary>
        internal static readonly uint s_OneWeekOffset = 10080;
        internal static readonly float s_DefaultCumulativeDataExposure = 300 * CrtcHelper.VoltageFactor;
        internal static readonly int s_InstalledDateIndex = 8;
        internal static readonly int s_EluentTypeSeeStartPage = 2;
        internal static readonly float DefaultMaxDataSeen = 2f;
        internal static readonly float s_DefaultTotalEluentVolumeSeen = 3.0f;
        internal static readonly int DefaultTotalInjections = 4000;
        /// <summary>
        /// Four default codes for ten slots; GetDefaultData leaves slots 4–9 untouched.
        /// </summary>
        internal static readonly short[] s_DefaultEluentType = 
        {
            (short)EluentType.Steril,       // 40% Sul
            (short)EluentType.Hydroxide,    // 10% NaOH
            (short)EluentType.CarbonateBorate,   // 1.8C 1.7Boron
            (short)EluentType.Carbonate   // 3.5 Carbonate
        };

        #endregion

        public static void GetDefaultData(ISuppressorBlockData data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            uint now = DateTimeHelper.GetFirmwareDateTimeNowOffsetMinutes;

            // (26 + 1) × 10080 = 272160 minutes is subtracted from now, so the install date lands
            // 27 weeks before the present.
            data.InstalledDate = now - (SuppressorBlockProperties.s_TotalWeeks + 1) * s_OneWeekOffset;
            AndromedaSuppressorBlockData andromedaBlockData = data as AndromedaSuppressorBlockData;
            if (andromedaBlockData != null)
            {
                andromedaBlockData.RecommendedVoltageSetting = AndromedaSuppressorBlockData.FactoryRecommendedVoltageDefault;
                andromedaBlockData.SuppressorConstant = AndromedaSuppressorBlockData.SuppressorConstantDefault;
                // The default current is scaled by RecordedCurrentFactor and 0.5 is added before
                // the short cast truncates. This rounds a non-negative product to the nearest
                // integer, e.g. 12.6 becomes 13.1 and then 13. SuppressorBlockProperties divides
                // by the same factor for display.
                andromedaBlockData.CalibratedCurrent = (short)((AndromedaSuppressorBlockData.RecordedCurrentDefault * AndromedaSuppressorBlockData.RecordedCurrentFactor) + 0.5);
            }
            data.CumulativeDataExposure = s_DefaultCumulativeDataExposure;
            data.MaxDataSeen = DefaultMaxDataSeen;
            data.TotalEluentVolumeSeen = s_DefaultTotalEluentVolumeSeen;
            data.TotalInjections = DefaultTotalInjections;

            // Egc Types Used
            for (int i = 0; i < s_DefaultEluentType.Length; ++i)
            {
                // Copies the defaults into slots 0–3; slots 4–9 keep their previous values, which
                // are zero on a fresh SuppressorBlockData.
                data.EluentTypesSeen[i] = s_DefaultEluentType[i];
            }

            // Week Data
            for (int i = 0; i < SuppressorBlockProperties.s_TotalWeeks; ++i)
            {
                // Fills the week objects already in place, so the WeeksData of data must be fully
                // populated; for SuppressorBlockData the constructor guarantees this.
                SuppressorBlockWeekData.GetDefaultWeekData(data.WeeksData[i], i, now);
            }
        }
    }
    #endregion
}
