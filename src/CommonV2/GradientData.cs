using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Gradient Input data - these are the four components that make up a gradient step
    /// </summary>
    public class GradientData
    {
        #region Properties

        /// <summary>
        /// Starting concentration
        /// </summary>
        public float StartConcentration { get; set; }

        /// <summary>
        /// Ending concentration
        /// </summary>
        public float EndConcentration { get; set; }

        /// <summary>
        /// Duration of this gradient step in minutes
        /// </summary>
        public float Duration { get; set; }

        /// <summary>
        /// Gradient Curve indicator.
        /// </summary>
        public ushort Curve { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Construct a GradientData object with default values.
        /// </summary>
        public GradientData()
            : this(0.0f, 0.0f, 0.0f, 5)
        {
        }

        /// <summary>
        /// Construct a GradientData object by using a constant double value to initialize the start and end concentration.
        /// The duration is set to zero, since no change takes place and the curve is set to 5.
        /// </summary>
        /// <param name="data">Value to initialize start and end concentration properties with.</param>
        public GradientData(double? data)
        {
            // A nullable argument is accepted, but a missing value is rejected here, so the cast
            // below never sees null.
            if (!data.HasValue)
                throw new ArgumentNullException("data");

            // A constant step does not change over time, so the duration is zero and start and end
            // are the same value.
            Initialize((float)data, (float)data, 0, 5);
        }

        /// <summary>
        /// Construct a GradientData object.
        /// </summary>
        /// <param name="start">Starting %</param>
        /// <param name="end">Ending %</param>
        /// <param name="duration">Gradient duration in minutes</param>
        /// <param name="curve">Shape of the curve</param>
        public GradientData(float start, float end, float duration, ushort curve)
        {
            Initialize(start, end, duration, curve);
        }

        /// <summary>
        /// Construct a GradientData object containing the content of the specified object.
        /// </summary>
        /// <param name="data">The GradientData object to use the values from.</param>
        public GradientData(GradientData data)
        {
            Initialize(data.StartConcentration, data.EndConcentration, data.Duration, data.Curve);
        }

        /// <summary>
        /// Initialize an instance of the GradientData class.
        /// </summary>
        private void Initialize(float start, float end, float duration, ushort curve)
        {
            StartConcentration = start;
            EndConcentration = end;
            Duration = duration;
            Curve = curve;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Convert a GradientData object into a byte array.
        /// </summary>
        /// <param name="data">The GradientData object to convert.</param>
        /// <returns>A byte array.</returns>
        public static byte[] ToBytes(GradientData data)
        {
            if (data == null) { throw new ArgumentNullException("data"); }

            // The order start, end, duration is the wire layout. FromBytes reads values[0],
            // values[1] and values[2] back in this order.
            byte[] valuesBytes = DriverHelper.GetBytesFromListOfValues(new List<float>
            {
                data.StartConcentration,
                data.EndConcentration,
                data.Duration
            });

            byte[] curveBytes;

            // Returns null if either the float block or the curve fails to convert, so callers
            // must handle a null packet.
            if (valuesBytes != null && ByteConverterHelper.TryConvertToBytes(data.Curve, out curveBytes))
            {
                // dataToSend will look like:
                // [values..] [separator] [Curve]

                byte[] dataToSend = new byte[valuesBytes.Length + 1 + curveBytes.Length];

                Array.Copy(valuesBytes, 0, dataToSend, 0, valuesBytes.Length);
                // Exactly one delimiter byte separates the values from the curve. With 14 value
                // bytes and 2 curve bytes the packet is 17 bytes long, the delimiter is at index
                // 14 and the curve is at 15..16.
                dataToSend[valuesBytes.Length] = CommunicationHelper.FieldDelimiter;
                Array.Copy(curveBytes, 0, dataToSend, valuesBytes.Length + 1, curveBytes.Length);

                return dataToSend;
            }

            return null;
        }

        /// <summary>
        /// Convert a byte array into a GradientData object.
        /// </summary>
        /// <param name="bytes">The byte array to convert.</param>
        /// <returns>A GradientData object.</returns>
        public static GradientData FromBytes(byte[] bytes)
        {
            if (bytes == null) { throw new ArgumentNullException("bytes"); }

            var data = new GradientData();

            var curveBytes = bytes.GetLastDataBytes();
            // This assumes the layout from ToBytes: the curve bytes at the end, with exactly one
            // delimiter before them. Input shorter than the curve bytes plus one gives a negative
            // length and throws.
            var valuesBytes = new byte[bytes.Length - curveBytes.Length - 1]; // remove the field separator between them

            Array.Copy(bytes, 0, valuesBytes, 0, bytes.Length - curveBytes.Length - 1);

            var values = DriverHelper.GetListOfValuesFromBytes<float>(valuesBytes);

            ushort curve;
            // At least three values are needed, and only the first three are used. On any
            // conversion failure the result is null, not the default-filled object.
            if (ByteConverterHelper.TryConvertToValue(curveBytes, out curve) && values != null)
            {
                data.StartConcentration = values[0];
                data.EndConcentration = values[1];
                data.Duration = values[2];
                data.Curve = curve;
                return data;
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Returns a human readable string containing all the important values
        /// of this gradient step.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The current culture sets the decimal separator, so this text is for display and not
            // for parsing back.
            return string.Format
            (
                    System.Globalization.CultureInfo.CurrentCulture, 
                    "({0}, {1}), {2} min, curve {3}",
                    StartConcentration, EndConcentration, Duration, Curve
            );
        }
    }
}
