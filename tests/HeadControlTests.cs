using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Keysight.InstrumentServices.Abstractions;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver.Control;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.UXM.Libraries.RhHardwareControl;
using Keysight.UXM.Platform.CIU;
using Xunit;

namespace Keysight.InstrumentServices.HeadDriver.Tests
{
    /// <summary>
    /// Head control jobs through HeadComponent and HeadContainer on the opened heads: head 0 is an
    /// M1740A, head 1 is not. Each value is read back from, or checked in, the head memory.
    /// </summary>
    [Collection("Opened heads")]
    public class HeadControlTests
    {
        private readonly Rig rig;

        private readonly HeadComponent m1740a;

        private readonly HeadComponent other;

        private readonly Connector rf0;

        private readonly Connector rf1;

        /// <summary>
        /// This is head 0's memory; head 1's memory is fetched with rig.Memory(1) where a test
        /// needs it.
        /// </summary>
        private readonly HeadMemory memory;

        public HeadControlTests(OpenedHeads heads)
        {
            rig = heads.Rig;
            rig.BuildPlatform();
            m1740a = rig.Heads[0];
            other = rig.Heads[1];
            rf0 = rig.Rf(0);
            rf1 = rig.Rf(1);
            memory = rig.Memory(0);
        }

        /// <summary>
        /// NegTrigger reads back as Trigger, so the read-back does not tell the two apart.
        /// </summary>
        [Theory]
        [InlineData(HeadMode.Tx, HeadMode.Tx)]
        [InlineData(HeadMode.Rx, HeadMode.Rx)]
        [InlineData(HeadMode.Trigger, HeadMode.Trigger)]
        [InlineData(HeadMode.NegTrigger, HeadMode.Trigger)]
        public void ModeReadsBackFromTheHead(HeadMode mode, HeadMode readBack)
        {
            other.SetMode(rf1, mode);

            Assert.Equal(readBack, other.GetMode(rf1));
        }

        [Fact]
        public void M1740AModeSetsTheFiltersAndTriggerSource()
        {
            // These latches are zeroed first, so the asserts see what SetMode wrote and not values
            // left by earlier tests on the shared memory.
            foreach (var latch in new[] { "RH IF_PORT_RX", "RH LO_PORT_TX", "RH TRIG_SOURCE", "RH TX_PORT" })
            {
                memory.WriteLatch(latch, 0);
            }

            m1740a.SetMode(rf0, HeadMode.Diagnostics);

            Assert.Equal((ulong)RhIfPortConfig.Filter_504_2800, memory.ReadLatch("RH IF_PORT_RX"));
            Assert.Equal((ulong)RhLoPortConfig.Filter_23000_600_15000, memory.ReadLatch("RH LO_PORT_TX"));
            Assert.Equal((ulong)RhTrigSource.CiuSlot1, memory.ReadLatch("RH TRIG_SOURCE"));
            Assert.Equal((ulong)RhTxPortConfig.Bypass, memory.ReadLatch("RH TX_PORT"));
        }

        [Fact]
        public void PowerOffAndOnSwitchTheRfPower()
        {
            // PowerOff clears the RF power latch. Setting the driver's PowerState back to true
            // sets the latch to 1, and the head then reports Rx mode.
            m1740a.PowerOff();
            Assert.False(m1740a.PowerState(rf0));
            Assert.Equal(0UL, memory.ReadLatch("RH RF_POWER"));

            m1740a.Driver.PowerState = true;
            Assert.True(m1740a.PowerState(rf0));
            Assert.Equal(1UL, memory.ReadLatch("RH RF_POWER"));
            Assert.Equal(HeadMode.Rx, m1740a.GetMode(rf0));
        }

        [Fact]
        public void LoopbackSetsTheIfPortOrTheM1740ASwitches()
        {
            // On head 1, loopback switches the IF port latches on memory(1): TX port to Loopback
            // when on, RX port to FullBw when off.
            other.SetLoopbackInternalPath(rf1, true);
            Assert.True(other.GetLoopbackInternalPath(rf1));
            Assert.Equal((ulong)RhIfPortConfig.Loopback, rig.Memory(1).ReadLatch("RH IF_PORT_TX"));
            other.SetLoopbackInternalPath(rf1, false);
            Assert.False(other.GetLoopbackInternalPath(rf1));
            Assert.Equal((ulong)RhIfPortConfig.FullBw, rig.Memory(1).ReadLatch("RH IF_PORT_RX"));

            // The M1740A uses two switch latches instead: off sets SW5 to 1, and on clears both
            // SW5 and SW4.
            m1740a.SetLoopbackInternalPath(rf0, false);
            Assert.Equal(1UL, memory.ReadLatch("RH C_IF_TX_SW5_0"));
            m1740a.SetLoopbackInternalPath(rf0, true);
            Assert.True(m1740a.GetLoopbackInternalPath(rf0));
            Assert.Equal(0UL, memory.ReadLatch("RH C_IF_TX_SW5_0"));
            Assert.Equal(0UL, memory.ReadLatch("RH C_IF_RX_SW4_0"));
            // Loopback is turned off again, which is how the other tests expect the shared head.
            m1740a.SetLoopbackInternalPath(rf0, false);
        }

        [Fact]
        public void DetectorLevelIsReadForTheDirectionInVolts()
        {
            // Detector latches are read back as volts at a thousandth each, so 1200 gives 1.2 V.
            // The M1740A reads ABUS 9 for receive and 12 for transmit, and head 1 reads ABUS 29
            // for receive.
            memory.WriteLatch("RH UW_ABUS_9_0", 1200);
            memory.WriteLatch("RH UW_ABUS_12_0", 800);
            rig.Memory(1).WriteLatch("RH UW_ABUS_29_1", 1500);

            Assert.Equal(1.2, m1740a.MeasureDetectorLevel(rf0, Direction.Receive));
            Assert.Equal(0.8, m1740a.MeasureDetectorLevel(rf0, Direction.Transmit));
            Assert.Equal(1.5, other.MeasureDetectorLevel(rf1, Direction.Receive));
        }

        [Fact]
        public void LatchesAndLocksRoundTripThroughTheHead()
        {
            // The value and the lock are written through the component and read back through it,
            // and the raw memory confirms the value.
            m1740a.WriteLatch(rf0, "RH TEST_LATCH_0", 0x1234);
            m1740a.WriteLatchLock(rf0, "RH TEST_LATCH_0", true);
            m1740a.SetAttModOffset(rf0, 3, -2);

            m1740a.ReadLatch(rf0, "RH TEST_LATCH_0", out ulong value);
            m1740a.ReadLatchLock(rf0, "RH TEST_LATCH_0", out bool locked);
            Assert.Equal(0x1234UL, value);
            Assert.True(locked);
            Assert.Equal(0x1234UL, memory.ReadLatch("RH TEST_LATCH_0"));
            // The -2 offset is stored as its 64-bit two's complement in the latch for index 3.
            Assert.Equal(unchecked((ulong)-2L), memory.ReadLatch("RH BD_ATT_MOD_OFFSET_3"));
        }

        [Fact]
        public void TriggerDacNoiseAndThresholds()
        {
            // Noise is read from the DacA low and high latches, while head 1 throws instead of
            // reading.
            memory.WriteLatch("RH TRIG_NOISE_LOW_DacA", 100);
            memory.WriteLatch("RH TRIG_NOISE_HIGH_DacA", 300);

            m1740a.MeasureTriggerDacNoise(rf0, out uint low, out uint high);
            Assert.Equal((100U, 300U), (low, high));
            Assert.Throws<NotSupportedException>(() => other.MeasureTriggerDacNoise(rf1, out _, out _));

            // SetTriggerThreshold and UpdateTriggerThreshold write the same TRIG_DAC_DacA latch,
            // and the later value replaces the earlier one.
            m1740a.SetTriggerThreshold(rf0, 512);
            Assert.Equal(512UL, memory.ReadLatch("RH TRIG_DAC_DacA"));
            m1740a.UpdateTriggerThreshold(rf0, 600);
            Assert.Equal(600UL, memory.ReadLatch("RH TRIG_DAC_DacA"));
        }

        [Fact]
        public void ModemRssiIsReadFromTheHead()
        {
            // Signed values are seeded as 64-bit two's complement. GetModemRssi returns MODEM_RSSI
            // then MODEM_RSSI_CIU as sbytes, and the instant CIU value comes from MODEM_DEBUG_10.
            memory.WriteLatch("RH MODEM_RSSI", unchecked((ulong)-45L));
            memory.WriteLatch("RH MODEM_RSSI_CIU", unchecked((ulong)-50L));
            memory.WriteLatch("RH MODEM_DEBUG_10", unchecked((ulong)-47L));

            Assert.Equal(new sbyte[] { -45, -50 }, m1740a.GetModemRssi(rf0));
            Assert.Equal(-47, m1740a.GetInstantModemCiuRssi(rf0));
        }

        [Fact]
        public void ModemSettingsAreWrittenToTheHead()
        {
            m1740a.SetModemTestMode(rf0, ModemTestMode.ContinuousTx);
            // An IF peak target of -10 is written as RhIfTarget.RHIFTARGET_10, while -7 is
            // rejected as out of range.
            m1740a.SetIfPeakTarget(rf0, -10);
            m1740a.Driver.SetModemTxPower(3);

            Assert.Equal((ulong)ModemTestMode.ContinuousTx, memory.ReadLatch("RH MODEM_TEST_MODE"));
            Assert.Equal((ulong)RhIfTarget.RHIFTARGET_10, memory.ReadLatch("RH IF_TARGET"));
            Assert.Equal(3UL, memory.ReadLatch("RH MODEM_TX_POWER"));
        }

        [Fact]
        public void ModemSettingsOutsideTheirRangeOrModelAreRejected()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => m1740a.SetIfPeakTarget(rf0, -7));
            // The rejection comes from head 1's driver itself, not through the component.
            Assert.Throws<NotSupportedException>(() => other.Driver.SetModemTxPower(3));
        }

        [Fact]
        public void LoLevelsFirmwareAndTemperatureAreReadFromTheHead()
        {
            // LO levels are read back at a thousandth each, transmit first: 1500 gives 1.5 and
            // 1250 gives 1.25.
            memory.WriteLatch("RH LO_TX_LEVEL", 1500);
            memory.WriteLatch("RH LO_RX_LEVEL", 1250);
            memory.WriteLatch("RH GOLDEN_FW_VERSION", 0x10);
            memory.WriteLatch("RH FW_VERSION", 0xFF);

            Assert.Equal(new[] { 1.5, 1.25 }, m1740a.MeasureLo(rf0));
            // The firmware string is the golden version, then the running version, in uppercase
            // hex joined by a semicolon. The temperature reads 25.0 from the 2500 the fixture
            // wrote.
            Assert.Equal("10;FF", m1740a.GetFirmwareVersion(rf0));
            Assert.Equal(25.0, m1740a.ReadTemperature(rf0));
        }

        [Fact]
        public void ContainerFirmwareUpdateReachesEachHead()
        {
            // The four bytes of this temp file must appear at head 0's firmware image register,
            // and the container rejects the same file for head 1.
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 0x0A });
            try
            {
                rig.Container.UpdateFirmware(new[] { rf0 }, file);

                Assert.Equal(new byte[] { 1, 2, 3, 0x0A }, memory.Read(HeadMemory.FirmwareImageRegister, 4));
                Assert.Throws<NotSupportedException>(() => rig.Container.UpdateFirmware(new[] { rf1 }, file));
            }
            finally
            {
                // Deleting in finally keeps a failed assert from leaving the temp file behind.
                File.Delete(file);
            }
        }

        [Fact]
        public void HotSwapOnTheHeadChannelFailsIt()
        {
            var states = new List<InstrumentState>();
            InstrumentStateChangedEventHandler record = (sender, e) => states.Add(e.State);
            m1740a.StateChanged += record;
            try
            {
                // Channel 9 on card 1 carries no head, so this hot swap raises no state change.
                rig.Ciu.HotSwap(new CiuChannel(1, 9));
                Assert.Empty(states);

                // A hot swap on head 0's channel raises Fail first and leaves the driver Offline.
                rig.Ciu.HotSwap(rig.Channels[0]);
                Assert.Equal(InstrumentState.Fail, states[0]);
                Assert.Equal(InstrumentState.Offline, m1740a.Driver.State);
            }
            finally
            {
                // Unsubscribing and forcing the state back to Online leave the shared head usable
                // by later tests.
                m1740a.StateChanged -= record;
                m1740a.ForceState(rf0, InstrumentState.Online);
            }
        }
    }

    /// <summary>
    /// These tests are not in the shared collection. Each builds a rig with a single non-M1740A
    /// head on a fresh CIU address, so losing that head touches no other test's state.
    /// </summary>
    public class HeadMonitorTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MonitorStopsTheDriverWhenTheHeadOrItsLoIsLost(bool unplug)
        {
            var rig = new Rig(new[] { Rig.OtherHeader });
            rig.Heads[0].Open();
            var driver = (BaseHeadDriver)rig.Heads[0].Driver;
            // The using declaration disposes the monitor at the end of the test.
            using var monitor = new HeadMonitor(driver, 20);
            // Either the memory is marked unplugged with Disconnected wired to the driver, or ABUS
            // 30 is seeded with 100 with LO_Disconnected wired. Both paths must end with the
            // driver Stopped.
            if (unplug)
            {
                monitor.Disconnected += driver.OnHeadDisconnected;
                rig.Memory(0).Unplugged = true;
            }
            else
            {
                monitor.LO_Disconnected += driver.OnLODisconnected;
                rig.Memory(0).WriteLatch("RH UW_ABUS_30_0", 100);
            }

            // Monitoring starts only after the handler is subscribed, so an event from the first
            // poll reaches the driver.
            monitor.MonitorConnection = true;

            // The driver has up to 5 s to reach Stopped.
            Assert.True(SpinWait.SpinUntil(() => driver.State == InstrumentState.Stopped, 5000));
        }

        [Fact]
        public void MonitorReportsALostHeadAfterTheDriverIsReopened()
        {
            var rig = new Rig(new[] { Rig.OtherHeader });
            // The driver is taken before the first open and is the same object after Close and
            // Open, so the test checks that its own _headMonitor still reports a lost head after
            // reopening.
            var driver = (BaseHeadDriver)rig.Heads[0].Driver;
            rig.Heads[0].Open();
            rig.BuildPlatform();
            rig.Heads[0].Close();
            rig.Heads[0].Open();
            rig.Memory(0).Unplugged = true;

            // The driver's own monitor polls every 10 s.
            driver._headMonitor.MonitorConnection = true;

            // The 15 s bound leaves margin over the 10 s polling period of the driver's own
            // monitor.
            Assert.True(SpinWait.SpinUntil(() => driver.State == InstrumentState.Stopped, 15000));
        }
    }
}
