using System;
using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Stores all the temperature data parameters.
    /// </summary>
    public class TemperatureParameters
    {
        /// <summary>
        /// Minimum temperature
        /// </summary>
        public double Min { get; internal set; }

        /// <summary>
        /// Maximum temperature
        /// </summary>
        public double Max { get; internal set; }

        /// <summary>
        /// Default temperature
        /// </summary>
        public double DefaultValue { get; internal set; }

        /// <summary>
        /// Number of decimals displayed
        /// </summary>
        public int Digits { get; set; }

        /// <summary>
        /// Maximum variation from set temperature to consider device to be ready.
        /// </summary>
        public double ReadyDeltaMax { get; internal set; }

        /// <summary>
        /// Temperature command data indexed by properties.
        /// </summary>
        public IDictionary<TemperatureOption, CommandData> CommandsData { get; internal set; }

        /// <summary>
        /// The DeviceType: used to determine where to get default temperature min/max values from if required.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public TemperatureParameters(IDictionary<TemperatureOption, CommandData> commandsData, double min, double max,
            double defaultValue, string deviceType) : this(commandsData, min, max, defaultValue, deviceType,
                TemperatureSymbolData.DefaultDigits, TemperatureSymbolData.ReadyDeltaMax)
        {}

        /// <summary>
        /// Constructor
        /// </summary>
        public TemperatureParameters(IDictionary<TemperatureOption, CommandData> commandsData, double min, double max,
            double defaultValue, string deviceType, int digits) : this(commandsData, min, max, defaultValue, deviceType, digits,
                TemperatureSymbolData.ReadyDeltaMax)
        {}

        /// <summary>
        /// Constructor
        /// </summary>
        public TemperatureParameters(IDictionary<TemperatureOption, CommandData> commandsData, double min, double max,
            double defaultValue, string deviceType, int digits, double readyDeltaMax)
        {
            // Only the command table is checked. Min, max, default, digits and ready delta are
            // stored exactly as given, and nothing here orders min against max or clamps the
            // default into that range, so callers must pass consistent values.
            if (commandsData == null)
            {
                throw new ArgumentNullException("commandsData");
            }

            // The caller's dictionary is kept by reference, not copied, so later changes the
            // caller makes to it show through CommandsData.
            CommandsData = commandsData;
            Min = min;
            Max = max;
            DefaultValue = defaultValue;
            Digits = digits;
            ReadyDeltaMax = readyDeltaMax;
            // DeviceType is stored without a check and may be null.
            DeviceType = deviceType;
        }
    }
}
