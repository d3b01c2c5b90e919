using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Management;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// Helper methods for USB commands.
    /// </summary>
    public static class UsbHelper
    {        

        /// <summary>
        /// Gets USB addresses for the specified VID / PID.
        /// </summary>
        /// <param name="vidPid">To retrieve the VID and PID of a USB device connected to your computer you can check device manager and expand the ‘Universal Serial Bus Controllers’ list.</param>
        /// <returns>The USB-x addresses.</returns>
        /// <exception cref="System.ArgumentNullException">vidPid</exception>
        public static IList<string> GetUsbAddresses(string vidPid)
        {
            if (string.IsNullOrEmpty(vidPid))
            {
                throw new ArgumentNullException("vidPid");
            }

            List<string> results = new List<string>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_USBControllerDevice");
            foreach (ManagementObject controllerDevice in searcher.Get())
            {
                // Keeps the text after the first '=' of the Dependent object path, with quotes
                // removed.
                var usb = controllerDevice["Dependent"].ToString().Replace("\"", string.Empty).Split('=')[1];
                // Case-sensitive substring match.
                if (usb.Contains(vidPid))
                {
                    // Removes every occurrence of vidPid, not only the first.
                    var suffix = usb.Replace(vidPid, string.Empty);
                    // A leading underscore becomes a space, so a remainder "_2" yields "USB- 2".
                    if (suffix[0] == '_')
                    {
                        suffix = suffix.Remove(0, 1);
                        suffix = " " + suffix;
                    }
                    results.Add("USB-" + suffix);
                }
            }
            // Empty when no device matches.
            return results;
        }
    }
}
