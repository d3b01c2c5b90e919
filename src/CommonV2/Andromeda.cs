/*
 * Converts an Andromeda suppressor block between a fixed-size byte image and in-memory objects.
 * FromBytes rejects a null or short buffer and reads the installed date. It then reads page 1,
 * which holds two Andromeda-only floats, the shared page-1 fields and the calibrated current. Next
 * come the eluent types on page 2, then one two-week page at a time from the week start page up to
 * the last page. ToBytes fills a fresh buffer with the same pages in the same order. The shared
 * SuppressorBlockData helpers advance a common index by ref, so the Andromeda fields must sit at
 * the same places before and after that call in both directions.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    internal class AndromedaSuppressorBlockData : ISuppressorBlockData
    {
        public static readonly float SuppressorConstantDefault = 1.0f;
        public static readonly float FactoryRecommendedVoltageDefault = 6.0f;
        public static readonly float RecordedCurrentDefault = 0.0f;
        public static readonly float RecordedCurrentFactor = 10.0f;
        
        private readonly short[] m_EluentTypesSeen;
        private readonly ISuppressorBlockWeekData[] m_WeeksData;

        internal float RecommendedVoltageSetting { get; set; }

        internal float SuppressorConstant { get; set; }
        
        internal short CalibratedCurrent { get; set; }
        
        public uint InstalledDate { get; set; }

        public float CumulativeDataExposure { get; set; }

        public float MaxDataSeen { get; set; }

        public float TotalEluentVolumeSeen { get; set; }

        public int TotalInjections { get; set; }

        public short[] EluentTypesSeen
        {
            get { return m_EluentTypesSeen; }
        }

        public ISuppressorBlockWeekData[] WeeksData
        {
            get { return m_WeeksData; }
        }

        /// <summary>
        /// Pre-fills every week slot with an AndromedaSuppressorBlockWeekData, so WeeksData has no
        /// null entries and each slot uses the Andromeda week layout, which stores current before
        /// voltage.
        /// </summary>
        public AndromedaSuppressorBlockData()
        {
            m_EluentTypesSeen = new short[SuppressorBlockProperties.s_TotalEluentTypes];
            m_WeeksData = new AndromedaSuppressorBlockWeekData[SuppressorBlockProperties.s_TotalWeeks];

            for (int i = 0; i < WeeksData.Length; i++)
            {
                WeeksData[i] = new AndromedaSuppressorBlockWeekData();
            }
        }

        public static AndromedaSuppressorBlockData FromBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            // A longer buffer is accepted, because every read uses a fixed offset from the start.
            if (bytes.Length < SuppressorBlockData.s_BytesPerBlock)
            {
                throw new InvalidOperationException("invalid bytes length");
            }

            AndromedaSuppressorBlockData blockData = new AndromedaSuppressorBlockData();

            // The installed date is a 4-byte unsigned value read at its own fixed offset before
            // any page parsing.
            blockData.InstalledDate = BitConverter.ToUInt32(bytes, SuppressorBlockData.s_InstalledDateIndex);

            // Page 1 data
            GetAndromedaPage1Data(blockData, bytes, SuppressorBlockData.s_BytesPerPages);

            // Page 2 data
            SuppressorBlockData.GetPage2EluentTypeSeenData(blockData, bytes);
            
            // 2 weeks per page
            for (int i = SuppressorBlockProperties.s_WeekStartPage; i < SuppressorBlockProperties.s_TotalPages; ++i)
            {
                SuppressorBlockData.GetTwoWeeksData(blockData, bytes, i);
            }

            return blockData;
        }

        /// <summary>
        /// Reads from index, the start of page 1: four bytes of RecommendedVoltageSetting, then
        /// four of SuppressorConstant. The shared fields follow and advance index by ref, and the
        /// Int16 CalibratedCurrent is read wherever they end.
        /// </summary>
        private static void GetAndromedaPage1Data(AndromedaSuppressorBlockData blockData, byte[] blockBytes, int index)
        {
            blockData.RecommendedVoltageSetting = BitConverter.ToSingle(blockBytes, index);
            index += 4;
            blockData.SuppressorConstant = BitConverter.ToSingle(blockBytes, index);
            index += 4;

            SuppressorBlockData.GetPage1Data(blockData, blockBytes, ref index);

            blockData.CalibratedCurrent = BitConverter.ToInt16(blockBytes, index);
        }
        
        public static byte[] ToBytes(AndromedaSuppressorBlockData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The buffer starts zeroed, so any byte the page writers skip stays 0.
            byte[] bytes = new byte[SuppressorBlockData.s_BytesPerBlock];

            SuppressorBlockData.GetPage0Bytes(data, bytes);
            // page 1 - start = BytesPerPages
            GetAndromedaPage1Bytes(data, bytes);
            SuppressorBlockData.GetPage2Bytes(data, bytes);

            for (int pageIndex = SuppressorBlockProperties.s_WeekStartPage; pageIndex < SuppressorBlockProperties.s_TotalPages; ++pageIndex)
            {
                SuppressorBlockData.GetTwoWeeksBytes(data, bytes, pageIndex);
            }

            return bytes;
        }
        /// <summary>
        /// Mirrors GetAndromedaPage1Data. The write offsets must match the read offsets exactly, or
        /// a round trip shifts every later field on page 1.
        /// </summary>
        private static void GetAndromedaPage1Bytes(AndromedaSuppressorBlockData data, byte[] bytes)
        {
            int index = SuppressorBlockData.s_BytesPerPages;

            Array.Copy(BitConverter.GetBytes(data.RecommendedVoltageSetting), 0, bytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(data.SuppressorConstant), 0, bytes, index, 4);
            index += 4;

            SuppressorBlockData.GetPage1Bytes(data, bytes, ref index);

            Array.Copy(BitConverter.GetBytes(data.CalibratedCurrent), 0, bytes, index, 2);
        }
    }

    internal class AndromedaSuppressorBlockWeekData : SuppressorBlockWeekData
    {
        /// <summary>
        /// Fills this instance rather than a new one and returns it. Bytes 0–3 hold the date, 4–7
        /// the float conductivity, 8–9 the current and 10–11 the voltage. The last two are stored
        /// in tenths, so a raw 25 reads back as 2.5.
        /// </summary>
        public override ISuppressorBlockWeekData FromBytes(byte[] weekBytes)
        {
            int index = 0;

            Date = BitConverter.ToUInt32(weekBytes, index);
            index += 4;
            BackgroundConductivity = BitConverter.ToSingle(weekBytes, index);
            index += 4;
            AverageCurrent = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;
            index += 2;
            AverageVoltage = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;

            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] bytes = new byte[SuppressorBlockData.s_BytesPerWeek];

            int index = 0;

            // Copy week values
            Array.Copy(BitConverter.GetBytes(Date), 0, bytes, index, 4);
            index = index + 4;
            Array.Copy(BitConverter.GetBytes(BackgroundConductivity), 0, bytes, index, 4);
            index = index + 4;
            // Scaled by 10 and truncated toward zero by the cast, so 2.57 is written as 25.
            Array.Copy(BitConverter.GetBytes((Int16)(AverageCurrent * s_WeekDataFactor)), 0, bytes, index, 2);
            index = index + 2;
            Array.Copy(BitConverter.GetBytes((Int16)(AverageVoltage * s_WeekDataFactor)), 0, bytes, index, 2);

            return bytes;
        }
    }
}
