using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Xunit;

namespace Tests
{
    /// <summary>Firmware byte layouts and calibration ids that the detectors and calibrations rest on.</summary>
    public class CommonTypesTests
    {
        [Fact]
        public void DetectorDataPointsRoundTripThroughTheirByteLayouts()
        {
            var ed = new[] { new EDData(1.5f, -2f, 1000f), new EDData(3f, 0.25f, 1f) };
            byte[] edBytes = EDData.ToBytes(ed);
            Assert.Equal(2 * EDData.Size, edBytes.Length);
            Assert.Equal(-2f, BitConverter.ToSingle(edBytes, 4));
            EDData[] edBack = EDData.FromBytes(edBytes.Concat(new byte[] { 9 }).ToArray());
            Assert.Equal(new[] { 1.5f, 3f }, edBack.Select(d => d.AverageCurrent));
            Assert.Equal(new[] { 1000f, 1f }, edBack.Select(d => d.ConversionFactor));

            var qd = new[] { new CDQDData(7.5f, 0.5f) };
            CDQDData back = CDQDData.FromBytes(CDQDData.ToBytes(qd)).Single();
            Assert.Equal(CDQDData.Size, CDQDData.ToBytes(qd).Length);
            Assert.Equal(7.5f, back.TotalValue);
            Assert.Equal(0.5f, back.Offset);
        }

        [Fact]
        public void WaveformStepKeepsTimePotentialAndEachFlag()
        {
            var step = new WaveformStep(1200, -350, WaveformStep.Flags.Ramp);
            step.SetFlag(WaveformStep.Flags.Integration, true);
            step.SetFlag(WaveformStep.Flags.Ramp, false);

            byte[] bytes = WaveformStep.ToBytes(step);
            WaveformStep back = WaveformStep.FromBytes(bytes);

            Assert.Equal(WaveformStep.Size, bytes.Length);
            Assert.Equal(1200, back.Time);
            Assert.Equal(-350, back.Potential);
            Assert.True(back.GetFlag(WaveformStep.Flags.Integration));
            Assert.False(back.GetFlag(WaveformStep.Flags.Ramp));
            Assert.False(back.GetFlag(WaveformStep.Flags.LastStep));
        }

        [Fact]
        public void CalibrationIdsAreDistinctAndHistoriesFollowEachOther()
        {
            var ids = new List<CalibrationId>();
            foreach (CalibrationId id in Enum.GetValues(typeof(CalibrationId)))
            {
                ids.Add(id.GetOffsetCommandId());
                ids.Add(id.GetSlopeCommandId());
                ids.Add(id.GetResultId());
                foreach (CalibrationHistory history in Enum.GetValues(typeof(CalibrationHistory)))
                {
                    ids.Add(id.GetOffsetHistoryId(history));
                    ids.Add(id.GetSlopeHistoryId(history));
                    // CalibrationBase walks a value's history as start + index.
                    Assert.Equal((int)id.GetOffsetHistoryId(CalibrationHistory.Current) + (int)history, (int)id.GetOffsetHistoryId(history));
                }
            }
            Assert.Equal(ids.Count, ids.Distinct().Count());
            Assert.DoesNotContain(ids, id => Enum.IsDefined(typeof(CalibrationId), id));
        }
    }
}
