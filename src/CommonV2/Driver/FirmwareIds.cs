using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Driver
{
    /// <summary>
    /// The firmware command ids of the module IcDriverV2 runs: the one place where the driver
    /// numbers them. A packet carries the id as four decimal digits (up to 9999). The library names
    /// its own: the default data uploads (UploadData 0, 1, 3), the handshakes (GetAll 2, GetConfig 5,
    /// ChangesCount 6, SingleChange 7), the error poll (Error 0) and the emulator's change request
    /// (Get 9999). Every other command uses an id from the blocks below: in a command table the id
    /// of a key is block + its enum value (or its position in a calibration list), shared by its
    /// Get and Set. The emulators register whatever the tables say, so no two devices may share
    /// an id.
    /// </summary>
    public static class FirmwareIds
    {
        /// <summary>
        /// Detectors: 1000 ids each, split into the four blocks below.
        /// </summary>
        public static readonly IDictionary<ConfigNode, ushort> Detectors = new Dictionary<ConfigNode, ushort>
        {
            { ConfigNode.ED, 1000 },
            { ConfigNode.ED2, 2000 },
            { ConfigNode.QD, 3000 },
            { ConfigNode.CD, 4000 },
            { ConfigNode.CD2, 5000 },
        };

        /// <summary>DetectorCommandType, from the detector's id.</summary>
        public const ushort DetectorCommands = 0;
        /// <summary>EDCommandType or QDCommandType, from the detector's id.</summary>
        public const ushort DeviceCommands = 100;
        /// <summary>AnalogOutCommandType, from the detector's id.</summary>
        public const ushort AnalogOutCommands = 200;
        /// <summary>Calibration ids, from the detector's id.</summary>
        public const ushort CalibrationCommands = 300;

        /// <summary>
        /// Temperature devices: TemperatureOption from the device's id, its calibration ids from
        /// the device's id + TemperatureCalibrationCommands.
        /// </summary>
        public static readonly IDictionary<ConfigNode, ushort> Temperatures = new Dictionary<ConfigNode, ushort>
        {
            { ConfigNode.CellHeater, 6000 },
            { ConfigNode.Column_TC, 6200 },
            { ConfigNode.Compartment_TC, 6400 },
        };

        public const ushort TemperatureCalibrationCommands = 100;

        /// <summary>
        /// Relays, valves and TTL inputs: InputOutputSize ids each, in the order of IcDriver's list.
        /// </summary>
        public const ushort InputsOutputs = 7000;
        public const ushort InputOutputSize = 10;

        /// <summary>
        /// The usage blocks (one Get each) and the hardware options (one Get each, in the order of
        /// IcDriverV2's list).
        /// </summary>
        public const ushort CartridgeBlock = 8000;
        public const ushort SuppressorBlock = 8001;
        public const ushort HardwareOptions = 8100;
    }
}
