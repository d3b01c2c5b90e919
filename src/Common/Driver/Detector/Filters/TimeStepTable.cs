using System;

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters
{
    /// <summary>
    /// The legal distances between two output points of the AverageFilter, in input points
    /// (10 ms each), ascending: the 1-2-2.5-4-5 series from 10 ms to 100 s.
    /// </summary>
    public static class TimeStepTable
    {
        /// <summary>
        /// Upper limit of the automatically chosen step: 1000 points, 10 s.
        /// </summary>
        public const Int32 MAX_STEP_LIMIT = 1000;

        /// <summary>
        /// Legal steps, ascending. The largest entries lie above MAX_STEP_LIMIT, so the search in
        /// AverageFilter.Store, which starts from a step of at most about twice the limit, always
        /// ends on an entry.
        /// </summary>
        public static readonly Int64[] Values =
        {
            1, 2, 4, 5,
            10, 20, 25, 40, 50,
            100, 200, 250, 400, 500,
            1000, 2000, 2500, 4000, 5000,
            10000
        };

        /// <summary>
        /// Returns the smallest legal step not below step, or the largest legal step if step is
        /// above all of them. Example: 3 gives 4, 50 gives 50.
        /// </summary>
        public static Int64 NextLegalStep(Int64 step)
        {
            foreach (var value in Values)
            {
                if (value >= step)
                {
                    return value;
                }
            }
            return Values[Values.Length - 1];
        }
    }
}
