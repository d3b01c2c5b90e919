namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// A device that uses the flow of a linked pump (a detector). PumpFlowPortUserHelper
    /// .AddPumpFlowPortUserDevice calls InitPumpFlowPortUser once when the device joins the list.
    /// </summary>
    public interface IIcPumpFlowPortUser
    {
        /// <summary>
        /// Allocates the pump flow port of the configured link and subscribes to the pump.
        /// </summary>
        void InitPumpFlowPortUser();
    }

    /// <summary>
    /// When a detector reads the flow of its linked pump next: not pending, after the connect
    /// delay, or on the next timer tick.
    /// </summary>
    public enum PumpFlowPortGetFlowTime
    {
        None,
        Connect,
        Normal
    }
}
