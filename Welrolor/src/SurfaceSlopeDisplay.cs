using Eto.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
  /// <summary>
  /// An editable label of the slope layer: its text box, what it shows and the arrow or ridge
  /// it belongs to.
  /// </summary>
  internal sealed class SlopeLabel
  {
    public TextBox Box;
    public SlopeLabelKind Kind;
    public Guid OwnerId; // the arrow, or the ridge, this label belongs to
  }

  internal sealed class SlopeHighlight
  {
    public Guid HoveredId;
    public SlopeLabel HoveredLabel;
  }

  /// <summary>
  /// Draws a <see cref="SurfaceSlope"/> into the viewport, rebuilding its editable labels only
  /// when the model actually changes and never while one of them is being typed into.
  /// </summary>
  internal sealed class SurfaceSlopeDisplay
  {
    public List<SlopeLabel> Labels { get; private set; } = new List<SlopeLabel>();

    /// <summary>
    /// NaN forces a rebuild on the next draw; Invalidate resets it to NaN for the same reason.
    /// </summary>
    private double _signature = double.NaN;
    private double _fontSize = double.NaN;
    /// <summary>
    /// −1 matches no real decimal count, so the first draw always rebuilds.
    /// </summary>
    private int _decimals = -1;
    private bool _primary;

    public bool AnyLabelInEdit => Labels.Any(l => l.Box != null && l.Box.InEdit);

    public void Invalidate() { _signature = double.NaN; }

    /// <summary>
    /// The arrows and ridges are drawn this far above their computed height: 2 cm, in document units.
    /// </summary>
    public static double Lift => SurfaceSlopeTools.ToDocument(2.0 * 0.01);

    // ---- geometry builders (no Grasshopper state touched) -------------------

    public static Line ArrowLine(SlopeField field, SlopeArrow arrow, double lift)
    {
      double thf = field.HeightAt(arrow.Tail.X, arrow.Tail.Y);
      double hhf = field.HeightAt(arrow.Head.X, arrow.Head.Y);

      var from = new Point3d(arrow.Tail.X, arrow.Tail.Y, thf + lift);
      var to = new Point3d(arrow.Head.X, arrow.Head.Y, hhf + lift);
      return new Line(from, to);
    }

    public static Polyline RidgePolyline(SlopeRidge ridge, double lift)
    {
      // A ridge is drawn level at its own elevation, not at the field height.
      var pts = new Polyline(ridge.Points.Select(p => new Point3d(p.X, p.Y, ridge.Elevation + lift)));

      if (ridge.Closed && pts.Count > 0)
      {
        // Repeats the first point so the closed ridge draws its closing edge.
        pts.Add(pts[0]);
      }

      return pts;
    }

    /// <summary>Where a ridge's elevation reads from: the middle of its length, at its own elevation.</summary>
    public static Point3d RidgeLabelPoint(SlopeRidge ridge)
    {
      var line = RidgePolyline(ridge, 0.0);
      // Falls back to the first vertex when the ridge has no length.
      var mid = line[0];
      double half = line.Length * 0.5;
      double walked = 0.0;

      for (int i = 0; i + 1 < line.Count; i++)
      {
        double d = line[i].DistanceTo(line[i + 1]);
        // Zero-length segments are skipped so the division below stays defined.
        if (walked + d >= half && d > 0.0)
        {
          mid = line[i] + (line[i + 1] - line[i]) * ((half - walked) / d);
          break;
        }
        walked += d;
      }

      return new Point3d(mid.X, mid.Y, ridge.Elevation);
    }

    // ---- labels -------------------------------------------------------------

    public static string FormatSlope(double slope)
    {
      // The slope as a percentage, with at least one decimal place.
      return UI.Units.GetStringWithUnitSymbol(
        slope * 100.0,
        UI.Unit.Percent,
        Math.Max(1, (int)Runtime.ShapeData.DecimalPlaces.CurrentValue));
    }

    /// <summary>
    /// The label height, in document units. When it is not positive and labels are forced on,
    /// 0.5 m is used instead. The caller draws nothing at 0.
    /// </summary>
    public static double LabelFontSize(bool forceVisible)
    {
      double fontDoc;
      UI.Units.ConvertUnit(
        Runtime.ShapeData.FontSize.CurrentValue, Runtime.ShapeData.FontSize.Unit,
        Runtime.DocumentUnit.Unit, out fontDoc);

      if (!(fontDoc > 0.0) && forceVisible)
        fontDoc = SurfaceSlopeTools.ToDocument(0.5);

      return fontDoc;
    }

    public void Draw(DrawEventArgs e, SurfaceSlope slope, System.Drawing.Color color, bool showLabels,
                     SlopeHighlight highlight, bool forceLabels = false, bool primary = true)
    {
      if (slope == null || !slope.IsActive) return;

      var field = slope.BuildField();
      // A field that could not be built draws nothing, including labels.
      if (!field.IsValid) return;

      double lift = Lift;
      var t = Runtime.Presets.Colors;
      var lite = t.CurveSegmentHighlightLighter;
      var hot = t.CurveSegmentHighlight;

      // On the primary part a ridge is a thin line; on every other part it is drawn thicker,
      // with its vertices, and highlighted when hovered.
      foreach (var ridge in slope.Ridges)
      {
        if (!ridge.IsValid) continue;

        bool hovered = highlight != null && highlight.HoveredId == ridge.Id;
        var pts = RidgePolyline(ridge, lift);
        if (primary)
        {
          e.Display.DrawPolyline(pts, lite, 1);
          continue;
        }

        e.Display.DrawPolyline(pts, hovered ? hot : lite, hovered ? 6 : 4);

        // Vertices are editable, so they are shown as points.
        e.Display.DrawPoints(pts, PointStyle.ActivePoint, 4, hovered ? hot : lite);
      }

      foreach (var arrow in slope.Arrows)
      {
        bool hovered = highlight != null && highlight.HoveredId == arrow.Id;

        var line = ArrowLine(field, arrow, lift);
        // Arrows whose ends collapse to one point are skipped rather than drawn as a degenerate
        // arrow.
        if (!line.IsValid || line.Length <= 0.0) continue;

        var c = hovered ? hot : color;
        e.Display.DrawLine(line, c, hovered ? 4 : 2);
        e.Display.DrawArrow(line, c);
        e.Display.DrawPoint(line.From, PointStyle.ActivePoint, 5, c);
      }

      // Labels may be forced visible even where the font size alone would hide them.
      double fontSize = LabelFontSize(forceLabels);
      if (!showLabels || !(fontSize > 0.0)) return;

      Rebuild(e, slope, field, fontSize, color, primary);

      foreach (var l in Labels)
      {
        if (l.Box == null) continue;

        l.Box.OnDraw(e);

        // The hover frame is skipped while the box is being edited, or when it has no bounds.
        if (!ReferenceEquals(highlight?.HoveredLabel, l) || l.Box.InEdit || l.Box.ScaledTextBound == null) continue;
        var marker = l.Box.ScaledTextBound.ToPolyline();
        // Corners 0 and 2 of the bound are opposite, so their midpoint is the centre the frame is
        // scaled about.
        var markerCenter = marker[0] + (marker[2] - marker[0]) / 2;
        marker.Transform(Transform.Scale(markerCenter, 1.25));
        e.Display.DrawPolyline(marker, hot, 2);
      }
    }

    private void Rebuild(DrawEventArgs e, SurfaceSlope slope, SlopeField field, double fontSize, System.Drawing.Color color, bool primary)
    {
      // Rebuilding replaces every box, so it waits until no label is being typed into; otherwise
      // the edit would be lost.
      if (AnyLabelInEdit) return;

      double signature = slope.Signature();
      int decimals = (int)Runtime.ShapeData.DecimalPlaces.CurrentValue;
      // Labels depend on the model, font size, decimal places and the primary flag, so a change in
      // any of them forces a rebuild.
      if (signature.Equals(_signature) && fontSize.Equals(_fontSize) && decimals == _decimals && primary == _primary) return;

      // Release the old boxes' graphics before the list is replaced.
      foreach (var old in Labels)
        old.Box?.ReleaseGraphics();

      var next = new List<SlopeLabel>();

      foreach (var arrow in slope.Arrows)
      {
        // Labels use the unlifted line, so elevation labels read the field's own height.
        var line = ArrowLine(field, arrow, 0.0);
        if (!line.IsValid || line.Length <= 0.0) continue;

        // The slope box follows the arrow line.
        var box = TextBox.CreateSlopeTextBox(fontSize, new LineCurve(line), color, e);
        // The decimal count comes from the shared shape settings and is at least one decimal
        // place.
        box.Text = FormatSlope(arrow.Slope);
        next.Add(new SlopeLabel { Box = box, Kind = SlopeLabelKind.ArrowSlope, OwnerId = arrow.Id });

        // The arrow's own ends, in elevation.
        next.Add(new SlopeLabel { Box = ElevationBox(line.From, fontSize, color, e), Kind = SlopeLabelKind.ArrowStart, OwnerId = arrow.Id });
        next.Add(new SlopeLabel { Box = ElevationBox(line.To, fontSize, color, e), Kind = SlopeLabelKind.ArrowEnd, OwnerId = arrow.Id });
      }

      // Ridge elevations are labelled only on parts other than the primary one.
      foreach (var ridge in slope.Ridges)
      {
        // On the primary part no ridge elevation labels are built, matching the thin, unlabelled
        // ridge drawing there.
        if (primary || !ridge.IsValid) continue;

        next.Add(new SlopeLabel
        {
          Box = ElevationBox(RidgeLabelPoint(ridge), fontSize, color, e),
          Kind = SlopeLabelKind.RidgeElevation,
          OwnerId = ridge.Id
        });
      }

      Labels = next;
      _signature = signature;
      _fontSize = fontSize;
      _decimals = decimals;
      _primary = primary;
    }

    /// <summary>
    /// An elevation box at a point, in the same unit and precision as the surface's own elevation boxes.
    /// </summary>
    private static TextBox ElevationBox(Rhino.Geometry.Point3d point, double fontSize, System.Drawing.Color color, DrawEventArgs e)
    {
      string text;
      // The text is produced together with the bounds, so the text and its box always agree.
      var bounds = TextBox.GetTextBoxElevationBounds(point, fontSize, e, out text);
      return new TextBox(point, bounds, TextBoxTypes.Elevation_EP, text, fontSize, color);
    }

    /// <summary>The slope label the frustum line passes through, or null.</summary>
    public SlopeLabel HitLabel(Line frustumLine)
    {
      foreach (var l in Labels)
      {
        if (l.Box != null && l.Box.TestIfLineInTextBox(frustumLine))
          return l;
      }

      return null;
    }
  }
}
