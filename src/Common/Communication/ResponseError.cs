namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Failure of a sent command, reported by a USB instrument as error code 9990 + value (for
    /// example 9993 is InvalidState). The values follow <see cref="SerialPortResponseError"/>, whose
    /// messages DriverHelper.GetErrorMessage reports.
    /// </summary>
    public enum ResponseError
    {
        InvalidParameter = 1,
        UnknownCommand,
        InvalidState,
        DiagnosticIsRunning,
        CalibrationIsRunning,
        CRCChecksumFailed
    }
}
