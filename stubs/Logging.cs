// Stand-in for the platform's logging library (Keysight.Uxm.Platform.Logging): named trace
// sources and the Debug/Info/Warning/Error helpers the driver writes through.
using System.Diagnostics;

namespace Keysight.Uxm.Platform.Logging
{
    /// <summary>
    /// Creates the named trace sources; every source logs all levels to its listeners.
    /// </summary>
    public static class TraceManager
    {
        public static TraceSource Create(string name)
        {
            return new TraceSource(name, SourceLevels.All);
        }
    }

    /// <summary>
    /// Level helpers over a trace source.
    /// </summary>
    public static class TraceSourceExtensions
    {
        public static void Debug(this TraceSource source, string message)
        {
            source.TraceEvent(TraceEventType.Verbose, 0, message);
        }

        public static void Info(this TraceSource source, string message)
        {
            source.TraceEvent(TraceEventType.Information, 0, message);
        }

        public static void Warning(this TraceSource source, string message)
        {
            source.TraceEvent(TraceEventType.Warning, 0, message);
        }

        public static void Error(this TraceSource source, string message)
        {
            source.TraceEvent(TraceEventType.Error, 0, message);
        }
    }
}
