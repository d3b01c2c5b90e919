using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// A command for performing calibration
    /// </summary>
    public class CalibrationCommand
    {
        /// <summary>
        /// Identity unless replaced; ToBytes runs every calibration value through it before
        /// converting to float.
        /// </summary>
        private UnitConverter m_UnitConverter;
        /// <summary>
        /// Sets the unit converter.  By default we leave the value unchanged.
        /// </summary>
        public void UnitConverter(UnitConverter converter)
        {
            // Null restores the identity converter, so m_UnitConverter is never null.
            m_UnitConverter = converter == null ? new UnitConverter(arg => { return arg; }) : converter;
        }

        /// <summary>
        /// The Command symbol that will be executed
        /// </summary>
        public ICommand Command
        {
            get;
            set;
        }

        /// <summary>
        /// The CommandData object associated with this command.  
        /// </summary>
        public FirmwareByteCommandData<FirmwareCalibrationData> CommandData
        {
            get;
            set;
        }

        /// <summary>
        /// Creates a new instance of a CalibrationCommand
        /// </summary>
        /// <param name="command">A command. Cannot be null.</param>
        /// <param name="commandData">The CommandData instance associated with this calibration command. Cannot be null.</param>
        public CalibrationCommand(ICommand command, FirmwareByteCommandData<FirmwareCalibrationData> commandData)
        {
            Command = command;
            CommandData = commandData;
            m_UnitConverter = new UnitConverter(arg => { return arg; });
        }

        private IList<IDoubleProperty> m_ParameterList;
        /// <summary>
        /// The list of paramters used in a calibration command
        /// </summary>
        public IList<IDoubleProperty> ParameterList
        {
            get
            {
                // Created on first read, so the getter never returns null, even after
                // ParameterList was set to null.
                if (m_ParameterList == null)
                {
                    m_ParameterList = new List<IDoubleProperty>();
                }
                return m_ParameterList;
            }
            set
            {
                m_ParameterList = value;
            }
        }

        /// <summary>
        /// Converts the Command Event Arguments into transmittable form that can be sent to the firmware
        /// </summary>
        /// <param name="arguments">The event arguments from the command instance</param>
        /// <returns>A byte array.</returns>
        public byte[] ToBytes(CommandEventArgs arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }
            // An empty parameter list would produce an empty buffer, so it is rejected.
            if (ParameterList.Count() == 0)
            {
                throw new ArgumentNullException("Invalid Operation");
            }
            
            float calibrationValue = 0;
            // Four bytes per parameter, in list order. Example: three parameters give 12 bytes,
            // with parameter i at offset 4 × i.
            byte[] buffer = new byte[sizeof(float) * ParameterList.Count()];
            
            for (int count = 0; count < ParameterList.Count(); count++)
            {
                // A value supplied with the command wins; otherwise the property's current value
                // is used.
                calibrationValue = 0;
                IDoubleParameterValue val = arguments.ParameterValue(arguments.Command.FindParameter(ParameterList[count].Name)) as IDoubleParameterValue;
                if(val == null)
                {
                    if(ParameterList[count].Value.HasValue)
                    calibrationValue = (float)m_UnitConverter(ParameterList[count].Value.Value);
                }
                else
                    calibrationValue = (float)m_UnitConverter(val.Value.Value);
                
                // BitConverter writes in the machine's byte order.
                Array.Copy(BitConverter.GetBytes(calibrationValue), 0, buffer, (sizeof(float) * count), sizeof(float));
            }

            return buffer; 
        }
    }

    /// <summary>
    /// Container for calibration properties.
    /// </summary>
    public class CalibrationProperties
    {
        /// <summary>
        /// Creates a new instance of a Calibration properties
        /// </summary>
        public CalibrationProperties()
        {
            // Starts empty; FromCalibrationData and ToCalibrationData work over however many
            // properties are added.
            ValueProperty = new List<IDoubleProperty>();
        }

        private IList<IDoubleProperty> m_ValueProperty;
        /// <summary>
        /// The double property for the calibration value.
        /// </summary>
        public IList<IDoubleProperty> ValueProperty
        {
            get
            {
                return m_ValueProperty;
            }
            set
            {
                m_ValueProperty = value;
            }
        }

        /// <summary>
        /// The string property displaying the calibration date.
        /// </summary>
        public IStringProperty DateProperty
        {
            get;
            set;
        }

        /// <summary>
        /// The CommandData object associated with this property.
        /// </summary>
        public FirmwareByteCommandData<FirmwareCalibrationData> CommandData
        {
            get;
            set;
        }

        /// <summary>
        /// Updates the calibration properties with the data from the calibration data object.
        /// </summary>
        /// <param name="calibrationData">An instance of a calibration data object.  Cannot be null.</param>
        public void FromCalibrationData(FirmwareCalibrationData calibrationData)
        {
            if (calibrationData == null)
            {
                throw new ArgumentNullException(nameof(calibrationData));
            }
            // Runs over the properties, so calibrationData.Values must have at least as many
            // entries or indexing throws.
            for(int count = 0; count < m_ValueProperty.Count; count++)
                ValueProperty[count].Update((double)calibrationData.Values[count]);
            // Shown in the general short date and time format "g".
            DateProperty.Update(DateTimeHelper.GetFirmwareDateTimeString(calibrationData.Date, DateTimeHelper.DefaultDateTimeFormat));
        }

        /// <summary>
        /// Converts a SetPropertyEventArgs object into a calibration data
        /// </summary>
        /// <param name="arguments">The SetPropertyEventArgs object.  Cannot be null.</param>
        /// <returns>A new instance of a Firmware Calibration Data</returns>
        public FirmwareCalibrationData ToCalibrationData(SetPropertyEventArgs arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }
            // Reference comparison. A change to the first value builds data with that single value
            // and the current date. A change to the date builds data with all current values. Any
            // other property, or an argument of an unexpected type, gives null.
            if (ValueProperty[0] == arguments.Property)
            {
                var args = arguments as SetDoublePropertyEventArgs;
                if (args != null)
                {
                    return new FirmwareCalibrationData()
                    {
                        Value = (float)args.NewValue.Value,
                        Date = DateTimeHelper.GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(DateProperty.Value)
                    };
                }
            }
            else if (DateProperty == arguments.Property)
            {
                var args = arguments as SetStringPropertyEventArgs;
                if (args != null)
                {
                    return new FirmwareCalibrationData()
                    {
                        Values = ValueProperty.Select(item => (float)item.Value.Value).ToList(),
                        Date = DateTimeHelper.GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(args.NewValue)
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a CalibrationProperties object into a calibration data
        /// </summary>
        /// <returns>A new instance of a Firmware Calibration Data</returns>
        public FirmwareCalibrationData ToCalibrationData()
        {
            // Value.Value throws InvalidOperationException if any property has no value yet.
            return new FirmwareCalibrationData()
                {
                    Values = ValueProperty.Select(item => (float)item.Value.Value).ToList(),
                    Date = DateTimeHelper.GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(DateProperty.Value)
                };
        }

        /// <summary>
        /// Creates a new instance of a command based upon the ByteCommandData and this instances calibration properties object.
        /// </summary>
        /// <param name="commandData">The associated ByteCommandData object.  Cannot be null and its Converter property cannot be null.</param>
        /// <returns>An instance of a command.</returns>
        public Command CreateUpdateCommand(FirmwareByteCommandData<FirmwareCalibrationData> commandData)
        {
            if (commandData == null || commandData.Converter == null)
            {
                throw new ArgumentNullException(nameof(commandData));
            }
            // Matches the FirmwareCalibrationData layout. Example: three values give 3 × 4 + 4 =
            // 16 bytes.
            int size = ValueProperty.Count * sizeof(float) + FirmwareCalibrationData.BaseSize;
            // The getter's reply is decoded and pushed straight back into these properties.
            return new Command(commandData.Getter, size, data =>
            {
                FromCalibrationData(commandData.Converter.FromBytes(data));
            });
        }
    }

    /// <summary>
    /// A container for calibration properties and command.
    /// </summary> 
    public class CalibrationSymbols
    {
        /// <summary>
        /// The calibration command.
        /// </summary>
        public CalibrationCommand Command
        {
            get;
            private set;
        }

        /// <summary>
        /// A list containing an array of calibration properties.
        /// </summary>
        public IList<CalibrationProperties[]> PropertiesList
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a new instance of calibration symbols.
        /// </summary>
        /// <param name="command">A CalibrationCommand object</param>
        /// <param name="propertiesList">A list of calibration properties.</param>
        public CalibrationSymbols(CalibrationCommand command, List<CalibrationProperties[]> propertiesList)
        {
            Command = command;
            PropertiesList = propertiesList;
        }
    }
}
