/*
 * Builds the calibration symbols for a detector's pH and pH-electronic channels on top of
 * CalibrationBase, creating symbols only for the command ids that appear in CommandsData. Each
 * offset or slope gets a calibration command and value/date properties for its history slots. That
 * pair is stored in CalibrationsDictionary under the id of its current slot. A separate
 * named-value property holds the device's pH calibration result, which is re-read from the
 * firmware after each completed calibration and after connecting. The pH slope command's preflight
 * reads that result to warn when the offset failed. A nested emulator supplies the responses wired
 * into every command, getter and setter, keeping one in-memory record per history slot.
 */
using System;
using System.Collections.Generic;
using CmHelpers;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Communication.Emulation;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public class EDCalibration : CalibrationBase
    {
        #region Fields

        private static readonly TimeSpan s_LockDuration = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Decimal digits for the value properties of both channels; the slope command parameters
        /// are created with 2 digits instead.
        /// </summary>
        private static readonly int s_OffsetDigits = 6;

        private static readonly int s_SlopeDigits = 6;

        /// <summary>
        /// Range handed to DDK.CreateDouble for the pH offset value property, which is the only
        /// offset that also gets a unit attached.
        /// </summary>
        private static readonly double s_pHOffsetMin = -60.3;

        private static readonly double s_pHOffsetMax = 60.3;

        /// <summary>
        /// Range of the pH slope value property; its default below is passed to CreateProperties,
        /// while both offsets pass 0 as their default.
        /// </summary>
        private static readonly double s_pHSlopeMin = 0;

        private static readonly double s_pHSlopeMax = 84.27;

        internal static readonly double s_pHSlopeDefault = 59.17;

        private static readonly string s_phSlopeUnit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pH) + "/pH";

        /// <summary>
        /// Range and default of the single numeric parameter taken by both slope commands, pH and
        /// pH-electronic, created with 2 decimals, for example 10.0 when the default is used.
        /// </summary>
        private static readonly double s_pHSlopeParamMin = 0;

        private static readonly double s_pHSlopeParamMax = 14.0;

        internal static readonly double s_pHSlopeParamDefault = 10.0;

        /// <summary>
        /// Range for the pH-electronic offset property, which carries no unit, unlike the pH
        /// offset.
        /// </summary>
        private static readonly double s_pHElectronicOffsetMin = -16777216;

        private static readonly double s_pHElectronicOffsetMax = 16777216;

        /// <summary>
        /// Unitless range 0.5 to 2.0 for the pH-electronic slope value, with 1.0 passed as its
        /// default.
        /// </summary>
        private static readonly double s_pHElectronicSlopeMin = 0.5;

        private static readonly double s_pHElectronicSlopeMax = 2.0;

        internal static readonly double s_pHElectronicSlopeDefault = 1.0;  

        /// <summary>
        /// Symbol name of the result property created in CreatePHCalibrationResultSymbol.
        /// </summary>
        private static readonly string s_pHCalibrationResult = "pHCalibrationResult";

        /// <summary>
        /// Values the result property can hold. pHOffsetFailed and pHSlopFailed compare the
        /// property's Value directly with these integers. Pass (0) is also what
        /// UpdatepHCalibrationResult writes if its read callback never assigns.
        /// </summary>
        private enum pHCalibrationResult
        {
            Pass = 0,
            OffsetFailed = 1,
            SlopeFailed = 2
        };

        /// <summary>
        /// Field initializers run before the base constructor, so the emulator already exists when
        /// the constructor body calls CreateSymbols and wires its methods into commands.
        /// </summary>
        private EDCalibrationEmulator m_Emulator = new EDCalibrationEmulator();

        /// <summary>
        /// Set only in CreatePHSlope when the pH slope command id is present; otherwise it stays
        /// null.
        /// </summary>
        private ICommand pHSlopeCommand { get; set; }
        #endregion

        #region Constructor
        public EDCalibration(IDDK ddk,
            ICommunicationProvider communicationProvider,
            IDevice owner,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData)
            : base(ddk, communicationProvider, owner, commandsData, s_LockDuration)
        {
            // Runs only after the base constructor has received the same arguments and the lock
            // duration.
            this.CreateSymbols();
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Each Create method checks its own command id in CommandsData and does nothing if that id
        /// is absent, so a device can expose any subset. Creating the result property last is
        /// harmless, because the slope preflight reads it only when the command runs.
        /// </summary>
        protected void CreateSymbols()
        {
            this.CreatePHElectronicOffset();
            this.CreatePHElectronicSlope();
            this.CreatePHOffset();
            this.CreatePHSlope();
            this.CreatePHCalibrationResultSymbol();
        }
        #endregion

        #region Private Methods
        private void CreatePHElectronicOffset()
        {
            // When this id is absent, the device gets no pH-electronic offset command, properties
            // or dictionary entry.
            CalibrationId id = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.pHElectronic);
            if (this.CommandsData.ContainsKey(id))
            {
                string commandName = CalibrationId.pHElectronic + CalibrationBase.OffsetSuffix;
                CalibrationCommand command = this.CreateCommand(commandName, WellnessHelpId.pHElectronicOffset, id, AuditLevel.Audit, m_Emulator.pHElectronicOffset);
                CalibrationId historyID = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.pHElectronic, CalibrationHistory.Current);
                // Three history slots (current, previous and factory), each with an emulator
                // getter/setter and help ids for value and date; 0 is the default value.
                CalibrationProperties[] properties = this.CreateProperties(commandName,
                    this.DDK.CreateDouble(s_pHElectronicOffsetMin, s_pHElectronicOffsetMax, s_OffsetDigits),
                    historyID, AuditLevel.Audit, false,
                    0,
                    new CalibrationPropertiesParams(m_Emulator.GetpHElectronicOffsetCurrent, m_Emulator.SetpHElectronicOffsetCurrent, WellnessHelpId.pHElectronicOffsetCurrentVal,
                        WellnessHelpId.pHElectronicOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetpHElectronicOffsetPrevious, m_Emulator.SetpHElectronicOffsetPrevious, WellnessHelpId.pHElectronicOffsetPreviousVal,
                        WellnessHelpId.pHElectronicOffsetPreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetpHElectronicOffsetFactory, m_Emulator.SetpHElectronicOffsetFactory, WellnessHelpId.pHElectronicOffsetFactoryVal,
                        WellnessHelpId.pHElectronicOffsetFactoryDate));
                // Keyed by the current-slot history id, not by the command id checked above.
                this.CalibrationsDictionary[historyID] = new CalibrationSymbols(command, new List<CalibrationProperties[]>() { properties });
            }
        }

        private void CreatePHElectronicSlope()
        {
            CalibrationId id = CalibrationIdHelper.GetSlopeCommandId(CalibrationId.pHElectronic);
            if (this.CommandsData.ContainsKey(id))
            {
                string commandName = CalibrationId.pHElectronic + CalibrationBase.SlopeSuffix;
                // Slope commands take one numeric parameter (0 to 14, 2 decimals, default 10.0),
                // whereas offset commands take none.
                CalibrationCommand command = this.CreateCommand(commandName, WellnessHelpId.pHElectronicSlope, id, AuditLevel.Audit, m_Emulator.pHElectronicSlope,
                    new CalibrationCommandParameterInfo(commandName + CalibrationBase.s_Parameter, WellnessHelpId.pHElectronicSlopeParam, this.DDK.CreateDouble(s_pHSlopeParamMin, s_pHSlopeParamMax, 2), s_pHSlopeParamDefault));
                CalibrationId historyID = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.pHElectronic, CalibrationHistory.Current);
                // Same three history slots as the electronic offset, but with default 1.0 inside
                // the 0.5 to 2.0 range.
                CalibrationProperties[] properties = this.CreateProperties(commandName,
                    this.DDK.CreateDouble(s_pHElectronicSlopeMin, s_pHElectronicSlopeMax, s_SlopeDigits), 
                    historyID, AuditLevel.Audit, false, s_pHElectronicSlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetpHElectronicSlopeCurrent, m_Emulator.SetpHElectronicSlopeCurrent, WellnessHelpId.pHElectronicSlopeCurrentVal,
                        WellnessHelpId.pHElectronicSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetpHElectronicSlopePrevious, m_Emulator.SetpHElectronicSlopePrevious, WellnessHelpId.pHElectronicSlopePreviousVal,
                        WellnessHelpId.pHElectronicSlopePreviousDate),
                    new CalibrationPropertiesParams(m_Emulator.GetpHElectronicSlopeFactory, m_Emulator.SetpHElectronicSlopeFactory, WellnessHelpId.pHElectronicSlopeFactoryVal,
                        WellnessHelpId.pHElectronicSlopeFactoryDate));
                this.CalibrationsDictionary[historyID] = new CalibrationSymbols(command, new List<CalibrationProperties[]>() { properties });
            }
        }

        private void CreatePHOffset()
        {
            CalibrationId id = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.pH);
            if (this.CommandsData.ContainsKey(id))
            {
                string commandName = CalibrationId.pH + CalibrationBase.OffsetSuffix;
                CalibrationCommand command = this.CreateCommand(commandName, WellnessHelpId.pHOffset, id, AuditLevel.Audit, m_Emulator.pHOffset);
                // Only the pH channel attaches units to its value types; the electronic channel
                // passes bare doubles.
                ITypeDouble pHOffsetUnits = this.DDK.CreateDouble(s_pHOffsetMin, s_pHOffsetMax, s_OffsetDigits);
                pHOffsetUnits.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pH);
                // Kept in a property because it keys the dictionary entry. Unlike the electronic
                // channel, this offset has only current and previous slots, with no factory slot.
                this.pHOffsetId = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.pH, CalibrationHistory.Current);
                CalibrationProperties[] properties = this.CreateProperties(commandName,
                    pHOffsetUnits,
                    pHOffsetId, AuditLevel.Audit, false,
                    0,
                    new CalibrationPropertiesParams(m_Emulator.GetpHOffsetCurrent, m_Emulator.SetpHOffsetCurrent, WellnessHelpId.pHOffsetCurrentVal,
                        WellnessHelpId.pHOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetpHOffsetPrevious, m_Emulator.SetpHOffsetPrevious, WellnessHelpId.pHOffsetPreviousVal,
                        WellnessHelpId.pHOffsetPreviousDate));
                this.CalibrationsDictionary[this.pHOffsetId] = new CalibrationSymbols(command, new List<CalibrationProperties[]>() { properties });
            }
        }

        private void CreatePHSlope()
        {
            CalibrationId id = CalibrationIdHelper.GetSlopeCommandId(CalibrationId.pH);
            if (this.CommandsData.ContainsKey(id))
            {
                string commandName = CalibrationId.pH + CalibrationBase.SlopeSuffix;
                CalibrationCommand command = this.CreateCommand(commandName, WellnessHelpId.pHSlope, id, AuditLevel.Audit, m_Emulator.pHSlope,
                    new CalibrationCommandParameterInfo(commandName + CalibrationBase.s_Parameter, WellnessHelpId.pHSlopeParam, this.DDK.CreateDouble(s_pHSlopeParamMin, s_pHSlopeParamMax, 2), s_pHSlopeParamDefault));
                this.pHSlopeCommand = command.Command;
                // The preflight handler is attached only here, so the offset-failed warning
                // concerns the pH slope command and not the electronic one.
                this.pHSlopeCommand.OnPreflightCommand += this.PreflightpHSlope;
                this.pHSlopeId = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.pH, CalibrationHistory.Current);
                ITypeDouble pHSlopeUnits = this.DDK.CreateDouble(s_pHSlopeMin, s_pHSlopeMax, s_SlopeDigits);
                pHSlopeUnits.Unit = s_phSlopeUnit;
                // Two slots, current and previous, with the unit string on the value type and
                // s_pHSlopeDefault as default.
                CalibrationProperties[] properties = this.CreateProperties(commandName,
                    pHSlopeUnits,
                    this.pHSlopeId, AuditLevel.Audit, false, s_pHSlopeDefault,
                    new CalibrationPropertiesParams(m_Emulator.GetpHSlopeCurrent, m_Emulator.SetpHSlopeCurrent, WellnessHelpId.pHSlopeCurrentVal,
                        WellnessHelpId.pHSlopeCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetpHSlopePrevious, m_Emulator.SetpHSlopePrevious, WellnessHelpId.pHSlopePreviousVal,
                        WellnessHelpId.pHSlopePreviousDate));
                this.CalibrationsDictionary[this.pHSlopeId] = new CalibrationSymbols(command, new List<CalibrationProperties[]>() { properties });
            }
        }

        private void CreatePHCalibrationResultSymbol()
        {
            // The id is stored even when the device lacks it; later code tests the property for
            // null rather than testing this id.
            this.phCalibrationResultId = CalibrationIdHelper.GetResultId(CalibrationId.pH);
            if (this.CommandsData.ContainsKey(this.phCalibrationResultId))
            {
                // Integer property built from the pHCalibrationResult enum type and registered on
                // the owning device under s_pHCalibrationResult.
                this.pHCalibrationResultProperty = DriverHelper.CreateNamedValueIntProperty(this.DDK, this.Device, s_pHCalibrationResult, HelpId.pHCalibrationResult, typeof(pHCalibrationResult));
                this.pHCalibrationResultProperty.AuditLevel = AuditLevel.Audit;
                // Starts as Pass until the first read after connecting or after a calibration.
                this.pHCalibrationResultProperty.Update((int)pHCalibrationResult.Pass);
                // Routes the result getter to the emulator, which answers with its short field.
                this.EmulatorHelper.Add(this.CommandsData[this.phCalibrationResultId].Getter, m_Emulator.GetpHCalibrationResult);
            }
        }

        /// <summary>
        /// Runs before the pH slope command executes. If the last read result is OffsetFailed, it
        /// writes a warning audit message; args is left unchanged.
        /// </summary>
        private void PreflightpHSlope(CommandEventArgs args)
        {
            if (this.pHOffsetFailed)
            {
                this.Device.AuditMessage(AuditLevel.Warning, Resources.pHSlopeIgnoredDueTopHOffsetFailed);
            }
        }

        protected override void CompleteCalibration()
        {
            // Base work runs first, then the result is re-read so pHOffsetFailed and pHSlopFailed
            // reflect the calibration just finished.
            base.CompleteCalibration();
            this.UpdatepHCalibrationResult();
        }

        public override void DoTasksAfterConnect()
        {
            base.DoTasksAfterConnect();
            // Refreshes the result once the base connect tasks are done, replacing the initial
            // Pass with the device's stored value.
            this.UpdatepHCalibrationResult();
        }

        private void UpdatepHCalibrationResult()
        {
            // Null when the device has no result command id. Returning here also stops the
            // CommandsData lookup below from running with a missing key.
            if (this.pHCalibrationResultProperty == null)
            {
                return;
            }
            short result = 0;
            // The getter's reply is converted to short inside the callback. If the callback never
            // assigns, result keeps 0 and Update records Pass.
            this.Communication.Execute(new Command(this.CommandsData[this.phCalibrationResultId].Getter, 2, x => result = DriverHelper.ConvertValue<short, short>(x)));
            this.pHCalibrationResultProperty.Update(result);
        }

        #endregion

        #region Public Properties
        public bool pHSlopFailed
        {
            get
            {
                // False when no result property exists; true only when the stored value is 2,
                // SlopeFailed.
                return this.pHCalibrationResultProperty != null && this.pHCalibrationResultProperty.Value == (int)pHCalibrationResult.SlopeFailed;
            }
        }

        public bool pHOffsetFailed
        {
            get
            {
                // Read by PreflightpHSlope. For example, after a read of 1, this returns true and
                // the slope command logs its warning.
                return this.pHCalibrationResultProperty != null && this.pHCalibrationResultProperty.Value == (int)pHCalibrationResult.OffsetFailed;
            }
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Stays null unless the device lists the result command id, and every reader checks for
        /// null first.
        /// </summary>
        private IIntProperty pHCalibrationResultProperty
        {
            get;
            set;
        }

        private CalibrationId pHOffsetId
        {
            get;
            set;
        }

        private CalibrationId pHSlopeId
        {
            get;
            set;
        }

        private CalibrationId phCalibrationResultId
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// In-memory responder. Command handlers return a default command response. Each Get/Set
        /// pair shares one field, and the setter takes it by ref, so a written value is what the
        /// next get returns.
        /// </summary>
        private class EDCalibrationEmulator
        {
            /// <summary>
            /// Dates step back from TestDate in multiples of TestDateDifference: current by 2,
            /// previous by 3 and factory by 4. With difference d, current is TestDate-2d and
            /// factory is the oldest at TestDate-4d.
            /// </summary>
            private FirmwareCalibrationData m_pHElectronicOffsetCurrent = new FirmwareCalibrationData(11.0f, (uint)(CalibrationBase.TestDate - 2 * CalibrationBase.TestDateDifference));
            private FirmwareCalibrationData m_pHElectronicOffsetFactory = new FirmwareCalibrationData(22.0f, (uint)(CalibrationBase.TestDate - 4 * CalibrationBase.TestDateDifference));
            private FirmwareCalibrationData m_pHElectronicOffsetPrevious = new FirmwareCalibrationData(33.0f, (uint)(CalibrationBase.TestDate - 3 * CalibrationBase.TestDateDifference));

            /// <summary>
            /// The electronic slope slots continue the stepping: current at 5, previous at 6 and
            /// factory at 7 multiples back.
            /// </summary>
            private FirmwareCalibrationData m_pHElectronicSlopeCurrent = new FirmwareCalibrationData(44.0f, (uint)(CalibrationBase.TestDate - 5 * CalibrationBase.TestDateDifference));
            private FirmwareCalibrationData m_pHElectronicSlopeFactory = new FirmwareCalibrationData(55.0f, (uint)(CalibrationBase.TestDate - 7 * CalibrationBase.TestDateDifference));
            private FirmwareCalibrationData m_pHElectronicSlopePrevious = new FirmwareCalibrationData(66.0f, (uint)(CalibrationBase.TestDate - 6 * CalibrationBase.TestDateDifference));


            /// <summary>
            /// The pH offset uses 8 and 9 multiples back, and the pH slope below uses 10 and 11, so
            /// every slot has a distinct date.
            /// </summary>
            private FirmwareCalibrationData m_pHOffsetCurrent = new FirmwareCalibrationData(77.0f, (uint)(CalibrationBase.TestDate - 8 * CalibrationBase.TestDateDifference));
            private FirmwareCalibrationData m_pHOffsetPrevious = new FirmwareCalibrationData(88.0f, (uint)(CalibrationBase.TestDate - 9 * CalibrationBase.TestDateDifference));

            private FirmwareCalibrationData m_pHSlopeCurrent = new FirmwareCalibrationData(99.0f, (uint)(CalibrationBase.TestDate - 10 * CalibrationBase.TestDateDifference));
            private FirmwareCalibrationData m_pHSlopePrevious = new FirmwareCalibrationData(100.0f, (uint)(CalibrationBase.TestDate - 11 * CalibrationBase.TestDateDifference));

            /// <summary>
            /// Starts at 0 (Pass), the value the result getter reports.
            /// </summary>
            private short m_pHCalibrationResult;

            /// <summary>
            /// Command handlers only acknowledge the request and change no stored calibration
            /// value.
            /// </summary>
            public byte[] pHOffset(byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public byte[] GetpHOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHOffsetCurrent);
            }

            public byte[] SetpHOffsetCurrent(byte[] data)
            {
                // Passing the field by ref lets the helper replace the stored record, which
                // GetpHOffsetCurrent then returns.
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHOffsetCurrent);
            }

            public byte[] GetpHOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHOffsetPrevious);
            }

            public byte[] SetpHOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHOffsetPrevious);
            }

            public byte[] pHSlope(byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public byte[] GetpHSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHSlopeCurrent);
            }

            public byte[] SetpHSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHSlopeCurrent);
            }

            public byte[] GetpHSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHSlopePrevious);
            }

            public byte[] SetpHSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHSlopePrevious);
            }

            public byte[] pHElectronicOffset(byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public byte[] GetpHElectronicOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHElectronicOffsetCurrent);
            }

            public byte[] SetpHElectronicOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHElectronicOffsetCurrent);
            }

            public byte[] GetpHElectronicOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHElectronicOffsetPrevious);
            }

            public byte[] SetpHElectronicOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHElectronicOffsetPrevious);
            }

            public byte[] GetpHElectronicOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHElectronicOffsetFactory);
            }

            public byte[] SetpHElectronicOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHElectronicOffsetFactory);
            }

            public byte[] pHElectronicSlope(byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            public byte[] GetpHElectronicSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHElectronicSlopeCurrent);
            }

            public byte[] SetpHElectronicSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHElectronicSlopeCurrent);
            }

            public byte[] GetpHElectronicSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHElectronicSlopePrevious);
            }

            public byte[] SetpHElectronicSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHElectronicSlopePrevious);
            }

            public byte[] GetpHElectronicSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHElectronicSlopeFactory);
            }

            public byte[] SetpHElectronicSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref this.m_pHElectronicSlopeFactory);
            }

            /// <summary>
            /// Answers the result getter with m_pHCalibrationResult, which
            /// UpdatepHCalibrationResult converts back to short.
            /// </summary>
            public byte[] GetpHCalibrationResult(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, this.m_pHCalibrationResult);
            }

        }
    }
}
