namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Symbol names and limits of the electrochemical detector. Signals are in nA (DCAmp) or nC
    /// (IntAmp); waveform times are in ms.
    /// </summary>
    public static class EDConstants
    {
        /// <summary>
        /// Values of the Mode property. They are the firmware waveform mode (Mode) plus one.
        /// </summary>
        public enum EdMode
        {
            IntAmp = 1,
            DCAmp = 2
        }

        /// <summary>
        /// Waveform mode as stored in the firmware waveform: 0 integrated, 1 DC amperometry.
        /// </summary>
        public enum Mode
        {
            INTAMP = 0,
            DCAMP = 1
        }

        /// <summary>
        /// Values of the Electrode property.
        /// </summary>
        public enum ElectrodeOption
        {
            InlineAuxiliary,
            PdH
        }

        #region Symbol names

        public static readonly string Concentration = "Concentration";
        public static readonly string DcVoltage = "DcVoltage";
        public static readonly string DetTemperature = "DetTemperature";
        public static readonly string Electrode = "Electrode";
        public static readonly string ElectrodeStatus = "ElectrodeStatus";
        public static readonly string EluentType = "EluentType";
        public static readonly string PdHElectrodePower = "PdHElectrodePower";
        public static readonly string SignalValue = "SignalValue";
        public static readonly string TotalSignalValue = "TotalSignalValue";
        public static readonly string pH = "pH";

        /// <summary>
        /// The Waveform command, its parameters and the waveform name/description properties.
        /// </summary>
        public static readonly string Waveform = "Waveform";
        public static readonly string WaveformName = "WaveformName";
        public static readonly string WaveformDescription = "WaveformDescription";
        public static readonly string Time = "Time";
        public static readonly string Potential = "Potential";
        public static readonly string LastStep = "LastStep";
        public static readonly string Ramp = "Ramp";
        public static readonly string GainRegion = "GainRegion";
        public static readonly string Integration = "Integration";

        #endregion

        #region Channel limits

        public static readonly double EDSignalMin = -100000000.0;
        public static readonly double EDSignalMax = 100000000.0;
        public static readonly int EDSignalDigits = 3;
        public static readonly int EDSignalFactorDigits = 3;
        public static readonly string EDPhysicalQuantity = "Current";

        /// <summary>
        /// Raw signals are multiplied by this and stored as whole numbers, which keeps
        /// EDSignalDigits decimals. At EDSignalMax the stored value (1e11) still leaves room for
        /// the sums of the FIR filter.
        /// </summary>
        public static readonly float EDUnitConversionFactor = 1000f;

        /// <summary>
        /// A delta spans at most the whole signal range.
        /// </summary>
        public static readonly double EDDeltaMin = -200000000.0;
        public static readonly double EDDeltaMax = 200000000.0;
        public static readonly int EDDeltaDigits = 3;

        public static readonly double EDDriftMin = 0.0;
        public static readonly double EDDriftMax = 10000.0;
        public static readonly int EDDriftDigits = 3;
        public static readonly double EDDefaultDriftLimit = 1.0;

        public static readonly double EDNoiseMin = 0.0;
        public static readonly double EDNoiseMax = 1000.0;
        public static readonly int EDNoiseDigits = 3;
        public static readonly double EDDefaultNoiseLimit = 0.05;

        #endregion

        #region Data collection

        /// <summary>
        /// Range of a freely set data collection rate, in Hz. The digits match the 4 decimals to
        /// which FIR-adjusted rates and channel time steps are rounded.
        /// </summary>
        public static readonly double EDDataCollectionRateMin = 0.1;
        public static readonly double EDDataCollectionRateMax = 100.0;
        public static readonly int EDDataCollectionRateDigits = 4;

        /// <summary>
        /// Rate of a waveform without a valid period: that of the default IntAmp waveform (500 ms).
        /// </summary>
        public static readonly double EDDefaultDataCollectionRate = 2.0;

        /// <summary>
        /// Points per data read; 300 EDData records fit one USB/serial buffer.
        /// </summary>
        public static readonly int EDDataPointsMax = 300;

        /// <summary>
        /// pH value the simulated detector reports.
        /// </summary>
        public static readonly double EDIntAmpPhLowerLimit = 0.0;

        #endregion

        #region Waveform limits

        /// <summary>
        /// Steps per waveform; the firmware waveform holds at most 100 steps.
        /// </summary>
        public static readonly int MinWaveformStepsCount = 2;
        public static readonly int MaxWaveformStepsCount = 100;

        /// <summary>
        /// Time of the last step (the period), in ms.
        /// </summary>
        public static readonly int MinWaveformPeriod = 200;
        public static readonly int MaxWaveformPeriod = 2000;

        /// <summary>
        /// Time between two consecutive steps, in ms.
        /// </summary>
        public static readonly int MinStepResolution = 10;
        public static readonly int MaxStepResolution = 2000;

        /// <summary>
        /// Waveforms per program.
        /// </summary>
        public static readonly int MaxWaveformAmount = 10;

        #endregion
    }
}
