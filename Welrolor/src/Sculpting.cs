/*
 * Lets the user sculpt a mesh interactively in the Rhino viewport. A mouse callback casts the
 * cursor ray onto the mesh and finds the vertices inside a brush sphere through an RTree of vertex
 * positions. It weights them with a cosine falloff and then pushes them (Normal mode along world
 * Z, other modes along the hit normal), smooths them toward their neighbours (Shift), or in Grab
 * mode paints a selection and drags it horizontally (Ctrl). A display conduit draws whatever the
 * callback writes into its fields. Each stroke's pre-edit positions go onto an undo stack, and
 * Cleanup writes the result back to the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using UI;
using OpenGL;
using BrushWidget = UI.BrushWidget;
using Color = Eto.Drawing.Color;
using Control = Eto.Forms.Control;
using Point = Eto.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Welrolor;

/// <summary>
/// Static brush bindings here are read on every brush query by the nested callback, so a change to
/// BrushSize, BrushStrength or BrushFalloff takes effect on the next mouse move or press.
/// </summary>
public class Sculpting
{
    /// <summary>
    /// Mode drives every branch: Normal moves vertices along world Z, Grab selects and drags, and
    /// any other value moves them along the hit normal.
    /// </summary>
    public class SculptSettings
    {
        public SculptBrushMode Mode { get; set; } = SculptBrushMode.Normal;
    }

    /// <summary>
    /// Has no hit testing of its own; it draws only from the public fields that SculptMouseCallBack
    /// fills in UpdateConduit and UpdateGrab, and reads Sculpting.Settings.Mode itself to choose
    /// what to show.
    /// </summary>
    public class SculptConduit : DisplayConduit
    {
        public Mesh Mesh;
        /// <summary>
        /// When false, DrawOverlay returns right after any grab selection, so the circles, hints,
        /// arrow and influence points all vanish.
        /// </summary>
        public bool HasHit = false;
        public Circle BrushCircle;
        public Circle FalloffCircle;
        /// <summary>
        /// Parallel to HighlightedWeights, index for index; the weighted points are drawn only
        /// while both lists have the same count.
        /// </summary>
        public List<Point3d> HighlightedPoints = new();
        public List<double> HighlightedWeights = new();
        /// <summary>
        /// Current positions of the grab selection, cleared and refilled on every update so that
        /// additions, removals and drags show live.
        /// </summary>
        public List<Point3d> SelectedPoints = new();
        /// <summary>
        /// Set to Vector3d.Unset to hide the arrow; it is drawn only when valid and of non-zero
        /// length.
        /// </summary>
        public Vector3d DirectionVector;
        public Point3d DirectionOrigin;
        public bool ReverseDirection = false;
        /// <summary>
        /// True only during a Ctrl-drag grab; it shrinks the selection dots and hides the key
        /// hints.
        /// </summary>
        public bool IsGrabbing = false;
        /// <summary>
        /// True while the left button is held, in any mode; it suppresses the weighted influence
        /// points.
        /// </summary>
        public bool IsSculpting = false;

        protected override void PostDrawObjects(DrawEventArgs e)
        {
        }

        /// <summary>
        /// Draw order matters: the grab selection is drawn even without a hit, the brush overlay
        /// only with one, and the influence points last and only outside grab mode and outside an
        /// active stroke.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            var ink = HudContrast.Ink(e.Display);

            // Draw selected points in grab mode, both while selecting and while grabbing
            if (Sculpting.Settings.Mode == SculptBrushMode.Grab && SelectedPoints.Count > 0)
            {
                // Selection dots shrink from 1.5 to 1.0 while they are being dragged.
                var selectedSize = IsGrabbing ? 1.0f : 1.5f;
                var selectedColor = HudContrast.Adapt(e.Display, System.Drawing.Color.FromArgb(255, 255, 180, 0));
                for (int i = 0; i < SelectedPoints.Count; i++)
                {
                    e.Display.DrawPoint(SelectedPoints[i], PointStyle.Simple, selectedSize, selectedColor);
                }
            }

            if (!HasHit) return;

            e.Display.DrawCircle(BrushCircle, ink, 2);
            // The inner circle uses the same ink at half alpha (128 of 255) to mark the
            // full-strength zone.
            e.Display.DrawCircle(FalloffCircle, System.Drawing.Color.FromArgb(128, ink), 1);

            if (Sculpting.Settings.Mode == SculptBrushMode.Grab && !IsGrabbing)
                DrawGrabHints(e);

            if (DirectionVector.IsValid && DirectionVector.Length > 0)
            {
                // The arrow spans 60% of the brush radius; for example, a radius of 5 units gives
                // an arrow 3 units long.
                var arrowLength = BrushCircle.Radius * 0.6;
                var direction = ReverseDirection ? -DirectionVector : DirectionVector;
                var arrowEnd = DirectionOrigin + direction * arrowLength;
                e.Display.DrawArrow(new Line(DirectionOrigin, arrowEnd), ink);
            }

            // Sculpt influence points
            if (IsSculpting) return;
            if (Sculpting.Settings.Mode == SculptBrushMode.Grab) return;

            if (HighlightedPoints.Count > 0 && HighlightedWeights.Count == HighlightedPoints.Count)
            {
                var highlightBase = HudContrast.Adapt(e.Display, System.Drawing.Color.Red);
                for (int i = 0; i < HighlightedPoints.Count; i++)
                {
                    // Weight maps linearly to size and alpha: weight 0 gives size 0.5 and alpha
                    // 50, weight 0.5 gives 1.25 and 152, and weight 1 gives 2.0 and 255.
                    var pointSize = 0.5f + (float)HighlightedWeights[i] * 1.5f;
                    var alpha = (int)(50 + (HighlightedWeights[i] * 205)); // 50-255 based on weight
                    e.Display.DrawPoint(HighlightedPoints[i], PointStyle.Simple, pointSize, System.Drawing.Color.FromArgb(alpha, highlightBase));
                }
            }
        }

        /// <summary>
        /// Puts three key hints to the right of the brush circle on screen, each line drawn twice
        /// so the halo colour shows as a 1-pixel shadow under the ink.
        /// </summary>
        private void DrawGrabHints(DrawEventArgs e)
        {
            string[] hints = { "Drag: Select", "Shift+Drag: Deselect", "Ctrl+Drag: Grab" };

            var xform = e.Display.Viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);

            var centerW = new Point3d(BrushCircle.Center);
            // The edge point is offset along the camera's X axis, at the same depth as the centre,
            // so that its screen offset from the centre is the brush radius in pixels.
            var edgeRight_W = centerW + e.Display.Viewport.CameraX * BrushCircle.Radius;

            var c = centerW;
            var r = edgeRight_W;
            c.Transform(xform);
            r.Transform(xform);

            // Both projected points share a screen Y because the offset is along camera X, so the
            // X difference alone gives the pixel radius.
            double pixelRadius = Math.Abs(r.X - c.X);

            // The text starts 8 pixels past the circle's right edge, level with its centre.
            float anchorX = (float)(c.X + pixelRadius + 8.0);
            float anchorY = (float)c.Y;

            var ink = HudContrast.Ink(e.Display);
            var halo = HudContrast.Halo(e.Display, 200);

            for (int i = 0; i < hints.Length; i++)
            {
                // The lines sit 16 pixels apart, which fits the 12-point text.
                float y = anchorY + (i * 16f);

                e.Display.Draw2dText(
                    hints[i],
                    halo,
                    new Point2d(anchorX + 1f, y + 1f),
                    false,
                    12
                );

                e.Display.Draw2dText(
                    hints[i],
                    ink,
                    new Point2d(anchorX, y),
                    false,
                    12
                );
            }
        }
    }

    /// <summary>
    /// Takes over one document mesh for editing: the constructor hides the object and subscribes to
    /// key events, the mouse overrides drive hover, strokes and grabs, and Cleanup must be called
    /// to unsubscribe and write a mesh back.
    /// </summary>
    public class SculptMouseCallBack : MouseCallback
    {
        /// <summary>
        /// Copy made before any edit; Cleanup puts it back when the edit is cancelled and restoring
        /// is enabled.
        /// </summary>
        private Mesh _originalMesh;
        private Mesh _mesh;
        private Guid _meshId;
        private SculptConduit _conduit;
        /// <summary>
        /// Holds vertex positions keyed by vertex index as of the last BuildRTree; during a stroke
        /// these positions lag behind the mesh.
        /// </summary>
        private RTree _rtree;
        private MeshPoint _lastMeshPoint;
        private System.Drawing.Point _lastRayPoint;
        private System.Drawing.Point _lastViewportPoint;
        /// <summary>
        /// Brush centre, plus the normal of the hit face flipped so it faces the camera.
        /// </summary>
        private Point3d _hitPoint;
        private Vector3d _hitNormal;
        private Vector3d _cameraDir;
        private Point3d _cameraLocation;
        private bool _hasHit;
        private Vector3d _viewDir;
        private bool _restoreOriginalOnCancel = true;
        private bool _leftButtonDown;
        /// <summary>
        /// Shift state: in sculpt modes it switches strokes to smoothing, in grab mode it makes
        /// painting remove vertices from the selection.
        /// </summary>
        private bool _smoothMode;
        /// <summary>
        /// Ctrl state: it negates sculpt strength and the arrow, and in grab mode it makes a press
        /// start a grab instead of selecting.
        /// </summary>
        private bool _reverseDirection;
        private List<int> _highlightedVertices = new();
        /// <summary>
        /// Weight in the range 0 to 1 for each index in _highlightedVertices, filled by
        /// FindVerticesInBrush.
        /// </summary>
        private Dictionary<int, double> _vertexWeights = new();
        /// <summary>
        /// Mesh vertex indices lying on naked edges; stays empty when the callback was built with
        /// ignoreBoundary.
        /// </summary>
        private HashSet<int> _boundaryVertices;
        /// <summary>
        /// Pixels covered on screen by one meter (in document units) at the brush centre; used only
        /// to scale the brush widget.
        /// </summary>
        private double _screenScale = 1.0;
        /// <summary>
        /// FindVerticesInBrush multiplies by this sign so that back-face culling still works on
        /// meshes whose normals face away from the camera.
        /// </summary>
        private double _normalSign = 1.0; // +1 = outward normals, -1 = flipped

        private readonly HashSet<int> _selectedVertices = new();
        /// <summary>
        /// Each entry maps vertex index to its position before one stroke; only the first position
        /// seen for each vertex in that stroke is stored.
        /// </summary>
        private readonly Stack<Dictionary<int, Point3d>> _undoStack = new();
        /// <summary>
        /// Collects the stroke being built; it is created on press and pushed on release only if it
        /// is not empty.
        /// </summary>
        private Dictionary<int, Point3d> _strokePreState;

        // Grab state — selection → nearby-vertex drag
        private Point3d _grabAnchor;
        private Dictionary<int, Point3d> _grabPreGrab;   // snapshot of grabbed verts at stroke start
        private Dictionary<int, double> _grabWeights;    // distance-based falloff per grabbed vert
        private readonly bool _ignoreBoundary;
        private bool _wasGrabbed;   // true if at least one grab happened
        private bool _grabbing;     // currently in grab move

        // Cached mesh data
        private Dictionary<int, int[]> _cachedConnections;

        /// <summary>
        /// Write-only; decides what Cleanup does when called with replaceOriginal false.
        /// </summary>
        public bool RestoreOriginalOnCancel
        {
            set => _restoreOriginalOnCancel = value;
        }

        public SculptConduit Conduit => _conduit;


        /// <summary>
        /// Stays true after the grab ends, so a caller can tell that at least one grab happened
        /// during the session.
        /// </summary>
        public bool WasGrabbed => _wasGrabbed;

        /// <summary>
        /// Step order matters: precision and normals must be set before the RTree, the connection
        /// cache and the first hover read them.
        /// </summary>
        public SculptMouseCallBack(Mesh mesh, Guid meshId, bool ignoreBoundary = false)
        {
            _mesh = mesh;
            // Double-precision vertices keep the many small per-event offsets from being rounded
            // to single precision.
            if (!_mesh.Vertices.UseDoublePrecisionVertices)
            {
                _mesh.Vertices.UseDoublePrecisionVertices = true;
            }
            _meshId = meshId;
            _ignoreBoundary = ignoreBoundary;
            // The copy is taken after the precision switch but before any edit, so a cancel
            // restores the exact starting shape.
            _originalMesh = mesh.DuplicateMesh();
            // FindVerticesInBrush reads vertex normals and hover reads face normals, so both must
            // exist before the first mouse move.
            _mesh.FaceNormals.ComputeFaceNormals();
            _mesh.Normals.ComputeNormals();

            BuildRTree();
            CacheConnections();

            // The conduit shares the same mesh instance, so no copying is needed when vertices
            // move.
            _conduit = new SculptConduit { Mesh = _mesh };
            _conduit.Enabled = true;

            // The document object stays hidden while editing; Cleanup shows it again in both of
            // its write-back branches.
            RhinoDoc.ActiveDoc.Objects.Hide(_meshId, true);

            // Every subscription here has a matching removal in Cleanup; if one is skipped,
            // handlers keep firing on a disposed session.
            UI.Events.AltKeyDown += OnAltKeyDown;
            UI.Events.AltKeyUp += OnAltKeyUp;

            UI.Events.ShiftKeyDown += OnShiftKeyDown;
            UI.Events.ShiftKeyUp += OnShiftKeyUp;
            UI.Events.CtrlKeyDown += OnCtrlKeyDown;
            UI.Events.CtrlKeyUp += OnCtrlKeyUp;
            CacheBoundaryVertices();
        }
        /// <summary>
        /// An edge with exactly one connected face is naked. Every mesh vertex at both of its
        /// topology ends is recorded, so all the split copies at one location stay anchored
        /// together.
        /// </summary>
        private void CacheBoundaryVertices()
        {
            _boundaryVertices = new HashSet<int>();
            if (_ignoreBoundary) return;
            var topEdges = _mesh.TopologyEdges;
            for (int e = 0; e < topEdges.Count; e++)
            {
                var faces = topEdges.GetConnectedFaces(e);
                if (faces.Length == 1) // only one face = boundary edge
                {
                    var tv = topEdges.GetTopologyVertices(e);
                    foreach (int idx in _mesh.TopologyVertices.MeshVertexIndices(tv.I))
                        _boundaryVertices.Add(idx);
                    foreach (int idx in _mesh.TopologyVertices.MeshVertexIndices(tv.J))
                        _boundaryVertices.Add(idx);
                }
            }
        }
        /// <summary>
        /// Ctrl down sets the reverse flag on both the callback and the conduit and redraws, so the
        /// arrow flips at once.
        /// </summary>
        private void OnCtrlKeyDown(object sender, int key)
        {
            _reverseDirection = true;
            _conduit.ReverseDirection = true;

            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void OnCtrlKeyUp(object sender, int key)
        {
            _reverseDirection = false;
            _conduit.ReverseDirection = false;

            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Inserts each vertex at its current position with its index as the id; searches use the
        /// positions at insert time, so this must be rerun after vertices move.
        /// </summary>
        private void BuildRTree()
        {
            _rtree = new RTree();
            for (int i = 0; i < _mesh.Vertices.Count; i++)
            {
                _rtree.Insert(_mesh.Vertices.Point3dAt(i), i);
            }
        }

        /// <summary>
        /// Alt down replaces any earlier brush widget, fills in the window handles in UI.Settings
        /// once per process, and shows a static popup docked at the bottom of the viewport.
        /// </summary>
        private void OnAltKeyDown(object sender, int key)
        {
            (Interface.BrushWidget as Window)?.Close();
            (Interface.BrushWidget as Eto.Widget)?.Dispose();
            Interface.BrushWidget = null;

            if (!Interface.UIInitiated)
            {
                UI.Settings.Instance.General.MainWindowHandle = RhinoApp.MainWindowHandle();
                UI.Settings.Instance.General.MainWindow = new Win32Window(UI.Settings.Instance.General.MainWindowHandle);
                var viewportWindowHandle = Win32Helpers.FindChildWindow(RhinoApp.MainWindowHandle(), "MDIClient");
                UI.Settings.Instance.General.ViewportWindow = new Win32Window(viewportWindowHandle);
                UI.Settings.Instance.General.ViewportWindowHandle = viewportWindowHandle;
                UI.Settings.Instance.Events.FocusToMainWindow = () => { RhinoApp.SetFocusToMainWindow(); };

                Interface.UIInitiated = true;
            }

            var viewport = UI.Settings.Instance.General.ViewportWindow;
            // Converts the viewport's pixel size to logical units; for example, 1920 pixels at a
            // logical pixel size of 1.5 gives a widget 1280 wide.
            var scale = Screen.PrimaryScreen.LogicalPixelSize;
            var width = (int)(viewport.Width / scale);
            var height = (int)(viewport.Height / scale);

            Interface.BrushWidget = new PopupBuilder(new BrushWidget(BrushSize, BrushFalloff, BrushStrength)
                {
                    Size = new Size(width, height)
                })
                .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorDark)
                .SetBorderColor(Eto.Drawing.Colors.Transparent)
                .DockToViewport()
                .SetPosition(PopupPosition.Bottom)
                .SetStatic()
                .SetOffset(new Point(-6, -6))
                .Build();

            var brushWidget = Interface.BrushWidget.Children.FirstOrDefault(x => x is BrushWidget) as BrushWidget;
            if (brushWidget != null)
            {
                // The widget is scaled at twice the pixels-per-meter found at the last hit, so its
                // preview tracks the current zoom.
                brushWidget.Scale = _screenScale * 2.0;
            }

            Interface.BrushWidget?.Show(true);
            RhinoApp.SetFocusToMainWindow();
        }

        /// <summary>
        /// Alt up hides the widget and recomputes the brush highlight at the last hit, so a new
        /// size or falloff shows without a mouse move.
        /// </summary>
        private void OnAltKeyUp(object sender, int key)
        {
            Interface.BrushWidget?.Hide(false);
            // Clearing the button flag means that later mouse moves only hover, with no stroke,
            // until the next press.
            _leftButtonDown = false;
            _conduit.IsSculpting = false;

            if (_hasHit && !_grabbing)
            {
                FindVerticesInBrush();
                UpdateConduit();
            }

            RhinoApp.SetFocusToMainWindow();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        private void OnShiftKeyDown(object sender, int key) => _smoothMode = true;
        private void OnShiftKeyUp(object sender, int key) => _smoothMode = false;

        /// <summary>
        /// Follows one of three paths: a grab drag, a stroke that slides over a tangent plane, or a
        /// hover that raycasts the mesh and may paint the grab selection.
        /// </summary>
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            base.OnMouseMove(e);
            // All mouse input is ignored while the brush widget is open.
            if (Interface.BrushWidget?.Visible ?? false) return;

            UpdateScreenScale(e.View);
            _cameraLocation = e.View.ActiveViewport.CameraLocation;

            // Grab drag takes priority over sculpt-stroke logic below.
            if (_grabbing)
            {
                UpdateGrab(e.View, e.ViewportPoint);
                e.View.Redraw();
                return;
            }

            // During a stroke the ray meets a plane through the last hit point with the stroke's
            // fixed normal, not the mesh, so the brush glides smoothly over the surface it is
            // deforming.
            if (_leftButtonDown && _hasHit && Sculpting.Settings.Mode != SculptBrushMode.Grab)
            {
                var rayLine = e.View.ActiveViewport.ClientToWorld(e.ViewportPoint);

                var plane = new Plane(_hitPoint, _hitNormal);
                if (Rhino.Geometry.Intersect.Intersection.LinePlane(rayLine, plane, out double t))
                {
                    _hitPoint = rayLine.PointAt(t);

                    var camLoc = e.View.ActiveViewport.CameraLocation;
                    var camDir = camLoc - _hitPoint;
                    camDir.Unitize();
                    _cameraDir = camDir;

                    // One increment is applied per mouse-move event, so the total displacement
                    // grows with the number of events as well as with the distance moved.
                    FindVerticesInBrush();
                    UpdateConduit();

                    if (_smoothMode)
                    {
                        SmoothVertices();
                    }
                    else
                    {
                        SculptVertices();
                    }
                }
            }
            else
            {
                // Hover: sculpting or selection
                var rayLine = e.View.ActiveViewport.ClientToWorld(e.ViewportPoint);
                // Returns every crossing along the ray, with the matching face indices in the same
                // order.
                var hitPoint = Rhino.Geometry.Intersect.Intersection.MeshLine(_mesh, rayLine, out var faceIndices);
                if (hitPoint == null || hitPoint.Length == 0)
                {
                    _hasHit = false;
                    _conduit.HasHit = false;
                    _highlightedVertices.Clear();
                    _vertexWeights.Clear();
                    _conduit.HighlightedPoints.Clear();
                    Runtime.CursorShown = true;
                    e.View.Redraw();
                    return;
                }

                // The crossing nearest the camera is the visible surface, so it becomes the brush
                // centre.
                int closestHitIndex = 0;
                double minDistance = double.MaxValue;
                for (int i = 0; i < hitPoint.Length; i++)
                {
                    var dist = _cameraLocation.DistanceTo(hitPoint[i]);
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        closestHitIndex = i;
                    }
                }

                Runtime.CursorShown = false;
                _hitPoint = hitPoint[closestHitIndex];
                _hitNormal = _mesh.FaceNormals[faceIndices[closestHitIndex]];
                _hasHit = true;

                _cameraDir = _cameraLocation - _hitPoint;
                _cameraDir.Unitize();

                // If normals point away from camera, flip for falloff and boundary checks
                _normalSign = (_hitNormal * _cameraDir) < 0 ? -1.0 : 1.0;

                // Example: a normal of (0,0,1) seen from below, with camera direction (0,0,-1),
                // gives a dot product of -1, so the sign becomes -1 and the normal flips to
                // (0,0,-1).
                if (_hitNormal * _cameraDir < 0)
                    _hitNormal = -_hitNormal;

                FindVerticesInBrush();
                UpdateConduit();

                // A held drag in grab mode paints the selection on every hover step; Shift removes
                // the vertices under the brush and plain drag adds them.
                if (_leftButtonDown && !_reverseDirection && Sculpting.Settings.Mode == SculptBrushMode.Grab)
                {
                    if (_smoothMode)
                    {
                        foreach (var idx in _highlightedVertices)
                            _selectedVertices.Remove(idx);
                    }
                    else
                    {
                        foreach (var idx in _highlightedVertices)
                            _selectedVertices.Add(idx);
                    }

                    UpdateConduit();
                }
            }

            e.View.Redraw();
        }

        /// <summary>
        /// Measures how many pixels one meter, converted to document units, spans along camera X at
        /// the hit point; without a hit, or with a zero span, the old value is kept.
        /// </summary>
        private void UpdateScreenScale(RhinoView view)
        {
            if (!_hasHit) return;
            _cameraLocation = view.ActiveViewport.CameraLocation;
            var viewport = view.ActiveViewport;

            // If one meter converts to 1000 document units and that span covers 40 pixels,
            // _screenScale becomes 40.
            var unitSize = ShapeUIHelpers.ConvertMeterToDocumentUnit(1);
            if (unitSize <= 0) unitSize = 1.0;

            // Calculate how many pixels 1 unit occupies
            var target = _hitPoint + viewport.CameraX * unitSize;

            var p1 = viewport.WorldToClient(_hitPoint);
            var p2 = viewport.WorldToClient(target);

            var dx = p2.X - p1.X;
            var dy = p2.Y - p1.Y;
            var dist = Math.Sqrt(dx * dx + dy * dy);

            if (dist > 0.000001)
            {
                _screenScale = dist;
            }
        }

        /// <summary>
        /// A left press either changes the grab selection, starts a grab, or starts a stroke and
        /// applies its first dab at once.
        /// </summary>
        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            base.OnMouseDown(e);
            if (Interface.BrushWidget?.Visible ?? false) return;
            if (e.MouseButton != MouseButton.Left) return;

            _leftButtonDown = true;
            // Set in every mode, so the influence points are hidden for as long as the button is
            // held.
            _conduit.IsSculpting = true;

            // Grab mode: plain drag = additive select, shift+drag = subtractive.
            // Ctrl+drag on already-selected vertices begins a grab. On empty space
            // ctrl+drag is a no-op.
            if (Sculpting.Settings.Mode == SculptBrushMode.Grab)
            {
                if (_reverseDirection)
                {
                    // Ctrl-click starts a grab only over the mesh and with a non-empty selection;
                    // otherwise the click is not cancelled and reaches Rhino.
                    if (_hasHit && _selectedVertices.Count > 0)
                    {
                        BeginGrab();
                        e.Cancel = true;
                    }
                }
                else
                {
                    if (_hasHit)
                    {
                        if (_smoothMode)
                        {
                            foreach (var idx in _highlightedVertices) _selectedVertices.Remove(idx);
                        }
                        else
                        {
                            foreach (var idx in _highlightedVertices) _selectedVertices.Add(idx);
                        }
                        UpdateConduit();
                        e.View.Redraw();
                    }
                    // Plain clicks in grab mode are cancelled even off the mesh, so they never
                    // turn into Rhino selections.
                    e.Cancel = true;
                }
                return;
            }

            // non-grab modes
            _strokePreState = new Dictionary<int, Point3d>();
            if (_hasHit)
            {
                FindVerticesInBrush();
                UpdateConduit();

                if (_highlightedVertices.Count > 0)
                {
                    if (_smoothMode)
                    {
                        SmoothVertices();
                    }
                    else
                    {
                        SculptVertices();
                    }
                    e.View.Redraw();
                }
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Snapshots every selected vertex and weights it by its distance from the anchor. Example:
        /// radius 5 and falloff 0.5 give a fade end of 10, so a vertex 7.5 away gets cos(0.5 × π/2)
        /// ≈ 0.71. With falloff 1 the fade end equals the radius, so every vertex outside the
        /// radius stays put.
        /// </summary>
        private void BeginGrab()
        {
            _grabAnchor = _hitPoint;
            _grabPreGrab = new Dictionary<int, Point3d>(_selectedVertices.Count);
            _grabWeights = new Dictionary<int, double>(_selectedVertices.Count);

            // Verts within the brush radius move fully; beyond it the brush falloff
            // sets how far the weight fades out to zero
            var radius = ShapeUIHelpers.ConvertMeterToDocumentUnit(BrushSize.CurrentValue);
            var falloff = BrushFalloff.CurrentValue;

            foreach (var idx in _selectedVertices)
            {
                var pt = _mesh.Vertices.Point3dAt(idx);
                _grabPreGrab[idx] = pt;

                var dist = _grabAnchor.DistanceTo(pt);
                double weight;

                // Inside radius → full weight
                if (dist <= radius)
                {
                    weight = 1.0;
                }
                // Falloff disabled → every selected vert follows fully
                else if (falloff <= 0.001)
                {
                    weight = 1.0;
                }
                // Cosine fade from 1 at the brush radius to 0 at radius / falloff
                else
                {
                    // The fade end is radius divided by falloff, so a smaller falloff stretches
                    // the fade further out; the Max guards the division by zero.
                    var fadeMax = radius / Math.Max(falloff, 0.001);
                    if (dist >= fadeMax)
                    {
                        weight = 0.0;
                    }
                    else
                    {
                        weight = Math.Cos(((dist - radius) / (fadeMax - radius)) * Math.PI * 0.5);
                    }
                }

                _grabWeights[idx] = weight;
            }

            _grabbing = true;
            _wasGrabbed = true;
            _conduit.IsGrabbing = true;
            // The stroke record copies the whole snapshot, so undo restores every selected vertex,
            // including those with weight zero.
            _strokePreState = new Dictionary<int, Point3d>(_grabPreGrab);
        }

        /// <summary>
        /// Moves the selection in the horizontal plane at the anchor's height. Each vertex is set
        /// to its snapshot plus delta × weight, so positions do not accumulate, and dragging back
        /// to the anchor restores the start.
        /// </summary>
        private void UpdateGrab(RhinoView view, System.Drawing.Point viewportPoint)
        {
            if (_grabPreGrab == null || _grabPreGrab.Count == 0) return;

            var ray = view.ActiveViewport.ClientToWorld(viewportPoint);
            var plane = new Plane(_grabAnchor, Vector3d.ZAxis);
            // A ray parallel to the horizontal plane, as in a side-on view, has no intersection,
            // and that frame is skipped.
            if (!Intersection.LinePlane(ray, plane, out var t)) return;

            var hit = ray.PointAt(t);
            var delta = hit - _grabAnchor;
            // Z is forced to zero so the grab never lifts or lowers vertices.
            delta.Z = 0;

            var indices = new int[_grabPreGrab.Count];
            var verts = new double[_grabPreGrab.Count * 3];
            int k = 0;
            foreach (var kvp in _grabPreGrab)
            {
                var i = kvp.Key;
                var w = _grabWeights[i];
                var newPt = kvp.Value + delta * w;
                _mesh.Vertices.SetVertex(i, newPt);
                indices[k] = i;
                verts[k * 3] = newPt.X;
                verts[k * 3 + 1] = newPt.Y;
                verts[k * 3 + 2] = newPt.Z;
                k++;
            }

            GLShaderBase.ReplaceVertices(indices, verts);

            _conduit.SelectedPoints.Clear();
            foreach (var i in _grabPreGrab.Keys) _conduit.SelectedPoints.Add(_mesh.Vertices.Point3dAt(i));

            // The brush circles follow the moved anchor and face the camera, and HasHit is forced
            // on so they show even off the mesh.
            var anchorCurrent = _grabAnchor + delta;
            var camLoc = view.ActiveViewport.CameraLocation;
            var camDir = camLoc - anchorCurrent;
            camDir.Unitize();
            var plane2 = new Plane(anchorCurrent, camDir);
            var radius = ShapeUIHelpers.ConvertMeterToDocumentUnit(BrushSize.CurrentValue);
            var falloff = BrushFalloff.CurrentValue;
            _conduit.BrushCircle = new Circle(plane2, radius);
            _conduit.FalloffCircle = new Circle(plane2, radius * (1.0 - falloff));
            _conduit.HasHit = true;
        }

        /// <summary>
        /// On left release the stroke or grab is closed, its record is pushed for undo, and the
        /// search and shading data are rebuilt.
        /// </summary>
        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.MouseButton != MouseButton.Left)
                return;

            _leftButtonDown = false;
            _conduit.IsSculpting = false;

            bool wasSculpting = false;

            if (_grabbing)
            {
                _grabbing = false;
                _conduit.IsGrabbing = false;
                wasSculpting = true;

                if (_strokePreState != null && _strokePreState.Count > 0)
                    _undoStack.Push(_strokePreState);
                _strokePreState = null;
                _grabPreGrab = null;
                _grabWeights = null;
            }
            else if (Sculpting.Settings.Mode != SculptBrushMode.Grab)
            {
                wasSculpting = true;
                if (_strokePreState != null && _strokePreState.Count > 0)
                    _undoStack.Push(_strokePreState);
                _strokePreState = null;
            }

            if (wasSculpting)
            {
                // The RTree and both sets of normals must match the moved vertices before the next
                // hover, or the next search and culling would use old data.
                BuildRTree();
                _mesh.Normals.ComputeNormals();
                _mesh.FaceNormals.ComputeFaceNormals();
                GLShaderBase.UpdateSculptBounds(_mesh);
            }
        }

        /// <summary>
        /// Candidates come from a sphere search of the RTree, then are filtered by anchoring, by
        /// facing and by the exact distance, and are weighted with CalculateFalloff.
        /// </summary>
        private void FindVerticesInBrush(bool occlude = false)
        {
            _highlightedVertices.Clear();
            _vertexWeights.Clear();

            var brushRadius = ShapeUIHelpers.ConvertMeterToDocumentUnit(BrushSize.CurrentValue);
            var falloff = BrushFalloff.CurrentValue;

            var candidates = new List<int>();

            _rtree.Search(new Sphere(_hitPoint, brushRadius), (_, args) =>
            {
                candidates.Add(args.Id);
            });

            foreach (var idx in candidates)
            {
                // Boundary anchoring applies only outside grab mode, so a grab selection can still
                // include border vertices.
                if (Sculpting.ShouldBoundaryKeepAnchored.Active && Sculpting.Settings.Mode != SculptBrushMode.Grab)
                {
                    if (_boundaryVertices.Contains(idx)) continue;
                }

                var vertex = _mesh.Vertices.Point3dAt(idx);

                var toVertex = _cameraLocation - vertex;
                // Skips vertices whose normal faces away from the camera: their normal times the
                // vector to the camera, multiplied by _normalSign, must be positive.
                if (_normalSign * ((Vector3d)_mesh.Normals[idx] * toVertex) <= 0) continue;

                if (occlude)
                {
                    var ray = new Ray3d(_cameraLocation, vertex - _cameraLocation);
                    var hits = Intersection.MeshRay(_mesh, ray, out var faces);
                    if (hits > 0 && hits < 0.999) continue;
                }

                // The distance is checked again against the live position because the tree holds
                // positions from the last rebuild, which drift during a stroke.
                var dist = _hitPoint.DistanceTo(vertex);
                if (dist > brushRadius) continue;

                // t runs from 0 at the brush centre to 1 at the rim.
                var t = dist / brushRadius;
                var weight = CalculateFalloff(t, falloff);

                _highlightedVertices.Add(idx);
                _vertexWeights[idx] = weight;
            }
        }

        /// <summary>
        /// Gives full weight inside 1 − falloff and a cosine fade to 0 at the rim. Example: falloff
        /// 0.35 puts the inner edge at 0.65; t = 0.825 gives falloffT 0.5 and a weight of about
        /// 0.71, and t = 1 gives 0.
        /// </summary>
        private double CalculateFalloff(double t, double falloff)
        {
            // A falloff near zero makes a hard brush: every vertex in the sphere gets weight 1.
            if (falloff < 0.001) return 1.0;

            var innerThreshold = 1.0 - falloff;
            if (t <= innerThreshold)
                return 1.0;

            var falloffT = (t - innerThreshold) / falloff;
            return Math.Cos(falloffT * Math.PI * 0.5);
        }

        private void CacheConnections()
        {
            _cachedConnections = new Dictionary<int, int[]>(_mesh.Vertices.Count);
            for (int i = 0; i < _mesh.Vertices.Count; i++)
                _cachedConnections[i] = GetConnectedVertices(i);
        }

        /// <summary>
        /// Moves each highlighted vertex by strength × weight along Z or along the hit normal. The
        /// strength is BrushStrength converted to document units times 0.1, so the default 0.75
        /// moves a full-weight vertex 0.075 meter-equivalents per event; Ctrl makes it negative.
        /// </summary>
        private void SculptVertices()
        {
            var strength = ShapeUIHelpers.ConvertMeterToDocumentUnit(BrushStrength.CurrentValue) * 0.1;
            if (_reverseDirection) strength = -strength;

            double[] flatValues = new double[_highlightedVertices.Count * 3];
            int[] indices = new int[_highlightedVertices.Count];

            for (int i = 0; i < _highlightedVertices.Count; i++)
            {
                var vertexIndex = _highlightedVertices[i];
                indices[i] = vertexIndex;
                var weight = _vertexWeights[vertexIndex];
                var p = _mesh.Vertices.Point3dAt(vertexIndex);

                // Only the first position seen in a stroke is stored, so undo returns to the state
                // before the stroke, not before the last event.
                if (_strokePreState != null && !_strokePreState.ContainsKey(vertexIndex))
                    _strokePreState[vertexIndex] = p;

                // Z only makes sense on flat terrain — along the surface normal it produces slanted movement
                var moveDir = Sculpting.Settings.Mode == SculptBrushMode.Normal
                    ? Vector3d.ZAxis
                    : _hitNormal;

                p += moveDir * strength * weight;
                _mesh.Vertices.SetVertex(vertexIndex, p);

                flatValues[i * 3] = p.X;
                flatValues[i * 3 + 1] = p.Y;
                flatValues[i * 3 + 2] = p.Z;
            }

            GLShaderBase.ReplaceVertices(indices, flatValues);
        }

        /// <summary>
        /// Pulls each vertex toward the average of its neighbours by weight × strength, where
        /// strength is |BrushStrength| × 0.2 capped at 1. The default 0.75 moves a full-weight
        /// vertex 15% of the way; values of 5 or more snap it onto the average. Neighbours moved
        /// earlier in the loop count with their new positions.
        /// </summary>
        private void SmoothVertices()
        {
            // Strength here is a blend fraction, so it is not converted to document units, and
            // Ctrl does not reverse it.
            var strength = Math.Abs(BrushStrength.CurrentValue) * 0.1 * 2;
            if (strength > 1.0) strength = 1.0;

            var indices = new List<int>();
            var verts = new List<double>();

            foreach (var vertexIndex in _highlightedVertices)
            {
                var connected = _cachedConnections[vertexIndex];
                // Vertices with no neighbours are skipped, which also avoids dividing by zero.
                if (connected == null || connected.Length == 0) continue;

                var avgPoint = Point3d.Origin;
                foreach (var idx in connected)
                    avgPoint += _mesh.Vertices.Point3dAt(idx);
                avgPoint /= connected.Length;

                var originalPoint = _mesh.Vertices.Point3dAt(vertexIndex);

                if (_strokePreState != null && !_strokePreState.ContainsKey(vertexIndex))
                    _strokePreState[vertexIndex] = originalPoint;

                var weight = _vertexWeights[vertexIndex];
                var blend = weight * strength;
                var newPoint = originalPoint + (avgPoint - originalPoint) * blend;
                _mesh.Vertices.SetVertex(vertexIndex, newPoint);

                indices.Add(vertexIndex);
                verts.Add(newPoint.X);
                verts.Add(newPoint.Y);
                verts.Add(newPoint.Z);
            }

            GLShaderBase.ReplaceVertices(indices.ToArray(), verts.ToArray());
        }

        /// <summary>
        /// Topology vertices merge coincident mesh vertices, so the first mesh index of each
        /// neighbouring topology vertex stands for that neighbour's position.
        /// </summary>
        private int[] GetConnectedVertices(int vertexIndex)
        {
            var topVertIndex = _mesh.TopologyVertices.TopologyVertexIndex(vertexIndex);
            var connectedTopVerts = _mesh.TopologyVertices.ConnectedTopologyVertices(topVertIndex);

            var connected = new List<int>(connectedTopVerts.Length);
            foreach (var cv in connectedTopVerts)
            {
                var meshIndices = _mesh.TopologyVertices.MeshVertexIndices(cv);
                if (meshIndices.Length > 0)
                    connected.Add(meshIndices[0]);
            }
            return connected.ToArray();
        }

        /// <summary>
        /// Copies brush geometry, arrow state, weighted points and the current selection into the
        /// conduit; it must follow FindVerticesInBrush so the lists match the current highlight.
        /// </summary>
        private void UpdateConduit()
        {
            var brushRadius = ShapeUIHelpers.ConvertMeterToDocumentUnit(BrushSize.CurrentValue);
            var falloff = BrushFalloff.CurrentValue;

            // In Normal mode the circles lie flat in a world-horizontal plane; other modes lay
            // them on the surface tangent plane.
            var planeNormal = Sculpting.Settings.Mode == SculptBrushMode.Normal ? Vector3d.ZAxis : _hitNormal;
            var circlePlane = new Plane(_hitPoint, planeNormal);
            _conduit.HasHit = _hasHit;

            _conduit.BrushCircle = new Circle(circlePlane, brushRadius);
            // The inner circle marks where CalculateFalloff starts to fade; for example, radius 5
            // and falloff 0.35 give 3.25.
            _conduit.FalloffCircle = new Circle(circlePlane, brushRadius * (1.0 - falloff));

            if (Sculpting.Settings.Mode == SculptBrushMode.Grab)
            {
                // Hide sculpt-direction arrow in grab mode — it just clutters
                _conduit.DirectionVector = Vector3d.Unset;
            }
            else
            {
                _conduit.DirectionOrigin = _hitPoint;
                // Smoothing has no direction, so the arrow is hidden while Shift is held.
                _conduit.DirectionVector = _smoothMode ? Vector3d.Unset : planeNormal;
                _conduit.ReverseDirection = _reverseDirection;
            }

            _conduit.HighlightedPoints.Clear();
            _conduit.HighlightedWeights.Clear();

            foreach (var vertexIndex in _highlightedVertices)
            {
                _conduit.HighlightedPoints.Add(_mesh.Vertices.Point3dAt(vertexIndex));
                _conduit.HighlightedWeights.Add(_vertexWeights[vertexIndex]);
            }

            // Rebuild selected points so additive/subtractive strokes show live.
            _conduit.SelectedPoints.Clear();
            foreach (var i in _selectedVertices)
                _conduit.SelectedPoints.Add(_mesh.Vertices.Point3dAt(i));
        }

        /// <summary>
        /// Ends the session: it turns off the conduit and the callback, removes every key handler,
        /// then with replaceOriginal true writes the edited mesh, otherwise the original if
        /// restoring is on; with neither, the document object stays hidden and unchanged.
        /// </summary>
        public void Cleanup(bool replaceOriginal = true)
        {
            _conduit.Enabled = false;
            Enabled = false;

            UI.Events.AltKeyDown -= OnAltKeyDown;
            UI.Events.AltKeyUp -= OnAltKeyUp;
            UI.Events.ShiftKeyDown -= OnShiftKeyDown;
            UI.Events.ShiftKeyUp -= OnShiftKeyUp;
            UI.Events.CtrlKeyDown -= OnCtrlKeyDown;
            UI.Events.CtrlKeyUp -= OnCtrlKeyUp;
            GLShaderBase.IsSculpting = false;

            // The shared pre-draw hook is detached only when Runtime.ShapeData.Terrain is empty.
            if (!Runtime.ShapeData.Terrain.Any())
            {
                DisplayPipeline.PreDrawObjects -= GLShaderBase.PreDrawObjects;
                GLShaderBase._conduitEnabled = false;
            }

            GLShaderBase.RemoveMeshForDisplay(null);

            if (replaceOriginal)
            {
                RhinoDoc.ActiveDoc.Objects.Show(_meshId, true);
                RhinoDoc.ActiveDoc.Objects.Replace(_meshId, _mesh);
            }
            else if (_restoreOriginalOnCancel)
            {
                RhinoDoc.ActiveDoc.Objects.Show(_meshId, true);
                RhinoDoc.ActiveDoc.Objects.Replace(_meshId, _originalMesh);
            }

            (Interface.BrushWidget as Window)?.Close();
            Interface.BrushWidget = null;
            Runtime.CursorShown = true;
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Pops the latest stroke record and writes its stored positions back, then rebuilds the
        /// RTree, normals and sculpt bounds just as a mouse release does; an empty stack does
        /// nothing.
        /// </summary>
        public void Undo()
        {
            if (_undoStack.Count == 0) return;

            var snapshot = _undoStack.Pop();
            var indices = new int[snapshot.Count];
            var verts = new double[snapshot.Count * 3];
            int k = 0;

            foreach (var kvp in snapshot)
            {
                _mesh.Vertices.SetVertex(kvp.Key, kvp.Value);
                indices[k] = kvp.Key;
                verts[k * 3] = kvp.Value.X;
                verts[k * 3 + 1] = kvp.Value.Y;
                verts[k * 3 + 2] = kvp.Value.Z;
                k++;
            }

            GLShaderBase.ReplaceVertices(indices, verts);

            BuildRTree();
            _mesh.Normals.ComputeNormals();
            _mesh.FaceNormals.ComputeFaceNormals();
            GLShaderBase.UpdateSculptBounds(_mesh);
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
    }

    /// <summary>
    /// Factor from converting one meter into Runtime.DocumentUnit; a non-positive result falls back
    /// to 1, so callers never multiply by zero.
    /// </summary>
    public static double UnitScale
    {
        get
        {
            Units.ConvertUnit(1.0, Unit.Meter, Runtime.DocumentUnit.Unit, out var f);
            return f > 0 ? f : 1.0;
        }
    }

    public static SculptSettings Settings { get; } = new();
    public static SculptBrushMode Direction { get; set; } = SculptBrushMode.Normal;
    /// <summary>
    /// Brush radius in meters, from 0.1 to 20, converted to document units at each use.
    /// </summary>
    public static NumericalBinding BrushSize { get; set; } = new()
    {
        Name = ShapeStrings.Size,
        Unit = Unit.Meter,
        Increment = 0.1,
        CurrentValue = 5.0,
        MaxValue = 20.0,
        MinValue = 0.1,
        MinAllowedValue = 0.1
    };

    /// <summary>
    /// Sculpt step in meters; SculptVertices applies a tenth of it per event, while SmoothVertices
    /// treats it as a plain blend factor.
    /// </summary>
    public static NumericalBinding BrushStrength { get; set; } = new()
    {
        Name = ShapeStrings.Strength,
        Unit = Unit.Meter,
        Increment = 0.01,
        CurrentValue = 0.75,
        MaxValue = 10,
        MinValue = 0.01,
    };

    /// <summary>
    /// Fraction of the radius that fades, from 0 (hard edge) to 1 (fading from the centre); grab
    /// weighting uses it as a divisor of the radius instead.
    /// </summary>
    public static NumericalBinding BrushFalloff { get; set; } = new()
    {
        Name = ShapeStrings.Falloff,
        Unit = Unit.None,
        Increment = 0.01,
        CurrentValue = 0.35,
        MinValue = 0,
        MaxValue = 1
    };

    public static NumericalBinding ContourInterval { get; set; } = new()
    {
        Name = "Interval",
        Unit = Unit.Meter,
        MinAllowedValue = 0.01,
        MinValue = 0.01,
        MaxValue = 2.0,
        CurrentValue = 0.5,
        Increment = 0.1,
        NonNegative = true
    };

    public static NumericalBinding ContourMajorInterval { get; set; } = new()
    {
        Name = "Major Interval",
        Unit = Unit.None,
        MinAllowedValue = 1,
        MinValue = 2,
        MaxValue = 10,
        CurrentValue = 4,
        Increment = 1,
        NonNegative = true
    };

    public static ColorBinding ContourColor { get; set; } = new(Color.FromArgb(25, 25, 25, 150));

    /// <summary>
    /// When active, vertices on naked edges are left out of every non-grab stroke, so mesh borders
    /// keep their shape.
    /// </summary>
    public static BooleanBinding ShouldBoundaryKeepAnchored { get; set; } = new() { Active = true };
}
