using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters
{
    /// <summary>
    /// A filter that averages n input points to 1 output point
    /// </summary>
    public class SimpleAverageFilter : IDataFilter<long>
    {
        #region Properties

        private IDataFilter<long> m_NextFilter;

        /// <summary>
        /// Gets or sets the next filter in the filter queue
        /// </summary>
        public IDataFilter<long> NextFilter
        {
            get
            {
                return m_NextFilter;
            }
            set
            {
                if(value == null)
                {
                    throw new ArgumentNullException("value");
                }

                m_NextFilter = value;
            }
        }

        private int m_BunchWidth;

        /// <summary>
        /// Gets or sets the bunch width.
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException" accessor="set">value</exception>
        public int BunchWidth
        {
            get
            {
                return m_BunchWidth;
            }
            set
            {
                //At least 1, and maximal 1024 samples
                if(value < 1 || value > 1024)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                m_BunchWidth = value;
            }
        }

        /// <summary>
        /// Holds the points of the current bunch. Bunches do not overlap.
        /// </summary>
        private readonly List<long> m_Points = new List<long>();

        #endregion

        /// <summary>
        /// Creates a new instance of the class <see cref="SimpleAverageFilter"/>
        /// </summary>
        /// <param name="nextFilter">The next filter in the filtering queue</param>
        /// <param name="bunchWidth">Width of the bunches.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="System.ArgumentOutOfRangeException">bunchWidth</exception>
        public SimpleAverageFilter(IDataFilter<long> nextFilter, int bunchWidth)
        {
            NextFilter = nextFilter;

            BunchWidth = bunchWidth;            
        }

        /// <summary>
        /// Adds a point to the filter
        /// </summary>
        /// <param name="point">The point.</param>
        public void AddPoint(long point)
        {
            m_Points.Add(point);

            if (m_Points.Count >= BunchWidth)
            {
                // Averaged as double, so values beyond 2^53 lose precision. Math.Round rounds
                // midpoints to even: 1 and 2 give 2, and 2 and 3 also give 2.
                long newPoint = (long)Math.Round(m_Points.Select(item => (double)item).Average());
                // Cleared before forwarding, so the next bunch starts empty by the time the next
                // filter runs.
                m_Points.Clear();
                NextFilter.AddPoint(newPoint);
            }

        }

    }
}
