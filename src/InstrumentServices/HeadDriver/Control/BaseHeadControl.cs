/*
 * Drives one remote radio head through the platform controller found by its head index, covering
 * power, operating mode, loopback, trigger DAC, latches, detectors and firmware. Every hardware
 * call looks the controller up again by index, so changing Id redirects all later calls. The
 * output-power and gain updates first run the platform compensator. They then sample its flatness
 * over a 256-tap window around the actual IF and store the normalized curve in FlatnessDataManager
 * under the caller's connector path. Power and loopback states are cached flags kept in step only
 * by this class's own calls and are never read back from hardware.
 */
namespace Keysight.InstrumentServices.HeadDriver.Control
{
    using System;
    using System.Diagnostics;

    using Calibration;
    using Keysight.InstrumentServices.Common.Domain;
    using Keysight.ObtPhysics.NG.Core.IO;
    using Keysight.ObtPhysics.NG.E7760x;
    using Keysight.Uxm.Platform.Logging;
    using Math = System.Math;

    /// <summary>
    /// This class represents a RRH radio access module (abstract).
    /// </summary>
    public abstract class BaseHeadControl : IHeadControl
    {
        /// <summary>
        /// Flag indicating that the RRH module is powered on.
        /// </summary>
        private bool _powerState;

        /// <summary>
        /// Internal index and id number of the head
        /// </summary>
        private int _headInst;

        /// <summary>
        /// Serial Number provided by RHController
        /// </summary>
        private string mSerialNumber;

        /// <summary>
        /// Number of flatness samples per channel filter; normalization uses tap 128.
        /// </summary>
        private const int channelFilterTaps = 256;

        /// <summary>
        /// Bandwidth cutoff frequency used to identify the ouput power applied to the head
        /// </summary>
        private const double bwCutoffFreq = 30.4E9;

        /// <summary>
        /// Measured filter response including CHX and head.
        /// </summary>
        private double[] txChannelFilter;

        /// <summary>
        /// Measured filter response including head and CHX.
        /// </summary>
        private double[] rxChannelFilter;

        #region Properties

        /// <summary>
        /// Head index used for every controller lookup and for ToString; setting it sends all later
        /// hardware calls to another head.
        /// </summary>
        public int Id
        {
            get { return _headInst; }
            set { _headInst = value; }
        }

        /// <summary>
        /// Gets the power state of the head instrument.
        /// True if instrument if on; False otherwise.
        /// </summary>
        public bool PowerState
        {
            get { return _powerState; }
            set { _powerState = value; }
        }

        /// <summary>
        /// Queries the controller's model string on each access, so every check costs a controller
        /// lookup.
        /// </summary>
        protected bool M1740A
        {
            get { return HeadPlatform.Platform.InstrumentServices.GetRhController(this.Id).Model == "M1740A"; }
        }

        /// <summary>
        /// Gets a flag indicating if the head internal loopback is enabled.
        /// </summary>
        public bool IsLoopbackSet { get; protected set; }

        /// <summary>
        /// Set only by the constructor and may be null; DualHeadControl then leaves the trigger
        /// source unchanged.
        /// </summary>
        public Trigger TriggerInfo { get; }

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseHeadControl"/> class.
        /// </summary>
        /// <param name="headInst">the internal head instance.</param>
        /// <param name="serialNumber">The serial number of the RRH module.</param>
        public BaseHeadControl(int headInst, string serialNumber, Trigger trigger)
        {
            // A new instance assumes the head is off and not in loopback, whatever the hardware's
            // actual state.
            _powerState = false;
            _headInst = headInst;
            mSerialNumber = serialNumber;
            IsLoopbackSet = false;
            TriggerInfo = trigger;
        }

        #endregion

        public override string ToString()
        {
            return $"RRH_{_headInst} [{mSerialNumber}]";
        }

        public HwInfo GetHwVersion()
        {
            // The assembly header is split on commas and fields are taken by position, so the part
            // number is the third item and the checksum the ninth.
            var asmHeader = HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetAssemblyHeader().Split(',');
            if (asmHeader != null)
            {
                var hwVersion = new HwInfo();

                /* M1740A {HWRev}, {ID}, 5189-8263, {SN}, 4.02, {Opts}, Digital down converter, {Extra} {CheckSum
                            1,     1,     M1740A,    MY6LB01000, 5189-0000, 3.208,  16, 1, 0,      2,       2},
                   M1711A {ID}, 5189-6437, {SN}, 3.67
                */
                hwVersion.HWRevision = HeadPlatform.Platform.InstrumentServices.RemoteHeadSession((uint)_headInst).hwRev;
                // Hardware revision and ID come from the remote head session, not from the header.
                hwVersion.HardwareID = HeadPlatform.Platform.InstrumentServices.RemoteHeadSession((uint)_headInst).hwId;
                // Each field falls back to a placeholder when the header is too short; for
                // example, a four-item header yields part and serial numbers but no revision, name
                // or flags.
                hwVersion.PartNumber = (asmHeader.Length > 2) ? asmHeader[2] : "Not Available";
                hwVersion.SerialNumber = (asmHeader.Length > 3) ? asmHeader[3] : "Not Available";
                hwVersion.OFRevision = (asmHeader.Length > 4) ? asmHeader[4] : "Not Available";
                hwVersion.Name = (asmHeader.Length > 6) ? asmHeader[6] : "Not Available";
                // ushort.Parse throws FormatException or OverflowException when a present numeric
                // field is not a whole number from 0 to 65535.
                hwVersion.OptionFlags = (asmHeader.Length > 5) ? ushort.Parse(asmHeader[5]) : (ushort)0;
                hwVersion.Extra = (asmHeader.Length > 7) ? ushort.Parse(asmHeader[7]) : (ushort)0;
                hwVersion.Checksum = (asmHeader.Length > 8) ? ushort.Parse(asmHeader[8]) : (ushort)0;

                // save serial number to be available for next time
                this.mSerialNumber = hwVersion.SerialNumber;

                return hwVersion;
            }

            return null;
        }

        /// <summary>
        /// Powers on the RRH module.
        /// </summary>
        public void PowerOn()
        {
            // PowerState is only a cached flag, so commands are sent only when it reads off.
            if (!PowerState)
            {
                Logger.Debug($"Powering on {this}");
                // The order is RF power first, then the initial state, then a temperature read
                // whose value is discarded.
                HeadPlatform.Platform.InstrumentServices?.GetRhController(_headInst).SetRfPower(true);
                HeadPlatform.Platform.InstrumentServices?.GetRhController(_headInst).SetInitialState();
                HeadPlatform.Platform.InstrumentServices?.GetRhController(_headInst).GetTemperatureValue();
            }
            else
            {
                Logger.Debug($"{this} already powered on");
            }

            // The flag is set to on even when InstrumentServices is null and every call above was
            // skipped.
            _powerState = true;
        }

        /// <summary>
        /// Powers off the RRH module.
        /// </summary>
        public void PowerOff()
        {
            if (PowerState)
            {
                Logger.Debug($"Powering off {this}");
                HeadPlatform.Platform.InstrumentServices?.GetRhController(_headInst).SetRfPower(false);
            }
            else
            {
                Logger.Debug($"{this} already powered off");
            }

            // As in PowerOn, the flag is cleared whether or not a command was sent.
            _powerState = false;
        }

        /// <summary>
        /// Sets the RRH module operation mode.
        /// </summary>
        /// <param name="mode">The head operation mode.</param>
        public virtual void SetMode(HeadMode mode)
        {
            Logger.Debug($"Setting {this} operation mode to {mode}");

            switch (mode)
            {
                case HeadMode.Tx:
                    // set the proper RRH driver mode
                    Logger.Debug($"SetTxModeForced(RhTxMode.Tx, true);");
                    HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).SetTxModeForced(RhTxMode.Tx, true);
                    break;

                case HeadMode.Rx:
                    // set the proper RRH driver mode
                    Logger.Debug($"SetTxModeForced(RhTxMode.Rx, true);");
                    HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).SetTxModeForced(RhTxMode.Rx, true);
                    break;

                case HeadMode.Trigger:
                    // set the RRH driver mode for trigger
                    Logger.Debug($"SetTxModeForced(RhTxMode.Trigger, true);");
                    HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).SetTxModeForced(RhTxMode.Trigger, true);
                    break;

                case HeadMode.NegTrigger:
                    // set the RRH driver mode for trigger
                    Logger.Debug($"SetTxModeForced(RhTxMode.NegTrigger, true);");
                    // NegTrigger sends the same forced Trigger mode as Trigger, so GetMode later
                    // reports Trigger.
                    HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).SetTxModeForced(RhTxMode.Trigger, true);
                    break;

                default:
                    // Any other value, including Diagnostics, is rejected here; DualHeadControl
                    // handles Diagnostics itself.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// Returns the head operation mode.
        /// </summary>
        public virtual HeadMode GetMode()
        {
            Logger.Debug($"GetTxModeForced(RhTxMode.Tx, true);");
            var rhTxMode = HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetTxMode();

            const string invalidMode = "Invalid mode setup in head {0}";
            switch (rhTxMode)
            {
                case RhTxMode.Tx:
                case RhTxMode.Rx:
                    // The cast relies on RhTxMode.Tx and Rx having the same numeric values as
                    // HeadMode.Tx and Rx.
                    return (HeadMode)rhTxMode;

                case RhTxMode.Trigger:
                    return HeadMode.Trigger;
            }

            // Any other hardware mode reaches this throw, which names the mode.
            throw new ArgumentException(string.Format(invalidMode, rhTxMode));
        }

        public RhUcCompensatorResult UpdateRhOutputPower(double headFreq, double power, double rms, int headPort = 0, string connectorPath = "", bool tempCompensation = false)
        {
            Logger.Debug($"Getting {this} attenuators state to achieve an output power of {power} dBm at {headFreq} Hz");

            // RMS can be set up in values of dB or Ratio
            if (rms < 0)
            {
                // A negative RMS is read as dB and turned into a voltage ratio, e.g. -6 becomes
                // 10^(-0.3), about 0.501.
                rms = Math.Pow(10, rms / 20);
            }
            else if (rms > 1)
            {
                // A value above 1 is read as a positive dB magnitude and negated first, so 6 also
                // gives about 0.501; values from 0 to 1 pass through as a ratio.
                rms = Math.Pow(10, ((-1 * rms) / 20));
            }

            // The config carries head index, port, frequency and target power; RMS is set on it
            // before the platform fills resultUc with the compensated settings.
            var configUc = new RhUcCompensatorConfig(_headInst, headPort, headFreq, power, 0.0, 1.0);
            configUc.RMS = rms;
            var resultUc = new RhUcCompensatorResult();

            // Octave combiner
            HeadPlatform.Platform.UpdateRhOutputPower(configUc, resultUc, tempCompensation);

            // Get Ch-x Filter
            var txFilterWidth = (headFreq < bwCutoffFreq) ? 800E6 : 1.4e9;
            // Below 30.4 GHz the window is 800 MHz wide, otherwise 1.4 GHz; it starts at minus
            // half the width, e.g. -400 MHz.
            var txFilterStart = -1 * txFilterWidth / 2;
            // Dividing by 255 puts tap 0 at -width/2 and tap 255 exactly at +width/2; for 800 MHz
            // one bin is about 3.137 MHz.
            var txBin = txFilterWidth / 255;

            this.txChannelFilter = new double[channelFilterTaps];
            for (int i = 0; i < channelFilterTaps; i++)
            {
                // Each tap asks the platform for the compensator's response at that IF offset,
                // truncated to whole hertz, and converts its magnitude to dB as 20·log10; a zero
                // magnitude gives negative infinity.
                this.txChannelFilter[i] = 20 * Math.Log10(HeadPlatform.Platform.QueryFlatness(_headInst, resultUc, (int)(txFilterStart + i * txBin)).Mag());
            }

            // Tap 128 sits just above centre, at about +1.57 MHz for an 800 MHz window;
            // subtracting its level makes the curve relative, so that tap reads 0 dB.
            var centerAmplitude = this.txChannelFilter[128];
            for (int i = 0; i < channelFilterTaps; i++)
            {
                this.txChannelFilter[i] -= centerAmplitude;
            }

            var frequency = new double[channelFilterTaps];
            for (int i = 0; i < channelFilterTaps; i++)
            {
                // Absolute frequencies are the compensator's actual IF plus each tap's offset, so
                // the stored curve lines up with the IF the hardware uses.
                frequency[i] = resultUc.IFActualFreq + txFilterStart + i * txBin;
            }

            // A new array is made on every call, so curves stored earlier are not altered; calls
            // without a connector path all share the empty-string key.
            FlatnessDataManager.Add(connectorPath, new HeadFlatnessData(frequency, this.txChannelFilter));

            return resultUc;
        }

        public RhDcCompensatorResult UpdateRhGain(double headFreq, double eip, double papr, int headPort = 1, string connectorPath = "", bool tempCompensation = false)
        {
            Logger.Debug($"Setting {this} to receive an input power of {eip} dBm at {headFreq} Hz");

            // PAPR can be set in values of dB or Ratio
            if (papr < 0)
            {
                // A negative PAPR is taken as dB and made positive, e.g. -3 becomes 3.
                papr *= -1;
            }
            else if (papr > 0 && papr < 1)
            {
                // A ratio strictly between 0 and 1 becomes dB, e.g. 0.5 gives about 6.02; 0 and
                // values of 1 or more are used as dB unchanged.
                papr = -20 * Math.Log10(papr);
            }

            // The compensator is configured for eip plus PAPR, e.g. -30 dBm with 10 dB gives -20,
            // and the same sum is passed to UpdateRhGain.
            var configDc = new RhDcCompensatorConfig(_headInst, headPort, headFreq, eip + papr, 0, false);
            var resultDc = new RhDcCompensatorResult();

            // Octave combiner
            HeadPlatform.Platform.UpdateRhGain(configDc, eip + papr, resultDc, tempCompensation);

            // Get Ch-x Filter
            var rxFilterWidth = (headFreq < bwCutoffFreq) ? 800E6 : 1.4e9;
            // The receive window follows the transmit rules: same width choice, 256 taps,
            // normalized to tap 128 and stored under connectorPath, but taken from the
            // down-converter result.
            var rxFilterStart = -1 * rxFilterWidth / 2;
            var rxBin = rxFilterWidth / 255;

            this.rxChannelFilter = new double[channelFilterTaps];
            for (int i = 0; i < channelFilterTaps; i++)
            {
                this.rxChannelFilter[i] = 20 * Math.Log10(HeadPlatform.Platform.QueryFlatness(_headInst, resultDc, (int)(rxFilterStart + i * rxBin)).Mag());
            }

            var centerAmplitude = this.rxChannelFilter[128];
            for (int i = 0; i < channelFilterTaps; i++)
            {
                this.rxChannelFilter[i] -= centerAmplitude;
            }

            var frequency = new double[channelFilterTaps];
            for (int i = 0; i < channelFilterTaps; i++)
            {
                frequency[i] = resultDc.IFActualFreq + rxFilterStart + i * rxBin;
            }

            FlatnessDataManager.Add(connectorPath, new HeadFlatnessData(frequency, this.rxChannelFilter));

            return resultDc;
        }

        public double GetTargetPowerDetectorCal(RhCompensatorConfig config, IRhCompensatorResult result)
        {
            var target = HeadPlatform.Platform.GetDetectorPowerRef(config, result);
            if (config is RhUcCompensatorConfig)
            {
                Logger.Debug($"{this} up-converter target power level for internal alignment is {target} dBm");
            }
            else
            {
                Logger.Debug($"{this} down-converter target power level for internal alignment is {target} dBm");
            }

            // Rounds to 0.001 dB with Math.Round's default banker's rounding, e.g. -12.34567
            // becomes -12.346.
            return Math.Round(target, 3);
        }

        public double GetDetectorTargetLevel(double frequency, Direction direction)
        {
            // Only Receive selects the down-converter; every other direction is treated as
            // up-converter.
            var isDownConverter = direction == Direction.Receive;
            var dacAbusValue = HeadPlatform.Platform.GetDetectorTargetLevel(_headInst, frequency, isDownConverter);

            if (isDownConverter)
            {
                Logger.Debug($"{this} down-converter target detector level is {dacAbusValue} Volts");
            }
            else
            {
                Logger.Debug($"{this} up-converter target detector level is {dacAbusValue} Volts");
            }

            return dacAbusValue;
        }

        public virtual void SetLoopbackInternalPath(bool status)
        {
            // Full bandwidth unless loopback is requested.
            RhIfPortConfig configValue = RhIfPortConfig.FullBw;
            if (status)
            {
                configValue = RhIfPortConfig.Loopback;
            }

            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).ConfigureIfPort(configValue);

            // The flag changes only after the controller call returns, so a failing call leaves it
            // as it was.
            IsLoopbackSet = status;
            Logger.Debug($"{this} IF port set to {configValue}");
        }

        public virtual double MeasureDetectorLevel(Direction direction)
        {
            // The base reads one detector latch whatever the direction; a raw value of 1234 gives
            // 1.234 V.
            Latch detector = HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetLatch($"RH UW_ABUS_29_{_headInst}");
            // first two BIT are not used, so divide by 1000
            double adcValue = System.Convert.ToDouble(detector.Value) / 1000;

            Logger.Debug($"{this} detector ({detector.Name}) level is {adcValue} Volts");

            return adcValue;
        }

        public double GetInternalLoopbackPathGain(double frequency)
        {
            // The platform value is negated, so 10 from the platform is reported as -10 dB.
            var lbGain = -HeadPlatform.Platform.GetInternalLoopbackPathGain(_headInst, frequency);

            Logger.Debug($"{this} internal loopback gain is {lbGain} dB");

            return lbGain;
        }

        public void SetTriggerDacThreshold(uint value)
        {
            Logger.Debug($"Setting {this} trigger DAC threshold value to {value}");
            // Delegates to UpdateTriggerDacThreshold, so the value is logged twice and written to
            // DAC A.
            UpdateTriggerDacThreshold(value);
        }

        public void MeasureTriggerDacNoise(out uint lowDac, out uint highDac)
        {
            // Only M1740A heads support the noise search; other models log a warning and throw
            // NotSupportedException.
            if (!M1740A)
            {
                Logger.Warning("Trigger DAC alignment is not supported for this RRH HW version");
                throw new NotSupportedException("Trigger DAC alignment is not supported for this RRH HW version");
            }

            lowDac = 0;
            highDac = 0;
            ushort low = 0;
            ushort high = 0;

            // The search runs on DAC A and returns 16-bit bounds, which are widened to uint below.
            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).FindTriggerNoise(RhTrigDacType.DacA, out low, out high);

            lowDac = low;
            highDac = high;
        }

        public void UpdateTriggerDacThreshold(uint value)
        {
            Logger.Debug($"Updating {this} trigger DAC threshold value to {value}");
            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).SetTriggerDac(RhTrigDacType.DacA, value);
        }

        public sbyte GetModemRssi()
        {
            return HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetRssi();
        }

        public sbyte GetModemCiuRssi()
        {
            return HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetRssiCiu();
        }

        public int GetLoTxLevel()
        {
            return HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetLoTxLevel();
        }

        public int GetLoRxLevel()
        {
            return HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetLoRxLevel();
        }

        public void UpdateFirmware(string filePath)
        {
            if (!M1740A)
            {
                throw new NotSupportedException("Firmware Update is not supported for this RRH HW version");
            }
            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).UpdateFpga(filePath);
        }

        public void SetIfPeakTarget(int ifPeakTarget)
        {
            // The int is cast to RhIfTarget with no range check; C# enum casts accept any value.
            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).ConfigureIfTarget((RhIfTarget)ifPeakTarget);
        }

        public void SetModemTxPower(int power)
        {
            if (!M1740A)
            {
                throw new NotSupportedException("Update Modem TX power is not supported for this RRH HW version");
            }
            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).SetModemTxPower(power);
        }

        public void GetFirmware(out uint golden, out uint production)
        {
            // Golden and production versions are read through two separate controller lookups.
            golden = HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GoldenFwVersion;
            production = HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).FwVersion;
        }

        /// <summary>
        /// Does nothing in the base; DualHeadControl writes the offset to a latch.
        /// </summary>
        public virtual void SetAttModOffset(int headIndex, int offset)
        {
        }

        public virtual void WriteLatch(string latchName, ulong value)
        {
            // Latches are looked up by name on every call and never cached.
            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetLatch(latchName).Value = value;
        }
        public virtual void WriteLatchLock(string latchName, bool value)
        {
            HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetLatch(latchName).Lock = value;
        }

        public virtual void ReadLatch(string latchName, out ulong value)
        {
            value = HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetLatch(latchName).Value;
        }

        public virtual void ReadLatchLock(string latchName, out bool value)
        {
           value = HeadPlatform.Platform.InstrumentServices.GetRhController(_headInst).GetLatch(latchName).Lock;
        }

        public virtual double ReadTemperature()
        {
            // A null result, as when InstrumentServices is null, becomes NaN.
            double? value = HeadPlatform.Platform.InstrumentServices?.GetRhController(_headInst).GetTemperatureValue();
            return value ?? Double.NaN;
        }

        /// <summary>
        /// Subclasses log a hardware settings block here; this class never calls it.
        /// </summary>
        protected abstract void LogHeadHWSettings(RhHwSettings hwSettings);

        /// <summary>
        /// Shared by all head instances under the HeadControl trace source.
        /// </summary>
        protected static TraceSource Logger = TraceManager.Create("HeadControl");
    }
}
