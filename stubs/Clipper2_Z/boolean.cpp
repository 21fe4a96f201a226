// Replacement for the vendor's native Clipper2_Z_64 library: the boolean exports (Union,
// GetPolygonRelationship, UnionAndIntersection, UnionAndIntersectionWithCuttingLines), done by
// libpolyclipping; result vertices get height and tags back through SourceMap.
#include "interop.hpp"

#include <cmath>

using namespace ClipperLib;

namespace
{
    // ClipperHelpers.FillRule numbers EvenOdd, NonZero, Positive, Negative as Clipper does.
    PolyFillType Fill(int fillRule)
    {
        return fillRule >= pftEvenOdd && fillRule <= pftNegative ? (PolyFillType)fillRule : pftNonZero;
    }

    Paths AddTagged(SourceMap& map, const BoundaryPointInterop* const* rings, const int* counts, int ringCount, int priority)
    {
        Paths paths;
        for (int i = 0; i < ringCount; i++)
            if (rings != nullptr && rings[i] != nullptr && counts[i] > 0)
                paths.push_back(map.Add(Ring(rings[i], rings[i] + counts[i]), true, priority));
        return paths;
    }

    // Rings of bare points carry no side or source: they come back with Side End and index -1.
    Paths AddPlain(SourceMap& map, const Point3d* const* rings, const int* counts, int ringCount, bool closed, int priority)
    {
        Paths paths;
        for (int i = 0; i < ringCount; i++)
        {
            if (rings == nullptr || rings[i] == nullptr || counts[i] <= 0)
                continue;
            Ring ring;
            for (int k = 0; k < counts[i]; k++)
                ring.push_back(Untagged(rings[i][k]));
            paths.push_back(map.Add(ring, closed, priority));
        }
        return paths;
    }

    void Output(const SourceMap& map, const Paths& solution, double minArea,
                void** outputPolylines, void** outputCounts, int* outputPolylineCount)
    {
        std::vector<Ring> rings;
        for (const Path& path : solution)
            if (path.size() >= 3 && std::fabs(Area(path)) >= minArea * Scale * Scale)
                rings.push_back(map.Map(path));
        ToBuffers(rings, outputPolylines, outputCounts, outputPolylineCount);
    }

    void Clear(void** outputPolylines, void** outputCounts, int* outputPolylineCount)
    {
        *outputPolylines = nullptr;
        *outputCounts = nullptr;
        *outputPolylineCount = 0;
    }
}

// Union of all rings under the fill rule; every ring of the result (outer rings counter-clockwise,
// holes clockwise), not closed.
CLIPPER_EXPORT void Union(const BoundaryPointInterop* const* inputPolylines, const int* inputCounts, int polylineCount,
                          void** outputPolylines, void** outputCounts, int* outputPolylineCount,
                          int32_t preserveCollinear, int fillRule)
{
    Clear(outputPolylines, outputCounts, outputPolylineCount);
    try
    {
        SourceMap map;
        Clipper clipper(preserveCollinear ? ioPreserveCollinear : 0);
        clipper.AddPaths(AddTagged(map, inputPolylines, inputCounts, polylineCount, 0), ptSubject, true);
        Paths solution;
        clipper.Execute(ctUnion, solution, Fill(fillRule), Fill(fillRule));
        Output(map, solution, 0, outputPolylines, outputCounts, outputPolylineCount);
    }
    catch (...)
    {
        Clear(outputPolylines, outputCounts, outputPolylineCount);
    }
}

// Welrolor.PolygonRelationship of A to B in plan: 0 Outside (no common area), 1 Intersecting
// (some common area, A not wholly in B), 2 Inside (all of A lies in B).
CLIPPER_EXPORT int GetPolygonRelationship(const BoundaryPointInterop* polylineA, int countA,
                                          const BoundaryPointInterop* polylineB, int countB)
{
    if (polylineA == nullptr || polylineB == nullptr || countA < 3 || countB < 3)
        return 0;
    try
    {
        SourceMap map;
        Path a = map.Add(Ring(polylineA, polylineA + countA), true, 0);
        Path b = map.Add(Ring(polylineB, polylineB + countB), true, 1);
        Clipper self;
        self.AddPath(a, ptSubject, true);
        Paths aFilled;
        self.Execute(ctUnion, aFilled, pftNonZero, pftNonZero);
        double areaA = 0;
        for (const Path& p : aFilled)
            areaA += Area(p);
        if (areaA <= 0)
            return 0;

        Clipper clipper;
        clipper.AddPath(a, ptSubject, true);
        clipper.AddPath(b, ptClip, true);
        Paths common;
        clipper.Execute(ctIntersection, common, pftNonZero, pftNonZero);
        double areaCommon = 0;
        for (const Path& p : common)
            areaCommon += Area(p);

        // Rounding along shared edges: a billionth of A plus 0.01 mm².
        double eps = areaA * 1e-9 + 1e-8 * Scale * Scale;
        if (areaCommon <= eps)
            return 0;
        if (areaCommon >= areaA - eps)
            return 2;
        return 1;
    }
    catch (...)
    {
        return 0;
    }
}

// The union of the subjects cut down to the union of the clips (both under the fill rule).
// Vertices from the clips, having no source, come back with Side End and index -1.
CLIPPER_EXPORT void UnionAndIntersection(const BoundaryPointInterop* const* subjectPolylines, const int* subjectCounts, int subjectPolylineCount,
                                         const Point3d* const* clipPolylines, const int* clipCounts, int clipPolylineCount,
                                         void** outputPolylines, void** outputCounts, int* outputPolylineCount,
                                         int32_t preserveCollinear, int fillRule)
{
    Clear(outputPolylines, outputCounts, outputPolylineCount);
    try
    {
        SourceMap map;
        Clipper clipper(preserveCollinear ? ioPreserveCollinear : 0);
        clipper.AddPaths(AddTagged(map, subjectPolylines, subjectCounts, subjectPolylineCount, 0), ptSubject, true);
        clipper.AddPaths(AddPlain(map, clipPolylines, clipCounts, clipPolylineCount, true, 1), ptClip, true);
        Paths solution;
        clipper.Execute(ctIntersection, solution, Fill(fillRule), Fill(fillRule));
        Output(map, solution, 0, outputPolylines, outputCounts, outputPolylineCount);
    }
    catch (...)
    {
        Clear(outputPolylines, outputCounts, outputPolylineCount);
    }
}

// Splits the subjects: the union of the subjects, less the clip rings (holes) and less a strip
// cuttingLineWidth wide along each cutting line, so the pieces come apart where the lines cross.
// Rings under minArea (m²) are dropped.
CLIPPER_EXPORT void UnionAndIntersectionWithCuttingLines(const BoundaryPointInterop* const* subjectPolylines, const int* subjectCounts, int subjectPolylineCount,
                                                         const Point3d* const* clipPolylines, const int* clipCounts, int clipPolylineCount,
                                                         const Point3d* const* cuttingLines, const int* cuttingLineCounts, int cuttingLineCount,
                                                         void** outputPolylines, void** outputCounts, int* outputPolylineCount,
                                                         int32_t preserveCollinear, int fillRule, double minArea, double cuttingLineWidth)
{
    Clear(outputPolylines, outputCounts, outputPolylineCount);
    try
    {
        SourceMap map;
        Clipper clipper(preserveCollinear ? ioPreserveCollinear : 0);
        clipper.AddPaths(AddTagged(map, subjectPolylines, subjectCounts, subjectPolylineCount, 0), ptSubject, true);
        clipper.AddPaths(AddPlain(map, clipPolylines, clipCounts, clipPolylineCount, true, 1), ptClip, true);
        // The strip corners take their height from the cutting line they surround.
        Paths lines = AddPlain(map, cuttingLines, cuttingLineCounts, cuttingLineCount, false, 2);
        if (cuttingLineWidth > 0 && !lines.empty())
        {
            ClipperOffset strips;
            strips.AddPaths(lines, jtMiter, etOpenButt);
            Paths stripPaths;
            strips.Execute(stripPaths, cuttingLineWidth * 0.5 * Scale);
            clipper.AddPaths(stripPaths, ptClip, true);
        }
        Paths solution;
        clipper.Execute(ctDifference, solution, Fill(fillRule), pftNonZero);
        Output(map, solution, minArea > 0 ? minArea : 0, outputPolylines, outputCounts, outputPolylineCount);
    }
    catch (...)
    {
        Clear(outputPolylines, outputCounts, outputPolylineCount);
    }
}
