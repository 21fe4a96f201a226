/*
 * Shows a set of Breps inside one embedded ViewportControl by adding them to the active Rhino
 * document as CustomGhostBrep objects, then filtering drawing through the static PreDrawObject
 * event. Ghosts draw only in the owned viewport, and within that viewport only the ghosts draw.
 * Replace swaps the ghost set. CreateHighlightedRender hooks PostDrawObjects to paint
 * RenderedBreps shaded with wires on top, and FinishRender clears them and unhooks. Dispose
 * deletes the ghosts and detaches both handlers; otherwise the static events keep this instance
 * alive and filtering every draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using ProjNet.Geometries;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.UI.Controls;

namespace Welrolor
{
    public class ViewportControlObjects
    {
        private ViewportControl _viewportControl;
        /// <summary>
        /// Membership in this list is what PreDrawObject checks to decide visibility.
        /// </summary>
        private List<CustomGhostBrep> _ghostObjects = new();
        private List<Brep> _renderedBreps = new List<Brep>();
        public List<Brep> RenderedBreps
        {
            get
            {
                return _renderedBreps;
            }
            set
            {
                // If no ghosts exist yet, the assigned Breps become ghosts and the current list is
                // emptied instead of being replaced. Otherwise the assigned list is stored by
                // reference as the highlight set. For example, assigning three Breps on a fresh
                // instance adds three ghosts and leaves RenderedBreps empty.
                if (value == _renderedBreps) return;
                if (_ghostObjects.Count == 0)
                {
                    foreach (var brep in value)
                    {
                        if (brep == null) continue;
                        var ghostObject = new CustomGhostBrep(brep);
                        _ghostObjects.Add(ghostObject);
                            RhinoDoc.ActiveDoc.Objects.AddRhinoObject(ghostObject);
                    }
                    _renderedBreps.Clear();
                    return;
                }
                _renderedBreps = value;
            }
        }
        public ViewportControlObjects(ViewportControl viewportControl)
        {
            _viewportControl = viewportControl;
            DisplayPipeline.PreDrawObject -= DisplayPipeline_PreDrawObject;
            // Removing the handler before adding it leaves exactly one subscription. The handler
            // then runs for every object drawn in every Rhino viewport.
            DisplayPipeline.PreDrawObject += DisplayPipeline_PreDrawObject;
        }

        private void DisplayPipeline_PreDrawObject(object? sender, DrawObjectEventArgs e)
        {
            if (e == null) return;
            if (e.RhinoObject.Disposed) return;
            if (e.Display.Viewport == null) return;
            // Hide all objects in any other viewport
            if (e.Display.Viewport.Id != _viewportControl.Viewport.Id && _ghostObjects.Contains(e.RhinoObject))
            {
                e.DrawObject = false;
                return;
            }
            if (e.Display.Viewport.Id == _viewportControl.Viewport.Id)
            {
                if (_ghostObjects.Contains(e.RhinoObject))
                {
                    e.DrawObject = true;
                    return;
                }
                else
                {
                    // In the owned viewport every ordinary document object is suppressed, so only
                    // the ghosts appear.
                    e.DrawObject = false;
                }
            }
        }

        public ViewportControlObjects Duplicate()
        {
            // The copy gets its own ghost objects built from the same Brep geometry, so disposing
            // one instance does not delete the other's ghosts. RenderedBreps is not copied.
            var duplicate = new ViewportControlObjects(_viewportControl);
            var breps = _ghostObjects.Select(x => x.BrepGeometry).ToList();
            duplicate.Replace(breps);
            return duplicate;
        }

        public void Dispose()
        {
            if (_ghostObjects != null)
            {
                foreach (var itemToBeRemoved in _ghostObjects)
                {
                    if (!itemToBeRemoved.Disposed)
                    {
                        // The trailing true tells Rhino to ignore object modes, so ghosts are
                        // deleted even if they are locked or hidden.
                        RhinoDoc.ActiveDoc.Objects.Delete(itemToBeRemoved, false, true);
                    }
                }
                _ghostObjects.Clear();
            }
         
            DisplayPipeline.PreDrawObject -= DisplayPipeline_PreDrawObject;
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            // This clears whatever list the setter stored, which may be the caller's own list,
            // since it was kept by reference.
            RenderedBreps.Clear();
        }

        private void DisplayPipeline_PostDrawObjects(object? sender, DrawEventArgs e)
        {
            // Runs after normal objects are drawn, so the highlight is painted over the ghosts,
            // and only in the owned viewport.
            if (e.Viewport.Id != _viewportControl.Viewport.Id) return;

            System.Drawing.Color color = System.Drawing.Color.FromArgb(200, 200, 175, 150);
            System.Drawing.Color edgeColor = System.Drawing.Color.FromArgb(0, 0, 0, 255);

            var material = new DisplayMaterial(color);
            material.Shine = 0.2;
            material.Diffuse = color;
            material.Emission = color;
            material.IsTwoSided = false;

            foreach (var brep in RenderedBreps)
            {
                if (brep == null) continue;

                e.Display.DrawBrepShaded(brep, material);
                // Wires are drawn after the shading so the edges stay on top of the faces.
                e.Display.DrawBrepWires(brep, edgeColor);
            }
        }

        public void FinishRender()
        {
            // Clearing the list and then unhooking the handler makes the following Redraw show the
            // ghosts without the highlight.
            RenderedBreps.Clear();
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            Redraw();
        }

        public void ResetCamera()
        {
            // Starting from Empty and unioning each ghost's box gives one box around all ghosts.
            // With no ghosts the box stays empty.
            BoundingBox bb = BoundingBox.Empty;
            foreach (var ghostObject in _ghostObjects)
            {
                var ghostBb = ghostObject.BrepGeometry.GetBoundingBox(false);
                bb.Union(ghostBb);
            }
            UI.Units.ConvertUnit(0.3,UI.Unit.Feet,ShapeUIHelpers.GetDocumentUnit(),out double convertedValue);
            // The margin is 0.3 feet in document units, for example 3.6 in an inch document or
            // 91.44 in a millimetre one.
            bb.Inflate(convertedValue);
            _viewportControl.Viewport.ChangeToParallelProjection(true);
            _viewportControl.Viewport.SetCameraTarget(new Point3d(0, 0, 0), true);
            // The view is switched to parallel projection and targeted at the origin before
            // zooming to fit the padded box.
            _viewportControl.Viewport.ZoomBoundingBox(bb);
            Redraw();
        }

        public void Redraw()
        {
            // Toggling Enabled forces the embedded control to repaint. Any exception is swallowed,
            // so a failed repaint never reaches the caller.
            try
            {
                ((Control)_viewportControl).Enabled = false;
                ((Control)_viewportControl).Enabled = true;
            }
            catch
            {
                // ignored
            }
        }

        public List<Brep> GetOriginalBrep()
        {
            // Returns a new list on each call, while the Brep objects themselves are shared with
            // the ghosts.
            return _ghostObjects.Select(x => x.BrepGeometry).ToList();
        }

        public void CreateHighlightedRender()
        {
            // Removing before adding means repeated calls do not draw the highlight twice.
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            DisplayPipeline.PostDrawObjects += DisplayPipeline_PostDrawObjects;
            Redraw();
        }

        public void Replace(List<Brep> breps)
        {
            if (_ghostObjects == null)
            {
                _ghostObjects = new List<CustomGhostBrep>();
            }
            // Old ghosts still alive are deleted from the document before the list is cleared.
            // Null entries in the new set are skipped, so the ghost count can be lower than
            // breps.Count.
            foreach (var itemToBeRemoved in _ghostObjects)
            {
                if (!itemToBeRemoved.Disposed)
                {
                    RhinoDoc.ActiveDoc.Objects.Delete(itemToBeRemoved, false, true);
                }
            }
            _ghostObjects.Clear();
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                var ghostObject = new CustomGhostBrep(brep);
                _ghostObjects.Add(ghostObject);
                RhinoDoc.ActiveDoc.Objects.AddRhinoObject(ghostObject);
            }

            Redraw();
        }
    }
}
