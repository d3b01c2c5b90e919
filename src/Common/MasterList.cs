/*
 * Keeps a shared XML file of DeviceInfo records so driver processes can tell which USB addresses
 * are already claimed. AddDevice, RemoveDevice and GetConfiguredDevices each take a named mutex
 * and then run Load, change or filter the list, and Save where needed, so their updates do not
 * interleave. Each record is stamped with the owning process id and start time.
 * GetConfiguredDevices counts a record only while that process is still running, so entries left
 * by exited drivers are ignored without being deleted. The address queries compare these live
 * records with the addresses UsbHelper reports as connected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Threading;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using UsbHelper = Mivotor.Chromeleon.DDK.IC.Common.Communication.UsbHelper;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// A mechanism for coordinating access to the DCP's USB ports.
    /// Includes a file acting as the master list.  The list contains the VID and PID to USB address mappings.
    /// </summary>
    public static class MasterList
    {
        /// <summary>
        /// Used between save attempts and after a failed folder creation. With s_MaxRetries, a save
        /// that keeps failing with IOException waits about 5 × 200 ms = 1 s before giving up.
        /// </summary>
        private static readonly int s_RetryDelay = 200; /* msec */
        private static readonly int s_MaxRetries = 5;

        /// <summary>
        /// The file sits under machine-wide application data rather than a per-user folder, so
        /// driver processes run by different users resolve the same path.
        /// </summary>
        private static readonly string s_MasterListFilePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Mivotor\Chromeleon\Cache\ICMasterList.xml");

        /// <summary>
        /// Every method that reads or writes the file takes the mutex with this name first.
        /// </summary>
        private static readonly string s_MutexName = "Mivotor.Chromeleon.DDK.IC.Common.MasterListMutex";

        public static void AddDevice(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }

            // The mutex is created unowned, and WaitOne blocks until no other holder remains. It
            // is released in finally, so an exception in Load or Save does not leave it held.
            using (var mutex = new Mutex(false, s_MutexName))
            {
                mutex.WaitOne();
                try
                {
                    var masterList = Load();
                    // Removing by USB address before adding keeps at most one record per address.
                    // Adding a device again replaces its old record.
                    masterList.RemoveAll(item => item.UsbAddress == deviceInfo.UsbAddress);
                    masterList.Add(deviceInfo);
                    // Append additional driver process-related information
                    try
                    {
                        // The record is already in masterList as the same reference, so the id and
                        // start time set here are written by Save. If the process query throws,
                        // the record is saved without them.
                        using (Process currentProcess = Process.GetCurrentProcess())
                        {
                            deviceInfo.DriverProcessId = currentProcess.Id;
                            // The time is stored in UTC and compared in UTC later. Matching both
                            // id and start time keeps a reused process id from reviving a stale
                            // record.
                            deviceInfo.DriverStartTime = currentProcess.StartTime.ToUniversalTime();
                        }
                    }
                    catch
                    {
                    }
                    Save(masterList);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        public static void RemoveDevice(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }

            using (var mutex = new Mutex(false, s_MutexName))
            {
                mutex.WaitOne();
                try
                {
                    var masterList = Load();
                    // Matching is by USB address only, so any record for that address is dropped
                    // whatever its other fields hold.
                    masterList.RemoveAll(item => item.UsbAddress == deviceInfo.UsbAddress);
                    Save(masterList);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static List<DeviceInfo> Load()
        {
            var masterList = new List<DeviceInfo>();
            // A missing file gives an empty list. A read failure is traced, and any other failure,
            // such as unparsable XML, is swallowed. In both cases Load returns the empty list, and
            // the next Save overwrites the file.
            if (File.Exists(s_MasterListFilePath))
            {
                try
                {
                    using (var fileStream = new FileStream(s_MasterListFilePath, FileMode.Open))
                    {
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<DeviceInfo>));
                        masterList = serializer.Deserialize(fileStream) as List<DeviceInfo>;
                    }
                }
                catch (IOException ex)
                {
                    Trace.WriteLine("Failed to load " + s_MasterListFilePath);
                }
                catch
                {
                }
            }
            return masterList;
        }

        private static void Save(List<DeviceInfo> masterList)
        {
            if (TryCreateCacheFolder())
            {
                // Makes up to s_MaxRetries attempts and returns on the first success. Only an
                // IOException, such as the file being held by another process, sleeps before the
                // next try; other exceptions retry at once. The failure is traced only after every
                // attempt fails.
                for (var i = 0; i < s_MaxRetries; i++)
                {
                    try
                    {
                        // StreamWriter overwrites the file, so the saved list fully replaces the
                        // previous contents.
                        using (var fileWriter = new StreamWriter(s_MasterListFilePath))
                        {
                            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<DeviceInfo>));
                            serializer.Serialize(fileWriter, masterList);
                        }
                        return;
                    }
                    catch (IOException ex)
                    {
                        Thread.Sleep(s_RetryDelay);
                    }
                    catch
                    {
                    }
                }
                Trace.WriteLine("Failed to save MasterList");
            }
            else
            {
                Trace.WriteLine("Failed to create cache folder for MasterList");
            }
        }

        private static bool TryCreateCacheFolder()
        {
            var cacheFolderPath = Directory.GetParent(s_MasterListFilePath).FullName;
            try
            {
                if (!Directory.Exists(cacheFolderPath))
                {
                    // The new cache folder copies the access rules of the Log folder beside it. If
                    // that Log folder is missing, the DirectoryNotFoundException is an
                    // IOException, so the handler below decides the result.
                    var directorySecurity = Directory.GetAccessControl(Directory.GetParent(cacheFolderPath).FullName + @"\Log");
                    Directory.CreateDirectory(cacheFolderPath, directorySecurity);
                }
                return true;
            }
            catch (IOException ex)
            {
                // After the wait, success depends only on whether the folder now exists, possibly
                // created by another process.
                Thread.Sleep(s_RetryDelay);
                // There may have been multiple IC plugins executing in different logon sessions.
                // One of the licensed DCPs may have hit an exception because the cache
                // folder had not yet been created by the other device.
                // Should check to see if this exception was caught because the directories already exist.
                return Directory.Exists(cacheFolderPath);
            }
            catch (Exception ex)
            {
                // Any other failure, such as access being denied, returns false, and Save then
                // only traces.
                return false;
            }
        }

        /// <summary>
        /// Retrieves the possible device configurations. Verifies whether the cached process
        /// is still running before considering it as a possible result.
        /// </summary>
        /// <param name="vidPid">Retrieve items matching this VidPid.</param>
        /// <returns>A list of device configuration info.</returns>
        public static IList<DeviceInfo> GetConfiguredDevices(string vidPid)
        {
            if (vidPid == null)
            {
                throw new ArgumentNullException(nameof(vidPid));
            }

            using (var mutex = new Mutex(false, s_MutexName))
            {
                mutex.WaitOne();
                try
                {
                    var masterList = Load();
                    // Keeps records with exactly this VidPid whose process still exists and
                    // started at the recorded UTC time. Any exception, such as the process having
                    // exited, drops the record. ToList runs the lazy Where while the mutex is
                    // still held.
                    return masterList.FindAll(item => item.VidPid == vidPid).Where
                    (item =>
                    {
                        try
                        {
                            using (Process process = Process.GetProcessById(item.DriverProcessId))
                            {
                                DateTime startTime = process.StartTime;
                                return startTime.ToUniversalTime() == item.DriverStartTime;
                            }
                        }
                        catch
                        {
                            return false;
                        }
                    }).ToList();
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        public static IEnumerable<string> GetAvailableUsbAddresses(string vidPid)
        {
            if (vidPid == null)
            {
                throw new ArgumentNullException(nameof(vidPid));
            }

            // The cast throws InvalidCastException unless GetUsbAddresses returns a List<string>.
            // The RemoveAll below edits that returned list in place.
            var foundAddresses = (List<string>)UsbHelper.GetUsbAddresses(vidPid);
            // Remove items in configured list
            var configuredAddresses = GetConfiguredDevices(vidPid).Select(item => item.UsbAddress);
            // The result is the addresses connected now that no live driver has claimed.
            // GetConfiguredDevices runs once, and each Contains call walks its materialized list.
            foundAddresses.RemoveAll(item => configuredAddresses.Contains(item));
            return foundAddresses;
        }

        public static IEnumerable<string> GetConfiguredSerialNumbers(string vidPid)
        {
            if (vidPid == null)
            {
                throw new ArgumentNullException(nameof(vidPid));
            }

            // The Select runs over a list already built inside the lock, so enumerating the result
            // does not need the mutex.
            return GetConfiguredDevices(vidPid).Select(item => item.SerialNumber);
        }

        /// <summary>
        /// Firmware versions are meaningless for older models with an out-of-date driver.
        /// </summary>
        /// <returns>A list of the firmware versions for configured devices matching the input VID/PID.</returns>
        public static IEnumerable<string> GetConfiguredFirmwareVersions(string vidPid)
        {
            if (vidPid == null)
            {
                throw new ArgumentNullException(nameof(vidPid));
            }

            return GetConfiguredDevices(vidPid).Select(item => item.FirmwareVersion);
        }

        public static IEnumerable<string> GetConfiguredUsbAddresses(string vidPid)
        {
            if (vidPid == null)
            {
                throw new ArgumentNullException(nameof(vidPid));
            }

            return GetConfiguredDevices(vidPid).Select(item => item.UsbAddress);
        }

        /// <summary>
        /// Ensures the configured device is first in the list and populates the remaining available addresses.
        /// </summary>
        public static string GetSendReceiveUsbAddresses(string vidPid, string configuredUsbAddress)
        {
            if (vidPid == null)
            {
                throw new ArgumentNullException(nameof(vidPid));
            }

            string sendReceiveAddress = string.Empty;
            // Addresses that are connected but unclaimed.
            var availableAddresses = new List<string>(GetAvailableUsbAddresses(vidPid));
            // The configured address leads only if it is connected now. Example: configured "A" is
            // connected and available is ["B","C"], giving "A", Delimiter, "B", Delimiter, "C". If
            // "A" is not connected, the result starts with "B". With nothing connected, it is
            // string.Empty.
            if (!string.IsNullOrEmpty(configuredUsbAddress)
                && UsbHelper.GetUsbAddresses(vidPid).Contains(configuredUsbAddress))
            {
                sendReceiveAddress = configuredUsbAddress;
            }
            foreach (var availableAddress in availableAddresses)
            {
                if (!string.IsNullOrEmpty(sendReceiveAddress))
                {
                    sendReceiveAddress += CommonConstants.Delimiter;
                }
                sendReceiveAddress += availableAddress;
            }
            return sendReceiveAddress;
        }
    }
}
