// Stand-in for the instrument-services domain model (Keysight.InstrumentServices.Common and
// .Common.Domain): the head configuration the host hands the driver, its connectors and ranges,
// and the shared state, mode and direction enums.
using System;
using System.Collections.Generic;

namespace Keysight.InstrumentServices.Common
{
    /// <summary>A CIU channel card number.</summary>
    public sealed record ChannelCardId(int Id);
}

namespace Keysight.InstrumentServices.Common.Domain
{
    public interface IHardware
    {
    }

    /// <summary>A card and channel of a CIU; equal by value.</summary>
    public sealed record CiuChannel(int Card, int Channel);

    public enum ConnectorType
    {
        RF,
        InternalHead,
        CALIBRATOR
    }

    public class Trigger
    {
        public bool External { get; set; }
    }

    /// <summary>A closed range from Min to Max.</summary>
    public class Range<T> where T : IComparable<T>
    {
        public Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; }

        public T Max { get; }

        public bool IsIn(T value)
        {
            return value.CompareTo(Min) >= 0 && value.CompareTo(Max) <= 0;
        }

        public override string ToString()
        {
            return $"[{Min}, {Max}]";
        }
    }

    public class Connector
    {
        public uint Id { get; set; }

        public ConnectorType Type { get; set; }

        public bool External { get; set; }

        public Trigger TriggerInfo { get; set; }

        public Range<double> FrequencyRange { get; set; }

        public Range<double> TxPowerRange { get; set; }

        public Range<double> RxPowerRange { get; set; }
    }

    /// <summary>The configuration of one remote radio head behind a CIU channel.</summary>
    public class Head : IHardware
    {
        public string CiuAddress { get; set; }

        public CiuChannel CiuChannel { get; set; }

        public List<Connector> Connectors { get; set; } = new List<Connector>();

        public HeadMode Mode { get; set; }

        public string Model { get; set; }

        public string Version { get; set; }

        public string SerialNumber { get; set; }
    }

    public enum InstrumentState
    {
        Init,
        Stabilizing,
        Online,
        Offline,
        Stopped,
        Fail,
        Closed
    }

    /// <summary>Tx and Rx have the numbers of RhTxMode's Tx and Rx.</summary>
    public enum HeadMode
    {
        Unknown = 0,
        Tx = 1,
        Rx = 2,
        Trigger,
        NegTrigger,
        Diagnostics,
        Duplex,
        DualCal
    }

    public enum Direction
    {
        Transmit,
        Receive,
        Tx = Transmit,
        Rx = Receive
    }
}
