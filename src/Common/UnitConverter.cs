namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Converts a value from the unit shown to the user to the unit the firmware expects.
    /// </summary>
    public delegate double UnitConverter(double value);
}
