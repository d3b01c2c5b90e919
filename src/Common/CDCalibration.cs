/*
 * Builds the offset and slope calibration entries for a cell and backs them with an in-memory
 * emulator of the firmware's responses. The constructor hands the firmware command table and a
 * lock time to the base class, then calls the two builders in turn. Each builder runs only if its
 * command id is in that table; it then makes one command and one shared numeric type, and stores
 * fine, mid and coarse property arrays in the base calibration dictionary. The emulator keeps one
 * current, previous and factory record for each level, and its get and set delegates read and
 * replace those records, so changes last for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Only the base class's CommandsData, CalibrationsDictionary and DDK members are used here;
    /// this class adds the cell-specific ids, ranges, defaults and emulator delegates.
    /// </summary>
    public class CDCalibration : CalibrationBase
    {
        #region Constructors

        /// <summary>
        /// Static fields such as s_LockDuration are set before any instance is built, so the base
        /// constructor gets a valid lock time. C# runs instance field initializers before the base
        /// constructor, so m_Emulator already exists when the builders below pass its methods as
        /// delegates.
        /// </summary>
        public CDCalibration(IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner, IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData)
            : base(ddk, communicationProvider, owner, commandsData, s_LockDuration)
        {
            // Offset is built before slope, but each builder writes its own dictionary key and
            // reads only base state. Swapping the two calls changes only the order of the trace
            // output below.
            CreateCellOffset();
            CreateCellSlope();

            // Lists every id that ends up registered. If neither cell command is in commandsData,
            // this lists only entries the base class added, which may be none.
            foreach (var kvp in CalibrationsDictionary)
            {
                // The cast to int prints the enum's numeric value rather than its name, so the
                // trace can be matched to raw command ids.
                Trace.WriteLine(string.Format("CD CalibrationId: {0}", (int)kvp.Key));
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Adds nothing, and returns early, when the firmware table has no cell offset command, so
        /// devices without that command get no offset symbols.
        /// </summary>
        private void CreateCellOffset()
        {
            // The id is derived from the Cell member; it is the id both checked in CommandsData
            // and passed to CreateCommand, so the two stay in step.
            var calibrationId = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.Cell);
            if (!CommandsData.ContainsKey(calibrationId))
                return;

            // m_Emulator.CellOffset is passed as a method-group delegate. It answers the command
            // with CommunicationHelper.DefaultCommandResponse for whatever bytes are sent.
            var command = CreateCommand(s_OffsetCommand, WellnessHelpId.CellOffset, calibrationId, AuditLevel.Level32732, m_Emulator.CellOffset);

            // The entry is keyed by the fine level's current-history offset id, even though the
            // list below holds all three levels. Any lookup for the cell offset group has to use
            // this same key.
            var fineHistoryId = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Fine, CalibrationHistory.Current);
            // One ITypeDouble is shared by all three levels, so fine, mid and coarse offsets share
            // the same bounds and digit count. Changing s_OffsetMin, s_OffsetMax or s_OffsetDigits
            // affects all three at once.
            var typeDouble = DDK.CreateDouble(s_OffsetMin, s_OffsetMax, s_OffsetDigits);
            // The indexer assignment replaces any entry already stored under this key instead of
            // throwing as Add would. The list order is fine, mid, coarse, and code that reads the
            // list by position depends on that order.
            CalibrationsDictionary[fineHistoryId] = new CalibrationSymbols(command, new List<CalibrationProperties[]>
            {
                CreateFineOffsetProperties(typeDouble),
                CreateMidOffsetProperties(typeDouble),
                CreateCoarseOffsetProperties(typeDouble)
            });
        }

        /// <summary>
        /// Works like CreateCellOffset, but with the slope command id, the slope range and the
        /// slope emulator delegates. It also returns early when the firmware table lacks the cell
        /// slope command.
        /// </summary>
        private void CreateCellSlope()
        {
            var calibrationId = CalibrationIdHelper.GetSlopeCommandId(CalibrationId.Cell);
            if (!CommandsData.ContainsKey(calibrationId))
                return;

            var command = CreateCommand(s_SlopeCommand, WellnessHelpId.CellSlope, calibrationId, AuditLevel.Level32732, m_Emulator.CellSlope);

            // The slope history id differs from the offset one built from the same Fine and
            // Current arguments, so both groups can sit in CalibrationsDictionary without
            // clashing.
            var fineHistoryId = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Fine, CalibrationHistory.Current);
            // Slopes use their own range of 0.0 to 1.0 with 10 digits, shared across the three
            // slope levels.
            var typeDouble = DDK.CreateDouble(s_SlopeMin, s_SlopeMax, s_SlopeDigits);
            CalibrationsDictionary[fineHistoryId] = new CalibrationSymbols(command, new List<CalibrationProperties[]>
            {
                CreateFineSlopeProperties(typeDouble),
                CreateMidSlopeProperties(typeDouble),
                CreateCoarseSlopeProperties(typeDouble)
            });
        }

        /// <summary>
        /// Each level's builder passes three parameter sets in the fixed order current, previous,
        /// factory. Each set pairs an emulator getter and setter with help ids for the value and
        /// its date.
        /// </summary>
        private CalibrationProperties[] CreateFineOffsetProperties(ITypeDouble typeDouble)
        {
            // The name combines the level id with OffsetSuffix. The history id uses the same
            // level, so the symbol name and the stored data refer to the same level.
            // s_OffsetDefault is handed to CreateProperties as the starting value.
            return CreateProperties(CalibrationId.Fine + OffsetSuffix, typeDouble, CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Fine, CalibrationHistory.Current), AuditLevel.Level32732, false,
                s_OffsetDefault,
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent, WellnessHelpId.FineOffsetCurrentVal, WellnessHelpId.FineOffsetCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious, WellnessHelpId.FineOffsetPreviousVal, WellnessHelpId.FineOffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory, WellnessHelpId.FineOffsetFactoryVal, WellnessHelpId.FineOffsetFactoryDate));
        }

        /// <summary>
        /// Same pattern as the fine offset builder, with the slope suffix, slope history id, slope
        /// default, and fine-slope getters and setters.
        /// </summary>
        private CalibrationProperties[] CreateFineSlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Fine + SlopeSuffix, typeDouble, CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Fine, CalibrationHistory.Current), AuditLevel.Level32732, false,
                s_SlopeDefault,
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent, WellnessHelpId.FineSlopeCurrentVal, WellnessHelpId.FineSlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious, WellnessHelpId.FineSlopePreviousVal, WellnessHelpId.FineSlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory, WellnessHelpId.FineSlopeFactoryVal, WellnessHelpId.FineSlopeFactoryDate));
        }

        /// <summary>
        /// Mid-level offset properties, wired to the m_MidOffset* records through their getter and
        /// setter pairs.
        /// </summary>
        private CalibrationProperties[] CreateMidOffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Mid + OffsetSuffix, typeDouble, CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Mid, CalibrationHistory.Current), AuditLevel.Level32732, false,
                s_OffsetDefault,
                new CalibrationPropertiesParams(m_Emulator.GetMidOffsetCurrent, m_Emulator.SetMidOffsetCurrent, WellnessHelpId.MidOffsetCurrentVal, WellnessHelpId.MidOffsetCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetMidOffsetPrevious, m_Emulator.SetMidOffsetPrevious, WellnessHelpId.MidOffsetPreviousVal, WellnessHelpId.MidOffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetMidOffsetFactory, m_Emulator.SetMidOffsetFactory, WellnessHelpId.MidOffsetFactoryVal, WellnessHelpId.MidOffsetFactoryDate));
        }

        /// <summary>
        /// Mid-level slope properties, wired to the m_MidSlope* records.
        /// </summary>
        private CalibrationProperties[] CreateMidSlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Mid + SlopeSuffix, typeDouble, CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Mid, CalibrationHistory.Current), AuditLevel.Level32732, false,
                s_SlopeDefault,
                new CalibrationPropertiesParams(m_Emulator.GetMidSlopeCurrent, m_Emulator.SetMidSlopeCurrent, WellnessHelpId.MidSlopeCurrentVal, WellnessHelpId.MidSlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetMidSlopePrevious, m_Emulator.SetMidSlopePrevious, WellnessHelpId.MidSlopePreviousVal, WellnessHelpId.MidSlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetMidSlopeFactory, m_Emulator.SetMidSlopeFactory, WellnessHelpId.MidSlopeFactoryVal, WellnessHelpId.MidSlopeFactoryDate));
        }

        /// <summary>
        /// Coarse-level offset properties, wired to the m_CoarseOffset* records.
        /// </summary>
        private CalibrationProperties[] CreateCoarseOffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Coarse + OffsetSuffix, typeDouble, CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Coarse, CalibrationHistory.Current), AuditLevel.Level32732, false,
                s_OffsetDefault,
                new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetCurrent, m_Emulator.SetCoarseOffsetCurrent, WellnessHelpId.CoarseOffsetCurrentVal, WellnessHelpId.CoarseOffsetCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetPrevious, m_Emulator.SetCoarseOffsetPrevious, WellnessHelpId.CoarseOffsetPreviousVal, WellnessHelpId.CoarseOffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetFactory, m_Emulator.SetCoarseOffsetFactory, WellnessHelpId.CoarseOffsetFactoryVal, WellnessHelpId.CoarseOffsetFactoryDate));
        }

        /// <summary>
        /// Coarse-level slope properties, wired to the m_CoarseSlope* records. A new level would
        /// need a builder like this, emulator fields and accessors, and an entry in the matching
        /// list in CreateCellSlope.
        /// </summary>
        private CalibrationProperties[] CreateCoarseSlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Coarse + SlopeSuffix, typeDouble, CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Coarse, CalibrationHistory.Current), AuditLevel.Level32732, false,
                s_SlopeDefault,
                new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeCurrent, m_Emulator.SetCoarseSlopeCurrent, WellnessHelpId.CoarseSlopeCurrentVal, WellnessHelpId.CoarseSlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopePrevious, m_Emulator.SetCoarseSlopePrevious, WellnessHelpId.CoarseSlopePreviousVal, WellnessHelpId.CoarseSlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeFactory, m_Emulator.SetCoarseSlopeFactory, WellnessHelpId.CoarseSlopeFactoryVal, WellnessHelpId.CoarseSlopeFactoryDate));
        }
        #endregion

        #region Fields

        /// <summary>
        /// Three seconds, passed once to the base constructor.
        /// </summary>
        private static readonly TimeSpan s_LockDuration = new TimeSpan(0, 0, 3);
        /// <summary>
        /// Command names given to CreateCommand for the offset and slope commands.
        /// </summary>
        private static readonly String s_OffsetCommand = "CellOffset";
        private static readonly String s_SlopeCommand = "CellSlope";
        /// <summary>
        /// The offset range is symmetric around zero, with the same magnitude on both sides.
        /// </summary>
        private static readonly Double s_OffsetMin = -0x01000000;
        private static readonly Double s_OffsetMax = 0x01000000;
        /// <summary>
        /// The offset default equals s_OffsetMax, so it lies inside the range given to
        /// CreateDouble.
        /// </summary>
        private static readonly Double s_OffsetDefault = 0x01000000;
        /// <summary>
        /// Digit counts are passed straight to DDK.CreateDouble along with the matching min and
        /// max.
        /// </summary>
        private static readonly Int32 s_OffsetDigits = 6;
        /// <summary>
        /// The slope range runs from 0.0 to 1.0, and s_SlopeDefault below equals the lower bound.
        /// </summary>
        private static readonly Double s_SlopeMin = 0.0;
        private static readonly Double s_SlopeMax = 1.0;
        private static readonly Double s_SlopeDefault = 0.0;
        private static readonly Int32 s_SlopeDigits = 10;

        #endregion

        #region Emulator

        /// <summary>
        /// Holds one FirmwareCalibrationData per combination of level, kind and history. Each pair
        /// of public methods is the getter and setter handed to CalibrationPropertiesParams, and
        /// all take and return raw byte arrays as the firmware would.
        /// </summary>
        private class CDCalibrationEmulator
        {
            /// <summary>
            /// The command handlers keep no state; each just echoes a default response built from
            /// the incoming bytes.
            /// </summary>
            public Byte[] CellOffset(Byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public Byte[] CellSlope(Byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public Byte[] CellConstant(Byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            /// <summary>
            /// The getters pass the stored record to CommunicationHelper.DefaultGetResponse, so the
            /// reply reflects the latest value written by the matching setter on this instance.
            /// </summary>
            public Byte[] GetFineOffsetCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetCurrent);
            }

            /// <summary>
            /// The setters pass the field by ref, so CommunicationHelper.DefaultSetResponse can
            /// replace the stored record itself. Passing it by value would lose the write, and a
            /// later get would return the old value.
            /// </summary>
            public Byte[] SetFineOffsetCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetCurrent);
            }

            public Byte[] GetFineOffsetPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetPrevious);
            }

            public Byte[] SetFineOffsetPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetPrevious);
            }

            public Byte[] GetFineOffsetFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetFactory);
            }

            public Byte[] SetFineOffsetFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetFactory);
            }

            public Byte[] GetFineSlopeCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopeCurrent);
            }

            public Byte[] SetFineSlopeCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopeCurrent);
            }

            public Byte[] GetFineSlopePrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopePrevious);
            }

            public Byte[] SetFineSlopePrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopePrevious);
            }

            public Byte[] GetFineSlopeFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopeFactory);
            }

            public Byte[] SetFineSlopeFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopeFactory);
            }

            public Byte[] GetMidOffsetCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidOffsetCurrent);
            }

            public Byte[] SetMidOffsetCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidOffsetCurrent);
            }

            public Byte[] GetMidOffsetPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidOffsetPrevious);
            }

            public Byte[] SetMidOffsetPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidOffsetPrevious);
            }

            public Byte[] GetMidOffsetFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidOffsetFactory);
            }

            public Byte[] SetMidOffsetFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidOffsetFactory);
            }

            public Byte[] GetMidSlopeCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidSlopeCurrent);
            }

            public Byte[] SetMidSlopeCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidSlopeCurrent);
            }

            public Byte[] GetMidSlopePrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidSlopePrevious);
            }

            public Byte[] SetMidSlopePrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidSlopePrevious);
            }

            public Byte[] GetMidSlopeFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_MidSlopeFactory);
            }

            public Byte[] SetMidSlopeFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_MidSlopeFactory);
            }

            public Byte[] GetCoarseOffsetCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetCurrent);
            }

            public Byte[] SetCoarseOffsetCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetCurrent);
            }

            public Byte[] GetCoarseOffsetPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetPrevious);
            }

            public Byte[] SetCoarseOffsetPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetPrevious);
            }

            public Byte[] GetCoarseOffsetFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetFactory);
            }

            public Byte[] SetCoarseOffsetFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetFactory);
            }

            public Byte[] GetCoarseSlopeCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeCurrent);
            }

            public Byte[] SetCoarseSlopeCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopeCurrent);
            }

            public Byte[] GetCoarseSlopePrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopePrevious);
            }

            public Byte[] SetCoarseSlopePrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopePrevious);
            }

            public Byte[] GetCoarseSlopeFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeFactory);
            }

            public Byte[] SetCoarseSlopeFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopeFactory);
            }

            public Byte[] GetConstantCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ConstantCurrent);
            }

            public Byte[] SetConstantCurrent(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ConstantCurrent);
            }

            public Byte[] GetConstantPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ConstantPrevious);
            }

            public Byte[] SetConstantPrevious(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ConstantPrevious);
            }

            public Byte[] GetConstantFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_ConstantFactory);
            }

            public Byte[] SetConstantFactory(Byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_ConstantFactory);
            }

            /// <summary>
            /// Each record is built from a number parsed with the invariant culture, so parsing
            /// does not depend on the machine's regional settings. Each date is TestDate minus a
            /// multiple of TestDateDifference. Within each group the multipliers run current k,
            /// previous k+1, factory k+2; for example, the fine offset group uses 11, 12 and 13.
            /// That gives every record a distinct date.
            /// </summary>
            private FirmwareCalibrationData m_ConstantCurrent = new FirmwareCalibrationData(System.Single.Parse("11", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 2 * TestDateDifference));
            private FirmwareCalibrationData m_ConstantFactory = new FirmwareCalibrationData(System.Single.Parse("22", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 4 * TestDateDifference));
            private FirmwareCalibrationData m_ConstantPrevious = new FirmwareCalibrationData(System.Single.Parse("33", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 3 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseOffsetCurrent = new FirmwareCalibrationData(System.Single.Parse("44", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 5 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseOffsetFactory = new FirmwareCalibrationData(System.Single.Parse("55", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 7 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseOffsetPrevious = new FirmwareCalibrationData(System.Single.Parse("66", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 6 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseSlopeCurrent = new FirmwareCalibrationData(System.Single.Parse("77", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 8 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseSlopeFactory = new FirmwareCalibrationData(System.Single.Parse("88", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 10 * TestDateDifference));
            private FirmwareCalibrationData m_CoarseSlopePrevious = new FirmwareCalibrationData(System.Single.Parse("99", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 9 * TestDateDifference));
            /// <summary>
            /// The fine offset fields are the records read and written by the fine offset getters
            /// and setters that CreateFineOffsetProperties registers.
            /// </summary>
            private FirmwareCalibrationData m_FineOffsetCurrent = new FirmwareCalibrationData(System.Single.Parse("111", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 11 * TestDateDifference));
            private FirmwareCalibrationData m_FineOffsetFactory = new FirmwareCalibrationData(System.Single.Parse("222", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 13 * TestDateDifference));
            private FirmwareCalibrationData m_FineOffsetPrevious = new FirmwareCalibrationData(System.Single.Parse("333", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 12 * TestDateDifference));
            private FirmwareCalibrationData m_FineSlopeCurrent = new FirmwareCalibrationData(System.Single.Parse("444", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 14 * TestDateDifference));
            private FirmwareCalibrationData m_FineSlopeFactory = new FirmwareCalibrationData(System.Single.Parse("555", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 16 * TestDateDifference));
            private FirmwareCalibrationData m_FineSlopePrevious = new FirmwareCalibrationData(System.Single.Parse("666", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 15 * TestDateDifference));
            private FirmwareCalibrationData m_MidOffsetCurrent = new FirmwareCalibrationData(System.Single.Parse("777", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 17 * TestDateDifference));
            private FirmwareCalibrationData m_MidOffsetFactory = new FirmwareCalibrationData(System.Single.Parse("888", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 19 * TestDateDifference));
            private FirmwareCalibrationData m_MidOffsetPrevious = new FirmwareCalibrationData(System.Single.Parse("999", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 18 * TestDateDifference));
            /// <summary>
            /// The mid slope fields take multipliers 20, 21 and 22 for current, previous and
            /// factory, continuing the same pattern as the groups above.
            /// </summary>
            private FirmwareCalibrationData m_MidSlopeCurrent = new FirmwareCalibrationData(System.Single.Parse("1111", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 20 * TestDateDifference));
            private FirmwareCalibrationData m_MidSlopeFactory = new FirmwareCalibrationData(System.Single.Parse("2222", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 22 * TestDateDifference));
            private FirmwareCalibrationData m_MidSlopePrevious = new FirmwareCalibrationData(System.Single.Parse("3333", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), (uint)(TestDate - 21 * TestDateDifference));
        }

        #endregion

        /// <summary>
        /// One emulator per calibration instance, so the calibration records are never shared
        /// between two CDCalibration objects.
        /// </summary>
        private readonly CDCalibrationEmulator m_Emulator = new CDCalibrationEmulator();
    }
}
