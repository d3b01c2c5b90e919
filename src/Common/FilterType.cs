namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// The filter a DetectorFilter puts in front of its channel. The step given with it is the
    /// number of input points per output point (the downsampling factor for FirFilterLong).
    /// </summary>
    public enum FilterType
    {
        /// <summary>
        /// Points go to the channel unchanged.
        /// </summary>
        NoFilter,

        /// <summary>
        /// Averages each run of step points to one point (SimpleAverageFilter).
        /// </summary>
        FilterFast,

        /// <summary>
        /// Adaptive averaging with a fixed output step (AverageFilter).
        /// </summary>
        AverageFilter,

        /// <summary>
        /// Passes every step-th point (DownsamplingFilter).
        /// </summary>
        DownsamplingFilter,

        /// <summary>
        /// Low-pass FIR filter that emits every step-th result (FirFilterLong).
        /// </summary>
        FirFilterLong,

        /// <summary>
        /// CommonV2's name for averaging on; filters as FilterFast.
        /// </summary>
        Average,

        /// <summary>
        /// CommonV2's name for averaging off; filters as DownsamplingFilter.
        /// </summary>
        Moving
    }
}
