/*
 * Holds the fixed symbol names and numeric limits for temperature symbols as internal static
 * read-only fields, so code in this assembly can share the same name strings and ranges. It has no
 * logic and no changing state.
 */
namespace Mivotor.Chromeleon.DDK.IC.Common
{
    internal static class TemperatureSymbolData
    {
        // Temperature symbol names
        public static readonly string TemperatureSet = "TemperatureSet";
        /// <summary>
        /// These strings are plain values, so editing one changes the symbol name at every place
        /// that reads the field.
        /// </summary>
        public static readonly string TemperatureActual = "TemperatureActual";
        public static readonly string TemperatureDisplay = "TemperatureDisplay";
        public static readonly string ReadyTempDelta = "ReadyTempDelta";
        public static readonly string HeatsinkTemperature = "HeatsinkTemperature";
        public static readonly string TemperatureState = "TemperatureState";
        public static readonly string ControlValue = "ControlValue";
        public static readonly string ControlFrequency = "ControlFrequency";
        public static readonly string ManualOverride = "ManualOverride";
        public static readonly string TECFrontFanControl = "TECFrontFanControl";
        public static readonly string TECRearFanControl = "TECRearFanControl";
        public static readonly string DoorSwitchSensor = "DoorSwitchSensor";

        // Symbol max limits
        // These are set to fully handle 10ºC/second temperature rates
        public static readonly double ReadyDeltaMax = 5.0;  // 5 deg max +/-
        /// <summary>
        /// Pairs with ReadyDeltaMax above, as HeatsinkTemperatureDigits pairs with
        /// HeatsinkTemperatureMax.
        /// </summary>
        public static readonly int ReadyTempDeltaDigits = 1;
        public static readonly double HeatsinkTemperatureMax = 100.0; // 100 deg max
        public static readonly int HeatsinkTemperatureDigits = 1;
        /// <summary>
        /// The range is symmetric about zero, from -1048576 to 1048576, which is plus or minus
        /// 2^20.
        /// </summary>
        public static readonly int ControlValueMin = -1048576;  // 1024 * 1024
        public static readonly int ControlValueMax = 1048576;  // 1024 * 1024

        // Default symbol properties
        public static readonly int DefaultDigits = 1;
    }
}
