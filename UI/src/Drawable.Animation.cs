/*
 * Linear interpolation between two values, and a quartic ease-out curve over t.
 */
using System;

namespace UI
{
    public class Animation
    {
        public static double Lerp(double start, double end, double t) => (1 - t) * start + t * end;

        public static double EaseOutQuart(double t) => 1 - Math.Pow(1 - t, 4);

    }
}
