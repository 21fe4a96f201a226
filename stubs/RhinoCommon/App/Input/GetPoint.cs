// Stand-in for Rhino's SDK: GetPoint. A point is a script word "x,y,z" or a mouse click
// (@down/@up at a world point); @move calls OnMouseMove and OnDynamicDraw. Constraints
// (plane, curve, mesh) pull the point onto them.
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
  public class GetPointMouseEventArgs : EventArgs
  {
    internal GetPointMouseEventArgs(GetPoint source, Display.RhinoViewport viewport, System.Drawing.Point windowPoint, Point3d point, bool leftButtonDown)
    {
      Source = source;
      Viewport = viewport;
      WindowPoint = windowPoint;
      Point = point;
      LeftButtonDown = leftButtonDown;
    }

    public GetPoint Source { get; }

    public Display.RhinoViewport Viewport { get; }

    public System.Drawing.Point WindowPoint { get; }

    public Point3d Point { get; }

    public bool LeftButtonDown { get; }

    public bool RightButtonDown => false;
  }

  public class GetPointDrawEventArgs : Display.DrawEventArgs
  {
    internal GetPointDrawEventArgs(GetPoint source, Display.RhinoViewport viewport, Point3d currentPoint)
      : base(new Display.DisplayPipeline(viewport), RhinoDoc.ActiveDoc)
    {
      Source = source;
      CurrentPoint = currentPoint;
    }

    public GetPoint Source { get; }

    public Point3d CurrentPoint { get; }
  }

  public class GetPoint : GetBaseClass
  {
    Plane? planeConstraint;
    Curve curveConstraint;
    Mesh meshConstraint;
    bool pickOnMouseUp;
    double curveParameter;
    Curve pickedCurve;

    public GetPoint() { }

    /// <summary>The host has no object snaps.</summary>
    public ApplicationSettings.OsnapModes OsnapEventType => ApplicationSettings.OsnapModes.None;

    /// <summary>The host has no object snaps, so snap points are not used.</summary>
    public void AddSnapPoint(Point3d point) { }

    public void ClearConstraints()
    {
      planeConstraint = null;
      curveConstraint = null;
      meshConstraint = null;
    }

    public bool Constrain(Plane plane, bool allowElevator)
    {
      ClearConstraints();
      planeConstraint = plane;
      return true;
    }

    public bool Constrain(Curve curve, bool allowPickingPointOffObject)
    {
      if (curve == null) return false;
      ClearConstraints();
      curveConstraint = curve;
      return true;
    }

    public bool Constrain(Mesh mesh, bool allowPickingPointOffObject)
    {
      if (mesh == null) return false;
      ClearConstraints();
      meshConstraint = mesh;
      return true;
    }

    public bool ConstrainToVirtualCPlaneIntersection(Plane plane)
    {
      planeConstraint = plane;
      return true;
    }

    public void EnableCurveSnapArrow(bool drawDirectionArrowAtSnapPoint, bool reverseArrow) { }

    public void EnableCurveSnapPerpBar(bool drawPerpBarAtSnapPoint, bool drawEndPoints) { }

    public void EnableObjectSnapCursors(bool on) { }

    public void PermitConstraintOptions(bool permit) { }

    public void PermitElevatorMode(int permitMode) { }

    public void PermitObjectSnap(bool permit) { }

    public void PermitOrthoSnap(bool permit) { }

    public void PermitTabMode(bool permit) { }

    public void SetCursor(UI.CursorStyle cursor) { }

    public GetResult Get() => Get(false);

    /// <summary>Waits for a point: picked on mouse down, or on mouse up when onMouseUp.</summary>
    public GetResult Get(bool onMouseUp)
    {
      pickOnMouseUp = onMouseUp;
      pickedCurve = null;
      // Rhino runs a point get made outside any command inside its own "GetPointProxy" command.
      if (!Commands.Command.InCommand()) return GetPointProxy.Run(this);
      return Read();
    }

    [Commands.CommandStyle(Commands.Style.Hidden | Commands.Style.NotUndoable)]
    sealed class GetPointProxy : Commands.Command
    {
      GetPoint get;
      GetResult result = GetResult.Cancel;

      public override string EnglishName => "GetPointProxy";

      internal static GetResult Run(GetPoint get)
      {
        var proxy = new GetPointProxy { get = get };
        Register(proxy);
        proxy.Run(Commands.RunMode.Interactive);
        return proxy.result;
      }

      protected override Commands.Result RunCommand(RhinoDoc doc, Commands.RunMode mode)
      {
        result = get.Read();
        return result == GetResult.Cancel ? Commands.Result.Cancel : Commands.Result.Success;
      }
    }

    /// <summary>The constrained curve and the parameter of the picked point on it.</summary>
    public Curve PointOnCurve(out double t)
    {
      t = curveParameter;
      return pickedCurve;
    }

    /// <summary>The host has no object snaps: no object is under the point.</summary>
    public DocObjects.ObjRef PointOnObject() => null;

    protected virtual void OnMouseMove(GetPointMouseEventArgs e) { }

    protected virtual void OnMouseDown(GetPointMouseEventArgs e) { }

    protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { }

    /// <summary>A world point pulled onto the constraint.</summary>
    Point3d Constrained(Point3d p)
    {
      if (planeConstraint.HasValue) return planeConstraint.Value.ClosestPoint(p);
      if (curveConstraint != null && curveConstraint.ClosestPoint(p, out var t))
      {
        curveParameter = t;
        pickedCurve = curveConstraint;
        return curveConstraint.PointAt(t);
      }
      if (meshConstraint != null)
      {
        var mp = meshConstraint.ClosestMeshPoint(p, 0.0);
        if (mp != null) return mp.Point;
      }
      return p;
    }

    internal override bool TakeWord(string word, out GetResult answer)
    {
      answer = GetResult.NoResult;
      if (!HostScript.TryParsePoint(word, out var p)) return false;
      point = Constrained(p);
      answer = GetResult.Point;
      return true;
    }

    internal override bool TakeHand(string word, out GetResult answer) => HandAnswer(HostScript.Hand(word, this), out answer);

    /// <summary>The host's mouse at a world point: the overrides run; a click picks the point.</summary>
    internal HandResult HostMouse(string what, Point3d world, Display.RhinoViewport viewport, System.Drawing.Point screen, bool leftDown)
    {
      var p = Constrained(world);
      var args = new GetPointMouseEventArgs(this, viewport, screen, p, leftDown);
      switch (what)
      {
        case "move":
          OnMouseMove(args);
          OnDynamicDraw(new GetPointDrawEventArgs(this, viewport, p));
          return HandResult.None;
        case "down":
          OnMouseDown(args);
          if (pickOnMouseUp) return HandResult.None;
          point = p;
          return HandResult.Picked;
        case "up":
          if (!pickOnMouseUp) return HandResult.None;
          point = p;
          return HandResult.Picked;
        default:
          return HandResult.None;
      }
    }
  }
}
