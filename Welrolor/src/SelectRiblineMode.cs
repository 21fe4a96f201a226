/*
 * Lets the user choose which riblines split the active layer's cutting boundaries, previews the
 * split polygons, and adds patches for them to the document. Initiate first builds boundary groups
 * and a default selection spread along a boundary (CalculateInterval), then splits each group's
 * outer boundary (Subdivide). It then loops on Get: the Interval option rebuilds both, a click
 * toggles the ribline that OnMouseMove found under the cursor, and Enter runs Finish. Finish
 * patches each polygon using the draping control points inside it, adds patches for inner
 * boundaries, groups the new objects and selects them. Cancel adds nothing.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using static Welrolor.Runtime;
using Line = Rhino.Geometry.Line;

namespace Welrolor
{
  public class SelectRiblineMode : GetPoint
  {
    /// <summary>
    /// Every ribline from the active layer's cutting ribline groups, reloaded by CalculateInterval;
    /// hover testing scans this list.
    /// </summary>
    List<Ribline> _riblines = new List<Ribline>();
    /// <summary>
    /// Riblines used as cutting lines; rebuilt by CalculateInterval and toggled by clicks.
    /// </summary>
    List<Ribline> _selectedRiblines = new List<Ribline>();
    Ribline _hoveredRibline = null;
    /// <summary>
    /// Each group holds one outermost cutting polyline plus the cutting and union polylines lying
    /// completely inside it.
    /// </summary>
    List<CuttingBoundaryGroup> _cuttingBoundaryGroup = null;
    List<Polyline> _polygons = null;
    List<Polyline> _innerPolygons = new List<Polyline>();
    /// <summary>
    /// Default 10, limited to 2 through 30; its value reaches _interval only when the option is
    /// picked.
    /// </summary>
    readonly OptionInteger _optionInterval = new OptionInteger(10, 2, 30);
    int _interval = 10;

    internal SelectRiblineMode()
    {
      EnableTransparentCommands(true);

      EnableObjectSnapCursors(false);
      EnableCurveSnapArrow(false, false);
      AddOptionInteger("Interval", ref _optionInterval);

      SetCommandPrompt("Select Subdivision Line");
      SetCursor(CursorStyle.Default);
      PermitObjectSnap(false);
      // Lets Enter end the get with Nothing, which is the result that triggers Finish.
      AcceptNothing(true);
    }

    protected override void OnMouseDown(GetPointMouseEventArgs e)
    {
      base.OnMouseDown(e);
    }

    protected override void OnMouseMove(GetPointMouseEventArgs e)
    {
      base.OnMouseMove(e);
      // Without a line through the cursor pixel no hit test is possible, so the hover is cleared.
      if (!e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line frustumLine))
      {
        _hoveredRibline = null;
        e.Viewport.ParentView.Redraw();
        return;
      }

      // Measured in screen pixels, because the distance below compares client coordinates.
      const double TOLERANCE = 5.0;
      double closestDistanceToRay = double.MaxValue;
      Ribline closestRibline = null;
      foreach (Ribline ribline in _riblines)
      {
        if (ribline?.RibPolyline != null)
        {
          CurveIntersections intersections = Intersection.CurveLine(ribline.RibPolyline.ToPolylineCurve(), frustumLine, 0.1, 0.1);
          if (intersections.Count != 0)
          {
            // Only the first intersection counts; it is projected to the screen and compared with
            // the cursor position.
            Point3d intersectionPoint = intersections[0].PointA;
            double distanceToRay = e.Viewport.WorldToClient(intersectionPoint).DistanceTo(new Point2d(e.WindowPoint.X, e.WindowPoint.Y));

            if (distanceToRay < closestDistanceToRay)
            {
              closestDistanceToRay = distanceToRay;
              closestRibline = ribline;

              // A hit under 2 pixels (5 / 2.5) stops the scan at once, even if a later ribline
              // would be closer.
              if (distanceToRay < TOLERANCE / 2.5)
              {
                break;
              }
            }
          }
        }
      }
      // A ribline counts as hovered only when its hit lies within 5 pixels of the cursor.
      if (closestDistanceToRay < TOLERANCE)
      {
        _hoveredRibline = closestRibline;
        e.Viewport.ParentView.Redraw();
        return;
      }
      _hoveredRibline = null;
    }

    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
      if (_polygons != null)
      {
        foreach (Polyline item in _polygons)
        {
          // Polygons are drawn 12 wide, and the hovered ribline is drawn 8 wide on top of them.
          e.Display.DrawPolyline(item, Runtime.Presets.Colors.CurveColor, 12);
        }
      }
      if (_hoveredRibline != null)
      {
        e.Display.DrawPolyline(_hoveredRibline.RibPolyline, Runtime.Presets.Colors.HighlightColor, 8);
      }
    }

    /// <summary>
    /// Moves both end points outward along their end segments by distance and leaves interior
    /// points as they are; for example (0,0),(1,0),(3,0) with distance 0.05 becomes
    /// (-0.05,0),(1,0),(3.05,0). A polyline with fewer than two points is returned as given.
    /// </summary>
    private Polyline ExtendPolyline(Polyline polyline, double distance)
    {
      if (polyline.Count < 2)
      {
        return polyline;
      }

      List<Point3d> extendedPoints = new List<Point3d>(polyline);

      // First point: connect to second, and extend
      Vector3d direction = extendedPoints[0] - extendedPoints[1];
      direction.Unitize();
      extendedPoints[0] = extendedPoints[0] + (direction * distance);

      // Last point: connect to second-to-last, and extend
      int lastIndex = extendedPoints.Count - 1;
      direction = extendedPoints[lastIndex] - extendedPoints[lastIndex - 1];
      direction.Unitize();
      extendedPoints[lastIndex] = extendedPoints[lastIndex] + (direction * distance);

      return new Polyline(extendedPoints);
    }

    /// <summary>
    /// Every group is split by the same full set of selected riblines, each extended by 0.05 so
    /// that it reaches past the boundary it cuts.
    /// </summary>
    private void Subdivide()
    {
      // Each group adds its split polygons to _polygons.
      _polygons = new List<Polyline>();
      foreach (CuttingBoundaryGroup group in _cuttingBoundaryGroup)
      {
        Polyline outer = group.OuterCuttingBoundary;
        _innerPolygons = new List<Polyline>();
        _innerPolygons.AddRange(group.InnerUnionCurves);
        // Inner union curves and inner cutting boundaries are passed together as the group's inner
        // polygons.
        _innerPolygons.AddRange(group.InnerCuttingBoundaries);

        List<Polyline> lines = _selectedRiblines.Select(x => ExtendPolyline(x.RibPolyline, 0.05)).ToList();
        _polygons.AddRange(ClipperHelpers.SplitPolygonWithCuttingLines(outer, _innerPolygons, lines, 0.001, 0.0001));
      }
    }

    /// <summary>
    /// Groups the cutting polylines and then picks a default set of riblines. A polyline is outer
    /// when it lies completely inside no other cutting polyline; every cutting polyline inside it
    /// joins its group and is marked processed. Union polylines are not marked, so one can join
    /// several groups.
    /// </summary>
    private void CalculateInterval()
    {
      TerrainLayer layer = Runtime.ShapeData.GetActiveLayer(out int _);
      List<Polyline> cuttingPolylines = layer.CuttingPolylines;
      List<Polyline> unionPolylines = layer.UnionPolylines;

      _cuttingBoundaryGroup = new List<CuttingBoundaryGroup>();
      HashSet<Polyline> processedPolylines = new HashSet<Polyline>();

      foreach (Polyline candidate in cuttingPolylines)
      {
        if (processedPolylines.Contains(candidate))
          continue;

        // This checks against every cutting polyline, including ones already processed.
        bool isOuterBoundary = !cuttingPolylines.Any(other => other != candidate && Geometry.IsCompletelyInside(candidate, other));

        if (isOuterBoundary)
        {
          CuttingBoundaryGroup group = new CuttingBoundaryGroup
          {
            OuterCuttingBoundary = candidate
          };

          processedPolylines.Add(candidate);

          foreach (Polyline innerCandidate in cuttingPolylines)
          {
            if (innerCandidate != candidate && !processedPolylines.Contains(innerCandidate) && Geometry.IsCompletelyInside(innerCandidate, candidate))
            {
              group.InnerCuttingBoundaries.Add(innerCandidate);
              processedPolylines.Add(innerCandidate);
            }
          }

          foreach (Polyline union in unionPolylines)
          {
            if (Geometry.IsCompletelyInside(union, candidate))
            {
              group.InnerUnionCurves.Add(union);
            }
          }

          _cuttingBoundaryGroup.Add(group);
        }
      }

      for (int i = 0; i < _cuttingBoundaryGroup.Count; i++)
      {
        _selectedRiblines = new List<Ribline>();
        _riblines = new();

        _riblines = layer.CuttingRiblinesGroups.SelectMany(x => x).ToList();
        if (_riblines.Count == 0)
          continue;

        // Candidates come from the boundary path of the first ribline; only riblines on that same
        // path are measured.
        WelrolorPath parentPath = _riblines[0].BoundaryPoint.ParentPath;

        if (parentPath?.Boundary?.BoundaryPolyline == null)
          continue;

        Polyline boundary = parentPath.Boundary.BoundaryPolyline;
        List<RiblineDistanceData> pointIndexData = [];

        foreach (Ribline ribline in _riblines)
        {
          if (ribline.BoundaryPoint.ParentPath == parentPath)
          {
            int index = ribline.BoundaryPoint.OriginalIndex;
            // Get distance along the polyline instead of just using the index
            double distanceAlongPolyline = GetDistanceAlongPolyline(boundary, index);
            pointIndexData.Add(new RiblineDistanceData { Ribline = ribline, DistanceAlongPolyline = distanceAlongPolyline });
          }
        }

        // Calculate the length of the polyline for proper distribution
        double totalLength = boundary.Length;
        // Example: length 100 and interval 10 give step 10 and targets 0, 10, …, 90, and each
        // target takes the nearest ribline. One ribline can be nearest to several targets and is
        // then added more than once.
        double step = totalLength / _interval;

        for (int j = 0; j < _interval; j++)
        {
          // Calculate target distance along the polyline
          double targetDistance = j * step;

          // Find ribline with distance closest to target
          var closestRibline = pointIndexData.OrderBy(rd => Math.Abs(rd.DistanceAlongPolyline - targetDistance)).FirstOrDefault();

          if (closestRibline != null)
          {
            _selectedRiblines.Add(closestRibline.Ribline);
          }
        }
      }
    }

    /// <summary>
    /// Sums the segment lengths from vertex 0 up to pointIndex; for (0,0),(3,0),(3,4) and index 2
    /// the result is 3 + 4 = 7. Index 0 or any index out of range gives 0.
    /// </summary>
    private double GetDistanceAlongPolyline(Polyline polyline, int pointIndex)
    {
      if (pointIndex < 0 || pointIndex >= polyline.Count)
        return 0;

      double distance = 0;
      for (int i = 0; i < pointIndex; i++)
      {
        distance += polyline[i].DistanceTo(polyline[i + 1]);
      }

      return distance;
    }

    public GetResult Initiate()
    {
      // Highlighting stays on while the loop runs; it is switched off by Finish on Enter and after
      // the loop on Cancel.
      Runtime.HighlightDrapingMesh = true;
      CalculateInterval();
      Subdivide();

      while (true)
      {
        GetResult result = Get(true);
        if (result == GetResult.Option)
        {
          // Changing the interval rebuilds the selection from scratch, which drops any riblines
          // toggled by hand.
          _interval = _optionInterval.CurrentValue;
          CalculateInterval();
          Subdivide();
          continue;
        }

        if (result == GetResult.Nothing)
        {
          Finish();
          return GetResult.Nothing;
        }

        if (result == GetResult.Point)
        {
          if (_hoveredRibline != null)
          {
            // List.Remove drops only the first occurrence, so a ribline added twice by
            // CalculateInterval stays selected after one click.
            if (_selectedRiblines.Contains(_hoveredRibline))
            {
              _selectedRiblines.Remove(_hoveredRibline);
            }
            else
            {
              _selectedRiblines.Add(_hoveredRibline);
            }
          }
          // Runs on every pick, including a click where no ribline is hovered.
          Subdivide();
          continue;
        }
        if (result == GetResult.Cancel)
        {
          break;
        }
      }

      Runtime.HighlightDrapingMesh = false;
      return GetResult.Cancel;
    }

    /// <summary>
    /// Builds one patch per split polygon from the layer's draping control points that lie inside
    /// it or on its edge. It also builds patches for each group's inner cutting boundaries and for
    /// union curves nested inside other union curves. Outlines are added too when BakeWithCurves is
    /// active. Each kind of object goes into its own named group.
    /// </summary>
    private void Finish()
    {
      List<Guid> allGuids = [];
      List<Guid> drapingGuids = [];
      List<Guid> drapingCurvesGuids = [];
      List<Guid> innerBrepCurvesGuids = [];
      List<Guid> innerBrepGuids = [];

      Runtime.HighlightDrapingMesh = false;
      List<Brep> drapingBreps = [];
      List<Brep> innerBreps = [];
      IEnumerable<Point3d> controlPoints = Runtime.ShapeData.GetActiveLayer(out int _).DrapingControlPoints.SelectMany(x => x);

      foreach (var poly in _polygons)
      {
        List<Point3d> containedPoints = [];
        foreach (Point3d pt in controlPoints)
        {
          // The curve and the point are projected onto the world XY plane, so only plan position
          // decides containment, within the document's absolute tolerance.
          PointContainment containment = poly.ToPolylineCurve().Contains(pt, Plane.WorldXY, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
          if (containment == (PointContainment.Inside) || containment == (PointContainment.Coincident))
          {
            containedPoints.Add(pt);
          }
        }

        drapingBreps.Add(Geometry.CreateSimplePatch(poly, containedPoints));
        if (Runtime.Presets.BakeWithCurves.Active)
        {
          var guid = RhinoDoc.ActiveDoc.Objects.AddPolyline(poly);
          drapingCurvesGuids.Add(guid);
          allGuids.Add(guid);
        }
      }
      foreach (Brep brep in drapingBreps)
      {
        var guid = RhinoDoc.ActiveDoc.Objects.Add(brep);
        drapingGuids.Add(guid);
        allGuids.Add(guid);
      }

      foreach (CuttingBoundaryGroup group in _cuttingBoundaryGroup)
      {
        foreach (Polyline innerCurve in group.InnerCuttingBoundaries)
        {
          // Inner cutting boundaries are patched with no interior points, and their patches are
          // added without the validity check applied to nested union curves.
          innerBreps.Add(Geometry.CreateSimplePatch(innerCurve, null));
          if (Runtime.Presets.BakeWithCurves.Active)
          {
            var guid = RhinoDoc.ActiveDoc.Objects.AddPolyline(innerCurve);
            innerBrepCurvesGuids.Add(guid);
            allGuids.Add(guid);
          }
        }

        List<Polyline> finalUnionCurvesInner = [];
        List<Polyline> exclusiveUnionCurvesForInnerBreps = [];
        foreach (Polyline unionCurve in group.InnerUnionCurves)
        {
          // A union curve lies completely inside another union curve of the same group, so it gets
          // its own patch.
          if (group.InnerUnionCurves.Any(other => other != unionCurve && Geometry.IsCompletelyInside(unionCurve, other)))
          {
            exclusiveUnionCurvesForInnerBreps.Add(unionCurve);
          }
          else
          {
            finalUnionCurvesInner.Add(unionCurve);
          }
        }

        foreach (Polyline exclusiveCurve in exclusiveUnionCurvesForInnerBreps)
        {
          Brep exclusiveBrep = Geometry.CreateSimplePatch(exclusiveCurve, null);
          if (exclusiveBrep != null && exclusiveBrep.IsValid)
          {
            innerBreps.Add(exclusiveBrep);
            if (Runtime.Presets.BakeWithCurves.Active)
            {
              var guid = RhinoDoc.ActiveDoc.Objects.AddPolyline(exclusiveCurve);
              innerBrepCurvesGuids.Add(guid);
              allGuids.Add(guid);
            }
          }
        }
      }
      foreach (Brep innerBrep in innerBreps)
      {
        var guid = RhinoDoc.ActiveDoc.Objects.Add(innerBrep);
        innerBrepGuids.Add(guid);
        allGuids.Add(guid);
      }

      // A group is created for a category only when it has at least one object, and each call
      // creates a new group.
      if (drapingGuids.Count > 0)
      {
        int drpingGroupIndex = RhinoDoc.ActiveDoc.Groups.Add("Draping Meshes");
        foreach (var guid in drapingGuids)
        {
          RhinoDoc.ActiveDoc.Groups.AddToGroup(drpingGroupIndex, guid);
        }
      }

      if (drapingCurvesGuids.Count > 0)
      {
        int dcGroupIndex = RhinoDoc.ActiveDoc.Groups.Add("Draping Curves");
        foreach (var guid in drapingCurvesGuids)
        {
          RhinoDoc.ActiveDoc.Groups.AddToGroup(dcGroupIndex, guid);
        }
      }

      if (innerBrepCurvesGuids.Count > 0)
      {
        int ibcGroupIndex = RhinoDoc.ActiveDoc.Groups.Add("Inner Curves");
        foreach (var guid in innerBrepCurvesGuids)
        {
          RhinoDoc.ActiveDoc.Groups.AddToGroup(ibcGroupIndex, guid);
        }
      }

      if (innerBrepGuids.Count > 0)
      {
        int ibgGroupIndex = RhinoDoc.ActiveDoc.Groups.Add("Inner Breps");
        foreach (var guid in innerBrepGuids)
        {
          RhinoDoc.ActiveDoc.Groups.AddToGroup(ibgGroupIndex, guid);
        }
      }

      Runtime.HighlightDrapingMesh = false;

      // The selection is replaced by every object added in this call.
      RhinoDoc.ActiveDoc.Objects.UnselectAll();
      RhinoDoc.ActiveDoc.Objects.Select(allGuids);
    }
  }
}
