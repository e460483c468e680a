/*
 * Polls one head on a repeating timer and raises events when it stops answering or its LO power
 * falls too low. The timer starts disabled and runs only while MonitorConnection is true. Each
 * tick checks status first and reads the LO detector only when status succeeds. Events are raised
 * on the timer's thread-pool callback, with null event data.
 */
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.Uxm.Platform.Logging;
using System;
using System.Diagnostics;
using System.Timers;

namespace Keysight.InstrumentServices.HeadDriver.Control
{
    internal class HeadMonitor : IDisposable
    {
        protected static TraceSource Logger = TraceManager.Create("HeadMonitor");

        /// <summary>
        /// Fires every period milliseconds, 10 s by default, and rearms itself because AutoReset is
        /// true.
        /// </summary>
        private Timer InactivityTimer;
        private IHeadDriver myHead;

        public event EventHandler Disconnected;
        public event EventHandler LO_Disconnected;

        public bool MonitorConnection
        {
            get { return InactivityTimer.Enabled; }
            set { InactivityTimer.Enabled = value; }
        }
        private string HeadSerialNumber { get; set; }

        public HeadMonitor(IHeadDriver head, double period = 10000)
        {
            myHead = head;
            InactivityTimer = new Timer(period);
            // Polling starts off, so a caller must set MonitorConnection to true to begin.
            MonitorConnection = false;
            InactivityTimer.Elapsed += OnTimedEvent;
            InactivityTimer.AutoReset = true;
        }

        /// <summary>
        /// This method is called when periodic timer intervals runs out and tested the connection to the UXM.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            
            var rc = 0;
            uint[] status = new uint[5];
            // Any nonzero return is treated as a lost connection; the five status words are not
            // examined.
            rc = myHead.RhSession.GetStatus(status, false);
            if (rc != 0)
            {
                Disconnected?.Invoke(this, null);
            }
            else
            {
                uint LOpower = 0;
                // A failed LO read also counts as a disconnect and skips the threshold check.
                rc = myHead.RhSession.ReadAbus(RH_Abus.DetectorLo, out LOpower);
                if (rc != 0)
                {
                    Logger.Error($"Error ({rc}) reading LO power detector in head: {myHead.HeadConfig.SerialNumber}");
                    Disconnected?.Invoke(this, null);
                    return;
                }
                // A reading below 500 raises LO_Disconnected instead, and the timer keeps running.
                if (LOpower < 500)
                {
                    Logger.Error($"LO power detector readed ({LOpower}) is less than threshold (500) in head: {myHead.HeadConfig.SerialNumber}");
                    LO_Disconnected?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// calls the same method as dispose
        /// </summary>
        public void Close()
        {
            // Close and Dispose do the same thing.
            Dispose();
        }

        /// <summary>
        /// This object has a timer that should be properly destroyed
        /// </summary>
        /// <param name="disposing"></param>
        protected void Dispose(bool disposing)
        {
            // Only the disposing path closes the timer; Dispose(false) does nothing.
            if (disposing == true)
            {
                if (InactivityTimer != null)
                {
                    InactivityTimer.Close();
                }
            }
        }
        /// <summary>
        /// Calls the Dispose method line above
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
