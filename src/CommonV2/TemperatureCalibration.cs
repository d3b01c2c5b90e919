/*
 * Creates the Chromeleon symbols for heater temperature calibration on two heater channels,
 * Temperature and Temperature2. It also creates four column high/low coefficient and offset
 * properties, and a nested emulator that answers the matching firmware byte commands. Every symbol
 * except the reset command is created only when the commands dictionary passed to the constructor
 * holds its calibration id, so a device without a channel simply gets fewer symbols. The
 * constructor hands that same dictionary to the emulator; Create must then be called once, after
 * SymbolsLevel is set. CreateStatusCommands walks the remembered high/low properties and adds one
 * update command per property to the base status commands.
 */
namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
  using System;
  using System.Collections.Generic;
  using CmHelpers;
  using CmHelpers.UnitConversion;
  using Mivotor.Chromeleon.DDK.IC.Common;
  using Mivotor.Chromeleon.DDK.IC.Common.Properties;
  using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
  using Mivotor.Chromeleon.Symbols;

  /// <summary>
  /// Class controlling the temperature calibration.
  /// </summary>
  public class TemperatureCalibration : CalibrationBase
  {
    #region Private Fields

    /// <summary>
    /// Lock duration handed to the base constructor; this class uses it nowhere else.
    /// </summary>
    private static readonly TimeSpan s_LockDuration = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Required count of heater command parameter names: set point 1, set point 2, measured 1,
    /// measured 2, in that index order.
    /// </summary>
    private static readonly int s_ParametersLength = 4;

    /// <summary>
    /// Set point limits in degrees, 0 to 70 with 3 digits; one type built from them is shared by
    /// both set point parameters of a heater command.
    /// </summary>
    private static readonly double s_ParameterLimitHeaterSetMin = 0;
    private static readonly double s_ParameterLimitHeaterSetMax = 70;
    private static readonly int s_ParameterLimitHeaterSetPrecision = 3;

    /// <summary>
    /// Measured temperature limits, 0 to 90 with 3 digits; one type built from them is shared by
    /// both measured parameters.
    /// </summary>
    private static readonly double s_ParameterLimitHeaterMeasuredMin = 0;
    private static readonly double s_ParameterLimitHeaterMeasuredMax = 90;
    private static readonly int s_ParameterLimitHeaterMeasuredPrecision = 3;

    /// <summary>
    /// Default measured values shown in the command parameters when useParameters is true.
    /// </summary>
    private static readonly double s_ParameterHeaterMeasured1Default = 45.0;
    private static readonly double s_ParameterHeaterMeasured2Default = 45.0;

    /// <summary>
    /// Default set point values; each is 5 degrees below the matching measured default.
    /// </summary>
    private static readonly double s_ParameterHeaterSet1Default = 40.0;
    private static readonly double s_ParameterHeaterSet2Default = 40.0;

    /// <summary>
    /// Symbol names of the two coefficient properties made by CreateHighLowProperties; both share
    /// the 0.5 to 1.5 range with 6 digits.
    /// </summary>
    private static readonly string s_CoefficientLowName = "ColAirAdjustLoSlope";
    private static readonly string s_CoefficientHighName = "ColAirAdjustHiSlope";
    private static readonly double s_CoefficientMin = 0.5;
    private static readonly double s_CoefficientMax = 1.5;
    private static readonly int s_CoefficientDigit = 6;

    /// <summary>
    /// Symbol names of the two high/low offset properties; both share the -5 to 10 range with 6
    /// digits.
    /// </summary>
    private static readonly string s_OffsetLowName = "ColAirAdjustLoOffset";
    private static readonly string s_OffsetHighName = "ColAirAdjustHiOffset";
    private static readonly double s_OffsetMin = -5;
    private static readonly double s_OffsetMax = 10;
    private static readonly int s_OffsetDigit = 6;

    /// <summary>
    /// Parameter names for the first heater's calibration command, in the index order
    /// CreateHeaterCommand expects.
    /// </summary>
    private static readonly string s_ParameterNameHeaterSet1 = "HeaterSet1";
    private static readonly string s_ParameterNameHeaterSet2 = "HeaterSet2";
    private static readonly string s_ParameterNameHeaterMeasured1 = "HeaterMeasured1";
    private static readonly string s_ParameterNameHeaterMeasured2 = "HeaterMeasured2";

    /// <summary>
    /// Parameter names for the second heater's calibration command, in the same order as the first
    /// heater's.
    /// </summary>
    private static readonly string s_ParameterNameHeater2Set1 = "Heater2Set1";
    private static readonly string s_ParameterNameHeater2Set2 = "Heater2Set2";
    private static readonly string s_ParameterNameHeater2Measured1 = "Heater2Measured1";
    private static readonly string s_ParameterNameHeater2Measured2 = "Heater2Measured2";

    /// <summary>
    /// Command symbol names for the two heater calibrations and the shared reset; the slope and
    /// offset limits below apply to the history properties of both heaters.
    /// </summary>
    private static readonly string s_CommandName = "Heater";
    private static readonly string s_CommandName2 = "Heater2";
    private static readonly string s_ResetCommandName = "ResetSlopeAndOffset";
    private static readonly double s_SlopePropertyMin = 0.8;
    private static readonly double s_SlopePropertyMax = 1.2;
    private static readonly int s_SlopePropertyPrecision = 6;
    private static readonly double s_SlopePropertyDefault = 1;
    private static readonly double s_OffsetPropertyMin = -50;
    private static readonly double s_OffsetPropertyMax = 50;
    private static readonly int s_OffsetPropertyPrecision = 6;
    private static readonly double s_OffsetPropertyDefault = 0;

    /// <summary>
    /// One emulator serves both heaters and the high/low properties; its handlers are passed as
    /// delegates while Create runs.
    /// </summary>
    private readonly TemperatureCalibrationEmulator m_Emulator = new TemperatureCalibrationEmulator();

    /// <summary>
    /// Values written by the reset command, slope 1.0 and offset 0.0; the same instances are reused
    /// on every reset.
    /// </summary>
    private readonly FirmwareCalibrationData m_SlopeReset = new FirmwareCalibrationData(1.0f);
    private readonly FirmwareCalibrationData m_OffsetReset = new FirmwareCalibrationData(0.0f);

    /// <summary>
    /// Keyed by calibration id, not result id, of each high/low property actually created;
    /// CreateStatusCommands reads it to build update commands.
    /// </summary>
    private readonly IDictionary<CalibrationId, IDoubleProperty> m_HighLowProperties = new Dictionary<CalibrationId, IDoubleProperty>();
    #endregion

    #region Public Constructors

    /// <summary>
    /// Creates a new instance of the <see cref="TemperatureCalibration"/> class.
    /// </summary>
    /// <param name="ddk">The DDK of the device.</param>
    /// <param name="communicationProvider">The communication provide to parse the commands.</param>
    /// <param name="owner">The device owner of all the symbols.</param>
    /// <param name="commandsData">All the commands for the Temperature calibration and their results.</param>
    public TemperatureCalibration
      (
        IDDK ddk,
        ICommunicationProvider communicationProvider,
        IDevice owner,
        IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData
      )
      : base
      (
        ddk,
        communicationProvider,
        owner,
        commandsData,
        s_LockDuration
      )
    {
      // The emulator builds its simulated answers from this same dictionary, so it must be
      // assigned before any emulated handler runs.
      m_Emulator.CommandsData = commandsData;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets or sets the symbol level of the symbols that will be created.
    /// </summary>
    public SymbolsLevel SymbolsLevel { get; set; } = SymbolsLevel.Default;

    #endregion

    #region Public Methods

    /// <summary>
    /// Creates all the calibration related symbols.
    /// </summary>
    /// <param name="useParameters">
    /// True to use parameters for the temperature calibration,
    /// otherwise false.
    /// </param>
    public void Create(bool useParameters)
    {
      // Each step reads SymbolsLevel for its audit levels, so SymbolsLevel must be set before
      // Create. Heater commands come first, then the reset command, which is created without any
      // check, then the slope/offset history properties and the high/low properties.
      CreateHeatersCommand(useParameters);
      CreateResetCommand();

      CreateOffsetProperties();
      CreateSlopeProperties();
      CreateHighLowProperties();
    }

    #endregion

    #region Protected methods

    /// <summary>
    /// Create all instance of <see cref="IFirmwareCommand"/>
    /// to update the symbols values.
    /// </summary>
    /// <returns>
    /// All <see cref="IFirmwareCommand"/> needed to update <see cref="ISymbol"/>.
    /// </returns>
    protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
    {
      // Base status commands come first, followed by one update command per high/low property.
      // With no high/low property created, the result equals the base list.
      var statusCommands = new List<IFirmwareCommand>();

      statusCommands.AddRange(base.CreateStatusCommands());

      IFirmwareCommand command;
      foreach (var id in m_HighLowProperties.Keys)
      {
        // Asks the property for a float update command keyed by its calibration id in
        // CommandsData.
        command = m_HighLowProperties[id].CreateUpdateCommand<float>
        (
          Device,
          id,
          CommandsData,
          null
        );

        // A null command is skipped, so one property without a command does not stop the others
        // from being added.
        if (command != null)
        {
          statusCommands.Add(command);
        }
      }

      return statusCommands;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Builds the calibration command of each heater with its own parameter names and emulator
    /// handler; either heater is skipped when its command id is absent from CommandsData.
    /// </summary>
    private void CreateHeatersCommand(bool useParameters)
    {
      CreateHeaterCommand
      (
        useParameters,
        CalibrationId.Temperature.GetCommandId(),
        s_CommandName,
        new[]
        {
          s_ParameterNameHeaterSet1,
          s_ParameterNameHeaterSet2,
          s_ParameterNameHeaterMeasured1,
          s_ParameterNameHeaterMeasured2
        },
        m_Emulator.RunCalibration
      );

      CreateHeaterCommand
      (
        useParameters,
        CalibrationId.Temperature2.GetCommandId(),
        s_CommandName2,
        new[]
        {
          s_ParameterNameHeater2Set1,
          s_ParameterNameHeater2Set2,
          s_ParameterNameHeater2Measured1,
          s_ParameterNameHeater2Measured2
        },
        m_Emulator.RunCalibration2
      );
    }

    /// <summary>
    /// Checks the four parameter names, optionally builds four typed parameters, and stores the
    /// created command in CommandsDictionary under calibrationId, replacing any earlier entry.
    /// Nothing is created when calibrationId is missing from CommandsData.
    /// </summary>
    private void CreateHeaterCommand
    (
      bool useParameters,
      CalibrationId calibrationId,
      string commandName,
      string[] parameterNames,
      Func<byte[], byte[]> runCalibration
    )
    {
      // This check runs before the dictionary lookup, so a wrong name count throws even for a
      // heater the device lacks.
      if (parameterNames.Length != s_ParametersLength)
      {
        throw new InvalidOperationException("Invalid parametersName");
      }

      if (CommandsData.ContainsKey(calibrationId)
          &&
          parameterNames.Length == s_ParametersLength
         )
      {
        // Stays null when useParameters is false, and the command is then created without
        // parameters.
        CalibrationCommandParameterInfo[] commandParameters = null;

        if (useParameters)
        {
          // Set point type: 0 to 70 degrees, 3 digits.
          ITypeDouble limitSetTemp =
            Ddk.CreateDouble
            (
              s_ParameterLimitHeaterSetMin,
              s_ParameterLimitHeaterSetMax,
              s_ParameterLimitHeaterSetPrecision
            );
          // Measured type: 0 to 90 degrees, 3 digits.
          ITypeDouble limitMeasureTemp =
            Ddk.CreateDouble
            (
              s_ParameterLimitHeaterMeasuredMin,
              s_ParameterLimitHeaterMeasuredMax,
              s_ParameterLimitHeaterMeasuredPrecision
            );

          // Both types carry the degree unit name from the unit conversion library.
          limitSetTemp.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Degree);
          limitMeasureTemp.Unit = UnitConversionEx.PhysUnitName(PhysUnitEnum.Degree);

          // Index order matters: entries 0 and 1 are the set points with a default of 40, and
          // entries 2 and 3 are the measured values with a default of 45. Each entry is paired
          // with its own help id.
          commandParameters = new[]
          {
            new CalibrationCommandParameterInfo
            (
              parameterNames[0],
              HelpId.TemperatureSetPoint1Parameter,
              limitSetTemp,
              s_ParameterHeaterSet1Default
            ),
            new CalibrationCommandParameterInfo
            (
              parameterNames[1],
              HelpId.TemperatureSetPoint2Parameter,
              limitSetTemp,
              s_ParameterHeaterSet2Default
            ),
            new CalibrationCommandParameterInfo
            (
              parameterNames[2],
              HelpId.TemperatureActual1Parameter,
              limitMeasureTemp,
              s_ParameterHeaterMeasured1Default
            ),
            new CalibrationCommandParameterInfo
            (
              parameterNames[3],
              HelpId.TemperatureActual2Parameter,
              limitMeasureTemp,
              s_ParameterHeaterMeasured2Default
            )
          };
        }

        // The audit level is SymbolsLevel's mapping of Auto; runCalibration is the emulator
        // handler for this heater.
        CommandsDictionary[calibrationId] =
          CreateCommand
          (
            commandName,
            HelpId.HeaterCalibrationCommand,
            calibrationId,
            SymbolsLevel.GetAuditLevel(AuditLevel.Auto),
            runCalibration,
            commandParameters
          );
      }
    }

    /// <summary>
    /// Unlike the other symbols, this is not gated on CommandsData, so the reset command exists
    /// even when neither heater calibration is present; the handler checks each heater instead.
    /// </summary>
    private void CreateResetCommand()
    {
      var command =
        Device.CreateCommand
        (
          s_ResetCommandName,
          HelpId.TemperatureCalibrationReset
        );

      command.AuditLevel =
        SymbolsLevel.GetAuditLevel(AuditLevel.Auto);

      // Each invocation resets both heaters through OnResetCommand.
      command.OnCommand += OnResetCommand;
    }

    /// <summary>
    /// Each heater gets three rows in the order current, previous, factory, and each row holds the
    /// getter then the setter; CreateOffsetProperties maps the rows to help ids by position.
    /// </summary>
    private void CreateOffsetProperties()
    {
      CreateOffsetProperties
      (
        CalibrationId.Temperature,
        s_OffsetPropertyMin,
        s_OffsetPropertyMax,
        s_OffsetPropertyPrecision,
        s_OffsetPropertyDefault,
        new[]
        {
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetCurrentTemperatureOffset),
            new Func<byte[], byte[]>(m_Emulator.SetCurrentTemperatureOffset)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetPreviousTemperatureOffset),
            new Func<byte[], byte[]>(m_Emulator.SetPreviousTemperatureOffset)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetFactoryTemperatureOffset),
            new Func<byte[], byte[]>(m_Emulator.SetFactoryTemperatureOffset)
          }
        }
      );

      CreateOffsetProperties
      (
        CalibrationId.Temperature2,
        s_OffsetPropertyMin,
        s_OffsetPropertyMax,
        s_OffsetPropertyPrecision,
        s_OffsetPropertyDefault,
        new[]
        {
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetCurrentTemperature2Offset),
            new Func<byte[], byte[]>(m_Emulator.SetCurrentTemperature2Offset)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetPreviousTemperature2Offset),
            new Func<byte[], byte[]>(m_Emulator.SetPreviousTemperature2Offset)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetFactoryTemperature2Offset),
            new Func<byte[], byte[]>(m_Emulator.SetFactoryTemperature2Offset)
          }
        }
      );
    }

    /// <summary>
    /// Creates one offset property, named from the calibration id plus OffsetSuffix, with its
    /// current, previous and factory history entries. The gate is the current offset history id,
    /// not the command id, so a heater can have a command but no offset property.
    /// </summary>
    private void CreateOffsetProperties
    (
      CalibrationId id,
      double min,
      double max,
      int digit,
      double defaultValue,
      Func<byte[], byte[]>[][] emulaters,
      AuditLevel level = AuditLevel.Auto
    )
    {
      // emulaters needs three rows of at least two delegates each. A null or short row throws
      // InvalidOperationException; an outer array shorter than three throws
      // IndexOutOfRangeException from the indexer.
      for (int i = 0; i < 3; i++)
      {
        if (emulaters[i] == null || emulaters[i].Length < 2)
        {
          throw new InvalidOperationException("Invalid emulaters");
        }
      }
      // Only the Current history id is checked and used as the key, although all three history
      // rows are handed on.
      CalibrationId propertyId = id.GetOffsetHistoryId(CalibrationHistory.Current);

      if (CommandsData.ContainsKey(propertyId))
      {
        // For both heaters the range is -50 to 50 with 6 digits and a default of 0.
        ITypeDouble type = Ddk.CreateDouble(min, max, digit);

        // The result replaces any earlier entry in PropertiesDictionary under propertyId. Row 0
        // pairs with the last-result help ids, row 1 with the previous ones and row 2 with the
        // factory ones.
        PropertiesDictionary[propertyId] = CreateProperties
        (
          id.ToString() + OffsetSuffix,
          type,
          propertyId,
          SymbolsLevel.GetAuditLevel(level),
          false,
          defaultValue,
          new CalibrationPropertiesParams
          (
            emulaters[0][0],
            emulaters[0][1],
            HelpId.ResultLastHeaterTemperatureOffsetCalibration,
            HelpId.DateLastHeaterTermperatureOffsetCalibration
          ),
          new CalibrationPropertiesParams
          (
            emulaters[1][0],
            emulaters[1][1],
            HelpId.ResultPreviousHeaterTemperatureOffsetCalibration,
            HelpId.DatePreviousHeaterTemperatureOffsetCalibration
          ),
          new CalibrationPropertiesParams
          (
            emulaters[2][0],
            emulaters[2][1],
            HelpId.ResultFactoryHeaterTemperatureOffsetCalibration,
            HelpId.DateFactoryHeaterTemperatureOffsetCalibration
          )
        );
      }
    }

    /// <summary>
    /// Same row layout as the offset properties, using the slope handlers.
    /// </summary>
    private void CreateSlopeProperties()
    {
      CreateSlopeProperties
      (
        CalibrationId.Temperature,
        s_SlopePropertyMin,
        s_SlopePropertyMax,
        s_SlopePropertyPrecision,
        s_SlopePropertyDefault,
        new[]
        {
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetCurrentTemperatureSlope),
            new Func<byte[], byte[]>(m_Emulator.SetCurrentTemperatureSlope)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetPreviousTemperatureSlope),
            new Func<byte[], byte[]>(m_Emulator.SetPreviousTemperatureSlope)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetFactoryTemperatureSlope),
            new Func<byte[], byte[]>(m_Emulator.SetFactoryTemperatureSlope)
          }
        }
      );

      CreateSlopeProperties
      (
        CalibrationId.Temperature2,
        s_SlopePropertyMin,
        s_SlopePropertyMax,
        s_SlopePropertyPrecision,
        s_SlopePropertyDefault,
        new[]
        {
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetCurrentTemperature2Slope),
            new Func<byte[], byte[]>(m_Emulator.SetCurrentTemperature2Slope)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetPreviousTemperature2Slope),
            new Func<byte[], byte[]>(m_Emulator.SetPreviousTemperature2Slope)
          },
          new[]
          {
            new Func<byte[], byte[]>(m_Emulator.GetFactoryTemperature2Slope),
            new Func<byte[], byte[]>(m_Emulator.SetFactoryTemperature2Slope)
          }
        }
      );
    }

    /// <summary>
    /// Mirror of CreateOffsetProperties for slopes: the name uses SlopeSuffix, the gate is the
    /// current slope history id, and both heaters get the range 0.8 to 1.2 with 6 digits and a
    /// default of 1.
    /// </summary>
    private void CreateSlopeProperties
    (
      CalibrationId id,
      double min,
      double max,
      int digit,
      double defaultValue,
      Func<byte[], byte[]>[][] emulaters,
      AuditLevel level = AuditLevel.Auto
    )
    {
      // Same shape check as for offsets, with the same exceptions.
      for (int i = 0; i < 3; i++)
      {
        if (emulaters[i] == null || emulaters[i].Length < 2)
        {
          throw new InvalidOperationException("Invalid emulaters");
        }
      }

      // A heater without a current slope history id in CommandsData gets no slope property, even
      // if it has an offset property.
      CalibrationId propertyId = id.GetSlopeHistoryId(CalibrationHistory.Current);

      if (CommandsData.ContainsKey(propertyId))
      {
        ITypeDouble type = Ddk.CreateDouble(min, max, digit);

        PropertiesDictionary[propertyId] = CreateProperties
        (
          id.ToString() + SlopeSuffix,
          type,
          propertyId,
          SymbolsLevel.GetAuditLevel(level),
          false,
          defaultValue,
          new CalibrationPropertiesParams
          (
            emulaters[0][0],
            emulaters[0][1],
            HelpId.ResultLastHeaterTemperatureSlopeCalibration,
            HelpId.DateLastHeaterTermperatureSlopeCalibration
          ),
          new CalibrationPropertiesParams
          (
            emulaters[1][0],
            emulaters[1][1],
            HelpId.ResultPreviousHeaterTemperatureSlopeCalibration,
            HelpId.DatePreviousHeaterTemperatureSlopeCalibration
          ),
          new CalibrationPropertiesParams
          (
            emulaters[2][0],
            emulaters[2][1],
            HelpId.ResultFactoryHeaterTemperatureSlopeCalibration,
            HelpId.DateFactoryHeaterTemperatureSlopeCalibration
          )
        );
      }
    }

    /// <summary>
    /// Four high/low properties, each gated by its own result id. They use
    /// ManualOrFlagChangeOrDoItYourSelf instead of Auto, and their return values are not kept here.
    /// </summary>
    private void CreateHighLowProperties()
    {
      CreateProperty
      (
        CalibrationId.CoefficientLow,
        s_CoefficientLowName,
        HelpId.ColumnTcCoefficientLow,
        s_CoefficientMin,
        s_CoefficientMax,
        s_CoefficientDigit,
        m_Emulator.GetCoefficientLow,
        m_Emulator.SetCoefficientLow,
        AuditLevel.ManualOrFlagChangeOrDoItYourSelf
      );

      CreateProperty
      (
        CalibrationId.CoefficientHigh,
        s_CoefficientHighName,
        HelpId.ColumnTcCoefficientHigh,
        s_CoefficientMin,
        s_CoefficientMax,
        s_CoefficientDigit,
        m_Emulator.GetCoefficientHigh,
        m_Emulator.SetCoefficientHigh,
        AuditLevel.ManualOrFlagChangeOrDoItYourSelf
      );

      CreateProperty
      (
        CalibrationId.OffsetLow,
        s_OffsetLowName,
        HelpId.ColumnTcOffsetLow,
        s_OffsetMin,
        s_OffsetMax,
        s_OffsetDigit,
        m_Emulator.GetOffsetLow,
        m_Emulator.SetOffsetLow,
        AuditLevel.ManualOrFlagChangeOrDoItYourSelf
      );

      CreateProperty
      (
        CalibrationId.OffsetHigh,
        s_OffsetHighName,
        HelpId.ColumnTcOffsetHigh,
        s_OffsetMin,
        s_OffsetMax,
        s_OffsetDigit,
        m_Emulator.GetOffsetHigh,
        m_Emulator.SetOffsetHigh,
        AuditLevel.ManualOrFlagChangeOrDoItYourSelf
      );
    }

    /// <summary>
    /// Returns the new property, or null when the result id of id is absent from CommandsData. The
    /// audit level is applied as given, without SymbolsLevel mapping. The property is stored under
    /// id so that CreateStatusCommands can query it, and a second call for the same id replaces the
    /// entry.
    /// </summary>
    private IDoubleProperty CreateProperty
    (
      CalibrationId id,
      string name,
      string helpMessage, 
      double min,
      double max,
      int digit,
      Func<byte[], byte[]> getter,
      Func<byte[], byte[]> setter,
      AuditLevel level
    )
    {
      // The result id, not id itself, is the key for both the gate and the command infos that
      // receive the emulator delegates.
      var resultId = id.GetResultId();
      if (CommandsData.ContainsKey(resultId))
      {
        var type = Ddk.CreateDouble(min, max, digit);
        var property = Device.CreateProperty(name, helpMessage, type);
        property.AuditLevel = level;
        // The value starts at 0.0 until a status update reads the device; this matches the
        // emulator's double fields, which also start at 0.0.
        property.Update(0.0);

        // Registers the getter and setter on the result id's command infos so that emulated reads
        // and writes of this value reach the emulator fields.
        EmulatorHelper.Add(CommandsData[resultId].CommandInfos, getter, setter);
        m_HighLowProperties[id] = property;
        return property;
      }
      return null;
    }

    /// <summary>
    /// Resets the first heater, then the second; each heater is skipped on its own when its command
    /// id is absent.
    /// </summary>
    private void OnResetCommand(CommandEventArgs arguments)
    {
      ResetSlopOffset(CalibrationId.Temperature);
      ResetSlopOffset(CalibrationId.Temperature2);
    }

    /// <summary>
    /// Writes slope 1.0 and offset 0.0 to one heater's current history entries in a single SetData
    /// call. Only the command id is checked. The current slope and offset ids are then indexed
    /// directly, so if either is missing the indexer throws KeyNotFoundException.
    /// </summary>
    private void ResetSlopOffset(CalibrationId calibrationCommandId)
    {
      if (CommandsData.ContainsKey(calibrationCommandId.GetCommandId()))
      {
        var id = calibrationCommandId.GetSlopeHistoryId(CalibrationHistory.Current);
        // Each Setter() result serves as the dictionary key for the value written to that entry.
        var slopCommand = CommandsData[id].Setter();
        id = calibrationCommandId.GetOffsetHistoryId(CalibrationHistory.Current);
        var offsetCommand = CommandsData[id].Setter();

        // Both values go into one dictionary, so slope and offset are handed to SetData together.
        SetData(new Dictionary<IFirmwareCommandInfo, FirmwareCalibrationData>()
        {
          { slopCommand, m_SlopeReset},
          { offsetCommand, m_OffsetReset}
        });
      }
    }
    #endregion

    #region Nested Types

    /// <summary>
    /// Simulates the firmware answers of the temperature calibration.
    /// </summary>
    private class TemperatureCalibrationEmulator
    {
      /// <summary>
      /// Backing values for the four high/low properties; they start at 0.0 and are read and
      /// written directly by their handlers.
      /// </summary>
      private double m_CoefficientLow;
      private double m_CoefficientHigh;
      private double m_OffsetLow;
      private double m_OffsetHigh;
      /// <summary>
      /// Scratch value shared by the four current-value setters. Each setter decodes the incoming
      /// value here and then passes it to the simulation data builder, so the current fields are
      /// never passed by ref.
      /// </summary>
      private FirmwareCalibrationData m_TempData;

      /// <summary>
      /// Start values for the first heater: slope history 0.8, 1.0 and 1.2, and offset history
      /// -1.0, 0.0 and 1.0, for current, previous and factory. Only the current entries are
      /// readonly, because no handler passes them by ref.
      /// </summary>
      private readonly FirmwareCalibrationData m_CurrentTemperatureSlope = new FirmwareCalibrationData(0.8f);
      private FirmwareCalibrationData m_PreviousTemperatureSlope = new FirmwareCalibrationData(1.0f);
      private FirmwareCalibrationData m_FactoryTemperatureSlope = new FirmwareCalibrationData(1.2f);
      private readonly FirmwareCalibrationData m_CurrentTemperatureOffset = new FirmwareCalibrationData(-1.0f);
      private FirmwareCalibrationData m_PreviousTemperatureOffset = new FirmwareCalibrationData(0.0f);
      private FirmwareCalibrationData m_FactoryTemperatureOffset = new FirmwareCalibrationData(1.0f);

      /// <summary>
      /// The second heater starts with the same values as the first.
      /// </summary>
      private readonly FirmwareCalibrationData m_CurrentTemperature2Slope = new FirmwareCalibrationData(0.8f);
      private FirmwareCalibrationData m_PreviousTemperature2Slope = new FirmwareCalibrationData(1.0f);
      private FirmwareCalibrationData m_FactoryTemperature2Slope = new FirmwareCalibrationData(1.2f);
      private readonly FirmwareCalibrationData m_CurrentTemperature2Offset = new FirmwareCalibrationData(-1.0f);
      private FirmwareCalibrationData m_PreviousTemperature2Offset = new FirmwareCalibrationData(0.0f);
      private FirmwareCalibrationData m_FactoryTemperature2Offset = new FirmwareCalibrationData(1.0f);

      /// <summary>
      /// Set once by the outer constructor; only the emulator reads it.
      /// </summary>
      internal IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CommandsData { private get; set; }

      /// <summary>
      /// The request bytes are not read. Offset packets are built before slope packets, and both
      /// are joined into one response. The value passed is the current value plus 1.0: with the
      /// start values, offset -1.0 gives 0.0 and slope 0.8f gives about 1.8.
      /// </summary>
      public byte[] RunCalibration(byte[] data)
      {
        var packets = new List<byte[]>();

        GetOffsetSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature,
          m_CurrentTemperatureOffset.Value + 1.0f,
          new[] { m_CurrentTemperatureOffset, m_PreviousTemperatureOffset, m_FactoryTemperatureOffset }
        );

        GetSlopeSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature,
          m_CurrentTemperatureSlope.Value + 1.0f,
          new[] { m_CurrentTemperatureSlope, m_PreviousTemperatureSlope, m_FactoryTemperatureSlope }
        );

        return CommunicationHelper.PacketListToBytesArray(packets);
      }

      /// <summary>
      /// Same as RunCalibration for the second heater, using its own three history objects and the
      /// Temperature2 id.
      /// </summary>
      public byte[] RunCalibration2(byte[] data)
      {
        var packets = new List<byte[]>();

        GetOffsetSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature2,
          m_CurrentTemperature2Offset.Value + 1.0f,
          new[] { m_CurrentTemperature2Offset, m_PreviousTemperature2Offset, m_FactoryTemperature2Offset }
        );

        GetSlopeSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature2,
          m_CurrentTemperature2Slope.Value + 1.0f,
          new[] { m_CurrentTemperature2Slope, m_PreviousTemperature2Slope, m_FactoryTemperature2Slope }
        );

        return CommunicationHelper.PacketListToBytesArray(packets);
      }

      /// <summary>
      /// Answers a read with the stored current slope object.
      /// </summary>
      public byte[] GetCurrentTemperatureSlope(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CurrentTemperatureSlope);
      }

      /// <summary>
      /// Decodes the new value into m_TempData, then builds slope packets for the first heater from
      /// that value and the three history objects, like a calibration run with a chosen result.
      /// </summary>
      public byte[] SetCurrentTemperatureSlope(byte[] data)
      {
        CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

        var packets = new List<byte[]>();
        GetSlopeSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature,
          m_TempData.Value,
          new[] { m_CurrentTemperatureSlope, m_PreviousTemperatureSlope, m_FactoryTemperatureSlope }
        );

        return CommunicationHelper.PacketListToBytesArray(packets);
      }

      public byte[] GetPreviousTemperatureSlope(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_PreviousTemperatureSlope);
      }

      /// <summary>
      /// Stores the decoded value straight into the field by ref; no simulation packets are built
      /// for previous or factory entries.
      /// </summary>
      public byte[] SetPreviousTemperatureSlope(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_PreviousTemperatureSlope);
      }

      public byte[] GetFactoryTemperatureSlope(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_FactoryTemperatureSlope);
      }

      public byte[] SetFactoryTemperatureSlope(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_FactoryTemperatureSlope);
      }

      public byte[] GetCurrentTemperatureOffset(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CurrentTemperatureOffset);
      }

      /// <summary>
      /// Same flow as SetCurrentTemperatureSlope, but builds offset packets.
      /// </summary>
      public byte[] SetCurrentTemperatureOffset(byte[] data)
      {
        CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

        var packets = new List<byte[]>();
        GetOffsetSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature,
          m_TempData.Value,
          new[] { m_CurrentTemperatureOffset, m_PreviousTemperatureOffset, m_FactoryTemperatureOffset }
        );

        return CommunicationHelper.PacketListToBytesArray(packets);
      }

      public byte[] GetPreviousTemperatureOffset(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_PreviousTemperatureOffset);
      }

      public byte[] SetPreviousTemperatureOffset(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_PreviousTemperatureOffset);
      }

      public byte[] GetFactoryTemperatureOffset(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_FactoryTemperatureOffset);
      }

      public byte[] SetFactoryTemperatureOffset(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_FactoryTemperatureOffset);
      }

      public byte[] GetCurrentTemperature2Slope(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CurrentTemperature2Slope);
      }

      /// <summary>
      /// Same flow as SetCurrentTemperatureSlope for the second heater.
      /// </summary>
      public byte[] SetCurrentTemperature2Slope(byte[] data)
      {
        CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

        var packets = new List<byte[]>();
        GetSlopeSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature2,
          m_TempData.Value,
          new[] { m_CurrentTemperature2Slope, m_PreviousTemperature2Slope, m_FactoryTemperature2Slope }
        );

        return CommunicationHelper.PacketListToBytesArray(packets);
      }

      public byte[] GetPreviousTemperature2Slope(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_PreviousTemperature2Slope);
      }

      public byte[] SetPreviousTemperature2Slope(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_PreviousTemperature2Slope);
      }

      public byte[] GetFactoryTemperature2Slope(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_FactoryTemperature2Slope);
      }

      public byte[] SetFactoryTemperature2Slope(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_FactoryTemperature2Slope);
      }

      public byte[] GetCurrentTemperature2Offset(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CurrentTemperature2Offset);
      }

      /// <summary>
      /// Same flow as SetCurrentTemperatureOffset for the second heater.
      /// </summary>
      public byte[] SetCurrentTemperature2Offset(byte[] data)
      {
        CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

        var packets = new List<byte[]>();
        GetOffsetSimulationData
        (
          packets,
          CommandsData,
          CalibrationId.Temperature2,
          m_TempData.Value,
          new[] { m_CurrentTemperature2Offset, m_PreviousTemperature2Offset, m_FactoryTemperature2Offset }
        );

        return CommunicationHelper.PacketListToBytesArray(packets);
      }

      public byte[] GetPreviousTemperature2Offset(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_PreviousTemperature2Offset);
      }

      public byte[] SetPreviousTemperature2Offset(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_PreviousTemperature2Offset);
      }

      public byte[] GetFactoryTemperature2Offset(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_FactoryTemperature2Offset);
      }

      public byte[] SetFactoryTemperature2Offset(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_FactoryTemperature2Offset);
      }

      /// <summary>
      /// The high/low handlers read plain double fields, and their setters store the decoded value
      /// by ref, with no extra packets.
      /// </summary>
      public byte[] GetCoefficientLow(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CoefficientLow);
      }

      public byte[] SetCoefficientLow(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_CoefficientLow);
      }

      public byte[] GetCoefficientHigh(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CoefficientHigh);
      }

      public byte[] SetCoefficientHigh(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_CoefficientHigh);
      }

      public byte[] GetOffsetLow(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_OffsetLow);
      }

      public byte[] SetOffsetLow(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_OffsetLow);
      }

      public byte[] GetOffsetHigh(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_OffsetHigh);
      }

      public byte[] SetOffsetHigh(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_OffsetHigh);
      }
    }

    #endregion
  }
}
