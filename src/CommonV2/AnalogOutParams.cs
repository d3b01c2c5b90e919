namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    using Mivotor.Chromeleon.DDK.IC.Common;
    using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents the parameters of an instrument analog output.
    /// </summary>
    public class AnalogOutParams
    {
        /// <summary>
        /// Only RangeFactor is public; these internal properties can be read or changed only from
        /// within this assembly.
        /// </summary>
        internal string Name { get; set; }
        internal double Min { get; set; }
        internal double Max { get; set; }
        internal double RangeDefaultValue { get; set; }
        internal int Digits { get; set; }
        internal string Unit { get; set; }
        /// <summary>
        /// A dictionary holds at most one CommandData per AnalogOutCommandType, so each command
        /// type maps to exactly one entry.
        /// </summary>
        internal IDictionary<AnalogOutCommandType, CommandData> CommandsData { get; set; }
        internal short[] DetectorSource { get; set; }

        /// <summary>
        /// This factor is used by the receiver of the analog data (example CD25)
        /// A factor of 0.14 means that the receiver has to multiply the signal with a factor 0.14
        /// to achieve the detector signal.
        /// This factor is used for example to get 250 mV more from a channel 
        /// (because of the 14 factor, a range of 2000 mV from the instrument
        /// provides a range of 2250 mV but 2.0 * 0.14 mV to the receiver after applying the factor)
        /// </summary>
        public double RangeFactor { get; set; }

        /// <summary>
        ///     <para>Initializes a new instance of the <see cref="AnalogOutParams" /> class.</para>
        /// </summary>
        /// <param name = "name">
        ///     <para type="description">Name of this analog output</para>
        /// </param>
        /// <param name = "unit">
        ///     <para type="description">Unit to display in Chromeleon</para>
        /// </param>
        /// <param name = "digits">
        ///     <para type="description">Number of digits available to adjust range</para>
        /// </param>
        /// <param name = "max">
        ///     <para type="description">Upper limit for range adjustment</para>
        /// </param>
        /// <param name = "min">
        ///     <para type="description">Lower limit for range adjustment</para>
        /// </param>
        /// <param name = "defaultValue">
        ///     <para type="description">Default value for range adjustment</para>
        /// </param>
        /// <param name = "commandData">
        ///     <para type="description">commandData Dictionary containing all the command bytes and clean column offset for each AnalogOutCommandType</para>
        /// </param>
        /// <param name = "detectorSource">
        ///     <para type="description">detectorSource array containing the detector sources of this analog output</para>
        /// </param>
        /// <param name = "rangeFactor">
        ///     <para type="description">Range factor to adjust the ranges in Chromeleon</para>
        /// </param>
        public AnalogOutParams(string name, double min, double max, double defaultValue, int digits, string unit, IDictionary<AnalogOutCommandType, CommandData> commandData, short[] detectorSource, double rangeFactor = 1)
        {
            this.Name = name;
            // Min, Max and the default are stored as given, with no check that Min <= default <=
            // Max.
            this.Min = min;
            this.Max = max;
            this.RangeDefaultValue = defaultValue;
            this.Digits = digits;
            this.Unit = unit;
            // The dictionary and the array are stored by reference, not copied, so later changes
            // made by the caller show up here; null is accepted as well.
            this.CommandsData = commandData;
            this.DetectorSource = detectorSource;
            // With the default factor of 1, the receiver's multiplication leaves the signal
            // unchanged, so 2000 mV stays 2000 mV.
            this.RangeFactor = rangeFactor;
        }
    }
}
