// Stand-in for the head calibration physics (Keysight.ObtPhysics.NG.E7760x): compensator configs
// and results, and the platform that holds the heads' controllers. A plain model of a mmWave
// converter; every figure is computed from its inputs.
using System;
using System.Collections.Generic;

namespace Keysight.ObtPhysics.NG.E7760x
{
    public abstract class RhCompensatorConfig
    {
        protected RhCompensatorConfig(int id, int port, double frequency, double power, double offset)
        {
            Id = id;
            Port = port;
            Frequency = frequency;
            Power = power;
            Offset = offset;
        }

        public int Id { get; }

        public int Port { get; }

        /// <summary>RF frequency in Hz.</summary>
        public double Frequency { get; }

        /// <summary>RF power in dBm.</summary>
        public double Power { get; }

        /// <summary>Power offset in dB.</summary>
        public double Offset { get; }
    }

    /// <summary>Up-converter (transmit) configuration; RMS is the signal's linear RMS-to-peak ratio.</summary>
    public class RhUcCompensatorConfig : RhCompensatorConfig
    {
        public RhUcCompensatorConfig(int id, int port, double frequency, double power, double offset, double rms)
            : base(id, port, frequency, power, offset)
        {
            RMS = rms;
        }

        public double RMS { get; set; }
    }

    /// <summary>Down-converter (receive) configuration; a polarisation offset adds to the offset when compensated.</summary>
    public class RhDcCompensatorConfig : RhCompensatorConfig
    {
        public RhDcCompensatorConfig(int id, int port, double frequency, double power, double offset, bool polarisationCompensation, int polarisation = 0, double polarisationOffset = 0.0)
            : base(id, port, frequency, power, offset + (polarisationCompensation ? polarisationOffset : 0.0))
        {
        }
    }

    public interface IRhCompensatorResult
    {
        double LOFreq { get; }

        double IFFreq { get; }

        double IFActualFreq { get; }

        bool SpectrumReversal { get; }

        double RhGain { get; }
    }

    public abstract class RhCompensatorResult : IRhCompensatorResult
    {
        public double LOFreq { get; internal set; }

        public double IFFreq { get; internal set; }

        public double IFActualFreq { get; internal set; }

        public bool SpectrumReversal { get; internal set; }

        public double RhGain { get; internal set; }

        public double RhTempCompGain { get; internal set; }

        public RhHwSettings HwSettings { get; } = new RhHwSettings();
    }

    public class RhUcCompensatorResult : RhCompensatorResult
    {
        /// <summary>IF power in dBm the converter needs for the requested output.</summary>
        public double IfPower { get; internal set; }
    }

    public class RhDcCompensatorResult : RhCompensatorResult
    {
    }

    /// <summary>A complex response value.</summary>
    public readonly struct RhResponse
    {
        public RhResponse(double re, double im)
        {
            Re = re;
            Im = im;
        }

        public double Re { get; }

        public double Im { get; }

        public double Mag()
        {
            return Math.Sqrt(Re * Re + Im * Im);
        }
    }

    /// <summary>The controllers and sessions of the heads the platform was built over, by head id.</summary>
    public class RhInstrumentServices
    {
        private readonly Dictionary<int, RHSession> sessions;

        private readonly Dictionary<int, IRhController> controllers = new Dictionary<int, IRhController>();

        public RhInstrumentServices(IDictionary<int, RHSession> sessions)
        {
            this.sessions = new Dictionary<int, RHSession>(sessions);
            foreach (var session in sessions)
            {
                controllers.Add(session.Key, RhController.Create(session.Value));
            }
        }

        public IRhController GetRhController(int id)
        {
            return controllers.TryGetValue(id, out var controller) ? controller : throw new ArgumentException($"No head {id} on the platform.");
        }

        public RHSession RemoteHeadSession(uint id)
        {
            return sessions[(int)id];
        }
    }

    /// <summary>
    /// The calibration model. The IF sits near 1.75 GHz on a 100 MHz LO grid, with the LO above
    /// the RF (spectrum reversed) from 30.4 GHz up. Conversion gain falls with frequency and port;
    /// attenuation follows the power; temperature compensation corrects for the head's
    /// temperature against 25 C.
    /// </summary>
    public class RhPlatform
    {
        private const double IfCentre = 1.75e9;
        private const double LoStep = 100e6;
        private const double HighSideLoFrom = 30.4e9;
        private const double MaxAtten = 31.75;
        private const double TempCoefficient = 0.04;

        public RhPlatform(IDictionary<int, RHSession> sessions)
        {
            InstrumentServices = new RhInstrumentServices(sessions);
        }

        public RhInstrumentServices InstrumentServices { get; }

        /// <summary>The head's band in Hz: the M1740A reaches 43.5 GHz, other heads 29.5 GHz.</summary>
        public void GetFrequencyRange(int id, out double minFrequency, out double maxFrequency)
        {
            minFrequency = 24.25e9;
            maxFrequency = InstrumentServices.GetRhController(id).Model == "M1740A" ? 43.5e9 : 29.5e9;
        }

        public void UpdateRhOutputPower(RhUcCompensatorConfig config, RhUcCompensatorResult result, bool tempCompensation)
        {
            double power = config.Power + config.Offset;
            // The peak's headroom over the RMS power; an RMS of 0 gives none.
            double headroom = config.RMS > 0 ? -20 * Math.Log10(config.RMS) : 0;
            double atten = Quantize(Math.Clamp((headroom - power) / 2, 0, MaxAtten));
            Compensate(config, result, atten, tempCompensation);
            result.HwSettings.AttenTx.Set(atten);
            result.IfPower = power - result.RhGain;
        }

        /// <summary>Sets the gain for the peak input power given.</summary>
        public void UpdateRhGain(RhDcCompensatorConfig config, double power, RhDcCompensatorResult result, bool tempCompensation)
        {
            double atten = Quantize(Math.Clamp((power + config.Offset + 10) / 2, 0, MaxAtten));
            Compensate(config, result, atten, tempCompensation);
            result.HwSettings.AttenRx.Set(atten);
        }

        /// <summary>Response at an offset in Hz from the tuned frequency: a channel filter that rolls off towards 400 MHz, tilted by the LO side, with 1 ns delay.</summary>
        public RhResponse QueryFlatness(int id, IRhCompensatorResult result, int frequencyOffset)
        {
            ArgumentNullException.ThrowIfNull(result);
            double x = frequencyOffset / 400e6;
            double magnitude = Math.Pow(10, (result.RhGain - 1.5 * x * x + (result.SpectrumReversal ? 0.2 : -0.2) * x) / 20);
            double phase = -2 * Math.PI * frequencyOffset * 1e-9;
            return new RhResponse(magnitude * Math.Cos(phase), magnitude * Math.Sin(phase));
        }

        /// <summary>Power in dBm the internal detector should see for the configuration.</summary>
        public double GetDetectorPowerRef(RhCompensatorConfig config, IRhCompensatorResult result)
        {
            double power = config.Power + config.Offset - DetectorCoupling(config.Frequency);
            return config is RhUcCompensatorConfig uc ? power + 20 * Math.Log10(uc.RMS) : power + result.RhGain;
        }

        /// <summary>Detector level in volts for the frequency.</summary>
        public double GetDetectorTargetLevel(int id, double frequency, bool isDownConverter)
        {
            return (isDownConverter ? 0.9 : 1.1) - 0.005 * frequency / 1e9;
        }

        /// <summary>Loss in dB of the internal loopback path.</summary>
        public double GetInternalLoopbackPathGain(int id, double frequency)
        {
            return 30 + 0.25 * frequency / 1e9;
        }

        private static double Quantize(double db)
        {
            return Math.Round(db * 4) / 4;
        }

        private static double DetectorCoupling(double frequency)
        {
            return 20 + 0.2 * frequency / 1e9;
        }

        private void Compensate(RhCompensatorConfig config, RhCompensatorResult result, double atten, bool tempCompensation)
        {
            result.SpectrumReversal = config.Frequency >= HighSideLoFrom;
            result.LOFreq = Math.Round((config.Frequency + (result.SpectrumReversal ? IfCentre : -IfCentre)) / LoStep) * LoStep;
            result.IFFreq = Math.Abs(config.Frequency - result.LOFreq);
            // The IF synthesiser has a 1 kHz step.
            result.IFActualFreq = Math.Round(result.IFFreq / 1e3) * 1e3;
            result.RhTempCompGain = tempCompensation ? TempCoefficient * (InstrumentServices.GetRhController(config.Id).GetTemperatureValue() - 25) : 0;
            result.RhGain = 30 - 0.3 * config.Frequency / 1e9 - 1.5 * config.Port - atten + result.RhTempCompGain;
        }
    }
}
