/*
 * Builds the calibration symbols for one detector board and answers their requests from a nested
 * emulator. The constructor stores the board number and then calls CreateSymbols. If CommandsData
 * holds the fine offset command, CreateCellOffsetSlope creates one SlopeOffset command and one
 * CalibrationSymbols entry in CalibrationsDictionary. Board 1 gets fine and coarse groups, with
 * DAC groups only when an extra DAC id is present; board 2 gets four range groups plus DAC groups.
 * Each group wires Current, Previous and Factory slots to getter and setter methods of
 * QDCalibrationEmulator, which answers byte requests from its own stored values.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.Symbols;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Derives from CalibrationBase and supplies the board-specific layout; symbols are created
    /// inside the constructor, not on demand.
    /// </summary>
    public class QDCalibration : CalibrationBase
    {
        /// <summary>
        /// Board number chosen by the caller; only 1 and 2 produce a calibration entry, and any
        /// other value makes CreateCellOffsetSlope add nothing.
        /// </summary>
        int Board;

        /// <summary>
        /// The three-second s_LockDuration and the command table go to the base;
        /// CreateCellOffsetSlope later probes CommandsData for the fine offset command, so symbols
        /// appear only when that id is present there.
        /// </summary>
        public QDCalibration(IDDK ddk, ICommunicationProvider communicationProvider, IDevice owner, IDictionary<CalibrationId, FirmwareByteCommandData<FirmwareCalibrationData>> commandsData, int board)
            : base(ddk, communicationProvider, owner, commandsData, s_LockDuration)
        {
            // Board must be assigned before CreateSymbols runs, because CreateCellOffsetSlope
            // branches on it; with the default 0 neither branch would match.
            Board = board;
            CreateSymbols();
        }

        /// <summary>
        /// Creates the calibration entries first and then traces each resulting key; the trace step
        /// only reports and changes no state.
        /// </summary>
        protected void CreateSymbols()
        {
            CreateCellOffsetSlope();
            // Enumerates every key now in CalibrationsDictionary, including any not added here; on
            // board 2 with the fine command present, the Range1 current offset history id is among
            // them.
            foreach (var item in CalibrationsDictionary)
            {
                // The int cast prints the numeric enum value rather than its name; Trace.WriteLine
                // calls are compiled in only when the TRACE symbol is defined.
                Trace.WriteLine(string.Format("QD CalibrationId: {0}", ((int)item.Key)));
            }
        }

        /// <summary>
        /// Registers at most one CalibrationSymbols entry. It returns without changes when
        /// CommandsData lacks the fine offset command id; otherwise it creates the shared
        /// SlopeOffset command and the value types, then picks the list of property groups by
        /// Board.
        /// </summary>
        private void CreateCellOffsetSlope()
        {
            // Command id the SlopeOffset command is bound to; its presence in CommandsData gates
            // everything else in this method.
            var calCommandId = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.Fine);
            // Id one above the DAC offset command id; on board 1 its presence in CommandsData
            // decides whether the DAC offset and slope groups are added, while board 2 never
            // checks it.
            var dacOffsetHistoryId = CalibrationIdHelper.GetOffsetCommandId(CalibrationId.DAC) + 1;
            if (CommandsData.ContainsKey(calCommandId))
            {
                // One command object is shared by whichever entry is created; it takes no
                // parameters, and m_Emulator.SlopeOffset answers it with the default command
                // response.
                var slopeOffset = CreateCommand(s_SlopeOffset,
                    WellnessHelpId.CellSlopeOffset, calCommandId, AuditLevel.ManufacturingEdit,
                    i => m_Emulator.SlopeOffset(i), Array.Empty<CalibrationCommandParameterInfo>());

                // Offsets range over plus or minus 16777216 (2^24) with 6 digits; every offset
                // group, the DAC one included, uses this single type instance.
                ITypeDouble offsetType = DDK.CreateDouble(s_OffsetMin, s_OffsetMax, s_OffsetDigits);
                ITypeDouble slopeType = DDK.CreateDouble(s_SlopeMin, s_SlopeMax, s_SlopeDigits);
                // DAC slope gets its own 0.5 to 2.0 range but shares the 10 digits of the ordinary
                // slopes, whose range is 0 to 1.
                ITypeDouble dacSlopeType = DDK.CreateDouble(s_DacSlopeMin, s_DacSlopeMax, s_SlopeDigits);


                // Only boards 1 and 2 are handled; for any other value the command and types
                // created above are not stored by this method.
                if (Board == 1)
                {
                    // Board 1 keys its entry by the Fine current offset history id in both
                    // branches, so the DAC check changes only the list of groups, not the key.
                    var offsetCalibrationHistoryId = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Fine, CalibrationHistory.Current);
                    if (CommandsData.ContainsKey(dacOffsetHistoryId))
                    {
                        // Six groups in fixed order: fine offset, fine slope, coarse offset,
                        // coarse slope, DAC offset, DAC slope. The DAC groups reuse offsetType for
                        // the offset and take dacSlopeType for the slope.
                        CalibrationsDictionary[offsetCalibrationHistoryId] = new CalibrationSymbols(slopeOffset, new List<CalibrationProperties[]> {
                            CreateFineOffsetProperties(offsetType),
                            CreateFineSlopeProperties(slopeType),
                            CreateCoarseOffsetProperties(offsetType),
                            CreateCoarseSlopeProperties(slopeType),
                            CreateDacOffsetProperties(offsetType),
                            CreateDacSlopeProperties(dacSlopeType)
                        });
                    }
                    else
                    {
                        // Without the DAC id the same key gets only the first four groups, in the
                        // same order as the six-group list.
                        CalibrationsDictionary[offsetCalibrationHistoryId] = new CalibrationSymbols(slopeOffset, new List<CalibrationProperties[]> {
                        CreateFineOffsetProperties(offsetType),
                        CreateFineSlopeProperties(slopeType),
                        CreateCoarseOffsetProperties(offsetType),
                        CreateCoarseSlopeProperties(slopeType),
                    });
                    }

                }
                else if (Board == 2)
                {
                    // Board 2 keys its entry by the Range1 current offset history id and does not
                    // look for the DAC id.
                    var offsetCalibrationHistoryId = CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Range1, CalibrationHistory.Current);
                    // Ten groups: offset then slope for ranges 1 to 4, followed by DAC offset and
                    // DAC slope, which are always included here, unlike on board 1.
                    CalibrationsDictionary[offsetCalibrationHistoryId] = new CalibrationSymbols(slopeOffset, new List<CalibrationProperties[]> {
                        CreateR1OffsetProperties(offsetType),
                        CreateR1SlopeProperties(slopeType),
                        CreateR2OffsetProperties(offsetType),
                        CreateR2SlopeProperties(slopeType),
                        CreateR3OffsetProperties(offsetType),
                        CreateR3SlopeProperties(slopeType),
                        CreateR4OffsetProperties(offsetType),
                        CreateR4SlopeProperties(slopeType),
                        CreateDacOffsetProperties(offsetType),
                        CreateDacSlopeProperties(dacSlopeType)
                    });
                }
            }
        }

        /// <summary>
        /// Fine offset group, named from CalibrationId.Fine plus OffsetSuffix and tied to the Fine
        /// current offset history id, with s_OffsetDefault as default. The three parameter sets run
        /// Current, Previous, Factory, each pairing an emulator getter and setter with help ids for
        /// the value and its date.
        /// </summary>
        private CalibrationProperties[] CreateFineOffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Fine + OffsetSuffix, typeDouble,
            CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Fine, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_OffsetDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent,
                    WellnessHelpId.FineOffsetCurrentVal, WellnessHelpId.FineOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious,
                    WellnessHelpId.FineOffsetPreviousVal, WellnessHelpId.FineOffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory,
                    WellnessHelpId.FineOffsetFactoryVal, WellnessHelpId.FineOffsetFactoryDate),
            });
        }

        /// <summary>
        /// Same shape as the fine offset group but uses the slope suffix, the slope history id,
        /// s_SlopeDefault and the emulator's fine slope slots.
        /// </summary>
        private CalibrationProperties[] CreateFineSlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Fine + SlopeSuffix, typeDouble,
            CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Fine, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_SlopeDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent,
                    WellnessHelpId.FineSlopeCurrentVal, WellnessHelpId.FineSlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious,
                    WellnessHelpId.FineSlopePreviousVal, WellnessHelpId.FineSlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory,
                    WellnessHelpId.FineSlopeFactoryVal, WellnessHelpId.FineSlopeFactoryDate),
             });
        }

        /// <summary>
        /// Coarse offset group, mapped to the emulator's coarse offset slots in Current, Previous,
        /// Factory order; only board 1 uses it.
        /// </summary>
        private CalibrationProperties[] CreateCoarseOffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Coarse + OffsetSuffix, typeDouble,
            CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Coarse, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_OffsetDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetCurrent, m_Emulator.SetCoarseOffsetCurrent,
                    WellnessHelpId.CoarseOffsetCurrentVal, WellnessHelpId.CoarseOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetPrevious, m_Emulator.SetCoarseOffsetPrevious,
                    WellnessHelpId.CoarseOffsetPreviousVal, WellnessHelpId.CoarseOffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetCoarseOffsetFactory, m_Emulator.SetCoarseOffsetFactory,
                    WellnessHelpId.CoarseOffsetFactoryVal, WellnessHelpId.CoarseOffsetFactoryDate),
            });
        }

        /// <summary>
        /// Coarse slope group, mapped to the emulator's coarse slope slots; like the coarse offset,
        /// only board 1 includes it.
        /// </summary>
        private CalibrationProperties[] CreateCoarseSlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Coarse + SlopeSuffix, typeDouble,
            CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Coarse, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_SlopeDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeCurrent, m_Emulator.SetCoarseSlopeCurrent,
                    WellnessHelpId.CoarseSlopeCurrentVal, WellnessHelpId.CoarseSlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopePrevious, m_Emulator.SetCoarseSlopePrevious,
                    WellnessHelpId.CoarseSlopePreviousVal, WellnessHelpId.CoarseSlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetCoarseSlopeFactory, m_Emulator.SetCoarseSlopeFactory,
                    WellnessHelpId.CoarseSlopeFactoryVal, WellnessHelpId.CoarseSlopeFactoryDate),
             });
        }

        /// <summary>
        /// Range 1 offset group. Its name, history id and help ids are range-specific, but the
        /// getters and setters are the emulator's fine offset ones, so in emulation ranges 1 to 4
        /// read and write the same three stored offset values.
        /// </summary>
        private CalibrationProperties[] CreateR1OffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range1 + OffsetSuffix, typeDouble,
            CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Range1, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_OffsetDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent,
                    WellnessHelpId.R1OffsetCurrentVal, WellnessHelpId.R1OffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious,
                    WellnessHelpId.R1OffsetPreviousVal, WellnessHelpId.R1OffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory,
                    WellnessHelpId.R1OffsetFactoryVal, WellnessHelpId.R1OffsetFactoryDate),
            });
        }

        /// <summary>
        /// Range 1 slope group; it reads and writes the emulator's fine slope slots, which ranges 2
        /// to 4 share.
        /// </summary>
        private CalibrationProperties[] CreateR1SlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range1 + SlopeSuffix, typeDouble,
            CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Range1, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_SlopeDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent,
                    WellnessHelpId.R1SlopeCurrentVal, WellnessHelpId.R1SlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious,
                    WellnessHelpId.R1SlopePreviousVal, WellnessHelpId.R1SlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory,
                    WellnessHelpId.R1SlopeFactoryVal, WellnessHelpId.R1SlopeFactoryDate),
             });
        }

        /// <summary>
        /// Range 2 offset group; it differs from range 1 only in its id and help ids and uses the
        /// same fine offset emulator slots.
        /// </summary>
        private CalibrationProperties[] CreateR2OffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range2 + OffsetSuffix, typeDouble,
            CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Range2, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_OffsetDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent,
                    WellnessHelpId.R2OffsetCurrentVal, WellnessHelpId.R2OffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious,
                    WellnessHelpId.R2OffsetPreviousVal, WellnessHelpId.R2OffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory,
                    WellnessHelpId.R2OffsetFactoryVal, WellnessHelpId.R2OffsetFactoryDate),
            });
        }

        /// <summary>
        /// Range 2 slope group, backed by the fine slope emulator slots.
        /// </summary>
        private CalibrationProperties[] CreateR2SlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range2 + SlopeSuffix, typeDouble,
            CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Range2, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_SlopeDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent,
                    WellnessHelpId.R2SlopeCurrentVal, WellnessHelpId.R2SlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious,
                    WellnessHelpId.R2SlopePreviousVal, WellnessHelpId.R2SlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory,
                    WellnessHelpId.R2SlopeFactoryVal, WellnessHelpId.R2SlopeFactoryDate),
             });
        }

        /// <summary>
        /// Range 3 offset group, backed by the fine offset emulator slots; a Set through any range
        /// changes what every range reads back in emulation.
        /// </summary>
        private CalibrationProperties[] CreateR3OffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range3 + OffsetSuffix, typeDouble,
            CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Range3, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_OffsetDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent,
                    WellnessHelpId.R3OffsetCurrentVal, WellnessHelpId.R3OffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious,
                    WellnessHelpId.R3OffsetPreviousVal, WellnessHelpId.R3OffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory,
                    WellnessHelpId.R3OffsetFactoryVal, WellnessHelpId.R3OffsetFactoryDate),
            });
        }

        /// <summary>
        /// Range 3 slope group, backed by the fine slope emulator slots.
        /// </summary>
        private CalibrationProperties[] CreateR3SlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range3 + SlopeSuffix, typeDouble,
            CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Range3, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_SlopeDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent,
                    WellnessHelpId.R3SlopeCurrentVal, WellnessHelpId.R3SlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious,
                    WellnessHelpId.R3SlopePreviousVal, WellnessHelpId.R3SlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory,
                    WellnessHelpId.R3SlopeFactoryVal, WellnessHelpId.R3SlopeFactoryDate),
             });
        }

        /// <summary>
        /// Range 4 offset group, backed by the fine offset emulator slots.
        /// </summary>
        private CalibrationProperties[] CreateR4OffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range4 + OffsetSuffix, typeDouble,
            CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.Range4, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_OffsetDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetCurrent, m_Emulator.SetFineOffsetCurrent,
                    WellnessHelpId.R4OffsetCurrentVal, WellnessHelpId.R4OffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetFineOffsetPrevious, m_Emulator.SetFineOffsetPrevious,
                    WellnessHelpId.R4OffsetPreviousVal, WellnessHelpId.R4OffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineOffsetFactory, m_Emulator.SetFineOffsetFactory,
                    WellnessHelpId.R4OffsetFactoryVal, WellnessHelpId.R4OffsetFactoryDate),
             });
        }

        /// <summary>
        /// Range 4 slope group, backed by the fine slope emulator slots.
        /// </summary>
        private CalibrationProperties[] CreateR4SlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.Range4 + SlopeSuffix, typeDouble,
            CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.Range4, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_SlopeDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeCurrent, m_Emulator.SetFineSlopeCurrent,
                    WellnessHelpId.R4SlopeCurrentVal, WellnessHelpId.R4SlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopePrevious, m_Emulator.SetFineSlopePrevious,
                    WellnessHelpId.R4SlopePreviousVal, WellnessHelpId.R4SlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetFineSlopeFactory, m_Emulator.SetFineSlopeFactory,
                    WellnessHelpId.R4SlopeFactoryVal, WellnessHelpId.R4SlopeFactoryDate),
             });
        }


        /// <summary>
        /// DAC offset group with its own DAC offset emulator slots; board 2 always includes it,
        /// board 1 only when the DAC id check passes.
        /// </summary>
        private CalibrationProperties[] CreateDacOffsetProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.DAC + OffsetSuffix, typeDouble,
            CalibrationIdHelper.GetOffsetHistoryId(CalibrationId.DAC, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_OffsetDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetDACOffsetCurrent, m_Emulator.SetDACOffsetCurrent,
                    WellnessHelpId.DacOffsetCurrentVal, WellnessHelpId.DacOffsetCurrentDate),
                    new CalibrationPropertiesParams(m_Emulator.GetDACOffsetPrevious, m_Emulator.SetDACOffsetPrevious,
                    WellnessHelpId.DacOffsetPreviousVal, WellnessHelpId.DacOffsetPreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetDACOffsetFactory, m_Emulator.SetDACOffsetFactory,
                    WellnessHelpId.DacOffsetFactoryVal, WellnessHelpId.DacOffsetFactoryDate),
            });
        }

        /// <summary>
        /// DAC slope group with its own DAC slope emulator slots, whose stored values start at 1;
        /// the caller passes dacSlopeType, and the default argument is s_SlopeDefault as for the
        /// other slopes.
        /// </summary>
        private CalibrationProperties[] CreateDacSlopeProperties(ITypeDouble typeDouble)
        {
            return CreateProperties(CalibrationId.DAC + SlopeSuffix, typeDouble,
            CalibrationIdHelper.GetSlopeHistoryId(CalibrationId.DAC, CalibrationHistory.Current), AuditLevel.ManufacturingEdit,
            false, s_SlopeDefault, new[]
            {
                new CalibrationPropertiesParams(m_Emulator.GetDACSlopeCurrent, m_Emulator.SetDACSlopeCurrent,
                    WellnessHelpId.DacSlopeCurrentVal, WellnessHelpId.DacSlopeCurrentDate),
                new CalibrationPropertiesParams(m_Emulator.GetDACSlopePrevious, m_Emulator.SetDACSlopePrevious,
                    WellnessHelpId.DacSlopePreviousVal, WellnessHelpId.DacSlopePreviousDate),
                new CalibrationPropertiesParams(m_Emulator.GetDACSlopeFactory, m_Emulator.SetDACSlopeFactory,
                    WellnessHelpId.DacSlopeFactoryVal, WellnessHelpId.DacSlopeFactoryDate),
             });
        }
        /// <summary>
        /// Answers calibration requests locally: each public method takes the request bytes and
        /// returns response bytes built by CommunicationHelper. It holds eighteen
        /// FirmwareCalibrationData values, one per Current, Previous and Factory slot of coarse
        /// offset, coarse slope, fine offset, fine slope, DAC offset and DAC slope.
        /// </summary>
        class QDCalibrationEmulator
        {
            /// <summary>
            /// Answers the SlopeOffset command with the default command response and reads or
            /// writes none of the stored values.
            /// </summary>
            public byte[] SlopeOffset(byte[] data)
            {
                return CommunicationHelper.DefaultCommandResponse(data);
            }

            /// <summary>
            /// Getters hand the stored value to DefaultGetResponse; the fine offset slots also
            /// serve the range 1 to 4 offset groups.
            /// </summary>
            public byte[] GetFineOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetCurrent);
            }

            /// <summary>
            /// Setters pass the field by ref, so DefaultSetResponse can replace the stored value
            /// that the matching getter returns afterwards.
            /// </summary>
            public byte[] SetFineOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetCurrent);
            }

            public byte[] GetFineOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetPrevious);
            }

            public byte[] SetFineOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetPrevious);
            }

            public byte[] GetFineOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineOffsetFactory);
            }

            public byte[] SetFineOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineOffsetFactory);
            }

            /// <summary>
            /// Fine slope slots, shared by the fine slope group on board 1 and the range 1 to 4
            /// slope groups on board 2.
            /// </summary>
            public byte[] GetFineSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopeCurrent);
            }

            public byte[] SetFineSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopeCurrent);
            }

            public byte[] GetFineSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopePrevious);
            }

            public byte[] SetFineSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopePrevious);
            }

            public byte[] GetFineSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_FineSlopeFactory);
            }

            public byte[] SetFineSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_FineSlopeFactory);
            }

            /// <summary>
            /// Coarse offset slots, reached only through board 1's coarse offset group.
            /// </summary>
            public byte[] GetCoarseOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetCurrent);
            }

            public byte[] SetCoarseOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetCurrent);
            }

            public byte[] GetCoarseOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetPrevious);
            }

            public byte[] SetCoarseOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetPrevious);
            }

            public byte[] GetCoarseOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseOffsetFactory);
            }

            public byte[] SetCoarseOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseOffsetFactory);
            }

            /// <summary>
            /// Coarse slope slots, reached only through board 1's coarse slope group.
            /// </summary>
            public byte[] GetCoarseSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeCurrent);
            }

            public byte[] SetCoarseSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopeCurrent);
            }

            public byte[] GetCoarseSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopePrevious);
            }

            public byte[] SetCoarseSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopePrevious);
            }

            public byte[] GetCoarseSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_CoarseSlopeFactory);
            }

            public byte[] SetCoarseSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_CoarseSlopeFactory);
            }

            /// <summary>
            /// DAC offset slots, used by the DAC offset group on either board.
            /// </summary>
            public byte[] GetDACOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_DACOffsetCurrent);
            }

            public byte[] SetDACOffsetCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_DACOffsetCurrent);
            }

            public byte[] GetDACOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_DACOffsetPrevious);
            }

            public byte[] SetDACOffsetPrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_DACOffsetPrevious);
            }

            public byte[] GetDACOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_DACOffsetFactory);
            }

            public byte[] SetDACOffsetFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_DACOffsetFactory);
            }

            /// <summary>
            /// DAC slope slots, used by the DAC slope group on either board.
            /// </summary>
            public byte[] GetDACSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_DACSlopeCurrent);
            }

            public byte[] SetDACSlopeCurrent(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_DACSlopeCurrent);
            }

            public byte[] GetDACSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_DACSlopePrevious);
            }

            public byte[] SetDACSlopePrevious(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_DACSlopePrevious);
            }

            public byte[] GetDACSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultGetResponse(data, m_DACSlopeFactory);
            }

            public byte[] SetDACSlopeFactory(byte[] data)
            {
                return CommunicationHelper.DefaultSetResponse(data, ref m_DACSlopeFactory);
            }

            /// <summary>
            /// Each slot starts at value 0 with a date of TestDate minus a multiple of
            /// TestDateDifference; unchecked lets a negative result wrap into the uint instead of
            /// throwing in a checked build. For coarse offset the multipliers are 5, 6 and 7 for
            /// Current, Previous and Factory.
            /// </summary>
            FirmwareCalibrationData m_CoarseOffsetCurrent = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 5 * TestDateDifference)));
            FirmwareCalibrationData m_CoarseOffsetFactory = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 7 * TestDateDifference)));
            FirmwareCalibrationData m_CoarseOffsetPrevious = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 6 * TestDateDifference)));
            /// <summary>
            /// Coarse slope uses multipliers 8, 9 and 10 for Current, Previous and Factory.
            /// </summary>
            FirmwareCalibrationData m_CoarseSlopeCurrent = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 8 * TestDateDifference)));
            FirmwareCalibrationData m_CoarseSlopeFactory = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 10 * TestDateDifference)));
            FirmwareCalibrationData m_CoarseSlopePrevious = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 9 * TestDateDifference)));
            /// <summary>
            /// Fine offset uses multipliers 11, 12 and 13 for Current, Previous and Factory.
            /// </summary>
            FirmwareCalibrationData m_FineOffsetCurrent = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 11 * TestDateDifference)));
            FirmwareCalibrationData m_FineOffsetFactory = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 13 * TestDateDifference)));
            FirmwareCalibrationData m_FineOffsetPrevious = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 12 * TestDateDifference)));
            /// <summary>
            /// Fine slope uses multipliers 14, 15 and 16 for Current, Previous and Factory.
            /// </summary>
            FirmwareCalibrationData m_FineSlopeCurrent = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 14 * TestDateDifference)));
            FirmwareCalibrationData m_FineSlopeFactory = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 16 * TestDateDifference)));
            FirmwareCalibrationData m_FineSlopePrevious = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 15 * TestDateDifference)));
            /// <summary>
            /// All three DAC offset slots share multiplier 5 and value 0, so Current, Previous and
            /// Factory start identical.
            /// </summary>
            FirmwareCalibrationData m_DACOffsetCurrent = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 5 * TestDateDifference)));
            FirmwareCalibrationData m_DACOffsetPrevious = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 5 * TestDateDifference)));
            FirmwareCalibrationData m_DACOffsetFactory = new FirmwareCalibrationData(0f, unchecked((uint)(TestDate - 5 * TestDateDifference)));
            /// <summary>
            /// DAC slope slots start at 1 rather than 0, inside the 0.5 to 2.0 DAC slope range,
            /// again all with multiplier 5.
            /// </summary>
            FirmwareCalibrationData m_DACSlopeCurrent = new FirmwareCalibrationData(1f, unchecked((uint)(TestDate - 5 * TestDateDifference)));
            FirmwareCalibrationData m_DACSlopePrevious = new FirmwareCalibrationData(1f, unchecked((uint)(TestDate - 5 * TestDateDifference)));
            FirmwareCalibrationData m_DACSlopeFactory = new FirmwareCalibrationData(1f, unchecked((uint)(TestDate - 5 * TestDateDifference)));
        }

        /// <summary>
        /// One emulator per instance; as a field initializer it is assigned before the base
        /// constructor runs, so it exists when CreateSymbols builds delegates over its methods.
        /// </summary>
        QDCalibrationEmulator m_Emulator = new QDCalibrationEmulator();
        /// <summary>
        /// Three seconds, passed to the base constructor as its lock duration.
        /// </summary>
        static readonly TimeSpan s_LockDuration = new TimeSpan(0, 0, 3);

        /// <summary>
        /// Name given to the shared command in CreateCommand.
        /// </summary>
        static readonly string s_SlopeOffset = "SlopeOffset";
        /// <summary>
        /// Offset range is symmetric around zero, from minus to plus 16777216.
        /// </summary>
        static readonly double s_OffsetMin = -16777216.0;
        static readonly double s_OffsetMax = 16777216.0;
        /// <summary>
        /// Offset default equals s_OffsetMax, the upper end of the offset range.
        /// </summary>
        static readonly double s_OffsetDefault = 16777216.0;
        static readonly int s_OffsetDigits = 6;
        /// <summary>
        /// Ordinary slopes are limited to 0 through 1; the DAC slope uses s_DacSlopeMin and
        /// s_DacSlopeMax instead.
        /// </summary>
        static readonly double s_SlopeMin = 0.0;
        static readonly double s_SlopeMax = 1.0;
        static readonly double s_DacSlopeMin = 0.5;
        static readonly double s_DacSlopeMax = 2.0;
        /// <summary>
        /// Default passed for every slope group, the DAC slope group included.
        /// </summary>
        static readonly double s_SlopeDefault = 0.0;
        /// <summary>
        /// Digit count shared by slopeType and dacSlopeType; offsets use s_OffsetDigits instead.
        /// </summary>
        static readonly int s_SlopeDigits = 10;
    }
}
