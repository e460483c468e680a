using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.InstrumentServices.CiuDriverWrapper;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver;
using Keysight.UXM.Libraries.RhHardwareControl;
using Xunit;

// CiuProxy keeps one proxy per CIU address and HeadPlatform.Platform is static: tests run one at
// a time, and each rig has a CIU address of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keysight.InstrumentServices.HeadDriver.Tests
{
    /// <summary>
    /// A CIU stand-in with heads on card 1, channels 1, 2, ..., and the host's head components and
    /// container over them, as the example program joins them.
    /// </summary>
    public sealed class Rig
    {
        public const string M1740AHeader = "1.2,1,M1740A,MY6LB01000,3.208,16,Digital down converter,0,2";

        public const string OtherHeader = "1.1,1,M1711A,MY6LB01001,3.67,16,Digital down converter,0,3";

        private static int lastAddress = 1;

        public Rig(string[] headers, bool offersRrhChannels = true, bool externalTrigger = false)
        {
            string address = $"127.0.0.{++lastAddress}";
            Channels = headers.Select((h, i) => new CiuChannel(1, i + 1)).ToArray();
            Ciu = new CiuComponent(address, Channels.Zip(headers).ToDictionary(p => p.First, p => p.Second), offersRrhChannels);
            Heads = Channels.Select((c, i) => new HeadComponent(new DualStageHead(Configuration(address, c, i, externalTrigger)), Ciu)).ToList();
            Container = new HeadContainer(Heads, Ciu);
        }

        public CiuChannel[] Channels { get; }

        public CiuComponent Ciu { get; }

        public List<HeadComponent> Heads { get; }

        public HeadContainer Container { get; }

        public HeadMemory Memory(int head) => Ciu.Head(Channels[head]);

        public Connector Rf(int head) => Heads[head].Connectors.First(c => c.External);

        /// <summary>Builds the platform over this rig's heads, as the container's open does.</summary>
        public void BuildPlatform() => HeadPlatform.BuildPlatform(Heads.Select(h => h.Driver).ToList());

        public static Head Configuration(string address, CiuChannel channel, int index, bool externalTrigger = false)
        {
            return new Head
            {
                CiuAddress = address,
                CiuChannel = channel,
                Mode = HeadMode.Tx,
                Connectors = new List<Connector>
                {
                    new Connector { Id = (uint)(100 + index), Type = ConnectorType.RF, External = true },
                    new Connector { Id = (uint)(200 + index), Type = ConnectorType.InternalHead, TriggerInfo = new Trigger { External = externalTrigger } },
                    new Connector { Id = (uint)(200 + index), Type = ConnectorType.CALIBRATOR }
                }
            };
        }
    }

    /// <summary>An M1740A head and another head, opened by the container at 25 C.</summary>
    public sealed class OpenedHeads : IDisposable
    {
        public OpenedHeads()
        {
            Rig = new Rig(new[] { Rig.M1740AHeader, Rig.OtherHeader });
            Rig.Memory(0).WriteLatch("RH TEMPERATURE", 2500);
            Rig.Memory(1).WriteLatch("RH TEMPERATURE", 2500);
            Rig.Ciu.ChangeRrhChannelPower(true);
        }

        public Rig Rig { get; }

        public void Dispose() => Rig.Ciu.ChangeRrhChannelPower(false);
    }

    [CollectionDefinition("Opened heads")]
    public class OpenedHeadsCollection : ICollectionFixture<OpenedHeads>
    {
    }
}
