// Plays the instrument-services host: makes a CIU stand-in with two heads behind it, the head
// components and their container, powers the RRH channel on, configures the first head to
// transmit at the frequency and power given, prints what it reports, and powers the channel off.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Keysight.InstrumentServices.CiuDriverWrapper;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver;

namespace Keysight.InstrumentServices.HeadDriver.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2
                || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double frequency)
                || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double power))
            {
                Console.Error.WriteLine("usage: Example <frequency in Hz> <power in dBm>");
                return 2;
            }

            var channels = new[] { new CiuChannel(1, 1), new CiuChannel(1, 2) };
            var ciu = new CiuComponent("127.0.0.1", new Dictionary<CiuChannel, string>
            {
                [channels[0]] = "1.2,1,M1740A,MY6LB01000,3.208,16,Digital down converter,0,2",
                [channels[1]] = "1.1,1,M1711A,MY6LB01001,3.67,16,Digital down converter,0,3"
            });
            var heads = channels.Select((channel, index) => new HeadComponent(new DualStageHead(HeadConfiguration(channel, index)), ciu)).ToList();
            var container = new HeadContainer(heads, ciu);

            Console.WriteLine("RRH channel power on ...");
            ciu.ChangeRrhChannelPower(true);

            var head = heads[0];
            var rf = head.Connectors.First(c => c.External);
            try
            {
                head.Configure(rf, Direction.Transmit, frequency, power, 0);
                Console.WriteLine($"Gain: {head.GetGains(rf, Direction.Transmit, frequency, power):0.###} dB");
                Console.WriteLine($"Mode: {head.GetMode(rf)}");
                Console.WriteLine($"Model: {head.Driver.HeadConfig.Model}");
                Console.WriteLine($"Version: {head.Driver.HeadConfig.Version}");
                return 0;
            }
            catch (ArgumentOutOfRangeException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                Console.WriteLine("RRH channel power off ...");
                ciu.ChangeRrhChannelPower(false);
                Console.WriteLine($"{head}: {head.Driver.State}");
            }
        }

        /// <summary>
        /// A head on the CIU channel with an external RF connector, and internal-head and
        /// calibrator connectors that both carry the head index.
        /// </summary>
        private static Head HeadConfiguration(CiuChannel channel, int index)
        {
            return new Head
            {
                CiuAddress = "127.0.0.1",
                CiuChannel = channel,
                Mode = HeadMode.Tx,
                Connectors = new List<Connector>
                {
                    new Connector { Id = (uint)(100 + index), Type = ConnectorType.RF, External = true },
                    new Connector { Id = (uint)(200 + index), Type = ConnectorType.InternalHead, TriggerInfo = new Trigger() },
                    new Connector { Id = (uint)(200 + index), Type = ConnectorType.CALIBRATOR }
                }
            };
        }
    }
}
