/*
 * Couples one calibration command with its firmware command data and an ordered list of double
 * parameters. ToBytes builds the payload: for each parameter it takes the value passed with the
 * command, or falls back to the property's current value, runs it through the unit converter and
 * encodes the resulting floats in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    public class CalibrationCommand
    {
        private IList<IDoubleProperty> m_ParameterList;

        private UnitConverter m_UnitConverter;

        public void UnitConverter(UnitConverter converter)
        {
            // Passing null restores the identity converter, so ToBytes never calls a null
            // delegate.
            m_UnitConverter = converter ?? (arg => arg);
        }

        public ICommand Command { get; set; }
        public FirmwareByteCommandData<FirmwareCalibrationData> CommandData { get; set; }
        
        public CalibrationCommand(ICommand command, FirmwareByteCommandData<FirmwareCalibrationData> commandData)
        {
            Command = command;
            CommandData = commandData;

            m_UnitConverter = arg => arg;
        }
      
        public IList<IDoubleProperty> ParameterList
        {
            // Created on first read, so callers can add parameters without setting a list.
            get { return m_ParameterList ?? (m_ParameterList = new List<IDoubleProperty>()); }
            set { m_ParameterList = value; }
        }

        public byte[] ToBytes(CommandEventArgs arguments)
        {
            if(arguments == null)
                throw new ArgumentNullException("arguments");
            // A calibration command with no parameters cannot be encoded.
            if (!ParameterList.Any())
                throw new InvalidOperationException("Invalid Operation"); //Does not support this kind of operation
            IList<float> values = new List<float>();
            for (int i = 0; i < ParameterList.Count(); i++)
            {
                // The result is null when the command has no double value for this parameter name,
                // and the property's stored value is used instead.
                var parameter = arguments.ParameterValue(arguments.Command.FindParameter(ParameterList[i].Name)) as IDoubleParameterValue;
                if (parameter == null)
                {
                    // When neither source has a value the parameter is skipped, so later values
                    // move forward. With three parameters and the second missing, only two floats
                    // are encoded.
                    if (ParameterList[i].Value.HasValue)
                        values.Add((float)m_UnitConverter(ParameterList[i].Value.GetValueOrDefault()));
                }
                else
                    values.Add((float)m_UnitConverter(parameter.Value.GetValueOrDefault()));
            }
            // Values keep ParameterList order, and the firmware reads them by that position.
            return DriverHelper.GetBytesFromListOfValues(values);
        }

        public override string ToString()
        {
            return Command.Name;
        }
    }
}
