namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Channel limits of the conductivity detector. Signal, delta and noise are in µS, drift in
    /// µS/h.
    /// </summary>
    public static class CDConstants
    {
        public static readonly double CDSignalMin = -10000.0;
        public static readonly double CDSignalMax = 10000.0;
        public static readonly int CDSignalDigits = 5;
        public static readonly int CDSignalFactorDigits = 3;
        public static readonly string CDPhysicalQuantity = "Conductivity";

        /// <summary>
        /// A delta spans at most the whole signal range.
        /// </summary>
        public static readonly double CDDeltaMin = -20000.0;
        public static readonly double CDDeltaMax = 20000.0;
        public static readonly int CDDeltaDigits = 5;

        public static readonly double CDDriftMin = 0.0;
        public static readonly double CDDriftMax = 1000.0;
        public static readonly int CDDriftDigits = 4;
        public static readonly double CDDefaultDriftLimit = 0.1;

        public static readonly double CDNoiseMin = 0.0;
        public static readonly double CDNoiseMax = 1000.0;
        public static readonly int CDNoiseDigits = 5;
        public static readonly double CDDefaultNoiseLimit = 0.005;
    }
}
