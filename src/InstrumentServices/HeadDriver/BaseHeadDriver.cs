/*
 * Drives one remote head through a CIU proxy. Open keeps trying to build the connection chain
 * (proxy, hardware control, session, head control) until it succeeds or is cancelled, and Close
 * takes the chain down again. Most operations first check that a head control exists. They then
 * turn the head monitor's connection watching off, call the head control, and set watching back to
 * the subclass's MonitorConnection value. Adjust and SetRxEip keep the latest uplink and downlink
 * compensation results, and GetSpectralFlatness later queries flatness against them. State changes
 * reach StateChanged subscribers through the State setter and the OnStateChanged overloads, and
 * the monitor's disconnect events move the driver to Stopped.
 */
using Keysight.InstrumentServices.Abstractions;
using Keysight.InstrumentServices.HeadDriver.Control;
using Keysight.InstrumentServices.HeadDriver.Proxy;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.UXM.Platform.CIU;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Uxm.Platform.Logging;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.Common.StatusReporting.Messages;
using Keysight.Uxm.Platform.Messages;
using Keysight.Uxm.Platform.Messages.LogDataBuilders;

namespace Keysight.InstrumentServices.HeadDriver
{
    /// <summary>
    /// Subclasses supply the head control object, the spectrum inversion rule and whether
    /// connection watching is enabled. The rest of the connection, gain and latch handling is
    /// shared here.
    /// </summary>
    public abstract class BaseHeadDriver : IHeadDriver
    {
        #region Fields

        /// <summary>
        /// Backing field for State. Only the State setter writes it, so events raised directly
        /// through OnStateChanged do not change it.
        /// </summary>
        private InstrumentState state;
        /// <summary>
        /// Static, so every head driver instance writes to the same "HeadDriver" trace source.
        /// </summary>
        protected static TraceSource Logger = TraceManager.Create("HeadDriver");
        private Proxy.CiuProxy _ciuProxy;
        private RHHardwareControl _headHardwareControl;
        protected BaseHeadControl _headControl;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// A new monitor is made on each Open. Once a disconnect handler or Close has run, it is
        /// closed and unhooked, but the field still refers to it.
        /// </summary>
        internal HeadMonitor _headMonitor;
        /// <summary>
        /// Last uplink result, stored by Adjust. GetSpectralFlatness passes it to the flatness
        /// query for any direction other than Rx, so it reflects the latest Adjust call.
        /// </summary>
        private RhUcCompensatorResult _ucCompensationResult;
        /// <summary>
        /// Last downlink result, stored by SetRxEip and used by GetSpectralFlatness for Rx.
        /// </summary>
        private RhDcCompensatorResult _dcCompensationResult;
        private const string MSG_BLANK = ""; 
        private const string MSG_OPERATION_COMPLETED = "completed";
        private const string MSG_OPERATION_FAIL = "fail";
        private const string MSG_NO_CONNECTION = "Unable to connect";
        private string _serialNumber;
        private int mId;
        /// <summary>
        /// Cache for FrequencyRange. It is filled on first read and never refreshed.
        /// </summary>
        private Common.Domain.Range<double> frequencyRange;

        /// <summary>
        /// Tx flatness in dB keyed by integer frequency offset. It is cleared and rebuilt on each
        /// Tx call to GetSpectralFlatness, and callers receive a copy, never this instance.
        /// </summary>
        private readonly SortedDictionary<int, double> _txSpectralFlatness = new SortedDictionary<int, double>();
        /// <summary>
        /// Rx counterpart of the Tx flatness table, rebuilt on each Rx call to GetSpectralFlatness.
        /// </summary>
        private readonly SortedDictionary<int, double> _rxSpectralFlatness = new SortedDictionary<int, double>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseHeadDriver"/> class.
        /// </summary>
        /// <param name="head">
        /// The head.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Throws when head == null
        /// </exception>
        public BaseHeadDriver(Head head)
        {
            // A null head throws with parameter name "head" before any other field is touched.
            HeadConfig = head ?? throw new ArgumentNullException("head", "Head hardware configuration information is null.");
            // The Id comes from the first calibrator connector's Id minus 200. For example,
            // connector Id 205 gives Id 5. If no calibrator connector exists, Find returns null
            // and the constructor throws NullReferenceException. No head control exists yet, so
            // the Id setter only stores the value.
            Id = (int)HeadConfig.Connectors.Find((c) => c.Type == ConnectorType.CALIBRATOR).Id - 200;
            if (HeadConfig.Mode == HeadMode.Duplex)
            {
                // Integer division halves the Id for duplex heads. For example, 5 becomes 2 and 4
                // becomes 2.
                Id = Id / 2;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by both OnStateChanged overloads, with this driver as sender.
        /// </summary>
        public event InstrumentStateChangedEventHandler StateChanged;

        #endregion

        #region Properties

        public Head HeadConfig { get; }

        /// <summary>
        /// True from the moment CreateControl succeeds until Close clears the control. The
        /// disconnect handlers do not clear it, so it stays true after a lost connection until
        /// Close runs.
        /// </summary>
        private bool Connected
        {
            get
            {
                return _headControl != null;
            }
        }

        /// <summary>
        /// The setter ignores the given value while connected and reads the serial number from
        /// hardware instead. If the hardware returns no info, the previous serial number is kept.
        /// Only when disconnected is the passed value stored.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                if (_headControl != null)
                {
                    HwInfo hwInfo = _headControl.GetHwVersion();
                    if (hwInfo != null)
                    {
                        _serialNumber = hwInfo.SerialNumber;
                    }
                }
                else
                {
                    _serialNumber = value;
                }
            }
        }
        public string HeadName { get; set; }
        /// <summary>
        /// The setter passes the new Id on to the head control when one exists, so both sides stay
        /// in step after connecting. The cached FrequencyRange is not recomputed when the Id
        /// changes.
        /// </summary>
        public int Id
        {
            get { return mId; }
            set
            {
                mId = value;
                if (_headControl != null)
                {
                    _headControl.Id = value;
                }
            }
        }
        /// <summary>
        /// Set by CreateHeadConnection on each attempt. CreateControl and the modem debug calls
        /// reach the hardware through this session.
        /// </summary>
        public RHSession RhSession { get; set; }
        /// <summary>
        /// Each guarded operation restores the monitor's watching flag from this value after its
        /// hardware call, and CreateHeadConnection applies it once the connection is built.
        /// </summary>
        protected abstract bool MonitorConnection { get; }
        /// <summary>
        /// Reads false when not connected. Setting it goes through PowerOn or PowerOff, which only
        /// log a warning when not connected.
        /// </summary>
        public bool PowerState
        {
            get
            {
                return _headControl != null && _headControl.PowerState;
            }
            set
            {
                if (value)
                {
                    PowerOn();
                }
                else
                {
                    PowerOff();
                }
            }
        }

        public Keysight.UXM.Platform.CIU.ICIURRHChannel CiuRrhChannel { get; set; }
        /// <summary>
        /// Fixed limits, not read from the head.
        /// </summary>
        public Range<double> TxPowerRange { get; } = new Range<double>(-80, 10);
        public Range<double> RxPowerRange { get; } = new Range<double>(-80, 20); 
        /// <summary>
        /// Asked from the platform for this Id on first read through the minMhz and maxMhz outputs,
        /// stored as returned, and then cached for the driver's lifetime. SetTxGain and SetRxEip
        /// check frequencies against it.
        /// </summary>
        public Range<double> FrequencyRange
        {
            get
            {
                if (frequencyRange == null)
                {
                    HeadPlatform.Platform.GetFrequencyRange(Id, out double minMhz, out double maxMhz);
                    frequencyRange = new Range<double>(minMhz, maxMhz);
                }

                return frequencyRange;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The setter raises StateChanged only when the value actually changes. Repeated
        /// assignments of Stabilizing inside the retry loop therefore raise at most one event.
        /// </summary>
        public InstrumentState State
        {
            get { return this.state; }

            set
            {
                if (this.state != value)
                {
                    this.state = value;
                    this.OnStateChanged(this.state);
                }
            }
        }

        /// <summary>
        /// Implemented by each head type; not used elsewhere in this class.
        /// </summary>
        public abstract bool IsSpectrumInverted(double frequency, Direction direction);

        /// <summary>
        /// Reads the internal temperature
        /// </summary>
        /// <returns>Read temperature</returns>
        public double ReadTemperature()
        {
            // Has no connection check, unlike most members, so Open must have succeeded before
            // calling it.
            return _headControl.ReadTemperature();
        }

        /// <summary>
        /// Opens Head connection.
        /// </summary>
        public void Open()
        {
            // A second Open while connected only logs a warning and keeps the existing connection,
            // monitor and token.
            if (Connected)
            {
                Logger.Warning($"{HeadName} already opened");
                return;
            }

            // A fresh token per Open. Close cancels it, which is the only way the retry loop in
            // CreateHeadConnection stops without success.
            cancellationTokenSource = new CancellationTokenSource();

            // Made and subscribed on each open, so disconnect events are wired before monitoring
            // starts. Close and the disconnect handlers close and unhook it.
            _headMonitor = new HeadMonitor(this, 10000.0);
            _headMonitor.Disconnected += OnHeadDisconnected;
            _headMonitor.LO_Disconnected += OnLODisconnected;

            // The Started assert is sent before any attempt, and the matching Done is sent after
            // the loop. CreateHeadConnection also sends a Done after each failed attempt.
            EventLogger.SendAssertEventMsg(Messages.InstServiceHardwareInitializationLogCode, AssertState.Started, HeadName);
            // Raised straight through OnStateChanged, so the state field is not updated here. If
            // the field held another state, the State assignment in the loop raises Stabilizing a
            // second time.
            OnStateChanged(new InstrumentStateChangedEventArgs(InstrumentState.Stabilizing));

            Logger.Debug("Opening connection with " + HeadName + " ...");

            // Blocks the calling thread until the chain is built or the token is cancelled, so
            // Close has to be called from another thread to stop it. The lines after it run in
            // both cases.
            CreateHeadConnection(cancellationTokenSource.Token);

            EventLogger.SendAssertEventMsg(Messages.InstServiceHardwareInitializationLogCode, AssertState.Done, HeadName);
            Logger.Debug(HeadName + " connected");
        }

        /// <summary>
        /// Retries the full chain until it succeeds: proxy, hardware control, Init, session, head
        /// control, then monitoring. Each step needs the one before it. Any exception, including
        /// the HeadExceptions thrown for null results, is logged and followed by a one-second wait
        /// before the next try. If the token is cancelled during that wait, Wait throws
        /// OperationCanceledException. Because it is raised inside the catch block, it leaves Open
        /// to the caller.
        /// </summary>
        private void CreateHeadConnection(CancellationToken cancellationToken)
        {
            bool success = false;

            while (!success && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Uses the State setter, so the event is raised only if the field did not
                    // already hold Stabilizing.
                    State = InstrumentState.Stabilizing;
                    // The proxy is fetched again on each attempt, passing the head configuration,
                    // the Id as unsigned and the CIU channel.
                    _ciuProxy = CiuProxy.GetInstance(HeadConfig, (uint)Id, CiuRrhChannel);

                    Logger.Debug("Creating hardware control instance ...");
                    _headHardwareControl = _ciuProxy.Open((uint)DeviceType.REMOTEHEAD, (uint)Id);

                    if (_headHardwareControl == null)
                    {
                        Logger.Error("Hardware control for " + HeadName + " cannot be created.");
                        throw new HeadException("Hardware control for " + HeadName + " cannot be created.");
                    }

                    Logger.Debug("Initializing hardware control instance ...");
                    _headHardwareControl.Init();

                    Logger.Debug("Creating remote head session ...");
                    RhSession = _headHardwareControl.CreateSession((uint)Id);

                    if (RhSession == null)
                    {
                        Logger.Error("Session for " + HeadName + " cannot be created.");
                        throw new HeadException("Session for " + HeadName + " cannot be created.");
                    }

                    Logger.Debug("Creating remote head control instance ...");
                    // Assigned after the session exists, so Connected becomes true only once every
                    // earlier step has succeeded. If CreateControl throws, Connected stays false
                    // and the loop retries.
                    _headControl = CreateControl();

                    // Watching starts only after the control exists, and only if the subclass
                    // enables it.
                    _headMonitor.MonitorConnection = MonitorConnection;

                    success = true;
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error creating connection with {HeadName} -> {ex}");
                    EventLogger.SendAssertEventMsg(Messages.InstServiceHardwareInitializationLogCode, AssertState.Done, HeadName);

                    // Waits a second before retrying. The same token cuts the wait short on Close.
                    Task.Delay(1000, cancellationToken).Wait(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Closes Head connection.
        /// </summary>
        public virtual void Close()
        {
            try
            {
                cancellationTokenSource?.Cancel();

                if (!Connected)
                {
                    Logger.Warning($"{HeadName} already closed");
                    return;
                }

                Logger.Debug("Closing connection with " + HeadName + " ...");

                _headControl.PowerOff();
                // Cleared right after power-off so that other members see the head as disconnected
                // before hardware disposal starts.
                _headControl = null;

                _headHardwareControl.Dispose();
                _headHardwareControl = null;

                _ciuProxy.Close((uint)Id);

                _headMonitor.MonitorConnection = false;
                _headMonitor.Disconnected -= OnHeadDisconnected;
                _headMonitor.LO_Disconnected -= OnLODisconnected;
                _headMonitor.Close();

                Logger.Info($"{HeadName} disconnected");
                // Moves to Closed through the setter, which raises StateChanged if the previous
                // state differed.
                State = InstrumentState.Closed;
            }
            catch (Exception e)
            {
                Logger.Debug("Error Closing connection with " + HeadName + " -> " + e.Message);
            }
        }

        /// <summary>
        /// Power ON
        /// </summary>
        public void PowerOn()
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            // The same pause-call-restore pattern is used by most members below. None of them use
            // try/finally, so an exception leaves watching disabled.
            _headMonitor.MonitorConnection = false;
            _headControl.PowerOn();
            _headMonitor.MonitorConnection = MonitorConnection; 
        }

        /// <summary>
        /// Power Off
        /// </summary>
        public void PowerOff()
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.PowerOff();
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        /// <summary>
        /// Sets the specific operations mode for remote head.
        /// </summary>
        /// <param name="mode">Mode for which remote head will work.</param>
        public void SetMode(HeadMode mode)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            try
            {
                _headMonitor.MonitorConnection = false;
                _headControl.SetMode(mode);
                _headMonitor.MonitorConnection = MonitorConnection;
            }
            catch(InvalidOperationException)
            {
                State = InstrumentState.Stopped;
                throw;
            }
        }

        /// <summary>
        /// Gets the specific operations mode for which remote head is set.
        /// </summary>
        /// <returns>Actual configured mode.</returns>
        public HeadMode GetMode()
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return HeadMode.Unknown;
            }

            _headMonitor.MonitorConnection = false;
            var mode = _headControl.GetMode();
            _headMonitor.MonitorConnection = MonitorConnection;
            return mode;
        }

        /// <summary>
        /// Calculates and sets Gain for head transmitter path (Uplink)
        /// </summary>
        /// <param name="headFreq">Frequency</param>
        /// <param name="power">RF target power</param>
        /// <param name="papr">Peak to avarage power ratio</param>
        /// <param name="headPort">Head port</param>
        /// <param name="connectorPath">Connector path</param>
        /// <param name="tempCompensation">Enable temperature compensation</param>
        /// <returns>The result of setting the Uplink gain based on UC compensations.</returns>
        public RhUcCompensatorResult SetTxGain(
                                        double headFreq, double power,
                                        double papr, int headPort, string connectorPath, bool tempCompensation)
        {
            RhUcCompensatorResult result = null;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
            }
            else
            {
                if (FrequencyRange.IsIn(headFreq))
                {
                    result = _headControl.UpdateRhOutputPower(headFreq, power, papr, headPort, connectorPath, tempCompensation);
                }
                else
                {
                    throw new ArgumentOutOfRangeException($"{HeadName} frequency {headFreq} Hz is out of valid range {FrequencyRange} Hz.");
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates and sets Gain for head receiver path (Downlink)
        /// </summary>
        /// <param name="headFreq">Frequency</param>
        /// <param name="eip">Power</param>
        /// <param name="papr">Peak to avarage power ratio</param>
        /// <param name="headPort">Head port</param>
        /// <param name="connectorPath">Connector path</param>
        /// <param name="tempCompensation">Enable temperature compensation</param>
        /// <returns>The result of setting the Downlink gain based on DC compensations.</returns>
        public double SetRxEip(double headFreq, double eip, double papr, int headPort, string connectorPath, bool tempCompensation)
        {
            double result = 0;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
            }
            else
            {
                if (!FrequencyRange.IsIn(headFreq))
                {
                    throw new ArgumentOutOfRangeException($"{HeadName} frequency {headFreq} Hz is out of valid range {FrequencyRange} Hz.");
                }

                _headMonitor.MonitorConnection = false;
                _dcCompensationResult = _headControl.UpdateRhGain(headFreq, eip, papr, headPort, connectorPath, tempCompensation);
                result = _dcCompensationResult.RhGain;

                // Applies the hardware settings from the new result. If this throws, watching
                // stays paused and the stored result is already replaced.
                HeadPlatform.Platform.InstrumentServices.GetRhController(Id).SetAtten(_dcCompensationResult.HwSettings);

                Logger.Debug($"RRH gain: {_dcCompensationResult.RhGain} dB, RRH Temp Compensated offset Gain: {_dcCompensationResult.RhTempCompGain} dB.");
                _headMonitor.MonitorConnection = MonitorConnection;
            }

            return result;
        }

        /// <summary>
        /// Adjust the Uplink path (UC compensation)
        /// </summary>
        /// <param name="outConnector">Connector used on instrument</param>
        /// <param name="centralFreq">Uplink frequency</param>
        /// <param name="targetPower">RF target power for adjust</param>
        /// <param name="papr">Peak to avarage power ratio</param>
        /// <param name="headPort">Head port</param>
        /// <param name="connectorPath">Connector path</param>
        /// <param name="tempCompensation">Endable temperature compensation</param>
        /// <returns>The adjustment power based on UC compensation.</returns>
        public virtual double Adjust(Connector outConnector, double centralFreq, double targetPower, double papr, int headPort, string connectorPath, bool tempCompensation)
        {
            if (!Connected)
            {
                throw new InvalidOperationException();
            }

            _headMonitor.MonitorConnection = false;
            // SetTxGain cannot return null here, because the connection was checked above. An
            // out-of-range frequency throws from inside SetTxGain with watching still paused.
            _ucCompensationResult = SetTxGain(centralFreq, targetPower, papr, headPort, connectorPath, tempCompensation);

            try
            {
                HeadPlatform.Platform.InstrumentServices.GetRhController(Id).SetAtten(_ucCompensationResult.HwSettings);

                Logger.Debug($"RRH gain: {_ucCompensationResult.RhGain} dB, RRH Temp Compensated offset Gain: {_ucCompensationResult.RhTempCompGain} dB");
            }
            catch (ProtocolException)
            {
                // A protocol failure while applying settings sets the state to Init and rethrows.
                // Watching is not restored.
                State = InstrumentState.Init;
                throw;
            }

            // Above 5 it only logs a warning. The target power is not limited.
            if (targetPower > 5)
            {
                Logger.Warning($"Maximum RF power at {outConnector.Id} output reached!!");
            }

            _headMonitor.MonitorConnection = MonitorConnection;
            // Returns the target minus the result's IfPower. For example, a target of 0 with an
            // IfPower of -12 returns 12.
            return targetPower - _ucCompensationResult.IfPower;
        }

        /// <summary>
        /// Returns target power at detector
        /// </summary>
        /// <param name="frequency">Frequency</param>
        /// <param name="papr">Peak to avarage power ratio</param>
        /// <param name="direction">Tx or Rx of Head</param>
        /// <returns>The GetTargetPowerDetectorCal based on UC compensation.</returns>
        public double GetTargetPowerDetectorCal(double frequency, double papr, Direction direction)
        {
            double powerDetector = double.NegativeInfinity;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
            }
            else
            {

                var config = GetCompensatorConfig(frequency, direction, -20.0, papr);
                var compensationResult = GetCompensatorResult(config, frequency, direction, -20.0, papr);
                powerDetector = _headControl.GetTargetPowerDetectorCal(config, compensationResult);
            }

            return powerDetector;
        }


        /// <param name="frequency">Frequency</param>
        /// <param name="direction">Tx or Rx of Head</param>
        /// <returns>The detector target level.</returns>
        public double GetDetectorTargetLevel(double frequency, Direction direction)
        {
            double powerDetector = double.NegativeInfinity;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
            }
            else
            {
                powerDetector = _headControl.GetDetectorTargetLevel(frequency, direction);
            }

            return powerDetector;
        }

        /// <summary>
        /// Short-circuiting returns false when not connected, without touching the null control.
        /// </summary>
        public bool GetLoopbackInternalPath()
        {
            return Connected && _headControl.IsLoopbackSet;
        }
        public void SetLoopbackInternalPath(bool status)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.SetLoopbackInternalPath(status);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        /// <summary>
        /// Returns negative infinity when not connected, so callers can tell it apart from a real
        /// reading.
        /// </summary>
        public double MeasureDetectorLevel(Direction direction)
        {
            double level = double.NegativeInfinity;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
            }
            else
            {
                _headMonitor.MonitorConnection = false;
                level = _headControl.MeasureDetectorLevel(direction);
                _headMonitor.MonitorConnection = MonitorConnection;
            }

            return level;
        }

        /// <summary>
        /// Returns negative infinity when not connected.
        /// </summary>
        public double GetInternalLoopbackPathGain(double frequency)
        {
            double gain = double.NegativeInfinity;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
            }
            else
            {
                _headMonitor.MonitorConnection = false;
                gain = _headControl.GetInternalLoopbackPathGain(frequency);
                _headMonitor.MonitorConnection = MonitorConnection;
            }

            return gain;
        }

        #endregion
        #region [ LatchOperations ]

        public void SetAttModOffset(int headIndex, int offset)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.SetAttModOffset(headIndex, offset);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        public void WriteLatch(string latchName, ulong value)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false; // preventing head from detecting the host dissapearance
            _headControl.WriteLatch(latchName, value);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        public void WriteLatchLock(string latchName, bool value)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false; // preventing head from detecting the host dissapearance
            _headControl.WriteLatchLock(latchName, value);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        /// <summary>
        /// The out value is preset to 0 so that it is assigned even on the not-connected early
        /// return.
        /// </summary>
        public void ReadLatch(string latchName, out ulong value)
        {
            value = 0;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false; // preventing head from detecting the host dissapearance
            _headControl.ReadLatch(latchName, out value);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        /// <summary>
        /// Preset to false for the same reason as ReadLatch.
        /// </summary>
        public void ReadLatchLock(string latchName, out bool value)
        {
            value = false;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false; // preventing head from detecting the host dissapearance
            _headControl.ReadLatchLock(latchName, out value);
            _headMonitor.MonitorConnection = MonitorConnection;
        }
        #endregion [ LatchOperations ]

        #region [ GeneratinLoFrequency ]
        /// <summary>
        /// Needs no connection; the result comes from the platform's compensator with papr fixed at
        /// 0. LOFreq is divided by 1e6 and rounded half to even by Convert.ToUInt32. For example,
        /// 2,400,500,000 becomes 2400.5 and then 2400. A negative quotient or one above
        /// uint.MaxValue throws OverflowException.
        /// </summary>
        public virtual uint GetLocalOscillatorFrequency(double frequency, Direction direction, double power)
        {
            var config = GetCompensatorConfig(frequency, direction, power, 0.0);
            var compensationResult = GetCompensatorResult(config, frequency, direction, power, 0.0);
            return Convert.ToUInt32(compensationResult.LOFreq / 1.0e6);
        }

        /// <summary>
        /// Uses a fixed power of -30 and papr 0 and returns IFFreq unscaled, unlike the LO
        /// frequency method above.
        /// </summary>
        public virtual double GetGeneratorFrequency(double frequency, Direction direction)
        {
            var config = GetCompensatorConfig(frequency, direction, -30.0, 0.0);
            var compensationResult = GetCompensatorResult(config, frequency, direction, -30.0, 0.0);
            return compensationResult.IFFreq;
        }

        /// <summary>
        /// Uses the compensation result stored by the last Adjust (for any direction other than Rx)
        /// or SetRxEip (for Rx). It measures every offset relative to offset 0, which is preset to
        /// 0 dB. With bw 100 and freqStep 30, the offsets computed are -50, -20, 10 and 40 plus the
        /// preset 0. Offset 50 is skipped because 40 + 30 passes the upper bound.
        /// </summary>
        public Dictionary<int, double> GetSpectralFlatness(double freq, double bw, double freqStep, Direction direction)
        {
            if (bw <= 0)
            {
                // Zero or negative bandwidth is rejected before any table is cleared.
                throw new ArgumentOutOfRangeException("bw", "Signal bandwidth cannot be less or equal than zero.");
            }

            if (freqStep <= 0)
            {
                throw new ArgumentOutOfRangeException("freqStep", "Frequency step cannot be less or equal than zero.");
            }

            // With bw 100 and freqStep 10 the offsets are -50, -40, ... 50. Convert.ToInt32
            // rounds half to even, so a bw of 5 gives bounds -2 and 2.
            int limInf = -Convert.ToInt32(bw / 2);
            int limSup = Convert.ToInt32(bw / 2);
            int index = limInf;
            double centralFreqGain;
            if (direction != Direction.Rx)
            {
                // Clearing first means each call returns only the offsets for this bandwidth and
                // step, with nothing left over from earlier calls.
                _txSpectralFlatness.Clear();
                _txSpectralFlatness.Add(0, 0);
                // The reference gain in dB is 20·log10 of the flatness magnitude at offset 0. Each
                // offset is later reported relative to it.
                centralFreqGain = 20 * Math.Log10(HeadPlatform.Platform.QueryFlatness(Id, _ucCompensationResult, 0).Mag());
            }
            else
            {
                _rxSpectralFlatness.Clear();
                _rxSpectralFlatness.Add(0, 0);
                centralFreqGain = 20 * Math.Log10(HeadPlatform.Platform.QueryFlatness(Id, _dcCompensationResult, 0).Mag());
            }

            // Offsets are whole hertz, so a step that rounds to 0 Hz is taken as 1 Hz.
            int step = Math.Max(1, Convert.ToInt32(freqStep));
            while (index <= limSup)
            {
                UpdateSpectralFlatnessData(index, centralFreqGain, direction);
                index += step;
            }

            // Returns a copy, so callers cannot change the cached table. The same direction test
            // picks the table as in the branch above.
            return new Dictionary<int, double>(direction != Direction.Rx ? _txSpectralFlatness : _rxSpectralFlatness);
        }

        /// <summary>
        /// Returns 800E6 whatever the centre frequency.
        /// </summary>
        public double GetBandwidth(double centralFrequency) => 800E6;

        /// <summary>
        /// Called by the State setter. Every state change is logged at Warning level before
        /// subscribers are invoked.
        /// </summary>
        protected virtual void OnStateChanged(InstrumentState state)
        {
            Logger.Warning($"{this} has reported new state {state}");

            this.StateChanged?.Invoke(this, new InstrumentStateChangedEventArgs(state));
        }

        /// <summary>
        /// on State Changed
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnStateChanged(InstrumentStateChangedEventArgs args)
        {
            Logger.Warning($"{this} has reported new state {args.State}");

            this.StateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Called inside the retry loop after RhSession is set. An exception from it causes another
        /// attempt.
        /// </summary>
        protected abstract BaseHeadControl CreateControl();

        #endregion

        #region Methods

        /// <summary>
        /// Creates head compensator configuration.
        /// </summary>
        /// <param name="frequency"> Frequency of amplifier compensator.</param>
        /// <param name="direction"> Tx or Rx compensator configuration</param>
        /// <param name="power"> Output Power of amplifier.</param>
        /// <returns> a RhCompensatorConfig </returns>
        protected RhCompensatorConfig GetCompensatorConfig(double frequency, Direction direction, double power, double papr)
        {
            if (papr > 0)
            {
                throw new ArgumentOutOfRangeException($"papr", $"Peak to Average Power Ratio value {papr} dB is out of range.");
            }

            RhCompensatorConfig config = null;
            // Only Tx takes the uplink branch here, whereas GetSpectralFlatness treats every
            // direction other than Rx as Tx.
            if (direction == Direction.Tx)
            {
                config = new RhUcCompensatorConfig(Id, 0, frequency, power, 0.0, 1.0)
                {
                    RMS = Math.Pow(10, papr / 20.0)
                };
            }
            else
            {
                //default polarisation values used in function call, as polarisation compensation not used
                config = new RhDcCompensatorConfig(Id, 0, frequency, (power - papr), 0.0, false, 0, 0.0);
            }

            return config;
        }

        /// <summary>
        /// Creates head compensator result.
        /// </summary>
        /// <param name="frequency"> Frequency of amplifier compensator.</param>
        /// <param name="direction"> Tx or Rx compensator configuration</param>
        /// <param name="power"> Output Power of amplifier.</param>
        /// <param name="papr"> the PAPR factor </param>
        /// <returns> a IRhCompensatorResult result </returns>
        protected IRhCompensatorResult GetCompensatorResult(double frequency, Direction direction, double power, double papr)
        {
            return GetCompensatorResult(GetCompensatorConfig(frequency, direction, power, papr), frequency, direction, power, papr);
        }

        /// <summary>
        /// Creates head compensator result.
        /// </summary>
        /// <param name="frequency"> Frequency of amplifier compensator.</param>
        /// <param name="direction"> Tx or Rx compensator configuration</param>
        /// <param name="power"> Output Power of amplifier.</param>
        /// <param name="papr"> the PAPR factor </param>
        /// <returns> a IRhCompensatorResult result </returns>
        protected IRhCompensatorResult GetCompensatorResult(RhCompensatorConfig config, double frequency, Direction direction, double power, double papr)
        {
            IRhCompensatorResult result = null;
            if (direction == Direction.Tx)
            {
                result = new RhUcCompensatorResult();
                HeadPlatform.Platform.UpdateRhOutputPower(config as RhUcCompensatorConfig, result as RhUcCompensatorResult, false);
            }
            else
            {
                result = new RhDcCompensatorResult();
                HeadPlatform.Platform.UpdateRhGain(config as RhDcCompensatorConfig, power, result as RhDcCompensatorResult, false);
            }

            return result;
        }

        public void SetTriggerDacThreshold(uint value)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.SetTriggerDacThreshold(value);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        public void MeasureTriggerDacNoise(out uint lowDac, out uint highDac)
        {
            lowDac = 0;
            highDac = 0;
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.MeasureTriggerDacNoise(out lowDac, out highDac);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        public void UpdateTriggerDacThreshold(uint value)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.UpdateTriggerDacThreshold(value);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        /// <summary>
        /// Returns null, not the zero-filled array, when not connected. Index 0 holds the head
        /// modem RSSI and index 1 the CIU modem RSSI.
        /// </summary>
        public IEnumerable<sbyte> MeasureModemRssi()
        {
            var list = new sbyte[] { 0, 0 };

            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return null;
            }

            _headMonitor.MonitorConnection = false;
            list[0] = _headControl.GetModemRssi();
            list[1] = _headControl.GetModemCiuRssi();

            Logger.Debug($"Measure RSSI {list[0]} dBm for head {HeadName}");
            Logger.Debug($"Measure RSSI {list[1]} dBm for CIU modem");
            _headMonitor.MonitorConnection = MonitorConnection;
            return list;
        }

        /// <summary>
        /// Averages ten readings with integer division, which truncates toward zero: a sum of -655
        /// gives -65. It talks to the session directly and does not pause watching, unlike the
        /// other modem calls.
        /// </summary>
        public sbyte MeasureModemCiuInstantRssi()
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return 0;
            }

            int output = 0;
            for (int i = 0; i < 10; i++)
            {
                output += RhSession.RhControl.ReadModemDebugData(RhSession, 10);
            }

            return (sbyte)(output / 10);
        }

        /// <summary>
        /// Goes through the session's control object rather than the head control.
        /// </summary>
        public void SetModemTestMode(ModemTestMode modemTestMode)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            RhSession.RhControl.SetModemDebugMode(RhSession, modemTestMode);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        public void UpdateFirmware(string filePath)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.UpdateFirmware(filePath);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        /// <summary>
        /// Only -15, -10, -5 and 0 are accepted. Any other value throws from ConvertIfTargetPeak
        /// after watching has been paused, and watching then stays off.
        /// </summary>
        public void SetIfPeakTarget(int headIfTargetValue)
        {
            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;


            var value = ConvertIfTargetPeak(headIfTargetValue);

            Logger.Warning($"{HeadName} New IF peak target value {headIfTargetValue} has been defined");
            // The enum is cast to int before being sent, so the head receives the enum's
            // underlying value, not the original argument.
            _headControl.SetIfPeakTarget((int)value);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        public void SetModemTxPower(int power)
        {
            if(!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return;
            }

            _headMonitor.MonitorConnection = false;
            _headControl.SetModemTxPower(power);
            _headMonitor.MonitorConnection = MonitorConnection;
        }

        /// <summary>
        /// Returns null when not connected. Each raw level is scaled by 0.001 with no offset, so a
        /// raw 1250 becomes 1.25, and the log labels the result in volts. Index 0 is Tx and index 1
        /// is Rx.
        /// </summary>
        public IEnumerable<double> MeasureLo()
        {
            var list = new double[] { 0, 0 };

            if (!Connected)
            {
                Logger.Warning($"{HeadName} is not connected");
                return null;
            }

            _headMonitor.MonitorConnection = false;
            list[0] = ScaleValue(_headControl.GetLoTxLevel(), 0.001, 0);
            list[1] = ScaleValue(_headControl.GetLoRxLevel(), 0.001, 0);
            Logger.Debug($"LO TX Level = {list[0]}V, LO RX Level = {list[1]}V for head {HeadName}");

            _headMonitor.MonitorConnection = MonitorConnection;
            return list;

        }

        /// <summary>
        /// No connection check, so it requires a successful Open first.
        /// </summary>
        public void GetFirmware(out uint golden, out uint production)
        {
            _headControl.GetFirmware(out golden, out production);
        }

        /// <summary>
        /// Is raised when the head is not communicating (power is off)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnHeadDisconnected(object sender, EventArgs e)
        {
            EventLogger.SendAssertEventMsg(Messages.InstServicePowerFailureLogCode, AssertState.Started, HeadName, "Connection has been lost.Verify if " + HeadName + " is power ON");
            OnStateChanged(new InstrumentStateChangedEventArgs(InstrumentState.Stopped, "Connection has been lost.Verify if " + HeadName + " is power ON"));
            // The event above carries the message but leaves the field untouched. This assignment
            // records Stopped and raises a plain Stopped event if the field held another state.
            State = InstrumentState.Stopped;

            _headMonitor.MonitorConnection = false;

            _headMonitor.Disconnected -= OnHeadDisconnected;
            _headMonitor.LO_Disconnected -= OnLODisconnected;
            _headMonitor.Close();
        }

        /// <summary>
        /// Is raised when the LO signal is lost
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnLODisconnected(object sender, EventArgs e)
        {

            EventLogger.SendAssertEventMsg(Messages.InstServicePowerFailureLogCode, AssertState.Started, HeadName, "LO signal lost.Verify clock input source");
            OnStateChanged(new InstrumentStateChangedEventArgs(InstrumentState.Stopped, "LO signal lost.Verify clock input source"));
            State = InstrumentState.Stopped;

            _headMonitor.MonitorConnection = false;

            _headMonitor.Disconnected -= OnHeadDisconnected;
            _headMonitor.LO_Disconnected -= OnLODisconnected;
            _headMonitor.Close();
        }

        /// <summary>
        /// Used in state-change log lines through {this}. It is null until HeadName is set.
        /// </summary>
        public override string ToString()
        {
            return HeadName;
        }

        /// <summary>
        /// Linear scaling: signedVal times scaleFactor plus offset.
        /// </summary>
        private double ScaleValue(double signedVal, double scaleFactor, double offset)
        {
            return (signedVal * scaleFactor) + offset;
        }

        /// <summary>
        /// Updates spectral flatness data for later use.
        /// </summary>
        /// <param name="freqOffset">Logged frequency.</param>
        /// <param name="centralFreqGain">Central (actual operating) frequency gain .</param>
        /// <param name="direction">Tx or Rx of Head.</param>
        private void UpdateSpectralFlatnessData(int freqOffset, double centralFreqGain, Direction direction)
        {
            if (direction != Direction.Rx)
            {
                if (!_txSpectralFlatness.ContainsKey(freqOffset))
                {
                    _txSpectralFlatness.Add(freqOffset, -Math.Round(20 * Math.Log10(HeadPlatform.Platform.QueryFlatness(Id, _ucCompensationResult, freqOffset).Mag()) - centralFreqGain, 4));
                }
            }
            else
            {
                if (!_rxSpectralFlatness.ContainsKey(freqOffset))
                {
                    _rxSpectralFlatness.Add(freqOffset, -Math.Round(20 * Math.Log10(HeadPlatform.Platform.QueryFlatness(Id, _dcCompensationResult, freqOffset).Mag()) - centralFreqGain, 4));
                }
            }
        }

        /// <summary>
        /// Maps the four allowed dB values to their enum members; anything else throws
        /// ArgumentOutOfRangeException naming the head and the value.
        /// </summary>
        private RhIfTarget ConvertIfTargetPeak(int value)
        {
            switch (value)
            {
                case -15:
                    return RhIfTarget.RHIFTARGET_15;
                case -10:
                    return RhIfTarget.RHIFTARGET_10;
                case -5:
                    return RhIfTarget.RHIFTARGET_5;
                case 0:
                    return RhIfTarget.RHIFTARGET_0;
                default:
                    throw new ArgumentOutOfRangeException($"{HeadName} IF Peak target value {value} is out of valid range");
           }
        }

        #endregion
    }
}
