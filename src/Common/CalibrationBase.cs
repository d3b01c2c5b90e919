/*
 * Builds the calibration device for an instrument and keeps its calibration histories in step with
 * the firmware. Subclasses fill CalibrationsDictionary with the symbols made by CreateProperties
 * and CreateCommand. Writing a current value or running a calibration command takes a
 * CommunicationLock and records CalibrationId. When the lock reports Finished, CompleteCalibration
 * re-reads that entry's histories from the firmware. While it re-reads, the current slot is read
 * back, the prior current values move to the previous slot, and the factory slot is filled once.
 * The download commands copy one history slot into the current or factory slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Histories are kept as three-slot arrays in the order Current, Previous, Factory, matching
    /// s_Histories; index 0 is always the current slot.
    /// </summary>
    public abstract class CalibrationBase : ConnectableSymbolGroup
    {
        #region Constructor

        /// <summary>
        /// Only this constructor creates the download commands and the CalibrationInProgress
        /// property and sets LockDuration. The four-argument constructor leaves them unset, and
        /// LockDuration stays TimeSpan.Zero.
        /// </summary>
        protected CalibrationBase(
            IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData,
            TimeSpan lockDuration)
            : this(ddk, communicationProvider, owner, commandsData)
        {
            LockDuration = lockDuration;
            // This must run after the chained constructor, because it needs Device and DDK, which
            // AssignBasicInformation sets.
            CreateCommonSymbols();
        }

        /// <summary>
        /// Each argument is checked for null before any symbol is created, so a failed check leaves
        /// no half-built device.
        /// </summary>
        protected CalibrationBase(
            IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData)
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

            AssignBasicInformation(ddk, communicationProvider, owner, commandsData);
        }

        #endregion

        #region private and protected

        /// <summary>
        /// The calibration device is named after its owner plus this suffix, so an owner named
        /// "Pump" gets "Pump_Calibration".
        /// </summary>
        public static readonly string DeviceSuffix = "_Calibration";
        protected static readonly string OffsetSuffix = "Offset";
        protected static readonly string SlopeSuffix = "Slope";

        /// <summary>
        /// The entry names double as property name parts and as named values for the download
        /// parameter; their positions 0, 1, 2 are the history slot indexes.
        /// </summary>
        private static readonly List<string> s_Histories = new List<string>() { CalibrationHistory.Current.ToString(), CalibrationHistory.Previous.ToString(), CalibrationHistory.Factory.ToString() };
        /// <summary>
        /// The factory download may only take the current or previous slot as its source, so the
        /// factory slot cannot be copied onto itself.
        /// </summary>
        private static readonly List<string> s_CurrentPreviousOnly = new List<string>() { CalibrationHistory.Current.ToString(), CalibrationHistory.Previous.ToString() };

        protected IDDK DDK { get; set; }
        protected IDevice Device { get; set; }
        protected ITypeString DateType { get; set; }
        protected IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CommandsData { get; set; }

        protected static readonly string s_Parameter = "Parameter";
        private static readonly string s_DownloadCalibration = "DownloadCalibration";
        private static readonly string s_DownloadCalibrationParameter = s_DownloadCalibration + s_Parameter;
        private static readonly string s_DownloadFactoryCalibration = "DownloadFactoryCal";
        private static readonly string s_DownloadFactoryCalibrationParameter = s_DownloadFactoryCalibration + s_Parameter;
        private static readonly string s_CalibrationInProgress = "CalibrationInProgress";

        /// <summary>
        /// This records which dictionary entry the running locked operation belongs to. It is None
        /// when nothing is running.
        /// </summary>
        protected CalibrationId CalibrationId { get; set; }

        private IDictionary<CalibrationId, CalibrationSymbols> m_CalibrationsDictionary;
        /// <summary>
        /// The dictionary is created on first access and filled by subclasses, so it is never null
        /// but may be empty.
        /// </summary>
        protected IDictionary<CalibrationId, CalibrationSymbols> CalibrationsDictionary
        {
            get
            {
                if (m_CalibrationsDictionary == null)
                {
                    m_CalibrationsDictionary = new Dictionary<CalibrationId, CalibrationSymbols>();
                }
                return m_CalibrationsDictionary;
            }
        }

        private ICommand CurrentCalibrationDownloadCommand { get; set; }
        private IIntProperty CurrentCalibrationDownloadParameter { get; set; }

        private ICommand FactoryCalibrationDownloadCommand { get; set; }
        private IIntProperty FactoryCalibrationDownloadParameter { get; set; }

        private IIntProperty CalibrationInProgress { get; set; }

        protected static readonly string s_Date = "Date";
        protected static readonly string s_Value = "Val";
        protected static readonly uint TestDate = DateTimeHelper.GetFirmwareDateTimeNowOffsetMinutes;
        protected static readonly uint TestDateDifference = 1450;

        /// <summary>
        /// This is the maximum length of the string type used by every history date property.
        /// </summary>
        protected static readonly int s_DateSize = 64;

        /// <summary>
        /// This is the time limit passed to each CommunicationLock that a calibration takes.
        /// </summary>
        private TimeSpan LockDuration { get; set; }

        private void AssignBasicInformation(
            IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner,
            IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData)
        {
            DDK = ddk;
            CommunicationProvider = communicationProvider;
            CommandsData = commandsData;

            // The help id of the device is fixed to the calibration topic, whatever the owner is.
            Device = ddk.CreateDevice(owner.Name + DeviceSuffix, WellnessHelpId.Calibration);
            Device.SetOwner(owner);

            DateType = ddk.CreateString(s_DateSize);

            // No calibration is running until OnSetProperty or OnCommand takes a lock.
            CalibrationId = CalibrationId.None;
        }

        /// <summary>
        /// Each download command gets a matching device property of the same name and type.
        /// GetParameterValue falls back to that property when the command is run without its
        /// optional parameter.
        /// </summary>
        private void CreateCommonSymbols()
        {
            // For factory calibration
            FactoryCalibrationDownloadCommand = Device.CreateCommand(s_DownloadFactoryCalibration, WellnessHelpId.DownloadFactoryCalibration);
            // The factory download source type offers only Current and Previous.
            ITypeInt factoryCalibrationType = DriverHelper.CreateNamedValueIntType(DDK, s_CurrentPreviousOnly);

            IIntParameter factoryCalibrationDownloadParameter = FactoryCalibrationDownloadCommand.AddParameter(s_DownloadFactoryCalibrationParameter, WellnessHelpId.DownloadFactoryCalibrationParameter, factoryCalibrationType);
            factoryCalibrationDownloadParameter.Required = false;
            factoryCalibrationDownloadParameter.AuditLevel = AuditLevel.WellnessAuditLevel;
            FactoryCalibrationDownloadCommand.AuditLevel = AuditLevel.WellnessAuditLevel;
            FactoryCalibrationDownloadCommand.OnCommand += OnCommand;

            // The mirror property starts at Current. A user write just stores the value and sends
            // nothing to the firmware.
            FactoryCalibrationDownloadParameter = Device.CreateProperty(s_DownloadFactoryCalibrationParameter, WellnessHelpId.DownloadFactoryCalibrationParameter, factoryCalibrationType);
            FactoryCalibrationDownloadParameter.AuditLevel = AuditLevel.WellnessAuditLevel;
            FactoryCalibrationDownloadParameter.Update((int) CalibrationHistory.Current);
            FactoryCalibrationDownloadParameter.OnSetProperty += args => DriverHelper.SimplyUpdateProperty(args);

            // For calibration
            CurrentCalibrationDownloadCommand = Device.CreateCommand(s_DownloadCalibration, WellnessHelpId.DownloadCalibration);
            // The current download source type offers all three histories, including Factory.
            ITypeInt currentCalibrationType = DriverHelper.CreateNamedValueIntType(DDK, s_Histories);

            IIntParameter currentCalibrationDownloadParameter = CurrentCalibrationDownloadCommand.AddParameter(s_DownloadCalibrationParameter, WellnessHelpId.DownloadCalibrationParameter, currentCalibrationType);
            currentCalibrationDownloadParameter.Required = false;
            currentCalibrationDownloadParameter.AuditLevel = AuditLevel.CalibrationAuditLevel;
            CurrentCalibrationDownloadCommand.AuditLevel = AuditLevel.CalibrationAuditLevel;
            CurrentCalibrationDownloadCommand.OnCommand += OnCommand;

            CurrentCalibrationDownloadParameter = Device.CreateProperty(s_DownloadCalibrationParameter, WellnessHelpId.DownloadCalibrationParameter, currentCalibrationType);
            CurrentCalibrationDownloadParameter.AuditLevel = AuditLevel.CalibrationAuditLevel;
            CurrentCalibrationDownloadParameter.Update((int) CalibrationHistory.Current);
            CurrentCalibrationDownloadParameter.OnSetProperty += args => DriverHelper.SimplyUpdateProperty(args);

            // CalibrationInProgress
            ITypeInt falseTrueStateType = DriverHelper.CreateNamedValueIntType(DDK, typeof(CommonConstants.FalseTrueState));
            // This flag is set to True when a lock reports Locked and back to False in
            // CompleteCalibration.
            CalibrationInProgress = Device.CreateProperty(s_CalibrationInProgress, WellnessHelpId.CalibrationInProgress, falseTrueStateType);
            CalibrationInProgress.AuditLevel = AuditLevel.CalibrationAuditLevel;
            CalibrationInProgress.Update((int) CommonConstants.FalseTrueState.False);
        }

        /// <summary>
        /// Creates one CalibrationProperties per entry in propertiesParams, indexed as history
        /// slots. At most three entries are allowed: a fourth would index past s_Histories and
        /// throw. CommandsData must hold a key for idStart plus every slot offset.
        /// </summary>
        protected CalibrationProperties[] CreateProperties(
            string name, 
            ITypeDouble valueType,
            CalibrationId idStart,
            AuditLevel level,
            bool currentValueWritable,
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
                // Consecutive ids map to slots. If idStart has the value 10, the slots use ids 10,
                // 11 and 12 for current, previous and factory.
                CalibrationId id = (CalibrationId) (i + (int) idStart);

                propertiesList[i] = new CalibrationProperties();

                propertiesList[i].ValueProperty.Add(Device.CreateProperty(name + s_Histories[i] + s_Value, propertiesParams[i].ValueHelpId, valueType));
                propertiesList[i].ValueProperty[0].AuditLevel = level;
                propertiesList[i].ValueProperty[0].Update(defaultValue);

                // Only the current slot can be written, and only when currentValueWritable is set.
                // Previous and factory values are changed only through the download commands or
                // UpdateCalibrationProperties.
                propertiesList[i].ValueProperty[0].Writeable = (i == 0) && currentValueWritable;

                if (propertiesList[i].ValueProperty[0].Writeable)
                {
                    propertiesList[i].ValueProperty[0].OnSetProperty += OnSetProperty;
                }

                // The property names join name, history and suffix: a name of "Flow" gives
                // "FlowCurrentVal" and "FlowCurrentDate", then "FlowPreviousVal" and so on.
                propertiesList[i].DateProperty = Device.CreateProperty(name + s_Histories[i] + s_Date, propertiesParams[i].DateHelpId, DateType);
                propertiesList[i].DateProperty.AuditLevel = level;
                // Dashes marks a date never read from the firmware. UpdateCalibrationProperties
                // relies on this to decide whether the factory slot is still unset.
                propertiesList[i].DateProperty.Update(DateTimeHelper.Dashes);

                propertiesList[i].CommandData = CommandsData[id];

                // This registers the slot's getter and setter with EmulatorHelper under the same
                // command data used for real firmware access.
                EmulatorHelper.Add(CommandsData[id], propertiesParams[i].Getter, propertiesParams[i].Setter);
            }

            return propertiesList;
        }

        /// <summary>
        /// This overload works like the one above, but gives each history slot valueCount numbered
        /// value properties that share one date property. With valueCount 0, ValueProperty stays
        /// empty.
        /// </summary>
        protected CalibrationProperties[] CreateProperties(
            string name,
            ITypeDouble valueType,
            CalibrationId idStart,
            AuditLevel level,
            bool currentValueWritable,
            double defaultValue,
            int valueCount, // For calibration value 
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
                CalibrationId id = (CalibrationId) (i + (int) idStart);

                propertiesList[i] = new CalibrationProperties();

                for (int j = 0; j < valueCount; j++)
                {
                    // The number comes before the history name. For name "pH" and j = 0 in the
                    // current slot, the result is "pH1CurrentVal", while the date stays
                    // "pHCurrentDate".
                    var valueName = name + (j + 1).ToString(CultureInfo.InvariantCulture) + s_Histories[i] + s_Value;
                    // ValueHelpId is used as a format string, and the 1-based value number is put
                    // into its placeholder.
                    var valueHelpId = string.Format(CultureInfo.CurrentCulture, propertiesParams[i].ValueHelpId, j + 1);

                    // eg. WorkingElectrodePotential1 ~ WorkingElectrodePotential5, pH1 ~ pH7
                    propertiesList[i].ValueProperty.Add(Device.CreateProperty(valueName, valueHelpId, valueType));
                    propertiesList[i].ValueProperty[j].AuditLevel = level;
                    propertiesList[i].ValueProperty[j].Update(defaultValue);

                    // When a slot holds two or more values, none of them is writable, even in the
                    // current slot with currentValueWritable set.
                    propertiesList[i].ValueProperty[j].Writeable = (i == 0) && currentValueWritable && (valueCount < 2);

                    if (propertiesList[i].ValueProperty[j].Writeable)
                    {
                        propertiesList[i].ValueProperty[j].OnSetProperty += OnSetProperty;
                    }
                }

                propertiesList[i].DateProperty = Device.CreateProperty(name + s_Histories[i] + s_Date, propertiesParams[i].DateHelpId, DateType);
                propertiesList[i].DateProperty.AuditLevel = level;
                propertiesList[i].DateProperty.Update(DateTimeHelper.Dashes);

                propertiesList[i].CommandData = CommandsData[id];

                EmulatorHelper.Add(CommandsData[id], propertiesParams[i].Getter, propertiesParams[i].Setter);
            }

            return propertiesList;
        }

        /// <summary>
        /// Wraps a new device command and the command data for calibrationId in a
        /// CalibrationCommand. Every parameter is created twice: once as a command parameter, and
        /// once as a writable device property of the same name that starts at its default. The
        /// property is stored in ParameterList, and OnCommand uses an empty list to send the setter
        /// without data.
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
                    property.OnSetProperty += args => DriverHelper.SimplyUpdateProperty(args);

                    // ParameterList keeps the parameter order, which is the order of
                    // parametersParams.
                    calibrationCommand.ParameterList.Add(property);
                }
            }

            // The emulator gets the raw byte setter for this command's setter id.
            EmulatorHelper.Add(calibrationCommand.CommandData.Setter, setter);
            return calibrationCommand;
        }

        #endregion

        #region OnEvent

        /// <summary>
        /// Handles writes to a writable current value. The write is refused with an alert while any
        /// CommunicationLock exists, so one calibration cannot overlap another.
        /// </summary>
        protected virtual void OnSetProperty(SetPropertyEventArgs arguments)
        {
            if (Communication != null && Communication.CommunicationLock != null)
            {
                Device.AuditMessage(AuditLevel.Alert, Resources.CalibrationInProgressCommandIngored);
                return;
            }

            // The matching entry is the one whose first properties array has, in its current slot,
            // a first value property that is the property being set. Only that property is
            // checked.
            var calibrationSymbols = CalibrationsDictionary.Values.FirstOrDefault(data => (data.PropertiesList != null)
                && (data.PropertiesList.Count() > 0) && (data.PropertiesList[0][0].ValueProperty[0] == arguments.Property));

            if (calibrationSymbols != null)
            {
                var calibrationProperties = calibrationSymbols.PropertiesList[0][0];
                var data = calibrationProperties.ToCalibrationData(arguments);
                // A null result from ToCalibrationData means nothing is sent and no lock is taken.
                if (data != null)
                {
                    var setter = calibrationProperties.CommandData.Setter;
                    // The lock is assigned before Execute so the callback can track this send.
                    // CalibrationId then names the entry that CompleteCalibration refreshes.
                    Communication.CommunicationLock = new CommunicationLock(setter, CommunicationLockCallback, LockDuration);
                    CalibrationId = CalibrationsDictionary.FirstOrDefault(x => (x.Value == calibrationSymbols)).Key;
                    Communication.Execute(Command.CreateOneWayCommand(setter, data));
                }
            }
        }

        /// <summary>
        /// Dispatches the two download commands directly, without a lock. Any other command is
        /// matched to the dictionary entry that owns it and sent under a CommunicationLock. Every
        /// command is refused with an alert while a lock exists.
        /// </summary>
        protected virtual void OnCommand(CommandEventArgs arguments)
        {
            if (Communication.CommunicationLock != null)
            {
                Device.AuditMessage(AuditLevel.Alert, Resources.CalibrationInProgressCommandIngored);
                return;
            }

            if (CurrentCalibrationDownloadCommand == arguments.Command)
            {
                DownloadCalibration(GetParameterValue(arguments, s_DownloadCalibrationParameter, CurrentCalibrationDownloadParameter));
            }
            else if (FactoryCalibrationDownloadCommand == arguments.Command)
            {
                DownloadFactoryCalibration(GetParameterValue(arguments, s_DownloadFactoryCalibrationParameter, FactoryCalibrationDownloadParameter));
            }
            else
            {
                var calibrationSymbols = CalibrationsDictionary.Values.FirstOrDefault(data => (data.Command != null && (data.Command.Command == arguments.Command)));
                if (calibrationSymbols != null)
                {
                    ushort setter = calibrationSymbols.Command.CommandData.Setter;
                    // A command whose setter is NotAvailable only raises a not-supported message
                    // and takes no lock.
                    if (setter == CommonConstants.NotAvailable)
                    {
                        Device.AuditMessage(AuditLevel.ImportantStatusMessage, WellnessHelpId.CommandNotSuppported);
                        return;
                    }

                    // The lock and CalibrationId are set before sending, as in OnSetProperty.
                    Communication.CommunicationLock = new CommunicationLock(setter, CommunicationLockCallback, LockDuration);
                    CalibrationId = CalibrationsDictionary.FirstOrDefault(x => (x.Value == calibrationSymbols)).Key;
                    
                    // A command with no parameters sends the setter id alone. Otherwise
                    // CalibrationCommand turns the arguments into the data bytes.
                    if (calibrationSymbols.Command.ParameterList.Count() == 0)
                    {
                        Communication.Execute(Command.CreateOneWayCommand(setter));
                    }
                    else
                    {
                        var data = calibrationSymbols.Command.ToBytes(arguments);
                        Communication.Execute(Command.CreateOneWayCommand(setter, data));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value given with the command when there is one. Otherwise it returns the
        /// value of the mirrored device property, for example the Current default set in
        /// CreateCommonSymbols.
        /// </summary>
        private int GetParameterValue(CommandEventArgs arguments, string parameterName, IIntProperty parameterProperty)
        {
            IIntParameterValue parameterValue = arguments.ParameterValue(arguments.Command.FindParameter(parameterName)) as IIntParameterValue;
            if (parameterValue != null)
            {
                // Return parameter value
                if (parameterValue.Value != null)
                {
                    return parameterValue.Value.Value;
                }
            }

            // Return property value
            if (parameterProperty.Value != null)
            {
                return parameterProperty.Value.Value;
            }
            // Reached only when neither the command nor the property holds a value.
            throw new ArgumentNullException("parameterProperty");
        }

        #endregion

        #region ConnectableSymbolGroup

        /// <summary>
        /// This replaces the base behaviour, so the initialization status commands of
        /// ConnectableSymbolGroup are not sent here. Only the calibration histories are read.
        /// </summary>
        public override void DoTasksAfterConnect()
        {
            UpdateAllCalibrationSymbols();
        }

        #endregion

        /// <summary>
        /// Called by the lock. Locked raises the in-progress flag, Finished refreshes the locked
        /// entry, and Ignored only reports that the request was dropped.
        /// </summary>
        public virtual void CommunicationLockCallback(CommunicationLockState state)
        {
            switch (state)
            {
                case CommunicationLockState.Locked:
                    CalibrationInProgress.Update((int) CommonConstants.FalseTrueState.True);
                    Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.Calibrating);
                    break;
                case CommunicationLockState.Finished:
                    CompleteCalibration();
                    break;
                case CommunicationLockState.Ignored:
                    Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.CalibrationInProgressCommandIngored);
                    break;
            }
        }

        /// <summary>
        /// This relies on CalibrationId naming an entry in CalibrationsDictionary, as set when the
        /// lock was taken. It is reset to None and the in-progress flag cleared only after the
        /// refresh.
        /// </summary>
        protected virtual void CompleteCalibration()
        {
            Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.CalibrationFinished);
            UpdateCalibrationPropertiesList(CalibrationsDictionary[CalibrationId].PropertiesList);
            CalibrationId = CalibrationId.None;
            CalibrationInProgress.Update((int) CommonConstants.FalseTrueState.False);
        }

        #region Update information from Firmware

        /// <summary>
        /// Each properties array in the list is refreshed on its own, in list order.
        /// </summary>
        private void UpdateCalibrationPropertiesList(IList<CalibrationProperties[]> propertiesList)
        {
            foreach (var properties in propertiesList)
            {
                UpdateCalibrationProperties(properties);
            }
        }

        /// <param name="properties">First element: current, Second element: previous, Thrid element: factory</param>
        private void UpdateCalibrationProperties(CalibrationProperties[] properties)
        {
            // An empty array has no current slot, so nothing is read or written.
            if (properties.Length == 0)
            {
                return;
            }

            // Initialize back-up data
            FirmwareCalibrationData oldData = null;
            FirmwareCalibrationData initialData = null;
            CalibrationProperties current = null;

            current = properties[0];
            // The values shown before the firmware read are captured first. Later they become the
            // previous history.
            oldData = current.ToCalibrationData();

            // This reads the current calibration from the firmware into the current slot's
            // properties.
            Communication.Execute(current.CreateUpdateCommand(current.CommandData));

            // Read calibration data automately
            initialData = current.ToCalibrationData();
            // The freshly read values are written back with a date derived from Dashes rather than
            // the firmware date.
            initialData.Date = DateTimeHelper.GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(DateTimeHelper.Dashes);

            SetAndGetProperties(current, initialData);

            // The previous slot gets the earlier of the old and new dates, so it is never dated
            // after the value that replaced it.
            if (properties.Length > 1)
            {
                // Set and Get the back-up history
                oldData.Date = Math.Min(oldData.Date, initialData.Date);
                SetAndGetProperties(properties[1], oldData);
            }

            if (properties.Length > 2)
            {
                // Set and Get the factory history, if it is not set
                CalibrationProperties factory = properties[2];
                // The factory slot is written only while its date still shows Dashes, so it is
                // filled once and later updates leave it alone.
                if (string.Compare(factory.DateProperty.Value, DateTimeHelper.Dashes) == 0)
                {
                    SetAndGetProperties(factory, initialData);
                }
            }
        }

        /// <summary>
        /// Writes the data through the slot's setter and then reads the slot back, so the
        /// properties show what the firmware holds.
        /// </summary>
        private void SetAndGetProperties(CalibrationProperties properties, FirmwareCalibrationData calibrationData)
        {
            Communication.Execute(Command.CreateOneWayCommand(properties.CommandData.Setter, calibrationData));
            Communication.Execute(properties.CreateUpdateCommand(properties.CommandData));
        }

        #endregion

        #region Download calibration

        /// <summary>
        /// Copies the chosen history slot into the current slot of every properties array, then
        /// runs UpdateCalibrationProperties. For example, parameterValue 1 restores the previous
        /// values as current, and the replaced current values become the previous history.
        /// </summary>
        private void DownloadCalibration(int parameterValue)
        {
            foreach (var calibrationSymbolsPair in CalibrationsDictionary)
            {
                foreach (var properties in calibrationSymbolsPair.Value.PropertiesList)
                {
                    // An array shorter than the chosen index, such as one without a factory slot
                    // when Factory is chosen, is skipped.
                    if (properties.Length > parameterValue)
                    {
                        Communication.Execute(Command.CreateOneWayCommand(properties[0].CommandData.Setter, properties[parameterValue].ToCalibrationData()));
                        UpdateCalibrationProperties(properties);
                    }
                }
            }

            Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.CalibrationFinished);
        }

        /// <summary>
        /// Overwrites the factory slot of every three-slot array with the current or previous slot,
        /// chosen by parameterValue. Arrays with fewer than three slots are skipped.
        /// </summary>
        private void DownloadFactoryCalibration(int parameterValue)
        {
            foreach (var calibrationSymbolsPair in CalibrationsDictionary)
            {
                foreach (var properties in calibrationSymbolsPair.Value.PropertiesList)
                {
                    if (properties.Length > 2)
                    {
                        SetAndGetProperties(properties[2], properties[parameterValue].ToCalibrationData());
                    }
                } 
            }

            Device.AuditMessage(AuditLevel.ImportantStatusMessage, Resources.CalibrationFinished);
        }

        #endregion

        /// <summary>
        /// Reads every history slot of every entry from the firmware in dictionary order, with no
        /// lock and no data written.
        /// </summary>
        private void UpdateAllCalibrationSymbols()
        {
            foreach (var calibrationSymbolsPair in CalibrationsDictionary)
            {
                foreach (var properties in calibrationSymbolsPair.Value.PropertiesList)
                {
                    for (int i = 0; i < properties.Count(); i++)
                    {
                        var calibrationProperties = properties[i];
                        Communication.Execute(calibrationProperties.CreateUpdateCommand(calibrationProperties.CommandData));
                    }
                }
            }
        }

    }
}
