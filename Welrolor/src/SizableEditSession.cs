using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// One sizable edit session at a time: shows the active preset live along a guide curve (the
    /// shown guide ghost), and in End removes what the session left in the document and runs the
    /// restore hook. The preset snapshot itself is the caller's: the session only calls back.
    /// </summary>
    public class SizableEditSession
    {
        // Caps the array work of the live preview, as the preview window does.
        private const int PreviewBrepBudget = 1000;

        private RhinoDoc _doc;
        private SizableEditConduit _conduit;
        private Action _onRevert;
        private Action _onEnd;
        private bool _active;
        private Curve _guideCurve;

        private bool _manageTools;
        private bool _toolsWereEnabled;
        private bool _propagateEdits;
        private bool _frameView;
        private bool _observeDocument;
        private Rhino.Display.RhinoView _view;
        private ViewportInfo _savedVp;
        private SizablePreset _hookedPreset;

        private readonly HashSet<Guid> _baselineIds = new HashSet<Guid>();
        private readonly HashSet<Guid> _keptIds = new HashSet<Guid>();

        /// <summary>The session that is running, or null.</summary>
        public static SizableEditSession Current { get; private set; }

        /// <summary>
        /// True while a session x-rays its assets: the GL terrain pass is held back so the edited
        /// sizable is not buried in the terrain.
        /// </summary>
        public static bool SuppressTerrain { get; private set; }

        /// <summary>True while the session's HUD chrome (border, caption, active wires) is hidden,
        /// e.g. while a thumbnail is captured.</summary>
        public static bool HideHudChrome { get; private set; }

        public bool IsActive => _active;
        public Curve GuideCurve => _guideCurve;

        /// <summary>
        /// Starts the session on the guide curve; without one the session lays its own editing
        /// guide, a straight line along +X through the origin.
        /// </summary>
        /// <param name="onRevert">Runs when the document the session works in is closed or
        /// replaced under it.</param>
        /// <param name="onEnd">Runs when the session ends without commit.</param>
        /// <param name="seedFromGuide">Moves the preset's profiles to the guide and captures the
        /// array anchors on it.</param>
        /// <param name="manageTools">Turns Welrolor's edit-mode mouse tools off for the session.</param>
        /// <param name="xrayAssets">Draws the preview through other geometry and holds back the
        /// GL terrain (<see cref="SuppressTerrain"/>).</param>
        /// <param name="propagateEditsToActive">Every change of the active preset refreshes the
        /// preview.</param>
        /// <param name="frameView">Zooms the active view to the guide; End restores the view.</param>
        /// <param name="observeDocumentChanges">The document belongs to the caller, who watches
        /// its changes: objects added during the session are not removed at End, and a closed or
        /// replaced document reverts the session.</param>
        public void Begin(RhinoDoc doc, Action onRevert, Action onEnd, Curve guideCurve = null,
            bool seedFromGuide = false, bool manageTools = true, bool xrayAssets = true,
            bool propagateEditsToActive = true, bool frameView = true, bool observeDocumentChanges = false)
        {
            // A second Begin while active is ignored, so the running session keeps its hooks.
            if (_active || doc == null) return;
            _doc = doc;
            _onRevert = onRevert;
            _onEnd = onEnd;
            _manageTools = manageTools;
            _propagateEdits = propagateEditsToActive;
            _frameView = frameView;
            _observeDocument = observeDocumentChanges;
            _keptIds.Clear();

            _guideCurve = guideCurve?.DuplicateCurve() ?? DefaultGuide();
            var preset = Runtime.ActiveSizablePreset;
            if (seedFromGuide && guideCurve != null && preset != null)
            {
                SizableGuideNormalize.Apply(preset, _guideCurve);
                preset.CaptureCurveAnchors(_guideCurve, true);
            }

            // Baseline: every object in the document now, so End removes only what the session
            // left behind.
            _baselineIds.Clear();
            foreach (var obj in doc.Objects.GetObjectList(RailingEditSession.AllObjects()))
                _baselineIds.Add(obj.Id);

            if (_manageTools)
            {
                _toolsWereEnabled = Runtime.WelrolorEditMode.Enabled;
                if (_toolsWereEnabled) Runtime.WelrolorEditMode.Disable();
            }

            if (_observeDocument)
            {
                RhinoDoc.CloseDocument += Doc_Closing;
                RhinoDoc.BeginOpenDocument += Doc_Opening;
            }

            _conduit = new SizableEditConduit { GuideCurve = _guideCurve, XRay = xrayAssets, Enabled = true };
            SuppressTerrain = xrayAssets;
            HideHudChrome = false;

            _active = true;
            Current = this;

            _view = doc.Views.ActiveView;
            var vp = _view?.ActiveViewport;
            if (_frameView && vp != null)
            {
                _savedVp = new ViewportInfo(vp);
                var box = _guideCurve.GetBoundingBox(false);
                box.Inflate(Math.Max(box.Diagonal.Length * 0.25, 1.0));
                vp.ZoomBoundingBox(box);
            }

            // _active is set first, since RefreshPreview does nothing outside a session.
            RefreshPreview();
        }

        // Editing guide when none is given: at least 3 m, or the preset's own viewport guide
        // length when that is longer.
        internal static Curve DefaultGuide()
        {
            var unit = ShapeUIHelpers.GetDocumentUnit();
            UI.Units.ConvertUnit(3.0, UI.Unit.Meter, unit, out double minLength);
            double length = minLength;
            var preset = Runtime.ActiveSizablePreset;
            if (preset != null)
            {
                UI.Units.ConvertUnit(preset.SweepCurveLengthInViewportControl, UI.Unit.Millimeter, unit, out double presetLength);
                length = Math.Max(length, presetLength);
            }
            return new LineCurve(new Point3d(-length / 2.0, 0, 0), new Point3d(length / 2.0, 0, 0));
        }

        /// <summary>Puts a new guide under the running preview.</summary>
        public void SetGuideCurve(Curve curve)
        {
            if (curve == null) return;
            _guideCurve = curve.DuplicateCurve();
            if (_conduit != null) _conduit.GuideCurve = _guideCurve;
            RefreshPreview();
        }

        /// <summary>Rebuilds the visible sweeps and arrays of the active preset on the guide.</summary>
        public void RefreshPreview()
        {
            if (!_active || _guideCurve == null || _conduit == null) return;

            var preset = Runtime.ActiveSizablePreset;
            if (_propagateEdits) HookPreset(preset);

            var breps = new List<Brep>();
            if (preset != null)
            {
                foreach (var array in preset.Arrays.OfType<SizableArray>())
                {
                    if (array.Visible != null && !array.Visible.Active) continue;
                    // A failing element is reported and skipped so the rest still shows.
                    try { breps.AddRange((array.ExecuteArray(_guideCurve, PreviewBrepBudget) ?? new List<Brep>()).Where(b => b != null)); }
                    catch (Exception ex) { RhinoApp.WriteLine("Sizable preview (array) failed: " + ex.Message); }
                }
                foreach (var sweep in preset.Sweeps.OfType<SizableSweep>())
                {
                    if (sweep.Visible != null && !sweep.Visible.Active) continue;
                    try { breps.AddRange((sweep.ExecuteSweep(_guideCurve) ?? new List<Brep>()).Where(b => b != null)); }
                    catch (Exception ex) { RhinoApp.WriteLine("Sizable preview (sweep) failed: " + ex.Message); }
                }
            }
            // The list is replaced, not changed, so the conduit never draws a half-built list.
            _conduit.PreviewBreps = breps;
            _doc?.Views.Redraw();
        }

        // Follows the active preset: a swapped preset moves the handler along.
        private void HookPreset(SizablePreset preset)
        {
            if (ReferenceEquals(_hookedPreset, preset)) return;
            if (_hookedPreset != null) _hookedPreset.RenderChanged -= Preset_RenderChanged;
            _hookedPreset = preset;
            if (_hookedPreset != null) _hookedPreset.RenderChanged += Preset_RenderChanged;
        }

        private void Preset_RenderChanged(object sender, PropertyChangedEventArgs e) => RefreshPreview();

        /// <summary>Shows or hides the session's HUD chrome and preview without ending it.</summary>
        public void SetHudVisible(bool visible)
        {
            HideHudChrome = !visible;
            if (_conduit != null) _conduit.Enabled = visible;
            _doc?.Views.Redraw();
        }

        /// <summary>These objects stay in the document when the session ends.</summary>
        public void KeepObjects(IEnumerable<Guid> ids)
        {
            if (ids == null) return;
            foreach (var id in ids) _keptIds.Add(id);
        }

        /// <summary>
        /// Ends the session: removes the objects it left behind (unless <paramref name="keepObjects"/>),
        /// restores the view and tools, and, without commit, runs the end hook.
        /// </summary>
        public void End(bool commit = false, bool keepObjects = false)
        {
            if (!_active) return;
            // Cleared first so a re-entrant End, for example from a hook, returns at once.
            _active = false;
            Finish(keepObjects || _observeDocument);

            try
            {
                if (!commit) _onEnd?.Invoke();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("SizableEditSession: restore failed: " + ex.Message);
            }
            _onRevert = null;
            _onEnd = null;
        }

        // The document is going away under the session: revert and stop, leaving its objects.
        private void Revert()
        {
            if (!_active) return;
            _active = false;
            Finish(true);
            try { _onRevert?.Invoke(); }
            catch (Exception ex) { RhinoApp.WriteLine("SizableEditSession: revert failed: " + ex.Message); }
            _onRevert = null;
            _onEnd = null;
        }

        private void Doc_Closing(object sender, DocumentEventArgs e) => Revert();

        private void Doc_Opening(object sender, DocumentOpenEventArgs e)
        {
            // A merge keeps the model in place, so only a full open reverts.
            if (!e.Merge) Revert();
        }

        private void Finish(bool keepObjects)
        {
            if (_conduit != null)
            {
                _conduit.Enabled = false;
                _conduit = null;
            }
            if (_hookedPreset != null) _hookedPreset.RenderChanged -= Preset_RenderChanged;
            _hookedPreset = null;
            RhinoDoc.CloseDocument -= Doc_Closing;
            RhinoDoc.BeginOpenDocument -= Doc_Opening;
            SuppressTerrain = false;
            HideHudChrome = false;
            if (ReferenceEquals(Current, this)) Current = null;

            var doc = _doc ?? RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                if (!keepObjects)
                {
                    var created = doc.Objects.GetObjectList(RailingEditSession.AllObjects())
                        .Where(o => !_baselineIds.Contains(o.Id) && !_keptIds.Contains(o.Id))
                        .Select(o => o.Id).ToList();
                    foreach (var id in created)
                        doc.Objects.Delete(id, true);
                }

                var vp = (_view ?? doc.Views.ActiveView)?.ActiveViewport;
                if (_savedVp != null && vp != null) vp.SetViewProjection(_savedVp, true);
                doc.Views.Redraw();
            }

            if (_manageTools && _toolsWereEnabled) Runtime.WelrolorEditMode.Enable();
            _toolsWereEnabled = false;
            _guideCurve = null;
            _savedVp = null;
            _view = null;
            _baselineIds.Clear();
            _keptIds.Clear();
            _doc = null;
        }
    }
}
