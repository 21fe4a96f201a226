using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor
{
    using UI;

    public class TerrainLayer : ObjectBase
    {
        private BooleanBinding _active;

        /// <summary>
        /// If true, the feature collection has been changed, most like, add or remove features
        /// </summary>
        public bool FeatureChanged = false;

        public ObservableCollection<object> FeatureCollection { get; set; } 
        
        public BooleanBinding Active
        {
            get => _active ??= new BooleanBinding() { Active = false };
            set
            {
                // Unhook the handler from the old binding so it stops driving this layer after
                // being replaced.
                if (_active != null)
                {
                    _active.PropertyChanged -= Active_PropertyChanged;
                }
                _active = value;
                if (_active != null)
                {
                    // Remove before adding so the handler is attached only once, even if the same
                    // binding is assigned again.
                    _active.PropertyChanged -= Active_PropertyChanged;
                    _active.PropertyChanged += Active_PropertyChanged;
                    // Raises a change on the new binding at once, so assigning a binding runs the
                    // activation logic straight away.
                    _active.InvokePropertyChange(nameof(Active));
                }
            }
        }

        public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };

        #region ComputeGeometries
        public List<Polyline> CuttingPolylines = new List<Polyline>();
        public List<List<Ribline>> CuttingRiblinesGroups = new List<List<Ribline>>();

        public List<List<Point3d>> DrapingControlPoints = new List<List<Point3d>>();
        public List<Polyline> UnionPolylines = new List<Polyline>();
        public List<Mesh> DrapingMesh = new List<Mesh>();
        public List<Mesh> WallMeshes = new List<Mesh>();
        #endregion
        public TerrainLayer()
        {
            FeatureCollection = new ObservableCollection<object>();
            InitiateEventsAndBoundaries();
        }
        /// <summary>
        /// Cut the topography of this terrain layer
        /// </summary>
        public void ComputeTerrainBaseTopography(bool computeTerrain = false)
        {
            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                var terrain = Runtime.ShapeData.Terrain[0] as Terrain;
                var index = GetPositionInLayerCalculation();
                if (index == -1)
                    return;
                terrain.TopoMeshWithHole = terrain.CalculateTopoMesh(index);
                if (computeTerrain)
                    Runtime.ComputeTerrain.DelayToUpdateMesh();
            }
        }

        public int GetPositionInLayerCalculation()
        {
            if (!Runtime.ShapeData.LayersCollection.Contains(this))
                return -1;

            // Position counted from the end of LayersCollection, so the last layer in the
            // collection is 0 and the first is Count - 1. With three layers, IndexOf 0 gives 2.
            // Returns -1 when the layer is not in the collection.
            return Runtime.ShapeData.LayersCollection.Count - Runtime.ShapeData.LayersCollection.IndexOf(this) - 1;
        }

        public override void InitiateEventsAndBoundaries()
        {
            FeatureCollection.CollectionChanged -= FeatureCollection_CollectionChanged;
            FeatureCollection.CollectionChanged += FeatureCollection_CollectionChanged;
            Active.PropertyChanged -= Active_PropertyChanged;
            Active.PropertyChanged += Active_PropertyChanged;
        }
        
        /// <summary>
        /// Need if the layer is going to be deleted
        /// </summary>
        public void OnDeleting()
        {
            // Iterates from the end, so entries that leave the collection during the restore do
            // not shift the items still to visit.
            for (var i = FeatureCollection.Count - 1; i >= 0; i--)
                (FeatureCollection[i] as FeatureBase).CustomCurve.RestoreBackToCurve();

            // Read before the layer leaves LayersCollection; once it is gone this returns -1.
            var importLayerIndex = GetPositionInLayerCalculation();

            if (Runtime.ShapeData.Terrain.Count > 0)
                (Runtime.ShapeData.Terrain[0] as Terrain).InvalidateTopographyMeshCache(importLayerIndex, true);
        }
        
        /// <summary>
        /// A utility to set layer activation in idle
        /// </summary>
        private bool? _idleToSetActive = null;

        /// <summary>
        /// Handles the activation and deactivation of layers when a layer's Active state changes.
        /// </summary>
        private void Active_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!CanProcessActiveChange())
                return;

            // If in command, only allow 1 layer active
            if (Command.InCommand())
            {
                // Inside a command, a second active layer is turned back off rather than taking
                // over from the others.
                if (Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>().Where(x => x.Active.Active).Count() > 1)
                    Active.Active = false;
                return;
            }

            // All other layers become inactive, make sure at least one layer is active
            if (ShouldForceActivation())
            {
                // Setting Active re-enters this handler; it then passes this check and runs the
                // activation.
                Active.Active = true;
                return;
            }

            if (!Active.Active)
                return;

            // Process layer activation now
            Runtime.Busy = true;
            // Busy stays true during activation so that the feature and Active changes made here
            // do not re-enter this handler or FeatureCollection_CollectionChanged.
            ProcessLayerActivation(out bool layerChanged);
            // The terrain update is only requested when a layer below this one had committed
            // feature changes.
            ComputeTerrainBaseTopography(layerChanged);
            Runtime.Busy = false;
        }

        /// <summary>
        /// Put the layer setting in idle
        /// </summary>
        public void SetLayerActive(bool active)
        {
            _idleToSetActive = active;
            // The state is applied on the next Idle event, not during the current change
            // notification.
            RhinoApp.Idle += RhinoApp_Idle;
        }

        /// <summary>
        /// When idle, apply the pending active state of this layer
        /// </summary>
        private void RhinoApp_Idle(object sender, System.EventArgs e)
        {
            // Unsubscribe first so the pending state is applied only once per SetLayerActive call.
            RhinoApp.Idle -= RhinoApp_Idle;
            RhinoApp.InvokeOnUiThread(() =>
            {
                // Nothing is done if no pending state was set.
                if (!_idleToSetActive.HasValue)
                    return;

                Active.Active = _idleToSetActive.Value;
                RhinoDoc.ActiveDoc.Views.Redraw();
            });
        }

        public override void Deserialize() { }

        // Since the NotifyCollectionChangedEventHandler is not invoked during the infinitiy loop, 
        // We can confirm that the invocation is the result of user's operation
        private void FeatureCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;

            var hasTerrain = false;
            hasTerrain = Runtime.ShapeData.Terrain.Count > 0;
            FeatureChanged = true;
            if (hasTerrain)
                (Runtime.ShapeData.Terrain[0] as Terrain).InvalidateTopographyMeshCache(GetPositionInLayerCalculation() + 1);

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints();
                if (hasTerrain)
                    Runtime.ComputeTerrain.DelayToUpdateMesh();
            }
            else if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                // Only the first new item is read; e.NewItems holds the added or replacing items.
                var feature = e.NewItems[0];

                if (hasTerrain)
                {
                    ComputeTerrainBaseTopography();
                    Runtime.ComputeTerrain.DelayToUpdateMesh();
                }
            }
        }

        /// <summary>
        /// Checks whether the Active state can be processed
        /// </summary>
        private bool CanProcessActiveChange()
        {
            return !Runtime.Busy && Runtime.ShapeData != null && Runtime.ShapeData.LayersCollection != null;
        }

        /// <summary>
        /// Determines whether forced layer re-activation is needed
        /// </summary>
        private bool ShouldForceActivation()
        {
            return Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>().Where(x => x.Active.Active).Count() == 0 && !Active.Active;
        }

        /// <summary>
        /// Handles activation/deactivation of each layer
        /// </summary>
        private void ProcessLayerActivation(out bool layerChanged)
        {
            var layers = Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>();
            layerChanged = false;
            var currentLayerIndex = GetPositionInLayerCalculation();

            foreach (TerrainLayer layer in layers)
            {
                int layerIndex = layer.GetPositionInLayerCalculation();

                if (layer == this)
                {
                    UnlockCurrentLayerPaths(layer);
                }
                else
                {
                    DeactivateAndLockLayer(layer, out bool updateLayer);

                    // Only layers at a lower position than this one, which are calculated before
                    // it, can cause this layer's terrain to be recalculated.
                    if (currentLayerIndex > layerIndex)
                        layerChanged |= updateLayer;
                }
            }
        }

        /// <summary>
        /// Unlocks all features in the current layer
        /// </summary>
        private void UnlockCurrentLayerPaths(TerrainLayer layer)
        {
            foreach (FeatureBase path in layer.FeatureCollection.OfType<FeatureBase>())
            {
                path.Locked.Active = false;
                path.PickDisabled = false;
            }
        }

        /// <summary>
        /// Deactivates and locks the specified layer
        /// </summary>
        private void DeactivateAndLockLayer(TerrainLayer layer, out bool layerChanged)
        {
            layerChanged = false;

            if (layer.Active.Active)
                CommitActiveLayerChanges(layer, out layerChanged);

            // Deferred through Idle, so the other layer's Active handler does not run inside this
            // activation pass.
            layer.SetLayerActive(false);

            foreach (FeatureBase path in layer.FeatureCollection.OfType<FeatureBase>())
            {
                path.Locked.Active = true;
                path.PickDisabled = true;
            }

            // Committed or not, pending changes are cleared once the layer is deactivated.
            layer.FeatureChanged = false;
        }

        /// <summary>
        /// Handles changes when a layer is being deactivated
        /// </summary>
        private void CommitActiveLayerChanges(TerrainLayer layer, out bool layerChanged)
        {
            layerChanged = false;
            int layerIndex = layer.GetPositionInLayerCalculation();
            int currentLayerIndex = GetPositionInLayerCalculation();
            bool currentLayerDeleted = false;

            // This layer is no longer in the collection; Count is used as its position so that
            // every remaining layer lies below it.
            if (currentLayerIndex == -1)
            {
                currentLayerDeleted = true;
                currentLayerIndex = Runtime.ShapeData.LayersCollection.Count;
            }

            // When The layer to be deactivated is above the current layer, we don't have to update the shape data of the layers below 
            if (currentLayerIndex > layerIndex && Runtime.ShapeData.Terrain.Count > 0)
            {
                var terrain = Runtime.ShapeData.Terrain[0] as Terrain;

                if (layer.FeatureChanged)
                {
                    layerChanged = true;
                    layer.ComputeTerrainBaseTopography();
                    // Commits every position from the changed layer up to, but not including, this
                    // layer's position. With layerIndex 1 and currentLayerIndex 4, positions 1, 2
                    // and 3 are committed.
                    for (int i = layerIndex; i < currentLayerIndex; i++)
                        terrain.CommitTerrain(i);
                }

                if (currentLayerDeleted)
                {
                    // With a deleted layer, the top remaining position, Count - 1, is also
                    // committed before the mesh is taken at position Count.
                    terrain.CommitTerrain(currentLayerIndex - 1);
                    terrain.TopoMeshWithHole = terrain.GetTopographyMesh(currentLayerIndex);
                }
            }
        }
    }
}
