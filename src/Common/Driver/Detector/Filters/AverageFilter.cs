/*
 * Thins a stream of Int64 detector readings into fewer averaged points and passes them to the next
 * IDataFilter in a chain. Each AddPoint writes the reading into a 1024-slot ring buffer and works
 * on the slot about half a buffer behind it, so output lags input by roughly 512 points. Centre
 * values are summed until the bunch spans a step, either picked by OptimizeStep from local noise
 * and second derivative or fixed by the channel, and the previous bunch mean is then passed on.
 * ChannelFlags tracks time and acquisition events from the IChannel, and CompressionData holds the
 * buffer and all adaptive state; both are rebuilt whenever Channel is set. BunchWidth does that
 * with a ChannelStub carrying only the properties the filter reads. When the channel goes idle,
 * terminateStore emits the last one or two points, marks the run finished and the state is reset.
 */
#region imports
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.Symbols;
#endregion

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Detector.Filters
{
	#region AverageFilter implementation
	/// <summary>
	/// Output leaves only through StoreRawPoint, so every value NextFilter receives was chosen in
	/// Store or terminateStore. The Channel and NextFilter setters reject null, and both
	/// constructors leave m_ChannelFlags and m_CompressionData set.
	/// </summary>
	public class AverageFilter : IDataFilter<Int64>
	{

		#region constructor
		/// <summary>
		/// Fixed-width mode. Channel is still null here, so the BunchWidth setter always builds a
		/// ChannelStub, and CompressionData.Reset turns its step into a fixed step through
		/// TimeStepTable.NextLegalStep. A width outside 1 to 1024 throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public AverageFilter(IDataFilter<Int64> nextFilter, Int32 bunchWidth)
		{
			NextFilter = nextFilter;
			BunchWidth = bunchWidth;
		}

		/// <summary>
		/// Channel-driven mode. The fixed or automatic step, the step limit, the start time and the
		/// end of the run all follow the channel's properties and their change events, read through
		/// ChannelFlags.
		/// </summary>
		public AverageFilter(IDataFilter<Int64> nextFilter, IChannel channel)
		{
			NextFilter = nextFilter;
			Channel = channel;
		}
		#endregion


		#region public properties
		/// <summary>
		/// Setting this, even to the same channel, builds a new ChannelFlags and CompressionData,
		/// so buffered points, the open bunch and all noise and window state are dropped.
		/// </summary>
		public IChannel Channel
		{
			get
			{
				return m_Channel;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				m_Channel = value;
				m_ChannelFlags = new ChannelFlags(Channel);
				// CompressionData must be built after ChannelFlags, because its Reset reads
				// AbsoluteTime, AcqStep and MaxAutoStep from the flags and sets their
				// NoRawPointStored.
				m_CompressionData = new CompressionData(m_ChannelFlags);
			}
		}


		public Int32 BunchWidth
		{
			get
			{
				// Reports the channel's step truncated to Int32, so with a real channel it
				// reflects that channel's step property. With no channel or no step value it is 1.
				if (Channel != null)
					if (Channel.StepProperty.Value != null)
						return (Int32)(Channel.StepProperty.Value);
				return 1;
			}
			set
			{
				if (value < 1 || value > 1024)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				// Rebuilds only when the width changes or no channel exists yet, so setting 10
				// twice builds one stub. The stub's properties are updated before Channel is
				// assigned, while no ChannelFlags is subscribed to them, so they do not register
				// as a pending acquisition change.
				if (value != BunchWidth || Channel == null)
				{
					IChannel channel = new ChannelStub();

					channel.StepProperty.Update(value);
					// With a non-zero step, CompressionData.Reset takes StepLimit from
					// MaxAutoStep, so this 1 becomes the stub channel's step limit.
					channel.MaxAutoStepProperty.Update(1);
					channel.TimeStepDivisorProperty.Update(1);

					Channel = channel;
				}
			}
		}


		/// <summary>
		/// Each call is one tick of AbsoluteTime. The result of Compress, true while the run goes
		/// on, is not passed back.
		/// </summary>
		public void AddPoint(Int64 point)
		{
			Compress(point);
		}


		/// <summary>
		/// Receives every emitted value through StoreRawPoint, one call per output point.
		/// </summary>
		public IDataFilter<Int64> NextFilter
		{
			get
			{
				return m_NextFilter;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				m_NextFilter = value;
			}
		}
		#endregion

		#region implementation
		/// <summary>
		/// Tracks how far the ring buffer is from holding real data. Returns true only during
		/// termination, once the buffer has drained back by half and Store has finished the run.
		/// </summary>
		private bool EvaluateBufferStatus()
		{
			// BufferEmptiness counts down by one per point while acquiring and back up while
			// terminating. Starting from 1024, the status is invalid through point 512, half
			// filled from point 513, by which time the centre slot holds stored points, and full
			// from point 1024.
			m_CompressionData.BufferEmptiness += m_ChannelFlags.Terminate ? 1 : -1;

			if (m_CompressionData.BufferEmptiness >= s_DelayPointsWrapArroundBuffer)
			{
				m_CompressionData.BufferStatus = s_BufferInvalid;

				if (m_ChannelFlags.Terminate)
				{
					// Termination with a half-drained buffer gives Store a chance to end the run;
					// a true result tells Compress to reset.
					if (Store())
					{
						m_ChannelFlags.Finished = true;
						return true;
					}
				}
			}

			else if (m_CompressionData.BufferEmptiness > 0)
			{
				m_CompressionData.BufferStatus = s_BufferHalfFilled;
			}

			else
			{
				// Pinning the count at 0 keeps Compress from calling this method again until
				// Terminate is set.
				m_CompressionData.BufferEmptiness = 0;
				m_CompressionData.BufferStatus = s_BufferFull;
			}
			return false;
		}


		/// <summary>
		/// Runs once per input point: stores it, places the centre half a buffer back, refreshes
		/// the buffer status, picks Step for the open bunch and lets Store decide whether to emit.
		/// For example, the first point goes to slot 0, leaving FillIndex 1, CenterIndex 513 and,
		/// with HalfWidth 508, LeftIndex 5. Returns false when the run has ended and the state was
		/// reset.
		/// </summary>
		bool Compress(Int64 point)
		{
			m_ChannelFlags.AbsoluteTime++; // Increment time by 10 ms, once per data point

			// Fill the array of x,y values in a cyclic (ring like) manner
			m_CompressionData.Buffer[m_CompressionData.FillIndex] = point;

			// Incrementing the index by one stores the points in a ring-buffer manner
			m_CompressionData.FillIndex = (m_CompressionData.FillIndex + 1) % m_CompressionData.Buffer.Length;

			// Calculate the center of the time axis to which all points will be later on related to.
			// The buffer is being filled, some entries will not be found and get zero.
			m_CompressionData.CenterIndex = m_CompressionData.FillIndex >= s_DelayPointsWrapArroundBuffer ?
				m_CompressionData.FillIndex - s_DelayPointsWrapArroundBuffer : m_CompressionData.FillIndex + s_DelayPointsWrapArroundBuffer;

			// Calculate the left boundary of the points which will be averaged
			m_CompressionData.LeftIndex = m_CompressionData.CenterIndex >= m_CompressionData.HalfWidth ?
				m_CompressionData.CenterIndex - m_CompressionData.HalfWidth : m_CompressionData.CenterIndex + (s_BufferLength - m_CompressionData.HalfWidth);

			// The status needs checking only while the buffer fills or drains, or during
			// termination. Once the buffer is full and acquisition goes on, BufferEmptiness stays
			// 0 and this check is skipped.
			if ((m_CompressionData.BufferEmptiness != 0) || m_ChannelFlags.Terminate)
			{
				if (EvaluateBufferStatus())
				{
					// The run ended inside EvaluateBufferStatus, so the buffer and bunch state
					// start over and nothing more is done for this point.
					m_CompressionData.Reset(m_ChannelFlags);
					return false;
				}
			}

			// OptimizationStepRate is 0 after Reset, so the first full-buffer point optimizes at
			// once. After that, OptimizeStep runs on every second point and Step is kept in
			// between.
			if (m_CompressionData.BufferStatus == s_BufferFull)
			{
				// But do we have to optimize the stepsize?
				if (--m_CompressionData.OptimizationStepRate <= 0)
				{
					m_CompressionData.OptimizationStepRate = s_DefaultOptimizationStepRate;
					m_CompressionData.Step = OptimizeStep();
				}

				// Possibly a fixed acquisition rate or a fixed time step are given
				if (m_CompressionData.FixAcquisitionStep != 0)
				{
					// A fixed step overrides the optimized value, but OptimizeStep has still run
					// and updated its noise and window state.
					m_CompressionData.Step = (Int16)m_CompressionData.FixAcquisitionStep;
				}
			}

			// If there is no valid point in the buffer yet, set $Step to big value
			else
			{
				// Before the buffer is full, automatic mode uses 50, so Store needs xTo of at
				// least 50 centre values before a point can go out.
				m_CompressionData.Step = (Int16)(m_CompressionData.FixAcquisitionStep != 0
					? m_CompressionData.FixAcquisitionStep : s_DefaultStep);
			}


			// Store runs once the centre slot holds data, whether the buffer is half filled or
			// full. It returns true only through terminateStore, so this reset marks the end of a
			// run.
			if (m_CompressionData.BufferStatus >= s_BufferHalfFilled && Store())
			{
				m_CompressionData.Reset(m_ChannelFlags);
				return false;
			}

			return true;  // More data need to be processes
		}


		/// <summary>
		/// Adds the centre value to the open bunch and decides whether the bunch is long enough to
		/// close. On closing, it emits the pending point, turns the bunch into the next pending
		/// point and applies any step change that has come due. Returns true only when
		/// terminateStore ends the run.
		/// </summary>
		bool Store()
		{
			// xTo is the number of centre values in the open bunch: FromX marks the bunch start
			// and 512 is taken off for the buffer delay. After a Reset at tick T, the first Store
			// comes at tick T + 513 and gets xTo = 1, with one value in Sum.
			Int32 xTo = m_ChannelFlags.AbsoluteTime - m_CompressionData.FromX - s_DelayPointsWrapArroundBuffer;

			if (m_ChannelFlags.NoRawPointStored)
			{
				// Before any emission, the pending point takes the value in buffer slot 0. On a
				// new CompressionData FillIndex starts at 0, so that slot holds the first point
				// added.
				m_CompressionData.MiddleY = m_CompressionData.FromY = ValueAt(0);
			}

			// calculate the sum of all y-values
			m_CompressionData.Sum += CenterValue;

			if (m_ChannelFlags.Terminate)
			{
				// Termination is tried first, with the pending point and the bunch length. If it
				// does not end the run, the normal rules below still apply.
				if (terminateStore(m_CompressionData.MiddleX, m_CompressionData.MiddleY, xTo))
					return true;
			}

			Int64 thisStep;
			// Fixed mode. A step of 1 emits on every centre value. The first point of a run waits
			// for 1.5 steps, so Step 10 needs xTo of 15. Later points use the distance to the
			// middle of the open bunch.
			if (m_CompressionData.FixAcquisitionStep != 0)
			{
				if (m_CompressionData.Step == 1)
				{
					thisStep = 1;
				}
				else if (m_ChannelFlags.NoRawPointStored)
				{
					if (xTo < m_CompressionData.Step + m_CompressionData.Step / 2)
						return false;
					thisStep = m_CompressionData.Step;
				}
				else
				{
					// thisStep is the distance from the pending point MiddleX to the middle of the
					// open bunch, FromX + xTo / 2. Example: MiddleX 100, FromX 110 and xTo 20 give
					// 10 + 10 = 20, which places the next pending point at 120.
					thisStep = xTo / 2 + (Int32)(m_CompressionData.FromX - m_CompressionData.MiddleX);
					if (thisStep < m_CompressionData.Step)
						return false;
				}
			}
			else
			{
				// Automatic mode: the bunch must span at least Step centre values, and then the
				// same mid-bunch distance is used.
				if (xTo < m_CompressionData.Step)
					return false;
				thisStep = xTo / 2;
				// xTo / 2 is 0 when xTo is 0 or 1, which a Step of 0 or 1 lets through; it is
				// raised to 1 before the offset is added.
				if (thisStep == 0)
					thisStep = 1;
				thisStep += (Int32)(m_CompressionData.FromX - m_CompressionData.MiddleX);
			}

			// Moves StepIndex forward to the first TimeStepTable.Values entry not below thisStep.
			// StepIndex is kept between calls and reset to 0 only after an emission, so each
			// search resumes where the last one stopped.
			while (thisStep > TimeStepTable.Values[m_CompressionData.StepIndex])
				m_CompressionData.StepIndex++;

			// A point goes out only when thisStep equals a table entry exactly. Otherwise the
			// bunch grows and the test repeats on the next point.
			if (thisStep < TimeStepTable.Values[m_CompressionData.StepIndex])
				return false;

			// Emits the pending point, which is the mean of the previous bunch, or the slot-0 seed
			// on a run's first emission. The bunch just closed becomes the new pending point, so
			// output trails by one bunch.
			StoreRawPoint(m_CompressionData.MiddleY);

			m_CompressionData.MiddleX += thisStep;
			// Sum is a double, so the mean is computed in floating point and then truncated toward
			// zero by the cast: Sum 10 over xTo 4 gives 2, and -10 over 4 gives -2.
			m_CompressionData.MiddleY = (Int64)(m_CompressionData.Sum / xTo);
			m_CompressionData.Sum = 0;
			// FromX moves to the end of the closed bunch, so the next Store sees xTo = 1 with one
			// value in Sum.
			m_CompressionData.FromX += xTo;
			m_CompressionData.FromY = CenterValue;

			// A step change waits until FromX reaches the tick at which it was signalled. Because
			// FromX trails AbsoluteTime by about half a buffer, the change takes effect roughly
			// when the centre values reach that moment.
			if (m_ChannelFlags.AcqChanged && m_CompressionData.FromX >= m_ChannelFlags.AcqChangedTime)
			{
				m_ChannelFlags.AcqChanged = false;

				m_CompressionData.FixAcquisitionStep = m_ChannelFlags.AcqStep;
				if (m_CompressionData.FixAcquisitionStep != 0)
				{
					// A non-zero channel step switches to fixed mode, with a legal step and the
					// MAX_STEP_LIMIT cap. A zero step switches to automatic mode, capped by the
					// channel's MaxAutoStep.
					m_CompressionData.FixAcquisitionStep = TimeStepTable.NextLegalStep(m_CompressionData.FixAcquisitionStep);
					m_CompressionData.StepLimit = TimeStepTable.MAX_STEP_LIMIT;
				}
				else
				{
					m_CompressionData.StepLimit = m_ChannelFlags.MaxAutoStep;
				}
			}

			// Each new bunch restarts its table search at index 0, its step at StepLimit and its
			// curvature maximum at 0, so OptimizeStep measures curvature afresh.
			m_CompressionData.StepIndex = 0;
			m_CompressionData.Step = m_CompressionData.StepLimit;
			m_CompressionData.SecondDerivativeMax = 0;

			return false;
		}


		/// <summary>
		/// Clearing NoRawPointStored makes later Store calls skip the slot-0 seed and, in fixed
		/// mode, the 1.5-step start rule.
		/// </summary>
		void StoreRawPoint(Int64 point)
		{
			m_ChannelFlags.NoRawPointStored = false;
			NextFilter.AddPoint(point);
		}


		/// <summary>
		/// Handles the end of a run from MiddleX, MiddleY and xTo, comparing them with AcqOffTime.
		/// Returns true and sets Finished once it has emitted the last point or points. Returns
		/// false while the off time still lies beyond the open bunch.
		/// </summary>
		bool terminateStore(Int64 xfrom, Int64 yfrom, Int64 step)   // is always called with m_ChannelFlags.Terminate true
		{
			// The pending point is at or past the off time, so it alone is emitted.
			if (xfrom >= m_ChannelFlags.AcqOffTime)
			{
				if (m_CompressionData.FixAcquisitionStep != 0)
				{
					step = m_CompressionData.FixAcquisitionStep;
				}
				step = TimeStepTable.NextLegalStep(step);

				StoreRawPoint(yfrom);
				m_ChannelFlags.Finished = true;
				return true;
			}

			else if ((xfrom + step) >= m_ChannelFlags.AcqOffTime)
			{
				// The off time falls within the open bunch, so the pending point and the mean so
				// far are both emitted. Example: MiddleX 1000, xTo 30 and off time 1020 give 1030
				// ≥ 1020, so two points go out. In fixed mode this happens only if the legal step
				// for the remaining 20 ticks is not below the fixed step.
				Int64 yMean = 0;
				yMean = (Int64)(m_CompressionData.Sum / step);

				step = TimeStepTable.NextLegalStep(m_ChannelFlags.AcqOffTime - xfrom);

				if (m_CompressionData.FixAcquisitionStep != 0)
				{
					if (step < m_CompressionData.FixAcquisitionStep)
						return false;
					step = TimeStepTable.NextLegalStep(m_CompressionData.FixAcquisitionStep);
				}

				StoreRawPoint(yfrom);
				StoreRawPoint(yMean);

				m_ChannelFlags.Finished = true;
				return true;
			}

			// The off time lies past the open bunch, so Store carries on with its normal rules.
			return false;
		}


		/// <summary>
		/// Computes the next Step from the curvature around the centre: EpsFactor divided by the
		/// square root of the absolute second derivative, capped at StepLimit. Along the way it
		/// moves the noise estimate and threshold, and narrows or widens the derivative window,
		/// both driven by how far the centre sits from its smooth.
		/// </summary>
		Int64 OptimizeStep()
		{
			// The nine weights sum to 231, so the division gives the weighted smooth of the
			// samples around the centre, and c0 is the centre's distance from it. A constant or
			// straight-line signal gives c0 = 0.
			var c0 = System.Math.Abs(CenterValue - ScalarProduct(s_Smooth) / 231);
			double iStep;
			Int64 Ndrv;      // Absolute value of the 2nd derivative

			// ErrorOffset is a different term in the error of Sharpen4 vs Sharpen3.4.11
			// It depends linearily on the signal strength and limits the berr of the second
			// derivative signal in the case the step is set to 1 and therefore the optimizing
			// procedure might stick.

			// find the range before to refresh the tables:
			var Range = m_CompressionData.CenterValueIndex = GetRange();
			// The per-band constants are reloaded only when |CenterValue| moves into another band,
			// and EpsSquareRoot stays 0 until the first load. EpsFactor is also rescaled below
			// whenever DerivativeStep changes.
			if (Range != m_CompressionData.PreviousCenterValueIndex)
			{
				// use constant weight. This is definately possible for equidistant points on the
				// time axis (for IonChromatographs, for instance). Then we use constants to make
				// the maths a as fast possible
				// Now find out in which of the SwitchPoints entries we are

				m_CompressionData.PreviousCenterValueIndex = m_CompressionData.CenterValueIndex;

				m_CompressionData.EpsSquareRoot = s_EpsSquareRootTable[m_CompressionData.CenterValueIndex];
				m_CompressionData.EpsFactor = m_CompressionData.EpsSquareRoot * m_CompressionData.DerivativeStep;
				m_CompressionData.ErrorOffset = AverageFilter.ErrorOffsetTable[m_CompressionData.CenterValueIndex];
			}

			// calculate noise from buffer only if significance is above
			if (c0 > m_CompressionData.Threshold)
			{
				// significance: set a noise floor for derivative filtering and triggering
				if (m_CompressionData.Nup-- <= 0)
				{
					// increments for noise-wise adaptive thresholding
					m_CompressionData.Nup = m_CompressionData.Ndn = s_NoiseSlowDown;
					// Noise grows by a factor of 1.01, that is 1 + 0.005 × 2. With the reload to 5
					// and the post-decrement test, an unbroken run of calls on this side changes
					// Noise once every sixth call, which is every twelfth point at two points per
					// call.
					m_CompressionData.Noise *= s_NoiseIncrementFactor;
					// Threshold follows Noise: for example, Noise 100 and ErrorOffset 2.5 give
					// (100 - 2.5) / 3.5 = 27 after truncation.
					m_CompressionData.Threshold = (Int64)((m_CompressionData.Noise - m_CompressionData.ErrorOffset) / s_ErrorDivisor);
				}
			}
			else
			{
				// decrements for noise-wise adaptive thresholding
				if (m_CompressionData.Ndn-- <= 0)
				{
					m_CompressionData.Nup = m_CompressionData.Ndn = s_NoiseSlowDown;
					// The quiet side mirrors the loud one by dividing by 1.01. Nup and Ndn are
					// reloaded together, so a change on either side restarts both counts.
					m_CompressionData.Noise /= s_NoiseIncrementFactor;
					m_CompressionData.Threshold = (Int64)((m_CompressionData.Noise - m_CompressionData.ErrorOffset) / s_ErrorDivisor);
				}
			}

			if (c0 > m_CompressionData.Noise)
			{
				// A centre value farther than Noise from its smooth restarts the wait before the
				// window may widen again.
				m_CompressionData.TimeWindowCorrectionCounter = s_MaxTimeWindowCorrection;
				// shorten time span for 2nd derivative
				if (m_CompressionData.DerivativeTimeWindow > s_ParobolaLengthMin)
				{
					// shrink curve fit interval for 2nd derivative
					if ((m_CompressionData.DerivativeTimeWindow -= s_ParabolaIntervals)
						< s_ParobolaLengthMin)
						m_CompressionData.DerivativeTimeWindow = s_ParobolaLengthMin;
					// re-calculate some constants
					m_CompressionData.DerivativeStep = (Int16)(m_CompressionData.DerivativeTimeWindow / s_ParabolaIntervals);
					// The window stays a multiple of 8: it starts at 1016 and moves in steps of 8
					// between 8 and 1016, so the nine samples divide it evenly. Example: 1016 to
					// 1008 gives DerivativeStep 126 and HalfWidth 504; at 8 they are 1 and 4.
					m_CompressionData.HalfWidth = (Int16)(m_CompressionData.DerivativeTimeWindow / 2);
					m_CompressionData.EpsFactor = m_CompressionData.EpsSquareRoot * m_CompressionData.DerivativeStep;
				}
			}
			else
			{
				// lengthen time span for 2nd derivative
				if (m_CompressionData.TimeWindowCorrectionCounter-- == 0)
				{
					// With the post-decrement test against 0, the window widens on every sixth
					// quiet call in a row after a loud one, by 8 slots at a time up to 1016.
					m_CompressionData.TimeWindowCorrectionCounter = s_MaxTimeWindowCorrection;
					// let curve fit interval grow for 2nd derivative up to its maximum
					if ((m_CompressionData.DerivativeTimeWindow += s_ParabolaIntervals) > s_ParobolaLengthMax)
						m_CompressionData.DerivativeTimeWindow = s_ParobolaLengthMax;
					// re-calculate some constants
					m_CompressionData.DerivativeStep = (Int16)(m_CompressionData.DerivativeTimeWindow / s_ParabolaIntervals);
					m_CompressionData.HalfWidth = (Int16)(m_CompressionData.DerivativeTimeWindow / 2);
					m_CompressionData.EpsFactor = m_CompressionData.EpsSquareRoot * m_CompressionData.DerivativeStep;
				}
			}
			// get max abs of 2nd derivative in current buffer
			if ((Ndrv = System.Math.Abs(ScalarProduct(s_2ndDerivative))) <= m_CompressionData.SecondDerivativeMax)
				return m_CompressionData.Step;

			// Step changes only when the curvature exceeds the largest seen in the open bunch.
			// Because that maximum starts at 0, an Ndrv of 0 never reaches the square root.
			m_CompressionData.SecondDerivativeMax = Ndrv;

			// Example: band 0 gives EpsSquareRoot 135.9412, and with DerivativeStep 127, EpsFactor
			// is about 17264.5. Ndrv 10000 then gives 17264.5 / 100 = 172.6, returned as 172
			// unless StepLimit is lower.
			iStep = m_CompressionData.EpsFactor / System.Math.Sqrt(Ndrv);
			return iStep >= m_CompressionData.StepLimit ? m_CompressionData.StepLimit : (Int64)iStep;
		}


		/// <summary>
		/// Calls to this method are compiled in only when the NoiseAnalysis symbol is defined. It
		/// sets Noise to the largest gap, over the 500 slots ending just before the centre, between
		/// the buffer and a straight line drawn from the slot 500 back up to the centre value.
		/// </summary>
		[Conditional("NoiseAnalysis")]
		void NoiseAnalysis()
		{
			// The walk starts 500 slots before the centre and wraps around the ring: centre 100
			// gives 100 + 524 = 624.
			Int32 n = m_CompressionData.CenterIndex >= s_NoiseTime
				? m_CompressionData.CenterIndex - s_NoiseTime
					: m_CompressionData.CenterIndex - (s_NoiseTime - AverageFilter.s_BufferLength);
			double noiseSlope = (double)(CenterValue - ValueAt(n)) / s_NoiseTime;
			double noise = 0;
			double next = ValueAt(n);

			for (var i = s_NoiseTime; i != 0; i--)
			{
				noise = System.Math.Max(noise, System.Math.Abs(next - ValueAt(n)));
				next += noiseSlope;
				n = (n + 1) % m_CompressionData.Buffer.Length;
			}

			m_CompressionData.Noise = noise;
		}


		/// <summary>
		/// Applies nine symmetric weights to samples spaced DerivativeStep apart across the window
		/// starting at LeftIndex. Example: window 8, step 1 and LeftIndex 100 pair slots 100/108,
		/// 101/107, 102/106 and 103/105 with weights[0] to weights[3], then add weights[4] × slot
		/// 104.
		/// </summary>
		Int64 ScalarProduct(Int32[] weights)
		{
			Int64 sum = 0;
			// r is the far end of the window, wrapped: LeftIndex 1020 with window 8 gives 4.
			int l = m_CompressionData.LeftIndex, r =
				l > AverageFilter.s_BufferLength - 1 - m_CompressionData.DerivativeTimeWindow
				? l + (m_CompressionData.DerivativeTimeWindow - AverageFilter.s_BufferLength)
					: l + m_CompressionData.DerivativeTimeWindow,
					i = 0;

			// The window is eight DerivativeSteps wide, so l and r meet after four passes, at the
			// middle sample.
			while (l != r)
			{
				sum += weights[i++] * (ValueAt(l) + ValueAt(r));

				// Both ends step inward with wraparound, so the pairs stay valid across the ring's
				// seam.
				l = l > AverageFilter.s_BufferLength - 1 - m_CompressionData.DerivativeStep
					? l - (AverageFilter.s_BufferLength - m_CompressionData.DerivativeStep)
						: l + m_CompressionData.DerivativeStep;

				r = r < m_CompressionData.DerivativeStep
					? r + (AverageFilter.s_BufferLength - m_CompressionData.DerivativeStep)
						: r - m_CompressionData.DerivativeStep;
			}

			// Only weights[0] to weights[4] are read; because the weights are symmetric, the upper
			// half is not needed.
			return sum + weights[i] * ValueAt(l);
		}


		/// <summary>
		/// Returns the band of |CenterValue|, the first switch point at or above it. Example: 40000
		/// lies above 29491 and below 58982, so the band is 1. The last entry, Int64.MaxValue,
		/// guarantees a match for any value Math.Abs accepts, giving a band from 0 to 11.
		/// </summary>
		Int32 GetRange()
		{
			var value = System.Math.Abs(CenterValue);
			return Array.FindIndex(s_SwitchPoints, entry => entry >= value);
		}


		/// <summary>
		/// The sample about half a buffer behind the newest; averaging, smoothing and curvature all
		/// centre on it.
		/// </summary>
		Int64 CenterValue
		{
			get
			{
				return ValueAt(m_CompressionData.CenterIndex);
			}
		}


		/// <summary>
		/// Callers wrap indices into 0 to 1023 themselves; an index outside that range throws
		/// IndexOutOfRangeException.
		/// </summary>
		Int64 ValueAt(Int32 index)
		{
			return m_CompressionData.Buffer[index];
		}


		/// <summary>
		/// Clamps to the Int32 range before truncating: 3e9 gives Int32.MaxValue, and 12.7 gives
		/// 12.
		/// </summary>
		static Int32 Double2IntCast(double value)
		{
			return value <= Int32.MinValue ? Int32.MinValue
				: value >= Int32.MaxValue ? Int32.MaxValue
					: (Int32)value;
		}


		/// <summary>
		/// Replaced together by the Channel setter and shared by every method. Both constructors
		/// set them, so they are non-null once construction succeeds.
		/// </summary>
		private ChannelFlags m_ChannelFlags;
		private CompressionData m_CompressionData;
		private IDataFilter<Int64> m_NextFilter;
		private IChannel m_Channel;
		#endregion

		#region constants
		/// <summary>
		/// Ring size. The 512-slot delay and the window bounds of 8 and 1016 are derived from it.
		/// </summary>
		private static readonly Int32 s_BufferLength = 1024;
		private static readonly Int32 s_DefaultOptimizationStepRate = 2;
		private static readonly Int32 s_MaxTimeWindowCorrection = 5;
		private static readonly Int32 s_NoiseSlowDown = 5;
		/// <summary>
		/// 1.01, a one-percent change per noise adjustment.
		/// </summary>
		private static readonly double s_NoiseIncrementFactor = 1.0 + 0.005 * s_DefaultOptimizationStepRate;
		private static readonly double s_ErrorDivisor = 3.5;
		private static readonly Int32 s_DefaultStep = 50;
		private static readonly Int32 s_NoiseTime = 500;
		private static readonly Int32 s_ParabolaFitPoints = 9;
		private static readonly Int32 s_ParabolaIntervals = s_ParabolaFitPoints - 1;
		/// <summary>
		/// Half the ring, 512. It is the lag between the newest point and the centre, and the
		/// BufferEmptiness level below which the centre holds data.
		/// </summary>
		private static readonly Int32 s_DelayPointsWrapArroundBuffer = s_BufferLength / 2;
		/// <summary>
		/// Ordered so that BufferStatus &gt;= s_BufferHalfFilled covers both half filled and full.
		/// </summary>
		private static readonly Int32 s_BufferInvalid = 0;
		private static readonly Int32 s_BufferHalfFilled = 1;
		private static readonly Int32 s_BufferFull = 2;
		private static readonly Int32 s_ParobolaLengthMin = s_ParabolaIntervals;
		private static readonly Int32 s_ParobolaLengthMax = s_BufferLength - s_ParabolaIntervals;

		/// <summary>
		/// Indexed by GetRange's band. It has 12 entries to match s_SwitchPoints, as does
		/// ErrorOffsetTable.
		/// </summary>
		private static readonly float[] s_EpsSquareRootTable =
		{
			135.9412f, 148.9161f, 171.9535f, 243.1789f, 343.907f, 486.3579f,
			687.8139f, 972.7158f, 1375.6279f, 1945.4316f, 2751.2556f, 3890.863f
		};

		private static readonly float[] ErrorOffsetTable =
		{
			2.5f, 3f, 4f, 8f, 16f, 32f, 64f, 128f, 256f, 512f, 1024f, 2048f
		};

		/// <summary>
		/// The weights sum to 231, the divisor used in OptimizeStep.
		/// </summary>
		private static readonly Int32[] s_Smooth = { -21, 14, 39, 54, 59, 54, 39, 14, -21 };
		/// <summary>
		/// The weights sum to 0, so a constant signal shows no curvature and OptimizeStep keeps the
		/// current Step.
		/// </summary>
		private static readonly Int32[] s_2ndDerivative = { 28, 7, -8, -17, -20, -17, -8, 7, 28 };

		private static readonly double s_SwitchLevel = 0.9;
		/// <summary>
		/// Band limits of 29491, 58982, 117964 and so on, each doubling before truncation, ending
		/// in Int64.MaxValue so every magnitude falls into one of 12 bands.
		/// </summary>
		private static readonly Int64[] s_SwitchPoints =
		{
			(Int64)(s_SwitchLevel * 32768.0 * 1),
			(Int64)(s_SwitchLevel * 32768.0 * 2),
			(Int64)(s_SwitchLevel * 32768.0 * 4),
			(Int64)(s_SwitchLevel * 32768.0 * 8),
			(Int64)(s_SwitchLevel * 32768.0 * 16),
			(Int64)(s_SwitchLevel * 32768.0 * 32),
			(Int64)(s_SwitchLevel * 32768.0 * 64),
			(Int64)(s_SwitchLevel * 32768.0 * 128),
			(Int64)(s_SwitchLevel * 32768.0 * 256),
			(Int64)(s_SwitchLevel * 32768.0 * 512),
			(Int64)(s_SwitchLevel * 32768.0 * 1024),
			Int64.MaxValue
		};
		#endregion

		#region fake implementations
		/// <summary>
		/// Minimal IIntProperty. The value starts at 0, and Update stores a new one and raises
		/// OnSetProperty, which is the event ChannelFlags subscribes to. Every other member except
		/// CustomData throws NotImplementedException.
		/// </summary>
		class IntPropertyStub : IIntProperty
		{
			ITypeInt IIntProperty.DataType
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			void IIntProperty.Update(Int32? newValue)
			{
				m_Value = newValue;
				if (m_EventHandler != null)
				{
					// Handlers receive this stub and a new RetentionTime. ChannelFlags's handlers
					// ignore the arguments and read the channel instead.
					m_EventHandler(new SetPropertyEventArgs(this, null, new RetentionTime()));
				}
			}


			Int32? IIntProperty.Value
			{
				get { return m_Value; }
			}


			bool IProperty.DefaultGet
			{
				get { throw new NotImplementedException(); }
			}


			bool IProperty.DefaultSet
			{
				get { throw new NotImplementedException(); }
			}


			IDevice IProperty.Device
			{
				get { throw new NotImplementedException(); }
			}


			void IProperty.LogValue()
			{
				throw new NotImplementedException();
			}


			Int32 IProperty.Offset
			{
				get { throw new NotImplementedException(); }
			}


			event SetPropertyEventHandler IProperty.OnPreflightSetProperty
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SetRampEventHandler IProperty.OnPreflightSetRamp
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SetPropertyEventHandler IProperty.OnSetProperty
			{
				add { m_EventHandler += value; }
				remove { m_EventHandler -= value; }
			}
			private event SetPropertyEventHandler m_EventHandler;


			event SetRampEventHandler IProperty.OnSetRamp
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			bool IProperty.RampSyntax
			{
				set { throw new NotImplementedException(); }
			}


			bool IProperty.StorePermanently
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			IType IProperty.ValueType
			{
				get { throw new NotImplementedException(); }
			}


			bool IProperty.Writeable
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			AuditLevel ISymbol.AuditLevel
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Child(string name, SymbolType type)
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.Child(string name)
			{
				throw new NotImplementedException();
			}


			ISymbolList ISymbol.Children
			{
				get { throw new NotImplementedException(); }
			}


			ISymbolList ISymbol.ChildrenOfType(SymbolType type)
			{
				throw new NotImplementedException();
			}


			bool ISymbol.ExcludeFromSymbolTable
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.FindChild(string xmlPath)
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.FirstChild()
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.GrandChild(string childName, string grandChildName)
			{
				throw new NotImplementedException();
			}


			string ISymbol.HelpText
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			bool ISymbol.ImmediateNotReady
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			Int32 ISymbol.Index
			{
				get { throw new NotImplementedException(); }
			}


			bool ISymbol.IsRampSyntax
			{
				get { throw new NotImplementedException(); }
			}


			string ISymbol.Name
			{
				get { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Next()
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.Owner
			{
				get { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Previous()
			{
				throw new NotImplementedException();
			}


			SymbolType ISymbol.Type
			{
				get { throw new NotImplementedException(); }
			}


			bool ISymbol.StoreAdditionalInformation(string information)
			{
				throw new NotImplementedException();
			}


			bool ISymbol.UpdateAdditionalInformation(string information)
			{
				throw new NotImplementedException();
			}


			string ISymbol.GetAdditionalInformation()
			{
				throw new NotImplementedException();
			}


			public object CustomData
			{
				get;
				set;
			}

			/// <summary>
			/// 0 rather than null, so a fresh stub reports 0.
			/// </summary>
			private Int32? m_Value = 0;

		}


		/// <summary>
		/// The Double? counterpart of IntPropertyStub, used for the stub channel's step, max auto
		/// step and retention.
		/// </summary>
		class DoublePropertyStub : IDoubleProperty
		{
			ITypeDouble IDoubleProperty.DataType
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			void IDoubleProperty.Update(Double? newValue)
			{
				m_Value = newValue;
				if (m_EventHandler != null)
				{
					m_EventHandler(new SetPropertyEventArgs(this, null, new RetentionTime()));
				}
			}


			Double? IDoubleProperty.Value
			{
				get { return m_Value; }
			}


			bool IProperty.DefaultGet
			{
				get { throw new NotImplementedException(); }
			}


			bool IProperty.DefaultSet
			{
				get { throw new NotImplementedException(); }
			}


			IDevice IProperty.Device
			{
				get { throw new NotImplementedException(); }
			}


			void IProperty.LogValue()
			{
				throw new NotImplementedException();
			}


			Int32 IProperty.Offset
			{
				get { throw new NotImplementedException(); }
			}


			event SetPropertyEventHandler IProperty.OnPreflightSetProperty
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SetRampEventHandler IProperty.OnPreflightSetRamp
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SetPropertyEventHandler IProperty.OnSetProperty
			{
				add { m_EventHandler += value; }
				remove { m_EventHandler -= value; }
			}
			private event SetPropertyEventHandler m_EventHandler;


			event SetRampEventHandler IProperty.OnSetRamp
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			bool IProperty.RampSyntax
			{
				set { throw new NotImplementedException(); }
			}


			bool IProperty.StorePermanently
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			IType IProperty.ValueType
			{
				get { throw new NotImplementedException(); }
			}


			bool IProperty.Writeable
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			AuditLevel ISymbol.AuditLevel
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Child(string name, SymbolType type)
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.Child(string name)
			{
				throw new NotImplementedException();
			}


			ISymbolList ISymbol.Children
			{
				get { throw new NotImplementedException(); }
			}


			ISymbolList ISymbol.ChildrenOfType(SymbolType type)
			{
				throw new NotImplementedException();
			}


			bool ISymbol.ExcludeFromSymbolTable
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.FindChild(string xmlPath)
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.FirstChild()
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.GrandChild(string childName, string grandChildName)
			{
				throw new NotImplementedException();
			}


			string ISymbol.HelpText
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			bool ISymbol.ImmediateNotReady
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			Int32 ISymbol.Index
			{
				get { throw new NotImplementedException(); }
			}


			bool ISymbol.IsRampSyntax
			{
				get { throw new NotImplementedException(); }
			}


			string ISymbol.Name
			{
				get { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Next()
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.Owner
			{
				get { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Previous()
			{
				throw new NotImplementedException();
			}


			SymbolType ISymbol.Type
			{
				get { throw new NotImplementedException(); }
			}


			bool ISymbol.StoreAdditionalInformation(string information)
			{
				throw new NotImplementedException();
			}


			bool ISymbol.UpdateAdditionalInformation(string information)
			{
				throw new NotImplementedException();
			}


			string ISymbol.GetAdditionalInformation()
			{
				throw new NotImplementedException();
			}


			public object CustomData
			{
				get;
				set;
			}

			/// <summary>
			/// A fresh retention of 0 makes ChannelFlags start AbsoluteTime at 0.
			/// </summary>
			private Double? m_Value = 0;

		}


		/// <summary>
		/// Minimal IChannel for fixed-width filtering. The six property getters used by BunchWidth
		/// and ChannelFlags return working property stubs, and every other member except CustomData
		/// throws NotImplementedException.
		/// </summary>
		class ChannelStub : IChannel
		{
			ICommand IChannel.AcquisitionOffCommand
			{
				get { throw new NotImplementedException(); }
			}


			ICommand IChannel.AcquisitionOnCommand
			{
				get { throw new NotImplementedException(); }
			}


			IIntProperty IChannel.AcquisitionStateProperty
			{
				get { return m_AcquisitionState; }
			}


			void IChannel.AddPropertyToChannelInfo(IProperty property)
			{
				throw new NotImplementedException();
			}


			IIntProperty IChannel.Average
			{
				get { throw new NotImplementedException(); }
			}


			IIntProperty IChannel.AverageProperty
			{
				get { throw new NotImplementedException(); }
			}


			void IChannel.CreateLinearityCalculator(Double defaultLinearityLimit, Double defaultSlopeLimit, Double linearityMin, Double linearityMax, Int32 linearityDigits, Double slopeMin, Double slopeMax, Int32 slopeDigits, Double? segmentDuration, Int32? numberOfSegments)
			{
				throw new NotImplementedException();
			}


			void IChannel.CreateNoiseDriftCalculator(Double defaultNoiseLimit, Double defaultDriftLimit, Double noiseMinimum, Double noiseMaximum, Int64 noiseDigits, Double driftMinimum, Double driftMaximum, Int64 driftDigits)
			{
				throw new NotImplementedException();
			}


			void IChannel.CreatePressureChannelLinearityCalculator(Double linearityMin, Double linearityMax, Int32 linearityDigits, Double slopeMin, Double slopeMax, Int32 slopeDigits, Double? segmentDuration, Int32? numberOfSegments)
			{
				throw new NotImplementedException();
			}


			void IChannel.CreatePumpRippleCalculator(Double thresholdSignal, Double defaultRippleLimit, Double rippleMin, Double rippleMax, Int64 rippleDigits)
			{
				throw new NotImplementedException();
			}


			IDoubleProperty IChannel.MaxAutoStepProperty
			{
				get { return m_MaxAutoStep; }
			}


			bool IChannel.NeedsIntegration
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			void IChannel.NoMoreData()
			{
				throw new NotImplementedException();
			}


			event DataFinishedEventHandler IChannel.OnDataFinished
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			string IChannel.PhysicalQuantity
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			IDoubleProperty IChannel.RetentionProperty
			{
				get { return m_Retention; }
			}


			void IChannel.SetSignalInfo(string info)
			{
				throw new NotImplementedException();
			}


			IDoubleProperty IChannel.SignalFactorProperty
			{
				get { throw new NotImplementedException(); }
			}


			IProperty IChannel.SignalProperty
			{
				get { throw new NotImplementedException(); }
			}


			IDoubleProperty IChannel.StepProperty
			{
				get { return m_Step; }
			}


			IIntProperty IChannel.TimeStepDivisorProperty
			{
				get { return m_TimeStepDivisor; }
			}


			IIntProperty IChannel.TimeStepFactorProperty
			{
				get { return m_TimeStepFactor; }
			}


			void IChannel.UpdateData(DataPoint[] data)
			{
				throw new NotImplementedException();
			}


			void IChannel.UpdateData(Int32 firstTimestamp, Int32[] data)
			{
				throw new NotImplementedException();
			}


			void IChannel.UpdateDataEx(DataPointInt64[] data)
			{
				throw new NotImplementedException();
			}


			void IChannel.UpdateDataEx(DataPointEx[] data)
			{
				throw new NotImplementedException();
			}


			void IDevice.AbortSample(string messageText)
			{
				throw new NotImplementedException();
			}


			void IDevice.AuditGradientStart(RetentionTime time, AuditLevel auditLevel, string propertyName, RetentionTime duration, Double start, Double end, string unit, Int32 digits, GradientCurve curve)
			{
				throw new NotImplementedException();
			}


			void IDevice.AuditMessage(AuditLevel auditLevel, string messageText)
			{
				throw new NotImplementedException();
			}


			void IDevice.AuditMessage(AuditLevel auditLevel, string messageText, string resourceId)
			{
				throw new NotImplementedException();
			}


			void IDevice.AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, string value)
			{
				throw new NotImplementedException();
			}


			void IDevice.AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, Int32 value)
			{
				throw new NotImplementedException();
			}


			void IDevice.AuditSetProperty(RetentionTime time, AuditLevel auditLevel, string propertyName, Double value, string unit, Int32 digits)
			{
				throw new NotImplementedException();
			}


			IBlobDataID IDevice.CreateBlobId(string dataId)
			{
				throw new NotImplementedException();
			}


			IBlobDataID IDevice.CreateBlobId()
			{
				throw new NotImplementedException();
			}


			public IBlobDataID CreateBlobId(string modelNumber, string dataTypeId)
			{
				throw new NotImplementedException();
			}


			IIntProperty IDevice.CreateBooleanProperty(string name, string helpText, string text0, string text1)
			{
				throw new NotImplementedException();
			}


			ICommand IDevice.CreateCommand(string name, string helpText)
			{
				throw new NotImplementedException();
			}


			IFlowHandler IDevice.CreateFlowHandler(ITypeDouble tFlow, Int32 numberOfComponents, Int32 percentDigits)
			{
				throw new NotImplementedException();
			}


			IFlowHandler IDevice.CreateFlowHandler(ITypeDouble tFlow, Int32 numberOfComponents, Int32 percentDigits, Int32 equateStringLength)
			{
				throw new NotImplementedException();
			}


			IInjectHandler IDevice.CreateInjectHandler(ITypeDouble tInjectionVolume, ITypeInt tInjectionPosition)
			{
				throw new NotImplementedException();
			}


			IMsRawDataSupportHandler IDevice.CreateMsRawDataSupportHandler()
			{
				throw new NotImplementedException();
			}


			IStringProperty IDevice.CreateProperty(string name, string helpText, ITypeString symType)
			{
				throw new NotImplementedException();
			}


			IDoubleProperty IDevice.CreateProperty(string name, string helpText, ITypeDouble symType)
			{
				throw new NotImplementedException();
			}


			IIntProperty IDevice.CreateProperty(string name, string helpText, ITypeInt symType)
			{
				throw new NotImplementedException();
			}


			ISpectrumWriter IDevice.CreateSpectrumWriter()
			{
				throw new NotImplementedException();
			}


			ISpectrumWriterExt IDevice.CreateSpectrumWriterExt()
			{
				throw new NotImplementedException();
			}


			ICommand IDevice.CreateStandardCommand(StandardCommandID id)
			{
				throw new NotImplementedException();
			}


			IStringProperty IDevice.CreateStandardProperty(StandardPropertyID id, ITypeString symType)
			{
				throw new NotImplementedException();
			}


			IDoubleProperty IDevice.CreateStandardProperty(StandardPropertyID id, ITypeDouble symType)
			{
				throw new NotImplementedException();
			}


			IIntProperty IDevice.CreateStandardProperty(StandardPropertyID id, ITypeInt symType)
			{
				throw new NotImplementedException();
			}


			IStruct IDevice.CreateStruct(string name, string helpText)
			{
				throw new NotImplementedException();
			}


			IProperty IDevice.DefaultGetProperty
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			IProperty IDevice.DefaultSetProperty
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			bool IDevice.DelayTermination
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			Int32 IDevice.ImmediateNotReadyHysteresis
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			Int64 IDevice.InstrumentMap
			{
				get { throw new NotImplementedException(); }
			}


			event BatchPreflightEventHandler IDevice.OnBatchPreflightBegin
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event BatchEntryPreflightEventHandler IDevice.OnBatchPreflightEmergencyProgram
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event BatchPreflightEventHandler IDevice.OnBatchPreflightEnd
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event BatchEntryPreflightEventHandler IDevice.OnBatchPreflightPowerFailureProgram
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SamplePreflightEventHandler IDevice.OnBatchPreflightSample
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event BatchEntryPreflightEventHandler IDevice.OnBatchPreflightStandAloneProgram
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event BroadcastEventHandler IDevice.OnBroadcast
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event RuntimeEventHandler IDevice.OnLatch
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event PreflightEventHandler IDevice.OnPreflightBegin
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event PreflightEventHandler IDevice.OnPreflightBlobAdded
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event BroadcastEventHandler IDevice.OnPreflightBroadcast
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event PreflightEventHandler IDevice.OnPreflightEnd
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event PreflightEventHandler IDevice.OnPreflightLatch
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event PreflightEventHandler IDevice.OnPreflightSync
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SequenceChangeEventHandler IDevice.OnSequenceChange
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SequencePreflightEventHandler IDevice.OnSequenceEnd
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SequencePreflightEventHandler IDevice.OnSequenceStart
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event RuntimeEventHandler IDevice.OnSync
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event PreflightEventHandler IDevice.OnTransferPreflightToRun
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			void IDevice.RegisterLicenseFeature(LicenseFeature feature)
			{
				throw new NotImplementedException();
			}


			void IDevice.RegisterLicenseFeatureEx(LicenseFeature feature, Int64 subFeature)
			{
				throw new NotImplementedException();
			}


			void IDevice.SetAuditContextSample(Int32 sampleIndex)
			{
				throw new NotImplementedException();
			}


			void IDevice.SetOwner(IDevice owner)
			{
				throw new NotImplementedException();
			}


			Int32 IDevice.TerminationTimeout
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			AuditLevel ISymbol.AuditLevel
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Child(string name, SymbolType type)
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.Child(string name)
			{
				throw new NotImplementedException();
			}


			ISymbolList ISymbol.Children
			{
				get { throw new NotImplementedException(); }
			}


			ISymbolList ISymbol.ChildrenOfType(SymbolType type)
			{
				throw new NotImplementedException();
			}


			bool ISymbol.ExcludeFromSymbolTable
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.FindChild(string xmlPath)
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.FirstChild()
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.GrandChild(string childName, string grandChildName)
			{
				throw new NotImplementedException();
			}


			string ISymbol.HelpText
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			bool ISymbol.ImmediateNotReady
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}


			Int32 ISymbol.Index
			{
				get { throw new NotImplementedException(); }
			}


			bool ISymbol.IsRampSyntax
			{
				get { throw new NotImplementedException(); }
			}


			string ISymbol.Name
			{
				get { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Next()
			{
				throw new NotImplementedException();
			}


			ISymbol ISymbol.Owner
			{
				get { throw new NotImplementedException(); }
			}


			ISymbol ISymbol.Previous()
			{
				throw new NotImplementedException();
			}


			SymbolType ISymbol.Type
			{
				get { throw new NotImplementedException(); }
			}


			event SetTimeTableEventHandler IDevice.OnPreflightSetTimeTable
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			event SetTimeTableEventHandler IDevice.OnSetTimeTable
			{
				add { throw new NotImplementedException(); }
				remove { throw new NotImplementedException(); }
			}


			bool ISymbol.StoreAdditionalInformation(string information)
			{
				throw new NotImplementedException();
			}


			bool ISymbol.UpdateAdditionalInformation(string information)
			{
				throw new NotImplementedException();
			}


			string ISymbol.GetAdditionalInformation()
			{
				throw new NotImplementedException();
			}


			public object CustomData
			{
				get;
				set;
			}


			public void WriteFractionTrayDescription(string fractionTrayDescription)
			{
				throw new NotImplementedException();
			}


			public void WriteInjectionTrayDescription(string injectionTrayDescription)
			{
				throw new NotImplementedException();
			}


			public void WriteTubeInformation(int? fractionID, string fractionPosition, double? fractionVolume, double? maximumVolume, double? fractionStartTime, double? fractionEndTime, FractionTriggerReason fractionStartReason, FractionTriggerReason fractionEndReason, PeakDetectorFractionInfo[] peakDetectorInfos)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Each property is its own instance, so an update fires only the handlers subscribed
			/// to that property.
			/// </summary>
			readonly DoublePropertyStub m_MaxAutoStep = new DoublePropertyStub();

			readonly DoublePropertyStub m_Step = new DoublePropertyStub();
			readonly DoublePropertyStub m_Retention = new DoublePropertyStub();
			readonly IntPropertyStub m_TimeStepDivisor = new IntPropertyStub();
			readonly IntPropertyStub m_TimeStepFactor = new IntPropertyStub();
			readonly IntPropertyStub m_AcquisitionState = new IntPropertyStub();
		}
		#endregion

		#region flags and globals
		/// <summary>
		/// Per-channel run state: the tick counter that Compress advances, the termination flags
		/// and a pending step change, all kept current through change events on the channel's
		/// properties.
		/// </summary>
		class ChannelFlags
		{
			public ChannelFlags(IChannel channel)
			{
				if (channel == null)
				{
					throw new ArgumentNullException("channel");
				}

				Channel = channel;
			}


			public IChannel Channel
			{
				get
				{
					return m_Channel;
				}
				set
				{
					// Assigning the same channel does nothing. A different one clears the run
					// flags and moves the subscriptions, so events from the old channel no longer
					// reach this object.
					if (value != m_Channel)
					{
						Terminate = false;
						Finished = false;
						NoRawPointStored = true;
						AcqChanged = false;

						if (m_Channel != null)
						{
							m_Channel.MaxAutoStepProperty.OnSetProperty -= OnAcqPropertyChanged;
							m_Channel.StepProperty.OnSetProperty -= OnAcqPropertyChanged;
							m_Channel.TimeStepDivisorProperty.OnSetProperty -= OnAcqPropertyChanged;
							m_Channel.TimeStepFactorProperty.OnSetProperty -= OnAcqPropertyChanged;
							m_Channel.AcquisitionStateProperty.OnSetProperty -= OnAcqStatusChanged;
						}
						m_Channel = value;
						if (m_Channel != null)
						{
							// Four step-related properties mark a pending change, and the
							// acquisition state drives termination. AbsoluteTime then starts from
							// the retention time: 2.5 gives 2.5 × 60 × 100 = 15000 ticks, and no
							// value counts as 0.
							m_Channel.MaxAutoStepProperty.OnSetProperty += OnAcqPropertyChanged;
							m_Channel.StepProperty.OnSetProperty += OnAcqPropertyChanged;
							m_Channel.TimeStepDivisorProperty.OnSetProperty += OnAcqPropertyChanged;
							m_Channel.TimeStepFactorProperty.OnSetProperty += OnAcqPropertyChanged;
							m_Channel.AcquisitionStateProperty.OnSetProperty += OnAcqStatusChanged;

							// set the relative time in 10ms-units to the retention time
							AbsoluteTime = (Int32)Math.Round(m_Channel.RetentionProperty.Value.GetValueOrDefault() * 60.0 * 100.0);
						}

						// On disconnect set the relative time not to retention time.
						else
						{
							AbsoluteTime = 0;
						}
					}
				}
			}


			/// <summary>
			/// A state of 0, or no value, records the newest sample's time and lets terminateStore
			/// end the run; any other state lets the next run go on.
			/// </summary>
			void OnAcqStatusChanged(SetPropertyEventArgs args)
			{
				if (m_Channel != null)
				{
					if (m_Channel.AcquisitionStateProperty.Value.GetValueOrDefault() == (int)CommonConstants.AcquisitionState.Idle)
					{
						// Terminate makes every later Store try terminateStore first, and makes
						// Compress count BufferEmptiness back up.
						AcqOffTime = AbsoluteTime;
						Terminate = true;
					}
					else
					{
						// A non-idle state only clears Terminate; AcqOffTime keeps its last value.
						Terminate = false;
					}
				}
			}


			/// <summary>
			/// Any change to step, max auto step, time step divisor or factor only stamps a pending
			/// change with the current tick. Store applies it once FromX reaches that tick, and a
			/// second change before then moves the stamp forward.
			/// </summary>
			void OnAcqPropertyChanged(SetPropertyEventArgs args)
			{
				AcqChanged = true;
				AcqChangedTime = AbsoluteTime;
			}


			public bool Terminate { get; private set; }
			public bool Finished { get; set; }
			public bool NoRawPointStored { get; set; }
			/// <summary>
			/// Truncated to int; no value counts as 0, which the filter treats as having no fixed
			/// step.
			/// </summary>
			public int AcqStep { get { return (int)m_Channel.StepProperty.Value.GetValueOrDefault(); } }
			public int MaxAutoStep { get { return (int)m_Channel.MaxAutoStepProperty.Value.GetValueOrDefault(); } }
			/// <summary>
			/// Tick of the last switch to idle, compared with MiddleX in terminateStore.
			/// </summary>
			public int AcqOffTime { get; private set; }
			public int AbsoluteTime { get; set; }
			public bool AcqChanged { get; set; }
			public int AcqChangedTime { get; private set; }

			private IChannel m_Channel;
		}


		/// <summary>
		/// The ring buffer plus all per-run averaging, noise and window state. Every field is read
		/// and written directly by AverageFilter.
		/// </summary>
		class CompressionData
		{
			public CompressionData(ChannelFlags flags)
			{
				Reset(flags);
			}


			/// <summary>
			/// Starts a new run from the flags' current tick and step settings. FillIndex,
			/// StepIndex, Step, Noise, EpsFactor and the centre and left indices are not touched,
			/// so they carry over into the next run.
			/// </summary>
			public void Reset(ChannelFlags flags)
			{
				// Zeroing makes slots that have not yet been refilled read as 0.
				for (var i = 0; i < Buffer.Length; i++)
				{
					Buffer[i] = 0;
				}

				// Lies outside GetRange's 0 to 11, so the first OptimizeStep reloads the band
				// tables.
				PreviousCenterValueIndex = 99;
				Sum = 0;
				// Starts at the widest window, 1016, which gives DerivativeStep 127 and HalfWidth
				// 508.
				DerivativeTimeWindow = AverageFilter.s_ParobolaLengthMax;
				DerivativeStep = DerivativeTimeWindow / AverageFilter.s_ParabolaIntervals;
				HalfWidth = DerivativeTimeWindow / 2;
				// The first bunch and the first pending point both start at the current tick.
				FromX = flags.AbsoluteTime;
				MiddleX = flags.AbsoluteTime;
				FixAcquisitionStep = flags.AcqStep;

				// A non-zero channel step means fixed mode, mapped to a legal step by
				// TimeStepTable.NextLegalStep.
				if (FixAcquisitionStep != 0)
				{
					FixAcquisitionStep = TimeStepTable.NextLegalStep(FixAcquisitionStep);
				}

				// Counts down to 0 as the buffer fills; see EvaluateBufferStatus.
				BufferEmptiness = AverageFilter.s_BufferLength;
				// 0 makes the first full-buffer point run OptimizeStep at once.
				OptimizationStepRate = 0;
				BufferStatus = AverageFilter.s_BufferInvalid;
				TimeWindowCorrectionCounter = 0;
				Nup = 0;
				Ndn = 0;
				Threshold = 0;
				SecondDerivativeMax = 0;
				StepLimit = flags.AcqStep != 0 ? flags.MaxAutoStep : TimeStepTable.MAX_STEP_LIMIT;

				// Nothing has been emitted yet, so the next Store seeds the pending point from
				// slot 0.
				flags.NoRawPointStored = true;
			}


			public float ErrorOffset;
			public double Noise;
			public int CenterValueIndex;
			public int PreviousCenterValueIndex;
			/// <summary>
			/// Running total of the centre values in the open bunch; Store divides it by xTo.
			/// </summary>
			public double Sum;
			public double EpsSquareRoot;
			/// <summary>
			/// Tick at which the open bunch starts.
			/// </summary>
			public Int32 FromX;
			public Int64 FromY;
			/// <summary>
			/// Tick of the pending point that Store emits next; MiddleY is its value.
			/// </summary>
			public Int64 MiddleX;
			public Int64 MiddleY;
			/// <summary>
			/// Largest |second derivative| seen in the open bunch.
			/// </summary>
			public Int64 SecondDerivativeMax;
			public Int64 Threshold;
			/// <summary>
			/// Bunch length that Store waits for, chosen by Compress on each point.
			/// </summary>
			public Int64 Step;
			public Int32 DerivativeStep;
			public Int32 DerivativeTimeWindow;
			public Int32 HalfWidth;
			public Int32 StepLimit;
			public double EpsFactor;
			public Int32 StepIndex { get; set; }
			public Int32 FillIndex { get; set; }
			public Int32 CenterIndex { get; set; }
			public Int32 LeftIndex { get; set; }
			public Int32 Nup;
			public Int32 Ndn;
			public Int32 TimeWindowCorrectionCounter;
			public Int64 FixAcquisitionStep;
			public Int32 BufferEmptiness;
			public Int32 BufferStatus;
			public Int32 OptimizationStepRate;

			/// <summary>
			/// Ring of the last 1024 input points, written at FillIndex.
			/// </summary>
			public Int64[] Buffer = new Int64[AverageFilter.s_BufferLength];
		}
		#endregion
	}
	#endregion

}
