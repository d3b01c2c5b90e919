/*
 * Holds the state of a communication lock: the command id that took it, an optional list of
 * permitted command ids, a callback taking a CommunicationLockState, and a duration measured from
 * the moment the instance is created. HasLockTimeElapsed reports expiry, and setting ModeChanged
 * suppresses it.
 */
using Mivotor.Chromeleon.Symbols;
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    public class CommunicationLockBase
    {
        public uint LockCommandId { get; set; }

        public IEnumerable<uint> PermittedCommands { get; set; }

        public Action<CommunicationLockState> Callback { get; set; }

        public DateTime StartTime
        {
            get
            {
                return s_StartTime;
            }
        }

        public bool ModeChanged { get; set; }

        public bool HasLockTimeElapsed
        {
            get
            {
                // Example: with a 5 s duration, this turns true 6 s after construction unless
                // ModeChanged was set; both sides use local time.
                return !ModeChanged && (DateTime.Now.Subtract(StartTime) > LockDuration);
            }
        }

        private TimeSpan LockDuration { get; set; }

        private readonly DateTime s_StartTime = DateTime.Now;

        public CommunicationLockBase(uint lockCommandId, Action<CommunicationLockState> callback, TimeSpan lockDuration, IEnumerable<uint> exclusiveCommandsList)
        {
            LockCommandId = lockCommandId;
            Callback = callback;
            LockDuration = lockDuration;
            PermittedCommands = exclusiveCommandsList;
        }

        public CommunicationLockBase(uint lockCommandId, Action<CommunicationLockState> callback, TimeSpan lockDuration)
            : this(lockCommandId, callback, lockDuration, null)
        { }

    }
}
