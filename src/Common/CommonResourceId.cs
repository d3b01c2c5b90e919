/*
 * Holds the key strings used to look up localized texts in resource tables. Most keys are spelled
 * the same as their field name, but not all of them. The fields are static readonly rather than
 * const, so their values are read at run time instead of being compiled into the calling code.
 */
namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public static class CommonResourceId
  {
    public static readonly string ModuleIsInUse = "ModuleIsInUse";
    public static readonly string CantNavigateToOtherPages = "CantNavigateToOtherPages";
    public static readonly string CDDevice = "CDDevice";
    public static readonly string CDDetectorDescription = "CDDetectorDescription";
    public static readonly string EDDevice = "EDDevice";
    public static readonly string EDDetectorDescription = "EDDetectorDescription";
    public static readonly string QDDevice = "QDDevice";
    public static readonly string QDDetectorDescription = "QDDetectorDescription";
    public static readonly string CellHeaterDescription = "CellHeaterDescription";
    public static readonly string PressureChannel = "PressureChannel";
    public static readonly string ValidModuleNameLength = "ValidModuleNameLength";
    public static readonly string ValidCharactersForModuleName = "ValidCharactersForModuleName";
    public static readonly string ModuleNotFound = "ModuleNotFound";
    public static readonly string UsbAddressNotFound = "UsbAddressNotFound";
    public static readonly string ConfiguredModuleNotFound = "ConfiguredModuleNotFound";
    public static readonly string NoFirmwareDownload = "NoFirmwareDownload";
    public static readonly string DownloadOK = "DownloadOK";
    public static readonly string DownloadFailed = "DownloadFailed";
    public static readonly string InstalledOption = "InstalledOption";
    public static readonly string Calibration = "Calibration";
    public static readonly string Calibrating = "Calibrating";
    public static readonly string CalibrationFinished = "CalibrationFinished";
    /// <summary>
    /// The key here is "CalibrationInProgressCommandIngored", spelled as it is stored. It is not
    /// the field's own name.
    /// </summary>
    public static readonly string CalibrationInProgress = "CalibrationInProgressCommandIngored";
    /// <summary>
    /// The value "CalibrationInProgress" is the name of the field above, not of this field, so a
    /// lookup must go by the value and not by the field name.
    /// </summary>
    public static readonly string CalibrationInProgressWellnessHelp = "CalibrationInProgress";
    public static readonly string NotApplicable = "NotApplicable";
    public static readonly string ConfigurationMismatch = "ConfigurationMismatch";
    public static readonly string ActivationDate = "ActivationDate";
    public static readonly string InternalUsed = "InternalUsed";
  }
}
