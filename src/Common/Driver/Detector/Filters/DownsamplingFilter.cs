using System;

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters
{
    /// <summary>
    /// A filter used to reduce the rate of points
    /// </summary>
    public class DownsamplingFilter<T> : IDataFilter<T>
    {
        #region Properties

        /// <summary>
        /// Position within the current group of Factor points; 0 means the next point is forwarded.
        /// </summary>
        private int m_Counter = 0;

        private int m_Factor;

        /// <summary>
        /// Gets the factor used to downsample
        /// </summary>
        public int Factor
        {
            get 
            { 
                return m_Factor;
            }
            set
            {
                // Zero is rejected because the modulo in AddPoint would divide by it.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                // Setting the same factor keeps the current phase. A new factor restarts the
                // count, so the next point is forwarded.
                if (value != m_Factor)
                {
                    m_Factor = value;
                    //Reset the point counter
                    m_Counter = 0;
                }
                
            }
        }

        private IDataFilter<T> m_NextFilter;

        /// <summary>
        /// Gets or sets the next filter in the filter queue
        /// </summary>
        public IDataFilter<T> NextFilter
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

        #endregion

        /// <summary>
        /// Creates a new instance of the class <see cref="DownsamplingFilter%lt;T%gt;"/>
        /// </summary>
        /// <param name="nextFilter">The next filter in the filtering queue</param>
        /// <param name="factor">The downsampling factor</param>
        /// <exception cref="System.ArgumentNullException">nextFilter</exception>        
        public DownsamplingFilter(IDataFilter<T> nextFilter, int factor)
        {            
            NextFilter = nextFilter;
            // m_Factor starts at 0 and factor must be positive, so this assignment always resets
            // the counter.
            Factor = factor;
        }

        /// <summary>
        /// Adds a point to the filter
        /// </summary>
        /// <param name="point">The point to be added.</param>
        public void AddPoint(T point)
        {
            //call the next filter only if the factor is reached
            if (m_Counter == 0)
            {
                // Forwards the first point and every Factor-th one after it: factor 3 passes the
                // 1st, 4th and 7th points.
                NextFilter.AddPoint(point);
            }

            //sets the counter forward for the next point
            m_Counter = (m_Counter + 1) % Factor;
        }
    }

}
