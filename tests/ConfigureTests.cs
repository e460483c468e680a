using System;
using System.Linq;
using System.Threading.Tasks;
using Keysight.InstrumentServices.Common;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver.Calibration;
using Xunit;

namespace Keysight.InstrumentServices.HeadDriver.Tests
{
    /// <summary>
    /// Configure, gains and calibration queries on the opened M1740A head at 28.03 GHz, where the
    /// model puts the LO at 26.3 GHz below the RF and the conversion gain at 21.591 dB less 1.5 dB
    /// a port and the attenuation.
    /// </summary>
    [Collection("Opened heads")]
    public class ConfigureTests
    {
        /// <summary>
        /// With the LO 26.3 GHz below, 28.03 GHz gives an IF of 1.73 GHz, which GetInputFrequency
        /// is expected to return and the flatness table is centred on.
        /// </summary>
        private const double Frequency = 28.03e9;

        private readonly Rig rig;

        private readonly HeadComponent head;

        private readonly Connector rf;

        public ConfigureTests(OpenedHeads heads)
        {
            rig = heads.Rig;
            rig.BuildPlatform();
            head = rig.Heads[0];
            rf = rig.Rf(0);
            // The loopback test leaves loopback on, and the expected gains in the other tests
            // assume it is off, so it is switched off before each test.
            head.SetLoopbackInternalPath(rf, false);
        }

        [Fact]
        public void TransmitConfigureSetsTheHeadAndReturnsItsGain()
        {
            head.Configure(rf, Direction.Transmit, Frequency, -10, 0);

            Assert.True(rig.Ciu.IsPowered(rig.Channels[0]));
            // The LO is checked on card 1, where the rig puts every head: 28.03 GHz less 1.73 GHz
            // IF gives 26.3 GHz.
            Assert.Equal(26.3e9, rig.Ciu.GetLoConnection(new ChannelCardId(1)).Frequency);
            // 5 dB attenuation for -10 dBm.
            Assert.Equal(16.591, head.GetGains(rf, Direction.Transmit, Frequency, -10), 6);
            // In both configure tests the latch holds four times the attenuation in dB: 20 here
            // for 5 dB, and 28 in the receive test for 7 dB.
            Assert.Equal(20UL, rig.Memory(0).ReadLatch("RH ATTEN_TX"));
            // Configure got no name here, so the table is fetched with string.Empty, while the
            // receive test fetches its table by the name it passed.
            var flatness = FlatnessDataManager.Get(string.Empty);
            // The table has 256 points with 0 at the centre index 128, and it starts at the 1.73
            // GHz IF less half of the 800 MHz bandwidth that GetBandwidth reports.
            Assert.Equal(256, flatness.Amplitude.Length);
            Assert.Equal(0, flatness.Amplitude[128]);
            Assert.Equal(1.73e9 - 400e6, flatness.Frequency[0], 0);
        }

        [Fact]
        public void ReceiveConfigureSetsTheAttenuatorsForThePeak()
        {
            // -2 dBm with a PAPR of 6 dB peaks at 4 dBm: 7 dB attenuation on port 1.
            head.Configure(rf, Direction.Receive, Frequency, -2, -6, 1, "rx path");

            // 21.591 dB less 1.5 dB for port 1 and 7 dB attenuation gives 13.091 dB.
            Assert.Equal(13.091, head.GetGains(rf, Direction.Receive, Frequency, -2), 6);
            Assert.Equal(28UL, rig.Memory(0).ReadLatch("RH ATTEN_RX"));
            Assert.Equal(0, FlatnessDataManager.Get("rx path").Amplitude[128]);
        }

        [Fact]
        public void TransmitConfigureWithLoopbackAlsoConfiguresReceiveAtTheDetectorTarget()
        {
            head.SetLoopbackInternalPath(rf, true);

            // With loopback on, a transmit configure also sets the receive side, which is then
            // queried at the detector target power.
            head.Configure(rf, Direction.Transmit, Frequency, -10, 0);

            double target = head.GetTargetPowerDetectorCal(rf, Direction.Receive, Frequency, 0);
            // 20.091 dB is 21.591 dB less 1.5 dB with no attenuation.
            Assert.Equal(20.091, head.GetGains(rf, Direction.Receive, Frequency, target), 6);
        }

        [Fact]
        public void TemperatureCompensationReachesTheGainOnTheNextConfigure()
        {
            // 4500 is 45 C on the same scale as the fixture's 2500 for 25 C.
            rig.Memory(0).WriteLatch("RH TEMPERATURE", 4500);
            try
            {
                // With compensation off, the 45 C reading has no effect and the gain stays the
                // uncompensated 16.591 dB.
                head.SetTemperatureCompensationState(rf, false);
                Assert.False(head.GetTemperatureCompensationState(rf));
                head.Configure(rf, Direction.Transmit, Frequency, -10, 0);
                Assert.Equal(16.591, head.GetGains(rf, Direction.Transmit, Frequency, -10), 6);

                head.SetTemperatureCompensationState(rf, true);
                Assert.True(head.GetTemperatureCompensationState(rf));
                // Compensation reaches the gain on a configure, so the gain is read after
                // configuring again: 20 degrees above 25 C gives 0.8 dB, and 16.591 + 0.8 =
                // 17.391.
                head.Configure(rf, Direction.Transmit, Frequency, -10, 0);
                // 0.04 dB a degree above 25 C.
                Assert.Equal(17.391, head.GetGains(rf, Direction.Transmit, Frequency, -10), 6);
            }
            finally
            {
                // The memory is shared, and later tests expect the 25 C gains, so the temperature
                // is restored.
                rig.Memory(0).WriteLatch("RH TEMPERATURE", 2500);
            }
        }

        [Fact]
        public void SpectrumInversionAndGeneratorFrequencyFollowTheLoPlan()
        {
            // These queries need no prior configure: transmit at 28.03 GHz is not inverted, while
            // receive at 35 GHz is.
            Assert.False(head.IsSpectrumInverted(rf, Direction.Transmit, Frequency));
            Assert.True(head.IsSpectrumInverted(rf, Direction.Receive, 35e9));
            Assert.Equal(1.73e9, head.GetInputFrequency(rf, Direction.Transmit, Frequency), 0);
        }

        [Fact]
        public void DetectorCalibrationFiguresForEachDirection()
        {
            // These two compare doubles exactly, with no precision argument; the detector levels
            // below differ by 0.2 between the two directions.
            Assert.Equal(-48.606, head.GetTargetPowerDetectorCal(rf, Direction.Transmit, Frequency, -3));
            Assert.Equal(-21.015, head.GetTargetPowerDetectorCal(rf, Direction.Receive, Frequency, -3));
            Assert.Equal(0.95985, head.GetDetectorTargetLevel(rf, Direction.Transmit, Frequency), 9);
            Assert.Equal(0.75985, head.GetDetectorTargetLevel(rf, Direction.Receive, Frequency), 9);
            Assert.Equal(-37.0075, head.GetInternalLoopbackPathGain(rf, Frequency), 9);
        }

        [Theory]
        [InlineData(Direction.Transmit)]
        [InlineData(Direction.Receive)]
        public void SpectralFlatnessHasAnEntryPerStepAcrossTheBand(Direction direction)
        {
            head.Configure(rf, direction, Frequency, -10, 0);

            var flatness = head.GetSpectralFlatness(rf, direction, Frequency, 100e6, 10e6);

            // A 100 MHz band in 10 MHz steps gives eleven offsets in hertz, from -50 MHz to +50
            // MHz, including 0.
            Assert.Equal(Enumerable.Range(-5, 11).Select(i => i * 10_000_000), flatness.Keys.OrderBy(k => k));
            Assert.Equal(0, flatness[0]);
            // Less gain at the upper band edge: 1.5 dB at 400 MHz and a 0.2 dB tilt.
            Assert.Equal(0.0484, flatness[50_000_000], 4);
            Assert.Equal(800e6, head.GetBandwidth(rf, Frequency));

            // A half-hertz step rounds to 0 and is taken as 1 Hz, the offsets being whole hertz.
            var fine = Task.Run(() => head.GetSpectralFlatness(rf, direction, Frequency, 4, 0.5));
            Assert.True(fine.Wait(5000));
            Assert.Equal(new[] { -2, -1, 0, 1, 2 }, fine.Result.Keys.OrderBy(k => k));
        }

        [Fact]
        public void FrequencyOutsideTheHeadRangeIsRejected()
        {
            // A frequency above the head's range and one below it both throw, one in each
            // direction.
            Assert.Throws<ArgumentOutOfRangeException>(() => head.Configure(rf, Direction.Transmit, 50e9, -10, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => head.Configure(rf, Direction.Receive, 20e9, -10, 0));
        }

        [Fact]
        public void PositivePaprIsRejectedByCalibrationQueries()
        {
            // Only zero or negative PAPR is accepted; the other tests pass 0 and -3.
            Assert.Throws<ArgumentOutOfRangeException>(() => head.GetTargetPowerDetectorCal(rf, Direction.Transmit, Frequency, 1));
        }

        [Fact]
        public void GainsAreOnlyGivenForTheConfiguredValues()
        {
            head.Configure(rf, Direction.Transmit, Frequency, -10, 0);

            // GetGains answers only for the power and frequency of the last configure, so -11 dBm
            // or 29 GHz throw even though the direction matches.
            Assert.Throws<InvalidOperationException>(() => head.GetGains(rf, Direction.Transmit, Frequency, -11));
            Assert.Throws<InvalidOperationException>(() => head.GetGains(rf, Direction.Transmit, 29e9, -10));
        }

        [Theory]
        [InlineData(0, 10e6)]
        [InlineData(100e6, -1)]
        public void FlatnessNeedsAPositiveBandwidthAndStep(double bandwidth, double step)
        {
            // A valid configure comes first, so only the zero bandwidth or the negative step can
            // cause the throw.
            head.Configure(rf, Direction.Transmit, Frequency, -10, 0);

            Assert.Throws<ArgumentOutOfRangeException>(() => head.GetSpectralFlatness(rf, Direction.Transmit, Frequency, bandwidth, step));
        }
    }
}
