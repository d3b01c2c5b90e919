using System.Globalization;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Usage counters the driver writes to the instrument's user data.
    /// </summary>
    internal enum UserDataName
    {
        /// <summary>
        /// The injection counter, incremented once per injection.
        /// </summary>
        InjectionIncrement
    }

    internal static class UserDataHelper
    {
        /// <summary>
        /// The value sent with the IncrementInjection command: one injection.
        /// </summary>
        internal static readonly short InjectionIncrementParameter = 1;

        /// <summary>
        /// Logs a user data write under the device's name.
        /// </summary>
        internal static void LogUserData(IDevice device, UserDataName name, short value)
        {
            Log.WriteLine(device.Name, string.Format(CultureInfo.InvariantCulture, "{0} = {1}", name, value));
        }
    }
}
