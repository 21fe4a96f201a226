// Replacement for the vendor's native Clipper2_Z_64 library: the Inflate* exports. The offset
// outline is built here vertex by vertex (constant, per-vertex and per-side deltas), each point
// keeping the height, OriginalIndex and PathIndex of the input vertex it grows from and the side
// it lies on; libpolyclipping then unions the raw outline into a clean ring.
#include "interop.hpp"

#include <algorithm>
#include <cmath>

using namespace ClipperLib;

namespace
{
    // ClipperHelpers.JoinType and .EndType numbering.
    const int JoinMiter = 2, JoinRound = 3;
    const int EndPolygon = 0, EndRound = 4;

    struct Vec
    {
        double x, y;
    };

    Vec operator*(Vec v, double f) { return Vec{ v.x * f, v.y * f }; }
    Vec operator+(Vec a, Vec b) { return Vec{ a.x + b.x, a.y + b.y }; }
    Vec operator-(Vec a, Vec b) { return Vec{ a.x - b.x, a.y - b.y }; }
    Vec operator-(Vec v) { return Vec{ -v.x, -v.y }; }

    Vec Rotate(Vec v, double angle)
    {
        double c = std::cos(angle), s = std::sin(angle);
        return Vec{ v.x * c - v.y * s, v.x * s + v.y * c };
    }

    // Unit normal on the right-hand side of the segment a -> b (in plan).
    Vec RightNormal(const Point3d& a, const Point3d& b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = std::sqrt(dx * dx + dy * dy);
        return Vec{ dy / len, -dx / len };
    }

    bool SamePlan(const Point3d& a, const Point3d& b)
    {
        const double e = 1e-6;
        return std::fabs(a.X - b.X) < e && std::fabs(a.Y - b.Y) < e;
    }

    struct Vertex
    {
        BoundaryPointInterop p;
        double left, right;
    };

    // Drops points repeating their predecessor in plan (and the closing repeat of a ring); the
    // first of a run keeps its deltas.
    std::vector<Vertex> Clean(const BoundaryPointInterop* pts, int count, const double* left, const double* right, bool closed)
    {
        std::vector<Vertex> v;
        for (int i = 0; i < count; i++)
        {
            if (!v.empty() && SamePlan(v.back().p.Point, pts[i].Point))
                continue;
            v.push_back(Vertex{ pts[i], left[i], right[i] });
        }
        if (closed)
            while (v.size() > 1 && SamePlan(v.front().p.Point, v.back().p.Point))
                v.pop_back();
        return v;
    }

    // Collects the raw outline: offset points tagged with their source vertex and side.
    class Outline
    {
    public:
        Outline(int joinType, double arcTolerance) : join_(joinType), tolerance_(arcTolerance) {}

        Ring points;

        void Add(const BoundaryPointInterop& source, Vec offset, int side)
        {
            BoundaryPointInterop p = source;
            p.Point.X += offset.x;
            p.Point.Y += offset.y;
            p.Side = side;
            points.push_back(p);
        }

        // The offset at vertex v between the incoming and outgoing segments with right normals
        // n1 and n2; d is signed along those normals (negative: on their left).
        void Join(const BoundaryPointInterop& v, Vec n1, Vec n2, double d, int side)
        {
            if (d == 0)
            {
                Add(v, Vec{ 0, 0 }, side);
                return;
            }
            double s = d > 0 ? 1.0 : -1.0, r = std::fabs(d);
            Vec m1 = n1 * s, m2 = n2 * s;
            double cross = n1.x * n2.y - n1.y * n2.x;
            double dot = n1.x * n2.x + n1.y * n2.y;
            double angle;
            if (std::fabs(cross) < 1e-9)
            {
                if (dot > 0)
                {
                    // Straight on.
                    Add(v, m2 * r, side);
                    return;
                }
                // Turning back on itself: the join goes round the outside.
                angle = s * M_PI;
            }
            else if (cross * s < 0)
            {
                // Inner side of the turn: the two offset edges cross; the loop through the vertex
                // is removed by the union.
                Add(v, m1 * r, side);
                Add(v, Vec{ 0, 0 }, side);
                Add(v, m2 * r, side);
                return;
            }
            else
                angle = std::atan2(cross, dot);

            if (join_ == JoinRound)
            {
                int steps = Steps(std::fabs(angle), r);
                for (int i = 0; i <= steps; i++)
                    Add(v, Rotate(m1, angle * i / steps) * r, side);
                return;
            }
            double q = 1 + dot;
            if (join_ == JoinMiter && q > 0.5)
            {
                // Miter point, up to twice the offset from the vertex (miter limit 2).
                Add(v, (m1 + m2) * (r / q), side);
                return;
            }
            // Square: cut perpendicular to the bisector at the offset distance.
            double t = std::tan(std::fabs(angle) / 4);
            auto perp = [angle](Vec u) { return angle > 0 ? Vec{ -u.y, u.x } : Vec{ u.y, -u.x }; };
            Add(v, (m1 + perp(m1) * t) * r, side);
            Add(v, (m2 - perp(m2) * t) * r, side);
        }

        // The end of an open line: from the point at rFrom along n (right normal of the arriving
        // direction) round the front to the point at rTo on the other side.
        void Cap(const BoundaryPointInterop& v, Vec n, double rFrom, double rTo, int sideFrom, int sideTo, bool round)
        {
            Add(v, n * rFrom, sideFrom);
            if (round)
            {
                int steps = Steps(M_PI, std::max(rFrom, rTo));
                for (int i = 1; i < steps; i++)
                {
                    double f = (double)i / steps;
                    Add(v, Rotate(n, M_PI * f) * (rFrom + (rTo - rFrom) * f), SideEnd);
                }
            }
            Add(v, -n * rTo, sideTo);
        }

        // A lone point: a circle (round) or a square of the offset around it.
        void Dot(const BoundaryPointInterop& v, double r, bool round)
        {
            if (round)
            {
                int steps = Steps(2 * M_PI, r);
                for (int i = 0; i < steps; i++)
                    Add(v, Rotate(Vec{ r, 0 }, 2 * M_PI * i / steps), SideEnd);
                return;
            }
            Add(v, Vec{ r, -r }, SideEnd);
            Add(v, Vec{ r, r }, SideEnd);
            Add(v, Vec{ -r, r }, SideEnd);
            Add(v, Vec{ -r, -r }, SideEnd);
        }

        // Removes repeated points left by zero offsets.
        void Tidy()
        {
            Ring kept;
            for (const BoundaryPointInterop& p : points)
                if (kept.empty() || !SamePlan(kept.back().Point, p.Point))
                    kept.push_back(p);
            while (kept.size() > 1 && SamePlan(kept.front().Point, kept.back().Point))
                kept.pop_back();
            points.swap(kept);
        }

    private:
        // Segments for an arc of the given angle so that no chord strays more than the arc
        // tolerance from the circle: between 8 and 256 per full turn.
        int Steps(double angle, double r) const
        {
            double step = M_PI / 16;
            if (tolerance_ > 0 && r > 0)
                step = tolerance_ >= r ? M_PI : 2 * std::acos(1 - tolerance_ / r);
            step = std::min(std::max(step, M_PI / 128), M_PI / 4);
            return std::max(1, (int)std::ceil(angle / step - 1e-9));
        }

        int join_;
        double tolerance_;
    };

    // The outline handed back repeats its first point at the end: the plug-in takes it as a closed
    // polyline (its boundary mesh triangulates only closed ones, and InflateVariableWithoutUnion
    // drops that repeat again when a boundary is offset once more).
    Ring Closed(Ring ring)
    {
        if (!ring.empty())
            ring.push_back(ring.front());
        return ring;
    }

    // Offsets one polyline. For an open line each vertex grows by its right delta on the right and
    // its left delta on the left; a closed ring grows outwards by the delta of its outer side
    // (negative shrinks it). unite: the raw outline is unioned and its largest outer ring kept.
    void InflateCore(const BoundaryPointInterop* inputPoints, int inputCount, const double* leftDeltas, const double* rightDeltas,
                     bool unite, double arcTolerance, int joinType, int endType,
                     BoundaryPointInterop** outputPoints, int* outputCount)
    {
        *outputPoints = nullptr;
        *outputCount = 0;
        if (inputPoints == nullptr || inputCount <= 0)
            return;

        bool closed = endType == EndPolygon;
        std::vector<Vertex> v = Clean(inputPoints, inputCount, leftDeltas, rightDeltas, closed);
        size_t n = v.size();
        Outline outline(joinType, arcTolerance);
        PolyFillType fill = pftPositive;

        if (closed)
        {
            Ring ring;
            for (const Vertex& x : v)
                ring.push_back(x.p);
            // Clockwise rings take their left side as the outside.
            double orient = PlanArea(ring) >= 0 ? 1.0 : -1.0;
            if (orient < 0)
                fill = pftNegative;
            bool any = false;
            for (const Vertex& x : v)
                any = any || (orient > 0 ? x.right : x.left) > 0;
            if (n < 3 && !any)
                return;
            if (n == 1)
                outline.Dot(v[0].p, orient > 0 ? v[0].right : v[0].left, joinType == JoinRound);
            else
            {
                std::vector<Vec> normals(n);
                for (size_t k = 0; k < n; k++)
                    normals[k] = RightNormal(v[k].p.Point, v[(k + 1) % n].p.Point);
                for (size_t k = 0; k < n; k++)
                {
                    double d = orient * (orient > 0 ? v[k].right : v[k].left);
                    outline.Join(v[k].p, normals[(k + n - 1) % n], normals[k], d, d >= 0 ? SideRight : SideLeft);
                }
            }
        }
        else
        {
            std::vector<double> L(n), R(n);
            bool any = false;
            for (size_t k = 0; k < n; k++)
            {
                L[k] = std::max(v[k].left, 0.0);
                R[k] = std::max(v[k].right, 0.0);
                any = any || L[k] > 0 || R[k] > 0;
            }
            // Like Clipper, an open line with no positive offset gives nothing.
            if (!any)
                return;
            bool round = endType == EndRound;
            if (n == 1)
                outline.Dot(v[0].p, std::max(L[0], R[0]), round);
            else
            {
                std::vector<Vec> normals(n - 1);
                for (size_t k = 0; k + 1 < n; k++)
                    normals[k] = RightNormal(v[k].p.Point, v[k + 1].p.Point);
                // Out along the right side, round the far end, back along the left side and
                // round the start.
                for (size_t k = 1; k + 1 < n; k++)
                    outline.Join(v[k].p, normals[k - 1], normals[k], R[k], SideRight);
                outline.Cap(v[n - 1].p, normals[n - 2], R[n - 1], L[n - 1], SideRight, SideLeft, round);
                for (size_t k = n - 2; k >= 1; k--)
                    outline.Join(v[k].p, -normals[k], -normals[k - 1], L[k], SideLeft);
                outline.Cap(v[0].p, -normals[0], L[0], R[0], SideLeft, SideRight, round);
            }
        }

        outline.Tidy();
        if (outline.points.size() < 3)
            return;
        if (!unite)
        {
            Ring raw = Closed(outline.points);
            *outputPoints = ToBuffer(raw);
            *outputCount = (int)raw.size();
            return;
        }

        SourceMap map;
        Paths solution;
        try
        {
            Clipper clipper;
            clipper.AddPath(map.Add(outline.points, true, 0), ptSubject, true);
            clipper.Execute(ctUnion, solution, fill, fill);
        }
        catch (...)
        {
            // Coordinates out of Clipper's range.
            return;
        }
        const Path* best = nullptr;
        double bestArea = 0;
        for (const Path& path : solution)
        {
            double a = Area(path);
            if (a > bestArea)
            {
                bestArea = a;
                best = &path;
            }
        }
        if (best == nullptr)
            return;
        Ring ring = Closed(map.Map(*best));
        *outputPoints = ToBuffer(ring);
        *outputCount = (int)ring.size();
    }
}

CLIPPER_EXPORT void Inflate(const BoundaryPointInterop* inputPoints, int inputCount, double delta,
                            BoundaryPointInterop** outputPoints, int* outputCount,
                            double arc_tolerance, int joinType, int endType)
{
    std::vector<double> deltas(std::max(inputCount, 0), delta);
    InflateCore(inputPoints, inputCount, deltas.data(), deltas.data(), true, arc_tolerance, joinType, endType, outputPoints, outputCount);
}

CLIPPER_EXPORT void InflateVariable(const BoundaryPointInterop* inputPoints, int inputCount, const double* deltas,
                                    BoundaryPointInterop** outputPoints, int* outputCount,
                                    double arc_tolerance, int joinType, int endType)
{
    InflateCore(inputPoints, inputCount, deltas, deltas, true, arc_tolerance, joinType, endType, outputPoints, outputCount);
}

CLIPPER_EXPORT void InflateVariableWithoutUnion(const BoundaryPointInterop* inputPoints, int inputCount, const double* deltas,
                                                BoundaryPointInterop** outputPoints, int* outputCount,
                                                double arc_tolerance, int joinType, int endType)
{
    InflateCore(inputPoints, inputCount, deltas, deltas, false, arc_tolerance, joinType, endType, outputPoints, outputCount);
}

CLIPPER_EXPORT void InflateVariableBothSide(const BoundaryPointInterop* inputPoints, int inputCount,
                                            const double* leftSideDeltas, const double* rightSideDeltas,
                                            BoundaryPointInterop** outputPoints, int* outputCount,
                                            double arc_tolerance, int joinType, int endType)
{
    InflateCore(inputPoints, inputCount, leftSideDeltas, rightSideDeltas, true, arc_tolerance, joinType, endType, outputPoints, outputCount);
}

CLIPPER_EXPORT void InflateVariableBothSideWithoutUnion(const BoundaryPointInterop* inputPoints, int inputCount,
                                                        const double* leftSideDeltas, const double* rightSideDeltas,
                                                        BoundaryPointInterop** outputPoints, int* outputCount,
                                                        double arc_tolerance, int joinType, int endType)
{
    InflateCore(inputPoints, inputCount, leftSideDeltas, rightSideDeltas, false, arc_tolerance, joinType, endType, outputPoints, outputCount);
}
