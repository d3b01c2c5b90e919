/*
 * Defines the numeric eluent generator cartridge codes and pairs each one with its display name.
 * The dictionary has one entry for each of the 16 enum members. A code outside these values has no
 * entry, so reading it with the indexer throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Eluent generator cartridge codes, as stored in a CRTC usage block.
    /// </summary>
    public enum Cartridge
    {
        KOH = 1,
        MSA = 2,
        CO3 = 3,
        NaOH = 4,
        LiOH = 5,
        PhMod = 6,
        /// <summary>
        /// Each 500 code is 30 plus its base code, so KOH 1 gives 31. PhMod has no 500 code.
        /// </summary>
        KOH_500 = 31,
        MSA_500 = 32,
        CO3_500 = 33,
        NaOH_500 = 34,
        LiOH_500 = 35,
        /// <summary>
        /// Each 2mm code is 40 plus its base code, so LiOH 5 gives 45.
        /// </summary>
        KOH_500_2mm = 41,
        MSA_500_2mm = 42,
        CO3_500_2mm = 43,
        NaOH_500_2mm = 44,
        LiOH_500_2mm = 45
    }

    /// <summary>
    /// Constants used by the CommonV2 devices.
    /// </summary>
    public static class CommonConstantsV2
    {
        /// <summary>
        /// Display name of every known cartridge code.
        /// </summary>
        public static readonly IDictionary<Cartridge, string> AllCartridges = new Dictionary<Cartridge, string>
        {
            { Cartridge.KOH, "KOH" },
            { Cartridge.MSA, "MSA" },
            { Cartridge.CO3, "CO3" },
            { Cartridge.NaOH, "NaOH" },
            { Cartridge.LiOH, "LiOH" },
            { Cartridge.PhMod, "pH Mod" },
            { Cartridge.KOH_500, "KOH 500" },
            { Cartridge.MSA_500, "MSA 500" },
            { Cartridge.CO3_500, "CO3 500" },
            { Cartridge.NaOH_500, "NaOH 500" },
            { Cartridge.LiOH_500, "LiOH 500" },
            { Cartridge.KOH_500_2mm, "KOH 500 2mm" },
            { Cartridge.MSA_500_2mm, "MSA 500 2mm" },
            { Cartridge.CO3_500_2mm, "CO3 500 2mm" },
            { Cartridge.NaOH_500_2mm, "NaOH 500 2mm" },
            { Cartridge.LiOH_500_2mm, "LiOH 500 2mm" }
        };
    }
}
