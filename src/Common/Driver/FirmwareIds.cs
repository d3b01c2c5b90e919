using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver
{
    /// <summary>
    /// The firmware command ids of the module IcDriver runs: the one place where the driver numbers
    /// them. The files name only the data reads (system command 2: ED id 1, QD id 3) and the ids of
    /// the firmware download that get the long timeout (system command 3: 2 and 3).
    /// Every other command uses system command 1 and an id from the blocks below: in a command
    /// table, the getter of a key is block + 2 * index (the key's enum value, or its position in a
    /// calibration list) and its setter the next id. The emulators register whatever the tables
    /// say, so no two devices may share an id (ids have 12 bits, up to 0xFFF).
    /// </summary>
    public static class FirmwareIds
    {
        /// <summary>
        /// Detectors: 0x200 ids each, split into the four blocks below.
        /// </summary>
        public static readonly IDictionary<ConfigNode, ushort> Detectors = new Dictionary<ConfigNode, ushort>
        {
            { ConfigNode.ED, 0x200 },
            { ConfigNode.ED2, 0x400 },
            { ConfigNode.QD, 0x600 },
            { ConfigNode.CD, 0x800 },
            { ConfigNode.CD2, 0xA00 },
        };

        /// <summary>DetectorCommandType, from the detector's id.</summary>
        public const ushort DetectorCommands = 0x000;
        /// <summary>EDCommandType or QDCommandType, from the detector's id.</summary>
        public const ushort DeviceCommands = 0x040;
        /// <summary>AnalogOutCommandType, from the detector's id.</summary>
        public const ushort AnalogOutCommands = 0x080;
        /// <summary>Calibration ids, from the detector's id.</summary>
        public const ushort CalibrationCommands = 0x100;

        /// <summary>
        /// Temperature devices (TemperatureOption): 0x40 ids each.
        /// </summary>
        public static readonly IDictionary<ConfigNode, ushort> Temperatures = new Dictionary<ConfigNode, ushort>
        {
            { ConfigNode.CellHeater, 0xC00 },
            { ConfigNode.Column_TC, 0xC40 },
            { ConfigNode.Compartment_TC, 0xC80 },
        };

        /// <summary>
        /// Relays, valves and TTL inputs: InputOutputSize ids each, in the order of IcDriver's list.
        /// </summary>
        public const ushort InputsOutputs = 0xD00;
        public const ushort InputOutputSize = 8;

        /// <summary>
        /// Firmware download: start (own), block and end (named by the download timeout).
        /// </summary>
        public const byte DownloadSystemCommand = 3;
        public const ushort DownloadStart = 1;
        public const ushort DownloadBlock = 2;
        public const ushort DownloadEnd = 3;

        public static ushort Getter(int block, int index)
        {
            return (ushort)(block + 2 * index);
        }

        public static ushort Setter(int block, int index)
        {
            return (ushort)(block + 2 * index + 1);
        }
    }
}
