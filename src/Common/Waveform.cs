namespace Mivotor.Chromeleon.DDK.IC.Common
{
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// A class for the shared waveform.
  /// </summary>
  public class Waveform
  {
    /// <summary>
    /// Name size.
    /// </summary>
    private static readonly int s_NameSize = 64;

    /// <summary>
    /// Description size.
    /// </summary>
    private static readonly int s_DescriptionSize = 64;

    /// <summary>
    /// Mode size.
    /// </summary>
    private static readonly int s_ModeSize = 4;

    /// <summary>
    /// The maximum number of steps.
    /// </summary>
    private static readonly int s_MaxSteps = 100;

    /// <summary>
    /// The size of all steps.
    /// </summary>
    private static readonly int s_StepsSize = Waveform.s_MaxSteps * WaveformStep.Size;

    /// <summary>
    /// The default waveform name for DC mode.
    /// </summary>
    private static readonly string s_DefaultDCAmpName = "DCAmp waveform";

    /// <summary>
    /// The default waveform description for DC mode.
    /// </summary>
    private static readonly string s_DefaultDCAmpDescription = "Default waveform for DCAmp mode";

    /// <summary>
    /// The default waveform name for Pulse mode.
    /// </summary>
    private static readonly string s_DefaultIntAmpName = "IntAmp waveform";

    /// <summary>
    /// The default waveform description for Pulse mode.
    /// </summary>
    private static readonly string s_DefaultIntAmpDescription = "Default waveform for IntAmp mode";

    /// <summary>
    /// Running waveform sample match number.
    /// </summary>
    public static readonly short RunningWaveformNumber = 0;

    /// <summary>
    /// The size of this waveform object.
    /// </summary>
    public static readonly int Size =
      Waveform.s_NameSize + Waveform.s_DescriptionSize + Waveform.s_ModeSize + Waveform.s_StepsSize;

    /// <summary>
    /// The steps for this object.
    /// </summary>
    private List<WaveformStep> m_Steps;

    /// <summary>
    /// Gets the name of this waveform.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Gets the description of this waveform.
    /// </summary>
    public string Description { get; private set; }

    /// <summary>
    /// Gets the mode of this waveform.
    /// </summary>
    public int Mode { get; private set; }

    /// <summary>
    /// Gets the steps for this waveform.
    /// </summary>
    public List<WaveformStep> Steps
    {
      get
      {
        // Created lazily so the default constructor and a null steps argument still give callers a
        // usable list.
        if (m_Steps == null)
        {
          m_Steps = new List<WaveformStep>();
        }

        return m_Steps;
      }

      private set
      {
        m_Steps = value;
      }
    }

    /// <summary>
    /// Gets the voltage of this waveform.
    /// </summary>
    public double Voltage { get; private set; }

    /// <summary>
    /// Gets the data collection rate of this waveform.
    /// </summary>
    public double DataCollectionRate { get; private set; }

    /// <summary>
    /// Check if UI Mode is valid.
    /// </summary>
    public bool ValidMode
    {
      get
      {
        return this.DCAmpMode || this.IntAmpMode;
      }
    }

    /// <summary>
    /// Gets a value indicating whether if this is in the DCAmp Mode.
    /// </summary>
    private bool DCAmpMode
    {
      get
      {
        return this.Mode == (int)EDConstants.Mode.DCAMP;
      }
    }

    /// <summary>
    /// Gets a value indicating whether if this is in the IntAmp Mode.
    /// </summary>
    private bool IntAmpMode
    {
      get
      {
        return this.Mode == (int)EDConstants.Mode.INTAMP;
      }
    }

    /// <summary>
    /// Initializes a new instance of the Waveform class.
    /// </summary>
    public Waveform()
     : this(null, null, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the Waveform class.
    /// </summary>
    /// <param name="name">The name of this waveform.</param>
    /// <param name="description">The description of this waveform.</param>
    /// <param name="mode">The mode of this waveform.</param>
    public Waveform(string name, string description, int mode)
    {
      this.Name = name;
      this.Description = description;
      // Voltage and DataCollectionRate stay 0 until SetOtherProperties runs through FromBytes or
      // one of the default factories.
      this.Mode = mode;
    }

    /// <summary>
    /// Initializes a new instance of the Waveform class.
    /// </summary>
    /// <param name="name">The name of this waveform.</param>
    /// <param name="description">The description of this waveform.</param>
    /// <param name="mode">The mode of this waveform.</param>
    /// <param name="steps">The steps of this waveform.</param>
    public Waveform(string name, string description, int mode, List<WaveformStep> steps)
      : this(name, description, mode)
    {
      // The caller's list is stored as is, not copied, so later changes to it show up here. A null
      // list is replaced by an empty one on first access through Steps.
      Steps = steps;
    }

    /// <summary>
    /// Converts the Waveform object (this) to a byte array.
    /// </summary>
    /// <returns>The byte array that represents this object.</returns>
    public byte[] ToBytes()
    {
      var buffer = new byte[Waveform.Size];
      var offset = 0;

      var fwName = new FirmwareString(Name, Waveform.s_NameSize, CommonConstants.SpaceChar);
      Array.Copy(fwName.ToBytes(), 0, buffer, offset, Waveform.s_NameSize);
      offset += Waveform.s_NameSize;

      var fwDescription = new FirmwareString(Description, Waveform.s_DescriptionSize, CommonConstants.SpaceChar);
      Array.Copy(fwDescription.ToBytes(), 0, buffer, offset, Waveform.s_DescriptionSize);
      offset += Waveform.s_DescriptionSize;

      // mode (little-endian 32-bit integer -- 0=int amp. 1=dc amp)
      Array.Copy(BitConverter.GetBytes(Mode), 0, buffer, offset, Waveform.s_ModeSize);
      offset += Waveform.s_ModeSize;

      // steps
      for (var i = 0; i < Steps.Count; i++)
      {
        // More than s_MaxSteps steps overflow the fixed buffer and make Array.Copy throw. Slots
        // after the last step stay zero.
        Array.Copy(WaveformStep.ToBytes(Steps[i]), 0, buffer, offset, WaveformStep.Size);
        offset += WaveformStep.Size;
      }

      return buffer;
    }

    /// <summary>
    /// Initializes this object with the given bytes.
    /// </summary>
    /// <param name="bytes">The bytes to initialize this object with.</param>
    public void FromBytes(byte[] bytes)
    {
      if (bytes == null)
      {
        throw new ArgumentNullException("bytes");
      }

      // Each Array.Copy below throws if bytes is shorter than Waveform.Size. The four fields are
      // read in the same order ToBytes writes them.
      var buffer = new byte[Waveform.s_NameSize];
      var index = 0;

      // name
      Array.Copy(bytes, index, buffer, 0, Waveform.s_NameSize);
      var trimChars = new[] { CommonConstants.SpaceChar };
      Name = new FirmwareString(buffer).ToString(trimChars);

      // description
      buffer = new byte[Waveform.s_DescriptionSize];
      index += Waveform.s_NameSize;

      Array.Copy(bytes, index, buffer, 0, Waveform.s_DescriptionSize);
      Description = new FirmwareString(buffer).ToString(trimChars);

      // mode (32bit value)
      buffer = new byte[Waveform.s_ModeSize];
      index += Waveform.s_DescriptionSize;

      Array.Copy(bytes, index, buffer, 0, Waveform.s_ModeSize);
      Mode = BitConverter.ToInt16(buffer, 0);

      // steps
      buffer = new byte[Waveform.s_StepsSize];
      index += Waveform.s_ModeSize;

      Array.Copy(bytes, index, buffer, 0, Waveform.s_StepsSize);
      BytesToWaveformSteps(buffer);

      SetOtherProperties();
    }

    /// <summary>
    /// Creates a default waveform for DCAmp mode (Mode=1), with voltage volts.
    /// </summary>
    /// <param name="voltage">The default voltage value to use.</param>
    /// <returns>A default waveform.</returns>
    public static Waveform GetDefaultDCAmpWaveform(double voltage)
    {
      var waveform = new Waveform(Waveform.s_DefaultDCAmpName, Waveform.s_DefaultDCAmpDescription, (int)EDConstants.Mode.DCAMP);

      // The cast truncates toward zero to whole millivolts, so Voltage read back after
      // SetOtherProperties can differ slightly from the argument.
      var mV = (short)(voltage * CommonConstants.MilliFactor);

      waveform.Steps.Add(new WaveformStep(0, mV, WaveformStep.Flags.Integration | WaveformStep.Flags.GainRegion));
      // With the last step at time 100, the collection rate becomes MilliFactor / 100.
      waveform.Steps.Add(new WaveformStep(100, mV, WaveformStep.Flags.LastStep));

      waveform.SetOtherProperties();

      return waveform;
    }

    /// <summary>
    /// Creates a default waveform for IntAmp mode (Mode=0).
    /// </summary>
    /// <returns>A default waveform.</returns>
    public static Waveform GetDefaultIntAmpWaveform()
    {
      var waveform = new Waveform(Waveform.s_DefaultIntAmpName, Waveform.s_DefaultIntAmpDescription, (int)EDConstants.Mode.INTAMP)
      {
        Steps =
            {
                new WaveformStep(0, 0, WaveformStep.Flags.GainRegion),
                new WaveformStep(100, 0, WaveformStep.Flags.Integration | WaveformStep.Flags.GainRegion),
                new WaveformStep(200, 0, WaveformStep.Flags.GainRegion),
                new WaveformStep(500, 0, WaveformStep.Flags.LastStep)
            }
      };

      // The LastStep step is at time 500, so the collection rate becomes MilliFactor / 500 and
      // Voltage is 0.
      waveform.SetOtherProperties();

      return waveform;
    }

    /// <summary>
    /// Initializes the waveform steps for this object with the given bytes.
    /// </summary>
    /// <param name="bytes">The bytes to initialize the steps for this object with.</param>
    private void BytesToWaveformSteps(byte[] bytes)
    {
      if (bytes == null)
      {
        throw new ArgumentNullException("bytes");
      }

      // Clearing first makes a repeated FromBytes replace the steps instead of appending to them.
      Steps.Clear();

      var buffer = new byte[WaveformStep.Size];

      for (var i = 0; i < Waveform.s_MaxSteps; i++)
      {
        Array.Copy(bytes, i * WaveformStep.Size, buffer, 0, WaveformStep.Size);
        var step = WaveformStep.FromBytes(buffer);

        Steps.Add(step);

        // if the step is the last, done!
        if (step.GetFlag(WaveformStep.Flags.LastStep))
        {
          // The LastStep step is kept, but no slots after it are read, so the zero padding written
          // by ToBytes never becomes steps. With no LastStep flag, all s_MaxSteps slots are
          // loaded.
          break;
        }
      }
    }

    /// <summary>
    /// Sorts the steps in this waveform by time.
    /// </summary>
    public void Sort()
    {
      Steps.Sort(
        delegate(WaveformStep step1, WaveformStep step2)
        {
          // List.Sort is not stable, so steps with equal times may swap. Voltage and
          // DataCollectionRate are not recomputed; call SetOtherProperties if they depend on the
          // new order.
          return step1.Time.CompareTo(step2.Time);
        });
    }

    /// <summary>
    /// Set the voltage and data collection rate.
    /// </summary>
    internal void SetOtherProperties()
    {
      this.SetVoltage();
      this.SetDataCollectionRate();
    }

    /// <summary>
    /// Set the voltage.
    /// </summary>
    private void SetVoltage()
    {
      if (this.IntAmpMode)
      {
        this.Voltage = 0;
      }
      else if (this.DCAmpMode)
      {
        // Potential is stored in millivolts, so dividing by MilliFactor gives volts. Steps must
        // not be empty here, or indexing throws. A mode that is neither DCAmp nor IntAmp leaves
        // Voltage unchanged.
        this.Voltage = Convert.ToDouble(this.Steps[0].Potential) / CommonConstants.MilliFactor;
      }
    }

    /// <summary>
    /// Set the data collection rate.
    /// </summary>
    private void SetDataCollectionRate()
    {
      // The rate is only derived when there are at least two steps and the final step carries
      // LastStep. The Time > 0 check keeps the division below from dividing by zero. Anything else
      // falls back to the ED default rate.
      var waveformIsValid = this.Steps.Count >= 2
        && this.Steps[this.Steps.Count - 1].Time > 0
        && this.Steps[this.Steps.Count - 1].GetFlag(WaveformStep.Flags.LastStep);
      this.DataCollectionRate = waveformIsValid
        ? CommonConstants.MilliFactor / Convert.ToDouble(this.Steps[this.Steps.Count - 1].Time)
        : EDConstants.EDDefaultDataCollectionRate;
    }
  }
}
