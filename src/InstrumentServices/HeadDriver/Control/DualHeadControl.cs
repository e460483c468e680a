/*
 * Adapts BaseHeadControl with M1740A-specific IF and LO filter setup, trigger source selection,
 * switch-latch loopback, averaged direction-specific detector reads and a modulator offset latch.
 * On an M1740A, SetMode reads the hardware version before applying the mode, and that read also
 * refreshes the serial number shown by ToString. For other models, loopback and detector reads use
 * the same controller calls and latch as the base class.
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

    public class DualHeadControl : BaseHeadControl
    {
        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="DualHeadControl"/> class.
        /// </summary>
        /// <param name="headInst">the internal head instance.</param>
        public DualHeadControl(int headInst, Trigger trigger) : base(headInst, "", trigger)
        {
        }

        #endregion

        /// <summary>
        /// Sets the RRH module operation mode.
        /// </summary>
        /// <param name="mode">The head operation mode.</param>
        public override void SetMode(HeadMode mode)
        {
            Logger.Debug($"Setting {this} operation mode to {mode}");

            // On an M1740A, filters, hardware version and trigger source are set before the mode
            // itself; other models go straight to the mode switch.
            if (M1740A)
            {
                HeadPlatform.Platform.InstrumentServices.GetRhController(Id).ConfigureIfPort(RhIfPortConfig.Filter_504_2800, RhIfPortConfig.Filter_504_2800);
                HeadPlatform.Platform.InstrumentServices.GetRhController(Id).ConfigureLoPort(RhLoPortConfig.Filter_23000_600_15000, RhLoPortConfig.Filter_23000_600_15000);

                // Needed for the revision check below, and it also overwrites the cached serial
                // used by ToString.
                HwInfo hwInfo = GetHwVersion();

                // The as cast yields null when the controller is not an RhController_M1740A_1.
                var forcedController = (HeadPlatform.Platform.InstrumentServices.GetRhController(Id) as RhController_M1740A_1);
                // With no trigger info, the trigger source is left as it is.
                if (TriggerInfo != null)
                {
                    if (TriggerInfo.External)
                    {
                        // External trigger needs hardware revision 2 or later. GetHwVersion can
                        // return null, and hwInfo would then be dereferenced here.
                        if (hwInfo.HWRevision < 2)
                            throw new InvalidOperationException($"External Trigger is not supported for this RRH HW version {hwInfo.HardwareID}.{hwInfo.HWRevision}");

                        Logger.Debug("Setting External trigger");
                        forcedController.TriggerSource = RhTrigSource.External;
                    }
                    else
                    {
                        Logger.Debug("Setting CIU trigger");
                        // Any trigger that is not external uses CIU slot 1.
                        forcedController.TriggerSource = RhTrigSource.CiuSlot1;
                    }
                }
            }

            switch (mode)
            {
                case HeadMode.Tx:
                    // set the proper RRH driver mode
                    HeadPlatform.Platform.InstrumentServices.GetRhController(this.Id).SetTxModeForced(RhTxMode.Tx, true);
                    break;

                case HeadMode.Rx:
                    // set the proper RRH driver mode
                    HeadPlatform.Platform.InstrumentServices.GetRhController(this.Id).SetTxModeForced(RhTxMode.Rx, true);
                    break;

                case HeadMode.Trigger:
                    HeadPlatform.Platform.InstrumentServices.GetRhController(this.Id).SetTxModeForced(RhTxMode.Trigger, true);
                    break;
                // Handled exactly like Trigger.
                case HeadMode.NegTrigger:
                    HeadPlatform.Platform.InstrumentServices.GetRhController(this.Id).SetTxModeForced(RhTxMode.Trigger, true);
                    break;
                // Diagnostics sets no forced TX mode; it reapplies the IF filter and bypasses the
                // TX port.
                case HeadMode.Diagnostics:
                    HeadPlatform.Platform.InstrumentServices.GetRhController(this.Id).ConfigureIfPort(RhIfPortConfig.Filter_504_2800, RhIfPortConfig.Filter_504_2800);
                    HeadPlatform.Platform.InstrumentServices.GetRhController(this.Id).ConfigureTxPort(RhTxPortConfig.Bypass);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, "Head mode is out of valid range.");
            }
        }

        public override void SetLoopbackInternalPath(bool loopback)
        {
            // Other models set the IF port configuration as the base class does, while the M1740A
            // drives two IF switch latches instead.
            if (!M1740A)
            {
                if (loopback == true)
                    HeadPlatform.Platform.InstrumentServices.GetRhController(Id).ConfigureIfPort(RhIfPortConfig.Loopback);
                else
                    HeadPlatform.Platform.InstrumentServices.GetRhController(Id).ConfigureIfPort(RhIfPortConfig.FullBw);
            }
            else if (M1740A)
            {
                var ifTxSw5 = (HeadPlatform.Platform.InstrumentServices.GetRhController(Id) as RhController_M1740A_1).GetLatch($"RH C_IF_TX_SW5_{Id}");
                var ifRxSw4 = (HeadPlatform.Platform.InstrumentServices.GetRhController(Id) as RhController_M1740A_1).GetLatch($"RH C_IF_RX_SW4_{Id}");

                // Both switches get 0 for loopback and 1 for the normal path; the latch names
                // include the head Id.
                ifTxSw5.Write(loopback ? 0 : 1);
                ifRxSw4.Write(loopback ? 0 : 1);
            }
            // The flag follows the request once the hardware writes return.
            IsLoopbackSet = loopback;
            Logger.Debug($"{this} IF loopback set to {loopback}");
        }

        /// <summary>
        /// Logs each public field of the settings whose value is a ConfigValue&lt;&gt;, reading its
        /// isSet and val properties by reflection and printing only the set ones.
        /// </summary>
        protected override void LogHeadHWSettings(RhHwSettings hwSettings)
        {
            foreach (var item in hwSettings.GetType().GetFields())
            {
                Type itemType = item.GetValue(hwSettings).GetType();
                if (itemType.GetGenericTypeDefinition() == typeof(ConfigValue<>))
                {
                    object fieldInfo = item.GetValue(hwSettings);
                    // isSet and val are looked up by name, so if ConfigValue<> lacks either
                    // property, GetProperty returns null and this line throws.
                    bool fieldIsSet = Convert.ToBoolean(fieldInfo.GetType().GetProperty("isSet").GetValue(fieldInfo));

                    if (fieldIsSet == true)
                    {
                        Logger.Debug($"Setting {item.Name}: {fieldInfo.GetType().GetProperty("val").GetValue(fieldInfo)}");
                    }
                }
            }
        }

        public override double MeasureDetectorLevel(Direction direction)
        {
            var detectorName = string.Empty;
            // On an M1740A, Receive reads ABUS_9 and any other direction reads ABUS_12; other
            // models read ABUS_29 like the base.
            if (M1740A)
            {
                if (direction == Direction.Receive)
                {
                    detectorName = $"RH UW_ABUS_9_{Id}";
                }
                else
                {
                    detectorName = $"RH UW_ABUS_12_{Id}";
                }
            }
            else
            {
                detectorName = $"RH UW_ABUS_29_{Id}";
            }

            int times = 3;
            double adcValue = 0;
            Latch detector = null;

            // Three reads are summed and averaged before scaling; raw values 1200, 1210 and 1220
            // give 3630 / 3 / 1000 = 1.21 V.
            for (int i = 0; i < times; i++)
            {
                detector = HeadPlatform.Platform.InstrumentServices.GetRhController(Id).GetLatch(detectorName);

                // first two BIT are not used, so divide by 1000
                adcValue += System.Convert.ToDouble(detector.Value);
            }

            adcValue = adcValue / times / 1000;

            // The logged name comes from the latch of the last read.
            Logger.Debug($"{this} detector ({detector.Name}) level is {adcValue} Volts");

            return adcValue;
        }

        /// <summary>
        /// The latch name is built from headIndex, not Id, while the controller is still chosen by
        /// Id.
        /// </summary>
        public override void SetAttModOffset(int headIndex, int offset)
        {
            var latchName = $"RH BD_ATT_MOD_OFFSET_{headIndex}";
            // In an unchecked context a negative offset wraps, e.g. -1 becomes 0xFFFFFFFFFFFFFFFF.
            ulong value = (ulong)offset;

            var latch = HeadPlatform.Platform.InstrumentServices.GetRhController(Id).GetLatch(latchName);
            latch.Write(value);
        }
    }
}
