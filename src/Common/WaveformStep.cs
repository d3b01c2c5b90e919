using System;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// One step of an ED waveform.
    /// </summary>
    /// <remarks>
    /// Firmware layout, Size = 8 bytes, each field in BitConverter's byte order like the other
    /// firmware payloads (FirmwareCalibrationData, FirmwareErrorResponse, Waveform's mode):
    /// <code>
    ///  0  Int32   Time in milliseconds
    ///  4  Int16   Potential in millivolts
    ///  6  UInt16  Flags
    /// </code>
    /// </remarks>
    public class WaveformStep
    {
        /// <summary>
        /// Step attributes. The bits follow the order of the Waveform command's parameters:
        /// LastStep, Ramp, GainRegion, Integration.
        /// </summary>
        [Flags]
        public enum Flags : ushort
        {
            LastStep = 0x0001,
            Ramp = 0x0002,
            GainRegion = 0x0004,
            Integration = 0x0008
        }

        private static readonly int s_TimeSize = sizeof(int);
        private static readonly int s_PotentialSize = sizeof(short);
        private static readonly int s_FlagsSize = sizeof(ushort);

        /// <summary>
        /// The size of one step in bytes.
        /// </summary>
        public static readonly int Size = s_TimeSize + s_PotentialSize + s_FlagsSize;

        /// <summary>
        /// Time in milliseconds from the start of the waveform.
        /// </summary>
        public int Time { get; set; }

        /// <summary>
        /// Potential in millivolts.
        /// </summary>
        public short Potential { get; set; }

        public Flags StepFlags { get; set; }

        public WaveformStep()
        {
        }

        public WaveformStep(int time, short potential, Flags flags)
        {
            Time = time;
            Potential = potential;
            StepFlags = flags;
        }

        public bool GetFlag(Flags flag)
        {
            return (StepFlags & flag) == flag;
        }

        public void SetFlag(Flags flag, bool value)
        {
            StepFlags = value ? (StepFlags | flag) : (StepFlags & ~flag);
        }

        public static byte[] ToBytes(WaveformStep step)
        {
            if (step == null)
            {
                throw new ArgumentNullException("step");
            }

            var bytes = new byte[Size];
            Array.Copy(BitConverter.GetBytes(step.Time), 0, bytes, 0, s_TimeSize);
            Array.Copy(BitConverter.GetBytes(step.Potential), 0, bytes, s_TimeSize, s_PotentialSize);
            Array.Copy(BitConverter.GetBytes((ushort)step.StepFlags), 0, bytes, s_TimeSize + s_PotentialSize, s_FlagsSize);
            return bytes;
        }

        public static WaveformStep FromBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            return new WaveformStep(BitConverter.ToInt32(bytes, 0),
                                    BitConverter.ToInt16(bytes, s_TimeSize),
                                    (Flags)BitConverter.ToUInt16(bytes, s_TimeSize + s_PotentialSize));
        }
    }
}
