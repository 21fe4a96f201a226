/*
 * Runs the hidden Sizable builder, a Rhino command that opens a topmost popup for editing the
 * shared Runtime.ActiveSizablePreset (its sweeps and arrays) against a guide curve that
 * SizableEditSession previews. RunCommand consumes one-shot requests from
 * Welrolor_SizableBuilderBridge and picks which preset to edit. It then snapshots that preset to a
 * temporary JSON file and starts the session with callbacks that restore the snapshot.
 * UpdateBuilderLayout and UpdatePropertyLayout rebuild the list and property panels from the
 * active preset, and binding changes feed UpdatePreview. The Commit button routes to one of five
 * targets (array curves, template, array edit, wall feature, custom asset), and each popup close
 * runs Close through Popup_Closing. The static _builderOpen flag refuses a second launch until
 * Popup_Closed clears it.
 */
using UI;
using Eto.Forms;
using Eto.Drawing;
using Newtonsoft.Json;
using ShapeUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Welrolor.AssetLibrary;
using Command = Rhino.Commands.Command;

namespace Welrolor
{
    /// <summary>
    /// Hidden keeps the command out of command-line completion, Transparent lets it run while
    /// another command is active, and DoNotRepeat stops a bare Enter from launching it again.
    /// </summary>
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
    public class Welrolor_SizableBuilder : Command
    {
        /// <summary>
        /// Created by CreatePopup and replaced on each launch. Its Closing event runs Close, and
        /// its Closed event clears the open flag and may reopen the asset library.
        /// </summary>
        public UI.Popup Popup;
        private SizablePreset _previousActiveTag;

        /// <summary>
        /// Reads straight through to the shared Runtime slot, so any code that reassigns
        /// Runtime.ActiveSizablePreset changes what every method here sees through this property.
        /// </summary>
        public SizablePreset ActiveSizablePreset { get => Runtime.ActiveSizablePreset; }

        // In-place editing session (snapshot + shown guide ghost). See SizableEditSession.
        public SizableEditSession EditSession = new SizableEditSession();
        /// <summary>
        /// Last title chosen by UpdatePopupTitle, kept even while Popup is null.
        /// </summary>
        string _activeSizableTitle = "Sizable";
        Panel _propertyPanel = new Panel();
        Panel _builderPanel = new Panel();
        /// <summary>
        /// _popupHeight sizes every column and, plus 110, sets the popup's client height: 380 + 110
        /// = 490 pixels.
        /// </summary>
        int _popupHeight = 380;
        int _presetPanelHeight = 150;
        int _builderPanelHeight = 210;
        /// <summary>
        /// The builder and property column widths; the expanded builder host is their sum plus 16,
        /// so 160 + 350 + 16 = 526 pixels.
        /// </summary>
        int _rightLayoutWidth = 350;
        int _leftLayoutWidth = 160;
        /// <summary>
        /// CreatePopup sets this to 275 before the template panel is built, so the sizes derived
        /// from it use 275 once a popup exists.
        /// </summary>
        int _libraryLayoutWidth = 235;
        /// <summary>
        /// Buttons in the property panel are _rightLayoutWidth minus this minus 12 wide, so 350 -
        /// 80 - 12 = 258 pixels. _rightLayoutLabelWidth is the fixed width of each slider caption.
        /// </summary>
        int _rightLayoutSpacingWidth = 80;
        int _rightLayoutLabelWidth = 60;

        // Asset this session is editing (set when loading an existing sizable asset).
        Asset _editAsset = null;
        // Builder panel expanded state.
        static bool _builderExpanded = false;
        // Feature being re-edited when launched from a wall feature (null for the Asset Library flow).
        FeatureBase _editFeature = null;
        /// <summary>
        /// Decided once in RunCommand and read by Popup_Closed, which clears it before running the
        /// asset library command. PickFromOpenAsset forces it on.
        /// </summary>
        bool _openLibraryOnClose;
        /// <summary>
        /// Set by the constructor to the most recently constructed command object, so other code
        /// can reach the builder without holding a reference.
        /// </summary>
        public static Welrolor_SizableBuilder Instance { get; private set; }

        // Integrated template library column.
        bool _showLibraryColumn = true;
        /// <summary>
        /// Grid of the template library column. It stays null when the column is not built, which
        /// is why RefreshSizableLibrary and the Shown handler test it.
        /// </summary>
        TemplateGrid _sizableGrid;
        /// <summary>
        /// The search text, category key and checked tags; RefreshSizableLibrary passes all three
        /// to the template store query.
        /// </summary>
        string _tplSearch = "";
        string _tplCategory = "All";
        readonly HashSet<string> _tplTags = new HashSet<string>();
        /// <summary>
        /// One toggle binding per category key, used to make the category rows behave as a
        /// single-choice group.
        /// </summary>
        readonly Dictionary<string, BooleanBinding> _tplCategoryBindings = new();
        readonly List<BooleanBinding> _tplTagBindings = new();
        /// <summary>
        /// True while the Clear action unchecks every tag, so each checkbox handler skips its own
        /// refresh and a single refresh runs afterwards.
        /// </summary>
        bool _tplBulkTagUpdate;
        /// <summary>
        /// Static, so it spans command instances. RunCommand sets it, Popup_Closed clears it and
        /// IsOpen exposes it; while it is true, RunCommand refuses to start another session.
        /// </summary>
        static bool _builderOpen;

        /// <summary>
        /// Panel holding the builder and property columns; ToggleBuilderExpanded hides it and
        /// shrinks it to zero width when collapsed.
        /// </summary>
        Panel _builderHost;
        UI.SplitDivider _divider;
        const int _sidebarWidth = 165;

        // Welrolor_Array multi-curve mode state.
        bool _arrayMode;
        /// <summary>
        /// One-shot guard for TryCommitArray, so the commit key and the Commit button cannot bake
        /// the curves twice. Each launch resets it.
        /// </summary>
        bool _arrayCommitted;
        /// <summary>
        /// Curves taken from the bridge in array mode. On commit, each non-null curve gets its own
        /// bake, and the first one is also the preview guide.
        /// </summary>
        List<Curve> _arrayCurves;
        List<Guid> _arrayCurveIds;
        // The guide handed to the session on opening (null: the session lays its own).
        Curve _openingGuide;

        bool _templateImported;
        /// <summary>
        /// Set from the bridge when the builder opens for a new template; Commit then saves to the
        /// template store instead of the asset library.
        /// </summary>
        bool _templateSaveMode;
        /// <summary>
        /// Set from the bridge when the builder opens to edit a host array's sizable; Commit then
        /// leaves a copy in the bridge's EditedPreset.
        /// </summary>
        bool _arrayEditMode;

        /// <summary>
        /// Only records this object in Instance; all session set-up waits for RunCommand.
        /// </summary>
        public Welrolor_SizableBuilder()
        {
            Instance = this;
        }
        public override string EnglishName => "Welrolor_SizableBuilder";
        public static bool IsOpen => _builderOpen;
        /// <summary>
        /// Builds a preset with one default sweep and one default array. CreateDefaultArray reads
        /// EditSession.GuideCurve first, then _openingGuide, then the session's default guide. So a
        /// preset made before the session starts takes its array defaults from the curve the
        /// session is about to use.
        /// </summary>
        SizablePreset NewPreset()
        {
            // A brand-new preset comes with a default sweep and a default array.
            SizablePreset p = new SizablePreset { Name = new StringBinding("Sizable") };
            p.AddSweep(CreateDefaultSweep(p));
            p.AddArray(CreateDefaultArray(p));
            return p;
        }

        /// <summary>
        /// Order matters here. Pending requests are consumed first, the snapshot is taken before
        /// the active preset is replaced, the popup is built only once a preset with an active
        /// object exists, and the edit session starts only after the popup.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Without a license the command returns before touching any state, so pending bridge
            // requests stay queued.
            if (!ShapePlugin.LicenseCheck) return Result.Cancel;
            // Runs once per process. It captures the main window and its MDIClient child for the
            // UI library and gives it a way to return focus to the main window;
            // Interface.UIInitiated stops later runs from repeating this.
            if (!Interface.UIInitiated)
            {
                UI.Settings.Instance.General.MainWindowHandle = RhinoApp.MainWindowHandle();
                UI.Settings.Instance.General.MainWindow = new System.Windows.Win32Window(UI.Settings.Instance.General.MainWindowHandle);
                IntPtr mdiClientHandle = Win32Helpers.FindChildWindow(RhinoApp.MainWindowHandle(), "MDIClient");
                UI.Settings.Instance.General.ViewportWindow = new System.Windows.Win32Window(mdiClientHandle);
                UI.Settings.Instance.General.ViewportWindowHandle = mdiClientHandle;
                UI.Settings.Instance.Events.FocusToMainWindow = () => Rhino.RhinoApp.SetFocusToMainWindow();
                Interface.UIInitiated = true;
            }
            // Import the shipped Sizable templates into the user library.
            if (!_templateImported) SizableTemplateStore.Instance.LoadShippedTemplates();

            // Paired with EndFreezeAllDraggableLayoutSelection in Close.
            Interface.FreezeAllDraggableLayoutSelection();
            if (_builderOpen)
            {
                // The open session keeps its own state. The pending requests are cleared so a
                // refused launch leaves none of them waiting for the next run.
                Welrolor_SizableBuilderBridge.PendingFeature = null;
                Welrolor_SizableBuilderBridge.PendingGuideCurve = null;
                Welrolor_SizableBuilderBridge.PendingEditAsset = null;
                Welrolor_SizableBuilderBridge.PendingArrayCurves = null;
                Welrolor_SizableBuilderBridge.PendingArrayCurveIds = null;
                Welrolor_SizableBuilderBridge.PendingTemplateSave = false;
                Welrolor_SizableBuilderBridge.SuppressLibraryReturn = false;
                Welrolor_SizableBuilderBridge.PendingArrayEdit = false;
                return Result.Cancel;   // already open
            }
            // Each pending value is read and then cleared, so a request belongs to this run alone
            // and cannot resurface on the next launch.
            _editFeature = Welrolor_SizableBuilderBridge.PendingFeature;
            var claimedGuide = Welrolor_SizableBuilderBridge.PendingGuideCurve;
            Welrolor_SizableBuilderBridge.PendingFeature = null;
            Welrolor_SizableBuilderBridge.PendingGuideCurve = null;
            _editAsset = Welrolor_SizableBuilderBridge.PendingEditAsset;
            Welrolor_SizableBuilderBridge.PendingEditAsset = null;

            // Welrolor_Array multi-curve mode
            _arrayCurves = Welrolor_SizableBuilderBridge.PendingArrayCurves;
            _arrayCurveIds = Welrolor_SizableBuilderBridge.PendingArrayCurveIds;
            Welrolor_SizableBuilderBridge.PendingArrayCurves = null;
            Welrolor_SizableBuilderBridge.PendingArrayCurveIds = null;
            // A null or empty curve list leaves array mode off, and the claimed single guide is
            // used instead.
            _arrayMode = _arrayCurves != null && _arrayCurves.Count > 0;
            // Array mode previews on the first captured curve only.
            _openingGuide = _arrayMode ? _arrayCurves[0] : claimedGuide;
            // Reset so a commit guard left over from an earlier array session does not block this
            // one.
            _arrayCommitted = false;

            // "Add" in the sizable library landed us here to build a new sizable template.
            _templateSaveMode = Welrolor_SizableBuilderBridge.PendingTemplateSave;
            Welrolor_SizableBuilderBridge.PendingTemplateSave = false;
            // Cleared at launch, so after this session the field holds either the id of a template
            // that CommitSizableToTemplate saved during it, or null.
            Welrolor_SizableBuilderBridge.LastSavedTemplateId = null;

            // The caller may ask not to return to the asset library on close.
            bool suppressLibrary = Welrolor_SizableBuilderBridge.SuppressLibraryReturn;
            Welrolor_SizableBuilderBridge.SuppressLibraryReturn = false;

            // Arrives from the canvas "Edit Array (Sizable)" button (boundary array mode).
            _arrayEditMode = Welrolor_SizableBuilderBridge.PendingArrayEdit;
            Welrolor_SizableBuilderBridge.PendingArrayEdit = false;

            // Only Popup_Closed clears this flag, so it stays set for the popup's whole life.
            _builderOpen = true;
            _showLibraryColumn = false;
            // Example: a launch from the asset library with no feature, no curves and no
            // suppression gives true, and the library reopens on close. A feature edit or array
            // mode gives false.
            _openLibraryOnClose = _editFeature == null && !_arrayMode && !suppressLibrary;
            // Taken before any branch below replaces the active preset, so the cancel callbacks
            // restore what was active at launch. It returns null when no preset was active or the
            // write failed, and a restore with null clears the active preset.
            string snapshotPath = CreatePresetSnapshot();

            // Branch order sets priority. A feature edit wins even when an asset is also pending,
            // and that asset is then loaded through the bridge. Next comes an asset edit, then the
            // preset left active by an earlier session, and last a new default preset.
            if (_editFeature != null)
            {
                // Re-editing a wall feature's sizable: separate copy with the guide seeded.
                SizablePreset sp = (_editAsset != null)
                    ? Welrolor_SizableBuilderBridge.LoadPreset(_editAsset)
                    : _editFeature.SizablePreset != null ? new SizablePreset(_editFeature.SizablePreset) : NewPreset();
                // If the bridge load returned null, the code falls back to a copy of the feature's
                // own preset, or to a fresh one. A copy is used so the feature is untouched until
                // CommitSizableToWall.
                if (sp == null)
                    sp = _editFeature.SizablePreset != null ? new SizablePreset(_editFeature.SizablePreset) : NewPreset();
                // This activation sequence is shared with the other branches: publish to Runtime,
                // wire events, call Select(false), make sure a sweep or array is active, then
                // rebuild the list and property panels.
                Runtime.ActiveSizablePreset = sp;
                sp.InitiateEventsAndBoundaries();
                sp.Select(false);
                Runtime.ActiveSizablePreset?.EnsureActiveObject();
                UpdateBuilderLayout();
            }
            else if (_editAsset != null)
            {
                // Edit an existing sizable asset: load its preset.
                SizablePreset loaded = LoadSizableAssetPreset(_editAsset);
                if (loaded != null)
                {
                    Runtime.ActiveSizablePreset = loaded;
                    loaded.InitiateEventsAndBoundaries();
                    loaded.Select(false);
                    Runtime.ActiveSizablePreset?.EnsureActiveObject();
                    UpdateBuilderLayout();
                }
                else
                {
                    // The asset's file could not be read, so the session forgets the asset and
                    // starts a new preset. A later commit then saves a new asset instead of
                    // overwriting.
                    _editAsset = null;
                    AddPreset();
                }
            }
            else if (Runtime.ActiveSizablePreset != null)
            {
                // Reuses the preset still active from a previous session, with its sweeps and
                // arrays.
                Runtime.ActiveSizablePreset.Select(false);
                Runtime.ActiveSizablePreset?.EnsureActiveObject();
                UpdateBuilderLayout();
            }
            else
            {
                AddPreset();
            }

            // Safety net after all branches: if no sweep or array ended up active, a fresh default
            // preset replaces the current one. AddPreset clears _editAsset, so in that case an
            // asset edit turns into saving a new asset.
            if (Runtime.ActiveSizablePreset?.ActiveObjectBase == null)
                AddPreset();
            // A template launch discards whatever was loaded above and seeds from the 'Default'
            // template. The snapshot still holds the preset that was active before the launch.
            if (_templateSaveMode)
                SeedFromDefaultOrNew();
            // Built after the preset is settled, because the popup's panels are laid out from it.
            CreatePopup();

            // Seeding from the curve happens only for a single claimed guide.
            var initialCurve = _openingGuide;
            // In array mode the first curve is still passed to the session, but seed is false;
            // only a single claimed guide seeds the preset.
            bool seed = !_arrayMode && initialCurve != null;
            // Both callbacks restore from the same snapshot file. The boolean arguments are
            // positional: the four after seed are on only outside array mode, and the last is on
            // only in it.
            EditSession.Begin(doc, () => RestorePresetSnapshot(snapshotPath),
                              () => RestorePresetSnapshot(snapshotPath),
                              initialCurve,
                              seed,
                              !_arrayMode,
                              !_arrayMode,
                              !_arrayMode,
                              !_arrayMode,
                              _arrayMode);

            // Array mode adds keyboard shortcuts. Moving the mouse over the popup focuses it, the
            // key hook listens only while the cursor is inside, the commit key bakes all curves
            // and escape runs Close.
            if (_arrayMode)
            {
                Popup.MouseMove += Popup_GotFocus;
                Popup.MouseEnter += Popup_MouseEnter;
                Popup.MouseLeave += Popup_MouseLeave;
                SizableArrayKeyHook.OnCommitKey = () => TryCommitArray();
                SizableArrayKeyHook.OnEscapeKey = () => Close();
                SizableArrayKeyHook.Install();
            }

            // Builds the first preview; StartSizableHud shows the HUD only if the session became
            // active.
            UpdateDisplay(resetCamera: true);
            StartSizableHud();
            return Result.Success;
        }
        /// <summary>
        /// Pauses the array key hook once the cursor leaves the popup, so keys typed elsewhere are
        /// not taken as commit or escape.
        /// </summary>
        void Popup_MouseLeave(object sender, MouseEventArgs e)
        {
            SizableArrayKeyHook.PauseListening();
        }
        void Popup_MouseEnter(object sender, MouseEventArgs e)
        {
            SizableArrayKeyHook.ResumeListening();
        }
        /// <summary>
        /// Attached to MouseMove in array mode, so hovering focuses the popup; the HasFocus test
        /// keeps repeated moves from refocusing it.
        /// </summary>
        void Popup_GotFocus(object sender, EventArgs e)
        {
            if (!Popup.HasFocus)
                Popup.Focus();
        }
        // Save the current sizable into the custom asset library (new asset). Returns true on success.
        bool CommitSizableToAsset()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;
            var preset = Runtime.ActiveSizablePreset;
            if (preset == null) { RhinoApp.WriteLine("No sizable to commit."); return false; }
            var guide = EditSession.GuideCurve;
            if (guide == null) { RhinoApp.WriteLine("No guide curve."); return false; }

            // Anchors are captured against the guide before baking and serializing, so the saved
            // preset carries its phase relative to the curve.
            CaptureArrayPhases();
            // Redraw is off while baking; the finally turns it back on and redraws even if Bake
            // throws.
            doc.Views.RedrawEnabled = false;
            List<Guid> ids;
            try
            {
                ids = SizableBake.Bake(doc, preset, guide);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Sizable build failed: " + ex.Message);
                return false;
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            // An empty bake returns false before any prompt or file write, and the builder stays
            // open.
            if (ids == null || ids.Count == 0) { RhinoApp.WriteLine("Sizable produced no geometry to save."); return false; }

            // Editing an existing sizable: keep its name and file path — only refresh the
            // geometry/thumbnail in place.
            string name;
            // An edited asset keeps its name, and no prompt is shown.
            if (_editAsset != null)
                name = _editAsset.Name;
            else
            {
                // Cancelling the name prompt deletes the objects just baked and returns false, so
                // the builder stays open.
                if (!PromptSizableName("Sizable", out name))
                {
                    CleanupIds(doc, ids);
                    return false;
                }
                // A blank or whitespace name falls back to 'Sizable'.
                if (string.IsNullOrWhiteSpace(name)) name = "Sizable";
            }

            string json;
            try { json = SizableSerialization.Serialize(preset); }
            catch (Exception ex) { RhinoApp.WriteLine("Sizable serialize failed: " + ex.Message); CleanupIds(doc, ids); return false; }
            // A failed or empty serialization also removes the baked objects before returning.
            if (string.IsNullOrEmpty(json)) { CleanupIds(doc, ids); return false; }

            // Each commit gets its own folder under the temp path, named by a 32-hex-digit GUID,
            // which keeps files from different commits apart; the outer finally deletes it.
            string tempDir = Path.Combine(Path.GetTempPath(), "Welrolor_SizableAsset", Guid.NewGuid().ToString("N"));
            string pngPath = Path.Combine(tempDir, "thumb.png");
            try
            {
                Directory.CreateDirectory(tempDir);
                // The HUD is hidden only while the thumbnail is captured, and the inner finally
                // shows it again even if the capture throws.
                EditSession.SetHudVisible(false);
                bool thumb;
                try { thumb = SizableThumbnail.Capture(doc, ids, pngPath); }
                finally
                {
                    EditSession.SetHudVisible(true);
                }

                // For an edited asset, an in-place update is tried first. When it fails, the code
                // falls through and creates a new asset with the same name.
                if (_editAsset != null && UpdateExistingSizableAsset(_editAsset, name, json, thumb ? pngPath : null))
                {
                    RhinoApp.WriteLine("Sizable '" + name + "' updated.");
                    return true;
                }
                if (_editAsset != null)
                    RhinoApp.WriteLine("In-place update of '" + name + "' failed — saving a new copy instead.");

                // Only the new-asset path writes the JSON to a file here; the in-place update
                // writes directly into the asset's folder.
                string jsonPath = Path.Combine(tempDir, "preset.json");
                File.WriteAllText(jsonPath, json);

                // Detect the newly created asset's folder (not in the pre-list) so its
                // origin flag can be written right afterwards.
                var before = AssetStore.Custom.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance)
                    .Select(a => a.FolderPath).Where(p => !string.IsNullOrEmpty(p)).ToHashSet();
                // The asset is created in 'Uncategorised' with no tags and one variant made of the
                // name, the thumbnail (null when capture failed) and the JSON path. Its folder is
                // found by comparing the custom library's folder paths before and after creation
                // and taking the first new one.
                AssetStore.Custom.CreateAsset(name, "Uncategorised", new List<string> { },
                    new[] { (name, thumb ? pngPath : null, jsonPath) });
                // If no new folder appears, created is null and is passed on to
                // WriteAssetOriginFlag as is.
                var created = AssetStore.Custom.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance)
                    .FirstOrDefault(a => !string.IsNullOrEmpty(a.FolderPath) && !before.Contains(a.FolderPath));
                Welrolor_AssetMetadata.WriteAssetOriginFlag(created, false);

                RhinoApp.WriteLine("Sizable '" + name + "' saved to the custom asset library.");
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Sizable commit failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit from the try, success or failure. Deletion errors are
                // swallowed, so cleanup cannot change the method's result.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
        }
        // Commit a wall-feature sizable: store a copy of the preset on the feature.
        // Returns true on success.
        bool CommitSizableToWall()
        {
            var preset = Runtime.ActiveSizablePreset;
            if (preset == null || _editFeature == null) return false;
            // A copy is stored, so further edits to the active preset do not change the feature's
            // preset; the copy gets its own events and boundaries.
            _editFeature.SizablePreset = new SizablePreset(preset);
            _editFeature.SizablePreset.InitiateEventsAndBoundaries();
            return true;
        }
        // 'Edit Array (Sizable)' mode: hand the edited preset back to the host array
        // session. Returns true to close.
        bool CommitSizableToArrayEdit()
        {
            var preset = Runtime.ActiveSizablePreset;
            if (preset == null) return false;
            // Leaves a copy on the bridge for the same reason as the wall commit: later changes to
            // the active preset do not reach it.
            Welrolor_SizableBuilderBridge.EditedPreset = new SizablePreset(preset);
            return true;
        }
        // "Add" from the template library: save the sizable into the user library.
        bool CommitSizableToTemplate()
        {
            // Unlike the asset commit, this method asks for the name before baking, and a failed
            // or empty bake does not stop the save; the template is then stored without a
            // thumbnail.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;
            var preset = Runtime.ActiveSizablePreset;
            if (preset == null) { RhinoApp.WriteLine("No sizable to save."); return false; }
            var guide = EditSession.GuideCurve;
            if (guide == null) { RhinoApp.WriteLine("No guide curve."); return false; }

            CaptureArrayPhases();
            if (!PromptSizableName("Template", out var name)) return false;
            if (string.IsNullOrWhiteSpace(name)) name = "Sizable";

            List<Guid> ids = null;
            doc.Views.RedrawEnabled = false;
            try { ids = SizableBake.Bake(doc, preset, guide); }
            catch (Exception ex) { RhinoApp.WriteLine("Sizable build failed: " + ex.Message); }
            finally { doc.Views.RedrawEnabled = true; doc.Views.Redraw(); }

            string tempDir = Path.Combine(Path.GetTempPath(), "Welrolor_SizableTemplate", Guid.NewGuid().ToString("N"));
            string pngPath = null;
            try
            {
                if (ids != null && ids.Count > 0)
                {
                    Directory.CreateDirectory(tempDir);
                    pngPath = Path.Combine(tempDir, "thumb.png");
                    EditSession.SetHudVisible(false);
                    bool ok;
                    try { ok = SizableThumbnail.Capture(doc, ids, pngPath); }
                    finally { EditSession.SetHudVisible(true); }
                    // A failed capture clears the path, so the store gets no thumbnail rather than
                    // a path to a missing file.
                    if (!ok) pngPath = null;
                }
                // The stored template's id is left on the bridge; a null result from Add stores
                // null.
                var t = SizableTemplateStore.Instance.Add(name, "Uncategorised", new List<string>(), preset, pngPath);
                Welrolor_SizableBuilderBridge.LastSavedTemplateId = t?.Id;
                RhinoApp.WriteLine("Sizable template '" + name + "' saved.");
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Template save failed: " + ex.Message);
                return false;
            }
            finally
            {
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
        }
        // Seed a fresh sizable from the 'Default' template (or a plain preset if that
        // template is missing) so the + flow never shows a blank panel.
        void SeedFromDefaultOrNew()
        {
            // Seeds from the 'Default' template. Lookup errors are swallowed and fall back to
            // NewPreset, and _editAsset is cleared so the later commit cannot overwrite an asset.
            SizablePreset p = null;
            try
            {
                // The name match ignores case, so 'default' also matches, and the first match
                // wins.
                var tpl = SizableTemplateStore.Instance.Templates.FirstOrDefault(t => string.Equals(t.Name, "Default", StringComparison.OrdinalIgnoreCase));
                if (tpl != null) p = SizableTemplateStore.Instance.LoadPreset(tpl);
            }
            catch { }
            if (p == null) p = NewPreset();
            _editAsset = null;
            Runtime.ActiveSizablePreset = p;
            p.InitiateEventsAndBoundaries();
            p.Select(false);
            Runtime.ActiveSizablePreset?.EnsureActiveObject();
            UpdateBuilderLayout();
            UpdateDisplay(resetCamera: true);
        }
        /// <summary>
        /// The flag is set first and both key callbacks are cleared, so a second commit key or
        /// click returns at once.
        /// </summary>
        void TryCommitArray()
        {
            if (_arrayCommitted) return;
            _arrayCommitted = true;
            SizableArrayKeyHook.OnCommitKey  = null;
            SizableArrayKeyHook.OnEscapeKey  = null;
            CommitSizableToArrayCurves();
        }
        // Apply the built sizable to every captured curve.
        void CommitSizableToArrayCurves()
        {
            // The preset is copied and its anchors captured before the session ends and the popup
            // closes, while the guide is still available. Closing runs Close, which ends the
            // session again without commit, so the bakes below use only this copy.
            var preset = Runtime.ActiveSizablePreset != null ? new SizablePreset(Runtime.ActiveSizablePreset) : null;
            var curves = _arrayCurves;
            CaptureArrayPhases(preset);
            EditSession.End(commit: true);
            Popup?.Close();

            // When there is nothing to apply, the popup stays closed, because the session was
            // already ended above.
            if (preset == null || curves == null || curves.Count == 0) { RhinoApp.WriteLine("Welrolor_Array: nothing to apply."); return; }
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            preset.InitiateEventsAndBoundaries();
            int created = 0;
            doc.Views.RedrawEnabled = false;
            try
            {
                // One bake per curve with the same preset. Null curves are skipped, and an
                // exception stops the remaining curves but keeps the objects already baked.
                foreach (var crv in curves)
                {
                    if (crv == null) continue;
                    var ids = SizableBake.Bake(doc, preset, crv);
                    if (ids != null) created += ids.Count;
                }
            }
            catch (Exception ex) { RhinoApp.WriteLine("Welrolor_Array build failed: " + ex.Message); }
            finally { doc.Views.RedrawEnabled = true; doc.Views.Redraw(); }
            // The curve count includes skipped null curves. For example, three curves with one
            // null and four objects per bake print 3 curve(s) and 8 object(s).
            RhinoApp.WriteLine($"Welrolor_Array: applied to {curves.Count} curve(s), {created} object(s) created.");
        }
        // Hand the feature back to the bridge, close, and reopen the asset library with
        // the sizable filter set.
        void PickFromOpenAsset()
        {
            // The feature and a duplicate of its custom curve are queued again, so the next
            // builder launch reopens on the same feature with the same guide.
            Welrolor_SizableBuilderBridge.PendingFeature = _editFeature;
            Welrolor_SizableBuilderBridge.PendingGuideCurve = _editFeature?.CustomCurve?.CurveGeometry?.DuplicateCurve();
            Welrolor_AssetLibrary.PendingSizableFilter = true;
            // Forced on, so Popup_Closed reruns the asset library even for a feature edit, which
            // normally does not go back there.
            _openLibraryOnClose = true;
            EditSession.End(commit: false);
            Popup?.Close();
        }
        void Popup_Closed(object sender, EventArgs e)
        {
            // Cleared here, after Popup_Closing has already run Close, so a new launch is accepted
            // only after teardown.
            _builderOpen = false;
            if (!_openLibraryOnClose) return;   // array or feature edit — no library return
            _openLibraryOnClose = false;
            // The flag is cleared before the library command runs, and failures are ignored so
            // closing cannot throw.
            try { RhinoApp.RunScript("Welrolor_AssetLibrary", false); } catch { }
        }
        /// <summary>
        /// Builds the template library column: a fixed-width sidebar beside a scrolling grid whose
        /// activate, add and context events load, save or edit templates.
        /// </summary>
        Control BuildSizableTemplatePanel()
        {
            // Template grid hosted in a fixed-height scroll viewport.
            _sizableGrid = new TemplateGrid { ActivateOnSingleClick = true, ShowAddCard = true };
            _sizableGrid.SetTileSize(110);
            _sizableGrid.TemplateActivated += (s, t) => LoadTemplateIntoBuilder(t);
            _sizableGrid.AddRequested += (s, e) => OnAddTemplate();
            _sizableGrid.TemplateContextRequested += (s, t) => OnTemplateContext(t);

            // Gives 380 - 38 = 342 pixels of grid viewport, and never less than 40.
            int viewportHeight = Math.Max(40, _popupHeight - 38);   // search row + top pad
            var scroll = new ScrollablePanel(_sizableGrid, viewportHeight)
            {
                Height = viewportHeight,
                DrawBackground = false
            };
            // The width falls back from the scroll panel to its parent, then to
            // _libraryLayoutWidth - 16. It then loses 8 and is kept at 220 or more. With no real
            // sizes yet and a width of 275, this gives 259 - 8 = 251.
            Action updateGridWidth = () =>
            {
                int w = scroll.Width;
                if (w <= 0 && scroll.Parent != null) w = scroll.Parent.Width;
                if (w <= 0) w = _libraryLayoutWidth - 16;
                w = Math.Max(220, w - 8);
                _sizableGrid.SetViewportWidth(w);
            };
            scroll.SizeChanged += (s, e) => updateGridWidth();
            // Sidebar + grid, no preview column.
            var content = new DynamicLayout { Spacing = new Size(0, 4), Padding = new Padding(0, 4, 0, 0) };
            content.BeginVertical();
            content.Add(SectionHeader("Templates"), yscale: false);
            content.Add(scroll, yscale: true);
            content.EndVertical();

            var outer = new DynamicLayout { Spacing = new Size(6, 0) };
            outer.BeginHorizontal();
            outer.Add(new UI.BorderedPanel(BuildTemplateSidebar())
            {
                Width  = _sidebarWidth,
                Height = _popupHeight
            }, xscale: false);
            outer.Add(new Panel
            {
                Content = content,
                Width   = _libraryLayoutWidth,
                Height  = _popupHeight
            }, xscale: false);
            outer.EndHorizontal();

            RefreshSizableLibrary();
            // Deferred viewport width fix once the layout has real sizes.
            Eto.Forms.Application.Instance.AsyncInvoke(() => { updateGridWidth(); RefreshSizableLibrary(); });
            return outer;
        }
        /// <summary>
        /// Filters by search text, category and tags; the null test makes this do nothing when no
        /// grid was built.
        /// </summary>
        void RefreshSizableLibrary()
        {
            var list = SizableTemplateStore.Instance
                .Query(_tplSearch, _tplCategory, _tplTags).ToList();
            _sizableGrid?.SetTemplates(list);
        }
        /// <summary>
        /// A template whose preset fails to load does nothing. Otherwise it replaces the active
        /// preset without a new snapshot, so Cancel still restores the launch state, and the
        /// builder column is expanded if it was collapsed.
        /// </summary>
        void LoadTemplateIntoBuilder(SizableTemplate t)
        {
            var p = SizableTemplateStore.Instance.LoadPreset(t);
            if (p == null) return;
            Runtime.ActiveSizablePreset = p;
            p.InitiateEventsAndBoundaries();
            p.Select(false);
            Runtime.ActiveSizablePreset?.EnsureActiveObject();
            UpdatePopupTitle(t?.Name);
            UpdateBuilderLayout();
            UpdateDisplay(resetCamera: true);
            if (!_builderExpanded) ToggleBuilderExpanded();
        }

        // Sidebar: search box + categories rail.
        Control BuildTemplateSidebar()
        {
            // Both binding collections are cleared because the rows are rebuilt, and old bindings
            // would otherwise stay in the single-choice group.
            _tplCategoryBindings.Clear();
            _tplTagBindings.Clear();
            var sidebar = new DynamicLayout
            {
                Padding = new Padding(6, 6),
                Spacing = new Size(0, 6)
            };
            sidebar.BeginVertical();

            var search = new SearchBox { PlaceholderText = "Search", Text = _tplSearch };
            search.TextChanged += (s, e) => { _tplSearch = search.Text ?? ""; RefreshSizableLibrary(); };
            sidebar.Add(search);

            // Categories take 55% of the rail when there are tags.
            bool hasTags = SizableTemplateStore.Instance.TagFacets().Count > 0;
            // The rail budget is max(120, 380 - 90) = 290. With tags, the categories get (int)(290
            // * 0.55) = 159 pixels, otherwise all 290.
            int railBudget = Math.Max(120, _popupHeight - 90);
            int catHeight = hasTags ? (int)(railBudget * 0.55) : railBudget;

            sidebar.Add(SectionHeader("Categories"), yscale: false);
            sidebar.Add(BuildTemplateCategories(catHeight), yscale: false);
            sidebar.Add(null, yscale: true);
            sidebar.EndVertical();
            return sidebar;
        }
        /// <summary>
        /// Each root yields an 'All' row with the root's count, then its children indented 14
        /// pixels. Rows are keyed in _tplCategoryBindings, so a repeated key keeps only the latest
        /// row's binding.
        /// </summary>
        Control BuildTemplateCategories(int height)
        {
            var col = new DynamicLayout { Spacing = new Size(0, 1) };
            col.BeginVertical();
            foreach (var root in SizableTemplateStore.Instance.Categories())
            {
                col.Add(TemplateCategoryRow("All", $"All ({root.Count})", 0));
                foreach (var child in root.Children)
                    col.Add(TemplateCategoryRow(child.Name, $"{child.Name} ({child.Count})", 14));
            }
            col.Add(null, yscale: true);
            col.EndVertical();
            // Reselects the saved category, or 'All' when that key has no row. Setting Active
            // fires the row handler, which records the key and refreshes the grid.
            if (_tplCategoryBindings.TryGetValue(_tplCategory, out var b)) b.Active = true;
            else if (_tplCategoryBindings.TryGetValue("All", out var ab)) ab.Active = true;
            return new Scrollable
            {
                Content = col,
                Border  = BorderType.None,
                ExpandContentWidth = false,
                Height  = height
            };
        }
        /// <summary>
        /// Rows act as radio buttons through their shared binding dictionary.
        /// </summary>
        UI.CustomButton TemplateCategoryRow(string key, string text, int indent)
        {
            var binding = new BooleanBinding { Active = false };
            binding.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active)) return;
                // Turning off the only active row switches it back on. That re-entrant change runs
                // the branch below, which records the key again and refreshes.
                if (!binding.Active)
                {
                    if (!_tplCategoryBindings.Values.Any(b => b.Active)) binding.Active = true;
                    return;
                }
                // Switching the other rows off fires their handlers with Active false. Because
                // this row is already on, none of them turns itself back on.
                foreach (var kv in _tplCategoryBindings)
                    if (!ReferenceEquals(kv.Value, binding) && kv.Value.Active) kv.Value.Active = false;
                _tplCategory = key;
                RefreshSizableLibrary();
            };
            _tplCategoryBindings[key] = binding;
            var label = new LabelBuilder(text).AddStyle(LabelFont.Small)
                        .SetTextColor(Color.FromGrayscale(0.2f)).Build();
            var body  = new DynamicLayout { Padding = new Padding(6 + indent, 4, 6, 4) };
            body.BeginHorizontal();
            body.Add(label); body.Add(null, true);
            body.EndHorizontal();
            return new CustomButtonBuilder(body, binding)
                .SetStyle(VisualStyle.ListItem)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .EnableToggleMode(true)
                .Build();
        }
        // Tags: 'Clear' header + checkboxes with counts, clipped to its rail.
        Control BuildTemplateTags(int height)
        {
            var header = new DynamicLayout { Padding = new Padding(0, 4, 0, 2) };
            header.BeginHorizontal();
            header.Add(SectionHeader("Tags"));
            header.Add(null, true);
            var clear = new LabelBuilder("Clear").AddStyle(LabelFont.Small)
                        .SetTextColor(Eto.Drawing.Colors.Gray).Build();
            header.Add(new CustomButtonBuilder(clear)
                .SetStyle(VisualStyle.ListItem).SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .SetClickAction(_ =>
                {
                    // The bulk flag makes each binding's handler skip its own refresh, so there is
                    // one refresh instead of one per tag.
                    _tplBulkTagUpdate = true;
                    _tplTags.Clear();
                    foreach (var t in _tplTagBindings) t.Active = false;
                    _tplBulkTagUpdate = false;
                    RefreshSizableLibrary();
                }).Build());
            header.EndHorizontal();

            _tplTagBindings.Clear();
            var col = new DynamicLayout { Spacing = new Size(0, 1) };
            col.BeginVertical();
            foreach (var (tag, count) in SizableTemplateStore.Instance.TagFacets())
            {
                var tName = tag;
                // The initial state comes from _tplTags, so rebuilt rows keep their checks.
                var binding = new BooleanBinding { Active = _tplTags.Contains(tag) };
                var cb = new UI.CheckBox($"{tag} ({count})", binding, Eto.Drawing.Colors.White);
                cb.CheckedChanged += (s, e) =>
                {
                    if (binding.Active) _tplTags.Add(tName);
                    else _tplTags.Remove(tName);
                    if (!_tplBulkTagUpdate) RefreshSizableLibrary();
                };
                _tplTagBindings.Add(binding);
                col.Add(cb);
            }
            col.Add(null, yscale: true);
            col.EndVertical();

            var outer = new DynamicLayout();
            outer.BeginVertical();
            outer.Add(header, yscale: false);
            outer.Add(new Scrollable
            {
                Content = col,
                Border  = BorderType.None,
                ExpandContentWidth = false,
                Height  = Math.Max(40, height - 24)
            }, yscale: false);
            outer.EndVertical();
            return outer;
        }
        // "Save the current sizable as a template": adds the in-memory sizable to the user library.
        void OnAddTemplate()
        {
            // Handles the grid's + card: it saves the active preset as a template with no
            // thumbnail, after capturing its anchors to the current guide. Cancelling the prompt
            // saves nothing.
            var p = Runtime.ActiveSizablePreset;
            if (p == null) { RhinoApp.WriteLine("No sizable to save as a template. Build one first, then click +."); return; }
            if (!PromptSizableName("Template", out var name)) return;
            CaptureArrayPhases(p);
            SizableTemplateStore.Instance.Add(name, "Uncategorised", new List<string>(), p);
            RefreshSizableLibrary();
        }
        /// <summary>
        /// Context menu for one template. Every change saves the whole store and then refreshes the
        /// grid, and the name prompt is reused for both renaming and tag entry.
        /// </summary>
        void OnTemplateContext(SizableTemplate t)
        {
            if (t == null) return;
            var menu = new ContextMenu();
            var rename = new ButtonMenuItem { Text = "Rename..." };
            rename.Click += (s, e) =>
            {
                if (PromptSizableName(t.Name, out var name))
                { t.Name = name; SizableTemplateStore.Instance.Save(); RefreshSizableLibrary(); }
            };
            var cat = new ButtonMenuItem { Text = "Set Category" };
            // One menu item per default asset category.
            foreach (var c in Welrolor.AssetLibrary.AssetStore.DefaultCategories)
            {
                var cc = c;
                var catItem = new ButtonMenuItem { Text = cc };
                catItem.Click += (s, e) =>
                { t.Category = cc; SizableTemplateStore.Instance.Save(); RefreshSizableLibrary(); };
                cat.Items.Add(catItem);
            }
            var tags = new ButtonMenuItem { Text = "Set Tags..." };
            tags.Click += (s, e) =>
            {
                var current = string.Join(", ", t.Tags ?? new List<string>());
                if (PromptSizableName(current, out var text))
                {
                    // Tags are comma-separated and trimmed, with blanks dropped and duplicates
                    // removed: 'a, b,,a ' becomes [a, b].
                    t.Tags = (text ?? "").Split(',').Select(x => x.Trim())
                             .Where(x => x.Length > 0).Distinct().ToList();
                    SizableTemplateStore.Instance.Save();
                    RefreshSizableLibrary();
                }
            };
            var delete = new ButtonMenuItem { Text = "Delete" };
            delete.Click += (s, e) =>
            { SizableTemplateStore.Instance.Delete(t); RefreshSizableLibrary(); };
            menu.Items.Add(rename);
            menu.Items.Add(cat);
            menu.Items.Add(tags);
            menu.Items.Add(delete);
            menu.Show(_sizableGrid);
        }
        /// <summary>
        /// Flips the shared expanded flag and resizes the host. The expanded width is 160 + 350 +
        /// 16 = 526; collapsed, the host is 0 wide with a minimum size of 0 by 1. The divider
        /// follows the flag, and the popup is resized to fit.
        /// </summary>
        void ToggleBuilderExpanded()
        {
            _builderExpanded = !_builderExpanded;
            int w = _leftLayoutWidth + _rightLayoutWidth + 16;   // host holds 2 columns
            if (_builderHost != null)
            {
                _builderHost.Visible = _builderExpanded;
                _builderHost.Width = _builderExpanded ? w : 0;
                _builderHost.MinimumSize = _builderExpanded ? new Size(w, 1) : new Size(0, 1);
            }
            if (_divider != null) _divider.Expanded = _builderExpanded;
            ResizePopupForExpansion();
        }
        /// <summary>
        /// Client width is library + divider + builder + 12 pixels of margin, and the height is 380
        /// + 110 = 490. With the library hidden and the builder expanded, the width is 0 + 0 + 526
        /// + 12 = 538. Errors while setting the size are swallowed.
        /// </summary>
        void ResizePopupForExpansion()
        {
            if (Popup == null) return;
            int libW = _showLibraryColumn ? (_sidebarWidth + _libraryLayoutWidth) : 0;   // library (+sidebar)
            // When no divider exists, a width of 16 is used.
            int divW = _showLibraryColumn ? (_divider?.BarWidth ?? 16) : 0;              // library→builder divider
            int builderW = _builderExpanded ? (_leftLayoutWidth + _rightLayoutWidth + 16) : 0;  // expandable builder host
            int padding = 12;   // container margins
            try { Popup.ClientSize = new Size(libW + divW + builderW + padding, _popupHeight + 110); } catch { }
        }
        // Overwrite an existing sizable asset's .json + thumb in place so every instance
        // of it updates on the next bake.
        bool UpdateExistingSizableAsset(Asset asset, string name, string json, string pngPath)
        {
            // Only the first variant is updated. Without a variant, a folder or a geometry file
            // name, the method returns false and the caller saves a new copy.
            var variant = asset?.Variants?.FirstOrDefault();
            if (variant == null || string.IsNullOrEmpty(asset.FolderPath) || string.IsNullOrEmpty(variant.GeometryFile))
                return false;
            try
            {
                File.WriteAllText(Path.Combine(asset.FolderPath, variant.GeometryFile), json);
                if (!string.IsNullOrEmpty(pngPath) && File.Exists(pngPath))
                {
                    // A variant with no thumbnail name gets 'thumb_0.png', and any existing
                    // thumbnail is overwritten.
                    if (string.IsNullOrEmpty(variant.ThumbnailFile)) variant.ThumbnailFile = "thumb_0.png";
                    File.Copy(pngPath, Path.Combine(asset.FolderPath, variant.ThumbnailFile), overwrite: true);
                }
                // The name and block definition name are set to name, which on the commit path is
                // the asset's existing name.
                asset.Name = name;
                variant.BlockDefinitionName = name;
                Welrolor_AssetMetadata.WriteAssetOriginFlag(asset, false);
                AssetStore.Custom.Save();
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Sizable asset update failed: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Deletes objects while redraw is paused. Each delete has its own try, so one failure does
        /// not stop the rest, and the quiet flag suppresses a message box for objects that cannot
        /// be deleted.
        /// </summary>
        static void CleanupIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null) return;
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var id in ids)
                    try { doc.Objects.Delete(id, true); } catch { }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
        }
        /// <summary>
        /// Modal name dialog parented to the popup. name starts as initial, or 'Sizable' when
        /// initial is null or empty, and keeps that value on cancel; the return value says whether
        /// Save was clicked. Enter triggers Save and Escape triggers Cancel; closing the window
        /// also counts as cancel.
        /// </summary>
        bool PromptSizableName(string initial, out string name)
        {
            name = string.IsNullOrEmpty(initial) ? "Sizable" : initial;
            var box = new Eto.Forms.TextBox { Text = name, Width = 240 };
            box.SelectAll();
            var saveBtn = new Button { Text = "Save" };
            var cancelBtn = new Button { Text = "Cancel" };
            var content = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(6, 8) };
            content.BeginVertical();
            content.Add(new Eto.Forms.Label { Text = "Sizable name:" });
            content.Add(box);
            var buttons = new DynamicLayout { Spacing = new Size(6, 0) };
            buttons.BeginHorizontal();
            buttons.Add(null, true);
            buttons.Add(cancelBtn);
            buttons.Add(saveBtn);
            buttons.EndHorizontal();
            content.Add(buttons);
            content.EndVertical();
            var dlg = new Dialog
            {
                Title = "Save Sizable",
                Resizable = false,
                Content = content,
                DefaultButton = saveBtn,
                AbortButton = cancelBtn
            };
            bool confirmed = false;
            string captured = name;
            // The text is copied only on Save, so editing and then cancelling leaves the starting
            // value.
            saveBtn.Click += (s, e) => { captured = box.Text; confirmed = true; dlg.Close(); };
            cancelBtn.Click += (s, e) => { confirmed = false; dlg.Close(); };
            // Brings the dialog to the front and focuses the text box, because the builder popup
            // is topmost.
            dlg.Shown += (s, e) => { dlg.BringToFront(); box.Focus(); };
            dlg.ShowModal(Popup);
            name = captured;
            return confirmed;
        }
        // Load an edited sizable asset's preset from its geometry file.
        SizablePreset LoadSizableAssetPreset(Asset asset)
        {
            // Reads the first variant's geometry file as JSON. A missing file, or a read or parse
            // error, logs and returns null, which RunCommand treats as a failed asset load.
            string geomFile = asset?.Variants?.FirstOrDefault()?.GeometryFile;
            string path = (geomFile != null && asset.FolderPath != null)
                ? Path.Combine(asset.FolderPath, geomFile)
                : null;
            if (path == null || !File.Exists(path)) { RhinoApp.WriteLine("Sizable asset file missing."); return null; }
            try
            {
                var json = File.ReadAllText(path);
                return SizableSerialization.Deserialize(json);
            }
            catch (Exception ex) { RhinoApp.WriteLine("Sizable asset load failed: " + ex.Message); return null; }
        }

        // Snapshot of the Sizable being edited, kept so in-viewport changes can be
        // reverted on cancel.
        static readonly JsonSerializerSettings _snapSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        // Restores the active preset from the snapshot file, then deletes the file.
        void RestorePresetSnapshot(string path)
        {
            // With no snapshot file (nothing was active at launch), the active preset is cleared.
            // A failed parse logs and leaves the current preset in place. The file is deleted
            // either way, so a snapshot serves one restore.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Runtime.ActiveSizablePreset = null;
                return;
            }
            try
            {
                // Uses the same settings as the snapshot writer, so type names and replaced
                // collections round-trip; events and boundaries are rebuilt on the new object.
                var tag = JsonConvert.DeserializeObject<SizablePreset>(File.ReadAllText(path), _snapSettings);
                tag?.InitiateEventsAndBoundaries();
                Runtime.ActiveSizablePreset = tag;
            }
            catch (Exception ex) { RhinoApp.WriteLine("restore failed: " + ex.Message); }
            finally { TryDeleteFile(path); }
        }
        /// <summary>
        /// Writes the active preset as compact JSON to a uniquely named temp file, and returns null
        /// when no preset is active or the write fails.
        /// </summary>
        string CreatePresetSnapshot()
        {
            try
            {
                if (Runtime.ActiveSizablePreset == null) return null;
                var p = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "welrolor_sizable_snapshot_" + System.Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(p, JsonConvert.SerializeObject(Runtime.ActiveSizablePreset,
                    Formatting.None, _snapSettings));
                return p;
            }
            catch (Exception ex) { RhinoApp.WriteLine("snapshot failed: " + ex.Message); return null; }
        }
        /// <summary>
        /// Deletion errors are swallowed, and a null or missing path is ignored.
        /// </summary>
        void TryDeleteFile(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
        }
        /// <summary>
        /// Refreshes the builder for a given preset without making it active, so the panels still
        /// show whatever Runtime holds.
        /// </summary>
        public void ResetBuilder(SizablePreset presetTag)
        {
            presetTag.Select(false);
            UpdateBuilderLayout();
            UpdateDisplay();
        }
        public void UpdateDisplay(bool resetCamera = true)
        {
            UpdatePreview();
        }
        // Live update while editing: the preview rebuilds from the current preset.
        public void UpdatePreview()
        {
            // The preview is refreshed on every call; the HUD only while the session is active.
            EditSession.RefreshPreview();
            if (EditSession.IsActive)
                StartSizableHud();
        }

        /// <summary>
        /// Creates the HUD on first use, refreshes it and redraws; outside an active session it
        /// does nothing.
        /// </summary>
        void StartSizableHud()
        {
            if (!EditSession.IsActive)
                return;
            SizableHudManager.EnsureCreated();
            SizableHudManager.Instance.RefreshForDraw();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        // 3-column: library (sidebar+grid panel) | collapsible builder | property panel.
        void CreatePopup()
        {
            // Builds the three-column popup. Any previous popup is closed before the new one is
            // built.
            Popup?.Close();
            // Unsubscribing first keeps a single document-open handler across launches; Close
            // removes it.
            RhinoDoc.BeginOpenDocument -= Instance_OnNewDocument;
            RhinoDoc.BeginOpenDocument += Instance_OnNewDocument;

            // Panels are filled before they are placed into the bordered columns.
            UpdateBuilderLayout();

            var column = new DynamicLayout { Padding = new Padding(4), Spacing = new Size(0, 6) };
            column.BeginVertical();
            column.Add(_propertyPanel);
            column.AddSpace(yscale: true);
            column.EndVertical();

            var rightPropertyPanel = new UI.BorderedPanel(column)
            {
                Size = new Size(_rightLayoutWidth, _popupHeight)
            };
            var leftBuilderPanel = new UI.BorderedPanel(_builderPanel)
            {
                Size = new Size(_leftLayoutWidth, _popupHeight)
            };

            // Builder starts expanded when the library column is hidden.
            _libraryLayoutWidth = 275;
            // The builder starts expanded exactly when the library column is hidden; RunCommand
            // hides the column, so it opens expanded.
            _builderExpanded = !_showLibraryColumn;

            leftBuilderPanel.Width = _leftLayoutWidth;
            leftBuilderPanel.Height = _popupHeight;
            rightPropertyPanel.Width = _rightLayoutWidth;
            rightPropertyPanel.Height = _popupHeight;

            // Expandable 2-column builder section (hidden when collapsed).
            var builderColumns = new DynamicLayout { Spacing = new Size(6, 0) };
            builderColumns.BeginHorizontal();
            builderColumns.Add(leftBuilderPanel, xscale: false);
            builderColumns.Add(rightPropertyPanel, xscale: false);
            builderColumns.EndHorizontal();
            _builderHost = new Panel
            {
                Content = builderColumns,
                Visible = _builderExpanded,
                Width = _leftLayoutWidth + _rightLayoutWidth + 16
            };
            _divider = new UI.SplitDivider { Expanded = _builderExpanded };
            _divider.Toggled += (s, e) => ToggleBuilderExpanded();

            // [library panel][divider][builder]
            var ww = new DynamicLayout { Spacing = new Size(0, 0) };
            ww.BeginHorizontal();
            // Without the library column, neither the library panel nor the divider is added, and
            // only the builder host remains.
            if (_showLibraryColumn)
                ww.Add(new UI.BorderedPanel(BuildSizableTemplatePanel())
                {
                    Width = _sidebarWidth + _libraryLayoutWidth,
                    Height = _popupHeight
                }, xscale: false);
            if (_showLibraryColumn) ww.Add(_divider, xscale: false);
            ww.Add(_builderHost, xscale: false);
            ww.AddSpace(true);
            ww.EndHorizontal();

            var outer = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(0, 6) };
            outer.BeginVertical();
            outer.Add(ww, yscale: true);
            // ---- Footer (Pick from Open Asset | Cancel | Commit). ----
            var sizableFooter = new DynamicLayout { Padding = new Padding(0, 6, 0, 0) };
            sizableFooter.BeginHorizontal();
            sizableFooter.Add(new CustomButtonBuilder(
                    new LabelBuilder("Pick from Open Asset").SetTextAlignment(TextAlignment.Center)
                        .SetWidth(150).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build())
                .SetStyle(VisualStyle.ColoredShade)
                .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColor)
                .SetClickAction(_ => PickFromOpenAsset()).Build());
            sizableFooter.AddSpace(true);
            sizableFooter.Add(BuildFooterButton("Cancel", () =>
            {
                // Ends the session without commit, then closes; Close ends it again the same way.
                EditSession.End(commit: false);
                Popup?.Close();
            }));
            sizableFooter.Add(new Panel { Width = 8 });
            sizableFooter.Add(BuildFooterButton("Commit", () =>
            {
                // Array mode takes precedence. Otherwise the mode flags pick the target in this
                // order: template, array edit, wall feature, then the custom asset library.
                if (_arrayMode) { TryCommitArray(); return; }
                if (_templateSaveMode ? CommitSizableToTemplate()
                    : _arrayEditMode ? CommitSizableToArrayEdit()
                    : (_editFeature != null ? CommitSizableToWall() : CommitSizableToAsset()))
                {
                    // Only a successful commit ends the session with commit and closes the popup;
                    // a failure leaves it open for another try.
                    EditSession.End(commit: true);
                    Popup?.Close();
                }
            }));
            sizableFooter.EndHorizontal();

            outer.BeginVertical();
            outer.Add(sizableFooter);
            outer.EndVertical();

            // A static popup placed at the top right; Topmost keeps it above the Rhino window.
            Popup = new PopupBuilder(outer)
                .SetWindowStyle(Eto.Forms.WindowStyle.Default)
                .SetBackgroundColor(Color.FromGrayscale(0.95f))
                .SetPosition(UI.PopupPosition.TopRight)
                .SetStatic()
                .Build();
            UpdatePopupTitle();
            Popup.Topmost = true;
            ResizePopupForExpansion();
            // Handlers are removed before being added, so each one fires once per popup.
            Popup.Closing -= Popup_Closing;
            Popup.Closing += Popup_Closing;
            Popup.Closed -= Popup_Closed;
            Popup.Closed += Popup_Closed;
            Popup.Shown += (s, e) =>
            {
                try
                {
                    if (_sizableGrid != null)
                    {
                        // Sets an initial grid width of 275 - 16 = 259, never below 1, before the
                        // deferred focus and HUD start.
                        _sizableGrid.SetViewportWidth(Math.Max(1, _libraryLayoutWidth - 16));
                        RefreshSizableLibrary();
                    }

                    // Deferred so that focus and the HUD start after the window has been shown.
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        Popup?.Focus();
                        StartSizableHud();
                    });
                }
                catch (Exception ex) { RhinoApp.WriteLine("Sizable library panel failed: " + ex.Message); }
            };
            Popup.Show(true);
            ResizePopupForExpansion();
        }
        /// <summary>
        /// Sliders already refresh on FinishedEdit; this also subscribes the active object's
        /// bindings, so every value change refreshes the preview. Only a sweep or an array is
        /// wired, and any other type is ignored.
        /// </summary>
        void WireLivePreview(object activeObject)
        {
            switch (activeObject)
            {
                case SizableSweep s:
                    Hook(s.Width);
                    Hook(s.Height);
                    Hook(s.OffsetX);
                    Hook(s.OffsetY);
                    break;
                case SizableArray a:
                    Hook(a.Spacing);
                    Hook(a.Height);
                    Hook(a.Size);
                    Hook(a.OffsetX);
                    Hook(a.OffsetY);
                    Hook(a.OffsetZ);
                    Hook(a.TrimEnd);
                    break;
            }
        }

        // A binding can already be wired from a previous layout build; unsubscribing
        // first keeps a single subscription.
        void Hook(NumericalBinding b)
        {
            if (b == null) return;
            b.PropertyChanged -= LiveBinding_PropertyChanged;
            b.PropertyChanged += LiveBinding_PropertyChanged;
        }
        void Hook(BooleanBinding b)
        {
            if (b == null) return;
            b.PropertyChanged -= LiveBinding_PropertyChanged;
            b.PropertyChanged += LiveBinding_PropertyChanged;
        }
        /// <summary>
        /// Any property change on a wired binding rebuilds the preview.
        /// </summary>
        private void LiveBinding_PropertyChanged(object sender, PropertyChangedEventArgs e) => UpdatePreview();
        /// <summary>
        /// Footer button with an 80-pixel centred label that runs onClick when clicked.
        /// </summary>
        UI.CustomButton BuildFooterButton(string text, Action onClick)
        {
            return new CustomButtonBuilder(new LabelBuilder(text).SetTextAlignment(TextAlignment.Center).SetWidth(80)
                .SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build())
                .SetStyle(VisualStyle.ColoredShade)
                .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColor)
                .SetClickAction(_ => onClick()).Build();
        }

        // Rotates the active sweep's profile about a world axis. Shared by the X / Y / Z
        // rotate buttons.
        UI.CustomButton BuildRotateProfileButton(string text, Vector3d axis)
        {
            return new CustomButtonBuilder(new LabelBuilder(text).SetTextAlignment(TextAlignment.Center).SetWidth(70)
                .SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()).SetClickAction(_ =>
            {
                // Does nothing unless a sweep is active. After the rotation, the change is
                // announced, the property panel is rebuilt and the preview refreshed.
                if (!(ActiveSizablePreset?.ActiveObjectBase is SizableSweep sweep)) return;
                sweep.RotateProfile(axis);
                Runtime.ActiveSizablePreset.InvokePropertyChange(nameof(SizableSweep));
                UpdatePropertyLayout();
                UpdateDisplay();
            }).Build();
        }

        // Default sweep: a 0.2 × 0.1 rectangle profile centred on the origin in world XY.
        SizableSweep CreateDefaultSweep(SizablePreset preset)
        {
            // Half-sizes give the intervals -0.1..0.1 and -0.05..0.05, used as given in document
            // units. The name is ShapeStrings.Sweep followed by the current count plus one, so a
            // preset holding two sweeps names its next one with 3.
            const double defaultWidth = 0.2, defaultHeight = 0.1;
            var rect = new Rectangle3d(Plane.WorldXY,
                                       new Interval(-defaultWidth / 2, defaultWidth / 2),
                                       new Interval(-defaultHeight / 2, defaultHeight / 2));
            return new SizableSweep(rect.ToNurbsCurve(), Point3d.Origin)
            {
                Name = new StringBinding { Text = $"{ShapeStrings.Sweep} {preset.Sweeps.Count + 1}" }
            };
        }

        // Default array: a capped circle extrusion (0.01 m radius, 1 m tall) in document units.
        SizableArray CreateDefaultArray(SizablePreset preset)
        {
            const double profileDiameter = 0.01, distance = 1;
            // Both lengths are converted from metres to the document unit: in a millimetre
            // document the circle radius is 10 and the extrusion is 1000 tall.
            UI.Units.ConvertUnit(profileDiameter, UI.Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double profileRadius);
            UI.Units.ConvertUnit(distance, UI.Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double distanceInUnit);
            // The extrusion runs along world Z, and its open ends are capped at the model's
            // absolute tolerance, which needs an active document.
            var circleBrep = Surface.CreateExtrusion(new Circle(Plane.WorldXY, profileRadius).ToNurbsCurve(), Vector3d.ZAxis * distanceInUnit)
                .ToBrep().CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            var array = new SizableArray(new List<Brep> { circleBrep }, Point3d.Origin)
            {
                Name = new StringBinding { Text = $"Array {preset.Arrays.Count + 1}" }
            };
            // First-pick defaults along the builder's guide (before the session starts, the one it
            // will lay).
            array.ApplyCurveDefaults(EditSession.GuideCurve ?? _openingGuide ?? SizableEditSession.DefaultGuide());
            return array;
        }
        /// <summary>
        /// Replaces the active preset with a new one that has a default sweep and array unless
        /// withDefaults is false, and detaches from any edited asset. No snapshot is taken, so
        /// Cancel still restores the launch state.
        /// </summary>
        public SizablePreset AddPreset(bool withDefaults = true)
        {
            // New presets are not bound to an existing asset.
            _editAsset = null;
            var preset = withDefaults ? NewPreset() : new SizablePreset { Name = new StringBinding("Sizable") };
            Runtime.ActiveSizablePreset = preset;
            preset.InitiateEventsAndBoundaries();
            preset.Select(false);
            preset.EnsureActiveObject();
            UpdateBuilderLayout();
            UpdateDisplay();
            return preset;
        }

        private void PresetLayout_SizeChanged(object sender, EventArgs e)
        {
        }
        Control SectionHeader(string text)
        {
            return new LabelBuilder(text).AddStyle(LabelFont.Medium)
                .SetTextAlignment(TextAlignment.Center).HasStroke()
                .SetTextColor(Color.FromGrayscale(0.1f))
                .Build();
        }
        /// <summary>
        /// Rebuilds the whole builder column from the active preset on each call, then the property
        /// panel and the title. The RenderChanged handler is removed before being added, so
        /// repeated rebuilds keep one subscription.
        /// </summary>
        void UpdateBuilderLayout()
        {
            if (ActiveSizablePreset != null)
            {
                ActiveSizablePreset.RenderChanged -= ActivePresetTag_RenderChanged;
                ActiveSizablePreset.RenderChanged += ActivePresetTag_RenderChanged;
            }
            // Sweep and array lists.
            var sweepList = new DraggableLayoutBuilder(ActiveSizablePreset?.Sweeps)
                .AddText("Name", LabelFont.Small).AddSideBar(false).AddVisibilityButton("Visible").EnableSingleSelection("Selected")
                .AddDeleteButton(_ => ActiveSizablePreset?.InvokePropertyChange(nameof(SizableSweep)))
                .Build();
            // Both lists bind to the preset's collections with name, visibility and single
            // selection; a delete raises a property change named after the element type.
            var arrayList = new DraggableLayoutBuilder(ActiveSizablePreset?.Arrays)
                .AddText("Name", LabelFont.Small).AddSideBar(false).AddVisibilityButton("Visible").EnableSingleSelection("Selected")
                .AddDeleteButton(_ => ActiveSizablePreset?.InvokePropertyChange(nameof(SizableArray)))
                .Build();

            var layoutWrapper = new DynamicLayout { Padding = new Padding(0, 4, 0, 0), Spacing = new Size(0, 4) };
            // Builder title sits above the lists.
            layoutWrapper.Add(new LabelBuilder("Builder").AddStyle(LabelFont.Medium)
                .SetTextAlignment(TextAlignment.Center).HasStroke()
                .SetTextColor(Color.FromGrayscale(0.1f)).Build());
            layoutWrapper.BeginVertical(spacing: new Size(6, 4), yscale: false);
            // Add Sweep / Add Array buttons.
            layoutWrapper.BeginHorizontal();
            layoutWrapper.AddSpace(true);
            layoutWrapper.Add(new CustomButtonBuilder(LocalIcons.IconServer.GetSweepIcon.Invoke())
                .SetClickAction(_ =>
                {
                    // The add buttons do nothing without an active preset, and each new element's
                    // name counts the existing ones.
                    if (ActiveSizablePreset == null) return;
                    ActiveSizablePreset.AddSweep(CreateDefaultSweep(ActiveSizablePreset));
                    UpdateDisplay();
                }).AddTooltip("Add Sweep").SetStyle(VisualStyle.TitleButton)
                  .SetBackgroundColor(Eto.Drawing.Colors.Transparent).Build(), false);
            layoutWrapper.Add(new CustomButtonBuilder(LocalIcons.IconServer.GetArrayIcon.Invoke())
                .SetClickAction(_ =>
                {
                    if (ActiveSizablePreset == null) return;
                    ActiveSizablePreset.AddArray(CreateDefaultArray(ActiveSizablePreset));
                    UpdateDisplay();
                }).AddTooltip("Add Array").SetStyle(VisualStyle.TitleButton)
                  .SetBackgroundColor(Eto.Drawing.Colors.Transparent).Build(), false);
            layoutWrapper.AddSpace(true, false);
            layoutWrapper.EndHorizontal();
            layoutWrapper.EndBeginVertical();
            layoutWrapper.Add(SectionHeader("Sweep"));
            layoutWrapper.Add(sweepList, yscale: false);
            layoutWrapper.Add(SectionHeader("Array"));
            layoutWrapper.Add(arrayList, yscale: false);
            layoutWrapper.AddSpace(yscale: true);
            layoutWrapper.EndVertical();

            _builderPanel.Content = layoutWrapper;
            UpdatePropertyLayout();
            UpdatePopupTitle();
        }

        /// <summary>
        /// The title falls back from the given name to the edited asset's name, then the preset's
        /// name, then 'Sizable', and whitespace counts as missing. For example, with no argument,
        /// no asset and a preset named 'Rail', the title is 'Rail'.
        /// </summary>
        void UpdatePopupTitle(string name = null)
        {
            if (string.IsNullOrWhiteSpace(name)) name = _editAsset?.Name;
            if (string.IsNullOrWhiteSpace(name)) name = Runtime.ActiveSizablePreset?.Name?.Text;
            if (string.IsNullOrWhiteSpace(name)) name = "Sizable";

            _activeSizableTitle = name;
            if (Popup != null) Popup.Title = name;
        }

        private void ActivePresetTag_RenderChanged(object breps_obj, PropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the property column for the active object: sliders for a sweep; sliders, a skip
        /// pattern and a trim switch for an array; or nothing. New sliders are made on each call,
        /// so their FinishedEdit handlers need no unsubscribe, and the live-preview hooks are
        /// rewired at the end.
        /// </summary>
        public void UpdatePropertyLayout()
        {
            Runtime.ActiveSizablePreset?.EnsureActiveObject();
            RhinoCommonHelpers.CheckUnit();
            if (ActiveSizablePreset?.ActiveObjectBase != null)
            {
                var sectionLayout = new DynamicLayout { Size = new Size(_rightLayoutWidth, -1), Spacing = new Size(0, 6) };
                // ---------------------- Sweep ----------------------
                if (ActiveSizablePreset?.ActiveObjectBase is SizableSweep objSweep)
                {
                    var widthSlider = new SliderStepperBuilder(objSweep.Width)
                        .SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2)
                        .Build();
                    var heightSlider = new SliderStepperBuilder(objSweep.Height)
                        .SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2)
                        .Build();
                    var offsetXSlider = new SliderStepperBuilder(objSweep.OffsetX)
                        .SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2)
                        .Build();
                    var offsetYSlider = new SliderStepperBuilder(objSweep.OffsetY)
                        .SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2)
                        .Build();
                    widthSlider.FinishedEdit  += Binding_FinishedEdit;
                    heightSlider.FinishedEdit += Binding_FinishedEdit;
                    offsetXSlider.FinishedEdit += Binding_FinishedEdit;
                    offsetYSlider.FinishedEdit += Binding_FinishedEdit;

                    sectionLayout.BeginVertical();

                    sectionLayout.Add(new LabelBuilder("Constructor").SetTextAlignment(TextAlignment.Center).HasStroke()
                        .AddStyle(LabelFont.Medium).SetTextColor(Color.FromGrayscale(0.1f)).Build());
                    sectionLayout.EndBeginVertical();

                    sectionLayout.BeginHorizontal();
                    sectionLayout.AddSpace(true);
                    sectionLayout.Add(new CustomButtonBuilder(
                                            new LabelBuilder("Bake Sweep Profile").SetTextAlignment(TextAlignment.Center)
                                            .SetWidth(_rightLayoutWidth - _rightLayoutSpacingWidth - 12).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build())
                                            .SetClickAction(_ =>
                                            {
                                                // Adds the profile curve to the document and zooms
                                                // to the new object.
                                                if (ActiveSizablePreset?.ActiveObjectBase is SizableSweep objSweep) RhinoCommonHelpers.ZoomToObjRef(RhinoDoc.ActiveDoc.Objects.Add(objSweep.ProfileCurve));
                                            }).Build(), false);
                    sectionLayout.AddSpace(true);
                    sectionLayout.EndBeginVertical();

                    sectionLayout.BeginHorizontal();
                    sectionLayout.AddSpace(true);
                    sectionLayout.Add(new CustomButtonBuilder(
                                            new LabelBuilder("Replace Sweep Profile").SetTextAlignment(TextAlignment.Center)
                                            .SetWidth(_rightLayoutWidth - _rightLayoutSpacingWidth - 12).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()).SetClickAction(_ =>
                                            {
                                                // Runs the pick command synchronously; its result
                                                // arrives through SelectionCache. Only a curve with
                                                // a set base point replaces the profile, and the
                                                // cache is reset afterwards.
                                                RhinoApp.RunScript(GetSingleCurveWithBasePoint.Instance.EnglishName, false);
                                                if (SelectionCache.CurveCached != null && SelectionCache.PointCached != Point3d.Unset)
                                                {
                                                    if (ActiveSizablePreset?.ActiveObjectBase is SizableSweep objSweep)
                                                    {
                                                        objSweep.UpdateProfileCurve(SelectionCache.CurveCached, SelectionCache.PointCached);
                                                        Runtime.ActiveSizablePreset.InvokePropertyChange(nameof(SizableSweep));
                                                        UpdatePropertyLayout();
                                                    }
                                                    SelectionCache.CurveCached = null;
                                                    SelectionCache.PointCached = Point3d.Unset;
                                                    UpdateDisplay();
                                                }
                                            }).Build(), false);
                    sectionLayout.AddSpace(true);
                    sectionLayout.EndBeginVertical();

                    sectionLayout.BeginHorizontal();
                    sectionLayout.AddSpace(true);
                    sectionLayout.Add(BuildRotateProfileButton("Rotate X", Vector3d.XAxis), false);
                    sectionLayout.Add(new Panel { Width = 6 });
                    sectionLayout.Add(BuildRotateProfileButton("Rotate Y", Vector3d.YAxis), false);
                    sectionLayout.Add(new Panel { Width = 6 });
                    sectionLayout.Add(BuildRotateProfileButton("Rotate Z", Vector3d.ZAxis), false);
                    sectionLayout.AddSpace(true);
                    sectionLayout.EndBeginVertical();

                    sectionLayout.Add(new LabelBuilder(ShapeStrings.Modifiers).SetTextAlignment(TextAlignment.Center).HasStroke()
                        .AddStyle(LabelFont.Medium).Build());
                    sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                    sectionLayout.BeginHorizontal();
                    { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.Width).SetTextAlignment(TextAlignment.Right).SetWidth(_rightLayoutLabelWidth).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(widthSlider, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                    sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                    sectionLayout.BeginHorizontal();
                    { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.Height).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(heightSlider, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                    sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                    sectionLayout.BeginHorizontal();
                    { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.OffsetX).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(offsetXSlider, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                    sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                    sectionLayout.BeginHorizontal();
                    { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.OffsetY).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(offsetYSlider, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                    _propertyPanel.Content = sectionLayout;
                }
                // ---------------------- Array ----------------------
                else
                {
                    object tagGeom = ActiveSizablePreset?.ActiveObjectBase;
                    if (tagGeom is SizableArray arrayTag)
                    {
                        var spacingSlider = new SliderStepperBuilder(arrayTag.Spacing).SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2).Build();
                        var heightSlider = new SliderStepperBuilder(arrayTag.Height).SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2).Build();
                        var sizeSlider = new SliderStepperBuilder(arrayTag.Size).SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2).Build();
                        var offsetX = new SliderStepperBuilder(arrayTag.OffsetX).SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2).Build();
                        var offsetY = new SliderStepperBuilder(arrayTag.OffsetY).SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2).Build();
                        var offsetZ = new SliderStepperBuilder(arrayTag.OffsetZ).SetDisplayUnit(Runtime.DocumentUnit).SetDecimalPlaces(2).Build();
                        // Skip-pattern editor: a button that prompts for a T/F pattern.
                        var skipEveryButton = new Button { Text = arrayTag.SkipPatternText, Width = 90 };
                        skipEveryButton.Click += (s, e) =>
                        {
                            // Shows the current pattern as T/F letters, or nothing when there is
                            // no pattern.
                            string seed = arrayTag.SkipPattern != null && arrayTag.SkipPattern.Count > 0
                                ? string.Join("", arrayTag.SkipPattern.Select(v => v ? "T" : "F")) : "";
                            if (!SizableElementUI.PromptText("Skip Every pattern (e.g. TTF)", seed, out var txt)) return;
                            var pat = new System.Collections.Generic.List<bool>();
                            var raw = (txt ?? "").Trim();
                            // T, t, 1, Y and y mean true; F, f, 0, N and n mean false; anything
                            // else is skipped, so 'T1 n?' gives [true, true, false]. A pattern
                            // such as 'FF' is all false and becomes empty.
                            for (int ci = 0; ci < raw.Length; ci++)
                            {
                                char c = raw[ci];
                                if ("tT1yY".IndexOf(c) >= 0) pat.Add(true);
                                else if ("fF0nN".IndexOf(c) >= 0) pat.Add(false);
                                // other characters are ignored
                            }
                            // An all-false pattern is cleared.
                            if (pat.Count > 0 && pat.TrueForAll(v => !v)) pat.Clear();
                            // After storing the pattern, the button text is refreshed and the
                            // preview rebuilt.
                            arrayTag.SetSkipPattern(pat);
                            skipEveryButton.Text = arrayTag.SkipPatternText;
                            Binding_FinishedEdit(null, EventArgs.Empty);
                        };

                        var trimSwitch = new ToggleSwitch(arrayTag.TrimEnd, UI.Settings.Instance.General.SwitchSize.Width, UI.Settings.Instance.General.SwitchSize.Height, 300);

                        spacingSlider.FinishedEdit += Binding_FinishedEdit;
                        heightSlider.FinishedEdit += Binding_FinishedEdit;
                        sizeSlider.FinishedEdit += Binding_FinishedEdit;
                        offsetX.FinishedEdit += Binding_FinishedEdit;
                        offsetY.FinishedEdit += Binding_FinishedEdit;
                        offsetZ.FinishedEdit += Binding_FinishedEdit;
                        // TrimEnd belongs to the array and outlives each rebuild, so the handler
                        // is removed before being added to keep subscriptions from stacking up.
                        arrayTag.TrimEnd.PropertyChanged -= Binding_FinishedEdit;
                        arrayTag.TrimEnd.PropertyChanged += Binding_FinishedEdit;

                        sectionLayout.BeginVertical();
                        sectionLayout.Add(new LabelBuilder("Constructor").SetTextAlignment(TextAlignment.Center).HasStroke()
                            .AddStyle(LabelFont.Medium).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
                        sectionLayout.EndBeginVertical();

                        sectionLayout.BeginHorizontal();
                        sectionLayout.AddSpace(true);
                        sectionLayout.Add(new CustomButtonBuilder(
                                new LabelBuilder("Bake Array Profile").SetTextAlignment(TextAlignment.Center)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).SetWidth(_rightLayoutWidth - _rightLayoutSpacingWidth - 12).Build()).SetClickAction(_ =>
                                {
                                    // Adds each array brep to the document and zooms the active
                                    // view to their combined bounding box.
                                    if (ActiveSizablePreset?.ActiveObjectBase is SizableArray array)
                                    {
                                        BoundingBox arrayBrepsBBox = BoundingBox.Empty;
                                        foreach (var arrayBrep in array.ArrayBreps)
                                        {
                                            arrayBrepsBBox.Union(arrayBrep.GetBoundingBox(false));
                                            RhinoDoc.ActiveDoc.Objects.Add(arrayBrep);
                                        }
                                        RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(arrayBrepsBBox);
                                    }
                                }).Build(), false);
                        sectionLayout.AddSpace(true);
                        sectionLayout.EndVertical();
                        sectionLayout.EndBeginVertical();

                        sectionLayout.BeginHorizontal();
                        sectionLayout.AddSpace(true);
                        sectionLayout.Add(new CustomButtonBuilder(
                                new LabelBuilder("Edit Array Objects").SetTextAlignment(TextAlignment.Center)
                                .SetWidth(_rightLayoutWidth - _rightLayoutSpacingWidth - 12).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()).SetClickAction(_ =>
                                {
                                    // Picks breps and a base point through another command, whose
                                    // result arrives in SelectionCache.
                                    RhinoApp.RunScript(GetMultipleBrepsWithBasePoint.Instance.EnglishName, false);
                                    // Only a pick with breps and a base point replaces the array
                                    // objects; a cancelled base point leaves it Unset.
                                    if (SelectionCache.BrepsCached != null && SelectionCache.PointCached != Point3d.Unset)
                                    {
                                        if (ActiveSizablePreset?.ActiveObjectBase is SizableArray array)
                                        {
                                            array.UpdateArrayBreps(SelectionCache.BrepsCached, SelectionCache.PointCached);
                                            Runtime.ActiveSizablePreset.InvokePropertyChange(nameof(SizableArray));
                                            UpdatePropertyLayout();
                                        }
                                        UpdateDisplay();
                                        SelectionCache.BrepsCached = null;
                                    }
                                }).Build(), false);
                        sectionLayout.AddSpace(true);
                        sectionLayout.EndBeginVertical();

                        sectionLayout.Add(new LabelBuilder(ShapeStrings.Modifiers).SetTextAlignment(TextAlignment.Center).HasStroke()
                            .AddStyle(LabelFont.Medium).Build());
                        sectionLayout.EndBeginVertical();
                        sectionLayout.EndVertical();

                        sectionLayout.BeginVertical(spacing: new Size(6, 4));
                        sectionLayout.BeginHorizontal();
                        { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.Spacing).SetTextAlignment(TextAlignment.Right).SetWidth(_rightLayoutLabelWidth).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(spacingSlider, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                        sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                        sectionLayout.BeginHorizontal();
                        { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.SkipEvery).SetTextAlignment(TextAlignment.Right).SetWidth(_rightLayoutLabelWidth).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(skipEveryButton, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                        sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                        sectionLayout.BeginHorizontal();
                        { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.Height).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(heightSlider, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                        sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                        sectionLayout.BeginHorizontal();
                        { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.Size).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(sizeSlider, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                        sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                        sectionLayout.BeginHorizontal();
                        { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.OffsetX).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(offsetX, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                        sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                        sectionLayout.BeginHorizontal();
                        { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.OffsetY).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(offsetY, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                        sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                        sectionLayout.BeginHorizontal();
                        { sectionLayout.Add(new Panel { Width = 10 }); sectionLayout.Add(new LabelBuilder(ShapeStrings.OffsetZ).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build()); sectionLayout.Add(offsetZ, true); sectionLayout.Add(new Panel { Width = 40 }, false); }
                        sectionLayout.EndBeginVertical(spacing: new Size(6, 4));

                        sectionLayout.BeginHorizontal();
                        sectionLayout.AddSpace(true);
                        sectionLayout.Add(trimSwitch, false);
                        sectionLayout.Add(new Panel { Width = 4 });
                        sectionLayout.Add(new LabelBuilder(ShapeStrings.Trim_End).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build(), false);
                        sectionLayout.Add(new Panel { Width = 40 });
                        _propertyPanel.Content = sectionLayout;
                    }
                }
            }
            else
            {
                _propertyPanel.Content = null;
            }
            // Runs even when the panel has been emptied; with no active object it wires nothing.
            WireLivePreview(Runtime.ActiveSizablePreset?.ActiveObjectBase);
        }

        // Captures the curve anchors / array phase of the preset against the current guide curve.
        void CaptureArrayPhases(SizablePreset preset = null)
        {
            // Defaults to the active preset; without a preset or a guide, nothing is captured.
            var target = preset ?? Runtime.ActiveSizablePreset;
            var guide = EditSession?.GuideCurve;
            if (target != null && guide != null)
                target.CaptureCurveAnchors(guide, true);
        }
        /// <summary>
        /// Slider edits, skip pattern changes and trim toggles all land here.
        /// </summary>
        void Binding_FinishedEdit(object sender, EventArgs e)
        {
            // Structural edit (width/height/offset/spacing …) — refresh the preview.
            UpdateDisplay(false);
        }

        // Close the builder before a new document replaces the model (merges keep it open).
        private void Instance_OnNewDocument(object sender, DocumentOpenEventArgs e)
        {
            // Closing the popup runs Close through Popup_Closing.
            if (!e.Merge) Popup?.Close();
        }
        /// <summary>
        /// Tears down the element UI, the array key hook and its callbacks, the HUD mouse hook, the
        /// selection freeze from RunCommand and the document-open handler, then ends the session
        /// without commit. Popup_Closing calls it on every popup close, and the array escape key
        /// calls it directly.
        /// </summary>
        public void Close()
        {
            SizableElementUI.Close();
            SizableArrayKeyHook.OnCommitKey = null;
            SizableArrayKeyHook.OnEscapeKey = null;
            SizableArrayKeyHook.Uninstall();
            SizableHudMouseHook.Disable();
            Interface.EndFreezeAllDraggableLayoutSelection();
            RhinoDoc.BeginOpenDocument -= Instance_OnNewDocument;
            EditSession.End(commit: false);   // restore snapshot + release guide
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        /// <summary>
        /// Teardown runs during Closing, before Popup_Closed clears the open flag.
        /// </summary>
        private void Popup_Closing(object sender, CancelEventArgs e)
        {
            Close();
        }
    }
}
