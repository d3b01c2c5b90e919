using System;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    internal static class SuppressorHelper
    {
        /// <summary>
        /// Maps a stored eluent type code to its name, like CrtcBlockProperties.GetEgcTypeUsed: an
        /// unknown code gives an empty string if it is 0 (an unused slot) and the Unknown text
        /// otherwise.
        /// </summary>
        internal static string GetEluentTypeString(short eluentType)
        {
            if (Enum.IsDefined(typeof(EluentType), eluentType))
            {
                return ((EluentType)eluentType).ToString();
            }

            return eluentType == 0 ? string.Empty : Mivotor.Chromeleon.DDK.IC.Common.Properties.Resources.Unknown;
        }
    }
}
