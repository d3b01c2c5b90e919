using System;
using System.Timers;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Provides basic connectable SymbolGroup with timer capability
    /// </summary>
    public abstract class ConnectableTimerSymbolGroup : ConnectableSymbolGroup, IDisposable
    {
        /// <summary>
        /// Default timer interval
        /// </summary>
        static readonly int s_TimerInterval = 60;

        /// <summary>
        /// Use for TimeElapsed critical sections
        /// </summary>
        public static readonly object TimeElapsedLock = new object();

        /// <summary>
        /// This is a System.Timers.Timer, so Elapsed runs on a thread-pool thread, concurrently
        /// with the rest of the driver. TimeElapsedLock is provided for that case.
        /// </summary>
        Timer m_Timer;
		
		/// <summary>
        /// Constructor
        /// </summary>
        protected ConnectableTimerSymbolGroup()
	    {
	
	    }

        #region Properties
        
        /// <summary>
        /// Setting the interval after the first time elapsed event fires will not change
        /// the interval until after the next time elapsed event
        /// </summary>
        public int TimerInterval 
        {
            set
            {
                // Setting the interval creates the timer if it does not exist yet, but does not
                // start it. The unit is milliseconds.
                Timer.Interval = value;
            }
        }

        private Timer Timer
        {
            get
            {
                if (m_Timer == null)
                {
                    // The default Interval of 60 is in milliseconds, so the handler runs about 16
                    // times a second.
                    m_Timer = new Timer {Interval = s_TimerInterval};
                    m_Timer.Elapsed += OnTimeElapsed;
                }
                return m_Timer;
            }
        }

        #endregion
        
        #region Methods

        /// <summary>
        /// Start the timer.
        /// </summary>
        protected void Initialize()
        {
            Timer.Start();
        }

		/// <summary>
		/// Do nothing,override this function to do something when the timer elapsed.
		/// </summary>
        protected virtual void OnTimeElapsed(Object source, ElapsedEventArgs e)
        {
            return;
        }
        #endregion

		#region Dispose methods
        /// <summary>
        /// Implementation of the dispose pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The Timer getter is lazy. Calling Initialize or setting TimerInterval after Dispose
            // quietly creates a new timer.
            if (disposing && m_Timer != null)
            {
                // The handler is detached before closing so that no further Elapsed callbacks
                // reach this object.
                m_Timer.Elapsed -= OnTimeElapsed;
                m_Timer.Close();
                m_Timer.Dispose();
                m_Timer = null;
            }
        }

        /// <summary>
        /// IDisposable.Dispose implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
