/*
 * Lets outgoing firmware packets be answered by registered callbacks instead of reaching a device.
 * Callbacks are kept in a list per unique command id. Add registers them, either one command at a
 * time or as a getter and setter pair taken from a group of commands. TryWrite parses the command
 * info from the packet, runs every callback stored for its id in order, and reports a redirection
 * when the last one returned data. TryWriteSmallEndian never redirects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    ///     Used as an addition to a netstream
    /// </summary>
    public class EmulatorHelper
    {
        /// <summary>
        /// Callbacks keyed by UniqueCommandId. One id can hold several callbacks, kept in
        /// registration order.
        /// </summary>
        private readonly Dictionary<uint, IList<Func<byte[], byte[]>>> m_EmulatorActions
            = new Dictionary<uint, IList<Func<byte[], byte[]>>>();

        /// <summary>
        ///     Returns wether a command is redirected to a emulation or not
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <returns>redirection found</returns>
        public bool TryWrite(byte[] input, out byte[] output)
        {
            output = null;
            var command = FirmwareCommandInfo.FromBytes(input);
            // Every callback for the id runs, but only the last output is kept. A null from the
            // last callback makes TryWrite return false even when an earlier one produced a reply.
            var found = m_EmulatorActions.ContainsKey(command.UniqueCommandId);
            if (found)
            {
                var allCallbacksForCommand = m_EmulatorActions[command.UniqueCommandId];
                foreach (var actionForCommand in allCallbacksForCommand)
                {
                    output = actionForCommand.Invoke(input);
                }
            }
            return output != null;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, or null when nothing is registered under the
        /// simulated-changes id.
        /// </summary>
        internal IList<Func<byte[], byte[]>> GetSimulatedChangesCallbacks
        {
            get
            {
                if (!m_EmulatorActions.ContainsKey(SymbolGroup.GetSimulatedChangesCommandUniqueId))
                {
                    return null;
                }
                return m_EmulatorActions[SymbolGroup.GetSimulatedChangesCommandUniqueId];
            }
        }

        /// <summary>
        ///     Returns wether a command is redirected to a emulation or not. Emulators are written in Big Endian.
        ///     In cases firmware is Small endian, we should use this Try method to call the emulator.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <returns>redirection found</returns>
        public bool TryWriteSmallEndian(byte[] input, out byte[] output)
        {
            // Always reports no redirection with a null output.
            output = null;
            return false;
        }

        public void Add(IFirmwareCommandInfo firmwareCommand, Func<byte[], byte[]> callback)
        {
            if (firmwareCommand == null)
                throw new ArgumentNullException("firmwareCommand");
            if (callback == null)
                throw new ArgumentNullException("callback");

            // Commands of type None are only traced, never registered. An ArgumentException raised
            // while registering is traced and swallowed, so the caller continues.
            if (firmwareCommand.CommandType != CommandType.None)
            {
                try
                {
                    Add(firmwareCommand.UniqueCommandId, callback);
                }
                catch (ArgumentException e)
                {
                    DriverHelper.DebugTrace("Exception: {0} (new added command: {1}", e.Message, firmwareCommand);
                    DriverHelper.DebugTrace(e.StackTrace);
                }
            }
            else
            {
                DriverHelper.DebugTrace("({0}): Invalid CommandType: {1}", firmwareCommand,
                    firmwareCommand.CommandType.ToString());
            }
        }

        public void Add(IEnumerable<IFirmwareCommandInfo> commandInfos, Func<byte[], byte[]> getter,
            Func<byte[], byte[]> setter)
        {
            if (commandInfos == null)
                throw new ArgumentNullException("commandInfos");
            if (getter == null)
                throw new ArgumentNullException("getter");
            if (setter == null)
                throw new ArgumentNullException("setter");
            if (!commandInfos.Any())
                throw new ArgumentException("commandInfos");

            //Get
            var command = commandInfos.Getter();
            if (command != null)
            {
                Add(command.UniqueCommandId, getter);
            }

            // Set
            command = commandInfos.Setter();
            if (command != null)
            {
                Add(command.UniqueCommandId, setter);
            }
        }

        /// <summary>
        /// Creates the list on first registration and then appends, so registering the same
        /// callback twice makes it run twice.
        /// </summary>
        private void Add(uint uniqueId, Func<byte[], byte[]> callback)
        {
            if (!m_EmulatorActions.ContainsKey(uniqueId))
                m_EmulatorActions[uniqueId] = new List<Func<byte[], byte[]>>();
            m_EmulatorActions[uniqueId].Add(callback);
        }
    }
}
