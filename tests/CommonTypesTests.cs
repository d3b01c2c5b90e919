/*
 * Checks that the detector data point types write and read the firmware's packed byte layout, and
 * that reading back gives the same values field by field.
 */
using System;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common;
using Xunit;

namespace Tests
{
    /// <summary>Firmware byte layouts that the detectors rest on.</summary>
    public class CommonTypesTests
    {
        [Fact]
        public void DetectorDataPointsRoundTripThroughTheirByteLayouts()
        {
            var ed = new[] { new EDData(1.5f, -2f, 1000f), new EDData(3f, 0.25f, 1f) };
            byte[] edBytes = EDData.ToBytes(ed);
            Assert.Equal(2 * EDData.Size, edBytes.Length);
            // The second constructor argument, -2, sits at byte 4, so each float field takes four
            // bytes in argument order.
            Assert.Equal(-2f, BitConverter.ToSingle(edBytes, 4));
            // A stray ninth byte after the two records is not enough for a third record, so
            // exactly two come back.
            EDData[] edBack = EDData.FromBytes(edBytes.Concat(new byte[] { 9 }).ToArray());
            Assert.Equal(new[] { 1.5f, 3f }, edBack.Select(d => d.AverageCurrent));
            Assert.Equal(new[] { 1000f, 1f }, edBack.Select(d => d.ConversionFactor));

            var qd = new[] { new CDQDData(7.5f, 0.5f) };
            CDQDData back = CDQDData.FromBytes(CDQDData.ToBytes(qd)).Single();
            Assert.Equal(CDQDData.Size, CDQDData.ToBytes(qd).Length);
            Assert.Equal(7.5f, back.TotalValue);
            Assert.Equal(0.5f, back.Offset);
        }
    }
}
