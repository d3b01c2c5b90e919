using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Names and properties shared by the CRTC and suppressor usage blocks.
    /// </summary>
    internal static class ProductDataHelper
    {
        /// <summary>
        /// Week properties are named WeekPrefix + two-digit week number + value name, e.g. Week01Date.
        /// </summary>
        internal static readonly string WeekPrefix = "Week";
        internal static readonly string MaxCurrentSeen = "MaxCurrentSeen";
        internal static readonly string MaxVoltageSeen = "MaxVoltageSeen";
        internal static readonly string TotalInjections = "TotalInjections";

        /// <summary>
        /// Read-only maximum from 0 to float.MaxValue.
        /// </summary>
        internal static IDoubleProperty CreateMaxDataSeenProperty(IDDK ddk, IDevice device, string name, string helpId,
                                                                  string unit, AuditLevel level, int precision)
        {
            ITypeDouble type = ddk.CreateDouble(0.0, float.MaxValue, precision);
            type.Unit = unit;
            IDoubleProperty property = device.CreateProperty(name, helpId, type);
            property.AuditLevel = level;
            return property;
        }

        /// <summary>
        /// Read-only count from 0 to int.MaxValue.
        /// </summary>
        internal static IIntProperty CreateTotalInjectionsProperty(IDDK ddk, IDevice device, string name, string helpId,
                                                                   AuditLevel level)
        {
            ITypeInt type = ddk.CreateInt(0, int.MaxValue);
            IIntProperty property = device.CreateProperty(name, helpId, type);
            property.AuditLevel = level;
            return property;
        }
    }
}
