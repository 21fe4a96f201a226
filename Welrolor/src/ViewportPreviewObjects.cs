/*
 * Keeps preview geometry grouped by rail curve and sizable type, draws it as translucent shaded
 * breps in every viewport except one that can be excluded, and can bake it into the document.
 * Replace and Remove update the PreviewObject list, then rebuild the flat brep list and its
 * bounding box from it. They also re-attach the display handlers and redraw all views. Drawing
 * happens only while Runtime.SizablePreview is active, and any property change on that object
 * triggers a redraw. The bounding box handler adds the preview extents to each viewport's scene
 * box, so the geometry is included in clipping and zoom extents.
 */
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace Welrolor
{
    /// <summary>
    /// One preview entry: the breps generated for a rail curve with a given sizable type.
    /// RailCurveID and SizableType together identify it in Replace.
    /// </summary>
    public class PreviewObject
    {
        public Guid RailCurveID;
        public List<Rhino.Geometry.Brep> Breps;
        public SizableType SizableType;
    }
    public class ViewportPreviewObjects
    {
        /// <summary>
        /// Viewport skipped when drawing, set through IgnoreViewportID.
        /// </summary>
        private RhinoViewport _viewportToIgnore;
        private List<PreviewObject> _previewObjects { get; set; } = new List<PreviewObject>();
        /// <summary>
        /// Flattened breps of all entries, rebuilt by Replace and Remove and read on every draw.
        /// </summary>
        private List<Rhino.Geometry.Brep> _objectBreps = new List<Brep>();
        /// <summary>
        /// Union box of _objectBreps, recomputed whenever that list is rebuilt.
        /// </summary>
        private BoundingBox _boundingBox;

        public ViewportPreviewObjects()
        {
            Initiate();
            // Any property change of the preview switch redraws all views, so the preview appears
            // or disappears at once.
            Runtime.SizablePreview.PropertyChanged += Preview_PropertyChanged;
        }

        private void DisplayPipeline_CalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(_boundingBox);
        }

        private void Preview_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Removing each handler before adding it leaves one subscription per handler however often
        /// this runs; Replace and Remove call it, so drawing resumes after Dispose.
        /// </summary>
        public void Initiate()
        {
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            DisplayPipeline.PostDrawObjects += DisplayPipeline_PostDrawObjects;
            DisplayPipeline.CalculateBoundingBox -= DisplayPipeline_CalculateBoundingBox;
            DisplayPipeline.CalculateBoundingBox += DisplayPipeline_CalculateBoundingBox;
        }

        public void Dispose()
        {
            // Clears the data and detaches both handlers; the bounding box field keeps its last
            // value but is no longer reported.
            _previewObjects.Clear();
            _objectBreps.Clear();
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            DisplayPipeline.CalculateBoundingBox -= DisplayPipeline_CalculateBoundingBox;
        }
        
        private void DisplayPipeline_PostDrawObjects(object sender, DrawEventArgs e)
        {
            if (!Runtime.SizablePreview.Active)
            {
                return;
            }
            // Viewports are compared by Id; with no ignored viewport set, this returns only when
            // the drawn viewport is also null.
            if (e.Viewport?.Id == _viewportToIgnore?.Id)
            {
                return;
            }

            // Alpha 33 together with Transparency 0.5 keeps the preview faint, so the model shows
            // through.
            var color = System.Drawing.Color.FromArgb(33, 33, 22, 150);
            var wireColor = System.Drawing.Color.FromArgb(000, 000, 000, 255);
            var mat = new DisplayMaterial(color);
            mat.Shine = 0.2;
            mat.Transparency = 0.5;
            mat.Diffuse = color;
            mat.Emission = color;
            mat.IsTwoSided = false;

            foreach (var brep in _objectBreps)
            {
                if (brep != null)
                {
                    e.Display.DrawBrepShaded(brep, mat);
                    e.Display.DrawBrepWires(brep, wireColor);
                }
            }
        }
        public void IgnoreViewportID(RhinoViewport rhinoViewport)
        {
            _viewportToIgnore = rhinoViewport;
        }
        /// <summary>
        /// An entry whose rail curve is new is appended. Otherwise, stored entries with the same
        /// rail ID and the same type are removed and the incoming one is appended, so one rail can
        /// hold entries of several types. For example, with (A, Sweep1) and (A, another type)
        /// stored, replacing with (A, Sweep1) swaps only the first.
        /// </summary>
        public void Replace(List<PreviewObject> _previewObjectsToReplace)
        {
            _objectBreps.Clear();
            List<Guid> guids = _previewObjects.Select(x => x.RailCurveID).ToList();
            for (int i = 0; i < _previewObjectsToReplace.Count; i++)
            {
                if (!guids.Contains(_previewObjectsToReplace[i].RailCurveID))
                {
                    _previewObjects.Add(_previewObjectsToReplace[i]);
                }
                else
                {
                    // Iterating backwards keeps the indices of entries not yet visited valid while
                    // removing.
                    for(int j = _previewObjects.Count - 1; j >= 0 ; j--)
                    {
                        if (_previewObjects[j].RailCurveID == _previewObjectsToReplace[i].RailCurveID && _previewObjects[j].SizableType == _previewObjectsToReplace[i].SizableType)
                        {
                            _previewObjects.Remove(_previewObjects[j]);
                        }
                    }
                    _previewObjects.Add(_previewObjectsToReplace[i]);
                }
            }
            foreach (PreviewObject previewObject in _previewObjects)
            {
                _objectBreps.AddRange(previewObject.Breps);
            }
            // Recomputed after every change, so the reported scene box tracks the current preview.
            _boundingBox = Geometry.GetBoundingBoxUnion(_objectBreps);
            Initiate();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        /// <summary>
        /// Drops every entry for the curve's CustomCurve.Id regardless of sizable type, then
        /// rebuilds the brep list and box the same way Replace does.
        /// </summary>
        public void Remove(FeatureBase guidingCurve)
        {
            _objectBreps.Clear();
            List<Guid> guids = _previewObjects.Select(x => x.RailCurveID).ToList();
            if (guids.Contains(guidingCurve.CustomCurve.Id))
            {
                for (int j = _previewObjects.Count - 1; j >= 0; j--)
                {
                    if (_previewObjects[j].RailCurveID == guidingCurve.CustomCurve.Id)
                    {
                        _previewObjects.Remove(_previewObjects[j]);
                    }
                }
            }
            foreach (PreviewObject previewObject in _previewObjects)
            {
                _objectBreps.AddRange(previewObject.Breps);
            }
            _boundingBox = Geometry.GetBoundingBoxUnion(_objectBreps);
            Initiate();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        /// <summary>
        /// Adds every preview brep to the active document without clearing the preview; does
        /// nothing when there are no entries.
        /// </summary>
        public void Bake()
        {
            if (_previewObjects.Count == 0) return;

            Rhino.DocObjects.Layer sweepLayer = RhinoCommonHelpers.CreateLayerFromString(Runtime.SizableSweepLayer.Text, Runtime.SizableSweepColor);
            Rhino.DocObjects.Layer arrayLayer = RhinoCommonHelpers.CreateLayerFromString(Runtime.SizableArrayLayer.Text, Runtime.SizableArrayColor);
            // Entries sharing a rail curve end up in one document group, named by the rail ID and
            // created on first use.
            Dictionary<Guid, int> guidToGroupIndex = new Dictionary<Guid, int>();
            RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc;
            foreach (PreviewObject previewObject in _previewObjects)
            {
                // Map RailCurveID to group index
                if (!guidToGroupIndex.TryGetValue(previewObject.RailCurveID, out int groupIndex))
                {
                    groupIndex = rhinoDoc.Groups.Add(previewObject.RailCurveID.ToString());
                    guidToGroupIndex[previewObject.RailCurveID] = groupIndex;
                }

                // Sweep1 entries go to the sweep layer, and every other type goes to the array
                // layer.
                int layerAttribute = previewObject.SizableType == SizableType.Sweep1 ? sweepLayer.Index : arrayLayer.Index;
                ObjectAttributes attributes = new ObjectAttributes() { LayerIndex = layerAttribute };

                // Add geometry to document
                List<Guid> objIds = new List<Guid>();
                foreach (var brep in previewObject.Breps)
                {
                    if (brep != null)
                    {
                        // With the mesh option, each brep is replaced by the meshes built from it
                        // with parameters 0.5 and the document's absolute tolerance; otherwise the
                        // brep itself is added.
                        if (Runtime.SizableBakeWithMesh.Active)
                        {
                            var meshes = Mesh.CreateFromBrep(brep, new MeshingParameters(0.5, rhinoDoc.ModelAbsoluteTolerance));
                            foreach(var mesh in meshes)
                            {
                                objIds.Add(rhinoDoc.Objects.Add(mesh, attributes));
                            }
                        }
                        else
                        {
                            objIds.Add(rhinoDoc.Objects.Add(brep, attributes));
                        }
                    }
                }

                // Add the newly added objects to the appropriate group
                rhinoDoc.Groups.AddToGroup(groupIndex, objIds);
            }
            rhinoDoc.Views.Redraw();
        }
    }
}
