// Stand-in for the head hardware and its driver library (Keysight.ObtPhysics.NG.E7760x and
// Keysight.UXM.Libraries.RhHardwareControl): each head is a register memory; the hardware
// control, session, controllers and latches reach it only through the modem wait and transfer
// delegates that the CIU proxy hands over.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Keysight.UXM.Libraries.RhHardwareControl;
using Keysight.UXM.Platform.CIU;

namespace Keysight.UXM.Libraries.RhHardwareControl
{
    /// <summary>
    /// The register memory of one head, as its modem link sees it. A latch keeps its value in the
    /// register its name is given and its lock in the next one. An unplugged head fails every
    /// read and write.
    /// </summary>
    public class HeadMemory
    {
        public const ushort HeaderRegister = 0x0000;

        public const ushort StatusRegister = 0x0001;

        public const ushort FirmwareImageRegister = 0x0002;

        private const ushort FirstLatchRegister = 0x0100;

        /// <summary>Latch name to register, the same for every head.</summary>
        private static readonly Dictionary<string, ushort> LatchRegisters = new Dictionary<string, ushort>();

        private readonly Dictionary<ushort, byte[]> registers = new Dictionary<ushort, byte[]>();

        public HeadMemory(string assemblyHeader)
        {
            registers[HeaderRegister] = Encoding.ASCII.GetBytes(assemblyHeader);
        }

        public bool Unplugged { get; set; }

        public static ushort LatchRegister(string name)
        {
            lock (LatchRegisters)
            {
                if (!LatchRegisters.TryGetValue(name, out ushort register))
                {
                    register = (ushort)(FirstLatchRegister + 2 * LatchRegisters.Count);
                    LatchRegisters.Add(name, register);
                }

                return register;
            }
        }

        /// <summary>Reads size bytes; bytes never written read as zero.</summary>
        public byte[] Read(ushort register, int size)
        {
            CheckPlugged();
            var data = new byte[size];
            lock (registers)
            {
                if (registers.TryGetValue(register, out byte[] stored))
                {
                    Array.Copy(stored, data, Math.Min(size, stored.Length));
                }
            }

            return data;
        }

        public void Write(ushort register, byte[] data)
        {
            CheckPlugged();
            lock (registers)
            {
                registers[register] = (byte[])data.Clone();
            }
        }

        public ulong ReadLatch(string name)
        {
            return BitConverter.ToUInt64(Read(LatchRegister(name), sizeof(ulong)));
        }

        public void WriteLatch(string name, ulong value)
        {
            Write(LatchRegister(name), BitConverter.GetBytes(value));
        }

        private void CheckPlugged()
        {
            if (Unplugged)
            {
                throw new IOException("The head does not answer.");
            }
        }
    }
}

namespace Keysight.ObtPhysics.NG.E7760x
{
    public enum DeviceType
    {
        REMOTEHEAD = 1
    }

    /// <summary>Tx and Rx have the numbers of HeadMode's Tx and Rx.</summary>
    public enum RhTxMode
    {
        Tx = 1,
        Rx = 2,
        Trigger
    }

    public enum RhIfPortConfig
    {
        FullBw,
        Loopback,
        Filter_504_2800
    }

    public enum RhLoPortConfig
    {
        Filter_23000_600_15000 = 1
    }

    public enum RhTxPortConfig
    {
        Bypass = 1
    }

    public enum RhTrigSource
    {
        CiuSlot1 = 1,
        External
    }

    public enum RhTrigDacType
    {
        DacA
    }

    public enum RhIfTarget
    {
        RHIFTARGET_15,
        RHIFTARGET_10,
        RHIFTARGET_5,
        RHIFTARGET_0
    }

    public enum RH_Abus
    {
        DetectorLo = 30
    }

    public class ProtocolException : Exception
    {
        public ProtocolException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Reaches one head through the modem delegates: Init waits for the modem and reads the
    /// assembly header, then sessions read and write the head's registers.
    /// </summary>
    public class RHHardwareControl : IDisposable
    {
        public delegate bool ModemProxyWaitDelegate(RHHardwareControl rhHwCtrl, uint instNum, bool isRxWait, uint timeout);

        public unsafe delegate void ModemProxyTransferDelegate(RHHardwareControl headHWCtrl, uint instNum, ushort reg, byte* pData, uint dataSize, bool isRead, uint timeout);

        private const uint ModemTimeout = 1000;

        private const int HeaderSize = 128;

        private readonly uint instance;

        private readonly ModemProxyWaitDelegate wait;

        private readonly ModemProxyTransferDelegate transfer;

        private bool disposed;

        public RHHardwareControl(uint instance, uint port, ModemProxyWaitDelegate wait, ModemProxyTransferDelegate transfer)
        {
            this.instance = instance;
            this.wait = wait;
            this.transfer = transfer;
        }

        internal string AssemblyHeader { get; private set; }

        public void Init()
        {
            if (!wait(this, instance, true, ModemTimeout))
            {
                throw new ProtocolException($"The modem of head {instance} is not ready.");
            }

            AssemblyHeader = ReadAssemblyHeader();
        }

        public RHSession CreateSession(uint id)
        {
            return AssemblyHeader == null ? null : new RHSession(this, id, AssemblyHeader);
        }

        public void Dispose()
        {
            disposed = true;
        }

        internal string ReadAssemblyHeader()
        {
            return Encoding.ASCII.GetString(Read(HeadMemory.HeaderRegister, HeaderSize)).TrimEnd('\0');
        }

        internal unsafe byte[] Read(ushort register, int size)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var data = new byte[size];
            fixed (byte* p = data)
            {
                transfer(this, instance, register, p, (uint)size, true, ModemTimeout);
            }

            return data;
        }

        internal unsafe void Write(ushort register, byte[] data)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            fixed (byte* p = data)
            {
                transfer(this, instance, register, p, (uint)data.Length, false, ModemTimeout);
            }
        }
    }

    /// <summary>A session with one head; its hardware id and revision are the header's first field.</summary>
    public class RHSession
    {
        private readonly RHHardwareControl hardware;

        internal RHSession(RHHardwareControl hardware, uint id, string assemblyHeader)
        {
            this.hardware = hardware;
            Id = id;
            string[] idAndRevision = assemblyHeader.Split(',')[0].Split('.');
            hwId = uint.Parse(idAndRevision[0]);
            hwRev = idAndRevision.Length > 1 ? uint.Parse(idAndRevision[1]) : 0;
        }

        public uint Id { get; }

        public uint hwId { get; }

        public uint hwRev { get; }

        public RhControl RhControl { get; } = new RhControl();

        /// <summary>Reads the status words; returns 0, or -1 when the head does not answer.</summary>
        public int GetStatus(uint[] status, bool clear)
        {
            try
            {
                byte[] data = hardware.Read(HeadMemory.StatusRegister, status.Length * sizeof(uint));
                Buffer.BlockCopy(data, 0, status, 0, data.Length);
                if (clear)
                {
                    hardware.Write(HeadMemory.StatusRegister, new byte[data.Length]);
                }

                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>Reads an ABUS level; returns 0, or -1 when the head does not answer.</summary>
        public int ReadAbus(RH_Abus abus, out uint value)
        {
            value = 0;
            try
            {
                value = (uint)ReadLatch($"RH UW_ABUS_{(int)abus}_{Id}");
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        internal string ReadAssemblyHeader()
        {
            return hardware.ReadAssemblyHeader();
        }

        internal byte[] Read(ushort register, int size)
        {
            return hardware.Read(register, size);
        }

        internal void Write(ushort register, byte[] data)
        {
            hardware.Write(register, data);
        }

        internal ulong ReadLatch(string name)
        {
            return BitConverter.ToUInt64(Read(HeadMemory.LatchRegister(name), sizeof(ulong)));
        }

        internal void WriteLatch(string name, ulong value)
        {
            Write(HeadMemory.LatchRegister(name), BitConverter.GetBytes(value));
        }
    }

    /// <summary>The head modem's debug controls.</summary>
    public class RhControl
    {
        public int ReadModemDebugData(RHSession session, int index)
        {
            return (int)(long)session.ReadLatch($"RH MODEM_DEBUG_{index}");
        }

        public void SetModemDebugMode(RHSession session, ModemTestMode mode)
        {
            session.WriteLatch("RH MODEM_TEST_MODE", (ulong)mode);
        }
    }

    /// <summary>A named head latch; its value and lock live in the head's registers.</summary>
    public class Latch
    {
        private readonly RHSession session;

        internal Latch(RHSession session, string name)
        {
            this.session = session;
            Name = name;
        }

        public string Name { get; }

        public ulong Value
        {
            get { return session.ReadLatch(Name); }
            set { session.WriteLatch(Name, value); }
        }

        public bool Lock
        {
            get { return session.Read((ushort)(HeadMemory.LatchRegister(Name) + 1), 1)[0] != 0; }
            set { session.Write((ushort)(HeadMemory.LatchRegister(Name) + 1), new[] { (byte)(value ? 1 : 0) }); }
        }

        public void Write(ulong value)
        {
            Value = value;
        }

        public void Write(int value)
        {
            Value = (ulong)value;
        }
    }

    public class ConfigValue<T>
    {
        public bool isSet { get; private set; }

        public T val { get; private set; }

        public void Set(T value)
        {
            val = value;
            isSet = true;
        }
    }

    /// <summary>Attenuator settings a compensator computes, in dB.</summary>
    public class RhHwSettings
    {
        public ConfigValue<double> AttenTx = new ConfigValue<double>();

        public ConfigValue<double> AttenRx = new ConfigValue<double>();
    }

    public interface IRhController
    {
        string Model { get; }

        uint HwRev { get; }

        uint FwVersion { get; }

        uint GoldenFwVersion { get; }

        string GetAssemblyHeader();

        void SetRfPower(bool on);

        void SetInitialState();

        double GetTemperatureValue();

        void SetTxModeForced(RhTxMode mode, bool force);

        RhTxMode GetTxMode();

        void SetAtten(RhHwSettings settings);

        void ConfigureIfPort(RhIfPortConfig config);

        void ConfigureIfPort(RhIfPortConfig txConfig, RhIfPortConfig rxConfig);

        void ConfigureLoPort(RhLoPortConfig txConfig, RhLoPortConfig rxConfig);

        void ConfigureTxPort(RhTxPortConfig config);

        Latch GetLatch(string name);

        void SetTriggerDac(RhTrigDacType dac, uint value);

        void FindTriggerNoise(RhTrigDacType dac, out ushort low, out ushort high);

        sbyte GetRssi();

        sbyte GetRssiCiu();

        int GetLoTxLevel();

        int GetLoRxLevel();

        void UpdateFpga(string filePath);

        void ConfigureIfTarget(RhIfTarget target);

        void SetModemTxPower(int power);
    }

    /// <summary>
    /// Controls one head over its session; every value it gives is read from the head and every
    /// setting is written there.
    /// </summary>
    public class RhController : IRhController
    {
        protected readonly RHSession session;

        public RhController(RHSession session)
        {
            this.session = session;
            string[] header = GetAssemblyHeader().Split(',');
            Model = header.Length > 2 ? header[2].Trim() : string.Empty;
        }

        /// <summary>Makes the controller for the model the head's header names.</summary>
        public static IRhController Create(RHSession session)
        {
            var controller = new RhController(session);
            return controller.Model == "M1740A" ? new RhController_M1740A_1(session) : controller;
        }

        public string Model { get; }

        public uint HwRev => session.hwRev;

        public uint FwVersion => (uint)session.ReadLatch("RH FW_VERSION");

        public uint GoldenFwVersion => (uint)session.ReadLatch("RH GOLDEN_FW_VERSION");

        public string GetAssemblyHeader()
        {
            return session.ReadAssemblyHeader();
        }

        public void SetRfPower(bool on)
        {
            session.WriteLatch("RH RF_POWER", on ? 1UL : 0UL);
        }

        /// <summary>The safe state: receive, full-bandwidth IF.</summary>
        public void SetInitialState()
        {
            SetTxModeForced(RhTxMode.Rx, true);
            ConfigureIfPort(RhIfPortConfig.FullBw);
        }

        /// <summary>Degrees Celsius, kept by the head in hundredths.</summary>
        public double GetTemperatureValue()
        {
            return (long)session.ReadLatch("RH TEMPERATURE") / 100.0;
        }

        /// <summary>Unforced, the mode is written only when it differs from the head's.</summary>
        public void SetTxModeForced(RhTxMode mode, bool force)
        {
            if (force || GetTxMode() != mode)
            {
                session.WriteLatch("RH TX_MODE", (ulong)mode);
            }
        }

        public RhTxMode GetTxMode()
        {
            return (RhTxMode)session.ReadLatch("RH TX_MODE");
        }

        /// <summary>Writes each attenuator that is set, in quarter dB.</summary>
        public void SetAtten(RhHwSettings settings)
        {
            if (settings.AttenTx.isSet)
            {
                session.WriteLatch("RH ATTEN_TX", (ulong)Math.Round(settings.AttenTx.val * 4));
            }

            if (settings.AttenRx.isSet)
            {
                session.WriteLatch("RH ATTEN_RX", (ulong)Math.Round(settings.AttenRx.val * 4));
            }
        }

        public void ConfigureIfPort(RhIfPortConfig config)
        {
            ConfigureIfPort(config, config);
        }

        public void ConfigureIfPort(RhIfPortConfig txConfig, RhIfPortConfig rxConfig)
        {
            session.WriteLatch("RH IF_PORT_TX", (ulong)txConfig);
            session.WriteLatch("RH IF_PORT_RX", (ulong)rxConfig);
        }

        public void ConfigureLoPort(RhLoPortConfig txConfig, RhLoPortConfig rxConfig)
        {
            session.WriteLatch("RH LO_PORT_TX", (ulong)txConfig);
            session.WriteLatch("RH LO_PORT_RX", (ulong)rxConfig);
        }

        public void ConfigureTxPort(RhTxPortConfig config)
        {
            session.WriteLatch("RH TX_PORT", (ulong)config);
        }

        public Latch GetLatch(string name)
        {
            return new Latch(session, name);
        }

        public void SetTriggerDac(RhTrigDacType dac, uint value)
        {
            session.WriteLatch($"RH TRIG_DAC_{dac}", value);
        }

        /// <summary>The lowest and highest DAC codes at which the head saw trigger noise.</summary>
        public void FindTriggerNoise(RhTrigDacType dac, out ushort low, out ushort high)
        {
            low = (ushort)session.ReadLatch($"RH TRIG_NOISE_LOW_{dac}");
            high = (ushort)session.ReadLatch($"RH TRIG_NOISE_HIGH_{dac}");
        }

        public sbyte GetRssi()
        {
            return (sbyte)session.ReadLatch("RH MODEM_RSSI");
        }

        public sbyte GetRssiCiu()
        {
            return (sbyte)session.ReadLatch("RH MODEM_RSSI_CIU");
        }

        /// <summary>Millivolts.</summary>
        public int GetLoTxLevel()
        {
            return (int)session.ReadLatch("RH LO_TX_LEVEL");
        }

        public int GetLoRxLevel()
        {
            return (int)session.ReadLatch("RH LO_RX_LEVEL");
        }

        /// <summary>Sends the image file to the head.</summary>
        public void UpdateFpga(string filePath)
        {
            session.Write(HeadMemory.FirmwareImageRegister, File.ReadAllBytes(filePath));
        }

        public void ConfigureIfTarget(RhIfTarget target)
        {
            session.WriteLatch("RH IF_TARGET", (ulong)target);
        }

        public void SetModemTxPower(int power)
        {
            session.WriteLatch("RH MODEM_TX_POWER", (ulong)power);
        }
    }

    /// <summary>The M1740A controller, which also selects the trigger source.</summary>
    public class RhController_M1740A_1 : RhController
    {
        public RhController_M1740A_1(RHSession session)
            : base(session)
        {
        }

        public RhTrigSource TriggerSource
        {
            get { return (RhTrigSource)session.ReadLatch("RH TRIG_SOURCE"); }
            set { session.WriteLatch("RH TRIG_SOURCE", (ulong)value); }
        }
    }
}
