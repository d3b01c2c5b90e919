using System;
using System.Collections.Generic;
using System.Timers;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  /// <summary>
  /// Represents an output state that has a state transition state "intransit", a
  /// command to send to the device when starting the transitioning and a timeout
  /// which returns the object to the final state when the state "intransit" is
  /// longer than some number of seconds.
  /// </summary>
  public class IntransitOutputState : OutputState
  {
    /// <summary>
    /// Index of the in-transit text in stateText, and also its named value.
    /// </summary>
    private static readonly int IntransitState = 2;

    public IntransitOutputState(IDDK ddk,
                                Symbols.IDevice owner,
                                ICommunicationProvider communicationProvider,
                                string name, 
                                IDictionary<CommandKey, FirmwareCommandData> commandData, 
                                string[] stateText, string[] commandHelpText)
      : base(ddk, owner, communicationProvider, name, commandData, stateText, commandHelpText)
    {
      // Each text becomes a named value equal to its index, so exactly three are needed, with
      // in-transit at index 2.
      if (stateText.Length != 3)
      {
        throw new ArgumentOutOfRangeException("stateText");
      }
    }

    protected override void CreateStateProperty(IDDK ddk)
    {
      var type = ddk.CreateInt((int)States.Open, (int)States.Closed);
      for(int i = 0; i < m_StateText.Length; i++)
      {
        type.AddNamedValue(m_StateText[i], i);
      }
      // Only the named values can be written.
      type.NamedValuesOnly = true;
      this.PropertyState = m_Device.CreateProperty(CommonStringId.State.ToString(),
                                               Properties.HelpId.DeviceState, type);
      this.PropertyState.Writeable = true;
      this.PropertyState.Update((int)States.Open);

      PropertyState.OnPreflightSetProperty += 
        (args) =>
          {
            int requested = DriverHelper.GetNewValue<int>(args);

            // A request for the in-transit state is reported as an error in the audit trail.
            if (requested == IntransitState)
            {
              m_Device.AuditMessage(Symbols.AuditLevel.Error, Resources.IntransitStateNotSettable);
            }
          };

      PropertyState.OnSetProperty += 
        (args) =>
      {
        // The duration timer starts before the command is sent, so the timeout counts from the
        // request.
        this.InitiateDurationTimer();

        // PropertiesData must hold an entry for this property. Its setter and converter build the
        // one-way command.
        this.Communication.Execute(Command.CreateOneWayCommand(this.PropertiesData[args.Property].Setter, args, this.PropertiesData[args.Property].PropertyConverter));
        // Shown at once, so that the timer reverts this state even before the poll reads it.
        DriverHelper.SimplyUpdateProperty(args);
      };
    }
  }
}
