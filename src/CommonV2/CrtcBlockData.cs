/*
 * Converts a fixed-size byte image of a block into a typed CrtcBlockData object and back, and
 * fills an object with default values. The image is split into 32-byte pages. Page 0 holds the
 * installed date at byte 8, page 1 holds four running totals, and page 2 holds the 16-bit EGC type
 * codes. Each page from CrtcBlockProperties.s_WeekStartPage up to s_TotalPages holds two 12-byte
 * week records, which CrtcBlockWeekData decodes and encodes. FromBytes and ToBytes walk the same
 * page helpers with the same offsets, so any layout change must be made in both directions.
 * Multi-byte values go through BitConverter and so follow the machine's byte order.
 */
using System;

using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    #region CrtcBlockData
	class CrtcBlockData
    {
        #region Public Properties

        public uint InstalledDate { get; set; }
        public float CumulativeVoltageExposure { get; set; }
        public float MaxCurrentSeen { get; set; }
        public float TotalEluentVolumeSeen { get; set; }
        public int TotalInjections { get; set; }

        public short[] EgcTypesUsed
        {
            get { return m_EgcTypesUsed; }
        }
        /// <summary>
        /// Length is fixed at CrtcBlockProperties.s_TotalEgcTypes, and the page 2 reader and writer
        /// walk exactly this many entries.
        /// </summary>
        private readonly short[] m_EgcTypesUsed = new short[CrtcBlockProperties.s_TotalEgcTypes];

        public CrtcBlockWeekData[] WeeksData
        {
            get { return m_WeeksData; }
        }
        /// <summary>
        /// Slots start out null; FromBytes or GetDefaultData must fill every one before ToBytes
        /// reads them, because GetTwoWeeksBytes serializes each slot.
        /// </summary>
        private readonly CrtcBlockWeekData[] m_WeeksData = new CrtcBlockWeekData[CrtcBlockProperties.s_TotalWeeks];

        #endregion

        #region From Bytes

        public static CrtcBlockData FromBytes(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            // Only a lower bound is checked: a longer array is accepted and the bytes past
            // s_BytesPerBlock are ignored.
            if (bytes.Length < s_BytesPerBlock)
                throw new InvalidOperationException("invalid bytes length");

            CrtcBlockData blockData = new CrtcBlockData();
            blockData.InstalledDate = BitConverter.ToUInt32(bytes, s_InstalledDateIndex);

            // Page 1 starts at offset s_BytesPerPages, so its four values sit at bytes 32–35,
            // 36–39, 40–43 and 44–47.
            GetPage1Data(blockData, bytes, s_BytesPerPages);
            GetPage2EluentTypeSeenData(blockData, bytes);

            // Each week page carries two records, so the weeks are filled in pairs: page
            // s_WeekStartPage gives weeks 0 and 1, the next page gives weeks 2 and 3, and so on.
            for (int pageIndex = CrtcBlockProperties.s_WeekStartPage;
                        pageIndex < CrtcBlockProperties.s_TotalPages; ++pageIndex)
            {
                GetTwoWeeksData(blockData, bytes, pageIndex);
            }
            return blockData;
        }

        /// <summary>
        /// Reads a float at index, index+4 and index+8 and an int at index+12; the returned true
        /// carries no information.
        /// </summary>
        internal static bool GetPage1Data(CrtcBlockData blockData, byte[] bytes, int index)
        {
            blockData.CumulativeVoltageExposure = BitConverter.ToSingle(bytes, index);
            index += 4;
            blockData.MaxCurrentSeen = BitConverter.ToSingle(bytes, index);
            index += 4;
            blockData.TotalEluentVolumeSeen = BitConverter.ToSingle(bytes, index);
            index += 4;
            blockData.TotalInjections = BitConverter.ToInt32(bytes, index);
            return true;
        }

        internal static bool GetPage2EluentTypeSeenData(CrtcBlockData blockData, byte[] blockBytes)
        {
            // Page 2 begins at 32 × 2 = 64, and each code takes two bytes, so entry i comes from
            // offset 64 + 2i.
            int index = s_BytesPerPages * s_EgcTypeStartPage;
            for (int i = 0; i < CrtcBlockProperties.s_TotalEgcTypes; ++i)
            {
                blockData.EgcTypesUsed[i] = BitConverter.ToInt16(blockBytes, index);
                index += 2;
            }
            return true;
        }

        internal static bool GetTwoWeeksData(CrtcBlockData blockData, byte[] blockBytes, int pageIndex)
        {
            int index = s_BytesPerPages * pageIndex;
            byte[] weekData = CommunicationHelper.GetBytes(blockBytes, index, s_BytesPerWeek);
            // The week slot is twice the page's distance from the first week page; the page's
            // second record starts 12 bytes later and goes into the next slot.
            blockData.WeeksData[(pageIndex - CrtcBlockProperties.s_WeekStartPage) * 2] = CrtcBlockWeekData.FromBytes(weekData);
            index += s_BytesPerWeek;
            weekData = CommunicationHelper.GetBytes(blockBytes, index, s_BytesPerWeek);
            blockData.WeeksData[(pageIndex - CrtcBlockProperties.s_WeekStartPage) * 2 + 1] = CrtcBlockWeekData.FromBytes(weekData);
            return true;
        }
        #endregion

        #region To Bytes

        public static byte[] ToBytes(CrtcBlockData data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // The new array is zero-filled, so any byte no helper writes stays zero: page 0
            // outside bytes 8–11, and the unused tail of each page.
            byte[] bytes = new byte[s_BytesPerBlock];
            CrtcBlockData.GetPage0Bytes(data, bytes);
            CrtcBlockData.GetPage1Bytes(data, bytes, s_BytesPerPages);
            CrtcBlockData.GetPage2Bytes(data, bytes);

            for (int pageIndex = CrtcBlockProperties.s_WeekStartPage;
                        pageIndex < CrtcBlockProperties.s_TotalPages; ++pageIndex)
            {
                CrtcBlockData.GetTwoWeeksBytes(data, bytes, pageIndex);
            }

            return bytes;
        }

        /// <summary>
        /// InstalledDate is the only page 0 field, and it is written to bytes 8–11.
        /// </summary>
        internal static void GetPage0Bytes(CrtcBlockData data, byte[] bytes)
        {
            int index = s_InstalledDateIndex;
            Array.Copy(BitConverter.GetBytes(data.InstalledDate), 0, bytes, index, 4);
        }

        internal static void GetPage1Bytes(CrtcBlockData data, byte[] bytes, int index)
        {
            Array.Copy(BitConverter.GetBytes(data.CumulativeVoltageExposure), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(data.MaxCurrentSeen), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(data.TotalEluentVolumeSeen), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(data.TotalInjections), 0, bytes, index, 4);
        }

        internal static void GetPage2Bytes(CrtcBlockData data, byte[] bytes)
        {
            int index = s_BytesPerPages * s_EgcTypeStartPage;
            for (int i = 0; i < CrtcBlockProperties.s_TotalEgcTypes; ++i)
            {
                Array.Copy(BitConverter.GetBytes(data.EgcTypesUsed[i]), 0, bytes, index, 2);
                index += 2;
            }
        }

        /// <summary>
        /// Mirrors GetTwoWeeksData: slots 2k and 2k+1 go to the page start and the page start + 12,
        /// which leaves the last 8 bytes of each 32-byte page at zero.
        /// </summary>
        internal static void GetTwoWeeksBytes(CrtcBlockData data, byte[] bytes, int pageIndex)
        {
            int index = s_BytesPerPages * pageIndex;
            int weeksIndex = (pageIndex - CrtcBlockProperties.s_WeekStartPage) * 2;
            Array.Copy(CrtcBlockWeekData.ToBytes(data.WeeksData[weeksIndex]), 0, bytes, index, s_BytesPerWeek);
            index += s_BytesPerWeek;
            Array.Copy(CrtcBlockWeekData.ToBytes(data.WeeksData[weeksIndex + 1]), 0, bytes, index, s_BytesPerWeek);
        }

        #endregion

        #region Default Data

        /// <summary>
        /// These layout constants are shared by the reader and the writer, so changing one changes
        /// the byte image in both directions.
        /// </summary>
        internal static readonly int s_BytesPerWeek = 12;
        internal static readonly int s_BytesPerPages = 32;
        internal static readonly int s_BytesPerBlock = CrtcBlockProperties.s_TotalPages * s_BytesPerPages;
        /// <summary>
        /// 10080 = 7 × 24 × 60, one week counted in minutes, matching the minute-based firmware
        /// time it is subtracted from.
        /// </summary>
        internal static readonly uint s_OneWeekOffset = 10080;
        internal static readonly float s_DefaultCumulativeVoltageExposure = 300 * CrtcHelper.VoltageFactor;
        internal static readonly int s_InstalledDateIndex = 8;
        internal static readonly int s_EgcTypeStartPage = 2;
        internal static readonly float DefaultMaxCurrentSeen = 2f;
        internal static readonly float s_DefaultTotalEluentVolumeSeen = 3.0f;
        internal static readonly int DefaultTotalInjections = 4000;
        internal static readonly short[] s_DefaultEgcType = 
        {
            (short)EluentType.Potassium, // K
            (short)EluentType.Steril     // 40% Sul      
        };

	    #endregion

        public static void GetDefaultData(CrtcBlockData data, bool analytical)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            uint now = Mivotor.Chromeleon.DDK.IC.Common.DateTimeHelper.GetFirmwareDateTimeNowOffsetMinutes;

            // Backdates the installed date by one week more than the number of week records, using
            // unsigned arithmetic on the firmware minute count.
            data.InstalledDate = now - (CrtcBlockProperties.s_TotalWeeks+1) * s_OneWeekOffset;
            data.CumulativeVoltageExposure = s_DefaultCumulativeVoltageExposure;
            data.MaxCurrentSeen = DefaultMaxCurrentSeen;
            data.TotalEluentVolumeSeen = s_DefaultTotalEluentVolumeSeen;
            data.TotalInjections = DefaultTotalInjections;

            // Egc Types Used
            for (int i = 0; i < s_DefaultEgcType.Length; ++i)
            {
                // Only the two default codes are copied; the remaining entries keep their values,
                // which are zero on a fresh instance.
                data.EgcTypesUsed[i] = s_DefaultEgcType[i];
            }

            // Week Data
            for (int i = 0; i < CrtcBlockProperties.s_TotalWeeks; ++i)
            {
                // A new week object replaces whatever the slot held, and GetDefaultWeekData then
                // fills it from its week index and the same now value.
                data.WeeksData[i] = new CrtcBlockWeekData();
                CrtcBlockWeekData.GetDefaultWeekData(data.WeeksData[i], i, now);
            }
        }
    }
    #endregion
}
