using System.Collections.Generic;

namespace Welrolor
{
    /// <summary>
    /// One side of a stair on the plan: its points in order from the bottom, each with the
    /// station of the centreline it stands beside. Stations never decrease along the rail.
    /// Several points at one station are a corner filled around; two points in one place
    /// with different stations are a corner the rail holds at while the centreline turns.
    /// </summary>
    internal sealed class StairRail
    {
        public readonly List<double> X = new List<double>();
        public readonly List<double> Y = new List<double>();
        public readonly List<double> S = new List<double>();

        public int Count
        {
            get { return S.Count; }
        }

        internal double LastStation
        {
            get { return S.Count > 0 ? S[S.Count - 1] : 0.0; }
        }

        internal void Add(double x, double y, double station)
        {
            X.Add(x);
            Y.Add(y);
            S.Add(station);
        }

        /// <summary>
        /// The rail from one station to another, into a list that is cleared first: the point
        /// beside the start, every rail point after it up to the end, and the point beside the
        /// end. A corner at the end's own station belongs to the piece ending there. Points
        /// that coincide on the plan are one point, standing beside the stations from S to
        /// SEnd; points sharing a station are ranked in the order the rail meets them.
        /// </summary>
        public void Walk(double start, double end, double tolerance, List<StairRailPoint> into)
        {
            into.Clear();
            int count = S.Count;
            if (count == 0)
                return;

            // The last rail point at or before the start, or the first one.
            int j = 0;
            while (j + 1 < count && S[j + 1] <= start)
                j++;

            double x;
            double y;
            if (S[j] >= start || j + 1 >= count)
            {
                x = X[j];
                y = Y[j];
            }
            else
            {
                Between(j, start, out x, out y);
            }
            Append(into, x, y, start, tolerance);

            int i = j + 1;
            for (; i < count && S[i] <= end; i++)
            {
                if (S[i] <= start)
                    continue;
                Append(into, X[i], Y[i], S[i], tolerance);
            }

            // The end falls part way along a piece.
            StairRailPoint last = into[into.Count - 1];
            if (last.SEnd < end)
            {
                if (i < count && i > 0)
                {
                    Between(i - 1, end, out x, out y);
                    Append(into, x, y, end, tolerance);
                }
                else
                {
                    last.SEnd = end;
                    into[into.Count - 1] = last;
                }
            }
        }

        // The point on the piece from rail point i to the next at a station within it.
        private void Between(int i, double station, out double x, out double y)
        {
            double span = S[i + 1] - S[i];
            double t = span > 0.0 ? (station - S[i]) / span : 0.0;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            x = X[i] + (X[i + 1] - X[i]) * t;
            y = Y[i] + (Y[i + 1] - Y[i]) * t;
        }

        private static void Append(List<StairRailPoint> into, double x, double y, double station, double tolerance)
        {
            int n = into.Count;
            if (n > 0)
            {
                StairRailPoint last = into[n - 1];
                double dx = x - last.X;
                double dy = y - last.Y;
                // The same place again: the point before now stands beside this station too.
                if (dx * dx + dy * dy <= tolerance * tolerance)
                {
                    if (station > last.SEnd)
                        last.SEnd = station;
                    into[n - 1] = last;
                    return;
                }
            }

            var point = new StairRailPoint { X = x, Y = y, S = station, SEnd = station };
            // A point sharing its station with the one before ranks after it.
            if (n > 0 && into[n - 1].SEnd == station)
                point.Rank = into[n - 1].Rank + 1;
            into.Add(point);
        }
    }
}
