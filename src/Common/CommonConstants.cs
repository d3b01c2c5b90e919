/*
 * Gathers the enums, byte sizes, fixed reply and command strings, and name arrays that the driver
 * classes share. Several string arrays are built from enum names with ToString(), so an array's
 * order follows the order of the listed enum values. Other arrays pair up index by index: help ids
 * at position i belong to the state name at position i. The static readonly fields are set once,
 * when the class is first used; the arrays read enum names and Properties resource values at that
 * time.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public static class CommonConstants
  {
    #region enum

    /// <summary>
    /// Off is 0 and On is 1; the short field On below casts this enum, so it also holds 1.
    /// </summary>
    public enum OffOnState { Off, On };
    public enum InstallState { Not_Installed, Installed };
    /// <summary>
    /// Value of a channel's acquisition state property: 0 is idle, anything else acquiring.
    /// </summary>
    public enum AcquisitionState { Idle };
    public enum enQdCellType { Invalid = 0, Capillary = 1, Analytical_2mm = 2, Analytical_4mm = 3, Calibration = 4,
      // Names used by QDDevice (qdAny skips the pump check; a capillary pump needs qdMicro) and
      // by CommonV2; aliases come after the values so that the first name of a value stays first.
      qdAny = Invalid, qdMicro = Capillary, qdLowVolume = Analytical_2mm, qdStandard = Analytical_4mm,
      /// <summary>
      /// The AWAC type continues the numbering after Calibration = 4 and has no alias.
      /// </summary>
      weQdCellTypeAWAC = 5 };
    public enum DisableEnableState { Disable, Enable };
    /// <summary>
    /// InjectValveStates and InjectValve3States take their first two entries from these names, so
    /// index 0 is the load position and index 1 the inject position.
    /// </summary>
    public enum LoadInjectState { LoadPosition, InjectPosition };
    /// <summary>
    /// NotAvailable is the status shown before the first reading.
    /// </summary>
    public enum ConnectionStatus { Disconnected, Connected, NotAvailable };
    public enum ConnectMode { Local, Remote };
    public enum FalseTrueState { False, True };

    #endregion

    /// <summary>
    /// The comma is followed by a space, so joining "a" and "b" with it gives "a, b".
    /// </summary>
    public const string Comma = ", ";

    #region size

    public const int Size1K = 1024;
    public const int SerialNumberSize = 32;
    public static readonly short Off = 0;
    public static readonly short On = (short)OffOnState.On;
    public static readonly int None = 0;
    /// <summary>
    /// These are the byte widths of the C# float, short, int and long types, for packing or reading
    /// binary buffers.
    /// </summary>
    public const int FloatSize = 4;
    public const int ShortSize = 2;
    public const int IntSize = 4;
    public const int LongSize = 8;
    /// <summary>
    /// The list holds the names DirectControl, Diagnostic and Calibration, in that order.
    /// </summary>
    public static readonly IList<string> OperatingModes = new
      List<string> { OperatingMode.DirectControl.ToString(),
                     OperatingMode.Diagnostic.ToString(),
                     OperatingMode.Calibration.ToString() };
    public static readonly int DeviceTypeSize = 16;
    /// <summary>
    /// Multiplying seconds by this factor gives milliseconds, for example 0.5 s × 1e3 = 500 ms.
    /// </summary>
    public static readonly double MilliFactor = 1e3;
    public static readonly string Dashes = "---";
    public static readonly string Underscore = "_";
    public static readonly double PollInterval = 500; //[ms]
    /// <summary>
    /// This is the same '#' as DelimiterChar, kept as a string for string operations.
    /// </summary>
    public static readonly string Delimiter = "#";
    public static readonly string Abort = "Abort";
    public static readonly string WaitCommand = "Wait";
    public static readonly string IdString = "ID String";
    public static readonly string OK = "OK";
    public static readonly string True = "true";
    public static readonly string False = "false";
    public static readonly string Done = "Done";

    public static readonly string DefaultFirmwareVersion = "0.0.0";
    public static readonly string DefaultModuleName = "ModuleName";
    public static readonly string DefaultModuleLocation = "Left";
    public static readonly char DelimiterChar = '#';
    public static readonly string Demo = "Demo";

    public static readonly string[] DefaultModesText = new[] { "Normal_Edge", "Inverted_Edge", "Normal_Pulse", "Inverted_Pulse" };

    /// <summary>
    /// The TTL names are inverted: off is the 5 V level and on is the 0 V level.
    /// </summary>
    public static readonly string TtlOff = "5v";
    public static readonly string TtlOn = "0v";

    public static readonly string No = "No";
    public static readonly string Yes = "Yes";

    /// <summary>
    /// 0xFFFF (65535) marks a command id that does not exist; EmulatorHelper.Add skips a getter or
    /// setter whose id equals it.
    /// </summary>
    public static readonly ushort NotAvailable = 0xFFFF;

    public static readonly int ModelNoSize = 16;
    public static readonly int ModelVariantSize = 32;
    public static readonly int DemoFilenameSize = 260;
    public static readonly int DeviceNameSize = 32;
    public static readonly string Intransit = "Intransit";
    public static readonly string[] InjectValveStates = new string[]{
      CommonConstants.LoadInjectState.LoadPosition.ToString(),
      CommonConstants.LoadInjectState.InjectPosition.ToString()};
    /// <summary>
    /// This is the two-position list plus a third state, "Intransit", at index 2.
    /// </summary>
    public static readonly string[] InjectValve3States = new string[]{
      CommonConstants.LoadInjectState.LoadPosition.ToString(),
      CommonConstants.LoadInjectState.InjectPosition.ToString(),
      Intransit};
    /// <summary>
    /// Each entry matches InjectValveStates by index: help for the load position at 0 and for the
    /// inject position at 1.
    /// </summary>
    public static readonly string[] LoadInjectHelpIds = new string[]{
      HelpId.LoadPosition, HelpId.InjectPosition};
    public static readonly string[] ValveABHelpIds = new string[]{
      HelpId.ValveA, HelpId.ValveB};
    public static readonly string[] RelayOpenClosedHelpIds = new string[]{
      HelpId.RelayOpen, HelpId.RelayClosed};
    /// <summary>
    /// Each entry pairs with RelayOpenClosedHelpIds by index: Open at 0, Closed at 1.
    /// </summary>
    public static readonly string[] RelayOpenClosedStates = new string[]{
      CommonStringId.Open.ToString(),
      CommonStringId.Closed.ToString()};
    public static readonly char SpaceChar = ' ';
    public static readonly string Enable = "Enable";
    public static readonly string Disable = "Disable";
    public static readonly string AdjustConcentrationBasedOnFlow = "AdjustConcentrationBasedOnFlow";

    /// <summary>
    /// 48 and 49 are the ASCII codes of the characters '0' and '1'.
    /// </summary>
    public static readonly byte CharZero = 48;
    public static readonly byte CharOne = 49;
    #endregion

    public static readonly int QdVisibleCellSerialNumberBits = 9;

    public static readonly int EgcSerialNumberSize = 12;
  }
}
