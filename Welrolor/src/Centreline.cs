using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// The line a stair climbs along, on the plan: its points with their heights, the distance
    /// along the plan to each of them, how far the line turns at each one, and its two sides
    /// offset by half the width.
    /// </summary>
    internal sealed class Centreline
    {
        #region Constants

        // Points closer than this on the plan repeat the point before.
        private const double Coincident = 1e-9;

        // A mitred corner reaching further out than this many half widths is cut
        // straight across instead, as a very sharp turn would send it far away.
        private const double MiterLimit = 4.0;

        // Each round corner gets one point per this many degrees of turn.
        private const double RoundStepDegrees = 10.0;

        #endregion

        #region Data

        public Point3d[] Points;
        // The distance along the plan to each point, 0 .. Length.
        public double[] Stations;
        public double Length;
        // How far the line turns at each point, in degrees; 0 at the two ends.
        public double[] TurnDegrees;
        public double HalfWidth;
        public StairRail Left;
        public StairRail Right;

        #endregion

        #region Api

        /// <summary>
        /// The centreline of a drawn polyline. Points repeating the one before on the plan are
        /// dropped. Null where fewer than two points are left or the line has no length.
        /// </summary>
        public static Centreline Create(Polyline curve, double halfWidth, ClipperHelpers.JoinType join)
        {
            if (curve == null || curve.Count < 2)
                return null;

            var points = new List<Point3d>(curve.Count);
            for (int i = 0; i < curve.Count; i++)
            {
                Point3d p = curve[i];
                if (!p.IsValid)
                    continue;
                if (points.Count > 0)
                {
                    Point3d last = points[points.Count - 1];
                    double dx = p.X - last.X;
                    double dy = p.Y - last.Y;
                    if (dx * dx + dy * dy < Coincident * Coincident)
                        continue;
                }
                points.Add(p);
            }

            if (points.Count < 2)
                return null;

            var line = new Centreline();
            line.Points = points.ToArray();
            line.HalfWidth = halfWidth;

            int n = line.Points.Length;
            line.Stations = new double[n];
            for (int i = 1; i < n; i++)
            {
                double dx = line.Points[i].X - line.Points[i - 1].X;
                double dy = line.Points[i].Y - line.Points[i - 1].Y;
                line.Stations[i] = line.Stations[i - 1] + Math.Sqrt(dx * dx + dy * dy);
            }
            line.Length = line.Stations[n - 1];
            if (line.Length <= Coincident)
                return null;

            // The turn at each inner point, from the piece before to the piece after.
            line.TurnDegrees = new double[n];
            for (int i = 1; i < n - 1; i++)
            {
                Vector3d before = line.Direction(i - 1);
                Vector3d after = line.Direction(i);
                line.TurnDegrees[i] = Math.Abs(SignedTurn(before, after)) * (180.0 / Math.PI);
            }

            line.Left = line.Offset(1.0, join);
            line.Right = line.Offset(-1.0, join);
            return line;
        }

        /// <summary>
        /// How far the points' heights spread, lowest to highest.
        /// </summary>
        public double ElevationRange()
        {
            if (Points == null || Points.Length == 0)
                return 0.0;
            double low = Points[0].Z;
            double high = Points[0].Z;
            for (int i = 1; i < Points.Length; i++)
            {
                if (Points[i].Z < low) low = Points[i].Z;
                if (Points[i].Z > high) high = Points[i].Z;
            }
            return high - low;
        }

        #endregion

        #region Offset

        // The unit direction of the piece from point i to point i + 1, on the plan.
        private Vector3d Direction(int i)
        {
            double dx = Points[i + 1].X - Points[i].X;
            double dy = Points[i + 1].Y - Points[i].Y;
            double l = Math.Sqrt(dx * dx + dy * dy);
            return new Vector3d(dx / l, dy / l, 0.0);
        }

        // The turn from one direction to the next, in radians: positive to the left.
        private static double SignedTurn(Vector3d before, Vector3d after)
        {
            double cross = before.X * after.Y - before.Y * after.X;
            double dot = before.X * after.X + before.Y * after.Y;
            return Math.Atan2(cross, dot);
        }

        /// <summary>
        /// One side, half the width away: side 1 is the left of the way up, -1 the right.
        /// Each rail point carries the station of the centreline it stands beside. On the
        /// outside of a turn the corner is filled at the corner's station, mitred or round; on
        /// the inside the two offset pieces meet at one point, which stands beside every
        /// station the overlap covers.
        /// </summary>
        private StairRail Offset(double side, ClipperHelpers.JoinType join)
        {
            var rail = new StairRail();
            int n = Points.Length;
            double h = HalfWidth * side;

            // The first point, beside the start.
            Vector3d first = Direction(0);
            rail.Add(Points[0].X - first.Y * h, Points[0].Y + first.X * h, 0.0);

            for (int i = 1; i < n - 1; i++)
            {
                Vector3d before = Direction(i - 1);
                Vector3d after = Direction(i);
                double turn = SignedTurn(before, after);
                double x = Points[i].X;
                double y = Points[i].Y;
                double s = Stations[i];

                // The ends of the two offset pieces at the corner.
                double ax = x - before.Y * h, ay = y + before.X * h;
                double bx = x - after.Y * h, by = y + after.X * h;

                if (Math.Abs(turn) < 1e-12)
                {
                    rail.Add(ax, ay, s);
                    continue;
                }

                // Half the turn sets how far the mitre point stands from the corner.
                double half = Math.Abs(turn) * 0.5;
                bool inside = turn * side > 0.0;

                if (inside)
                {
                    // The offset pieces cross before the corner. The crossing stands beside the
                    // stations from where the first piece reaches it to where the second leaves
                    // it, held between the points either side.
                    double reach = HalfWidth * Math.Tan(Math.Min(half, Math.PI * 0.5 - 1e-6));
                    double from = Math.Max(s - reach, Math.Max(Stations[i - 1], rail.LastStation));
                    double to = Math.Min(s + reach, Stations[i + 1]);
                    double mx = x + (ax - x + bx - x) / (1.0 + Math.Cos(Math.Abs(turn)));
                    double my = y + (ay - y + by - y) / (1.0 + Math.Cos(Math.Abs(turn)));
                    if (reach >= Math.Min(s - Stations[i - 1], Stations[i + 1] - s))
                    {
                        // Too tight a turn for the crossing to fall on both pieces: the rail
                        // holds at the point beside the corner instead.
                        mx = (ax + bx) * 0.5;
                        my = (ay + by) * 0.5;
                    }
                    rail.Add(mx, my, from);
                    rail.Add(mx, my, to);
                    continue;
                }

                // The outside: the corner is filled at its own station.
                rail.Add(ax, ay, s);
                if (join == ClipperHelpers.JoinType.Round)
                {
                    int steps = (int)Math.Ceiling(Math.Abs(turn) * (180.0 / Math.PI) / RoundStepDegrees);
                    double start = Math.Atan2(ay - y, ax - x);
                    for (int k = 1; k < steps; k++)
                    {
                        double angle = start + turn * k / steps;
                        rail.Add(x + Math.Cos(angle) * HalfWidth, y + Math.Sin(angle) * HalfWidth, s);
                    }
                }
                else if (1.0 / Math.Cos(half) <= MiterLimit)
                {
                    // The mitre point, where the two offset pieces carried on would meet.
                    double scale = 1.0 / (1.0 + Math.Cos(Math.Abs(turn)));
                    rail.Add(x + (ax - x + bx - x) * scale, y + (ay - y + by - y) * scale, s);
                }
                rail.Add(bx, by, s);
            }

            // The last point, beside the end.
            Vector3d last = Direction(n - 2);
            rail.Add(Points[n - 1].X - last.Y * h, Points[n - 1].Y + last.X * h, Length);
            return rail;
        }

        #endregion
    }
}
