using Mivotor.Chromeleon.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    public class CommunicationLock : CommunicationLockBase
    {

        public CommunicationLock(uint lockCommandId, Action<CommunicationLockState> callback, TimeSpan lockDuration, IEnumerable<uint> exclusiveCommandsList)
            : base(lockCommandId, callback, lockDuration, exclusiveCommandsList)
        {
        }

        public CommunicationLock(uint lockCommandId, Action<CommunicationLockState> callback, TimeSpan lockDuration)
            : this(lockCommandId, callback, lockDuration, null)
        { }

        /// <summary>
        /// Determines whether the specified command can be executed in the current lock mode.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>
        ///   <c>true</c> if the specified command can be executed; otherwise, <c>false</c>.
        /// </returns>
        public bool CanExecuteCommand(Command command)
        {
            // Needs a permitted list. With the three-argument constructor PermittedCommands is
            // null, and no command is permitted. The id is cast to uint
            // to match the list.
            return PermittedCommands != null && PermittedCommands.Contains((uint)command.CmdId);
        }

    }
}
