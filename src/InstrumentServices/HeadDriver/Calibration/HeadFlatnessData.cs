/*
 * Holds flatness curves, as paired frequency and amplitude arrays, in one process-wide dictionary
 * keyed by connector path. Writers replace any earlier entry for the same path, and readers fetch
 * by exact path under the same lock.
 */
namespace Keysight.InstrumentServices.HeadDriver.Calibration
{
    using System.Collections.Generic;

    public class HeadFlatnessData
    {
        public HeadFlatnessData(double[] f, double[] a)
        {
            Frequency = f;
            Amplitude = a;
        }

        public double[] Frequency { get; }

        public double[] Amplitude { get; }
    }

    /// <summary>
    /// Extend HwCalDataManager
    /// </summary>
    public static class FlatnessDataManager
    {
        private static readonly Dictionary<string, HeadFlatnessData> CalData = new Dictionary<string, HeadFlatnessData>();

        public static void Add(string path, HeadFlatnessData data)
        {
            lock (CalData)
            {
                // Removing first makes Add an overwrite, because Dictionary.Add throws on a key
                // that already exists.
                CalData.Remove(path);
                CalData.Add(path, data);
            }
        }

        public static HeadFlatnessData Get(string path)
        {
            lock (CalData)
            {
                return CalData[path];
            }
        }
    }
}
