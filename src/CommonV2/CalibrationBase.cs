using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;
using CommunicationLockState = Mivotor.Chromeleon.DDK.IC.Common.Communication.CommunicationLockState;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Base for a device's calibration symbols (the V2 form of Common.CalibrationBase). For each
    /// calibration value it keeps current, previous and factory histories. A calibration command
    /// holds a communication lock until the Finished callback. The firmware moves the histories
    /// itself and reports them through the Get commands, which are this group's status commands.
    /// </summary>
    public abstract class CalibrationBase : ConnectableSymbolGroup
    {
        #region Constructor

        protected CalibrationBase(
            IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData,
            TimeSpan lockDuration)
        {
            if (ddk == null)
            {
                throw new ArgumentNullException("ddk");
            }

            if (communicationProvider == null)
            {
                throw new ArgumentNullException("communicationProvider");
            }

            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }

            if (commandsData == null)
            {
                throw new ArgumentNullException("commandsData");
            }

            Ddk = ddk;
            CommunicationProvider = communicationProvider;
            CommandsData = commandsData;
            LockDuration = lockDuration;

            // An owner named "X" gives a device named "X_Calibration".
            Device = ddk.CreateDevice(owner.Name + s_DeviceSuffix, WellnessHelpId.Calibration);
            Device.SetOwner(owner);

            DateType = ddk.CreateString(s_DateSize);
        }

        #endregion

        #region private and protected

        private static readonly string s_DeviceSuffix = "_Calibration";
        protected static readonly string OffsetSuffix = "Offset";
        protected static readonly string SlopeSuffix = "Slope";
        protected static readonly string Parameter = "Parameter";

        /// <summary>
        /// Offsets range from -0x01000000 to 0x01000000 (-16,777,216 to 16,777,216) with 6 digits;
        /// the default is the upper bound.
        /// </summary>
        protected static readonly double OffsetMin = -0x01000000;
        protected static readonly double OffsetMax = 0x01000000;
        protected static readonly int OffsetDigits = 6;
        protected static readonly double OffsetDefault = 0x01000000;

        /// <summary>
        /// A slope of one leaves the value unchanged.
        /// </summary>
        protected static readonly double SlopeDefault = 1.0;

        protected static readonly TimeSpan LockDefaultDuration = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The order must stay current, previous, factory. The index picks each history's name part
        /// in CreateProperties, and CalibrationHistory values are used as offsets from the current
        /// history id.
        /// </summary>
        private static readonly List<string> s_Histories = new List<string>() { CalibrationHistory.Current.ToString(), CalibrationHistory.Previous.ToString(), CalibrationHistory.Factory.ToString() };

        protected IDDK Ddk { get; set; }
        protected IDevice Device { get; set; }
        private ITypeString DateType { get; set; }
        protected IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CommandsData { get; set; }

        private IDictionary<CalibrationId, CalibrationCommand> m_CommandsDictionary;

        /// <summary>
        /// The calibration commands, keyed by their command id.
        /// </summary>
        protected IDictionary<CalibrationId, CalibrationCommand> CommandsDictionary
        {
            get { return m_CommandsDictionary ?? (m_CommandsDictionary = new Dictionary<CalibrationId, CalibrationCommand>()); }
        }

        private IDictionary<CalibrationId, CalibrationProperties[]> m_PropertiesDictionary;

        /// <summary>
        /// The histories of each calibration value, keyed by the current history id.
        /// </summary>
        protected IDictionary<CalibrationId, CalibrationProperties[]> PropertiesDictionary
        {
            get { return m_PropertiesDictionary ?? (m_PropertiesDictionary = new Dictionary<CalibrationId, CalibrationProperties[]>()); }
        }

        private static readonly string s_Date = "Date";
        private static readonly string s_Value = "Val";
        /// <summary>
        /// Evaluated once when the type is initialised, not on each use.
        /// </summary>
        protected static readonly uint TestDate = DateTimeHelper.GetFirmwareDateTimeNowOffsetMinutes;
        protected static readonly uint TestDateDifference = 1450;

        private static readonly int s_DateSize = 64;

        private TimeSpan LockDuration { get; set; }

        /// <summary>
        /// Builds one CalibrationProperties per history with a single value each. At most three
        /// params can be given, because s_Histories has three names. Ids run in sequence from
        /// idStart, and each must be a key in CommandsData or the indexer throws. For example, name
        /// "N" at i = 1 gives "NPreviousVal" and "NPreviousDate".
        /// </summary>
        /// <param name="isAudited">True to make the current value writable; a write is sent to the
        /// firmware as a calibration (see OnSetProperty).</param>
        protected CalibrationProperties[] CreateProperties(
            string name,
            ITypeDouble valueType,
            CalibrationId idStart,
            AuditLevel level,
            bool isAudited,
            double defaultValue,
            params CalibrationPropertiesParams[] propertiesParams)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (propertiesParams == null)
            {
                throw new ArgumentException("propertyParams");
            }

            var propertiesList = new CalibrationProperties[propertiesParams.Count()];

            for (int i = 0; i < propertiesList.Length; i++)
            {
                CalibrationId id = (CalibrationId)(i + (int)idStart);

                propertiesList[i] = new CalibrationProperties();

                propertiesList[i].ValueProperty.Add(Device.CreateProperty(name + s_Histories[i] + s_Value, propertiesParams[i].ValueHelpId, valueType));
                propertiesList[i].ValueProperty[0].AuditLevel = level;
                propertiesList[i].ValueProperty[0].Update(defaultValue);

                // Only the current history can be writable. Previous and factory are kept by the
                // firmware.
                propertiesList[i].ValueProperty[0].Writeable = (i == 0) && isAudited;

                if (propertiesList[i].ValueProperty[0].Writeable)
                {
                    propertiesList[i].ValueProperty[0].OnSetProperty += OnSetProperty;
                }

                propertiesList[i].DateProperty = Device.CreateProperty(name + s_Histories[i] + s_Date, propertiesParams[i].DateHelpId, DateType);
                propertiesList[i].DateProperty.AuditLevel = level;
                // Dashes marks a history that was never read.
                propertiesList[i].DateProperty.Update(DateTimeHelper.Dashes);

                propertiesList[i].CommandData = CommandsData[id];

                EmulatorHelper.Add(CommandsData[id].CommandInfos, propertiesParams[i].Getter, propertiesParams[i].Setter);
            }

            return propertiesList;
        }

        /// <summary>
        /// Each parameter becomes both a command parameter and a writable device property with the
        /// same name. The properties are kept in ParameterList in parameter order.
        /// </summary>
        protected CalibrationCommand CreateCommand(
            string name,
            string helpId,
            CalibrationId calibrationId,
            AuditLevel level,
            Func<byte[], byte[]> setter,
            params CalibrationCommandParameterInfo[] parametersParams)
        {
            ICommand command = Device.CreateCommand(name, helpId);
            command.AuditLevel = level;
            command.OnCommand += OnCommand;
            var calibrationCommand = new CalibrationCommand(command, CommandsData[calibrationId]);

            if (parametersParams != null)
            {
                for (int i = 0; i < parametersParams.Length; i++)
                {
                    // Command
                    IDoubleParameter commandParameter = command.AddParameter(parametersParams[i].Name, parametersParams[i].HelpId, parametersParams[i].Type);
                    commandParameter.Required = parametersParams[i].Required;

                    // Property
                    IDoubleProperty property = Device.CreateProperty(parametersParams[i].Name, parametersParams[i].HelpId, parametersParams[i].Type);
                    property.AuditLevel = level;
                    property.Update(parametersParams[i].DefaultValue);
                    property.Writeable = true;
                    property.OnSetProperty += args => DriverHelper.SimplyUpdatePropertyV2(args);

                    calibrationCommand.ParameterList.Add(property);
                }
            }

            // Lets the emulator answer this command's setter with the given function.
            EmulatorHelper.Add(calibrationCommand.CommandData.Setter(), setter);
            return calibrationCommand;
        }

        /// <summary>
        /// Every history of every calibration value is a status command, so the firmware's reports
        /// (GetAll and changes) update the value and date properties.
        /// </summary>
        protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
        {
            var statusCommands = new List<IFirmwareCommand>(base.CreateStatusCommands());

            foreach (var propertiesList in PropertiesDictionary.Values)
            {
                foreach (var properties in propertiesList)
                {
                    statusCommands.Add(new FirmwareCommand(properties.CommandData.Getter(), properties.FromBytes));
                }
            }

            return statusCommands;
        }

        /// <summary>
        /// Writes each record with its Set command.
        /// </summary>
        protected void SetData(IDictionary<IFirmwareCommandInfo, FirmwareCalibrationData> data)
        {
            foreach (var pair in data)
            {
                Communication.Execute(new FirmwareCommand(pair.Key, pair.Value.ToBytes()));
            }
        }

        #endregion

        #region Simulation

        /// <summary>
        /// Simulates a new offset value; see GetSimulationData.
        /// </summary>
        protected static void GetOffsetSimulationData(List<byte[]> packets,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData,
            CalibrationId id, float value, params FirmwareCalibrationData[] histories)
        {
            GetSimulationData(packets, commandsData, id, value, histories, CalibrationIdHelper.GetOffsetHistoryId);
        }

        /// <summary>
        /// Simulates a new slope value; see GetSimulationData.
        /// </summary>
        protected static void GetSlopeSimulationData(List<byte[]> packets,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData,
            CalibrationId id, float value, params FirmwareCalibrationData[] histories)
        {
            GetSimulationData(packets, commandsData, id, value, histories, CalibrationIdHelper.GetSlopeHistoryId);
        }

        /// <summary>
        /// Simulates what the firmware does when a calibration gives a new value: the current
        /// record moves to previous, and current takes the value, dated now. The records are
        /// changed in place. histories is current, then optionally previous and factory; factory is
        /// kept. A Get reply for each history whose id is in commandsData is added to packets.
        /// </summary>
        protected static void GetSimulationData(List<byte[]> packets,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData,
            CalibrationId id, float value, params FirmwareCalibrationData[] histories)
        {
            GetSimulationData(packets, commandsData, id, value, histories, CalibrationIdHelper.GetHistoryId);
        }

        private static void GetSimulationData(List<byte[]> packets,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData,
            CalibrationId id, float value, FirmwareCalibrationData[] histories,
            Func<CalibrationId, CalibrationHistory, CalibrationId> getHistoryId)
        {
            var current = histories[(int)CalibrationHistory.Current];

            if (histories.Length > (int)CalibrationHistory.Previous)
            {
                var previous = histories[(int)CalibrationHistory.Previous];
                previous.Values = new List<float>(current.Values);
                previous.Date = current.Date;
            }

            current.Values = new List<float> { value };
            current.Date = DateTimeHelper.GetFirmwareDateTimeNowOffsetMinutes;

            for (int i = 0; i < histories.Length; i++)
            {
                var historyId = getHistoryId(id, (CalibrationHistory)i);
                if (commandsData.ContainsKey(historyId))
                {
                    packets.Add(FirmwareCommand.ToBytes(new FirmwareCommand(commandsData[historyId].Getter(), histories[i].ToBytes())));
                }
            }
        }

        #endregion

        #region OnEvent

        private void OnSetProperty(SetPropertyEventArgs arguments)
        {
            // Any write while a calibration holds the lock is refused with an audit alert.
            if (Communication != null && Communication.CommunicationLock != null)
            {
                Device.AuditMessage(AuditLevel.Alert, Resources.CalibrationInProgressCommandIngored);
                return;
            }

            // A write is matched only against the first value of the current history.
            var calibrationProperties = PropertiesDictionary.Values
                .Where(properties => properties.Length > 0)
                .Select(properties => properties[0])
                .FirstOrDefault(properties => properties.ValueProperty[0] == arguments.Property);

            if (calibrationProperties != null)
            {
                var data = calibrationProperties.ToCalibrationData(arguments);
                if (data != null)
                {
                    var setter = calibrationProperties.CommandData.Setter();
                    // The lock is installed before the command is sent.
                    Communication.CommunicationLock = new CommunicationLock(setter.UniqueCommandId, CommunicationLockCallback, LockDuration);
                    Communication.Execute(new FirmwareCommand(setter, data.ToBytes()));
                }
            }
        }

        private void OnCommand(CommandEventArgs arguments)
        {
            if (Communication.CommunicationLock != null)
            {
                Device.AuditMessage(AuditLevel.Alert, Resources.CalibrationInProgressCommandIngored);
                return;
            }

            var calibrationCommand = CommandsDictionary.Values.FirstOrDefault(command => command.Command == arguments.Command);
            if (calibrationCommand != null)
            {
                var setter = calibrationCommand.CommandData.Setter();

                Communication.CommunicationLock = new CommunicationLock(setter.UniqueCommandId, CommunicationLockCallback, LockDuration);

                // A command with no parameters goes to the firmware without a payload.
                if (calibrationCommand.ParameterList.Count() == 0)
                {
                    Communication.Execute(FirmwareCommand.CreateCommand(setter));
                }
                else
                {
                    Communication.Execute(new FirmwareCommand(setter, calibrationCommand.ToBytes(arguments)));
                }
            }
        }

        /// <summary>
        /// Locked and Finished are audited; the new values arrive through the status commands.
        /// Ignored reports a command refused during the calibration.
        /// </summary>
        private void CommunicationLockCallback(CommunicationLockState state)
        {
            switch (state)
            {
                case CommunicationLockState.Locked:
                    Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.Calibrating);
                    break;
                case CommunicationLockState.Finished:
                    Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.CalibrationFinished);
                    break;
                case CommunicationLockState.Ignored:
                    Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.CalibrationInProgressCommandIngored);
                    break;
            }
        }

        #endregion
    }
}
