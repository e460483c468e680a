// Stand-in for the CIU (channel interface unit) and its driver wrapper
// (Keysight.InstrumentServices.CiuDriverWrapper and Keysight.UXM.Platform.CIU): a CIU at an
// address with a head memory behind each RRH channel, its power and hot-swap events, LO
// connections, per-channel modem objects and the SCPI it answers over VISA and HiSLIP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Keysight.InstrumentServices.Abstractions;
using Keysight.InstrumentServices.Common;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.UXM.Libraries.RhHardwareControl;
using Keysight.UXM.Platform.CIU;

namespace Keysight.UXM.Platform.CIU
{
    public enum ModemTestMode
    {
        Normal,
        ContinuousTx
    }

    /// <summary>The modem link to the head on one CIU RRH channel.</summary>
    public interface ICIURRHChannel
    {
        void ReadModem(int reg, int size, out byte[] data);

        void WriteModem(int reg, byte[] data, int offset, int count);

        bool ModemWait(bool isRxWait, int timeout);
    }
}

namespace Keysight.InstrumentServices.CiuDriverWrapper
{
    public class ChannelCard
    {
        public ChannelCard(uint id)
        {
            Id = id;
        }

        public uint Id { get; }
    }

    public class Ciu
    {
        public Ciu(List<ChannelCard> channelCards)
        {
            ChannelCards = channelCards;
        }

        public List<ChannelCard> ChannelCards { get; }
    }

    /// <summary>The LO a channel card sends to its heads.</summary>
    public class LoConnection
    {
        /// <summary>Hz.</summary>
        public double Frequency { get; private set; }

        public void Configure(double frequency)
        {
            Frequency = frequency;
        }
    }

    /// <summary>
    /// A CIU at an address, with one head memory on each channel it is made with. It can be made
    /// to offer no channel objects, so that the driver talks raw VISA to it.
    /// </summary>
    public class CiuComponent : ICiuComponent
    {
        private static readonly Dictionary<string, CiuComponent> ByAddress = new Dictionary<string, CiuComponent>();

        private readonly Dictionary<CiuChannel, HeadMemory> heads;

        private readonly HashSet<CiuChannel> powered = new HashSet<CiuChannel>();

        private readonly Dictionary<int, LoConnection> loConnections = new Dictionary<int, LoConnection>();

        private readonly Dictionary<int, Dictionary<uint, uint>> cardMemories = new Dictionary<int, Dictionary<uint, uint>>();

        private readonly bool offersRrhChannels;

        /// <param name="address">Where VISA and HiSLIP find this CIU.</param>
        /// <param name="headHeaders">Each channel's head, by its assembly header.</param>
        /// <param name="offersRrhChannels">False: FindChannel gives null.</param>
        public CiuComponent(string address, IDictionary<CiuChannel, string> headHeaders, bool offersRrhChannels = true)
        {
            Address = address;
            this.offersRrhChannels = offersRrhChannels;
            heads = headHeaders.ToDictionary(h => h.Key, h => new HeadMemory(h.Value));
            Ciu = new Ciu(heads.Keys.Select(c => c.Card).Distinct().Select(card => new ChannelCard((uint)card)).ToList());
            foreach (var card in Ciu.ChannelCards)
            {
                loConnections.Add((int)card.Id, new LoConnection());
                cardMemories.Add((int)card.Id, new Dictionary<uint, uint>());
            }

            lock (ByAddress)
            {
                ByAddress[address] = this;
            }
        }

        public event EventHandler<RemoteRadioChannelPowerChanged> RrhChannelPowerChanged;

        public event EventHandler<RemoteRadioHeadHotSwapEventArgs> RrhHotSwapped;

        public string Address { get; }

        public Ciu Ciu { get; }

        public HeadMemory Head(CiuChannel channel)
        {
            return heads[channel];
        }

        /// <summary>A channel card's memory as CHCARD:MEM:WR? left it.</summary>
        public IReadOnlyDictionary<uint, uint> CardMemory(int card)
        {
            return cardMemories[card];
        }

        public bool IsPowered(CiuChannel channel)
        {
            return powered.Contains(channel);
        }

        public void PowerOnRrh(CiuChannel channel)
        {
            powered.Add(channel);
        }

        public LoConnection GetLoConnection(ChannelCardId card)
        {
            return loConnections[card.Id];
        }

        public T FindChannel<T>(CiuChannel channel) where T : class
        {
            return offersRrhChannels && heads.TryGetValue(channel, out HeadMemory head) ? new RrhChannel(head) as T : null;
        }

        public void ChangeRrhChannelPower(bool on)
        {
            RrhChannelPowerChanged?.Invoke(this, new RemoteRadioChannelPowerChanged { On = on });
        }

        public void HotSwap(CiuChannel channel)
        {
            RrhHotSwapped?.Invoke(this, new RemoteRadioHeadHotSwapEventArgs { Swapped = true, Card = channel.Card, Channel = channel.Channel });
        }

        public override string ToString()
        {
            return $"CIU [{Address}]";
        }

        internal static CiuComponent Find(string address)
        {
            lock (ByAddress)
            {
                return ByAddress.TryGetValue(address, out CiuComponent ciu) ? ciu : null;
            }
        }

        internal ScpiSession OpenScpiSession()
        {
            return new ScpiSession(this);
        }

        private class RrhChannel : ICIURRHChannel
        {
            private readonly HeadMemory head;

            public RrhChannel(HeadMemory head)
            {
                this.head = head;
            }

            public void ReadModem(int reg, int size, out byte[] data)
            {
                data = head.Read((ushort)reg, size);
            }

            public void WriteModem(int reg, byte[] data, int offset, int count)
            {
                head.Write((ushort)reg, data == null ? new byte[0] : data.Skip(offset).Take(count).ToArray());
            }

            public bool ModemWait(bool isRxWait, int timeout)
            {
                return !head.Unplugged;
            }
        }

        /// <summary>
        /// One SCPI client of the CIU. Replies are "0" (with ",data" where the command reads) or,
        /// on error, "code,": 1 no such card or channel, 2 the head does not answer, 3 a malformed
        /// command. A wait replies 1 when the modem is ready and 0 when not.
        /// </summary>
        internal class ScpiSession
        {
            private readonly CiuComponent ciu;

            private int openCard;

            public ScpiSession(CiuComponent ciu)
            {
                this.ciu = ciu;
            }

            public string Query(string command)
            {
                string[] words = command.Split(' ', 2);
                string[] args = words.Length > 1 ? words[1].Split(',', 4) : new string[0];
                try
                {
                    switch (words[0])
                    {
                        case "CHCARD:OPEN?":
                            int card = int.Parse(args[0]);
                            if (!ciu.cardMemories.ContainsKey(card))
                            {
                                return "1,";
                            }

                            openCard = card;
                            return "0";

                        case "CHCARD:MEM:WR?":
                            ciu.cardMemories[openCard][HexNumber(args[0])] = HexNumber(args[2]);
                            return "0";

                        case "CHCARD:MODEM:RD?":
                            return "0," + Convert.ToHexString(Channel(args[0]).Read(ushort.Parse(args[1]), int.Parse(args[2])));

                        case "CHCARD:MODEM:WR?":
                            byte[] data = args.Length > 3 ? Bytes(args[3]) : new byte[0];
                            if (data.Length != int.Parse(args[2]))
                            {
                                return "3,";
                            }

                            Channel(args[0]).Write(ushort.Parse(args[1]), data);
                            return "0";

                        case "CHCARD:MODEM:WAIT?":
                            return Channel(args[0]).Unplugged ? "0,0" : "0,1";

                        default:
                            return "3,";
                    }
                }
                catch (KeyNotFoundException)
                {
                    return "1,";
                }
                catch (IOException)
                {
                    return "2,";
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    return "3,";
                }
            }

            private static uint HexNumber(string text)
            {
                return uint.Parse(text.Trim().Replace("#H", string.Empty), NumberStyles.HexNumber);
            }

            /// <summary>Data as an IEEE 488.2 definite-length block (#, digit count, length, bytes) or as hex digits.</summary>
            private static byte[] Bytes(string text)
            {
                if (!text.StartsWith('#'))
                {
                    return Convert.FromHexString(text);
                }

                int digits = text[1] - '0';
                int length = int.Parse(text.Substring(2, digits));
                return text.Substring(2 + digits, length).Select(c => (byte)c).ToArray();
            }

            private HeadMemory Channel(string channel)
            {
                return ciu.heads[new CiuChannel(openCard, int.Parse(channel))];
            }
        }
    }
}
