using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    /// <summary>
    /// A group of symbols that talks to the instrument: it supplies the status commands to poll and
    /// answers commands in simulation.
    /// </summary>
    public interface ISymbolGroup
    {
        /// <summary>
        /// Gets the commands polled by the communication's status timer.
        /// </summary>
        IEnumerable<Command> StatusCommands { get; }

        /// <summary>
        /// Answers a host-to-device packet in simulation.
        /// </summary>
        /// <param name="input">The whole packet as written.</param>
        /// <param name="output">The reply packet, or null.</param>
        /// <returns><c>true</c> if this group handles the command, otherwise <c>false</c>.</returns>
        bool EmulateWrite(byte[] input, out byte[] output);
    }
}
