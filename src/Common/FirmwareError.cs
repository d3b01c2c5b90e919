namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// One error reported by the firmware: its code and its severity.
    /// </summary>
    public class FirmwareError
    {
        public ushort Code { get; private set; }

        public ushort Severity { get; private set; }

        public FirmwareError(ushort code, ushort severity)
        {
            Code = code;
            Severity = severity;
        }
    }
}
