/*
 * Builds the pH and pH-electronic calibration commands, calibration value properties and a pH
 * calibration result symbol for a device, and also supplies an in-process emulator that answers
 * the matching firmware requests. Each item is created only when its calibration id is a key in
 * CommandsData, so a device without an id gets no command or property for it. The constructor
 * gives the base's CommandsData to the emulator, and Create must then run to fill the base
 * CommandsDictionary and PropertiesDictionary. The pH slope command gets a preflight handler that
 * reads the result property. CreateStatusCommands adds a poll of that result, but only if Create
 * has already made the property.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CmHelpers;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;
namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	public class EdCalibration : CalibrationBase
	{
		/// <summary>
		/// Handed unchanged to the base constructor; this class does not read it.
		/// </summary>
		private static readonly TimeSpan s_LockDuration = TimeSpan.FromSeconds(3.0);

		/// <summary>
		/// Decimal places shared by the pH slope property and the pH-electronic slope property.
		/// </summary>
		private static readonly int s_SlopeDigits = 6;

		/// <summary>
		/// Bounds of the pH offset property, which is given the pH unit in
		/// CreatePhOffsetProperties.
		/// </summary>
		private static readonly double s_pHOffsetMin = -60.3;

		private static readonly double s_pHOffsetMax = 60.3;

		private static readonly double s_pHSlopeMin = 0.0;

		/// <summary>
		/// Upper bound of the pH slope property; the default below lies inside 0 to 84.27.
		/// </summary>
		private static readonly double s_pHSlopeMax = 84.27;

		internal static readonly double s_pHSlopeDefault = 59.17;

		/// <summary>
		/// The unit is the pH unit name with "/pH" appended, and it is assigned only to the pH
		/// slope property type.
		/// </summary>
		private static readonly string s_phSlopeUnit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pH) + "/pH";

		/// <summary>
		/// The pH slope command and the pH-electronic slope command both use these parameter bounds
		/// (0 to 14, 2 decimals, default 10).
		/// </summary>
		private static readonly double s_pHSlopeParamMin = 0.0;

		private static readonly double s_pHSlopeParamMax = 14.0;

		internal static readonly double s_pHSlopeParamDefault = 10.0;

		/// <summary>
		/// The pH-electronic slope property accepts 0.5 to 2.0 and defaults to 1.0, the same value
		/// as the emulator's initial slope data.
		/// </summary>
		private static readonly double s_pHElectronicSlopeMin = 0.5;

		private static readonly double s_pHElectronicSlopeMax = 2.0;

		internal static readonly double s_pHElectronicSlopeDefault = 1.0;

		/// <summary>
		/// Its CommandsData is filled in the constructor, before Create registers any of its
		/// handlers.
		/// </summary>
		readonly EdCalibrationEmulator m_Emulator = new EdCalibrationEmulator();

		private static readonly string s_pHCalibrationResult = "pHCalibrationResult";

		/// <summary>
		/// Set only when the pH slope command id exists. It keeps the command that PreflightpHSlope
		/// is subscribed to.
		/// </summary>
		private ICommand pHSlopeCommand { get; set; }

		/// <summary>
		/// True only when the result property holds 2, the underlying value of SlopeFailed.
		/// </summary>
		public bool pHSlopFailed
		{
			get
			{
				// The result property stays null when CommandsData has no result id; the value is
				// then null too. The result is a nullable int compared with an int, so a null value
				// reads as not failed rather than throwing.
				return pHCalibrationResultProperty?.Value == (int)pHCalibrationResult.SlopeFailed;
			}
		}

		/// <summary>
		/// True only when the result property holds 1 (OffsetFailed). PreflightpHSlope reads it
		/// before each pH slope command.
		/// </summary>
		public bool pHOffsetFailed
		{
			get
			{
				return pHCalibrationResultProperty?.Value == (int)pHCalibrationResult.OffsetFailed;
			}
		}

		private IIntProperty pHCalibrationResultProperty { get; set; }

		/// <summary>
		/// Assigned every time CreatePhCalibrationResultSymbol runs, even when the id is missing
		/// from CommandsData. CreateStatusCommands reads it only after checking that the property
		/// is non-null, which means the key was present.
		/// </summary>
		private CalibrationId phCalibrationResultId { get; set; }

		/// <summary>
		/// The base constructor runs first, so the CommandsData property it exposes can already be
		/// given to the emulator here.
		/// </summary>
		public EdCalibration(IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner, IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData)
			: base(ddk, communicationProvider, owner, commandsData, s_LockDuration)
		{
			m_Emulator.CommandsData = CommandsData;
		}

		/// <summary>
		/// Commands are created first, then properties, then the result symbol. Each step silently
		/// adds nothing when its id is absent.
		/// </summary>
		public void Create()
		{
			CreatePhElectronicOffsetCommand();
			CreatePhElectronicSlopeCommand();
			CreatePhOffsetCommand();
			CreatePhSlopeCommand();
			CreatePhElectronicOffsetProperties();
			CreatePhElectronicSlopeProperties();
			CreatePhOffsetProperties();
			CreatePhSlopeProperties();
			CreatePhCalibrationResultSymbol();
			// Trace output lists every registered command, and for each properties entry only its
			// first element, cast to the numeric id.
			foreach (KeyValuePair<CalibrationId, CalibrationCommand> commands in CommandsDictionary)
			{
				Trace.WriteLine(string.Format("ED command CalibrationId: {0}, name {1}", (int)commands.Key, commands.Value));
			}
			foreach (KeyValuePair<CalibrationId, CalibrationProperties[]> properties in PropertiesDictionary)
			{
				Trace.WriteLine(string.Format("ED properties CalibrationId: {0}, name {1}", (int)properties.Key, properties.Value[0]));
			}
		}

		private void CreatePhElectronicOffsetCommand()
		{
			// The command name comes from the enum member name plus the offset suffix, for example
			// "pHElectronic" followed by OffsetSuffix. This command has no parameter.
			CalibrationId offsetCommandId = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.pHElectronic);
			if (CommandsData.ContainsKey(offsetCommandId))
			{
				CommandsDictionary[offsetCommandId] = CreateCommand(CalibrationId.pHElectronic + CalibrationBase.OffsetSuffix, WellnessHelpId.pHElectronicOffset, offsetCommandId, (AuditLevel)(-48), m_Emulator.pHElectronicOffset);
			}
		}

		private void CreatePhElectronicSlopeCommand()
		{
			// Unlike the offset commands, the slope command carries a double parameter named from
			// the command name plus the Parameter suffix.
			CalibrationId slopeCommandId = CalibrationIdHelper.GetSlopeCommandId(CalibrationId.pHElectronic);
			if (!CommandsData.ContainsKey(slopeCommandId))
			{
				return;
			}
			string commandName = CalibrationId.pHElectronic + CalibrationBase.SlopeSuffix;
			CommandsDictionary[slopeCommandId] = CreateCommand(commandName, WellnessHelpId.pHElectronicSlope, slopeCommandId, (AuditLevel)(-48), m_Emulator.pHElectronicSlope, new CalibrationCommandParameterInfo(commandName + CalibrationBase.Parameter, WellnessHelpId.pHElectronicSlopeParam, Ddk.CreateDouble(s_pHSlopeParamMin, s_pHSlopeParamMax, 2), s_pHSlopeParamDefault));
		}

		private void CreatePhOffsetCommand()
		{
			CalibrationId offsetCommandId = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.pH);
			if (CommandsData.ContainsKey(offsetCommandId))
			{
				CommandsDictionary[offsetCommandId] = CreateCommand(CalibrationId.pH + CalibrationBase.OffsetSuffix, WellnessHelpId.pHOffset, offsetCommandId, (AuditLevel)(-48), m_Emulator.pHOffset);
			}
		}

		private void CreatePhSlopeCommand()
		{
			// Builds the same kind of slope command as the pH-electronic version, and also
			// subscribes the preflight check.
			CalibrationId slopeCommandId = CalibrationIdHelper.GetSlopeCommandId(CalibrationId.pH);
			if (!CommandsData.ContainsKey(slopeCommandId))
			{
				return;
			}
			string commandName = CalibrationId.pH + CalibrationBase.SlopeSuffix;
			CommandsDictionary[slopeCommandId] = CreateCommand(commandName, WellnessHelpId.pHSlope, slopeCommandId, (AuditLevel)(-48), m_Emulator.pHSlope, new CalibrationCommandParameterInfo(commandName + CalibrationBase.Parameter, WellnessHelpId.pHSlopeParam, Ddk.CreateDouble(s_pHSlopeParamMin, s_pHSlopeParamMax, 2), s_pHSlopeParamDefault));
			// Reads back the entry stored just above so the handler is attached to the same
			// command object the base holds.
			pHSlopeCommand = CommandsDictionary[slopeCommandId].Command;
			pHSlopeCommand.OnPreflightCommand += PreflightpHSlope;
		}

		private void CreatePhElectronicOffsetProperties()
		{
			// Electronic offset properties cover three history slots (current, previous, factory)
			// and use the base offset range and digits with a default of 0.0.
			CalibrationId offsetHistoryId = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.pHElectronic, CalibrationHistory.Current);
			if (CommandsData.ContainsKey(offsetHistoryId))
			{
				PropertiesDictionary[offsetHistoryId] = CreateProperties(CalibrationId.pHElectronic + CalibrationBase.OffsetSuffix, Ddk.CreateDouble(CalibrationBase.OffsetMin, CalibrationBase.OffsetMax, CalibrationBase.OffsetDigits), offsetHistoryId, (AuditLevel)(-48), isAudited: false, 0.0, new CalibrationPropertiesParams(m_Emulator.GetpHElectronicOffsetCurrent, m_Emulator.SetpHElectronicOffsetCurrent, WellnessHelpId.pHElectronicOffsetCurrentVal, WellnessHelpId.pHElectronicOffsetCurrentDate), new CalibrationPropertiesParams(m_Emulator.GetpHElectronicOffsetPrevious, m_Emulator.SetpHElectronicOffsetPrevious, WellnessHelpId.pHElectronicOffsetPreviousVal, WellnessHelpId.pHElectronicOffsetPreviousDate), new CalibrationPropertiesParams(m_Emulator.GetpHElectronicOffsetFactory, m_Emulator.SetpHElectronicOffsetFactory, WellnessHelpId.pHElectronicOffsetFactoryVal, WellnessHelpId.pHElectronicOffsetFactoryDate));
			}
		}

		private void CreatePhElectronicSlopeProperties()
		{
			CalibrationId slopeHistoryId = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.pHElectronic, CalibrationHistory.Current);
			// Same three-slot layout as the electronic offset, but with the electronic slope
			// range, 6 digits and a default of 1.0.
			if (CommandsData.ContainsKey(slopeHistoryId))
			{
				PropertiesDictionary[slopeHistoryId] = CreateProperties(CalibrationId.pHElectronic + CalibrationBase.SlopeSuffix, Ddk.CreateDouble(s_pHElectronicSlopeMin, s_pHElectronicSlopeMax, s_SlopeDigits), slopeHistoryId, (AuditLevel)(-48), isAudited: false, s_pHElectronicSlopeDefault, new CalibrationPropertiesParams(m_Emulator.GetpHElectronicSlopeCurrent, m_Emulator.SetpHElectronicSlopeCurrent, WellnessHelpId.pHElectronicSlopeCurrentVal, WellnessHelpId.pHElectronicSlopeCurrentDate), new CalibrationPropertiesParams(m_Emulator.GetpHElectronicSlopePrevious, m_Emulator.SetpHElectronicSlopePrevious, WellnessHelpId.pHElectronicSlopePreviousVal, WellnessHelpId.pHElectronicSlopePreviousDate), new CalibrationPropertiesParams(m_Emulator.GetpHElectronicSlopeFactory, m_Emulator.SetpHElectronicSlopeFactory, WellnessHelpId.pHElectronicSlopeFactoryVal, WellnessHelpId.pHElectronicSlopeFactoryDate));
			}
		}

		private void CreatePhOffsetProperties()
		{
			// The pH offset has only current and previous slots, with no factory slot, and uses
			// its own range of -60.3 to 60.3.
			CalibrationId offsetHistoryId = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.pH, CalibrationHistory.Current);
			if (CommandsData.ContainsKey(offsetHistoryId))
			{
				ITypeDouble typeDouble = Ddk.CreateDouble(s_pHOffsetMin, s_pHOffsetMax, CalibrationBase.OffsetDigits);
				// The unit is set on the type before CreateProperties receives it, so the created
				// properties carry the pH unit.
				typeDouble.Unit = UnitConversionEx.PhysUnitName(UnitConversion.PhysUnitEnum.pH);
				PropertiesDictionary[offsetHistoryId] = CreateProperties(CalibrationId.pH + CalibrationBase.OffsetSuffix, typeDouble, offsetHistoryId, (AuditLevel)(-48), isAudited: false, 0.0, new CalibrationPropertiesParams(m_Emulator.GetpHOffsetCurrent, m_Emulator.SetpHOffsetCurrent, WellnessHelpId.pHOffsetCurrentVal, WellnessHelpId.pHOffsetCurrentDate), new CalibrationPropertiesParams(m_Emulator.GetpHOffsetPrevious, m_Emulator.SetpHOffsetPrevious, WellnessHelpId.pHOffsetPreviousVal, WellnessHelpId.pHOffsetPreviousDate));
			}
		}

		private void CreatePhSlopeProperties()
		{
			// The pH slope also has two slots, uses the pH/pH unit, and defaults to 59.17.
			CalibrationId slopeHistoryId = CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.pH, CalibrationHistory.Current);
			if (CommandsData.ContainsKey(slopeHistoryId))
			{
				ITypeDouble typeDouble = Ddk.CreateDouble(s_pHSlopeMin, s_pHSlopeMax, s_SlopeDigits);
				typeDouble.Unit = s_phSlopeUnit;
				PropertiesDictionary[slopeHistoryId] = CreateProperties(CalibrationId.pH + CalibrationBase.SlopeSuffix, typeDouble, slopeHistoryId, (AuditLevel)(-48), isAudited: false, s_pHSlopeDefault, new CalibrationPropertiesParams(m_Emulator.GetpHSlopeCurrent, m_Emulator.SetpHSlopeCurrent, WellnessHelpId.pHSlopeCurrentVal, WellnessHelpId.pHSlopeCurrentDate), new CalibrationPropertiesParams(m_Emulator.GetpHSlopePrevious, m_Emulator.SetpHSlopePrevious, WellnessHelpId.pHSlopePreviousVal, WellnessHelpId.pHSlopePreviousDate));
			}
		}

		private void CreatePhCalibrationResultSymbol()
		{
			// The id is computed from CalibrationId.pH only; no separate result symbol exists for
			// pH-electronic.
			phCalibrationResultId = CalibrationIdHelper.GetResultId(CalibrationId.pH);
			if (CommandsData.ContainsKey(phCalibrationResultId))
			{
				// A named-value int property over the pHCalibrationResult enum.
				pHCalibrationResultProperty = DriverHelper.CreateNamedValueIntProperty(Ddk, Device, s_pHCalibrationResult, HelpId.pHCalibrationResult, typeof(pHCalibrationResult));
				pHCalibrationResultProperty.AuditLevel = (AuditLevel)(-48);
				// Starting at Pass (0) makes both failed flags false until a status poll reports
				// another value.
				pHCalibrationResultProperty.Update((int)pHCalibrationResult.Pass);
				// Links the result getter command to the emulator, so simulated reads return the
				// emulator's stored result.
				EmulatorHelper.Add(CommandsData[phCalibrationResultId].Getter(), m_Emulator.GetpHCalibrationResult);
			}
		}

		/// <summary>
		/// Only writes an audit message when the last result was OffsetFailed. It leaves args
		/// untouched, so this handler does not itself stop the command.
		/// </summary>
		private void PreflightpHSlope(CommandEventArgs args)
		{
			if (pHOffsetFailed)
			{
				Device.AuditMessage((AuditLevel)2, Resources.pHSlopeIgnoredDueTopHOffsetFailed);
			}
		}

		/// <summary>
		/// Returns the base status commands, plus a poll of the result id when the result property
		/// exists. If this runs before Create, the poll is left out.
		/// </summary>
		protected override IEnumerable<IFirmwareCommand> CreateStatusCommands()
		{
			List<IFirmwareCommand> commands = new List<IFirmwareCommand>();
			commands.AddRange(base.CreateStatusCommands());
			if (pHCalibrationResultProperty != null)
			{
				commands.Add(new FirmwareCommand(CommandsData[phCalibrationResultId].Getter(), delegate(byte[] x)
				{
					// A null response leaves the property at its previous value.
					if (x != null)
					{
						// The reply is decoded as a 16-bit value, the same width the emulator
						// stores for the result.
						short value = DriverHelper.ConvertValue<short, short>(x);
						pHCalibrationResultProperty.Update(value);
					}
				}));
			}
			return commands;
		}

		/// <summary>
		/// Holds simulated calibration values for each history slot and answers get, set and
		/// calibrate requests as firmware byte responses. Each slot's date is TestDate minus a
		/// distinct multiple of TestDateDifference. For example, electronic offset current is 2
		/// steps back, previous is 3 and factory is 4, so no two slots share a date.
		/// </summary>
		private class EdCalibrationEmulator
		{
			/// <summary>
			/// Never assigned, so it stays 0, which equals Pass; simulated result reads therefore
			/// always report Pass.
			/// </summary>
			private readonly short m_pHCalibrationResult;

			/// <summary>
			/// Scratch target shared by the four Set*Current handlers. The decoded value is passed
			/// on as the new current value instead of overwriting a stored slot directly.
			/// </summary>
			private FirmwareCalibrationData m_TempData;

			private readonly FirmwareCalibrationData m_pHElectronicOffsetCurrent = new FirmwareCalibrationData(0f, (uint)(CalibrationBase.TestDate - 2 * CalibrationBase.TestDateDifference));

			private FirmwareCalibrationData m_pHElectronicOffsetFactory = new FirmwareCalibrationData(0f, (uint)(CalibrationBase.TestDate - 4 * CalibrationBase.TestDateDifference));

			private FirmwareCalibrationData m_pHElectronicOffsetPrevious = new FirmwareCalibrationData(0f, (uint)(CalibrationBase.TestDate - 3 * CalibrationBase.TestDateDifference));

			private readonly FirmwareCalibrationData m_pHElectronicSlopeCurrent = new FirmwareCalibrationData(1f, (uint)(CalibrationBase.TestDate - 5 * CalibrationBase.TestDateDifference));

			private FirmwareCalibrationData m_pHElectronicSlopeFactory = new FirmwareCalibrationData(1f, (uint)(CalibrationBase.TestDate - 7 * CalibrationBase.TestDateDifference));

			private FirmwareCalibrationData m_pHElectronicSlopePrevious = new FirmwareCalibrationData(1f, (uint)(CalibrationBase.TestDate - 6 * CalibrationBase.TestDateDifference));

			private readonly FirmwareCalibrationData m_pHOffsetCurrent = new FirmwareCalibrationData(0f, (uint)(CalibrationBase.TestDate - 8 * CalibrationBase.TestDateDifference));

			private FirmwareCalibrationData m_pHOffsetPrevious = new FirmwareCalibrationData(0f, (uint)(CalibrationBase.TestDate - 9 * CalibrationBase.TestDateDifference));

			private readonly FirmwareCalibrationData m_pHSlopeCurrent = new FirmwareCalibrationData(1f, (uint)(CalibrationBase.TestDate - 10 * CalibrationBase.TestDateDifference));

			private FirmwareCalibrationData m_pHSlopePrevious = new FirmwareCalibrationData(1f, (uint)(CalibrationBase.TestDate - 11 * CalibrationBase.TestDateDifference));

			internal IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> CommandsData { get; set; }

			/// <summary>
			/// Simulates running a calibration: the new value is the current value plus 1 (0
			/// becomes 1 for offsets, 1 becomes 2 for slopes). The helper fills packets from the
			/// slot array, given in current, previous, factory order. The data argument is ignored.
			/// </summary>
			public byte[] pHElectronicOffset(byte[] data)
			{
				List<byte[]> packets = new List<byte[]>();
				CalibrationBase.GetOffsetSimulationData(packets, CommandsData, CalibrationId.pHElectronic, m_pHElectronicOffsetCurrent.Value + 1f, new FirmwareCalibrationData[] { m_pHElectronicOffsetCurrent, m_pHElectronicOffsetPrevious, m_pHElectronicOffsetFactory });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] pHElectronicSlope(byte[] data)
			{
				List<byte[]> packets = new List<byte[]>();
				CalibrationBase.GetSlopeSimulationData(packets, CommandsData, CalibrationId.pHElectronic, m_pHElectronicSlopeCurrent.Value + 1f, new FirmwareCalibrationData[] { m_pHElectronicSlopeCurrent, m_pHElectronicSlopePrevious, m_pHElectronicSlopeFactory });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] pHOffset(byte[] data)
			{
				List<byte[]> packets = new List<byte[]>();
				// pH calibration has no factory slot, so only current and previous are passed.
				CalibrationBase.GetOffsetSimulationData(packets, CommandsData, CalibrationId.pH, m_pHOffsetCurrent.Value + 1f, new FirmwareCalibrationData[] { m_pHOffsetCurrent, m_pHOffsetPrevious });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] pHSlope(byte[] data)
			{
				List<byte[]> packets = new List<byte[]>();
				CalibrationBase.GetSlopeSimulationData(packets, CommandsData, CalibrationId.pH, m_pHSlopeCurrent.Value + 1f, new FirmwareCalibrationData[] { m_pHSlopeCurrent, m_pHSlopePrevious });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] GetpHOffsetCurrent(byte[] data)
			{
				// Encodes the stored current pH offset as the get response for the request in
				// data.
				return CommunicationHelper.DefaultGetResponse(data, m_pHOffsetCurrent);
			}

			public byte[] SetpHOffsetCurrent(byte[] data)
			{
				// Decodes the written value into m_TempData, then builds the same packets a
				// calibration run would. The only difference is that the supplied value replaces
				// current plus 1.
				CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
				List<byte[]> packets = new List<byte[]>();
				CalibrationBase.GetOffsetSimulationData(packets, CommandsData, CalibrationId.pH, m_TempData.Value, new FirmwareCalibrationData[] { m_pHOffsetCurrent, m_pHOffsetPrevious });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] GetpHOffsetPrevious(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHOffsetPrevious);
			}

			public byte[] SetpHOffsetPrevious(byte[] data)
			{
				// Previous and factory setters write straight into their stored field through ref,
				// so later gets return the written value.
				return CommunicationHelper.DefaultSetResponse(data, ref m_pHOffsetPrevious);
			}

			public byte[] GetpHSlopeCurrent(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHSlopeCurrent);
			}

			/// <summary>
			/// Same pattern as SetpHOffsetCurrent, but through the slope simulation helper.
			/// </summary>
			public byte[] SetpHSlopeCurrent(byte[] data)
			{
				CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
				List<byte[]> packets = new List<byte[]>();
				CalibrationBase.GetSlopeSimulationData(packets, CommandsData, CalibrationId.pH, m_TempData.Value, new FirmwareCalibrationData[] { m_pHSlopeCurrent, m_pHSlopePrevious });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] GetpHSlopePrevious(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHSlopePrevious);
			}

			public byte[] SetpHSlopePrevious(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_pHSlopePrevious);
			}

			public byte[] GetpHElectronicOffsetCurrent(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHElectronicOffsetCurrent);
			}

			public byte[] SetpHElectronicOffsetCurrent(byte[] data)
			{
				// The electronic setters pass all three slots, including factory.
				CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
				List<byte[]> packets = new List<byte[]>();
				CalibrationBase.GetOffsetSimulationData(packets, CommandsData, CalibrationId.pHElectronic, m_TempData.Value, new FirmwareCalibrationData[] { m_pHElectronicOffsetCurrent, m_pHElectronicOffsetPrevious, m_pHElectronicOffsetFactory });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] GetpHElectronicOffsetPrevious(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHElectronicOffsetPrevious);
			}

			public byte[] SetpHElectronicOffsetPrevious(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_pHElectronicOffsetPrevious);
			}

			public byte[] GetpHElectronicOffsetFactory(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHElectronicOffsetFactory);
			}

			public byte[] SetpHElectronicOffsetFactory(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_pHElectronicOffsetFactory);
			}

			public byte[] GetpHElectronicSlopeCurrent(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHElectronicSlopeCurrent);
			}

			public byte[] SetpHElectronicSlopeCurrent(byte[] data)
			{
				CommunicationHelper.DefaultSetResponse(data, ref m_TempData);
				List<byte[]> packets = new List<byte[]>();
				CalibrationBase.GetSlopeSimulationData(packets, CommandsData, CalibrationId.pHElectronic, m_TempData.Value, new FirmwareCalibrationData[] { m_pHElectronicSlopeCurrent, m_pHElectronicSlopePrevious, m_pHElectronicSlopeFactory });
				return CommunicationHelper.PacketListToBytesArray(packets);
			}

			public byte[] GetpHElectronicSlopePrevious(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHElectronicSlopePrevious);
			}

			public byte[] SetpHElectronicSlopePrevious(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_pHElectronicSlopePrevious);
			}

			public byte[] GetpHElectronicSlopeFactory(byte[] data)
			{
				return CommunicationHelper.DefaultGetResponse(data, m_pHElectronicSlopeFactory);
			}

			public byte[] SetpHElectronicSlopeFactory(byte[] data)
			{
				return CommunicationHelper.DefaultSetResponse(data, ref m_pHElectronicSlopeFactory);
			}

			public byte[] GetpHCalibrationResult(byte[] data)
			{
				// Encodes the fixed result value (0) as the get response.
				return CommunicationHelper.DefaultGetResponse(data, m_pHCalibrationResult);
			}
		}

		/// <summary>
		/// Underlying values are 0, 1 and 2. These are the numbers compared in the failed flags and
		/// decoded from the firmware's 16-bit result.
		/// </summary>
		private enum pHCalibrationResult
		{
			Pass,
			OffsetFailed,
			SlopeFailed
		}
	}
}
