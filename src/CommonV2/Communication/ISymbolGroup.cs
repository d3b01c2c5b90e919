using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// A group of symbols that talks to the instrument: it supplies the status commands whose
    /// replies it handles, and answers the emulator in simulation.
    /// </summary>
    public interface ISymbolGroup
    {
        /// <summary>
        /// Gets the commands whose replies are dispatched to this group (Communication.UpdateStatusCommandCollection).
        /// </summary>
        IEnumerable<IFirmwareCommand> StatusCommands { get; }

        /// <summary>
        /// Answers a host-to-device packet in simulation.
        /// </summary>
        /// <param name="input">The whole packet as written.</param>
        /// <param name="output">The reply packets, or null.</param>
        /// <returns><c>true</c> if this group answered the command, otherwise <c>false</c>.</returns>
        bool EmulateWrite(byte[] input, out byte[] output);

        /// <summary>
        /// Gets the simulated replies of all status commands, as sent for a GetAll.
        /// </summary>
        byte[] EmulateGetAll();

        /// <summary>
        /// Gets the simulated changes made since the last call, or null if the group simulates none.
        /// </summary>
        byte[] EmulateGetSimulatedChanges();
    }
}
