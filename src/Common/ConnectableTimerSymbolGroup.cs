/*
 * Gives derived symbol groups a timer that is created on first use. Initialize starts it, each
 * tick calls the overridable OnTimerElapsed, and Dispose unhooks and releases it.
 */
using System;
using System.Timers;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public abstract class ConnectableTimerSymbolGroup : ConnectableSymbolGroup, IDisposable
  {
    /// <summary>
    /// Default tick period in milliseconds.
    /// </summary>
    private static readonly int s_TimerInterval = 60;
    private Timer m_Timer = null;

    public int TimerInterval
    {
      set
      {
        Timer.Interval = value;
      }
    }

    /// <summary>
    /// The timer is built on first access, so setting TimerInterval before Initialize affects the
    /// same timer that Initialize later starts.
    /// </summary>
    private Timer Timer
    {
      get
      {
        if(m_Timer == null)
        {
          m_Timer = new Timer();
          m_Timer.Interval = s_TimerInterval;
          m_Timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
        }
        return m_Timer;
      }
    }

    protected void Initialize()
    {
      Timer.Start();
    }

    /// <summary>
    /// Ticks arrive on thread-pool threads because no SynchronizingObject is set.
    /// </summary>
    protected virtual void OnTimerElapsed(object source, ElapsedEventArgs e)
    {
    }

    /// <summary>
    /// Afterwards m_Timer is null, so a later Timer access would build a new timer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if(disposing && m_Timer != null)
      {
        m_Timer.Elapsed -= new ElapsedEventHandler(OnTimerElapsed);
        m_Timer.Close();
        m_Timer.Dispose();
        m_Timer = null;
      }
    }

    #region IDisposable Members

    public void Dispose()
    {
      this.Dispose(true);

      GC.SuppressFinalize(this);
    }

    #endregion
  }

}
