/*
 * Draws and manages the custom edit cursor shown over curves in Rhino viewports while a curve
 * editing mouse mode is active. Setting MouseMode swaps in a mouse callback object and calls
 * Enable, which hooks DrawOverlay, BeginCommand and the escape key event; Disable unhooks them and
 * resets the hover and cursor state. Mouse moves store the latest event args and run hover
 * detection, and TryEnable uses a pixel-scaled hover radius to decide whether the cursor snaps to
 * a point or a curve. On each overlay draw the cursor arrows are built from a small template
 * outline, scaled to screen pixels, rotated into a plane, cached and filled as hatches. Redraws go
 * through QueueRedraw, which redraws at once inside a command and otherwise defers to one Idle
 * tick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.UI;
using ShapeUI;
using UI;
using static UI.Units;
using static UI.Events;

namespace Welrolor
{
    /// <summary>
    /// The static members (CursorShown, QueueRedraw, IsDrawingOverlay) are shared by all instances,
    /// while the cursor builders and redraw code read the instance held in
    /// Runtime.WelrolorEditMode.
    /// </summary>
    public class WelrolorEditMode
    {
        /// <summary>
        /// No edit mode: a cursor that follows none holds this (null).
        /// </summary>
        public static readonly WelrolorEditMode None = null;

        /// <summary>
        /// Animation value fed into the cursor builders. CreateCursor shifts the arrow template
        /// along its local Y by this many template units before scaling, and the add-point cursors
        /// use AnimatedOffset + 1 as a zoom factor, so 0 gives the resting shape.
        /// </summary>
        public double AnimatedOffset = 0;

        /// <summary>
        /// Set by OnMouseMove from the sketch widget's visibility; while it is true, OnMouseMove
        /// returns before any hover detection.
        /// </summary>
        public bool StopDetectingHover = false;
        public Rhino.Geometry.Point3d CursorPoint = Rhino.Geometry.Point3d.Unset;
        public Rhino.Geometry.Point3d DebugPoint = Rhino.Geometry.Point3d.Unset;

        /// <summary>
        /// Candidate cursor position set from outside. CheckIfHovered measures distance from it,
        /// and the curve overload of TryEnable copies it into CursorPoint when it is set.
        /// </summary>
        public Rhino.Geometry.Point3d CursorPointTemporary = Rhino.Geometry.Point3d.Unset;
        /// <summary>
        /// Drawn as a small dot by the RemovePoint and Offset_Variable cursors, only while not
        /// dragging.
        /// </summary>
        public Rhino.Geometry.Point3d ReferenceCursorPoint = Rhino.Geometry.Point3d.Unset;

        /// <summary>
        /// Plane the standard arrow cursors are placed in. If it is unset, OnDrawOverlay creates it
        /// parallel to world XY at the cursor, and every draw moves its origin to CursorPoint;
        /// Disable resets it to Unset.
        /// </summary>
        public Rhino.Geometry.Plane CursorPlane = Rhino.Geometry.Plane.Unset;

        /// <summary>
        /// Most recent mouse event, stored by OnMouseMove. Its View decides which viewport draws
        /// the overlay and which one QueueRedraw redraws, and it feeds the viewport scale and
        /// CheckIfNewPointIsCloser, which needs a mouse move to have happened first.
        /// </summary>
        public WelrolorMouseCallbackEventArgs WelrolorMouseCallbackEventArgs = null;

        /// <summary>
        /// True between Enable and Disable; Enable checks it so handlers are not subscribed twice.
        /// </summary>
        public bool Enabled = false;
        /// <summary>
        /// Last curve and point passed to TryEnable, used to tell whether the same target is
        /// hovered again; CleanCache clears both.
        /// </summary>
        private CustomCurve _lastHoveredCurve = null;
        private Rhino.Geometry.Point3d _lastHoveredPoint = Rhino.Geometry.Point3d.Unset;
        /// <summary>
        /// Templates in template units, built by CreateArrow. Every cursor shape is a transformed
        /// copy of them, and they are not modified after construction.
        /// </summary>
        private Rhino.Geometry.Point3d[] _arrows = { };
        private Rhino.Geometry.Line[] _lines = { };
        /// <summary>
        /// Which way the variable-offset arrows face; CreateCursor recomputes it while dragging.
        /// </summary>
        private Boolean _direction = false;

        /// <summary>
        /// Holds the last geometry built by CreateCursor. GetCachedCursor asks it whether a rebuild
        /// is needed, and InvalidateCursorCache forces one.
        /// </summary>
        private CursorGeometryCache _cursorCache = new CursorGeometryCache();
        /// <summary>
        /// World units per pixel from the last successful scale measurement. It stays zero until
        /// GetModelSpaceScreenScaleAtCursor first succeeds, and CheckIfHovered reports no hover
        /// while it is zero.
        /// </summary>
        private double _detectionScale = 0;
        /// <summary>
        /// World units per screen pixel near the cursor, overwritten by
        /// GetModelSpaceScreenScaleAtCursor; 0.45 is only the starting value.
        /// </summary>
        public double ScreenScale = 0.45;
        /// <summary>
        /// Size factor applied to the cursor templates, derived from ScreenScale so the arrows keep
        /// a constant pixel size at any zoom; 0.45 is only the starting value.
        /// </summary>
        internal double _arrowScale = 0.45;
        private Rhino.Geometry.Transform[] _reusableTransforms = new Rhino.Geometry.Transform[4];

        /// <summary>
        /// Handler object for the active mouse mode. SetMouseMode disables and cleans up the
        /// previous one before creating the next, and the cursor builders read its EventArgs for
        /// the view camera.
        /// </summary>
        private WelrolorMouseCallBack _shapeMouseCallBack;
        /// <summary>
        /// Backing field for MouseMode; the Disabled value stops overlay drawing.
        /// </summary>
        private MouseMode _mouseMode = MouseMode.Disabled;

        private Ribline _lastSelectedRibline;
        private System.Diagnostics.Stopwatch _redrawStopwatch;

        // Mixed Grabber Modes
        // CursorArrow
        private CursorArrows _cursorArrow = CursorArrows.OneSide;

        // HoverLocation
        private HoverLocations _hoverLocation = HoverLocations.CurveSegment;

        // Dragging
        private bool _dragging = false;

        public event EventHandler DraggingStarted;
        public event EventHandler DraggingEnded;

        private CustomCurveBindableBase _customCurveBindableBase = null;

        /// <summary>
        /// Static, so system cursor visibility is shared by every instance. The equality guard
        /// means a set with the current value makes no Show or Hide call, so the calls keep
        /// alternating.
        /// </summary>
        public static bool CursorShown
        {
            get => _cursorShown;
            set
            {
                if (value == _cursorShown)
                {
                    return;
                }

                _cursorShown = value;

                if (value)
                {
                    System.Windows.Forms.Cursor.Show();
                }
                else
                {
                    System.Windows.Forms.Cursor.Hide();
                }
            }
        }



        /// <summary>
        /// A change runs SetMouseMode, which swaps the mouse callback; setting the current value
        /// again does nothing.
        /// </summary>
        public MouseMode MouseMode
        {
            get => _mouseMode;
            set
            {

                if (_mouseMode != value)
                {
                    _mouseMode = value;
                    SetMouseMode(_mouseMode);
                }
            }
        }



        /// <summary>
        /// Chooses which shape CreateCursor and DrawAdditionalCursorElements produce. A change
        /// invalidates the cached geometry so the next draw rebuilds it.
        /// </summary>
        public CursorArrows CursorArrow
        {
            get { return _cursorArrow; }
            set
            {
                if (_cursorArrow != value)
                {
                    _cursorArrow = value;
                    InvalidateCursorCache(); // Force update on next draw
                }
            }
        }

        /// <summary>
        /// Where the cursor is hovering. TryEnable switches it between CurveSegment and
        /// CurveControlPoint, and a change invalidates the cursor cache.
        /// </summary>
        public HoverLocations HoverLocation
        {
            get { return _hoverLocation; }
            set
            {
                if (_hoverLocation != value)
                {
                    _hoverLocation = value;
                    InvalidateCursorCache(); // Force update on next draw
                }
            }
        }

        /// <summary>
        /// Raises DraggingStarted when it goes from false to true and DraggingEnded when it goes
        /// from true to false, and only on a real change. So Disable, which sets it to false,
        /// raises DraggingEnded only if a drag was in progress.
        /// </summary>
        public bool Dragging
        {
            get { return _dragging; }
            set
            {
                if (_dragging != value)
                {
                    _dragging = value;
                    InvalidateCursorCache(); // Force update on next draw
                    if (_dragging)
                    {
                        DraggingStarted?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        DraggingEnded?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// True only while OnDrawOverlay runs. It is reset in a finally block even if drawing
        /// throws, so other code can tell whether it is being called from inside overlay drawing.
        /// </summary>
        internal static bool IsDrawingOverlay { get; private set; }

        /// <summary>
        /// Set while a RedrawOnIdle handler is subscribed, so several QueueRedraw calls before the
        /// next Idle tick give a single redraw.
        /// </summary>
        private static bool _redrawQueued;

        // Avoid calling Redraw synchronously from deep inside mouse / overlay
        // handlers. Inside a running Rhino command the view is redrawn directly;
        // otherwise the redraw is deferred to the next Idle tick so the active
        // mouse event finishes first.
        internal static void QueueRedraw()
        {
            if (Rhino.Commands.Command.InCommand())
            {
                try
                {
                    var view = Runtime.WelrolorEditMode?.WelrolorMouseCallbackEventArgs?.View
                        ?? Rhino.RhinoDoc.ActiveDoc?.Views?.ActiveView;
                    view?.Redraw();
                }
                catch
                {
                    // Rhino is mid-teardown - the view may already be disposed.
                }
                return;
            }

            // Outside a command, an Idle redraw that is already pending covers this request.
            if (_redrawQueued) return;

            _redrawQueued = true;
            Rhino.RhinoApp.Idle += RedrawOnIdle;
        }

        private static void RedrawOnIdle(object sender, EventArgs e)
        {
            // Unsubscribes first so each queued request runs once. The flag is cleared before the
            // redraw, so a request made during the redraw queues a fresh one.
            Rhino.RhinoApp.Idle -= RedrawOnIdle;
            _redrawQueued = false;
            try
            {
                var view = Runtime.WelrolorEditMode?.WelrolorMouseCallbackEventArgs?.View
                    ?? Rhino.RhinoDoc.ActiveDoc?.Views?.ActiveView;
                view?.Redraw();
            }
            catch
            {
                // Rhino can be mid-teardown when Idle fires - the captured
                // WelrolorMouseCallbackEventArgs / active view may already be
                // disposed. Drop the redraw rather than throwing.
            }
        }

        /// <summary>
        /// Builds the arrow and guide-line templates once; every cursor shape is derived from them.
        /// </summary>
        public WelrolorEditMode()
        {
            CreateArrow();
        }

        /// <summary>
        /// A second call while Enabled returns before subscribing, so handlers are never attached
        /// twice. Disable removes the same three handlers.
        /// </summary>
        public void Enable()
        {
            if (Enabled)
                return;

            Enabled = true;

            Rhino.Commands.Command.BeginCommand += Command_BeginCommand;
            DisplayPipeline.DrawOverlay += OnDrawOverlay;

            Settings.Instance.Events.EscapeKeyPressed += Events_EscapeKeyPressed;

            // Redraws so the cursor appears without waiting for the next mouse move.
            QueueRedraw();
        }

        private void Events_EscapeKeyPressed(object sender, EscapeKeyPressedEventArgs escapeKeyPressedEventArgs)
        {
        }

        /// <summary>
        /// DrawOverlay handler. It draws nothing while disabled, while the mode is Disabled or
        /// while no cursor point is set. Arrows appear only while a curve, boundary or ribline is
        /// hovered, but the mode-specific extras after them are drawn whenever the cursor point is
        /// set.
        /// </summary>
        private void OnDrawOverlay(object sender, DrawEventArgs e)
        {
            if (MouseMode == Welrolor.MouseMode.Disabled || !Enabled) return;

            if (CursorPoint == Rhino.Geometry.Point3d.Unset)
            {
                return;
            }

            // Only draw things associated with the viewport Rhino is asking us to draw for; otherwise
            // cursor arrows, hover points, etc. show up in every viewport at once.
            var activeView = WelrolorMouseCallbackEventArgs?.View;
            var drawView = e.Viewport?.ParentView;
            // When either view is unknown the filter is skipped and drawing goes ahead.
            if (activeView != null && drawView != null
                && drawView.RuntimeSerialNumber != activeView.RuntimeSerialNumber)
            {
                return;
            }

            IsDrawingOverlay = true;
            try
            {
                var curveHovered = WelrolorCurveMouseInteractions.CurveHovered != null
                                   || WelrolorCurveMouseInteractions.BoundaryHovered != null
                                   || WelrolorCurveMouseInteractions.RiblineHovered != null;

                if (curveHovered)
                {
                    // Make sure our world-pixel scale is current for *this* viewport at the
                    // current cursor location.
                    GetModelSpaceScreenScaleAtCursor(e.Viewport, CursorPoint);

                    if (CursorPlane == Rhino.Geometry.Plane.Unset)
                    {
                        // An unset plane gets a frame parallel to world XY so the arrow transforms
                        // have axes to map onto.
                        CursorPlane = new Plane(CursorPoint, Rhino.Geometry.Vector3d.XAxis, Rhino.Geometry.Vector3d.YAxis);
                    }

                    CursorPlane.Origin = CursorPoint;

                    // May be null, for example when RemovePoint is not over a control point or
                    // when add-point has no event args; the fallback below then draws a point.
                    Rhino.Geometry.Curve[] arrows = GetCachedCursor(e);

                    if (arrows != null && arrows.Length > 0)
                    {
                        DrawArrows(e.Display, arrows);
                    }
                    else
                    {
                        // Fallback when geometry could not be created - show a point so the cursor
                        // feedback is still present.
                        e.Display.DrawPoint(CursorPoint, PointStyle.RoundActivePoint, 2, HudContrast.Adapt(e.Display, Runtime.Presets.Colors.CursorColor));
                    }
                }
                DrawAdditionalCursorElements(e);
            }
            finally
            {
                IsDrawingOverlay = false;
            }
        }

        /// <summary>
        /// Rebuilds through CreateCursor only when the cache reports it is stale. Otherwise it
        /// returns the same array instance, which lets DrawArrows keep its hatches.
        /// </summary>
        private Rhino.Geometry.Curve[] GetCachedCursor(DrawEventArgs e)
        {
            if (_cursorCache.NeedsUpdate(this, e))
            {
                Rhino.Geometry.Curve[] newCursor = CreateCursor(e);
                _cursorCache.Update(this, newCursor, e);
                return newCursor;
            }

            return _cursorCache.Geometry;
        }

        // Hatch requires a planar curve, so hatches are cached per curve, keyed on the
        // arrow array reference. If CreateCursor rebuilds arrows, the cache rebuilds.
        private Rhino.Geometry.Curve[] _hatchSource;
        private Rhino.Geometry.Hatch[] _hatchCache;

        private Rhino.Geometry.Point3d[] _transformedArrowPoints;

        /// <summary>
        /// Fills each cursor curve as a hatch in the cursor colour, red for RemovePoint, adapted by
        /// HudContrast to the display. Hatches are rebuilt only when a different array arrives, and
        /// the old ones are disposed first.
        /// </summary>
        private void DrawArrows(DisplayPipeline display, Rhino.Geometry.Curve[] arrows)
        {
            Color cursorColor = (CursorArrow == CursorArrows.RemovePoint) ? Runtime.Presets.Colors.CursorRedColor : Runtime.Presets.Colors.CursorColor;

            cursorColor = HudContrast.Adapt(display, cursorColor);

            // The arrows are drawn as filled hatches, rebuilt only when the arrow geometry changes.
            if (arrows != _hatchSource || _hatchCache == null)
            {
                if (_hatchCache != null)
                {
                    foreach (var oldHatch in _hatchCache)
                    {
                        oldHatch?.Dispose();
                    }
                }

                _hatchCache = new Rhino.Geometry.Hatch[arrows.Length];
                for (int i = 0; i < arrows.Length; i++)
                {
                    if (arrows[i] == null) continue;

                    // Pattern index 0, no rotation, scale 0 and tolerance 0.1. A curve that yields
                    // no hatch leaves its slot null, which the draw loop skips. Only the first
                    // hatch is kept and any others are disposed at once.
                    Hatch[] hatches = Hatch.Create(arrows[i], 0, 0, 0, 0.1);
                    if (hatches != null && hatches.Length > 0)
                    {
                        _hatchCache[i] = hatches[0];
                        for (int h = 1; h < hatches.Length; h++)
                        {
                            hatches[h]?.Dispose();
                        }
                    }
                }

                // The array reference is stored, not its contents, so a new array from
                // CreateCursor forces a rebuild even if the shapes match.
                _hatchSource = arrows;
            }

            foreach (var hatch in _hatchCache)
            {
                if (hatch == null) continue;
                display.DrawHatch(hatch, cursorColor, cursorColor);
            }
        }

        /// <summary>
        /// Extras for each cursor type: a marker point for add point and add kink, guide lines for
        /// offset on a curve segment, the node line and its end points for variable offset, the
        /// reference point for removal, and the slope segment point. Extend draws nothing extra.
        /// </summary>
        private void DrawAdditionalCursorElements(DrawEventArgs e)
        {
            switch (CursorArrow)
            {
                case CursorArrows.AddPoint:
                    e.Display.DrawPoint(CursorPoint, PointStyle.RoundActivePoint, 6, HudContrast.Adapt(e.Display, Runtime.Presets.Colors.HighlightColor));
                    break;
                case CursorArrows.AddKink:
                    e.Display.DrawPoint(CursorPoint, PointStyle.Simple, 10, HudContrast.Adapt(e.Display, Runtime.Presets.Colors.HighlightColor));
                    break;
                case CursorArrows.Offset:
                    if (HoverLocation == HoverLocations.CurveSegment)
                        e.Display.DrawLines(CreateLines(), HudContrast.Adapt(e.Display, Runtime.Presets.Colors.CurveHoverAdjacentColor), 1);

                    break;
                case CursorArrows.Offset_Variable:
                    DrawVariableOffsetLines(e.Display);
                    break;
                case CursorArrows.RemovePoint:
                    DrawReferencePoint(e.Display);
                    break;
                case CursorArrows.SetSlopeGrab:
                case CursorArrows.AddSlopeSegment:
                    DrawSlopeSegmentPoint(e.Display);
                    break;
                case CursorArrows.Vertical:
                    if (MouseMode == MouseMode.SetSlope && HoverLocation == HoverLocations.CurveControlPoint)
                        DrawSlopeSegmentPoint(e.Display);
                    break;
                case CursorArrows.Extend:
                    break;

            }
        }

        /// <summary>
        /// The node line is drawn only in Offset mode and is highlighted when the interactions
        /// report a snap. Its end points are always drawn, and the reference dot only while not
        /// dragging.
        /// </summary>
        private void DrawVariableOffsetLines(DisplayPipeline display)
        {
            Color curveColor = WelrolorCurveMouseInteractions.Snapped ? Runtime.Presets.Colors.CurveSegmentHighlight : Runtime.Presets.Colors.CursorColor;
            curveColor = HudContrast.Adapt(display, curveColor);

            Color pointColor = HudContrast.Adapt(display, Runtime.Presets.Colors.CursorColor);

            if (MouseMode == MouseMode.Offset)
                display.DrawLine(WelrolorCurveMouseInteractions.VariableNodeLine, curveColor, 2);

            display.DrawPoint(WelrolorCurveMouseInteractions.VariableNodeLine.To, PointStyle.RoundActivePoint, 4, pointColor);
            display.DrawPoint(WelrolorCurveMouseInteractions.VariableNodeLine.From, PointStyle.RoundActivePoint, 4, pointColor);

            if (!Dragging)
                display.DrawPoint(ReferenceCursorPoint, PointStyle.RoundActivePoint, 2, pointColor);
        }

        private void DrawReferencePoint(DisplayPipeline display)
        {
            if (!Dragging)
                display.DrawPoint(ReferenceCursorPoint, PointStyle.RoundActivePoint, 2, HudContrast.Adapt(display, Runtime.Presets.Colors.CursorColor));
        }
        /// <summary>
        /// Two concentric points, a 7 pixel border under a 5 pixel highlight, so the marker reads
        /// as a ringed dot.
        /// </summary>
        private void DrawSlopeSegmentPoint(DisplayPipeline display)
        {
            display.DrawPoint(CursorPoint, PointStyle.RoundActivePoint, 7, HudContrast.Adapt(display, Runtime.Presets.Colors.PointBorderColor));
            display.DrawPoint(CursorPoint, PointStyle.RoundActivePoint, 5, HudContrast.Adapt(display, Runtime.Presets.Colors.HighlightColor));
        }

        public void InvalidateCursorCache()
        {
            _cursorCache.Invalidate();
        }

        /// <summary>
        /// Stores the binding that OnMouseMove passes by ref to hover detection, which may replace
        /// it.
        /// </summary>
        public void SetActiveBinding(CustomCurveBindableBase customCurveBindableBase)
        {
            if (customCurveBindableBase != _customCurveBindableBase)
                _customCurveBindableBase = customCurveBindableBase;
        }

        /// <summary>
        /// Forgets the hovered targets and the binding, so the next TryEnable counts as a new
        /// target and restarts the cursor animation.
        /// </summary>
        public void CleanCache()
        {
            _customCurveBindableBase = null;
            _lastHoveredCurve = null;
            _lastHoveredPoint = Rhino.Geometry.Point3d.Unset;
            InvalidateCursorCache();
        }

        /// <summary>
        /// Sets the shared detection radius to pixels times the UI screen scale: Small 5, Medium
        /// 15, Large 20. For example, Large with a UI scale of 1.5 gives a radius of 30. Default
        /// and any other value leave the radius unchanged.
        /// </summary>
        public void SetSnapDetection(SnapDetection snapDetection)
        {
            double hoverRadius = 0;
            switch (snapDetection)
            {
                case SnapDetection.Small:
                    hoverRadius = 5.0;
                    break;
                case SnapDetection.Medium:
                    hoverRadius = 15.0;
                    break;
                case SnapDetection.Large:
                    hoverRadius = 20.0;
                    break;
                default: // No change
                    return;
            }

            Runtime.Presets.DetectionRadius.CurrentValue = hoverRadius * UI.Settings.Instance.General.ScreenScale;
        }

        // Updates ScreenScale with the number of world units per pixel of the given viewport near `at`,
        // and derives _arrowScale and _detectionScale from it so the cursor geometry and hover radius
        // are sized in screen pixels regardless of camera distance.
        private void GetModelSpaceScreenScaleAtCursor(RhinoViewport viewport, Rhino.Geometry.Point3d at)
        {
            if (viewport == null || !at.IsValid) return;

            // A failed measurement, NaN, infinity or a near zero value leaves all three scales as
            // they were.
            if (!viewport.GetWorldToScreenScale(at, out double worldUnitsPerPixel)) return;
            if (double.IsNaN(worldUnitsPerPixel) || double.IsInfinity(worldUnitsPerPixel) || worldUnitsPerPixel <= 1e-12) return;

            ScreenScale = worldUnitsPerPixel;

            // Worked example: 0.5 world units per pixel and a UI scale of 1 give 20 / 0.5 * 1 =
            // 40. The next lines cap this at 40 feet expressed in the document unit, as converted
            // by UI.Units.ConvertUnit.
            _arrowScale = 20 / ScreenScale * UI.Settings.Instance.General.ScreenScale;
            UI.Units.ConvertUnit(40, UI.Unit.International_Feet, Runtime.DocumentUnit.Unit, out double _arrowScaleMax);
            _arrowScale = Math.Min(_arrowScaleMax, _arrowScale);
            _detectionScale = ScreenScale;
        }

        /// <summary>
        /// Tears down the current mouse callback. For each active mode it enables the edit mode,
        /// picks a snap radius, resets the hover location (SetSlope keeps its current one), creates
        /// the matching callback and refreshes the HUD. Afterwards every feature base resets its
        /// text box and all views redraw. Disabled shows the system cursor but does not call
        /// Disable, so the overlay handler stays subscribed and returns early on its mode check.
        /// </summary>
        private void SetMouseMode(MouseMode mousemode)
        {
            if (_shapeMouseCallBack != null)
            {
                _shapeMouseCallBack.Enabled = false;
                _shapeMouseCallBack.CleanUpEvents();
            }

            RhinoCommonHelpers.CheckUnit(); // Double-check unit
            MouseMode = mousemode;

            switch (mousemode)
            {
                case MouseMode.Disabled:
                    CursorShown = true;
                    _shapeMouseCallBack.CleanUpEvents();
                    break;
                case MouseMode.Grab:
                    Enable();
                    SetSnapDetection(SnapDetection.Medium);
                    HoverLocation = HoverLocations.CurveSegment;
                    _shapeMouseCallBack = new WelrolorMouseCallback_DragMode() { Enabled = true };
                    Interface.UpdateHUDControlBasedOnCurrentMouseMode();
                    break;
                case MouseMode.Offset:
                    Enable();
                    SetSnapDetection(SnapDetection.Medium);
                    HoverLocation = HoverLocations.CurveSegment;

                    _shapeMouseCallBack = new WelrolorMouseCallBack_OffsetMode() { Enabled = true };
                    Interface.UpdateHUDControlBasedOnCurrentMouseMode();
                    break;
                case MouseMode.PointEdit:
                    Enable();
                    // Point editing uses the large radius, so points are easier to hit than with
                    // the medium radius the other modes use.
                    SetSnapDetection(SnapDetection.Large);
                    HoverLocation = HoverLocations.CurveSegment;
                    _shapeMouseCallBack = new WelrolorMouseCallBack_PointMode() { Enabled = true };
                    Interface.UpdateHUDControlBasedOnCurrentMouseMode();
                    break;
                case MouseMode.SetSlope:
                    Enable();
                    SetSnapDetection(SnapDetection.Medium);
                    _shapeMouseCallBack = new WelrolorMouseCallBack_SetSlopeMode() { Enabled = true };
                    Interface.UpdateHUDControlBasedOnCurrentMouseMode();
                    break;
                case MouseMode.Glue:
                    Enable();
                    SetSnapDetection(SnapDetection.Medium);
                    HoverLocation = HoverLocations.CurveSegment;
                    foreach (var fb in Runtime.ShapeData.GetAllFeatureBases())
                    {
                    }

                    _shapeMouseCallBack = new WelrolorMouseCallBack_GlueMode() { Enabled = true };
                    Interface.UpdateHUDControlBasedOnCurrentMouseMode();
                    break;
            }

            foreach (var fb in Runtime.ShapeData.GetAllFeatureBases())
            {
                fb.ResetTextBox();
            }
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Compares the world distance from testPoint to CursorPointTemporary with the detection
        /// radius divided by _detectionScale and widened by 1.4. Example: a radius of 15 and 0.5
        /// world units per pixel give 15 / 0.5 * 1.4 = 42. A snapDetection other than Default
        /// overrides the shared radius for this test only and is restored afterwards.
        /// </summary>
        public bool CheckIfHovered(Rhino.Geometry.Point3d testPoint, SnapDetection snapDetection = SnapDetection.Default)
        {
            var originalHoverRadius = Runtime.Presets.DetectionRadius.CurrentValue;
            if (snapDetection != SnapDetection.Default)
                SetSnapDetection(snapDetection);

            // No scale has been measured yet, so nothing counts as hovered.
            if (_detectionScale <= 0) return false;

            double screenTest = testPoint.DistanceTo(CursorPointTemporary);
            double screenCursor = (Runtime.Presets.DetectionRadius.CurrentValue / _detectionScale) * 1.4;

            if (snapDetection != SnapDetection.Default)
                Runtime.Presets.DetectionRadius.CurrentValue = originalHoverRadius;

            return screenTest <= screenCursor;
        }

        /// <summary>
        /// True when any Rhino command other than GetPointProxy is running. Hover snapping
        /// therefore stays off during commands but still works during that point pick.
        /// </summary>
        public bool CheckIfInCommand()
        {
            Guid cmdid = RhinoDoc.ActiveDoc.ActiveCommandId;
            Guid referenceId = Rhino.Commands.Command.LookupCommandId("GetPointProxy", true);
            if (Rhino.Commands.Command.InCommand() && cmdid != referenceId)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Snaps the cursor to a control point. It fails inside a command, with no curve, with an
        /// unset point, or when the point is outside the hover radius measured in the current mouse
        /// view. On success it moves the cursor there, hides the system cursor, restarts the
        /// animation if needed and enables the mode; samecursor reports the same hover location and
        /// point as last time.
        /// </summary>
        public bool TryEnable(Rhino.Geometry.Point3d targetPoint, CustomCurve customCurve, HoverLocations hoverlocation, out bool samecursor)
        {
            samecursor = false;
            if (CheckIfInCommand()) { return false; }

            if (customCurve == null || targetPoint == Rhino.Geometry.Point3d.Unset) return false;

            // Update ScreenScale and _arrowScale to match this viewport's camera before we make a
            // hover-radius decision; otherwise the pixel threshold below is computed against the
            // last viewport that fired MouseMove.
            GetModelSpaceScreenScaleAtCursor(WelrolorMouseCallbackEventArgs?.View?.ActiveViewport, targetPoint);

            if (!CheckIfHovered(targetPoint)) return false;

            // Computed before HoverLocation changes below, so it compares against the previous
            // location.
            samecursor = hoverlocation == HoverLocation && targetPoint == _lastHoveredPoint;

            // Switch to CurveControlPoint unless the whole curve is hovered.
            if (HoverLocation != HoverLocations.WholeCurve)
                HoverLocation = HoverLocations.CurveControlPoint;

            CursorPoint = targetPoint;
            _lastHoveredPoint = targetPoint;
            CursorShown = false;

            // Shake if the same cursor
            if (samecursor)
            {
                if (!CursorAnimation.Started)
                {
                    CursorAnimation.RestartAnimation();
                }
            }
            else
            {
                CursorAnimation.RestartAnimation();
            }

            Enable(); // Mode on regardless of its current state, needs to update

            return true;
        }

        /// <summary>
        /// Snaps the cursor onto a curve segment. Unlike the point overload it makes no hover
        /// distance test. samecursor is true when the hover location is unchanged and not None, or
        /// when this is the same curve as last time. The cursor moves to CursorPointTemporary only
        /// when that is set.
        /// </summary>
        public bool TryEnable(CustomCurve shapeCurve, HoverLocations hoverlocation, out bool samecursor)
        {
            samecursor = false;
            if (CheckIfInCommand()) { return false; }
            if (shapeCurve == null) return false;

            // Make sure ScreenScale / _arrowScale reflect the hovering viewport's camera before
            // making the cursor position decision below.
            var referencePoint = CursorPointTemporary.IsValid ? CursorPointTemporary : CursorPoint;
            GetModelSpaceScreenScaleAtCursor(WelrolorMouseCallbackEventArgs?.View?.ActiveViewport, referencePoint);

            samecursor = (HoverLocation != HoverLocations.None && hoverlocation == HoverLocation) || _lastHoveredCurve == shapeCurve;

            // Switch from a control point back to CurveSegment.
            if (HoverLocation == HoverLocations.CurveControlPoint)
                HoverLocation = HoverLocations.CurveSegment;

            if (CursorPointTemporary != Rhino.Geometry.Point3d.Unset)
                CursorPoint = CursorPointTemporary;

            CursorShown = false;

            _lastHoveredCurve = shapeCurve;

            // Shake if the same cursor
            if (samecursor)
            {
                if (!CursorAnimation.Started)
                {
                    CursorAnimation.RestartAnimation();
                }
            }
            else
            {
                CursorAnimation.RestartAnimation();
            }

            Enable(); // Mode on regardless of its current state, needs to update

            return true;
        }

        /// <summary>
        /// Refreshes the scale for the current mouse view, then applies the shared radius without
        /// overriding it. Invalid points are never in range.
        /// </summary>
        public bool IsPointWithinHoverRadius(Rhino.Geometry.Point3d testPoint)
        {
            if (!testPoint.IsValid) return false;

            // Hover-radius threshold should reflect the viewport under the cursor, not whichever
            // viewport fired its last MouseMove.
            GetModelSpaceScreenScaleAtCursor(WelrolorMouseCallbackEventArgs?.View?.ActiveViewport, testPoint);

            return CheckIfHovered(testPoint, SnapDetection.Default);
        }

        /// <summary>
        /// Unhooks the handlers, clears the hover lists and cursor state, ends any drag (raising
        /// DraggingEnded), shows the system cursor, stops the animation and unselects riblines on
        /// every path. Calling it while already disabled only repeats the resets, because removing
        /// an unsubscribed handler has no effect in C#.
        /// </summary>
        public void Disable()
        {
            // Decided before anything is reset, since these checks read values cleared below; a
            // redraw is queued only if something could have been visible.
            bool needsRedraw = Enabled
                               || CursorPoint != Rhino.Geometry.Point3d.Unset
                               || WelrolorCurveMouseInteractions.CurveHovered != null
                               || WelrolorCurveMouseInteractions.BoundaryHovered != null;

            Rhino.Commands.Command.BeginCommand -= Command_BeginCommand;
            DisplayPipeline.DrawOverlay -= OnDrawOverlay;

            Settings.Instance.Events.EscapeKeyPressed -= Events_EscapeKeyPressed;

            WelrolorCurveMouseInteractions.HoveredCurves.Clear();
            WelrolorCurveMouseInteractions.AffectedCurves.Clear();
            WelrolorCurveMouseInteractions.UnaffectedCurves.Clear();

            CursorPoint = Rhino.Geometry.Point3d.Unset;
            CursorPlane = Rhino.Geometry.Plane.Unset;
            CursorPointTemporary = Rhino.Geometry.Point3d.Unset;
            WelrolorCurveMouseInteractions.CurveHovered = null;
            WelrolorCurveMouseInteractions.BoundaryHovered = null;
            Dragging = false;
            CursorShown = true;
            Enabled = false;

            CursorAnimation.Stop();
            CleanCache();

            foreach (var fb in Runtime.ShapeData.GetAllFeatureBases())
            {
                if (fb is WelrolorPath path)
                {
                    path.RiblineGroup.UnselectAll();
                }
            }

            InvalidateCursorCache();

            if (needsRedraw)
            {
                // Defer the redraw - the caller is often mid mouse-handling.
                QueueRedraw();
            }
        }

        /// <summary>
        /// Any command except GetPointProxy, or one whose English name contains snap in any letter
        /// case, turns the edit mode off so the cursor does not linger while the command runs.
        /// </summary>
        private void Command_BeginCommand(object sender, CommandEventArgs e)
        {
            List<string> commandsToIgnore = new List<string>() { "GetPointProxy" };

            bool contains = commandsToIgnore.Contains(e.CommandEnglishName, StringComparer.OrdinalIgnoreCase);

            bool containsSnap = e.CommandEnglishName.Contains("snap", StringComparison.OrdinalIgnoreCase);

            if (!contains && !containsSnap)
            {
                Disable();
            }
        }

        private void DelayToRedraw(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Projects both candidates, and the far end of the frustum line under the mouse, into
        /// client pixel coordinates. It returns true when new_pt is strictly nearer on screen, so
        /// ties go to the original. It uses the GetPoint mouse data when present and otherwise the
        /// plain mouse view and viewport point.
        /// </summary>
        public bool CheckIfNewPointIsCloser(Rhino.Geometry.Point3d original_pt, Rhino.Geometry.Point3d new_pt)
        {
            WelrolorMouseCallbackEventArgs currentEventArg = WelrolorMouseCallbackEventArgs;
            Rhino.Geometry.Point2d original;
            Rhino.Geometry.Point2d test;
            Rhino.Geometry.Point2d nextpoint;

            if (currentEventArg.GetPointMouse != null)
            {
                currentEventArg.GetPointMouse.Viewport.GetCameraFrame(out Plane plane);

                currentEventArg.GetPointMouse.Viewport.GetFrustumLine(currentEventArg.GetPointMouse.WindowPoint.X, currentEventArg.GetPointMouse.WindowPoint.Y, out Rhino.Geometry.Line frustum_line);
                // PointAt(1) is the line's end point; only its screen position matters, and that
                // is the mouse location.
                Rhino.Geometry.Point3d point_on_line = frustum_line.PointAt(1);

                original = currentEventArg.GetPointMouse.Viewport.WorldToClient(original_pt);
                test = currentEventArg.GetPointMouse.Viewport.WorldToClient(point_on_line);
                nextpoint = currentEventArg.GetPointMouse.Viewport.WorldToClient(new_pt);
                double originaldistance = test.DistanceTo(original);

                double newPointDistance = test.DistanceTo(nextpoint);
                return newPointDistance < originaldistance;
            }
            else
            {
                currentEventArg.Mouse.View.ActiveViewport.GetCameraFrame(out Plane plane);

                currentEventArg.Mouse.View.ActiveViewport.GetFrustumLine(currentEventArg.ViewportPoint.X, currentEventArg.ViewportPoint.Y, out Rhino.Geometry.Line frustum_line);
                Rhino.Geometry.Point3d point_on_line = frustum_line.PointAt(1);

                original = currentEventArg.Mouse.View.ActiveViewport.WorldToClient(original_pt);
                test = currentEventArg.Mouse.View.ActiveViewport.WorldToClient(point_on_line);
                nextpoint = currentEventArg.Mouse.View.ActiveViewport.WorldToClient(new_pt);
                double originaldistance = test.DistanceTo(original);

                double newPointDistance = test.DistanceTo(nextpoint);
                return newPointDistance < originaldistance;
            }
        }

        private void CheckIfCursorIsAtRest()
        {
            if (CursorArrow == CursorArrows.OneSide) return;

            if (WelrolorCurveMouseInteractions.MouseDownPoint.DistanceToSquared(Runtime.WelrolorEditMode.CursorPoint) < 0.001)
            {
                if (CursorArrow == CursorArrows.OneSide)
                    CursorArrow = CursorArrows.FourSides;
            }
        }

        /// <summary>
        /// Builds the two guide lines of the offset cursor. The template lines at y = ±0.5 get a
        /// quarter turn, so they run along local Y at x = ∓0.5. They are scaled by 1.35 times
        /// _arrowScale and placed in a plane whose Y axis is the mouse-down tangent and whose X
        /// axis is that tangent crossed with world Z, giving two lines parallel to the tangent on
        /// either side of the cursor. The clone keeps the template unchanged.
        /// </summary>
        private Rhino.Geometry.Line[] CreateLines()
        {
            var _crossDirection = Rhino.Geometry.Vector3d.CrossProduct(WelrolorCurveMouseInteractions.MouseDownTangent, Rhino.Geometry.Vector3d.ZAxis);
            var _lineLengthPlane = new Plane(Runtime.WelrolorEditMode.CursorPoint, _crossDirection, WelrolorCurveMouseInteractions.MouseDownTangent);
            Rhino.Geometry.Transform _lineTransform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, _lineLengthPlane);


            int multiplier = 0;
            Rhino.Geometry.Transform roationTransform = Rhino.Geometry.Transform.Rotation((Math.PI / 2) + multiplier, new Rhino.Geometry.Point3d(0, 0, 0));
            Rhino.Geometry.Transform LineScale = Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, _arrowScale * 1.35);

            var new_lines = _lines.Clone() as Rhino.Geometry.Line[];



            for (int i = 0; i < new_lines.Length; i++)
            {
                new_lines[i].Transform(roationTransform);
                new_lines[i].Transform(LineScale);
                new_lines[i].Transform(_lineTransform);
            }
            return new_lines;
        }

        /// <summary>
        /// Builds the cursor curves for the current CursorArrow. Add point, add kink, remove point
        /// and add slope segment return their own shapes. The other types set how many copies of
        /// the arrow to place (SidesToView), the placement plane, a rotation offset d_offset and
        /// optional shifts, then share the loop below. Double-directional types return each arrow
        /// plus a copy moved into a second plane.
        /// </summary>
        private Rhino.Geometry.Curve[] CreateCursor(DrawEventArgs e)
        {
            Runtime.WelrolorEditMode.CursorPlane.Origin = Runtime.WelrolorEditMode.CursorPoint;




            // Scratch buffer reused between calls; it is reallocated only when the template length
            // changes.
            if (_transformedArrowPoints == null || _transformedArrowPoints.Length != _arrows.Length)
            {
                _transformedArrowPoints = new Rhino.Geometry.Point3d[_arrows.Length];
            }

            // Both translations act on the template before scaling, so they are in template units.
            // For example, a 0.5 shift moves the arrow base from y 0.5 to 1.0 and the tip from 1.6
            // to 2.1.
            Rhino.Geometry.Transform OffsetTransform = Rhino.Geometry.Transform.Translation(new Rhino.Geometry.Vector3d(0, (AnimatedOffset), 0));
            Rhino.Geometry.Transform OffsetTransform2 = Rhino.Geometry.Transform.Translation(new Rhino.Geometry.Vector3d(0, 0, 0));
            Rhino.Geometry.Transform ScaleTransform = Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, _arrowScale);

            bool doubleDirectional = false;

            if (Dragging)
            {
                CheckIfCursorIsAtRest();
            }

            var plane_transform = Rhino.Geometry.Transform.Identity;
            var plane_transform2 = Rhino.Geometry.Transform.Identity;
            int SidesToView = 4;
            double d_offset = 0;
            switch (CursorArrow)
            {
                case CursorArrows.AddSlopeSegment:
                    return CreateAddSegmentPointCursor();
                case CursorArrows.SetSlopeGrab:
                    if (Dragging)
                    {
                        WelrolorCurveMouseInteractions.HoverToSlopeSegmentPoints(_shapeMouseCallBack.EventArgs, out var segIndex);
                    }
                    SidesToView = 1;
                    // Each arrow lands on local +X of its plane (see the rotation below with
                    // d_offset π). The in plane points along the reversed incoming direction, or
                    // along the outgoing one when there is no incoming direction; the out plane
                    // points along the outgoing direction.
                    var slopeInPlane = new Plane(Runtime.WelrolorEditMode.CursorPoint, WelrolorCurveMouseInteractions.In_Direction == Rhino.Geometry.Vector3d.Unset ? WelrolorCurveMouseInteractions.Out_Direction : WelrolorCurveMouseInteractions.In_Direction * -1, Rhino.Geometry.Vector3d.CrossProduct(WelrolorCurveMouseInteractions.In_Direction, Rhino.Geometry.Vector3d.ZAxis));
                    var slopeOutPlane = new Plane(Runtime.WelrolorEditMode.CursorPoint, WelrolorCurveMouseInteractions.In_Direction == Rhino.Geometry.Vector3d.Unset ? Rhino.Geometry.Vector3d.Unset : WelrolorCurveMouseInteractions.Out_Direction, Rhino.Geometry.Vector3d.CrossProduct(WelrolorCurveMouseInteractions.Out_Direction, Rhino.Geometry.Vector3d.ZAxis));
                    plane_transform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, slopeInPlane);
                    plane_transform2 = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, slopeOutPlane);
                    ScaleTransform = Rhino.Geometry.Transform.Scale(new Rhino.Geometry.Point3d(0, 0, 0), this._arrowScale * .9);
                    d_offset = Math.PI;
                    doubleDirectional = true;
                    break;
                case CursorArrows.Vertical:
                    {
                        Plane cameraPlane;
                        Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.GetCameraFrame(out cameraPlane);
                        var vector = cameraPlane.ZAxis;
                        // Turns world YZ about X by the camera's heading, found from the camera Z
                        // axis projected onto XY, its dot product with world X, and the sign of
                        // its Y component. That plane is then mapped to the cursor plane, and the
                        // two sides point opposite ways.
                        var negative = vector.Y < 0 ? true : false;
                        var vector2 = new Rhino.Geometry.Vector3d(vector.X, vector.Y, 0);
                        var angle = System.Math.Acos(vector2 * Rhino.Geometry.Vector3d.XAxis);
                        var groundPlane = Plane.WorldYZ;
                        groundPlane.Rotate((Math.PI / 2) - angle, Rhino.Geometry.Vector3d.XAxis * (negative == true ? -1 : 1));
                        plane_transform = Rhino.Geometry.Transform.PlaneToPlane(groundPlane, Runtime.WelrolorEditMode.CursorPlane);
                        SidesToView = 2;
                        d_offset = 0;
                        break;
                    }
                case CursorArrows.FourSides:
                    plane_transform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, Runtime.WelrolorEditMode.CursorPlane);
                    SidesToView = 4;
                    // Four arrows at quarter turns, rotated to follow the angle of the cursor
                    // plane's X axis in world XY.
                    d_offset = System.Math.Atan2(Runtime.WelrolorEditMode.CursorPlane.XAxis.Y, Runtime.WelrolorEditMode.CursorPlane.XAxis.X);
                    break;
                case CursorArrows.OneSide:
                    {
                        plane_transform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, Runtime.WelrolorEditMode.CursorPlane);
                        SidesToView = 1;
                        // d_offset is the angle from the cursor to the mouse-down point. The
                        // rotation below adds π/2 to the template's +Y direction, so the single
                        // arrow points the opposite way, away from the mouse-down point, in the
                        // cursor plane's frame.
                        var direction = WelrolorCurveMouseInteractions.MouseDownPoint - Runtime.WelrolorEditMode.CursorPoint;
                        d_offset = System.Math.Atan2(direction.Y, direction.X);
                        ScaleTransform = Rhino.Geometry.Transform.Scale(new Rhino.Geometry.Point3d(0, 0, 0), _arrowScale * (1.35)); // Magic number
                        break;
                    }
                case CursorArrows.Offset:
                    {
                        OffsetTransform2 = Rhino.Geometry.Transform.Translation(new Rhino.Geometry.Vector3d(0, .5, 0));
                        SidesToView = 2;
                        // Two arrows along ±OffsetDirection (local X), with the tangent as local
                        // Y, each pushed 0.5 template units out from the cursor.
                        var plane = new Plane(Runtime.WelrolorEditMode.CursorPoint, WelrolorCurveMouseInteractions.OffsetDirection, WelrolorCurveMouseInteractions.MouseDownTangent);
                        plane_transform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane);
                        d_offset = 0;
                        break;
                    }
                case CursorArrows.Offset_Variable:
                    if (Dragging)
                        _direction = Vector3d.Multiply(Runtime.WelrolorEditMode.CursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint, WelrolorCurveMouseInteractions.OffsetDirection) > 0 ? true : false;
                    else
                        _direction = false;

                    OffsetTransform2 = Rhino.Geometry.Transform.Translation(new Rhino.Geometry.Vector3d(0, .5, 0));
                    SidesToView = 1;
                    // The arrows at the From and To ends of the node line face opposite ways along
                    // OffsetDirection and swap when _direction flips.
                    var fromPlane = new Plane(WelrolorCurveMouseInteractions.VariableNodeLine.From, WelrolorCurveMouseInteractions.OffsetDirection * (_direction ? -1 : 1), WelrolorCurveMouseInteractions.MouseDownTangent);
                    var toPlane = new Plane(WelrolorCurveMouseInteractions.VariableNodeLine.To, WelrolorCurveMouseInteractions.OffsetDirection * (_direction ? 1 : -1), WelrolorCurveMouseInteractions.MouseDownTangent);
                    plane_transform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, fromPlane);
                    plane_transform2 = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, toPlane);


                    ScaleTransform = Rhino.Geometry.Transform.Scale(new Rhino.Geometry.Point3d(0, 0, 0), _arrowScale * (.9)); // Magic number
                    d_offset = Math.PI;
                    doubleDirectional = true;
                    break;
                case CursorArrows.AddPoint:
                case CursorArrows.AddKink:
                    return CreateAddPointCursor();
                case CursorArrows.RemovePoint:
                    return CreateRemovePointCursor();

            }

            PolylineCurve[] optimized_cursor = new PolylineCurve[SidesToView];
            for (int i = 0; i < SidesToView; i++)
            {
                // Angle = 2π/SidesToView * (i + 1) + π/2 + d_offset. Four sides give quarter
                // turns, two sides give π and 2π, and one side gives 2π, leaving only π/2 +
                // d_offset. Example with one side and d_offset π: the template's +Y turns to local
                // +X.
                Rhino.Geometry.Transform rotationTransformMulti = Rhino.Geometry.Transform.Rotation((Math.PI / (SidesToView / 2.0)) * (i + 1) + (Math.PI / 2) + d_offset, new Rhino.Geometry.Point3d(0, 0, 0));



                System.Array.Copy(_arrows, _transformedArrowPoints, _arrows.Length);

                // Perform all transformations on each point
                for (int j = 0; j < _arrows.Length; j++)
                {
                    // Order matters: shift along the template axis, scale, rotate about the
                    // origin, then move into the placement plane. Shifting after the rotation
                    // would move every arrow the same way instead of outward.
                    _transformedArrowPoints[j].Transform(OffsetTransform2);
                    _transformedArrowPoints[j].Transform(OffsetTransform);
                    _transformedArrowPoints[j].Transform(ScaleTransform);
                    _transformedArrowPoints[j].Transform(rotationTransformMulti);
                    _transformedArrowPoints[j].Transform(plane_transform);
                }

                // Copy the transformed points into a new array for the curve
                var tpoints = new Rhino.Geometry.Point3d[_arrows.Length];
                System.Array.Copy(_transformedArrowPoints, tpoints, _arrows.Length);
                optimized_cursor[i] = new PolylineCurve(tpoints);
            }

            if (doubleDirectional)
            {
                var doubleDirectionCursor = new PolylineCurve[SidesToView * 2];
                // With one side, the step of 2 visits only index 0. Each copy is taken back out of
                // the first plane with the inverse transform and placed by plane_transform2, so
                // both ends show the same local shape; the output order is the original, then the
                // copy.
                for (int i = 0; i < optimized_cursor.Length; i += 2)
                {
                    var dCursor = new PolylineCurve(optimized_cursor[i]);
                    plane_transform.TryGetInverse(out Transform result);
                    dCursor.Transform(result);
                    dCursor.Transform(plane_transform2);
                    doubleDirectionCursor[i * 2] = optimized_cursor[i];
                    doubleDirectionCursor[(i * 2) + 1] = dCursor;
                }
                return doubleDirectionCursor;
            }

            return optimized_cursor;
        }

        /// <summary>
        /// Four narrow quadrilaterals, each running diagonally from near the origin to about (-6,
        /// 6) template units, rotated by quarter turns into a cross. They are scaled by 0.15 times
        /// _arrowScale and placed in a plane facing the camera, using reversed camera X and Y.
        /// Returns null unless a control point is hovered, and OnDrawOverlay then draws a point
        /// instead.
        /// </summary>
        private Rhino.Geometry.Curve[] CreateRemovePointCursor()
        {
            if (HoverLocation != HoverLocations.CurveControlPoint) return null;

            Rhino.Geometry.Transform Rhino_kink_pt_sc = Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, this._arrowScale * 0.15);
            var reverseX = -_shapeMouseCallBack.EventArgs.View.ActiveViewport.CameraX;
            var reverseY = -_shapeMouseCallBack.EventArgs.View.ActiveViewport.CameraY;

            var plane = new Plane(Runtime.WelrolorEditMode.CursorPoint, reverseX, reverseY);
            Transform planeTransform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane);

            int pt_scale = 2;


            var _kinkPt1 = new Rhino.Geometry.Point3d(-2.97 * pt_scale, 3.11 * pt_scale, 0);
            var _kinkPt2 = new Rhino.Geometry.Point3d(0.19 * pt_scale, 0.19 * pt_scale, 0);
            var _kinkPt3 = new Rhino.Geometry.Point3d(-0.19 * pt_scale, -0.19 * pt_scale, 0);
            var _kinkPt4 = new Rhino.Geometry.Point3d(-3.11 * pt_scale, 2.97 * pt_scale, 0);

            Rhino.Geometry.Curve[] kinkPt_polyline = new Rhino.Geometry.Curve[4];
            for (int i = 1; i < 5; i++)
            {
                var _kinkDisplay = new PolylineCurve(new Rhino.Geometry.Point3d[] { _kinkPt1, _kinkPt2, _kinkPt3, _kinkPt4, _kinkPt1 });
                var kinkRotationTransform = Rhino.Geometry.Transform.Rotation((Math.PI / 2) * i, new Rhino.Geometry.Point3d(0, 0, 0));
                _kinkDisplay.Transform(kinkRotationTransform);
                kinkPt_polyline[i - 1] = _kinkDisplay;
            }

            foreach (var kink in kinkPt_polyline)
            {
                kink.Transform(Rhino_kink_pt_sc);
                kink.Transform(planeTransform);
            }

            return kinkPt_polyline;
        }

        /// <summary>
        /// Four thin tapered spokes around the cursor. At zoom 1 each runs from x -14 to -5.25 with
        /// half widths 0.42 and 0.175. They get quarter-turn rotations, a scale of 0.1 times
        /// _arrowScale and the cursor plane with both axes reversed, and AnimatedOffset lengthens
        /// them through the zoom factor. offset is 0 on this path because only AddPoint or AddKink
        /// change it.
        /// </summary>
        private Rhino.Geometry.Curve[] CreateAddSegmentPointCursor()
        {
            Rhino.Geometry.Transform Rhino_kink_pt_sc = Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, this._arrowScale * 0.1);

            var reverseX = -Runtime.WelrolorEditMode.CursorPlane.XAxis;
            var reverseY = -Runtime.WelrolorEditMode.CursorPlane.YAxis;
            var plane = new Plane(Runtime.WelrolorEditMode.CursorPoint, reverseX, reverseY);
            Transform planeTransform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane);

            double pt_scale = 3.5;
            double zoom = AnimatedOffset + 1;
            double offset = CursorArrow == CursorArrows.AddPoint ? 0 :
                CursorArrow == CursorArrows.AddKink ? 2.5 * (UI.Settings.Instance.General.ScreenScale) : 0;

            Rhino.Geometry.Point3d _kinkPt1 = new Rhino.Geometry.Point3d((-4 * pt_scale * zoom) - offset, (.12) * pt_scale * zoom, 0);
            Rhino.Geometry.Point3d _kinkPt2 = new Rhino.Geometry.Point3d((-1.5 * pt_scale * zoom) - offset, (.05 * pt_scale * zoom), 0);
            Rhino.Geometry.Point3d _kinkPt3 = new Rhino.Geometry.Point3d((-1.5 * pt_scale * zoom) - offset, -(.05 * pt_scale * zoom), 0);
            Rhino.Geometry.Point3d _kinkPt4 = new Rhino.Geometry.Point3d((-4 * pt_scale * zoom) - offset, -(.12) * pt_scale * zoom, 0);

            Rhino.Geometry.Curve[] kinkPt_polyline = new Rhino.Geometry.Curve[4];
            for (int i = 1; i < 5; i++)
            {
                var _kinkDisplay = new PolylineCurve(new Rhino.Geometry.Point3d[] { _kinkPt1, _kinkPt2, _kinkPt3, _kinkPt4, _kinkPt1 });
                var kinkRotationTransform = Rhino.Geometry.Transform.Rotation((Math.PI / 2) * i, new Rhino.Geometry.Point3d(0, 0, 0));
                _kinkDisplay.Transform(kinkRotationTransform);
                _kinkDisplay.Transform(Rhino_kink_pt_sc);
                _kinkDisplay.Transform(planeTransform);
                kinkPt_polyline[i - 1] = _kinkDisplay;
            }

            return kinkPt_polyline;
        }

        /// <summary>
        /// Same spoke shape with pt_scale 2 (x -8 to -3 at zoom 1) and a 0.15 scale, facing the
        /// camera through reversed camera X and Y. For AddKink every spoke moves 2.5 times the UI
        /// screen scale further out, leaving a larger gap in the middle. Returns null while the
        /// callback has no event args.
        /// </summary>
        private Rhino.Geometry.Curve[] CreateAddPointCursor()
        {
            if (_shapeMouseCallBack.EventArgs == null) return null;

            Rhino.Geometry.Transform Rhino_kink_pt_sc = Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, this._arrowScale * 0.15);


            var reverseX = -_shapeMouseCallBack.EventArgs.View.ActiveViewport.CameraX;
            var reverseY = -_shapeMouseCallBack.EventArgs.View.ActiveViewport.CameraY;
            var plane = new Plane(Runtime.WelrolorEditMode.CursorPoint, reverseX, reverseY);
            Transform planeTransform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane);

            int pt_scale = 2;
            double zoom = AnimatedOffset + 1;
            double offset = CursorArrow == CursorArrows.AddPoint ? 0 :
                CursorArrow == CursorArrows.AddKink ? 2.5 * (UI.Settings.Instance.General.ScreenScale) : 0;


            Rhino.Geometry.Point3d _kinkPt1 = new Rhino.Geometry.Point3d((-4 * pt_scale * zoom) - offset, (.12) * pt_scale * zoom, 0);
            Rhino.Geometry.Point3d _kinkPt2 = new Rhino.Geometry.Point3d((-1.5 * pt_scale * zoom) - offset, (.05 * pt_scale * zoom), 0);
            Rhino.Geometry.Point3d _kinkPt3 = new Rhino.Geometry.Point3d((-1.5 * pt_scale * zoom) - offset, -(.05 * pt_scale * zoom), 0);
            Rhino.Geometry.Point3d _kinkPt4 = new Rhino.Geometry.Point3d((-4 * pt_scale * zoom) - offset, -(.12) * pt_scale * zoom, 0);

            Rhino.Geometry.Curve[] kinkPt_polyline = new Rhino.Geometry.Curve[4];
            for (int i = 1; i < 5; i++)
            {
                var _kinkDisplay = new PolylineCurve(new Rhino.Geometry.Point3d[] { _kinkPt1, _kinkPt2, _kinkPt3, _kinkPt4, _kinkPt1 });
                var kinkRotationTransform = Rhino.Geometry.Transform.Rotation((Math.PI / 2) * i, new Rhino.Geometry.Point3d(0, 0, 0));
                _kinkDisplay.Transform(kinkRotationTransform);
                kinkPt_polyline[i - 1] = _kinkDisplay;
            }

            foreach (var kink in kinkPt_polyline)
            {
                kink.Transform(Rhino_kink_pt_sc);
                kink.Transform(planeTransform);
            }

            return kinkPt_polyline;
        }

        /// <summary>
        /// Template in template units: a closed eight-point outline (the first point repeated) with
        /// a stem from y 0.5 to about 1.1 and a head tipped at (0, 1.6), so the arrow points along
        /// +Y from just off the origin. The two lines cross x -1 to 1 at y ±0.5 and serve
        /// CreateLines.
        /// </summary>
        private void CreateArrow()
        {
            var line = new Rhino.Geometry.Line(new Rhino.Geometry.Point3d(1, .5, 0), new Rhino.Geometry.Point3d(-1, .5, 0));
            var line2 = new Rhino.Geometry.Line(new Rhino.Geometry.Point3d(1, -.5, 0), new Rhino.Geometry.Point3d(-1, -.5, 0));
            var point2 = new Rhino.Geometry.Point3d(-.12, .5, 0);
            var point3 = new Rhino.Geometry.Point3d(.12, .5, 0);
            var point4 = new Rhino.Geometry.Point3d(.09, 1.1, 0);
            var point5 = new Rhino.Geometry.Point3d(.3, 1.05, 0);
            var point6 = new Rhino.Geometry.Point3d(0, 1.6, 0);
            var point7 = new Rhino.Geometry.Point3d(-.3, 1.05, 0);
            var point8 = new Rhino.Geometry.Point3d(-.09, 1.1, 0);

            _lines = new Line[2] { line, line2 };
            _arrows = new Rhino.Geometry.Point3d[8] { point2, point3, point4, point5, point6, point7, point8, point2 };
        }

        /// <summary>
        /// Stores the event for the other methods, then refreshes hover state only while no mouse
        /// button is held, so hover targets stay fixed during a drag. In Glue mode riblines are
        /// searched instead, and only when exactly one terrain exists.
        /// </summary>
        public void OnMouseMove(WelrolorMouseCallbackEventArgs e)
        {
            WelrolorMouseCallbackEventArgs = e;

            StopDetectingHover = Interface.SketchWidget?.Visible ?? false;

            if (StopDetectingHover)
                return;

            if (Interface.SketchWidget?.Visible ?? false)
            {
                Runtime.WelrolorEditMode.Disable();
                return;
            }

            if (MouseMode != MouseMode.Glue)
            {
                if (!e.LeftButtonDown && !e.RightButtonDown)
                    WelrolorCurveMouseInteractions.SetHoverToClosestCustomCurveAndBoundaries(ref _customCurveBindableBase, e);
            }
            else
            {
                if (!e.LeftButtonDown && !e.RightButtonDown)
                {
                    if (Runtime.ShapeData.Terrain?.Count == 1)
                    {
                        WelrolorCurveMouseInteractions.FindHoveringRibline(e);
                    }
                }
            }
        }

        /// <summary>
        /// Starts true to match a visible system cursor.
        /// </summary>
        private static bool _cursorShown = true;

    }
}
