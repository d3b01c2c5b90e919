using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters
{
    /// <summary>
    /// An interface for all filter types
    /// </summary>
    /// <typeparam name="T">The point type</typeparam>
    public interface IDataFilter<T>
    {
        /// <summary>
        /// Adds a Point to the filter.
        /// </summary>
        /// <param name="point"></param>
        void AddPoint(T point);
    }

    /// <summary>
    /// Extension methods for filters
    /// </summary>
    public static class FilterHelper
    {
        /// <summary>
        /// Adds the points.
        /// </summary>
        /// <typeparam name="T">point type</typeparam>
        /// <param name="filter">The filter.</param>
        /// <param name="points">The points.</param>
        public static void AddPoints<T>(this IDataFilter<T> filter, IEnumerable<T> points)
        {
            // Points are pushed one at a time in enumeration order, so a stateful filter sees the
            // same sequence as with repeated AddPoint calls. The sequence is enumerated once.
            foreach(T p in points)
            {
                filter.AddPoint(p);
            }
        }
    }

}
