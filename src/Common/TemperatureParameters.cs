/*
 * Holds the limits, default value, display digits and firmware commands of a temperature setting.
 * The two shorter constructors pass on to the full one and fill in the digits and the ready delta
 * from TemperatureSymbolData.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  // Leave as class.
  public class TemperatureParameters
  {
    public double Min { get; internal set; }
    public double Max { get; internal set; }
    public double DefaultValue { get; internal set; }
    public int Digits { get; set; }
    public double ReadyDeltaMax { get; internal set; }
    /// <summary>
    /// The constructor stores the caller's dictionary itself, not a copy, so later changes the
    /// caller makes to it show up here.
    /// </summary>
    public IDictionary<TemperatureOption, FirmwareCommandData> CommandsData { get; internal set; }
    public string DeviceType { get; set; }

    /// <summary>
    /// This constructor takes the default digits and the default ready delta from
    /// TemperatureSymbolData.
    /// </summary>
    public TemperatureParameters(IDictionary<TemperatureOption, FirmwareCommandData> commandsData, double min, double max, double defaultValue, string deviceType) : this(commandsData, min, max, defaultValue, deviceType, TemperatureSymbolData.DefaultDigits, TemperatureSymbolData.ReadyDeltaMax) { }
    public TemperatureParameters(IDictionary<TemperatureOption, FirmwareCommandData> commandsData, double min, double max, double defaultValue, string deviceType, int digits) : this(commandsData, min, max, defaultValue, deviceType, digits, TemperatureSymbolData.ReadyDeltaMax) { }
    public TemperatureParameters(IDictionary<TemperatureOption, FirmwareCommandData> commandsData, double min, double max, double defaultValue, string deviceType, int digits, double readyDeltaMax)
    {
      // Only commandsData is checked. The limits are stored as given, with no check that min is
      // less than or equal to max or that the default lies between them.
      if (commandsData == null)
      {
        throw new ArgumentNullException("commandsData");
      }

      CommandsData = commandsData;
      Min = min;
      Max = max;
      DefaultValue = defaultValue;
      Digits = digits;
      ReadyDeltaMax = readyDeltaMax;
      DeviceType = deviceType;
    }
  }
}
