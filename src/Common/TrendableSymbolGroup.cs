/*
 * Writes one averaged reading to the device audit trail when a trend deadline is reached.
 * InitializeTrend picks which device events arm the deadline in TrendDateTime, then starts the
 * inherited timer. Derived code feeds readings through LogTrendIfDataIsInTime into a queue that
 * keeps the latest twelve. The deadline is checked both by each timer tick and by each new
 * reading. Hold and Resume broadcasts pause the deadline, Reset disarms it, and TrendToAudit logs
 * the average and disarms it as well.
 */
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public class TrendableSymbolGroup : ConnectableTimerSymbolGroup
  {
    private IDDK m_DDK;
    private Symbols.IDevice m_Device;
    private TrendFunction m_TrendFunction;
    private TimeSpan m_Seconds;
    /// <summary>
    /// When a 13th reading arrives, the oldest one is dropped.
    /// </summary>
    private static readonly int s_MaxQueue = 12;
    private Queue<double> m_TrendQueue = new Queue<double>();
    private string m_Unit;
    private bool m_TrendHold;
    private DateTime m_TrendHoldTime;
    private string m_Name;
    private int m_Precision;
    
    protected string TrendUnit
    {
      get;
      set;
    }

    public bool TrendHold
    {
      get
      {
        return m_TrendHold;
      }
    }

    public DateTime? TrendDateTime
    {
      get;
      set;
    }

    /// <summary>
    /// Zero seconds is allowed and means the log is written at the first check after arming.
    /// </summary>
    public void InitializeTrend(IDDK ddk, Symbols.IDevice device, TrendFunction trendFunction, int seconds, int precision, string unit, string name)
    {
      if(ddk == null)
      {
        throw new ArgumentNullException("ddk");
      }
      if(device == null)
      {
        throw new ArgumentNullException("device");
      }
      if(0 > seconds)
      {
        throw new ArgumentOutOfRangeException("seconds");
      }

      m_DDK = ddk;
      m_Device = device;
      m_TrendFunction = trendFunction;
      m_Seconds = TimeSpan.FromSeconds(seconds);

      // Broadcasts are subscribed only for the two program-based functions, but the switch in
      // OnBroadcast also handles Hold, Resume and Reset.
      if(trendFunction == TrendFunction.ProgramStart || trendFunction == TrendFunction.ProgramTime)
      {
        m_Device.OnBroadcast += OnBroadcast;
      }

      // Acquisition events exist only when the device is a channel; for other devices, the AcqOn
      // and AcqOff functions never arm or fire.
      var channel = m_Device as Symbols.IChannel;
      if(channel != null)
      {
        channel.AcquisitionOnCommand.OnCommand += OnAcquisitionOn;
        if(trendFunction == TrendFunction.AcqOff)
        {
          channel.OnDataFinished += OnDataFinished;
        }
      }

      m_Unit = unit;
      // A null name falls back to the device name in the log text.
      m_Name = name == null ? m_Device.Name : name;
      m_Precision = precision;

      Initialize();
    }

    public void InitializeTrend(IDDK ddk, Symbols.IDevice device, TrendFunction trendFunction, int seconds, int precision, CmHelpers.UnitConversion.PhysUnitEnum physicalUnit, string name)
    {
      // The physical unit None gives an empty unit string instead of a unit name.
      string unit = physicalUnit != CmHelpers.UnitConversion.PhysUnitEnum.None ? CmHelpers.UnitConversionEx.PhysUnitName(physicalUnit) : string.Empty;

      InitializeTrend(ddk, device, trendFunction, seconds, precision, unit, name);
    }

    protected void SetTrendDateTime(TrendFunction trendFunction)
    {
      if(m_TrendFunction == trendFunction)
      {
        // Arms the deadline only when the caller's function matches the configured one. AcqOff
        // uses a zero offset, so its deadline is the current time.
        TrendDateTime = DateTime.Now + TimeSpan.FromSeconds(trendFunction != TrendFunction.AcqOff ? m_Seconds.TotalSeconds : 0);
      }
    }

    /// <summary>
    /// Reaching the deadline here logs even when no new reading has arrived, as long as the queue
    /// holds data.
    /// </summary>
    protected override void OnTimerElapsed(object source, System.Timers.ElapsedEventArgs e)
    {
      if(TrendDateTime != null && !TrendHold)
      {
        if(DateTime.Now >= TrendDateTime)
        {
          TrendToAudit();
        }
      }
    }

    private void OnDataFinished(Symbols.DataFinishedEventArgs args)
    {
      if(TrendFunction.AcqOff == m_TrendFunction)
      {
        TrendToAudit();
      }
    }

    private void OnAcquisitionOn(Symbols.CommandEventArgs args)
    {
      if(TrendFunction.AcqOn == m_TrendFunction)
      {
        SetTrendDateTime(m_TrendFunction);
      }
    }

    /// <summary>
    /// Each arming broadcast resets the deadline to now plus the configured seconds, replacing any
    /// earlier deadline.
    /// </summary>
    private void OnBroadcast(Symbols.BroadcastEventArgs args)
    {
      switch(args.Broadcast)
      {
        case Symbols.Broadcast.InjectionStart:
          if(TrendFunction.ProgramStart == m_TrendFunction)
          {
            TrendDateTime = DateTime.Now + m_Seconds;
          }
          break;
        
        case Symbols.Broadcast.Hold:
          m_TrendHold = true;
          m_TrendHoldTime = DateTime.Now;
          break;

        case Symbols.Broadcast.Resume:
          // Moves the deadline back by the length of the hold. With a deadline of 10:00:30, a hold
          // at 10:00:10 and a resume at 10:00:25, the new deadline is 10:00:45. A null deadline
          // stays null.
          TrendDateTime = TrendDateTime + ( DateTime.Now - m_TrendHoldTime );
          m_TrendHold = false;
          break;

        case Symbols.Broadcast.Calibration:
          if(TrendFunction.ProgramTime == m_TrendFunction)
          {
            TrendDateTime = DateTime.Now + m_Seconds;
          }
          break;

        case Symbols.Broadcast.Reset:
          TrendDateTime = null;
          break;
      }
    }

    protected virtual void EnqueueTrendData(double? data)
    {
      m_TrendQueue.Enqueue(data.Value);
      if(m_TrendQueue.Count > s_MaxQueue)
      {
        m_TrendQueue.Dequeue();
      }
    }

    /// <summary>
    /// The reading is queued even when nothing is armed, so the average also covers readings taken
    /// before the deadline.
    /// </summary>
    protected virtual void LogTrendIfDataIsInTime(double value)
    {
      EnqueueTrendData (value);

      if(TrendDateTime != null && !TrendHold)
      {
        if(DateTime.Now >= TrendDateTime)
        {
          // AcqOff is left to OnDataFinished, so a new reading alone never logs it.
          if(m_TrendFunction != TrendFunction.AcqOff)
          {
            TrendToAudit();
          }
        }
      }
    }

    private void TrendToAudit()
    {
      if(m_TrendQueue.Count > 0)
      {
        double results = DriverHelper.OlympicAverage(System.Linq.Enumerable.ToList(m_TrendQueue));

        string decimalPoints = m_Precision.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Precision 2 builds the format "{1:F2}", giving a line such as "name: 3.14 unit".
        // TrendUnit, when set, replaces the unit passed to InitializeTrend.
        string message = String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}: {1:F" + decimalPoints + "} {2}", m_Name, results, TrendUnit ?? m_Unit);

        m_Device.AuditMessage(Symbols.AuditLevel.Info, message);
      }

      // Disarms the deadline so that each arming produces at most one audit line. The queue is
      // kept for later averages.
      TrendDateTime = null;
    }
  }
}
