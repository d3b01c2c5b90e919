/*
 * Registers cell calibration commands and the offset, slope and cell-constant calibration
 * properties with the DDK. Each command and property gets a method of a nested emulator as its
 * byte handler, and that emulator answers from in-memory records. The constructor hands the
 * firmware command table to the emulator and sets the default command names. Create then builds
 * each command or property only when that table holds its identifier, storing it in the base
 * class's CommandsDictionary or PropertiesDictionary. Each property group has a current, a
 * previous and a factory entry, and the emulator keeps one record per entry, with a matching
 * getter and setter for each.
 */
using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2 {
    /// <summary>
    /// Cell calibration built on CalibrationBase. Every command and property created here is bound
    /// to a method of m_Emulator, so the emulator's records and the dictionary keys stay paired one
    /// to one.
    /// </summary>
    public class CdCalibration : CalibrationBase {
        public static readonly string OffsetDummyLoad = "CellOffsetDummyLoad";
        public static readonly string SlopeConstant = "CellSlopeConstant";

        /// <summary>
        /// Defaults that the constructor copies into OffsetCommandName and SlopeCommandName.
        /// </summary>
        private static readonly string s_OffsetCommand = "CellOffset";
        private static readonly string s_SlopeCommand = "CellSlope";

        /// <summary>
        /// Limits for the fine, mid and coarse slope properties: range 0 to 1, 10 decimal digits,
        /// default 0. Create turns them into one shared DDK double type.
        /// </summary>
        private static readonly double s_SlopeMin = 0;
        private static readonly double s_SlopeMax = 1;
        private static readonly double s_SlopeDefault = 0;
        private static readonly int s_SlopeDigits = 10;

        /// <summary>
        /// Cell constant limits: 120 to 200 with 2 decimal digits, default 160. Only
        /// CreateCellConstantProperties uses them.
        /// </summary>
        private static readonly double s_ConstantMin = 120;
        private static readonly double s_ConstantMax = 200;
        private static readonly double s_ConstantDefault = 160;
        private static readonly int s_ConstantDigits = 2;

        /// <summary>
        /// Created along with the instance, so its methods can be bound as handlers whenever Create
        /// runs.
        /// </summary>
        private readonly CdCalibrationEmulator m_Emulator = new CdCalibrationEmulator();

        /// <summary>
        /// Read by CreateSlopeCommand, not by the constructor. A different name therefore takes
        /// effect only if it is set after construction and before Create.
        /// </summary>
        public string SlopeCommandName { get; set; }

        /// <summary>
        /// Read by CreateOffsetCommand, so the same timing rule holds: assign it between
        /// construction and Create.
        /// </summary>
        public string OffsetCommandName { get; set; }

        /// <summary>
        /// commandsData maps calibration identifiers to firmware command data, and its keys decide
        /// which commands and properties Create builds. LockDefaultDuration is taken from the base
        /// class.
        /// </summary>
        public CdCalibration(IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner, IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData)
            : base(ddk, communicationProvider, owner, commandsData, LockDefaultDuration)
        {
            // The emulator gets the CommandsData that the base class exposes, and passes it
            // unchanged to every simulation helper it calls.
            m_Emulator.CommandsData = CommandsData;
            OffsetCommandName = s_OffsetCommand;
            SlopeCommandName = s_SlopeCommand;
        }

        /// <summary>
        /// Builds in a fixed order: the two commands, then the offset properties, the slope
        /// properties and the cell-constant properties, and finally a debug trace. Each step is
        /// skipped silently when its key is absent. If commandsData holds none of the keys, nothing
        /// is added to either dictionary.
        /// </summary>
        public void Create() {
            CreateOffsetCommand();
            CreateSlopeCommand();

            // One double type, built from the base class's offset limits and digits, is shared by
            // the fine, mid and coarse offset properties.
            var typeDouble = Ddk.CreateDouble(OffsetMin, OffsetMax, OffsetDigits);

            CreateFineOffsetProperties(typeDouble);
            CreateMidOffsetProperties(typeDouble);
            CreateCoarseOffsetProperties(typeDouble);

            // A second shared type for the three slope groups, using the 0 to 1 range with 10
            // digits.
            var typeDoubleSlope = Ddk.CreateDouble(s_SlopeMin, s_SlopeMax, s_SlopeDigits);

            CreateFineSlopeProperties(typeDoubleSlope);
            CreateMidSlopeProperties(typeDoubleSlope);
            CreateCoarseSlopeProperties(typeDoubleSlope);

            // The cell constant builds its own type inside the method, and only when its key
            // exists.
            CreateCellConstantProperties();

            // Runs after every creation step, so the trace lists each command registered here as
            // its numeric identifier and its string form.
            foreach (var calibrationCommand in CommandsDictionary)
                DriverHelper.DebugTrace("CD command CalibrationId: {0}, name {1}", (int)calibrationCommand.Key, calibrationCommand.Value.ToString());

            // Only element 0 of each property list is logged for each identifier.
            foreach (var calibrationProperties in PropertiesDictionary)
                DriverHelper.DebugTrace("CD properties CalibrationId: {0}, name {1}", (int)calibrationProperties.Key, calibrationProperties.Value[0].ToString());
        }

        /// <summary>
        /// The key is the cell's offset command id. Assigning through the indexer overwrites an
        /// existing entry under that id rather than adding a second one.
        /// </summary>
        private void CreateOffsetCommand() {
            var id = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.Cell);
            // When the table lacks the id, no offset command exists and CellOffset is never bound.
            if (CommandsData.ContainsKey(id))
                CommandsDictionary[id] = CreateCommand(OffsetCommandName, WellnessHelpId.CellOffset, id, AuditLevel.Undo, m_Emulator.CellOffset);
        }

        /// <summary>
        /// Same gate as the offset command, using the cell's slope command id. Its handler,
        /// CellSlope, also produces packets for the cell constant group.
        /// </summary>
        private void CreateSlopeCommand() {
            var id = CalibrationIdHelper.GetSlopeCommandId(CalibrationId.Cell);
            if (CommandsData.ContainsKey(id))
                CommandsDictionary[id] = CreateCommand(SlopeCommandName, WellnessHelpId.CellSlope, id, AuditLevel.Undo, m_Emulator.CellSlope);
        }

        /// <summary>
        /// The property name comes from the enum, so it is "CellConstant". Values are limited to
        /// 120 to 200 with 2 digits, and the default is 160.
        /// </summary>
        private void CreateCellConstantProperties()
        {
            // Only the Current history id is checked. The previous and factory entries are
            // therefore created together with the current one or not at all.
            var id = CalibrationIdHelper.GetHistoryId(CalibrationId.CellConstant, CalibrationHistory.Current);
            if (CommandsData.ContainsKey(id))
            {
                var name = CalibrationId.CellConstant.ToString();
                var typeDouble = Ddk.CreateDouble(s_ConstantMin, s_ConstantMax, s_ConstantDigits);

                // The three parameter sets go in current, previous, factory order. Each pairs an
                // emulator getter and setter with two help ids.
                PropertiesDictionary[id] = CreateProperties(name, typeDouble, id, AuditLevel.Undo, false, s_ConstantDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetConstantCurrent, m_Emulator.SetConstantCurrent, WellnessHelpId.CellConstantCurrentVal, WellnessHelpId.CellConstantCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetConstantPrevious, m_Emulator.SetConstantPrevious, WellnessHelpId.CellConstantPreviousVal, WellnessHelpId.CellConstantPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetConstantFactory, m_Emulator.SetConstantFactory, WellnessHelpId.CellConstantFactoryVal, WellnessHelpId.CellConstantFactoryDate)
                );
            }
        }

        /// <summary>
        /// The name is the enum concatenated with OffsetSuffix, which in C# calls the enum's
        /// ToString, so it starts with "Fine". The default is OffsetDefault from the base class,
        /// and the type is the shared offset type.
        /// </summary>
        private void CreateFineOffsetProperties(ITypeDouble typeDouble) {
            var id = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Fine, CalibrationHistory.Current);
            if (CommandsData.ContainsKey(id))
                PropertiesDictionary[id] = CreateProperties(CalibrationId.Fine + OffsetSuffix, typeDouble, id, AuditLevel.Undo, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent, WellnessHelpId.FineOffsetCurrentVal, WellnessHelpId.FineOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious, WellnessHelpId.FineOffsetPreviousVal, WellnessHelpId.FineOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory, WellnessHelpId.FineOffsetFactoryVal, WellnessHelpId.FineOffsetFactoryDate)
                );
        }

        /// <summary>
        /// Named "Fine" followed by SlopeSuffix. The default is s_SlopeDefault (0), while the
        /// emulator's fine slope records start at 1.
        /// </summary>
        private void CreateFineSlopeProperties(ITypeDouble typeDouble) {
            var id = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Fine, CalibrationHistory.Current);
            if (CommandsData.ContainsKey(id))
                PropertiesDictionary[id] = CreateProperties(CalibrationId.Fine + SlopeSuffix, typeDouble, id, AuditLevel.Undo, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent, WellnessHelpId.FineSlopeCurrentVal, WellnessHelpId.FineSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious, WellnessHelpId.FineSlopePreviousVal, WellnessHelpId.FineSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory, WellnessHelpId.FineSlopeFactoryVal, WellnessHelpId.FineSlopeFactoryDate)
                );
        }

        /// <summary>
        /// Mid counterpart of the fine offset properties: the name starts with "Mid" and the
        /// Current key gates all three entries.
        /// </summary>
        private void CreateMidOffsetProperties(ITypeDouble typeDouble) {
            var id = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Mid, CalibrationHistory.Current);
            if (CommandsData.ContainsKey(id))
                PropertiesDictionary[id] = CreateProperties(CalibrationId.Mid + OffsetSuffix, typeDouble, id, AuditLevel.Undo, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetMidOffsetCurrent, m_Emulator.SetMidOffsetCurrent, WellnessHelpId.MidOffsetCurrentVal, WellnessHelpId.MidOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidOffsetPrevious, m_Emulator.SetMidOffsetPrevious, WellnessHelpId.MidOffsetPreviousVal, WellnessHelpId.MidOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidOffsetFactory, m_Emulator.SetMidOffsetFactory, WellnessHelpId.MidOffsetFactoryVal, WellnessHelpId.MidOffsetFactoryDate)
                );
        }

        /// <summary>
        /// Mid slope properties, named "Mid" followed by SlopeSuffix, using the shared slope type.
        /// </summary>
        private void CreateMidSlopeProperties(ITypeDouble typeDouble) {
            var id = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Mid, CalibrationHistory.Current);
            if (CommandsData.ContainsKey(id))
                PropertiesDictionary[id] = CreateProperties(CalibrationId.Mid + SlopeSuffix, typeDouble, id, AuditLevel.Undo, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetMidSlopeCurrent, m_Emulator.SetMidSlopeCurrent, WellnessHelpId.MidSlopeCurrentVal, WellnessHelpId.MidSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidSlopePrevious, m_Emulator.SetMidSlopePrevious, WellnessHelpId.MidSlopePreviousVal, WellnessHelpId.MidSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetMidSlopeFactory, m_Emulator.SetMidSlopeFactory, WellnessHelpId.MidSlopeFactoryVal, WellnessHelpId.MidSlopeFactoryDate)
                );
        }

        /// <summary>
        /// Coarse offset properties, named "Coarse" followed by OffsetSuffix. Create builds them
        /// after fine and mid.
        /// </summary>
        private void CreateCoarseOffsetProperties(ITypeDouble typeDouble) {
            var id = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Coarse, CalibrationHistory.Current);
            if (CommandsData.ContainsKey(id))
                PropertiesDictionary[id] = CreateProperties(CalibrationId.Coarse + OffsetSuffix, typeDouble, id, AuditLevel.Undo, false, OffsetDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetCurrent, m_Emulator.SetCoarseOffsetCurrent, WellnessHelpId.CoarseOffsetCurrentVal, WellnessHelpId.CoarseOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetPrevious, m_Emulator.SetCoarseOffsetPrevious, WellnessHelpId.CoarseOffsetPreviousVal, WellnessHelpId.CoarseOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetFactory, m_Emulator.SetCoarseOffsetFactory, WellnessHelpId.CoarseOffsetFactoryVal, WellnessHelpId.CoarseOffsetFactoryDate)
                );
        }

        /// <summary>
        /// Coarse slope properties, the last of the slope groups Create builds before the cell
        /// constant.
        /// </summary>
        private void CreateCoarseSlopeProperties(ITypeDouble typeDouble) {
            var id = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Coarse, CalibrationHistory.Current);
            if (CommandsData.ContainsKey(id))
                PropertiesDictionary[id] = CreateProperties(CalibrationId.Coarse + SlopeSuffix, typeDouble, id, AuditLevel.Undo, false, s_SlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeCurrent, m_Emulator.SetCoarseSlopeCurrent, WellnessHelpId.CoarseSlopeCurrentVal, WellnessHelpId.CoarseSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopePrevious, m_Emulator.SetCoarseSlopePrevious, WellnessHelpId.CoarseSlopePreviousVal, WellnessHelpId.CoarseSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeFactory, m_Emulator.SetCoarseSlopeFactory, WellnessHelpId.CoarseSlopeFactoryVal, WellnessHelpId.CoarseSlopeFactoryDate)
                );
        }

        /// <summary>
        /// Simulated firmware: each handler takes request bytes and returns response bytes. Get
        /// handlers answer from one record. Previous and factory setters write straight into their
        /// record by ref. Current setters decode into m_TempData and pass the new value, with the
        /// group's three records, to a helper that fills a packet list.
        /// </summary>
        private class CdCalibrationEmulator {
            /// <summary>
            /// In each group the second argument steps back from TestDate by one more
            /// TestDateDifference per entry, going current, then previous, then factory. For
            /// example, the constant group uses 2, 3 and 4 steps. Offset and constant records start
            /// at value 0, slope records at 1.
            /// </summary>
            private readonly FirmwareCalibrationData m_ConstantCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 2 * TestDateDifference));
            /// <summary>
            /// Previous and factory fields are not readonly because their setters pass them by ref.
            /// </summary>
            private FirmwareCalibrationData m_ConstantFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 4 * TestDateDifference));
            private FirmwareCalibrationData m_ConstantPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 3 * TestDateDifference));
            private readonly FirmwareCalibrationData m_CoarseOffsetCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 5 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseOffsetFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 7 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseOffsetPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 6 * TestDateDifference));
            private readonly FirmwareCalibrationData m_CoarseSlopeCurrent = new FirmwareCalibrationData(1, (uint)(TestDate - 8 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseSlopeFactory = new FirmwareCalibrationData(1, (uint)(TestDate - 10 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseSlopePrevious = new FirmwareCalibrationData(1, (uint)(TestDate - 9 * TestDateDifference));
            private readonly FirmwareCalibrationData m_FineOffsetCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 11 * TestDateDifference));
            private FirmwareCalibrationData m_FineOffsetFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 13 * TestDateDifference));
            private FirmwareCalibrationData m_FineOffsetPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 12 * TestDateDifference));
            private readonly FirmwareCalibrationData m_FineSlopeCurrent = new FirmwareCalibrationData(1, (uint)(TestDate - 14 * TestDateDifference));
            private FirmwareCalibrationData m_FineSlopeFactory = new FirmwareCalibrationData(1, (uint)(TestDate - 16 * TestDateDifference));
            private FirmwareCalibrationData m_FineSlopePrevious = new FirmwareCalibrationData(1, (uint)(TestDate - 15 * TestDateDifference));
            private readonly FirmwareCalibrationData m_MidOffsetCurrent = new FirmwareCalibrationData(0, (uint)(TestDate - 17 * TestDateDifference));
            private FirmwareCalibrationData m_MidOffsetFactory = new FirmwareCalibrationData(0, (uint)(TestDate - 19 * TestDateDifference));
            private FirmwareCalibrationData m_MidOffsetPrevious = new FirmwareCalibrationData(0, (uint)(TestDate - 18 * TestDateDifference));
            private readonly FirmwareCalibrationData m_MidSlopeCurrent = new FirmwareCalibrationData(1, (uint)(TestDate - 20 * TestDateDifference));
            private FirmwareCalibrationData m_MidSlopeFactory = new FirmwareCalibrationData(1, (uint)(TestDate - 22 * TestDateDifference));
            private FirmwareCalibrationData m_MidSlopePrevious = new FirmwareCalibrationData(1, (uint)(TestDate - 21 * TestDateDifference));
            /// <summary>
            /// Scratch record shared by every current-value setter. Each setter overwrites it and
            /// reads only its Value immediately afterwards.
            /// </summary>
            private FirmwareCalibrationData m_TempData;

            /// <summary>
            /// Set by the outer constructor before any handler can run.
            /// </summary>
            internal IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CommandsData { get; set; }

            /// <summary>
            /// Simulates the offset command and ignores the request bytes. For fine, mid and
            /// coarse, in that order, it calls the offset helper with the current value plus one,
            /// so a current offset of 0 is passed as 1. All packets share one list, which is
            /// flattened into a single byte array.
            /// </summary>
            public byte[] CellOffset(byte[] data) {
                var packets = new List<byte[]>();

                GetOffsetSimulationData(packets, CommandsData, CalibrationId.Fine, m_FineOffsetCurrent.Value + 1,
                    new[] { m_FineOffsetCurrent, m_FineOffsetPrevious, m_FineOffsetFactory }); //Add 1 to data changed
                GetOffsetSimulationData(packets, CommandsData, CalibrationId.Mid, m_MidOffsetCurrent.Value + 1,
                    new[] { m_MidOffsetCurrent, m_MidOffsetPrevious, m_MidOffsetFactory });
                GetOffsetSimulationData(packets, CommandsData, CalibrationId.Coarse, m_CoarseOffsetCurrent.Value + 1,
                    new[] { m_CoarseOffsetCurrent, m_CoarseOffsetPrevious, m_CoarseOffsetFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            /// <summary>
            /// Simulates the slope command the same way for fine, mid and coarse. Their current
            /// records start at 1, so the first call passes 2. The cell constant group is added
            /// after the three slope groups.
            /// </summary>
            public byte[] CellSlope(byte[] data) {
                var packets = new List<byte[]>();

                GetSlopeSimulationData(packets, CommandsData, CalibrationId.Fine, m_FineSlopeCurrent.Value + 1,
                    new[] { m_FineSlopeCurrent, m_FineSlopePrevious, m_FineSlopeFactory }); //Add 1 to data changed
                GetSlopeSimulationData(packets, CommandsData, CalibrationId.Mid, m_MidSlopeCurrent.Value + 1,
                    new[] { m_MidSlopeCurrent, m_MidSlopePrevious, m_MidSlopeFactory });
                GetSlopeSimulationData(packets, CommandsData, CalibrationId.Coarse, m_CoarseSlopeCurrent.Value + 1,
                    new[] { m_CoarseSlopeCurrent, m_CoarseSlopePrevious, m_CoarseSlopeFactory });
                // The cell constant goes through the generic GetSimulationData, not the slope
                // helper. With a starting value of 0 it is passed 1.
                GetSimulationData(packets, CommandsData, CalibrationId.CellConstant, m_ConstantCurrent.Value + 1,
                    new[] { m_ConstantCurrent, m_ConstantPrevious, m_ConstantFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            /// <summary>
            /// Replies from the fine offset current record. Every other Get handler below follows
            /// this pattern with its own record.
            /// </summary>
            public byte[] GetFineOffsetCurrent(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_FineOffsetCurrent);

            /// <summary>
            /// Current records are readonly fields, so the language forbids passing them by ref
            /// outside a constructor. The decoded request therefore lands in m_TempData, and only
            /// its Value reaches the helper, together with the fine offset group.
            /// </summary>
            public byte[] SetFineOffsetCurrent(byte[] data) {
                // DefaultSetResponse's return value is discarded here. The reply is the packet
                // list built below.
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var packets = new List<byte[]>();

                // The records go in current, previous, factory order, the same order used by
                // CellOffset.
                GetOffsetSimulationData(packets, CommandsData, CalibrationId.Fine, m_TempData.Value,
                    new[] { m_FineOffsetCurrent, m_FineOffsetPrevious, m_FineOffsetFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            public byte[] GetFineOffsetPrevious(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_FineOffsetPrevious);

            /// <summary>
            /// Decodes directly into the previous record, and the reply is whatever
            /// DefaultSetResponse returns. Every previous and factory setter works this way.
            /// </summary>
            public byte[] SetFineOffsetPrevious(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetPrevious);

            public byte[] GetFineOffsetFactory(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_FineOffsetFactory);

            public byte[] SetFineOffsetFactory(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetFactory);

            public byte[] GetFineSlopeCurrent(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_FineSlopeCurrent);

            /// <summary>
            /// Same flow as SetFineOffsetCurrent, but through the slope helper with the fine slope
            /// group.
            /// </summary>
            public byte[] SetFineSlopeCurrent(byte[] data) {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var packets = new List<byte[]>();

                GetSlopeSimulationData(packets, CommandsData, CalibrationId.Fine, m_TempData.Value,
                    new[] { m_FineSlopeCurrent, m_FineSlopePrevious, m_FineSlopeFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            public byte[] GetFineSlopePrevious(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_FineSlopePrevious);

            public byte[] SetFineSlopePrevious(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopePrevious);

            public byte[] GetFineSlopeFactory(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_FineSlopeFactory);

            public byte[] SetFineSlopeFactory(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopeFactory);


            public byte[] GetMidOffsetCurrent(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_MidOffsetCurrent);

            /// <summary>
            /// Mid offset counterpart of SetFineOffsetCurrent. It shares m_TempData with every
            /// other current setter.
            /// </summary>
            public byte[] SetMidOffsetCurrent(byte[] data) {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var packets = new List<byte[]>();

                GetOffsetSimulationData(packets, CommandsData, CalibrationId.Mid, m_TempData.Value,
                    new[] { m_MidOffsetCurrent, m_MidOffsetPrevious, m_MidOffsetFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            public byte[] GetMidOffsetPrevious(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_MidOffsetPrevious);

            public byte[] SetMidOffsetPrevious(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_MidOffsetPrevious);

            public byte[] GetMidOffsetFactory(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_MidOffsetFactory);

            public byte[] SetMidOffsetFactory(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_MidOffsetFactory);

            public byte[] GetMidSlopeCurrent(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_MidSlopeCurrent);

            /// <summary>
            /// Mid slope counterpart, using the slope helper.
            /// </summary>
            public byte[] SetMidSlopeCurrent(byte[] data) {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var packets = new List<byte[]>();

                GetSlopeSimulationData(packets, CommandsData, CalibrationId.Mid, m_TempData.Value,
                    new[] { m_MidSlopeCurrent, m_MidSlopePrevious, m_MidSlopeFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            public byte[] GetMidSlopePrevious(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_MidSlopePrevious);

            public byte[] SetMidSlopePrevious(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_MidSlopePrevious);

            public byte[] GetMidSlopeFactory(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_MidSlopeFactory);

            public byte[] SetMidSlopeFactory(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_MidSlopeFactory);


            public byte[] GetCoarseOffsetCurrent(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetCurrent);

            /// <summary>
            /// Coarse offset counterpart, with the coarse records in current, previous, factory
            /// order.
            /// </summary>
            public byte[] SetCoarseOffsetCurrent(byte[] data) {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var packets = new List<byte[]>();

                GetOffsetSimulationData(packets, CommandsData, CalibrationId.Coarse, m_TempData.Value,
                    new[] { m_CoarseOffsetCurrent, m_CoarseOffsetPrevious, m_CoarseOffsetFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            public byte[] GetCoarseOffsetPrevious(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetPrevious);

            public byte[] SetCoarseOffsetPrevious(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetPrevious);

            public byte[] GetCoarseOffsetFactory(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetFactory);

            public byte[] SetCoarseOffsetFactory(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetFactory);


            public byte[] GetCoarseSlopeCurrent(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeCurrent);

            /// <summary>
            /// Coarse slope counterpart of SetFineSlopeCurrent.
            /// </summary>
            public byte[] SetCoarseSlopeCurrent(byte[] data) {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var packets = new List<byte[]>();

                GetSlopeSimulationData(packets, CommandsData, CalibrationId.Coarse, m_TempData.Value,
                    new[] { m_CoarseSlopeCurrent, m_CoarseSlopePrevious, m_CoarseSlopeFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            public byte[] GetCoarseSlopePrevious(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopePrevious);

            public byte[] SetCoarseSlopePrevious(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopePrevious);

            public byte[] GetCoarseSlopeFactory(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeFactory);

            public byte[] SetCoarseSlopeFactory(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopeFactory);


            public byte[] GetConstantCurrent(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_ConstantCurrent);

            /// <summary>
            /// Same flow for the cell constant, using the generic helper as CellSlope does.
            /// </summary>
            public byte[] SetConstantCurrent(byte[] data) {
                CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
                var packets = new List<byte[]>();

                // The group array order matches the order of the parameter sets in
                // CreateCellConstantProperties.
                GetSimulationData(packets, CommandsData, CalibrationId.CellConstant, m_TempData.Value,
                    new[] { m_ConstantCurrent, m_ConstantPrevious, m_ConstantFactory });

                return CommunicationHelper.PacketListToBytesArray(packets);
            }

            public byte[] GetConstantPrevious(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_ConstantPrevious);

            public byte[] SetConstantPrevious(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_ConstantPrevious);

            public byte[] GetConstantFactory(byte[] data) => CommunicationHelper.DefaultGetResponse(data, m_ConstantFactory);

            /// <summary>
            /// Last factory setter. Like the others, it overwrites the record in place by ref.
            /// </summary>
            public byte[] SetConstantFactory(byte[] data) => CommunicationHelper.DefaultSetResponse(data, ref m_ConstantFactory);
        }
    }
}
