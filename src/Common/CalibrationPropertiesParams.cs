using System;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// What CalibrationBase.CreateProperties needs for one history of a calibration value: the
    /// emulator's getter and setter for its firmware command, and the help ids of its value and
    /// date properties.
    /// </summary>
    public class CalibrationPropertiesParams
    {
        public Func<byte[], byte[]> Getter { get; private set; }

        public Func<byte[], byte[]> Setter { get; private set; }

        public string ValueHelpId { get; private set; }

        public string DateHelpId { get; private set; }

        public CalibrationPropertiesParams(Func<byte[], byte[]> getter, Func<byte[], byte[]> setter, string valueHelpId, string dateHelpId)
        {
            Getter = getter;
            Setter = setter;
            ValueHelpId = valueHelpId;
            DateHelpId = dateHelpId;
        }
    }
}
