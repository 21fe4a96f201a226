// Replacement for the vendor's native Clipper2_Z_64 library (loaded by Mono for
// "Clipper2_Z_64.dll"): the interop layout of ClipperHelpers.cs and the bookkeeping that carries
// height and source indices through Debian's libpolyclipping (Clipper 1, built without use_xyz).
#pragma once

#include <cstdint>
#include <unordered_map>
#include <vector>
#include <polyclipping/clipper.hpp>

#define CLIPPER_EXPORT extern "C" __attribute__((visibility("default")))

// Rhino.Geometry.Point3d as marshalled: three doubles.
struct Point3d
{
    double X, Y, Z;
};

// Welrolor.BoundaryPointInterop: a Point3d, then Side, OriginalIndex, PathIndex (40 bytes).
struct BoundaryPointInterop
{
    Point3d Point;
    int32_t Side;
    int32_t OriginalIndex;
    int32_t PathIndex;
};
static_assert(sizeof(BoundaryPointInterop) == 40, "must match Marshal.SizeOf<BoundaryPointInterop>()");

// Welrolor.Position
enum : int32_t { SideEnd = 0, SideRight = 1, SideLeft = 2 };

// Coordinates come in metres; Clipper works on integers in micrometres.
const double Scale = 1e6;

typedef std::vector<BoundaryPointInterop> Ring;

inline ClipperLib::cInt ToInt(double v) { return (ClipperLib::cInt)(v * Scale + (v < 0 ? -0.5 : 0.5)); }

// A point without side or source: the clip outlines and cutting lines carry only coordinates.
inline BoundaryPointInterop Untagged(const Point3d& p)
{
    return BoundaryPointInterop{ p, SideEnd, -1, -1 };
}

// Remembers every point handed to Clipper, so that each vertex of a result gets back the exact
// input point it came from, or, for a new intersection vertex, the height interpolated along the
// nearest input edge and the tags of that edge's nearer end.
class SourceMap
{
public:
    // Registers a ring (closed) or a line (open); priority breaks ties between edges through the
    // same point (lower wins: subjects before clips before cutting lines).
    ClipperLib::Path Add(const Ring& pts, bool closed, int priority);
    BoundaryPointInterop Map(const ClipperLib::IntPoint& p) const;
    Ring Map(const ClipperLib::Path& path) const;

private:
    struct Source { Ring pts; bool closed; int priority; };
    struct Key
    {
        ClipperLib::cInt X, Y;
        bool operator==(const Key& o) const { return X == o.X && Y == o.Y; }
    };
    struct KeyHash
    {
        size_t operator()(const Key& k) const { return (size_t)((uint64_t)k.X * 0x9E3779B97F4A7C15ULL ^ (uint64_t)k.Y); }
    };
    std::vector<Source> sources_;
    std::unordered_map<Key, BoundaryPointInterop, KeyHash> exact_;
};

// Copies points into a buffer from malloc (freed by FreeBoundaryPoints / Marshal.FreeCoTaskMem).
BoundaryPointInterop* ToBuffer(const Ring& ring);

// Hands a list of rings back as malloc'd arrays of ring pointers and counts; null when empty.
void ToBuffers(const std::vector<Ring>& rings, void** outputPolylines, void** outputCounts, int* outputPolylineCount);

// Signed area in plan (positive when counter-clockwise).
double PlanArea(const Ring& ring);
