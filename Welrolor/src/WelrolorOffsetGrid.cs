/*
 * Indexes a polyline's segments in the XY plane, ignoring Z, in a uniform grid so that
 * nearest-segment queries usually scan only the segments listed in one cell. The constructor
 * precomputes per-segment vectors, lengths and unit directions, sizes the cells from the extent
 * and segment count, and registers each segment in every cell within Radius plus a quarter cell of
 * it. ClosestSquared and NearestCore first scan the query's cell and keep its answer when it lies
 * within Radius; otherwise, or when the point is outside the grid, they scan every segment.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using System.Runtime.CompilerServices;

namespace Welrolor
{
    internal sealed class WelrolorOffsetGrid
    {
        public const int MinSegments = 64;
        public readonly double Radius;
        private readonly int _segments;
        /// <summary>
        /// These hold per-vertex X and Y, then per-segment delta, squared length, length and unit
        /// direction; the unit direction is zero for a zero-length segment.
        /// </summary>
        private readonly double[] _x, _y, _dx, _dy, _lengthSquared, _length, _ux, _uy;
        private readonly double _x0, _y0, _cell;
        private readonly int _columns, _rows;
        private readonly List<int>[] _cells;

        public WelrolorOffsetGrid(Polyline line, double radius)
        {
            Radius = radius;
            int count = line.Count;
            _segments = Math.Max(0, count - 1);
            _x = new double[count];
            _y = new double[count];
            _dx = new double[_segments];
            _dy = new double[_segments];
            _lengthSquared = new double[_segments];
            _length = new double[_segments];
            _ux = new double[_segments];
            _uy = new double[_segments];
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                Point3d p = line[i];
                _x[i] = p.X;
                _y[i] = p.Y;
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            for (int i = 0; i < _segments; i++)
            {
                double dx = _x[i + 1] - _x[i], dy = _y[i + 1] - _y[i], squared = dx * dx + dy * dy;
                double length = Math.Sqrt(squared);
                _dx[i] = dx;
                _dy[i] = dy;
                _lengthSquared[i] = squared;
                _length[i] = length;
                _ux[i] = length > 0.0 ? dx / length : 0.0;
                _uy[i] = length > 0.0 ? dy / length : 0.0;
            }
            // The target cell count is 16 per segment clamped to 1024..262144, and cells are never
            // smaller than Radius. Example: 100 segments over a 100 × 50 box with radius 2 give
            // extent 104, 1600 cells and a cell size of max(2, 104/40) = 2.6.
            double extent = Math.Max(maxX - minX, maxY - minY) + 2.0 * radius;
            int cells = Math.Max(1024, Math.Min(262144, 16 * Math.Max(1, _segments)));
            _cell = Math.Max(radius, extent / Math.Sqrt(cells));
            // A zero, NaN or infinite cell size falls back to 1.
            if (!(_cell > 0.0) || double.IsInfinity(_cell)) _cell = 1.0;
            // The origin sits Radius plus one cell below the minimum, and the columns and rows
            // reach Radius plus one cell past the maximum, with one spare.
            _x0 = minX - radius - _cell;
            _y0 = minY - radius - _cell;
            _columns = Math.Max(1, (int)Math.Ceiling((maxX + radius + _cell - _x0) / _cell) + 1);
            _rows = Math.Max(1, (int)Math.Ceiling((maxY + radius + _cell - _y0) / _cell) + 1);
            _cells = new List<int>[_columns * _rows];

            // Samples lie at most half a cell apart, so every point of a segment is within a
            // quarter cell of a sample. Registering the cells within Radius plus a quarter cell of
            // each sample therefore lists the segment in every cell that holds a point within
            // Radius of it.
            double reach = radius + _cell * 0.25;
            for (int segment = 0; segment < _segments; segment++)
            {
                int samples = Math.Max(1, (int)Math.Ceiling(_length[segment] / (_cell * 0.5)));
                for (int sample = 0; sample <= samples; sample++)
                {
                    double x = _x[segment] + _dx[segment] * sample / samples;
                    double y = _y[segment] + _dy[segment] * sample / samples;
                    int left = Column(x - reach), right = Column(x + reach), low = Row(y - reach), high = Row(y + reach);
                    for (int row = low; row <= high; row++)
                        for (int column = left; column <= right; column++)
                        {
                            int key = row * _columns + column;
                            List<int> cell = _cells[key];
                            if (cell == null) _cells[key] = cell = new List<int>(4);
                            // Segments are added in order, so checking only the last entry keeps
                            // each cell free of duplicates.
                            if (cell.Count == 0 || cell[cell.Count - 1] != segment) cell.Add(segment);
                        }
                }
            }
        }

        /// <summary>
        /// Returns the squared distance to the nearest point on any segment, with that segment and
        /// its parameter t in [0,1]. A cell result within Radius² is exact, because the coverage
        /// rule puts the true nearest segment in that cell's list.
        /// </summary>
        public double ClosestSquared(double x, double y, out int segment, out double t)
        {
            List<int> candidates = Near(x, y);
            if (candidates != null)
            {
                double value = ScanClosest(candidates, candidates.Count, x, y, out segment, out t);
                if (segment >= 0 && value <= Radius * Radius) return value;
            }
            return ScanClosest(null, _segments, x, y, out segment, out t);
        }

        /// <summary>
        /// Finds the smallest perpendicular distance to a segment among segments the point projects
        /// onto, extended by reach at both ends, with side +1 on the left and -1 on the right of
        /// the segment's direction; a closer interior vertex then overrides it with side 0. The
        /// cell result is kept when best ≤ Radius.
        /// </summary>
        public void NearestCore(double x, double y, double reach, out double best, out int side, out int vertex)
        {
            List<int> candidates = Near(x, y);
            if (candidates != null)
            {
                ScanCore(candidates, candidates.Count, x, y, reach, out best, out side, out vertex);
                if (best <= Radius) return;
            }
            ScanCore(null, _segments, x, y, reach, out best, out side, out vertex);
        }

        private double ScanClosest(List<int> candidates, int count, double x, double y, out int segment, out double t)
        {
            double best = double.MaxValue;
            segment = -1;
            t = 0.0;
            for (int j = 0; j < count; j++)
            {
                int i = candidates == null ? j : candidates[j];
                double ax = _x[i], ay = _y[i], dx = _dx[i], dy = _dy[i], squared = _lengthSquared[i];
                // The projection parameter is clamped to [0,1]; a zero-length segment uses its
                // start point.
                double value = squared > 0.0 ? ((x - ax) * dx + (y - ay) * dy) / squared : 0.0;
                if (value < 0.0) value = 0.0;
                else if (value > 1.0) value = 1.0;
                double dxx = ax + dx * value - x, dyy = ay + dy * value - y;
                double distance = dxx * dxx + dyy * dyy;
                if (distance < best)
                {
                    best = distance;
                    segment = i;
                    t = value;
                }
            }
            return best;
        }

        private void ScanCore(List<int> candidates, int count, double x, double y, double reach, out double best, out int side, out int vertex)
        {
            best = double.MaxValue;
            side = 0;
            vertex = -1;
            for (int j = 0; j < count; j++)
            {
                int i = candidates == null ? j : candidates[j];
                double length = _length[i];
                if (length <= 0.0) continue;
                double rx = x - _x[i], ry = y - _y[i];
                double along = rx * _ux[i] + ry * _uy[i];
                if (along < -reach || along > length + reach) continue;
                // Example: for direction (1,0) and a point at (0,1) relative to the start, cross
                // is 1, so side is +1; a point on the line also gets +1.
                double cross = ry * _ux[i] - rx * _uy[i], abs = Math.Abs(cross);
                if (abs < best)
                {
                    best = abs;
                    side = cross >= 0.0 ? 1 : -1;
                }
            }

            // A vertex wins only when it is strictly closer than the best perpendicular distance,
            // compared squared; if no segment qualified, any vertex can win.
            double vertexBest = best < double.MaxValue ? best * best : double.MaxValue;
            for (int j = 0; j < count; j++)
            {
                int first = candidates == null ? j : candidates[j];
                // Each candidate offers its start and end vertex; index 0 and index _segments are
                // the polyline's ends and are skipped, so only interior vertices count.
                for (int i = first; i <= first + 1; i++)
                {
                    if (i < 1 || i >= _segments) continue;
                    double dx = x - _x[i], dy = y - _y[i], squared = dx * dx + dy * dy;
                    if (squared < vertexBest)
                    {
                        vertexBest = squared;
                        vertex = i;
                    }
                }
            }
            if (vertex >= 0)
            {
                best = Math.Sqrt(vertexBest);
                side = 0;
            }
        }

        private List<int> Near(double x, double y)
        {
            double fx = (x - _x0) / _cell, fy = (y - _y0) / _cell;
            // Returns null outside the grid, for NaN coordinates, or for a cell with no registered
            // segment; callers then scan every segment.
            if (!(fx >= 0.0) || !(fy >= 0.0) || fx >= _columns || fy >= _rows) return null;
            return _cells[(int)fy * _columns + (int)fx];
        }

        private int Column(double x)
        {
            int value = (int)Math.Floor((x - _x0) / _cell);
            return Math.Max(0, Math.Min(_columns - 1, value));
        }

        private int Row(double y)
        {
            int value = (int)Math.Floor((y - _y0) / _cell);
            return Math.Max(0, Math.Min(_rows - 1, value));
        }

    }
}
