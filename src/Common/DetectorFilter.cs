using System;
using Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Entry of a detector channel's filter chain. SetFilterData builds a new filter of the given
    /// type and step in front of the channel, which receives the filtered points through its
    /// AddPoint. Each call starts the filter empty, so no points of an earlier run are carried
    /// over.
    /// </summary>
    public class DetectorFilter : IDataFilter<long>
    {
        private readonly DetectorChannel m_Output;
        private IDataFilter<long> m_Filter;

        public FilterType FilterType { get; private set; }

        /// <summary>
        /// Input points per output point, as given to SetFilterData.
        /// </summary>
        public int Step { get; private set; }

        public DetectorFilter(DetectorChannel output)
        {
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            m_Output = output;
            SetFilterData(FilterType.NoFilter, 1);
        }

        public void SetFilterData(FilterType filterType, int step)
        {
            switch (filterType)
            {
                case FilterType.FilterFast:
                case FilterType.Average:
                    m_Filter = new SimpleAverageFilter(m_Output, step);
                    break;
                case FilterType.AverageFilter:
                    m_Filter = new AverageFilter(m_Output, step);
                    break;
                case FilterType.DownsamplingFilter:
                case FilterType.Moving:
                    m_Filter = new DownsamplingFilter<long>(m_Output, step);
                    break;
                case FilterType.FirFilterLong:
                    m_Filter = new FirFilterLong(m_Output) { Downsampling = step };
                    break;
                default:
                    m_Filter = m_Output;
                    break;
            }

            FilterType = filterType;
            Step = step;
        }

        public void AddPoint(long point)
        {
            m_Filter.AddPoint(point);
        }
    }
}
