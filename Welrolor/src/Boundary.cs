/*
 * Builds and shows the outline around a feature's curve. UpdateBoundary picks a source polyline
 * (modified curve, custom curve, stair centreline or stair tread cells) and widens it by a
 * constant, thin or variable offset through the Clipper helpers. It then assigns the result to
 * BoundaryPolyline, whose setter applies the surface slope and runs OnBoundaryChanged to rebuild
 * the mesh, refresh the terrain, clear path length caches and raise BoundaryPolylineChanged. Rhino
 * display handlers draw the shaded mesh and the variable-offset ribs, and each removes itself once
 * the parent feature is gone from the document's feature list. Mouse callbacks start undoable
 * offset drags or remove variable offset points, and Dispose unhooks the handlers and frees the
 * cached material.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using UI;
using Rhino.Commands;

namespace Welrolor
{
    public class Boundary
    {
        /// <summary>
        /// Timestamp of the last scan for ownership validity. Ownership hardly
        /// ever changes during draw, so we only check the shared document
        /// boundary list once per interval rather than per boundary per frame.
        /// </summary>
        int _lastOwnershipCheckTick = Environment.TickCount - OwnershipCheckIntervalMilliseconds - 1;
        /// <summary>
        /// Starts true, and the tick above starts more than one interval in the past, so the first
        /// IsStillOwned call scans. Once this is false, the early return in IsStillOwned is
        /// skipped, so every later call scans again.
        /// </summary>
        bool _ownershipValid = true;
        const int OwnershipCheckIntervalMilliseconds = 500;

        /// <summary>
        /// Excluded from JSON; the constructor sets it, and a null value makes both draw handlers
        /// unsubscribe themselves.
        /// </summary>
        [JsonIgnore]
        public FeatureBase ParentFeatureBase;
        /// <summary>
        /// Holds the points from the last stair tread or inflation result. It is not replaced when
        /// a closed curve without offset is used as the outline directly.
        /// </summary>
        public BoundaryPoint[] BoundaryPoints;
        public bool MouseEntered;
        /// <summary>
        /// Either the cached slope mesh or a planar triangulation of the outline. It is set to null
        /// for open curves without an offset, and it is only drawn from PreDrawObjects.
        /// </summary>
        public Mesh BoundaryMesh;
        /// <summary>
        /// Perpendicular rib lines (left/right offset endpoints) drawn while
        /// editing a variable offset. Null when the boundary has no variable offset.
        /// </summary>
        public Line[] DisplayRibLines;

        /// <summary>
        /// Stores the sloped result of ApplySurfaceSlope, so reading BoundaryPolyline after an
        /// assignment may return a different instance than was assigned.
        /// </summary>
        Polyline _boundaryPolyline;
        /// <summary>
        /// Mesh baked by the surface slope, cached alongside the boundary polyline.
        /// </summary>
        Mesh _slopeMesh;

        /// <summary>
        /// Cached material and the preset colour it was built from; GetMeshMaterial compares the
        /// two to decide whether to rebuild.
        /// </summary>
        DisplayMaterial _meshMaterial;
        Color _meshMaterialColor;
        public Polyline BoundaryPolyline
        {
            get => _boundaryPolyline;
            set
            {
                // The slope is applied before OnBoundaryChanged, so the mesh and the terrain
                // refresh see the sloped outline. Assigning null stores null and OnBoundaryChanged
                // returns early.
                _boundaryPolyline = ApplySurfaceSlope(value);
                OnBoundaryChanged();
            }
        }

        /// <summary>
        /// Raised whenever the boundary geometry is (re)built, so consumers
        /// such as path strips regenerate from fresh boundaries.
        /// </summary>
        public event EventHandler BoundaryPolylineChanged;

        public Boundary(FeatureBase fb)
        {
            ParentFeatureBase = fb;
            // An offset of exactly zero disables the boundary, which UpdateBoundary treats as the
            // no-offset case.
            fb.BoundaryEnabled = fb.Offset.Offset.CurrentValue != 0;
            InitiatizeEvents();
        }

        /// <summary>
        /// Tells whether this boundary is still part of the document's terrain
        /// boundary list; detect-only, so a removed boundary can unsubscribe
        /// itself instead of drawing every frame forever. Cached for
        /// <see cref="OwnershipCheckIntervalMilliseconds"/> between scans.
        /// </summary>
        bool IsStillOwned()
        {
            var now = Environment.TickCount;
            // Unchecked subtraction keeps the interval right when TickCount wraps. For example, a
            // last tick of int.MaxValue-100 and a current tick of int.MinValue+100 give 201, which
            // is under 500, so the cached result is returned.
            if (_ownershipValid && unchecked(now - _lastOwnershipCheckTick) < OwnershipCheckIntervalMilliseconds)
                return true;

            _lastOwnershipCheckTick = now;
            // Linear scan of every feature in the document, which is why the result is cached
            // between checks.
            _ownershipValid = Runtime.ShapeData.GetAllFeatureBases().Contains(ParentFeatureBase);
            return _ownershipValid;
        }

        /// <summary>
        /// Removing before adding means repeated calls leave exactly one subscription per handler
        /// for this instance.
        /// </summary>
        public void InitiatizeEvents()
        {
            DisplayPipeline.DrawOverlay -= DisplayPipeline_DrawOverlay;
            DisplayPipeline.DrawOverlay += DisplayPipeline_DrawOverlay;

            DisplayPipeline.PreDrawObjects -= DisplayPipeline_PreDrawObjects;
            DisplayPipeline.PreDrawObjects += DisplayPipeline_PreDrawObjects;
        }

        void DisplayPipeline_PreDrawObjects(object sender, DrawEventArgs e)
        {
            if (ParentFeatureBase == null)
            {
                DisplayPipeline.PreDrawObjects -= DisplayPipeline_PreDrawObjects;
                return;
            }

            // When ownership is lost, both the parent's events and this handler are unhooked.
            // DrawOverlay does the same check on its own, so each handler removes itself the first
            // time it runs after removal.
            if (!IsStillOwned())
            {
                ParentFeatureBase.UnhookEvents();
                DisplayPipeline.PreDrawObjects -= DisplayPipeline_PreDrawObjects;
                return;
            }

            // The mesh is not drawn while a sizable edit session is active.
            if (Welrolor_SizableBuilder.Instance.EditSession.IsActive)
                return;

            //Stair boundaries are generated from clear tread cells and do not own a terrain hole mesh.
            if (ParentFeatureBase is Stair)
                return;

            //Draw diffused mesh when active
            if (Runtime.WelrolorEditMode.Dragging || Runtime.ShapeData.Terrain.Count == 0 || ParentFeatureBase.ModifiedCurve != null)
            {
                // Reached only while dragging, when the document has no terrain, or when the
                // feature has a modified curve.
                if (BoundaryMesh != null)
                    e.Display.DrawMeshShaded(BoundaryMesh, GetMeshMaterial());
            }
         
        }

        /// <summary>
        /// Returns the cached material until the preset orange colour changes. The old material is
        /// then disposed and a new one is built with that colour as diffuse and specular.
        /// </summary>
        DisplayMaterial GetMeshMaterial()
        {
            var backColor = Runtime.Presets.Colors.TerrainMeshColorOrange;
            if (_meshMaterial != null && _meshMaterialColor == backColor)
                return _meshMaterial;

            _meshMaterial?.Dispose();
            _meshMaterial = new DisplayMaterial(Color.FromArgb(255, 229, 196, 168))
            {
                Diffuse = backColor,
                Specular = backColor,
                IsTwoSided = false,
            };
            _meshMaterialColor = backColor;
            return _meshMaterial;
        }

        void DisplayPipeline_DrawOverlay(object sender, DrawEventArgs e)
        {
            if (ParentFeatureBase == null)
            {
                DisplayPipeline.DrawOverlay -= DisplayPipeline_DrawOverlay;
                return;
            }

            if (!IsStillOwned())
            {
                ParentFeatureBase.UnhookEvents();
                DisplayPipeline.DrawOverlay -= DisplayPipeline_DrawOverlay;
                return;
            }

            // The clean-terrain view hides all boundary overlays, and OnDraw follows the same
            // rule.
            if (Runtime.ShowCleanTerrain)
                return;

            if (BoundaryPolyline == null)
                return;
            //Highlight boundary
            switch (Runtime.WelrolorEditMode.CursorArrow)
            {
                // Only the variable-offset cursor draws here. The ribs are drawn at width 5 under
                // the outline at width 3, and nothing is drawn for locked features.
                case CursorArrows.Offset_Variable:
                    if (!ParentFeatureBase.Locked.Active)
                    {
                        if (DisplayRibLines != null)
                        {
                            e.Display.DrawLines(DisplayRibLines, Runtime.Presets.Colors.HighlightColorBlue, 5);
                        }
                        e.Display.DrawPolyline(BoundaryPolyline, Runtime.Presets.Colors.CurveColor, 3);
          
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies the feature's surface slope to the outline and caches the
        /// baked slope mesh; returns the outline unchanged when no slope
        /// applies or applying it fails.
        /// </summary>
        Polyline ApplySurfaceSlope(Polyline polyline)
        {
            // Cleared first so a slope mesh from an earlier outline is never paired with a new
            // one.
            _slopeMesh = null;
            if (polyline == null || ParentFeatureBase == null)
                return polyline;
            if (!SurfaceSlopeTools.AppliesTo(ParentFeatureBase, null))
                return polyline;
            try
            {
                // A null result from the slope tool falls back to the unsloped outline.
                return SurfaceSlopeTools.ApplyToOutline(ParentFeatureBase.SurfaceSlope, polyline, out _slopeMesh) ?? polyline;
            }
            catch (Exception ex)
            {
                // Any failure is written to the command line and treated as if no slope applied.
                RhinoApp.WriteLine("Welrolor: floor slope could not be applied - " + ex.Message);
                _slopeMesh = null;
                return polyline;
            }
        }

        /// <summary>
        /// The cached slope mesh is used only when the argument is the very polyline instance held
        /// in the field, as OnBoundaryChanged passes it. Any other polyline is triangulated flat.
        /// </summary>
        public void UpdateBoundaryMesh(Polyline boundaryPolyline)
        {
            //The sloped outline cached its baked mesh together with this polyline; other
            //boundaries keep planar triangulation of their own outline.
            if (_slopeMesh != null && ReferenceEquals(boundaryPolyline, _boundaryPolyline))
            {
                BoundaryMesh = _slopeMesh;
                return;
            }

            // Works on a copy so that ReduceSegments leaves the stored outline untouched.
            var boundary = new Polyline(boundaryPolyline);
            boundary.ReduceSegments(Runtime.Presets._polylineMinEdge);
            var faces = boundary.TriangulateClosedPolyline();

            // When triangulation fails, the previous BoundaryMesh is kept.
            if (faces == null)
                return;

            BoundaryMesh = new Mesh();

            // Vertices are added in polyline order so the face indices returned by the
            // triangulation point at them.
            foreach (var point in boundary)
                BoundaryMesh.Vertices.Add(point);

            BoundaryMesh.Faces.AddFaces(faces);
            BoundaryMesh.Normals.ComputeNormals();
            // Compact drops any vertex that no face references.
            BoundaryMesh.Compact();
        }

        void OnBoundaryChanged()
        {
            if (BoundaryPolyline == null)
                return;

            // The mesh is rebuilt before the terrain refresh is requested, and the event is raised
            // last, so subscribers see the new outline and mesh.
            UpdateBoundaryMesh(BoundaryPolyline);

            Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints(-1);
            Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
            if(ParentFeatureBase is WelrolorPath path1)
            {
                path1.CuttingOffset?.InvalidateLengthCache();
                path1.FillingOffset?.InvalidateLengthCache();
            }

            BoundaryPolylineChanged?.Invoke(this, EventArgs.Empty);
            
        }



        public void UpdateBoundary()
        {
            // Stairs with tread cells use those points directly. They get no offset inflation and
            // no ribs.
            if (ParentFeatureBase is Stair stair && stair.TryGetTreadBoundary(this, out var stairTreadBoundary))
            {
                ParentFeatureBase.Offset?.InvalidateLengthCache();
                DisplayRibLines = null;
                BoundaryPoints = stairTreadBoundary;
                BoundaryPolyline = Geometry.GetPolylineFromBoundaryPointsArray(new[] { stairTreadBoundary })[0];
                if (BoundaryPolyline != null)
                    ParentFeatureBase.BoundingBox = BoundaryPolyline.BoundingBox;
                return;
            }

            ParentFeatureBase.Offset.InvalidateLengthCache();
            // A modified curve takes precedence over the custom curve as the source.
            var sourcePolyline = ParentFeatureBase.ModifiedCurve != null ? ParentFeatureBase.ModifiedCurvePolyline : ParentFeatureBase.CustomCurve.CurvePolyline;
            // Without a source polyline, the previous boundary, mesh and bounding box stay as they
            // were.
            if (sourcePolyline == null)
                return;
            //Stairs generate their boundary from their own centreline.
            if (ParentFeatureBase is Stair stairFeature)
                sourcePolyline = stairFeature.BoundaryCentreline(sourcePolyline) ?? sourcePolyline;
            if (!ParentFeatureBase.BoundaryEnabled)
            {
                // A closed curve with no offset becomes the outline as it is.
                if (ParentFeatureBase.CustomCurve.CurveGeometry.IsClosed)
                {
                    BoundaryPolyline = sourcePolyline;
                }
                else
                {
                    // The mesh is cleared first, so if inflation fails the outline keeps its old
                    // value but no mesh remains.
                    BoundaryMesh = null;
                    //Open curves without an offset get a thin outline.
                    Units.ConvertUnit(0.1, Unit.Meters, Runtime.DocumentUnit.Unit, out var offsetDistance);
                    // The 0.1 metre width is converted to document units (100 in millimetres).
                    // Mitred joins and butt ends give a thin band around the open curve.
                    if (ClipperHelpers.InflatePolyline(sourcePolyline, offsetDistance,
                            ClipperHelpers.JoinType.Miter,
                            ClipperHelpers.EndType.Butt,
                            out var thinBoundaryPoints))
                    {
                        BoundaryPoints = thinBoundaryPoints;
                        BoundaryPolyline = Geometry.GetPolylineFromBoundaryPointsArray(new[] { thinBoundaryPoints })[0];
                    }
                }
            }
            else
            {
                var pth = ParentFeatureBase;
                // The offset is converted from its own unit into document units before inflating.
                Units.ConvertUnit(pth.Offset.Offset.CurrentValue, pth.Offset.Offset.Unit, Runtime.DocumentUnit.Unit, out var offset);
                if (!pth.Offset.HasVariableOffset)
                {
                    if (ClipperHelpers.InflatePolyline(sourcePolyline, offset, pth.JoinType, pth.EndType, out var inflatedPoints))
                    {
                        BoundaryPoints = inflatedPoints;
                        BoundaryPolyline = Geometry.GetPolylineFromBoundaryPointsArray(new[] { inflatedPoints })[0];
                    }

                    DisplayRibLines = null;
                }
                else
                {
                    // Ribs are measured on the modified or custom curve, even when stairs have
                    // replaced sourcePolyline with their centreline for inflation.
                    var basePlyline = pth.ModifiedCurve != null
                        ? pth.ModifiedCurvePolyline
                        : pth.CustomCurve.CurvePolyline;
                    DisplayRibLines = BuildDisplayRibLines(pth.Offset, basePlyline);

                    // Produces per-point offsets along the source polyline, which the variable
                    // inflation consumes.
                    pth.Offset.CalculateOffset(sourcePolyline, out var offsetValues);
                    if (ClipperHelpers.InflatePolylineVariable(sourcePolyline, offsetValues, pth.JoinType, pth.EndType, out var variablePoints))
                    {
                        BoundaryPoints = variablePoints;
                        BoundaryPolyline = Geometry.GetPolylineFromBoundaryPointsArray(new[] { variablePoints })[0];
                    }
                }
            }

            // Runs even when inflation failed, so the bounding box may then come from the previous
            // outline.
            if (BoundaryPolyline != null)
                ParentFeatureBase.BoundingBox = BoundaryPolyline.BoundingBox;
        }

        /// <summary>
        /// Builds left/right offset-rib endpoints at the anchor positions on
        /// <paramref name="basePlyline"/> for display.
        /// </summary>
        static Line[] BuildDisplayRibLines(VariableOffset variableOffset, Polyline basePlyline)
        {
            // Returns null, not an empty array, so callers and the overlay test only for null.
            if (variableOffset == null || basePlyline == null || basePlyline.Count < 2)
                return null;

            if (!variableOffset.TryGetAnchorPositionsOn(basePlyline, out var anchorPositions))
                return null;
            // When the anchors and the factors differ in count, no ribs are drawn rather than
            // pairing them wrongly.
            if (anchorPositions.Length != variableOffset.OffsetFactors.Count)
                return null;

            var ribs = new List<Line>(anchorPositions.Length);
            for (var i = 0; i < anchorPositions.Length; i++)
            {
                if (!variableOffset.EvaluateAtNormalized(basePlyline, anchorPositions[i], out var point, out var tangent))
                    continue;

                // Crossing the tangent with Z gives a horizontal perpendicular. A vertical tangent
                // gives a zero vector, Unitize fails and that anchor is skipped.
                var normal = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
                if (!normal.Unitize())
                    continue;

                var offset = variableOffset.GetOffsetForFactor(variableOffset.OffsetFactors[i]);
                // The rib spans both sides, so its length is twice the offset. For example, a
                // point at the origin with tangent X and offset 2 gives a normal of (0,-1,0) and a
                // rib from (0,-2,0) to (0,2,0).
                ribs.Add(new Line(point + normal * offset, point - normal * offset));
            }

            return ribs.Count > 0 ? ribs.ToArray() : null;
        }

        internal void OnDraw(DrawEventArgs e)
        {
            if (Runtime.ShowCleanTerrain)
                return;

            // The outline is drawn only when the offset is non-zero, matching the rule in the
            // constructor.
            if (BoundaryPolyline != null && ParentFeatureBase.Offset.Offset.CurrentValue != 0)
                e.Display.DrawPolyline(BoundaryPolyline, Runtime.Presets.Colors.CurveColor, 2);

        }

        internal bool OnMouseHoverOnBoundaryMesh(WelrolorMouseCallbackEventArgs e)
        {

             // Always returns false after marking the mouse as inside the boundary.
             MouseEntered = true;

            return false;
        }

        internal void OnMouseHover(EventArgs e)
        {
            if (e is WelrolorMouseCallbackEventArgs mouseCallback)
                WelrolorCurveMouseInteractions.TryEnableWelrolorCursor(ParentFeatureBase, mouseCallback);

            switch (Runtime.WelrolorEditMode.CursorArrow)
            {
                case CursorArrows.Offset_Variable:
                    WelrolorCurveMouseInteractions.SetVariableDirection(Runtime.WelrolorEditMode.CursorPoint);
                    break;
            }

            WelrolorCurveMouseInteractions.InitiateCursorVectors();

            // A callback without a view redraws every view of the active document.
            RedrawView((e as WelrolorMouseCallbackEventArgs)?.View);
        }

        internal void OnMouseLeave(EventArgs e)
        {
             MouseEntered = false;

            // Leaving the boundary also switches the edit mode off, not only the hover flag.
            Runtime.WelrolorEditMode.Disable();
        }

        static void RedrawView(RhinoView view)
        {
            if (view != null)
                view.Redraw();
            else
                RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        internal void OnMouseDown(EventArgs e)
        {
            if (e is WelrolorMouseCallbackEventArgs mouseCallback)
            {

                switch (Runtime.WelrolorEditMode.CursorArrow)
                {
                    case CursorArrows.Offset:

                        // The drag starts only in Offset mouse mode, but the mouse event is
                        // cancelled in any mode.
                        if (Runtime.WelrolorEditMode.MouseMode == MouseMode.Offset)
                        {
                            ParentFeatureBase.CustomCurve.CreateUndoableAction(delegate (EventHandler<CustomUndoEventArgs> undo)
                            {
                                OffsetMode om = new OffsetMode();
                                om.StartDragging(undo);
                                return;
                            }, TransformOperation.ModifyingCustomCurveBinding);

                            // Reset after the undoable action is created so the curve's transform
                            // state does not stay on the binding operation.
                            ParentFeatureBase.CustomCurve.TransformOperation = TransformOperation.None;
                        }

                        mouseCallback.Mouse.Cancel = true;
                        break;

                    case CursorArrows.Offset_Variable:
                        // Closed curves return here without cancelling the mouse event, so the
                        // click passes on.
                        if (ParentFeatureBase.CustomCurve.CurveGeometry.IsClosed)
                            return;
                        ParentFeatureBase.CustomCurve.CreateUndoableAction(delegate (EventHandler<CustomUndoEventArgs> undo)
                        {
                            OffsetMode om = new OffsetMode();
                            om.StartDragging(undo);
                            return;
                        }, TransformOperation.ModifyingCustomCurveBinding);

                        ParentFeatureBase.CustomCurve.TransformOperation = TransformOperation.None;

                        mouseCallback.Mouse.Cancel = true;
                        break;
                }
            }
        }

        internal void OnRightClicked(MouseCallbackEventArgs e)
        {
            if (ParentFeatureBase is WelrolorPath welrolorPath
                && Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset_Variable)
            {
                // The origin parameter is truncated to an integer index; for example, 2.7 removes
                // point 2. Only WelrolorPath features support this.
                welrolorPath.RemoveVariableOffsetPoint((int)WelrolorCurveMouseInteractions.OffsetOriginPointParameter);
                RedrawView(e.View);
                e.Cancel = true;
            }
        }

        internal void Dispose()
        {
            // Removes the same handlers InitiatizeEvents added and disposes the cached material. A
            // later GetMeshMaterial call would build a new one.
            DisplayPipeline.DrawOverlay -= DisplayPipeline_DrawOverlay;
            DisplayPipeline.PreDrawObjects -= DisplayPipeline_PreDrawObjects;
            _meshMaterial?.Dispose();
            _meshMaterial = null;
        }
    }
}
