using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Information about a firmware symbol to send to or receive from a device.
    /// </summary>
    public class CommandData : ICommandData
    {
        /// <summary>
        /// Get-Set command information.
        /// </summary>
        public IEnumerable<IFirmwareCommandInfo> CommandInfos { get; private set; }

        /// <summary>
        /// Convert the data to pass between Symbol data-type and data read or sent to instrument.
        /// </summary>
        public IPropertyConverter PropertyConverter { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="commandInfos"></param>
        /// <param name="converter"></param>
        public CommandData(IEnumerable<IFirmwareCommandInfo> commandInfos, IPropertyConverter converter)
        {            
            // Neither argument is checked. A null CommandInfos makes Getter, Setter and the other
            // lookups throw ArgumentNullException later, and a null converter is stored as is.
            CommandInfos = commandInfos;
            PropertyConverter = converter;
        }
    }
}
