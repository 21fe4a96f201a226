// Stand-in for Rhino's SDK (RhinoCommon): Rhino.DocObjects.Tables.ViewTable (RhinoDoc.Views).
// The document has one view, "Top" (-_SetView turns it). Redraw() runs the display pipeline
// once for each view: the bounding box channel, then pre-draw, each document object's draw,
// post-draw, foreground and overlay, calling the static DisplayPipeline events and the enabled
// conduits.
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Keeps the document's list of views, whose first entry is the active view, and draws on
    /// demand: Redraw goes through Redraw(view) to DrawViewport. Drawing is skipped while redraw is
    /// disabled or a draw is already running, so a Redraw asked for from inside a draw callback is
    /// dropped rather than nested.
    /// </summary>
    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoView> _views = new List<RhinoView>();
        bool _drawing;

        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            _views.Add(new RhinoView(this, "Top"));
        }

        public RhinoView ActiveView
        {
            get { return _views.Count > 0 ? _views[0] : null; }
        }

        public bool RedrawEnabled { get; set; } = true;

        public void EnableRedraw(bool enable, bool redrawDocument, bool redrawLayers)
        {
            RedrawEnabled = enable;
            if (enable && redrawDocument)
                Redraw();
        }

        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews)
        {
            // This table holds no page views, so includePageViews changes nothing here.
            return includeStandardViews ? _views.ToArray() : new RhinoView[0];
        }

        public IEnumerator<RhinoView> GetEnumerator()
        {
            return ((IEnumerable<RhinoView>)_views.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Remove(RhinoView view)
        {
            // The main view stays open.
            if (_views.IndexOf(view) > 0)
                _views.Remove(view);
        }

        public void Redraw()
        {
            foreach (var view in _views.ToArray())
                Redraw(view);
        }

        internal void Redraw(RhinoView view)
        {
            if (!RedrawEnabled || _drawing) return;
            DrawViewport(view.ActiveViewport);
        }

        /// <summary>Runs the pipeline's channels once for a viewport.</summary>
        internal void DrawViewport(RhinoViewport viewport)
        {
            if (_drawing) return;
            _drawing = true;
            try
            {
                var display = new DisplayPipeline(viewport);
                var conduits = DisplayConduit.EnabledConduits;

                var bbox = new CalculateBoundingBoxEventArgs(display, _doc);
                Call(() => DisplayPipeline.RaiseCalculateBoundingBox(bbox));
                foreach (var c in conduits) Call(() => c.HostCalculateBoundingBox(bbox));

                var e = new DrawEventArgs(display, _doc);
                Call(() => DisplayPipeline.RaisePreDrawObjects(e));

                if (_doc != null)
                {
                    foreach (RhinoObject obj in _doc.Objects)
                    {
                        if (obj == null || !obj.Visible) continue;
                        var oe = new DrawObjectEventArgs(display, _doc, obj);
                        Call(() => DisplayPipeline.RaisePreDrawObject(oe));
                        if (oe.DrawObject)
                            Call(() => obj.HostDraw(e));
                    }
                }

                Call(() => DisplayPipeline.RaisePostDrawObjects(e));
                foreach (var c in conduits) Call(() => c.HostPostDrawObjects(e));
                Call(() => DisplayPipeline.RaiseDrawForeground(e));
                foreach (var c in conduits) Call(() => c.HostDrawForeground(e));
                Call(() => DisplayPipeline.RaiseDrawOverlay(e));
                foreach (var c in conduits) Call(() => c.HostDrawOverlay(e));
            }
            finally
            {
                _drawing = false;
            }
        }

        // An exception thrown while drawing is reported, and the redraw goes on, as in Rhino.
        static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RhinoApp.ReportException("Display", ex);
            }
        }
    }
}
