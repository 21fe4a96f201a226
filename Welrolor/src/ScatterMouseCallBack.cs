/*
 * Implements an interactive brush that scatters copies of chosen objects over a mesh and removes
 * them again. Each mouse move casts the cursor ray at the mesh, picks the hit nearest the camera,
 * and refreshes the brush circle and its preview samples. With the left button held, a drag either
 * stages placements as pending ghosts or marks existing copies for deletion. Mouse-up, Alt-up and
 * Cleanup write the staged changes into the document. The on-screen button fills the whole mesh
 * instead, placing objects by area-weighted random sampling with spacing checks against a shared
 * footprint occupancy index. The Alt and Ctrl keys show the brush settings and switch to removal
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using UI;

namespace Welrolor
{
    public class ScatterMouseCallBack : MouseCallback
    {
        /// <summary>
        /// Shared unseeded generator for the 70% damping rolls and for fractional brush strength,
        /// so these skips do not repeat from Scattering.Seed.
        /// </summary>
        static readonly Random _dampRandom = new Random();

        /// <summary>
        /// Target surface; the constructor computes its face normals before any pick reads them.
        /// </summary>
        Mesh _mesh;
        ScatterConduit _conduit;
        /// <summary>
        /// Holds the keys of Scattering.ObjRefByBrushPoints with sequential ids, and is rebuilt
        /// from scratch after each commit.
        /// </summary>
        RTree _scatterTree;
        Point3d _hitPoint;
        Vector3d _hitNormal;
        bool _hasHit;
        bool _leftButtonDown;
        /// <summary>
        /// Height of the horizontal fallback plane used when the cursor ray misses the mesh; it
        /// starts at the mesh bounding box centre.
        /// </summary>
        double _lastHitZ;
        Point3d _camLoc;
        /// <summary>
        /// View direction points away from the eye; it defaults to looking down -Z in parallel
        /// projection until UpdateCamera succeeds.
        /// </summary>
        Vector3d _camDir = -Vector3d.ZAxis;
        bool _camValid;
        bool _camParallel = true;
        RTree _meshFaceTree;
        /// <summary>
        /// Set once the face tree has been attempted, so a failed build is not retried on every
        /// query.
        /// </summary>
        bool _meshFaceTreeTried;
        /// <summary>
        /// Length tolerance of one millionth of the mesh diagonal with a floor of 1e-9; a diagonal
        /// of 1000 gives 0.001.
        /// </summary>
        double _meshSkin = 1e-6;

        const bool CullBuriedSamples = true;
        /// <summary>
        /// Occupancy index: the tree id is the index into _occPts and _occRad, and _occIdByPoint
        /// maps a placement point back to that id.
        /// </summary>
        RTree _occTree = new RTree();
        readonly List<Point3d> _occPts = new List<Point3d>();
        readonly List<double> _occRad  = new List<double>();
        readonly Dictionary<Point3d, int> _occIdByPoint = new Dictionary<Point3d, int>();
        /// <summary>
        /// Largest footprint radius ever registered; it only grows and widens the Fits search box.
        /// </summary>
        double _occMaxRadius;
        /// <summary>
        /// Screen pixels spanned by one world unit at the hit point, refreshed on mouse move.
        /// </summary>
        double _screenScale = 1.0;

        /// <summary>
        /// Staged placements that are not yet in the document; AddPending keeps them index-aligned
        /// with _conduit.Ghosts.
        /// </summary>
        readonly List<PendingItem> _pending = new List<PendingItem>();
        readonly HashSet<Point3d> _pendingPoints = new HashSet<Point3d>();
        /// <summary>
        /// Committed placement points selected for deletion, applied by CommitRemoval.
        /// </summary>
        readonly HashSet<Point3d> _marked = new HashSet<Point3d>();
        /// <summary>
        /// Samples shown as preview dots and then consumed by DoScatter, so the points placed are
        /// the ones the user saw.
        /// </summary>
        List<SurfaceSample> _pendingScatterPoints = new List<SurfaceSample>();
        ScatterSource[] _sources;
        /// <summary>
        /// A candidate is acted on when NextDouble() is at most 0.7, which thins each stroke.
        /// </summary>
        const double _dampChance = 0.7;

        /// <summary>
        /// Each Populate press multiplies spacing by this factor: press 1 uses 1.0, press 2 uses
        /// 0.82, press 3 uses 0.6724.
        /// </summary>
        const double SpacingDecay = 0.82;
        int _populatePass;

        /// <summary>
        /// Faces whose normal has |Z| at or below 0.05 are treated as walls and never sampled by
        /// PopulateAll.
        /// </summary>
        const double MinUpDot = 0.05;
        /// <summary>
        /// Caps both additions per Populate press and consecutive rejected attempts.
        /// </summary>
        const int MaxPopulateCount = 20000;

        /// <summary>
        /// Footprint probes are inset by 12.5% of the source's width and depth, so a copy may hang
        /// slightly over a surface edge.
        /// </summary>
        const double FootprintOverhang = 0.125;

        public ScatterConduit Conduit => _conduit;

        struct PendingItem
        {
            public Point3d Point;
            public int SourceIndex;
            public Transform Xform;
        }

        /// <summary>
        /// One scatter unit: a single object, or the selected members of one group, placed together
        /// under a shared transform.
        /// </summary>
        class ScatterSource
        {
            public RhinoObject Obj;
            public RhinoObject[] Members = new RhinoObject[0];
            /// <summary>
            /// Bottom centre of the unit's union bounding box; this point is moved onto the
            /// surface.
            /// </summary>
            public Point3d BasePoint;
            public Mesh Preview;
            public BoundingBox Bounds;
        }

        /// <summary>
        /// Sampling triangle whose normal has been flipped to point upward.
        /// </summary>
        struct SampleTri
        {
            public Point3d A, B, C;
            public Vector3d N;
        }

        struct SurfaceSample
        {
            public Point3d Point;
            public Vector3d Normal;
        }

        /// <summary>
        /// Face and vertex normals must exist before PickFrontMost reads FaceNormals. The key
        /// handlers subscribed here are removed in Cleanup.
        /// </summary>
        public ScatterMouseCallBack(Mesh mesh)
        {
            _mesh = mesh;
            _mesh.FaceNormals.ComputeFaceNormals();
            _mesh.Normals.ComputeNormals();

            _conduit = new ScatterConduit();
            _conduit.Enabled = true;

            _conduit.Dpi = Screen.PrimaryScreen.LogicalPixelSize;

            BuildScatterTree();

            var meshBB = mesh.GetBoundingBox(false);
            _lastHitZ = meshBB.Center.Z;

            // An invalid box gives a diagonal of 0, so the skin falls back to the 1e-9 floor.
            double meshDiag = meshBB.IsValid ? meshBB.Diagonal.Length : 0.0;
            _meshSkin = Math.Max(1e-9, meshDiag * 1e-6);

            var doc = RhinoDoc.ActiveDoc;
            if (doc != null) UpdateCamera(doc.Views.ActiveView);

            UI.Events.AltKeyDown += OnAltKeyDown;
            UI.Events.AltKeyUp += OnAltKeyUp;
            UI.Events.CtrlKeyDown += OnCtrlKeyDown;
            UI.Events.CtrlKeyUp += OnCtrlKeyUp;
        }

        /// <summary>
        /// A rectangle of zero size means the conduit has not laid the button out yet, so it cannot
        /// be hit.
        /// </summary>
        bool HitPopulateButton(MouseCallbackEventArgs e)
        {
            var r = _conduit.ButtonRect;
            if (r.Width <= 0f || r.Height <= 0f)
                return false;
            return r.Contains(e.ViewportPoint.X, e.ViewportPoint.Y);
        }

        /// <summary>
        /// Ids follow the dictionary's enumeration order and are reassigned on every rebuild.
        /// </summary>
        void BuildScatterTree()
        {
            _scatterTree = new RTree();
            int id = 0;
            foreach (var kvp in Scattering.ObjRefByBrushPoints)
            {
                _scatterTree.Insert(kvp.Key, id);
                id++;
            }
        }

        /// <summary>
        /// Creates the brush settings popup the first time only; later presses reuse and reshow it.
        /// Window pixels are divided by LogicalPixelSize to size the widget in logical units.
        /// </summary>
        void OnAltKeyDown(object sender, int key)
        {
            if (Interface.BrushWidget == null)
            {
                var window = UI.Settings.Instance.General.ViewportWindow;
                float dpi = Screen.PrimaryScreen.LogicalPixelSize;
                int width = (int)(window.Width / dpi);
                int height = (int)(window.Height / dpi);

                var widget = new BrushWidget(Scattering.BrushSize, Scattering.BrushFalloff, Scattering.BrushStrength)
                {
                    Size = new Eto.Drawing.Size(width, height)
                };

                Interface.BrushWidget = new PopupBuilder(widget)
                    .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorDark)
                    .SetBorderColor(Eto.Drawing.Colors.Transparent)
                    .DockToViewport()
                    .SetPosition(PopupPosition.Bottom)
                    .SetStatic()
                    .SetOffset(new Eto.Drawing.Point(-6, -6))
                    .Build();
            }

            var found = Interface.BrushWidget.Children.FirstOrDefault(x => x is BrushWidget) as BrushWidget;
            // The widget's scale is twice the current pixels-per-unit at the hit point.
            if (found != null) found.Scale = _screenScale * 2;
            Interface.BrushWidget?.Show(true);

            RhinoApp.SetFocusToMainWindow();
        }

        /// <summary>
        /// Releasing Alt ends any drag and applies staged removals and additions. It then rebuilds
        /// the point tree and redraws the preview at the last hit.
        /// </summary>
        void OnAltKeyUp(object sender, int key)
        {
            Interface.BrushWidget?.Hide(false);

            // Clearing the drag flag here keeps the next mouse move from continuing a stroke that
            // began before the popup opened.
            _leftButtonDown = false;

            CommitRemoval();
            CommitPending();
            BuildScatterTree();

            if (_hasHit)
            {
                UpdateConduit();
                if (Scattering.ReverseScatter)
                    PreviewRemove();
                else
                    PreviewScatter();
            }

            RhinoApp.SetFocusToMainWindow();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        void OnCtrlKeyDown(object sender, int key)
        {
            Scattering.ReverseScatter = true;
        }

        /// <summary>
        /// Leaving removal mode applies only the marked deletions; pending additions wait for
        /// mouse-up or Alt-up.
        /// </summary>
        void OnCtrlKeyUp(object sender, int key)
        {
            Scattering.ReverseScatter = false;
            CommitRemoval();
            BuildScatterTree();
        }

        /// <summary>
        /// Re-renders the brush and preview at the last hit, for callers that change brush
        /// settings; it does nothing without a hit.
        /// </summary>
        public void RefreshPreview()
        {
            if (!_hasHit) return;
            UpdateConduit();
            if (Scattering.ReverseScatter)
                PreviewRemove();
            else
                PreviewScatter();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Uses -CameraZ as the view direction and falls back to the unitized CameraDirection. If
        /// neither is usable, the previous camera state is kept unchanged.
        /// </summary>
        void UpdateCamera(RhinoView view)
        {
            if (view == null) return;
            var vp = view.ActiveViewport;
            if (vp == null) return;

            Vector3d dir = -vp.CameraZ;
            if (!dir.IsValid || dir.IsZero)
            {
                dir = vp.CameraDirection;
                if (!dir.Unitize()) return;
            }
            _camLoc = vp.CameraLocation;
            _camDir = dir;
            _camParallel = vp.IsParallelProjection;
            _camValid = true;
        }

        void EnsureCamera()
        {
            if (_camValid) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null) UpdateCamera(doc.Views.ActiveView);
        }

        /// <summary>
        /// Signed distance along the view direction, where smaller is nearer the eye. With the eye
        /// at (0,0,10) looking along (0,0,-1), the point (0,0,2) has depth 8.
        /// </summary>
        double ViewDepth(Point3d p) => (p - _camLoc) * _camDir;

        /// <summary>
        /// Parallel views use the constant reverse view direction. Perspective views use the
        /// unnormalised vector to the eye, and fall back when the point is the eye itself.
        /// </summary>
        Vector3d TowardsEye(Point3d at)
        {
            if (_camParallel) return -_camDir;
            Vector3d t = _camLoc - at;
            return t.IsZero ? -_camDir : t;
        }

        /// <summary>
        /// Flips the normal to face the viewer; an invalid or zero normal becomes +Z.
        /// </summary>
        Vector3d NormalTowardsEye(Vector3d n, Point3d at)
        {
            if (!n.IsValid || n.IsZero) return Vector3d.ZAxis;
            if (n * TowardsEye(at) < 0.0) n = -n;
            return n;
        }

        /// <summary>
        /// Chooses the hit with the smallest view depth. It returns true whenever there is at least
        /// one hit, and the normal stays +Z when the face index is missing or out of range.
        /// </summary>
        bool PickFrontMost(Point3d[] hits, int[] faceIds, out Point3d point, out Vector3d normal)
        {
            point = Point3d.Unset;
            normal = Vector3d.ZAxis;
            if (hits == null || hits.Length == 0) return false;

            EnsureCamera();

            int best = 0;
            double bestDepth = ViewDepth(hits[0]);
            for (int i = 1; i < hits.Length; i++)
            {
                double depth = ViewDepth(hits[i]);
                if (depth < bestDepth) { bestDepth = depth; best = i; }
            }

            point = hits[best];
            if (faceIds != null && best < faceIds.Length
                && faceIds[best] >= 0 && faceIds[best] < _mesh.FaceNormals.Count)
                normal = NormalTowardsEye(_mesh.FaceNormals[faceIds[best]], point);

            return true;
        }

        /// <summary>
        /// Does nothing while the settings popup is visible. It then handles three cases: hovering
        /// the Populate button, dragging a stroke, and plain hovering.
        /// </summary>
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            base.OnMouseMove(e);
            if (Interface.BrushWidget?.Visible ?? false) return;

            UpdateCamera(e.View);
            UpdateScreenScale(e.View);

            // Hover is only tested when not dragging, so a stroke can pass over the button.
            bool overButton = !_leftButtonDown && HitPopulateButton(e);
            if (_conduit.ButtonHover != overButton)
            {
                _conduit.ButtonHover = overButton;
                e.View.Redraw();
            }

            if (overButton)
            {
                _hasHit = false;
                _conduit.HasHit = false;
                _conduit.PreviewPoints.Clear();
                _conduit.RemovePreviewPoints.Clear();
                Runtime.CursorShown = true;
                e.View.Redraw();
                return;
            }

            // Dragging: the mesh hit is recomputed first.
            if (_leftButtonDown && _hasHit)
            {
                var prevPoint = _hitPoint;
                var prevNormal = _hitNormal;
                if (!prevNormal.IsValid || prevNormal.IsZero) prevNormal = Vector3d.ZAxis;

                var ray = e.View.ActiveViewport.ClientToWorld(e.ViewportPoint);
                int[] faces;
                var hits = Intersection.MeshLine(_mesh, ray, out faces);
                Point3d p; Vector3d nn;
                if (PickFrontMost(hits, faces, out p, out nn))
                {
                    _hitPoint = p;
                    _hitNormal = nn;
                    _lastHitZ = p.Z;
                }
                else
                {
                    var dragPlane = new Plane(prevPoint, prevNormal);
                    double t;
                    if (Intersection.LinePlane(ray, dragPlane, out t))
                        _hitPoint = ray.PointAt(t);
                }

                // In removal mode, a drag refreshes the highlight and marks more copies. Otherwise
                // DoScatter stages the current preview samples and makes new ones.
                UpdateConduit();
                if (Scattering.ReverseScatter)
                {
                    PreviewRemove();
                    MarkRemove();
                }
                else
                {
                    DoScatter();
                }
            }
            else
            {
                // Hovering: on a miss, the brush sits on the horizontal plane at the last hit
                // height so it stays visible beside the mesh. A ray parallel to that plane clears
                // the hit.
                var ray = e.View.ActiveViewport.ClientToWorld(e.ViewportPoint);
                int[] faces;
                var hits = Intersection.MeshLine(_mesh, ray, out faces);
                if (hits == null || hits.Length == 0)
                {
                    var fallback = new Plane(new Point3d(0.0, 0.0, _lastHitZ), Vector3d.ZAxis);
                    double t;
                    if (Intersection.LinePlane(ray, fallback, out t))
                    {
                        _hitPoint = ray.PointAt(t);
                        _hitNormal = Vector3d.ZAxis;
                        _hasHit = true;
                        Runtime.CursorShown = false;
                        UpdateConduit();
                        if (Scattering.ReverseScatter)
                            PreviewRemove();
                        else
                            PreviewScatter();
                    }
                    else
                    {
                        _hasHit = false;
                        _conduit.HasHit = false;
                        _conduit.PreviewPoints.Clear();
                        _conduit.RemovePreviewPoints.Clear();
                        Runtime.CursorShown = true;
                    }
                    e.View.Redraw();
                    return;
                }

                Point3d p; Vector3d nn;
                // The result is not checked because a non-empty hit array always makes
                // PickFrontMost succeed.
                PickFrontMost(hits, faces, out p, out nn);
                Runtime.CursorShown = false;
                _hitPoint = p;
                _hitNormal = nn;
                _hasHit = true;
                _lastHitZ = _hitPoint.Z;
                UpdateConduit();
                if (Scattering.ReverseScatter)
                    PreviewRemove();
                else
                    PreviewScatter();
            }

            e.View.Redraw();
        }

        /// <summary>
        /// A press on the button only arms it; populating runs on release. Setting Cancel stops
        /// Rhino's default handling of the click.
        /// </summary>
        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            base.OnMouseDown(e);
            if (Interface.BrushWidget?.Visible ?? false) return;

            UpdateCamera(e.View);

            if (e.MouseButton == MouseButton.Left && HitPopulateButton(e))
            {
                _conduit.ButtonPressed = true;
                e.View.Redraw();
                e.Cancel = true;
                return;
            }

            // The first stamp is applied on press, so a click without motion still places or
            // marks.
            if (e.MouseButton == MouseButton.Left && _hasHit)
            {
                _leftButtonDown = true;
                if (Scattering.ReverseScatter)
                    MarkRemove();
                else
                    DoScatter();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// While the button is armed, release runs PopulateAll wherever the cursor is. Otherwise
        /// the stroke's additions and removals are committed.
        /// </summary>
        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            base.OnMouseUp(e);
            UpdateCamera(e.View);

            if (_conduit.ButtonPressed)
            {
                _conduit.ButtonPressed = false;
                _leftButtonDown = false;
                PopulateAll();
                e.View.Redraw();
                return;
            }

            if (e.MouseButton == MouseButton.Left)
            {
                _leftButtonDown = false;
                CommitPending();
                CommitRemoval();
                BuildScatterTree();
                RhinoDoc.ActiveDoc.Views.Redraw();
            }
        }

        /// <summary>
        /// Half the XY diagonal of the box, with Z ignored: a 3 by 4 box gives 2.5.
        /// </summary>
        static double FootprintRadius(BoundingBox bb)
        {
            double dx = bb.Max.X - bb.Min.X;
            double dy = bb.Max.Y - bb.Min.Y;
            return 0.5 * Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Appends a footprint. A repeated point remaps the dictionary to the newest id, and the
        /// older entry stays in the tree and lists.
        /// </summary>
        void RegisterOccupancy(Point3d pt, double radius)
        {
            int id = _occPts.Count;
            _occPts.Add(pt);
            _occRad.Add(radius);
            _occIdByPoint[pt] = id;
            if (radius > _occMaxRadius) _occMaxRadius = radius;
            _occTree.Insert(pt, id);
        }

        /// <summary>
        /// Sets the radius to -1 as a tombstone instead of compacting, so remaining ids stay valid
        /// indices. _occMaxRadius is not reduced.
        /// </summary>
        void UnregisterOccupancy(Point3d pt)
        {
            if (!_occIdByPoint.TryGetValue(pt, out int id)) return;
            _occTree.Remove(pt, id);
            _occRad[id] = -1.0;
            _occIdByPoint.Remove(pt);
        }

        /// <summary>
        /// XY-only overlap test against every live footprint. The query box spans the mesh height
        /// plus 1, so footprints at any level are compared. With radius 1, a neighbour of radius 2
        /// and spacing 0.82, the minimum gap is 2.46, so a neighbour 2 away rejects the point.
        /// </summary>
        bool Fits(Point3d p, double radius, double zMin, double zMax, double spacing)
        {
            double reach = (radius + _occMaxRadius) * spacing;
            var box = new BoundingBox(p.X - reach, p.Y - reach, zMin - 1.0,
                                      p.X + reach, p.Y + reach, zMax + 1.0);
            bool ok = true;
            _occTree.Search(box, (s, args) =>
            {
                if (!ok) return;
                double r = _occRad[args.Id];
                if (r < 0.0) return;
                var q = _occPts[args.Id];
                double dx = p.X - q.X, dy = p.Y - q.Y;
                double min = (radius + r) * spacing;
                if (dx * dx + dy * dy < min * min) ok = false;
            });
            return ok;
        }

        /// <summary>
        /// Probes eight points around the inset base rectangle, moved by the placement transform,
        /// each with a vertical segment across the whole mesh height. Any miss means part of the
        /// footprint overhangs. Invalid bounds or a missing face tree accept the placement.
        /// </summary>
        bool FootprintOnSurface(BoundingBox bounds, Transform xform, double zMin, double zMax)
        {
            if (!bounds.IsValid) return true;
            if (EnsureMeshFaceTree() == null) return true;

            double insetX = (bounds.Max.X - bounds.Min.X) * FootprintOverhang;
            double insetY = (bounds.Max.Y - bounds.Min.Y) * FootprintOverhang;
            double xL = bounds.Min.X + insetX, xR = bounds.Max.X - insetX;
            double xC = 0.5 * (xL + xR);
            double yL = bounds.Min.Y + insetY, yR = bounds.Max.Y - insetY;
            double yC = 0.5 * (yL + yR);

            double zRef = bounds.Min.Z;
            var localPts = new[]
            {
                new Point3d(xL, yL, zRef),
                new Point3d(xC, yL, zRef),
                new Point3d(xR, yL, zRef),
                new Point3d(xR, yC, zRef),
                new Point3d(xR, yR, zRef),
                new Point3d(xC, yR, zRef),
                new Point3d(xL, yR, zRef),
                new Point3d(xL, yC, zRef)
            };

            double lo = zMin - 1.0, hi = zMax + 1.0;
            foreach (var lp in localPts)
            {
                var wp = xform * lp;
                var a = new Point3d(wp.X, wp.Y, lo);
                var b = new Point3d(wp.X, wp.Y, hi);
                if (!SegmentHitsMesh(a, b)) return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the whole mesh in one press. It builds an area-weighted list of upward triangles
        /// and draws random points from it. Each candidate passes the spacing, burial and footprint
        /// checks before being staged, and the batch is committed at the end.
        /// </summary>
        public void PopulateAll()
        {
            EnsureSources();
            if (_sources == null || _sources.Length == 0) return;

            var valid = new List<int>();
            double sum = 0.0;
            double minUnit = double.MaxValue;
            for (int s = 0; s < _sources.Length; s++)
            {
                var src = _sources[s];
                // Sources without an object or valid bounds, or with a near-zero footprint, are
                // excluded from picking and from the average unit size.
                if (src.Obj == null || !src.Bounds.IsValid) continue;
                double r = FootprintRadius(src.Bounds);
                if (r <= 1e-9) continue;
                valid.Add(s);
                sum += r;
                if (r < minUnit) minUnit = r;
            }
            if (valid.Count == 0) return;
            double avgUnit = sum / valid.Count;

            var tris = new List<SampleTri>();
            var cum = new List<double>();
            double total = 0.0;
            if (_mesh.FaceNormals.Count != _mesh.Faces.Count)
                _mesh.FaceNormals.ComputeFaceNormals();

            for (int fi = 0; fi < _mesh.Faces.Count; fi++)
            {
                var n = _mesh.FaceNormals[fi];
                if (Math.Abs(n.Z) <= MinUpDot) continue;
                // Normals pointing down are flipped, so alignment always uses the upward side.
                if (n.Z < 0) n = -n;
                var f = _mesh.Faces[fi];
                var a = new Point3d(_mesh.Vertices[f.A]);
                var b = new Point3d(_mesh.Vertices[f.B]);
                var c = new Point3d(_mesh.Vertices[f.C]);
                AddTri(tris, cum, ref total, a, b, c, n);
                // Quads are split along the A–C diagonal, the same split SegmentHitsMesh uses.
                if (f.IsQuad)
                {
                    var d = new Point3d(_mesh.Vertices[f.D]);
                    AddTri(tris, cum, ref total, a, c, d, n);
                }
            }
            if (tris.Count == 0 || total <= 0.0)
            {
                RhinoApp.WriteLine("[Scatter] Nothing to populate — no up-facing surface area.");
                return;
            }

            var bb = _mesh.GetBoundingBox(false);
            double zMin = bb.Min.Z, zMax = bb.Max.Z;

            // Target count is the sampled area divided by one disc of radius spacing, times 0.75,
            // minus the footprints already registered. Area 1000 and spacing 2 give 59.7; with 10
            // registered, want is 49 and the iteration limit is 1470.
            int pass = _populatePass;
            double scale = Math.Pow(SpacingDecay, pass);
            double spacing = avgUnit * scale;
            double areaPer = Math.PI * spacing * spacing;
            double target = (total / Math.Max(areaPer, 1e-9)) * 0.75;
            long want = (long)Math.Max(0.0, target - _occIdByPoint.Count);
            if (want < 1) want = 1;
            long iter = want * 30;
            if (iter > 500000) iter = 500000;

            // Seeded from Scattering.Seed, which is incremented per added object, so each press
            // draws a different sequence.
            var rng = new Random(Scattering.Seed);
            double rotRange = (Scattering.RotationJitter.CurrentValue / 100.0) * Math.PI;
            double scaleRange = Scattering.ScalingJitter.CurrentValue / 100.0;

            int added = 0, buried = 0, offSurface = 0, fails = 0;
            for (long i = 0; i < iter && added < want && added < MaxPopulateCount; i++)
            {
                double d = rng.NextDouble() * total;
                int lo = 0, hi = cum.Count - 1;
                // Binary search for the first cumulative area at or above d picks a triangle with
                // probability proportional to its area: cum [2,5,6] with d = 4.1 gives index 1.
                while (lo < hi) { int mid = (lo + hi) >> 1; if (cum[mid] < d) lo = mid + 1; else hi = mid; }
                var tri = tris[lo];
                double r1 = rng.NextDouble(), r2 = rng.NextDouble();
                // Folding the pair back into the lower half keeps the point uniform inside the
                // triangle, not the parallelogram.
                if (r1 + r2 > 1.0) { r1 = 1.0 - r1; r2 = 1.0 - r2; }
                var pt = tri.A + (tri.B - tri.A) * r1 + (tri.C - tri.A) * r2;

                int ui = valid[rng.Next(valid.Count)];
                var unit = _sources[ui];
                // Scale factor is uniform in [1 − range, 1 + range], floored at 0.01 so the
                // footprint stays positive.
                double sj = rng.NextDouble() * scaleRange * 2.0 - scaleRange + 1.0;
                if (sj < 0.01) sj = 0.01;
                double radius = FootprintRadius(unit.Bounds) * sj;

                // fails counts consecutive rejections and is reset on success; 20000 in a row ends
                // the press.
                if (!Fits(pt, radius, zMin, zMax, scale))
                {
                    if (++fails > MaxPopulateCount) break;
                    continue;
                }

                // Rejects points that have another part of the mesh directly above them.
                if (IsBuried(pt, zMax))
                {
                    buried++;
                    if (++fails > MaxPopulateCount) break;
                    continue;
                }

                double spin = rng.NextDouble() * rotRange * 2.0 - rotRange;

                var xform = BuildScatterXform(unit.BasePoint, pt, tri.N, sj, spin);

                if (!FootprintOnSurface(unit.Bounds, xform, zMin, zMax))
                {
                    offSurface++;
                    if (++fails > MaxPopulateCount) break;
                    continue;
                }

                fails = 0;
                AddPending(pt, ui, xform, radius);
                Scattering.Seed++;
                added++;
            }

            CommitPending();
            BuildScatterTree();
            // The pass counter advances even when nothing was added, so each press tightens the
            // spacing further.
            _populatePass++;

            if (added == 0)
            {
                RhinoApp.WriteLine("[Scatter] Nothing added — press again to tighten further.");
                return;
            }
            RhinoApp.WriteLine($"[Scatter] Press {pass + 1}: +{added} objects (spacing {scale:0.00}, {buried} skipped under upper surfaces, {offSurface} skipped off the surface edge).");
        }

        /// <summary>
        /// Appends the triangle with the running area total. Degenerate triangles are skipped so
        /// the cumulative list stays strictly increasing for the binary search.
        /// </summary>
        static void AddTri(List<SampleTri> tris, List<double> cum, ref double total, Point3d a, Point3d b, Point3d c, Vector3d n)
        {
            double area = 0.5 * Vector3d.CrossProduct(b - a, c - a).Length;
            if (area <= 1e-12) return;
            total += area;
            tris.Add(new SampleTri { A = a, B = b, C = c, N = n });
            cum.Add(total);
        }

        /// <summary>
        /// Applied right to left. First a spin about the vertical through the base point, then
        /// rotation of +Z onto the normal, then uniform scaling about the base point, then
        /// translation of the base point to the target. A reversed normal uses a half turn about X
        /// because the rotation between opposite vectors has no unique axis.
        /// </summary>
        static Transform BuildScatterXform(Point3d basepoint, Point3d target, Vector3d normal, double scale, double spin)
        {
            var spinRot = Transform.Rotation(spin, Vector3d.ZAxis, basepoint);
            var surfaceAlign = Transform.Identity;
            if (Scattering.AlignToSurfaceNormal)
            {
                var nn = normal;
                if (nn.IsValid && !nn.IsZero && nn.Unitize())
                {
                    double c = nn * Vector3d.ZAxis;
                    if (c <= -0.999999999)
                        surfaceAlign = Transform.Rotation(Math.PI, Vector3d.XAxis, basepoint);
                    else if (c < 0.999999999)
                        surfaceAlign = Transform.Rotation(Vector3d.ZAxis, nn, basepoint);
                }
            }
            return Transform.Translation(new Vector3d(target - basepoint))
                 * Transform.Scale(basepoint, scale)
                 * surfaceAlign
                 * spinRot;
        }

        /// <summary>
        /// Stages one placement. Adding to _pending and Ghosts together keeps their indices matched
        /// for RemovePending, and occupancy is registered at once so later checks see it.
        /// </summary>
        void AddPending(Point3d pt, int sourceIndex, Transform xform, double radius)
        {
            var s = _sources[sourceIndex];
            _pending.Add(new PendingItem { Point = pt, SourceIndex = sourceIndex, Xform = xform });
            _pendingPoints.Add(pt);
            RegisterOccupancy(pt, radius);
            _conduit.Ghosts.Add(new ScatterConduit.Ghost
            {
                Mesh = s.Preview,
                Bounds = s.Bounds,
                Xform = xform
            });
        }

        /// <summary>
        /// Builds the units once and caches them; later changes to ObjectsToBeScattered are not
        /// read while the cache exists. Units with invalid bounds keep default Bounds and BasePoint
        /// and a null preview.
        /// </summary>
        void EnsureSources()
        {
            if (_sources != null) return;
            var objs = Scattering.ObjectsToBeScattered;
            if (objs == null) { _sources = new ScatterSource[0]; return; }

            var doc = RhinoDoc.ActiveDoc;

            var units = GroupIntoUnits(objs, doc);
            _sources = new ScatterSource[units.Count];
            for (int u = 0; u < units.Count; u++)
            {
                var members = units[u];
                var src = new ScatterSource { Members = members.ToArray() };
                if (members.Count > 0) src.Obj = members[0];

                var bb = BoundingBox.Empty;
                var preview = new Mesh();
                foreach (var m in members)
                {
                    bb.Union(m.Geometry.GetBoundingBox(true));
                    var pm = BuildPreviewMesh(m);
                    if (pm != null) preview.Append(pm);
                }

                if (bb.IsValid)
                {
                    src.Bounds = bb;
                    src.BasePoint = new Point3d(bb.Center.X, bb.Center.Y, bb.Min.Z);
                    src.Preview = preview.Vertices.Count > 0 ? preview : null;
                }

                _sources[u] = src;
            }
        }

        /// <summary>
        /// Resolves each reference and skips duplicates by id. Objects are keyed by the last index
        /// in their group list, so members of one group share a unit. Ungrouped objects each form
        /// their own unit, in order of first appearance.
        /// </summary>
        static List<List<RhinoObject>> GroupIntoUnits(ObjRef[] objs, RhinoDoc doc)
        {
            var units = new List<List<RhinoObject>>();
            var byLastGroup = new Dictionary<int, int>();
            var seen = new HashSet<Guid>();

            foreach (var oref in objs)
            {
                if (oref == null) continue;
                var rhObj = oref.Object() ?? (doc != null ? doc.Objects.FindId(oref.ObjectId) : null);
                if (rhObj == null || rhObj.Geometry == null || !seen.Add(rhObj.Id)) continue;

                int lastGroup = -1;
                if (rhObj.GroupCount > 0)
                {
                    int[] gs = rhObj.GetGroupList();
                    if (gs != null && gs.Length > 0) lastGroup = gs[gs.Length - 1];
                }

                int ui;
                if (lastGroup >= 0 && byLastGroup.TryGetValue(lastGroup, out ui))
                {
                    units[ui].Add(rhObj);
                    continue;
                }

                if (lastGroup >= 0) byLastGroup[lastGroup] = units.Count;
                units.Add(new List<RhinoObject> { rhObj });
            }
            return units;
        }

        /// <summary>
        /// Instances are expanded with their own transform. An empty result returns null so the
        /// unit has no ghost mesh.
        /// </summary>
        static Mesh BuildPreviewMesh(RhinoObject obj)
        {
            var combined = new Mesh();
            var inst = obj as InstanceObject;
            if (inst != null)
                Welrolor_Scatter.AppendInstance(inst, inst.InstanceXform, combined, 0);
            else
                Welrolor_Scatter.AppendGeometry(obj.Geometry, Transform.Identity, combined);

            if (combined.Vertices.Count == 0) return null;
            combined.Faces.CullDegenerateFaces();
            combined.Normals.ComputeNormals();
            return combined;
        }

        /// <summary>
        /// Regenerates samples from the current Seed, so the same seed and brush position give the
        /// same dots.
        /// </summary>
        void PreviewScatter()
        {
            _conduit.IsRemoving = false;
            _conduit.PreviewPoints.Clear();
            _pendingScatterPoints = GenerateRandomPoints((int)Math.Max(1, Scattering.BrushStrength.CurrentValue));
            for (int i = 0; i < _pendingScatterPoints.Count; i++)
                _conduit.PreviewPoints.Add(_pendingScatterPoints[i].Point);
        }

        /// <summary>
        /// A strength of 1 or more is truncated to a count. Below 1 it is a probability of placing
        /// one: 0.3 gives 1 about 30% of the time.
        /// </summary>
        int GetScatterCount()
        {
            double s = Scattering.BrushStrength.CurrentValue;
            if (s >= 1.0) return (int)s;
            return _dampRandom.NextDouble() < s ? 1 : 0;
        }

        /// <summary>
        /// Highlights committed copies not yet marked, and pending copies, whose key point lies
        /// within the brush radius in 3D, a sphere rather than the drawn circle.
        /// </summary>
        void PreviewRemove()
        {
            _conduit.IsRemoving = true;
            _conduit.RemovePreviewPoints.Clear();
            double radius = Scattering.BrushRadius;

            foreach (var kvp in Scattering.ObjRefByBrushPoints)
            {
                if (!_marked.Contains(kvp.Key) && _hitPoint.DistanceTo(kvp.Key) <= radius)
                    _conduit.RemovePreviewPoints.Add(kvp.Key);
            }
            foreach (var pt in _pendingPoints)
            {
                if (_hitPoint.DistanceTo(pt) <= radius)
                    _conduit.RemovePreviewPoints.Add(pt);
            }
        }

        /// <summary>
        /// Each candidate under the brush is taken with 70% chance per call, so dragging thins
        /// gradually. Pending copies are dropped at once. Committed ones are marked, with an
        /// indicator at the bottom centre of their unit's combined bounds, or at the key point when
        /// those bounds are invalid or tiny.
        /// </summary>
        void MarkRemove()
        {
            var points = FindPointsInBrush();
            foreach (var pt in points)
            {
                if (_dampRandom.NextDouble() > _dampChance) continue;

                if (_pendingPoints.Contains(pt))
                {
                    RemovePending(pt);
                    continue;
                }

                ObjRef oref;
                if (!_marked.Contains(pt) && Scattering.ObjRefByBrushPoints.TryGetValue(pt, out oref))
                {
                    _marked.Add(pt);

                    var basePt = pt;
                    var unitBB = BoundingBox.Empty;
                    var doc = RhinoDoc.ActiveDoc;
                    foreach (var id in Scattering.IdsAt(pt))
                    {
                        var o = doc != null ? doc.Objects.FindId(id) : null;
                        if (o != null && o.Geometry != null)
                            unitBB.Union(o.Geometry.GetBoundingBox(true));
                    }
                    if (unitBB.IsValid && unitBB.Diagonal.Length > 1e-9)
                        basePt = new Point3d(unitBB.Center.X, unitBB.Center.Y, unitBB.Min.Z);

                    _conduit.MarkedBasePoints.Add(basePt);
                }
            }
        }

        /// <summary>
        /// Redraw is suspended during deletion and restored in finally even if a delete throws.
        /// Every id at a marked point is deleted, and the point is cleared from both dictionaries
        /// and from occupancy.
        /// </summary>
        public void CommitRemoval()
        {
            if (_marked.Count == 0) return;

            var doc = RhinoDoc.ActiveDoc;
            bool wasEnabled = doc.Views.RedrawEnabled;
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var pt in _marked)
                {
                    ObjRef oref;
                    if (Scattering.ObjRefByBrushPoints.TryGetValue(pt, out oref))
                    {
                        // The id list is copied before deletion begins.
                        foreach (var id in Scattering.IdsAt(pt).ToList())
                            doc.Objects.Delete(id, true);

                        Scattering.ObjRefByBrushPoints.Remove(pt);
                        Scattering.GroupMembersByBrushPoints.Remove(pt);
                        UnregisterOccupancy(pt);
                    }
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = wasEnabled;
            }

            _marked.Clear();
            _conduit.MarkedBasePoints.Clear();
        }

        /// <summary>
        /// Stages up to count of the current preview samples. Points already occupied exactly are
        /// skipped, and the rest pass the 70% roll. Unlike PopulateAll, no spacing, burial or
        /// footprint check runs here.
        /// </summary>
        void DoScatter()
        {
            EnsureSources();
            if (_sources.Length == 0) return;

            int count = GetScatterCount();
            if (count == 0) return;

            var pointsToProcess = _pendingScatterPoints.Take(count).ToList();

            // Seeded once per call from Seed's value at entry; the increments below change later
            // calls only.
            var currentSeed = new Random(Scattering.Seed);
            foreach (var pt in pointsToProcess)
            {
                var scatterPt = pt.Point;
                if (Scattering.ObjRefByBrushPoints.ContainsKey(scatterPt) || _pendingPoints.Contains(scatterPt)) continue;

                if (_dampRandom.NextDouble() > _dampChance) continue;

                Scattering.Seed++;
                int srcIndex = currentSeed.Next(0, _sources.Length);
                var unit = _sources[srcIndex];
                if (unit.Obj == null) continue;
                var basepoint = unit.BasePoint;

                double rotJitter = Scattering.RotationJitter.CurrentValue / 100.0 * Math.PI;
                double rotation = currentSeed.NextDouble() * rotJitter * 2.0 - rotJitter;

                double scaleJitter = Scattering.ScalingJitter.CurrentValue / 100.0;
                double scale = currentSeed.NextDouble() * scaleJitter * 2.0 - scaleJitter + 1.0;

                var xform = BuildScatterXform(basepoint, scatterPt, pt.Normal, scale, rotation);
                AddPending(scatterPt, srcIndex, xform, FootprintRadius(unit.Bounds) * scale);
            }

            // Fresh samples are drawn so the next drag step does not reuse the points just placed.
            _pendingScatterPoints = GenerateRandomPoints((int)Math.Max(1, Scattering.BrushStrength.CurrentValue));
            _conduit.PreviewPoints.Clear();
            for (int i = 0; i < _pendingScatterPoints.Count; i++)
                _conduit.PreviewPoints.Add(_pendingScatterPoints[i].Point);
        }

        /// <summary>
        /// Copies every member of each staged unit into the document. Multi-member copies are
        /// grouped together, and the first new id is recorded under the placement point. Occupancy
        /// is kept, so later populating still avoids these copies.
        /// </summary>
        public void CommitPending()
        {
            if (_pending.Count == 0) return;

            var doc = RhinoDoc.ActiveDoc;
            bool wasEnabled = doc.Views.RedrawEnabled;
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var p in _pending)
                {
                    var unit = _sources[p.SourceIndex];
                    if (unit == null || unit.Obj == null) continue;

                    var newIds = new List<Guid>(unit.Members.Length);
                    foreach (var m in unit.Members)
                    {
                        var newId = AddTransformedCopy(doc, m, p.Xform);
                        if (newId != Guid.Empty) newIds.Add(newId);
                    }
                    if (newIds.Count == 0) continue;

                    if (newIds.Count > 1)
                    {
                        int groupIndex = doc.Groups.Add();
                        doc.Groups.AddToGroup(groupIndex, newIds);
                        Scattering.GroupMembersByBrushPoints[p.Point] = newIds;
                    }

                    Scattering.ObjRefByBrushPoints[p.Point] = new ObjRef(doc, newIds[0]);
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = wasEnabled;
            }

            _pending.Clear();
            _pendingPoints.Clear();
            _conduit.Ghosts.Clear();
        }

        /// <summary>
        /// The copy's attributes are made visible and stripped of groups so it does not join the
        /// source's group. Instances get the placement composed after their own transform. Other
        /// objects have their geometry duplicated and transformed. If both fail, the object is
        /// duplicated in the document, shown and transformed in place.
        /// </summary>
        static Guid AddTransformedCopy(RhinoDoc doc, RhinoObject src, Transform xform)
        {
            var attrs = src.Attributes.Duplicate();
            attrs.Visible = true;
            attrs.RemoveFromAllGroups();

            Guid newId = Guid.Empty;
            var inst = src as InstanceObject;
            if (inst != null && inst.InstanceDefinition != null)
            {
                newId = doc.Objects.AddInstanceObject(
                    inst.InstanceDefinition.Index,
                    xform * inst.InstanceXform,
                    attrs);
            }
            else
            {
                var geo = src.Geometry.Duplicate();
                if (geo != null && geo.Transform(xform))
                    newId = doc.Objects.Add(geo, attrs);
            }

            if (newId == Guid.Empty)
            {
                Guid tmpId = doc.Objects.Duplicate(src);
                if (tmpId == Guid.Empty) return Guid.Empty;
                doc.Objects.Show(tmpId, true);
                newId = doc.Objects.Transform(new ObjRef(doc, tmpId), xform, true);
                if (newId == Guid.Empty) return Guid.Empty;

                var moved = doc.Objects.FindId(newId);
                if (moved != null && moved.GroupCount > 0)
                {
                    var tmpAttrs = moved.Attributes.Duplicate();
                    tmpAttrs.RemoveFromAllGroups();
                    doc.Objects.ModifyAttributes(newId, tmpAttrs, true);
                }
            }
            return newId;
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an unvisited index, and drops the ghost at the
        /// same index.
        /// </summary>
        void RemovePending(Point3d pt)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].Point == pt)
                {
                    _pending.RemoveAt(i);
                    if (i < _conduit.Ghosts.Count)
                        _conduit.Ghosts.RemoveAt(i);
                }
            }
            _pendingPoints.Remove(pt);
            UnregisterOccupancy(pt);
        }

        /// <summary>
        /// Samples a disc on the brush plane and projects each point onto the mesh along the brush
        /// normal, within twice the radius on each side. Misses are dropped, so fewer than count
        /// samples can come back.
        /// </summary>
        List<SurfaceSample> GenerateRandomPoints(int count)
        {
            var list = new List<SurfaceSample>();
            if (count <= 0) return list;

            var n = _hitNormal;
            if (!n.IsValid || n.IsZero) n = Vector3d.ZAxis;
            var plane = new Plane(_hitPoint, n);
            if (!plane.IsValid) return list;

            double radius = Scattering.BrushRadius;
            double falloff = Scattering.BrushFalloff.CurrentValue;
            double castDist = radius * 2.0;

            var rng = new Random(Scattering.Seed);
            for (int i = 0; i < count; i++)
            {
                double r01 = rng.NextDouble();
                // Falloff blends r with sqrt(r): falloff 0 is uniform over the disc, and 1 packs
                // points toward the centre. With r 0.25 and falloff 0.5, d = 0.125 + 0.25 = 0.375.
                double d = falloff * r01 + (1.0 - falloff) * Math.Sqrt(r01);
                double angle = rng.NextDouble() * Math.PI * 2.0;
                var pointOnPlane = plane.PointAt(Math.Cos(angle) * d * radius, Math.Sin(angle) * d * radius);

                var castLine = new Line(pointOnPlane + n * castDist, pointOnPlane - n * castDist);
                int[] hitFaces;
                var hits = Intersection.MeshLine(_mesh, castLine, out hitFaces);
                Point3d p; Vector3d nn;
                if (PickFrontMost(hits, hitFaces, out p, out nn))
                    list.Add(new SurfaceSample { Point = p, Normal = nn });
            }
            return list;
        }

        /// <summary>
        /// Gathers committed and pending key points within the brush radius, measured as 3D
        /// distance.
        /// </summary>
        List<Point3d> FindPointsInBrush()
        {
            var points = new List<Point3d>();
            double radius = Scattering.BrushRadius;

            foreach (var kvp in Scattering.ObjRefByBrushPoints)
                if (_hitPoint.DistanceTo(kvp.Key) <= radius) points.Add(kvp.Key);
            foreach (var pt in _pendingPoints)
                if (_hitPoint.DistanceTo(pt) <= radius) points.Add(pt);

            return points;
        }

        /// <summary>
        /// Returns the nearest mesh point and the normal of its face; a maximum distance of 0 sets
        /// no distance limit.
        /// </summary>
        bool ClosestPointOnMesh(Point3d point, out Point3d closestPt, out Vector3d normal)
        {
            closestPt = Point3d.Unset;
            normal = Vector3d.ZAxis;
            var meshPt = _mesh.ClosestMeshPoint(point, 0);
            if (meshPt == null) return false;
            closestPt = meshPt.Point;
            normal = _mesh.FaceNormals[meshPt.FaceIndex];
            return true;
        }

        RTree EnsureMeshFaceTree()
        {
            if (!_meshFaceTreeTried)
            {
                _meshFaceTreeTried = true;
                try
                {
                    _meshFaceTree = RTree.CreateMeshFaceTree(_mesh);
                }
                catch
                {
                    _meshFaceTree = null;
                }
            }
            return _meshFaceTree;
        }

        /// <summary>
        /// Casts from just above p up past the mesh top; any crossing means surface lies overhead.
        /// A point already above that height counts as not buried.
        /// </summary>
        bool IsBuried(Point3d p, double zTop)
        {
            var a = new Point3d(p.X, p.Y, p.Z + _meshSkin);
            var b = new Point3d(p.X, p.Y, zTop + _meshSkin + 1.0);
            if (b.Z <= a.Z) return false;
            return SegmentHitsMesh(a, b);
        }

        /// <summary>
        /// Queries faces whose boxes touch the segment's bounds, inflated by the skin. It tests
        /// each face as triangles and stops after the first hit.
        /// </summary>
        bool SegmentHitsMesh(Point3d a, Point3d b)
        {
            var tree = EnsureMeshFaceTree();
            if (tree == null) return false;

            var box = new BoundingBox(
                Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z),
                Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
            box.Inflate(_meshSkin);

            var dir = b - a;
            bool hit = false;
            tree.Search(box, (s, args) =>
            {
                if (hit) return;
                int idx = args.Id;
                if (idx < 0 || idx >= _mesh.Faces.Count) return;
                var f = _mesh.Faces[idx];
                var p0 = new Point3d(_mesh.Vertices[f.A]);
                var p1 = new Point3d(_mesh.Vertices[f.B]);
                var p2 = new Point3d(_mesh.Vertices[f.C]);
                if (SegmentHitsTriangle(a, dir, p0, p1, p2)) { hit = true; return; }
                if (f.IsQuad)
                {
                    var p3 = new Point3d(_mesh.Vertices[f.D]);
                    if (SegmentHitsTriangle(a, dir, p0, p2, p3)) { hit = true; return; }
                }
            });
            return hit;
        }

        /// <summary>
        /// Ray–triangle test with barycentric bounds. A near-zero determinant means the segment is
        /// parallel to the plane. A hit counts only for t strictly between 0 and 1, so the
        /// endpoints are excluded.
        /// </summary>
        static bool SegmentHitsTriangle(Point3d origin, Vector3d dir, Point3d a, Point3d b, Point3d c)
        {
            const double eps = 1e-15;
            var e1 = b - a;
            var e2 = c - a;
            var h = Vector3d.CrossProduct(dir, e2);
            double det = e1 * h;
            if (det > -eps && det < eps) return false;
            double invDet = 1.0 / det;
            var s = origin - a;
            double u = (s * h) * invDet;
            if (u < 0.0 || u > 1.0) return false;
            var q = Vector3d.CrossProduct(s, e1);
            double v = (dir * q) * invDet;
            if (v < 0.0 || u + v > 1.0) return false;
            double t = (e2 * q) * invDet;
            return t > 0.0 && t < 1.0;
        }

        /// <summary>
        /// Projects the hit point and a point one unit along the camera's X axis to the screen. If
        /// they land 40 pixels apart, the scale is 40.
        /// </summary>
        void UpdateScreenScale(RhinoView view)
        {
            if (!_hasHit) return;
            var vp = view.ActiveViewport;
            var screenHit = vp.WorldToClient(_hitPoint);
            var worldRight = _hitPoint + vp.CameraX;
            var screenRight = vp.WorldToClient(worldRight);
            var dx = screenRight.X - screenHit.X;
            var dy = screenRight.Y - screenHit.Y;
            _screenScale = Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The brush circle lies in the plane through the hit, normal to the surface normal, with
        /// +Z used when that plane is invalid.
        /// </summary>
        void UpdateConduit()
        {
            double radius = Scattering.BrushRadius;
            Vector3d normal = _hitNormal;
            if (!normal.IsValid || normal.IsZero) normal = Vector3d.ZAxis;

            var plane = new Plane(_hitPoint, normal);
            if (!plane.IsValid) plane = new Plane(_hitPoint, Vector3d.ZAxis);

            _conduit.HasHit = _hasHit;
            _conduit.BrushCircle = new Circle(plane, radius);
        }

        /// <summary>
        /// Commits everything staged, disables the conduit and callback, and unsubscribes the key
        /// handlers. All scattered objects are then added to one new group, on top of the per-unit
        /// groups.
        /// </summary>
        public void Cleanup()
        {
            CommitPending();
            CommitRemoval();

            _conduit.Enabled = false;
            Enabled = false;

            UI.Events.AltKeyDown -= OnAltKeyDown;
            UI.Events.AltKeyUp -= OnAltKeyUp;
            UI.Events.CtrlKeyDown -= OnCtrlKeyDown;
            UI.Events.CtrlKeyUp -= OnCtrlKeyUp;

            if (Scattering.ObjRefByBrushPoints.Count > 0)
            {
                var doc = RhinoDoc.ActiveDoc;
                int groupIndex = doc.Groups.Add();
                foreach (var id in Scattering.AllScatteredIds())
                    doc.Groups.AddToGroup(groupIndex, id);
            }

            Interface.BrushWidget?.Close();
            Interface.BrushWidget = null;
            Runtime.CursorShown = true;
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
    }
}
