/*
 * Base suppressor week record: a 4-byte date and a 4-byte float background conductivity, then
 * average voltage and average current as 2-byte values in tenths. FromBytes checks the buffer and
 * fills this instance, and ToBytes writes the same layout. Both are virtual so a subclass can
 * reorder the fields. GetDefaultWeekData fills an existing record with fixed defaults.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    internal class SuppressorBlockWeekData : ISuppressorBlockWeekData
    {
        internal static readonly float s_WeekDataFactor = 10.0f;
        private static readonly float s_DefaultBackgroundConductivity = 1.0f;
        private static readonly float s_DefaultAverageCurrent = 2.0f;
        private static readonly float s_DefaultAverageVoltage = 3.0f;

        public uint Date { get; set; }

        public float BackgroundConductivity { get; set; }

        public float AverageCurrent { get; set; }

        public float AverageVoltage { get; set; }

        /// <summary>
        /// The date goes back from nowDate by (s_TotalWeeks - index) week offsets, so a higher
        /// index is closer to now. The filled record is the argument, and null is returned.
        /// </summary>
        public static SuppressorBlockWeekData GetDefaultWeekData(ISuppressorBlockWeekData data, int index, uint nowDate)
        {
            data.AverageCurrent = s_DefaultAverageCurrent;
            data.AverageVoltage = s_DefaultAverageVoltage;
            data.BackgroundConductivity = s_DefaultBackgroundConductivity;
            data.Date = nowDate - ((SuppressorBlockProperties.s_TotalWeeks - (uint)index) * SuppressorBlockData.s_OneWeekOffset);

            return null;
        }

        public virtual ISuppressorBlockWeekData FromBytes(byte[] weekBytes)
        {
            if (weekBytes == null)
            {
                throw new ArgumentNullException("weekBytes");
            }

            if (weekBytes.Length < SuppressorBlockData.s_BytesPerWeek)
            {
                throw new InvalidOperationException("invalid weekBytes length");
            }

            int index = 0;

            Date = BitConverter.ToUInt32(weekBytes, index);
            index += 4;
            BackgroundConductivity = BitConverter.ToSingle(weekBytes, index);
            index += 4;
            // Voltage comes before current in this layout; a raw 30 reads as 3.0.
            AverageVoltage = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;
            index += 2;
            AverageCurrent = BitConverter.ToUInt16(weekBytes, index) / s_WeekDataFactor;

            return this;
        }

        public virtual byte[] ToBytes()
        {
            byte[] bytes = new byte[SuppressorBlockData.s_BytesPerWeek];

            int index = 0;

            // Copy week values
            Array.Copy(BitConverter.GetBytes(Date), 0, bytes, index, 4);
            index = index + 4;
            Array.Copy(BitConverter.GetBytes(BackgroundConductivity), 0, bytes, index, 4);
            index = index + 4;
            // The cast truncates toward zero, so 2.57 becomes 25.
            Array.Copy(BitConverter.GetBytes((Int16)(AverageVoltage * s_WeekDataFactor)), 0, bytes, index, 2);
            index = index + 2;
            Array.Copy(BitConverter.GetBytes((Int16)(AverageCurrent * s_WeekDataFactor)), 0, bytes, index, 2);

            return bytes;
        }
    }
}
