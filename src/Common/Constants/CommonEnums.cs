namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Symbol names and texts used through ToString(), so each member name is the text the host
    /// shows. Renaming a member renames the symbol.
    /// </summary>
    public enum CommonStringId
    {
        Analog_Out,
        Closed,
        DemoFileName,
        DeviceType,
        Duration,
        Function,
        Mode,
        ModelVariant,
        None,
        Off,
        On,
        Open,
        PumpDeviceName,
        Simulation,
        State,
        Status,
        True
    }

    /// <summary>
    /// Module operating modes. CommonConstants.OperatingModes lists the member names in this
    /// order.
    /// </summary>
    public enum OperatingMode
    {
        DirectControl,
        Diagnostic,
        Calibration
    }

    /// <summary>
    /// Selects the resource table in CommonResources: Properties.Resources, HelpId, Error or
    /// WellnessHelpId.
    /// </summary>
    public enum ResourcesType
    {
        Resources,
        HelpId,
        Error,
        WellnessHelpId
    }

    /// <summary>
    /// Temperature control status as the firmware reports it (0 constant, 1 heating, 2 cooling).
    /// Idle, Heating and Cooling are the same values under the names the V2 devices use.
    /// </summary>
    public enum TemperatureStatus
    {
        Constant = 0,
        Heat = 1,
        Cool = 2,
        Idle = Constant,
        Heating = Heat,
        Cooling = Cool
    }

    /// <summary>
    /// Ready state of a temperature device, derived by the driver from set point and actual.
    /// </summary>
    public enum TemperatureState
    {
        Busy,
        Ready
    }

    /// <summary>
    /// Ready state of a temperature device (V2 devices).
    /// </summary>
    public enum ReadyState
    {
        NotReady,
        Ready
    }

    /// <summary>
    /// Output (relay/valve) states. The values are the state property values: Open 0, Closed 1.
    /// </summary>
    public enum States
    {
        Open,
        Closed
    }

    /// <summary>
    /// Preflight progress of an ED waveform program.
    /// </summary>
    public enum WfState
    {
        notYetStarted,
        started,
        completed
    }

    /// <summary>
    /// Preflight progress of the acquisition.
    /// </summary>
    public enum AcqState
    {
        acqNotYetOn,
        acqOn,
        acqOff
    }
}
