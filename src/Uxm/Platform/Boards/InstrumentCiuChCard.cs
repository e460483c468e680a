using System;

using Keysight.HiSlip.Client.Instruments;
using Keysight.Uxm.Platform.Instruments;
using Keysight.Uxm.Platform.Logging;
using Keysight.Uxm.Platform.Boards;
using System.Reflection;

namespace Keysight.Uxm.Platform.Boards
{
    /// <summary>
    /// This class provides read and write API to instrument Modem memory
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class InstrumentCiuChCard : InstrumentBase, IInstrumentCiuChCard
    {
        /// <summary>
        /// Constructor. Initialises Modem interface instance
        /// </summary>
        /// <param name="instrument">Instrument to which this member belongs</param>
        public InstrumentCiuChCard(ISynchronizedInstrument instrument)
            : base(instrument) // keep a reference to instrument using the base constructor
        {
        }

        /// <summary>
        /// Open channel card
        /// </summary>
        public void Open(int channel)
        {
            // use the Instrument's Query function for request-response SCPI commands
            string response = Instrument.Query($"CHCARD:OPEN? {channel}");
            // Only an exact "0" reply counts as success; any other text, including the same digit
            // with surrounding whitespace, is reported back in the exception.
            if (response != "0")
            {
                throw new ArgumentException("Cannot open Channel Card -> " + response);
            }
        }

        /// <summary>
        /// Write channel card memory
        /// </summary>
        /// <param name="reg">Register address</param>
        /// <param name="data">Data</param>
        public void ChCardMemWrite(string reg, string data)
        {
            // The reg and data strings go into the command verbatim, and the size argument is
            // always 4.
            string response = Instrument.Query("CHCARD:MEM:WR? " + reg + ", 4, " + data);
            if (response != "0")
            {
                throw new ArgumentException("Incorrect command executed -> " + response);
            }
        }


        /// <summary>
        /// Read a communication modem register
        /// </summary>
        /// <param name="channel">Channel</param>
        /// <param name="reg">Register address</param>
        /// <param name="dataSize">Words to read</param>
        /// <returns>Register data</returns>
        public String ReadModem(int channel, UInt16 reg, int dataSize)
        {
            string[] response = Instrument.Query($"CHCARD:MODEM:RD? {channel},{reg},{dataSize}").Split(',');
            // The reply must be "status,data" with status "0" and at least two characters per
            // requested word, e.g. dataSize 4 needs 8 or more characters. A reply without a comma
            // fails on response[1] with an index error, not with the ArgumentException.
            if (response[0] != "0" || response[1].Length < dataSize*2)
            {
                throw new ArgumentException("Modem read error");
            }
            return response[1];
        }


        /// <summary>
        /// Write a communication modem register
        /// </summary>
        /// <param name="channel">Channel</param>
        /// <param name="reg">Register address</param>
        /// <param name="data">Data</param>
        /// <returns>True if success</returns>
        public bool WriteModem(Int32 channel, UInt16 reg, Byte[] data)
        {
            int dataSize = data.Length;
            string bytes = "," + Convert.ToHexString(data);
            string cmd = String.Format("CHCARD:MODEM:WR? {0},{1},{2}", channel, reg, dataSize);

            // An empty array sends only the header with a count of 0 and no data block.
            string response = Instrument.Query(dataSize > 0 ? cmd + bytes : cmd);

            // Unlike ReadModem, a non-zero status returns false instead of throwing.
            return response == "0";
        }

        /// <summary>
        /// Wait for data in Rx/Tx to become empty/full
        /// </summary>
        /// <param name="channel">Channel</param>
        /// <param name="isRxWait">If rx</param>
        /// <param name="timeout">Timeout</param>
        /// <returns>True if success</returns>
        public bool WaitModem(Int32 channel, bool isRxWait, uint timeout)
        {
            string[] response = Instrument.Query($"CHCARD:MODEM:WAIT? {channel},{(isRxWait ? 1 : 0)},{timeout}").Split(',');
            // A non-zero status is an instrument error and throws; it is separate from the wait
            // result.
            if (response[0] != "0")
            {
                throw new ArgumentException("Modem status error");
            }
            // Any second field other than "0" counts as the wait being satisfied, so false means
            // the buffer did not reach that state.
            return response[1] != "0";
        }
    }
}
