/*
 * Drags one rib line's boundary point along the rib's own horizontal direction over the terrain
 * and turns how far it reaches into an offset factor for the path. The constructor and Initiate
 * capture the rib line, its boundary index and a GlueState snapshot, then Get runs the interactive
 * pick. Each OnDragging call measures the cursor through CalculateDisplayOffset, passes the
 * resulting factor to AddOffsetFactorsDomain and rebuilds the boundary points. HandleResult then
 * either records undo and activates any extra rib line, or on Escape puts the snapshot back;
 * Finish refreshes the terrain once the mode ends.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Point3d = Rhino.Geometry.Point3d;
using Rhino.Commands;

namespace Welrolor
{
  class GlueMode : Dragging
  {

    /// <summary>
    /// Snapshot of the path's cutting offset and rib line group, built through copy constructors
    /// before the drag so later drag edits leave it unchanged; RestoreOriginalState reads it back
    /// on Escape.
    /// </summary>
    private class GlueState
    {
      internal VariableOffset OriginalOffset { get; }
      internal RiblineGroup OriginalRiblineGroup;

      internal GlueState(WelrolorPath path, RiblineGroup originalRiblineGroup)
      {
        OriginalOffset = new VariableOffset(path.CuttingOffset);
        OriginalRiblineGroup = new RiblineGroup(originalRiblineGroup);
      }
    }

    // Handed to the edit mode's cursor when the glue is accepted; the drag never sets it, so it stays
    // unset (as after Disable) and the next rib hover is not measured against the origin.
    Point3d _cursorPoint = Point3d.Unset;
    VariableOffset _currentVariableOffset;
    int _mouseDownIndexAtBasePlyline;
    Ribline _originalRibline;
    Mesh _terrainMesh;
    Line _displayLine;
    int? _additionalActiveIndex;
    /// <summary>
    /// Last final point that lay ahead of the base point; reused while the cursor sits behind the
    /// base so the preview holds its last forward position.
    /// </summary>
    Point3d? _lastValidFinalPoint;



    internal GlueMode(Ribline ribline)
    {

      _originalRibline = ribline;
      _mouseDownIndexAtBasePlyline = _originalRibline.BoundaryPoint.OriginalIndex;
      _currentVariableOffset = _originalRibline.ParentRiblineGroup.ParentPath.CuttingOffset;
      _ = _originalRibline.ParentRiblineGroup.ParentPath.Boundary;

      InitializeMode();
    }

    void InitializeMode()
    {
      EnableTransparentCommands(true);
      PermitElevatorMode(0);
      EnableObjectSnapCursors(false);
      PermitConstraintOptions(false);
      SetCommandPrompt("Gluing");
    }
    /// <summary>
    /// Returns false at once when there is no terrain, since the drag needs the first terrain's
    /// mesh for the active layer. The snapshot is taken before Get starts so Escape can return to
    /// the state before the drag.
    /// </summary>
    internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
    {
      if (Runtime.ShapeData.Terrain.Count == 0)
        return false;

      _featureBase = _originalRibline.ParentRiblineGroup.ParentPath;

      var state = new GlueState(_featureBase as WelrolorPath, _originalRibline.ParentRiblineGroup);

      Terrain terrain = Runtime.ShapeData.Terrain[0] as Terrain;
      Runtime.ShapeData.GetActiveLayer(out int primaryActiveIndex);
      _terrainMesh = terrain.GetTopographyMesh(primaryActiveIndex);

      _originalRibline.ParentRiblineGroup.SetRiblineActive(_originalRibline.BoundaryPoint.OriginalIndex);

      GetResult result = Get(true);
      return HandleResult(result, state, undo);
    }

    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
      base.OnDynamicDraw(e);
      e.Display.DrawPoint(Runtime.WelrolorEditMode.ReferenceCursorPoint, PointStyle.ActivePoint, 2, Runtime.Presets.Colors.CursorColor);
      e.Display.DrawCurve(new LineCurve(_displayLine), Runtime.Presets.Colors.CursorColor, 4);
    }



    /// <summary>
    /// Maps the cursor onto the rib line's horizontal direction and returns the flat distance from
    /// the base point, never below 0.01. Example: base (0,0,0), boundary (10,0,5), cursor on
    /// terrain at (6,3,2): the direction is (1,0,0), the dot product is 6, the projection is
    /// (6,0,0), the terrain point straight above or below it becomes the final point, and 6 is
    /// returned. A cursor at (-4,2) projects behind the base, so the last valid point is kept and
    /// 0.01 is returned.
    /// </summary>
    double CalculateDisplayOffset(GetPointMouseEventArgs e, out Line displayLine)
    {
      var targetTerrain = Runtime.ShapeData.Terrain[0];
      e.Viewport.ParentView.ActiveViewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line screenLine);
      Point3d[] hitPoints = Intersection.MeshLine(_terrainMesh, screenLine);
      displayLine = Line.Unset;
      var position = _originalRibline.BasePoint;
      var finalPoint = _originalRibline.BoundaryPoint.Point;

      Vector3d directionToBoundaryPoint = _originalRibline.BoundaryPoint.Point - _originalRibline.BasePoint;
      var directionXY = new Vector3d(directionToBoundaryPoint.X, directionToBoundaryPoint.Y, 0);
      directionXY.Unitize();
      Point3d order;

      if (hitPoints.Length >0)
      {
        Runtime.WelrolorEditMode.ReferenceCursorPoint = hitPoints[0];

        order = hitPoints[0];
      }
      else
      {
        // With no terrain under the cursor, the view ray is cut by a horizontal plane at the
        // boundary point's height instead.
        var elevationPlane = new Plane(_originalRibline.BoundaryPoint.Point, Vector3d.ZAxis);
        Intersection.LinePlane(screenLine, elevationPlane, out var t);
        order = screenLine.PointAt(t);
        Runtime.WelrolorEditMode.ReferenceCursorPoint = order;
      }

      var orderFromBase = order - position;
      orderFromBase.Z = 0;

      // Signed length of the flattened cursor vector along the unit rib direction; a negative
      // value means the cursor is behind the base point.
      double scaleFactor = orderFromBase * directionXY;
      Point3d projection2D = position + directionXY * scaleFactor;

      if (hitPoints.Length > 0)
      {
        // Vertical probe through the projection, spanning Z from -10000 to 10000, to find the
        // terrain height there; of several hits, the one closest to the projection is kept.
        Line line = new Line(new Point3d(projection2D.X, projection2D.Y, -10000), new Point3d(projection2D.X, projection2D.Y, 10000));

        var hits = Intersection.MeshLine(_terrainMesh, line);

        if (hits != null && hits.Length >0)
        {
          finalPoint= hits.OrderBy(p => p.DistanceTo(projection2D)).First();
        }
        else
        {
          finalPoint = _originalRibline.BoundaryPoint.Point;
        }
      }

      else
      {
        finalPoint = new Point3d(projection2D.X, projection2D.Y, _originalRibline.BoundaryPoint.Point.Z);
      }

      var flatCurrentPoint = new Point3d(position.X, position.Y, 0);
      var flatFinalPoint = new Point3d(finalPoint.X, finalPoint.Y, 0);

      if ((flatFinalPoint - flatCurrentPoint) * directionToBoundaryPoint < 0)
      {
        if (_lastValidFinalPoint.HasValue)
        {
          finalPoint = _lastValidFinalPoint.Value;
        }
        else
        {
          finalPoint = _originalRibline.BoundaryPoint.Point;
        }

        displayLine = new Line(position, finalPoint);
        Runtime.WelrolorEditMode.CursorPoint = finalPoint;
        WelrolorCurveMouseInteractions.VariableNodeLine = new Line(_originalRibline.RibPolyline[0], Runtime.WelrolorEditMode.CursorPoint);

        return 0.01;
      }

      _lastValidFinalPoint = finalPoint; Runtime.WelrolorEditMode.CursorPoint = finalPoint;
      WelrolorCurveMouseInteractions.VariableNodeLine = new Line(_originalRibline.RibPolyline[0], Runtime.WelrolorEditMode.CursorPoint);

      displayLine = new Line(position, finalPoint);

      return Math.Max(flatCurrentPoint.DistanceTo(flatFinalPoint), 0.01);
    }


    /// <summary>
    /// Turns the reach into a factor of the current offset: a reach of 6 against an offset value of
    /// 4 gives 1.5. The offset is read from the path on every call, so it follows whatever object
    /// the path holds at that moment, and the boundary points are rebuilt afterwards.
    /// </summary>
    protected override void OnDragging(GetPointMouseEventArgs e)
    {
      var controlLine = CalculateDisplayOffset(e, out _displayLine);
      _currentVariableOffset = _originalRibline.ParentRiblineGroup.ParentPath.CuttingOffset;
      var newOffset = controlLine / _currentVariableOffset.Offset.CurrentValue;

      _currentVariableOffset.AddOffsetFactorsDomain(_originalRibline.ParentRiblineGroup.ParentPath, newOffset, _mouseDownIndexAtBasePlyline, out int? additionalActiveIndex);
      // Only the first call of a drag adds the extra anchor; later calls hand back null.
      _additionalActiveIndex = _additionalActiveIndex ?? additionalActiveIndex;

      Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints();
    }

    /// <summary>
    /// A picked point opens the undo record, activates the extra rib line if one was reported, and
    /// returns true. Escape restores the snapshot, rebuilds the boundary points and cancels; every
    /// other result returns false and leaves the dragged state in place.
    /// </summary>
    bool HandleResult(GetResult result, GlueState state, EventHandler<CustomUndoEventArgs> undo)
    {

      if (result == GetResult.Point)//Accept
      {
        BeginUndoRecord(undo);
        if (_additionalActiveIndex != null)
        {
          _originalRibline.ParentRiblineGroup.SetRiblineActive(_additionalActiveIndex.Value);
        }
        Runtime.WelrolorEditMode.CursorPointTemporary = Runtime.WelrolorEditMode.CursorPoint = _cursorPoint;
        return true;
      }

      else if (result == GetResult.Cancel)//If Escape
      {
        RestoreOriginalState(state);
        Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints();
        Cancel();
      }
      return false;
    }
    public override void Finish()
    {
      base.Finish();
      if (Runtime.ShapeData.Terrain.Any())
      {
        _ = Runtime.ShapeData.Terrain[0];
        Runtime.ComputeTerrain.UpdateTerrain();
      }
    }

    /// <summary>
    /// The saved offset is copied into the path's existing CuttingOffset object rather than
    /// replacing it, so anything holding that object sees the restored values. The current group's
    /// events are dropped before it is swapped for a fresh copy of the snapshot, which leaves the
    /// snapshot itself untouched; the new group is given its ParentPath and then subscribed.
    /// </summary>
    void RestoreOriginalState(GlueState state)
    {

      var path = _originalRibline.ParentRiblineGroup.ParentPath;
      path.CuttingOffset.ReadDeepCopy(state.OriginalOffset);
      path.RiblineGroup.UnsubscribeEvents();
      path.RiblineGroup = new RiblineGroup(state.OriginalRiblineGroup);
      path.RiblineGroup.ParentPath = path;
      path.RiblineGroup.InitializeEvents();
      path?.OnMouseLeave(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
      Runtime.WelrolorEditMode.Disable();
    }

  }

}
