/*
 * Models a waveform as a name, a description, a mode and a list of steps, and converts it to and
 * from a fixed-size firmware block. The block holds 64 bytes of name, 64 of description and 4 of
 * mode, followed by room for 100 steps. FromBytes and both default factories end by calling
 * SetOtherProperties. That call derives Voltage from the first step in DCAmp mode, and
 * DataCollectionRate from the time of the last step. The Steps getter creates the list when it is
 * empty, so reading Steps always returns a list.
 */
using System;
using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	public class Waveform
	{
		public string Name { get; private set; }
		public string Description { get; private set; }
		public int Mode { get; private set; }
		/// <summary>
		/// The list is created on first read, so Add calls and the collection initializer in
		/// GetDefaultIntAmpWaveform work on a new instance, including one whose steps were set to
		/// null.
		/// </summary>
		public List<WaveformStep> Steps
		{
			get
			{
				if (m_Steps == null)
				{
					m_Steps = new List<WaveformStep>();
				}
				return m_Steps;
			}
			private set => m_Steps = value;
		}
		public double Voltage { get; private set; }
		public double DataCollectionRate { get; private set; }
		public bool ValidMode => DCAmpMode || IntAmpMode;
		private bool DCAmpMode => (Mode == (int)EDConstants.Mode.DCAMP);
		private bool IntAmpMode => (Mode == (int)EDConstants.Mode.INTAMP);
		private static readonly int s_NameSize        = 64;
		private static readonly int s_DescriptionSize = 64;
		private static readonly int s_ModeSize        = 4;
		private static readonly int s_MaxSteps        = 100;
		private static readonly int s_StepsSize       = s_MaxSteps * WaveformStep.Size;
		public static readonly short RunningWaveformNumber = 0;
		/// <summary>
		/// Total record length. ToBytes always returns exactly this many bytes, and FromBytes reads
		/// this many from its input.
		/// </summary>
		public static readonly int Size = s_NameSize + s_DescriptionSize + s_ModeSize + s_StepsSize;
		private static readonly string s_DefaultDCAmpName          = "DCAmp waveform";
		private static readonly string s_DefaultDCAmpDescription   = "Default waveform for DCAmp mode";
		private static readonly string s_DefaultIntAmpName         = "IntAmp waveform";
		private static readonly string s_DefaultIntAmpDescription  = "Default waveform for IntAmp mode";
		private List<WaveformStep> m_Steps;
		public Waveform()
		{
		}

		public Waveform(string name, string description, int mode)
		{
			Name = name;
			Description = description;
			Mode = mode;
		}

		public Waveform(string name, string description, int mode, List<WaveformStep> steps)
			: this(name, description, mode)
		{
			Steps = steps;
		}

		/// <summary>
		/// Pads the name and description with spaces to fixed widths and writes the mode as a
		/// 4-byte BitConverter int. Unused step slots stay zero, which BytesToWaveformSteps treats
		/// as empty. The waveform must have no more than 100 steps, or the copy runs past the
		/// buffer and throws.
		/// </summary>
		public static byte[] ToBytes(Waveform waveform)
		{
			var buffer = new byte[Size];
			var index = 0;

			var name = new FirmwareString(waveform.Name, s_NameSize, CommonConstants.SpaceChar);
			Array.Copy(name.ToBytes(), 0, buffer, index, s_NameSize);
			index += s_NameSize;

			var desc = new FirmwareString(waveform.Description, s_DescriptionSize, CommonConstants.SpaceChar);
			Array.Copy(desc.ToBytes(), 0, buffer, index, s_DescriptionSize);
			index += s_DescriptionSize;

			Array.Copy(BitConverter.GetBytes(waveform.Mode), 0, buffer, index, s_ModeSize);
			index += s_ModeSize;

			for (var i = 0; i < waveform.Steps.Count; i++)
			{
				Array.Copy(WaveformStep.ToBytes(waveform.Steps[i]), 0, buffer, index, WaveformStep.Size);
				index += WaveformStep.Size;
			}

			return buffer;
		}

		public static Waveform FromBytes(byte[] bytes)
		{
			if  (bytes == null)
			{
				throw new ArgumentNullException(nameof(bytes));
			}
			var waveform = new Waveform();
			var buffer = new byte[s_NameSize];
			var index = 0;
			// The input must be at least Size bytes long; a shorter array makes Array.Copy throw.
			Array.Copy(bytes, index, buffer, 0, s_NameSize);

			var toStringFields = new [] { CommonConstants.SpaceChar };
			waveform.Name = new FirmwareString(buffer).ToString(toStringFields);

			buffer = new byte[s_DescriptionSize];
			index += s_NameSize;
			Array.Copy(bytes, index, buffer, 0, s_DescriptionSize);
			waveform.Description = new FirmwareString(buffer).ToString(toStringFields);

			buffer = new byte[s_ModeSize];
			index += s_DescriptionSize;
			Array.Copy(bytes, index, buffer, 0, s_ModeSize);
			// Reads only the first two of the four mode bytes as an Int16, so a mode round-trips
			// through ToBytes only if it fits in a short.
			waveform.Mode = BitConverter.ToInt16(buffer, 0);

			buffer = new byte[s_StepsSize];
			index += s_ModeSize;
			Array.Copy(bytes, index, buffer, 0, s_StepsSize);
			waveform.Steps = BytesToWaveformSteps(buffer);

			SetOtherProperties(waveform);
			return waveform;
		}

		public static Waveform GetDefaultDCAmpWaveform(double voltage)
		{
			var waveform = new Waveform(s_DefaultDCAmpName, s_DefaultDCAmpDescription, (int)EDConstants.Mode.DCAMP);
			// Converts volts to millivolts; the cast to short drops any fractional part.
			var millivoltage = (short)(voltage * CommonConstants.MilliFactor);
			// Two steps at times 0 and 100 share the same potential, so SetVoltage recovers the
			// voltage from the first step. The LastStep flag on the second step lets
			// SetDataCollectionRate use its time of 100.
			waveform.Steps.Add(new WaveformStep(0, millivoltage, WaveformStep.Flags.Integration | WaveformStep.Flags.GainRegion));
			waveform.Steps.Add(new WaveformStep(100, millivoltage, WaveformStep.Flags.LastStep));
			SetOtherProperties(waveform);
			return waveform;
		}

		public static Waveform GetDefaultIntAmpWaveform()
		{
			// All four steps are at potential 0; the step flagged LastStep at time 500 sets the
			// collection rate.
			var waveform = new Waveform(s_DefaultIntAmpName, s_DefaultIntAmpDescription, (int)EDConstants.Mode.INTAMP)
			{
				Steps =
				{
					new WaveformStep(0, 0, WaveformStep.Flags.GainRegion),
					new WaveformStep(100, 0, WaveformStep.Flags.Integration | WaveformStep.Flags.GainRegion),
					new WaveformStep(200, 0, WaveformStep.Flags.GainRegion),
					new WaveformStep(500,  0, WaveformStep.Flags.LastStep)
				}
			};
			SetOtherProperties(waveform);
			return waveform;
		}

		private static List<WaveformStep> BytesToWaveformSteps(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException(nameof(bytes));
			}
			var steps = new List<WaveformStep>();
			var oneStepBytes = new byte[WaveformStep.Size];

			// Scans at most 100 slots. An all-zero slot is skipped without ending the scan, while
			// a step flagged LastStep ends it, so any slots after that step are ignored.
			for (var i = 0; i < s_MaxSteps; i++)
			{
				Array.Copy(bytes, i * WaveformStep.Size, oneStepBytes, 0, WaveformStep.Size);
				var step = WaveformStep.FromBytes(oneStepBytes);

				// if potential, flags and time are all zero then we don't have a new step to add
				if ((step.Potential != 0)
				    || ((int)step.StepFlags != 0)
				    || (step.Time != 0))
				{
					steps.Add(step);

					// there cannot be any more steps after a step with the Flags.LastStep flag
					if (step.GetFlag(WaveformStep.Flags.LastStep))
					{
						break;
					}
				}
			}
			return steps;
		}

		/// <summary>
		/// Orders steps by ascending Time; List.Sort does not keep the original order of steps with
		/// equal times.
		/// </summary>
		public void Sort()
		{
			Steps.Sort((step1, step2) => step1.Time.CompareTo(step2.Time));
		}

		internal static void SetOtherProperties(Waveform waveform)
		{
			SetVoltage(waveform);
			SetDataCollectionRate(waveform);
		}

		private static void SetVoltage(Waveform waveform)
		{
			// Voltage is 0 in IntAmp mode. In DCAmp mode it is the first step's potential divided
			// by MilliFactor, so a DCAmp waveform needs at least one step or Steps[0] throws. In
			// any other mode Voltage keeps its previous value.
			if (waveform.IntAmpMode)
			{
				waveform.Voltage = 0;
			}
			else if (waveform.DCAmpMode)
			{
				waveform.Voltage = waveform.Steps[0].Potential / CommonConstants.MilliFactor;
			}
		}

		/// <summary>
		/// If the waveform has at least two steps and its last step has a non-zero time and the LastStep flag,
		/// the data collection rate is calculated from the time of that last step;
		/// otherwise the default data collection rate is used.
		/// </summary>
		private static void SetDataCollectionRate(Waveform waveform)
		{
			// For the default DCAmp waveform, the last step has time 100 and the LastStep flag, so
			// the rate is MilliFactor / 100.
			var hasValidLastStep = waveform.Steps.Count >= 2
			                         && waveform.Steps[waveform.Steps.Count - 1].Time > 0
									 && waveform.Steps[waveform.Steps.Count - 1].GetFlag(WaveformStep.Flags.LastStep);
			waveform.DataCollectionRate = hasValidLastStep
				? CommonConstants.MilliFactor / waveform.Steps[waveform.Steps.Count - 1].Time
				: EDConstants.EDDefaultDataCollectionRate;
		}
	}
}
