/*
 * Draws editable numeric labels (slope percentages and elevation values) beside feature curves in
 * Rhino viewports, and turns typed input into changes to the parent curve. Static factory and
 * update methods compute each label's bounding rectangle from measured text. OnDraw turns that
 * rectangle into a text plane and caches the Text3d and outline geometry in one of four
 * orientation slots. Every drawn label registers in a static hover list that a single mouse
 * callback hit-tests. Focus sends keystrokes to one off-screen Eto text box shared by all
 * instances. Enter, Tab, Escape or loss of focus then commits or cancels, and a commit recomputes
 * slopes or elevations on the parent feature.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using UI;
using DrawingRectangle = System.Drawing.Rectangle;
using WinFormsControl = System.Windows.Forms.Control;
using Point = System.Drawing.Point;

namespace Welrolor
{
    public class TextBox
    {
        /// <summary>
        /// Stored by every static factory method so that InsertSlopeTextBox, which receives no draw
        /// arguments, can still measure text with the most recent display pipeline.
        /// </summary>
        public static DrawEventArgs LastDrawnEventArgs;

        /// <summary>
        /// Backing field for TextHeight, in document units; GetTightRectangle scales the measured
        /// text rectangle from it.
        /// </summary>
        private double _textHeight;
        /// <summary>
        /// Text captured when Focus runs; Escape, loss of focus, an unchanged Enter and a
        /// locked-slope commit all restore Text from this value.
        /// </summary>
        private string _originalTextBeforeFocus;
        /// <summary>
        /// Static, so a single off-screen popup hosts the editor for every TextBox instance;
        /// EnsureInvisiblePopup recreates it after it has been closed or disposed.
        /// </summary>
        private static Popup _invisiblePopup;
        /// <summary>
        /// Created once by EnableHoverTracking and shared by all instances.
        /// </summary>
        private static TextBox.HoverWatcher _hoverWatcher;
        /// <summary>
        /// Only stopped in Cleanup; nothing shown here starts it.
        /// </summary>
        private System.Timers.Timer _timer;

        /* ---------- per-frame drawing cache ---------- */

        /// <summary>Four parity slots: (reversedXAxis?1:0) | (mirrored?2:0).</summary>
        private readonly DrawSlot[] _slots = new DrawSlot[4];
        /// <summary>
        /// Reused buffer for the bound's corner points, transformed in place each frame so that no
        /// array is allocated when the slot cache hits.
        /// </summary>
        private Point3d[] _scratch = new Point3d[5];
        /// <summary>
        /// Stays false until the first OnDraw, so TestIfLineInTextBox reports no hit for a label
        /// that has never been drawn.
        /// </summary>
        private bool _drawingStarted = false;

        /// <summary>
        /// The Points array of the slot used by the last draw; hit testing and ScaledTextBound both
        /// read it, so it reflects the mirroring and offsets applied while drawing.
        /// </summary>
        private Point3d[] _hitPoints;
        /// <summary>
        /// Both fields cache ScaledTextBound; the source array reference tells whether the cached
        /// polyline is stale.
        /// </summary>
        private PolylineCurve _scaledBoundCache;
        private Point3d[] _scaledBoundSource;

        /* ---------- hover-state tracking ---------- */

        private static readonly List<TextBox> _hoverCandidates = new List<TextBox>();
        /// <summary>
        /// Guards _hoverCandidates and each instance's _registered flag, which draw code and the
        /// mouse callback both touch.
        /// </summary>
        private static readonly object _hoverLock = new object();

        /// <summary>
        /// Environment.TickCount of this instance's last draw; UpdateHoverStates compares it with
        /// _lastAnyDrawnTick to drop labels that are no longer being drawn.
        /// </summary>
        private int _lastDrawnTick = 0;
        private bool _registered = false;
        /// <summary>
        /// Tick of the most recent draw of any TextBox; staleness is measured against it rather
        /// than the current time, so a scene that has not been redrawn keeps its candidates.
        /// </summary>
        private static int _lastAnyDrawnTick = 0;

        /// <summary>
        /// For example, if the newest label was drawn at tick 10000 and another at tick 9100, the
        /// gap is 900, which is above 750, so the older one is dropped on the next mouse move.
        /// </summary>
        private const int HoverStaleMilliseconds = 750;

        /// <summary>Thickness of the hover rectangle, in pixels.</summary>
        public const int HoverBorderThickness = 2;

        /// <summary>
        /// Read on every call from the shared preset colors, so a change in that preset shows on
        /// the next draw.
        /// </summary>
        public static Color HoverBorderColor { get => Runtime.Presets.Colors.CurveSegmentHighlight; }

        public Point3d ReferencedPoint { get; set; }
        public bool InEdit { get; private set; }
        public bool IsNegative { get; private set; }

        public string Text { get; set; }
        public Plane TextPlane { get; private set; }
        public Color Color { get; set; }
        public PolylineCurve TextBound { get; set; }

        /* Polyline through the last drawn bound points; rebuilt only when those points change. */
        public PolylineCurve ScaledTextBound
        {
            // Returns null until the first draw has stored hit points.
            get
            {
                Point3d[] source = _hitPoints;
                if (source == null)
                {
                    return null;
                }

                // The comparison is by reference: RebuildSlot always allocates a new Points array,
                // and switching between slots also changes the array, so a new reference means new
                // geometry, while an unchanged slot reuses the cached polyline.
                if (_scaledBoundCache == null || source != _scaledBoundSource)
                {
                    _scaledBoundCache = new PolylineCurve(source);
                    _scaledBoundSource = source;
                }

                return _scaledBoundCache;
            }
        }

        public bool HasFocus { get; private set; }

        /// <summary>True while the mouse is over this textbox.</summary>
        public bool IsHovered { get; private set; }

        /// <summary>Whether the textbox is drawn and hit-tested at all.</summary>
        public bool Enabled { get; set; } = true;

        public TextBoxTypes TextBoxType { get; set; }
        /// <summary>
        /// Called in every PrepareSlot with the unmodified plane; any non-identity result is
        /// applied to the plane and the bound points and selects the mirrored slots.
        /// </summary>
        public Func<Plane, Point3d, DrawEventArgs, Transform> TransformTextPlaneDuringDrawing { get; set; }
        public CustomCurve ParentCustomCurve { get; set; }
        public FeatureBase ParentFeatureBase { get; set; }
        /// <summary>
        /// When set, CommitBasedOnType passes the edited Text to this delegate and skips all
        /// parent-feature slope and elevation logic.
        /// </summary>
        public Action<string> CustomCommit { get; set; }
        /// <summary>
        /// Invoked at the end of every Cleanup, on both commit and cancel.
        /// </summary>
        public Action CustomEditEnded { get; set; }
        public double TextHeight
        {
            get =>
                _textHeight;
            set =>
                _textHeight = value;

        }

        /// <summary>
        /// Static editor control shared by every instance; EnsureInvisiblePopup replaces it when it
        /// has been disposed.
        /// </summary>
        private static Eto.Forms.TextBox _textBox = new Eto.Forms.TextBox();

        /// <summary>
        /// Labels built for a FeatureBase leave TransformTextPlaneDuringDrawing null, so they never
        /// mirror; the other two constructors install SetTextPlaneTransform.
        /// </summary>
        public TextBox(FeatureBase parentFeatureBase, Point3d basepoint, PolylineCurve bound, TextBoxTypes symbol, string text, double textheight, Color color)
        {
            ParentFeatureBase = parentFeatureBase;
            ReferencedPoint = basepoint;
            TextBoxType = symbol;
            TextBound = bound;
            TextHeight = textheight;
            Text = text;
            Color = color;
        }

        /// <summary>
        /// Used for labels on a bare CustomCurve; ParentFeatureBase stays null, so Tab navigation
        /// does nothing for such a label.
        /// </summary>
        public TextBox(CustomCurve customCurve, Point3d basepoint, PolylineCurve bound, TextBoxTypes symbol, string text, double textheight, Color color)
        {
            ParentCustomCurve = customCurve;
            ReferencedPoint = basepoint;
            TextBoxType = symbol;
            TextBound = bound;
            TextHeight = textheight;
            Text = text;
            Color = color;
            TransformTextPlaneDuringDrawing = SetTextPlaneTransform;
        }

        /// <summary>
        /// Parentless label. Committing it requires CustomCommit, because the commit path otherwise
        /// goes through ParentFeatureBase.
        /// </summary>
        public TextBox(Point3d basepoint, PolylineCurve bound, TextBoxTypes symbol, string text, double textheight, Color color)
        {
            ReferencedPoint = basepoint;
            TextBoxType = symbol;
            TextBound = bound;
            TextHeight = textheight;
            Text = text;
            Color = color;
            TransformTextPlaneDuringDrawing = SetTextPlaneTransform;
        }

        /// <summary>
        /// Cached draw state for one orientation: the inputs it was built from (plane, points,
        /// text, height, reference) and the Text3d, hatch and polylines derived from them.
        /// </summary>
        private sealed class DrawSlot
        {
            public bool Valid;
            public Plane Plane;
            public Point3d[] Points;            // bound points as drawn
            public string Text;
            public double Height;
            public Point3d Reference;

            public Text3d Label;
            public Text3d Symbol;               // elevation kinds only
            public Polyline SlopeGlyph;         // slope symbol stroke
            public Polyline HighlightOutline;   // the bound scaled x1.1
            public Hatch FocusHatch;            // built only on first focused draw
            public bool FocusHatchBuilt;

            /// <summary>
            /// Exact equality on every input, with no tolerance, so any change in camera-dependent
            /// plane, text or bound forces a rebuild; the point array is compared element by
            /// element up to count.
            /// </summary>
            public bool Matches(Plane plane, Point3d[] points, int count, string text, double height, Point3d reference)
            {
                if (!Valid)
                {
                    return false;
                }

                if (Plane != plane || Height != height || Reference != reference)
                {
                    return false;
                }

                if (!string.Equals(Text, text, StringComparison.Ordinal))
                {
                    return false;
                }

                if (Points == null || Points.Length != count)
                {
                    return false;
                }

                for (int i = 0; i < count; i++)
                {
                    if (Points[i] != points[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Disposes the Text3d and Hatch objects, which hold native resources; the polylines
            /// are plain managed values and are just dropped. Clearing FocusHatchBuilt lets a
            /// rebuilt slot try the hatch again.
            /// </summary>
            public void Release()
            {
                Label?.Dispose();
                Label = null;
                Symbol?.Dispose();
                Symbol = null;
                FocusHatch?.Dispose();
                FocusHatch = null;
                FocusHatchBuilt = false;
                SlopeGlyph = null;
                HighlightOutline = null;
                Valid = false;
            }
        }

        /// <summary>
        /// Per-frame entry point. A disabled label or one without a bound draws nothing and is not
        /// registered for hover.
        /// </summary>
        public void OnDraw(DrawEventArgs e)
        {
            if (!Enabled || TextBound == null)
            {
                return;
            }

            // Set before PrepareSlot, so a bound with fewer than four points still counts as
            // started; hit testing then rejects it through the point-count check.
            _drawingStarted = true;

            DrawSlot slot = PrepareSlot(e);
            if (slot == null)
            {
                return;
            }

            // TextPlane and _hitPoints are published before hover registration, so the next mouse
            // move tests against this frame's geometry.
            TextPlane = slot.Plane;
            _hitPoints = slot.Points;

            RegisterForHover();

            // Draw order matters: the focus fill goes first so that the hover outline, symbol and
            // label are painted over it.
            DrawFocusHighlight(e, slot);
            DrawHoverHighlight(e, slot);
            DrawSymbol(e, slot);
            if (slot.Label != null)
            {
                e.Display.Draw3dText(slot.Label, GetTextColor());
            }
        }

        /// <summary>
        /// Assembles the draw geometry for this frame. Reuses a cached DrawSlot -- and its
        /// already-built Text3d labels -- whenever (plane, points, text, height, reference) are
        /// unchanged. Returns null when the bound has fewer than four points.
        /// </summary>
        private DrawSlot PrepareSlot(DrawEventArgs e)
        {
            // Four points is the least that gives the two diagonal corners (0 and 2) and the
            // shared corner 3 that the axes below are measured from.
            int pointCount = TextBound.PointCount;
            if (pointCount < 4)
            {
                return null;
            }

            // The buffer is resized only when the point count changes; a closed rectangle polyline
            // usually keeps the same count from frame to frame.
            if (_scratch.Length != pointCount)
            {
                _scratch = new Point3d[pointCount];
            }

            for (int i = 0; i < pointCount; i++)
            {
                _scratch[i] = TextBound.Point(i);
            }

            Point3d topLeft = _scratch[0];
            Point3d bottomRight = _scratch[2];
            // The plane origin is the midpoint of the 0 to 2 diagonal, which is the rectangle's
            // centre, matching the centred text alignment used in RebuildSlot.
            Point3d originPlanePosition = topLeft + (bottomRight - topLeft) / 2;
            // The X axis runs from corner 2 to corner 3 and the Y axis from corner 0 to corner 3;
            // both are unitized so the plane carries no scale.
            Vector3d xAxis = _scratch[3] - _scratch[2];
            Vector3d yAxis = _scratch[3] - _scratch[0];
            xAxis.Unitize();
            yAxis.Unitize();
            Plane unmoddedPlane = new Plane(originPlanePosition, xAxis, yAxis);

            bool mirrored = false;
            if (TransformTextPlaneDuringDrawing != null)
            {
                Transform moveTextPlane = TransformTextPlaneDuringDrawing(unmoddedPlane, ReferencedPoint, e);
                // Only a non-identity transform counts as mirrored. SetTextPlaneTransform returns
                // exactly Transform.Identity when no mirror is needed, so this comparison is
                // reliable for it.
                if (moveTextPlane != Transform.Identity)
                {
                    unmoddedPlane.Transform(moveTextPlane);
                    for (int i = 0; i < pointCount; i++)
                    {
                        _scratch[i].Transform(moveTextPlane);
                    }

                    mirrored = true;
                }
            }

            // A positive dot product means the plane normal points away from the viewer, that is,
            // the camera sees the text's back; reversing X makes the text read left to right
            // again.
            bool xAxisFlip = e.Display.Viewport.CameraDirection * unmoddedPlane.Normal > 0;
            if (xAxisFlip)
            {
                unmoddedPlane.XAxis *= -1;
            }
            else if (TextBoxType == TextBoxTypes.Elevation_EP || TextBoxType == TextBoxTypes.Elevation_CP)
            {
                Transform transformTextPlane = Transform.Translation(unmoddedPlane.XAxis * -TextHeight);
                unmoddedPlane.Transform(transformTextPlane);
                for (int i = 0; i < pointCount; i++)
                {
                    _scratch[i].Transform(transformTextPlane);
                }
            }

            // Slot index is bit 1 for mirrored and bit 0 for a flipped X axis: mirrored and
            // flipped gives 3, flipped only gives 1. A label seen alternately from both sides
            // keeps both builds cached instead of rebuilding every frame.
            int slotIndex = (mirrored ? 2 : 0) | (xAxisFlip ? 1 : 0);
            DrawSlot slot = _slots[slotIndex];
            if (slot == null)
            {
                slot = new DrawSlot();
                _slots[slotIndex] = slot;
            }

            // A miss rebuilds the slot from _scratch, which still holds this frame's transformed
            // points.
            if (!slot.Matches(unmoddedPlane, _scratch, pointCount, Text, TextHeight, ReferencedPoint))
            {
                RebuildSlot(slot, unmoddedPlane, pointCount);
            }

            return slot;
        }

        private void RebuildSlot(DrawSlot slot, Plane plane, int count)
        {
            // Old Text3d and Hatch objects are disposed before being replaced, so a rebuild does
            // not leak native objects.
            slot.Release();

            slot.Plane = plane;
            // The points are copied out of _scratch because that buffer is overwritten on the next
            // frame; the slot and _hitPoints must keep this frame's values.
            slot.Points = new Point3d[count];
            System.Array.Copy(_scratch, slot.Points, count);
            slot.Text = Text;
            slot.Height = TextHeight;
            slot.Reference = ReferencedPoint;

            int labelCount = 0;
            // An empty or null Text produces no label, but the outline and symbol are still built
            // so the empty box can be hovered and focused.
            if (!string.IsNullOrEmpty(Text))
            {
                slot.Label = new Text3d(Text, plane, TextHeight)
                {
                    FontFace = "Segoe UI",
                    HorizontalAlignment = TextHorizontalAlignment.Center,
                    VerticalAlignment = TextVerticalAlignment.Middle
                };
                labelCount++;
            }

            switch (TextBoxType)
            {
                case TextBoxTypes.Slope:
                    slot.SlopeGlyph = BuildSlopeGlyph(plane, slot.Points);
                    break;
                case TextBoxTypes.Elevation_CP:
                case TextBoxTypes.Elevation_EP:
                    Plane textPlane = new Plane(plane);
                    // The elevation marker sits at the referenced curve point, nudged 0.03 back
                    // along the plane's X axis and 0.05 up in world Z, at 60% of the label height.
                    textPlane.Origin = ReferencedPoint - plane.XAxis * .03 + new Vector3d(0, 0, .05);
                    slot.Symbol = new Text3d("⯆")
                    {
                        TextPlane = textPlane,
                        Height = TextHeight * .6,
                        HorizontalAlignment = TextHorizontalAlignment.Center
                    };
                    labelCount++;
                    break;
            }

            slot.HighlightOutline = BuildHighlightOutline(slot.Points);
            slot.Valid = true;
            // labelCount is 0, 1 or 2 (label plus elevation symbol) and is passed to the profiler
            // as the number of Text3d objects built.
            WelrolorDrawProfiler.CountTextBuilds(labelCount);
        }

        /// <summary>
        /// Releases every cached per-frame draw object held by this textbox and takes it off the
        /// hover-candidate list.
        /// </summary>
        public void ReleaseGraphics()
        {
            // Each slot is released and nulled, so the next OnDraw allocates fresh slots.
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i]?.Release();
                _slots[i] = null;
            }

            // Removal happens under the lock because UpdateHoverStates may be iterating the list
            // from the mouse callback.
            lock (_hoverLock)
            {
                if (_registered)
                {
                    _hoverCandidates.Remove(this);
                    _registered = false;
                }
            }

            IsHovered = false;
        }

        /// <summary>
        /// Hatch for the focus fill. Built once per cached slot; guarded on FocusHatchBuilt so a
        /// shape that cannot be hatched is attempted once, not on every draw frame.
        /// </summary>
        private void DrawFocusHighlight(DrawEventArgs e, DrawSlot slot)
        {
            // Only the focused label gets the fill, and GetTextColor switches its text to white to
            // stand out against it.
            if (!HasFocus)
            {
                return;
            }

            if (!slot.FocusHatchBuilt)
            {
                slot.FocusHatchBuilt = true;
                if (slot.HighlightOutline != null)
                {
                    // The fill is built from the enlarged highlight outline, not the tight bound.
                    // Only the first resulting hatch is kept and any extra ones are disposed
                    // straight away.
                    Hatch[] hatches = Hatch.Create(new PolylineCurve(slot.HighlightOutline), 0, 0.0, 1.0, 0.1);
                    if (hatches != null && hatches.Length > 0)
                    {
                        slot.FocusHatch = hatches[0];
                        for (int i = 1; i < hatches.Length; i++)
                        {
                            hatches[i]?.Dispose();
                        }
                    }
                }
            }

            if (slot.FocusHatch != null)
            {
                // Both hatch colors are the same preset, so the fill is a single solid color.
                Color textHighlight = Runtime.Presets.Colors.TextHighlightColor;
                e.Display.DrawHatch(slot.FocusHatch, textHighlight, textHighlight);
            }
        }

        /// <summary>
        /// The hover rectangle: a border of HoverBorderColor along the textbox's bound scaled x1.1.
        /// Not drawn while the textbox has focus or is being edited.
        /// </summary>
        private void DrawHoverHighlight(DrawEventArgs e, DrawSlot slot)
        {
            // Hover outline and focus fill never show together: focus and edit both suppress the
            // outline, and Focus also clears IsHovered.
            if (!IsHovered || HasFocus || InEdit)
            {
                return;
            }

            if (slot.HighlightOutline == null)
            {
                return;
            }

            e.Display.DrawPolyline(slot.HighlightOutline, HoverBorderColor, HoverBorderThickness);
        }

        /// <summary>
        /// Returns null for fewer than four points; callers then skip the outline and the focus
        /// hatch.
        /// </summary>
        private static Polyline BuildHighlightOutline(Point3d[] points)
        {
            if (points == null || points.Length < 4)
            {
                return null;
            }

            // Scaled about the midpoint of corners 0 and 2, the rectangle's centre, so the outline
            // grows evenly on every side; a corner 1 unit from the centre moves to 1.1 units.
            Point3d basePoint = points[0] + (points[2] - points[0]) / 2;
            Transform enlargeTextBounds = Transform.Scale(basePoint, 1.1);
            Polyline highlightCurve = new Polyline(points.Length);
            for (int i = 0; i < points.Length; i++)
            {
                Point3d point = points[i];
                point.Transform(enlargeTextBounds);
                highlightCurve.Add(point);
            }

            return highlightCurve;
        }

        /// <summary>
        /// Only the fill color changes with focus; the symbol and slope glyph always use Color.
        /// </summary>
        private Color GetTextColor()
        {
            if (!HasFocus)
            {
                return Color;
            }
            return Color.White;
        }

        /// <summary>
        /// Symbol geometry from the cached slot.
        /// </summary>
        private void DrawSymbol(DrawEventArgs e, DrawSlot slot)
        {
            // Types other than Slope and the two elevation kinds draw no symbol.
            switch (TextBoxType)
            {
                case TextBoxTypes.Slope:
                    if (slot.SlopeGlyph != null)
                    {
                        e.Display.DrawPolyline(slot.SlopeGlyph, Color, 2);
                    }
                    break;

                case TextBoxTypes.Elevation_CP:
                case TextBoxTypes.Elevation_EP:
                    if (slot.Symbol != null)
                    {
                        e.Display.Draw3dText(slot.Symbol, Color);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a three-point stroke offset half a text height below the bound along the plane's
        /// Y axis. It runs from point 0 to point 1 and then hooks further along X by 20% of the
        /// bound width and up by a quarter text height. With a height of 0.2, the bottom line sits
        /// 0.1 below the bound edge and the hook rises to 0.05 below it.
        /// </summary>
        private Polyline BuildSlopeGlyph(Plane plane, Point3d[] points)
        {
            double width = (points[1] - points[0]).Length;
            Point3d left = points[1] + plane.YAxis * TextHeight / 4 + plane.XAxis * .2 * width;
            return new Polyline(new[]
            {
                left - plane.YAxis * TextHeight / 2,
                points[1] - plane.YAxis * TextHeight / 2,
                points[0] - plane.YAxis * TextHeight / 2
            });
        }

        /// <summary>True when the frustum line hits the last drawn bound of this textbox.</summary>
        public bool TestIfLineInTextBox(Line frustumLine)
        {
            // Uses the geometry from the last draw, not the current TextBound, so the hit region
            // matches what is on screen even when mirroring or offsets moved it.
            if (!_drawingStarted || !Enabled)
            {
                return false;
            }

            Point3d[] points = _hitPoints;
            if (points == null || points.Length < 4)
            {
                return false;
            }

            // The rectangle is spanned in TextPlane by the diagonal corners 3 and 1. A line
            // parallel to the plane has no intersection and counts as a miss.
            Rectangle3d bounds = new Rectangle3d(TextPlane, points[3], points[1]);
            if (!Rhino.Geometry.Intersect.Intersection.LinePlane(frustumLine, TextPlane, out double lineParameter))
            {
                return false;
            }

            Point3d hitPoint = frustumLine.PointAt(lineParameter);
            // Points on the edge count as inside; only Outside is rejected.
            return bounds.Contains(hitPoint) != PointContainment.Outside;
        }

        /* ------------------------------------------------------------------
         * Hover registry
         * ------------------------------------------------------------------ */

        /// <summary>Registers this textbox as a hover candidate, so the MouseMove handler decides IsHovered.</summary>
        private void RegisterForHover()
        {
            // Runs every frame: the ticks are refreshed on every draw, while the list insertion
            // happens only once per registration.
            _lastDrawnTick = Environment.TickCount;
            _lastAnyDrawnTick = _lastDrawnTick;

            // Check, lock, check again: the common already-registered case skips the lock, and the
            // inner test stops a concurrent call from adding the same instance twice.
            if (!_registered)
            {
                lock (_hoverLock)
                {
                    if (!_registered)
                    {
                        _hoverCandidates.Add(this);
                        _registered = true;
                    }
                }
            }

            // Called on every draw, so hover tracking turns back on after DisableHoverTracking as
            // soon as any label is drawn again.
            EnableHoverTracking();
        }

        /// <summary>Installs the one static mouse watcher.</summary>
        public static void EnableHoverTracking()
        {
            // Lazily creates the single watcher; later calls only re-enable it.
            if (_hoverWatcher == null)
            {
                _hoverWatcher = new HoverWatcher();
            }

            if (!_hoverWatcher.Enabled)
            {
                _hoverWatcher.Enabled = true;
            }
        }

        /// <summary>
        /// Disables the watcher first and then empties the candidate list, so no mouse move can
        /// re-set a flag in between; the next draw re-registers labels.
        /// </summary>
        public static void DisableHoverTracking()
        {
            if (_hoverWatcher != null)
            {
                _hoverWatcher.Enabled = false;
            }
            ClearHoverStates();
        }

        /// <summary>Drops every candidate and clears IsHovered.</summary>
        public static void ClearHoverStates()
        {
            // Also clears each candidate's _registered flag, so RegisterForHover adds it again on
            // its next draw.
            lock (_hoverLock)
            {
                for (int i = 0; i < _hoverCandidates.Count; i++)
                {
                    _hoverCandidates[i].IsHovered = false;
                    _hoverCandidates[i]._registered = false;
                }

                _hoverCandidates.Clear();
            }
        }

        /// <summary>
        /// Unlike ClearHoverStates, this keeps the candidates registered and only reports whether
        /// any flag actually changed, so the caller can skip a needless redraw.
        /// </summary>
        private static bool ClearHoverFlags()
        {
            bool changed = false;
            lock (_hoverLock)
            {
                for (int i = 0; i < _hoverCandidates.Count; i++)
                {
                    if (_hoverCandidates[i].IsHovered)
                    {
                        _hoverCandidates[i].IsHovered = false;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// MouseMove handler body: updates the moused-over textbox. Entries last drawn more than
        /// HoverStaleMilliseconds before the latest drawn textbox are discarded first; then each
        /// live candidate is tested against the frustum line. Returns true if any IsHovered value
        /// changed.
        /// </summary>
        public static bool UpdateHoverStates(Line frustumLine)
        {
            bool changed = false;

            lock (_hoverLock)
            {
                // Iterates backwards so RemoveAt does not shift entries that are still to be
                // visited.
                for (int i = _hoverCandidates.Count - 1; i >= 0; i--)
                {
                    TextBox candidate = _hoverCandidates[i];
                    // A candidate not drawn within HoverStaleMilliseconds of the latest drawn
                    // textbox is dropped, so labels that stopped being drawn lose hover without
                    // an explicit release, while an idle scene keeps its candidates.
                    // Environment.TickCount wraps, but the subtraction stays correct across the
                    // wrap for gaps under about 24 days.
                    if (candidate == null || _lastAnyDrawnTick - candidate._lastDrawnTick > HoverStaleMilliseconds)
                    {
                        if (candidate != null && candidate.IsHovered)
                        {
                            candidate.IsHovered = false;
                            changed = true;
                        }

                        if (candidate != null)
                        {
                            candidate._registered = false;
                        }

                        _hoverCandidates.RemoveAt(i);
                    }
                }

                // Returning here still reports any hover flags cleared by the stale sweep, so the
                // caller redraws to remove them.
                if (_hoverCandidates.Count == 0)
                {
                    return changed;
                }

                TextBox hovered = null;
                // The first matching candidate in list order, which is the order of first
                // registration, wins when labels overlap; at most one label is ever hovered.
                for (int i = 0; i < _hoverCandidates.Count; i++)
                {
                    TextBox candidate = _hoverCandidates[i];
                    if (candidate.Enabled && !candidate.InEdit && candidate.TestIfLineInTextBox(frustumLine))
                    {
                        hovered = candidate;
                        break;
                    }
                }

                // A second pass sets every flag from the single winner, so moving from one label
                // to another clears the old one and sets the new one in the same update.
                for (int i = 0; i < _hoverCandidates.Count; i++)
                {
                    TextBox candidate = _hoverCandidates[i];
                    bool hover = ReferenceEquals(candidate, hovered);
                    if (candidate.IsHovered != hover)
                    {
                        candidate.IsHovered = hover;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Rhino mouse callback that feeds viewport mouse movement into the static hover registry.
        /// </summary>
        private class HoverWatcher : MouseCallback
        {
            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                // Hover is not updated while any button is held, so dragging does not flicker
                // highlights.
                base.OnMouseMove(e);

                // ignore while a mouse button is held
                if (WinFormsControl.MouseButtons != System.Windows.Forms.MouseButtons.None)
                {
                    return;
                }

                // Exceptions are swallowed so that a failure in hover logic cannot propagate into
                // Rhino's mouse event handling.
                try
                {
                    TextBox.HandleMouseMove(e.View, e.ViewportPoint);
                }
                catch (Exception)
                {
                    // never take down the mouse event pump
                }
            }

            /// <summary>
            /// When the cursor leaves a view, all hover flags are cleared, and the view is redrawn
            /// only if one was actually set.
            /// </summary>
            protected override void OnMouseLeave(MouseCallbackEventArgs e)
            {
                base.OnMouseLeave(e);

                try
                {
                    if (TextBox.ClearHoverFlags())
                    {
                        e.View?.Redraw();
                    }
                }
                catch (Exception)
                {
                    // never take down the mouse event pump
                }
            }
        }

        /// <summary>
        /// Returns early, without computing a frustum line, when there is no view, no active
        /// viewport or no candidate; the count is read under the lock.
        /// </summary>
        private static void HandleMouseMove(RhinoView view, System.Drawing.Point viewportPoint)
        {
            if (view == null)
            {
                return;
            }

            RhinoViewport viewport = view.ActiveViewport;
            if (viewport == null)
            {
                return;
            }

            bool hasCandidates;
            lock (_hoverLock)
            {
                hasCandidates = _hoverCandidates.Count > 0;
            }

            if (!hasCandidates)
            {
                return;
            }

            // The frustum line is the pick ray through the cursor pixel; UpdateHoverStates
            // intersects it with each candidate's text plane.
            if (!viewport.GetFrustumLine(viewportPoint.X, viewportPoint.Y, out Line line))
            {
                return;
            }

            // The view is redrawn only when some IsHovered value changed, which keeps mouse moves
            // cheap when nothing changes.
            if (UpdateHoverStates(line))
            {
                view.Redraw();
            }
        }

        /* PUBLIC FUNCTIONS */
        public void Focus()
        {
            // Document selection is cleared first so that keystrokes and Enter are not applied to
            // selected objects.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            HasFocus = true;
            IsHovered = false;
            // The original text is saved before the editor is touched, because SetupTextBoxInput
            // clears the editor and TextChanged then rewrites Text.
            _originalTextBeforeFocus = Text;
            Runtime.WelrolorEditMode.Disable();
            // The order is needed: the popup and editor are ensured before handlers are attached
            // to the editor, and the popup is shown before the editor takes keyboard focus.
            EnsureInvisiblePopup();
            SetupTextBoxInput();
            _invisiblePopup.Show(true);
            InEdit = true;
            _textBox.Focus();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// The editor starts empty, so the user types a fresh value rather than editing the
        /// displayed string.
        /// </summary>
        private void SetupTextBoxInput()
        {
            _textBox.Text = string.Empty;
            // Unsubscribing first stops this instance's handlers from being attached twice when it
            // is focused again.
            UnsubscribeTextBoxEvents();
            SubscribeTextBoxEvents();
        }

        private void SubscribeTextBoxEvents()
        {
            // Losing focus cancels the edit; OnCancelling restores the text saved in Focus.
            _textBox.LostFocus += OnCancelling;
            _textBox.TextChanging += OnTextBoxTextChanging;
            _textBox.TextChanged += OnTextBoxTextChanged;
            _textBox.KeyDown += OnTextBoxKeyDown;
        }

        private void UnsubscribeTextBoxEvents()
        {
            _textBox.LostFocus -= OnCancelling;
            _textBox.TextChanging -= OnTextBoxTextChanging;
            _textBox.TextChanged -= OnTextBoxTextChanged;
            _textBox.KeyDown -= OnTextBoxKeyDown;
        }

        /// <summary>
        /// Reuses the popup and editor only while both are usable; otherwise both are rebuilt
        /// together so the popup always hosts the current editor.
        /// </summary>
        private void EnsureInvisiblePopup()
        {
            bool popupValid = _invisiblePopup != null &&
                !_invisiblePopup.IsDisposed &&
                !_invisiblePopup.WasClosed;
            bool textBoxValid = _textBox != null && !_textBox.IsDisposed;
            if (popupValid && textBoxValid)
            {
                return;
            }

            _invisiblePopup = null;
            _textBox = new Eto.Forms.TextBox();

            // The popup is docked to the main window and offset by (4000, 4000) from it, and it
            // takes focus when shown.
            _invisiblePopup = new PopupBuilder(_textBox)
                .DockToApplicationWindow()
                .SetFocus()
                .SetOffset(new Eto.Drawing.Point(4000, 4000))
                .Build();
        }

        /// <summary>
        /// Shared teardown for commit and cancel. It detaches this instance's handlers, closes the
        /// shared popup, leaves edit mode and clears the focus, edit and hover flags before
        /// invoking CustomEditEnded.
        /// </summary>
        public void Cleanup()
        {
            _timer?.Stop();

            // Handlers are detached only while a popup exists, because SetupTextBoxInput attaches
            // them only after EnsureInvisiblePopup has created one.
            if (_invisiblePopup != null)
            {
                UnsubscribeTextBoxEvents();
            }

            _invisiblePopup?.Close();
            _invisiblePopup = null;
            Runtime.WelrolorEditMode.Disable();
            InEdit = false;
            HasFocus = false;
            IsHovered = false;
            CustomEditEnded?.Invoke();
        }

        /// <summary>
        /// Text is restored after Cleanup, so CustomEditEnded still sees the edited text when it
        /// runs.
        /// </summary>
        public void OnCancelling(object sender, EventArgs e)
        {
            Cleanup();
            Text = _originalTextBeforeFocus;
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// The InEdit check stops a second commit when this runs after Cleanup has already cleared
        /// the flag.
        /// </summary>
        public void OnCommitting(object sender, EventArgs e)
        {
            if (InEdit)
            {
                CommitBasedOnType();
            }

            Cleanup();
            RhinoApp.SetFocusToMainWindow();
        }

        /// <summary>
        /// Precedence is: CustomCommit first, then the locked-slope refusal, then slope or
        /// elevation commit for the parent feature.
        /// </summary>
        private void CommitBasedOnType()
        {
            if (CustomCommit != null)
            {
                CustomCommit.Invoke(Text);
                return;
            }

            // A feature with an active surface slope keeps its heights: the edit is reverted and a
            // message is written to the command line instead.
            if (ParentFeatureBase != null && ParentFeatureBase.HasActiveSurfaceSlope)
            {
                Text = _originalTextBeforeFocus;
                RhinoApp.WriteLine("Welrolor: the heights of " + ParentFeatureBase.Name?.Text +
                    " are locked by its floor slope - edit its slope arrows and ridges instead (Edit Slope in its properties).");
                return;
            }

            // The commit runs inside an undo record whose custom undo event uses the delegate
            // supplied by CreateUndoableAction; slope commits nest a second undoable action for
            // the segment rebuild.
            ParentFeatureBase.CustomCurve.CreateUndoableAction(undo =>
            {
                _ = Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord(UIStrings.Modifying + " " + GetType().Name + " .");
                _ = RhinoDoc.ActiveDoc.AddCustomUndoEvent(UIStrings.Modifying ?? string.Empty, undo);
                switch (TextBoxType)
                {
                    case TextBoxTypes.Slope:
                        ParentFeatureBase.CustomCurve.CreateUndoableAction(b => CommitSlopeBySlopeSegments(), TransformOperation.ReplacingCustomCurveWithCustomCurve);
                        break;
                    case TextBoxTypes.Elevation_CP:
                    case TextBoxTypes.Elevation_EP:
                        CommitElevation();
                        break;
                }

            }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
        }

        /// <summary>
        /// Key handling happens while the off-screen editor has focus.
        /// </summary>
        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case (Keys.Enter):
                    // Enter with the text unchanged since Focus takes the cancel path, so nothing
                    // is recomputed.
                    if (_originalTextBeforeFocus == Text)
                    {
                        OnCancelling(this, e);
                    }
                    else
                    {
                        OnCommitting(this, e);
                    }

                    return;
                case (Keys.Escape):
                    OnCancelling(this, e);
                    return;
                case (Keys.Tab):
                    HandleTabNavigation(e);
                    return;
            }
        }

        /// <summary>
        /// Finds this label in the parent's low-res array and then in the high-res array of its
        /// kind; if it is in neither, Tab does nothing.
        /// </summary>
        private void HandleTabNavigation(KeyEventArgs e)
        {
            if (ParentFeatureBase == null)
            {
                return;
            }

            TextBox[] currentTextBoxes;
            int currentIndex;

            if (TextBoxType == TextBoxTypes.Slope)
            {
                currentTextBoxes = ParentFeatureBase.LowResSlopeTextBoxes;
                currentIndex = currentTextBoxes == null ? -1 : System.Array.IndexOf(currentTextBoxes, this);

                if (currentIndex < 0)
                {
                    currentTextBoxes = ParentFeatureBase.HighResSlopeTextBoxes;
                    currentIndex = currentTextBoxes == null ? -1 : System.Array.IndexOf(currentTextBoxes, this);
                }
            }
            else
            {
                currentTextBoxes = ParentFeatureBase.LowResElevationTextBoxes;
                currentIndex = currentTextBoxes == null ? -1 : System.Array.IndexOf(currentTextBoxes, this);

                if (currentIndex < 0)
                {
                    currentTextBoxes = ParentFeatureBase.HighResElevationTextBoxes;
                    currentIndex = currentTextBoxes == null ? -1 : System.Array.IndexOf(currentTextBoxes, this);
                }
            }

            if (currentIndex < 0)
            {
                return;
            }

            NavigateTextBoxes(currentTextBoxes, currentIndex, e);
        }

        /// <summary>
        /// The current label is committed before the next one is focused. Shift+Tab moves back;
        /// there is no wrap, so Tab on the last label or Shift+Tab on the first only commits.
        /// </summary>
        private void NavigateTextBoxes(TextBox[] boxes, int currentIndex, KeyEventArgs e)
        {
            OnCommitting(this, e);
            int targetIndex = currentIndex + (e.Shift ? -1 : 1);

            if (targetIndex >= 0 && targetIndex < boxes.Length)
            {
                boxes[targetIndex].Focus();
            }
        }

        /// <summary>
        /// Empty text is always allowed, so the field can be cleared.
        /// </summary>
        private void OnTextBoxTextChanging(object sender, TextChangingEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                return;
            }

            // Cancelling TextChanging rejects the keystroke, so the editor never holds text this
            // filter refuses.
            if (!IsValidNumericInput(e.Text))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Accepts digits, '%', at most one '.', and '-' only as the first character: "-12.5%"
        /// passes, while "1-2" and "1.2.3" fail. '%' is allowed at any position.
        /// </summary>
        private bool IsValidNumericInput(string text)
        {
            int decimalCount = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '-' && i == 0)
                {
                    continue;
                }

                if (c == '.')
                {
                    decimalCount++;
                    if (decimalCount > 1)
                    {
                        return false;
                    }
                    continue;
                }

                if (!char.IsDigit(c) && c != '%')
                {
                    return false;
                }
            }

            return true;
        }

        private void OnTextBoxTextChanged(object sender, EventArgs e)
        {
            // The sign is taken from the raw input, so UpdateDisplayText can prefix it to
            // elevation strings.
            IsNegative = _textBox.Text.StartsWith("-");
            UpdateDisplayText();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Rebuilds Text from the editor contents on every change; Text is what OnDraw renders and
        /// what a commit parses.
        /// </summary>
        private void UpdateDisplayText()
        {
            string inputValue = _textBox.Text;

            if (string.IsNullOrEmpty(inputValue))
            {
                Text = string.Empty;
                return;
            }

            Unit unit = default;
            double newValue = default;
            bool isValidValue = Units.GetValueFromTextString(inputValue, out unit, out newValue);
            if (!isValidValue)
            {
                // Unparsable input is still displayed as typed: slope input gets the percent
                // abbreviation appended and elevation input is shown unchanged.
                Text = TextBoxType == TextBoxTypes.Slope ? $"{inputValue}{Units.GetUnitAbbreviation(Unit.Percent)}" : inputValue;
                return;
            }

            // Slope shows the raw input plus the percent abbreviation. Elevation shows a '+' or
            // '-' from IsNegative followed by the parsed value formatted with its unit symbol.
            Text = TextBoxType == TextBoxTypes.Slope
                ? $"{inputValue}{Units.GetUnitAbbreviation(Unit.Percent)}"
                : $"{(IsNegative ? "-" : "+")}{Units.GetStringWithUnitSymbol(newValue, unit)}";
        }

        /// <summary>
        /// Parses Text again because it may carry a unit suffix. A parse failure cancels, which
        /// restores the original text.
        /// </summary>
        void CommitSlopeBySlopeSegments()
        {
            Unit unit = default;
            double slope = default;
            if (!Units.GetValueFromTextString(Text, out unit, out slope))
            {
                OnCancelling(this, EventArgs.Empty);
                return;
            }

            if (Runtime.Presets.IsSimplifySlope.Active)
            {
                CommitSimplifiedSlope(slope);
            }
            else
            {
                CommitHighResSlope(slope);
            }

            // After either path, the parent's curve geometry is replaced with ModifiedCurve and
            // its display and state are reset.
            ParentFeatureBase.CustomCurve.UpdateCurveGeometry(ParentFeatureBase.ModifiedCurve);
            ParentFeatureBase.CurveMatrices.ReloadDisplay();
            ParentFeatureBase.Reset();
        }

        private void CommitSimplifiedSlope(double slope)
        {
            // The label's position in LowResSlopeTextBoxes is used directly as the SlopeSegments
            // index; the two arrays are kept the same length by UpdateSlopeTextBoxes.
            int currentIndex = System.Array.IndexOf(ParentFeatureBase.LowResSlopeTextBoxes, this);
            ParentFeatureBase.CurveMatrices.UpdateSlopes(ParentFeatureBase.CurveMatrices.SlopeSegments[currentIndex], slope);
            Curve[] joinedCurve = Curve.JoinCurves(ParentFeatureBase.CurveMatrices.SlopeSegments.Select(x => x.Segment));
            // ModifiedCurve is replaced only if the updated segments join into exactly one curve;
            // otherwise it keeps its previous value.
            if (joinedCurve.Length == 1)
            {
                ParentFeatureBase.ModifiedCurve = joinedCurve[0];
            }
        }

        /// <summary>
        /// Maps the high-res segment's end points back to parameters on the master curve and
        /// applies the slope to that parameter interval.
        /// </summary>
        private void CommitHighResSlope(double slope)
        {
            int currentIndex = System.Array.IndexOf(ParentFeatureBase.HighResSlopeTextBoxes, this);
            var segment = ParentFeatureBase.CurveMatrices.SlopeSegmentsHighRes[currentIndex];
            var displayPoints = new List<Point3d> { segment.PointAtStart, segment.PointAtEnd };

            Sketching.FindDisplayPointOnCurve(ParentFeatureBase.CurveMatrices.MasterCurve, displayPoints, out _, out List<double> temp, .00001);
            // Parameters are snapped to nearby Greville values before the domain is inserted, so
            // the interval lands on the curve's existing parameter breaks instead of slightly off
            // them.
            SnapParametersToGrevillePoints(temp, ParentFeatureBase.CurveMatrices.GrevilleParameters.ToArray());

            ParentFeatureBase.CurveMatrices.InsertDomain(ParentFeatureBase.CustomCurve.CurveGeometry, new Interval(temp[0], temp[1]), slope);
            // Edited segments are copied into SlopeSegments only when InsertDomain produced them,
            // and the modified buffer is then cleared.
            if (ParentFeatureBase.CurveMatrices.SlopeSegmentsModified != null)
            {
                ParentFeatureBase.CurveMatrices.SlopeSegments = ParentFeatureBase.CurveMatrices.SlopeSegmentsModified.Clone() as SlopeSegment[];
            }

            ParentFeatureBase.CurveMatrices.SlopeSegmentsModified = null;
        }

        /// <summary>
        /// Each parameter is replaced by the first Greville value within 0.001 in array order:
        /// 0.4996 becomes 0.5, while 0.498 stays unchanged.
        /// </summary>
        private void SnapParametersToGrevillePoints(List<double> parameters, double[] grevilleParameters)
        {
            for (int i = 0; i < parameters.Count; i++)
            {
                foreach (double grev in grevilleParameters)
                {
                    if (Math.Abs(parameters[i] - grev) < 0.001)
                    {
                        parameters[i] = grev;
                        break;
                    }
                }
            }
        }

        void CommitElevation()
        {
            Unit unit = default;
            double elevation = default;
            // A parse failure cancels the edit and restores the original text.
            if (!Units.GetValueFromTextString(Text, out unit, out elevation))
            {
                OnCancelling(this, EventArgs.Empty);
                return;
            }

            IsNegative = elevation < 0;
            // Projecting onto world XY makes every segment length below a horizontal run, so each
            // slope is rise over horizontal run.
            Transform xf = Transform.PlanarProjection(Plane.WorldXY);

            // domains and slopes start as copies of the current segment data; the helper methods
            // below change them through InsertDomain, and FinalizeElevationCommit rebuilds the
            // curve from them.
            List<Interval> domains = ParentFeatureBase.CurveMatrices.SlopeSegments.Select(x => x.DomainAtParentCurve).ToList();
            List<double> slopes = ParentFeatureBase.CurveMatrices.SlopeSegments.Select(x => x.Slope).ToList();
            Curve curve = ParentFeatureBase.CustomCurve.CurveGeometry.DuplicateCurve();

            int currentIndex = -1;
            int currentHighResIndex = -1;

            if (ParentFeatureBase.LowResElevationTextBoxes != null)
            {
                currentIndex = System.Array.IndexOf(ParentFeatureBase.LowResElevationTextBoxes, this);
            }

            if (ParentFeatureBase.HighResElevationTextBoxes != null)
            {
                currentHighResIndex = System.Array.IndexOf(ParentFeatureBase.HighResElevationTextBoxes, this);
            }

            // Low-res membership is checked first; a label in neither array cancels.
            if (currentIndex >= 0)
            {
                CommitLowResElevation(currentIndex, elevation, xf, ref domains, ref slopes, curve);
            }
            else if (currentHighResIndex >= 0)
            {
                CommitHighResElevation(currentHighResIndex, elevation, xf, ref domains, ref slopes);
            }
            else
            {
                OnCancelling(this, EventArgs.Empty);
                return;
            }

            FinalizeElevationCommit(curve, domains, slopes);
        }

        /// <summary>
        /// Splits the slope segment containing this label's point into two intervals at the point's
        /// parameter. The slopes are set so the curve passes through the new elevation there while
        /// both outer ends keep their heights.
        /// </summary>
        private void CommitHighResElevation(int currentIndex, double elevation, Transform xf, ref List<Interval> domains, ref List<double> slopes)
        {
            Point3d basePoint = ParentFeatureBase.HighResElevationTextBoxes[currentIndex].ReferencedPoint;
            Sketching.FindDisplayPointOnCurve(ParentFeatureBase.CurveMatrices.MasterCurve,
                new[] { basePoint }, out _, out double[] par, .00001);

            int currentSegmentIndex = Sketching.FindSlopeSegmentPreviousIndex(ParentFeatureBase.CurveMatrices, par[0]);
            // A point outside every segment leaves domains and slopes unchanged, so the commit
            // still rebuilds the curve from the existing data.
            if (currentSegmentIndex == -1)
            {
                return;
            }

            var currentSegment = ParentFeatureBase.CurveMatrices.SlopeSegments[currentSegmentIndex];

            InsertPreviousDomain(elevation, xf, par[0], currentSegment, ref domains, ref slopes);
            InsertNextDomain(elevation, xf, par[0], currentSegment, ref domains, ref slopes);
        }

        /// <summary>
        /// With the segment starting at Z=0, a horizontal run of 4 to the label point and a new
        /// elevation of 1, the inserted slope is (1 - 0) / 4 = 0.25.
        /// </summary>
        private void InsertPreviousDomain(double elevation, Transform xf, double parameter, SlopeSegment currentSegment,
            ref List<Interval> domains, ref List<double> slopes)
        {
            var domAtCurrentSegment = new Interval(currentSegment.DomainAtParentCurve.T0, parameter);
            var subCurve = Sketching.SubCurve(ParentFeatureBase.CurveMatrices.MasterCurve, domAtCurrentSegment);
            subCurve.Transform(xf);
            double length = subCurve.GetLength();
            double insertSlope = (elevation - currentSegment.Segment.PointAtStart.Z) / length;
            SlopeSetting.InsertDomain(domAtCurrentSegment, insertSlope, ref domains, ref slopes);
        }

        /// <summary>
        /// Continuing the example, with the segment ending at Z=2 and a run of 6 after the point,
        /// the slope is (2 - 1) / 6, about 0.167.
        /// </summary>
        private void InsertNextDomain(double elevation, Transform xf, double parameter, SlopeSegment currentSegment,
            ref List<Interval> domains, ref List<double> slopes)
        {
            var domAtNext = new Interval(parameter, currentSegment.DomainAtParentCurve.T1);
            var subCurve = Sketching.SubCurve(ParentFeatureBase.CurveMatrices.MasterCurve, domAtNext);
            subCurve.Transform(xf);
            double length = subCurve.GetLength();
            double nextSlope = (currentSegment.Segment.PointAtEnd.Z - elevation) / length;
            SlopeSetting.InsertDomain(domAtNext, nextSlope, ref domains, ref slopes);
        }

        /// <summary>
        /// Low-res index i names the point between segment i-1 and segment i; index 0 is the start,
        /// and index ct equals the end of the last segment.
        /// </summary>
        private void CommitLowResElevation(int currentIndex, double elevation, Transform xf, ref List<Interval> domains, ref List<double> slopes, Curve curve)
        {
            var segments = ParentFeatureBase.CurveMatrices.SlopeSegments;
            if (segments == null || segments.Length == 0)
            {
                return;
            }

            int ct = segments.Length;
            // Indices above the segment count are clamped to ct, the end point.
            if (currentIndex > ct)
            {
                currentIndex = ct;
            }

            bool isClosed = ParentFeatureBase.CustomCurve?.CurveGeometry?.IsClosed ?? false;

            // Editing the start raises or lowers the whole curve rather than changing a previous
            // segment; on a closed curve the last segment also ends at this point, so its slope is
            // recomputed too.
            if (currentIndex == 0)
            {
                ReanchorStartElevation(elevation, xf, ref domains, ref slopes, curve);
                if (isClosed)
                {
                    UpdatePreviousSegmentSlope(ct, elevation, xf, ref domains, ref slopes);
                }

                return;
            }

            // For an interior point both neighbours change: with A running from Z=0 to 2 over a
            // run of 4 and B from 2 to 3 over a run of 2, an elevation of 3 gives A the slope 0.75
            // and B the slope 0.
            if (currentIndex > 0)
            {
                UpdatePreviousSegmentSlope(currentIndex, elevation, xf, ref domains, ref slopes);
            }

            if (currentIndex < segments.Length)
            {
                UpdateNextSegmentSlope(currentIndex, elevation, xf, ref domains, ref slopes);
            }

            // On a closed curve the end point coincides with the start, so editing it also
            // re-anchors the start.
            if (isClosed && currentIndex == ct)
            {
                ReanchorStartElevation(elevation, xf, ref domains, ref slopes, curve);
            }
        }

        /// <summary>
        /// Moves the working curve up or down so its start reaches the new elevation, then
        /// re-slopes the first segment so its end height stays put: oldZ 1, target 1.5, end Z 3 and
        /// run 5 give a shift of +0.5 and a slope of 0.3.
        /// </summary>
        void ReanchorStartElevation(double elevation, Transform xf, ref List<Interval> domains, ref List<double> slopes, Curve curve)
        {
            var segments = ParentFeatureBase.CurveMatrices.SlopeSegments;
            var startSegment = segments[0];
            double oldZ = startSegment.Segment.PointAtStart.Z;
            double endZ = startSegment.Segment.PointAtEnd.Z;
            curve.Transform(Transform.Translation(new Vector3d(0, 0, elevation - oldZ)));

            var changed = startSegment.Segment.DuplicateCurve();
            _ = changed.Transform(xf);
            double length = changed.GetLength();
            // A segment with zero horizontal length gets no new slope and is skipped, though the
            // vertical shift has already been applied to the curve.
            if (length <= RhinoMath.ZeroTolerance)
            {
                return;
            }

            SlopeSetting.InsertDomain(startSegment.DomainAtParentCurve, (endZ - elevation) / length, ref domains, ref slopes);
        }

        /// <summary>
        /// Recomputes the segment that ends at the edited point, keeping its start height;
        /// zero-length segments are skipped to avoid dividing by zero.
        /// </summary>
        void UpdatePreviousSegmentSlope(int currentIndex, double elevation, Transform xf, ref List<Interval> domains, ref List<double> slopes)
        {
            var prev = ParentFeatureBase.CurveMatrices.SlopeSegments[currentIndex - 1];
            var changed = prev.Segment.DuplicateCurve();
            _ = changed.Transform(xf);
            double length = changed.GetLength();
            if (length <= RhinoMath.ZeroTolerance)
            {
                return;
            }

            double newSlope = (elevation - prev.Segment.PointAtStart.Z) / length;
            SlopeSetting.InsertDomain(prev.DomainAtParentCurve, newSlope, ref domains, ref slopes);
        }

        /// <summary>
        /// Recomputes the segment that starts at the edited point, keeping its end height; as
        /// above, zero-length segments are skipped.
        /// </summary>
        void UpdateNextSegmentSlope(int currentIndex, double elevation, Transform xf, ref List<Interval> domains, ref List<double> slopes)
        {
            var next = ParentFeatureBase.CurveMatrices.SlopeSegments[currentIndex];
            var changed = next.Segment.DuplicateCurve();
            _ = changed.Transform(xf);
            double length = changed.GetLength();
            if (length <= RhinoMath.ZeroTolerance)
            {
                return;
            }

            double newSlope = (next.Segment.PointAtEnd.Z - elevation) / length;
            SlopeSetting.InsertDomain(next.DomainAtParentCurve, newSlope, ref domains, ref slopes);
        }

        /// <summary>
        /// Order matters: the curve is rebuilt from the slope lists first, then the segment data is
        /// refreshed from both the lists and the new curve, and only then is the parent's geometry
        /// replaced.
        /// </summary>
        void FinalizeElevationCommit(Curve curve, List<Interval> domains, List<double> slopes)
        {
            ParentFeatureBase.ModifiedCurve = SlopeSetting.CreateCurveBasedOnSlopeSegments(curve, ParentFeatureBase, domains.ToArray(), slopes.ToArray());
            ParentFeatureBase.CurveMatrices.UpdateSlopeSegmentsWithDomainsAndSlopes(domains, slopes);
            ParentFeatureBase.CurveMatrices.UpdateSlopeSegments(ParentFeatureBase.ModifiedCurve);
            ParentFeatureBase.CustomCurve.UpdateCurveGeometry(ParentFeatureBase.ModifiedCurve);
            if (ParentFeatureBase.CurveMatrices?.SlopeSegmentsModified != null)
            {
                ParentFeatureBase.CurveMatrices.SlopeSegments = ParentFeatureBase.CurveMatrices.SlopeSegmentsModified.Clone() as SlopeSegment[];
            }
        }

        /// <summary>
        /// Returns a mirror across the plane through the reference point whose normal is the text's
        /// Y axis, or exactly Identity; PrepareSlot treats any non-identity result as mirrored.
        /// </summary>
        Transform SetTextPlaneTransform(Plane textPlane, Point3d referencePoint, DrawEventArgs e)
        {
            bool isPerspectiveProjection = Runtime.Presets.Is3d.Active;
            e.Display.Viewport.GetFrustumTopPlane(out Plane cameraPlane);
            if (!ShouldMirrorText(textPlane, cameraPlane, isPerspectiveProjection, e.Display.Viewport.IsPlanView))
            {
                return Transform.Identity;
            }

            return Transform.Mirror(new Plane(referencePoint, textPlane.YAxis));
        }

        /// <summary>
        /// The camera frame comes from the viewport's top frustum plane.
        /// </summary>
        private bool ShouldMirrorText(Plane textPlane, Plane cameraPlane, bool is3D, bool isPlanView)
        {
            // Neither 3D nor plan view: mirror when the camera's X axis points against the text's
            // Y axis.
            if (!is3D && !isPlanView)
            {
                return (cameraPlane.XAxis * textPlane.YAxis) < 0;
            }

            // '&' binds tighter than '&&', so this needs plan view without 3D plus the camera
            // normal along the text's Y axis. In 3D both branches give false, so text is never
            // mirrored.
            return !is3D & isPlanView && cameraPlane.Normal * textPlane.YAxis > 0;
        }

        /// <summary>
        /// Uses ModifiedCurve when present, otherwise the custom curve's geometry; the label text
        /// and anchor point both come from GetTextBoxElevationBounds.
        /// </summary>
        public static TextBox CreateElevationTextBox(FeatureBase parentTag, double textheight, double grevilleParameter, TextBoxTypes textBoxType, Color color, DrawEventArgs e)
        {
            LastDrawnEventArgs = e;
            var tight = GetTextBoxElevationBounds(parentTag.ModifiedCurve ?? parentTag.CustomCurve.CurveGeometry,
                textheight, grevilleParameter, e,
                out string texts, out Point3d basepoints);
            return new TextBox(parentTag, basepoints, tight, textBoxType, texts, textheight, color);
        }

        /// <summary>
        /// The three slope factories differ only in which constructor they call and so in the
        /// parent and mirroring behaviour the label gets.
        /// </summary>
        public static TextBox CreateSlopeTextBox(FeatureBase parentTag, double textheight, Curve segment, Color color, DrawEventArgs e)
        {
            LastDrawnEventArgs = e;
            PolylineCurve tight = GetTextBoxSlopeBounds(textheight,
                segment, e,
                out string text, out Point3d basepoint);
            return new TextBox(parentTag, basepoint, tight, TextBoxTypes.Slope, text, textheight, color);
        }

        public static TextBox CreateSlopeTextBox(CustomCurve parentTag, double textheight, Curve segment, Color color, DrawEventArgs e)
        {
            LastDrawnEventArgs = e;
            PolylineCurve tight = GetTextBoxSlopeBounds(textheight,
                segment, e,
                out string text, out Point3d basepoint);
            return new TextBox(parentTag, basepoint, tight, TextBoxTypes.Slope, text, textheight, color);
        }

        public static TextBox CreateSlopeTextBox(double textheight, Curve segment, Color color, DrawEventArgs e)
        {
            LastDrawnEventArgs = e;
            PolylineCurve tight = GetTextBoxSlopeBounds(textheight,
                segment, e,
                out string text, out Point3d basepoint);
            return new TextBox(basepoint, tight, TextBoxTypes.Slope, text, textheight, color);
        }

        /// <summary>
        /// Font size is converted from the preset unit to document units before use. Nothing
        /// happens when there is no modified curve.
        /// </summary>
        public static void InsertSlopeTextBox(int insertIndex, FeatureBase featureBase)
        {
            Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue, Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double unitFontSize);
            if (featureBase.ModifiedCurve == null)
            {
                return;
            }

            // The curve is split at its Greville parameters; piece insertIndex-1 supplies the new
            // label's geometry, so insertIndex must be at least 1.
            double[] Greville = featureBase.ModifiedCurve.ToNurbsCurve().GrevilleParameters();
            Curve[] temps = featureBase.ModifiedCurve.Split(Greville);
            var tight = GetTextBoxSlopeBounds(unitFontSize, temps[insertIndex - 1],
                LastDrawnEventArgs, out string text, out Point3d basepoint);
            // Only LowResSlopeTextBoxes gains the new label; the array is rebuilt through a list
            // because arrays cannot grow in place.
            TextBox textBoxNew = new TextBox(featureBase, basepoint, tight, TextBoxTypes.Slope, text, unitFontSize, featureBase.Color.Color.ToSystemDrawing());
            List<TextBox> textBoxes = featureBase.LowResSlopeTextBoxes.ToList();
            textBoxes.Insert(insertIndex, textBoxNew);
            featureBase.LowResSlopeTextBoxes = textBoxes.ToArray();
        }


        /// <summary>
        /// Refreshes the bound, text and anchor of every existing label from the current curve;
        /// labels being edited are skipped so typed input is not overwritten.
        /// </summary>
        public static void UpdateTextBoxesDisplay(FeatureBase parentFeatureBase, DrawEventArgs e)
        {
            Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue, Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double unitFontSize);
            if (parentFeatureBase.ModifiedCurve == null || unitFontSize <= 0)
            {
                return;
            }

            // ModifiedCurve is reparameterized to 0..1 in place before both updates.
            parentFeatureBase.ModifiedCurve.Domain = new Interval(0, 1);
            UpdateSlopeTextBoxes(parentFeatureBase, e, unitFontSize);
            UpdateElevationTextBoxes(parentFeatureBase, e, unitFontSize);
        }

        private static void UpdateSlopeTextBoxes(FeatureBase parentFeatureBase, DrawEventArgs e, double fontSize)
        {
            // Pending modified segments are preferred over committed ones, so labels follow an
            // edit in progress; any null segment aborts the whole slope update.
            var segmentsForTextBoxes = parentFeatureBase.CurveMatrices.SlopeSegmentsModified ?? parentFeatureBase.CurveMatrices.SlopeSegments;
            if (segmentsForTextBoxes.Contains(null))
            {
                return;
            }

            // High-res segments are loaded on demand, because the non-simplified mode reads them
            // next.
            if (parentFeatureBase.CurveMatrices.SlopeSegmentsHighRes == null)
            {
                parentFeatureBase.CurveMatrices.ReloadDisplay();
            }

            var segmentsForTextBoxesCrvs = Runtime.Presets.IsSimplifySlope.Active
                ? segmentsForTextBoxes.Select(i => i.Segment).ToList()
                : parentFeatureBase.CurveMatrices.SlopeSegmentsHighRes;
            if (segmentsForTextBoxesCrvs.Contains(null))
            {
                return;
            }

            TextBox[] slopeTextBoxes = Runtime.Presets.IsSimplifySlope.Active
                ? parentFeatureBase.LowResSlopeTextBoxes
                : parentFeatureBase.HighResSlopeTextBoxes;
            // A missing array or a count mismatch does not patch entries but hands off to
            // ResetTextBox, which is expected to rebuild the label arrays.
            if (slopeTextBoxes == null || segmentsForTextBoxesCrvs.Count != slopeTextBoxes.Length)
            {
                parentFeatureBase.ResetTextBox();
                return;
            }

            for (int i = 0; i < segmentsForTextBoxesCrvs.Count; i++)
            {
                if (segmentsForTextBoxesCrvs[i] == null)
                {
                    continue;
                }

                TextBox textBox = slopeTextBoxes[i];
                if (textBox.InEdit)
                {
                    continue;
                }

                textBox.TextBound = GetTextBoxSlopeBounds(textBox.TextHeight, segmentsForTextBoxesCrvs[i],
                    e, out string text, out Point3d basePoint);
                textBox.Text = text;
                textBox.ReferencedPoint = basePoint;
            }
        }

        private static void UpdateElevationTextBoxes(FeatureBase parentFeatureBase, DrawEventArgs e, double fontSize)
        {
            // Control-point parameters position the high-res labels and end-point parameters the
            // low-res ones, matched by index.
            Sketching.FindParamsForCPAndEP(parentFeatureBase, out var cpParams, out var epParams);
            if (ShouldResetElevationTextBoxes(parentFeatureBase, cpParams, epParams))
            {
                parentFeatureBase.ResetTextBox();
                return;
            }

            // High-res labels are refreshed only when control-point parameters exist;
            // ShouldResetElevationTextBoxes has already checked their count outside simplify mode.
            if (parentFeatureBase.HighResElevationTextBoxes != null && cpParams.Count > 0)
            {
                for (int i = 0; i < parentFeatureBase.HighResElevationTextBoxes.Length; i++)
                {
                    TextBox elevTextBox = parentFeatureBase.HighResElevationTextBoxes[i];
                    if (elevTextBox.InEdit)
                    {
                        continue;
                    }

                    elevTextBox.TextBound = GetTextBoxElevationBounds(parentFeatureBase.ModifiedCurve, elevTextBox.TextHeight,
                        cpParams[i], e, out string text, out Point3d basePoint);
                    elevTextBox.Text = text;
                    elevTextBox.ReferencedPoint = basePoint;
                }
            }

            // ShouldResetElevationTextBoxes has confirmed that epParams has exactly one entry per
            // low-res label, so indexing it here stays in range.
            for (int i = 0; i < parentFeatureBase.LowResElevationTextBoxes.Length; i++)
            {
                TextBox elevTextBox = parentFeatureBase.LowResElevationTextBoxes[i];
                if (elevTextBox.InEdit)
                {
                    continue;
                }

                elevTextBox.TextBound = GetTextBoxElevationBounds(parentFeatureBase.ModifiedCurve, elevTextBox.TextHeight,
                    epParams[i], e, out string text, out Point3d basePoint);
                elevTextBox.Text = text;
                elevTextBox.ReferencedPoint = basePoint;
            }
        }

        /// <summary>
        /// Returns true when the low-res array is missing or its length differs from the end-point
        /// count, or, outside simplify mode, when a non-empty control-point list differs from the
        /// high-res array length.
        /// </summary>
        private static bool ShouldResetElevationTextBoxes(FeatureBase parentFeatureBase, List<double> cpParams, List<double> epParams)
        {
            if (parentFeatureBase.LowResElevationTextBoxes == null)
            {
                return true;
            }

            if (parentFeatureBase.HighResElevationTextBoxes != null
                && !Runtime.Presets.IsSimplifySlope.Active
                && cpParams.Count > 0
                && cpParams.Count != parentFeatureBase.HighResElevationTextBoxes?.Length)
            {
                return true;
            }

            if (epParams.Count != parentFeatureBase.LowResElevationTextBoxes.Length)
            {
                return true;
            }

            return false;
        }

        /// <summary>Elevation label anchored at a point's Z; upright facing the camera in 3D, on the construction plane otherwise.</summary>
        public static PolylineCurve GetTextBoxElevationBounds(Point3d point, double textheight,
            DrawEventArgs e, out string elevation)
        {
            // In 3D the plane stands upright with its X axis horizontal and perpendicular to the
            // camera-to-point direction, so the label faces the camera; otherwise it lies on the
            // construction plane.
            bool is3D = Runtime.Presets.Is3d.Active && !Sketching.Override_2d_Label;
            e.Viewport.GetCameraFrame(out Plane cameraPlane);
            Vector3d xyPlaneVectorCameraToPose = point - cameraPlane.Origin;
            xyPlaneVectorCameraToPose.Z = 0;
            var elevationPlane = is3D
                ? new Plane(point, Vector3d.CrossProduct(xyPlaneVectorCameraToPose, Vector3d.ZAxis), Vector3d.ZAxis)
                : new Plane(point, e.Viewport.ConstructionPlane().XAxis, e.Viewport.ConstructionPlane().YAxis);
            elevation = FormatElevation(point.Z);
            return GetTightRectangle(elevation, textheight, new Vector3d(-0.5 * textheight, 1.25 * textheight, 0),
                elevationPlane, e);
        }

        /// <summary>Elevation label anchored at a Greville param's point; plane from the baseCurve tangent taken just before it.</summary>
        public static PolylineCurve GetTextBoxElevationBounds(Curve baseCurve, double textheight, double grevilleParameter,
            DrawEventArgs e, out string elevation, out Point3d basePoint)
        {
            // The tangent is sampled 0.001 before the parameter so a label at a kink follows the
            // incoming segment, then flattened to horizontal. In 2D the Y axis is that tangent
            // crossed with Z, so the text lies flat.
            bool is3D = Runtime.Presets.Is3d.Active && !Sketching.Override_2d_Label;
            basePoint = baseCurve.PointAt(grevilleParameter);
            Vector3d tangent = baseCurve.TangentAt(grevilleParameter - 0.001);
            tangent.Z = 0;
            var elevationPlane = new Plane(basePoint, tangent,
                is3D ? Vector3d.ZAxis : Vector3d.CrossProduct(tangent, Vector3d.ZAxis));
            elevation = FormatElevation(basePoint.Z);
            return GetTightRectangle(elevation, textheight, new Vector3d(-0.5 * textheight, 1.25 * textheight, 0),
                elevationPlane, e);
        }

        /// <summary>Slope label anchored at the midpoint: along the segment in 2D mode, upright (+Z) in 3D mode.</summary>
        public static PolylineCurve GetTextBoxSlopeBounds(double textheight, Curve segment,
            DrawEventArgs e, out string slopePercentString, out Point3d basePoint)
        {
            // Setting the domain to 0..1 modifies the passed segment; the normalized-length
            // parameter 0.5 is its arc-length midpoint, not its parameter midpoint.
            bool is3D = Runtime.Presets.Is3d.Active && !Sketching.Override_2d_Label;
            segment.Domain = new Interval(0, 1);
            segment.NormalizedLengthParameter(.5, out double midParam);
            basePoint = segment.PointAt(midParam);
            Vector3d tangent = segment.TangentAt(midParam);
            var slopePlane = new Plane(basePoint, tangent,
                is3D ? Vector3d.ZAxis : Vector3d.CrossProduct(tangent, Vector3d.ZAxis));
            slopePercentString = GetSlopePercentString(segment);
            return GetTightRectangle(slopePercentString, textheight, new Vector3d(0, textheight * 1.5, 0),
                slopePlane, e);
        }

        // Text measurements are cached by height and text; the cache is cleared when it reaches its limit.
        private const int MeasureCacheLimit = 4096;
        /// <summary>
        /// Keys are "height|text", so the same string at two heights is cached twice; on reaching
        /// the limit the whole cache is dropped rather than single entries.
        /// </summary>
        private static readonly Dictionary<string, DrawingRectangle> _measureCache = new Dictionary<string, DrawingRectangle>(StringComparer.Ordinal);

        /// <summary>
        /// Only a miss calls Measure2dText; the result is in the 2D text's pixel coordinates at the
        /// requested height.
        /// </summary>
        private static DrawingRectangle MeasureTextCached(DrawEventArgs e, string text, int heightPixels)
        {
            string key = heightPixels.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + text;
            if (_measureCache.TryGetValue(key, out DrawingRectangle measured))
            {
                return measured;
            }

            measured = e.Display.Measure2dText(text, Point2d.Origin, true, 0, heightPixels, "Segoe UI");
            if (_measureCache.Count >= MeasureCacheLimit)
            {
                _measureCache.Clear();
            }

            _measureCache[key] = measured;
            return measured;
        }

        /// <summary>
        /// Text is measured at a pixel height of textheight × 15000 and the rectangle is scaled
        /// back down by 10000, which keeps integer precision and gives a box 1.5 times the text
        /// height. For a height of 0.2 the measured height is 3000, and a measured Right of 6000
        /// becomes 0.6.
        /// </summary>
        private static PolylineCurve GetTightRectangle(string text, double textheight, Vector3d textOffset, Plane textPlane, DrawEventArgs e)
        {
            DrawingRectangle boundDims = MeasureTextCached(e, text ?? string.Empty, (int)(textheight * 10000 * 1.5));

            double bottomF = boundDims.Bottom / 10000.0;
            double topF = boundDims.Top / 10000.0;
            double leftF = boundDims.Left / 10000.0;
            double rightF = boundDims.Right / 10000.0;

            // The rectangle is built on world XY, shifted by textOffset, and then mapped onto
            // textPlane, so the offset is measured along the text plane's own axes.
            Rectangle3d tightRect = new Rectangle3d(Plane.WorldXY, new Interval(leftF, rightF), new Interval(bottomF, topF));
            var moveRect = Transform.Translation(textOffset);
            tightRect.Transform(moveRect);
            var xForm = Transform.PlaneToPlane(Plane.WorldXY, textPlane);
            _ = tightRect.Transform(xForm);

            return new PolylineCurve(tightRect.ToPolyline());
        }

        /// <summary>
        /// The slope ratio is turned into a percentage: 0.025 becomes 2.5 with the percent symbol,
        /// at the configured number of decimal places.
        /// </summary>
        private static string GetSlopePercentString(Curve segment)
        {
            return Units.GetStringWithUnitSymbol(Sketching.CalculateSlope(segment) * 100, Unit.Percent, (int)Runtime.ShapeData.DecimalPlaces.CurrentValue);
        }

        private static string FormatElevation(double z)
        {
            int dp = (int)Runtime.ShapeData.DecimalPlaces.CurrentValue;
            // Rounding is away from zero. A value such as -0.004 at two places rounds to -0.0,
            // which satisfies the >= 0 test and prints as "+0.00"; 1.234 prints as "+1.23".
            double rounded = Math.Round(z, dp, MidpointRounding.AwayFromZero);
            string sign = rounded >= 0 ? "+" : "-";
            return sign + Math.Abs(rounded).ToString("F" + dp, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
