/*
 * Checks that FirmwareCommandInfo.CreatePair gives one firmware id a get and a set entry, with the
 * command type folded into each unique id.
 */
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Xunit;

namespace Tests
{
    /// <summary>Rules of the V2 command ids that every V2 device rests on.</summary>
    public class V2CommunicationTests
    {
        [Fact]
        public void CommandPairHasOneIdButDistinctUniqueIdsPerPacketType()
        {
            var pair = FirmwareCommandInfo.CreatePair(104, "Mode").ToList();
            IFirmwareCommandInfo getter = pair.Getter();
            IFirmwareCommandInfo setter = pair.Setter();

            Assert.Equal(CommandType.Get, getter.CommandType);
            Assert.Equal(CommandType.Set, setter.CommandType);
            // The unique id is the type's number times 100000 plus the firmware id, so the get and
            // set of 104 differ.
            Assert.Equal((uint)CommandType.Get * 100000 + 104, getter.UniqueCommandId);
            Assert.NotEqual(getter.UniqueCommandId, setter.UniqueCommandId);
            // IndexOfPair gives the setter's position within the pair list.
            Assert.Equal(pair.IndexOf(setter), ((FirmwareCommandInfo)setter).IndexOfPair(CommandType.Set));
        }
    }
}
