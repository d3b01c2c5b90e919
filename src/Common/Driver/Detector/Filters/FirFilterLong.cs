using System;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters
{
    /// <summary>
    /// A FIR filter for long data
    /// </summary>
    public class FirFilterLong:IDataFilter<long>
    {
        /// <summary>
        /// Defines the taps for a low pass filter (0-2 Hz)
        /// </summary>
        public static readonly int[] LowPass = { 5519090, 3728867, 6157862, 8468064, 10131423, 10737418, 10131423, 8468064, 6157862, 3728867, 5519090 };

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
        
        //A circular point buffer
        private readonly long[] m_Points = new long[79];

        private int[] m_Taps;

        /// <summary>
        /// Gets or sets the taps used for the filter
        /// </summary>
        public int[] Taps
        {
            get
            {
                return m_Taps;
            }
            set
            {
                // At most 79 taps, because each output reads that many past points from the
                // 79-slot buffer.
                if (value==null || value.Length == 0 || value.Length > m_Points.Length)
                {
                    throw new ArgumentException("value");
                }

                // Compared by reference. Editing the current array in place and assigning it again
                // does not recompute m_Scale.
                if (value != m_Taps)
                {
                    m_Taps = value;
                    SetGainCore();
                }
            }
        }        

        private int m_PointIndex=0;
        private int m_SampleCount=0;
        private bool m_Reset;
        /// <summary>
        /// Sum of the taps divided by Gain, so a constant input comes out multiplied by Gain. The
        /// LowPass taps sum to 78748030, giving a scale of 78748030 at gain 1 and 39374015 at gain
        /// 2.
        /// </summary>
        private long m_Scale;
        private double m_Gain;

        /// <summary>
        /// Gets or sets the gain.
        /// </summary>
        /// <value>The gain.</value>
        public double Gain
        {
            get
            {
                return m_Gain;
            }
            set
            {
                if(value<=0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                if(value!=m_Gain)
                {
                    m_Gain = value;
                    SetGainCore();
                }                
            }
        }

        /// <summary>
        /// Gets or sets the downsampling factor.
        /// </summary>
        /// <value>The downsampling factor.</value>
        public int Downsampling
        {
            get;
            set;
        }


        #endregion

        /// <summary>
        /// Creates a new instance of the class <see cref="FirFilterLong"/> with a low pass filter
        /// </summary>
        public FirFilterLong(IDataFilter<long> nextFilter):this(nextFilter, LowPass)
        { }

        /// <summary>
        /// Creates a new instance of the class <see cref="FirFilterLong"/>
        /// </summary>
        /// <param name="nextFilter">The next filter in the filtering queue</param>
        /// <param name="taps">The filter taps.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="System.ArgumentException">taps</exception>
        public FirFilterLong(IDataFilter<long> nextFilter, params int[] taps)
        {
            NextFilter = nextFilter;
            Downsampling = 1;
            // Set through the field because the Gain setter would call SetGainCore before any taps
            // exist. It must be set before Taps, since the Taps setter divides by it.
            m_Gain = 1;

            Reset();
            
            Taps = taps;
        }        

        /// <summary>
        /// Adds a point to the filter
        /// </summary>
        /// <param name="point"></param>
        public void AddPoint(long point)
        {
            m_Points[m_PointIndex++] = point;

            if (m_PointIndex >= m_Points.Length)
            {
                m_PointIndex = 0;
                // Only reached on the first point after Reset. Filling the whole history with that
                // point makes a constant input give its own value from the first output on.
                if (m_Reset)
                {
                    m_Reset = false;
                    for (int index = 0; index < m_Points.Length;index++)
                    {
                        m_Points[index] = point;
                    }
                }
            }

            // Emits one output per Downsampling inputs. A value of 1 or less emits on every point.
            if(++m_SampleCount>=Downsampling)
            {
                m_SampleCount = 0;

                int historyIndex=m_PointIndex;
                int count = Taps.Length;
                long sum = 0;
                while(count>0)
                {
                    //Current point included
                    count--;
                    // Walks backward from the newest point, pairing it with the last tap and older
                    // points with earlier taps.
                    historyIndex--;
                    if (historyIndex < 0)
                    {
                        historyIndex = m_Points.Length - 1;
                    }
                    // With the positive LowPass taps the sum stays within long only while points
                    // stay below about 1.17e11 in magnitude (78748030 × 1.17e11 ≈ 9.2e18).
                    sum += m_Points[historyIndex] * Taps[count];
                }
                // Integer division truncates toward zero.
                NextFilter.AddPoint(sum / m_Scale);
            }
        }

        /// <summary>
        /// Resets the filter.
        /// </summary>
        public void Reset()
        {
            m_Reset = true;
            // Parking the index on the last slot makes the next point wrap it to 0 and trigger the
            // buffer fill in AddPoint.
            m_PointIndex = m_Points.Length - 1;
            m_SampleCount = 0;
        }
        



        private void SetGainCore()
        {
            long sum = Taps.Aggregate(0L, (currentSum, nextValue) => currentSum + nextValue);
            // Truncated to long: a tap sum of 10 at gain 3 gives a scale of 3, not 3.33.
            m_Scale = (long)(sum/Gain);
            // A zero scale (taps summing to zero, or to less than the gain) leaves the sum unscaled.
            if (m_Scale == 0)
            {
                m_Scale = 1;
            }
        }
    }
}
