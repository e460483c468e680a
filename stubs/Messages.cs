// Stand-in for the platform's status-reporting messages (Keysight.Uxm.Platform.Messages and
// Keysight.InstrumentServices.Common.StatusReporting.Messages): assertion codes and states, and
// an event logger that writes each assertion event to a trace.
using System;
using System.Diagnostics;
using Keysight.Uxm.Platform.Logging;
using Keysight.Uxm.Platform.Messages;
using Keysight.Uxm.Platform.Messages.LogDataBuilders;

namespace Keysight.Uxm.Platform.Messages
{
    public class Messages
    {
        public enum AssertionEventCode
        {
            RrhLogicFail,
            HardwareInitialization,
            PowerFailure
        }

        public const AssertionEventCode InstServiceHardwareInitializationLogCode = AssertionEventCode.HardwareInitialization;

        public const AssertionEventCode InstServicePowerFailureLogCode = AssertionEventCode.PowerFailure;
    }
}

namespace Keysight.Uxm.Platform.Messages.LogDataBuilders
{
    public enum AssertState
    {
        Started,
        Done,
        NonOperational
    }
}

namespace Keysight.InstrumentServices.Common.StatusReporting.Messages
{
    /// <summary>
    /// Sends assertion events; here each one is written to the "AssertEvents" trace.
    /// </summary>
    public static class EventLogger
    {
        private static readonly TraceSource Events = TraceManager.Create("AssertEvents");

        public static void SendAssertEventMsg(Uxm.Platform.Messages.Messages.AssertionEventCode code, AssertState state, object source, string message = "")
        {
            Events.Info($"{code} {state} [{source}] {message}");
        }

        public static void SendAssertEventMsg(Uxm.Platform.Messages.Messages.AssertionEventCode code, AssertState state, object source, Exception exception)
        {
            SendAssertEventMsg(code, state, source, exception.Message);
        }
    }
}
