using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver;
using Keysight.Uxm.Platform.Boards;
using Keysight.Uxm.Platform.Instruments.HiSlipInstrument;
using Keysight.Uxm.Platform.Logging;
using AgVisa32 = Keysight.ObtPhysics.NG.Core.IO.VisaIO.AgVisa32;

namespace Keysight.InstrumentServices.HeadDriver.Proxy
{
    /// <summary>
    /// Manage the connection to the CIU through a proxy application.
    /// </summary>
    internal class CiuUsbProxy
    {
        #region Properties
        /// <summary>
        /// Visa usb connection id.
        /// </summary>
        public string VisaAddress { get; set; }
        #endregion



        #region Constants and fields

        private int ciuCard = 1;

        private int ciuChannel;

        private int scpiSessionId;

        private bool Connected = false;

        /// <summary>
        /// VISA layer time-out duration for SPCI server connection and communication.
        /// </summary>
        private const int VISA_TIMEOUT = 1000; //ms

 
        /// <summary>
        /// VISA session identifier for communication with the SPCI server.
        /// </summary>
        private readonly int visaSession;

        /// <summary>
        /// Logger
        /// </summary>
        protected static TraceSource Logger = Uxm.Platform.Logging.TraceManager.Create("CiuProxy");

        object internalLock = new object();

        #endregion

        /// <summary>
        /// Construct
        /// </summary>
        public CiuUsbProxy(IHardware hw, String ciuIpAddress) 
        {

            var head = (Head)hw;

            // Built from the address as given; Open checks this string against a TCPIP descriptor
            // pattern.
            VisaAddress = "TCPIP0::" + ciuIpAddress + "::hislipCHCARD::INSTR";

            Connected = false;

            // The status returned by viOpenDefaultRM is not checked, so a failure only shows up
            // later when openPort calls viOpen.
            AgVisa32.viOpenDefaultRM(out visaSession);
       

         }

        /// <summary>
        /// Open connection with the RRH through the CIU.
        /// </summary>
        public void Open()
        {
            // Check connection settings.
            Match match = new Regex(@"TCPIP\d::(.+)::INSTR").Match(VisaAddress);
            // An address that does not match only logs and returns, so the card is left unopened
            // without an exception.
            if (!match.Success)
            {
                Logger.Error("Invalid VISA descriptor: " + VisaAddress);
                return;
            }

            // Opens the session unless it is already open; the argument is not used.
            openPort(false);

            Logger.Debug($"Open: Opening CHCARD {ciuCard}");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:OPEN? %d\n", ciuCard);
            Int32 response;
            // The value read back is only logged, so a non-zero result from CHCARD:OPEN? does not
            // stop initialization.
            AgVisa32.viScanf(scpiSessionId, "%d", out response);

            Logger.Debug($"Open: CHCARD: OPEN ? {ciuCard}. Returned: {response}");

            // Wait for head to be in the "Performing Initialization" state.
            Thread.Sleep(5000);


            /* Write memory registers required for head intialization.*/
            Logger.Debug( "CHCARD:MEM:WR? #H1000C, 4, #H0000000F\n");
            // Each write is a query, and its reply is read with viScanf before the next command so
            // replies do not queue up in the session.
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H1000C, 4, #H0000000F\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);
            Thread.Sleep(3000);
            Logger.Debug("CHCARD:MEM:WR? #H10010, 4, #H00000001\n");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H10010, 4, #H00000001\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);
            Logger.Debug("CHCARD:MEM:WR? #H10010, 4, #H00000000\n");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H10010, 4, #H00000000\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);
            Logger.Debug("CHCARD:MEM:WR? #H10008, 4, #H00000F41\n");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H10008, 4, #H00000F41\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);
            Logger.Debug("CHCARD:MEM:WR? #H10010, 4, #H00000013\n");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H10010, 4, #H00000013\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);
            Thread.Sleep(3000);
            Logger.Debug("CHCARD:MEM:WR? #H10010, 4, #H00000000\n");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H10010, 4, #H00000000\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);
            Thread.Sleep(3000);
            Logger.Debug("CHCARD:MEM:WR? #H10010, 4, #H00000013\n");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H10010, 4, #H00000013\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);
            Thread.Sleep(3000);
            Logger.Debug("CHCARD:MEM:WR? #H10008, 4, #H00000F40\n");
            AgVisa32.viPrintf(scpiSessionId, "CHCARD:MEM:WR? #H10008, 4, #H00000F40\n");
            AgVisa32.viScanf(scpiSessionId, "%d", out response);

            // Wait for head to be in the "Initialized and CPRI lock" state
            Thread.Sleep(10000);

            // The session is closed here and Connected cleared, so a second Open opens a new one.
            AgVisa32.viClose(scpiSessionId);
            lock (internalLock)
            {
                Connected = false;
            }
        }


        private void openPort(bool b)
        {

            lock (internalLock)
            {
                // Connected and scpiSessionId are only changed under the lock, so concurrent
                // callers open a single session.
                if (!Connected)
                {
                    int status = AgVisa32.viOpen(visaSession,
                                                 VisaAddress,
                                                 0,
                                                 VISA_TIMEOUT,
                                                 out scpiSessionId);
                    if (status != (int)AgVisa32.statusConstants.VI_SUCCESS)
                    {
                        // Connected stays false on failure, so the next call tries to open again.
                        throw new ApplicationException("Cannot open communication with SPCI server");
                    }

                    Connected = true;
                }

            }
        }

   
    }
}
