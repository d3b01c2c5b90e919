namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// A symbol group with work to do when the driver connects or disconnects.
    /// </summary>
    public interface IConnectableSymbolGroup
    {
        void DoTasksAfterConnect();

        void DoTasksBeforeDisconnect();
    }
}
