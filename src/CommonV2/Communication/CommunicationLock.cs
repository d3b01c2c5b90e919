using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// The CommunicationLock class that implements specific handling for firmware.
    /// </summary>
    public class CommunicationLock : CommunicationLockBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lockCommandId">A command which when executed will lock all other communication to firmware. This will then be followed
        /// by unlock command which will bring firmware back to normal state.</param>
        /// <param name="callback">Method which will be  called when firmware receives lock / unlock commands.</param>
        /// <param name="lockDuration">Maximum duration of the communication lock. Default value <see cref="CommunicationLockBase.DefaultCommunicationLockDuration" />.
        /// Firmware automatically unlock communication after this duration.</param>
        /// <param name="exclusiveCommandsList">List of commands to which communication is locked. Default list <see cref="DefaultExclusiveCommands" />.</param>
        public CommunicationLock(uint lockCommandId, Action<CommunicationLockState> callback, TimeSpan lockDuration, IEnumerable<uint> exclusiveCommandsList) :
            base(lockCommandId, callback, lockDuration, exclusiveCommandsList)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lockCommandId">A command which when executed will lock all other communication to firmware. This will then be followed
        /// by unlock command which will bring firmware back to normal state.</param>
        /// <param name="callback">Method which will be  called when firmware receives lock / unlock commands.</param>
        /// <param name="lockDuration">Maximum duration of the communication lock. Default value <see cref="CommunicationLockBase.DefaultCommunicationLockDuration" />.
        /// Firmware automatically unlock communication after this duration.</param>
        public CommunicationLock(uint lockCommandId, Action<CommunicationLockState> callback, TimeSpan lockDuration) : base(lockCommandId, callback, lockDuration, null)
        {
        }

        /// <summary>
        /// Determines if a command can be executed within the lock.
        /// </summary>
        /// <param name="command">Command that is going to be executed.</param>
        /// <returns>True is command is permitted.</returns>
        public bool CanExecuteCommand(IFirmwareCommand command)
        {
            // Membership is tested on UniqueCommandId, which combines packet type and command id.
            // Permitting the Get of a command therefore does not permit its Set, and each packet
            // type must appear in the permitted set on its own. The command and its
            // FirmwareCommandInfo must not be null, because both are dereferenced before the
            // lookup. The decision rests entirely on PermittedCommands as built by the base class
            // from the lock command and the exclusive list; without a list no command is permitted.
            return PermittedCommands != null && PermittedCommands.Contains(command.FirmwareCommandInfo.UniqueCommandId);
        }
    }
}
