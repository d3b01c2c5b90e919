/*
 * Registers the calibration commands and offset/slope properties for Qd and supplies an in-memory
 * emulator that produces their replies. The constructor gives the emulator the command data held
 * by the base class. The caller then sets the command names and calls Create. Create registers the
 * electronic and offset/slope commands, plus one property group for each fine, mid, coarse,
 * extended and voltage DAC offset and slope whose current-history id appears in that data. Every
 * registration passes emulator methods to the base class as handlers, so the emulator's current,
 * previous and factory records back each simulated read and write. Create ends by tracing every
 * registered command and property id.
 */
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;
using System.Collections.Generic;
using System.Diagnostics;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Qd Calibration that supports cell offset and gain setting (fine, coarse, etc..)
    /// </summary>
    public class QdCalibration : CalibrationBase
    {
        #region Public Constants

        /// <summary>
        /// Command name for CellOffsetSlope
        /// </summary>
        public static readonly string OffsetSlope = "OffsetSlope";

        /// <summary>
        /// Command name for CellElectronic
        /// </summary>
        public static readonly string Electronic = "Electronic";

        #endregion Public Constants

        #region Constructor

        /// <summary>
        /// Create an instance of QdCalibration
        /// </summary>
        /// <param name="ddk">Current DDK used</param>
        /// <param name="communicationProvider">Communication provider to be used</param>
        /// <param name="owner">Module's instance</param>
        /// <param name="commandsData"></param>
        public QdCalibration(IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner, IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData) : base(ddk, communicationProvider, owner, commandsData, LockDefaultDuration)
        {
            // The emulator reads this dictionary when it builds offset and slope replies, so it
            // must be set before any handler runs. m_Emulator is already assigned here because C#
            // runs field initializers before the base constructor call, which in turn runs before
            // this body.
            m_Emulator.CommandsData = CommandsData;
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Qd solely supports 1 offset and gain command. An exemple of Value of <see cref="OffsetSlopeCommandName"/> could be "OffsetSlope".
        /// </summary>
        public string OffsetSlopeCommandName { get; set; }

        /// <summary>
        /// Qd solely supports 1 electronic command. An exemple of Value of <see cref="ElectronicCommandName"/> could be "Electronic".
        /// </summary>
        public string ElectronicCommandName { get; set; }

        #region Voltage DAC

        /// <summary>
        /// Voltage DAC offset min value.
        /// </summary>
        public double VoltageDacOffsetMin { get; set; }

        /// <summary>
        /// Voltage DAC offset max value.
        /// </summary>
        public double VoltageDacOffsetMax { get; set; }

        /// <summary>
        /// Voltage DAC offset display precision.
        /// </summary>
        public int VoltageDacOffsetPrecision { get; set; }

        /// <summary>
        /// Voltage DAC Slope min value.
        /// </summary>
        public double VoltageDacSlopeMin { get; set; }

        /// <summary>
        /// Voltage DAC Slope max value.
        /// </summary>
        public double VoltageDacSlopeMax { get; set; }

        /// <summary>
        /// Voltage DAC Slope display precision.
        /// </summary>
        public int VoltageDacSlopePrecision { get; set; }

        #endregion Voltage DAC

        #endregion Public Properties

        #region Emulator

        /// <summary>
        /// Each calibration instance gets its own emulator, and all handlers registered by Create
        /// point at this one object. Its records are the shared state: a previous or factory value
        /// written through a setter is what the matching getter returns on a later call to the same
        /// instance.
        /// </summary>
        private readonly QdCalibrationEmulator m_Emulator = new QdCalibrationEmulator();
        #endregion Emulator

        #region Public Methods

        /// <summary>
        /// Creates the calibration by calling the methods you need
        /// </summary>
        public void Create()
        {
            // OffsetSlopeCommandName and ElectronicCommandName are read by the two command
            // builders, so they must be set before Create. If left unset, the commands are built
            // with a null name. Each command is only registered when its id is present in
            // CommandsData, so a module whose data lacks an id simply gets no entry for it.
            CreateCellElectronicCommand();
            CreateCellOffsetSlopeCommand();

            // A single ITypeDouble is shared by every offset property group below. Fine, mid,
            // coarse, extended and voltage DAC offsets all accept the base range OffsetMin to
            // OffsetMax with OffsetDigits digits.
            ITypeDouble typeDoubleOffset = Ddk.CreateDouble(OffsetMin, OffsetMax, OffsetDigits);
            CreateFineOffsetProperties(typeDoubleOffset);
            CreateMidOffsetProperties(typeDoubleOffset);
            CreateCoarseOffsetProperties(typeDoubleOffset);
            // The order of these calls only sets the insertion order of PropertiesDictionary,
            // which is the order the trace loop prints. Each call writes under its own range's
            // key.
            CreateExtendedOffsetProperties(typeDoubleOffset);
            CreateVoltageDacOffset(typeDoubleOffset);

            // Slope groups share one type built from the private constants: 0 to 1 with 10 digits.
            // For example, a slope of 0.5 is inside the range and 1.5 is outside it.
            ITypeDouble typeDoubleSlope = Ddk.CreateDouble(s_SlopeMin, s_SlopeMax, s_SlopeDigits);
            CreateFineSlopeProperties(typeDoubleSlope);
            CreateMidSlopeProperties(typeDoubleSlope);
            CreateCoarseSlopeProperties(typeDoubleSlope);
            CreateExtendedSlopeProperties(typeDoubleSlope);
            // The voltage DAC slope group receives the same 0-to-1 slope type as the other ranges.
            CreateVoltageDacSlope(typeDoubleSlope);

            // The two loops only write diagnostics through Trace and change no state. The key is
            // cast to int so the numeric id is printed rather than the enum member name.
            foreach (KeyValuePair<CalibrationId, CalibrationCommand> keyValuePair in CommandsDictionary)
            {
                // The command value is formatted through its ToString, so the text printed after
                // "name" depends on CalibrationCommand.
                Trace.WriteLine($"CD command CalibrationId: {(int)keyValuePair.Key}, name {keyValuePair.Value}");
            }

            foreach (KeyValuePair<CalibrationId, CalibrationProperties[]> keyValuePair in PropertiesDictionary)
            {
                // Only the first element of each stored properties array is printed. Every array
                // put into PropertiesDictionary must therefore have at least one element, or
                // indexing it throws IndexOutOfRangeException.
                Trace.WriteLine($"CD properties CalibrationId: {(int)keyValuePair.Key}, name {keyValuePair.Value[0]}");
            }
        }

        #endregion Public Methods

        #region Protected Methods
        #region Cell OffsetGain/Electronic Command Creation

        /// <summary>
        /// Registers one command for the whole offset/slope set under the id derived from the fine
        /// range. Its emulator handler is SlopeOffset, which reports fine, coarse, mid and extended
        /// offsets and slopes in a single reply rather than one range at a time.
        /// </summary>
        private void CreateCellOffsetSlopeCommand()
        {
            CalibrationId commandId = CalibrationId.Fine.GetOffsetCommandId();

            // Storing by key rather than calling Add means a second Create call replaces the entry
            // for this id instead of failing on a duplicate.
            if (CommandsData.ContainsKey(commandId))
            {
                //CD Command item
                CommandsDictionary[commandId] = CreateCommand(OffsetSlopeCommandName, WellnessHelpId.CellOffsetSlope,
                    commandId,
                    AuditLevel.Long, m_Emulator.SlopeOffset);
            }
        }

        /// <summary>
        /// Registers the electronic command when its id is present in CommandsData. Its handler is
        /// the emulator's CellElectronic, which keeps no state and answers from the request alone.
        /// </summary>
        private void CreateCellElectronicCommand()
        {
            CalibrationId commandId = CalibrationId.Electronic.GetCommandId();

            if (CommandsData.ContainsKey(commandId))
            {
                //CD Command item
                CommandsDictionary[commandId] = CreateCommand(ElectronicCommandName, WellnessHelpId.CellElectronic,
                    commandId,
                    AuditLevel.Long, m_Emulator.CellElectronic);
            }
        }

        #endregion Cell OffsetGain/Electronic Command Creation

        #region Voltage DAC

        /// <summary>
        /// Builds the voltage DAC offset group. Its name comes from string concatenation with an
        /// enum, which uses the member name. For example, CalibrationId.DAC + "Voltage" gives
        /// "DACVoltage", and OffsetSuffix is appended after it.
        /// </summary>
        private void CreateVoltageDacOffset(ITypeDouble typeDouble)
        {
            // Only the current-history id is checked. If it is present, all three history entries
            // of the group (current, previous and factory) are created together.
            CalibrationId offset = CalibrationId.VoltageDAC.GetOffsetHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(offset))
            {
                // The three CalibrationPropertiesParams follow a fixed order: current, previous,
                // factory. Each pairs an emulator getter and setter with the help ids for the
                // value and for its date.
                PropertiesDictionary[offset] = CreateProperties(CalibrationId.DAC + s_Voltage + OffsetSuffix, typeDouble, offset, AuditLevel.Long, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetCurrentDacVoltageOffset, m_Emulator.SetCurrentDacVoltageOffset, WellnessHelpId.DacOffsetCurrentVal, WellnessHelpId.DacOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetPreviousDacVoltageOffset, m_Emulator.SetPreviousDacVoltageOffset, WellnessHelpId.DacOffsetPreviousVal, WellnessHelpId.DacOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFactoryDacVoltageOffset, m_Emulator.SetFactoryDacVoltageOffset, WellnessHelpId.DacOffsetFactoryVal, WellnessHelpId.DacOffsetFactoryDate)
                );
            }
        }

        /// <summary>
        /// Slope counterpart of the DAC offset group. It uses the same "DACVoltage" name prefix
        /// followed by SlopeSuffix and the same gating on the current-history slope id.
        /// </summary>
        private void CreateVoltageDacSlope(ITypeDouble typeDouble)
        {
            // The key is the voltage DAC slope id for the current history. The emulator's three
            // DAC slope records back this group.
            CalibrationId slope = CalibrationId.VoltageDAC.GetSlopeHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(slope))
            {
                PropertiesDictionary[slope] = CreateProperties(CalibrationId.DAC + s_Voltage + SlopeSuffix, typeDouble, slope, AuditLevel.Long, false, SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetCurrentDacVoltageSlope, m_Emulator.SetCurrentDacVoltageSlope, WellnessHelpId.DacSlopeCurrentVal, WellnessHelpId.DacSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetPreviousDacVoltageSlope, m_Emulator.SetPreviousDacVoltageSlope, WellnessHelpId.DacSlopePreviousVal, WellnessHelpId.DacSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFactoryDacVoltageSlope, m_Emulator.SetFactoryDacVoltageSlope, WellnessHelpId.DacSlopeFactoryVal, WellnessHelpId.DacSlopeFactoryDate)
                );
            }
        }

        #endregion Voltage DAC

        #region Fine Offset/Slope Properties Creation

        /// <summary>
        /// Builds the fine offset group, named "Fine" followed by OffsetSuffix. It is only
        /// registered when the fine current-offset id is in CommandsData.
        /// </summary>
        private void CreateFineOffsetProperties(ITypeDouble typeDouble)
        {
            CalibrationId offset = CalibrationId.Fine.GetOffsetHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(offset))
            {
                // Uses OffsetDefault as its default and wires the emulator's fine offset getters
                // and setters for current, previous and factory, in that order.
                PropertiesDictionary[offset] = CreateProperties(CalibrationId.Fine + OffsetSuffix, typeDouble, offset, AuditLevel.Long, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent, WellnessHelpId.FineOffsetCurrentVal, WellnessHelpId.FineOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious, WellnessHelpId.FineOffsetPreviousVal, WellnessHelpId.FineOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory, WellnessHelpId.FineOffsetFactoryVal, WellnessHelpId.FineOffsetFactoryDate)
                );
            }
        }

        /// <summary>
        /// Builds the fine slope group with the same pattern, named "Fine" plus SlopeSuffix. Its
        /// default is s_SlopeDefault, which is 0.0.
        /// </summary>
        private void CreateFineSlopeProperties(ITypeDouble typeDouble)
        {
            CalibrationId slope = CalibrationId.Fine.GetSlopeHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(slope))
            {
                PropertiesDictionary[slope] = CreateProperties(CalibrationId.Fine + SlopeSuffix, typeDouble, slope, AuditLevel.Long, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent, WellnessHelpId.FineSlopeCurrentVal, WellnessHelpId.FineSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious, WellnessHelpId.FineSlopePreviousVal, WellnessHelpId.FineSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory, WellnessHelpId.FineSlopeFactoryVal, WellnessHelpId.FineSlopeFactoryDate)
                );
            }
        }

        #endregion Fine Offset/Slope Properties Creation

        #region Coarse Offset/Slope Properties Creation

        /// <summary>
        /// Builds the coarse offset group, named "Coarse" plus OffsetSuffix. The emulator's three
        /// coarse offset records back it.
        /// </summary>
        private void CreateCoarseOffsetProperties(ITypeDouble typeDouble)
        {
            CalibrationId offset = CalibrationId.Coarse.GetOffsetHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(offset))
            {
                PropertiesDictionary[offset] = CreateProperties(CalibrationId.Coarse + OffsetSuffix, typeDouble, offset, AuditLevel.Long, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetCurrent, m_Emulator.SetCoarseOffsetCurrent, WellnessHelpId.CoarseOffsetCurrentVal, WellnessHelpId.CoarseOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetPrevious, m_Emulator.SetCoarseOffsetPrevious, WellnessHelpId.CoarseOffsetPreviousVal, WellnessHelpId.CoarseOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetFactory, m_Emulator.SetCoarseOffsetFactory, WellnessHelpId.CoarseOffsetFactoryVal, WellnessHelpId.CoarseOffsetFactoryDate)
                );
            }
        }

        /// <summary>
        /// Builds the coarse slope group, gated on the coarse current-slope id. It uses
        /// s_SlopeDefault and the coarse slope records.
        /// </summary>
        private void CreateCoarseSlopeProperties(ITypeDouble typeDouble)
        {
            CalibrationId slope = CalibrationId.Coarse.GetSlopeHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(slope))
            {
                PropertiesDictionary[slope] = CreateProperties(CalibrationId.Coarse + SlopeSuffix, typeDouble, slope, AuditLevel.Long, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeCurrent, m_Emulator.SetCoarseSlopeCurrent, WellnessHelpId.CoarseSlopeCurrentVal, WellnessHelpId.CoarseSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopePrevious, m_Emulator.SetCoarseSlopePrevious, WellnessHelpId.CoarseSlopePreviousVal, WellnessHelpId.CoarseSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeFactory, m_Emulator.SetCoarseSlopeFactory, WellnessHelpId.CoarseSlopeFactoryVal, WellnessHelpId.CoarseSlopeFactoryDate)
                );
            }
        }

        #endregion Coarse Offset/Slope Properties Creation

        #region Mid Offset/Slope Properties Creation

        /// <summary>
        /// Builds the mid offset group, named "Mid" plus OffsetSuffix. It is registered only if the
        /// mid current-offset id is present.
        /// </summary>
        private void CreateMidOffsetProperties(ITypeDouble typeDouble)
        {
            CalibrationId offset = CalibrationId.Mid.GetOffsetHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(offset))
            {
                PropertiesDictionary[offset] = CreateProperties(CalibrationId.Mid + OffsetSuffix, typeDouble, offset, AuditLevel.Long, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetMidOffsetCurrent, m_Emulator.SetMidOffsetCurrent, WellnessHelpId.MidOffsetCurrentVal, WellnessHelpId.MidOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidOffsetPrevious, m_Emulator.SetMidOffsetPrevious, WellnessHelpId.MidOffsetPreviousVal, WellnessHelpId.MidOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidOffsetFactory, m_Emulator.SetMidOffsetFactory, WellnessHelpId.MidOffsetFactoryVal, WellnessHelpId.MidOffsetFactoryDate)
                );
            }
        }

        /// <summary>
        /// Builds the mid slope group, named "Mid" plus SlopeSuffix and backed by the emulator's
        /// mid slope records.
        /// </summary>
        private void CreateMidSlopeProperties(ITypeDouble typeDouble)
        {
            CalibrationId slope = CalibrationId.Mid.GetSlopeHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(slope))
            {
                PropertiesDictionary[slope] = CreateProperties(CalibrationId.Mid + SlopeSuffix, typeDouble, slope, AuditLevel.Long, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetMidSlopeCurrent, m_Emulator.SetMidSlopeCurrent, WellnessHelpId.MidSlopeCurrentVal, WellnessHelpId.MidSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidSlopePrevious, m_Emulator.SetMidSlopePrevious, WellnessHelpId.MidSlopePreviousVal, WellnessHelpId.MidSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidSlopeFactory, m_Emulator.SetMidSlopeFactory, WellnessHelpId.MidSlopeFactoryVal, WellnessHelpId.MidSlopeFactoryDate)
                );
            }
        }

        #endregion Mid Offset/Slope Properties Creation

        #region Extended Offset/Slope Properties Creation

        /// <summary>
        /// Builds the extended offset group, named "Extended" plus OffsetSuffix and backed by the
        /// extended offset records.
        /// </summary>
        private void CreateExtendedOffsetProperties(ITypeDouble typeDouble)
        {
            CalibrationId offset = CalibrationId.Extended.GetOffsetHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(offset))
            {
                PropertiesDictionary[offset] = CreateProperties(CalibrationId.Extended + OffsetSuffix, typeDouble, offset, AuditLevel.Long, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedOffsetCurrent, m_Emulator.SetExtendedOffsetCurrent, WellnessHelpId.ExtendedOffsetCurrentVal, WellnessHelpId.ExtendedOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedOffsetPrevious, m_Emulator.SetExtendedOffsetPrevious, WellnessHelpId.ExtendedOffsetPreviousVal, WellnessHelpId.ExtendedOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedOffsetFactory, m_Emulator.SetExtendedOffsetFactory, WellnessHelpId.ExtendedOffsetFactoryVal, WellnessHelpId.ExtendedOffsetFactoryDate)
                );
            }
        }

        private void CreateExtendedFineSlopeProperties(ITypeDouble typeDouble)
        {
            CalibrationId slope = CalibrationId.Extended.GetSlopeHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(slope))
            {
                PropertiesDictionary[slope] = CreateProperties(CalibrationId.Extended + SlopeSuffix, typeDouble, slope, AuditLevel.Long, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedSlopeCurrent, m_Emulator.SetExtendedSlopeCurrent, WellnessHelpId.ExtendedSlopeCurrentVal, WellnessHelpId.ExtendedSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedSlopePrevious, m_Emulator.SetExtendedSlopePrevious, WellnessHelpId.ExtendedSlopePreviousVal, WellnessHelpId.ExtendedSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedSlopeFactory, m_Emulator.SetExtendedSlopeFactory, WellnessHelpId.ExtendedSlopeFactoryVal, WellnessHelpId.ExtendedSlopeFactoryDate)
                );
            }
        }

        /// <summary>
        /// Builds the extended slope group that Create calls. It is keyed by the extended
        /// current-slope id and named "Extended" plus SlopeSuffix.
        /// </summary>
        private void CreateExtendedSlopeProperties(ITypeDouble typeDouble)
        {
            CalibrationId slope = CalibrationId.Extended.GetSlopeHistoryId(CalibrationHistory.Current);

            if (CommandsData.ContainsKey(slope))
            {
                PropertiesDictionary[slope] = CreateProperties(CalibrationId.Extended + SlopeSuffix, typeDouble, slope, AuditLevel.Long, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedSlopeCurrent, m_Emulator.SetExtendedSlopeCurrent, WellnessHelpId.ExtendedSlopeCurrentVal, WellnessHelpId.ExtendedSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedSlopePrevious, m_Emulator.SetExtendedSlopePrevious, WellnessHelpId.ExtendedSlopePreviousVal, WellnessHelpId.ExtendedSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetExtendedSlopeFactory, m_Emulator.SetExtendedSlopeFactory, WellnessHelpId.ExtendedSlopeFactoryVal, WellnessHelpId.ExtendedSlopeFactoryDate)
                );
            }
        }

        #endregion Extended Offset/Slope Properties Creation
        #endregion Protected Methods

        #region Private Fields

        /// <summary>
        /// Placed between the DAC enum name and an offset or slope suffix to form the voltage DAC
        /// property names.
        /// </summary>
        private static readonly string s_Voltage = "Voltage";

        /// <summary>
        /// Bounds and display digits for the shared slope type built in Create. Slope values are
        /// limited to the range 0 through 1.
        /// </summary>
        private static readonly double s_SlopeMin = 0;
        private static readonly double s_SlopeMax = 1;
        /// <summary>
        /// Default value for the fine, mid, coarse and extended slope groups.
        /// </summary>
        private static readonly double s_SlopeDefault = 0.0;
        private static readonly int s_SlopeDigits = 10;

        #endregion Private Fields

        #region Emulator Class

        #region Emulation Data

        /// <summary>
        /// Produces the reply bytes for every handler registered above. Each public method takes
        /// the raw request bytes and returns reply bytes. Getters format one stored record.
        /// Previous and factory setters overwrite a record. Current setters decode the request and
        /// pass it, together with a group's three records, to a simulation helper whose packets
        /// form the reply.
        /// </summary>
        private class QdCalibrationEmulator
        {
            /// <summary>
            /// Scratch record that each Set...Current handler fills from the request before reading
            /// its Value. It is overwritten on every such call, so it carries nothing from one call
            /// to the next. It cannot be readonly because it is passed by ref.
            /// </summary>
            private FirmwareCalibrationData m_TempData;

            /// <summary>
            /// Gets or Sets the collection of commands and associated calibration id
            /// </summary>
            internal IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CommandsData { get; set; }

            /// <summary>
            /// Answers the offset/slope command with one combined reply: four offset groups, then
            /// four slope groups, each in fine, coarse, mid, extended order. The request bytes are
            /// never read, so the reply depends only on the stored records.
            /// </summary>
            public byte[] SlopeOffset(byte[] data)
            {
                // Each Get...SimulationData call appends to this list, and the list is joined into
                // one byte array at the end. The order of the calls below therefore sets the order
                // of the packets in the reply.
                var answerList = new List<byte[]>();

                // The value passed is one more than the current record's Value. For example, a
                // current Value of 0 is passed as 1. The three records of the range follow, in
                // current, previous, factory order.
                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Fine, m_FineOffsetCurrent.Value + 1, m_FineOffsetCurrent, m_FineOffsetPrevious, m_FineOffsetFactory);
                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Coarse, m_CoarseOffsetCurrent.Value + 1, m_CoarseOffsetCurrent, m_CoarseOffsetPrevious, m_CoarseOffsetFactory);
                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Mid, m_MidOffsetCurrent.Value + 1, m_MidOffsetCurrent, m_MidOffsetPrevious, m_MidOffsetFactory);
                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Extended, m_ExtendedOffsetCurrent.Value + 1, m_ExtendedOffsetCurrent, m_ExtendedOffsetPrevious, m_ExtendedOffsetFactory);

                // Slope groups come after all four offset groups and use the same plus-one rule on
                // the current record's Value.
                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Fine, m_FineSlopeCurrent.Value + 1, m_FineSlopeCurrent, m_FineSlopePrevious, m_FineSlopeFactory);
                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Coarse, m_CoarseSlopeCurrent.Value + 1, m_CoarseSlopeCurrent, m_CoarseSlopePrevious, m_CoarseSlopeFactory);
                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Mid, m_MidSlopeCurrent.Value + 1, m_MidSlopeCurrent, m_MidSlopePrevious, m_MidSlopeFactory);
                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Extended, m_ExtendedSlopeCurrent.Value + 1, m_ExtendedSlopeCurrent, m_ExtendedSlopePrevious, m_ExtendedSlopeFactory);

                // Joins the eight groups' packets into the single reply returned to the caller.
                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] CellElectronic(byte[] data)
            {
                // The reply is derived from the request alone, so repeated calls with the same
                // request give the same reply.
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            #region Voltage DAC

            /// <summary>
            /// Get handlers return the stored record through the default get response, which also
            /// receives the request bytes.
            /// </summary>
            public byte[] GetCurrentDacVoltageSlope(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CurrentDacVoltageSlope);
            }

            /// <summary>
            /// Setting the current DAC slope does not overwrite m_CurrentDacVoltageSlope here. The
            /// request is decoded into m_TempData, and its Value is passed together with the
            /// current, previous and factory records to GetSlopeSimulationData. The packets that
            /// helper appends become the reply.
            /// </summary>
            public byte[] SetCurrentDacVoltageSlope(byte[] data)
            {
                // The return value of DefaultSetResponse is discarded. Only the decoded m_TempData
                // is used afterwards, so a decode that leaves m_TempData unchanged feeds the
                // previous call's value forward.
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

                var answerList = new List<byte[]>();

                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.VoltageDAC, m_TempData.Value, m_CurrentDacVoltageSlope, m_PreviousDacVoltageSlope, m_FactoryDacVoltageSlope);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetPreviousDacVoltageSlope(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_PreviousDacVoltageSlope);
            }

            /// <summary>
            /// Previous and factory setters write the decoded request straight into their record
            /// through ref and return the helper's reply. A later read therefore returns the new
            /// value, and this is why these fields are not declared readonly.
            /// </summary>
            public byte[] SetPreviousDacVoltageSlope(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_PreviousDacVoltageSlope);
            }

            public byte[] GetFactoryDacVoltageSlope(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FactoryDacVoltageSlope);
            }

            public byte[] SetFactoryDacVoltageSlope(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FactoryDacVoltageSlope);
            }

            /// <summary>
            /// Offset counterparts of the DAC slope handlers above, using the three DAC offset
            /// records.
            /// </summary>
            public byte[] GetCurrentDacVoltageOffset(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CurrentDacVoltageOffset);
            }

            /// <summary>
            /// As with the DAC slope, the new value goes through m_TempData into
            /// GetOffsetSimulationData together with all three DAC offset records, and the appended
            /// packets form the reply.
            /// </summary>
            public byte[] SetCurrentDacVoltageOffset(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

                var answerList = new List<byte[]>();

                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.VoltageDAC, m_TempData.Value, m_CurrentDacVoltageOffset, m_PreviousDacVoltageOffset, m_FactoryDacVoltageOffset);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetPreviousDacVoltageOffset(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_PreviousDacVoltageOffset);
            }

            public byte[] SetPreviousDacVoltageOffset(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_PreviousDacVoltageOffset);
            }

            public byte[] GetFactoryDacVoltageOffset(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FactoryDacVoltageOffset);
            }

            public byte[] SetFactoryDacVoltageOffset(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FactoryDacVoltageOffset);
            }

            #endregion Voltage DAC

            #region Fine

            /// <summary>
            /// The fine-range handlers repeat the voltage DAC pattern. Reads format a record, and
            /// the current setter routes through m_TempData and the offset or slope simulation
            /// helper.
            /// </summary>
            public byte[] GetFineOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetCurrent);
            }

            /// <summary>
            /// Decodes the new fine offset into the shared scratch record, then builds the reply
            /// from it and the three fine offset records.
            /// </summary>
            public byte[] SetFineOffsetCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

                var answerList = new List<byte[]>();

                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Fine, m_TempData.Value, m_FineOffsetCurrent, m_FineOffsetPrevious, m_FineOffsetFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetFineOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetPrevious);
            }

            public byte[] SetFineOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetPrevious);
            }

            public byte[] GetFineOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetFactory);
            }

            public byte[] SetFineOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetFactory);
            }

            public byte[] GetFineSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopeCurrent);
            }

            /// <summary>
            /// Slope version for the fine range: the decoded Value and the fine slope records go to
            /// GetSlopeSimulationData.
            /// </summary>
            public byte[] SetFineSlopeCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);

                var answerList = new List<byte[]>();

                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Fine, m_TempData.Value, m_FineSlopeCurrent, m_FineSlopePrevious, m_FineSlopeFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetFineSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopePrevious);
            }

            public byte[] SetFineSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopePrevious);
            }

            public byte[] GetFineSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopeFactory);
            }

            public byte[] SetFineSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopeFactory);
            }

            #endregion Fine

            #region Coarse

            /// <summary>
            /// The coarse-range handlers follow the same get/set pattern, using the coarse records.
            /// </summary>
            public byte[] GetCoarseOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetCurrent);
            }

            /// <summary>
            /// Decodes into m_TempData, then builds the reply with GetOffsetSimulationData over the
            /// coarse offset records.
            /// </summary>
            public byte[] SetCoarseOffsetCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var answerList = new List<byte[]>();

                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Coarse, m_TempData.Value, m_CoarseOffsetCurrent, m_CoarseOffsetPrevious, m_CoarseOffsetFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetCoarseOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetPrevious);
            }

            public byte[] SetCoarseOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetPrevious);
            }

            public byte[] GetCoarseOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetFactory);
            }

            public byte[] SetCoarseOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetFactory);
            }

            public byte[] GetCoarseSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeCurrent);
            }

            /// <summary>
            /// Decodes the new coarse slope and passes it with the coarse slope records to
            /// GetSlopeSimulationData.
            /// </summary>
            public byte[] SetCoarseSlopeCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var answerList = new List<byte[]>();

                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Coarse, m_TempData.Value, m_CoarseSlopeCurrent, m_CoarseSlopePrevious, m_CoarseSlopeFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetCoarseSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopePrevious);
            }

            public byte[] SetCoarseSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopePrevious);
            }

            public byte[] GetCoarseSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeFactory);
            }

            public byte[] SetCoarseSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopeFactory);
            }

            #endregion Coarse

            #region Mid

            /// <summary>
            /// The mid-range handlers follow the same get/set pattern, using the mid records.
            /// </summary>
            public byte[] GetMidOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidOffsetCurrent);
            }

            /// <summary>
            /// The current mid offset setter routes the decoded value through the offset simulation
            /// helper instead of writing m_MidOffsetCurrent.
            /// </summary>
            public byte[] SetMidOffsetCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var answerList = new List<byte[]>();

                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Mid, m_TempData.Value, m_MidOffsetCurrent, m_MidOffsetPrevious, m_MidOffsetFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetMidOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidOffsetPrevious);
            }

            public byte[] SetMidOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidOffsetPrevious);
            }

            public byte[] GetMidOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidOffsetFactory);
            }

            public byte[] SetMidOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidOffsetFactory);
            }

            public byte[] GetMidSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidSlopeCurrent);
            }

            public byte[] SetMidSlopeCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var answerList = new List<byte[]>();

                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Mid, m_TempData.Value, m_MidSlopeCurrent, m_MidSlopePrevious, m_MidSlopeFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetMidSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidSlopePrevious);
            }

            public byte[] SetMidSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidSlopePrevious);
            }

            public byte[] GetMidSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidSlopeFactory);
            }

            public byte[] SetMidSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidSlopeFactory);
            }

            #endregion Mid

            #region Extended

            /// <summary>
            /// The extended-range handlers follow the same get/set pattern, using the extended
            /// records.
            /// </summary>
            public byte[] GetExtendedOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ExtendedOffsetCurrent);
            }

            public byte[] SetExtendedOffsetCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var answerList = new List<byte[]>();

                GetOffsetSimulationData(answerList, CommandsData, CalibrationId.Extended, m_TempData.Value, m_ExtendedOffsetCurrent, m_ExtendedOffsetPrevious, m_ExtendedOffsetFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetExtendedOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ExtendedOffsetPrevious);
            }

            public byte[] SetExtendedOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ExtendedOffsetPrevious);
            }

            public byte[] GetExtendedOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ExtendedOffsetFactory);
            }

            public byte[] SetExtendedOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ExtendedOffsetFactory);
            }

            public byte[] GetExtendedSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ExtendedSlopeCurrent);
            }

            /// <summary>
            /// Decodes the new extended slope and builds the reply from it and the three extended
            /// slope records.
            /// </summary>
            public byte[] SetExtendedSlopeCurrent(byte[] data)
            {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var answerList = new List<byte[]>();

                GetSlopeSimulationData(answerList, CommandsData, CalibrationId.Extended, m_TempData.Value, m_ExtendedSlopeCurrent, m_ExtendedSlopePrevious, m_ExtendedSlopeFactory);

                return CommunicationHelper.PacketListToBytesArray(answerList);
            }

            public byte[] GetExtendedSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ExtendedSlopePrevious);
            }

            public byte[] SetExtendedSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ExtendedSlopePrevious);
            }

            public byte[] GetExtendedSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ExtendedSlopeFactory);
            }

            public byte[] SetExtendedSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ExtendedSlopeFactory);
            }

            #endregion Extended

            #region AutoFills

            /// <summary>
            /// Records start at fixed values, with dates counting back from TestDate in steps of
            /// TestDateDifference. Within each group, current is newest, previous is one step older
            /// and factory two steps older. For example, the coarse offset dates are current at
            /// TestDate − 2·TestDateDifference, previous at −3 and factory at −4. Current records
            /// are readonly because they are never passed by ref, while the others must be writable
            /// for their setters.
            /// </summary>
            private readonly FirmwareCalibrationData m_CoarseOffsetCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 2 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseOffsetFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 4 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseOffsetPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 3 * TestDateDifference));
            /// <summary>
            /// In every range, slope records start at 1 and offset records start at 0.
            /// </summary>
            private readonly FirmwareCalibrationData m_CoarseSlopeCurrent = new FirmwareCalibrationData(1, (uint)(TestDate - 5 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseSlopeFactory = new FirmwareCalibrationData(1, (uint)(TestDate - 7 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseSlopePrevious = new FirmwareCalibrationData(1, (uint)(TestDate - 6 * TestDateDifference));
            private readonly FirmwareCalibrationData m_FineOffsetCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 8 * TestDateDifference));
            private FirmwareCalibrationData m_FineOffsetFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 10 * TestDateDifference));
            private FirmwareCalibrationData m_FineOffsetPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 9 * TestDateDifference));
            private readonly FirmwareCalibrationData m_FineSlopeCurrent = new FirmwareCalibrationData(1, (uint)(TestDate - 11 * TestDateDifference));
            private FirmwareCalibrationData m_FineSlopeFactory = new FirmwareCalibrationData(1, (uint)(TestDate - 13 * TestDateDifference));
            private FirmwareCalibrationData m_FineSlopePrevious = new FirmwareCalibrationData(1, (uint)(TestDate - 12 * TestDateDifference));

            /// <summary>
            /// The extended groups continue the date steps with multipliers 14 to 19.
            /// </summary>
            private readonly FirmwareCalibrationData m_ExtendedOffsetCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 14 * TestDateDifference));
            private FirmwareCalibrationData m_ExtendedOffsetFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 16 * TestDateDifference));
            private FirmwareCalibrationData m_ExtendedOffsetPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 15 * TestDateDifference));
            private readonly FirmwareCalibrationData m_ExtendedSlopeCurrent = new FirmwareCalibrationData(1, (uint)(TestDate - 17 * TestDateDifference));
            private FirmwareCalibrationData m_ExtendedSlopeFactory = new FirmwareCalibrationData(1, (uint)(TestDate - 19 * TestDateDifference));
            private FirmwareCalibrationData m_ExtendedSlopePrevious = new FirmwareCalibrationData(1, (uint)(TestDate - 18 * TestDateDifference));

            /// <summary>
            /// The mid groups use multipliers 20 to 25, so every fine, coarse, extended and mid
            /// record starts with a distinct date.
            /// </summary>
            private readonly FirmwareCalibrationData m_MidOffsetCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 20 * TestDateDifference));
            private FirmwareCalibrationData m_MidOffsetFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 22 * TestDateDifference));
            private FirmwareCalibrationData m_MidOffsetPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 21 * TestDateDifference));
            private readonly FirmwareCalibrationData m_MidSlopeCurrent = new FirmwareCalibrationData(1, (uint)(TestDate - 23 * TestDateDifference));
            private FirmwareCalibrationData m_MidSlopeFactory = new FirmwareCalibrationData(1, (uint)(TestDate - 25 * TestDateDifference));
            private FirmwareCalibrationData m_MidSlopePrevious = new FirmwareCalibrationData(1, (uint)(TestDate - 24 * TestDateDifference));

            /// <summary>
            /// The DAC slope records reuse the date multipliers 5 to 7 of the coarse slope group,
            /// so their starting dates match those records.
            /// </summary>
            private readonly FirmwareCalibrationData m_CurrentDacVoltageSlope = new FirmwareCalibrationData(0.7f, (uint)(TestDate - 5 * TestDateDifference));
            private FirmwareCalibrationData m_PreviousDacVoltageSlope = new FirmwareCalibrationData(1.2f, (uint)(TestDate - 6 * TestDateDifference));
            private FirmwareCalibrationData m_FactoryDacVoltageSlope = new FirmwareCalibrationData(1.8f, (uint)(TestDate - 7 * TestDateDifference));
            /// <summary>
            /// The DAC offset records reuse multipliers 11 to 13 of the fine slope group. Their
            /// starting values are given as written, with current, previous and factory each
            /// different.
            /// </summary>
            private readonly FirmwareCalibrationData m_CurrentDacVoltageOffset = new FirmwareCalibrationData(32, (uint)(TestDate - 11 * TestDateDifference));
            private FirmwareCalibrationData m_PreviousDacVoltageOffset = new FirmwareCalibrationData(2000, (uint)(TestDate - 12 * TestDateDifference));
            private FirmwareCalibrationData m_FactoryDacVoltageOffset = new FirmwareCalibrationData(4096, (uint)(TestDate - 13 * TestDateDifference));

            #endregion AutoFills
        }

        #endregion Emulation Data

        #endregion Emulator Class
    }
}
