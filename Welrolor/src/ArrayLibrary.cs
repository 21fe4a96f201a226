/*
 * Runs a modeless array library panel that opens on picked guide curves and sources, loads
 * templates into the runtime preset and previews them live on the first guide, with display-only
 * Breps on any other guides. Document events and an idle fingerprint poll keep picked sources and
 * proxy objects in step, remapping ids when edits replace objects. Commit bakes the preset onto
 * every guide and saves a template with a captured thumbnail, while the preview session restores a
 * JSON snapshot of the preset taken on entry. A builder round trip ends the session, passes state
 * through the builder bridge and resumes when the builder window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Welrolor.AssetLibrary;
using UI;
using Control = Eto.Forms.Control;
using Guid = System.Guid;
using Point = Eto.Drawing.Point;
using Rectangle = Eto.Drawing.Rectangle;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor;

namespace Welrolor
{
    /// <summary>
    /// Singleton that owns one library run at a time: all session state lives in its fields and is
    /// reset by Open, so a second OpenForCurves reuses the same instance unless the previous
    /// window's close released it.
    /// </summary>
    internal sealed class ArrayLibrary
    {
        /// <summary>
        /// Which catalogue the grid shows: Cloud reads the server asset store, Local reads the
        /// template store; RefreshLibrary branches on it.
        /// </summary>
        private enum LibraryTab { Cloud, Local }

        /// <summary>
        /// Live preview session on the first guide curve; its IsActive flag gates preview
        /// refreshes, the watcher poll, source re-reads and the HUD.
        /// </summary>
        private readonly SizableEditSession _session = new SizableEditSession();

        // Extra-guide preview bookkeeping. When more than one guide is
        // picked, each extra guide gets its own array + sweep evaluation
        // rendered as display-only Breps. They're NEVER added to the doc or
        // tracked as proxies. The primary guide still flows through the
        // standard live preview path.
        private readonly MultiGuidePreviewConduit _extraPreview = new MultiGuidePreviewConduit();

        /// <summary>
        /// Backing field for Instance; cleared by Popup_Closed and ResumeAfterBuilder, and set back
        /// to this by Open when an older panel is closed.
        /// </summary>
        private static ArrayLibrary    _instance;
        /// <summary>
        /// Array and sweep X axes passed to Open, defaulting to world X; they orient the picked
        /// array Breps and sweep profile when ApplyInitProfiles loads them.
        /// </summary>
        private Vector3d _initArrayXAxis = Vector3d.XAxis;
        private Vector3d _initSweepXAxis = Vector3d.XAxis;

        // Ids of every object the session watches: picked sources, guide curves and the proxies built
        // for them. Proxies leave the set when they are cleared.
        private readonly HashSet<Guid> _referencedIds = new HashSet<Guid>();
        /// <summary>
        /// Ids of proxy objects this session added to the document (array Brep proxies and the
        /// sweep profile curve); ClearReferenceProxies deletes them, and commit hands them to the
        /// session to keep instead.
        /// </summary>
        private readonly List<Guid> _proxyIds = new List<Guid>();
        /// <summary>
        /// The subset of _proxyIds that are sweep profile curves, so SyncSweepProfileProxyCore can
        /// replace just the profile proxy without touching array proxies.
        /// </summary>
        private readonly List<Guid> _sweepProxyIds = new List<Guid>();

        // Source object IDs of the array (picked from the viewport or built as proxies). Subset of
        // _referencedIds. Kept in step by RemapReferencedId so an edit that replaces a source
        // object swaps the array source reference, not just the proxy.
        private List<Guid> _arrayRefIds = new List<Guid>();

        // Orphaned-id queue for stale-id reparenting. After a transform-style edit the source may be
        // deleted and replaced by a fresh object. A bare delete would otherwise strand the watcher on
        // an id that no longer exists, so the next added object inherits the orphaned id.
        private readonly List<Guid> _orphanedIds = new List<Guid>();
        /// <summary>
        /// Tick count of the latest tracked delete; Doc_AddObject drops the orphan queue once more
        /// than 2000 ms have passed since it.
        /// </summary>
        private int                  _orphanTicks;

        private bool                 _suppressDocHooks;   // our own doc edits must not feed back

        /// <summary>
        /// True while the four document event handlers and the idle watcher are subscribed; keeps
        /// EnsureDocHooks from subscribing twice and RemoveDocHooks from running its teardown
        /// twice.
        /// </summary>
        private bool             _docHooksInstalled;
        private bool     _refreshQueued;                   // one geometry refresh per idle pass

        /// <summary>
        /// Unsaved draft card added to the store by ApplyInitProfiles; deleted on close without
        /// commit, on browsing to another template or on a commit with nothing to save, and renamed
        /// and kept by FinalizeTempTemplate.
        /// </summary>
        private SizableTemplate _tempTemplate;
        /// <summary>
        /// Change flags behind Dirty: profiles count as changed when picked geometry is loaded or
        /// MarkProfileChanged runs, parameters when MarkParametersChanged runs during a run;
        /// PreviewTemplate clears both.
        /// </summary>
        private bool            _profilesChanged;
        private bool _paramsChanged;
        /// <summary>
        /// The library window; several static entry points test it to decide whether the library is
        /// open, and ResumeAfterBuilder gives up the run when it is null.
        /// </summary>
        private UI.Popup _popup;
        private TemplateGrid             _grid;
        private SizableTemplate          _activeTemplate;
        /// <summary>
        /// Templates built from the server catalogue; _cloudLoaded makes EnsureCloudTemplates fill
        /// this list once until an upload re-arms it.
        /// </summary>
        private List<SizableTemplate>    _cloudTemplates;
        private bool     _cloudLoaded;
        /// <summary>
        /// Last geometry fingerprint from BuildWatchSignature; Watch_Idle re-reads sources only
        /// when a new one differs, and it is retaken after each own edit so those edits are not
        /// seen as changes.
        /// </summary>
        private string _watchSignature;
        /// <summary>
        /// Tick count of the last poll, throttling Watch_Idle to one fingerprint build per 200 ms.
        /// </summary>
        private int    _lastWatchTicks;

        // Name given to the drafted template until commit. FinalizeTempTemplate renames it to
        // "Sizable N" before Save.
        private const string TempTemplateName = "Current";

        // Cap on array instances used for the fallback thumbnail and the spacing multiplier for the
        // thumbnail's trimmed guide length.
        private const int ThumbnailArrayObjects = 5;

        /// <summary>
        /// Lazily creates the singleton on first access; after Popup_Closed clears it, the next
        /// access builds a fresh instance with default field values.
        /// </summary>
        public static ArrayLibrary Instance => _instance ?? (_instance = new ArrayLibrary());

        /// <summary>
        /// Commit saves a template only when this is true and at least one object was baked.
        /// </summary>
        private bool Dirty => _profilesChanged || _paramsChanged;

        // =================================================================== open

        // Entry point: opens the library on the picked guide curves, optionally with a sweep profile
        // and array source geometry picked in the viewport.
        public static void OpenForCurves(
            RhinoDoc           doc,
            List<Curve>        curves,
            List<Guid>         ids,
            Curve              sweepProfile            = null,
            Point3d? sweepBase               = null,
            List<Brep>         arrayBreps              = null,
            Point3d? arrayBase               = null,
            Vector3d? arrayXAxis = null,
            Vector3d? sweepXAxis = null,
            List<Guid>         arrayObjectIds          = null,
            Guid               sweepObjectId           = default)
        {
            // Thin static wrapper: every optional argument is forwarded unchanged to the instance
            // method.
            Instance.Open(doc, curves, ids, sweepProfile, sweepBase, arrayBreps, arrayBase,
                          arrayXAxis, sweepXAxis, arrayObjectIds, sweepObjectId);
        }

        /// <summary>
        /// Order matters here: stale UI and catalogue state go first, the snapshot captures the
        /// preset active before any template loads, then come the window and default template, the
        /// picked profiles, the preview session, document hooks, key hook, grid and HUD. Null base
        /// points and axes fall back to the origin and world X.
        /// </summary>
        private void Open(RhinoDoc doc, List<Curve> curves, List<Guid> ids,
            Curve sweepProfile, Point3d? sweepBase, List<Brep> arrayBreps,
            Point3d? arrayBase, Vector3d? arrayXAxis, Vector3d? sweepXAxis,
            List<Guid> arrayObjectIds, Guid sweepObjectId)
        {
            // Without a document or at least one guide curve nothing is set up, and any earlier
            // panel stays as it was.
            if (doc == null || curves == null || curves.Count == 0)
                return;

            // Event sink, theme reader and host window - the minimum the panel's own buttons need.
            EnsureUi();

            // A panel still open from an earlier run is closed first, so its teardown finishes
            // before this run's state is set. Its close releases the singleton, which this run
            // takes back.
            if (_popup != null) { _popup.Close(); _popup = null; _instance = this; }

            // Fresh per-run state; _curves holds the caller's list itself, so
            // RefreshReferencedGeometry writes updated guide copies back into that list.
            _curves             = curves;
            _ids     = ids;
            _committed           = false;
            _builderRoundTrip    = false;
            _profilesChanged     = false;
            _tempTemplate        = null;
            _initSweepProfile    = sweepProfile;
            _initSweepBase       = sweepBase ?? Point3d.Origin;
            _initArrayBreps      = arrayBreps;
            _initArrayBase       = arrayBase ?? Point3d.Origin;
            _initArrayXAxis      = arrayXAxis ?? Vector3d.XAxis;
            _initSweepXAxis      = sweepXAxis ?? Vector3d.XAxis;
            _initArrayObjectIds  = arrayObjectIds;
            _initSweepObjectId   = sweepObjectId;

            // Tracked ids and proxies from an earlier run are dropped here; InstallDocHooks
            // reseeds the set once the session has begun.
            _referencedIds.Clear();
            _proxyIds.Clear();

            // Populate catalog first so the fresh template can be registered into the store.
            try { SizableTemplateStore.Instance.LoadShippedTemplates(); }
            catch { }

            // Drop any stored template named "Current" so the drafted card is always a fresh draft.
            try
            {
                foreach (var stale in SizableTemplateStore.Instance.Templates
                    .Where(t => t != null && string.Equals(t.Name, TempTemplateName, StringComparison.OrdinalIgnoreCase)).ToList())
                    SizableTemplateStore.Instance.Delete(stale);
            }
            catch { }

            // Remember the state
            _libTab = LibraryTab.Local;

            // Snapshot of the preset active before this run, restored by the session's revert and
            // end callbacks.
            _snapshotPath = CreateSnapshot();

            CreatePopup();
            SelectDefaultTemplate();

            // Load the picked profiles into the preset before the preview session starts.
            ApplyInitProfiles();

            // The session begins after ApplyInitProfiles, so its first preview already shows the
            // picked geometry loaded into the preset.
            BeginPreviewSession(doc);

            InstallDocHooks();

            // Commit and escape keys route to the same actions as the footer buttons; Close clears
            // these callbacks and uninstalls the hook.
            SizableArrayKeyHook.OnCommitKey = () => TryCommit();
            SizableArrayKeyHook.OnEscapeKey = () => Close();
            SizableArrayKeyHook.Install();

            RefreshLibrary();

            StartHud();
        }

        /// <summary>
        /// Shared by the snapshot and the JSON fallback in LoadPresetSafe: Auto type names keep the
        /// concrete sweep and array types inside the preset's lists, and Replace makes collections
        /// read from JSON replace default-constructed ones instead of appending to them.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings _snapSettings =
            new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace
            };

        // Assemblies whose types may be named by "$type" entries in template preset JSON.
        private static readonly HashSet<System.Reflection.Assembly> _presetAssemblies =
            new HashSet<System.Reflection.Assembly>
            {
                typeof(SizablePreset).Assembly,
                typeof(NumericalBinding).Assembly,
                typeof(Curve).Assembly
            };

        // True when every "$type" entry in the JSON names a type of the preset model.
        private static bool UsesPresetTypesOnly(string json)
        {
            // Walks every property at any depth; a scalar root has no properties and passes. A
            // "$type" that is not a non-empty string, or that Type.GetType cannot resolve, fails
            // the whole document, as does a name resolving to a type outside the rules of
            // IsPresetType.
            var root = Newtonsoft.Json.Linq.JToken.Parse(json);
            if (!(root is Newtonsoft.Json.Linq.JContainer container)) return true;
            foreach (var prop in container.DescendantsAndSelf().OfType<Newtonsoft.Json.Linq.JProperty>())
            {
                if (prop.Name != "$type") continue;
                var typeName = prop.Value.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)prop.Value : null;
                if (string.IsNullOrEmpty(typeName) || !IsPresetType(Type.GetType(typeName, false)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Recursive rule: arrays check their element type; generic types must come from a listed
        /// assembly or one of the two standard collection namespaces, and every type argument must
        /// pass too; other types pass when primitive, string or defined in a listed assembly.
        /// Example: List&lt;Curve&gt; passes through its namespace and Curve's assembly, while
        /// List&lt;object&gt; fails because object is none of these.
        /// </summary>
        private static bool IsPresetType(Type t)
        {
            if (t == null) return false;
            if (t.IsArray) return IsPresetType(t.GetElementType());
            if (t.IsGenericType)
                return (_presetAssemblies.Contains(t.Assembly)
                        || t.Namespace == "System.Collections.Generic"
                        || t.Namespace == "System.Collections.ObjectModel")
                       && t.GetGenericArguments().All(IsPresetType);
            return t.IsPrimitive || t == typeof(string) || _presetAssemblies.Contains(t.Assembly);
        }

        /// <summary>
        /// Folds the picked sweep profile and array Breps into the active preset, keeping at most
        /// one sweep and one array: the first existing one is updated in place, extra ones are
        /// removed, and a kind that was not picked is cleared. A non-planar profile is discarded
        /// together with its object id, so it is neither loaded nor watched.
        /// </summary>
        private void ApplyInitProfiles()
        {
            var pre = Runtime.ActiveSizablePreset;
            if (pre == null) return;
            bool hasSweep = _initSweepProfile != null;
            if (hasSweep && !SizableSweep.IsPlanarProfile(_initSweepProfile)) { _initSweepProfile = null; _initSweepObjectId = Guid.Empty; hasSweep = false; }
            bool hasArray = _initArrayBreps != null && _initArrayBreps.Count > 0;
            if (!hasSweep && !hasArray) return; // library-only run: leave the loaded template intact

            if (hasSweep)
            {
                // Updating the first sweep in place keeps its other settings; only a preset
                // without a sweep gets a new SizableSweep.
                var s = pre.Sweeps?.OfType<SizableSweep>().FirstOrDefault();
                if (s != null) s.UpdateProfileCurve(_initSweepProfile, _initSweepBase, _initSweepXAxis);
                else pre.AddSweep(new SizableSweep(_initSweepProfile, _initSweepBase, _initSweepXAxis));
                while (pre.Sweeps.Count > 1) pre.Sweeps.RemoveAt(pre.Sweeps.Count - 1);
                // Base frames are captured against the first guide only; extra guides evaluate the
                // same preset.
                if (_curves != null && _curves.Count > 0)
                    foreach (var sw in pre.Sweeps?.OfType<SizableSweep>() ?? Enumerable.Empty<SizableSweep>())
                        sw.CaptureBaseFrame(_curves[0]);
            }
            else pre.Sweeps?.Clear();

            if (hasArray)
            {
                var a = pre.Arrays?.OfType<SizableArray>().FirstOrDefault();
                if (a != null) a.UpdateArrayBreps(_initArrayBreps, _initArrayBase, _initArrayXAxis);
                else pre.AddArray(new SizableArray(_initArrayBreps, _initArrayBase, _initArrayXAxis));
                while (pre.Arrays.Count > 1) pre.Arrays.RemoveAt(pre.Arrays.Count - 1);
                var arr = pre.Arrays?.OfType<SizableArray>().FirstOrDefault();
                // Trim starts off for picked prototypes; the user turns it on in the panel.
                if (arr?.TrimEnd != null) arr.TrimEnd.Active = false;
                // Curve defaults and the preset's curve anchors are derived from the first guide
                // curve.
                if (arr != null && _curves != null && _curves.Count > 0) arr.ApplyCurveDefaults(_curves[0]);
                if (_curves != null && _curves.Count > 0) pre.CaptureCurveAnchors(_curves[0], false);
            }
            else pre.Arrays?.Clear();

            // Ensures an active object, hooks live refresh on its bindings and marks profiles
            // changed, so a later commit saves a template even with no parameter edits.
            pre.EnsureActiveObject();
            WireLivePreview(pre);
            _profilesChanged = true;

            // Put the drafted arrangement on an unsaved "Current" card so the library shows it.
            try
            {
                _tempTemplate = SizableTemplateStore.Instance.Add(
                    TempTemplateName, "Uncategorised", new List<string>(), pre);
                _activeTemplate = _tempTemplate;
            }
            catch (Exception ex)
            {
                    // On failure the draft stays null, so a later commit saves through
                    // SaveCommittedTemplate rather than FinalizeTempTemplate.
                    RhinoApp.WriteLine("Temporary template failed: " + ex.Message);
            }

            // The property name raised depends on which kind was picked; with both picked only the
            // sweep name is raised.
            pre.InvokePropertyChange(hasSweep ? "SizableSweep" : "SizableArray");
            if (_session.IsActive)
            {
                RefreshPreviewAll();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        /// <summary>
        /// Seeds the tracked set from the ids passed to Open, skipping empty ones, and writes the
        /// array ids onto the preset's first array before subscribing. Example: array ids [a,
        /// Empty, b] and guide ids [g] give _arrayRefIds [a, b] and a tracked set {a, b, g}, plus
        /// the sweep id when one was picked. With an empty set EnsureDocHooks subscribes nothing
        /// yet.
        /// </summary>
        private void InstallDocHooks()
        {
            // Seed reference set: initial array sources + sweep profile + guide
            // curves. Proxies join as the sweep/array generate them.
            _referencedIds.Clear();
            _arrayRefIds = new List<Guid>();
            if (_initArrayObjectIds != null)
                foreach (var id in _initArrayObjectIds)
                    if (id != Guid.Empty) { _referencedIds.Add(id); _arrayRefIds.Add(id); }
            // Mirror the seeded set onto the preset so the refresh re-reads all picked sources live.
            var pre = Runtime.ActiveSizablePreset;
            var seedArr = pre?.Arrays?.OfType<SizableArray>().FirstOrDefault();
            if (seedArr != null) seedArr.SourceObjectIds = new List<Guid>(_arrayRefIds);
            if (_initSweepObjectId != Guid.Empty) _referencedIds.Add(_initSweepObjectId);
            if (_ids != null)
                foreach (var id in _ids)
                    if (id != Guid.Empty) _referencedIds.Add(id);
            EnsureDocHooks();
        }

        /// <summary>
        /// Unsubscribes everything EnsureDocHooks added and forgets the tracked ids, the orphan
        /// queue and the fingerprint; a second call returns at once because of the installed flag.
        /// </summary>
        private void RemoveDocHooks()
        {
            if (!_docHooksInstalled) return;
            RhinoDoc.ReplaceRhinoObject -= Doc_ReplaceObject;
            RhinoDoc.DeleteRhinoObject  -= Doc_DeleteObject;
            RhinoDoc.AddRhinoObject     -= Doc_AddObject;
            RhinoDoc.UndeleteRhinoObject-= Doc_UndeleteObject;
            RhinoApp.Idle -= Watch_Idle;
            _watchSignature = null;
            _orphanedIds.Clear();
            _docHooksInstalled = false;
            _referencedIds.Clear();
            _arrayRefIds = new List<Guid>();
        }

        /// <summary>
        /// Only replacements of a tracked object matter. The replacement's id is read from
        /// NewRhinoObject, and when it differs from the event's id every list holding the old id is
        /// remapped before a refresh is queued; a read failure keeps the event id.
        /// </summary>
        private void Doc_ReplaceObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (_suppressDocHooks) return;
            if (_referencedIds.Count == 0) return;
            Guid newId = e.ObjectId;
            if (!_referencedIds.Contains(newId))
                return;

            Guid actualNewId = newId;
            try
            {
                if (e.NewRhinoObject is RhinoObject ro && ro.Id != Guid.Empty)
                    actualNewId = ro.Id;
            }
            catch { }

            if (actualNewId != newId)
            {
                RemapReferencedId(newId, actualNewId);
            }

            QueueSourceRefresh();
        }

        /// <summary>
        /// Swaps one id for another in every structure that can hold it: the tracked set, the array
        /// source list, the initial array ids, proxies, the sweep id and the guide ids, then
        /// republishes the array list onto the preset's first array. Example: replacing source a by
        /// a2 with _arrayRefIds [a, b] leaves [a2, b], and the next refresh reads a2. Lists without
        /// the old id are left as they are.
        /// </summary>
        private void RemapReferencedId(Guid oldId, Guid newId)
        {
            _referencedIds.Remove(oldId);
            _referencedIds.Add(newId);

            for (int i = 0; i < _arrayRefIds.Count; i++)
            {
                if (_arrayRefIds[i] == oldId) _arrayRefIds[i] = newId;
            }
            if (_initArrayObjectIds != null)
            {
                for (int i = 0; i < _initArrayObjectIds.Count; i++)
                {
                    if (_initArrayObjectIds[i] == oldId) _initArrayObjectIds[i] = newId;
                }
            }
            for (int i = 0; i < _proxyIds.Count; i++)
            {
                if (_proxyIds[i] == oldId) _proxyIds[i] = newId;
            }
            if (_initSweepObjectId == oldId) _initSweepObjectId = newId;
            if (_ids != null)
            {
                for (int i = 0; i < _ids.Count; i++)
                {
                    if (_ids[i] == oldId) _ids[i] = newId;
                }
            }
            // The preset's source ids are what RefreshReferencedGeometry re-reads.
            var pre = Runtime.ActiveSizablePreset;
            var arr = pre?.Arrays?.OfType<SizableArray>().FirstOrDefault();
            if (arr != null)
                arr.SourceObjectIds = new List<Guid>(_arrayRefIds);
        }

        /// <summary>
        /// A deleted tracked id joins the orphan queue instead of being forgotten and the delete
        /// time is stamped; the queued refresh skips the missing object because FindId returns
        /// nothing for it.
        /// </summary>
        private void Doc_DeleteObject(object sender, RhinoObjectEventArgs e)
        {
            if (_suppressDocHooks) return;

            if (_referencedIds.Count == 0) return;
            if (!_referencedIds.Contains(e.ObjectId)) return;

            _orphanedIds.Add(e.ObjectId);
            _orphanTicks = Environment.TickCount;
            QueueSourceRefresh();
        }

        /// <summary>
        /// Hands the oldest orphaned id to the next untracked object added within 2000 ms of the
        /// latest delete. Example: a tracked source deleted at tick 10000 and an object added at
        /// tick 10400 makes the new object take the source's place; an add at tick 12500 empties
        /// the queue instead. Empty ids and objects already tracked leave the queue untouched.
        /// </summary>
        private void Doc_AddObject(object sender, RhinoObjectEventArgs e)
        {
            if (_suppressDocHooks) return;

            if (_orphanedIds.Count == 0) return;
            if (Environment.TickCount - _orphanTicks > 2000)
            {
                _orphanedIds.Clear();
                return;
            }

            Guid newId = e.ObjectId;
            if (newId == Guid.Empty || _referencedIds.Contains(newId)) return;

            Guid oldId = _orphanedIds[0];
            _orphanedIds.RemoveAt(0);
            RemapReferencedId(oldId, newId);
            QueueSourceRefresh();
        }

        /// <summary>
        /// An undone delete takes the id back out of the orphan queue so a later add does not
        /// inherit it; unlike the other handlers this one also runs while own edits are suppressed.
        /// </summary>
        private void Doc_UndeleteObject(object sender, RhinoObjectEventArgs e)
        {
            if (!_referencedIds.Contains(e.ObjectId)) return;
            _orphanedIds.Remove(e.ObjectId);
            QueueSourceRefresh();
        }

        // Fingerprint of the geometry actually behind the tracked ids, computed straight from the
        // live document: bounding box per id, plus curve length and brep face/vertex counts.
        private string BuildWatchSignature()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || _referencedIds.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            // Ordering by Guid makes the string independent of HashSet enumeration order, so the
            // same geometry gives the same fingerprint.
            foreach (var id in _referencedIds.OrderBy(g => g))
            {
                var g = doc.Objects.FindId(id)?.Geometry;
                // A missing object still contributes its id with a dash, so a delete changes the
                // fingerprint.
                if (g == null) { sb.Append(id).Append("|-;"); continue; }
                // Coordinates and curve length are rounded to six decimals, so smaller differences
                // do not change the fingerprint; curve length and Brep face/vertex counts register
                // edits that keep the bounding box.
                var bb = g.GetBoundingBox(false);
                sb.Append(id).Append('|')
                  .Append(Math.Round(bb.Min.X, 6)).Append(',')
                  .Append(Math.Round(bb.Min.Y, 6)).Append(',')
                  .Append(Math.Round(bb.Min.Z, 6)).Append(',')
                  .Append(Math.Round(bb.Max.X, 6)).Append(',')
                  .Append(Math.Round(bb.Max.Y, 6)).Append(',')
                  .Append(Math.Round(bb.Max.Z, 6));
                if (g is Curve c) sb.Append('|').Append(Math.Round(c.GetLength(), 6));
                if (g is Brep brep) sb.Append('|').Append(brep.Faces.Count).Append('/').Append(brep.Vertices.Count);
                sb.Append(';');
            }
            return sb.ToString();
        }

        // ~5 Hz idle poll that compares the tracked geometry's signature instead of trusting
        // what the doc events reported.
        private void Watch_Idle(object sender, EventArgs e)
        {
            if (!_session.IsActive || _suppressDocHooks) return;
            // The unsigned cast keeps the elapsed time right when TickCount wraps from
            // int.MaxValue to negative. Example: last poll at int.MaxValue - 50 and now at
            // int.MinValue + 100 gives an unchecked difference of 151, still under 200, so the
            // poll waits.
            if (unchecked((uint)(Environment.TickCount - _lastWatchTicks)) < 200) return;
            _lastWatchTicks = Environment.TickCount;
            var sig = BuildWatchSignature();
            if (sig == _watchSignature) return;
            _watchSignature = sig;
            // Any fingerprint change triggers a full re-read of guides, array sources and sweep
            // profile, whether or not a document event reported it.
            RefreshReferencedGeometry();
        }

        /// <summary>
        /// Coalesces bursts of document events into one refresh: the first call subscribes a
        /// one-shot idle handler and later calls return until that handler has run.
        /// </summary>
        private void QueueSourceRefresh()
        {
            if (_refreshQueued)
                return;

            _refreshQueued = true;
            RhinoApp.Idle += SourceRefresh_Idle;
        }

        private void SourceRefresh_Idle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler one-shot, and clearing the flag before the
            // refresh lets events raised during it queue another pass.
            RhinoApp.Idle -= SourceRefresh_Idle;
            _refreshQueued = false;
            RefreshReferencedGeometry();
        }

        /// <summary>
        /// Re-reads the geometry behind the tracked ids and pushes it into the session and preset:
        /// guide curves by index, array sources as Breps, and a planar sweep profile. It does
        /// nothing without a document, preset or active session, and repaints only when something
        /// was updated.
        /// </summary>
        private void RefreshReferencedGeometry()
        {
            var doc = RhinoDoc.ActiveDoc;
            var preset = Runtime.ActiveSizablePreset;
            if (doc == null || preset == null || !_session.IsActive)
                return;

            bool changed = false;

            if (_ids != null && _curves != null)
            {
                // Guides and their ids are paired by index over the shorter list; untracked or
                // missing ids keep the previous curve.
                for (int i = 0; i < _ids.Count && i < _curves.Count; i++)
                {
                    if (!_referencedIds.Contains(_ids[i]))
                        continue;

                    var fresh = doc.Objects.FindId(_ids[i])?.Geometry as Curve;
                    if (fresh == null)
                        continue;

                    _curves[i] = fresh.DuplicateCurve();
                    // Only the first guide drives the live session and the anchors; the other
                    // guides reach the screen through the extra-guide overlay on the refresh
                    // below.
                    if (i == 0)
                    {
                        _session.SetGuideCurve(_curves[0]);
                        preset.CaptureCurveAnchors(_curves[0], true);
                    }
                    changed = true;
                }
            }

            var arr = preset.Arrays?.OfType<SizableArray>().FirstOrDefault();
            if (arr != null)
            {
                // Prefer _arrayRefIds (kept current by RemapReferencedId); fall back to the
                // preset's own source list.
                var arrSourceIds = _arrayRefIds is { Count: > 0 }
                    ? _arrayRefIds
                    : arr.SourceObjectIds;
                if (arrSourceIds is { Count: > 0 })
                {
                    // Sources that are gone or not Brep, extrusion or mesh are skipped; the array
                    // keeps its old geometry only when none of them could be read.
                    var freshSources = new List<Brep>();
                    foreach (var sourceId in arrSourceIds)
                    {
                        var freshSource = ToBrep(doc.Objects.FindId(sourceId)?.Geometry);
                        if (freshSource != null)
                            freshSources.Add(freshSource);
                    }

                    if (freshSources.Count > 0)
                    {
                        arr.RefreshSourceGeometry(freshSources);

                        changed = true;
                    }
                }
            }

            if (_initSweepObjectId != Guid.Empty)
            {
                var freshProfile = doc.Objects.FindId(_initSweepObjectId)?.Geometry as Curve;
                var sweep = preset.Sweeps?.OfType<SizableSweep>().FirstOrDefault();
                // A non-planar replacement profile is ignored, leaving the current sweep profile
                // in place.
                if (freshProfile != null && !SizableSweep.IsPlanarProfile(freshProfile))
                    freshProfile = null;
                if (freshProfile != null && sweep != null)
                {
                    // Keep the sweep's base point and axis; only the profile curve changes.
                    sweep.UpdateProfileCurve(freshProfile.DuplicateCurve(),
                        sweep.BasePoint, sweep.BaseXAxis);
                    preset.InvokePropertyChange("SizableSweep");
                    changed = true;
                }
            }

            // The fingerprint is retaken even when nothing changed, so the idle poll does not fire
            // again on the state just read.
            _watchSignature = BuildWatchSignature();
            if (!changed)
                return;

            RefreshPreviewAll();
            try { SizableElementUI.Rebuild(); } catch { }
            doc.Views.Redraw();
        }

        /// <summary>
        /// Turns source geometry into a new Brep: Breps are duplicated, extrusions and meshes
        /// converted; anything else, including null, yields null and is skipped by the caller.
        /// </summary>
        private static Brep ToBrep(GeometryBase g)
        {
            return g switch
            {
                Brep  b => b.DuplicateBrep(),
                Extrusion e => e.ToBrep(),
                Mesh m => Brep.CreateFromMesh(m, true),
                _ => null
            };
        }

        // Proxy management

        // Pulls every proxy out of the doc and out of the tracked set; _initSweepBase
        // and the captured placement data survive.
        private void ClearReferenceProxies()
        {
            var doc = RhinoDoc.ActiveDoc;
            // Own deletions run with hooks suppressed so Doc_DeleteObject does not queue them as
            // orphans.
            _suppressDocHooks = true;
            try
            {
                if (doc != null)
                    foreach (var id in _proxyIds)
                        try { doc.Objects.Delete(id, true); } catch { }
            }
            finally { _suppressDocHooks = false; }
            // The tracked set is cleaned after the deletes, even when there is no document to
            // delete from.
            foreach (var id in _proxyIds)
                _referencedIds.Remove(id);
            _proxyIds.Clear();
            _sweepProxyIds.Clear();
            _sweepProxyOwner = null;
            // A sweep reference that was a proxy goes with the proxies.
            if (_sweepRefIsProxy)
            {
                _referencedIds.Remove(_initSweepObjectId);
                _initSweepObjectId = Guid.Empty;
                _sweepRefIsProxy = false;
            }
        }

        // Regenerates reference proxies for the active preset on the current guide.
        private void RebuildReferenceProxies()
        {
            var doc = RhinoDoc.ActiveDoc;
            var preset = Runtime.ActiveSizablePreset;
            // Old proxies always go first, so a missing document, preset or session leaves none
            // behind. Building under suppression and retaking the fingerprint afterwards keep the
            // new proxies from reading as edits, and EnsureDocHooks then subscribes if the set had
            // been empty.
            ClearReferenceProxies();
            if (doc == null || preset == null || !_session.IsActive)
                return;
            _suppressDocHooks = true;
            try { RebuildReferenceProxiesCore(doc, preset); }
            finally { _suppressDocHooks = false; _watchSignature = BuildWatchSignature(); }
            EnsureDocHooks();

            doc.Views.Redraw();
        }

        /// <summary>
        /// Picked array ids take priority over stored Breps, and the sweep gets a proxy curve only
        /// when no real profile object was picked.
        /// </summary>
        private void RebuildReferenceProxiesCore(RhinoDoc doc, SizablePreset preset)
        {
            bool hasArray = _initArrayObjectIds is { Count: > 0 };
            // hasSweep is false when the current sweep reference is itself a proxy, so that proxy
            // gets replaced.
            bool hasSweep = _initSweepObjectId != Guid.Empty && !_sweepRefIsProxy;
            // The session's guide is preferred, then the first picked curve; with neither the
            // transform falls back to identity and the start plane to world XY.
            var guide = _session.GuideCurve ?? (_curves is { Count: > 0 } ? _curves[0] : null);
            var guidePlane = CurveStartPlane(guide);
            var attr = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = System.Drawing.Color.FromArgb(120, 120, 120)
            };

            // With picked source ids the array reads them directly; otherwise re-anchor the
            // stored Breps on the guide and add them as proxies.
            var hostArr = preset.Arrays?.OfType<SizableArray>().FirstOrDefault();
            if (hostArr != null && hasArray)
            {
                hostArr.SourceObjectIds = _initArrayObjectIds
                    .Where(id => id != Guid.Empty).ToList();
                _arrayRefIds = new List<Guid>(hostArr.SourceObjectIds);
            }
            else if (hostArr != null && hostArr.ArrayBreps != null && hostArr.ArrayBreps.Count > 0)
            {
                // Maps the array's stored base orientation plane onto the guide's start plane.
                // Example: a base plane at the origin facing world X and a guide starting at (10,
                // 0, 0) heading +Y moves each Brep to that start and turns it 90 degrees about Z.
                var t = guide == null
                    ? Transform.Identity
                    : Transform.PlaneToPlane(hostArr.BaseOrientationPlane(hostArr.BasePoint), guidePlane);
                var ids = new List<Guid>();
                var newBreps = new List<Brep>();
                foreach (var src in hostArr.ArrayBreps)
                {
                    if (src == null) continue;
                    var b = src.DuplicateBrep();
                    b.Transform(t);
                    newBreps.Add(b);
                }
                if (newBreps.Count > 0)
                {
                    // Base point and X axis move with the Breps, so the stored baseline and the
                    // proxies share one frame.
                    hostArr.BasePoint = t * hostArr.BasePoint;
                    if (guide != null) hostArr.BaseXAxis = guidePlane.XAxis;
                    // Keep the stored baseline in step with the proxies.
                    hostArr.RefreshSourceGeometry(newBreps);
                    // Proxies are added from the refreshed ArrayBreps and become the array's
                    // source ids, so edits made to them flow back through the watcher.
                    foreach (var b in hostArr.ArrayBreps)
                    {
                        var id = doc.Objects.AddBrep(b, attr);
                        if (id != Guid.Empty) ids.Add(id);
                    }
                    if (ids.Count > 0)
                    {
                        _proxyIds.AddRange(ids);
                        foreach (var id in ids) _referencedIds.Add(id);
                        hostArr.SourceObjectIds = new List<Guid>(ids);
                        _arrayRefIds = new List<Guid>(ids);
                    }
                }
            }

            // Without a picked sweep object, the sweep profile gets its own proxy curve.
            var sweep = preset.Sweeps?.OfType<SizableSweep>().FirstOrDefault();
            if (sweep?.ProfileCurve != null && !hasSweep)
            {
                if (guide != null) SizableGuideNormalize.Apply(preset, guide);
                _sweepProxyOwner = null;
                SyncSweepProfileProxyCore(doc, preset);
            }
        }

        /// <summary>
        /// Builds a level plane at the curve start: the start tangent flattened onto XY gives X,
        /// and Y is Z crossed with X. Example: tangent (0, 1, 1) gives X (0, 1, 0) and Y (-1, 0,
        /// 0). A vertical tangent cannot be unitized and falls back to world X; a null curve gives
        /// world XY.
        /// </summary>
        private static Plane CurveStartPlane(Curve c)
        {
            if (c == null) return Plane.WorldXY;
            var tg = c.TangentAt(c.Domain.Min);
            var x = new Vector3d(tg.X, tg.Y, 0);
            if (!x.Unitize()) x = Vector3d.XAxis;
            return new Plane(c.PointAtStart, x, Vector3d.CrossProduct(Vector3d.ZAxis, x));
        }

        /// <summary>
        /// Subscribes only once and only when there is something to track, and takes the starting
        /// fingerprint so the first poll does not refresh geometry that is already loaded.
        /// </summary>
        private void EnsureDocHooks()
        {
            if (_docHooksInstalled || _referencedIds.Count == 0) return;
            RhinoDoc.ReplaceRhinoObject += Doc_ReplaceObject;
            RhinoDoc.DeleteRhinoObject += Doc_DeleteObject;
            RhinoDoc.AddRhinoObject += Doc_AddObject;
            RhinoDoc.UndeleteRhinoObject += Doc_UndeleteObject;
            RhinoApp.Idle += Watch_Idle;
            _watchSignature = BuildWatchSignature();
            _docHooksInstalled = true;
        }

        // Re-syncs the sweep profile proxy with the active sweep, unless that sweep already owns it.
        public static void SyncActiveSweepProfile()
        {
            var inst = _instance;
            // Works only during a session. When the active object is not a sweep and a proxy owner
            // exists, the comparison fails and the core removes the old proxy without adding a new
            // one.
            if (inst == null || !inst._session.IsActive) return;
            var doc = RhinoDoc.ActiveDoc;
            var preset = Runtime.ActiveSizablePreset;
            if (doc == null || preset == null) return;
            if ((preset.ActiveObjectBase as SizableSweep) == inst._sweepProxyOwner) return;
            inst._suppressDocHooks = true;
            try { inst.SyncSweepProfileProxyCore(doc, preset); }
            finally { inst._suppressDocHooks = false; inst._watchSignature = inst.BuildWatchSignature(); }
            inst.EnsureDocHooks();
            doc.Views.Redraw();
        }

        // Core: drop the last sweep clone and put a fresh one where the current profile sits.
        // Caller wraps this in _suppressDocHooks when the sync must not feed back into the session.
        private void SyncSweepProfileProxyCore(RhinoDoc doc, SizablePreset preset)
        {
            // A picked sweep profile is a real document object already - no proxy needed.
            if (_initSweepObjectId != Guid.Empty && !_sweepRefIsProxy) return;
            // The previous profile proxy leaves the document and every id list, and a proxy sweep
            // reference is forgotten, before a new proxy is added.
            if (doc != null) foreach (var staleId in _sweepProxyIds)
                try { doc.Objects.Delete(staleId, true); } catch { }
            foreach (var staleId in _sweepProxyIds) { _referencedIds.Remove(staleId); _proxyIds.Remove(staleId); }
            _sweepProxyIds.Clear();
            _sweepProxyOwner = null;
            if (_sweepRefIsProxy)
            {
                _referencedIds.Remove(_initSweepObjectId);
                _initSweepObjectId = Guid.Empty;
                _sweepRefIsProxy = false;
            }

            var sweep = preset?.ActiveObjectBase as SizableSweep;
            if (doc == null || sweep?.ProfileCurve == null) return;

            var attr = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = System.Drawing.Color.FromArgb(120, 120, 120)
            };
            // The new proxy becomes the watched sweep id, so edits to it re-read the profile
            // through RefreshReferencedGeometry; an empty id from AddCurve leaves no proxy at all.
            var id = doc.Objects.AddCurve(sweep.ProfileCurve, attr);
            if (id == Guid.Empty)
                return;
            _sweepProxyIds.Add(id);
            _proxyIds.Add(id);
            _referencedIds.Add(id);
            _initSweepObjectId = id;
            _sweepRefIsProxy = true;
            _sweepProxyOwner = sweep;
        }

        public static void MarkProfileChanged()
        {
            // Static hook for outside editors; it only sets the flag Dirty reads at commit.
            if (_instance != null) _instance._profilesChanged = true;
        }

        public static void MarkParametersChanged()
        {
            var inst = _instance;
            // Parameter changes count only while the panel or the preview session exists.
            if (inst != null && (inst._popup != null || inst._session.IsActive))
                inst._paramsChanged = true;
        }

        private void BeginPreviewSession(RhinoDoc doc)
        {
            // Both callbacks restore the snapshot taken when the run or the builder return began;
            // the extra-guide overlay is built right after the session starts.
            _session.Begin(doc,
                onRevert: () => RestoreSnapshot(_snapshotPath),
                onEnd:    () => RestoreSnapshot(_snapshotPath),
                guideCurve: _curves[0],
                manageTools: false,
                xrayAssets: false,
                propagateEditsToActive: false,observeDocumentChanges:true);
            RefreshExtraGuidePreviews();
        }

        private void RefreshPreviewAll()
        {
            // Refreshes the live preview when the session runs and always rebuilds the extra-guide
            // overlay, which clears itself when the session is not active.
            if (_session.IsActive)
                _session.RefreshPreview();
            RefreshExtraGuidePreviews();
        }

        private void RefreshExtraGuidePreviews()
        {
            // Evaluates every visible array and sweep of the active preset on each guide after the
            // first and hands the Breps to the display-only conduit; fewer than two guides, no
            // preset or no session empties the overlay instead. The render hook is updated first
            // in every case, so a preset swap moves the RenderChanged subscription even when
            // nothing is drawn.
            var preset = Runtime.ActiveSizablePreset;
            HookPresetRender(preset);
            if (!_session.IsActive || preset == null || _curves == null || _curves.Count < 2)
            {
                _extraPreview.Clear();
                return;
            }

            var breps = new List<Brep>();
            for (int i = 1; i < _curves.Count; i++)
            {
                var g = _curves[i];
                if (g == null) continue;

                // Arrays first, then sweeps, each with its own visibility gate.
                foreach (var arr in preset.Arrays?.OfType<SizableArray>()
                                     ?? Enumerable.Empty<SizableArray>())
                {
                    if (arr == null) continue;
                    // A missing visibility binding counts as visible.
                    if (!(arr.Visible == null || arr.Visible.Active)) continue;

                    try
                    {
                        // Arrays on extra guides are capped by ExtraGuideBrepBudget; a failure on
                        // one guide logs its one-based number and the other guides still render.
                        var result = arr.ExecuteArray(g, ExtraGuideBrepBudget);
                        if (result != null) breps.AddRange(result.Where(b => b != null));
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"Preview on curve {i + 1} (array) failed: {ex.Message}");
                    }
                }

                foreach (var sweep in preset.Sweeps?.OfType<SizableSweep>()
                                      ?? Enumerable.Empty<SizableSweep>())
                {
                    if (sweep == null) continue;
                    if (!(sweep.Visible == null || sweep.Visible.Active)) continue;

                    try
                    {
                        var result = sweep.ExecuteSweep(g);
                        if (result != null) breps.AddRange(result.Where(b => b != null));
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"Preview on curve {i + 1} (sweep) failed: {ex.Message}");
                    }
                }
            }

            _extraPreview.SetBreps(breps);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Keeps at most one RenderChanged subscription, on whichever preset is active: a new
        /// instance moves it, the same instance is left alone.
        /// </summary>
        private void HookPresetRender(SizablePreset preset)
        {
            if (ReferenceEquals(_renderHooked, preset))
                return;
            if (_renderHooked != null)
                _renderHooked.RenderChanged -= Preset_RenderChanged;
            _renderHooked = preset;
            if (_renderHooked != null)
                _renderHooked.RenderChanged += Preset_RenderChanged;
        }

        private void Preset_RenderChanged(object sender, PropertyChangedEventArgs e)
        {
            // Render changes only matter here when extra guides exist and the session runs.
            if (!_session.IsActive || _curves == null || _curves.Count < 2)
                return;
            RefreshExtraGuidePreviews();
        }

        /// <summary>
        /// Empties the overlay and drops the render subscription; runs on close and before commit
        /// ends the session.
        /// </summary>
        private void StopExtraGuidePreviews()
        {
            _extraPreview.Clear();
            if (_renderHooked != null)
                _renderHooked.RenderChanged -= Preset_RenderChanged;
            _renderHooked = null;
        }

        // ui

        private void EnsureUi()
        {
            // Runs until Interface.UIInitiated is set: records Rhino's main window and its
            // MDIClient child as the UI library's host and viewport windows, and routes its focus
            // requests back to Rhino.
            if (Interface.UIInitiated) return;
            UI.Settings.Instance.General.MainWindowHandle = RhinoApp.MainWindowHandle();
            UI.Settings.Instance.General.MainWindow = new System.Windows.Win32Window(UI.Settings.Instance.General.MainWindowHandle);
            var viewport = Win32Helpers.FindChildWindow(RhinoApp.MainWindowHandle(), "MDIClient");
            UI.Settings.Instance.General.ViewportWindow = new System.Windows.Win32Window(viewport);
            UI.Settings.Instance.General.ViewportWindowHandle = viewport;
            UI.Settings.Instance.Events.FocusToMainWindow = () => RhinoApp.SetFocusToMainWindow();
            Interface.UIInitiated = true;
        }

        /// <summary>
        /// Builds the window: the sidebar and grid above a footer with Cancel and Commit. Cancel
        /// ends the session without keeping objects and then closes, and any close runs Close
        /// through Popup_Closing. Handlers are removed before being added, so the closing handlers
        /// are not attached twice.
        /// </summary>
        private void CreatePopup()
        {
            _popup?.Close();

            int libraryWidth = _libraryWidth;

            var library = new BorderedPanel(BuildLibraryPanel(), null)
            {
                Width  = libraryWidth + _sidebarWidth,
                Height = _popupHeight
            };

            // Cancel and Commit sit bottom-right below the library.
            var outer = new DynamicLayout { Padding = new Eto.Drawing.Padding(6), Spacing = new Eto.Drawing.Size(0, 6) };
            outer.BeginVertical();
            outer.Add(library, yscale: true);

            var footer = new DynamicLayout { Padding = new Eto.Drawing.Padding(0, 6, 0, 0) };
            footer.BeginHorizontal();
            footer.AddSpace(true);
            footer.Add(FooterButton("Cancel", () => { _session.End(false); _popup?.Close(); }));
            footer.Add(new Panel { Width = 8 });
            footer.Add(FooterButton("Commit", () => TryCommit()));
            footer.EndHorizontal();
            outer.Add(footer);
            outer.EndVertical();

            _popup = new PopupBuilder(outer)
                     .SetWindowStyle(WindowStyle.Default)
                     .SetBackgroundColor(Eto.Drawing.Color.FromGrayscale(0.95f))
                     .SetPosition(PopupPosition.Left)
                     .SetOffset(new Point(100, 0))
                     .SetStatic()
                     .Build();
            _popup.Title = "Array Library";
            _popup.Topmost = true;
            // Client size is the library plus sidebar plus 22, that is 607 by 490; a platform that
            // rejects the size is ignored.
            try { _popup.ClientSize = new Eto.Drawing.Size(libraryWidth + _sidebarWidth + 22, 490); } catch { }
            _popup.Closing -= Popup_Closing;
            _popup.Closing += Popup_Closing;
            _popup.Closed  -= Popup_Closed;
            _popup.Closed  += Popup_Closed;

            // Keep keyboard focus on the panel while the mouse is over it, and let the key hook
            // listen only while the pointer is inside.
            _popup.MouseMove += (s, e) =>
            {
                if (!_popup.HasFocus)
                    _popup.Focus();
            };
            // The key hook stays paused while a builder round trip is in progress, even when the
            // pointer comes back over the panel.
            _popup.MouseEnter += (s, e) => { if (!_builderRoundTrip) SizableArrayKeyHook.ResumeListening(); };
            _popup.MouseLeave += (s, e) => SizableArrayKeyHook.PauseListening();
            // Once shown, the window is centred, the grid gets a starting width and is refilled,
            // and focus and the HUD are deferred to the next UI pass.
            _popup.Shown += (s, e) =>
            {
                CentreOnRhinoWindow();
                try
                {
                    if (_grid != null)
                    {
                        _grid.SetViewportWidth(Math.Max(1, 404));
                        RefreshLibrary();
                    }
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _popup?.Focus();
                        StartHud();
                    });
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("ArrayLibrary panel failed: " + ex.Message);
                }
            };

            _popup.Show(true);
        }

        // Moves the panel to the centre of Rhino's main window, clamped to the screen it lands on.
        private void CentreOnRhinoWindow()
        {
            // Centres by plain arithmetic, then clamps into the working area of the screen holding
            // Rhino. Example: main window at (0, 0) sized 1920 by 1080 and a panel 597 by 490
            // gives (661, 295); a 400-wide working area would clamp x to its left edge. An unknown
            // panel size uses the library plus sidebar plus 12 by 490, and any exception leaves
            // the position unchanged.
            try
            {
                if (_popup == null) return;
                var main = Rhino.UI.RhinoEtoApp.MainWindow;
                if (main == null) return;

                var mb = main.Bounds;
                if (mb.Width <= 0 || mb.Height <= 0) return;

                int pw = _popup.Width  > 0 ? _popup.Width  : _libraryWidth + _sidebarWidth + 12;
                int ph = _popup.Height > 0 ? _popup.Height : 490;

                int x = mb.X + (mb.Width  - pw) / 2;
                int y = mb.Y + (mb.Height - ph) / 2;

                var screen = Screen.FromRectangle(new Eto.Drawing.RectangleF((float)mb.X, (float)mb.Y,
                                                                  (float)mb.Width, (float)mb.Height));
                if (screen != null)
                {
                    var wa = screen.WorkingArea;
                    x = (int)Math.Max(wa.X, Math.Min(x, wa.X + wa.Width  - pw));
                    y = (int)Math.Max(wa.Y, Math.Min(y, wa.Y + wa.Height - ph));
                }

                _popup.Location = new Point(x, y);
            }
            catch { }
        }

        // Commit from outside the panel, with the same semantics as its Commit button.
        public static void RequestCommit()
        {
            _instance?.TryCommit();
        }

        // Close from outside the panel: closes the window if there is one, otherwise tears down.
        public static void RequestClose()
        {
            var inst = _instance;
            if (inst == null) return;
            if (inst._popup != null) inst._popup.Close();
            else inst.Close();
        }

        // Tears the library down; skipped while a builder round trip is in progress.
        public void Close()
        {
            // During a builder round trip the library must survive its own window closing, so
            // teardown is skipped. Otherwise hooks come off before proxies are deleted, an
            // uncommitted draft card is removed, and the key hook, mouse hook and overlay shut
            // down before the session ends without keeping objects.
            if (_builderRoundTrip) return;
            RemoveDocHooks();
            ClearReferenceProxies();
            if (!_committed && _tempTemplate != null)
            {
                try { SizableTemplateStore.Instance.Delete(_tempTemplate); } catch { }
                _tempTemplate = null;
            }
            // Close the placement panel first so its teardown runs while the session is still alive.
            SizableElementUI.Close();

            _popup?.Close();

            SizableArrayKeyHook.OnCommitKey = null;
            SizableArrayKeyHook.OnEscapeKey = null;
            SizableArrayKeyHook.Uninstall();
            SizableHudMouseHook.Disable();
            StopExtraGuidePreviews();
            _session.End(false);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void Popup_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Close();
        }

        // Release the singleton when the window closes, except during a builder round trip.
        private void Popup_Closed(object sender, System.EventArgs e)
        {
            if (_builderRoundTrip) return;
            _instance = null;
        }

        private Control BuildLibraryPanel()
        {
            _grid = new TemplateGrid
            {
                ActivateOnSingleClick = true,
                ShowAddCard           = true
            };
            _grid.SetTileSize(_templateTileSize);
            _grid.ShowAddCard         = false;
            // A single click loads a template into the live preview; the preview request opens a
            // modal preview window and the context request the right-click menu.
            _grid.TemplateActivated    += (s, t) => PreviewTemplate(t);
            _grid.TemplatePreviewRequested += (s, t) => OpenTemplatePreview(t);
            _grid.AddRequested         += (s, e) => OpenBuilderForNewTemplate();
            _grid.TemplateContextRequested += (s, t) => ShowTemplateContext(t);

            // The grid fills the library column below the tab strip.
            int gridHeight = Math.Max(40, _popupHeight - 38);

            // Grid height is the popup height less the tab strip: 380 - 38 = 342, never below 40.
            var scroll = new ScrollablePanel(_grid, gridHeight)
            {
                Height = gridHeight,
                DrawBackground = false
            };

            // Works out the grid's viewport width from the scroll panel, then its parent, then a
            // 404 fallback, minus 8 and at least 220. Example: a 420-wide panel gives 412, a
            // 100-wide one gives 220.
            Action updateGridWidth = () =>
            {
                int w = scroll.Width;
                if (w <= 0 && scroll.Parent != null)
                    w = scroll.Parent.Width;
                if (w <= 0)
                    w = 404;
                w = Math.Max(220, w - 8);
                _grid.SetViewportWidth(w);
            };
            scroll.SizeChanged += (s, e) => updateGridWidth.Invoke();

            var layout = new DynamicLayout { Spacing = new Eto.Drawing.Size(0, 4), Padding = new Eto.Drawing.Padding(0, 4, 0, 0) };
            layout.BeginVertical();
            layout.Add(BuildLibraryTabs(), yscale: false);
            // No search header on the right - search and categories live in the sidebar.
            layout.Add(scroll, yscale: true);
            layout.EndVertical();

            var mainRow = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
            mainRow.BeginHorizontal();
            mainRow.Add(new BorderedPanel(BuildSidebar(), null)
            {
                Width  = _sidebarWidth,
                Height = _popupHeight
            }, false);
            mainRow.Add(new Panel
            {
                Content = layout,
                Width   = _libraryWidth,
                Height  = _popupHeight
            }, false);
            mainRow.EndHorizontal();

            // The grid is filled immediately so it is not empty before the deferred width pass
            // below.
            RefreshLibrary();

            // Re-read the viewport width once after the first layout pass.
            Application.Instance.AsyncInvoke(() =>
            {
                updateGridWidth();
                RefreshLibrary();
            });

            return mainRow;
        }

        private Control BuildSidebar()
        {
            // Row bindings belong to the sidebar being built; clearing them first leaves only this
            // build's rows in the radio group.
            _categoryBindings.Clear();

            var root = new DynamicLayout
            {
                Padding = new Eto.Drawing.Padding(6, 6),
                Spacing = new Eto.Drawing.Size(0, 6)
            };
            root.BeginVertical();

            var search = new SearchBox { PlaceholderText = "Search" };
            search.Text = _search;
            // Every keystroke refilters the grid; a null text counts as no search.
            search.TextChanged += (s, e) => { _search = search.Text ?? ""; RefreshLibrary(); };
            root.Add(search);

            // Tree height works out to max(120, 290) = 290.
            int treeHeight = Math.Max(120, 242 + 48);
            root.Add(SectionHeader("Categories"), yscale: false);
            root.Add(BuildCategories(treeHeight), yscale: false);

            root.Add(null, yscale: true);   // push everything above to the top
            root.EndVertical();
            return root;
        }

        // Category tree. Uses the store's real category list with counts.
        private Control BuildCategories(int height)
        {
            var layout = new DynamicLayout { Spacing = new Eto.Drawing.Size(0, 1) };
            layout.BeginVertical();

            // For each top-level category from the store an "All" row with that category's count
            // is added, then its children indented by 14; _categoryBindings keeps the binding of
            // the last row created for each key.
            foreach (var cat in SizableTemplateStore.Instance.Categories())
            {
                layout.Add(CategoryRow("All", $"All ({cat.Count})", 0));
                foreach (var sub in cat.Children)
                    layout.Add(CategoryRow(sub.Name, $"{sub.Name} ({sub.Count})", 14));
            }

            layout.Add(null, yscale: true);
            layout.EndVertical();

            // Activate the current category, falling back to "All".
            if (_categoryBindings.TryGetValue(_category, out var binding))
                binding.Active = true;
            else if (_categoryBindings.TryGetValue("All", out var all))
                all.Active = true;

            return new Scrollable
            {
                Content       = layout,
                Border        = BorderType.None,
                ExpandContentWidth = false,
                Height        = height,
            };
        }

        // One category row as a radio-style toggle button.
        private CustomButton CategoryRow(string key, string text, int indent)
        {
            // Radio behaviour over toggle buttons: switching a row on switches the others off,
            // sets the category filter and refreshes; switching the only active row off turns it
            // straight back on. Turning the others off re-enters this handler for each of them,
            // but their off branch returns because one row is still active.
            var binding = new BooleanBinding { Active = false };
            binding.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active))
                    return;

                if (!binding.Active)
                {
                    // Never leave every row switched off.
                    if (!_categoryBindings.Values.Any(b => b.Active))
                        binding.Active = true;
                    return;
                }

                foreach (var other in _categoryBindings)
                    if (!ReferenceEquals(other.Value, binding) && other.Value.Active)
                        other.Value.Active = false;

                _category = key;
                RefreshLibrary();
            };
            _categoryBindings[key] = binding;

            var label = new LabelBuilder(text)
                .AddStyle(LabelFont.Medium)
                .SetTextColor(Eto.Drawing.Color.FromGrayscale(0.2f))
                .Build();

            var row = new DynamicLayout { Padding = new Eto.Drawing.Padding(6 + indent, 4, 6, 4) };
            row.BeginHorizontal();
            row.Add(label);
            row.Add(null, true);
            row.EndHorizontal();

            return new CustomButtonBuilder(row, binding)
                .SetStyle(VisualStyle.Transparent)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .EnableToggleMode(true)
                .Build();
        }


        private void   RefreshLibrary()
        {
            // Cloud tab shows the server catalogue independently of the local store; the sidebar
            // filters apply to cloud tiles too.
            List<SizableTemplate> shown;
            // Local tab example: a store query returning [Default, A, Current, B] shows Default,
            // Current, B, A. The active template is re-highlighted after every refill on either
            // tab.
            if (_libTab == LibraryTab.Cloud)
            {
                EnsureCloudTemplates();
                shown = (_cloudTemplates ?? new List<SizableTemplate>()).Where(MatchesSidebarFilter).ToList();
            }
            else
            {
                shown = SizableTemplateStore.Instance.Query(_search, _category, _tags).ToList();

                // Defaults first, then the unsaved "Current" card, then the other templates in
                // reverse store order.
                var defaults = shown.Where(IsDefault).ToList();
                var currentCards = shown
                    .Where(t => !IsDefault(t) && IsCurrentCard(t))
                    .ToList();
                var savedSizables = shown
                    .Where(t => !IsDefault(t) && !IsCurrentCard(t))
                    .ToList();
                savedSizables.Reverse();
                shown = defaults.Concat(currentCards).Concat(savedSizables).ToList();
            }

            _grid?.SetTemplates(shown);
            if (_activeTemplate != null)
                _grid?.SetActiveTemplate(_activeTemplate);
        }

        private bool IsCurrentCard(SizableTemplate t)
        {
            // Matches the draft by reference, or any card named "Current" regardless of case.
            return t != null && (ReferenceEquals(t, _tempTemplate)
                                 || string.Equals(t.Name, TempTemplateName, StringComparison.OrdinalIgnoreCase));
        }

        private bool MatchesSidebarFilter(SizableTemplate t)
        {
            // Cloud tiles are filtered here by hand with the three filters the local store query
            // takes: name substring ignoring case, category with null read as "Uncategorised" and
            // "All" meaning any, and every selected tag present ignoring case.
            if (t == null) return false;
            if (!string.IsNullOrEmpty(_search) &&
                (t.Name ?? "").IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (!string.IsNullOrEmpty(_category) && _category != "All" &&
                !string.Equals(t.Category ?? "Uncategorised", _category, StringComparison.OrdinalIgnoreCase)) return false;
            if (_tags.Count > 0)
            {
                var tags = t.Tags ?? new List<string>();
                foreach (var needed in _tags)
                    if (!tags.Contains(needed, StringComparer.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        // Centred bold section label with stroke.
        private Control SectionHeader(string text)
        {
            return new LabelBuilder(text)
                .AddStyle(LabelFont.Large)
                .SetTextAlignment(Eto.Forms.TextAlignment.Center)
                .HasStroke()
                .SetTextColor(Eto.Drawing.Color.FromGrayscale(0.1f))
                .Build();
        }

        private CustomButton FooterButton(string text, System.Action onClick)
        {
            // Footer buttons take the tile width, so Cancel and Commit come out the same width.
            return new CustomButtonBuilder(
                        new LabelBuilder(text)
                            .SetTextAlignment(Eto.Forms.TextAlignment.Center)
                            .SetWidth(_templateTileSize)
                            .SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor)
                            .Build(),
                        null)
                   .SetStyle(VisualStyle.Submit)
                   .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColor)
                   .SetClickAction(b => onClick())
                   .Build();
        }

        private void SelectDefaultTemplate()
        {
            // Prefers a template named "Default" in any case, else the store's first; an empty
            // store loads nothing.
            var first = SizableTemplateStore.Instance.Templates.FirstOrDefault(t =>
                            string.Equals(t.Name, "Default", StringComparison.OrdinalIgnoreCase))
                     ?? SizableTemplateStore.Instance.Templates.FirstOrDefault();
            if (first != null) PreviewTemplate(first);
        }

        // Loads a template into the active runtime and shows it live.
        private void PreviewTemplate(SizableTemplate t)
        {
            if (t == null) return;
            // A template whose preset cannot be read leaves the current preset, selection and
            // draft untouched.
            var preset = LoadPresetSafe(t);
            if (preset == null) return;

            Runtime.ActiveSizablePreset = preset;
            preset.InitiateEventsAndBoundaries();
            preset.Select(false);

            Runtime.ActiveSizablePreset?.EnsureActiveObject();

            WireLivePreview(preset);

            // Browsing away from the unsaved draft discards it.
            if (_tempTemplate != null && !ReferenceEquals(_tempTemplate, t))
            {
                try { SizableTemplateStore.Instance.Delete(_tempTemplate); } catch { }
                _tempTemplate = null;
            }

            // Loading replaces the working preset, so prior changes no longer apply.
            _profilesChanged = false;
            _paramsChanged = false;

            _activeTemplate = t;
            _grid?.SetActiveTemplate(t);

            // Proxies are regenerated on the picked guide curve for the loaded template.
            RebuildReferenceProxies();

            if (_session.IsActive)
                RefreshPreviewAll();

            StartHud();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // Updates the runtime live as parameters change, without saving.
        private void WireLivePreview(SizablePreset preset)
        {
            // Hooks the width, height and offset bindings of every sweep and the spacing, height,
            // size, offsets and trim toggle of every array, so any change to them refreshes both
            // previews.
            if (preset == null) return;

            if (preset.Sweeps != null)
                foreach (var sw in preset.Sweeps.Cast<SizableSweep>())
                    if (sw != null)
                    {
                        Hook(sw.Width);
                        Hook(sw.Height);
                        Hook(sw.OffsetX);
                        Hook(sw.OffsetY);
                    }

            if (preset.Arrays != null)
                foreach (var ar in preset.Arrays.Cast<SizableArray>())
                    if (ar != null)
                    {
                        Hook(ar.Spacing);
                        Hook(ar.Height);
                        Hook(ar.Size);
                        Hook(ar.OffsetX);
                        Hook(ar.OffsetY);
                        Hook(ar.OffsetZ);
                        Hook(ar.TrimEnd);
                    }
        }

        private void Hook(NumericalBinding b)
        {
            if (b == null) return;
            b.PropertyChanged -= LiveBinding_PropertyChanged;   // never double-hook
            b.PropertyChanged += LiveBinding_PropertyChanged;
        }

        private void Hook(BooleanBinding b)
        {
            if (b == null) return;
            b.PropertyChanged -= LiveBinding_PropertyChanged;
            b.PropertyChanged += LiveBinding_PropertyChanged;
        }

        private void LiveBinding_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Live edits rebuild previews only while the session runs; during a builder round trip
            // they are ignored here.
            if (_session.IsActive)
                RefreshPreviewAll();
        }

        // Opens the builder for a new template and resumes the library when it closes.
        private void OpenBuilderForNewTemplate()
        {
            // The round-trip flag goes up before the session ends, so Close and Popup_Closed do
            // nothing while the builder is open. The bridge is set for a template save with
            // library return suppressed, and every other pending value is cleared.
            _builderRoundTrip = true;
            _session.End(false);
            SizableArrayKeyHook.PauseListening();
            Welrolor_SizableBuilderBridge.PendingTemplateSave = true;
            Welrolor_SizableBuilderBridge.SuppressLibraryReturn = true;
            Welrolor_SizableBuilderBridge.PendingArrayEdit = false;
            Welrolor_SizableBuilderBridge.EditedPreset = null;
            Welrolor_SizableBuilderBridge.PendingEditAsset = null;
            Welrolor_SizableBuilderBridge.PendingFeature = null;
            Welrolor_SizableBuilderBridge.PendingGuideCurve = null;
            Welrolor_SizableBuilderBridge.PendingArrayCurves = null;
            Welrolor_SizableBuilderBridge.PendingArrayCurveIds = null;
            Welrolor_SizableBuilderBridge.LastSavedTemplateId = null;
            RhinoApp.RunScript("Welrolor_SizableBuilder", false);

            // If the builder produced a window, the library resumes when it closes; otherwise it
            // resumes at once.
            if (Welrolor_SizableBuilder.Instance?.Popup is { } builder)
                builder.Closed += BuilderClosed;
            else
                ResumeAfterBuilder();
        }

        private void BuilderClosed(object sender, System.EventArgs e)
        {
            try
            {
                // Detaches itself from the builder window first, so the handler fires once per
                // round trip.
                if (sender is UI.Popup p)
                    p.Closed -= BuilderClosed;
            }
            catch
            {
            }

            ResumeAfterBuilder();
        }

        // Opens a specific template in the builder for editing, against its own saved data.
        private void OpenBuilderForTemplate(SizableTemplate t)
        {
            if (t == null) return;
            // Edits the template's stored preset rather than the live one, and makes the template
            // the active card.
            LaunchBuilderForArrayEdit(SizableTemplateStore.Instance.LoadPreset(t), t);
        }

        // Whether the library instance is alive with its window.
        public static bool IsOpen => _instance != null && _instance._popup != null;

        // Opens the preset loaded in the panel in the builder.
        public static void EditActive() => _instance?.EditActiveInBuilder();

        private void EditActiveInBuilder()
        {
            if (Runtime.ActiveSizablePreset == null) return;
            // Hands the builder a new SizablePreset constructed from the live one, tied to the
            // active card.
            LaunchBuilderForArrayEdit(new SizablePreset(Runtime.ActiveSizablePreset), _activeTemplate);
        }

        private void LaunchBuilderForArrayEdit(SizablePreset preset, SizableTemplate template)
        {
            // Same round trip as a new template, but the given preset becomes the runtime preset
            // first and the bridge is flagged for an array edit instead of a save;
            // ResumeAfterBuilder later applies whatever the builder put in EditedPreset.
            if (preset == null) return;
            _activeTemplate = template;
            if (template != null) _grid?.SetActiveTemplate(template);
            _builderRoundTrip = true;
            _session.End(false);
            SizableArrayKeyHook.PauseListening();
            Runtime.ActiveSizablePreset = preset;
            preset.InitiateEventsAndBoundaries();
            preset.Select(false);
            Runtime.ActiveSizablePreset?.EnsureActiveObject();
            Welrolor_SizableBuilderBridge.PendingArrayEdit = true;
            Welrolor_SizableBuilderBridge.SuppressLibraryReturn = true;
            Welrolor_SizableBuilderBridge.EditedPreset = null;
            Welrolor_SizableBuilderBridge.PendingTemplateSave = false;
            Welrolor_SizableBuilderBridge.PendingEditAsset = null;
            Welrolor_SizableBuilderBridge.PendingFeature = null;
            Welrolor_SizableBuilderBridge.PendingGuideCurve = null;
            Welrolor_SizableBuilderBridge.PendingArrayCurves = null;
            Welrolor_SizableBuilderBridge.PendingArrayCurveIds = null;
            Welrolor_SizableBuilderBridge.LastSavedTemplateId = null;
            RhinoApp.RunScript("Welrolor_SizableBuilder", false);

            if (Welrolor_SizableBuilder.Instance?.Popup is { } builder)
                builder.Closed += BuilderClosed;
            else
                ResumeAfterBuilder();
        }

        // Re-opens the library after a builder round-trip and selects the edited template. Covers
        // both the new-template round-trip and the template edit round-trip.
        private void ResumeAfterBuilder()
        {
            // If the window or document vanished during the round trip, the library does not come
            // back and the singleton is released. Otherwise a new snapshot and session start, keys
            // are rebound, and the bridge's results are read and cleared: an edited preset wins,
            // then a newly saved template id, then the previously active card, then the default.
            _builderRoundTrip = false;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || _popup == null)
            {
                _instance = null;
                return;
            }

            _snapshotPath = CreateSnapshot();
            BeginPreviewSession(doc);
            SizableArrayKeyHook.OnCommitKey = () => TryCommit();
            SizableArrayKeyHook.OnEscapeKey = () => Close();
            SizableArrayKeyHook.ResumeListening();
            RefreshLibrary();

            var edited = Welrolor_SizableBuilderBridge.EditedPreset;
            Welrolor_SizableBuilderBridge.EditedPreset = null;
            var newId = Welrolor_SizableBuilderBridge.LastSavedTemplateId;
            Welrolor_SizableBuilderBridge.LastSavedTemplateId = null;

            if (edited != null)
                ApplyEditedPreset(edited);
            else if (!string.IsNullOrEmpty(newId))
            {
                // An id not found in the store falls back to the default template.
                var saved = SizableTemplateStore.Instance.Templates.FirstOrDefault(t => t.Id == newId);
                if (saved != null)
                    PreviewTemplate(saved);
                else
                    SelectDefaultTemplate();
            }
            else if (_activeTemplate != null)
                PreviewTemplate(_activeTemplate);
            else
                SelectDefaultTemplate();

            StartHud();

            try { _popup.Focus(); } catch { }
        }

        // Makes an edited template the active, preview-able selection.
        private void ApplyEditedPreset(SizablePreset edited)
        {
            // Writes the edited preset back into the active card's JSON and saves the store,
            // except for the protected Default card, which only previews the edit; a save failure
            // logs and the edit still previews.
            if (edited == null) return;
            Runtime.ActiveSizablePreset = edited;
            edited.InitiateEventsAndBoundaries();
            edited.Select(false);
            Runtime.ActiveSizablePreset?.EnsureActiveObject();

            if (_activeTemplate != null && !IsDefault(_activeTemplate))
            {
                try
                {
                    _activeTemplate.PresetJson = SizableSerialization.Serialize(edited);
                    SizableTemplateStore.Instance.Save();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Template update failed: " + ex.Message);
                }
            }

            WireLivePreview(edited);

            if (_session.IsActive)
                RefreshPreviewAll();

            if (_activeTemplate != null)
                _grid?.SetActiveTemplate(_activeTemplate);

            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // Right-click menu for a template card.
        private void ShowTemplateContext(SizableTemplate t)
        {
            // Builds the menu for the tab and card: cloud cards offer copy and preview, the
            // Default card a disabled note, other local cards rename, category, tags, upload and
            // delete, each saving the store and refilling the grid.
            if (t == null) return;

            var menu = new ContextMenu();

            // Cloud tab: copy into the local store or preview.
            if (_libTab == LibraryTab.Cloud)
            {
                var localize = new ButtonMenuItem { Text = "Save to My Templates" };
                localize.Click += (s, e) => SaveCloudTemplateLocally(t);

                var preview = new ButtonMenuItem { Text = "Preview..." };
                preview.Click += (s, e) => OpenTemplatePreview(t);

                menu.Items.Add(localize);
                menu.Items.Add(preview);
                menu.Show(_grid);
                return;
            }

            if (IsDefault(t))
            {
                menu.Items.Add(new ButtonMenuItem { Text = "Default template (protected)", Enabled = false });
                menu.Show(_grid);
                return;
            }

            var rename = new ButtonMenuItem { Text = "Rename..." };
            rename.Click += (s, e) =>
            {
                if (!PromptName(t.Name, out var name)) return;
                // Renaming to "Default" in any case is refused, since that name makes a card
                // protected and sorted first.
                if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                {
                    RhinoApp.WriteLine("\"Default\" is reserved.");
                    return;
                }
                t.Name = name;
                SizableTemplateStore.Instance.Save();
                RefreshLibrary();
            };

            var category = new ButtonMenuItem { Text = "Set Category" };
            foreach (var c in AssetStore.DefaultCategories)
            {
                var captured = c;
                var item = new ButtonMenuItem { Text = captured };
                item.Click += (s, e) =>
                {
                    t.Category = captured;
                    SizableTemplateStore.Instance.Save();
                    RefreshLibrary();
                };
                category.Items.Add(item);
            }

            var tags = new ButtonMenuItem { Text = "Set Tags..." };
            tags.Click += (s, e) =>
            {
                var current = string.Join(", ", t.Tags ?? new List<string>());
                if (!PromptName(current, out var input)) return;
                // Example: input " a, b,,a " becomes ["a", "b"]: parts are trimmed, blanks dropped
                // and exact duplicates removed.
                t.Tags = (input ?? "")
                         .Split(',')
                         .Select(x => x.Trim())
                         .Where(x => x.Length > 0)
                         .Distinct()
                         .ToList();
                SizableTemplateStore.Instance.Save();
                RefreshLibrary();
            };

            var delete = new ButtonMenuItem { Text = "Delete" };
            delete.Click += (s, e) =>
            {
                // Delete asks for no confirmation; the grid is refilled right after.
                SizableTemplateStore.Instance.Delete(t);
                RefreshLibrary();
            };

            var upload = new ButtonMenuItem { Text = "Upload to Cloud" };
            upload.Click += (s, e) => UploadTemplateToCloud(t);

            menu.Items.Add(rename);
            menu.Items.Add(category);
            menu.Items.Add(tags);
            menu.Items.Add(upload);
            menu.Items.Add(delete);
            menu.Show(_grid);
        }

        // Defaults are protected; RefreshLibrary sorts them first.
        private static bool IsDefault(SizableTemplate t)
        {
            return t != null && string.Equals(t.Name, "Default", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Active tab, and the label per tab that StyleLibraryTabs restyles.
        /// </summary>
        private LibraryTab _libTab = LibraryTab.Local;
        private readonly Dictionary<LibraryTab, UI.Label> _libTabLabels = new Dictionary<LibraryTab, UI.Label>();

        /// <summary>
        /// Sidebar filter state shared by the store query and MatchesSidebarFilter: free-text
        /// search, the category key with "All" meaning no filter, and required tags.
        /// </summary>
        private string              _search = "";
        private string              _category = "All";
        private readonly HashSet<string> _tags = new HashSet<string>();
        /// <summary>
        /// Toggle binding per category key, forming the radio group CategoryRow manages.
        /// </summary>
        private readonly Dictionary<string, BooleanBinding> _categoryBindings = new Dictionary<string, BooleanBinding>();

        // Builds the tab strip
        private Control BuildLibraryTabs()
        {
            // Labels are re-registered on each build so styling reaches the buttons currently
            // shown.
            _libTabLabels.Clear();

            var row = new DynamicLayout { Padding = new Eto.Drawing.Padding(4, 0, 4, 0), Spacing = new Eto.Drawing.Size(6, 0) };
            row.BeginHorizontal();

            row.Add(MakeLibraryTab(LibraryTab.Cloud, "Cloud Templates"));
            row.Add(MakeLibraryTab(LibraryTab.Local, "Array Templates"));

            row.Add(null, true);
            row.EndHorizontal();

            StyleLibraryTabs();
            return row;
        }

        private CustomButton MakeLibraryTab(LibraryTab tab, string text)
        {
            var label = new LabelBuilder(text).AddStyle(LabelFont.Medium).Build();
            _libTabLabels[tab] = label;
            // Clicking a tab switches the catalogue, restyles both labels and refills the grid.
            return new CustomButtonBuilder(label, null)
                .SetStyle(VisualStyle.Transparent)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .SetClickAction(_ => { _libTab = tab; StyleLibraryTabs(); RefreshLibrary(); })
                .Build();
        }

        // Bold+dark for the active tab, regular+gray for the inactive one.
        private void StyleLibraryTabs()
        {
            foreach (var kv in _libTabLabels)
            {
                if (kv.Key == _libTab)
                {
                    kv.Value.MakeBold();
                    kv.Value.TextColor = Eto.Drawing.Color.FromGrayscale(0.1f);
                }
                else
                {
                    kv.Value.MakeNormal();
                    kv.Value.TextColor = Eto.Drawing.Colors.Gray;
                }
                kv.Value.Invalidate();
            }
        }

        // Cloud catalogue templates

        // Loads the server catalogue once and turns its sizable assets into template tiles.
        private void EnsureCloudTemplates()
        {
            // The loaded flag is set before the attempt, so a failed load leaves an empty list and
            // is not retried until an upload clears the flag. Only assets the insert bridge
            // reports as sizable become tiles, and their files are cached first when the server is
            // a cloud store.
            if (_cloudLoaded) return;
            _cloudLoaded = true;
            _cloudTemplates = new List<SizableTemplate>();
            try
            {
                AssetStore.Server.Load();
                var sizableAssets = AssetStore.Server
                    .Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance)
                    .Where(a => a != null && Welrolor_AssetInsertBridge.IsSizable(a))
                    .ToList();
                var cloudServer = AssetStore.Server as CloudAssetStore;

                foreach (var a in sizableAssets)
                {
                    if (cloudServer != null)
                    {
                        try { cloudServer.EnsureAssetFilesCached(a); } catch { }
                    }

                    var t = CloudAssetToTemplate(a);
                    if (t != null)
                        _cloudTemplates.Add(t);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Cloud templates failed to load: " + ex.Message);
            }
        }

        private static SizableTemplate CloudAssetToTemplate(Asset a)
        {
            try
            {
                // The first variant's geometry file, under the asset folder, is read as the preset
                // JSON; without that file the asset yields no tile. The first thumbnail, when
                // present, is referenced in place by folder and file name, and any exception also
                // yields null.
                var preset = a.Variants?.FirstOrDefault()?.GeometryFile;
                var presetPath = preset != null && a.FolderPath != null
                    ? Path.Combine(a.FolderPath, preset) : null;
                if (presetPath == null || !File.Exists(presetPath)) return null;

                var t = new SizableTemplate
                {
                    Name = a.Name,
                    Category = a.Category ?? "Uncategorised",
                    Tags = a.Tags != null ? new List<string>(a.Tags) : new List<string>(),
                    PresetJson = File.ReadAllText(presetPath)
                };

                var thumb = a.ThumbnailPath(0);
                if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb))
                {
                    t.FolderPath = Path.GetDirectoryName(thumb);
                    t.ThumbnailFile = Path.GetFileName(thumb);
                }
                return t;
            }
            catch
            {
                return null;
            }
        }

        // Loads a template's preset from the store, falling back to its stored JSON.
        private SizablePreset LoadPresetSafe(SizableTemplate t)
        {
            if (t == null) return null;

            // The store loader is tried first with its exceptions swallowed; only a null result
            // falls back to the card's own JSON, which must pass the $type check before
            // deserializing. Both failing returns null, which callers treat as unreadable.
            SizablePreset preset = null;
            try { preset = SizableTemplateStore.Instance.LoadPreset(t); }
            catch { }

            if (preset == null && !string.IsNullOrEmpty(t.PresetJson))
            {
                try
                {
                    if (!UsesPresetTypesOnly(t.PresetJson))
                        throw new JsonSerializationException("Preset refers to a type outside the preset model.");
                    preset = Newtonsoft.Json.JsonConvert.DeserializeObject<SizablePreset>(t.PresetJson, _snapSettings);
                    preset?.InitiateEventsAndBoundaries();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Preset load failed: " + ex.Message);
                }
            }

            return preset;
        }

        // Copies a cloud-tab template into the local store
        private void SaveCloudTemplateLocally(SizableTemplate t)
        {
            if (t == null) return;
            try
            {
                // Re-adds the cloud card as a local template from its parsed preset, copying
                // category, tags and the cached thumbnail path, then saves the store; any failure
                // is logged.
                var preset = LoadPresetSafe(t);
                if (preset == null)
                {
                    RhinoApp.WriteLine("Cloud template has no readable preset.");
                    return;
                }

                string thumb = null;
                if (!string.IsNullOrEmpty(t.FolderPath) && !string.IsNullOrEmpty(t.ThumbnailFile))
                {
                    var p = Path.Combine(t.FolderPath, t.ThumbnailFile);
                    if (File.Exists(p)) thumb = p;
                }

                var saved = SizableTemplateStore.Instance.Add(t.Name,
                                t.Category ?? "Uncategorised",
                                t.Tags != null ? new List<string>(t.Tags) : new List<string>(),
                                preset, thumb);
                SizableTemplateStore.Instance.Save();
                if (saved != null)
                    RhinoApp.WriteLine("Saved cloud template '" + t.Name + "' to My Templates.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Save to My Templates failed: " + ex.Message);
            }
        }

        // Uploads a local template: stages its preset as a custom asset, flags its origin and
        // imports it into the server store.
        private void UploadTemplateToCloud(SizableTemplate t)
        {
            if (t == null) return;

            // Uses the stored JSON, or serializes the loaded preset when the card has none; with
            // neither, nothing is sent.
            var presetJson = t.PresetJson;
            if (string.IsNullOrEmpty(presetJson) && LoadPresetSafe(t) is { } loaded)
            {
                try { presetJson = SizableSerialization.Serialize(loaded); } catch { }
            }
            if (string.IsNullOrEmpty(presetJson))
            {
                RhinoApp.WriteLine("Nothing to upload - template has no preset.");
                return;
            }

            // The panel is Topmost; switch that off while the prompt is up so it is not hidden.
            bool wasTopmost = _popup != null && _popup.Topmost;
            if (_popup != null) _popup.Topmost = false;
            bool confirmed;
            try
            {
                confirmed = Rhino.UI.Dialogs.ShowMessage(
                    "Upload template '" + t.Name + "' to the cloud library?",
                    "Upload to Cloud", Rhino.UI.ShowMessageButton.YesNo, Rhino.UI.ShowMessageIcon.Question)
                    == Rhino.UI.ShowMessageResult.Yes;
            }
            finally
            {
                if (_popup != null) _popup.Topmost = wasTopmost;
            }
            if (!confirmed) return;

            // Each upload stages in its own folder under the temp path, which the finally block
            // deletes whatever happens.
            var stage = Path.Combine(Path.GetTempPath(), "Welrolor_SizableUpload", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(stage);
                var presetPath = Path.Combine(stage, SafeFileName(t.Name) + ".json");
                File.WriteAllText(presetPath, presetJson);

                string thumbPath = null;
                if (!string.IsNullOrEmpty(t.FolderPath) && !string.IsNullOrEmpty(t.ThumbnailFile))
                {
                    var p = Path.Combine(t.FolderPath, t.ThumbnailFile);
                    if (File.Exists(p)) thumbPath = p;
                }

                var store = AssetStore.Custom;
                store.Load();
                // The new asset is found by comparing the custom store's contents before and after
                // CreateAsset and matching the name ignoring case; CreateAsset's own result is not
                // read.
                var before = new HashSet<Asset>(
                    store.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance));
                store.CreateAsset(t.Name,
                    t.Category ?? "Uncategorised",
                    t.Tags != null ? new List<string>(t.Tags) : new List<string>(),
                    new[] { (t.Name, thumbPath, presetPath) });

                var fresh = store.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance)
                    .FirstOrDefault(a => a != null && !before.Contains(a)
                        && string.Equals(a.Name, t.Name, StringComparison.OrdinalIgnoreCase));
                if (fresh == null)
                {
                    RhinoApp.WriteLine("Upload failed: staged asset not found.");
                    return;
                }

                Welrolor_AssetMetadata.WriteAssetOriginFlag(fresh, true);
                AssetStore.Server.Import(fresh);
                AssetStore.Server.Load();

                // Re-arm the cloud catalogue load so the next Cloud tab view refetches.
                _cloudLoaded = false;
                if (_libTab == LibraryTab.Cloud) RefreshLibrary();

                RhinoApp.WriteLine("Template '" + t.Name + "' uploaded to the cloud library (a copy also sits in Custom Assets).");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Upload to cloud failed: " + ex.Message);
            }
            finally
            {
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
                catch { }
            }
        }

        private static string SafeFileName(string name)
        {
            // Replaces every character the platform forbids in file names with '_'; a null name
            // becomes "sizable" on the first pass, and a blank result also falls back to it.
            // Example: "Rail A/B" gives "Rail A_B".
            foreach (char c in Path.GetInvalidFileNameChars())
                name = (name ?? "sizable").Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "sizable" : name;
        }

        // Opens a preset in its own preview window.
        private void OpenTemplatePreview(SizableTemplate t)
        {
            if (t == null) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var preset = LoadPresetSafe(t);
            if (preset == null)
            {
                RhinoApp.WriteLine("Template has no readable preset.");
                return;
            }

            // The modal preview window gets a callback that sets _suppressDocHooks, so its
            // document edits do not reach the watcher. Afterwards suppression is forced off and
            // the fingerprint retaken, so the idle poll compares against the document as the
            // preview left it; the key hook is paused meanwhile.
            SizableArrayKeyHook.PauseListening();
            try
            {
                var win = new SizablePreviewWindow(doc, t.Name ?? "Preview", preset,
                              suppress => _suppressDocHooks = suppress);
                win.ShowModal(_popup);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Preview failed: " + ex.Message);
            }
            finally
            {
                _suppressDocHooks = false;
                _watchSignature = BuildWatchSignature();
                SizableArrayKeyHook.ResumeListening();
            }
        }

        // Persist the final array.

        private void TryCommit()
        {
            // One commit per run: the flag also stops Close from deleting the draft card, and both
            // key callbacks are unhooked before baking.
            if (_committed)
                return;
            _committed = true;
            SizableArrayKeyHook.OnCommitKey = null;
            SizableArrayKeyHook.OnEscapeKey = null;
            CommitToArrayCurves();
        }

        // Bakes the edited preset onto every picked curve and saves the template when it changed.
        private void CommitToArrayCurves()
        {
            // Snapshot the edited preset BEFORE ending the preview: ending the session
            // restores the snapshot, which would throw the user's edits away.
            var edited = Runtime.ActiveSizablePreset != null
                ? new SizablePreset(Runtime.ActiveSizablePreset)
                : null;
            var curves = _curves;

            // Proxies are kept in the document when the preview session ends.
            _session.KeepObjects(_proxyIds);
            foreach (var id in _proxyIds)
                _referencedIds.Remove(id);
            _proxyIds.Clear();
            // Overlay first, then the session, then the window, whose close runs Close; the proxy
            // list is already empty, so Close deletes none of the kept proxies.
            StopExtraGuidePreviews();
            _session.End(keepObjects: true);
            _popup?.Close();

            if (edited == null || curves == null || curves.Count == 0)
            {
                RhinoApp.WriteLine("Welrolor_Array: nothing to apply.");
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // The copy is re-initialized and re-anchored on the first guide, then baked onto every
            // guide with redraw off; redraw comes back on even if a bake throws.
            edited.InitiateEventsAndBoundaries();
            edited.CaptureCurveAnchors(curves[0], true);

            int made = 0;
            List<Guid> sourceObjectIds = null;
            List<Guid> thumbnailIds = null;
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var c in curves)
                {
                    if (c == null) continue;
                    var ids = SizableBake.Bake(doc, edited, c, out var sourceIds, out var shownIds);
                    if (ids != null) made += ids.Count;
                    // Only the first curve that yields ids supplies the shown ids and the source
                    // ids, which become the thumbnail's array and sweep fallbacks respectively.
                    if (sourceObjectIds == null && shownIds is { Count: > 0 })
                        sourceObjectIds = shownIds;
                    if (thumbnailIds == null && sourceIds is { Count: > 0 })
                        thumbnailIds = sourceIds;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Welrolor_Array build failed: " + ex.Message);
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            // A template is saved only when objects were made and something changed: the draft
            // card is finalized when it exists, otherwise a new card is added.
            if (made > 0 && Dirty)
            {
                if (_tempTemplate != null)
                    FinalizeTempTemplate(doc, edited, sourceObjectIds, thumbnailIds, curves[0]);
                else
                    SaveCommittedTemplate(doc, edited, sourceObjectIds, thumbnailIds, curves[0]);
            }
            else if (_tempTemplate != null)
            {
                // Nothing to save - discard the unused draft.
                try { SizableTemplateStore.Instance.Delete(_tempTemplate); } catch { }
                _tempTemplate = null;
            }

            RhinoApp.WriteLine($"Welrolor_Array: applied to {curves.Count} curve(s), {made} object(s) created.");
        }

        // Composes the thumbnail objects: the sweeps and arrays evaluated on the start of the
        // first guide curve, added as temporary objects returned in disposableIds. Falls back to
        // the committed sweep objects and the first array objects when nothing was produced.
        private List<Guid> BuildThumbnailIds(RhinoDoc doc, SizablePreset preset,
            List<Guid> arrayIds, List<Guid> sweepIds, Curve firstCurve,
            out List<Guid> disposableIds, out Vector3d? cameraDir)
        {
            disposableIds = new List<Guid>();
            cameraDir = null;

            var sweeps = preset?.Sweeps?.OfType<SizableSweep>()
                         .Where(s => s != null && (s.Visible == null || s.Visible.Active)).ToList()
                         ?? new List<SizableSweep>();
            var arrays = preset?.Arrays?.OfType<SizableArray>()
                         .Where(a => a != null && (a.Visible == null || a.Visible.Active)).ToList()
                         ?? new List<SizableArray>();

            if (firstCurve != null && (sweeps.Count > 0 || arrays.Count > 0))
            {
                // Camera looks against the first sweep's section normal, turned slightly.
                var firstSweep = sweeps.FirstOrDefault();
                // The camera looks back along the negated section normal, turned 8 degrees about Z
                // and tilted 6 degrees about the horizontal perpendicular; without a sweep normal
                // cameraDir stays null.
                if (firstSweep != null && firstSweep.TryGetPlacedSectionNormal(firstCurve, out var n))
                {
                    var dir = -n;
                    dir.Rotate(RhinoMath.ToRadians(8), Vector3d.ZAxis);
                    var perp = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
                    if (perp.Unitize())
                        dir.Rotate(RhinoMath.ToRadians(6), perp);
                    cameraDir = dir;
                }

                try
                {
                    // Length of the trimmed thumbnail curve: 2 metres in document units, widened
                    // to 2 m plus each visible sweep profile's bounding-box diagonal and to five
                    // times the largest array spacing converted from metres, then capped by the
                    // curve length. Example in millimetres with a 150 profile diagonal and spacing
                    // 0.6: max(2150, 3000) = 3000.
                    var doc2mm = Runtime.DocumentUnit.Unit;
                    UI.Units.ConvertUnit(2.0, UI.Unit.Meter, doc2mm,
                        out double baseToMm);
                    double padTrim = baseToMm;
                    foreach (var s in sweeps)
                    {
                        var bb = s.ProfileCurve?.GetBoundingBox(false) ?? BoundingBox.Empty;
                        if (!bb.IsValid) continue;
                        padTrim = Math.Max(padTrim, baseToMm + bb.Diagonal.Length);
                    }
                    // Extend the trimmed length so several array instances fit.
                    double maxSpacing = arrays.Select(a => a?.Spacing?.CurrentValue ?? 0)
                                       .DefaultIfEmpty(0.0).Max();
                    if (maxSpacing > 0)
                    {
                        UI.Units.ConvertUnit(maxSpacing, UI.Unit.Meter, doc2mm,
                            out double spacingToMm);
                        padTrim = Math.Max(padTrim, spacingToMm * ThumbnailArrayObjects);
                    }

                    if (firstCurve.LengthParameter(Math.Min(padTrim, firstCurve.GetLength()), out var stopT))
                    {
                        var thumbCurve = firstCurve.Trim(firstCurve.Domain.Min, stopT);
                        if (thumbCurve != null)
                        {
                            foreach (var sweep in sweeps)
                            {
                                foreach (var r in sweep.ExecuteSweep(thumbCurve) ?? new List<Brep>())
                                {
                                    if (r == null) continue;
                                    var injId = doc.Objects.AddBrep(r);
                                    if (injId != Guid.Empty) disposableIds.Add(injId);
                                }
                            }
                            foreach (var arr in arrays)
                            {
                                // Thumbnail arrays are capped at 40 results per array; every added
                                // Brep is recorded as disposable for the caller to delete.
                                foreach (var r in arr.ExecuteArray(thumbCurve, 40) ?? new List<Brep>())
                                {
                                    if (r == null) continue;
                                    var injId = doc.Objects.AddBrep(r);
                                    if (injId != Guid.Empty) disposableIds.Add(injId);
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Evaluated objects win, including a partial set added before an error; otherwise up
            // to five array objects plus all sweep objects from the bake are used.
            if (disposableIds.Count > 0)
                return new List<Guid>(disposableIds);

            var fallback = new List<Guid>();
            if (arrayIds != null) fallback.AddRange(arrayIds.Take(ThumbnailArrayObjects));
            if (sweepIds != null) fallback.AddRange(sweepIds);
            return fallback;
        }

        private void DeleteDisposables(RhinoDoc doc, List<Guid> ids)
        {
            // Deletes each id quietly and repaints only when there was something to delete.
            if (doc == null || ids == null) return;
            foreach (var id in ids)
            {
                try { doc.Objects.Delete(id, true); } catch { }
            }
            if (ids.Count > 0) doc.Views.Redraw();
        }

        // Names the next template "Sizable N" from the count of templates starting with "Sizable".
        private string NextSizableName()
        {
            // Example: "Default", "Sizable 1" and "sizable 4" give two matches and the name
            // "Sizable 3"; the name comes from the count, not from the highest number already
            // used.
            var sizableCount = SizableTemplateStore.Instance.Templates.Count(t =>
                t?.Name != null && t.Name.StartsWith("Sizable", StringComparison.OrdinalIgnoreCase));
            return "Sizable " + (sizableCount + 1);
        }

        // Renames the "Current" card to "Sizable N", refreshes its preset and thumbnail from the
        // committed state, then saves the store.
        private void FinalizeTempTemplate(RhinoDoc doc, SizablePreset edited,
            List<Guid> arrayIds, List<Guid> sweepIds, Curve firstCurve)
        {
            var temp = _tempTemplate;
            // The field is cleared up front, so a later Close does not delete the card even when
            // saving throws.
            _tempTemplate = null;
            if (temp == null) return;

            var thumbDir = Path.Combine(Path.GetTempPath(), "Welrolor_SizableTemplate", Guid.NewGuid().ToString("N"));
            List<Guid> disposables = null;
            try
            {
                temp.Name = NextSizableName();
                temp.PresetJson = SizableSerialization.Serialize(edited);

                var ids = BuildThumbnailIds(doc, edited, arrayIds, sweepIds, firstCurve, out disposables, out var thumbCamDir);
                // A thumbnail is written only when the card has a folder: the capture goes to a
                // temp file and is copied over any existing thumb.png there.
                if (ids != null && ids.Count > 0 && !string.IsNullOrEmpty(temp.FolderPath))
                {
                    Directory.CreateDirectory(thumbDir);
                    var src = Path.Combine(thumbDir, "thumb.png");
                    if (SizableThumbnail.Capture(doc, ids, src, thumbCamDir, Vector3d.ZAxis))
                    {
                        if (File.Exists(src))
                        {
                            Directory.CreateDirectory(temp.FolderPath);
                            temp.ThumbnailFile = "thumb.png";
                            File.Copy(src, Path.Combine(temp.FolderPath, temp.ThumbnailFile), true);
                        }
                    }
                }

                SizableTemplateStore.Instance.MarkCommittedThisSession(temp);
                SizableTemplateStore.Instance.Save();
                RhinoApp.WriteLine("Sizable template '" + temp.Name + "' saved. Right-click its card to rename.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Template save failed: " + ex.Message);
            }
            finally
            {
                // Temporary thumbnail objects and the temp folder are removed whatever happens.
                DeleteDisposables(doc, disposables);
                try { if (Directory.Exists(thumbDir)) Directory.Delete(thumbDir, true); } catch { }
            }
        }

        private void SaveCommittedTemplate(RhinoDoc doc, SizablePreset preset,
            List<Guid> arrayIds, List<Guid> sweepIds, Curve firstCurve)
        {
            // Captures a thumbnail into a temp folder, names the card the same way as
            // NextSizableName and adds it to the store with that thumbnail path; a failed capture
            // passes no thumbnail, and the folder is deleted in finally after Add has run.
            var thumbDir = Path.Combine(Path.GetTempPath(), "Welrolor_SizableTemplate",
                                        Guid.NewGuid().ToString("N"));
            string thumbnailPath = null;
            List<Guid> disposables = null;
            try
            {
                var ids = BuildThumbnailIds(doc, preset, arrayIds, sweepIds, firstCurve, out disposables, out var thumbCamDir);
                if (ids != null && ids.Count > 0)
                {
                    Directory.CreateDirectory(thumbDir);
                    thumbnailPath = Path.Combine(thumbDir, "thumb.png");
                    if (!SizableThumbnail.Capture(doc, ids, thumbnailPath, thumbCamDir, Vector3d.ZAxis))
                        thumbnailPath = null;
                }

                // Number from the templates whose names start with "Sizable".
                var sizableCount = SizableTemplateStore.Instance.Templates
                    .Count(t => t?.Name != null && t.Name.StartsWith("Sizable", StringComparison.OrdinalIgnoreCase));

                var tplName = "Sizable " + (sizableCount + 1);
                var saved = SizableTemplateStore.Instance.Add(tplName,
                    "Uncategorised", new List<string>(), preset, thumbnailPath);
                SizableTemplateStore.Instance.MarkCommittedThisSession(saved);
                if (saved != null)
                    RhinoApp.WriteLine("Sizable template '" + saved.Name + "' saved. Right-click its card to rename.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Template auto-save failed: " + ex.Message);
            }
            finally
            {
                DeleteDisposables(doc, disposables);
                try { if (Directory.Exists(thumbDir)) Directory.Delete(thumbDir, true); } catch { }
            }
        }

        // Shows the on-screen HUD and placement panel for the active preset.
        private void StartHud()
        {
            // Only during a session: makes sure the mouse hook and HUD exist, redraws the HUD and
            // shows the placement panel in the active view.
            if (!_session.IsActive) return;

            SizableHudMouseHook.EnsureCreated();

            SizableHudManager.EnsureCreated();
            SizableHudManager.Instance.RefreshForDraw();

            SizableElementUI.ShowForActive(RhinoDoc.ActiveDoc?.Views.ActiveView);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // Snapshot the preset on entry to a session; restore from the snapshot when the session
        // ends or is reverted.
        private string CreateSnapshot()
        {
            // Serializes the active preset with the type-aware settings to a uniquely named temp
            // file; no preset or a failure returns null, which RestoreSnapshot turns into clearing
            // the preset.
            try
            {
                if (Runtime.ActiveSizablePreset == null) return null;
                var path = Path.Combine(Path.GetTempPath(),
                    "welrolor_arraylib_snapshot_" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(
                    Runtime.ActiveSizablePreset, Newtonsoft.Json.Formatting.None, _snapSettings));
                return path;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("ArrayLibrary snapshot failed: " + ex.Message);
                return null;
            }
        }

        private void RestoreSnapshot(string path)
        {
            // Makes the preset read from the file active; the file is deleted after every attempt,
            // so each snapshot restores once and a second call finds no file and clears the active
            // preset. A failed parse logs and leaves the current preset in place.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Runtime.ActiveSizablePreset = null;
                return;
            }

            try
            {
                var restored = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<SizablePreset>(File.ReadAllText(path), _snapSettings);
                restored?.InitiateEventsAndBoundaries();
                Runtime.ActiveSizablePreset = restored;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("ArrayLibrary restore failed: " + ex.Message);
            }
            finally
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        // Modal text prompt; returns false when cancelled.
        private bool PromptName(string initial, out string name)
        {
            // Modal dialog returning the box text only when OK is clicked; Cancel or closing the
            // window leaves name as the initial value and returns false.
            name = initial ?? "";

            var box = new Eto.Forms.TextBox { Text = name, Width = 240 };
            box.SelectAll();
            var ok     = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel" };

            var layout = new DynamicLayout
            {
                Padding = new Eto.Drawing.Padding(12), Spacing = new Eto.Drawing.Size(6, 8)
            };
            layout.BeginVertical();
            layout.Add(new Eto.Forms.Label { Text = "Name:" });
            layout.Add(box);
            var buttons = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
            buttons.BeginHorizontal();
            buttons.Add(null, true);
            buttons.Add(cancel);
            buttons.Add(ok);
            buttons.EndHorizontal();
            layout.Add(buttons);
            layout.EndVertical();

            var dlg = new Dialog
            {
                Title     = "Template",
                Resizable = false,
                Content   = layout
            };
            dlg.DefaultButton = ok;
            dlg.AbortButton   = cancel;

            bool confirmed = false;
            string captured = name;
            ok.Click += (s, e)     => { captured = box.Text; confirmed = true;  dlg.Close(); };
            cancel.Click += (s, e) => { confirmed = false;  dlg.Close(); };

            // Bring the dialog to the front and focus the textbox the
            // moment it opens, so keyboard input goes straight to it.
            dlg.Shown += (s, e) =>
            {
                dlg.BringToFront();
                box.Focus();
            };

            dlg.ShowModal(_popup);

            name = captured;
            return confirmed;
        }

        /// <summary>
        /// Layout sizes in pixels shared by CreatePopup, BuildLibraryPanel and CentreOnRhinoWindow.
        /// </summary>
        private const int _popupHeight = 380;
        private const int _sidebarWidth = 165;
        private const int _libraryWidth = 420;
        /// <summary>
        /// Guide curves from Open, updated in place by the watcher; index 0 drives the session and
        /// the rest the extra previews, and _ids pairs with it by index.
        /// </summary>
        private List<Curve>               _curves;
        private List<Guid>                _ids;
        /// <summary>
        /// Preset currently subscribed for RenderChanged.
        /// </summary>
        private SizablePreset             _renderHooked;
        // Caps extra-guide rendering work; extra guides are display-only.
        private const int ExtraGuideBrepBudget = 400;
        private bool                      _committed;
        private string                    _snapshotPath;
        private bool                      _builderRoundTrip;   // library is between modeless windows
        /// <summary>
        /// Picked inputs from Open; ApplyInitProfiles and the proxy code read them, and the object
        /// ids are remapped as the document replaces objects.
        /// </summary>
        private Curve                     _initSweepProfile;
        private Point3d                   _initSweepBase;
        private List<Brep> _initArrayBreps;
        private Point3d                   _initArrayBase;
        private List<Guid>                _initArrayObjectIds;
        private Guid                      _initSweepObjectId;
        /// <summary>
        /// True when _initSweepObjectId is a proxy curve this library added rather than a picked
        /// object; such an id is dropped whenever proxies are cleared or the profile proxy is
        /// resynced.
        /// </summary>
        private bool           _sweepRefIsProxy;
        /// <summary>
        /// Sweep the current profile proxy was made for; SyncActiveSweepProfile skips the rebuild
        /// while the active sweep is still this one.
        /// </summary>
        private object         _sweepProxyOwner;
        private const int                 _templateTileSize      = 80;

        public ArrayLibrary() { }

        // Display-only overlay for geometry from extra guide curves. These breps are never
        // added to the document; the conduit just paints whatever the evaluation last returned.
        private class MultiGuidePreviewConduit : DisplayConduit
        {
            /// <summary>
            /// Breps to paint and their union box; the box stays Empty until a valid Brep is added.
            /// </summary>
            private readonly List<Brep> _breps = new List<Brep>();
            private BoundingBox _bbox = BoundingBox.Empty;
            private readonly DisplayMaterial _mat = new DisplayMaterial(System.Drawing.Color.FromArgb(190, 190, 185));

            /// <summary>
            /// Replaces the set, skipping nulls, and enables the conduit only when there is
            /// something to draw, so an empty update switches drawing off.
            /// </summary>
            public void SetBreps(IEnumerable<Brep> breps)
            {
                _breps.Clear();
                _bbox = BoundingBox.Empty;
                if (breps != null)
                    foreach (var b in breps)
                        if (b != null)
                        {
                            _breps.Add(b);
                            var bb = b.GetBoundingBox(false);
                            if (bb.IsValid) _bbox.Union(bb);
                        }
                Enabled = _breps.Count > 0;
            }

            public void Clear()
            {
                _breps.Clear();
                _bbox = BoundingBox.Empty;
                Enabled = false;
            }

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                // Adding the union box keeps the overlay inside the bounds the viewport uses for
                // its clipping planes.
                base.CalculateBoundingBox(e);
                if (_bbox.IsValid) e.IncludeBoundingBox(_bbox);
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                // Draws each Brep shaded with the light gray material and outlines it with dark
                // wires after the document objects.
                base.PostDrawObjects(e);
                foreach (var b in _breps)
                {
                    if (b == null) continue;
                    e.Display.DrawBrepShaded(b, _mat);
                    e.Display.DrawBrepWires(b, System.Drawing.Color.FromArgb(70, 70, 70), 1);
                }
            }
        }
    }
}
