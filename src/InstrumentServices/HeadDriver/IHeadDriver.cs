/*
 * Defines the per-head driver contract. It covers identity, session and channel handles, power and
 * instrument state with a change event, and frequency and power ranges. Its operations cover gain
 * setting, detector and loopback work, LO and generator frequency lookup, spectral flatness,
 * trigger thresholds, modem RSSI and test mode, firmware, latches and temperature. Many members
 * match IHeadControl by name, but the two interfaces are not linked by inheritance.
 */
using System.Collections.Generic;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.Abstractions;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.UXM.Libraries.RhHardwareControl;
using Keysight.UXM.Platform.CIU;
using Range=Keysight.InstrumentServices.Common.Domain.Range<double>;

namespace Keysight.InstrumentServices.HeadDriver
{

    public interface IHeadDriver
    {
        /// <summary>
        /// Id has a setter, so the owner can renumber a head.
        /// </summary>
        int Id
        {
            get;
            set;
        }

        string HeadName
        {
            get;
        }

        RHSession RhSession
        {
            get;
            set;
        }

        bool PowerState
        {
            get;
            set;
        }

        Head HeadConfig
        {
            get;
        }

        InstrumentState State
        {
            get;
            set;
        }

        ICIURRHChannel CiuRrhChannel
        {
            get;
            set;
        }

        string SerialNumber
        {
            get;
            set;
        }

        Range FrequencyRange
        {
            get;
        }

        Range TxPowerRange
        {
            get;
        }

        Range RxPowerRange
        {
            get;
        }

        event InstrumentStateChangedEventHandler StateChanged;

        void Open();

        void Close();

        void PowerOn();

        void PowerOff();

        void SetMode(HeadMode mode);

        HeadMode GetMode();

        /// <summary>
        /// Unlike IHeadControl.UpdateRhOutputPower, this method makes every parameter required, and
        /// it returns the same RhUcCompensatorResult type.
        /// </summary>
        RhUcCompensatorResult SetTxGain(double headFreq, double power, double papr, int headPort, string connectorPath, bool tempCompensation);

        /// <summary>
        /// Returns a plain double, whereas IHeadControl.UpdateRhGain returns an
        /// RhDcCompensatorResult.
        /// </summary>
        double SetRxEip(double headFreq, double EIP, double papr, int headPort, string connectorPath, bool tempCompensation);

        bool IsSpectrumInverted(double frequency, Direction direction);

        double Adjust(Connector outConnector, double centralFreq, double targetPower, double papr, int headPort, string connectorPath, bool tempCompensation);

        /// <summary>
        /// Takes frequency, PAPR and direction instead of the config and result that IHeadControl's
        /// version needs.
        /// </summary>
        double GetTargetPowerDetectorCal(double frequency, double papr, Direction direction);

        double GetDetectorTargetLevel(double frequency, Direction direction);

        bool GetLoopbackInternalPath();

        void SetLoopbackInternalPath(bool status);

        double MeasureDetectorLevel(Direction direction);

        double GetInternalLoopbackPathGain(double frequency);

        /// <summary>
        /// Returns an unsigned integer, while GetGeneratorFrequency returns a double.
        /// </summary>
        uint GetLocalOscillatorFrequency(double frequency, Direction direction, double power);

        double GetGeneratorFrequency(double frequency, Direction direction);

        Dictionary<int, double> GetSpectralFlatness(double freq, double bw, double freqStep, Direction direction);

        double GetBandwidth(double centralFrequency);

        void SetTriggerDacThreshold(uint value);

        void MeasureTriggerDacNoise(out uint lowDac, out uint highDac);

        void UpdateTriggerDacThreshold(uint value);

        /// <summary>
        /// Returns a sequence, whereas MeasureModemCiuInstantRssi returns a single sbyte.
        /// </summary>
        IEnumerable<sbyte> MeasureModemRssi();

        sbyte MeasureModemCiuInstantRssi();

        void SetModemTestMode(ModemTestMode modemTestMode);

        void UpdateFirmware(string filePath);

        void SetIfPeakTarget(int headIfTargetValue);

        void SetModemTxPower(int power);

        void GetFirmware(out uint golden, out uint production);

        /// <summary>
        /// Returns a sequence of doubles, not the separate Tx and Rx ints of IHeadControl.
        /// </summary>
        IEnumerable<double> MeasureLo();

        void SetAttModOffset(int headIndex, int offset);

        void WriteLatch(string latchName, ulong value);

        void WriteLatchLock(string latchName, bool value);

        void ReadLatch(string latchName, out ulong value);

        void ReadLatchLock(string latchName, out bool value);

        double ReadTemperature();
    }
}
