// Stand-in for VISA and the HiSLIP instrument client (Keysight.ObtPhysics.NG.Core.IO.VisaIO,
// Keysight.HiSlip.Client.Instruments, Keysight.Uxm.Platform.Instruments): there is no VISA
// here, so a session opened on "TCPIP0::<address>::hislipCHCARD::INSTR", and a HiSLIP
// instrument on an address, reach the CIU stand-in made with that address in this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Keysight.HiSlip.Client.Instruments;
using Keysight.InstrumentServices.CiuDriverWrapper;
using Keysight.Uxm.Platform.Logging;

namespace Keysight.ObtPhysics.NG.Core.IO.VisaIO
{
    /// <summary>
    /// The VISA calls the driver makes. viPrintf formats %d and %Nb (an IEEE 488.2 block of N
    /// bytes) and sends the command when the format ends with a newline; viScanf reads %d and %t
    /// (up to the newline) from the reply, matching the literal characters between them.
    /// </summary>
    public static class AgVisa32
    {
        public enum statusConstants
        {
            VI_SUCCESS = 0,
            VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011),
            VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E),
            VI_ERROR_TMO = unchecked((int)0xBFFF0015)
        }

        public enum applicationConstants
        {
            VI_ATTR_TMO_VALUE = 0x3FFF001A
        }

        private static readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();

        private static int lastSession;

        public static int viOpenDefaultRM(out int vi)
        {
            vi = Add(new Session());
            return (int)statusConstants.VI_SUCCESS;
        }

        /// <summary>
        /// Unlike VISA, where the open timeout only bounds waiting for a lock during the open, this
        /// stub keeps it as the session's I/O timeout and ignores the access mode.
        /// </summary>
        public static int viOpen(int sesn, string rsrcName, int accessMode, int timeout, out int vi)
        {
            vi = 0;
            Match match = Regex.Match(rsrcName, @"^TCPIP\d*::(.+)::hislipCHCARD::INSTR$");
            CiuComponent ciu = match.Success ? CiuComponent.Find(match.Groups[1].Value) : null;
            if (!Sessions.ContainsKey(sesn) || ciu == null)
            {
                return (int)statusConstants.VI_ERROR_RSRC_NFOUND;
            }

            vi = Add(new Session { Ciu = ciu.OpenScpiSession(), Timeout = timeout });
            return (int)statusConstants.VI_SUCCESS;
        }

        /// <summary>
        /// Closing the resource manager session here removes only that entry, whereas VISA also
        /// closes every session opened through it.
        /// </summary>
        public static int viClose(int vi)
        {
            lock (Sessions)
            {
                return Sessions.Remove(vi) ? (int)statusConstants.VI_SUCCESS : (int)statusConstants.VI_ERROR_INV_OBJECT;
            }
        }

        /// <summary>
        /// The attribute argument is ignored: this call and viSetAttribute always act on the stored
        /// timeout, where VISA reads or sets the named attribute.
        /// </summary>
        public static int viGetAttribute(int vi, applicationConstants attribute, out int value)
        {
            Session session = Find(vi);
            value = session?.Timeout ?? 0;
            return session == null ? (int)statusConstants.VI_ERROR_INV_OBJECT : (int)statusConstants.VI_SUCCESS;
        }

        public static int viSetAttribute(int vi, applicationConstants attribute, int value)
        {
            Session session = Find(vi);
            if (session == null)
            {
                return (int)statusConstants.VI_ERROR_INV_OBJECT;
            }

            session.Timeout = value;
            return (int)statusConstants.VI_SUCCESS;
        }

        public static int viPrintf(int vi, string writeFmt, params object[] args)
        {
            Session session = Find(vi);
            if (session?.Ciu == null)
            {
                return (int)statusConstants.VI_ERROR_INV_OBJECT;
            }

            int next = 0;
            for (int i = 0; i < writeFmt.Length; i++)
            {
                Match spec = Regex.Match(writeFmt.Substring(i), @"^%(\d*)([db%])");
                if (!spec.Success)
                {
                    session.Command.Append(writeFmt[i]);
                    continue;
                }

                i += spec.Length - 1;
                switch (spec.Groups[2].Value)
                {
                    case "d":
                        session.Command.Append(Convert.ToInt32(args[next++]));
                        break;
                    case "b":
                        byte[] data = (byte[])args[next++];
                        int count = spec.Groups[1].Length > 0 ? int.Parse(spec.Groups[1].Value) : data.Length;
                        session.Command.Append($"#{count.ToString().Length}{count}");
                        session.Command.Append(data.Take(count).Select(b => (char)b).ToArray());
                        break;
                    default:
                        session.Command.Append('%');
                        break;
                }
            }

            // Unlike VISA, which only writes here, the stub runs the buffered command as a query
            // once a format ending in a newline arrives, and keeps the reply for viScanf.
            if (writeFmt.EndsWith('\n'))
            {
                string command = session.Command.ToString(0, session.Command.Length - 1);
                session.Command.Clear();
                session.Reply = session.Ciu.Query(command) + "\n";
            }

            return (int)statusConstants.VI_SUCCESS;
        }

        public static int viScanf(int vi, string readFmt, out int value)
        {
            int status = Scan(vi, readFmt, out string text);
            value = status == (int)statusConstants.VI_SUCCESS ? int.Parse(text) : 0;
            return status;
        }

        public static int viScanf(int vi, string readFmt, out byte value)
        {
            int status = Scan(vi, readFmt, out string text);
            value = status == (int)statusConstants.VI_SUCCESS ? byte.Parse(text) : (byte)0;
            return status;
        }

        public static int viScanf(int vi, string readFmt, StringBuilder value)
        {
            int status = Scan(vi, readFmt, out string text);
            value.Append(text);
            return status;
        }

        private static int Scan(int vi, string readFmt, out string text)
        {
            text = string.Empty;
            Session session = Find(vi);
            if (session == null)
            {
                return (int)statusConstants.VI_ERROR_INV_OBJECT;
            }

            foreach (Match part in Regex.Matches(readFmt, @"%[dt]|[^%]"))
            {
                string pattern = part.Value == "%d" ? @"^\s*[-+]?\d+" : part.Value == "%t" ? "^[^\n]*\n?" : "^" + Regex.Escape(part.Value);
                Match read = Regex.Match(session.Reply, pattern);
                // An empty or unmatched reply gives a timeout status at once, where VISA would
                // first wait out the session timeout.
                if (!read.Success || session.Reply.Length == 0)
                {
                    return (int)statusConstants.VI_ERROR_TMO;
                }

                session.Reply = session.Reply.Substring(read.Length);
                if (part.Value.StartsWith('%'))
                {
                    text = read.Value.Trim();
                }
            }

            return (int)statusConstants.VI_SUCCESS;
        }

        private static int Add(Session session)
        {
            lock (Sessions)
            {
                Sessions.Add(++lastSession, session);
                return lastSession;
            }
        }

        private static Session Find(int vi)
        {
            lock (Sessions)
            {
                return Sessions.TryGetValue(vi, out Session session) ? session : null;
            }
        }

        private class Session
        {
            public CiuComponent.ScpiSession Ciu { get; set; }

            public int Timeout { get; set; }

            public StringBuilder Command { get; } = new StringBuilder();

            public string Reply { get; set; } = string.Empty;
        }
    }
}

namespace Keysight.HiSlip.Client.Instruments
{
    public interface ISynchronizedInstrument : IDisposable
    {
        void Connect();

        /// <summary>Sends a query and returns its reply.</summary>
        string Query(string command);
    }

    /// <summary>A HiSLIP instrument: the device of the CIU stand-in at the address.</summary>
    public class CclSyncInstrument : ISynchronizedInstrument
    {
        private readonly string address;

        private CiuComponent.ScpiSession session;

        public CclSyncInstrument(string address, string deviceName)
        {
            this.address = address;
        }

        public void Connect()
        {
            session = (CiuComponent.Find(address) ?? throw new InvalidOperationException($"No instrument at {address}.")).OpenScpiSession();
        }

        public string Query(string command)
        {
            return (session ?? throw new InvalidOperationException("Not connected.")).Query(command);
        }

        public void Dispose()
        {
            session = null;
        }
    }
}

namespace Keysight.Uxm.Platform
{
    public interface IInstrumentBase
    {
        void Connect();
    }
}

namespace Keysight.Uxm.Platform.Instruments
{
    /// <summary>A driver class over a synchronized instrument.</summary>
    public abstract class InstrumentBase : IInstrumentBase, IDisposable
    {
        protected InstrumentBase(ISynchronizedInstrument instrument)
        {
            Instrument = instrument;
        }

        protected ISynchronizedInstrument Instrument { get; }

        public void Connect()
        {
            Instrument.Connect();
        }

        public void Dispose()
        {
            Instrument.Dispose();
        }
    }
}

namespace Keysight.Uxm.Platform.Instruments.HiSlipInstrument
{
    /// <summary>Writes each query and reply of an instrument to a trace of the given name.</summary>
    public class InstrumentLogger : ISynchronizedInstrument
    {
        private readonly ISynchronizedInstrument instrument;

        private readonly TraceSource logger;

        public InstrumentLogger(ISynchronizedInstrument instrument, string name)
        {
            this.instrument = instrument;
            logger = TraceManager.Create(name);
        }

        public void Connect()
        {
            instrument.Connect();
        }

        public string Query(string command)
        {
            string reply = instrument.Query(command);
            logger.Debug($"{command} -> {reply}");
            return reply;
        }

        public void Dispose()
        {
            instrument.Dispose();
        }
    }
}
