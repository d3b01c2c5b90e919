using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Describes one parameter of a calibration command. CalibrationBase.CreateCommand makes it
    /// both a command parameter and a writable property of the same name, initialised with
    /// DefaultValue.
    /// </summary>
    public class CalibrationCommandParameterInfo
    {
        public string Name { get; private set; }

        public string HelpId { get; private set; }

        public ITypeDouble Type { get; private set; }

        public double DefaultValue { get; private set; }

        /// <summary>
        /// False by default: an omitted argument is taken from the property of the same name
        /// (CalibrationCommand.ToBytes).
        /// </summary>
        public bool Required { get; set; }

        public CalibrationCommandParameterInfo(string name, string helpId, ITypeDouble type, double defaultValue)
        {
            Name = name;
            HelpId = helpId;
            Type = type;
            DefaultValue = defaultValue;
        }
    }
}
