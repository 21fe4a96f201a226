/*
 * Path is a terrain feature bound to a document curve. It holds the path's profile, end and join
 * types, a cutting offset and a rib line group. Changes to the profile, end type or join type
 * rebuild the boundary and queue a terrain mesh update. Lifecycle overrides keep the parent
 * layer's FeatureCollection and the properties panel in step with the curve as it is added,
 * deleted, copied, replaced or transformed. Static factories build a path from an existing curve
 * object or from raw geometry, and the deep-copy pair lets a path's state be captured and
 * restored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Display;
using ShapeUIHelpers = Welrolor.ShapeUI.ShapeUIHelpers;
using DisplayMode = Rhino.Display.DisplayMode;
using Curve = Rhino.Geometry.Curve;
using ModelComponent = Rhino.DocObjects.ModelComponent;
using PolylineCurve = Rhino.Geometry.PolylineCurve;

namespace Welrolor
{
    public class Path : FeatureBase
    {
        /// <summary>
        /// Layer whose FeatureCollection this path inserts itself into and removes itself from. It
        /// is assigned at the end of the constructor.
        /// </summary>
        public TerrainLayer ParentLayer;

        #region public parameters

        private ProfileType _profile;
        public RiblineGroup RiblineGroup;
        /// <summary>
        /// Starts at 3 mm converted to document units, with a floor of 0.1 mm in the same units.
        /// </summary>
        public VariableOffset CuttingOffset { get; set; }

        /// <summary>
        /// Each of these events is raised by its property setter only when the value actually
        /// changes. The constructor subscribes this instance's own handlers to them.
        /// </summary>
        public event EventHandler<ClipperHelpers.EndType> EndTypeChanged;
        public event EventHandler<ClipperHelpers.JoinType> JoinTypeChanged;
        public event EventHandler<ProfileType> ProfileChanged;

        public ProfileType Profile
        {
            get => _profile;
            set
            {
                if (_profile != value)
                {
                    _profile = value;
                    ProfileChanged?.Invoke(this, _profile);
                }
            }
        }

        /// <summary>
        /// A new path starts with butt ends and mitered joins until these are changed or copied.
        /// </summary>
        private ClipperHelpers.EndType _endType = ClipperHelpers.EndType.Butt;
        private ClipperHelpers.JoinType _joinType = ClipperHelpers.JoinType.Miter;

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

        #endregion

        #region private parameters

        private static int _callCounter;
        private int _instanceCallCount;
        private Stopwatch _timer;

        #endregion

        public Path(TerrainLayer parentLayer)
        {
            // Runtime.Busy stays set while the defaults are built; Offset_PropertyChanged returns
            // early whenever it is set.
            Runtime.Busy = true;
            // The 3 mm default is expressed in document units, so a document in centimeters gets
            // 0.3.
            UI.Units.ConvertUnit(3d, UI.Unit.Millimeters, Runtime.DocumentUnit.Unit, out var defaultCuttingDistance);
            UI.Units.ConvertUnit(0.1, UI.Unit.Millimeters,
                Runtime.DocumentUnit.Unit, out var minCuttingDist);
            CuttingOffset = new VariableOffset(defaultCuttingDistance);
            CuttingOffset.Offset.MinAllowedValue = minCuttingDist;
            RiblineGroup = new RiblineGroup(this);
            // The detach-then-attach pattern leaves exactly one subscription per handler.
            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;
            EndTypeChanged -= Path_EndTypeChanged;
            EndTypeChanged += Path_EndTypeChanged;
            JoinTypeChanged -= Path_JoinTypeChanged;
            JoinTypeChanged += Path_JoinTypeChanged;
            ProfileChanged -= Path_ProfileChanged;
            ProfileChanged += Path_ProfileChanged;
            Runtime.Busy = false;

            ParentLayer = parentLayer;
        }

        /// <summary>
        /// Runs only when a stored curve id resolves to a curve object in the active document;
        /// otherwise nothing changes. The plain curve is swapped for a CustomCurve that wraps the
        /// same geometry and is bound to this path. Curve matrices and the text box are then
        /// rebuilt for the new binding.
        /// </summary>
        public override void Deserialize()
        {
            if (CustomCurveId != Guid.Empty)
            {
                if (RhinoDoc.ActiveDoc.Objects.FindId(CustomCurveId) is CurveObject curveObject)
                {
                    CustomCurve newCurve = new CustomCurve(curveObject.CurveGeometry, this);
                    Runtime.Busy = true;
                    RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(curveObject), newCurve);
                    Runtime.Busy = true;
                    BindCustomCurve(newCurve);
                    Runtime.Busy = true;
                    CurveMatrices = new CurveMatrices(this);
                    Runtime.Busy = true;
                    ResetTextBox();
                    Runtime.Busy = false;
                }
            }
        }

        /// <summary>
        /// The three change handlers share one response: rebuild the boundary if there is one, then
        /// queue a terrain mesh update with -1.
        /// </summary>
        private void Path_ProfileChanged(object sender, ProfileType e)
        {
            Boundary?.UpdateBoundary();
            Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
        }

        private void Path_JoinTypeChanged(object sender, ClipperHelpers.JoinType e)
        {
            Boundary?.UpdateBoundary();
            Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
        }

        private void Path_EndTypeChanged(object sender, ClipperHelpers.EndType e)
        {
            Boundary?.UpdateBoundary();
            Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
        }

        /// <summary>
        /// When the path becomes selected, the main panel is visible and the curve still exists,
        /// its own property panel is shown. If this path was the current selection and is no longer
        /// selected, the panel falls back to the first terrain, or closes and clears the selection
        /// when there is no terrain.
        /// </summary>
        private async void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Selected.Active && (Interface.MainPanel?.Visible ?? false) && !CustomCurve.IsDeleted)
            {
                await Interface.CreateOrUpdatePropertyPanel(this);
            }
            else if (Interface.CurrentSelectedObjectBase == this)
            {
                if (Runtime.ShapeData.Terrain.Any())
                {
                    Interface.CreateOrUpdatePropertyPanel(Runtime.ShapeData.Terrain[0] as Terrain);
                }
                else
                {
                    Interface.PropertiesPanel?.Close();
                    Interface.PropertiesPanel = null;
                    Interface.CurrentSelectedObjectBase = null;
                }
            }
        }

        /// <summary>
        /// Removes the path from its layer and detaches the rib line group's events. If the
        /// properties panel was showing this path, it switches to the first terrain or closes.
        /// </summary>
        internal override void OnDeletingFromDocument()
        {
            base.OnDeletingFromDocument();
            ParentLayer.FeatureCollection.Remove(this);
            RiblineGroup.UnsubscribeEvents();
            if (Interface.PropertiesPanel?.Tag == this)
            {
                if (Runtime.ShapeData.Terrain.Any())
                {
                    Interface.CreateOrUpdatePropertyPanel(Runtime.ShapeData.Terrain[0] as Terrain);
                }
                else
                {
                    Interface.PropertiesPanel?.Close();
                    Interface.PropertiesPanel = null;
                    Interface.CurrentSelectedObjectBase = null;
                }
            }
        }

        internal override void OnAddingToDocument()
        {
            base.OnAddingToDocument();
            // New paths go to the front of the layer's collection. The Contains check stops a path
            // that is already listed from being added twice.
            if (!ParentLayer.FeatureCollection.Contains(this))
            {
                ParentLayer.FeatureCollection.Insert(0, this);
            }

            base.OnAddingToDocument();
            if (!ParentLayer.FeatureCollection.Contains(this))
            {
                ParentLayer.FeatureCollection.Insert(0, this);
            }

            if (BoundaryEnabled && Boundary != null)
            {
                Boundary.UpdateBoundary();
            }

            InitiateEventsAndBoundaries();

            // A count of one means this is the only feature on the layer, so it is selected
            // automatically.
            if (ParentLayer.FeatureCollection.Count == 1)
            {
                Select();
            }

            if (Selected.Active)
            {
                Interface.CreateOrUpdatePropertyPanel(this);
            }

            // The boundary is always disposed and rebuilt here. It is enabled only for a nonzero
            // offset, so an offset of 0 leaves BoundaryEnabled false.
            Boundary?.Dispose();
            Boundary = new Boundary(this);
            BoundaryEnabled = Offset.Offset.CurrentValue != 0;
            Boundary?.UpdateBoundary();
        }

        /// <summary>
        /// A copied path is placed at the front of the layer without a Contains check.
        /// </summary>
        internal override void OnCopying(CustomCurve shpCrv)
        {
            base.OnCopying(shpCrv);
            ParentLayer.FeatureCollection.Insert(0, this);
        }

        internal override void OnReplacing(CustomCurveBindableBase oldBinding, CustomCurveBindableBase newBinding)
        {
            base.OnReplacing(oldBinding, newBinding);

            // Only acts when the new binding is not already on the layer. It carries over the
            // name, marks the curve as transforming and puts the new binding where the old one
            // was.
            if (!ParentLayer.FeatureCollection.Contains(newBinding))
            {
                newBinding.Name.Text = oldBinding.Name.Text;
                newBinding.CustomCurve.TransformOperation = TransformOperation.Transforming;
                int index = ParentLayer.FeatureCollection.IndexOf(oldBinding);
                ParentLayer.FeatureCollection.Remove(oldBinding);
                if (oldBinding is Path path)
                {
                    path.RiblineGroup.UnsubscribeEvents();
                }
                // Example: with five features and the old one at index 2, removal leaves four and
                // the new one is inserted at 2. If the old one was at index 4, 4 is not below the
                // new count of 4, so Add appends it in the same last place. A missing old binding
                // gives -1, which also appends.
                if (index >= 0 && index < ParentLayer.FeatureCollection.Count && ParentLayer.FeatureCollection.Count != 0)
                {
                    ParentLayer.FeatureCollection.Insert(index, newBinding);
                }
                else
                {
                    ParentLayer.FeatureCollection.Add(newBinding);
                }
                // The replacement becomes the active binding for edit mode.
                Runtime.WelrolorEditMode.SetActiveBinding(newBinding);
            }
        }

        internal override void OnReplaced()
        {
            base.OnReplaced();
        }

        internal override void OnTransform(Transform tranform)
        {
            base.OnTransform(tranform);
            // The boundary rebuild is deferred until Rhino is idle instead of running inside the
            // transform.
            RhinoApp.Idle += DelayToUpdateBoundaryMesh;
        }

        private void DelayToUpdateBoundaryMesh(object sender, EventArgs e)
        {
            // Unsubscribes first so each subscription runs only once, then rebuilds the boundary
            // from the transformed curve.
            RhinoApp.Idle -= DelayToUpdateBoundaryMesh;
            Boundary?.Dispose();
            Boundary = new Boundary(this);
            Boundary?.UpdateBoundary();
        }

        /// <summary>
        /// Builds the path on the active layer and names it from the path string plus the next
        /// unique index across all feature bases. The offset value is passed in as given, and the
        /// bound curve comes from ReplaceCurve.
        /// </summary>
        public static Path CreateFeatureFromCurveObject(CurveObject curveObject, double offset = 3d)
        {
            Path path = new Path(Runtime.ShapeData.GetActiveLayer(out _))
            {
                Name = new UI.StringBinding() { Text = $"{ShapeStrings.Path} {ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.GetAllFeatureBases().ToArray())}" },
                Offset = new VariableOffset(offset),
            };
            path.Offset.PropertyChanged -= Offset_PropertyChanged;
            path.Offset.PropertyChanged += Offset_PropertyChanged;

            path.ReplaceCurve(curveObject);
            return path;
        }

        public static Path CreateFeatureFromCurve(Curve curveGeometry, double offset)
        {
            Path path = new Path(Runtime.ShapeData.GetActiveLayer(out _))
            {
                Name = new UI.StringBinding() { Text = $"{ShapeStrings.Path} {ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.GetAllFeatureBases().ToArray())}" }
            };

            // The offset passed to VariableOffset below is the caller's value; the offset range is
            // then set to -10 to 20.
            UI.Units.ConvertUnit(offset, ShapeUIHelpers.GetDocumentUnit(), UI.Unit.Millimeters, out double offsetModel);
            path.Offset = new VariableOffset(offset);
            path.Offset.Offset.MaxValue = 20;
            path.Offset.Offset.MinValue = -10;
            path.Offset.PropertyChanged -= Offset_PropertyChanged;
            path.Offset.PropertyChanged += Offset_PropertyChanged;
            // The new CustomCurve is bound to the path before it is added to the document, and the
            // add runs as an undoable action.
            var CustomCurve = new CustomCurve(curveGeometry, path);
            path.BindCustomCurve(CustomCurve);
            CustomCurve.CreateUndoableAction(_ =>
            {
                RhinoDoc.ActiveDoc.Objects.AddRhinoObject(CustomCurve, null);
                RhinoDoc.ActiveDoc.Views.Redraw();
            }, TransformOperation.ReplacingCurveObjectWithCustomCurve);
            return path;
        }
        
        /// <summary>
        /// One static handler shared by every path's offset. It rebuilds the boundary of whichever
        /// feature is currently selected, not necessarily the sender, then redraws.
        /// </summary>
        private static void Offset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(Runtime.Busy) return;
            if (Interface.CurrentSelectedObjectBase is FeatureBase fb)
            {
                fb.Boundary?.UpdateBoundary();
            }
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Draw order is base curve, then boundary, then rib lines.
        /// </summary>
        internal override void OnDraw(DrawEventArgs e)
        {
            base.OnDraw(e);
            Boundary?.OnDraw(e);
            RiblineGroup?.OnDraw(e);
        }

        /// <summary>
        /// Only a Path copy is read; any other type is ignored. EndType and JoinType go through
        /// their setters, so differing values fire the change handlers that rebuild the boundary
        /// and queue a mesh update.
        /// </summary>
        internal override void ReadFromDeepCopy(CustomCurveBindableBase deepCopy)
        {
            if (deepCopy is Path path)
            {
                Name.Text = path.Name.Text;
                Locked.Active = path.Locked.Active;
                Visible.Active = path.Visible.Active;
                Offset.ReadDeepCopy(path.Offset);
                // Reattaches the shared offset handler after the offset state is read from the
                // copy.
                Offset.PropertyChanged -= Offset_PropertyChanged;
                Offset.PropertyChanged += Offset_PropertyChanged;
                CuttingOffset.ReadDeepCopy(path.CuttingOffset);
                EndType = path.EndType;
                JoinType = path.JoinType;
                if (path.CurveMatrices != null)
                {
                    // Matrices are copied only when the source has them; otherwise the current
                    // ones are kept.
                    CurveMatrices = new CurveMatrices(path.CurveMatrices);
                    Point3d x = path.CurveMatrices.GrevilleMatrixOriginalDisplay[0][0];
                }

                BoundaryEnabled = path.BoundaryEnabled;
                ResetTextBox();
                Boundary.UpdateBoundary();
            }
        }

        /// <summary>
        /// Runs inside an undoable action. On a closed polyline, the factor domain at the index is
        /// removed.
        /// </summary>
        public void RemoveVariableOffsetPoint(int index)
        {
            CustomCurve.CreateUndoableAction(_ =>
            {
                if (CustomCurve.CurvePolyline.IsClosed)
                {
                    Offset.RemoveOffsetFactorsDomain(index);
                }
                else
                {
                    // On an open polyline, the first and last points get AddOffsetFactorsDomain
                    // with factor 1 instead of a removal. For five points, indices 0 and 4 take
                    // that path, and index 2 is removed.
                    int lastIndex = CustomCurve.CurvePolyline.Count - 1;
                    if (index == 0 || index == lastIndex)
                    {
                        Offset.AddOffsetFactorsDomain(this, 1d, index, out _);
                    }
                    else
                    {
                        Offset.RemoveOffsetFactorsDomain(index);
                    }
                }

                Boundary.UpdateBoundary();
                Runtime.ComputeTerrain.UpdateTerrain(-1);
            }, TransformOperation.ModifyingCustomCurveBinding);
            // After the action, the transform state is cleared and edit mode is turned off.
            CustomCurve.TransformOperation = TransformOperation.None;
            Runtime.WelrolorEditMode.Disable();
        }
        
        internal override CustomCurveBindableBase CreateDeepCopy()
        {
            // Builds a new path on the same layer with copied offsets and the text box disabled.
            // No curve is bound and the copy is not added to the layer. Its constructor has
            // already subscribed its own change handlers.
            Path copyFrom = new Path(ParentLayer)
            {
                Name =
                {
                    Text = Name.Text
                },
                Locked =
                {
                    Active = Locked.Active
                },
                Visible =
                {
                    Active = Visible.Active
                },
                _textboxEnabled = false,
                Offset = new VariableOffset(Offset),
                CuttingOffset = new VariableOffset(CuttingOffset),
                EndType = EndType,
                JoinType = JoinType
            };
            copyFrom.Offset.PropertyChanged -= Offset_PropertyChanged;
            copyFrom.Offset.PropertyChanged += Offset_PropertyChanged;
            // Curve matrices are copied only when this path has them.
            if (CurveMatrices != null)
            {
                copyFrom.CurveMatrices = new CurveMatrices(CurveMatrices);
                Point3d x = copyFrom.CurveMatrices.GrevilleMatrixOriginalDisplay[0][0];
            }

            copyFrom.BoundaryEnabled = BoundaryEnabled;
            return copyFrom;
        }
    }
}
