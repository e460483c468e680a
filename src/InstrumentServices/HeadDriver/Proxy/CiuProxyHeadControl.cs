/*
 * Keeps one CIU proxy per key, built from the CIU address and channel card (plus the head instance
 * when an ICIURRHChannel is supplied), in a static dictionary, and attaches a head-control object
 * for each head. GetInstance creates the proxy, opening a shared VISA resource manager and a
 * session when no channel object is given. It then registers the head. Open looks the head up by
 * instance, opens its channel card once, and returns an RHHardwareControl wired to that head's
 * wait and transfer callbacks. The callbacks move modem register data either as SCPI text over the
 * VISA session or through the channel object. GetInstance must run for a head instance before Open
 * or Close, or the lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver.Control;
using Keysight.UXM.Platform.CIU;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.Uxm.Platform.Logging;
using AgVisa32 = Keysight.ObtPhysics.NG.Core.IO.VisaIO.AgVisa32;

namespace Keysight.InstrumentServices.HeadDriver.Proxy
{
    /// <summary>
    /// Manage the connection to the CIU through a proxy application.
    /// </summary>
    internal sealed class CiuProxy
    {
        #region Constants and fields

        /// <summary>
        /// Logger
        /// </summary>
        protected static TraceSource Logger = Uxm.Platform.Logging.TraceManager.Create("CiuProxy");

        /// <summary>
        /// Time-out duration for VISA session opening.
        /// </summary>
        private const int VI_TIMEOUT = 1000;

        /// <summary>
        /// Time-out duration for VISA session communication (20 secs). 
        /// </summary>
        private const int VI_SESSION_TIMEOUT = 20000;

        /// <summary>
        /// Maps each proxy name to its proxy; entries are added by GetInstance and never removed
        /// here, so later calls with the same key reuse the same session and head list.
        /// </summary>
        private static Dictionary<String, CiuProxy> _ciuProxyDic = new Dictionary<string, CiuProxy>();

        /// <summary>
        /// Handle of the VISA default resource manager, shared by every proxy's session; opened by
        /// the first successful VisaOpen.
        /// </summary>
        private static int _visaDefaultRsrcMngr = 0;

        /// <summary>
        /// Set only after viOpenDefaultRM succeeds, so a failed attempt is retried by the next
        /// VisaOpen.
        /// </summary>
        private static bool _visaDefaultRsrcMngrOpened = false;

        /// <summary>
        /// Filled by VisaOpen; stays 0 on the channel-object path. Each head control copies this
        /// value when it is created in GetInstance.
        /// </summary>
        private int _visaSession = 0;

        /// <summary>
        /// When non-null, modem traffic and channel card handling go through this object instead of
        /// the VISA session.
        /// </summary>
        private ICIURRHChannel _ciuRrhChannel = null;

        #endregion

        #region Properties

        /// <summary>
        /// Visa connection session.
        /// </summary>
        private int VisaSession { get { return _visaSession; } }

        /// <summary>
        /// Visa connection id.
        /// </summary>
        private String VisaAddress { get; set; }

        /// <summary>
        /// Identification key for this CIU proxy
        /// </summary>
        private String ProxyName { get; set; }

        /// <summary>
        /// Proxy object for the CIU RRH channel manipulation.
        /// </summary>
        private ICIURRHChannel CiuRrhChannel { get { return _ciuRrhChannel; } }
        #endregion

        /// <summary>
        /// Lock object used when opening the VISA session.
        /// </summary>
        private object _thisLock = new Object();

        /// <summary>
        /// RRH List for this Ciu Proxy.
        /// </summary>
        private List<CiuProxyHeadControl> _headList = new List<CiuProxyHeadControl>();

        /// <summary>
        /// Channel card List for this Ciu Proxy.
        /// </summary>
        private List<int> _channelCardList = new List<int>();

        #region Construction
        /// <summary>
        /// Private constructor.
        /// </summary>
        private CiuProxy() { }
        #endregion

        #region Overrided methods.
        public override string ToString()
        {
            // Returns the dictionary key, for example "Proxy CIU::A::2" for address A and card 2.
            return ProxyName;
        }
        #endregion

        #region Singleton Method
        /// <summary>
        /// Gets the CIU Proxy instance.
        /// </summary>
        public static CiuProxy GetInstance(Head head, uint headInst, ICIURRHChannel ciuRrhChannel)
        {
            // Checked before the key is built, because the key reads the head's CIU address and
            // card.
            if (head == null)
            {
                throw new ArgumentNullException("head", "RRH hardware configuration information is null.");
            }

            // Check if Ciu Proxy for this RRH device was already created.
            string proxyName = (ciuRrhChannel == null)?
                                string.Format("Proxy CIU::{0}::{1}", head.CiuAddress, head.CiuChannel.Card):
                                string.Format("Proxy CIU::{0}::{1}::{2}", head.CiuAddress, head.CiuChannel.Card, headInst);
            // Without a channel object, all heads on the same address and card share one proxy and
            // one VISA session, for example "Proxy CIU::A::3". With one, the head instance is
            // appended ("Proxy CIU::A::3::5"), so each instance gets its own proxy.
            if (!_ciuProxyDic.ContainsKey(proxyName))
            {
                // Only a new key reaches this branch; an existing proxy skips the address check
                // and the VISA open.
                Logger.Debug("Creating " + proxyName + " ...");
                CiuProxy proxy = new CiuProxy();

                // Check connection settings.
                proxy.VisaAddress = string.Format("TCPIP0::{0}::hislipCHCARD::INSTR",
                                                  head.CiuAddress);
                // The VISA address is built and checked even on the channel-object path, where it
                // is not used to open a session.
                proxy.ProxyName = proxyName;

                // A null or empty CIU address yields "TCPIP0::::hislipCHCARD::INSTR". The (.+)
                // group cannot match that, so such an address is rejected here.
                Match match = new Regex(@"TCPIP\d::(.+)::hislipCHCARD::INSTR").Match(proxy.VisaAddress);
                if (!match.Success)
                {
                    // Thrown before the proxy is added to the dictionary, so nothing is cached and
                    // a later call starts over.
                    throw new ArgumentException("Invalid CIU VISA address "
                        + proxy.VisaAddress, "CiuAddress");
                }
                
				
				// Any exception from VisaOpen also leaves the dictionary unchanged.
				if (ciuRrhChannel == null)
				{
					// Open only Visa connection. CIU channel card connection will be
					// open later in Open method.
					proxy.VisaOpen();
				}
				else
				{
					// The supplied channel object is kept only on a newly created proxy; later
					// calls with the same key reuse the stored one.
					proxy._ciuRrhChannel = ciuRrhChannel;
				}
				
                // Added only after the address check and connection setup succeed.
                _ciuProxyDic.Add(proxy.ProxyName, proxy);
            }

            // Create the head control
            CiuProxyHeadControl headControl = new CiuProxyHeadControl(head, headInst,
                _ciuProxyDic[proxyName].VisaSession, _ciuProxyDic[proxyName].CiuRrhChannel);

            // Check if head control is already on head proxy list.
            if (!_ciuProxyDic[proxyName]._headList.Contains(headControl))
            {
                // Contains uses Equals (instance ID, CIU address and channel), so calling again
                // for the same head does not add a duplicate.
                Logger.Debug(string.Format("Adding {0} into {1} ...",
                    headControl, _ciuProxyDic[proxyName]));
                // The stored head control holds the session handle read at this call; an existing
                // entry keeps its own.
                _ciuProxyDic[proxyName]._headList.Add(headControl);
            }

            // The same instance is returned for every call with the same key, whichever head
            // triggered it.
            return _ciuProxyDic[proxyName];
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Open connection with the Rrh.
        /// </summary>
        /// <returns>Rrh Hardware control driver.</returns>
        public unsafe RHHardwareControl Open(UInt32 usbProxyPort, UInt32 headInst)
        {
            // Throws InvalidOperationException if GetInstance has not registered this head
            // instance on this proxy.
            CiuProxyHeadControl headControl = GetHeadControl(headInst);

            // Check if channel card is already open.
            if (!_channelCardList.Contains(headControl.HeadInfo.CiuChannel.Card))
            {
                // On the channel-object path the card connection is assumed to exist, and the card
                // is only recorded.
                if (CiuRrhChannel == null)
                {
                    Logger.Debug(string.Format("Opening connection with CIU channel card {0} ...", 
                                               headControl.HeadInfo.CiuChannel.Card));
                    // Sends the card number, for example "CHCARD:OPEN? 2\n", then reads back an
                    // integer where 0 means success.
                    AgVisa32.viPrintf(VisaSession, string.Format("CHCARD:OPEN? {0}\n",
                           headControl.HeadInfo.CiuChannel.Card));
                    int response = 0;
                    AgVisa32.viScanf(VisaSession, "%d", out response);
                    if (response != 0)
                    {
                        // The card is not recorded when this throws, so the next Open retries the
                        // command.
                        throw new ApplicationException(string.Format(
                            "Error {0} opening connection with CIU channel card {1}.",
                            response, headControl.HeadInfo.CiuChannel.Card));
                    }
                }
                else
                {
                    Logger.Debug(string.Format("Connection with CIU channel card {0} already stablished ...",
                        headControl.HeadInfo.CiuChannel.Card));
                }

                // The Contains guard keeps each card in the list at most once, so heads sharing a
                // card send the open command only once.
                _channelCardList.Add(headControl.HeadInfo.CiuChannel.Card);
            }

            Logger.Debug(string.Format("Creating hardware control for the head instance {0} ...", headInst));

            // The returned driver calls back into this head's ModemProxyWaitDelegate and
            // ModemProxyTransferDelegate for every modem operation; usbProxyPort is passed through
            // unchanged.
            return new RHHardwareControl(headInst,
                                        usbProxyPort,
                                        headControl.ModemProxyWaitDelegate,
                                        headControl.ModemProxyTransferDelegate);
        }

        /// <summary>
        /// Only forgets the card; no command is sent and the VISA session stays open. Closing any
        /// head on a card makes the next Open on that card send CHCARD:OPEN? again.
        /// </summary>
        public void Close(UInt32 headInst)
        {
            CiuProxyHeadControl headControl = GetHeadControl(headInst);

            _channelCardList.Remove(headControl.HeadInfo.CiuChannel.Card);
        }
        #endregion

        #region Private Methods
        private CiuProxyHeadControl GetHeadControl(UInt32 id)
        {
            // Matches on instance ID alone and returns the first head found.
            CiuProxyHeadControl hCtrl = _headList.Find(h => h.ID.Equals(id));
            if (hCtrl == null)
            {
                throw new InvalidOperationException(
                    string.Format("The RRH {0} cannot be found.", id)
                    );
            }

            return hCtrl;
        }

        /// <summary>
        /// Open the Visa connection if it's not already open.
        /// </summary>
        private void VisaOpen()
        {
            // Serializes the resource manager check and the session open made through this proxy.
            lock (_thisLock)
            {
                int statusVi = 0;
                if (!_visaDefaultRsrcMngrOpened)
                {
                    statusVi = AgVisa32.viOpenDefaultRM(out _visaDefaultRsrcMngr);
                    if (statusVi != (int)AgVisa32.statusConstants.VI_SUCCESS)
                    {
                        throw new ApplicationException(
                            string.Format("VISA default resources manager cannot be opened ({0}).",
                                statusVi));
                    }
                    _visaDefaultRsrcMngrOpened = true;
                }

                Logger.Debug("Opening VISA session with " + VisaAddress + " ...");
                // VI_TIMEOUT (1000 ms) bounds the open itself; a failure throws with the VISA
                // status code.
                if ((statusVi = AgVisa32.viOpen(_visaDefaultRsrcMngr,
                                                VisaAddress,
                                                0,
                                                VI_TIMEOUT,
                                                out _visaSession)) != (int)AgVisa32.statusConstants.VI_SUCCESS)
                {
                    throw new ApplicationException(
                        string.Format("VISA session cannot be opened with {0} ({1}).",
                            VisaAddress, statusVi));
                }

                // Configure VISA session time-out.
                int previousTimeout = 0;
                // Sets the I/O timeout to 20000 ms only when the current value could be read and
                // differs from it.
                if (AgVisa32.viGetAttribute(_visaSession, AgVisa32.applicationConstants.VI_ATTR_TMO_VALUE,
                                            out previousTimeout) == (int)AgVisa32.statusConstants.VI_SUCCESS
                    && previousTimeout != VI_SESSION_TIMEOUT)
                {
                    Logger.Debug(string.Format("Setting connection timeout to {0} ms (was {1} ms)",
                        VI_SESSION_TIMEOUT, previousTimeout));
                    AgVisa32.viSetAttribute(_visaSession, AgVisa32.applicationConstants.VI_ATTR_TMO_VALUE,
                        VI_SESSION_TIMEOUT);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Carries one head's identity and connection handles, and implements the modem callbacks the
    /// driver invokes. Equality and hashing use the instance ID, CIU address and CIU channel, so
    /// lists can detect repeated registrations.
    /// </summary>
    internal class CiuProxyHeadControl : IEquatable<CiuProxyHeadControl>
    { 
        /// <summary>
        /// Logger
        /// </summary>
        protected static TraceSource Logger = Uxm.Platform.Logging.TraceManager.Create("CiuProxy");

        #region Properties
        /// <summary>
        /// Visa connection session.
        /// </summary>
        private int VisaSession { get; set; }
        
        /// <summary>
        /// The channel number within the card; it is the first argument of every VISA modem
        /// command.
        /// </summary>
        private int CiuChannel { get { return (int)HeadInfo.CiuChannel.Channel; } }

        /// <summary>
        /// Proxy object for the CIU RRH channel manipulation.
        /// </summary>
        private ICIURRHChannel CiuRrhChannel { get; set; }

        /// <summary>
        /// Proxied head information.
        /// </summary>
        public Head HeadInfo { get; private set; }

        /// <summary>
        /// ID of the RRH
        /// Corresponds to the RRH instance.
        /// </summary>
        public UInt32 ID { get; private set; }
        #endregion

        /// <summary>
        /// visaSession is 0 when a channel object is used; the two handles select the path each
        /// callback takes.
        /// </summary>
        public CiuProxyHeadControl(Head headInfo, UInt32 headInst, int visaSession, ICIURRHChannel ciuRrhChannel)
        {
            HeadInfo = headInfo;
            ID = headInst;
            VisaSession = visaSession;
            CiuRrhChannel = ciuRrhChannel;
        }

        public override string ToString()
        {
            return string.Format("RRH{0} [{1}::{2}::{3}",
                ID, HeadInfo.CiuAddress, HeadInfo.CiuChannel.Card, HeadInfo.CiuChannel.Channel);
        }

        #region Overloaded method
        /// <summary>
        /// Override Equal method for a specific CiuProxy client.
        /// </summary>
        public bool Equals(CiuProxyHeadControl other)
        {
            // A null argument, including a non-matching type passed through Equals(Object),
            // compares unequal.
            if (other != null)
            {
                // Uses the same three fields as GetHashCode, so equal objects produce equal hash
                // codes.
                if (this.ID.Equals(other.ID)
                    && this.HeadInfo.CiuAddress.Equals(other.HeadInfo.CiuAddress)
                    && this.HeadInfo.CiuChannel.Equals(other.HeadInfo.CiuChannel))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Override Equal method for a specific CiuProxy client.
        /// </summary>
        public override bool Equals(Object obj)
        {
            return Equals(obj as CiuProxyHeadControl);
        }

        /// <summary>
        /// Override Get Hash code.
        /// </summary>
        public override int GetHashCode()
        {

            // Combines the fields with the usual multiply-by-31 scheme; in the default unchecked
            // context any int overflow wraps instead of throwing.
            int hash = 23;
            hash = (hash * 31) + ID.GetHashCode();
            hash = (hash * 31) + HeadInfo.CiuAddress.GetHashCode();
            hash = (hash * 31) + HeadInfo.CiuChannel.GetHashCode();

            return hash;
         }
        #endregion

        /// <summary>
        /// RRH hardware OMNI call-back for Modem transferring function
        /// </summary>
        public unsafe void ModemProxyTransferDelegate(
            RHHardwareControl headHWCtrl,
            UInt32 instNum,
            UInt16 reg,
            Byte* pData,
            UInt32 dataSize,
            Boolean isRead,
            UInt32 timeout)
        {
            timeout = 4000;

            byte error = 0; // Error code returned from STATION CARD


            // Sized to the caller's byte count; for a read it is filled from the reply, for a
            // write it receives the bytes from pData.
            byte[] data = new Byte[dataSize];
            if (isRead)
            {// Read data
                // Room for two hex digits per byte plus one, for example 9 characters for a 4-byte
                // read.
                StringBuilder responseStr = new StringBuilder(2 * (int)dataSize + 1);
                string response = String.Empty;
                if (CiuRrhChannel == null)
                {
                    // The three writes build one command line; channel 1, register 16 and 4 bytes
                    // give "CHCARD:MODEM:RD? 1,16,4\n".
                    VisaWrite("CHCARD:MODEM:RD? %d,", CiuChannel);
                    VisaWrite("%d,", reg);
                    VisaWrite("%d\n", (Int32)dataSize);

                    // The reply begins with an error code and a comma; the remaining text is read
                    // as one string of hex digits.
                    VisaRead("%d,", out error);
                    int status = AgVisa32.viScanf(VisaSession, "%t", responseStr);
                    response = responseStr.ToString();
                    // Fails on a VISA error, a non-zero device code or too few characters, for
                    // example fewer than 8 for 4 bytes.
                    if (status != (int)AgVisa32.statusConstants.VI_SUCCESS
                        || error != 0 || response.Length < 2 * dataSize)
                    {
                        Logger.Error(string.Format("Modem read error, error code: {0}, response length: {1}", error, response.Length));
                        throw new ApplicationException(
                           string.Format("Modem read error {0}.", error));
                    }

                    // Each two-character pair becomes one byte: "0A1B" gives 0x0A then 0x1B. Any
                    // characters beyond 2*dataSize are ignored.
                    for (Int32 i = 0; i < (Int32)dataSize; i++)
                    {
                        data[i] = Byte.Parse(response.Substring(i * 2, 2),
                                             NumberStyles.AllowHexSpecifier);
                    }
                }
                else
                {
                    // The out parameter replaces the buffer allocated above; if it holds fewer
                    // than dataSize bytes, the following Marshal.Copy throws.
                    CiuRrhChannel.ReadModem(reg, Convert.ToInt32(dataSize), out data);
                }
                // The caller's native buffer must hold at least dataSize bytes.
                Marshal.Copy(data, 0, (IntPtr)pData, (Int32)dataSize);
            }
            else
            {// Write data
                if (CiuRrhChannel == null)
                {
                    // The command prefix is sent without a line end; the data block or a bare
                    // newline below completes it.
                    VisaWrite("CHCARD:MODEM:WR? %d,", CiuChannel);
                    VisaWrite("%d,", reg);
                    VisaWrite("%d", (Int32)dataSize);
                }

                if (dataSize > 0)
                {
                    // Copies the caller's bytes into a managed array, which the VISA and channel
                    // calls require.
                    Marshal.Copy((IntPtr)pData, data, 0, (Int32)dataSize);
                    if (CiuRrhChannel == null)
                    {
                        // The byte count is placed into the format string, so 4 bytes gives
                        // ",%4b\n" and sends exactly the copied array.
                        VisaWrite(string.Format(",%{0}b\n", dataSize), data);
                    } 
                    else
                    {
                        CiuRrhChannel.WriteModem(reg, data, 0, Convert.ToInt32(dataSize));
                    }
   
                }
                else
                {
                    // A zero-length write still completes the command, so the device sees a valid
                    // request and replies with an error code.
                    if (CiuRrhChannel == null)
                    {
                        VisaWrite("\n");
                    }
                    else
                    {
                        CiuRrhChannel.WriteModem(reg, null, 0, 0);
                    }
                }

                // Only the VISA path reads a reply; the channel object reports failures itself.
                if (CiuRrhChannel == null)
                {
                    // A failed VISA read or a non-zero device code both end in an exception.
                    if (!VisaRead("%d", out error) || error != 0)
                    {
                        Logger.Error(string.Format("Modem read error, error code: {0}", error));
                        throw new ApplicationException(
                            string.Format("Modem read error {0}.", error));
                    }
                }
            }
        }


        /// <summary>
        /// RRH hardware OMNI call-back function declaration for proxy Modem waiting.
        /// </summary>
        public Boolean ModemProxyWaitDelegate(
            RHHardwareControl rhHwCtrl,
            UInt32 instNum,
            Boolean isRxWait,
            UInt32 timeout)
        {
            // Both paths use 500 whatever the caller passed. Channel 1 waiting for Rx sends
            // "CHCARD:MODEM:WAIT? 1,1,500\n".
            timeout = 500;

            if (CiuRrhChannel == null)
            {
                VisaWrite(string.Format("CHCARD:MODEM:WAIT? {0},{1},{2}\n", CiuChannel,
                                        isRxWait ? 1 : 0, timeout));
                byte error, status;
                // The reply is "error,status"; the error is read up to the comma and the status
                // follows.
                VisaRead("%d,", out error);
                VisaRead("%d", out status);
                // Only the error code is checked; the status value decides the result below.
                if (error != 0)
                {
                    Logger.Error(string.Format("Modem read error, error code: {0}", error));
                    throw new ApplicationException(
                        string.Format("Modem read error {0}.", error));
                }

                // Any non-zero status counts as ready; 0 counts as not ready.
                return status != 0;
            }
            else
            {
                // Returns whatever the channel object reports for the same fixed 500 timeout.
                return CiuRrhChannel.ModemWait(isRxWait, Convert.ToInt32(timeout));
            }
        }

        /// <summary>
        /// Failures are logged and reported through the return value, which only the modem write
        /// checks, so other callers see the out value that viScanf left.
        /// </summary>
        private bool VisaRead(String msgFrmt, out byte data)
        {
            // The out byte is assigned even when the call fails, so callers always have a value to
            // test.
            int status = AgVisa32.viScanf(VisaSession, msgFrmt, out data);
            if (status != (int)AgVisa32.statusConstants.VI_SUCCESS)
            {
                Logger.Error(string.Format("VISA read error {0}", status));
                return false;
            }

            return true;
        }


        /// <summary>
        /// Formats one integer into the command. On failure it logs and returns false; the callers
        /// shown do not check the result.
        /// </summary>
        private bool VisaWrite(String msgFrmt, int data)
        {
            int status = AgVisa32.viPrintf(VisaSession, msgFrmt, data);
            if (status != (int)AgVisa32.statusConstants.VI_SUCCESS)
            {
                Logger.Error(string.Format("VISA write error {0}", status));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the byte array, using a format string that already contains the element count.
        /// </summary>
        private bool VisaWrite(String msgFrmt, byte[] data)
        {
            int status = AgVisa32.viPrintf(VisaSession, msgFrmt, data);
            if (status != (int)AgVisa32.statusConstants.VI_SUCCESS)
            {
                Logger.Error(string.Format("VISA write error {0}", status));
                return false;
            }

            return true;
        }
      
        /// <summary>
        /// Sends the string as the format itself; it is used for the bare newline and the
        /// preformatted wait command, neither of which contains a '%'.
        /// </summary>
        private bool VisaWrite(String msgFrmt)
        {
            int status = AgVisa32.viPrintf(VisaSession, msgFrmt);
            if (status != (int)AgVisa32.statusConstants.VI_SUCCESS)
            {
                Logger.Error(string.Format("VISA write error {0}", status));
                return false;
            }

            return true;
        }
    }
}
