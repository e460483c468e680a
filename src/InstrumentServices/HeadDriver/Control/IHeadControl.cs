/*
 * Defines the low-level head control contract. It covers power and mode switching, RH output power
 * and gain compensation that return compensator results, detector and loopback measurements,
 * trigger DAC thresholds, modem RSSI and power, firmware, named latches and temperature.
 */
using Keysight.UXM.Libraries.RhHardwareControl;
using Keysight.UXM.Platform.CIU;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.InstrumentServices.HeadDriver.Control
{
    public interface IHeadControl
    {
        bool IsLoopbackSet { get; }

        void PowerOn();

        void PowerOff();

        void SetMode(HeadMode mode);
        
        HeadMode GetMode();

        /// <summary>
        /// headPort defaults to 0 here but to 1 in UpdateRhGain, so a call that leaves it out
        /// targets a different port in each method.
        /// </summary>
        RhUcCompensatorResult UpdateRhOutputPower(double headFreq, double power, double rms, int headPort = 0, string connectorPath = "", bool tempCompensation = false);

        RhDcCompensatorResult UpdateRhGain(double headFreq, double eip, double papr, int headPort = 1, string connectorPath = "", bool tempCompensation = false);

        double GetTargetPowerDetectorCal(RhCompensatorConfig config, IRhCompensatorResult result);

        double GetDetectorTargetLevel(double frequency, Direction direction);

        double MeasureDetectorLevel(Direction direction);

        double GetInternalLoopbackPathGain(double frequency);

        void SetLoopbackInternalPath(bool status);

        void SetTriggerDacThreshold(uint value);

        /// <summary>
        /// Both noise readings come back through out parameters, low first and then high.
        /// </summary>
        void MeasureTriggerDacNoise(out uint lowDac, out uint highDac);

        void UpdateTriggerDacThreshold(uint value);

        sbyte GetModemRssi();

        sbyte GetModemCiuRssi();

        void UpdateFirmware(string filePath);

        void SetIfPeakTarget(int ifPeakTarget);

        void SetModemTxPower(int power);

        int GetLoTxLevel();

        int GetLoRxLevel();

        /// <summary>
        /// Golden and production firmware values come back as separate out parameters.
        /// </summary>
        void GetFirmware(out uint golden, out uint production);

        void SetAttModOffset(int headIndex, int offset);

        /// <summary>
        /// Latches are addressed by a name string, and the value and the lock flag are written and
        /// read through separate methods.
        /// </summary>
        void WriteLatch(string latchName, ulong value);

        void WriteLatchLock(string latchName, bool value);

        void ReadLatch(string latchName, out ulong value);

        void ReadLatchLock(string latchName, out bool value);

        double ReadTemperature();
    }
}
