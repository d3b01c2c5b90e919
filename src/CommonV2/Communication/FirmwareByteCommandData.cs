using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// data holder of packet-information.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class FirmwareByteCommandData<T> : ICommandData
    {
        /// <summary>
        /// Get-Set command information.
        /// </summary>
        public IEnumerable<IFirmwareCommandInfo> CommandInfos { get; private set; }
        /// <summary>
        /// Convert the data to pass between Symbol data-type and data read or sent to instrument.
        /// </summary>
        public IByteConverter<T> Converter { get; private set; }

        /// <summary>
        /// Factory to make data-object
        /// </summary>
        /// <param name="commandInfos"></param>
        /// <param name="converter"></param>
        public static FirmwareByteCommandData<T> Create(IEnumerable<IFirmwareCommandInfo> commandInfos, IByteConverter<T> converter)
        {
            // The properties have private setters, so Create is the only way to give them values,
            // and an instance made with new keeps both null. The arguments are stored unchecked.
            return new FirmwareByteCommandData<T> { CommandInfos = commandInfos, Converter = converter };
        }
    }
}
