/*
 * Simulates and drives a detector that runs in an integrated-amperometry or DC-amperometry mode.
 * It exposes cell, electrode, pH and waveform controls, and turns acquired data buffers into
 * channel data points. Preflight handlers check a run's commands against a Preflight object that
 * is rebuilt at each OnPreflightBegin. Runtime handlers turn property sets and the Waveform
 * command into firmware commands through DriverHelper.AddCommand. Status commands poll values back
 * into the properties. ReadData fills the shared m_DataBuffer that ProcessData, OutputRawData and
 * SaveDemoData then read, so it must run first. A nested emulator answers the same firmware
 * commands from local state and is registered in CreateEdSymbols, which reads CommandsData and
 * therefore needs it assigned before Create.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using CmHelpers;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using ByteConverterHelper = Mivotor.Chromeleon.DDK.IC.CommonV2.Communication.ByteConverterHelper;
using Mivotor.Chromeleon.Symbols;
using System.ServiceModel;
using Properties = Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
  /// <summary>
  /// Adds the mode, cell, electrode, pH and waveform symbols and logic on top of DetectorBase,
  /// which supplies the communication, channels, data collection rate and acquisition flow used
  /// here.
  /// </summary>
  public class EdDevice : DetectorBase
  {
    #region Cell Control
    /// <summary>
    /// Full cell-control value set exposed through the service property. The numeric values run
    /// from 0 upward in declaration order, so comparisons such as "&lt;= On" in
    /// PreflightCellControl mean Off or On.
    /// </summary>
    private enum CellControlOption
    {
      Off,
      On,
      Dummy_Cell_On,
      FixedGainRange0,
      FixedGainRange1,
      FixedGainRange2,
      FixedGainRange3,
      FixedGainRange4,
      FixedGainRange5,
      FixedGainRange6,
      FixedGainRange7,
      auto_range_only_over_ranges_0_1,
      auto_range_only_over_ranges_0_2,
      auto_range_only_over_ranges_0_3,
      auto_range_only_over_ranges_0_4,
      auto_range_only_over_ranges_0_5,
      auto_range_only_over_ranges_0_6,
    }

    /// <summary>
    /// User-facing cell-control values. Their numbers 0, 1 and 2 match the first three
    /// CellControlOption values, which lets CreateStatusCommands clamp a polled service value into
    /// this range with Math.Min.
    /// </summary>
    enum CellControlPartialOption
    {
      Off,
      On,
      Dummy_Cell_On
    }
    #endregion

    /// <summary>
    /// Values 0 and 1 line up with the 0..1 integer type that CreateEdSymbols builds for the eluent
    /// type property.
    /// </summary>
    private enum EluentType
    {
      Acid,
      Base
    }

    /// <summary>
    /// Compared against retention times in hundredths of a second, so the cell may not be turned
    /// off within 1200 hundredths (12 s) after a channel's acquisition-off time.
    /// </summary>
    private static readonly int s_CellOffDelay = 1200;
    /// <summary>
    /// Used as the initial ModeProperty value, as the emulator's default waveform mode, and by
    /// DcMode and IntAmpMode when ModeProperty has not been created.
    /// </summary>
    private static readonly EDConstants.EdMode s_DefaultMode = EDConstants.EdMode.IntAmp;
    private static readonly double s_DefaultDCVoltage = 0;

    /// <summary>
    /// Created in the constructor; its handlers are bound to firmware commands through
    /// EmulatorHelper.Add in CreateEdSymbols.
    /// </summary>
    private readonly EdDeviceEmulator m_Emulator;

    #region Preflight Data

    /// <summary>
    /// Simulated device state during one preflight pass. Nullable values stay null until the run or
    /// the live state supplies them; the flags make some messages appear only once per pass.
    /// </summary>
    class Preflight
    {
      public int? Mode { get; set; }
      public double? pHLowerLimit { get; set; }
      public double? pHUpperLimit { get; set; }
      public double? DcVoltage { get; set; }
      public int? Electrode { get; set; }
      public bool CellMustOnChecked = false;
      public bool ModeMustSetChecked = false;
      public bool pHCalbirationFailedChecked = false;
      /// <summary>
      /// Steps of the waveform currently being defined. It is cleared when a non-manual step at
      /// time 0 starts a new form and again after a LastStep step completes a form.
      /// </summary>
      public readonly List<WaveformStep> WaveformStepsList = new List<WaveformStep>();
      /// <summary>
      /// Last-step time of the first completed form, in the same scaled units as WaveformStep.Time.
      /// It stays 0 until a form completes, and every later form must end at the same time.
      /// </summary>
      public long WaveformPeriod = 0;
      /// <summary>
      /// Number of forms completed so far in this pass, checked against
      /// EDConstants.MaxWaveformAmount.
      /// </summary>
      public int WaveformAmount = 0;
      public WfState WfState = WfState.notYetStarted;
      public AcqState AcqState = AcqState.acqNotYetOn;
    }
    /// <summary>
    /// Lets OnPreflightSync report the pump-required error once per preflight; OnPreflightBegin
    /// sets it again.
    /// </summary>
    private bool m_DoFlowRequiredMessage;

    /// <summary>
    /// Replaces the preflight state with a new object and seeds it. Only manual runs copy the live
    /// mode, cell control and DC voltage. For other runs Mode and DcVoltage start null, so the
    /// run's own commands must set them, or PreflightAcqOn reports MustSetModeBeforeAcqOn.
    /// </summary>
    protected override void OnPreflightBegin(PreflightEventArgs args)
    {
      base.OnPreflightBegin(args);

      PreflightData = new Preflight();

      if (args.RunContext.IsManual)
      {
        PreflightData.Mode = ModeProperty.Value;
        // Stores the live cell-control value in the run context, where GetPreflightCellControl
        // later reads it in OnPreflightSync and PreflightAcqOn.
        Common.DriverHelper.SetPreflightCellControl(args.RunContext, DetectorNode, CellControlProperty.Value);
        PreflightData.DcVoltage = DcVoltage.Value;
      }

      PreflightData.pHLowerLimit = m_PhLowerLimit.Value;
      PreflightData.pHUpperLimit = m_PhUpperLimit.Value;
      PreflightData.Electrode = Electrode;
      PreflightData.WaveformStepsList.Clear();
      PreflightData.WfState = WfState.notYetStarted;
      PreflightData.AcqState = AcqState.acqNotYetOn;
      PreflightData.WaveformAmount = 0;
      PreflightData.WaveformPeriod = 0;

      // Arms the one-shot pump error for this pass.
      m_DoFlowRequiredMessage = true;
      PreflightData.CellMustOnChecked = false;
      PreflightData.ModeMustSetChecked = false;
      PreflightData.pHCalbirationFailedChecked = false;
    }



    /// <summary>
    /// Runs on each preflight sync. The check applies only when no pump flow port user is assigned,
    /// the run is not manual, the recorded cell control is above 0, and the preflight pump is not
    /// on.
    /// </summary>
    private void OnPreflightSync(PreflightEventArgs args)
    {
      if (PumpFlowPortUser == null)
      {
        // PreflightCellControl is not acurate under backgroud mode.
        // So we directly retrieve cellcontrol from RunContext.
        var cellControl = Common.DriverHelper.GetPreflightCellControl(args.RunContext, DetectorNode);
        if (m_DoFlowRequiredMessage && !args.RunContext.IsManual && cellControl > 0 && !DriverHelper.PreflightPumpOn(args.RunContext))
        {
          Device.AuditMessage(AuditLevel.Error, Resources.CantTurnOnCell);
          m_DoFlowRequiredMessage = false;
        }
      }
    }

    /// <summary>
    /// Marks acquisition as on, then checks the preconditions for acquiring. Each abort or warning
    /// is raised at most once per pass through its Checked flag.
    /// </summary>
    protected override void PreflightAcqOn(CommandEventArgs args)
    {
      if (PreflightData.AcqState == AcqState.acqNotYetOn)
      {
        PreflightData.AcqState = AcqState.acqOn;
      }

      // The pH range warning applies only in IntAmp mode with a non-PdH electrode and a known pH.
      // With limits 2 and 12, a pH of 13 warns. If a limit is null, the lifted comparison is
      // false, so that side never warns.
      if (PreflightData.Mode == (int)EDConstants.EdMode.IntAmp && PreflightData.Electrode != (int)EDConstants.ElectrodeOption.PdH &&
          m_PhValue.Value != null && (m_PhValue.Value < PreflightData.pHLowerLimit || m_PhValue.Value > PreflightData.pHUpperLimit))
      {
        Device.AuditMessage(AuditLevel.Warning, String.Format(Resources.PhOutsideRange, m_PhValue.Value, PreflightData.pHLowerLimit, PreflightData.pHUpperLimit));
      }

      var cellControl = Common.DriverHelper.GetPreflightCellControl(args.RunContext, DetectorNode);
      // A null cell-control entry means nothing set it in this run context, which is treated the
      // same as Off.
      if (!PreflightData.CellMustOnChecked && (cellControl == null || cellControl == (int)CommonConstants.OffOnState.Off))
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.CellMustOnBeforeAcqOn);
        PreflightData.CellMustOnChecked = true;
      }

      if (!PreflightData.ModeMustSetChecked && PreflightData.Mode == null)
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.MustSetModeBeforeAcqOn);
        PreflightData.ModeMustSetChecked = true;
      }

      // EdCalibration may be unset, in which case the calibration warning is skipped entirely.
      if (PreflightData.pHCalbirationFailedChecked == false && EdCalibration != null)
      {
        if (EdCalibration.pHOffsetFailed || EdCalibration.pHSlopFailed)
        {
          Device.AuditMessage(AuditLevel.Warning, Resources.pHCalibrationFailed);
          PreflightData.pHCalbirationFailedChecked = true;
        }
      }
    }

    /// <summary>
    /// Final checks that need the whole run. Most of them apply only to semantic checks and sample
    /// runs, where the full program is known.
    /// </summary>
    protected override void OnPreflightEnd(PreflightEventArgs args)
    {
      base.OnPreflightEnd(args);

      // Manual runs are checked at set time in PreflightDcVoltage. Here any DC voltage given
      // together with IntAmp mode aborts the run.
      if ((args.RunContext.IsSemanticCheck || args.RunContext.IsSample) && (PreflightData.Mode == (int)EDConstants.EdMode.IntAmp) && (PreflightData.DcVoltage != null))
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.IntAmpCantSetVoltage);
      }

      // True when some channel got an AcqOn and its DeviceType text does not contain the mode
      // name. For example, the mode is IntAmp while the channel's type names DCAmp.
      var hasMismatchingAcquiringChannel = AllChannels.Values.Count > 0 &&
        AllChannels.Values.Any(channel => (null != channel.PreflightAcqOnTime) &&
        PreflightData.Mode != null && channel.DeviceType != null && !channel.DeviceType.Value.Contains(((EDConstants.EdMode)PreflightData.Mode).ToString()));
      if (args.RunContext.IsSemanticCheck || args.RunContext.IsSample)
      {
        // WfState still started means a time-0 step opened a form that no LastStep step closed.
        if (PreflightData.WfState == WfState.started)
        {
          Device.AuditMessage(AuditLevel.Abort, Resources.WFNoLastStep);
        }
        if (PreflightData.Mode == (int)EDConstants.EdMode.IntAmp)
        {
          // IntAmp acquisition needs at least one waveform form before it starts.
          if (PreflightData.AcqState == AcqState.acqOn && PreflightData.WfState == WfState.notYetStarted)
          {
            Device.AuditMessage(AuditLevel.Abort, Resources.WFNoCommands);
          }
        }

        if (hasMismatchingAcquiringChannel)
        {
          Device.AuditMessage(AuditLevel.Abort, String.Format(Resources.OnlyMismatchingChannel, ((EDConstants.EdMode)PreflightData.Mode).ToString()));
        }
      }

      // Aborts whenever no acquiring channel matches the mode. In semantic and sample runs the
      // earlier mismatch message may therefore be joined by this one.
      if (hasMismatchingAcquiringChannel)
      {
        var atLeastOneChannelMatchingMode = AllChannels.Values.Count > 0 &&
          AllChannels.Values.Any(channel => null != channel.PreflightAcqOnTime &&
          PreflightData.Mode != null && channel.DeviceType != null && channel.DeviceType.Value.Contains(((EDConstants.EdMode)PreflightData.Mode).ToString()));

        if (!atLeastOneChannelMatchingMode)
        {
          Device.AuditMessage(AuditLevel.Abort, String.Format(Resources.OnlyMismatchingChannel, ((EDConstants.EdMode)PreflightData.Mode).ToString()));
        }
      }

      // Closes an acquisition still marked on so the state ends the pass as acqOff.
      if (PreflightData.AcqState == AcqState.acqOn)
      {
        PreflightData.AcqState = AcqState.acqOff;
      }
    }

    /// <summary>
    /// Records the mode the run sets. Changing it while acquisition is on aborts, but the new value
    /// is stored either way so later checks use it.
    /// </summary>
    private void PreflightMode(SetPropertyEventArgs args)
    {
      SetIntPropertyEventArgs newArgs = args as SetIntPropertyEventArgs;
      if (newArgs != null)
      {
        if (PreflightData.AcqState == AcqState.acqOn)
        {
          Device.AuditMessage(AuditLevel.Abort, Resources.CantChangeModeDuringAcquisition);
        }

        PreflightData.Mode = newArgs.NewValue;
      }
    }

    /// <summary>
    /// Choosing the PdH electrode needs the preflight pump running. The choice is stored even after
    /// the error, so PreflightAcqOn and PreflightPdHElectrodePower see it.
    /// </summary>
    private void PreflightElectrode(SetPropertyEventArgs args)
    {
      SetIntPropertyEventArgs newArgs = args as SetIntPropertyEventArgs;
      if (newArgs != null)
      {
        if (newArgs.NewValue == (int)EDConstants.ElectrodeOption.PdH && !PreflightPumpOn(args.RunContext))
        {
          Device.AuditMessage(AuditLevel.Error, Resources.CantSetElectrodePdH);
        }

        PreflightData.Electrode = newArgs.NewValue;
      }
    }

    /// <summary>
    /// Turning electrode power on is allowed only with the PdH electrode selected in the preflight
    /// state; turning it off is never checked.
    /// </summary>
    private void PreflightPdHElectrodePower(SetPropertyEventArgs args)
    {
      SetIntPropertyEventArgs newArgs = args as SetIntPropertyEventArgs;
      if (newArgs != null)
      {
        if (newArgs.NewValue == CommonConstants.On)
        {
          if (PreflightData.Electrode != (int)EDConstants.ElectrodeOption.PdH)
          {
            Device.AuditMessage(AuditLevel.Error, Resources.NeedPdHToTurnOnElectrodePower);
          }
        }
      }
    }

    /// <summary>
    /// In manual runs with IntAmp active, setting a DC voltage aborts at once. Sample runs are
    /// checked at the end in OnPreflightEnd.
    /// </summary>
    private void PreflightDcVoltage(SetPropertyEventArgs args)
    {
      SetDoublePropertyEventArgs newArgs = args as SetDoublePropertyEventArgs;
      if (newArgs != null)
      {
        if (args.RunContext.IsManual && (PreflightData.Mode == (int)EDConstants.EdMode.IntAmp))
        {
          Device.AuditMessage(AuditLevel.Abort, Resources.IntAmpCantSetVoltage);
        }

        PreflightData.DcVoltage = newArgs.NewValue;
      }
    }

    /// <summary>
    /// Serves both cell-control properties. It checks connection status, acquisition timing and
    /// pump flow, then records the option in the run context for the later cell checks.
    /// </summary>
    private void PreflightCellControl(SetPropertyEventArgs args)
    {
      SetIntPropertyEventArgs newArgs = args as SetIntPropertyEventArgs;
      if (newArgs != null)
      {
        if (newArgs.NewValue != null)
        {
          var cellOption = (CellControlOption)(newArgs.NewValue.Value);
          if (CellStatusProperty.Value == CommonConstants.Off && cellOption <= CellControlOption.On)
          {
            Device.AuditMessage(AuditLevel.Abort, Resources.CellControlDisconnected);
          }
          if (cellOption == CellControlOption.Off)
          {
            if (AllChannels.Count > 0 && AllChannels.Values.Any(channel => channel.PreflightOnlyAcquisitionRunning(args.RetentionTime)))
            {
              Device.AuditMessage(AuditLevel.Abort, Resources.CantTurnOffCellDuringAcquisition);
            }

            // Example: a channel's acquisition ends at 30000 hundredths (5.00 min) and the cell is
            // turned off at 30600 (5.10 min). Since 30000 > 30600 - 1200 = 29400, the run is
            // aborted.
            if (AllChannels.Values.Any(channel => channel.PreflightAcqOffTime != null &&
                                                  channel.PreflightAcqOffTime.HundredthSeconds >
                                                  args.RetentionTime.HundredthSeconds - s_CellOffDelay))
            {
              Device.AuditMessage(AuditLevel.Abort, Resources.CellOffTooEarly);
            }
          }
          else if (PumpFlowPortUser == null && args.RunContext.IsManual)
          {
            if (!PreflightPumpOn(args.RunContext))
            {
              Device.AuditMessage(AuditLevel.Abort, Resources.CantTurnOnCell);
            }
          }

          // The option is stored even after an abort message, so later checks in the same pass see
          // the requested state.
          Common.DriverHelper.SetPreflightCellControl(args.RunContext, DetectorNode, (int)cellOption);
        }
      }
    }

    /// <summary>
    /// Tracks pH limit changes made by the run, so that PreflightAcqOn compares against the limits
    /// in force at that point.
    /// </summary>
    protected void PhPreflightLowerLimit(SetPropertyEventArgs args)
    {
      SetDoublePropertyEventArgs newArgs = args as SetDoublePropertyEventArgs;
      if (newArgs != null)
      {
        PreflightData.pHLowerLimit = newArgs.NewValue;
      }
    }

    protected void PhPreflightUpperLimit(SetPropertyEventArgs args)
    {
      SetDoublePropertyEventArgs newArgs = args as SetDoublePropertyEventArgs;
      if (newArgs != null)
      {
        PreflightData.pHUpperLimit = newArgs.NewValue;
      }
    }

    /// <summary>
    /// Preflight for one Waveform command step. Steps are collected and whole forms are validated
    /// only in semantic checks and sample runs. Time is scaled by MilliFactor and truncated to int,
    /// the same way OnWaveformCommand does at run time.
    /// </summary>
    protected void OnPreflightWaveformCmd(CommandEventArgs args)
    {
      if (PreflightData.Mode == (int)EDConstants.EdMode.DCAmp)
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.WFNotAllowedInDcAmp);
        return;
      }

      var currentStep = new WaveformStep();
      var timeParameter = args.ParameterValue(args.Command.FindParameter(EDConstants.Time)) as IDoubleParameterValue;
      currentStep.Time = (int)((timeParameter.Value) * CommonConstants.MilliFactor);
      // In non-manual runs a step at time 0 begins a new form. Reaching it while a form is still
      // open means the previous form never got its LastStep.
      if (currentStep.Time == 0 && !args.RunContext.IsManual)
      {
        PreflightData.WaveformStepsList.Clear();
        if (PreflightData.WfState != WfState.started)
        {
          PreflightData.WfState = WfState.started;
        }
        else
        {
          Device.AuditMessage(AuditLevel.Abort, Resources.WFNoLastStep);
        }
      }

      // Compares against the steps of the current form only, because the list is cleared when a
      // form starts or completes.
      if (PreflightData.WaveformStepsList.Any(step => step.Time == currentStep.Time))
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.WFTimeDuplicated);
      }

      if (args.RunContext.IsSemanticCheck || args.RunContext.IsSample)
      {
        SetCurrentStepFlags(args, currentStep);
        PreflightData.WaveformStepsList.Add(currentStep);
        if (currentStep.GetFlag(WaveformStep.Flags.LastStep))
        {
          // Checked before the increment below. With a maximum of N, completing form N+1 aborts.
          if (PreflightData.WaveformAmount >= EDConstants.MaxWaveformAmount)
          {
            Device.AuditMessage(AuditLevel.Abort, Resources.WFOverlimit);
          }

          // The first completed form fixes the period. If acquisition has already started by then,
          // the form arrives too late and an error is raised.
          if (PreflightData.WaveformPeriod == 0)
          {
            PreflightData.WaveformPeriod = currentStep.Time;
            if (PreflightData.AcqState != AcqState.acqNotYetOn)
            {
              Device.AuditMessage(AuditLevel.Error, Resources.WFFirstFormBeforeAcquisition);
            }
          }
          else if (PreflightData.WaveformPeriod != currentStep.Time)
          {
            Device.AuditMessage(AuditLevel.Abort, Resources.WFSamePeriodForMultiForms);
          }

          // Validation must run before the list is cleared, because PreflightCurrentWaveform reads
          // and sorts it.
          PreflightCurrentWaveform();
          PreflightData.WaveformStepsList.Clear();
          PreflightData.WaveformAmount++;
          if (PreflightData.WfState == WfState.started)
          {
            PreflightData.WfState = WfState.completed;
          }
        }
      }
    }

    /// <summary>
    /// Fills the step's potential and flags. LastStep defaults to off. Ramp, GainRegion and
    /// Integration keep the previous step's value when their parameter is omitted, so a region
    /// stays on until a step turns it off. Potential is the value times MilliFactor, truncated to
    /// short.
    /// </summary>
    private void SetCurrentStepFlags(CommandEventArgs args, WaveformStep step)
    {
      bool rampState, regionState, intState;
      if (PreflightData.WaveformStepsList.Count == 0)
      {
        rampState = regionState = intState = false;
      }
      else
      {
        var prevStep = PreflightData.WaveformStepsList[PreflightData.WaveformStepsList.Count - 1];
        rampState = prevStep.GetFlag(WaveformStep.Flags.Ramp);
        regionState = prevStep.GetFlag(WaveformStep.Flags.GainRegion);
        intState = prevStep.GetFlag(WaveformStep.Flags.Integration);
      }

      var potentialParameter = args.ParameterValue(args.Command.FindParameter(EDConstants.Potential)) as IDoubleParameterValue;
      step.Potential = (short)((potentialParameter.Value) * CommonConstants.MilliFactor);

      var intParameter = args.ParameterValue(args.Command.FindParameter(EDConstants.LastStep)) as IIntParameterValue;
      step.SetFlag(WaveformStep.Flags.LastStep, intParameter != null && Convert.ToBoolean(intParameter.Value));

      intParameter = args.ParameterValue(args.Command.FindParameter(EDConstants.Ramp)) as IIntParameterValue;
      step.SetFlag(WaveformStep.Flags.Ramp, intParameter != null ? Convert.ToBoolean(intParameter.Value) : rampState);

      intParameter = args.ParameterValue(args.Command.FindParameter(EDConstants.GainRegion)) as IIntParameterValue;
      step.SetFlag(WaveformStep.Flags.GainRegion, intParameter != null ? Convert.ToBoolean(intParameter.Value) : regionState);

      intParameter = args.ParameterValue(args.Command.FindParameter(EDConstants.Integration)) as IIntParameterValue;
      step.SetFlag(WaveformStep.Flags.Integration, intParameter != null ? Convert.ToBoolean(intParameter.Value) : intState);
    }

    /// <summary>
    /// Checks one completed form. The list is never empty here, because the current step is added
    /// before this is called. The list is sorted by time first, so index 0 is the earliest step and
    /// the last index is the LastStep time that sets the period.
    /// </summary>
    private void PreflightCurrentWaveform()
    {
      var stepsCount = PreflightData.WaveformStepsList.Count;
      if (stepsCount < EDConstants.MinWaveformStepsCount)
      {
        Device.AuditMessage(AuditLevel.Error, Resources.WFTooLessSteps);
      }
      else if (stepsCount > EDConstants.MaxWaveformStepsCount)
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.WFTooManySteps);
      }

      PreflightData.WaveformStepsList.Sort((step1, step2) => step1.Time.CompareTo(step2.Time));

      var step = PreflightData.WaveformStepsList[0];
      if (step.Time != 0)
      {
        PreflightData.WfState = WfState.started;
        Device.AuditMessage(AuditLevel.Abort, Resources.WFBadFirstStepTime);
      }
      else if (step.GetFlag(WaveformStep.Flags.Integration))
      {
        Device.AuditMessage(AuditLevel.Error, Resources.WFNoIntegration);
      }
      else if (step.GetFlag(WaveformStep.Flags.GainRegion))
      {
        Device.AuditMessage(AuditLevel.Error, Resources.WFGainRegionOnFirstStep);
      }

      step = PreflightData.WaveformStepsList[PreflightData.WaveformStepsList.Count - 1];
      // The last step's time is the period of the form and must lie within the allowed period
      // range.
      if (step.Time < EDConstants.MinWaveformPeriod || step.Time > EDConstants.MaxWaveformPeriod)
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.WFBadLastStepTime);
      }

      // Checks every gap between neighbouring steps and reports only the first one outside the
      // allowed resolution.
      for (int i = 1; i < PreflightData.WaveformStepsList.Count; i++)
      {
        var prevTime = PreflightData.WaveformStepsList[i - 1].Time;
        var time = PreflightData.WaveformStepsList[i].Time;
        if (time - prevTime < EDConstants.MinStepResolution || time - prevTime > EDConstants.MaxStepResolution)
        {
          Device.AuditMessage(AuditLevel.Abort, Resources.WFStepResolution);
          break;
        }
      }

      // Integration and gain region must each form one unbroken block of steps. A flagged step
      // that follows the end of its block aborts. A step without the flag ends a started block,
      // except for the last step. Example with Integration flags 0,1,1,0,last 0: the block starts
      // at step 2 and ends at step 4, which passes. Flags 0,1,0,1 abort as multiple blocks.
      var integrationStarted = false;
      var integrationEnded = false;
      var gainRegionStarted = false;
      var gainRegionEnded = false;
      foreach (var currentStep in PreflightData.WaveformStepsList)
      {
        if (currentStep.GetFlag(WaveformStep.Flags.Integration) && integrationEnded)
        {
          Device.AuditMessage(AuditLevel.Abort, Resources.WFMultipleIntegration);
          break;
        }
        if (currentStep.GetFlag(WaveformStep.Flags.Integration))
        {
          integrationStarted = true;
        }
        else if (integrationStarted && !currentStep.GetFlag(WaveformStep.Flags.LastStep))
        {
          integrationEnded = true;
        }

        if (currentStep.GetFlag(WaveformStep.Flags.GainRegion) && gainRegionEnded)
        {
          Device.AuditMessage(AuditLevel.Abort, Resources.WFMultipleGainRegion);
          break;
        }
        if (currentStep.GetFlag(WaveformStep.Flags.GainRegion))
        {
          gainRegionStarted = true;
        }
        else if (gainRegionStarted && !currentStep.GetFlag(WaveformStep.Flags.LastStep))
        {
          gainRegionEnded = true;
        }
      }

      if (!integrationStarted)
      {
        Device.AuditMessage(AuditLevel.Error, Resources.WFIntegrationPriorLastStep);
      }
      // A block that runs up to the last step never gets its end marked, because the last step
      // does not end it. Such a block aborts here.
      if (!integrationEnded)
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.WFIntegrationEndsBeforeLastStep);
      }
      if (!gainRegionStarted)
      {
        Device.AuditMessage(AuditLevel.Error, Resources.WFGainRegionStart);
      }
      if (!gainRegionEnded)
      {
        Device.AuditMessage(AuditLevel.Abort, Resources.WFGainRegionEnd);
      }
    }
    #endregion

    #region Properties

    /// <summary>
    /// The base class sees only this device's channel map, which CreateChannels fills and
    /// SetChannelsData picks the active subset from.
    /// </summary>
    public override IDictionary<ConfigNode, DetectorChannel> AllChannels
    {
      get { return EdChannels; }
    }

    private Preflight PreflightData { get; set; }
    public EdCalibration EdCalibration { get; set; }
    public float PhMinimum { get; set; }
    public float PhMaximum { get; set; }
    public IDictionary<EDCommandType, CommandData> CommandsData { get; set; }

    /// <summary>
    /// Falls back to s_DefaultMode only when ModeProperty does not exist yet; otherwise it compares
    /// the live mode value.
    /// </summary>
    private bool DcMode
    {
      get
      {
        return ModeProperty == null && s_DefaultMode == EDConstants.EdMode.DCAmp
          || ModeProperty.Value == (int) EDConstants.EdMode.DCAmp;
      }
    }

    private bool IntAmpMode
    {
      get
      {
        return ModeProperty == null && s_DefaultMode == EDConstants.EdMode.IntAmp
          || ModeProperty.Value == (int) EDConstants.EdMode.IntAmp;
      }
    }

    private IIntProperty CellControlProperty { get; set; }
    private IIntProperty CellControlServiceProperty { get; set; }
    private IIntProperty CellStatusProperty { get; set; }

    /// <summary>
    /// A null status is read as 0.
    /// </summary>
    public short CellStatus
    {
      get { return (short) (CellStatusProperty.Value ?? 0); }
      set { CellStatusProperty.Update(value); }
    }

    private IIntProperty ElectrodeProperty { get; set; }

    public short Electrode
    {
      get { return (short) (ElectrodeProperty.Value ?? 0); }
      set { ElectrodeProperty.Update(value); }
    }

    private IIntProperty m_ElectrodeStatusProperty;

    public short ElectrodeStatus
    {
      get { return (short) (m_ElectrodeStatusProperty.Value ?? 0); }
      set { m_ElectrodeStatusProperty.Update(value); }
    }

    private IIntProperty m_PdHElectrodePowerProperty;

    public short PdHElectrodePower
    {
      get { return (short) (m_PdHElectrodePowerProperty.Value ?? 0); }
      set { m_PdHElectrodePowerProperty.Update(value); }
    }

    private IDoubleProperty SignalValueProperty { set; get; }
    private IDoubleProperty TotalSignalValueProperty { set; get; }
    private IIntProperty ModeProperty { get; set; }
    private IIntProperty EluentTypeProperty { get; set; }
    private IDoubleProperty ConcentrationProperty { get; set; }
    private IDoubleProperty DetTemperatureProperty { get; set; }
    private IDoubleProperty DcVoltage { get; set; }

    /// <summary>
    /// Waveform most recently read from the device by the status poll. DoTasksAfterConnect applies
    /// it again once communication is established.
    /// </summary>
    private Waveform UploadedWaveform { get; set; }

    private ICommand WaveformCommand { get; set; }

    private IStruct m_PhStruct;
    private IDoubleProperty m_PhValue;
    private IDoubleProperty m_PhUpperLimit;
    private IDoubleProperty m_PhLowerLimit;
    private IStringProperty WaveformNameProperty;
    private IStringProperty WaveformDescriptionProperty;

    /// <summary>
    /// Runtime steps built by OnWaveformCommand. SetDataFromWaveform replaces it with the steps of
    /// a downloaded or uploaded waveform.
    /// </summary>
    private List<WaveformStep> m_WaveformStepsList = new List<WaveformStep>();

    private IDoubleParameter m_StepTime;
    private IDoubleParameter m_Potential;

    #endregion


    #region Constructor

    /// <summary>
    /// Filled by CreateChannels and keyed by config node. SetChannelsData copies the entries for
    /// the current mode into Channels.
    /// </summary>
    protected IDictionary<ConfigNode, DetectorChannel> EdChannels = new Dictionary<ConfigNode, DetectorChannel>();

    /// <summary>
    /// Registers the custom byte converters for EDData, Waveform and WaveformStep with
    /// ByteConverterHelper. ReadData and the waveform commands depend on these converters to turn
    /// bytes into objects and back.
    /// </summary>
    public EdDevice(IDDK ddk, ICommunicationProvider communicationProvider, List<ISymbolGroup> symbolGroups,
      ConfigManager configManager, IEnumerable<ConfigNode> channelNodes, string modelNo) :
      base(ddk, communicationProvider, symbolGroups, configManager, channelNodes, modelNo)
    {
      ByteConverterHelper.SetCustomConverter(EDData.ToBytes, EDData.FromBytes);
      ByteConverterHelper.SetCustomConverter(Waveform.ToBytes, Waveform.FromBytes);
      ByteConverterHelper.SetCustomConverter(WaveformStep.ToBytes, WaveformStep.FromBytes);
      m_Emulator = new EdDeviceEmulator(this);
    }

    /// <summary>
    /// The order matters: the device must exist before symbols are created on it, and channels come
    /// before the common and ED symbols.
    /// </summary>
    public IDevice Create(string name, DetectorParams detectorParams)
    {
      Device = Ddk.CreateDevice(name, CommonResources.GetResource<string>(ResourcesType.HelpId, CommonResourceId.EDDevice));

      CreateEdChannels();
      CreateCommonSymbols(DetectorBaseCommandsData, detectorParams, false);
      CreateEdSymbols();
      return Device;
    }

    /// <summary>
    /// Creates the symbols and binds them to their set and preflight handlers and to their firmware
    /// command data. Most symbols are created only when CommandsData holds their command type.
    /// FlushBuffer, RunningWaveformNumber and, later, the waveform downloads are looked up without
    /// ContainsKey, so they are expected to be present.
    /// </summary>
    private void CreateEdSymbols()
    {
      // The mode range is bounded by the IntAmp and DCAmp values, and each bound is given its enum
      // name.
      var modeType = Ddk.CreateInt((int)EDConstants.EdMode.IntAmp, (int)EDConstants.EdMode.DCAmp);
      modeType.AddNamedValue(EDConstants.EdMode.IntAmp.ToString(), (int)EDConstants.EdMode.IntAmp);
      modeType.AddNamedValue(EDConstants.EdMode.DCAmp.ToString(), (int)EDConstants.EdMode.DCAmp);
      ModeProperty = Device.CreateProperty(CommonStringId.Mode.ToString(), Properties.HelpId.Mode, modeType);
      ModeProperty.Writeable = true;
      ModeProperty.AuditLevel = AuditLevel.Event | AuditLevel.Protocol | AuditLevel.Preflight | AuditLevel.System;
      ModeProperty.Update((int)s_DefaultMode);
      ModeProperty.OnSetProperty += OnSetModeProperty;
      ModeProperty.OnPreflightSetProperty += PreflightMode;

      var eluentType = Ddk.CreateInt(0, 1);
      eluentType.AddNamedValue(EluentType.Acid.ToString(), (int)EluentType.Acid);
      eluentType.AddNamedValue(EluentType.Base.ToString(), (int)EluentType.Base);
      EluentTypeProperty = Device.CreateProperty(EDConstants.EluentType, Properties.HelpId.EluentType, eluentType);
      EluentTypeProperty.Writeable = true;
      EluentTypeProperty.AuditLevel = AuditLevel.Event | AuditLevel.Protocol | AuditLevel.System;
      EluentTypeProperty.Update((int)EluentType.Acid);
      EluentTypeProperty.OnSetProperty += args => DriverHelper.SimplyUpdatePropertyV2(args);

      var concentrationType = Ddk.CreateDouble(1, 1000, 1);
      concentrationType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Conductivity);
      ConcentrationProperty = Device.CreateProperty(EDConstants.Concentration, Properties.HelpId.Concentration, concentrationType);
      ConcentrationProperty.Writeable = true;
      ConcentrationProperty.AuditLevel = AuditLevel.Event | AuditLevel.Protocol | AuditLevel.System;
      ConcentrationProperty.Update(1);
      ConcentrationProperty.OnSetProperty += args => DriverHelper.SimplyUpdatePropertyV2(args);

      var temperatureType = Ddk.CreateDouble(10, 40, 1);
      temperatureType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Celsius);
      DetTemperatureProperty = Device.CreateProperty(EDConstants.DetTemperature, Properties.HelpId.DetTemperature, temperatureType);
      DetTemperatureProperty.Writeable = true;
      DetTemperatureProperty.AuditLevel = AuditLevel.Event | AuditLevel.Protocol | AuditLevel.System;
      DetTemperatureProperty.Update(30);
      DetTemperatureProperty.OnSetProperty += args => DriverHelper.SimplyUpdatePropertyV2(args);

      if (CommandsData.ContainsKey(EDCommandType.CellControl))
      {
        // Two symbols cover cell control. The user property offers only Off, On and Dummy_Cell_On;
        // the service property offers every CellControlOption value. Only the service property
        // gets a SymbolsData entry, and OnSetProperty sends the user property's value through it.
        CellControlProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device, DetectorConstants.CellControl, Properties.HelpId.CellControl, typeof(CellControlPartialOption));
        CellControlProperty.Writeable = true;
        CellControlProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        CellControlProperty.Update((int)CommonConstants.OffOnState.On);
        CellControlProperty.OnSetProperty += OnSetProperty;
        CellControlProperty.OnPreflightSetProperty += PreflightCellControl;

        CellControlServiceProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device, DetectorConstants.CellControlService,
          Properties.HelpId.CellControl, typeof(CellControlOption));
        CellControlServiceProperty.Writeable = true;
        CellControlServiceProperty.AuditLevel = AuditLevel.Debug | AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight;
        CellControlServiceProperty.Update((int)CommonConstants.OffOnState.On);
        CellControlServiceProperty.OnSetProperty += OnSetProperty;
        CellControlServiceProperty.OnPreflightSetProperty += PreflightCellControl;

        // Binding to the command data is what lets OnSetProperty and CreateStatusCommands find the
        // firmware commands for this property.
        SymbolsData[CellControlServiceProperty] = CommandsData[EDCommandType.CellControl];
        EmulatorHelper.Add(SymbolsData[CellControlServiceProperty].CommandInfos, m_Emulator.GetCellControl, m_Emulator.SetCellControl);
      }

      if (CommandsData.ContainsKey(EDCommandType.CellStatus))
      {
        CellStatusProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device, DetectorConstants.CellStatus,
          Properties.HelpId.CellStatus, typeof(CommonConstants.ConnectionStatus));
        CellStatusProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        CellStatusProperty.Update((int)CommonConstants.ConnectionStatus.Connected);

        SymbolsData[CellStatusProperty] = CommandsData[EDCommandType.CellStatus];
        // Status symbols are read-only and register only a getter with the emulator.
        EmulatorHelper.Add(SymbolsData[CellStatusProperty].Getter(), m_Emulator.GetCellStatus);
      }

      if (CommandsData.ContainsKey(EDCommandType.Electrode))
      {
        ElectrodeProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device, EDConstants.Electrode, Properties.HelpId.Electrode, typeof(EDConstants.ElectrodeOption));
        ElectrodeProperty.Writeable = true;
        ElectrodeProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        ElectrodeProperty.Update((int)EDConstants.ElectrodeOption.InlineAuxiliary);
        ElectrodeProperty.OnPreflightSetProperty += PreflightElectrode;
        ElectrodeProperty.OnSetProperty += OnSetProperty;

        SymbolsData[ElectrodeProperty] = CommandsData[EDCommandType.Electrode];
        EmulatorHelper.Add(SymbolsData[ElectrodeProperty].CommandInfos, m_Emulator.GetElectrode, m_Emulator.SetElectrode);
      }

      // The main and total signal properties share this range and precision type.
      var signalType = Ddk.CreateDouble(EDConstants.EDSignalMin, EDConstants.EDSignalMax, EDConstants.EDSignalDigits);

      SignalValueProperty = Device.CreateProperty(EDConstants.SignalValue, Properties.HelpId.IntegratedDataReading, signalType);
      SignalValueProperty.Update(0f);
      SignalValueProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;

      TotalSignalValueProperty = Device.CreateProperty(EDConstants.TotalSignalValue, Properties.HelpId.TotalIntegratedDataReading, signalType);
      TotalSignalValueProperty.Update(0f);
      TotalSignalValueProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;

      if (CommandsData.ContainsKey(EDCommandType.ElectrodeStatus))
      {
        m_ElectrodeStatusProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device, EDConstants.ElectrodeStatus,
          Properties.HelpId.ElectrodeStatus, typeof(CommonConstants.ConnectionStatus));
        m_ElectrodeStatusProperty.AuditLevel = AuditLevel.Event | AuditLevel.Protocol | AuditLevel.System;
        m_ElectrodeStatusProperty.Update((int)CommonConstants.ConnectionStatus.Connected);

        SymbolsData[m_ElectrodeStatusProperty] = CommandsData[EDCommandType.ElectrodeStatus];
        EmulatorHelper.Add(SymbolsData[m_ElectrodeStatusProperty].Getter(), m_Emulator.GetElectrodeStatus);
      }

      if (CommandsData.ContainsKey(EDCommandType.PdHElectrodePower))
      {
        m_PdHElectrodePowerProperty = Common.DriverHelper.CreateNamedValueIntProperty(Ddk, Device, EDConstants.PdHElectrodePower, Properties.HelpId.PdHElectrodePower, typeof(CommonConstants.OffOnState));
        m_PdHElectrodePowerProperty.Writeable = true;
        m_PdHElectrodePowerProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        m_PdHElectrodePowerProperty.Update(CommonConstants.Off);
        m_PdHElectrodePowerProperty.OnSetProperty += OnSetProperty;
        m_PdHElectrodePowerProperty.OnPreflightSetProperty += PreflightPdHElectrodePower;

        SymbolsData[m_PdHElectrodePowerProperty] = CommandsData[EDCommandType.PdHElectrodePower];
        EmulatorHelper.Add(SymbolsData[m_PdHElectrodePowerProperty].CommandInfos, m_Emulator.GetPdHPower, m_Emulator.SetPdHPower);
      }

      if (CommandsData.ContainsKey(EDCommandType.PhProperty))
      {
        // The pH range comes from PhMinimum and PhMaximum, so these must be set before Create. The
        // limit properties start at the two ends of that range.
        var phType = Ddk.CreateDouble(PhMinimum, PhMaximum, 2);
        m_PhStruct = Device.CreateStruct(EDConstants.pH, Properties.HelpId.pH);
        m_PhValue = m_PhStruct.CreateStandardProperty(StandardPropertyID.Data, phType);
        m_PhValue.HelpText = Properties.HelpId.PhValue;
        m_PhValue.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        m_PhValue.Update(0);
        m_PhStruct.DefaultGetProperty = m_PhValue;
        m_PhStruct.DefaultSetProperty = m_PhValue;
        SymbolsData[m_PhValue] = CommandsData[EDCommandType.PhProperty];
        EmulatorHelper.Add(SymbolsData[m_PhValue].Getter(), m_Emulator.GetPh);

        m_PhUpperLimit = m_PhStruct.CreateStandardProperty(StandardPropertyID.UpperLimit, phType);
        m_PhUpperLimit.Update(PhMaximum);
        m_PhUpperLimit.Writeable = true;
        m_PhUpperLimit.HelpText = Properties.HelpId.PhLimit;
        m_PhUpperLimit.OnSetProperty += args => DriverHelper.SimplyUpdatePropertyV2(args);
        m_PhUpperLimit.OnPreflightSetProperty += PhPreflightUpperLimit;

        m_PhLowerLimit = m_PhStruct.CreateStandardProperty(StandardPropertyID.LowerLimit, phType);
        m_PhLowerLimit.Update(PhMinimum);
        m_PhLowerLimit.Writeable = true;
        m_PhLowerLimit.HelpText = Properties.HelpId.PhLimit;
        m_PhLowerLimit.OnSetProperty += args => DriverHelper.SimplyUpdatePropertyV2(args);
        m_PhLowerLimit.OnPreflightSetProperty += PhPreflightLowerLimit;
      }

      if (CommandsData.ContainsKey(EDCommandType.Waveform))
      {
        WaveformNameProperty = Device.CreateProperty(EDConstants.WaveformName, Properties.HelpId.WavewformName, Ddk.CreateString(64));
        WaveformNameProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        WaveformNameProperty.Writeable = true;
        WaveformNameProperty.OnSetProperty += OnSetStringProperty;

        WaveformDescriptionProperty = Device.CreateProperty(EDConstants.WaveformDescription, Properties.HelpId.WaveformDescription, Ddk.CreateString(128));
        WaveformDescriptionProperty.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        WaveformDescriptionProperty.Writeable = true;
        WaveformDescriptionProperty.OnSetProperty += OnSetStringProperty;

        WaveformCommand = Device.CreateCommand(EDConstants.Waveform, Properties.HelpId.Waveform);
        WaveformCommand.AuditLevel = AuditLevel.IO | AuditLevel.Error | AuditLevel.Preflight | AuditLevel.System;
        WaveformCommand.OnCommand += OnCommand;
        WaveformCommand.OnPreflightCommand += OnPreflightWaveformCmd;

        // Step time runs from 0 to 2 in minutes, and potential from -2.04 to 2.04 V. The flag
        // parameters are optional on/off values, and omitting one makes the step inherit that flag
        // from the previous step.
        var timeType = Ddk.CreateDouble(0f, 2f, 2);
        timeType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Minute);
        m_StepTime = WaveformCommand.AddParameter(EDConstants.Time, Properties.HelpId.Time, timeType);
        m_StepTime.Required = true;

        var potentialType = Ddk.CreateDouble(-2.04, 2.04, 2);
        potentialType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Voltage);
        m_Potential = WaveformCommand.AddParameter(EDConstants.Potential, Properties.HelpId.Potential, potentialType);
        m_Potential.Required = true;

        var onOffType = Common.DriverHelper.CreateNamedValueIntType(Ddk, typeof(CommonConstants.OffOnState));
        WaveformCommand.AddParameter(EDConstants.LastStep, Properties.HelpId.LastStep, onOffType);
        WaveformCommand.AddParameter(EDConstants.Ramp, Properties.HelpId.Ramp, onOffType);
        WaveformCommand.AddParameter(EDConstants.GainRegion, Properties.HelpId.GainRegion, onOffType);
        WaveformCommand.AddParameter(EDConstants.Integration, Properties.HelpId.Integration, onOffType);

        SymbolsData[WaveformCommand] = CommandsData[EDCommandType.Waveform];
        // The emulator stores a downloaded waveform and returns it on upload.
        EmulatorHelper.Add(SymbolsData[WaveformCommand].CommandInfos, m_Emulator.UploadWaveform, m_Emulator.DownloadWaveform);
      }

      if (CommandsData.ContainsKey(EDCommandType.DCVoltage))
      {
        // DC voltage symbol; setting it also downloads a default waveform (see
        // OnSetDcVoltageProperty).
        var voltageType = Ddk.CreateDouble(-2.048, 2.047, 3);
        voltageType.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.Voltage);
        DcVoltage = Device.CreateProperty(EDConstants.DcVoltage, Properties.HelpId.DcVoltage, voltageType);
        DcVoltage.Writeable = true;
        DcVoltage.AuditLevel = AuditLevel.Event | AuditLevel.Protocol | AuditLevel.Preflight | AuditLevel.System;
        DcVoltage.Update(s_DefaultDCVoltage);
        DcVoltage.OnSetProperty += OnSetDcVoltageProperty;
        DcVoltage.OnPreflightSetProperty += PreflightDcVoltage;
      }

      EmulatorHelper.Add(CommandsData[EDCommandType.FlushBuffer].Setter(), m_Emulator.FlushBuffer);
      // Uses the device's own upload-data command when CommandsData defines one, and otherwise the
      // shared ED entry.
      UploadDataCommand = CommandsData.ContainsKey(EDCommandType.UploadData) ? CommandsData[EDCommandType.UploadData].UploadData() : CommunicationHelper.UploadDataCommands[ConfigNode.ED];
      EmulatorHelper.Add(UploadDataCommand, m_Emulator.GetData);
      EmulatorHelper.Add(DetectorBaseCommandsData[DetectorCommandType.DataCollectionRate].Getter(), m_Emulator.GetDataCollectionRate);
      EmulatorHelper.Add(CommandsData[EDCommandType.RunningWaveformNumber].Setter(), m_Emulator.SetRunningWaveformNumber);
      // These handlers are attached to device events rather than to a single symbol.
      Device.OnBatchPreflightEnd += OnBatchPreflightEnd;
      Device.OnPreflightSync += OnPreflightSync;
    }

    /// <summary>
    /// Also adds the channels to SymbolGroups so they are published together with the device
    /// symbols.
    /// </summary>
    private void CreateEdChannels()
    {
      CreateChannels();
      SymbolGroups.AddRange(AllChannels.OfType<ISymbolGroup>());
    }
    #endregion

    #region Command Events

    /// <summary>
    /// Sends property sets to firmware and keeps the cell, electrode and PdH power states
    /// consistent. A CommunicationException is reported as an audit error and not rethrown.
    /// </summary>
    protected override void OnSetProperty(SetPropertyEventArgs args)
    {
      try
      {
        if (CellControlProperty == args.Property)
        {
          // The user property has no command of its own, so its value is sent with the service
          // property's command data.
          DriverHelper.AddCommand(Communication, SymbolsData[CellControlServiceProperty], args);
          // Turning the cell on while the PdH electrode is selected also powers that electrode.
          if (((SetIntPropertyEventArgs)args).NewValue == CommonConstants.On && ElectrodeProperty.Value == (int)EDConstants.ElectrodeOption.PdH)
          {
            TurnOnPdHElectrodePower();
          }
        }
        else if (SymbolsData.ContainsKey(args.Property))
        {
          DriverHelper.AddCommand(Communication, SymbolsData[args.Property], args);
          if (args.Property == ElectrodeProperty && ((SetIntPropertyEventArgs)args).NewValue == (int)EDConstants.ElectrodeOption.PdH)
          {
            TurnOnPdHElectrodePower();
          }
          // With the PdH electrode selected, electrode power and cell control are switched
          // together: power off sends cell off, and power on sends cell on.
          if (args.Property == m_PdHElectrodePowerProperty)
          {
            if (((SetIntPropertyEventArgs)args).NewValue == CommonConstants.Off &&
                ElectrodeProperty.Value == (int)EDConstants.ElectrodeOption.PdH)
            {
              DriverHelper.AddCommand(Communication, SymbolsData[CellControlServiceProperty], CommonConstants.Off);
            }
            if (((SetIntPropertyEventArgs)args).NewValue == CommonConstants.On &&
                ElectrodeProperty.Value == (int)EDConstants.ElectrodeOption.PdH)
            {
              DriverHelper.AddCommand(Communication, SymbolsData[CellControlServiceProperty], CommonConstants.On);
            }
          }
        }
        else
        {
          base.OnSetProperty(args);
        }
      }
      catch (CommunicationException ex)
      {
        Device.AuditMessage(AuditLevel.Error, ex.Message);
      }
    }

    private void TurnOnPdHElectrodePower()
    {
      DriverHelper.AddCommand(Communication, SymbolsData[m_PdHElectrodePowerProperty], CommonConstants.On);
    }

    /// <summary>
    /// Acts only when the mode really changes; a null new value is treated as 0. DcMode is read
    /// after ChangeMode, so it reflects the new mode. Manual runs and a switch into DCAmp download
    /// the default waveform. A non-manual switch into IntAmp waits for Waveform commands instead.
    /// </summary>
    protected void OnSetModeProperty(SetPropertyEventArgs arguments)
    {
      var oldMode = ModeProperty.Value;
      var newValue = (arguments as SetIntPropertyEventArgs).NewValue;
      var newMode = newValue != null ? newValue.Value : default(int);
      if (newMode != oldMode)
      {
        ChangeMode(newMode);
        if (arguments.RunContext.IsManual || DcMode)
        {
          DownloadWaveform(null);
        }
      }
    }

    /// <summary>
    /// The mode is updated first because SetAnalogOutSource and SetChannelsData read ModeProperty.
    /// </summary>
    private void ChangeMode(int? newMode)
    {
      ModeProperty.Update(newMode);
      SetAnalogOutSource();
      SetChannelsData();
    }

    /// <summary>
    /// Picks the main and total config nodes for this detector and the current mode. It reads their
    /// conversion factors from config, falling back to the channel defaults, and scales them by
    /// UnitConversionFactor. It then rebuilds the active Channels map, FirstChannel, DataPoints and
    /// the trend unit.
    /// </summary>
    private void SetChannelsData()
    {
      SignalNode = TotalSignalNode = ConfigNode.None;
      ConfigNode signalNode = ConfigNode.None, totalSignalNode = ConfigNode.None;
      switch (DetectorNode)
      {
        case ConfigNode.ED:
          signalNode = DcMode ? ConfigNode.ED1DCAmpMain : ConfigNode.ED1IntAmpMain;
          totalSignalNode = DcMode ? ConfigNode.ED1DCAmpTotal : ConfigNode.ED1IntAmpTotal;
          break;
        case ConfigNode.ED2:
          signalNode = DcMode ? ConfigNode.ED2DCAmpMain : ConfigNode.ED2IntAmpMain;
          totalSignalNode = DcMode ? ConfigNode.ED2DCAmpTotal : ConfigNode.ED2IntAmpTotal;
          break;
      }

      // set conversion factors
      var signalFactor = Convert.ToSingle(ConfigManager.GetNodeValue(
        ConfigNode.Detectors, DetectorNode, signalNode, ConfigNode.Factor,
        DetectorConstants.ChannelsDefault[signalNode].Factor.ToString(CultureInfo.InvariantCulture)),
        CultureInfo.InvariantCulture);

      // The float is cast through decimal, which rounds it to about seven significant digits. For
      // example, 0.1f becomes 0.1 instead of 0.100000001490116.
      SignalFactor = (double)(decimal)(signalFactor / UnitConversionFactor);

      var totalSignalFactor = Convert.ToSingle(ConfigManager.GetNodeValue(
        ConfigNode.Detectors, DetectorNode, totalSignalNode, ConfigNode.Factor,
        DetectorConstants.ChannelsDefault[totalSignalNode].Factor.ToString(CultureInfo.InvariantCulture)),
        CultureInfo.InvariantCulture);

      TotalSignalFactor = (double)(decimal)(totalSignalFactor / UnitConversionFactor);

      // Only nodes present in AllChannels become active. Otherwise SignalNode or TotalSignalNode
      // stays None, which ProcessData checks before writing data.
      Channels.Clear();
      if (AllChannels.ContainsKey(signalNode))
      {
        Channels[signalNode] = AllChannels[signalNode];
        SignalNode = signalNode;
      }
      if (AllChannels.ContainsKey(totalSignalNode))
      {
        Channels[totalSignalNode] = AllChannels[totalSignalNode];
        TotalSignalNode = totalSignalNode;
      }
      FirstChannel = Channels.Count > 0 ? Channels.Values.First() : null;

      DataPoints.Clear();

      // set unit
      TrendUnit = totalSignalNode == ConfigNode.None
        ? string.Empty
        : ConfigManager.GetNodeValue(
        ConfigNode.Detectors, DetectorNode, totalSignalNode, ConfigNode.Unit,
        DetectorConstants.ChannelsDefault[totalSignalNode].Unit);

      if (AnalogOut != null)
      {
        // The analog output gets the config factor for the main signal before it is divided by
        // UnitConversionFactor.
        AnalogOut.RangeFactor = (double)(decimal)signalFactor;
      }
    }

    /// <summary>
    /// After storing the voltage, it downloads the default waveform for the current mode and that
    /// voltage, then turns the cell on.
    /// </summary>
    protected void OnSetDcVoltageProperty(SetPropertyEventArgs arguments)
    {
      DriverHelper.SimplyUpdatePropertyV2(arguments);
      if (arguments as SetDoublePropertyEventArgs != null)
      {
        DownloadWaveform(null);
        DriverHelper.AddCommand(Communication, SymbolsData[CellControlServiceProperty], CommonConstants.On);
      }
    }

    /// <summary>
    /// Stores the new string value on the property that raised the event.
    /// </summary>
    protected void OnSetStringProperty(SetPropertyEventArgs arguments)
    {
      SetStringPropertyEventArgs stringArgs = arguments as SetStringPropertyEventArgs;
      if (stringArgs != null)
      {
        (arguments.Property as IStringProperty).Update(stringArgs.NewValue.ToString(CultureInfo.InvariantCulture));
      }
    }

    /// <summary>
    /// Routes the Waveform command to OnWaveformCommand and every other command to the base class.
    /// A CommunicationException is reported as an audit error.
    /// </summary>
    protected override void OnCommand(CommandEventArgs args)
    {

      try
      {

        if (args.Command == WaveformCommand)
        {
          OnWaveformCommand(args);
        }
        else
        {
          base.OnCommand(args);
        }

      }
      catch (CommunicationException ex)
      {
        Device.AuditMessage(AuditLevel.Error, ex.Message);
      }
    }

    /// <summary>
    /// Runtime version of the preflight waveform handling. It builds steps in m_WaveformStepsList
    /// the same way and downloads the form when a LastStep step arrives. In DCAmp mode it only
    /// reports an error.
    /// </summary>
    private void OnWaveformCommand(CommandEventArgs args)
    {
      if (DcMode)
      {
        Device.AuditMessage(AuditLevel.Error, Resources.WFNotAllowedInDCAmpMode);
        return;
      }

      var newStep = new WaveformStep();
      IDoubleParameterValue doubleParameter;
      IIntParameterValue intParameter;

      doubleParameter = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Time)) as IDoubleParameterValue;
      newStep.Time = (int)((doubleParameter.Value) * CommonConstants.MilliFactor);
      // A step at time 0 starts a new form and discards any steps collected before it.
      if (newStep.Time == 0)
      {
        m_WaveformStepsList.Clear();
      }

      var rampState = false;
      var regionState = false;
      var intState = false;

      // LastOrDefault gives null for an empty list, so the first step of a form starts with every
      // inheritable flag off.
      var prevStep = m_WaveformStepsList.LastOrDefault();
      if (prevStep != null)
      {
        rampState = prevStep.GetFlag(WaveformStep.Flags.Ramp);
        regionState = prevStep.GetFlag(WaveformStep.Flags.GainRegion);
        intState = prevStep.GetFlag(WaveformStep.Flags.Integration);
      }

      doubleParameter = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Potential)) as IDoubleParameterValue;
      newStep.Potential = (short)((doubleParameter.Value) * CommonConstants.MilliFactor);

      intParameter = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.LastStep)) as IIntParameterValue;
      newStep.SetFlag(WaveformStep.Flags.LastStep, intParameter != null && Convert.ToBoolean(intParameter.Value));

      intParameter = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Ramp)) as IIntParameterValue;
      newStep.SetFlag(WaveformStep.Flags.Ramp, intParameter != null ? Convert.ToBoolean(intParameter.Value) : rampState);

      intParameter = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.GainRegion)) as IIntParameterValue;
      newStep.SetFlag(WaveformStep.Flags.GainRegion, intParameter != null ? Convert.ToBoolean(intParameter.Value) : regionState);

      intParameter = args.ParameterValue(WaveformCommand.FindParameter(EDConstants.Integration)) as IIntParameterValue;
      newStep.SetFlag(WaveformStep.Flags.Integration, intParameter != null ? Convert.ToBoolean(intParameter.Value) : intState);

      m_WaveformStepsList.Add(newStep);

      var hasMode = ModeProperty.Value != null;

      // Nothing is sent unless a mode is known. The waveform mode is one less than the property
      // value, and UpdateWaveformRelatedData adds the one back.
      if (newStep.GetFlag(WaveformStep.Flags.LastStep) && hasMode)
      {
        var wfName = WaveformNameProperty.Value;
        var wfDesc = WaveformDescriptionProperty.Value;

        DownloadWaveform(new Waveform(wfName, wfDesc, ModeProperty.Value.Value - 1, m_WaveformStepsList));
      }
    }
    #endregion

    #region Communication

    /// <summary>
    /// Finds the FIR decimation for a requested rate. The candidates are the module rate divided by
    /// n, for n = 1 up to the module rate divided by the minimum rate (truncated). It takes the
    /// first candidate at or below the requested rate, or the smallest one if none qualifies.
    /// Example: module 100, minimum 10, request 30 gives candidates 100, 50, 33.33, 25, so the
    /// result is 25 with downsampling 4.
    /// </summary>
    private void GetFirFilterLongInfo(ref double rate, out int downsampling)
    {
      var numberOfFilters = (int)(ModuleDataCollectionRateProperty.Value.GetValueOrDefault() / EDConstants.EDDataCollectionRateMin);
      var currentRate = rate;
      var rates = from value in Enumerable.Range(1, numberOfFilters) select new { value, Rate = ModuleDataCollectionRateProperty.Value / value };
      var foundRate = rates.FirstOrDefault(item => item.Rate <= currentRate);
      foundRate = foundRate ?? rates.Last();

      var firRate = Math.Round(foundRate.Rate.Value, 4);
      downsampling = foundRate.value;

      // When a raw data file is configured, the candidate list and the chosen values are appended
      // to it for diagnosis.
      if (!string.IsNullOrEmpty(FirstChannel.OutputRawDataFilename))
      {
        using (var file = new StreamWriter(FirstChannel.OutputRawDataFilename, true))
        {
          foreach (var item in rates)
          {
            file.WriteLine("{0}", item);
          }
          file.WriteLine("setDCR = {0:F4}, adjustedDCRByFir = {1:F4}, FIRFilterDownsampling = {2}", rate, firRate, downsampling);
        }
      }
      rate = firRate;
    }

    /// <summary>
    /// With a null waveform it builds the default for the current mode and DC voltage; it does
    /// nothing if either value is unknown. The running waveform number is sent before the sorted
    /// waveform bytes. The local name, description, voltage and steps are updated even without
    /// communication.
    /// </summary>
    private void DownloadWaveform(Waveform waveform)
    {
      if (waveform == null)
      {
        if (ModeProperty.Value != null && DcVoltage.Value != null)
        {
          waveform = GetDefaultWaveform((EDConstants.EdMode)ModeProperty.Value.Value, DcVoltage.Value.Value);
        }
      }

      if (Communication != null && waveform != null)
      {
        DriverHelper.AddCommand(Communication, CommandsData[EDCommandType.RunningWaveformNumber], Waveform.RunningWaveformNumber);
        waveform.Sort();
        Waveform.SetOtherProperties(waveform);
        DriverHelper.AddCommand(Communication, new FirmwareCommand(CommandsData[EDCommandType.Waveform].Setter(), Waveform.ToBytes(waveform)));

        // The module collection rate follows the waveform just sent, so SetDetectorFilterData
        // works from the new rate.
        ModuleDataCollectionRateProperty.Update(waveform.DataCollectionRate);
      }
      if (waveform != null)
      {
        SetDataFromWaveform(waveform);
      }
    }

    /// <summary>
    /// Returns null for any mode other than DCAmp or IntAmp.
    /// </summary>
    internal static Waveform GetDefaultWaveform(EDConstants.EdMode mode, double voltage)
    {
      Waveform defaultWf = null;
      if (mode == EDConstants.EdMode.DCAmp)
      {
        defaultWf = Waveform.GetDefaultDCAmpWaveform(voltage);
      }
      else if (mode == EDConstants.EdMode.IntAmp)
      {
        defaultWf = Waveform.GetDefaultIntAmpWaveform();
      }
      return defaultWf;
    }

    /// <summary>
    /// Holds the latest decoded points. ReadData replaces it, and OutputRawData, SaveDemoData and
    /// ProcessData read it, so they depend on ReadData having run first.
    /// </summary>
    private EDData[] m_DataBuffer;
    /// <summary>
    /// Returns the number of decoded points. Null input returns 0 and leaves the previous buffer in
    /// place. Bytes that fail to convert throw an ArgumentException.
    /// </summary>
    protected override int ReadData(byte[] data)
    {
      if (data != null)
      {
        if (!ByteConverterHelper.TryConvertToValue(data, out m_DataBuffer))
        {
          throw new ArgumentException("Invalid float bytes detected");
        }

        return m_DataBuffer.Length;
      }
      return 0;
    }

    /// <summary>
    /// Writes one line per point with the raw current, offset and conversion factor at twelve
    /// decimals.
    /// </summary>
    protected override void OutputRawData(StreamWriter file)
    {
      file.WriteLine("---------- Raw data: index, averageCurrent, offset, conversionFactor");
      for (int i = 0; i < m_DataBuffer.Length; i++)
      {
        file.WriteLine("{0}, {1}, {2}, {3}", i, m_DataBuffer[i].AverageCurrent.ToString("F12", CultureInfo.CurrentCulture), m_DataBuffer[i].Offset.ToString("F12", CultureInfo.CurrentCulture), m_DataBuffer[i].ConversionFactor.ToString("F12", CultureInfo.CurrentCulture));
      }
    }

    /// <summary>
    /// Writes the current buffer in EDData byte form; the emulator's GetData reads that same form
    /// back through DemoReader.
    /// </summary>
    protected override void SaveDemoData(BinaryWriter file)
    {
      var bytesBuffer = EDData.ToBytes(m_DataBuffer);
      file.Write(bytesBuffer, 0, bytesBuffer.Count());
    }

    /// <summary>
    /// Converts the buffer into per-node data points and trend values. It uses the cell state read
    /// once before the loop. The main and total signal properties are updated only from the last
    /// point of the buffer.
    /// </summary>
    protected override void ProcessData(ConfigNode channelNode)
    {
      if (SignalNode != ConfigNode.None)
      {
        DataPoints[SignalNode] = new long[m_DataBuffer.Length];
      }
      if (TotalSignalNode != ConfigNode.None)
      {
        DataPoints[TotalSignalNode] = new long[m_DataBuffer.Length];
      }

      // Any cell-control value above Off, including Dummy_Cell_On, counts as on.
      var cellOn = CellControlProperty.Value > (int)CommonConstants.OffOnState.Off;
      for (var i = 0; i < m_DataBuffer.Length; i++)
      {
        long mainValue, totalValue;
        GetSignalValues(m_DataBuffer[i], cellOn, out mainValue, out totalValue);

        if (SignalNode != ConfigNode.None)
        {
          DataPoints[SignalNode][i] = mainValue;
        }
        if (TotalSignalNode != ConfigNode.None)
        {
          DataPoints[TotalSignalNode][i] = totalValue;
        }

        var newTrendData = totalValue * TotalSignalFactor;
        EnqueueTrendData(newTrendData);
        if (i == m_DataBuffer.Length - 1)
        {
          SignalValueProperty.Update(mainValue * SignalFactor);
          TotalSignalValueProperty.Update(newTrendData);
          if (!string.IsNullOrEmpty(FirstChannel.OutputRawDataFilename))
          {
            using (var file = new StreamWriter(FirstChannel.OutputRawDataFilename, true))
            {
              file.WriteLine("Symbols: main = {0:F8}, mainFactor = {1:F8}; total = {2:F8}, totalFactor = {3:F8}", SignalValueProperty.Value, SignalFactor, TotalSignalValueProperty.Value, TotalSignalFactor);
            }
          }
        }
      }

      // With the cell off, every value computed above is 0, and the channels are told to write
      // zeros.
      UpdateChannelsData(!cellOn);  // when cell off, set all to zero.
    }

    /// <summary>
    /// In DCAmp mode the raw values are used as they are; in IntAmp mode current and offset are
    /// first multiplied by the point's ConversionFactor. The total is the main value plus the
    /// factored offset. Example: current 2, offset 0.5, factor 3 give 6 and 1.5 before
    /// GetFactoredValue is applied to each.
    /// </summary>
    private void GetSignalValues(EDData data, bool cellOn, out long mainValue, out long totalValue)
    {
      var factor = DcMode ? 1 : data.ConversionFactor;
      var averageCurrent = data.AverageCurrent * factor;
      var offset = data.Offset * factor;
      mainValue = cellOn ? GetFactoredValue(averageCurrent, UnitConversionFactor) : 0;
      totalValue = cellOn ? GetFactoredValue(averageCurrent, UnitConversionFactor) + GetFactoredValue(offset, UnitConversionFactor) : 0;
    }

    /// <summary>
    /// Queues a buffer flush before the base acquisition steps so data left over from earlier is
    /// discarded; FlushBufferCallback runs once the command has been sent.
    /// </summary>
    protected override void DoTasksBeforeAcquisition(CommandEventArgs args)
    {
      DriverHelper.AddCommand(Communication, CommandsData[EDCommandType.FlushBuffer].Setter(), FlushBufferCallback, CallbackTime.AfterSent);

      base.DoTasksBeforeAcquisition(args);
    }

    /// <summary>
    /// Adjusts the requested collection rate and configures the channel filters. A request above
    /// the module rate by more than the epsilon is capped with a warning. The first channel with
    /// averaging on computes the FIR downsampling through GetFirFilterLongInfo and stores it on the
    /// channel; later calls reuse the stored value.
    /// </summary>
    protected override void SetDetectorFilterData(CommandEventArgs args)
    {
      DriverHelper.DebugTrace("SetDetectorFilterData ModuleDataCollectionRateProperty = {0}", ModuleDataCollectionRateProperty.Value);

      if (ValidDataCollectionRates)
      {
        var channel = Channels.Values.FirstOrDefault(value => value.Channel == args.Command.Device);
        double requestedRate = DataCollectionRateProperty.Value ?? 0;
        if (channel != null)
        {
          double newRate = requestedRate;
          if (((DataCollectionRateProperty.Value - ModuleDataCollectionRateProperty.Value) ?? 0) > DataCollectionRateEpsilon)
          {
            Device.AuditMessage(AuditLevel.Warning, string.Format(Resources.EDValidDataCollectionRate, ModuleDataCollectionRateProperty.Value, CultureInfo.CurrentCulture));
            newRate = ModuleDataCollectionRateProperty.Value ?? 0;
          }

          int filterStep = 1;

          var firFilterLongChannel = Channels.Values.FirstOrDefault(value => value.FirFilterLongDownsampling != null);
          if (firFilterLongChannel == null)
          {
            if (Channels.Values.Any(value => value.Channel.AverageProperty.Value == (int) CommonConstants.OffOnState.On))
            {
              if (!Channels.Values.Any(value => value.FirFilterLongDownsampling != null))
              {
                var preRate = newRate;
                GetFirFilterLongInfo(ref newRate, out filterStep);
                channel.FirFilterLongDownsampling = filterStep;
                if (Math.Abs(preRate - newRate) > DataCollectionRateEpsilon)
                {
                  Device.AuditMessage(AuditLevel.Warning, string.Format(Resources.SetNearestDataCollectionRateForFilitering, newRate, CultureInfo.CurrentCulture));
                }
              }
            }
          }
          else
          {
            if (firFilterLongChannel.FirFilterLongDownsampling != null)
            {
              filterStep = (int)firFilterLongChannel.FirFilterLongDownsampling;
            }
          }

          SetDataCollectionRate(newRate);
          // When the rate that was used differs from the request, the value is written to the log.
          if (Math.Abs(requestedRate - newRate) > DataCollectionRateEpsilon)
          { // log highjacked value into the action log
            DataCollectionRateProperty.LogValue();
          }
          // Channels with averaging on get the long FIR filter with the shared downsampling step;
          // the others get the downsampling filter.
          foreach (var detectorChannel in Channels.Values)
          {
            if (detectorChannel.Channel.AverageProperty.Value == (int)CommonConstants.OffOnState.On)
            {
              detectorChannel.DetectorFilter.SetFilterData(FilterType.FirFilterLong, filterStep);
            }
            else
            {
              detectorChannel.DetectorFilter.SetFilterData(FilterType.DownsamplingFilter, FilterStep);
            }
          }
        }
      }
    }

    protected override float UnitConversionFactor
    {
      get { return EDConstants.EDUnitConversionFactor; }
    }

    protected override int DataPointsMax
    {
      get { return EDConstants.EDDataPointsMax; }
    }

    /// <summary>
    /// Builds the polled status commands: data upload, waveform upload, cell control, the optional
    /// status symbols and the module rate, followed by the base class commands.
    /// </summary>
    protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
    {
      var commands = new List<IFirmwareCommand>();

      commands.Add(new FirmwareCommand(UploadDataCommand, UploadDataCallback));
      commands.Add(new FirmwareCommand(CommandsData[EDCommandType.Waveform].Getter(), UploadWaveformCallback));
      commands.Add(new FirmwareCommand(SymbolsData[CellControlServiceProperty].Getter(), x =>
      {
        if (x != null)
        {
          var result = DriverHelper.ConvertValue<short, short>(x);
          CellControlServiceProperty.Update(result);
          // The user property shows the service value clamped to Dummy_Cell_On. For example, a
          // polled FixedGainRange2 (5) is shown as 2. An Off cell also zeroes both signal
          // readings.
          CellControlProperty.Update((int)Math.Min(result, (short)CellControlPartialOption.Dummy_Cell_On));
          if (CellControlProperty.Value == (int)CellControlPartialOption.Off)
          {
            SignalValueProperty.Update(0f);
            TotalSignalValueProperty.Update(0f);
          }
        }
      }));
      AddStatusCommand(commands, CellStatusProperty);
      AddStatusCommand(commands, ElectrodeProperty);
      AddStatusCommand(commands, m_ElectrodeStatusProperty);
      AddStatusCommand(commands, m_PdHElectrodePowerProperty);
      AddStatusCommand(commands, m_PhValue);
      commands.Add(new FirmwareCommand(SymbolsData[ModuleDataCollectionRateProperty].Getter(), x =>
      {
        if (x != null)
        {
          var result = DriverHelper.ConvertValue<float, float>(x);
          ModuleDataCollectionRateProperty.Update(result);
          DriverHelper.DebugLog(Device, "CreateStatusCommand ModuleDataCollectionRateProperty = {0}", ModuleDataCollectionRateProperty.Value);
        }
      }));
      commands.AddRange(base.CreateStatusCommands());
      return commands;
    }

    /// <summary>
    /// A null reply is ignored. Otherwise the decoded waveform is kept so DoTasksAfterConnect can
    /// apply it again.
    /// </summary>
    internal void UploadWaveformCallback(byte[] bytes)
    {
      if (bytes != null)
      {
        UploadedWaveform = Waveform.FromBytes(bytes);
        UpdateWaveformRelatedData(UploadedWaveform);
      }
    }

    /// <summary>
    /// Applies a device waveform only when communication is established. A valid waveform sets the
    /// name, voltage and steps, then the mode (waveform mode plus one). An invalid waveform is
    /// reported when a device exists.
    /// </summary>
    private void UpdateWaveformRelatedData(Waveform waveform)
    {
      if (IsEstablishedCommunication)
      {
        if (waveform != null && waveform.ValidMode)
        {
          SetDataFromWaveform(waveform);
          ChangeMode(waveform.Mode + 1);
        }
        else if (Device != null)
        {
          Device.AuditMessage(AuditLevel.Error, Resources.DetectInvalidWaveform);
        }
      }
    }

    /// <summary>
    /// Applies the waveform uploaded during connection and resets the emulator's data timer.
    /// Stopwatch.Reset also stops it, so elapsed time stays at zero until GetData or FlushBuffer
    /// restarts it.
    /// </summary>
    public override void DoTasksAfterConnect()
    {
      base.DoTasksAfterConnect();
      UpdateWaveformRelatedData(UploadedWaveform);
      if (m_Emulator != null)
      {
        m_Emulator.m_GetDataStopwatch.Reset();
      }
    }

    private void SetAnalogOutSource()
    {
      if (AnalogOut != null)
      {
        if (AnalogOut.AnalogOutSource != null)
        {
          if (ModeProperty.Value != null)
          {
            // The analog output source list is indexed by the mode value minus one.
            DriverHelper.AddCommand(Communication, AnalogOut.CommandsData[AnalogOutCommandType.AnalogOutSource],
              AnalogOut.AnalogOutSource[(short)ModeProperty.Value.Value - 1]);
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Copies the waveform's name, description, voltage and steps into the device state; later
    /// runtime steps are built on this list.
    /// </summary>
    private void SetDataFromWaveform(Waveform waveform)
    {
      WaveformNameProperty.Update(waveform.Name);
      WaveformDescriptionProperty.Update(waveform.Description);
      DcVoltage.Update(waveform.Voltage);
      m_WaveformStepsList = waveform.Steps;
    }

    /// <summary>
    /// Turns off cell control and electrode power, and each warning includes the given reason.
    /// </summary>
    protected override void TurnOffProperties(string reason)
    {
      SetPropertyOff(CellControlServiceProperty, Resources.TurnOffCellControl + " " + reason);
      SetPropertyOff(m_PdHElectrodePowerProperty, Resources.TurnOffElectrodePower + " " + reason);
    }

    /// <summary>
    /// Sends Off and warns only when the value is not already Off; a null value also counts as not
    /// Off.
    /// </summary>
    private void SetPropertyOff(IIntProperty property, string errorMessage)
    {
      if (property.Value != CommonConstants.Off)
      {
        Device.AuditMessage(AuditLevel.Warning, errorMessage);
        DriverHelper.AddCommand(Communication, SymbolsData[property], CommonConstants.Off);
      }
    }

    #region EdDeviceEmulator
    private class EdDeviceEmulator
    {
      private short m_CellControl = (int)CellControlPartialOption.On;
      private readonly short m_ElectrodeStatus = CommonConstants.On;
      private readonly short m_CellStatus = CommonConstants.On;
      private readonly float m_Ph = (float)EDConstants.EDIntAmpPhLowerLimit;
      private Waveform m_Waveform = EdDevice.GetDefaultWaveform(s_DefaultMode, s_DefaultDCVoltage);
      private short m_PdHPower = 0;
      private short m_Electrode = 0;
      private short m_RunningWaveformNumber = Waveform.RunningWaveformNumber;
      private EDData[] m_DataBuffer;
      /// <summary>
      /// Milliseconds left over from the previous GetDataPointsReady division, carried so that
      /// fractions of an interval are not lost between polls.
      /// </summary>
      private int m_LastRemainderMs = 0;
      internal readonly Stopwatch m_GetDataStopwatch = Stopwatch.StartNew();
      private readonly IDetectorBase m_Device;

      public EdDeviceEmulator(DetectorBase device)
      {
        m_Device = device;
      }

      /// <summary>
      /// Stores the downloaded waveform and answers with the set response plus a module
      /// collection-rate command built from that waveform, so the device's rate follows the
      /// waveform.
      /// </summary>
      public byte[] DownloadWaveform(byte[] data)
      {
        var response = CommunicationHelper.DefaultSetResponse(data, ref m_Waveform);
        byte[] collectionRateResponse = null;
        if (m_Device.ModuleDataCollectionRateCommandInfo != null)
        {
          collectionRateResponse = FirmwareCommand.ToBytes(FirmwareCommand.CreateCommand(m_Device.ModuleDataCollectionRateCommandInfo, (float)m_Waveform.DataCollectionRate));
        }
        return CommunicationHelper.PacketListToBytesArray(new List<byte[]> { response, collectionRateResponse });
      }

      public byte[] UploadWaveform(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_Waveform);
      }

      public byte[] GetDataCollectionRate(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, (float) m_Waveform.DataCollectionRate);
      }

      public byte[] GetCellControl(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CellControl);
      }

      public byte[] SetCellControl(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_CellControl);
      }

      public byte[] GetCellStatus(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_CellStatus);
      }

      public byte[] GetElectrode(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_Electrode);
      }

      public byte[] SetElectrode(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_Electrode);
      }

      public byte[] GetElectrodeStatus(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_ElectrodeStatus);
      }

      public byte[] GetPdHPower(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_PdHPower);
      }

      public byte[] SetPdHPower(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_PdHPower);
      }

      public byte[] GetPh(byte[] data)
      {
        return CommunicationHelper.DefaultGetResponse(data, m_Ph);
      }

      /// <summary>
      /// Produces as many points as have accrued since the last call. Without a demo file it builds
      /// a V shape: current |n - points/2| * 100000, offset 400000, factor 1. With 4 points this
      /// gives 200000, 100000, 0, 100000. With a demo file it reads that many records and rewinds
      /// to the start to fill any shortfall at end of file.
      /// </summary>
      public byte[] GetData(byte[] data)
      {
        int points = GetDataPointsReady();
        if (m_Device.DemoReader == null)
        {
          m_DataBuffer = Enumerable.Range(0, points)
            .Select(n => new EDData(Math.Abs(n - points / 2) * 100000f, 400000f, 1f)).ToArray();
        }
        else
        {
          var bytes = new Byte[EDData.Size * points];
          int bytesRead = m_Device.DemoReader.Read(bytes, 0, bytes.Count());
          if (bytesRead != bytes.Count())
          {
            var blankCount = bytes.Count() - bytesRead;
            m_Device.DemoReader.BaseStream.Seek(0, SeekOrigin.Begin);      // Rewind the log file
            m_Device.DemoReader.Read(bytes, bytesRead, blankCount);
          }

          m_DataBuffer = EDData.FromBytes(bytes);
        }
        return CommunicationHelper.DefaultGetResponse(data, m_DataBuffer);
      }

      /// <summary>
      /// Example at 5 points per second: the interval is 200 ms. 450 ms elapsed with no carry gives
      /// 2 points and a carry of 50; a next poll after 160 ms gives 210 / 200 = 1 point and a carry
      /// of 10.
      /// </summary>
      private int GetDataPointsReady()
      {
        // assume every WaveformDCR process 1 piece of data
        var intervalMs = (int)Math.Round(1000.0 / m_Waveform.DataCollectionRate);
        m_GetDataStopwatch.Stop();
        int count = Math.DivRem((int)(m_GetDataStopwatch.ElapsedMilliseconds + m_LastRemainderMs), intervalMs, out m_LastRemainderMs);
        // start to next time
        m_GetDataStopwatch.Reset();
        m_GetDataStopwatch.Start();
        return count;
      }

      /// <summary>
      /// Restarts the timer and drops the carry, so the next GetData counts only points that accrue
      /// after the flush.
      /// </summary>
      public byte[] FlushBuffer(byte[] data)
      {
        m_GetDataStopwatch.Reset();
        m_GetDataStopwatch.Start();
        m_LastRemainderMs = 0;
        return CommunicationHelper.DefaultCommandResponse(data);
      }

      public byte[] SetRunningWaveformNumber(byte[] data)
      {
        return CommunicationHelper.DefaultSetResponse(data, ref m_RunningWaveformNumber);
      }
    }
    #endregion
  }
}
