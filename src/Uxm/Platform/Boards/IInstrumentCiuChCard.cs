/*
 * Defines a channel card interface that opens a channel, writes card memory with a string register
 * and string data, and reads, writes or waits on a channel's modem.
 */
using System;
using System.Reflection;

namespace Keysight.Uxm.Platform.Boards
{
    [Obfuscation(Exclude = true)]
    public interface IInstrumentCiuChCard : IInstrumentBase, IDisposable
    {
        void Open(int channel);

        void ChCardMemWrite(string reg, string data);

        string ReadModem(int channel, ushort reg, int dataSize);

        bool WriteModem(int channel, ushort reg, byte[] data);

        bool WaitModem(int channel, bool isRxWait, uint timeout);
    }
}
