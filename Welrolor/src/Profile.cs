using System;

namespace Welrolor
{
    // A road's height profile expressed as the fraction of the climb reached at each distance along the road.
    // Without following the curve this is a straight slope between the two Z values. Following the curve keeps
    // the terrain's general shape while never heading away from the destination, and the result is made
    // exactly monotonic.
    internal sealed class Profile
    {
        public double[] Stations;               // where along the road each value is: 0 .. total length
        public double[] Height;                 // 0 .. 1, never decreasing end to end

        public static Profile Create(Centreline line, double startZ, double endZ, bool followCurve)
        {
            int n = line.Stations.Length;
            var p = new Profile();
            // Shares the centreline's array rather than copying it, so Stations and the centreline
            // stay in step.
            p.Stations = line.Stations;
            p.Height = new double[n];

            double span = endZ - startZ;
            // A zero climb would divide by zero when normalising, so it falls back to the straight
            // slope.
            if (!followCurve || Math.Abs(span) < 1e-12)
            {
                // the straight-line slope between the two Z values
                for (int i = 0; i < n; i++)
                    p.Height[i] = line.Length > 0 ? line.Stations[i] / line.Length : 0;
                return p;
            }

            // keep the terrain's fluctuations, but never let the profile head away from the destination
            var want = new double[n];
            for (int i = 0; i < n; i++)
                want[i] = (line.Points[i].Z - startZ) / span;

            // smooth that curve without ever letting it travel the wrong way
            var lo = new double[n];
            var hi = new double[n];
            lo[0] = want[0];
            // Running maximum from the start. Example: want = 0, 0.4, 0.2, 1 gives lo = 0, 0.4,
            // 0.4, 1.
            for (int i = 1; i < n; i++) lo[i] = Math.Max(lo[i - 1], want[i]);
            hi[n - 1] = want[n - 1];
            // Running minimum from the end. The same input gives hi = 0, 0.2, 0.2, 1. Both
            // envelopes are non-decreasing, so their midpoint is too: 0, 0.3, 0.3, 1.
            for (int i = n - 2; i >= 0; i--) hi[i] = Math.Min(hi[i + 1], want[i]);

            double prev = 0;
            for (int i = 0; i < n; i++)
            {
                double v = 0.5 * (lo[i] + hi[i]);   // always inside the allowed band
                // The clamp to the previous value and the cap at 1 absorb terrain that overshoots
                // either end, where want falls outside 0 .. 1.
                if (v < prev) v = prev;             // and exactly non-decreasing so the travel reads true
                if (v > 1.0) v = 1.0;
                p.Height[i] = v;
                prev = v;
            }
            // Pinned so the profile meets both given Z values exactly, whatever the terrain does
            // at the ends.
            p.Height[0] = 0;
            p.Height[n - 1] = 1;
            return p;
        }

        // Where along the road each of those heights is reached
        public double[] StationsAt(double[] heights)
        {
            var s = new double[heights.Length];
            // seg only ever advances, so the heights must be given in ascending order. A smaller
            // height after a larger one lands on the later segment.
            int seg = 1;
            for (int i = 0; i < heights.Length; i++)
            {
                double h = heights[i];
                while (seg < Height.Length - 1 && Height[seg] < h) seg++;
                double h0 = Height[seg - 1], h1 = Height[seg];
                double f;
                // On a flat run (h0 == h1) a height equal to it maps to the run's first station. A
                // height strictly inside a zero-width step maps to its far end.
                if (h <= h0) f = 0;
                else if (h1 - h0 > 1e-15) f = (h - h0) / (h1 - h0);
                else f = 1;
                if (f < 0) f = 0;
                if (f > 1) f = 1;
                // Linear between neighbouring stations. Example: h = 0.5 between heights 0.4 and
                // 0.6 at stations 10 and 20 gives 15.
                s[i] = Stations[seg - 1] + (Stations[seg] - Stations[seg - 1]) * f;
            }
            return s;
        }
    }
}
