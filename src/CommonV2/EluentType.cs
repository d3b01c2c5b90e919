namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Eluent type codes stored in the usage blocks (EgcTypesUsed, EluentTypesSeen); 0 marks an
    /// unused slot. A CRTC block shows its codes by Cartridge name, so the types an eluent
    /// generator cartridge makes take the code of that cartridge.
    /// </summary>
    public enum EluentType : short
    {
        /// <summary>
        /// Potassium eluent (Cartridge.KOH).
        /// </summary>
        Potassium = 1,

        /// <summary>
        /// Sulfuric acid eluent, 40 % (code of Cartridge.MSA).
        /// </summary>
        Steril = 2,

        /// <summary>
        /// Carbonate eluent (Cartridge.CO3).
        /// </summary>
        Carbonate = 3,

        /// <summary>
        /// Sodium hydroxide eluent, 10 % (Cartridge.NaOH).
        /// </summary>
        Hydroxide = 4,

        /// <summary>
        /// Carbonate/borate eluent. No cartridge makes it, so its code follows the cartridge codes
        /// 1 to 6.
        /// </summary>
        CarbonateBorate = 7
    }
}
