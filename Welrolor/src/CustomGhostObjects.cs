/*
 * Turns a set of breps into locked, unpickable document objects that only one embedded viewport
 * shows, and in that viewport every other document object is hidden. It can also overlay a second
 * set of breps, drawn shaded in that same viewport. The PreDrawObject handler does this
 * per-viewport filtering for the life of the instance. CreateRender attaches the overlay drawing,
 * and FinishRender or Dispose detaches it. Replace swaps the ghost objects, Duplicate builds a
 * second instance from the same geometry, and Dispose deletes the ghosts, retrying on the next
 * idle if the last delete reports failure.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
    public class CustomGhostObjects
    {
        private ViewportControl _viewportControl;
        /// <summary>
        /// Ghost objects this instance has added to the active document; the PreDrawObject handler
        /// uses membership in this list to decide what each viewport draws.
        /// </summary>
        private List<CustomGhostObject> _ghostObjects = new List<CustomGhostObject>();
        /// <summary>
        /// Breps drawn as the shaded overlay by DisplayPipeline_PostDrawObjects; they are never
        /// added to the document.
        /// </summary>
        private List<Rhino.Geometry.Brep> _renderedBreps = new List<Rhino.Geometry.Brep>();
        public List<Brep> RenderedBreps
        {
            get
            {
                return _renderedBreps;
            }
            // Assigning the same list instance does nothing. While no ghosts exist, the incoming
            // breps become ghost objects rather than overlay geometry, and the overlay list is
            // emptied. Once ghosts exist, the list is stored by reference and drawn as the
            // overlay.
            set
            {
                if (value != _renderedBreps)
                {
                    if (_ghostObjects.Count == 0)
                    {
                        foreach (Brep brep in value)
                        {
                            if (brep != null)
                            {
                                CustomGhostObject customGhostObject = new CustomGhostObject(brep);
                                _ghostObjects.Add(customGhostObject);
                                RhinoDoc.ActiveDoc.Objects.AddRhinoObject(customGhostObject);
                            }
                        }
                        _renderedBreps.Clear();
                    }
                    else
                    {
                        _renderedBreps = value;
                    }
                }
            }
        }
        public CustomGhostObjects(ViewportControl viewportControl)
        {
            _viewportControl = viewportControl;

            // Unsubscribing first leaves exactly one attachment of this instance's handler.
            DisplayPipeline.PreDrawObject -= DisplayPipeline_PreDrawObject;
            DisplayPipeline.PreDrawObject += DisplayPipeline_PreDrawObject;
        }
        /// <summary>
        /// Runs for every object in every viewport. Outside the embedded viewport, ghosts are
        /// hidden and other objects keep their normal setting. Inside it, only ghosts are drawn, so
        /// the embedded view shows nothing but this instance's geometry.
        /// </summary>
        private void DisplayPipeline_PreDrawObject(object sender, DrawObjectEventArgs e)
        {
            if (e == null) { return; }
            if (e.RhinoObject.Disposed) { return; }
            if (e.Display.Viewport == null) { return; }
            if (e.Display.Viewport.Id != _viewportControl.Viewport.Id)
            {
                if (_ghostObjects.Contains(e.RhinoObject))
                {
                    e.DrawObject = false;
                }
                return;
            }

            if (e.Display.Viewport.Id == _viewportControl.Viewport.Id)
            {
                if (_ghostObjects.Contains(e.RhinoObject))
                {
                    e.DrawObject = true;
                }
                else
                {
                    e.DrawObject = false;
                }
            }
        }
        /// <summary>
        /// The copy shares the viewport control and gets fresh ghost objects built from the same
        /// brep geometries, so the document then holds both sets; the overlay list is not carried
        /// over.
        /// </summary>
        public CustomGhostObjects Duplicate()
        {
            CustomGhostObjects customGhostObjects = new CustomGhostObjects(_viewportControl);
            var list = _ghostObjects.Select(x => x.BrepGeometry).ToList();
            customGhostObjects.Replace(list);
            return customGhostObjects;
        }
        public void Dispose()
        {
            // Holds the result of the most recent Delete call only; when it ends false the list is
            // kept and deletion is retried on idle.
            bool deleted = true;
            if (_ghostObjects != null)
            {
                foreach (CustomGhostObject customGhostObject in _ghostObjects)
                {
                    if (!customGhostObject.Disposed)
                    {
                        deleted = RhinoDoc.ActiveDoc.Objects.Delete(customGhostObject, false, true);
                    }
                }
                if (deleted)
                {
                    _ghostObjects.Clear();
                }
                else
                {
                    RhinoApp.Idle -= RhinoApp_Idle_DeleteGhosts;
                    RhinoApp.Idle += RhinoApp_Idle_DeleteGhosts;
                }
            }
            DisplayPipeline.PreDrawObject -= DisplayPipeline_PreDrawObject;
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            // Clears the overlay list in place; because the setter may have stored a caller's list
            // by reference, that caller's list is emptied too.
            RenderedBreps.Clear();
        }
        private void RhinoApp_Idle_DeleteGhosts(object sender, EventArgs e)
        {
            // Unsubscribing first makes the retry run once, even if some deletes fail again; the
            // ghost list itself is not cleared here.
            RhinoApp.Idle -= RhinoApp_Idle_DeleteGhosts;

            foreach (CustomGhostObject customGhostObject in _ghostObjects)
            {
                if (!customGhostObject.Disposed)
                {
                    RhinoDoc.ActiveDoc.Objects.Delete(customGhostObject, false, true);
                }
            }
        }
        private void DisplayPipeline_PostDrawObjects(object sender, DrawEventArgs e)
        {
            // Only the embedded viewport gets the overlay; a null viewport compares unequal and
            // returns early.
            if (e.Viewport?.Id != _viewportControl.Viewport.Id)
            {
                return;
            }

            // Alpha 200 gives a mostly opaque shaded fill.
            var color = System.Drawing.Color.FromArgb(200, 200, 175, 150);
            var wireColor = System.Drawing.Color.FromArgb(000, 000, 000, 255);
            var mat = new DisplayMaterial(color);
            mat.Shine = 0.2;
            mat.Diffuse = color;
            mat.Emission = color;
            mat.IsTwoSided = false;

            foreach (var brep in RenderedBreps)
            {
                if (brep != null)
                {
                    e.Display.DrawBrepShaded(brep, mat);
                    e.Display.DrawBrepWires(brep, wireColor);
                }
            }
        }
        public void FinishRender()
        {
            // Emptying the list and detaching the handler both stop the overlay, and the redraw
            // removes what was last drawn.
            RenderedBreps.Clear();
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            Redraw();
        }
        public void ResetCamera()
        {
            // Starting from Empty lets the first Union take that ghost's box as it is.
            BoundingBox boundingBox = BoundingBox.Empty;
            foreach (CustomGhostObject customGhostObject in _ghostObjects)
            {
                BoundingBox bb = customGhostObject.BrepGeometry.GetBoundingBox(false);
                boundingBox.Union(bb);
            }
            double distance;
            // The padding is 0.3 converted from metres into the document unit, so the framed
            // ghosts keep a margin to the view edges.
            UI.Units.ConvertUnit(0.3, UI.Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out distance);
            boundingBox.Inflate(distance);
            _viewportControl.Viewport.ChangeToParallelProjection(true);
            // The target is set to the origin first; ZoomBoundingBox then frames the padded box of
            // all ghosts.
            _viewportControl.Viewport.SetCameraTarget(new Point3d(0,0,0), true);
            _viewportControl.Viewport.ZoomBoundingBox(boundingBox);
            Redraw();
        }
        public void Redraw()
        {
            // Any exception from invalidating the control is swallowed, so a redraw request never
            // propagates an error to callers.
            try
            {
                _viewportControl.Invalidate();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Returns the geometry of the current ghost objects, not the overlay breps.
        /// </summary>
        public List<Brep> GetOriginalBrep()
        {
            return _ghostObjects.Select(x => x.BrepGeometry).ToList();
        }
        public void CreateRender()
        {
            // Unsubscribing before subscribing keeps repeated calls from drawing the overlay
            // twice.
            DisplayPipeline.PostDrawObjects -= DisplayPipeline_PostDrawObjects;
            DisplayPipeline.PostDrawObjects += DisplayPipeline_PostDrawObjects;
            Redraw();
        }
        /// <summary>
        /// Deletes every live ghost from the active document, then creates and adds one new locked
        /// ghost per non-null brep, skipping null entries. A null list throws in the foreach.
        /// </summary>
        public void Replace(List<Rhino.Geometry.Brep> breps)
        {
            if (_ghostObjects == null)
            {
                _ghostObjects = new List<CustomGhostObject>();
            }
            foreach(CustomGhostObject customGhostObject in _ghostObjects)
            {
                if (!customGhostObject.Disposed)
                {
                    RhinoDoc.ActiveDoc.Objects.Delete(customGhostObject, false, true);
                }
            }
            _ghostObjects.Clear();
            foreach(var brep in breps)
            {
                if (brep != null)
                {
                    CustomGhostObject customGhostObject = new CustomGhostObject(brep);
                    _ghostObjects.Add(customGhostObject);
                    RhinoDoc.ActiveDoc.Objects.AddRhinoObject(customGhostObject);
                }
            }
            Redraw();
        }
    }
    /// <summary>
    /// Brep document object that cannot be selected: OnPick yields nothing, OnPicked ignores picks,
    /// and adding it to a document locks it.
    /// </summary>
    public class CustomGhostObject : Rhino.DocObjects.Custom.CustomBrepObject
    {
        public CustomGhostObject() { }
        public CustomGhostObject(Brep brep) : base(brep) { }
        protected override IEnumerable<ObjRef> OnPick(Rhino.Input.Custom.PickContext context)
        {
            return null;
        }
        protected override void OnPicked(Rhino.Input.Custom.PickContext context, IEnumerable<ObjRef> pickedItems) { }
        protected override void OnAddToDocument(RhinoDoc doc)
        {
            base.OnAddToDocument(doc);
            // Locking right after the base add keeps the ghost from being selected or edited in
            // the document.
            doc.Objects.Lock(new ObjRef(this), true);
        }
    }
}
