/*
 * Holds an integer interval whose bounds are set only in the constructor; UpdateWith returns a new
 * covering interval and leaves both inputs unchanged.
 */
using System;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class Range
    {
        private int low;
        private int high;

        public int Low
        {
            get { return low; }
        }

        public int High
        {
            get { return high; }
        }

        public Range(int low, int high)
        {
            this.low = low;
            this.high = high;
        }

        public override string ToString()
        {
            return "[" + low + "," + high + "]";
        }

        public Range UpdateWith(Range vRange)
        {
            // Example: [2,5] updated with [0,3] gives [Min(2,0), Max(5,3)] = [0,5].
            int newLow = Math.Min(low, vRange.Low);
            int newHigh = Math.Max(high, vRange.High);
            return new Range(newLow, newHigh);
        }
    }
}
