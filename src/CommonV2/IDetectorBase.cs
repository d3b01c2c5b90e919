using System.IO;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// What a detector's emulator reads from its device.
    /// </summary>
    public interface IDetectorBase
    {
        /// <summary>
        /// Gets the reader of the demo file being replayed, or null when no demo file is open.
        /// </summary>
        BinaryReader DemoReader { get; }

        /// <summary>
        /// Gets the command info of the module data collection rate, or null when the device has none.
        /// </summary>
        IFirmwareCommandInfo ModuleDataCollectionRateCommandInfo { get; }
    }
}
