namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Derives the ids under which a calibration's commands, histories and result are kept in a
    /// device's command table (IDictionary&lt;CalibrationId, ...&gt;). The driver builds its table
    /// with the same methods, so the keys match.
    /// </summary>
    /// <remarks>
    /// Each named id owns a block of s_BlockSize derived ids starting at
    /// s_FirstDerivedId + id * s_BlockSize, so derived ids never equal a named id or an id of
    /// another block. Inside a block:
    /// <code>
    ///  0      command (GetCommandId)
    ///  1..3   history Current, Previous, Factory (GetHistoryId)
    ///  4      offset command (GetOffsetCommandId)
    ///  5..7   offset history Current, Previous, Factory (GetOffsetHistoryId)
    ///  8      slope command (GetSlopeCommandId)
    ///  9..11  slope history Current, Previous, Factory (GetSlopeHistoryId)
    ///  12     result (GetResultId)
    /// </code>
    /// The histories of one value are consecutive from Current, because CalibrationBase steps
    /// from the current history id with (CalibrationId)(i + (int)idStart). The current offset
    /// history directly follows the offset command, which QDCalibration relies on when it tests
    /// GetOffsetCommandId(DAC) + 1.
    /// </remarks>
    public static class CalibrationIdHelper
    {
        private const int s_FirstDerivedId = 0x100;
        private const int s_BlockSize = 0x10;

        private const int s_Command = 0;
        private const int s_OffsetCommand = 4;
        private const int s_SlopeCommand = 8;
        private const int s_Result = 12;

        public static CalibrationId GetCommandId(this CalibrationId id)
        {
            return GetDerivedId(id, s_Command);
        }

        public static CalibrationId GetHistoryId(this CalibrationId id, CalibrationHistory history)
        {
            return GetDerivedId(id, s_Command + 1 + (int)history);
        }

        public static CalibrationId GetOffsetCommandId(this CalibrationId id)
        {
            return GetDerivedId(id, s_OffsetCommand);
        }

        public static CalibrationId GetOffsetHistoryId(this CalibrationId id, CalibrationHistory history)
        {
            return GetDerivedId(id, s_OffsetCommand + 1 + (int)history);
        }

        public static CalibrationId GetSlopeCommandId(this CalibrationId id)
        {
            return GetDerivedId(id, s_SlopeCommand);
        }

        public static CalibrationId GetSlopeHistoryId(this CalibrationId id, CalibrationHistory history)
        {
            return GetDerivedId(id, s_SlopeCommand + 1 + (int)history);
        }

        public static CalibrationId GetResultId(this CalibrationId id)
        {
            return GetDerivedId(id, s_Result);
        }

        private static CalibrationId GetDerivedId(CalibrationId id, int offset)
        {
            return (CalibrationId)(s_FirstDerivedId + (int)id * s_BlockSize + offset);
        }
    }
}
