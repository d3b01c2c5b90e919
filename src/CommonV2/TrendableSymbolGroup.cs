using System;
using System.Collections.Generic;
using System.Globalization;
using CmHelpers;
using CmHelpers.UnitConversion;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;
using System.Timers;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Provides basic trendable SymbolGroup form symbols
    /// </summary>
    public class TrendableSymbolGroup : ConnectableTimerSymbolGroup
    {
        #region Fields

        IDDK m_Ddk;
        IDevice m_Device;

        TrendFunction m_TrendFunction;

        TimeSpan m_Seconds = TimeSpan.Zero;
        string m_Unit;

        bool m_TrendHold;
        DateTime m_TrendHoldTime;

        readonly Queue<double> m_TrendQueue = new Queue<double>();
        static readonly int s_MaxQueue = 12;

        #endregion
        #region Properties

        /// <summary>
        /// Gets the number of digits to the right of the decimal point 
        /// to display in the audit message
        /// </summary>
        protected int TrendPrecision { get; set; }

        /// <summary>
        /// Gets the string to display as the Unit
        /// </summary>
        protected string TrendUnit { get; set; }

        /// <summary>
        /// Gets the display name
        /// </summary>
        protected string TrendName { get; set; }

        /// <summary>
        /// Audit level used for the trend audit message
        /// </summary>
        protected AuditLevel TrendAuditLevel { get; set; }

        /// <summary>
        /// Public Getter
        /// </summary>
        public bool TrendHold
        {
            get { return m_TrendHold; }
        }

        #endregion
        /// <summary>
        /// Initialize this symbol group
        /// </summary>
        /// <param name="ddk">Device Development Kit.</param>
        /// <param name="device">The chromeleon device.</param>
        /// <param name="trendFunction">On which event to start the trend.</param>
        /// <param name="seconds">In how many seconds to trend the current value?</param>
        /// <param name="precision">How many digits after the decimal point?</param>
        /// <param name="unit">What is the unit of the displayed value?</param>
        /// <param name="name">The optional name of the underlying device.</param>
        public void InitializeTrend(IDDK ddk, IDevice device, TrendFunction trendFunction, 
											int seconds, int precision, string unit, string name)
        {
			if (ddk == null)
			{
				throw new ArgumentNullException("ddk");
			}
			
            if (device == null)
			{
				throw new ArgumentNullException("device");
			}
			
            if (seconds < 0)
				throw new ArgumentOutOfRangeException("seconds");

            m_Ddk = ddk;
            m_Device = device;
            m_TrendFunction = trendFunction;
            m_Seconds = TimeSpan.FromSeconds(seconds);

            // Broadcasts are only subscribed for ProgramStart and None. For the other trend
            // functions, Hold, Continue and ProgramCompleted are never seen, and there is no pause
            // or reset.
            if (trendFunction == TrendFunction.ProgramStart ||
                trendFunction == TrendFunction.None)
            {
                m_Device.OnBroadcast += OnBroadcast;
            }

            // This resets to Info on every initialization. A derived class may set its audit
            // level after calling InitializeTrend.
            TrendAuditLevel = AuditLevel.Info;
            var channel = m_Device as IChannel;
            if (channel != null)
            {
                // Every channel subscribes to AcquisitionOn. OnAcquisitionOn itself ignores it
                // unless the function is AcqOn.
                channel.AcquisitionOnCommand.OnCommand += OnAcquisitionOn;
                if (trendFunction == TrendFunction.AcqOff)
                    channel.OnDataFinished += OnDataFinished;
            }

            m_Unit = unit;
            TrendName = name ?? m_Device.Name;
            TrendPrecision = precision;

            // Each call subscribes the handlers again, so initializing twice delivers every event
            // twice.
            Initialize();
        }

        /// <summary>
        /// Initialize this symbol group using a physical unit.
        /// </summary>
        /// <param name="ddk">Device Development Kit.</param>
        /// <param name="device">The chromeleon device.</param>
        /// <param name="trendFunction">On which event to start the trend.</param>
        /// <param name="seconds">In how many seconds to trend the current value?</param>
        /// <param name="precision">How many digits after the decimal point?</param>
        /// <param name="physicalUnit">What is the physical unit of the displayed value?</param>
        /// <param name="name">The optional name of the underlying device.</param>
        public void InitializeTrend(IDDK ddk, IDevice device, TrendFunction trendFunction,
                                             int seconds, int precision, PhysUnitEnum physicalUnit, string name)
        {
            // The default enum value stands for no unit and gives an empty unit string.
            InitializeTrend(ddk, device, trendFunction, seconds, precision, 
                (default(PhysUnitEnum) != physicalUnit) ? UnitConversionEx.PhysUnitName(physicalUnit) : string.Empty , name);
        }

        /// <summary>
        /// Public Getter 
        /// </summary>
        public DateTime? TrendDateTime { get; set; }
		
        /// <summary>
        /// Compare TrendFunction and m_TrendFunction to allow a the TrendFunction which input as parameter to set TrendDateTime.
        /// </summary>
        protected void SetTrendDateTime(TrendFunction trendFunction)
        {
            if (m_TrendFunction == trendFunction)
            {
                // AcqOff is due at once, because OnDataFinished writes it. The others are offset,
                // for example seconds = 30 armed at 10:00:00 is due at 10:00:30.
                TrendDateTime = DateTime.Now + 
                    (trendFunction == TrendFunction.AcqOff ? TimeSpan.Zero : m_Seconds);
            }
        }

        #region Timer

        /// <summary>
        /// Deal with OnTimeElassed event,if it didn't set hold property and TrendDateTime is not null
        /// then when the current DateTime bigger than TrendDateTime change trend time and log trend.
        /// </summary>
        protected override void OnTimeElapsed(Object source, ElapsedEventArgs e)
        {
            // This is checked on the timer thread. TrendToAudit clears TrendDateTime, so each
            // armed time gives at most one audit entry.
            if ((TrendDateTime != null) && (!TrendHold))
            {
                if (DateTime.Now >= TrendDateTime)
                {
                    TrendToAudit();
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Deal with onDataFinished event,compare trend function with m_TrendFunction
        /// to decide whether change trend time or log trend.
        /// </summary>
        void OnDataFinished(DataFinishedEventArgs args)
        {
            if (TrendFunction.AcqOff == m_TrendFunction)
            {
                TrendToAudit();
            }
        }
		
        /// <summary>
        /// Deal with onAcquisition,compare trend function with m_TrendFunction
        /// to decide whether change trend time.
        /// </summary>
        void OnAcquisitionOn(CommandEventArgs args)
        {
            if (TrendFunction.AcqOn == m_TrendFunction)
            {
                SetTrendDateTime(m_TrendFunction);
            }
        }
		
        /// <summary>
        /// Deal with OnBroadcast event,trend the current value
        /// only if it's one from the list below.
        /// </summary>
        void OnBroadcast(BroadcastEventArgs args)
        {
            switch (args.Broadcast)
            {
                case Broadcast.DataStreaming:
                    if (TrendFunction.None == m_TrendFunction)
                    {
                        // This is re-armed on every DataStreaming broadcast, so each broadcast
                        // pushes the deadline back by m_Seconds.
                        TrendDateTime = DateTime.Now + m_Seconds;
                    }
                    break;
                case Broadcast.ProgramStart:
                    if (m_TrendFunction == TrendFunction.ProgramStart )
                    {
                        TrendDateTime = DateTime.Now + m_Seconds;
                    }
                    break;
                case Broadcast.Hold:
                    m_TrendHold = true;
                    m_TrendHoldTime = DateTime.Now;
                    break;
                case Broadcast.Continue:
                    // The deadline is shifted by the time spent in hold. A hold from 10:00:00 to
                    // 10:02:00 moves 10:00:30 to 10:02:30. A null deadline stays null.
                    var delay = DateTime.Now - m_TrendHoldTime;
                    TrendDateTime = TrendDateTime + delay;
                    m_TrendHold = false;
                    break;
                case Broadcast.ProgramCompleted:
                    TrendDateTime = null;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Enqueue a value into the TrendQueue.
        /// </summary>
        protected virtual void EnqueueTrendData(double? data)
        {
            // A null argument throws here, since Value is read without a check.
            m_TrendQueue.Enqueue(data.Value);
            // This keeps only the 12 most recent readings, dropping the oldest, so the average
            // covers at most 12 values.
            if (m_TrendQueue.Count > s_MaxQueue)
            {
                m_TrendQueue.Dequeue();
            }
        }

        /// <summary>
        /// Invoke EnqueueTrendData method to add value into
        /// TrendQueue,then call the TrendToAudit method to trend
        /// the value at the time pointed in the future by is TrendDateTime property.
        /// </summary>
        protected virtual void LogTrendIfDataIsInTime(double value)
        {
            EnqueueTrendData(value);

            if ((TrendDateTime != null) && (!TrendHold))
            {
                // AcqOff is skipped here because OnDataFinished writes that trend.
                if ((DateTime.Now >= TrendDateTime) && 
                    (m_TrendFunction != TrendFunction.AcqOff))
                {
                    TrendToAudit();
                }
            }
        }

        /// <summary>
        /// Write the averaged trend value to the audit trail and clear the trend time.
        /// </summary>
        protected virtual double? TrendToAudit()
        {
            double? trendArg = null;
            if (m_TrendQueue.Count > 0)
            {
                // The average is taken over a snapshot of at most 12 queued readings.
                trendArg = m_TrendQueue.ToList<double>().OlympicAverage();
                // The precision becomes a fixed-point format. Precision 2 with 3.14159 prints
                // "Name: 3.14 unit".
                string prec = TrendPrecision.ToString(CultureInfo.InvariantCulture);
                string message = string.Format(
                    CultureInfo.CurrentCulture,
                    "{0}: {1:F" + prec + "} {2}", TrendName, trendArg, TrendUnit ?? m_Unit);

                m_Device.AuditMessage(TrendAuditLevel, message);
            }
            // The deadline is cleared even when the queue is empty, so a trend with no data is
            // dropped and not retried.
            TrendDateTime = null;

            return trendArg;
        }

        #endregion
    }
}
