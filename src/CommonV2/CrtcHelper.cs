namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Values shared by the CRTC and suppressor usage blocks.
    /// </summary>
    internal static class CrtcHelper
    {
        /// <summary>
        /// Voltage applied while the simulated exposure accumulated. The exposures are stored in
        /// volt-minutes, so the simulated 300 minutes are 300 * VoltageFactor.
        /// </summary>
        internal static readonly float VoltageFactor = 1.0f;
    }
}
