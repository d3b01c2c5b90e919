/*
 * Ties a symbol group to a communication provider and gives it hooks that run after connecting and
 * before disconnecting. Communication is looked up from the provider on each access.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Communication;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public abstract class ConnectableSymbolGroup : SymbolGroup, IConnectableSymbolGroup
    {
        public ICommunication Communication
        {
            get { return CommunicationProvider.Communication; }
        }

        protected ICommunicationProvider CommunicationProvider { get; set; }

        public virtual void DoTasksAfterConnect()
        {
            // Initialization status commands are sent only when a communication is present.
            if (Communication != null)
            {
                foreach (var command in Command.CreateInitializationStatusCommands(this))
                {
                    Communication.Execute(command);
                }
            }
        }

        public virtual void DoTasksBeforeDisconnect()
        {
        }
    }
}
