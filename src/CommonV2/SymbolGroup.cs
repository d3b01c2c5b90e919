using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using EmulatorHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.EmulatorHelper;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Abstract wrapper for symbols
    /// </summary>
    public abstract class SymbolGroup : ISymbolGroup
    {
        #region Members

        IEnumerable<IFirmwareCommand> m_StatusCommands;
        EmulatorHelper m_EmulatorHelper;

        Dictionary<IProperty, SetStatusAttribute> m_SetPropertyLookup;

        /// <summary>
        /// Byte order flag for derived symbol groups
        /// </summary>
        protected bool UseSmallEndian;
        
        /// <summary>
        /// A command to instruct the device to return all simulated changes made
        /// </summary>
        public static readonly IFirmwareCommand GetSimulatedChangesCommand = FirmwareCommand.CreateCommand(
            new FirmwareCommandInfo(CommandType.Get, 9999, "simulated changes"));

        /// <summary>
        /// This packet is built once when the type is initialized, and every callback in
        /// EmulateGetSimulatedChanges reuses it.
        /// </summary>
        private static readonly byte[] GetSimulatedChangesCommandPacket = FirmwareCommand.ToBytes(GetSimulatedChangesCommand);

        internal static uint GetSimulatedChangesCommandUniqueId = GetSimulatedChangesCommand.FirmwareCommandInfo.UniqueCommandId;
        
        #endregion
        
        #region Properties

        /// <summary>
        /// Emulator helper
        /// </summary>
        protected EmulatorHelper EmulatorHelper
        {
            get { return m_EmulatorHelper ?? (m_EmulatorHelper = new EmulatorHelper()); }
        }
        
        /// <summary>
        /// Gets the firmware commands to be sent to the device each polling cycle.
        /// </summary>
        public IEnumerable<IFirmwareCommand> StatusCommands
        {
            get
            {
                // Built once on first access. Anything that CreateStatusCommands depends on, such
                // as InputState.InputPort, must be set before this is first read.
                if (m_StatusCommands == null)
                {
                    DriverHelper.DebugTrace("CreateStatusCommands for {0}", ToString());
                    m_StatusCommands = CreateStatusCommands();
                }
                return m_StatusCommands;
            }
        }
        
        #endregion
        
        #region Methods
        
        /// <summary>
        /// If the user changes a Property and it is linked to a firmware command required to make the change to the device then
        /// that command will be returned.
        /// </summary>
        /// <param name="args">The SetPropertyEventArgs object.</param>
        /// <param name="command">The FirmwareCommand to send for this Property change.</param>
        /// <returns></returns>
        protected bool TryGetPropertyChangeCommand(SetPropertyEventArgs args, out IFirmwareCommand command)
        {
            return TryGetPropertyChangeCommand(args, attribute => true, out command);
        }

        /// <summary>
        /// Create a dictionary of SetStatusAttributes keyed by IProperty.
        /// </summary>
        /// <param name="predicate">An attribute predicate.</param>
        /// <param name="args">The SetPropertyEventArgs object.</param>
        /// <param name="command">The FirmwareCommand to send for this Property change.</param>
        /// <returns></returns>
        protected bool TryGetPropertyChangeCommand(SetPropertyEventArgs args, Func<SetStatusAttribute, bool> predicate,
                                                  out IFirmwareCommand command)
        {
            command = null;

            // The lookup is built once, using the predicate of the first call. Predicates passed
            // on later calls have no effect.
            if (m_SetPropertyLookup == null)
            {
                m_SetPropertyLookup =  new Dictionary<IProperty, SetStatusAttribute>(
                    FirmwareCommand.CreateSetPropertyLookup(this, predicate));
            }

            // An unknown property, a null attribute or a failed byte conversion all return false
            // with a null command.
            if (m_SetPropertyLookup.ContainsKey(args.Property))
            {
                SetStatusAttribute attribute = m_SetPropertyLookup[args.Property];

                if (attribute != null)
                {
                    byte[] bytes;
                    if (attribute.StatusBridge.PropertyConverter.TryGetBytesFromProperty(args, out bytes))
                    {
                        command = new FirmwareCommand(attribute.FirmwareCommandInfo, bytes);
                    }
                }
            }

            return command != null;
        }

        #region Create[...] methods
        
        /// <summary>
        /// Create the firmware commands to be polled for status.
        /// </summary>
        protected virtual IEnumerable<IFirmwareCommand> CreateStatusCommands()
        {
            return FirmwareCommand.CreatePolledStatusCommands(this);
        }
        #endregion
        #region Emulator Methods
        
        /// <summary>
        /// Hook to allow the Emulator action to be replaced with SetStatus
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        protected virtual bool EmulateWriteCore(byte[] input, out byte[] output)
        {
            // Derived groups can override this to answer with their own status in place of the
            // registered emulator callbacks.
            return EmulatorHelper.TryWrite(input, out output);
        }

        /// <summary>
        /// Emulate writing (sending a command) to the device.
        /// </summary>
        /// <param name="input">The bytes to send.</param>
        /// <param name="output">Any response bytes.</param>
        /// <returns>True if a response from the device is expected.</returns>
        public bool EmulateWrite(byte[] input, out byte[] output)
        {
            return EmulateWriteCore(input, out output);
        }

        /// <summary>
        /// Emulate a GetAll command.
        /// </summary>
        /// <returns>The bytes that would be expected to be sent from the device.</returns>
        public byte[] EmulateGetAll()
        {
            // Every emulated reply must fit in GetAllBufferSize bytes in total, otherwise
            // Array.Copy throws.
            var bytes = new byte[Emulator.GetAllBufferSize];
            int index = 0;

            // This reads the StatusCommands property, which builds the commands on first access.
            foreach (var command in StatusCommands)
            {
                // skip async commands
                if (command.FirmwareCommandInfo.CommandType == CommandType.UploadData)
                    continue;

                var toWrite = FirmwareCommand.ToBytes(command);
                byte[] output;

                EmulateWrite(toWrite, out output);

                if (output != null)
                {
                    Array.Copy(output, 0, bytes, index, output.Length);
                    index += output.Length;
                }
            }

            // Trimmed to the bytes actually written. For example, three 8-byte replies give a
            // 24-byte result.
            var result = new byte[index];
            Array.Copy(bytes, 0, result, 0, index);

            return result;
        }

        /// <summary>
        /// Emulate a GetSimulatedChanges command.
        /// </summary>
        /// <returns>The bytes that would be expected to be sent from the device.</returns>
        public byte[] EmulateGetSimulatedChanges()
        {
            var callbacks = EmulatorHelper.GetSimulatedChangesCallbacks;

            // The result is null when no callbacks are registered, but an empty array when the
            // callbacks all return null.
            if (callbacks != null)
            {
                var bytes = new byte[Emulator.GetSimulatedChangesBufferSize];
                int index = 0;

                foreach (var callback in callbacks)
                {
                    var response = callback(GetSimulatedChangesCommandPacket);

                    if (response != null)
                    {
                        Array.Copy(response, 0, bytes, index, response.Length);
                        index += response.Length;
                    }
                }
                
                var result = new byte[index];
                Array.Copy(bytes, 0, result, 0, index);

                return result;
            }

            return null;
        }

        #endregion
        #endregion
    }
}
