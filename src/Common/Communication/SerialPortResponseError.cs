namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Error code an instrument returns in the low byte of the command field of an error reply
    /// (system command 0xF). The numbering follows the order of
    /// SerialPortCommunicationHelper.GetErrorMessage; other codes are reported as unknown.
    /// </summary>
    public enum SerialPortResponseError
    {
        InvalidParameter = 1,
        UnknownCommand,
        InvalidState,
        DiagnosticIsRunning,
        CalibrationIsRunning,
        CRCChecksumFailed
    }
}
