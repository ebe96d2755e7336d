using System;
using System.Diagnostics;
using System.Threading;

namespace BELRETIX.Belrifen.ProgramDS
{
    /// <summary>
    /// Named stopwatches are kept apart per thread, keyed first by the current thread's hash code
    /// and then by name.
    /// </summary>
    public class GlobalStopwatch
    {
        private static Map<int, Map<string,Stopwatch>> sw = new Map<int, Map<string,Stopwatch>>();
        
        public static void Start(String which)
        {
            int nt = Thread.CurrentThread.GetHashCode();
            if (!sw.ContainsKey(nt))
                sw[nt] = new Map<string, Stopwatch>();
            if (!sw[nt].ContainsKey(which))
                sw[nt][which] = new Stopwatch();
            // Reset comes before Start so that a restarted stopwatch measures only the new
            // interval instead of adding to the old one.
            sw[nt][which].Reset();
            sw[nt][which].Start();
        }

        public static void Stop(String which)
        {
            int nt = Thread.CurrentThread.GetHashCode();
            // Stop needs a stopwatch that is running, so a second Stop without a Start between
            // them throws.
            if (!sw.ContainsKey(nt) || !sw[nt].ContainsKey(which) || !sw[nt][which].IsRunning)
                throw new Exception("Start not called.");
            sw[nt][which].Stop();
        }

        public static void Reset(String which)
        {
            int nt = Thread.CurrentThread.GetHashCode();
            if (!sw.ContainsKey(nt) || !sw[nt].ContainsKey(which))
                throw new Exception("Start not called.");
            sw[nt][which].Reset();
        }

        public static TimeSpan Elapsed(String which)
        {
            // This throws KeyNotFoundException if this thread never called Start for this name.
            return sw[Thread.CurrentThread.GetHashCode()][which].Elapsed;
        }

        public static long ElapsedMilliseconds(String which)
        {
            return sw[Thread.CurrentThread.GetHashCode()][which].ElapsedMilliseconds;
        }

        public static Boolean IsRunning(String which)
        {
            int nt = Thread.CurrentThread.GetHashCode();
            // This returns false instead of throwing when no such stopwatch exists.
            return sw.ContainsKey(nt) && sw[nt].ContainsKey(which) && sw[nt][which].IsRunning;
        }
    }
}
