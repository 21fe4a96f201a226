// Replacement for the vendor's native Clipper2_Z_64 library: where that library let Clipper2 carry
// Z through its operations, this maps every vertex of a libpolyclipping result back to the input
// it derives from, and hands results out in the memory layout ClipperHelpers.cs reads and frees.
#include "interop.hpp"

#include <cmath>
#include <cstdlib>
#include <limits>

using namespace ClipperLib;

Path SourceMap::Add(const Ring& pts, bool closed, int priority)
{
    Path path;
    path.reserve(pts.size());
    for (const BoundaryPointInterop& bp : pts)
    {
        IntPoint ip(ToInt(bp.Point.X), ToInt(bp.Point.Y));
        path.push_back(ip);
        // The first point registered at a spot keeps it, so subjects (added first) win.
        exact_.emplace(Key{ ip.X, ip.Y }, bp);
    }
    sources_.push_back(Source{ pts, closed, priority });
    return path;
}

BoundaryPointInterop SourceMap::Map(const IntPoint& ip) const
{
    auto hit = exact_.find(Key{ ip.X, ip.Y });
    if (hit != exact_.end())
        return hit->second;

    double x = ip.X / Scale, y = ip.Y / Scale;
    // Two edges closer than this to each other count as running through the same point.
    const double tie = 2.0 / Scale;
    double bestD = std::numeric_limits<double>::max();
    int bestPriority = std::numeric_limits<int>::max();
    BoundaryPointInterop best = Untagged(Point3d{ x, y, 0.0 });

    for (const Source& s : sources_)
    {
        size_t n = s.pts.size();
        if (n == 0)
            continue;
        size_t edges = n == 1 ? 1 : (s.closed ? n : n - 1);
        for (size_t i = 0; i < edges; i++)
        {
            const BoundaryPointInterop& a = s.pts[i];
            const BoundaryPointInterop& b = s.pts[n == 1 ? 0 : (i + 1) % n];
            double dx = b.Point.X - a.Point.X, dy = b.Point.Y - a.Point.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 > 0 ? ((x - a.Point.X) * dx + (y - a.Point.Y) * dy) / len2 : 0.0;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            double fx = a.Point.X + dx * t - x, fy = a.Point.Y + dy * t - y;
            double d = std::sqrt(fx * fx + fy * fy);
            bool better = d < bestD - tie ||
                (std::fabs(d - bestD) <= tie && (s.priority < bestPriority || (s.priority == bestPriority && d < bestD)));
            if (!better)
                continue;
            bestD = d;
            bestPriority = s.priority;
            // Height is interpolated along the edge; side and indices come from its nearer end.
            best = t < 0.5 ? a : b;
            best.Point = Point3d{ x, y, a.Point.Z + (b.Point.Z - a.Point.Z) * t };
        }
    }
    return best;
}

Ring SourceMap::Map(const Path& path) const
{
    Ring ring;
    ring.reserve(path.size());
    for (const IntPoint& ip : path)
        ring.push_back(Map(ip));
    return ring;
}

BoundaryPointInterop* ToBuffer(const Ring& ring)
{
    if (ring.empty())
        return nullptr;
    BoundaryPointInterop* buffer = (BoundaryPointInterop*)std::malloc(ring.size() * sizeof(BoundaryPointInterop));
    for (size_t i = 0; i < ring.size(); i++)
        buffer[i] = ring[i];
    return buffer;
}

void ToBuffers(const std::vector<Ring>& rings, void** outputPolylines, void** outputCounts, int* outputPolylineCount)
{
    *outputPolylines = nullptr;
    *outputCounts = nullptr;
    *outputPolylineCount = 0;
    if (rings.empty())
        return;
    void** pointers = (void**)std::malloc(rings.size() * sizeof(void*));
    int* counts = (int*)std::malloc(rings.size() * sizeof(int));
    for (size_t i = 0; i < rings.size(); i++)
    {
        pointers[i] = ToBuffer(rings[i]);
        counts[i] = (int)rings[i].size();
    }
    *outputPolylines = pointers;
    *outputCounts = counts;
    *outputPolylineCount = (int)rings.size();
}

double PlanArea(const Ring& ring)
{
    double a = 0;
    for (size_t i = 0, n = ring.size(); i < n; i++)
    {
        const Point3d& p = ring[i].Point;
        const Point3d& q = ring[(i + 1) % n].Point;
        a += p.X * q.Y - q.X * p.Y;
    }
    return a * 0.5;
}

CLIPPER_EXPORT void FreeBoundaryPoints(void* ptr)
{
    std::free(ptr);
}

CLIPPER_EXPORT void FreeBoundaryPointsArray(void* ptr, int count)
{
    void** rings = (void**)ptr;
    if (rings != nullptr)
        for (int i = 0; i < count; i++)
            std::free(rings[i]);
    std::free(ptr);
}

CLIPPER_EXPORT void FreeMemory(void* ptr)
{
    std::free(ptr);
}
