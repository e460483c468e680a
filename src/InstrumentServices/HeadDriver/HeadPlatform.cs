using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.Uxm.Platform.Logging;

namespace Keysight.InstrumentServices.HeadDriver
{
    /// <summary>
    /// Holds the calibration platform that every driver and control of the opened heads shares.
    /// </summary>
    public static class HeadPlatform
    {
        private static TraceSource Logger = TraceManager.Create("HeadPlatform");

        /// <summary>
        /// The platform built over the heads of the last BuildPlatform call.
        /// </summary>
        public static RhPlatform Platform { get; private set; }

        /// <summary>
        /// Builds the platform over each driver's head id and session.
        /// </summary>
        /// <param name="drivers">The opened head drivers.</param>
        public static void BuildPlatform(List<IHeadDriver> drivers)
        {
            Logger.Debug($"Building head platform for {drivers.Count} RRH(s) ...");
            Platform = new RhPlatform(drivers.ToDictionary(d => d.Id, d => d.RhSession));
        }

        /// <summary>
        /// Updates the firmware of each head from the file.
        /// </summary>
        /// <param name="drivers">The head drivers.</param>
        /// <param name="filePath">The firmware image file.</param>
        public static void UpdateHeadsFirmware(List<IHeadDriver> drivers, string filePath)
        {
            foreach (var driver in drivers)
            {
                Logger.Debug($"Updating {driver} firmware from {filePath} ...");
                driver.UpdateFirmware(filePath);
            }
        }
    }
}
