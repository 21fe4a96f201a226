/*
 * Represents an editable feature traced along a custom curve on a terrain layer and runs its whole
 * interactive life: hooking display and property events, sending mouse presses to edit modes
 * wrapped in undoable actions, drawing the curve, hover highlights, control points and
 * slope/elevation labels, and baking its boundary into the document. Much of its state is shared:
 * the global edit mode in Runtime.WelrolorEditMode, the hovered, affected and unaffected curve
 * lists in WelrolorCurveMouseInteractions, and one static conduit that shows sizable preview breps
 * for a layer. InitiateEventsAndBoundaries must run before events reach the feature, and
 * UnhookEvents undoes it. Labels and curve matrices are built lazily on the first OnDraw after
 * _textboxEnabled is cleared by Reset, ResetTextBox or OnReplaced. OnReplaced also rebuilds or
 * keeps CurveMatrices, marks the layer changed and invalidates the terrain's cached meshes.
 */
using static Welrolor.Sketching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.UI;
using Newtonsoft.Json;
using UI;
using RhinoCurve = Rhino.Geometry.Curve;
using Rhino;

namespace Welrolor
{
    /// <summary>
    /// Subclasses can react to offset assignment through OnOffsetAssigned and rebuild their control
    /// data before a drag through PrepareForCurveEdit; both do nothing here.
    /// </summary>
    public abstract class FeatureBase : CustomCurveBindableBase
    {
        /// <summary>
        /// May be null; OnModifiedCurveChanged, BuildSizableGeometry and OnReplaced then use the
        /// active layer from ShapeData instead.
        /// </summary>
        public TerrainLayer ParentLayer;
        /// <summary>
        /// Written only when ModifiedCurve changes to a non-null curve, so it keeps the last
        /// polyline after the edit curve is cleared.
        /// </summary>
        public Polyline ModifiedCurvePolyline = null;

        // When set, the current curve matrices are kept through the next replace.
        [JsonIgnore]
        internal bool PreserveCurveMatricesOnNextReplace;

        /// <summary>
        /// The in-progress edit curve. While it is non-null the feature draws in the overlay,
        /// updates its text boxes instead of drawing the stored curve, and suppresses sizable
        /// previews for its whole layer.
        /// </summary>
        private Curve _modifiedCurve;
        [JsonIgnore]
        public Curve ModifiedCurve
        {
            get => _modifiedCurve;
            set
            {
                // The change handler fires only when the new value differs by !=, so assigning the
                // same curve again does not refresh the boundary or previews.
                if (_modifiedCurve != value)
                {
                    _modifiedCurve = value;
                    OnModifiedCurveChanged();
                }
            }
        }
        /// <summary>
        /// When active, labels are hidden, control points shrink to one sixth of their size, and
        /// slope-segment border discs are not drawn.
        /// </summary>
        public BooleanBinding Locked { get; set; } = new BooleanBinding();
        /// <summary>
        /// Starts active; only visible features add their cached breps to the sizable preview and
        /// draw slope arrows. Changes trigger a redraw.
        /// </summary>
        public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };
        public bool BoundaryEnabled { get; set; }
        public SizablePreset SizablePreset { get; set; }
        /// <summary>
        /// Replaced by a new instance in OnReplaced unless PreserveCurveMatricesOnNextReplace is
        /// set, and created on demand by InitTextBoxAndCurveMatrices when null.
        /// </summary>
        public CurveMatrices CurveMatrices { get; set; }
        private VariableOffset _offset;

        /// <summary>The trace's surface slope (floor or ridge slope), or null for
        /// none.</summary>
        public SurfaceSlope SurfaceSlope { get; set; }

        /// <summary>True while this trace imposes a surface (floor) slope.</summary>
        [JsonIgnore]
        internal bool HasActiveSurfaceSlope => SurfaceSlopeTools.AppliesTo(this, null);

        /// <summary>
        /// Unlike EndType and JoinType, the setter has no equality check, so OnOffsetAssigned runs
        /// on every assignment, including the same value or null.
        /// </summary>
        public VariableOffset Offset
        {
            get => _offset;
            set
            {
                _offset = value;
                OnOffsetAssigned(value);
            }
        }
        /// <summary>
        /// Filled by BuildSizableGeometry; RefreshSizableVisuals gathers these lists from every
        /// visible feature of a layer.
        /// </summary>
        [JsonIgnore]
        public List<Brep> CachedSizableBreps = new List<Brep>();

        [JsonIgnore]
        internal readonly SurfaceSlopeDisplay SurfaceSlopeDisplay = new SurfaceSlopeDisplay();

        /// <summary>
        /// Runs after the backing field is set, so an override sees the new value through Offset.
        /// </summary>
        protected virtual void OnOffsetAssigned(VariableOffset offset) { }

        /// <summary>
        /// OnMouseDown calls this after the slope-lock check and before picking an edit mode.
        /// </summary>
        internal virtual void PrepareForCurveEdit() { }

        /// <summary>
        /// Defaults to a butt end and a mitre join. Each property raises its change event only when
        /// the value actually changes.
        /// </summary>
        private ClipperHelpers.EndType _endType = ClipperHelpers.EndType.Butt;
        private ClipperHelpers.JoinType _joinType = ClipperHelpers.JoinType.Miter;
        public event EventHandler<ClipperHelpers.EndType> EndTypeChanged;
        public event EventHandler<ClipperHelpers.JoinType> JoinTypeChanged;
        public ClipperHelpers.EndType EndType
        {
            get => _endType;
            set
            {
                if (_endType != value)
                {
                    _endType = value;
                    EndTypeChanged?.Invoke(this, _endType);
                }
            }
        }
        public ClipperHelpers.JoinType JoinType
        {
            get => _joinType;
            set
            {
                if (_joinType != value)
                {
                    _joinType = value;
                    JoinTypeChanged?.Invoke(this, _joinType);
                }
            }
        }
        /// <summary>
        /// Re-enumerates every feature on each access and returns the first whose Selected is
        /// active, in GetAllFeatureBases order, or null when none is selected.
        /// </summary>
        [JsonIgnore]
        public static FeatureBase ActiveFeature
        {
            get => (from x in Runtime.ShapeData.GetAllFeatureBases() where x.Selected.Active select x).FirstOrDefault();
        }

        /// <summary>
        /// Serialized, unlike the fields around it. It is given to the viewport's bounding box
        /// calculation unless it is invalid or collapsed to the origin.
        /// </summary>
        public BoundingBox BoundingBox;
        [JsonIgnore]
        public Boundary Boundary;
        [JsonIgnore]
        public TextBox[] LowResSlopeTextBoxes;
        [JsonIgnore]
        public TextBox[] HighResSlopeTextBoxes;
        [JsonIgnore]
        public TextBox[] HighResElevationTextBoxes;
        [JsonIgnore]
        public TextBox[] LowResElevationTextBoxes;
        /// <summary>
        /// False means the next OnDraw rebuilds the label text boxes and reloads the curve
        /// matrices.
        /// </summary>
        internal bool _textboxEnabled = false;
        /// <summary>
        /// The default colour comes from the preset curve colour, converted to an Eto colour for
        /// binding; drawing converts it back with ToSystemDrawing.
        /// </summary>
        public ColorBinding Color { get; set; } = new ColorBinding() { Color = UI.EtoHelpers.ToEtoColor(Runtime.Presets.Colors.CurveColor) };
        public FeatureBase() : base()
        {
            PickDisabled = false;
        }

        /// <summary>
        /// Registers an undo/redo pair that alternates indefinitely. Undo first snapshots the
        /// current state, then restores the pre-modification snapshot and registers redo. Redo
        /// restores that snapshot and registers undo again. undoHandler is declared null first so
        /// the redo lambda can refer to it before it is assigned.
        /// </summary>
        internal void CreateUndoRedoRecord(CustomCurve customCurve, CustomCurveBindableBase customCurveBindableBaseBeforeModified)
        {
            // Only FeatureBase snapshots get a record; any other binding type returns without
            // registering anything.
            if (customCurveBindableBaseBeforeModified is not FeatureBase)
                return;
            var featureBaseBindableBaseBeforeModified = customCurveBindableBaseBeforeModified as FeatureBase;

            CustomCurveBindableBase featureBaseBeforeUndo = null;

            EventHandler<CustomUndoEventArgs> undoHandler = null;
            EventHandler<CustomUndoEventArgs> redoHandler = (sender, e) =>
            {
                customCurve.Binding.ReadFromDeepCopy(featureBaseBeforeUndo);

                e.Document.AddCustomUndoEvent("Sculpting Toggle", undoHandler);
            };
            undoHandler = (sender, e) =>
            {
                // The copy is taken when undo runs, not when the record is created, so redo
                // returns to the state just before that undo.
                featureBaseBeforeUndo = CreateDeepCopy();
                customCurve.Binding.ReadFromDeepCopy(featureBaseBindableBaseBeforeModified);

                e.Document.AddCustomUndoEvent(ShapeStrings.Modifying ?? "", redoHandler);
            };

            // A null Modifying string is replaced by an empty label.
            RhinoDoc.ActiveDoc.AddCustomUndoEvent(ShapeStrings.Modifying ?? "", undoHandler);
        }

        /// <summary>
        /// A feature with an active ridged surface slope and a boundary mesh bakes that mesh
        /// directly, or bakes a brep built from it. If SurfaceSlopeTools.BakeBrep returns null, it
        /// falls through to the ordinary patch or mesh bake below.
        /// </summary>
        public void Bake()
        {
            if (HasActiveSurfaceSlope && SurfaceSlope.HasRidges && Boundary?.BoundaryMesh != null)
            {
                if (Runtime.Presets.BakeType == BakeType.Mesh)
                {
                    RhinoDoc.ActiveDoc.Objects.AddMesh(Boundary.BoundaryMesh);
                    return;
                }

                Brep terrainBrep = SurfaceSlopeTools.BakeBrep(Boundary.BoundaryMesh);
                if (terrainBrep != null)
                {
                    RhinoDoc.ActiveDoc.Objects.AddBrep(terrainBrep);
                    return;
                }
            }

            // Any bake type other than Mesh, including unlisted ones, takes the Brep path through
            // the default label.
            switch (Runtime.Presets.BakeType)
            {
                case BakeType.Brep:
                default:
                    Brep brep = Geometry.CreatePatchSurfaceFromBoundary(Boundary);
                    RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
                    break;
                case BakeType.Mesh:
                    RhinoDoc.ActiveDoc.Objects.AddMesh(Boundary.BoundaryMesh);
                    break;
            }
        }

        /// <summary>
        /// Adds the boundary polyline inside an undo record kept in Runtime.UndoRecord;
        /// EndUndoRedoRecord closes it, so the two calls must stay paired.
        /// </summary>
        public void BakeCurves()
        {
            Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord("Bake WelrolorPath");
            List<Guid> newIds = new List<Guid>();
            Guid id = RhinoDoc.ActiveDoc.Objects.AddPolyline(Boundary.BoundaryPolyline);
            newIds.Add(id);

            // select baked objects
            foreach (Guid newId in newIds)
            {
                RhinoDoc.ActiveDoc.Objects.Select(newId);
            }
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            RhinoDoc.ActiveDoc.Views.Redraw();
            UndoRedoHelpers.EndUndoRedoRecord();
        }
        /// <summary>
        /// Returns an empty list when there is no preset or no curve geometry. If the array step
        /// throws after the sweep step succeeded, the sweep breps are still returned, and the error
        /// is only written to the command line.
        /// </summary>
        public List<Brep> GetSizableBreps()
        {
            var breps = new List<Brep>();
            var curve = CustomCurve?.CurveGeometry;
            if (SizablePreset == null || curve == null)
                return breps;
       
            try
            {
                breps.AddRange(SizablePreset.GetSweepPreviewBreps(curve));
                breps.AddRange(SizablePreset.GetArrayPreviewBreps(curve));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Sizable preview failed: " + ex.Message);
            }
            return breps;
        }
        // Rebuilds the cached sizable breps along the curve and shows them with the layer's others.
        public void BuildSizableGeometry()
        {
            CachedSizableBreps = GetSizableBreps();
            // The layer refresh replaces the shared conduit's breps with every visible feature's
            // cache on that layer, not only this one.
            RefreshSizableVisuals(ParentLayer ?? Runtime.ShapeData.GetActiveLayer(out _));
        }
        #region In Edit
        /// <summary>
        /// Makes sure the overlay conduit exists before any hover drawing. With the variable-offset
        /// arrow active it stops after the base hover, so the cursor and cursor vectors stay as
        /// they are during that drag.
        /// </summary>
        internal override void OnMouseHover(EventArgs e)
        {
            FeatureOverlayConduit.Ensure();
            base.OnMouseHover(e);
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset_Variable)
            {
                return;
            }

            if (e is WelrolorMouseCallbackEventArgs args)
                WelrolorCurveMouseInteractions.TryEnableWelrolorCursor(this, args);

            // Cursor vectors are set up only for the move, paint and glue mouse modes.
            switch (Runtime.WelrolorEditMode.MouseMode)
            {
                case MouseMode.Move:
                case MouseMode.Paint:
                case MouseMode.Glue:
                    WelrolorCurveMouseInteractions.InitiateCursorVectors();
                    break;
            }

        }
        #region OnTransform
        /// <summary>
        /// The old boundary is disposed and a new one is built from the transformed geometry, so no
        /// stale boundary mesh outlives the move.
        /// </summary>
        internal override void OnTransformed()
        {
            base.OnTransformed();

            Boundary?.Dispose();
            Boundary = null;
            Boundary = new Boundary(this);
            Boundary?.UpdateBoundary();
        }
        #endregion
        /// <summary>
        /// Clears the hover and affected flags on every non-null slope segment, so
        /// DrawHoverableElements then draws them in the feature colour. It redraws the event's view
        /// when one is given, otherwise every view.
        /// </summary>
        internal override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            if (CurveMatrices?.SlopeSegments is SlopeSegment[] slopeSegments)
            {
                foreach (SlopeSegment segment in slopeSegments)
                {
                    if (segment is not null)
                    {
                        segment.Affected = false;
                        segment.Hovered = false;
                    }
                }
            }

            // re-display
            if ((e as WelrolorMouseCallbackEventArgs)?.View is RhinoView activeView)
                activeView.Redraw();
            else
                RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        /// <summary>
        /// A height edit is either the SetSlope mouse mode or any of the three vertical cursor
        /// arrows. OnMouseDown refuses these on a slope-locked feature.
        /// </summary>
        private static bool IsHeightEdit()
        {
            WelrolorEditMode mode = Runtime.WelrolorEditMode;

            if (mode.MouseMode == MouseMode.SetSlope)
                return true;

            switch (mode.CursorArrow)
            {
                case CursorArrows.Vertical:
                case CursorArrows.SetSlopeVertical_Move_Control_Point:
                case CursorArrows.SetSlopeVertical_Move_End_Point:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the shared cursor point onto the hovered Greville point. This happens only outside
        /// SetSlope, with the hover on a control point of this same feature, and with exactly one
        /// [row, col] address inside the display matrix. For example, address [[1,3]] with a
        /// five-point row 1 sets CursorPoint to that point; with a three-point row, column 3 is out
        /// of range and the cursor is left alone.
        /// </summary>
        private void SyncCursorToHoveredGrevillePoint()
        {
            WelrolorEditMode mode = Runtime.WelrolorEditMode;
            if (mode.MouseMode == MouseMode.SetSlope)
                return;

            if (mode.HoverLocation != HoverLocations.CurveControlPoint)
                return;

            if (!ReferenceEquals(WelrolorCurveMouseInteractions.CurveHovered?.Binding, this))
                return;

            int[][] addr = CurveMatrices?.HoveredAddress;
            Point3d[][] originalMatrix = CurveMatrices?.GrevilleMatrixOriginalDisplay;

            if (addr == null || addr.Length != 1 || addr[0] == null || addr[0].Length < 2 || originalMatrix == null)
                return;

            int row = addr[0][0];
            int col = addr[0][1];
            if (row < 0 || row >= originalMatrix.Length || originalMatrix[row] == null)
                return;

            if (col < 0 || col >= originalMatrix[row].Length)
                return;

            Point3d gp = originalMatrix[row][col];
            if (!gp.IsValid)
                return;

            mode.CursorPoint = gp;
        }

        /// <summary>
        /// Each press runs the guards in order: an active command, cursor sync, the slope lock,
        /// then PrepareForCurveEdit. It then starts the first edit mode whose cursor arrow matches.
        /// Each mode runs inside CreateUndoableAction, so its drag is recorded as one undoable
        /// change.
        /// </summary>
        internal override void OnMouseDown(EventArgs e)
        {
            if (Runtime.WelrolorEditMode.CheckIfInCommand())
                return;

            // Steer the gripper/rotation gimbal at the click-position Greville
            // control point.
            SyncCursorToHoveredGrevillePoint();

            // Climbing a ridge edits only its heights, so a trace carrying a slope
            // through its ridges can't apply it (floor slopes can't be climbed at all).
            // Refuse before PrepareForCurveEdit, which rebuilds the CPs and the ridges
            // and would silently discard the slope.
            if (HasActiveSurfaceSlope && IsHeightEdit())
            {
                RhinoApp.WriteLine("Welrolor: the heights of " + this.Name?.Text + " are locked by its floor slope - edit its slope arrows and ridges instead (Edit Slope in its properties).");
                Runtime.WelrolorEditMode.Disable();
                return;
            }

            PrepareForCurveEdit();
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveSegment)
            {
                // Offset arrows are honoured only over a curve segment and are checked first. This
                // action uses ModifyingCustomCurveBinding, unlike the replace operation the other
                // modes use.
                if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset || Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset_Variable)
                {

                    CustomCurve.CreateUndoableAction((undo) =>
                    {
                        OffsetMode offsetMode = new OffsetMode();
                        offsetMode.StartDragging(undo);
                    }, TransformOperation.ModifyingCustomCurveBinding);
                    // TransformOperation is reset as soon as the offset action has been set up.
                    CustomCurve.TransformOperation = TransformOperation.None;

                    return;
                }
            }
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Vertical)
            {

                // The vertical arrow starts the slope elevator in SetSlope mode and the plain
                // elevator otherwise.
                if (Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope)
                {
                    CustomCurve.CreateUndoableAction((undo) =>
                    {
                        SetSlope_ElevatorMode elevatorMode = new SetSlope_ElevatorMode();
                        elevatorMode.StartDragging(undo);
                    }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                    return;
                }
                CustomCurve.CreateUndoableAction((undo) =>
                {
                    ElevatorMode elevatorMode = new ElevatorMode();
                    elevatorMode.StartDragging(undo);
                }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                return;
            }
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.FourSides)
            {
                CustomCurve.CreateUndoableAction((undo) =>
                {
                    PlanarMode planarMode = new PlanarMode();
                    planarMode.StartDragging(undo);
                }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                return;
            }
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.AddPoint)
            {
                CustomCurve.CreateUndoableAction((undo) =>
                {
                    AddCPMode cpMode = new AddCPMode();
                    cpMode.StartDragging(undo);
                }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                return;
            }
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.AddKink)
            {
                CustomCurve.CreateUndoableAction((undo) =>
                {
                    AddKinkMode kinkMode = new AddKinkMode();
                    kinkMode.StartDragging(undo);
                }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                return;
            }
            // Removing a point needs the hover on a control point; a RemovePoint press anywhere
            // else just disables the edit mode.
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.RemovePoint && Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveControlPoint)
            {
                CustomCurve.CreateUndoableAction((undo) =>
                {
                    RemovePointMode removePoint = new RemovePointMode();
                    removePoint.StartDragging(undo);
                }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                return;
            }
            else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.RemovePoint)
            {
                Runtime.WelrolorEditMode.Disable();
                return;
            }

            // For Slope setting
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.AddSlopeSegment)
            {
                CustomCurve.CreateUndoableAction((undo) =>
                {
                    SetSlope_AddSegmentMode addSegmentMode = new SetSlope_AddSegmentMode();
                    addSegmentMode.StartDragging(undo);
                }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                return;
            }
            else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.SetSlopeGrab)
            {
                CustomCurve.CreateUndoableAction((undo) =>
                {
                    SetSlope_DragMode setSlope_DragMode = new SetSlope_DragMode();
                    setSlope_DragMode.StartDragging(undo);
                }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
                return;
            }
        }
        /// <summary>
        /// Applies the transform to the curve, the curve matrices and the surface slope together.
        /// CurveMatrices is dereferenced without a check, so it must already exist.
        /// </summary>
        internal override void OnTransform(Transform tranform)
        {
            base.OnTransform(tranform);
            CurveMatrices.OnTransform(tranform);
            SurfaceSlopeTools.Transform(SurfaceSlope, tranform);
        }
        /// <summary>
        /// Ends an edit and returns to the idle display. Clearing ModifiedCurve refreshes the
        /// boundary again if it changed. Clearing the label flag makes the next draw rebuild the
        /// labels. The synthetic mouse-leave clears the slope-segment hover flags before the edit
        /// mode is disabled.
        /// </summary>
        internal void Reset()
        {
            Boundary?.UpdateBoundary();
            ModifiedCurve = null;

            CustomCurve.TransformOperation = TransformOperation.None;

            CurveMatrices.ReloadDisplay();

            ResetTextBox();

            OnMouseLeave(EventArgs.Empty);

            Runtime.WelrolorEditMode.Disable();
        }
        internal void ResetTextBox()
        {
            _textboxEnabled = false;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Each handler is removed before it is added, so calling this repeatedly still leaves
        /// exactly one subscription per event.
        /// </summary>
        public override void InitiateEventsAndBoundaries()
        {
            DisplayPipeline.CalculateBoundingBox -= DisplayPipeline_CalculateBoundingBox;
            DisplayPipeline.CalculateBoundingBox += DisplayPipeline_CalculateBoundingBox;
            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;
            Visible.PropertyChanged -= Visible_PropertyChanged;
            Visible.PropertyChanged += Visible_PropertyChanged;
            Color.PropertyChanged -= Color_PropertyChanged;
            Color.PropertyChanged += Color_PropertyChanged;
            FeatureOverlayConduit.Ensure();

        }
        /// <summary>
        /// For a non-null edit curve, refreshes the polyline and the layer's sizable previews;
        /// those previews are suppressed while any feature of the layer has an edit curve. The
        /// boundary is updated whether the curve was set or cleared.
        /// </summary>
        public virtual void OnModifiedCurveChanged()
        {
            if (ModifiedCurve is not null)
            {
                FeatureOverlayConduit.Ensure();
                ModifiedCurvePolyline = Geometry.ToPolyline(ModifiedCurve);
                // Fall back to the active layer when the feature has not been
                // attached to a layer yet.
                int i;
                var layer = ParentLayer ?? Runtime.ShapeData.GetActiveLayer(out i);

                RefreshSizableVisuals(layer);
            }
            Boundary?.UpdateBoundary();
        }
        private void Visible_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        private void Color_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        /// <summary>
        /// Counterpart of InitiateEventsAndBoundaries; it also unhooks the custom curve's events
        /// and disposes the boundary.
        /// </summary>
        public void UnhookEvents()
        {
            CustomCurve?.UnhookEvents();
            Boundary?.Dispose();
            Selected.PropertyChanged -= Selected_PropertyChanged;
            DisplayPipeline.CalculateBoundingBox -= DisplayPipeline_CalculateBoundingBox;
            Visible.PropertyChanged -= Visible_PropertyChanged;
            Color.PropertyChanged -= Color_PropertyChanged;
        }
        /// <summary>
        /// Boxes that are invalid or whose corners both sit at the origin are left out of the
        /// viewport's extents.
        /// </summary>
        private void DisplayPipeline_CalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            if (!BoundingBox.IsValid)
                return;
            if (BoundingBox.Min == Point3d.Origin && BoundingBox.Max == Point3d.Origin)
                return;
            e.IncludeBoundingBox(BoundingBox);
        }

        /// <summary>
        /// Selecting this feature also calls ShapeData.DeselectBindingCollection; clearing the
        /// selection only redraws.
        /// </summary>
        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RhinoDoc.ActiveDoc.Views.Redraw();
            if (Selected.Active)
                ShapeData.DeselectBindingCollection(true, false, true);
        }

        internal override void OnAddingToDocument()
        {
            base.OnAddingToDocument();
        }
        internal override void OnDeletingFromDocument()
        {
            base.OnDeletingFromDocument();

            UnhookEvents();
        }
        internal override void OnCopying(CustomCurve shpCrv)
        {
            base.OnCopying(shpCrv);
        }
        /// <summary>
        /// Works only when both bindings are features. The old feature is unhooked and the
        /// interface notified only when the two are distinct objects. Each set of curve matrices is
        /// pointed back at its own feature, so later edits reach the right owner.
        /// </summary>
        internal override void OnReplacing(CustomCurveBindableBase oldBinding, CustomCurveBindableBase newBinding)
        {
            base.OnReplacing(oldBinding, newBinding);
            if (oldBinding is not FeatureBase oldFeature || newBinding is not FeatureBase newFeature)
                return;

            if (!ReferenceEquals(oldFeature, newFeature))
                oldFeature.UnhookEvents();

            if (oldFeature.CurveMatrices != null)
                oldFeature.CurveMatrices.ParentFeatureBase = oldFeature;

            if (newFeature.CurveMatrices != null)
                newFeature.CurveMatrices.ParentFeatureBase = newFeature;

            if (!ReferenceEquals(oldFeature, newFeature))
                Interface.NotifyBindingReplaced(oldFeature, newFeature);
        }
        /// <summary>
        /// Matrices are rebuilt when missing, when the preserve flag is unset, or when a surface
        /// slope is active; otherwise the existing ones are re-parented and reloaded. The flag is
        /// cleared in either case, so it covers one replace only.
        /// </summary>
        internal override void OnReplaced()
        {
            base.OnReplaced();

            if (CurveMatrices == null || !PreserveCurveMatricesOnNextReplace || HasActiveSurfaceSlope)
            {
                CurveMatrices = new CurveMatrices(this);

                // The reconstructed matrices no longer let the slope segments
                // drive the display curve.
                CurveMatrices.SlopeSegmentsDriveDisplayCurve = false;
            }
            else
            {
                CurveMatrices.ParentFeatureBase = this;
                CurveMatrices.ReloadDisplay();
            }
            PreserveCurveMatricesOnNextReplace = false;
            Boundary?.UpdateBoundary();
            // Forces labels to rebuild on the next draw and drops any edit curve, so the replaced
            // curve is shown as stored.
            _textboxEnabled = false;
            ModifiedCurve = null;
            CustomCurveId = CustomCurve.Id;

            var layer = ParentLayer ?? Runtime.ShapeData.GetActiveLayer(out _);
            layer.FeatureChanged = true;

            // With terrain present, the mesh update is delayed and the first terrain's topography
            // cache is invalidated from the layer's calculation position plus one; a layer at
            // position 2 passes 3.
            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
                (Runtime.ShapeData.Terrain[0] as Terrain).InvalidateTopographyMeshCache(layer.GetPositionInLayerCalculation() + 1, false);
            }

        }
        #endregion
        #region Drawing
        /// <summary>
        /// Draws the curve unless the overlay conduit handles it. It then draws the labels and the
        /// slope arrows, and finally the edit layer when the overlay is off. Clean-terrain mode
        /// skips everything after the base draw.
        /// </summary>
        internal override void OnDraw(DrawEventArgs e)
        {
            base.OnDraw(e);

            if (Runtime.ShowCleanTerrain)
                return;

            // Builds the labels and matrices lazily the first time the feature is drawn after they
            // were invalidated.
            if (_textboxEnabled == false)
            {
                InitTextBoxAndCurveMatrices(e);
            }

            bool drawnInOverlay = DrawsInOverlay();

            // A whole-curve hover draws only the thick hover curve and returns, so no labels,
            // slope arrows or control points appear in that frame.
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve && Hovered)
            {
                if (!drawnInOverlay)
                    DrawWholeCurveHover(e);
                return;
            }
            else
            {
                if (ModifiedCurve is not null)
                    TextBox.UpdateTextBoxesDisplay(this, e);
                else if (!drawnInOverlay)
                {
                    // While this feature is hovered with affected segments present, the plain
                    // curve is skipped because DrawHoverableElements draws the curve in pieces.
                    if (!Hovered || WelrolorCurveMouseInteractions.AffectedCurves.Count == 0)
                        e.Display.DrawCurve(CustomCurve.CurveGeometry, CurveDrawColor(), 3);
                }
            }

            if (Runtime.HighlightDrapingMesh)
                return;

            long labelsStart = WelrolorDrawProfiler.Begin();
            // Labels are hidden on locked features, on features with an active surface slope, and
            // while the floor slope of this feature is being edited.
            bool suppressLabels = Locked.Active || HasActiveSurfaceSlope || Welrolor_FloorSlope.IsEditing(this);
            if (!suppressLabels)
            {
                if (Runtime.ShapeData.FontSize.CurrentValue > 0)
                {
                    // Slope labels come from the low- or high-resolution set according to the
                    // simplify preset. End-point elevation labels need simplify off, while
                    // control-point elevation labels show whenever the font size is positive.
                    var simplSlopeTextBoxes = Runtime.Presets.IsSimplifySlope.Active ? LowResSlopeTextBoxes : HighResSlopeTextBoxes;
                    if (simplSlopeTextBoxes != null)
                    {
                        foreach (TextBox textBox in simplSlopeTextBoxes)
                        {
                            textBox.OnDraw(e);
                        }
                    }
                }
                if (Runtime.ShapeData.FontSize.CurrentValue > 0 && !Runtime.Presets.IsSimplifySlope.Active)
                {
                    if (HighResElevationTextBoxes != null)
                    {
                        foreach (TextBox textBox in HighResElevationTextBoxes)
                        {
                            textBox.OnDraw(e);
                        }
                    }
                }
                if (Runtime.ShapeData.FontSize.CurrentValue > 0)
                {
                    if (LowResElevationTextBoxes != null)
                    {
                        foreach (TextBox textBox in LowResElevationTextBoxes)
                        {
                            textBox.OnDraw(e);
                        }
                    }
                }
            }
            // The profiler section is closed even when the labels were suppressed, so Begin and
            // End stay paired.
            WelrolorDrawProfiler.End(WelrolorDrawProfiler.Section.Labels, labelsStart);

            // the trace's surface (floor) slope arrows
            if (HasActiveSurfaceSlope && Visible.Active && !Welrolor_FloorSlope.IsEditing(this))
                SurfaceSlopeDisplay.Draw(e, SurfaceSlope, Color.Color.ToSystemDrawing(), !Locked.Active, null, true, true);

            if (!drawnInOverlay)
                DrawCurveEditLayer(e);
        }
        /// <summary>
        /// True when the overlay conduit is on and either an edit curve is in progress or this
        /// feature is the one hovered. OnDraw then leaves these parts to DrawOverlay, so they are
        /// not drawn twice.
        /// </summary>
        internal bool DrawsInOverlay()
        {
            if (!FeatureOverlayConduit.IsOn)
                return false;
            if (CustomCurve is null)
                return false;
            if (ModifiedCurve is not null)
                return true;
            if (!Hovered)
                return false;

            var hovered = WelrolorCurveMouseInteractions.CurveHovered;
            return hovered is not null && ReferenceEquals(hovered.Binding, this);
        }
        /// <summary>
        /// Any exception while reading IsDeleted or Visible is treated as "do not draw". Busy
        /// curves, the ignored viewport and clean-terrain mode are skipped as well.
        /// </summary>
        internal void DrawOverlay(DrawEventArgs e)
        {
            var curve = CustomCurve;
            if (curve is null || curve.Busy)
                return;
            try
            {
                if (curve.IsDeleted || !curve.Visible)
                    return;
            }
            catch
            {
                return;
            }
            if (e.Viewport.Id == Runtime.ViewportToIgnore?.Id)
                return;
            if (Runtime.ShowCleanTerrain)
                return;

            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve && Hovered)
            {
                DrawWholeCurveHover(e);
                return;
            }

            if (ModifiedCurve is null)
            {
                if (!Hovered || WelrolorCurveMouseInteractions.AffectedCurves.Count == 0)
                    e.Display.DrawCurve(curve.CurveGeometry, CurveDrawColor(), 3);
            }

            if (Runtime.HighlightDrapingMesh)
                return;

            DrawCurveEditLayer(e);
        }
        /// <summary>
        /// The curve line's colour: the selected colour while the curve is
        /// highlighted, the feature's colour otherwise.
        /// </summary>
        private System.Drawing.Color CurveDrawColor()
        {
            if (CustomCurve.IsSelected(false) == 2)
                return Runtime.Presets.Colors.CurveColorSelected;
            return Color.Color.ToSystemDrawing();
        }
        /// <summary>The trace's curve shown while the whole curve is hovered.</summary>
        private void DrawWholeCurveHover(DrawEventArgs e)
        {
            // The hover outline is drawn at thickness 6, twice the normal curve width, and prefers
            // the edit curve when one exists.
            Curve wholeCurve = ModifiedCurve ?? CustomCurve.CurveGeometry;
            e.Display.DrawCurve(wholeCurve, CurveDrawColor(), 6);
        }
        /// <summary>
        /// The high-frequency part of a trace's display: the in-progress modified
        /// curve, the hoverable curve segments and slope segments, and the knot
        /// points - everything affected by the cursor.
        /// </summary>
        private void DrawCurveEditLayer(DrawEventArgs e)
        {
            // Control points are drawn at 2 in SetSlope mode and 4 otherwise, and in the inactive
            // colour during SetSlope. Locking divides the size by 6, so 4 becomes about 0.67.
            if (ModifiedCurve is not null)
                e.Display.DrawCurve(ModifiedCurve, Color.Color.ToSystemDrawing(), 3);

            // Hoverable segments are not drawn in the glue and offset mouse modes.
            if (Runtime.WelrolorEditMode.MouseMode != MouseMode.Glue && Runtime.WelrolorEditMode.MouseMode != MouseMode.Offset)
                DrawHoverableElements(e);

            float pointthickness = Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope ? 2 : 4;
            pointthickness = Locked.Active ? pointthickness / 6 : pointthickness;
            var activeColor = Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope ? Runtime.Presets.Colors.ControlPointColorInactive : Runtime.Presets.Colors.ControlPointColor;
            DrawKnotPoint(pointthickness, activeColor, e);
        }
        /// <summary>
        /// Outside SetSlope, a hovered feature draws the shared unaffected, hovered and affected
        /// curve lists, each in its own colour. Only in SetSlope mode does it go on to draw the
        /// slope segments with their start points and the final end point.
        /// </summary>
        private void DrawHoverableElements(DrawEventArgs e)
        {
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve)
                return;

            int curveSegmentThickness;

            float pointthickness;
            System.Drawing.Color activeColor;
            SlopeSegment[] slopeSegments;
            if (Hovered)
            {
                if (Runtime.WelrolorEditMode.MouseMode != MouseMode.SetSlope)
                {
                    curveSegmentThickness = 3;
                    // Draw unaffected curve in default curve color
                    foreach (RhinoCurve unaffectedCrv in WelrolorCurveMouseInteractions.UnaffectedCurves)
                    {
                        e.Display.DrawCurve(unaffectedCrv, Color.Color.ToSystemDrawing(), curveSegmentThickness);
                    }
                    foreach (RhinoCurve seg in WelrolorCurveMouseInteractions.HoveredCurves)
                    {
                        e.Display.DrawCurve(seg, Runtime.Presets.Colors.CurveSegmentHighlight, curveSegmentThickness);
                    }
                    foreach (RhinoCurve seg in WelrolorCurveMouseInteractions.AffectedCurves)
                    {
                        e.Display.DrawCurve(seg, Runtime.Presets.Colors.CurveSegmentHighlightLighter, curveSegmentThickness);
                    }
                }
            }
            if (Runtime.WelrolorEditMode.MouseMode != MouseMode.SetSlope)
                return;

            curveSegmentThickness = 3;
            pointthickness = Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope ? 4 : 2;
            pointthickness = Locked.Active ? pointthickness / 6 : pointthickness;
            activeColor = Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope ? Runtime.Presets.Colors.ControlPointColor : Runtime.Presets.Colors.ControlPointColorInactive;

            // Segments being edited take precedence over the stored ones.
            slopeSegments = CurveMatrices.SlopeSegmentsModified is null ? CurveMatrices.SlopeSegments : CurveMatrices.SlopeSegmentsModified;
            // A null entry or an empty array draws nothing; a segment with null geometry stops the
            // loop, which also skips the final end point.
            if (slopeSegments.Contains(null)) return;

            if (slopeSegments.Length < 1)
                return;

            foreach (var item in slopeSegments)
            {
                if (item.Segment is null)
                    return;

                // A disc 3 units larger in the border colour sits behind each start point unless
                // the feature is locked.
                if (Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope && !Locked.Active)
                    e.Display.DrawPoint(item.Segment.PointAtStart, PointStyle.RoundSimple, pointthickness + 3, Runtime.Presets.Colors.PointBorderColor);
                e.Display.DrawPoint(item.Segment.PointAtStart, PointStyle.RoundSimple, pointthickness, activeColor);

                if (item.Affected)
                    e.Display.DrawCurve(item.Segment, Runtime.Presets.Colors.CurveSegmentHighlightLighter, curveSegmentThickness);
                else if (item.Hovered)
                    e.Display.DrawCurve(item.Segment, Runtime.Presets.Colors.CurveSegmentHighlight, curveSegmentThickness);
                else
                    e.Display.DrawCurve(item.Segment, Color.Color.ToSystemDrawing(), curveSegmentThickness);
            }
            // The loop draws only start points, so the last segment's end point is drawn
            // separately, always in the preset curve colour.
            var lastpoint = slopeSegments.Last().Segment.PointAtEnd;
            if (Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope)
                e.Display.DrawPoint(lastpoint, PointStyle.RoundSimple, pointthickness + 3, Runtime.Presets.Colors.PointBorderColor);
            e.Display.DrawPoint(lastpoint, PointStyle.RoundSimple, pointthickness, Runtime.Presets.Colors.CurveColor);
        }
        /// <summary>
        /// The hovered address defaults to [0,0] when there is none. Every Greville point is drawn,
        /// with the first and last of each row as squares 1.3 times larger. When the hovered
        /// control point belongs to this feature, it is drawn again on top in the highlight colour.
        /// For a five-point row, columns 0 and 4 get the square style.
        /// </summary>
        private void DrawKnotPoint(float pointthickness, System.Drawing.Color color, DrawEventArgs e)
        {
            Point3d p = Point3d.Unset;
            if (CurveMatrices != null)
            {
                int i;
                if (CurveMatrices.HoveredAddress != null)
                    i = CurveMatrices.HoveredAddress[0][0];
                else
                    i = 0;
                int j;
                if (CurveMatrices.HoveredAddress != null)
                    j = CurveMatrices.HoveredAddress[0][1];
                else
                    j = 0;

                // Reloading fills GrevilleMatrixOriginalDisplay when it has not been built yet.
                if (CurveMatrices.GrevilleMatrixOriginalDisplay == null)
                    CurveMatrices.ReloadDisplay();

                for (int n = 0; n < CurveMatrices.GrevilleMatrixOriginalDisplay.Length; n++)
                {
                    for (int o = 0; o < CurveMatrices.GrevilleMatrixOriginalDisplay[n].Length; o++)
                    {
                        System.Drawing.Color gripColor = Runtime.Presets.Colors.CurveColor;
                        if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveControlPoint)
                        {
                            var hoveredBinding = WelrolorCurveMouseInteractions.CurveHovered?.Binding;

                            if (ReferenceEquals(hoveredBinding, this) && i == n && j == o)
                                p = CurveMatrices.GrevilleMatrixOriginalDisplay[n][o];
                        }
                        if (o == 0 || o == CurveMatrices.GrevilleMatrixOriginalDisplay[n].Length - 1)
                        {
                            e.Display.DrawPoint(CurveMatrices.GrevilleMatrixOriginalDisplay[n][o], PointStyle.Simple, pointthickness * 1.3f, gripColor);
                        }
                        else
                            e.Display.DrawPoint(CurveMatrices.GrevilleMatrixOriginalDisplay[n][o], PointStyle.RoundSimple, pointthickness, gripColor);
                    }
                }

                // Point3d.Unset marks that no point of this feature matched the hover address.
                if (p != Point3d.Unset)
                {
                    if (j == 0 || j == CurveMatrices.GrevilleMatrixOriginalDisplay[i].Length - 1)
                        e.Display.DrawPoint(CurveMatrices.GrevilleMatrixOriginalDisplay[i][j], PointStyle.Simple, pointthickness * 1.3f, Runtime.Presets.Colors.CurveSegmentHighlight);
                    else
                        e.Display.DrawPoint(CurveMatrices.GrevilleMatrixOriginalDisplay[i][j], PointStyle.RoundSimple, pointthickness, Runtime.Presets.Colors.CurveSegmentHighlight);
                }
            }
        }

        /// <summary>
        /// Skip the sizable-preview refresh while a trace of the layer is
        /// mid-modification or a drag/build command is running.
        /// </summary>
        private static bool ShouldSuppressSizableVisuals(TerrainLayer layer)
        {
            // Previews are suppressed while the sizable builder exists or while a drag is running.
            if (Welrolor_SizableBuilder.Instance != null)
                return true;

            if (Runtime.WelrolorEditMode?.Dragging ?? false)
                return true;

            // A trace's geometry is mid-edit (unsaved), so the sizable breps it
            // would derive are stale.
            if (layer?.FeatureCollection != null &&
                System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<FeatureBase>(layer.FeatureCollection),
                    f => f.ModifiedCurve != null))
                return true;

            return false;
        }
        /// <summary>
        /// Replaces the shared conduit's breps with the cached breps of every visible feature on
        /// the given layer. When suppressed, or when the layer is null, the list is empty and the
        /// conduit is disabled.
        /// </summary>
        public static void RefreshSizableVisuals(TerrainLayer layer)
        {
            List<Brep> breps = new List<Brep>();
            if (!ShouldSuppressSizableVisuals(layer))
            {
                if (layer != null)
                {
                    var features = layer.FeatureCollection
                        .OfType<FeatureBase>()
                        .Where(f => f.Visible.Active && f.CachedSizableBreps != null);
                    foreach (var feature in features)
                        breps.AddRange(feature.CachedSizableBreps);
                }
            }
            SizableConduit.Breps = breps;
            SizableConduit.Enabled = breps.Count > 0;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Null arrays and null entries are skipped; a text box in edit keeps its graphics, so an
        /// open label edit is not disturbed.
        /// </summary>
        private static void ReleaseTextBoxGraphics(TextBox[] boxes)
        {
            if (boxes == null)
                return;

            foreach (TextBox textBox in boxes)
            {
                if (textBox != null && !textBox.InEdit)
                    textBox.ReleaseGraphics();
            }
        }

        /// <summary>
        /// Converts the font size into document units. The flag is set before the early return for
        /// null segments, so a failed build is not retried each frame.
        /// </summary>
        private void InitTextBoxAndCurveMatrices(DrawEventArgs e)
        {
            UI.Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue, Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double fontSize);
            _textboxEnabled = true;
            if (CurveMatrices == null)
                CurveMatrices = new CurveMatrices(this);
            else
                CurveMatrices.ReloadDisplay();

            (ModifiedCurve ?? CustomCurve.CurveGeometry).Domain = new Interval(0, 1);

            List<RhinoCurve> segments = (CurveMatrices.SlopeSegmentsModified ?? CurveMatrices.SlopeSegments).Select(i => (RhinoCurve)i.Segment).ToList();
            if (segments.Contains(null)) return;

            FindParamsForCPAndEP(this, out var endPointParams, out var controlPointParams);
            // With simplify on, all four label sets are released, the high-resolution sets are
            // cleared, and one slope label per segment plus one elevation label per control point
            // are built. With simplify off, the sets are rebuilt only when high-resolution
            // segments exist, and the low-resolution slope labels are left as they are.
            if (Runtime.Presets.IsSimplifySlope.Active)
            {
                ReleaseTextBoxGraphics(HighResSlopeTextBoxes);
                ReleaseTextBoxGraphics(HighResElevationTextBoxes);
                ReleaseTextBoxGraphics(LowResSlopeTextBoxes);
                ReleaseTextBoxGraphics(LowResElevationTextBoxes);

                HighResSlopeTextBoxes = null;
                HighResElevationTextBoxes = null;

                LowResSlopeTextBoxes = segments.Select(i => TextBox.CreateSlopeTextBox(this, fontSize, i, Color.Color.ToSystemDrawing(), e)).ToArray();
                LowResElevationTextBoxes = controlPointParams.Select(x => TextBox.CreateElevationTextBox(this, fontSize, x, TextBoxTypes.Elevation_CP, Color.Color.ToSystemDrawing(), e)).ToArray();
            }
            else
            {
                if (CurveMatrices.SlopeSegmentsHighRes != null)
                {
                    ReleaseTextBoxGraphics(HighResSlopeTextBoxes);
                    ReleaseTextBoxGraphics(LowResElevationTextBoxes);
                    ReleaseTextBoxGraphics(HighResElevationTextBoxes);

                    HighResSlopeTextBoxes = CurveMatrices.SlopeSegmentsHighRes.Select(i => TextBox.CreateSlopeTextBox(this, fontSize, i, Color.Color.ToSystemDrawing(), e)).ToArray();
                    LowResElevationTextBoxes = controlPointParams.Select(x => TextBox.CreateElevationTextBox(this, fontSize, x, TextBoxTypes.Elevation_CP, Color.Color.ToSystemDrawing(), e)).ToArray();
                    HighResElevationTextBoxes = endPointParams.Select(x => TextBox.CreateElevationTextBox(this, fontSize, x, TextBoxTypes.Elevation_EP, Color.Color.ToSystemDrawing(), e)).ToArray();
                }
            }
        }
        #endregion

        /// <summary>
        /// A single conduit shared by every feature; each RefreshSizableVisuals call overwrites its
        /// breps, so it shows the set of one layer at a time.
        /// </summary>
        public static readonly FeatureBaseSizableConduit SizableConduit = new FeatureBaseSizableConduit();
    }
}
