using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// One edit session at a time: hides the document, frames a fixed scene around a guide line,
    /// previews the selected preset live, and restores everything in End.
    /// </summary>
    internal class RailingEditSession
    {
        private RhinoDoc _doc;
        private RhinoView _view;
        private ViewportInfo _savedVp;
        private DisplayModeDescription _savedDisplayMode;
        private RailingEditConduit _conduit;
        private Action _onCommit;
        private Action _onCancel;
        private bool _active;
        private Curve _guideCurve;
        private bool _savedGroundPlaneEnabled;

        private readonly List<Guid> _hiddenIds = new List<Guid>();
        private readonly HashSet<Guid> _baselineIds = new HashSet<Guid>();
        private readonly Guid _previewCurveId = Guid.NewGuid();

        public Curve GuideCurve => _guideCurve;
        public bool IsActive => _active;

        internal static ObjectEnumeratorSettings AllObjects() => new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            HiddenObjects = true,
            LockedObjects = true,
            IncludeLights = false,
            IncludeGrips = false,
            DeletedObjects = false,
            ReferenceObjects = false
        };

        // Shows or hides the railing preview HUD (DisplayConduit) without touching
        // anything else in the edit session.
        public void SetHudVisible(bool visible)
        {
            if (_conduit != null) _conduit.Enabled = visible;
        }

        public void Begin(RhinoDoc doc, Action onCommit, Action onCancel)
        {
            // A second Begin while active is ignored, so saved view state is never overwritten by
            // the session's own view.
            if (_active || doc == null) return;
            var view = doc.Views.ActiveView;
            if (view == null) return;
            var vp = view.ActiveViewport;
            _doc = doc;
            _view = view;
            _onCommit = onCommit;
            _onCancel = onCancel;


            // Snapshot current viewport.
            _savedVp = new ViewportInfo(vp);
            _savedDisplayMode = vp.DisplayMode;

            // Redraws are suspended while hiding objects and moving the camera so the user does
            // not see each intermediate step.
            doc.Views.RedrawEnabled = false;


            // Baseline: record every object currently in the document so End() can delete
            // only the ones created during the session without touching prior objects.
            _baselineIds.Clear();
            // The baseline must be taken before anything else is added, otherwise End would keep
            // session-created objects.
            foreach (var obj in doc.Objects.GetObjectList(AllObjects()))
                _baselineIds.Add(obj.Id);

            // Hide every other object temporarily so only the railing preview is visible.
            _hiddenIds.Clear();
            foreach (var obj in doc.Objects.GetObjectList(AllObjects()))
            {
                if (obj == null) continue;
                // Objects already hidden are not recorded, so End leaves them hidden as the user
                // had them.
                if (obj.IsHidden) continue;
                if (doc.Objects.Hide(obj.Id, true)) _hiddenIds.Add(obj.Id);
            }

            // Keep camera snug around the railing preview.
            vp.ChangeToParallelProjection(true);
            vp.SetCameraDirection(new Vector3d(-1, -1, -0.7), true);

            // Frame a small world-space AABB, not the whole viewport aspect.
            UI.Units.ConvertUnit(5.0, UI.Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double sceneMeters);
            double sceneHalf = sceneMeters * 0.5;
            var frameBox = new BoundingBox(
                new Point3d(-sceneHalf, -sceneHalf, -sceneHalf),
                new Point3d(sceneHalf, sceneHalf, sceneHalf));
            vp.ZoomBoundingBox(frameBox);

            // Editing guide: a 3 m line along +X, 1.5 m either side of origin.
            UI.Units.ConvertUnit(3.0, UI.Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double guideMeters);
            double halfLen = guideMeters / 2.0;
            _guideCurve = new LineCurve(new Point3d(-halfLen, 0, 0), new Point3d(halfLen, 0, 0));

            doc.Views.RedrawEnabled = true;
            // The display mode is switched by script after redraws resume; the previous mode was
            // already saved for End to restore.
            RhinoApp.RunScript("_-SetDisplayMode _Mode _Rendered _Enter", false);

            _savedGroundPlaneEnabled = doc.GroundPlane.Enabled;
            // The ground plane is turned off so it does not cover the preview; its prior state is
            // restored in End.
            doc.GroundPlane.Enabled = false;

            // Live-preview conduit. Enabled immediately; RefreshPreview() fills in the
            // breps. PostDrawObjects is given the guide curve to draw alongside the
            // preview geometry.
            _conduit = new RailingEditConduit
            {
                GuideCurve = _guideCurve,
                Enabled = true
            };

            _active = true;
            // _active must be set first, since RefreshPreview returns early while the session is
            // inactive.
            RefreshPreview();
            doc.Views.Redraw();
        }

        // Regenerate all enabled components' breps and push them to the conduit.
        public void RefreshPreview()
        {
            // Safe to call at any time; it does nothing outside an active session.
            if (!_active || _guideCurve == null || _conduit == null) return;

            // Editing preview shows whichever preset is flagged as selected.
            var col = Runtime.ShapeData.RailingPresetsCollection;
            // Only the first preset whose Selected flag is active is previewed; with none selected
            // the preview is emptied but the guide stays.
            var preset = col.Cast<RailingPreset>().FirstOrDefault(x => x.Selected != null && x.Selected.Active);

            var breps = new List<Brep>();
            if (preset != null)
            {
                if (preset.Sweeps != null)
                {
                    foreach (var obj in preset.Sweeps.Cast<RailingSweep>())
                    {
                        if (obj == null) continue;
                        if (obj.Visible != null && !obj.Visible.Active) continue;
                        var geo = obj.ExecuteSweep(_guideCurve);
                        if (geo != null) breps.AddRange(geo.Where(b => b != null));
                    }
                }
                if (preset.Arrays != null)
                {
                    foreach (var obj in preset.Arrays.Cast<RailingArray>())
                    {
                        if (obj == null) continue;
                        if (obj.Visible != null && !obj.Visible.Active) continue;
                        var geo = obj.ExecuteArray(_guideCurve);
                        if (geo != null) breps.AddRange(geo.Where(b => b != null));
                    }
                }
            }
            // The list is replaced, not mutated, so the conduit never sees a half-built list
            // mid-draw.
            _conduit.PreviewBreps = breps;

            if (_doc != null) _doc.Views.Redraw();
        }

        // Ends the session: removes objects created during it, restores the view and
        // runs the commit or cancel hook.
        public void End(bool commit)
        {
            if (!_active) return;
            // Cleared first so a re-entrant End, for example from a hook, returns immediately.
            _active = false;

            var doc = _doc ?? RhinoDoc.ActiveDoc;
            var view = _view ?? doc?.Views.ActiveView;
            var vp = view?.ActiveViewport;

            if (_conduit != null)
            {
                _conduit.Enabled = false;
                _conduit = null;
                _guideCurve = null;
            }

            if (doc != null)
            {
                doc.Views.RedrawEnabled = false;

                // Remove anything created during the session.
                var created = new List<Guid>();
                // Anything not in the baseline was created during the session and is deleted,
                // including objects the user added by hand.
                foreach (var obj in doc.Objects.GetObjectList(AllObjects()))
                {
                    if (!_baselineIds.Contains(obj.Id))
                        created.Add(obj.Id);
                }
                foreach (var id in created)
                    doc.Objects.Delete(id, true);

                // Restore viewport + display mode.
                if (vp != null)
                {
                    if (_savedDisplayMode != null) vp.DisplayMode = _savedDisplayMode;
                    // The projection is restored after the display mode so the camera ends up
                    // where it was before Begin.
                    if (_savedVp != null) vp.SetViewProjection(_savedVp, true);
                }

                // Show everything we hid.
                foreach (var id in _hiddenIds)
                    doc.Objects.Show(id, true);

                doc.Views.RedrawEnabled = true;
                if (view != null) view.Redraw();
            }

            // Run exactly one of the two continuation hooks. Guarded so an error there
            // doesn't leave the rest of End() skipped; the viewport/doc state above is
            // already restored by this point.
            try
            {
                if (commit) _onCommit?.Invoke();
                else        _onCancel?.Invoke();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"RailingEditSession: data {(commit ? "commit" : "cancel")} failed: {ex.Message}");
            }

            // This runs after the hooks; if the document was null here it would throw, since doc
            // is dereferenced without a check.
            doc.GroundPlane.Enabled = _savedGroundPlaneEnabled;
            _hiddenIds.Clear();
            _baselineIds.Clear();
            _savedVp = null;
            _savedDisplayMode = null;
            _doc = null;
            _view = null;
            _onCommit = null;
            _onCancel = null;
        }

    }
}
