namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Pressure unit of the instrument (config.xml Option/PressureUnit/Type). The value indexes
    /// SharedHelper.PressurePhysicalUnitTable (psi, MPa, bar); ATM and mmHg have no table entry
    /// and are handled only by SharedHelper.GetPhysicalPressureUnitType.
    /// </summary>
    public enum PressureUnitType
    {
        psi,
        MPa,
        bar,
        ATM,
        mmHg
    }

    /// <summary>
    /// Flow rate unit. The value indexes SharedHelper.FlowPhysicalUnitTable (ml/min, µl/min).
    /// </summary>
    public enum FlowrateUnitType
    {
        MilliLitersPerMin,
        MicroLitersPerMin
    }
}
