using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Keysight.HiSlip.Client.Instruments;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver;
using Keysight.InstrumentServices.HeadDriver.Control;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.Uxm.Platform.Boards;
using Keysight.Uxm.Platform.Instruments.HiSlipInstrument;
using Keysight.Uxm.Platform.Logging;

namespace Keysight.InstrumentServices.HeadDriver.Proxy
{
    /// <summary>
    /// Manage the connection to the CIU through a proxy application.
    /// </summary>
    internal class CiuProxyHislip
    {

        #region Constants and fields
        /// <summary>
        /// RRH hardware control driver waiting function call-back delegate.
        /// </summary>
        private readonly RHHardwareControl.ModemProxyWaitDelegate waitDelegate;

        /// <summary>
        /// RRH hardware control driver transferring function call-back delegate.
        /// </summary>
        private readonly RHHardwareControl.ModemProxyTransferDelegate transferDelegate;

        private readonly IInstrumentCiuChCard chCardInstrument;

        /// <summary>
        /// Channel card number used by Open; always card 1 in this class.
        /// </summary>
        private int ciuCard = 1;

        /// <summary>
        /// Never assigned here, so modem calls use channel 0.
        /// </summary>
        private int ciuChannel;

        private int scpiSessionId;

        private bool Connected = false;

        private readonly int visaSession;

        /// <summary>
        /// Logger
        /// </summary>
        protected static TraceSource Logger = Uxm.Platform.Logging.TraceManager.Create("CiuProxy");
        #endregion

        /// <summary>
        /// Construct
        /// </summary>
        public CiuProxyHislip(IHardware hw, String ciuIpAddress) 
        {

            // The cast throws InvalidCastException if the hardware is not a Head.
            var head = (Head)hw;

            var hislipInstrument = new CclSyncInstrument(ciuIpAddress, "hislipCHCARD");
            var instrumentLoggerHislip = new InstrumentLogger(hislipInstrument, "CclSyncInstrument");
            IInstrumentCiuChCard instrumentCiuChCard = new InstrumentCiuChCard(instrumentLoggerHislip);
            chCardInstrument = instrumentCiuChCard;
            // Connecting in the constructor means a failed connection throws before the object
            // exists.
            chCardInstrument.Connect();
        }



        /// <summary>
        /// Open connection with the RRH through the CIU.
        /// </summary>
        /// <returns>RRH Hardware control driver.</returns>
        public unsafe RHHardwareControl Open(int comNum)
        {
                // Open the CIU channel card. 
                chCardInstrument.Open(ciuCard);

                /* Write memory registers required for head intialization.*/
                chCardInstrument.ChCardMemWrite("#H1000C", "#H0000000F");
                // The card is given three seconds after each pause point so the preceding register
                // write takes effect before the next step; shortening or dropping these pauses
                // changes the timing the head sees during start-up.
                Thread.Sleep(3000);
                chCardInstrument.ChCardMemWrite("#H10010", "#H00000001");
                // Register 0x10010 is pulsed to 1 and back to 0 before 0x10008 is written; the
                // order of these writes is kept as shown.
                chCardInstrument.ChCardMemWrite("#H10010", "#H00000000");
                chCardInstrument.ChCardMemWrite("#H10008", "#H00000F41");
                chCardInstrument.ChCardMemWrite("#H10010", "#H00000013");
                Thread.Sleep(3000);
                chCardInstrument.ChCardMemWrite("#H10010", "#H00000000");
                Thread.Sleep(3000);
                // 0x10010 goes 0x13, 0, 0x13 with a three-second pause around each change, so this
                // sequence takes at least twelve seconds in total.
                chCardInstrument.ChCardMemWrite("#H10010", "#H00000013");
                Thread.Sleep(3000);
                chCardInstrument.ChCardMemWrite("#H10008", "#H00000F40");

            // Instance 0 is always passed here; the callbacks ignore instNum, so every call goes
            // to the same channel card.
            return new RHHardwareControl(0,
                                        (UInt32)comNum,
                                        lanWaitDelegate,
                                        lanTransferDelegate);

        }


        /// <summary>
        /// RRH hardware OMNI call-back for Modem transferring function
        /// </summary>
        /// <param name="rhHwCtrl">RRH hardware control driver instance (not used).</param>
        /// <param name="instNum">RRH instance number (not used).</param>
        /// <param name="reg">Register of communication with RRH.</param>
        /// <param name="pData">Buffer for data read or data to be written.</param>
        /// <param name="dataSize">Amount of data read or written.</param>
        /// <param name="isRead">Operation mode = read.</param>
        /// <param name="timeout">Communication timeout.</param>
        private unsafe void lanTransferDelegate(
                             RHHardwareControl rhHwCtrl,
                             UInt32 instNum,
                             UInt16 reg,
                             Byte* pData,
                             UInt32 dataSize,
                             bool isRead,
                             UInt32 timeout)
        {
            Logger.Debug($"lanTransferDelegate: instNum = {instNum}," +
                $" reg = {reg}, dataSize = {dataSize}, isRead = {isRead}, timeout = {timeout}");

            // Sized from dataSize, so a zero-length transfer makes an empty buffer and both copies
            // are skipped or copy nothing.
            Byte[] data = new Byte[dataSize];
      
        
            if (isRead)
            {// Read data
                string response;
                try {
                    // ArgumentException from the instrument is rewrapped as HeadException so the
                    // head driver sees one exception type; other exception types pass through
                    // unchanged.
                    response = chCardInstrument.ReadModem(ciuChannel, reg, (int)dataSize);
                }
                catch(ArgumentException ex)
                {
                    throw new HeadException(ex.Message, ex);
                }
                for (Int32 i = 0; i < dataSize; ++i)
                {
                    // The response is taken as two hex characters per byte, for example "0AFF" for
                    // dataSize 2 gives 0x0A, 0xFF; a response shorter than 2 * dataSize characters
                    // throws from Substring.
                    data[i] = Byte.Parse(response.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
                }
                Marshal.Copy(data, 0, (IntPtr)pData, (Int32)dataSize);
            }
            else
            {// Write data
                // The pointer is only read when there is data to copy; an empty write still
                // reaches WriteModem with a zero-length array.
                if (dataSize > 0)
                    Marshal.Copy((IntPtr)pData, data, 0, (Int32)dataSize);
                try {
                    chCardInstrument.WriteModem(ciuChannel, reg, data);
                }
                catch (ArgumentException ex)
                {
                    throw new HeadException(ex.Message, ex);
                }
            }
           
        }



        /// <summary>
        /// RRH hardware OMNI call-back function declaration for proxy Modem waiting.
        /// </summary>
        /// <param name="rhHwCtrl">RRH hardware control driver instance (not used).</param>
        /// <param name="instNum">RRH instance number (not used).</param>
        /// <param name="isRxWait">Operation mode; true: waiting for Rx, false: waiting for Tx.</param>
        /// <param name="timeout">Communication timeout.</param>
        private bool lanWaitDelegate(
                     RHHardwareControl rhHwCtrl,
                     UInt32 instNum,
                     bool isRxWait,
                     UInt32 timeout)
        {
            Logger.Debug($"lanWaitDelegate: instNum = {instNum}, isRxWait = {isRxWait}, timeout = {timeout}");

            try {
                // The wait timeout is passed through unchanged from the head driver.
                return chCardInstrument.WaitModem(ciuChannel, isRxWait, timeout);
            }
            catch (ArgumentException ex)
            {
                throw new HeadException(ex.Message, ex);
            }
           
        }

      
  }
}
