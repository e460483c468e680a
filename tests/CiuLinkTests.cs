using System;
using Keysight.HiSlip.Client.Instruments;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver.Proxy;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.Uxm.Platform.Boards;
using Keysight.Uxm.Platform.Instruments.HiSlipInstrument;
using Xunit;

namespace Keysight.InstrumentServices.HeadDriver.Tests
{
    public class CiuLinkTests
    {
        [Fact]
        public void HeadOpensOverRawVisaAndItsLatchesReachTheHeadMemory()
        {
            var rig = new Rig(new[] { Rig.OtherHeader }, offersRrhChannels: false);
            var head = rig.Heads[0];
            // The CIU answers a ready modem's wait with status 1.
            CiuProxy.GetInstance(head.Driver.HeadConfig, 0, null).Open((uint)DeviceType.REMOTEHEAD, 0).Init();

            head.Open();
            rig.BuildPlatform();
            // Bytes that end a line or split arguments, inside the binary block.
            head.WriteLatch(rig.Rf(0), "RH TEST_LATCH_0", 0x0A2C0A2C0A2C0A2C);
            head.ReadLatch(rig.Rf(0), "RH TEST_LATCH_0", out ulong value);

            Assert.True(head.IsConnected);
            // Both the driver's read-back and the head memory must hold all eight bytes,
            // alternating 0x0A and 0x2C.
            Assert.Equal(0x0A2C0A2C0A2C0A2CUL, value);
            Assert.Equal(0x0A2C0A2C0A2C0A2CUL, rig.Memory(0).ReadLatch("RH TEST_LATCH_0"));
        }

        [Fact]
        public void NonZeroChannelCardOpenReplyFailsTheAttempt()
        {
            var rig = new Rig(new[] { Rig.OtherHeader }, offersRrhChannels: false);
            // The configuration names channel card 2, and the expected message carries the reply
            // code 1 and that card number in an ApplicationException.
            var proxy = CiuProxy.GetInstance(Rig.Configuration(rig.Ciu.Address, new CiuChannel(2, 1), 0), 0, null);

            var error = Assert.Throws<ApplicationException>(() => proxy.Open((uint)DeviceType.REMOTEHEAD, 0));

            Assert.Equal("Error 1 opening connection with CIU channel card 2.", error.Message);
        }

        [Fact]
        public void ChannelCardCarriesMemoryAndModemTraffic()
        {
            var rig = new Rig(new[] { Rig.OtherHeader });
            using var card = ChannelCard(rig);

            card.Open(1);
            // Both arguments are #H hex literals, so address 0x1000C of card 1's memory receives
            // 0xF, as checked below.
            card.ChCardMemWrite("#H1000C", "#H0000000F");
            // The payload ends in a newline byte that must reach head memory at 0x40 unchanged;
            // ReadModem then gives the three bytes as the hex text DEAD0A.
            Assert.True(card.WriteModem(1, 0x40, new byte[] { 0xDE, 0xAD, 0x0A }));

            Assert.Equal(0xFU, rig.Ciu.CardMemory(1)[0x1000C]);
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0x0A }, rig.Memory(0).Read(0x40, 3));
            Assert.Equal("DEAD0A", card.ReadModem(1, 0x40, 3));
            Assert.True(card.WaitModem(1, true, 500));
        }

        [Fact]
        public void ChannelCardErrorRepliesThrowOrFail()
        {
            var rig = new Rig(new[] { Rig.OtherHeader });
            using var card = ChannelCard(rig);

            // Card 2 is refused while card 1 opens; after that, a malformed hex address and modem
            // 9 also throw.
            Assert.Throws<ArgumentException>(() => card.Open(2));
            card.Open(1);
            Assert.Throws<ArgumentException>(() => card.ChCardMemWrite("#HXYZ", "#H1"));
            Assert.Throws<ArgumentException>(() => card.WaitModem(9, true, 500));
            // With the head memory unplugged, a modem read throws, but a modem write or wait
            // reports false instead.
            rig.Memory(0).Unplugged = true;
            Assert.Throws<ArgumentException>(() => card.ReadModem(1, 0x40, 3));
            Assert.False(card.WriteModem(1, 0x40, new byte[] { 1 }));
            Assert.False(card.WaitModem(1, true, 500));
        }

        private static InstrumentCiuChCard ChannelCard(Rig rig)
        {
            // Every query and reply of this card is also written to the "CclSyncInstrument" trace.
            var card = new InstrumentCiuChCard(new InstrumentLogger(new CclSyncInstrument(rig.Ciu.Address, "hislipCHCARD"), "CclSyncInstrument"));
            card.Connect();
            return card;
        }
    }
}
