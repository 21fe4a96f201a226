/*
 * Runs an interactive point pick in Rhino that sketches a path curve through Greville points,
 * holding each freely placed point on a set slope from the one before it. Each mouse move projects
 * the cursor ray to a point on that slope and rebuilds the preview NURBS curve with the cursor as
 * its last point. From three committed picks on, it also inflates the curve into an offset
 * boundary mesh. OnDynamicDraw paints the curve, a slope label per span, an elevation label per
 * Greville point and the boundary. Initiate drives the Get loop through undo, Enter and closing
 * clicks, levelling every span again before it returns the final curve, and Finish releases the
 * event handlers hooked in the constructor and OnMouseMove on each exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using UI;
using Color = System.Drawing.Color;
using Line = Rhino.Geometry.Line;
using Point = System.Drawing.Point;

namespace Welrolor;

/// <summary>
/// Subclass of GetPoint whose overrides feed the cursor position into slope solving and preview
/// drawing. Call Initiate rather than a bare Get, so the points, snap flags and labels stay in
/// step.
/// </summary>
public class CreateShapeCurve:GetPoint
{
    /// <summary>
    /// When true, pressing Enter appends the first point again so the committed curve ends where it
    /// began. That closing point is flagged as snapped, so it keeps the first point's height.
    /// </summary>
    public bool                   CreateCloseCurve;
    /// <summary>
    /// Picking this many points commits the curve at once, without waiting for Enter.
    /// </summary>
    public int                    MaximumPoints = 9999;
    /// <summary>
    /// Upper bound on curve degree. BuildCurve and CommitAndCreateCurve lower it when there are too
    /// few points; for example, three points with degree 3 give a degree 2 curve.
    /// </summary>
    public OptionInteger          Degree        = new OptionInteger(3);
    /// <summary>
    /// Slope in the preset slope unit, not as a ratio; GetSlopeRatio converts it. The constructor
    /// replaces it with 0 when slopes are off.
    /// </summary>
    public OptionDouble           SlopeValue    = new OptionDouble(8.33333);
    /// <summary>
    /// Offset distance for the boundary preview, only applied once at least three points are
    /// committed.
    /// </summary>
    public OptionDouble           Offset        = new OptionDouble(1.8);
    /// <summary>
    /// Committed picks. RebuildCurve and CommitAndCreateCurve overwrite the heights of the free
    /// ones.
    /// </summary>
    private List<Point3d>         _points       = new List<Point3d>();
    /// <summary>
    /// Preview curve through the committed points plus the cursor point. BuildCurve rebuilds it on
    /// every trial, including the trials inside the slope solver.
    /// </summary>
    private NurbsCurve            _curve;
    /// <summary>
    /// Cursor point after slope solving. When a point is clicked, Initiate adds this, not the raw
    /// pick.
    /// </summary>
    private Point3d               _lastpoint;
    /// <summary>
    /// Runs parallel to _points. True means the point was placed with no object snap, so its height
    /// may be recomputed; false means its height is kept and becomes the base for the next span.
    /// </summary>
    private List<bool>            _oSnap        = new List<bool>();
    /// <summary>
    /// Offset in use for the current preview: 0 with two or fewer committed points, else the Offset
    /// option.
    /// </summary>
    private double                _offset;
    private Polyline              _boundary_pl;
    private Mesh                  _boundaryMesh;
    /// <summary>
    /// One label per span between points. Undo resizes it to one fewer than the point count.
    /// </summary>
    private TextBox[]             slopeLabels;
    /// <summary>
    /// One label per Greville point of the preview curve.
    /// </summary>
    private TextBox[]             _elevationLabels;
    private BoundingBox           _boundingBox;
    /// <summary>
    /// Ray under the cursor. OnMouseMove sets it before CalculatePtOnSlope reads it.
    /// </summary>
    private Line                  frustumLine;
    private readonly bool         _noSlope;

    /// <summary>
    /// Enter (AcceptNothing) finishes the pick and undo removes a point. Without slopes, the Slope
    /// option is not offered and stays 0.
    /// </summary>
    internal CreateShapeCurve(string prompt = "Click space to create a Path/Wall" , bool noSlope = false)
    {
        _noSlope = noSlope;
        EnableTransparentCommands(true);
        PermitElevatorMode(0);
        EnableObjectSnapCursors(true);
        SetCommandPrompt(prompt);
        AcceptNothing(true);
        AcceptUndo(true);
        if (_noSlope)
        {
            SlopeValue                    = new OptionDouble(0);
        }
        else
        {
            // Starts the option at the shared default slope, converted from its own unit into the
            // unit the slope option is shown in.
            Units.ConvertUnit(Runtime.ShapeData.DefaultSlope.CurrentValue,Runtime.ShapeData.DefaultSlope.Unit, Runtime.Presets.SlopeUnit.Unit, out var _slopeValue);
            SlopeValue = new OptionDouble(_slopeValue);
            AddOptionDouble("Slope", ref SlopeValue);
        }
        AddOptionInteger("Degree", ref Degree);
        AddOptionDouble("Offset", ref Offset);
        if (!_noSlope)
        {
            // Removing before adding leaves a single subscription even if the handler is already
            // hooked. Finish removes it again.
            Runtime.ShapeData.DefaultSlope.PropertyChanged        -= DefaultSlope_ValueChanged;
            Runtime.ShapeData.DefaultSlope.PropertyChanged        += DefaultSlope_ValueChanged;
        }

        Runtime.ShapeData.FontSize.PropertyChanged        -= LabelHeight_ValueChanged;
        Runtime.ShapeData.FontSize.PropertyChanged        += LabelHeight_ValueChanged;
    }

    /// <summary>
    /// Follows changes to the shared default slope during the pick. It copies the value into the
    /// option and re-levels the committed points. It then re-runs the mouse-move logic with the
    /// stored mouse event, so the cursor point is solved again, and redraws.
    /// </summary>
    private void DefaultSlope_ValueChanged(object sender, EventArgs e)
    {
        if (_noSlope)
        {
            return;
        }

        // No slope labels means no curve has been built yet, so there is nothing to re-level.
        if (slopeLabels == null)  return;
        Units.ConvertUnit(Runtime.ShapeData.DefaultSlope.CurrentValue, Runtime.ShapeData.DefaultSlope.Unit, Runtime.Presets.SlopeUnit.Unit, out var slopeVal);
        SlopeValue.CurrentValue     = slopeVal;
        RebuildCurve();
        OnMouseMove(Runtime.WelrolorMouse.GetPointMouseEventArgs);
        RhinoDoc.ActiveDoc.Views.Redraw();
    }

    /// <summary>
    /// Returns the slope as rise over run; a ratio of 0.05, for example, gives 0.5 units of rise
    /// over a 10 unit run. Returns 0 when slopes are off, which makes every free span flat.
    /// </summary>
    private double GetSlopeRatio()
    {
        if (_noSlope)
        {
            return 0;
        }
        Units.ConvertUnit(SlopeValue.CurrentValue, Runtime.Presets.SlopeUnit.Unit, Unit.Ratio, out var slopeRatio);
        return slopeRatio;
    }

    /// <summary>
    /// Applies a new font size to the slope labels only.
    /// </summary>
    private void LabelHeight_ValueChanged(object sender, EventArgs e)
    {
        if (slopeLabels == null) return;
        foreach (var slopeLabel in slopeLabels)
        {
            slopeLabel.TextHeight     = Runtime.ShapeData.FontSize.CurrentValue;
        }
    }

    /// <summary>
    /// Adds _boundingBox to the bounding box the display pipeline gathers for the view.
    /// </summary>
    private void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
    {
        e.IncludeBoundingBox(_boundingBox);
    }

    /// <summary>
    /// Runs on every cursor move. It records the event in Runtime.WelrolorMouse and turns on 2D
    /// labelling in plan views. It then solves the cursor point on the slope, rebuilds the preview
    /// and recomputes the offset boundary.
    /// </summary>
    protected override void OnMouseMove(GetPointMouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e == null)
            return;
        // Removing then adding keeps one bounding-box subscription however many moves occur;
        // Finish removes it.
        DisplayPipeline.CalculateBoundingBox        -= OnCalculateBoundingBox;
        DisplayPipeline.CalculateBoundingBox        += OnCalculateBoundingBox;
        Runtime.WelrolorMouse.WelrolorMouseCallbackEventArgs       = new WelrolorMouseCallbackEventArgs(e);
        Sketching.Override_2d_Label                               = e.Viewport.IsPlanView;
        Point     loc                                = e.WindowPoint;
        // Edge margin in pixels: 15 times the screen scale. At scale 2, for example, a cursor
        // within 30 pixels of any viewport edge sets CursorShown.
        var       size                               = Settings.Instance.General.ScreenScale * 15f;
        if ((float) loc.X < size || (float) loc.X > e.Viewport.Size.Width - (double) size ||
            (float) loc.Y < (double) size ||
            (float) loc.Y > e.Viewport.Size.Height - (double) size)
            Runtime.CursorShown = true;
        // A nonzero object-snap type means the pick landed on a snap, so its height is taken as
        // is.
        var snap                                        = e.Source.OsnapEventType != 0;
        e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y,out frustumLine);
        // The first point, and any snapped point, is taken as the raw pick; later free points are
        // forced onto the slope from the previous point. Slope is read in the slope unit, so
        // 5 degrees becomes atan(0.0875).
        _lastpoint                                      = snap || _points.Count == 0 
                                                          ? e.Point
                                                          :
                                                          CalculatePtOnSlope(_points.Last(), Math.Atan(GetSlopeRatio()));
        BuildCurve(_lastpoint);
        // Snapped moves skip re-levelling. Free moves re-level the committed points and solve the
        // cursor point again, and RebuildCurve writes that point back into _lastpoint.
        if(!snap) RebuildCurve();
        //Calculate offset
        _offset                                     = _points.Count <= 2 ? 0 : Offset.CurrentValue;
        // This runs after RebuildCurve, so its mitred-corner mesh replaces the round-corner one
        // RebuildCurve built on the same move. Only the first returned boundary becomes the mesh,
        // and if inflating fails the previous mesh stays.
        if (_offset > 0 && ClipperHelpers.InflatePolyline(Geometry.ToPolyline(_curve), _offset, ClipperHelpers.JoinType.Miter, ClipperHelpers.EndType.Butt,out var offsetPoints))
        {
            var polyline                            = Geometry.GetPolylineFromBoundaryPointsArray(new[] {offsetPoints})[0];
            _boundaryMesh                           = Mesh.CreateFromClosedPolyline(polyline);
        }
    }

    /// <summary>
    /// Finds the point on the cursor ray that rises from lastpoint at the given angle. P(t) =
    /// (1-t)·p_xy + t·p_orient walks along the ray, where p_xy lies at lastpoint's height and
    /// p_orient is the ray point nearest lastpoint. Requiring rise over straight distance to equal
    /// sin(angle) gives the quadratic below. Because the curve span bends, the result is then
    /// refined by measuring the rebuilt curve's real span. Needs at least one committed point, and
    /// leaves _curve rebuilt through the returned point.
    /// </summary>
    private Point3d CalculatePtOnSlope(Point3d lastpoint, double angle_in_radian)
    {
        var viewplane                               = new Plane(lastpoint, Vector3d.ZAxis);
        Intersection.LinePlane(frustumLine, viewplane,out var paramxy);
        var p_xy                                    = frustumLine.PointAt(paramxy);
        var p_orient                                = frustumLine.ClosestPoint(lastpoint,false);
        var h                                       = p_orient.Z-p_xy.Z;
        var x                                       = p_xy.X - lastpoint.X;
        var x2                                      = p_orient.X - p_xy.X;
        var y                                       = p_xy.Y - lastpoint.Y;
        var y2                                      = p_orient.Y - p_xy.Y;
        // This is sin² of the angle, written as cos²(π/2 − angle). With h the ray's height gap, c2
        // scales the squared terms, so a·t² + b·t + c = 0 states t²h² = sin²(angle)·(horizontal
        // offset² + t²h²).
        var val                                     = Math.Cos((Math.PI/2)-angle_in_radian) * Math.Cos((Math.PI/2)-angle_in_radian);
        var c2                                      = val / (h * h);
        var a                                       = 1.0 - (x2 * x2 * c2) - (y2 * y2 * c2) - (h * h * c2);
        var b                                       = -1.0 * ((2 * y * y2 * c2) + (2 * x * x2 * c2));
        var c                                       = -1.0 * ((x * x) + (y * y)) * c2;
        var ts                                      = SolveQuadraticEquation(a, b, c);
        // No real root means the ray never meets the slope, so the point stays at the last
        // committed point.
        if (ts.Length !=0)
        {
            var newPoint                            = new Point3d(p_xy);
            var factor                              = 0.0;
            var passes                              = 0;
            // In plan views the point keeps its plan position on lastpoint's plane and only its
            // height is solved. Each pass sets it to lastpoint's height plus the last span's flat
            // run times tan(angle) and rebuilds the curve. This repeats until the measured angle
            // is within 0.0001 radians, for at most 5000 passes.
            if (Sketching.Override_2d_Label)
            {
                var getDistance                     = newPoint.DistanceTo(lastpoint);
                newPoint.Z                          = getDistance * Math.Tan(angle_in_radian);
                BuildCurve(newPoint);
                if (_curve == null) return newPoint;
                factor                              = CalculateLastSegmentAngle(lastpoint, newPoint) - angle_in_radian;
                while (Math.Abs(factor) > 0.0001)
                {
                    passes++;
                    if (passes > 5000)
                    {
                        break;
                    }
                    getDistance                     = CalculateLastSegmentLength();
                    newPoint.Z                      = getDistance * Math.Tan(angle_in_radian) + lastpoint.Z;
                    BuildCurve(newPoint);
                    if (_curve == null) break;
                    factor                          = CalculateLastSegmentAngle(lastpoint, newPoint) - angle_in_radian;
                }
                return newPoint;
            }
            // With two roots, ts[0] (the + root) is used when the ray height gap h and the slope
            // share a sign, otherwise ts[1]. For example, h = 5 with slope 8 takes ts[0], and h =
            // 5 with slope −8 takes ts[1].
            var t                                   = ts.Length > 1 ? h > 0 && SlopeValue.CurrentValue > 0 || h < 0 && SlopeValue.CurrentValue < 0 ? ts[0] : ts[1] : ts[0];
            if(double.IsNaN(t)) return _points.Last();
            newPoint                                = (1 - t) * p_xy + t * p_orient;
            BuildCurve(newPoint);
            if (_curve == null) return _points.Last();
            factor                                  = CalculateLastSegmentAngle(lastpoint, newPoint) - angle_in_radian;
            // Nudges t by 0.15% a pass until the span angle is within 0.01 radians, for at most 50
            // passes. A span that is too steep on a rising slope, or too shallow on a falling one,
            // multiplies t by 0.9985; otherwise t is multiplied by 1.0015.
            while (Math.Abs(factor) > 0.01)
            {
                passes++;
                if (passes > 50)
                {
                    break;
                }

                if (factor > 0 && SlopeValue.CurrentValue > 0 || factor < 0 && SlopeValue.CurrentValue < 0)
                {
                    t                              = t * 0.9985;
                }
                else
                {
                    t                              = t * 1.0015;
                }
                newPoint                           = (1 - t) * p_xy + t * p_orient;
                BuildCurve(newPoint);
                if (_curve == null) break;
                factor                              = CalculateLastSegmentAngle(lastpoint, newPoint) - angle_in_radian;
            }
            return newPoint;
        }
        return _points.Last();
    }

    /// <summary>
    /// Flat run of the last span: splits the preview curve at its Greville parameters, projects the
    /// final piece onto world XY and measures it. The split pieces are new curves, so _curve itself
    /// is not flattened.
    /// </summary>
    private double CalculateLastSegmentLength()
    {
        var pln                                     = Transform.PlanarProjection(Plane.WorldXY);
        var crv                                     = _curve.Split(_curve.GrevilleParameters()).Last();
        crv.Transform(pln);
        return crv.GetLength();
    }

    /// <summary>
    /// Angle of the last span: its rise between the two points over that flat run. A zero run with
    /// nonzero rise makes the quotient infinite and the angle ±π/2.
    /// </summary>
    private double CalculateLastSegmentAngle(Point3d lastpt, Point3d currentPoint)
    {
        var length                                  = CalculateLastSegmentLength();
        return Math.Atan((currentPoint.Z- lastpt.Z) / length);
    }
    /// <summary>
    /// Returns the real roots of a·t² + b·t + c: none when the discriminant is negative, one when
    /// it is zero, else the + root then the − root. For example, a = 1, b = −3, c = 2 gives d = 1
    /// and roots {2, 1}.
    /// </summary>
    public  double[] SolveQuadraticEquation(double a, double b, double c)
    {
        double d = b * b - 4 * a * c;

        if (d < 0)
        {
            return System.Array.Empty<double>();
        }

        if (d == 0)
        {
            var t = -b / (2 * a);
            return new[] { t };
        }

        double t1 = (-b + Math.Sqrt(d)) / (2 * a);
        double t2 = (-b - Math.Sqrt(d)) / (2 * a);

        return new[] { t1, t2 };
    }

    private void BuildCurve(Point3d lastpt)
    {
        // Degree is the option value unless the point total, committed points plus the cursor, is
        // no more than it; then the degree is one less than that total. With Degree 3, two
        // committed points plus the cursor give 2, and three plus the cursor give 3.
        var degree                                  = _points.Count+1 > Degree.CurrentValue ? Degree.CurrentValue : _points.Count;
        List<Point3d> grevillepoints                = new List<Point3d>(_points) {lastpt};
        // Two points make a straight line, and the labels are rebuilt from it. One point leaves
        // _curve as it was, and three or more give a Greville-point NURBS.
        if (grevillepoints.Count==2)
        {
            _curve                                  = new Line(grevillepoints[0], grevillepoints[1]).ToNurbsCurve();
            if (_curve != null)
            {
                CreateSlopeLabels();
                CreateElevationLabels();
            }
        }
        _curve                                      = grevillepoints.Count >= 3 ? Sketching.CreateNurbsFromGrevillePoints(grevillepoints, degree) : _curve;
    }

    /// <summary>
    /// Re-levels the committed points along the preview curve, then solves the cursor point again
    /// and rebuilds. Spans are walked in order, each free point taking the running height plus its
    /// span's slope rise, so an early change lifts all later free points. A snapped point keeps its
    /// height and becomes the new running height. The final span runs to the cursor and is left out
    /// of the loop.
    /// </summary>
    private void RebuildCurve()
    {
        if (_curve is null || _points.Count()<2) return;
        double[] _params                      = _curve.GrevilleParameters();
        var grevPoints                        = _points.ToList();
        var segments                          = _curve.Split(_params);
        var z                                 = grevPoints[0].Z;
        for (int i = 0; i < segments.Length-1; i++)
        {
            if (!_oSnap[i + 1])
            {
                z                                   = grevPoints[i + 1].Z;
                continue;
            }
            var pln                             = Transform.PlanarProjection(Plane.WorldXY);
            segments[i].Transform(pln);
            // GetSlopeRatio reads the Slope option as a ratio, for example 0.0833 rise per unit
            // run, so a 12 unit flat run rises by 1 unit.
            var rel_height                      = segments[i].GetLength() * GetSlopeRatio();
            var new_pt                          = grevPoints[i + 1];
            new_pt.Z                            = rel_height + z;
            grevPoints[i + 1]                   = new_pt;
            z                                   = new_pt.Z;
        }
        _points                               = new List<Point3d>(grevPoints);
        // _points must already hold the new heights, since the cursor point is solved from the
        // last one.
        _lastpoint                            = CalculatePtOnSlope(_points.Last(), Math.Atan(GetSlopeRatio()));
        grevPoints.Add(_lastpoint);
        BuildCurve(_lastpoint);
        //Calculate offset
        _offset                                     = _points.Count <= 2 ? 0 : Offset.CurrentValue;
        if (_offset > 0 && ClipperHelpers.InflatePolyline(Geometry.ToPolyline(_curve), _offset, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Butt,out var offsetPoints))
        {
            var polyline                            = Geometry.GetPolylineFromBoundaryPointsArray(new[] {offsetPoints})[0];
            _boundaryMesh                           = Mesh.CreateFromClosedPolyline(polyline);
        }
    }

    /// <summary>
    /// Stores the draw event so label creation outside drawing can measure text, then paints the
    /// curve, labels, offset preview and Greville points. Labels are recomputed from the current
    /// curve on every frame.
    /// </summary>
    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
        base.OnDynamicDraw(e);
        TextBox.LastDrawnEventArgs                           = e;
        if (_curve == null) return;
        e.Display.DrawCurve(_curve, Runtime.Presets.Colors.DefaultLabelColor, 3);

        //Slope labels
        double[] _params                      = _curve.GrevilleParameters();
        var segments                          = _curve.Split(_params);
        DrawSlopeLabel(segments, e);
        //Elevation labels at GPs
        var grevillepoints                    = _curve.GrevillePoints(false);
        DrawElevationLabel(grevillepoints, _params, e);

        //Offset visuals
        if (_offset > 0)
        {
            e.Display.DrawPolyline(_boundary_pl, Runtime.Presets.Colors.CurveHoverAdjacentColor, 1);

            if (_boundaryMesh != null)
            {
                var mat                               = new DisplayMaterial(Runtime.Presets.Colors.OrangeColorHighlight) {Shine = 0.2, Diffuse = Runtime.Presets.Colors.OrangeColorHighlight, Emission = Runtime.Presets.Colors.OrangeColorHighlight, IsTwoSided = false};
                e.Display.DrawMeshShaded(_boundaryMesh, mat);
            }
        }
        //Draw grevilles
        e.Display.DrawPoints(grevillepoints, PointStyle.RoundActivePoint, 5, Runtime.Presets.Colors.CurveHoverAdjacentColor);
    }

    /// <summary>
    /// Text height is the font size converted into document units. Nothing is drawn when that
    /// height is 0 or below, or when no labels exist yet. Stored labels get new text and a new
    /// anchor from the curve. The last point, which follows the cursor, gets a fresh label each
    /// frame that is drawn but never stored in _elevationLabels.
    /// </summary>
    private void DrawElevationLabel(Rhino.Collections.Point3dList grevillepoints,double[] grevilleparams, GetPointDrawEventArgs e)
    {
        Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue,Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double viewportTextHeight);
        for (int i = 0; i < grevillepoints.Count(); i++)
        {
            if (_elevationLabels != null)
            {
                var tempLabels                      = new List<TextBox>(_elevationLabels);
                if (i == grevillepoints.Count()-1 && i != 0 )
                {
                    var textBounds                  = TextBox.GetTextBoxElevationBounds(_curve,viewportTextHeight, grevilleparams[i], e, out var text, out var refPoint);
                    var tbox                        = new TextBox(refPoint,textBounds, TextBoxTypes.Elevation_EP, text,viewportTextHeight, Runtime.Presets.Colors.DefaultLabelColor);
                    tempLabels.Add(tbox);
                }
                else if (i < tempLabels.Count)
                {
                    tempLabels[i].TextBound         = TextBox.GetTextBoxElevationBounds(_curve,viewportTextHeight, grevilleparams[i], e, out var text, out var refPoint);
                    tempLabels[i].Text              = text;
                    tempLabels[i].ReferencedPoint   = refPoint;
                }

                if (i < tempLabels.Count && viewportTextHeight>0)
                    tempLabels[i].OnDraw(e);
            }
        }
    }

    /// <summary>
    /// Same scheme as DrawElevationLabel, but per span. Stored labels are measured again at their
    /// own text height, and the last span, the one to the cursor, gets a label that is made and
    /// drawn for this frame only.
    /// </summary>
    private void DrawSlopeLabel(Curve[] segments, GetPointDrawEventArgs e)
    {

        Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue,Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double viewportTextHeight);
        for (int i = 0; i < segments.Length; i++)
        {
            if (slopeLabels != null)
            {
                var tempLabels                            = new List<TextBox>(slopeLabels);
                if (i == segments.Length-1 && i != 0 )
                {
                    var textBounds             = TextBox.GetTextBoxSlopeBounds(viewportTextHeight, segments[i], e, out var text, out var refPoint);
                    var tbox            = new TextBox(refPoint,textBounds, TextBoxTypes.Slope, text, viewportTextHeight, Runtime.Presets.Colors.DefaultLabelColor);
                    tempLabels.Add(tbox);
                }
                else if (i < tempLabels.Count)
                {
                    tempLabels[i].TextBound     = TextBox.GetTextBoxSlopeBounds(tempLabels[i].TextHeight, segments[i], e, out var text, out var refPoint);
                    tempLabels[i].Text          = text;
                    tempLabels[i].ReferencedPoint    = refPoint;
                }

                if (i < tempLabels.Count && viewportTextHeight>0)
                    tempLabels[i].OnDraw(e);
            }
        }
    }
    /// <summary>
    /// Builds one slope label per span of the current curve at the unconverted font size, measured
    /// against the last draw event. Runs after each committed point and whenever a two-point line
    /// is built.
    /// </summary>
    private void CreateSlopeLabels()
    {

        //Slope labels
        double[] _params                              = _curve.GrevilleParameters();
        var segments                                  = _curve.Split(_params);
        slopeLabels                                   = new TextBox[segments.Count()];
        for (int i = 0; i < segments.Count(); i++)
        {
            var textBounds                            = TextBox.GetTextBoxSlopeBounds(Runtime.ShapeData.FontSize.CurrentValue,segments[i], TextBox.LastDrawnEventArgs, out var text, out var refPoint);
            var tbox                                  = new TextBox(refPoint,textBounds, TextBoxTypes.Slope, text, Runtime.ShapeData.FontSize.CurrentValue, Runtime.Presets.Colors.DefaultLabelColor);
            slopeLabels[i]                            = tbox;
        }
    }
    /// <summary>
    /// Builds one elevation label per Greville parameter of the current curve, in the same way as
    /// CreateSlopeLabels.
    /// </summary>
    private void CreateElevationLabels()
    {
        //Elevation labels at GPs
        double[] _params                              = _curve.GrevilleParameters();
        _elevationLabels                              = new TextBox[_params.Count()];
        for (int i = 0; i < _params.Count(); i++)
        {
            var textBounds                            = TextBox.GetTextBoxElevationBounds(_curve, Runtime.ShapeData.FontSize.CurrentValue, _params[i], TextBox.LastDrawnEventArgs, out var text, out var refPoint);
            var tbox                                  = new TextBox(refPoint,textBounds, TextBoxTypes.Elevation_EP, text, Runtime.ShapeData.FontSize.CurrentValue, Runtime.Presets.Colors.DefaultLabelColor);
            _elevationLabels[i]                       = tbox;
        }
    }
    /// <summary>
    /// Runs the pick loop until the curve is committed or the pick ends. On success it returns
    /// Line2d with the committed curve, its offset and its boundary; otherwise it returns Cancel
    /// with a null curve. Finish runs on every exit.
    /// </summary>
    public  GetResult Initiate(out NurbsCurve ncurve, out double offset, out Polyline boundary)
    {
        offset                                      = 0;
        boundary                                    = null;
        while (true)
        {
            var result                              = Get(true);
            // Undo drops the last point together with its elevation label and snap flag. Undoing
            // with no points left, or undoing the only point, ends the pick as cancelled.
            if (result == GetResult.Undo)
            {
                if (_points.Count == 0)
                {
                    break;
                }
                _points.Remove(_points.Last());
                if (_elevationLabels != null)
                {
                    var labels                                    = _elevationLabels.ToList();
                    labels.Remove(labels.Last());
                    _elevationLabels                        = labels.ToArray();
                }
                _oSnap.RemoveAt(_oSnap.Count-1);
                if (_points.Count == 0)
                {
                    break;
                }
                // Keeps one slope label per remaining span; for example, three points keep two.
                System.Array.Resize(ref slopeLabels, _points.Count-1);
            }
            else if (result == GetResult.Nothing)
            {
                // Enter with fewer than two points cancels rather than committing.
                if (_curve == null || _points.Count <= 1) 
                    break;
                if (CreateCloseCurve)
                {
                    _points.Add(_points[0]);
                    _oSnap.Add(false);
                }
                var curve                               = CommitAndCreateCurve();
                ncurve                                  = curve.ToNurbsCurve();
                Finish();
                offset                                  = _offset;
                boundary                                = _boundary_pl;
                return GetResult.Line2d;
            }
            else if(result == GetResult.Cancel)
            {
                break;
            }
            else if (result == GetResult.Point)
            {
                // Stores true when no object snap fired, marking the point as free for
                // re-levelling.
                _oSnap.Add(OsnapEventType == Rhino.ApplicationSettings.OsnapModes.None);
                _points.Add(_lastpoint);
                // The first point becomes a snap target, so clicking it again lands exactly on it
                // and commits the curve.
                if (_points.Count==1)
                {
                    AddSnapPoint(_lastpoint);
                }else if (_lastpoint == _points[0] || _points.Count >= MaximumPoints)
                {
                    var curve                           = CommitAndCreateCurve();
                    ncurve                              = curve.ToNurbsCurve();
                    Finish();
                    offset                              = _offset;
                    boundary                            = _boundary_pl;
                    return GetResult.Line2d;
                }
                // Labels are rebuilt so their count follows the new point.
                if (_curve != null)
                {
                    CreateSlopeLabels();
                    CreateElevationLabels();
                }
            }
        }
        ncurve                                      = null;
        Finish();
        return GetResult.Cancel;
    }

    /// <summary>
    /// Builds the final curve from the committed points, re-levels every span, then rebuilds once
    /// more with the new heights. Degree is capped at one less than the point count: three points
    /// at degree 3 give 2, five points at degree 3 stay at 3, and two points give 1. Needs _oSnap
    /// to hold one flag per point.
    /// </summary>
    private Curve CommitAndCreateCurve()
    {
        var degree                                          = Math.Min(_points.Count - 1, _points.Count == 2 ? 1 : _points.Count == 3 && Degree.CurrentValue == 3 ? 2 : Degree.CurrentValue);
        _curve                                              = Sketching.CreateNurbsFromGrevillePoints(_points, degree);
        double[] _params                                    = _curve.GrevilleParameters();
        var grevPoints                                      = _points.ToList();
        var segments                                        = _curve.Split(_params);
        var z                                               = grevPoints[0].Z;
        // Unlike RebuildCurve, every span is levelled here including the last, since no cursor
        // span remains; snapped points keep their height and become the new base z.
        for (int i = 0; i < segments.Length; i++)
        {
            if (_oSnap[i+1])
            {
                var pln                                     = Transform.PlanarProjection(Plane.WorldXY);
                segments[i].Transform(pln);
                var rel_height                              = segments[i].GetLength()*GetSlopeRatio();
                var new_pt                                  = grevPoints[i+1];
                new_pt.Z                                    = rel_height + z;
                grevPoints[i+1]                             = new_pt;
                z                                           = new_pt.Z;
            }
            else
            {
                z                                           = grevPoints[i+1].Z;
            }
        }
        _points                                             = new List<Point3d>(grevPoints);
        return Sketching.CreateNurbsFromGrevillePoints(_points, degree);
    }
    /// <summary>
    /// Resets the shared label and cursor flags and removes each handler this object hooked, so
    /// later slope or font changes no longer reach it.
    /// </summary>
    private void Finish()
    {
        Sketching.Override_2d_Label                         = false;
        Runtime.CursorShown = true;
        Runtime.ShapeData.FontSize.PropertyChanged        -= LabelHeight_ValueChanged;
        Runtime.ShapeData.DefaultSlope.PropertyChanged    -= DefaultSlope_ValueChanged;
        DisplayPipeline.CalculateBoundingBox      -= OnCalculateBoundingBox;
    }
}
