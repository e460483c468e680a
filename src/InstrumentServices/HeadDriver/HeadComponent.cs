using System;
using System.Collections.Generic;
using System.Threading;
using Keysight.InstrumentServices.Abstractions;
using Keysight.InstrumentServices.Common;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.Common.StatusReporting.Messages;
using Keysight.InstrumentServices.CiuDriverWrapper;
using Keysight.UXM.Platform.CIU;
using Keysight.Uxm.Platform.Logging;

namespace Keysight.InstrumentServices.HeadDriver
{
    /// <summary>
    /// Wraps one head driver on a CIU channel and caches the last configured frequency, power and
    /// gains per direction so callers can read the gains back without asking the hardware again.
    /// </summary>
    public class HeadComponent : IHeadComponent
    {
        /// <summary>
        /// Shares the "RrhManager" trace source name with HeadContainer, so both write to one log.
        /// </summary>
        protected static System.Diagnostics.TraceSource Logger = Keysight.Uxm.Platform.Logging.TraceManager.Create("RrhManager");

        private readonly ICiuComponent ciuComponent;

        private Keysight.InstrumentServices.Common.Domain.CiuChannel channel;

        private double currentFrequency;

        /// <summary>
        /// Holds one power per direction; a direction that has never been configured has no entry.
        /// </summary>
        private Dictionary<Keysight.InstrumentServices.Common.Domain.Direction, double> currentPower;

        /// <summary>Gets a temperature compensation state.</summary>
        private bool TemperatureCompensationState { get; set; }

        /// <summary>
        /// Gains returned by the last Configure call for each direction; GetGains only serves
        /// these.
        /// </summary>
        private Dictionary<Keysight.InstrumentServices.Common.Domain.Direction, double> gains;

        /// <summary>
        /// Serialises the detector, loopback, trigger, modem, firmware and temperature calls to the
        /// driver; Configure, SetMode and the latch calls do not take it.
        /// </summary>
        private object headLock = new object();

        /// <summary>Initializes a new instance of the <see cref="HeadComponent" /> class.</summary>
        /// <param name="driver">The driver.</param>
        /// <param name="ciuComponent">Ciu Component</param>
        /// <exception cref="ArgumentNullException">if any parameters are null.</exception>
        public HeadComponent(IHeadDriver driver, ICiuComponent ciuComponent)
        {
            this.Driver = driver ?? throw new ArgumentNullException(nameof(driver));
            this.ciuComponent = ciuComponent ?? throw new ArgumentNullException(nameof(ciuComponent));

            // The channel is read once here, so hot-swap matching and power-on always use the
            // channel the driver had at construction.
            this.channel = driver.HeadConfig.CiuChannel;
            this.Connectors = driver.HeadConfig.Connectors.AsReadOnly();
            this.IsConnected = false;

            this.currentPower = new ();
            this.gains = new ();

            // Driver state changes are raised again with this component as the sender, so
            // subscribers see the component and not the driver.
            Driver.StateChanged += (sender, e) => this.OnStateChanged(e);
            
            // By default temperature compensation is enabled
            TemperatureCompensationState = true;
        }

        /// <summary>
        /// Runs for every hot-swap event the CIU raises and acts only on one for this card and
        /// channel.
        /// </summary>
        private void CiuComponent_RrhHotSwapped(object sender, RemoteRadioHeadHotSwapEventArgs e)
        {
            // The card is cast to uint to compare with the channel's card number; Swapped must be
            // true, so other hot-swap events are ignored.
            if (e.Swapped && (uint) e.Card == this.channel.Card && e.Channel == this.channel.Channel)
            {
                // The sender is used only in the log text; if it is not an ICiuComponent the cast
                // yields null and the message shows an empty name.
                ICiuComponent ciu = sender as ICiuComponent;

                Logger.Warning($"{ciu} has lost connection with RRH connected to card {e.Card} channel {e.Channel}");

                Keysight.InstrumentServices.Common.StatusReporting.Messages.EventLogger.SendAssertEventMsg(
                  Keysight.Uxm.Platform.Messages.Messages.AssertionEventCode.RrhLogicFail,
                  Keysight.Uxm.Platform.Messages.LogDataBuilders.AssertState.NonOperational,
                  this,
                  "Connection has been lost");

                // Subscribers hear Fail first, and only after that is the driver set Offline, so
                // the failure reason reaches them before the plain state change.
                this.OnStateChanged(new InstrumentStateChangedEventArgs(InstrumentState.Fail, $"{this}, Connection has been lost"));

                Driver.State = InstrumentState.Offline;
            }
        }

        /// <summary>Gets the driver.</summary>
        public IHeadDriver Driver { get; }

        /// <summary>Sets the attenuator modulation.</summary>
        /// <param name="c">Parameter includes other details such as if its a internal head or external head which has both multipurpose and trigger ports.</param>
        /// <param name="headIndex">Head Index of the attenuator modulation or this represents latch or internal path.</param>
        /// <param name="offset">The offset.</param>
        public void SetAttModOffset(Connector c, int headIndex, int offset)
        {
            // The connector is not used; the call depends only on the head index.
            Driver.SetAttModOffset(headIndex, offset);
        }

        /// <summary>Writes the Latch.</summary>
        /// <param name="c">The Connector.</param>
        /// <param name="latchName">Name of the latch.</param>
        /// <param name="value">The value.</param>
        public void WriteLatch(Connector c, string latchName, ulong value)
        {  
            Driver.WriteLatch(latchName, value);
        }

        /// <summary>Writes the Latch Lock.</summary>
        /// <param name="c">The Connector.</param>
        /// <param name="latchName">Name of the latch.</param>
        /// <param name="value">The value.</param>
        public void WriteLatchLock(Connector c, string latchName, bool value)
        {
            Driver.WriteLatchLock(latchName, value);
        }

        /// <summary>Reads the Latch.</summary>
        /// <param name="c">The Connector.</param>
        /// <param name="latchName">Name of the latch.</param>
        /// <param name="value">The value.</param>
        public void ReadLatch(Connector c, string latchName, out ulong value)
        {
            Driver.ReadLatch(latchName, out value);
        }

        /// <summary>Reads the Latch Lock.</summary>
        /// <param name="c">The Connector.</param>
        /// <param name="latchName">Name of the latch.</param>
        /// <param name="value">The value.</param>
        public void ReadLatchLock(Connector c, string latchName, out bool value)
        {
            Driver.ReadLatchLock(latchName, out value);
        }

        /// <summary>Gets the connected Status.</summary>
        public bool IsConnected { get; private set; }

        /// <summary>Gets the available Connectors.</summary>
        public IReadOnlyCollection<Connector> Connectors { get; }

        /// <summary>Occurs when [state changed].</summary>
        public event InstrumentStateChangedEventHandler StateChanged;

        /// <summary>Returns the single factual mode of the head.</summary>
        /// <param name="connector">The connector.</param>
        /// <returns>The head mode.</returns>
        public HeadMode GetMode(Connector connector)
        {
            return Driver.GetMode();
        }

        /// <summary>Sets the Head mode.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="mode">The mode.</param>
        public void SetMode(Connector connector, HeadMode mode)
        {
            // A failed mode change raises an assertion event and a Fail state, then rethrows, so
            // the caller still sees the original exception.
            try
            {
                Driver.SetMode(mode);
            }
            catch (InvalidOperationException e)
            {
                Keysight.InstrumentServices.Common.StatusReporting.Messages.EventLogger.SendAssertEventMsg(
                  Keysight.Uxm.Platform.Messages.Messages.AssertionEventCode.RrhLogicFail,
                  Keysight.Uxm.Platform.Messages.LogDataBuilders.AssertState.NonOperational,
                  this, e);

                this.OnStateChanged(new InstrumentStateChangedEventArgs(InstrumentState.Fail, e.Message));

                // A bare throw keeps the original stack trace.
                throw;              
            }
        }

        /// <summary>Gets a value indicating whether SpectrumFlip is enabled..</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <param name="frequency">The frequency.</param>
        /// <returns>A value indicating whether SpectrumFlip is enabled.</returns>
        public bool IsSpectrumInverted(Connector connector, Direction direction, double frequency)
        {
            return Driver.IsSpectrumInverted(frequency, direction);
        }

        /// <summary>Configures the head.</summary>
        /// <param name="connector">The Connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <param name="frequency">The frequency.</param>
        /// <param name="power">The power.</param>
        /// <param name="papr">The PAPR.</param>
        public void Configure(Connector connector, Direction direction, double frequency, double power, double papr)
        {
            // Head default port connection,
            // If RX port is default, then headPort = 1
            // If TX port is default, then headPort = 0
            int headPort = Direction.Transmit == direction ? 0 : 1;

            // Empty connector path means no alternative connection; port 0 is used for transmit
            // and port 1 for receive.
            this.Configure(connector, direction, frequency, power, papr, headPort, string.Empty);
        }

        /// <summary>Configures the head with alternative connection.</summary>
        /// <param name="connector">The Connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <param name="frequency">The frequency.</param>
        /// <param name="power">The power.</param>
        /// <param name="papr">The PAPR.</param>
        /// <param name="headPort">The head port.</param>
        /// <param name="connectorPath">alcRegister</param>
        public void Configure(Connector connector, Direction direction, double frequency, double power, double papr, int headPort, string connectorPath)
        {
            // The RRH is powered before the LO is tuned and the driver is adjusted, so those steps
            // reach a powered head.
            this.ciuComponent.PowerOnRrh(this.channel);

            // Find returns null if no card has this channel's card id, and the next line would
            // then fail on driverCard.Id.
            var driverCard = this.ciuComponent.Ciu.ChannelCards.Find(c => c.Id == this.channel.Card);
            // The driver's LO frequency is multiplied by 1e6 before being sent to the LO
            // connection, so the driver value is in MHz; for example 2400 becomes 2.4e9.
            ciuComponent.GetLoConnection(new ChannelCardId((int)driverCard.Id))
                        .Configure(this.GetLocalOscillatorFrequency(connector, direction, frequency, power) * 1e6);

            // Transmit uses Adjust and receive uses SetRxEip; both return the gain cached for
            // GetGains.
            this.gains[direction] = (Direction.Transmit == direction) ? 
                Driver.Adjust(connector, frequency, power, papr, headPort, connectorPath, TemperatureCompensationState) :
                Driver.SetRxEip(frequency, power, papr, headPort, connectorPath, TemperatureCompensationState);

            // One frequency is kept for both directions, so configuring one direction at a new
            // frequency makes GetGains fail for the other until it is configured again.
            this.currentFrequency = frequency;
            this.currentPower[direction] = power;

            // With the internal loopback on, a transmit setup also sets up receive at the same
            // frequency, using the receive detector calibration target as its power; that
            // recursive call takes the default receive port.
            if (Direction.Transmit == direction && this.GetLoopbackInternalPath(connector))
            {
                this.Configure(connector, Direction.Receive,
                    frequency, this.GetTargetPowerDetectorCal(connector, Direction.Receive, frequency, papr), papr);
            }
            
        }

        /// <summary>Gets the gain.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <param name="frequency">The frequency.</param>
        /// <param name="power">The power.</param>
        /// <returns>Gain for the given port and the specified frequency and power.</returns>
        /// <exception cref="InvalidOperationException">Only allowed get the gains of the current configuration.</exception>
        public double GetGains(Connector connector, Direction direction, double frequency, double power)
        {
            // Only exact matches are accepted. Doubles are compared with !=, so the caller must
            // pass the same values it configured. A direction never configured throws
            // KeyNotFoundException from the dictionary, not InvalidOperationException.
            if (frequency != this.currentFrequency || power != this.currentPower[direction])
            {
                throw new InvalidOperationException("Only allowed get the gains of the current configuration.");
            }

            return this.gains[direction];
        }

        /// <summary>Gets the frequency with possible ALC offsets.</summary>
        /// <param name="connector">The Connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <param name="frequency">Frequency to set value to generator source integer PLL.</param>
        /// <returns>Read the set frequency, and return the same frequency value without offset.</returns>
        public double GetInputFrequency(Connector connector, Direction direction, double frequency)
        {
            return this.Driver.GetGeneratorFrequency(frequency, direction);
        }

        /// <summary>Sets the temperature compensation state.</summary>
        /// <param name="connector">The Connector.</param>
        /// <param name="state">The state.</param>
        public void SetTemperatureCompensationState(Connector connector, bool state)
        {
            // The new state only affects later Configure calls; gains already set are kept.
            this.TemperatureCompensationState = state;

            if (state)
            {
                Logger.Warning($"Temperature Compensation has been enabled for {this.Driver.ToString()}");
            }
            else
            {
                Logger.Warning($"Temperature Compensation has been disable for {this.Driver.ToString()}");
            }
        }

        /// <summary>Gets the temperature compensation state.</summary>
        /// <param name="connector">The Connector.</param>
        /// <returns>Returns the state.</returns>
        public bool GetTemperatureCompensationState(Connector connector)
        {
            return this.TemperatureCompensationState;
        }

        /// <summary>Opens the Head.</summary>
        public void Open()
        {
            // The cast assumes the concrete CiuComponent; any other ICiuComponent makes it null
            // and this line throws NullReferenceException. The RRH channel must be set before
            // Driver.Open.
            this.Driver.CiuRrhChannel = (ciuComponent as Keysight.InstrumentServices.CiuDriverWrapper.CiuComponent).FindChannel<ICIURRHChannel>(this.channel);            
            this.Driver.Open();

            // Hot-swap handling is attached only after a successful open. Each Open adds another
            // handler unless Close ran in between, so a repeated Open makes the event handled more
            // than once.
            this.ciuComponent.RrhHotSwapped += this.CiuComponent_RrhHotSwapped;

            this.IsConnected = true;            
        }

        /// <summary>Close the Head Component.</summary>
        public void Close()
        {
            // The handler is removed before the driver closes, so a hot swap during close is not
            // reported as a lost connection.
            this.ciuComponent.RrhHotSwapped -= this.CiuComponent_RrhHotSwapped;            
            this.Driver.Close();
            this.IsConnected = false;          
        }

        /// <summary>This release clears all resources.</summary>
        public void Dispose()
        {
            this.Close();
        }

        /// <summary>Power on the Head.</summary>
        public void PowerOn()
        {
            // Powering on only opens the head; Configure separately asks the CIU to power the RRH.
            this.Open();
        }

        /// <summary>Power off the Head.</summary>
        public void PowerOff()
        {
            this.Driver.PowerOff();
        }

        public override string ToString()
        {
            return this.Driver.ToString();
        }

        /// <summary>Forces the state of the head driver.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="state">The state.</param>
        public void ForceState(Connector connector, InstrumentState state)
        {
            Driver.State = state;
        }

        /// <summary>
        /// Called when [state changed].
        /// </summary>
        /// <param name="args">The <see cref="InstrumentStateChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnStateChanged(InstrumentStateChangedEventArgs args)
        {
            StateChanged?.Invoke(this, args);
        }

        private void OnStateChanged(InstrumentState state)
        {
            this.OnStateChanged(new InstrumentStateChangedEventArgs(state));
        }

        private uint GetLocalOscillatorFrequency(Connector connector, Direction direction, double frequency, double power)
        {
            return Driver.GetLocalOscillatorFrequency(frequency, direction, power);
        }

        /// <summary>Returns a Target Power Detector Cal for the given Head.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <param name="frequency">The frequency.</param>
        /// <param name="papr">The PAPR.</param>
        /// <returns>Returns Target Detector Cal for the specified frequency from the loaded data.</returns>
        public double GetTargetPowerDetectorCal(Connector connector, Direction direction, double frequency, double papr)
        {
            double res;
            lock (this.headLock)
            {
                res = this.Driver.GetTargetPowerDetectorCal(frequency, papr, direction);
            }
            return res;
        }

        /// <summary>Returns a Target for Internal Detector level calibration at specific frequency .</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="frequency">The frequency.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <returns>Returns Target Detector Cal for the specified frequency from the loaded data.</returns>
        public double GetDetectorTargetLevel(Connector connector, Direction direction, double frequency)
        {
            // The driver's result overwrites the initial -infinity; if the driver throws, the
            // exception passes on and nothing is returned.
            double ret = double.NegativeInfinity;
            lock (this.headLock)
            {
                ret = this.Driver.GetDetectorTargetLevel(frequency, direction);
            }
            return ret;
        }

        /// <summary>Returns if internal loopback path is set or not.</summary>
        /// <param name="connector">The connector.</param>
        /// <returns>Returns true if internal loopback path is set or false if not.</returns>
        public bool GetLoopbackInternalPath(Connector connector)
        {
            lock (this.headLock)
            {
                return this.Driver.GetLoopbackInternalPath();
            }
        }

        /// <summary>Enable/Disable internal loopback path to set if the Internal Detector will be used (LoopBack path).</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="status">The status.</param>
        public void SetLoopbackInternalPath(Connector connector, bool status)
        {
            lock (this.headLock)
            {
                this.Driver.SetLoopbackInternalPath(status);
            }
        }

        /// <summary>Measure a output detector level. ON Power Meter Mode will return the converted internalLoopPath level calibrated at specific frequency ,and OFF will return offset internalLoopPath level calibrated.</summary>
        /// <param name="outConnector">Output connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <returns>Returns internal loopback level calibrated at specific frequency ,  return -INF if failed.</returns>
        public double MeasureDetectorLevel(Connector outConnector, Direction direction)
        {
            double ret = double.NegativeInfinity;
            lock (this.headLock)
            {                            
                ret = this.Driver.MeasureDetectorLevel(direction);                          
            }
            return ret;
        }

        /// <summary>Return the gain factor we think path is incurring at particular instrument frequency (aka DELTA)</summary>
        /// <param name="outConnector">Output connector.</param>
        /// <param name="frequency">The frequency.</param>
        /// <returns>Returns the gain factor we think path isincurring at particular instrument frequency (aka DELTA) , -inf db if instrument couldnt find the path gain factor.</returns>
        public double GetInternalLoopbackPathGain(Connector outConnector, double frequency)
        {
            double ret = double.NegativeInfinity;
            lock (this.headLock)
            {
                ret = this.Driver.GetInternalLoopbackPathGain(frequency);
            }
            return ret;
        }

        /// <summary>Gets the spectral flatness for a given connector (direction) and central frequency.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="direction">Indicate whether it's Transmit or Receive</param>
        /// <param name="frequency">The (central) frequency.</param>
        /// <param name="bandwidth">The bandwidth.</param>
        /// <param name="frequencyStep">(MHZ) The frequency step.</param>
        /// <returns>Returns the spectral flatness list (key = index of the test frequency (starting from 0, and ending with (frequencyBandwidth/steps))).</returns>
        public Dictionary<int, double> GetSpectralFlatness(
            Connector connector,
            Direction direction,
            double frequency,
            double bandwidth,
            double frequencyStep)
        {
            return this.Driver.GetSpectralFlatness(frequency, bandwidth, frequencyStep, direction);
        }

        /// <summary>Gets the bandwidth.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="centralFrequency">The central frequency.</param>
        /// <returns>The Bandwidth.</returns>
        public double GetBandwidth(Connector connector, double centralFrequency)
        {
            return this.Driver.GetBandwidth(centralFrequency);
        }

        /// <summary>Power On or Power Off State of The Head.</summary>
        /// <param name="connector">Power On or Power Off State of The Head.</param>
        /// <returns>Returns true if power is on else false.</returns>
        public bool PowerState(Connector connector)
        {
            bool ret;
            lock (this.headLock)
            {
                ret = this.Driver.PowerState;
            }
            return ret;
        }

        /// <summary>Measures the trigger dac noise.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="lowDacLevel">Low DAC Level.</param>
        /// <param name="highDacLevel">High DAC Level.</param>
        public void MeasureTriggerDacNoise(Connector connector, out uint lowDacLevel, out uint highDacLevel)
        {
            // Out parameters must be assigned before the lock; the driver call then overwrites
            // them.
            lowDacLevel = 0;
            highDacLevel = 0;
            lock (this.headLock)
            {
                this.Driver.MeasureTriggerDacNoise(out lowDacLevel, out highDacLevel);
            }
        }

        /// <summary>Updates trigger DAC threshold.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="value">The value.</param>
        public void UpdateTriggerThreshold(Connector connector, uint value)
        {
            lock (this.headLock)
            {
                this.Driver.UpdateTriggerDacThreshold(value);
            }
        }

        /// <summary>Sets the Trigger DAC threshold.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="value">The value.</param>
        public void SetTriggerThreshold(Connector connector, uint value)
        {
            lock (this.headLock)
            {
                this.Driver.SetTriggerDacThreshold(value);
            }
        }

        /// <summary>Sets the Modem Test mode.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="testMode">The ModemTestMode.</param>
        public void SetModemTestMode(Connector connector, ModemTestMode testMode)
        {
            lock (this.headLock)
            {
                this.Driver.SetModemTestMode(testMode);
            }
        }

        /// <summary>Gets the Modem RSSI.</summary>
        /// <param name="connector">The connector.</param>
        /// <returns>The Modem RSSI.</returns>
        public System.Collections.Generic.IEnumerable<sbyte> GetModemRssi(Connector connector)
        {
            // The driver's sequence is returned while the lock is held; if it is lazily evaluated,
            // enumerating it later runs outside the lock.
            lock (this.headLock)
            {
                return this.Driver.MeasureModemRssi();
            }
        }

        public sbyte GetInstantModemCiuRssi(Connector connector)
        {
            lock (this.headLock)
            {
                return this.Driver.MeasureModemCiuInstantRssi();
            }
        }

        /// <summary>Sets the Modem IF peak target.</summary>
        /// <param name="connector">The connector.</param>
        /// <param name="value">The value.</param>
        public void SetIfPeakTarget(Connector connector, double value)
        {
            lock (this.headLock)
            {
                // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                // value, so 2.5 becomes 2 and 3.5 becomes 4; values outside the int range throw
                // OverflowException.
                this.Driver.SetIfPeakTarget(Convert.ToInt32(value));
            }
        }

        /// <summary>Measures the Local Oscillator frequency.</summary>
        /// <param name="connector">The connector.</param>
        /// <returns>The Local Oscillator frequency.</returns>
        public IEnumerable<double> MeasureLo(Connector connector)
        {
            lock (this.headLock)
            {
                return this.Driver.MeasureLo();
            }
        }

        /// <summary>Gets the firmware version.</summary>
        /// <param name="connector">The connector.</param>
        /// <returns>The firmware version.</returns>
        public string GetFirmwareVersion(Connector connector)
        {
            lock (this.headLock)
            {
                uint goldenVersion, productionVersion;
                this.Driver.GetFirmware(out goldenVersion, out productionVersion);

                // The golden and production firmware versions are written in hex and split by ';',
                // for example 10 and 255 become "A;FF".
                return string.Format("{0:X};{1:X}", goldenVersion, productionVersion);
            }
        }

        /// <summary>Reads the temperature from head.</summary>
        /// <param name="connector">The connector.</param>
        /// <returns>The temperature.</returns>
        public double ReadTemperature(Connector connector)
        {
            lock (this.headLock)
            {
                return this.Driver.ReadTemperature();
            }
        }
    }
}
