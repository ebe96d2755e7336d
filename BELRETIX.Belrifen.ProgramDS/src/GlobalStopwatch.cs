/*
 * Keeps named stopwatches separately for each thread, in one static two-level Map keyed first by
 * the thread's hash code and then by name. Start creates a watch on first use and always restarts
 * it from zero, so each Start..Stop interval is measured on its own and is not added to earlier
 * ones. Stop, Reset, Elapsed and ElapsedMilliseconds have to run on the same thread that called
 * Start.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class GlobalStopwatch
    {
        private static Map<int, Map<string,Stopwatch>> stopwatches = new Map<int, Map<string,Stopwatch>>();
        
        public static void Start(String which)
        {
            int threadKey = Thread.CurrentThread.GetHashCode();
            if (!stopwatches.ContainsKey(threadKey))
                stopwatches[threadKey] = new Map<string, Stopwatch>();
            if (!stopwatches[threadKey].ContainsKey(which))
                stopwatches[threadKey][which] = new Stopwatch();
            // Resetting before starting discards any earlier time recorded for this name.
            stopwatches[threadKey][which].Reset();
            stopwatches[threadKey][which].Start();
        }

        public static void Stop(String which)
        {
            int threadKey = Thread.CurrentThread.GetHashCode();
            // A watch that is not running is rejected too, so two Stop calls in a row throw on the
            // second.
            if (!stopwatches.ContainsKey(threadKey) || !stopwatches[threadKey].ContainsKey(which) || !stopwatches[threadKey][which].IsRunning)
                throw new Exception("Start not called.");
            stopwatches[threadKey][which].Stop();
        }

        public static void Reset(String which)
        {
            int threadKey = Thread.CurrentThread.GetHashCode();
            if (!stopwatches.ContainsKey(threadKey) || !stopwatches[threadKey].ContainsKey(which))
                throw new Exception("Start not called.");
            stopwatches[threadKey][which].Reset();
        }

        public static TimeSpan Elapsed(String which)
        {
            // Indexes directly, so a name that was never started on this thread throws
            // KeyNotFoundException.
            return stopwatches[Thread.CurrentThread.GetHashCode()][which].Elapsed;
        }

        public static long ElapsedMilliseconds(String which)
        {
            return stopwatches[Thread.CurrentThread.GetHashCode()][which].ElapsedMilliseconds;
        }

        /// <summary>
        /// Never throws; an unknown thread or name simply reports false.
        /// </summary>
        public static Boolean IsRunning(String which)
        {
            int threadKey = Thread.CurrentThread.GetHashCode();
            return stopwatches.ContainsKey(threadKey) && stopwatches[threadKey].ContainsKey(which) && stopwatches[threadKey][which].IsRunning;
        }
    }
}
