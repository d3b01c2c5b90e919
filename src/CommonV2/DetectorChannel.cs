/*
 * Builds a Common detector channel from CommonV2 channel data. The CommonV2 data is converted into
 * Common data inside the base constructor's argument list. The conversion is static because it
 * runs before this instance exists.
 */
using System;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// The Common detector channel, created from the CommonV2 channel data (display limits plus
    /// separate noise and drift parameters).
    /// </summary>
    public class DetectorChannel : Common.DetectorChannel
    {
        /// <summary>
        /// The conversion runs before the base constructor, so a null detectorChannelData is
        /// rejected before any base code sees it.
        /// </summary>
        public DetectorChannel(IDDK ddk, IDevice ownerDevice, string helpId, ConfigNode configNode,
                               DetectorChannelData detectorChannelData)
            : base(ddk, ownerDevice, helpId, configNode, ToCommonData(configNode, detectorChannelData))
        {
        }

        /// <summary>
        /// Copies every value, so limits the driver changed in the CommonV2 data are kept.
        /// </summary>
        private static Common.DetectorChannelData ToCommonData(ConfigNode configNode, DetectorChannelData data)
        {
            if (data == null)
            {
                // The exception names the public constructor's parameter rather than this method's
                // data, so it matches what the caller passed.
                throw new ArgumentNullException("detectorChannelData");
            }

            var noiseDrift = data.NoiseDriftParameters;

            // ChannelParameters goes to the constructor. The initializer sets every other value
            // after the constructor returns, so these values replace any that the Common
            // constructor set.
            return new Common.DetectorChannelData(configNode, data.ChannelParameters)
            {
                SignalMin = data.SignalMin,
                SignalMax = data.SignalMax,
                SignalDigits = data.SignalDigits,
                SignalFactorDigits = data.SignalFactorDigits,
                PhysicalQuantity = data.PhysicalQuantity,
                DeltaMin = data.DeltaMin,
                DeltaMax = data.DeltaMax,
                DeltaDigits = data.DeltaDigits,
                DriftMin = noiseDrift.DriftMin,
                DriftMax = noiseDrift.DriftMax,
                DriftDigits = noiseDrift.DriftDigits,
                DefaultDriftLimit = noiseDrift.DefaultDriftLimit,
                NoiseMin = noiseDrift.NoiseMin,
                NoiseMax = noiseDrift.NoiseMax,
                NoiseDigits = noiseDrift.NoiseDigits,
                DefaultNoiseLimit = noiseDrift.DefaultNoiseLimit
            };
        }
    }
}
