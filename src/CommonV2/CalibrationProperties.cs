/*
 * Keeps a list of calibration value properties and a date string property for one firmware
 * calibration command. FromBytes and FromCalibrationData copy firmware data into the properties.
 * The ToCalibrationData overloads build data to write back, either for a single property change or
 * from all current values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    public class CalibrationProperties
    {
        public CalibrationProperties()
        {
            ValueProperty = new List<IDoubleProperty>();
        }

        public IList<IDoubleProperty> ValueProperty { get; set; } 
        public IStringProperty DateProperty { get; set; }
        public FirmwareByteCommandData<FirmwareCalibrationData> CommandData { get; set; } 

        public void FromCalibrationData(FirmwareCalibrationData calibrationData)
        {
            if(null == calibrationData)  
                throw new ArgumentNullException("calibrationData");
            // Values are matched to properties by index, so the firmware data must hold at least
            // as many values as there are properties, or indexing throws. DateProperty must also
            // be set.
            for (int i = 0; i < ValueProperty.Count; i++)
                ValueProperty[i].Update((double)calibrationData.Values[i]);
            DateProperty.Update(DateTimeHelper.GetFirmwareDateTimeString(calibrationData.Date, "g"));
        }

        public void FromBytes(byte[] bytes)
        {
            if (null != bytes)
                FromCalibrationData(FirmwareCalibrationData.FromBytes(bytes));
        }

        public FirmwareCalibrationData ToCalibrationData(SetPropertyEventArgs arguments)
        {
            if (null == arguments)
                throw new ArgumentNullException("arguments");
            // Only the first value property is recognised as a value change, and ValueProperty
            // must not be empty here.
            if (ValueProperty[0] == arguments.Property)
            {
                var valuePropertyArguments = arguments as SetDoublePropertyEventArgs;
                if (null != valuePropertyArguments)
                {
                    // The resulting data carries just the new first value, not the other values,
                    // paired with the date currently shown.
                    return new FirmwareCalibrationData
                    {
                        Values = new List<float> { (float)valuePropertyArguments.NewValue.GetValueOrDefault() },
                        Date = DateTimeHelper.GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(DateProperty.Value)
                    };
                }
            }
            else if (DateProperty == arguments.Property)
            {
                var datePropertyArguments = arguments as SetStringPropertyEventArgs;
                if (null != datePropertyArguments)
                {
                    // A date change resends every current value, with 0 for properties that have
                    // no value.
                    return new FirmwareCalibrationData
                    {
                        Values = ValueProperty.Select(item => (float)item.Value.GetValueOrDefault()).ToList(),
                        Date = DateTimeHelper.GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(datePropertyArguments.NewValue)
                    };
                }
            }

            // Returned for any other property, or when the arguments are not the matching double
            // or string type, so callers must handle null.
            return null;
        }

        public FirmwareCalibrationData ToCalibrationData()
        {
            return new FirmwareCalibrationData
            {
                Values = ValueProperty.Select(item => (float)item.Value.GetValueOrDefault()).ToList(),
                Date = DateTimeHelper.GetFirmwareDateTimeOffsetMinutesAcceptDefaultDate(DateProperty.Value)
            };
        }

        public override string ToString()
        {
            // A set with no value properties has no name to show.
            if (!ValueProperty.Any())
                return String.Empty;
            return ValueProperty[0].Name;
        }
    }
}
