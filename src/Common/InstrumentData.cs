using System;
using System.IO;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Location of the data files kept per instrument (for example the module data of
    /// ModuleDataBase): one folder per instrument name below the common application data folder.
    /// </summary>
    public static class InstrumentData
    {
        private static readonly string s_DataPath = Path.Combine(
                                                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                "Mivotor", "Chromeleon", "InstrumentData");

        /// <summary>
        /// Gets the folder of the instrument's data files. The folder is not created here;
        /// ModuleDataBase.SaveToDisk creates it on the first save.
        /// </summary>
        /// <param name="instrumentName">The name of the instrument.</param>
        /// <returns>The full path of the instrument's folder.</returns>
        public static string GetConfigFolder(string instrumentName)
        {
            return Path.Combine(s_DataPath, instrumentName);
        }

        /// <summary>
        /// Gets the full name of a data file in the instrument's folder.
        /// </summary>
        /// <param name="instrumentName">The name of the instrument.</param>
        /// <param name="fileName">The file name without a path.</param>
        /// <returns>The full path of the file.</returns>
        public static string GetFullFileName(string instrumentName, string fileName)
        {
            return Path.Combine(GetConfigFolder(instrumentName), fileName);
        }
    }
}
