using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Base class that service and diagnostics module data classes are derived from.
    ///
    /// This class provides common functionality for XML Serialization\Deserialization and 
    /// the means to schedule background saves of the data.
    /// </summary>
    public abstract partial class ModuleDataBase
    {
        /// <summary>
        /// Instrument name that the data corresponds to
        /// </summary>
        protected static string InstrumentName { get; private set; }

        /// <summary>
        /// Driver ID that the data corresponds to
        /// </summary>
        protected static string DriverID { get; private set; }

        /// <summary>
        /// Module Serial Number the data corresponds to
        /// </summary>
        protected static string SerialNumber { get; private set; }

        #region Background Saving

        /// <summary>
        /// All state in this class is static, so one instance, one change flag and one save task
        /// are shared by every module channel in the process. This lock only guards creation of the
        /// task.
        /// </summary>
        private static readonly object m_BackgroundSaveLock = new object();
        private static Task m_SaveTask = null;
        private static CancellationTokenSource m_SaveTaskCancellationTokenSource = null;
        internal const int BackgroundSaveIntervalMs = 1000;  // Once per second

        /// <summary>
        /// Starts a task to periodically save data to the config folder. Background saving is opportunistic and will not cause a file
        /// to be created before any data is modified. This method will do nothing if the background save is already running.
        /// 1. To be used by an instrument user counter (to uniquely determine how many channels are active) when that count changes to 1.
        /// 2. To be used by a stand-alone module (a module that is the only channel of an instrument).
        /// </summary>
        public static void StartBackgroundSaveTask()
        {
            // The local object lock is used to prevent multiple instances of this object from creating
            // more than one background data saving task.
            lock (m_BackgroundSaveLock)
            {
                if (m_SaveTask == null)
                {
                    m_SaveTaskCancellationTokenSource = new CancellationTokenSource();
                    m_SaveTask = Task.Run(() =>
                        {
                            try
                            {
                                while (true)
                                {
                                    // Sleeps before checking for cancellation. Saves happen at
                                    // most once per interval, and a stop requested during the
                                    // sleep ends the loop before the next save.
                                    Thread.Sleep(BackgroundSaveIntervalMs);
                                    // Ends the loop by throwing OperationCanceledException, which
                                    // runs the finally block.
                                    m_SaveTaskCancellationTokenSource.Token.ThrowIfCancellationRequested();
                                    // m_Instance stays null until CreateInstance runs, so until
                                    // then the loop only idles.
                                    m_Instance?.SaveToDisk(false);  // This saves the serialized data to disk if it has changed.

                                }
                            }
                            finally
                            {
                                // Disposing and clearing the source here means a later
                                // StopBackgroundSaveTask finds null and does nothing.
                                m_SaveTaskCancellationTokenSource.Dispose();
                                m_SaveTaskCancellationTokenSource = null;
                            }
                        }, m_SaveTaskCancellationTokenSource.Token);
                }
            }
        }

        /// <summary>
        /// Stops the background save task. Does nothing if not already running.
        /// 1. To be used by an instrument user counter (to uniquely determine how many channels are active) when that count changes from 1 to 0.
        /// 2. To be used by a stand-alone module (a module that is the only channel of an instrument) when disconnecting.
        /// </summary>
        public static void StopBackgroundSaveTask()
        {
            // Only requests cancellation and does not wait. A save already in progress completes
            // first.
            m_SaveTaskCancellationTokenSource?.Cancel();
        }
        #endregion

        #region For use by unit tests only
        private static readonly object m_DebugResetLock = new object();

        /// <summary>
        /// This is to be used my module-specific unit tests only.
        /// This method is designed to reset the state of this class so that the
        /// unit tests do not interfere with each other.
        /// </summary>
        /// <param name="instrumentName"></param>
        /// <remarks>
        /// (To keep it simple, the current design does not allow this method
        /// to assume additional arguments to specify specific instances of instruments or modules.)
        /// </remarks>
        protected internal static void _UnitTestReset(string instrumentName = null)
        {
            // Shares its lock with GetInstance, so a reset and a lookup never interleave.
            lock (m_DebugResetLock)
            {
                m_Instance = null;

                InstrumentName = null;
                DriverID = null;
                SerialNumber = null;

                m_FileName = null;
                m_HasChanges = false;

                m_OnException = null;

                // If an instrument name was specified
                if (instrumentName != null)
                {
                    // Delete all of the configuration files associated within the instrument name.
                    string folderPath = Mivotor.Chromeleon.DDK.IC.Common.InstrumentData.GetConfigFolder(instrumentName);

                    if (Directory.Exists(folderPath))
                    {
                        // Deletes the whole configuration folder of that instrument recursively,
                        // including files of other drivers in it.
                        Directory.Delete(folderPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// This is to be used my module-specific unit tests only.
        /// </summary>
        internal static string _UnitTestDataFilename => m_FileName;

        #endregion For use by unit tests only

        #region Class data
        private static ModuleDataBase m_Instance = null;
        private static string m_FileName;
        private static bool m_HasChanges = false;
        /// <summary>
        /// The save lock and the error counter belong to each object, while the change flag is
        /// static.
        /// </summary>
        private readonly object m_DataSaveLock = new object();
        protected static Action<Exception, string> m_OnException = null;
        private int m_WriteErrorCount = 0;
        #endregion Class data

        /// <summary>
        /// Protected constructor to prevent instantiation of this class directly.
        /// </summary>
        protected ModuleDataBase() { }

        /// <summary>
        /// Service and diagnostic module *Data classes should call this to create an object instance.
        /// It prevents multiple instances from being created, so it can be safely called from multiple contexts, most likely
        /// from the device connection code of each module channel, since there will be a different context or instance of the 
        /// module driver per channel.
        /// </summary>
        /// <typeparam name="T">the name of your service data class</typeparam>
        /// <param name="instrumentName">the name of the instrument; a unique name of all instances (channels) sharing the same
        /// name rely upon this data</param>
        /// <param name="driverID">the GUID of the driver assigned as ID in the *.cmdrv.xml file </param>
        /// <param name="serialNumber">the serial number of the module (channel); if a module the definitive value comes from
        /// Module.Serial if successfully connected, or "Connect.SerialNo" which is what it will be once accepted.</param>
        /// <param name="onException">Provide module specific handling of OnException() - If an exception is thrown, you
        /// can optionally log a message seen in other standard error messages thrown from DDK's module driver host.</param>
        public static T CreateInstance<T>(string instrumentName, string driverID, string serialNumber, Action<Exception, string> onException = null) where T : ModuleDataBase, new()
        {
            // Once an instance exists, it is returned regardless of the names passed, so later
            // channels get the data of the first caller.
            if (m_Instance != null)
            {
                return GetValidatedInstance<T>();
            }

            // An empty name is rejected the same way as null.
            if (string.IsNullOrEmpty(instrumentName))
            {
                throw new ArgumentNullException("instrumentName");
            }

            if (string.IsNullOrEmpty(driverID))
            {
                throw new ArgumentNullException("driverID");
            }

            // The serial number becomes part of the file name. For example, driver "D1" with
            // serial "42" gives "D1.42.Data.xml", and a null serial gives "D1..Data.xml".
            if (serialNumber == null)
            {
                // Serial numbers are not allowed to be null
                serialNumber = string.Empty;
            }

            InstrumentName = instrumentName;
            DriverID = driverID;
            SerialNumber = serialNumber;
            m_OnException = onException;
            // A default instance is set before loading, so it stays in use when the file is
            // missing or cannot be read.
            m_Instance = new T();

            // Name the file based on the DriverID and SerialNumber information.
            m_FileName = InstrumentData.GetFullFileName(InstrumentName, DriverID + "." + SerialNumber + ".Data.xml");
            // Loading may replace m_Instance with the deserialized object, so the caller receives
            // that object, not the one created above.
            LoadFromDisk<T>(m_FileName);
            return m_Instance as T;
        }
        
        /// <summary>
        /// Static method to access a singleton instance of the ModuleDataBase class.
        /// </summary>
        /// <typeparam name="T">The type of the class that is derived from ModuleDataBase</typeparam>
        /// <returns>A reference to the singleton instance</returns>
        public static T GetInstance<T>()
        {
            // Throws until CreateInstance has run, and again after a unit test reset.
            lock (m_DebugResetLock)
            {
                if (m_Instance != null)
                {
                    return GetValidatedInstance<T>();
                }

                throw new InvalidOperationException(Resources.ModuleData_FileIsNotCreatedYet);
            }
        }

        /// <summary>
        /// Method to mark that the data is modified and should be saved to the disk when possible.
        /// </summary>
        protected void MarkModified()
        {
            // Only the current instance can flag changes. An object that the loaded copy replaced
            // is ignored.
            if (m_Instance == this)
            {
                m_HasChanges = true;
            }
        }

        /// <summary>
        /// Saves the serialized data in the XML file by using the XmlSerializer utility.
        /// </summary>
        /// <param name="force">
        /// If set to true, the file is saved to disk even if it hasn't changed (for example,
        /// it may not exist)
        /// </param>
        public void SaveToDisk(bool force = false)
        {
            // force writes even when nothing changed, for example to create a file that does not
            // exist yet.
            if (m_HasChanges || force)
            {
                try
                {
                    // Only keep one thread updating the file at a time.
                    lock (m_DataSaveLock)
                    {
                        string xmlText = SerializerXml.Serialize(this);

                        Directory.CreateDirectory(Path.GetDirectoryName(m_FileName));
                        File.WriteAllText(m_FileName, xmlText);
                        // Cleared only after a successful write, so a failed save is retried on
                        // the next interval.
                        m_HasChanges = false;  // Now that it has been successfully saved, clear the "HasChanges" flag.
                        m_WriteErrorCount = 0;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(m_FileName, ex);
                    m_WriteErrorCount++;
                    // Three failures in a row (the count resets on success) stop the background
                    // loop. The exception is still logged and reported on every failure.
                    if (m_WriteErrorCount >= 3)
                    {
                        StopBackgroundSaveTask();
                    }

                    // (No reference to the original Chromeleon service because it uses non-public Chromeleon APIs that the DDK restricts)
                    m_OnException?.Invoke(ex,
                            string.Format(Resources.ModuleData_FailedToSaveToDisk, m_FileName));
                }
            }
        }

        /// <summary>
        /// Loads serialized data from the XML file by using the XmlSerializer utility.
        ///
        /// The method will perform nothing and not throw an exception if the driver file doesn't exist. 
        /// </summary>
        /// <typeparam name="T">the ServiceData derived class type</typeparam>
        /// <param name="fileName">the file name to retrieve the data from</param>
        protected static void LoadFromDisk<T>(string fileName)
            where T : ModuleDataBase
        {
            try
            {
                // A missing file is not an error; the default data is kept.
                if (File.Exists(fileName))
                {
                    m_Instance = SerializerXml.Deserialize<T>(File.ReadAllText(m_FileName));
                }
            }
            catch (Exception ex)
            {
                // Load errors are logged and reported but never thrown, and the default instance
                // remains.
                Log.Error(fileName, ex);

                // (No reference to the original Chromeleon service because it uses non-public Chromeleon APIs that the DDK restricts)
                m_OnException?.Invoke(ex,
                        string.Format(Resources.ModuleData_FailedToLoadFromDisk, fileName));
            }
        }
    }
}
