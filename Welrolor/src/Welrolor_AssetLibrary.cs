/*
 * Runs a Rhino command that opens an asset library window: a tab strip, a left panel (search,
 * categories, tags) and a grid of asset tiles with a footer of action buttons. Each asset is
 * sorted into one of four kinds (block, sizable, code, material), and the kind decides what
 * activating, dropping or clicking a footer button does. Most actions pass their data to another
 * Rhino command through static Pending fields on bridge classes, then call RhinoApp.RunScript. The
 * library window is usually hidden while that command runs and shown again in a finally block. The
 * filter fields (_store, _category, _selectedTags, _search, _favoritesOnly, _kindFilter) are
 * shared, and RefreshGrid reads them all to rebuild the grid. Creating assets exports blocks or
 * materials to temp files through a headless document, and scatter imports templates, then hides
 * and later deletes what the scatter did not keep.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Welrolor.AssetLibrary;
using UI;
using Eto.Drawing;
using Eto.Forms;
using DialogResult = Eto.Forms.DialogResult;
using DrawingColor = System.Drawing.Color;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingRectangle = System.Drawing.Rectangle;
using Label = Eto.Forms.Label;
using CheckBox = UI.CheckBox;
using MenuItem = Eto.Forms.MenuItem;

namespace Welrolor
{
    /// <summary>
    /// Rhino command class; Rhino creates it and calls RunCommand each time the command runs, and
    /// the window it builds is kept in Popup for the later handlers.
    /// </summary>
    public class Welrolor_AssetLibrary : Rhino.Commands.Command
    {
        /// <summary>
        /// Set from outside before the command runs; RunCommand reads it once, switches to the Open
        /// tab with the filter showing only sizables, and clears it again so later openings are
        /// unfiltered.
        /// </summary>
        public static bool PendingSizableFilter;
        /// <summary>
        /// Re-entrancy guard for the filter dropdown: while true, CheckedChanged handlers fired by
        /// code setting bindings return at once, so apply() and RefreshGrid do not run halfway
        /// through a bulk change.
        /// </summary>
        bool _bulkFilter;

        /// <summary>
        /// Points at the command object built most recently; the constructor sets it, so other code
        /// can reach the open library.
        /// </summary>
        public static Welrolor_AssetLibrary Instance { get; private set; }

        public Welrolor_AssetLibrary()
        {
            Instance = this;
        }

        public override string EnglishName => "Welrolor_AssetLibrary";

        /// <summary>
        /// Fixed size of the library layout in pixels; WindowWidth is also the width of the Python
        /// editor dialog.
        /// </summary>
        const int WindowWidth = 900;
        const int WindowHeight = 780;
        /// <summary>
        /// Width of the left panel; PromptText reuses it as the width of its text box.
        /// </summary>
        const int LeftWidth = 260;
        /// <summary>
        /// Indent in pixels for child category rows; it is also the indent in IndentRow and the
        /// column spacing in the Properties dialog.
        /// </summary>
        const int CategoryIndent = 16;
        /// <summary>
        /// Host for the footer buttons; UpdateFooter swaps its Content on each selection change.
        /// </summary>
        Panel _footerHost;
        /// <summary>
        /// Asset kinds to show. An empty set means no kind filter; otherwise RefreshGrid keeps only
        /// assets whose KindOf result is in the set.
        /// </summary>
        readonly HashSet<AssetKind> _kindFilter = new HashSet<AssetKind>();

        /// <summary>
        /// Library window. CreatePopup builds it anew on each run; action handlers hide and re-show
        /// it around commands that need the viewport.
        /// </summary>
        public UI.Popup Popup;
        /// <summary>
        /// Selected tab; the enum default is Open. ApplyActiveTab reads it to choose the store and
        /// the tab styling.
        /// </summary>
        Tab _activeTab;
        /// <summary>
        /// Store of the active tab. Query, Save, CreateAsset and Delete in this class all go
        /// through it, so a tab switch changes where edits land.
        /// </summary>
        AssetStore _store;
        /// <summary>
        /// True when the Favorites category row is active; passed to the store query so that only
        /// favourites are returned.
        /// </summary>
        bool _favoritesOnly;

        /// <summary>
        /// Returns the library window's native handle, or zero when none can be resolved.
        /// </summary>
        nint GetPopupNativeHandle()
        {
            // Reading ControlObject is wrapped in try because the popup may be closed or not yet
            // realised; a failure yields zero, and the caller then falls back to comparing screen
            // rectangles.
            object controlObject = null;
            try { controlObject = Popup?.ControlObject; } catch { }
            return ResolveHwnd(controlObject);
        }

        /// <summary>
        /// Resolves a native window handle from an Eto control object.
        /// </summary>
        static nint ResolveHwnd(object controlObject)
        {
            // Tries four ways in turn and returns the first non-zero handle: a WinForms Control, a
            // WPF Window found by type name, a property named Handle, Hwnd or NativeHandle, then
            // the object's own ControlObject, resolved recursively.
            if (controlObject == null) return IntPtr.Zero;

            // 1. WinForms control — use its Handle.
            try
            {
                // A WinForms handle is created on first read, so reading Handle can create the
                // native window; the try around it swallows any failure.
                var control = controlObject as System.Windows.Forms.Control;
                if (control != null && control.Handle != IntPtr.Zero)
                    return control.Handle;
            }
            catch { }

            // 2. WPF Window — no compile reference to PresentationFramework, so walk the type chain by name and go through
            //    System.Windows.Interop.WindowInteropHelper.
            try
            {
                // Walks up the base types so that subclasses of the WPF Window match by the full
                // name of the base.
                for (var type = controlObject.GetType(); type != null; type = type.BaseType)
                {
                    if (type.FullName != "System.Windows.Window") continue;
                    // Loaded through an assembly-qualified name; if the assembly is missing, the
                    // result is null and the loop ends, falling through to the property probe.
                    var interopType = Type.GetType("System.Windows.Interop.WindowInteropHelper, PresentationFramework");
                    if (interopType == null) break;
                    // WindowInteropHelper takes the Window in its constructor, and its Handle
                    // property returns the native window handle.
                    var helper      = Activator.CreateInstance(interopType, controlObject);
                    var handleValue = interopType.GetProperty("Handle")?.GetValue(helper, null);
                    if (!(handleValue is IntPtr)) break;
                    var hwnd = (IntPtr)handleValue;
                    if (hwnd == IntPtr.Zero) break;
                    return hwnd;
                }
            }
            catch { }

            // 3. A handle property on the object itself.
            foreach (var name in new[] { "Handle", "Hwnd", "NativeHandle" })
            {
                try
                {
                    var value = controlObject.GetType().GetProperty(name)?.GetValue(controlObject, null);
                    if (value is IntPtr) { var hwnd = (IntPtr)value; if (hwnd != IntPtr.Zero) return hwnd; }
                }
                catch { }
            }

            // 4. Wrappers — the native window lives under .ControlObject
            try
            {
                // The recursion stops when ControlObject is null or returns the same object, which
                // prevents an endless loop on self-referencing wrappers.
                var inner = controlObject.GetType().GetProperty("ControlObject")?.GetValue(controlObject, null);
                if (inner != null && inner != controlObject) return ResolveHwnd(inner);
            }
            catch { }

            // Last resort: the control object may itself be a boxed IntPtr handle.
            if (controlObject is IntPtr) return (IntPtr)controlObject;
            return IntPtr.Zero;
        }

        /// <summary>True when the cursor is over the asset-library window, judged by the native window hierarchy or, failing that, by the window's screen rectangle.</summary>
        bool IsCursorOverAssetLibraryWindow(System.Drawing.Point cursor)
        {
            // Needs the native handle for the exact hit test; without one, the popup's Location
            // and Size are used instead.
            var popupHwnd = GetPopupNativeHandle();
            if (popupHwnd != IntPtr.Zero)
            {
                // WindowFromPoint returns the deepest window under the screen point, which may be
                // a child control inside the library rather than the library window itself.
                var hoveredHwnd = WindowFromPoint(new NativePoint { X = cursor.X, Y = cursor.Y });
                if (hoveredHwnd == IntPtr.Zero) return false;
                // IsChild covers any nested control of the popup, at any depth.
                if (hoveredHwnd == popupHwnd || IsChild(popupHwnd, hoveredHwnd)) return true;
                // Same top-level window.
                var popupRoot   = GetAncestor(popupHwnd, GA_ROOT);
                // Matching root ancestors counts other windows of the same top-level window as
                // part of the library.
                var hoveredRoot = GetAncestor(hoveredHwnd, GA_ROOT);
                if (popupRoot != IntPtr.Zero && popupRoot == hoveredRoot) return true;
                return false;
            }

            // Fallback — compare against the window's location and size.
            if (Popup == null) return false;
            try
            {
                var loc  = Popup.Location;
                var size = Popup.Size;
                // A location of (0,0) is read as never measured, so a window really placed at the
                // screen origin is also treated as not under the cursor.
                if (loc.X == 0 && loc.Y == 0) return false; // never measured — don't trust defaults
                // Edges are inclusive. Example: location (100,50) and size 900×780 accept x from
                // 100 to 1000 and y from 50 to 830.
                return cursor.X >= loc.X && cursor.X <= loc.X + size.Width
                    && cursor.Y >= loc.Y && cursor.Y <= loc.Y + size.Height;
            }
            catch { return false; }
        }

        /// <summary>
        /// Flag for GetAncestor that asks for the root window, used to compare top-level windows.
        /// </summary>
        const uint GA_ROOT = 2;

        #region Native window helpers

        /// <summary>
        /// Win32 entry points used only for the cursor hit test in IsCursorOverAssetLibraryWindow.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr WindowFromPoint(NativePoint point);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        /// <summary>
        /// Sequential layout of two 32-bit ints, matching the Win32 POINT that WindowFromPoint
        /// takes by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct NativePoint
        {
            public int X;
            public int Y;
        }

        #endregion

        /// <summary>
        /// Category key of the active row; "All" and "Favorites" are special keys, and any other
        /// value is a category name passed to the store query.
        /// </summary>
        string _category = "All";
        /// <summary>
        /// Tags ticked in the Tags section; passed to the store query, and kept across left-panel
        /// rebuilds because each checkbox starts from this set.
        /// </summary>
        readonly HashSet<string> _selectedTags = new HashSet<string>();
        /// <summary>
        /// Current search text; SearchBox edits update it and trigger a grid refresh on each
        /// change.
        /// </summary>
        string _search = "";
        int _pressIndex = -1;
        PointF _pressPoint;
        bool _pendingCollapse;
        const int DragThreshold = 5;
        /// <summary>
        /// Category key → toggle binding of its row. Cleared and refilled whenever the left panel
        /// is rebuilt; the row handlers use it to keep exactly one row active.
        /// </summary>
        readonly Dictionary<string, BooleanBinding> _categoryBindings = new Dictionary<string, BooleanBinding>();
        /// <summary>
        /// Parallel to _tagCheckBindings; both lists are cleared and refilled by BuildTagsSection.
        /// </summary>
        readonly List<CheckBox> _tagChecks = new List<CheckBox>();
        /// <summary>
        /// The Clear button walks these bindings to untick every tag checkbox.
        /// </summary>
        readonly List<BooleanBinding> _tagCheckBindings = new List<BooleanBinding>();
        SearchBox _searchBox;
        /// <summary>
        /// Set by the tag Clear button so that each checkbox handler only updates _selectedTags,
        /// and the grid refreshes once at the end instead of once per tag.
        /// </summary>
        bool _bulkTagUpdate;

        public event EventHandler<IReadOnlyList<Asset>> TileDragReleased;

        /// <summary>
        /// Classifies an asset by what its primary action does.
        /// </summary>
        static AssetKind KindOf(Asset a)
        {
            // The tests run in a fixed order (material, sizable, code, block) and the first match
            // wins, so an asset that passes two tests takes the earlier kind. Null counts as
            // Block.
            if (a == null) return AssetKind.Block;
            if (MaterialPackage.IsMaterialAsset(a))    return AssetKind.Material;
            if (Welrolor_AssetInsertBridge.IsSizable(a))  return AssetKind.Sizable;
            if (IsCodeAsset(a))                        return AssetKind.Code;
            return AssetKind.Block;
        }

        static bool IsCodeAsset(Asset a)
        {
            // A script is recognised by the first variant's file ending in .py, in any letter
            // case. Otherwise any .py file in the asset folder counts, which means a disk scan for
            // each non-.py asset that has a folder.
            var script = a?.Variants?.FirstOrDefault();
            var gf     = script?.GeometryFile;
            if (!string.IsNullOrEmpty(gf) && gf.EndsWith(".py", StringComparison.OrdinalIgnoreCase)) return true;
            if (a?.FolderPath != null)
            {
                // Directory errors, such as a missing folder, are swallowed, and the asset is then
                // not a code asset.
                try { return Directory.EnumerateFiles(a.FolderPath, "*.py").Any(); }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// The kind shared by the whole selection when it has a primary action; sizable and code assets only for a single selection.
        /// </summary>
        AssetKind? ActionableKind(IReadOnlyList<Asset> sel)
        {
            // Returns a kind only when it is safe to act on all of the selection at once.
            // Examples: [Block, Block] → Block; [Material, Material] → Material; [Block, Material]
            // → null; [Sizable] → Sizable; [Sizable, Sizable] → null; empty or null → null.
            if (sel == null || sel.Count == 0) return null;
            var kinds = sel.Select(KindOf).Distinct().ToList();
            if (kinds.Count != 1) return null;
            var k = kinds[0];
            if (k == AssetKind.Block || k == AssetKind.Material) return k;
            return sel.Count == 1 ? k : (AssetKind?)null;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Without a passing license check the command ends with Cancel and builds no UI.
            if (!ShapePlugin.LicenseCheck) return Result.Cancel;
            if (!Interface.UIInitiated)
            {
                // One-time setup of the shared UI settings: the Rhino main window handle and its
                // MDIClient child, which serves as the viewport window, plus a callback that
                // returns focus to Rhino. Interface.UIInitiated stops it from running again.
                UI.Settings.Instance.General.MainWindowHandle = RhinoApp.MainWindowHandle();
                UI.Settings.Instance.General.MainWindow = new System.Windows.Win32Window(UI.Settings.Instance.General.MainWindowHandle);
                var vh = Win32Helpers.FindChildWindow(RhinoApp.MainWindowHandle(), "MDIClient");
                UI.Settings.Instance.General.ViewportWindow = new System.Windows.Win32Window(vh);
                UI.Settings.Instance.General.ViewportWindowHandle = vh;
                UI.Settings.Instance.Events.FocusToMainWindow = () => RhinoApp.SetFocusToMainWindow();
                Interface.UIInitiated = true;
            }

            try
            {
                // Reload both stores and favourites before showing.
                AssetStore.Server.Load();
                // Both stores and the favourites are reloaded on every opening, so edits made
                // elsewhere since the last opening show up.
                AssetStore.Custom.Load();
                FavoritesStore.Instance.Load();
                // Provisional; ApplyActiveTab reassigns _store from _activeTab right after the
                // popup is built.
                _store = AssetStore.Server;
                _kindFilter.Clear();
                // A pending sizable request overrides the remembered tab and filter, and is
                // consumed here so it applies to this opening only.
                if (PendingSizableFilter)
                {
                    PendingSizableFilter = false;
                    _activeTab = Tab.Open;
                    _kindFilter.Add(AssetKind.Sizable);
                }
                // Order matters: CreatePopup creates _leftHost and _grid, and ApplyActiveTab then
                // fills the left panel and the grid for the chosen tab.
                CreatePopup();
                ApplyActiveTab();
                Popup.Show(true);
            }
            catch (Exception e)
            {
                // Any failure while loading or building is written to the command line and
                // reported as Failure instead of being thrown to Rhino.
                RhinoApp.WriteLine("Welrolor_AssetLibrary: " + e.Message);
                return Result.Failure;
            }
            return Result.Success;
        }

        /// <summary>
        /// Layout: the tab strip across the top, then the left panel host beside the right panel.
        /// The left host stays empty until ApplyActiveTab builds its content.
        /// </summary>
        void CreatePopup()
        {
            // Close any previous library window before building a new one.
            Popup?.Close();
            // The tab strip is built before the right panel, so _grid is still null here; this is
            // why the slider handler uses _grid?.
            var tabStrip = BuildTabStrip();
            _leftHost = new Panel { Width = LeftWidth, BackgroundColor = Eto.Drawing.Colors.White };
            var rightPanel = BuildRightPanel();

            // Outer layout fixed at WindowWidth×WindowHeight. The strip row does not scale
            // vertically; the lower row takes the rest of the height, and the right panel takes
            // the extra width.
            var outer = new DynamicLayout { Spacing = new Size(0, 0), Size = new Size(WindowWidth, WindowHeight) };
            outer.BeginVertical(yscale: false);
            outer.Add(tabStrip);
            outer.EndVertical();

            outer.BeginVertical(yscale: true);
            outer.BeginHorizontal();
            outer.Add(_leftHost, xscale: false);
            outer.Add(rightPanel, xscale: true);
            outer.EndHorizontal();
            outer.EndVertical();

            // Static popup centred on screen; Topmost is set right after, and modal dialogs later
            // lower it with WithLibraryNotTopmost so they can appear above.
            Popup = new PopupBuilder(outer)
                .SetWindowStyle(WindowStyle.Default)
                .SetBackgroundColor(Color.FromGrayscale(0.92f))
                .SetPosition(PopupPosition.Center)
                .SetStatic()
                .Build();
            Popup.Title = "Asset Library";
            Popup.Topmost = true;
        }

        /// <summary>
        /// Builds the strip: two tab buttons, a spacer that pushes the rest right, a Filter button
        /// that opens the kind dropdown, and a slider that resizes grid tiles.
        /// </summary>
        Control BuildTabStrip()
        {
            var layout = new DynamicLayout { Padding = new Padding(8, 6, 12, 6), Spacing = new Size(6, 0) };
            layout.BeginHorizontal();
            layout.Add(MakeTab(Tab.Open, "Open Assets"));
            layout.Add(MakeTab(Tab.Custom, "Custom Assets"));
            layout.Add(null, xscale: true);

            var filter = new LabelBuilder("Filter").AddStyle(LabelFont.Smallest).Build();
            layout.Add(new CustomButtonBuilder(filter)
                    .SetStyle(VisualStyle.None)
                    .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                    .SetBorderColor(UI.Settings.Instance.Colors.StrokeColor)
                    .SetClickAction(ShowFilterDropdown)
                    .Build()
                );
            // The slider starts at 120 and pushes each change straight to the grid's tile size.
            var slider = new TileSizeSlider(120, 22) { Value = 120 };
            slider.ValueChanged += (s, v) => _grid?.SetTileSize(v);
            layout.Add(slider);

            layout.EndHorizontal();
            return layout;
        }

        /// <summary>
        /// A click on a tile that is in the selection acts on the whole selection; a click on an
        /// unselected tile acts on that tile alone. Returns a new list in both cases.
        /// </summary>
        List<Asset> SelectionTargets(Asset clicked)
        {
            var sel = _grid.SelectedAssets;
            return sel.Contains(clicked)
                ? sel.ToList()
                : new List<Asset> { clicked };
        }

        /// <summary>
        /// Splits on commas, trims, drops empty entries and keeps one entry per case-insensitive
        /// duplicate. Example: " Oak, oak ,,Pine" → two tags, one for oak and "Pine". Null input
        /// gives an empty list.
        /// </summary>
        static List<string> ParseTags(string s)
        {
            return (s ?? "")
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Label of each tab button; ApplyActiveTab makes the active one bold and dark and the
        /// others grey.
        /// </summary>
        readonly Dictionary<Tab, UI.Label> _tabLabels = new Dictionary<Tab, UI.Label>();

        /// <summary>
        /// A tab click only records the tab and calls ApplyActiveTab, which resets search,
        /// category, tags and favourites for the new store.
        /// </summary>
        CustomButton MakeTab(Tab tab, string text)
        {
            var label = new LabelBuilder(text).AddStyle(LabelFont.Smallest).Build();
            _tabLabels[tab] = label;
            return new CustomButtonBuilder(label)
                .SetStyle(VisualStyle.None)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .SetClickAction(_ => { _activeTab = tab; ApplyActiveTab(); })
                .Build();
        }

        Control BuildActionRow()
        {
            _actionLabel = new LabelBuilder("Create a new asset!").AddStyle(LabelFont.Smallest).SetTextAlignment(TextAlignment.Center).Build();
            var btn = new CustomButtonBuilder(_actionLabel)
                .SetStyle(VisualStyle.None)
                .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorLight)
                .SetBorderColor(UI.Settings.Instance.Colors.StrokeColor)
                .SetClickAction(_ => OnActionClicked())
                .Build();
            var layout = new DynamicLayout { Padding = new Padding(8, 8, 12, 4) };
            layout.BeginHorizontal();
            layout.Add(btn, xscale: true);
            layout.EndHorizontal();
            return layout;
        }

        /// <summary>
        /// Row above the grid; ApplyActiveTab clears its content on every tab switch.
        /// </summary>
        Panel _actionRowHost;
        UI.Label _actionLabel;
        AssetGrid _grid;

        /// <summary>
        /// Column of action row host, scrollable grid and footer host. Each grid event is wired to
        /// the handler of the same purpose, and each selection change rebuilds the footer.
        /// </summary>
        Control BuildRightPanel()
        {
            _actionRowHost = new Panel();

            _grid = new AssetGrid();
            _grid.AssetActivated      += (s, asset) => OnInsertAsset(asset);
            _grid.AssetContextRequested += (s, asset) => OnAssetContext(asset);
            _grid.TileDragReleased    += (s, assets) => OnTilesDroppedOut(assets);
            _grid.AssetShareRequested += (s, a) => OnShareAsset(a);
            _grid.AssetPreviewRequested += (s, a) => OnPreviewAsset(a);
            _grid.AddRequested        += (s, e) => OnActionClicked();

            var scroll = new Scrollable
            {
                Content = _grid,
                Border = BorderType.None,
                ExpandContentWidth = true
            };

            _footerHost = new Panel();
            var col = new DynamicLayout();
            col.BeginVertical();
            col.Add(_actionRowHost);
            col.Add(scroll, yscale: true);
            col.Add(_footerHost);
            col.EndVertical();

            // Subscribed last; until the first selection change the footer host stays empty.
            _grid.SelectionChanged += (s, e) => UpdateFooter();
            return col;
        }

        void OpenSizableForEdit(Asset asset)
        {
            // The asset travels through a static field that the builder command reads when
            // RunScript starts it. The library is then closed rather than hidden, so it is not
            // shown again over the builder.
            Welrolor_SizableBuilderBridge.PendingEditAsset = asset;
            RhinoApp.RunScript("Welrolor_SizableBuilder", false);
            Popup?.Close();
        }

        void OnPreviewAsset(Asset asset)
        {
            // The code check comes before the null check, but KindOf(null) returns Block, so a
            // null asset still reaches the null return on the next line.
            if (KindOf(asset) == AssetKind.Code) { ShowCodeAssetEditor(asset); return; }
            if (asset == null) return;
            // Material preview means applying it to objects the user picks; ApplyMaterials hides
            // the library for the pick.
            if (KindOf(asset) == AssetKind.Material)
            {
                ApplyMaterials(new List<Asset> { asset }, null, addOnly: false);
                return;
            }
            if (Welrolor_AssetInsertBridge.IsSizable(asset)) { OpenSizableForEdit(asset); return; }
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // Server assets get their files cached locally first, so the path check below can find
            // them on disk.
            EnsureServerFiles(new[] { asset });
            var script = asset.Variants?.FirstOrDefault()?.GeometryFile;
            var path = script != null && asset.FolderPath != null
                ? Path.Combine(asset.FolderPath, script)
                : null;
            if (path == null || !File.Exists(path))
            {
                RhinoApp.WriteLine("Preview: asset file missing.");
                return;
            }
            // The block preview opens modal over the library; a failure to open it is written to
            // the command line.
            try { new BlockPreviewWindow(doc, asset.Name, path, Popup).ShowModal(Popup); }
            catch (Exception ex) { RhinoApp.WriteLine("Preview failed: " + ex.Message); }
        }

        // Assets larger than 20 MB are not shared.
        const long MaxShareBytes = 20L * 1024 * 1024;

        /// <summary>Total on‑disk size of an asset's payload files.</summary>
        static long AssetSizeBytes(Asset asset)
        {
            // Sums the files named by the asset's variants, resolved against its folder;
            // thumbnails and other files in the folder are not counted, and missing files count as
            // zero. Used for the share size limit and the Properties size field.
            long total = 0;
            if (asset?.FolderPath != null && asset.Variants != null)
            {
                foreach (var v in asset.Variants)
                {
                    var p = v.GeometryFile != null ? Path.Combine(asset.FolderPath, v.GeometryFile) : null;
                    if (p != null && File.Exists(p)) total += new FileInfo(p).Length;
                }
            }
            return total;
        }

        /// <summary>
        /// Binary units with one decimal place. Examples: 500 → "500 B", 2048 → "2.0 KB", 1572864 →
        /// "1.5 MB".
        /// </summary>
        static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:0.0} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Shares the clicked asset plus the current selection by importing local copies into the
        /// server store, after a size check and a yes/no confirmation.
        /// </summary>
        void OnShareAsset(Asset clicked)
        {
            if (clicked == null) return;
            // The HashSet merges the clicked asset with the selection so it appears once; assets
            // already sourced from the server are dropped.
            var targets = new HashSet<Asset>(_grid.SelectedAssets) { clicked }
                .Where(a => a.Source != AssetSource.Server).ToList();
            if (targets.Count == 0) { RhinoApp.WriteLine("Nothing to upload (already on server)."); return; }

            // Assets over MaxShareBytes (20 × 1024 × 1024 = 20,971,520 bytes) are listed in a
            // warning and removed; if none remain, nothing is uploaded.
            var tooBig = targets.Where(a => AssetSizeBytes(a) > MaxShareBytes).ToList();
            if (tooBig.Count > 0)
            {
                var names = string.Join(", ", tooBig.Select(a => $"{a.Name} ({AssetSizeBytes(a) / (1024.0 * 1024):0.0} MB)"));
                // Topmost is lowered so Rhino's message box can appear above the library, and
                // restored in finally even if the dialog throws.
                bool top = Popup.Topmost; Popup.Topmost = false;
                try
                {
                    Rhino.UI.Dialogs.ShowMessage(
                        $"{tooBig.Count} asset(s) exceed the 20 MB limit and will be skipped:\n{names}",
                        "Share to Server", Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Warning);
                }
                finally { Popup.Topmost = top; }
                targets = targets.Where(a => AssetSizeBytes(a) <= MaxShareBytes).ToList();
                if (targets.Count == 0) return;
            }

            bool keepTop = Popup.Topmost;
            Popup.Topmost = false;
            bool confirm;
            try
            {
                confirm = Rhino.UI.Dialogs.ShowMessage(
                    $"Share {targets.Count} asset(s) to the network server?",
                    "Share to Server", Rhino.UI.ShowMessageButton.YesNo, Rhino.UI.ShowMessageIcon.Question) == Rhino.UI.ShowMessageResult.Yes;
            }
            finally { Popup.Topmost = keepTop; }
            if (!confirm) return;

            // Counts successful imports only; one failure is written to the command line, and the
            // loop moves on to the next asset.
            int done = 0;
            foreach (var asset in targets)
            {
                try
                {
                    // The origin flag is written as true before each server import; the creation
                    // flows write it as false.
                    Welrolor_AssetMetadata.WriteAssetOriginFlag(asset, true);
                    AssetStore.Server.Import(asset);
                    done++;
                }
                catch (Exception ex) { RhinoApp.WriteLine("Upload failed for '" + asset.Name + "': " + ex.Message); }
            }
            RhinoApp.WriteLine($"Uploaded {done} asset(s) to the network server.");
            // Reloads the server store so its contents include the new imports.
            AssetStore.Server.Load();
        }

        /// <summary>
        /// Rebuilds the footer from scratch for the current selection. Block shows Scatter and
        /// Insert, Material shows Add plus Apply for one asset, Sizable shows Build and Code shows
        /// Run; no actionable kind clears the footer.
        /// </summary>
        void UpdateFooter()
        {
            if (_footerHost == null) return;
            // If SelectedAssets is not an IReadOnlyList<Asset>, the cast gives null,
            // ActionableKind returns null and the footer is cleared.
            var sel = _grid?.SelectedAssets as IReadOnlyList<Asset>;
            var kind = ActionableKind(sel);
            if (kind == null) { _footerHost.Content = null; return; }
            var row = new DynamicLayout { Padding = new Padding(8, 6, 12, 8), Spacing = new Size(6, 0) };
            row.BeginHorizontal();
            row.Add(null, xscale: true);
            // The Insert and Scatter buttons read _grid.SelectedAssets when clicked, not when the
            // footer was built.
            if (kind == AssetKind.Block)
            {
                var scatter = CustomButton.CreateButtonWithIconAndLabel(
                    Runtime.Presets.LocalIcons.HUDScatter, "Scatter",
                    HorizontalAlignment.Center, _ => OnScatterSelected(), 100,
                    UI.Settings.Instance.Colors.IconColor, UI.Settings.Instance.Colors.LightButtonColor);
                var keep = CustomButton.CreateButtonWithIconAndLabel(
                    UI.Settings.Instance.Icons.Import, "Insert",
                    HorizontalAlignment.Center,
                    _ => PerformPrimaryAction(_grid.SelectedAssets.ToList()), 100,
                    UI.Settings.Instance.Colors.IconColor, UI.Settings.Instance.Colors.LightButtonColor);
                row.Add(scatter);
                row.Add(keep);
            }
            else if (kind == AssetKind.Material)
            {
                row.Add(CustomButton.CreateButtonWithIconAndLabel(
                    UI.Settings.Instance.Icons.Import, "Add",
                    HorizontalAlignment.Center,
                    _ => ApplyMaterials(_grid.SelectedAssets.ToList(), null, true), 100,
                    UI.Settings.Instance.Colors.IconColor, UI.Settings.Instance.Colors.LightButtonColor));
                // Apply (pick target objects) is offered only for one material; Add appears for
                // any number of materials and only adds them to the model.
                if (sel.Count == 1)
                    row.Add(CustomButton.CreateButtonWithIconAndLabel(
                        UI.Settings.Instance.Icons.Import, "Apply",
                        HorizontalAlignment.Center,
                        _ => ApplyMaterials(_grid.SelectedAssets.ToList(), null, false), 100,
                        UI.Settings.Instance.Colors.IconColor, UI.Settings.Instance.Colors.LightButtonColor));
            }
            else
            {
                var label = kind == AssetKind.Sizable ? "Build" : "Run";
                row.Add(CustomButton.CreateButtonWithIconAndLabel(
                    UI.Settings.Instance.Icons.Import, label,
                    HorizontalAlignment.Center,
                    _ => PerformPrimaryAction(_grid.SelectedAssets.ToList()), 100,
                    UI.Settings.Instance.Colors.IconColor, UI.Settings.Instance.Colors.LightButtonColor));
            }
            row.EndHorizontal();
            _footerHost.Content = row;
        }

        /// <summary>
        /// Runs the kind's main action on a selection; ActionableKind returns null for mixed kinds,
        /// for several sizables or code assets, and for empty input, and then nothing runs.
        /// </summary>
        void PerformPrimaryAction(IReadOnlyList<Asset> selection)
        {
            var kind = ActionableKind(selection);
            if (kind == null) return;
            switch (kind.Value)
            {
                case AssetKind.Block:
                    InsertAssetsWithPrompt(selection.Where(a => KindOf(a) == AssetKind.Block).ToList());
                    break;
                case AssetKind.Sizable:
                    ApplySizableToNewCurves(selection[0]);
                    break;
                case AssetKind.Code:
                    RunCodeAsset(selection[0]);
                    break;
                case AssetKind.Material:
                    // One material is applied to picked objects; several are added to the model
                    // without a pick.
                    ApplyMaterials(selection, null, addOnly: selection.Count > 1);
                    break;
            }
        }

        /// <summary>
        /// Hands the material assets to the material-apply command, optionally with target objects or as add-only.
        /// </summary>
        void ApplyMaterials(IReadOnlyList<Asset> assets, IReadOnlyList<Guid> targets, bool addOnly)
        {
            // Non-material assets are dropped first; with none left, no command runs.
            var mats = assets?.Where(a => KindOf(a) == AssetKind.Material).ToList();
            if (mats == null || mats.Count == 0) return;
            EnsureServerFiles(mats);
            Welrolor_MaterialApplyBridge.PendingAssets    = mats;
            // Targets are copied into a new list, so later changes to the caller's list do not
            // reach the apply command.
            Welrolor_MaterialApplyBridge.PendingTargets   = targets != null ? new List<Guid>(targets) : null;
            Welrolor_MaterialApplyBridge.PendingAddOnly   = addOnly;
            // The library hides only when the apply command must ask for objects, which is not
            // add-only and no targets given. Example: a drop onto an object supplies a target, and
            // the library stays visible.
            var hideLibrary = !addOnly && (targets == null || targets.Count == 0);
            if (hideLibrary) Popup.Hide(false); // the pick must land in the viewport, not on the library
            try { RhinoApp.RunScript("Welrolor_MaterialApply", false); }
            finally { if (hideLibrary) Popup.Show(true); }
        }

        /// <summary>
        /// Applies dropped materials: a single material goes onto the object under the cursor; otherwise, or over empty space, the materials are only added to the model.
        /// </summary>
        void DropMaterials(IReadOnlyList<Asset> assets, System.Drawing.Point screen)
        {
            // Drops that do not land over a Rhino window are ignored.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || !MaterialDrop.IsOverRhino(screen)) return;
            var targets = new List<Guid>();
            // Only a single material looks for the object under the cursor. For several materials,
            // targets stays empty, and ApplyMaterials runs add-only.
            if (assets.Count == 1)
            {
                var view   = MaterialDrop.ViewAt(doc, screen);
                var target = view != null ? MaterialDrop.PickObjectAt(doc, view, screen) : null;
                targets = MaterialDrop.TargetsFor(doc, target);
            }
            // With no object found under the cursor, TargetsFor can return an empty list; the
            // material is then only added to the model.
            ApplyMaterials(assets, targets, addOnly: targets.Count == 0);
        }

        /// <summary>
        /// Bakes the sizable preset along guide curves the user picks.
        /// </summary>
        void ApplySizableToNewCurves(Asset asset)
        {
            // Loads the sizable preset, asks for guide curves, bakes the preset along each curve
            // and leaves the new objects selected.
            if (asset == null) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // A sizable without a loadable preset stops before the library is hidden.
            var preset = Welrolor_SizableBuilderBridge.LoadPreset(asset);
            if (preset == null) { RhinoApp.WriteLine("Sizable asset has no preset."); return; }

            // Hidden so the curve pick happens in the viewport; the outer finally shows it again
            // on every path, including cancel and early return.
            Popup.Hide(false);
            try
            {
                var go = new GetObject();
                go.SetCommandPrompt("Select one or more guide curves to apply the sizable to");
                go.GeometryFilter = ObjectType.Curve;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                // At least one curve is required, with no upper limit; group selection picks up
                // curves inside groups.
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success) return;

                var curves = new List<Curve>();
                for (int i = 0; i < go.ObjectCount; i++)
                    if (go.Object(i).Curve() is Curve c) curves.Add(c);
                if (curves.Count == 0) return;

                var newIds = new List<Guid>();
                // Suspend redraws while baking.
                doc.Views.RedrawEnabled = false;
                // Redraw is re-enabled in finally, so an exception while baking does not leave the
                // views frozen.
                try
                {
                    foreach (var c in curves)
                        newIds.AddRange(SizableBake.Bake(doc, preset, c));
                }
                finally
                {
                    doc.Views.RedrawEnabled = true;
                }

                // The user's earlier selection is replaced by the baked objects.
                doc.Objects.UnselectAll();
                foreach (var id in newIds) doc.Objects.Select(id, true);
                doc.Views.Redraw();

                RhinoApp.WriteLine($"Baked sizable on {curves.Count} curve(s): {newIds.Count} object(s).");
            }
            finally
            {
                Popup.Show(true);
            }
        }

        /// <summary>
        /// Runs the asset's Python script.
        /// </summary>
        void RunCodeAsset(Asset asset)
        {
            // Resolves the script file, then runs it through RunPythonScript with the library
            // hidden for the run.
            if (RhinoDoc.ActiveDoc == null || asset == null) return;

            // The first variant's file is tried first; when that does not resolve to an existing
            // file, the first .py file found in the asset folder is used, and a folder error
            // leaves the path as it was.
            var script = asset.Variants?.FirstOrDefault()?.GeometryFile;
            var path = script != null && asset.FolderPath != null
                ? Path.Combine(asset.FolderPath, script)
                : null;
            if (path == null || !File.Exists(path) && asset.FolderPath != null)
            {
                try { path = Directory.EnumerateFiles(asset.FolderPath, "*.py").FirstOrDefault(); }
                catch { }
            }
            if (path == null || !File.Exists(path))
            {
                RhinoApp.WriteLine("Code asset: script file missing.");
                return;
            }

            Popup.Hide(false);
            try
            {
                // The path is quoted so that spaces survive command-line parsing.
                RhinoApp.RunScript("_-RunPythonScript \"" + path + "\"", false);
            }
            finally
            {
                Popup.Show(true);
            }
        }

        void OnInsertSelected()
        {
            InsertAssetsWithPrompt(_grid.SelectedAssets.ToList());
        }

        /// <summary>
        /// Scatters the selected blocks: imports each one as a hidden template, hands the templates
        /// to the scatter command, then deletes whatever the scatter did not keep.
        /// </summary>
        void OnScatterSelected()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Non-block assets in the selection are dropped and counted, so the user is told how
            // many were skipped.
            var selection = _grid.SelectedAssets.Where(a => KindOf(a) == AssetKind.Block).ToList();
            var skippedScatter = _grid.SelectedAssets.Count - selection.Count;
            if (skippedScatter > 0) RhinoApp.WriteLine(skippedScatter + " non-block asset(s) can't be scattered and were skipped.");
            if (selection.Count == 0) return;

            // Server asset files must be cached locally before the import reads them.
            EnsureServerFiles(selection);
            doc.Views.RedrawEnabled = false;
            List<Guid> templateIds;
            List<Guid> allNewIds;
            List<Guid> importedDefIds;
            try
            {
                // Redraw is off during the imports, and the finally turns it back on even if an
                // import throws.
                templateIds = InsertTemplatesForScatter(doc, selection, out allNewIds, out importedDefIds);
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
            }

            if (templateIds.Count == 0)
            {
                RhinoApp.WriteLine("Scatter: no block templates found.");
                return;
            }

            // Static hand-off that the scatter command reads when RunScript starts it.
            Welrolor_ScatterBridge.PendingScatterObjectIds = templateIds;

            // The library is hidden for the scatter run, and the cleanup runs in finally whether
            // the scatter finished or failed.
            Popup.Hide(false);
            try
            {
                RhinoApp.RunScript("Welrolor_Scatter", false);
            }
            finally
            {
                // Delete the imported objects the scatter did not keep.
                var retainedScatterIds = new HashSet<Guid>();
                // Ids kept by the scatter are protected from deletion. If reading them throws, the
                // set stays empty, and every imported object is deleted.
                try
                {
                    foreach (var id in Scattering.AllScatteredIds())
                        if (id != Guid.Empty) retainedScatterIds.Add(id);
                }
                catch { }
                foreach (var id in allNewIds)
                {
                    if (retainedScatterIds.Contains(id)) continue;
                    try { doc.Objects.Delete(id, true); } catch { }
                }
                // Each definition the imports created is checked after the cleanup: one still in
                // use is renamed, and one with no references is purged.
                foreach (var defId in importedDefIds)
                {
                    var def = doc.InstanceDefinitions.FindId(defId);
                    if (def == null || def.IsDeleted) continue;
                    // References are read with GetReferences(0); any returned instance keeps the
                    // definition alive.
                    var refs = def.GetReferences(0);
                    if (refs != null && refs.Length > 0)
                    {
                        // Still referenced by scattered objects — give it a unique name.
                        try
                        {
                            // The suffix is the first 8 hex characters of a new GUID, e.g. "Chair"
                            // becomes "Chair_" plus those 8 characters; a null name uses
                            // "ScatterDef".
                            var newName = (def.Name ?? "ScatterDef") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                            doc.InstanceDefinitions.Modify(def, newName, def.Description, quiet: true);
                        }
                        catch { }
                    }
                    else
                    {
                        // Unused — purge it so the definition table stays tidy.
                        try { doc.InstanceDefinitions.Purge(def.Index); } catch { }
                    }
                }
                doc.Views.Redraw();
                Popup.Show(true);
            }
        }

        /// <summary>Downscales to <paramref name="max"/> px (longest edge) for small tiles.</summary>
        static DrawingBitmap NormalizeImage(DrawingImage src, int max)
        {
            // Scale is capped at 1, so images are never enlarged. Example with max 512: 2000×1000
            // → scale 0.256 → 512×256; 300×200 stays 300×200.
            int w = src.Width, h = src.Height;
            float scale = Math.Min(1f, (float)max / Math.Max(w, h));
            // Math.Max(1, …) keeps a very thin image from scaling to a zero-pixel edge. The caller
            // owns and disposes the returned bitmap.
            int tw = Math.Max(1, (int)(w * scale)), th = Math.Max(1, (int)(h * scale));
            var dst = new DrawingBitmap(tw, th);
            using (var g = DrawingGraphics.FromImage(dst))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, tw, th);
            }
            return dst;
        }

        /// <summary>
        /// Writes a downscaled PNG to the asset's first thumbnail path, or to thumbnail.png in its
        /// folder when that path is empty; returns the written path, or null after logging a
        /// failure.
        /// </summary>
        string WriteThumbnail(Asset asset, DrawingImage img)
        {
            if (asset == null || img == null) return null;
            // Thumbnail index 0 is the one this class writes, and the one the Properties dialog
            // and code editor read.
            var path = asset.ThumbnailPath(0);
            if (string.IsNullOrEmpty(path))
            {
                if (string.IsNullOrEmpty(asset.FolderPath)) { RhinoApp.WriteLine("No thumbnail location for this asset."); return null; }
                path = Path.Combine(asset.FolderPath, "thumbnail.png");
            }
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Thumbnails are capped at 512 px on the longest edge, and the scaled copy is
                // disposed after saving.
                using (var scaled = NormalizeImage(img, 512))
                    scaled.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                return path;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Thumbnail save failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Saves the image as the asset's thumbnail and refreshes the preview and the grid.
        /// </summary>
        void ApplyThumbnail(Asset asset, DrawingImage img, ImageView preview)
        {
            // Order: write the file, save the store, drop the grid's cached thumbnail for that
            // path, swap the preview image, then refresh the grid. Nothing changes if the write
            // failed.
            var path = WriteThumbnail(asset, img);
            if (path == null) return;
            _store.Save();
            _grid?.InvalidateThumbnail(path);
            try
            {
                // The old preview bitmap is disposed before replacement; the new one is built from
                // a byte copy of the file, not from the path.
                preview.Image?.Dispose();
                if (File.Exists(path))
                    preview.Image = new Bitmap(File.ReadAllBytes(path));
            }
            catch { }
            RefreshGrid();
        }

        /// <summary>
        /// Opens an image file picker owned by the Properties dialog and applies the chosen image
        /// as the thumbnail at once, not on Commit.
        /// </summary>
        void ReplaceThumbnailFromFile(Asset asset, ImageView preview, Dialog parent)
        {
            var picker = new OpenFileDialog { Title = "Choose thumbnail image" };
            picker.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".bmp", ".gif"));
            if (picker.ShowDialog(parent) != DialogResult.Ok) return;
            var path = picker.FileName;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            DrawingImage img = null;
            // The source image is disposed in finally; ApplyThumbnail has already saved a scaled
            // copy, so nothing keeps a reference to it.
            try { img = DrawingImage.FromFile(path); ApplyThumbnail(asset, img, preview); }
            catch (Exception ex) { RhinoApp.WriteLine("Load image failed: " + ex.Message); }
            finally { img?.Dispose(); }
        }

        /// <summary>
        /// Same as the file path but reads the image from the clipboard; a read error or an empty
        /// clipboard is written to the command line.
        /// </summary>
        void ReplaceThumbnailFromClipboard(Asset asset, ImageView preview)
        {
            DrawingImage img = null;
            try
            {
                if (System.Windows.Forms.Clipboard.ContainsImage())
                    img = System.Windows.Forms.Clipboard.GetImage();
            }
            catch (Exception ex) { RhinoApp.WriteLine("Clipboard read failed: " + ex.Message); }

            if (img == null) { RhinoApp.WriteLine("No image on the clipboard."); return; }
            try { ApplyThumbnail(asset, img, preview); }
            finally { img.Dispose(); }
        }

        /// <returns>One template instance id per asset that imported cleanly.</returns>
        static List<Guid> InsertTemplatesForScatter(RhinoDoc doc, IReadOnlyList<Asset> assets,
            out List<Guid> allNewIds, out List<Guid> importedDefIds)
        {
            // Outputs: allNewIds holds every object the imports created that still exists;
            // importedDefIds holds every definition that did not exist before. The returned list
            // holds one template instance per asset that resolved.
            allNewIds = new List<Guid>();
            importedDefIds = new List<Guid>();
            var templateIds = new List<Guid>();
            var templateDefIds = new List<Guid>();

            // A live, valid block instance that still has its definition, or null.
            InstanceObject FindInstance(Guid id)
            {
                // An instance qualifies as a template only if it exists, is valid, is not deleted
                // and still has its definition.
                var io = doc.Objects.FindId(id) as InstanceObject;
                if (io == null || io.IsDeleted || !io.IsValid) return null;
                if (io.InstanceDefinition == null) return null;
                return io;
            }

            // Material count taken before any import, so the later merge can tell new materials
            // from existing ones.
            var matCountBefore = SnapshotMaterials(doc);
            // Definitions present before the imports.
            var defsBefore = new HashSet<Guid>();
            // Ids of definitions that already existed; compared at the end to find those added by
            // the imports.
            for (int i = 0; i < doc.InstanceDefinitions.Count; i++)
            {
                var d = doc.InstanceDefinitions[i];
                if (d == null || d.IsDeleted) continue;
                defsBefore.Add(d.Id);
            }

            // Assets without a variant file on disk are skipped without a message.
            foreach (var asset in assets)
            {
                var script = asset?.Variants?.FirstOrDefault()?.GeometryFile;
                var path = script != null && asset.FolderPath != null
                    ? Path.Combine(asset.FolderPath, script)
                    : null;
                if (path == null || !File.Exists(path)) continue;

                // Snapshot every rhino object id BEFORE import so we can diff afterwards.
                var idsBefore = new HashSet<Guid>();
                // The document's ids are snapshotted before each import, so the diff after it
                // belongs to this asset alone.
                foreach (var ro in doc.Objects) idsBefore.Add(ro.Id);

                // Silent import — no dialogue.
                RhinoApp.RunScript("-_Import \"" + path + "\" _Enter", false);

                // Collect the new objects and, among them, the block instances.
                var newObjects = new List<Guid>();
                // ToList copies the table before the loop, so the loop does not iterate the live
                // object table.
                foreach (var ro in doc.Objects.ToList())
                {
                    if (idsBefore.Contains(ro.Id)) continue;
                    allNewIds.Add(ro.Id);
                    if (ro is InstanceObject) newObjects.Add(ro.Id);
                }

                // Prefer a definition named exactly like the asset; fall back to a prefix match.
                InstanceObject firstRef = null;
                // The template is chosen in three stages: a definition named exactly like the
                // asset, then one whose name starts with the asset name, then the single
                // definition shared by all new instances. Example: for an asset "Chair", "Chair"
                // beats "Chair 01", and "Chair 01" beats "Table".
                if (!string.IsNullOrWhiteSpace(asset.Name))
                {
                    foreach (var rid in newObjects)
                    {
                        var io = FindInstance(rid);
                        if (io != null && string.Equals(io.InstanceDefinition.Name, asset.Name, StringComparison.Ordinal))
                        {
                            firstRef = io;
                            break;
                        }
                    }
                }
                if (firstRef == null && !string.IsNullOrWhiteSpace(asset.Name))
                {
                    foreach (var rid in newObjects)
                    {
                        var io = FindInstance(rid);
                        if (io != null && io.InstanceDefinition.Name != null && io.InstanceDefinition.Name.StartsWith(asset.Name, StringComparison.Ordinal))
                        {
                            firstRef = io;
                            break;
                        }
                    }
                }
                // Fallback: exactly one unique definition among the new refs → it's ours.
                if (firstRef == null)
                {
                    // The last stage applies only when every new instance uses the same one
                    // definition; with two different definitions no template is chosen.
                    var imported = newObjects
                        .Select(FindInstance)
                        .Where(io => io != null).ToList();
                    if (imported.Select(io => io.InstanceDefinition.Id).Distinct().Count() == 1 && imported.Count > 0)
                        firstRef = imported[0];
                }

                // The definition id is kept beside the template id, so a template that disappears
                // during the material merge can be replaced by another instance of the same
                // definition.
                if (firstRef != null)
                {
                    templateIds.Add(firstRef.Id);
                    templateDefIds.Add(firstRef.InstanceDefinition.Id);
                }
                else
                {
                    RhinoApp.WriteLine("[Scatter] no clean template for '" + asset.Name + "' (skipped).");
                }
            }

            // Fold duplicate materials brought in by the imports.
            int merged = MergeMaterialsAfterImport(doc, matCountBefore);
            // Duplicate materials are merged once, after all imports; the merge may change
            // instance definitions and objects.
            if (merged > 0) RhinoApp.WriteLine($"[Asset] merged {merged} duplicate material(s).");
            // A template that vanished is replaced by another reference of its definition.
            for (int i = 0; i < templateIds.Count && i < templateDefIds.Count; i++)
            {
                // Templates still present are left alone; a missing one takes the first reference
                // of its definition, which is also added to allNewIds so the cleanup covers it.
                if (doc.Objects.FindId(templateIds[i]) != null) continue;
                var refs = doc.InstanceDefinitions.FindId(templateDefIds[i])?.GetReferences(0);
                if (refs != null && refs.Length > 0)
                {
                    templateIds[i] = refs[0].Id;
                    if (!allNewIds.Contains(refs[0].Id)) allNewIds.Add(refs[0].Id);
                }
            }

            // Keep only ids that still resolve to live objects.
            templateIds = templateIds.Where(id => doc.Objects.FindId(id) != null).ToList();
            // Ids that no longer resolve are dropped so the caller's cleanup works only on live
            // objects.
            allNewIds = allNewIds.Where(id => doc.Objects.FindId(id) != null).ToList();

            // Hide imports entirely during scatter instead of parking them far away.
            foreach (var id in allNewIds)
            {
                // Each import is unselected before hiding, so hidden objects do not stay in the
                // selection while the scatter runs.
                doc.Objects.Select(id, false);
                doc.Objects.Hide(id, true);
            }

            // Definitions are compared after the merge, so importedDefIds reflects the final
            // definition table.
            for (int i = 0; i < doc.InstanceDefinitions.Count; i++)
            {
                var d = doc.InstanceDefinitions[i];
                if (d == null || d.IsDeleted) continue;
                if (!defsBefore.Contains(d.Id)) importedDefIds.Add(d.Id);
            }
            return templateIds;
        }

        /// <summary>
        /// Resets every filter except the kind filter, points _store at the tab's store, restyles
        /// the tab labels, rebuilds the left panel and refreshes the grid.
        /// </summary>
        void ApplyActiveTab()
        {
            _store = _activeTab == Tab.Custom ? AssetStore.Custom : AssetStore.Server;
            _category = "All";
            _favoritesOnly = false;
            _selectedTags.Clear();
            _search = "";

            // Every tab label is restyled and invalidated so that it repaints.
            foreach (var kv in _tabLabels)
            {
                if (kv.Key == _activeTab)
                {
                    kv.Value.MakeBold();
                    kv.Value.TextColor = Color.FromGrayscale(0.1f);
                }
                else
                {
                    kv.Value.MakeNormal();
                    kv.Value.TextColor = Eto.Drawing.Colors.Gray;
                }
                kv.Value.Invalidate();
            }

            // Each tab switch empties the row above the grid.
            if (_actionRowHost != null)
                _actionRowHost.Content = null;
            if (_leftHost != null)
                _leftHost.Content = BuildLeftPanel();
            // Share buttons and the add card appear only on the Custom tab.
            if (_grid != null)
                _grid.ShowShareButtons = _activeTab == Tab.Custom;
            _grid.ShowAddCard = _activeTab == Tab.Custom;
            RefreshGrid();
        }

        Panel _leftHost;

        Control BuildLeftPanel()
        {
            // Category bindings and tag checkboxes belong to the panel being replaced and are
            // cleared before rebuilding.
            _categoryBindings.Clear();
            _tagChecks.Clear();

            var col = new DynamicLayout { Padding = new Padding(8, 6), Spacing = new Size(0, 6) };
            col.BeginVertical();

            // The search box starts from _search and updates it on each text change, refreshing
            // the grid per keystroke.
            _searchBox = new SearchBox { PlaceholderText = "Search", Text = _search };
            _searchBox.TextChanged += (s, e) =>
            {
                _search = _searchBox.Text ?? "";
                RefreshGrid();
            };
            col.Add(_searchBox);
            col.Add(SectionHeader("Categories"));
            col.Add(BuildCategoriesList(), yscale: true);
            // The tag section is always built, which resets the tag lists, but it is added to the
            // panel only when the store has any tag facets.
            var tagsSection = BuildTagsSection();
            if (_store.TagFacets().Count > 0) col.Add(tagsSection, yscale: true);

            col.EndVertical();
            return col;
        }

        Control SectionHeader(string text)
        {
            return new LabelBuilder(text)
                .AddStyle(LabelFont.Small)
                .SetTextColor(Color.FromGrayscale(0.1f))
                .Build();
        }

        /// <summary>
        /// Builds one toggle row per category, indenting children, and activates "All" at the end;
        /// that activation resets the category to All whenever the left panel is rebuilt.
        /// </summary>
        Control BuildCategoriesList()
        {
            // Radio behaviour: each row is toggled; selecting one explicitly deselects the rest.
            var inner = new DynamicLayout { Spacing = new Size(0, 1) };
            inner.BeginVertical();
            // Each root node becomes either the Favorites row or an "All" row, with its children
            // listed under it. Example: a root with 42 assets and a child "Chairs" of 5 gives "All
            // (42)" and an indented "Chairs (5)".
            foreach (var node in _store.Categories(FavoritesStore.Instance))
            {
                if (node.Name == "Favorites")
                {
                    inner.Add(CategoryRow("Favorites", $"Favorites ({node.Count})", indent: 0));
                    continue;
                }

                // Any other root node is shown as "All" with its categories indented beneath.
                inner.Add(CategoryRow("All", $"All ({node.Count})", indent: 0));
                foreach (var child in node.Children)
                    inner.Add(CategoryRow(child.Name, $"{child.Name} ({child.Count})", indent: CategoryIndent));
            }
            inner.Add(null, yscale: true);
            inner.EndVertical();
            // Setting Active fires the row handler, which sets _category to "All", clears
            // _favoritesOnly and refreshes the grid.
            if (_categoryBindings.TryGetValue("All", out var all)) all.Active = true;

            return new Scrollable { Content = inner, Border = BorderType.None, ExpandContentWidth = true };
        }

        /// <summary>
        /// Makes one toggle row whose binding handler keeps the rows acting as radio buttons and
        /// pushes the chosen category into the query state.
        /// </summary>
        CustomButton CategoryRow(string key, string text, int indent)
        {
            // Rows start inactive; BuildCategoriesList activates "All" after all rows exist.
            var binding = new BooleanBinding { Active = false };
            binding.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != "Active") return;
                // Turning a row off is allowed only if another row is active. Setting Active back
                // to true fires this handler again, which then runs the activation branch for the
                // same key.
                if (!binding.Active)
                {
                    // Don't allow zero-selection; re-activate this one.
                    if (!_categoryBindings.Values.Any(b => b.Active))
                        binding.Active = true;
                    return;
                }
                // Other active rows are switched off; their own handlers see a row still active
                // and return without further change.
                foreach (var kv in _categoryBindings)
                    if (kv.Value != binding && kv.Value.Active) kv.Value.Active = false;

                // "Favorites" switches the query to favourites only; any other key, including
                // "All", clears that mode.
                bool becameFav = key == "Favorites";
                _favoritesOnly = becameFav;
                _category = key;
                RefreshGrid();
            };
            _categoryBindings[key] = binding;

            var label = new LabelBuilder(text)
                .AddStyle(LabelFont.Smallest)
                .SetTextColor(Color.FromGrayscale(0.2f))
                .Build();
            var inner = new DynamicLayout { Padding = new Padding(6 + indent, 4, 6, 4) };
            inner.BeginHorizontal();
            inner.Add(label);
            inner.Add(null, xscale: true);
            inner.EndHorizontal();

            // Toggle mode lets the binding track the pressed state, which drives the handler
            // above.
            return new CustomButtonBuilder(inner, binding)
                .SetStyle(VisualStyle.None)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .EnableToggleMode(true)
                .Build();
        }

        /// <summary>
        /// Builds the Tags header with a Clear button, and one checkbox per tag facet, each showing
        /// its count.
        /// </summary>
        Control BuildTagsSection()
        {
            var header = new DynamicLayout { Padding = new Padding(0, 4, 0, 2) };
            header.BeginHorizontal();
            header.Add(SectionHeader("Tags"));
            header.Add(null, xscale: true);
            var clear = new CustomButtonBuilder(
                    new LabelBuilder("Clear").AddStyle(LabelFont.Smallest)
                                             .SetTextColor(Eto.Drawing.Colors.Gray).Build())
                .SetStyle(VisualStyle.None)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .SetClickAction(_ =>
                {
                    // With the bulk flag set, each checkbox handler only updates the set; the grid
                    // refreshes once afterwards.
                    _bulkTagUpdate = true;
                    _selectedTags.Clear();
                    foreach (var b in _tagCheckBindings) b.Active = false;
                    _bulkTagUpdate = false;
                    RefreshGrid();
                })
                .Build();
            header.Add(clear);
            header.EndHorizontal();

            // The lists are reset here as well, because this method builds a fresh set of
            // checkboxes.
            _tagChecks.Clear();
            _tagCheckBindings.Clear();
            var inner = new DynamicLayout { Spacing = new Size(0, 1) };
            inner.BeginVertical();
            foreach (var (tag, count) in _store.TagFacets())
            {
                var t = tag;
                // Each box starts ticked if its tag is already selected, so the selection survives
                // a left-panel rebuild.
                var binding = new BooleanBinding { Active = _selectedTags.Contains(tag) };
                var cb = new CheckBox($"{tag} ({count})", binding, Color.FromGrayscale(0.2f));
                // The handler reads the binding, not the event, to add or remove the tag, then
                // refreshes unless a bulk clear is running.
                cb.CheckedChanged += (s, e) =>
                {
                    if (binding.Active) _selectedTags.Add(t);
                    else _selectedTags.Remove(t);
                    if (_bulkTagUpdate) return;
                    RefreshGrid();
                };
                _tagCheckBindings.Add(binding);
                _tagChecks.Add(cb);
                inner.Add(cb);
            }
            inner.Add(null, yscale: true);
            inner.EndVertical();

            var scroll = new Scrollable { Content = inner, Border = BorderType.None, ExpandContentWidth = true };
            var loc = new DynamicLayout();
            loc.BeginVertical();
            loc.Add(header);
            loc.Add(scroll, yscale: true);
            loc.EndVertical();
            return loc;
        }

        /// <summary>
        /// Shows the asset-type filter dropdown below the filter button. "All" clears the filter; ticking several types shows each of them.
        /// </summary>
        void ShowFilterDropdown(CustomButton anchor)
        {
            // Builds a fresh dropdown on each opening, with bindings that mirror the current
            // _kindFilter; "All" is ticked when the filter is empty.
            if (anchor == null) return;
            // Raised while the checkboxes and handlers are set up, then lowered once wiring is
            // complete.
            _bulkFilter = true;
            var allBinding      = new BooleanBinding { Active = _kindFilter.Count == 0 };
            var blockBinding    = new BooleanBinding { Active = _kindFilter.Contains(AssetKind.Block) };
            var sizableBinding  = new BooleanBinding { Active = _kindFilter.Contains(AssetKind.Sizable) };
            var scriptBinding   = new BooleanBinding { Active = _kindFilter.Contains(AssetKind.Code) };
            var materialBinding = new BooleanBinding { Active = _kindFilter.Contains(AssetKind.Material) };

            // The dropdown background comes from the cursor colour setting, and the checkbox text
            // from the popup-menu text colour.
            var dropBg = UI.Settings.Instance.Colors.CursorColor;      // popup surround
            var boxFg  = UI.Settings.Instance.Colors.TextOnPopupMenuColor; // CheckBox widget itself needs a foreground

            var all        = new CheckBox("All",       allBinding,      boxFg) { BackgroundColor = dropBg };
            var block      = new CheckBox("Blocks",    blockBinding,    boxFg) { BackgroundColor = dropBg };
            var sizable    = new CheckBox("Sizables",  sizableBinding,  boxFg) { BackgroundColor = dropBg };
            var script     = new CheckBox("Scripts",   scriptBinding,   boxFg) { BackgroundColor = dropBg };
            var material   = new CheckBox("Materials", materialBinding, boxFg) { BackgroundColor = dropBg };

            // Rebuild the filter from the ticked types; "All" follows from the result.
            void apply()
            {
                // Rebuilds the filter from the four type boxes. Example: with All ticked, ticking
                // Blocks gives {Block} and unticks All; ticking all four clears the filter and
                // ticks All, while the four boxes stay ticked.
                if (_bulkFilter) return;
                _bulkFilter = true;
                // Cleared and refilled, so unticking a type removes it from the filter.
                _kindFilter.Clear();
                if (blockBinding.Active)   _kindFilter.Add(AssetKind.Block);
                if (sizableBinding.Active) _kindFilter.Add(AssetKind.Sizable);
                if (scriptBinding.Active)  _kindFilter.Add(AssetKind.Code);
                if (materialBinding.Active) _kindFilter.Add(AssetKind.Material);

                // Ticking all specific types is the same as no filter at all.
                if (_kindFilter.Count == 4) _kindFilter.Clear();

                // "All" is set by code under the bulk guard, so its own handler returns without
                // acting.
                allBinding.Active = _kindFilter.Count == 0;
                _bulkFilter = false;
                RefreshGrid();
            }

            // Ticking All unticks the four types and clears the filter; unticking All while no
            // type is selected ticks it again, so the dropdown never shows nothing ticked.
            all.CheckedChanged += (s, e) =>
            {
                if (_bulkFilter) return;
                // The four bindings are cleared under the guard, so apply() does not run once per
                // box.
                if (allBinding.Active)
                {
                    _bulkFilter = true;
                    blockBinding.Active = false;
                    sizableBinding.Active = false;
                    scriptBinding.Active = false;
                    materialBinding.Active = false;
                    _kindFilter.Clear();
                    _bulkFilter = false;
                    RefreshGrid();
                }
                else if (_kindFilter.Count == 0) // cannot untick the last one
                {
                    _bulkFilter = true;
                    allBinding.Active = true;
                    _bulkFilter = false;
                }
            };
            block.CheckedChanged    += (s, e) => apply();
            sizable.CheckedChanged  += (s, e) => apply();
            script.CheckedChanged   += (s, e) => apply();
            material.CheckedChanged += (s, e) => apply();
            _bulkFilter = false;

            // The items appear in the order All, Blocks, Sizables, Scripts, Materials.
            var items = new ObservableCollection<Control> { all, block, sizable, script, material };
            var dropdown = UI.Popup.CreateDropDown(anchor, items, 1, null, null,
                new Padding(8, 6),
                dropBg,
                PopupPosition.Below);
            dropdown.Width = 150;
            dropdown.Height = 135;
            dropdown.BackgroundColor = UI.Settings.Instance.Colors.CursorColor;
            dropdown.Topmost = true;
            dropdown.Show(true);
        }

        /// <summary>
        /// Queries the active store with search, category, tags and favourites, filters by kind,
        /// sorts, and hands the list to the grid.
        /// </summary>
        void RefreshGrid()
        {
            var assets = _store.Query(_search, _category, _selectedTags, _favoritesOnly,
                FavoritesStore.Instance).ToList();
            // The kind filter runs after the store query, calling KindOf on each remaining asset.
            if (_kindFilter.Count > 0)
                assets = assets.Where(a => _kindFilter.Contains(KindOf(a))).ToList();
            // Sorted by category name, with null treated as "Uncategorised", then newest first;
            // assets with no creation date go last within their category.
            assets = assets.OrderBy(a => a.Category ?? "Uncategorised").ThenByDescending(a => a.CreatedUtc ?? DateTime.MinValue).ToList();
            _grid?.SetAssets(assets);
        }

        /// <summary>
        /// Creates assets from the viewport: picked block instances become block assets, or one of
        /// three options starts the sizable builder, the Python-code flow or the material flow.
        /// </summary>
        void OnActionClicked()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // The flags are declared outside the try so the finally and the code after it can tell
            // whether the sizable builder must run.
            bool launchSizableBuilder = false;
            bool launchCodeNew = false;
            bool launchMaterialCapture = false;
            // Hidden for the whole pick-and-create sequence; the finally either closes or re-shows
            // it.
            Popup.Hide(false);
            try
            {
                // Returns null when an option was chosen or nothing usable was picked, so the
                // option flags are checked before the captured list.
                var captured = CaptureSelectedBlocks(doc, out var suggestedName,
                    out launchSizableBuilder, out launchCodeNew, out launchMaterialCapture);
                if (launchCodeNew)
                {
                    CreateCodeAssetFlow(doc);
                }
                else if (launchMaterialCapture)
                {
                    CreateMaterialAssetsFlow(doc);
                }
                else if (!launchSizableBuilder)
                {
                    if (captured == null || captured.Count == 0) return;

                    foreach (var item in captured)
                    {
                        // The new asset is found by comparing asset folder paths before and after
                        // CreateAsset: the first asset whose folder was not there before is taken
                        // as the new one.
                        var beforePaths = new HashSet<string>(_store.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance)
                            .Select(a => a.FolderPath)
                            .Where(p => !string.IsNullOrEmpty(p)));
                        // Each captured block becomes its own asset in "Uncategorised", named
                        // after its definition.
                        _store.CreateAsset(item.name, "Uncategorised", new List<string>(), new[] { item });
                        var newAsset = _store.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance)
                            .FirstOrDefault(a => !string.IsNullOrEmpty(a.FolderPath) && !beforePaths.Contains(a.FolderPath));
                        // Block assets made here are marked with the origin flag false.
                        Welrolor_AssetMetadata.WriteAssetOriginFlag(newAsset, false);
                    }

                    // The temporary thumbnail and geometry files are deleted after all assets are
                    // created; errors are ignored.
                    foreach (var (defName, thumbPath, filePath) in captured)
                    {
                        try { if (thumbPath != null) File.Delete(thumbPath); } catch { }
                        try { if (filePath  != null) File.Delete(filePath);  } catch { }
                    }

                    var cancel = new GetOption();
                    cancel.SetCommandPrompt("Asset(s) created. Press Enter to finish");
                    cancel.AcceptNothing(true);
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("Asset creation failed: " + e.Message);
            }
            finally
            {
                // The sizable builder takes over, so close the library instead of re-showing it.
                if (launchSizableBuilder)
                    Popup.Close();
                else
                    Popup.Show(true);
            }

            // The builder starts only after the library is closed in finally; the method then
            // returns without rebuilding the closed library.
            if (launchSizableBuilder)
            {
                RhinoApp.RunScript("Welrolor_SizableBuilder", false);
                return;
            }

            // Rebuilding the left panel updates category counts and resets the category to "All".
            if (_leftHost != null) _leftHost.Content = BuildLeftPanel();
            RefreshGrid();
        }

        /// <summary>Packs the picked render materials into material assets with thumbnails.</summary>
        void CreateMaterialAssetsFlow(RhinoDoc doc)
        {
            // An empty pick returns before any temp folder is made.
            var picked = MaterialPickerDialog.Pick(doc);
            if (picked.Count == 0) return;

            // A unique temp folder for this run, deleted in finally whatever happens.
            var tmpRoot = Path.Combine(Path.GetTempPath(), "Welrolor_MaterialCapture", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmpRoot);
            try
            {
                // Each entry pairs a material with its thumbnail target and packed file; materials
                // that fail to pack are logged and left out.
                var items = new List<(Rhino.Render.RenderMaterial mat, string thumb, string geom)>();
                for (int i = 0; i < picked.Count; i++)
                {
                    var mat  = picked[i];
                    var geom = Path.Combine(tmpRoot, $"geom_{i}.terramat");
                    // Files are named by the material's position in the pick, so two materials
                    // with the same name do not overwrite each other.
                    if (!MaterialPackage.Export(doc, mat, geom))
                    {
                        RhinoApp.WriteLine("Skipped material '" + mat.Name + "': it could not be packed.");
                        continue;
                    }
                    items.Add((mat, Path.Combine(tmpRoot, $"thumb_{i}.png"), geom));
                }
                if (items.Count == 0) return;

                // All thumbnails are rendered in one call at 512 px; a missing thumbnail file is
                // later passed as null.
                MaterialThumbnail.Capture(doc, items.Select(p => (p.mat, p.thumb)).ToList(), 512);

                int imported = 0;
                foreach (var it in items)
                {
                    // A blank material name falls back to "Material".
                    var name = string.IsNullOrWhiteSpace(it.mat.Name) ? "Material" : it.mat.Name;
                    // The list passed as CreateAsset's third argument holds one fixed entry when
                    // MaterialPackage flags the material, and is empty otherwise.
                    var cats = MaterialPackage.IsEnscape(it.mat)
                        ? new List<string> { "Enscape" }
                        : new List<string>();
                    var thumb = File.Exists(it.thumb) ? it.thumb : null;
                    // Material assets go into the "Materials" category; only non-null results are
                    // flagged and counted.
                    var asset = _store.CreateAsset(name, "Materials", cats, new[] { (name, thumb, it.geom) });
                    if (asset != null)
                    {
                        Welrolor_AssetMetadata.WriteAssetOriginFlag(asset, false);
                        imported++;
                    }
                }
                RhinoApp.WriteLine($"Added {imported} material(s) to the library.");
            }
            finally
            {
                try { Directory.Delete(tmpRoot, true); } catch { }
            }
        }

        void CreateCodeAssetFlow(RhinoDoc doc)
        {
            // Cancelling the dialog returns with nothing created; blank code is rejected on the
            // next line.
            if (!PromptCodeAsset(out var name, out var code))
                return; // cancel

            if (string.IsNullOrWhiteSpace(code))
            {
                RhinoApp.WriteLine("No code entered; asset not created.");
                return;
            }

            // BEFORE snapshot first so the user sees the clean scene, then AFTER which also persists as the asset thumbnail.
            var beforePath = CaptureSquareSnapshot(doc, "BEFORE snapshot: frame the scene inside the square, press Enter (Esc to skip)");
            // Two snapshots in a row; Esc on either leaves that path null, and the asset is still
            // created.
            var afterPath  = CaptureSquareSnapshot(doc, "AFTER snapshot: frame the scene inside the square, press Enter (Esc to skip)");

            // Write the paste to a temp .py and create the asset from it like any other asset file.
            var workDir = Path.Combine(Path.GetTempPath(), "Welrolor_CodeAsset", Guid.NewGuid().ToString("N"));
            // The pasted code is written to a temp script.py, and CreateAsset treats it like any
            // other asset file.
            Directory.CreateDirectory(workDir);
            var scriptPath = Path.Combine(workDir, "script.py");
            File.WriteAllText(scriptPath, code);

            // The AFTER image becomes the thumbnail; BEFORE is used only when AFTER was skipped,
            // and with both skipped the thumbnail is null.
            var thumbPath = afterPath ?? beforePath; // AFTER is the persisted preview; fallback to BEFORE only
            // The folder-path diff finds the new asset, the same way as in OnActionClicked.
            var beforePaths = new HashSet<string>(_store.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance)
                .Select(a => a.FolderPath)
                .Where(p => !string.IsNullOrEmpty(p)));
            _store.CreateAsset(name, "Uncategorised", new List<string>(), new[] { (name, thumbPath, scriptPath) });
            var newAsset = _store.Query("", "All", new HashSet<string>(), false, FavoritesStore.Instance).FirstOrDefault(a =>
                !string.IsNullOrEmpty(a.FolderPath) && !beforePaths.Contains(a.FolderPath));
            Welrolor_AssetMetadata.WriteAssetOriginFlag(newAsset, false);

            // Keep the BEFORE snapshot beside the script as before.png.
            if (beforePath != null && newAsset?.FolderPath != null)
            {
                // Copied as before.png, which BeforeImagePath and the code editor read later.
                try { File.Copy(beforePath, Path.Combine(newAsset.FolderPath, "before.png"), overwrite: true); }
                catch (Exception ex) { RhinoApp.WriteLine("before.png save failed: " + ex.Message); }
            }

            // Temp files and the work folder are removed; failures are ignored.
            try { if (beforePath != null) File.Delete(beforePath); } catch { }
            try { if (afterPath  != null) File.Delete(afterPath); }  catch { }
            try { File.Delete(scriptPath); } catch { }
            try { Directory.Delete(workDir, true); } catch { }
        }

        bool PromptCodeAsset(out string name, out string code)
        {
            name = "";
            code = "";

            var nameBox = new Eto.Forms.TextBox { Width = 520, PlaceholderText = "Asset name (required)" };
            var codeArea = new TextArea
            {
                Width = 520,
                Height = 320,
                Font = Eto.Drawing.Fonts.Monospace(10),
                Wrap = false,
            };
            var confirmButton = new Button { Text = "Create" };
            var cancelButton  = new Button { Text = "Cancel" };

            var body = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(6, 8) };
            body.BeginVertical();
            body.Add(new Label { Text = "Asset name" });
            body.Add(nameBox);
            body.Add(new Label { Text = "Paste Python code" });
            body.Add(codeArea, yscale: true);

            var buttons = new DynamicLayout { Spacing = new Size(6, 0) };
            buttons.BeginHorizontal();
            buttons.Add(null, xscale: true);
            buttons.Add(cancelButton);
            buttons.Add(confirmButton);
            buttons.EndHorizontal();

            body.Add(buttons);
            body.EndVertical();

            var dlg = new Dialog
            {
                Title = "Create Asset from Python Code",
                Resizable = true,
                Topmost = true,
                Content = body,
                Width = 560,
                Height = 480,
                AbortButton  = cancelButton,
            };

            // Results are copied out of the closures after ShowModal returns. Closing the window
            // by its frame leaves confirmed false.
            bool confirmed = false;
            string capturedName = "";
            string capturedCode = "";
            confirmButton.Click += (s, e) =>
            {
                var trimmed = (nameBox.Text ?? "").Trim();
                // A blank name keeps the dialog open and puts focus back on the name box; the code
                // is taken as typed, without trimming.
                if (trimmed.Length == 0) { nameBox.Focus(); return; }
                capturedName = trimmed;
                capturedCode = codeArea.Text;
                confirmed = true;
                dlg.Close();
            };
            cancelButton.Click += (s, e) => { confirmed = false; dlg.Close(); };

            dlg.Shown += (s, e) =>
            {
                dlg.BringToFront();
                nameBox.Focus();
            };

            dlg.ShowModal();
            name = capturedName;
            code = capturedCode;
            return confirmed;
        }

        void ShowCodeAssetEditor(Asset asset)
        {
            if (asset == null) return;
            // Resolved the same way as RunCodeAsset, but null unless the file exists.
            var scriptPath = CodeScriptPath(asset);
            if (scriptPath == null) { RhinoApp.WriteLine("Code asset: script file missing."); return; }
            string content;
            try { content = File.ReadAllText(scriptPath); }
            catch (Exception ex) { RhinoApp.WriteLine("Couldn't read script: " + ex.Message); return; }

            // Before comes from before.png in the asset folder, after from the thumbnail; either
            // may be null, and both are disposed once the dialog closes.
            var beforeBmp = TryLoadBitmap(BeforeImagePath(asset));
            var afterBmp  = TryLoadBitmap(asset.ThumbnailPath(0));

            // Two square previews sharing the window height; resized on Shown and on every SizeChanged.
            var beforeView = new ImageView { Size = new Size(340, 340), Image = beforeBmp };
            var afterView  = new ImageView { Size = new Size(340, 340), Image = afterBmp  };
            var nameBox = new Eto.Forms.TextBox { Text = asset.Name ?? "" };
            var codeArea = new TextArea
            {
                Text = content,
                Font = Eto.Drawing.Fonts.Monospace(10),
                Wrap = false,
                Width = 460,
                Height = -1, // fills available height; scroll handles overflow
            };
            var saveAndCommit = new Button { Text = "Commit", Height = 30 };
            var cancel        = new Button { Text = "Cancel", Height = 30 };

            var body = new DynamicLayout { Spacing = new Size(0, 4) };
            body.BeginVertical();
            body.Add(new Label { Text = "Before:", Font = SystemFonts.Bold() });
            body.Add(beforeView);
            body.Add(new Label { Text = "After:", Font = SystemFonts.Bold() });
            body.Add(afterView);
            body.Add(null, yscale: true);
            body.EndVertical();

            var buttons = new DynamicLayout { Spacing = new Size(6, 0), Height = 30 };
            buttons.BeginHorizontal();
            buttons.Add(null, xscale: true);
            buttons.Add(cancel);
            buttons.Add(saveAndCommit);
            buttons.EndHorizontal();

            var editor = new DynamicLayout { Spacing = new Size(0, 6) };
            editor.BeginVertical();
            editor.Add(codeArea);
            editor.EndVertical();

            var root = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(12, 8) };
            root.BeginVertical();
            root.BeginHorizontal();
            root.Add(new Label { Text = "Name", VerticalAlignment = VerticalAlignment.Center });
            root.Add(nameBox, xscale: true);
            root.EndHorizontal();
            root.BeginHorizontal();
            root.Add(body, xscale: true);
            root.Add(editor, xscale: false);
            root.EndHorizontal();
            root.EndVertical();
            root.BeginVertical();
            root.BeginHorizontal();
            root.Add(null, xscale: true);
            root.Add(buttons, xscale: false);

            var dlg = new Dialog
            {
                Title = "Edit Python Asset",
                Resizable = true,
                Topmost = true,
                Content = root,
                Width = WindowWidth,
                Height = 860,
            };
            dlg.AbortButton = cancel;

            // Commit always rewrites the script; a failed write is logged and the dialog still
            // closes.
            saveAndCommit.Click += (s, e) =>
            {
                try { File.WriteAllText(scriptPath, codeArea.Text ?? ""); }
                catch (Exception ex) { RhinoApp.WriteLine("Save failed: " + ex.Message); }
                var newName = (nameBox.Text ?? "").Trim();
                // A changed, non-blank name is copied to every variant's block definition name,
                // and the store is saved only in that case.
                if (newName.Length > 0 && newName != asset.Name)
                {
                    asset.Name = newName;
                    if (asset.Variants != null)
                        foreach (var v in asset.Variants) v.BlockDefinitionName = newName;
                    _store.Save();
                }
                dlg.Close();
            };
            cancel.Click += (s, e) => dlg.Close();

            // Square edge = max(340, (client height − 130) / 2). Example: client height 860 gives
            // 365 px; 700 gives 285, raised to 340.
            void AutoSize()
            {
                var available = Math.Max(340, (dlg.ClientSize.Height - 130) / 2);
                beforeView.Size = new Size(available, available);
                afterView.Size  = new Size(available, available);
            }

            dlg.SizeChanged += (s, e) => AutoSize();
            dlg.Shown += (s, e) =>
            {
                dlg.BringToFront();
                codeArea.Focus();
                AutoSize();
            };

            // The library's Topmost is lowered while this dialog is open and restored afterwards.
            WithLibraryNotTopmost(() => dlg.ShowModal(Popup));
            beforeBmp?.Dispose();
            afterBmp?.Dispose();

            // Rebuilt after closing so a renamed asset shows in counts and tiles.
            if (_leftHost != null) _leftHost.Content = BuildLeftPanel();
            RefreshGrid();
        }

        /// <summary>
        /// Returns the before.png path in the asset folder, or null when there is no folder or no
        /// file.
        /// </summary>
        static string BeforeImagePath(Asset asset)
        {
            if (asset?.FolderPath == null) return null;
            var p = Path.Combine(asset.FolderPath, "before.png");
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// Returns null for a missing path, a missing file or an unreadable image; the caller
        /// disposes a returned bitmap.
        /// </summary>
        static Bitmap TryLoadBitmap(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try { return new Bitmap(path); } catch { return null; }
        }

        /// <summary>
        /// Same lookup as RunCodeAsset: the first variant's file, else the first .py file in the
        /// folder, and null if neither exists.
        /// </summary>
        static string CodeScriptPath(Asset asset)
        {
            var script = asset?.Variants?.FirstOrDefault()?.GeometryFile;
            var path = script != null && asset?.FolderPath != null
                ? Path.Combine(asset.FolderPath, script)
                : null;
            if (path == null || !File.Exists(path))
                if (asset?.FolderPath != null)
                    try { path = Directory.EnumerateFiles(asset.FolderPath, "*.py").FirstOrDefault(); } catch { }
            return path != null && File.Exists(path) ? path : null;
        }

        /// <summary>Centre-square inside a width×height viewport. Re-used by the conduit and the crop path so both agree on edges.</summary>
        static DrawingRectangle ComputeSquare(int w, int h)
        {
            // Centred square with integer halving. Example: 1200×800 → side 800 at (200,0);
            // 1201×800 → side 800 at (200,0), because 401/2 rounds down.
            var side = Math.Min(w, h);
            return new DrawingRectangle((w - side) / 2, (h - side) / 2, side, side);
        }

        /// <summary>
        /// Lets the user frame the active view inside a square mask, then saves a square PNG of it to a temp file.
        /// Returns the file path, or null on cancel / failure.
        /// </summary>
        string CaptureSquareSnapshot(RhinoDoc doc, string prompt, int outSize = 512)
        {
            // Returns null when there is no active view; the display mode and mask are restored in
            // the outer finally on every exit.
            var view = doc?.Views?.ActiveView;
            if (view == null) return null;
            var vp = view.ActiveViewport;
            var origDisplayMode = vp.DisplayMode;
            // When no display mode named "Rendered" exists, the current mode is kept and never
            // changed back.
            var renderedMode    = DisplayModeDescription.FindByName("Rendered");

            // The mask is enabled before the try; both the inner path and the finally disable it
            // again.
            var conduit = new SquareMaskConduit { Enabled = true };
            try
            {
                // Frame the scene in Rendered mode.
                if (renderedMode != null) vp.DisplayMode = renderedMode;
                // Redraw makes the Rendered mode and the mask visible while the user frames the
                // view.
                doc.Views.Redraw();

                var getStr = new GetString();
                getStr.SetCommandPrompt(prompt);
                getStr.AcceptNothing(true);
                // Only Cancel counts as skip; Enter, or typed text, goes on to capture.
                bool esc = getStr.Get() == GetResult.Cancel;

                // Drop the mask before the capture grab.
                conduit.Enabled = false;
                // The mask is hidden and the view redrawn before the grab, so the dim bands are
                // not in the picture.
                doc.Views.Redraw();
                // Skip is reported as null, the same value as a failure; the callers treat both as
                // no image.
                if (esc) return null; // caller treats null as "skip", not "fail"

                DrawingBitmap full = null, cropped = null, scaled = null;
                try
                {
                    // Captures the view at its current pixel size; null means no picture was
                    // taken.
                    full = view.CaptureToBitmap();
                    if (full == null) return null;

                    var r = ComputeSquare(full.Width, full.Height);
                    cropped = new DrawingBitmap(r.Width, r.Height);
                    // Copies the centre square out of the full capture, using the same
                    // ComputeSquare as the mask.
                    using (var g = DrawingGraphics.FromImage(cropped))
                        g.DrawImage(full, new DrawingRectangle(0, 0, r.Width, r.Height), r, System.Drawing.GraphicsUnit.Pixel);

                    // Always scaled to outSize×outSize (512 by default), whatever the view size.
                    scaled = new DrawingBitmap(outSize, outSize);
                    using (var g = DrawingGraphics.FromImage(scaled))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(cropped, 0, 0, outSize, outSize);
                    }

                    // Written to a temp folder; the caller copies or deletes it.
                    var tmpDir = Path.Combine(Path.GetTempPath(), "Welrolor_Snap", Guid.NewGuid().ToString("N"));
                    // Each snapshot gets its own GUID-named folder; the caller copies or deletes
                    // the file, and the folder is left in place.
                    Directory.CreateDirectory(tmpDir);
                    var outPath = Path.Combine(tmpDir, "snap.png");
                    scaled.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    return outPath;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Snapshot failed: " + ex.Message);
                    return null;
                }
                finally
                {
                    full?.Dispose();
                    cropped?.Dispose();
                    scaled?.Dispose();
                }
            }
            finally
            {
                conduit.Enabled = false;
                if (renderedMode != null) vp.DisplayMode = origDisplayMode;
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// False when the definition, or a nested one, holds hidden objects or objects on hidden layers.
        /// </summary>
        static bool IsBlockClean(RhinoDoc doc, InstanceDefinition def, HashSet<Guid> visited)
        {
            // Null or deleted definitions count as not clean.
            if (def == null || def.IsDeleted) return false;
            // A definition already in visited counts as clean here; its members were checked, or
            // are being checked, higher up the recursion.
            if (!visited.Add(def.Id)) return true; // cycle guard — already walked
            foreach (var ro in def.GetObjects())
            {
                if (ro == null) continue;
                if (ro.IsHidden) return false;
                // A negative layer index skips the layer check; otherwise a member on a hidden
                // layer makes the whole block unclean.
                var layer = ro.Attributes.LayerIndex >= 0 ? doc.Layers[ro.Attributes.LayerIndex] : null;
                if (layer != null && !layer.IsVisible) return false;
                // Nested definitions are checked recursively with the same visited set.
                if (ro is InstanceObject io && io.InstanceDefinition != null && !IsBlockClean(doc, io.InstanceDefinition, visited))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Lets the user pick block instances, or choose to build a sizable, create from Python code or add materials (reported through the out flags).
        /// </summary>
        /// <returns>(defName, snapshotPath, file3dmPath) for each clean, unique block; null when an option was chosen or nothing was picked.</returns>
        List<(string name, string thumb, string file)> CaptureSelectedBlocks(RhinoDoc doc,
            out string suggestedName, out bool launchSizable, out bool launchCode, out bool launchMaterial)
        {
            // Out values are set first, so every return path leaves them defined.
            suggestedName = "New Asset";
            launchSizable = false;
            launchCode = false;
            launchMaterial = false;
            var go = new GetObject();
            go.SetCommandPrompt("Select block instance(s) for the asset, build a sizable, create from Python code, or add materials");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.InstanceReference;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // The option indices are stored so the chosen option can be matched after GetMultiple
            // returns GetResult.Option.
            int idxSizable = go.AddOption("CreateSizable");
            int idxCode    = go.AddOption("CreateFromPythonCode");
            int idxMaterial = go.AddOption("AddMaterials");

            // At least one instance, with no upper limit; group selection includes instances
            // inside groups.
            var result = go.GetMultiple(1, 0);
            if (result == GetResult.Option)
            {
                int opt = go.Option().Index;
                if (opt == idxSizable) launchSizable = true;
                else if (opt == idxCode) launchCode = true;
                else if (opt == idxMaterial) launchMaterial = true;
                return null;
            }
            if (go.CommandResult() != Result.Success) return null;

            // Keyed by definition index, so several instances of one block produce one asset.
            var defs = new Dictionary<int, InstanceDefinition>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var obj = go.Object(i).Object();
                if (!(obj is InstanceObject io)) continue;
                var def = io.InstanceDefinition;
                if (def == null || def.IsDeleted) continue;
                defs[def.Index] = def;
            }
            if (defs.Count == 0) return null;
            // With exactly one definition, its name becomes the suggested name.
            if (defs.Count == 1) suggestedName = defs.Values.First().Name;

            // Unique temp folder; the caller deletes the files listed in the result.
            var tmpRoot = Path.Combine(Path.GetTempPath(), "Welrolor_AssetCapture", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmpRoot);

            var items = new List<(string name, string thumb, string file)>();
            int idx = 0;
            foreach (var def in defs.Values)
            {
                // A fresh visited set per definition; unclean blocks are reported and left out.
                if (!IsBlockClean(doc, def, new HashSet<Guid>()))
                {
                    RhinoApp.WriteLine("Skipping '" + def.Name + "': contains hidden objects or hidden-layer members.");
                    continue;
                }
                var thumbPath = Path.Combine(tmpRoot, $"thumb_{idx}.png");
                var filePath  = Path.Combine(tmpRoot, $"geom_{idx}.3dm");

                // A failed thumbnail or export still adds the entry, with null in the failed slot.
                // idx advances only for added entries, so file names stay numbered in sequence.
                bool snapped = BlockCapture.CaptureBlockDefinition(doc, def, thumbPath, 512, 512);
                bool exported = ExportBlockDefinition(doc, def, filePath);

                items.Add((def.Name, snapped ? thumbPath : null, exported ? filePath : null));
                idx++;
            }
            return items;
        }

        /// <summary>
        /// Writes the definition, with nested blocks, materials and texture images, to a standalone .3dm file.
        /// </summary>
        static bool ExportBlockDefinition(RhinoDoc doc, InstanceDefinition def, string path)
        {
            // Copies the definition tree into a headless document that uses the source units and
            // tolerances, places one instance, and writes the file. Returns true only if the write
            // succeeded and the file exists.
            RhinoApp.WriteLine("[Export] headless for '" + def.Name + "'");
            if (doc == null || def == null || def.IsDeleted) return false;
            RhinoDoc tmp = null;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // The headless document is disposed in finally on every path.
                tmp = RhinoDoc.CreateHeadless((string)null);
                tmp.ModelUnitSystem = doc.ModelUnitSystem;
                tmp.ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
                tmp.ModelAngleToleranceRadians = doc.ModelAngleToleranceRadians;

                // materialMap : source material index → tmp material index
                // defMap      : source def Id         → tmp def index (for nested refs)
                var materialMap = new Dictionary<int, int>();
                var defMap      = new Dictionary<Guid, int>();
                // A definition with no copyable members gives -1, and nothing is written.
                int tmpDefIndex = CopyDefinition(doc, tmp, def, materialMap, defMap);
                if (tmpDefIndex < 0) return false;

                // Place one instance at the origin of the temp doc so the file has an object to write.
                tmp.Objects.AddInstanceObject(tmpDefIndex, Transform.Identity);

                // The bitmap table is included so the texture images embedded by CopyMaterial
                // travel inside the .3dm.
                var opts = new FileWriteOptions
                {
                    SuppressDialogBoxes = true,
                    IncludeBitmapTable = true,
                    IncludeRenderMeshes = true,
                };

                RhinoApp.WriteLine($"[Export] '{def.Name}': objs={tmp.Objects.Count} " +
                              $"defs={tmp.InstanceDefinitions.Count} " +
                              $"materials={materialMap.Count} embedded images={tmp.Bitmaps.Count}");
                var okWrite = tmp.WriteFile(path, opts);
                return okWrite && File.Exists(path);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("ExportBlockDefinition failed for '" + def?.Name + "': " + ex.Message);
                return false;
            }
            finally
            {
                tmp?.Dispose();
            }
        }

        /// <returns>the new tmp index, or -1 when nothing could be copied.</returns>
        static int CopyDefinition(RhinoDoc src, RhinoDoc dst, InstanceDefinition srcDef,
            Dictionary<int, int> matCache, Dictionary<Guid, int> defMap)
        {
            // Memoised by source definition id, so a nested block used several times is copied
            // once into the temp document.
            if (defMap.TryGetValue(srcDef.Id, out var cached)) return cached;

            // Each member is copied with its attributes; nested instances are copied first, so
            // their definition exists before the new instance points at it.
            var children = srcDef.GetObjects();
            var geoms = new List<GeometryBase>();
            var attrs = new List<ObjectAttributes>();

            foreach (var o in children)
            {
                if (o == null) continue;
                var att = o.Attributes.Duplicate();

                GeometryBase duped;
                if (o is InstanceObject io)
                {
                    var srcNested = io.InstanceDefinition;
                    if (srcNested == null) continue;
                    // A nested definition that cannot be copied (-1) drops that member instead of
                    // failing the parent.
                    var nestIdx = CopyDefinition(src, dst, srcNested, matCache, defMap);
                    if (nestIdx < 0) continue;
                    var nestRef = dst.InstanceDefinitions[nestIdx];
                    // The new nested reference keeps the member's transform and points at the
                    // copied definition's id.
                    duped = new InstanceReferenceGeometry(nestRef.Id, io.InstanceXform);
                }
                else
                {
                    duped = o.Geometry?.Duplicate();
                    if (duped == null) continue;
                }

                // The member's material is copied and the attributes are re-pointed before the
                // layer is reset.
                ApplyExportMaterial(src, dst, o, att, matCache);
                // Every member goes onto layer 0 of the temp document; layer-based materials were
                // already moved onto the object by ApplyExportMaterial.
                att.LayerIndex = 0; // everything goes on the temp doc's first layer

                geoms.Add(duped);
                attrs.Add(att);
            }

            // An empty definition is neither added nor cached, so a later call tries it again.
            if (geoms.Count == 0) return -1;

            // The base point is the origin, so member coordinates stay as they were in the source
            // definition.
            var dstIdx = dst.InstanceDefinitions.Add(
                srcDef.Name,
                srcDef.Description,
                Point3d.Origin,
                geoms,
                attrs);
            defMap[srcDef.Id] = dstIdx;
            return dstIdx;
        }

        /// <summary>
        /// Hands the block assets to the insert command with the library hidden.
        /// </summary>
        void InsertAssetsWithPrompt(IReadOnlyList<Asset> assets)
        {
            // Caches server files, passes the list to the insert command through a static field,
            // and runs it with the library hidden.
            if (assets == null || assets.Count == 0) return;

            EnsureServerFiles(assets);
            Welrolor_AssetInsertBridge.PendingAssets = assets.ToList();

            Popup.Hide(false);
            try
            {
                RhinoApp.RunScript("Welrolor_AssetInsert", false);
            }
            finally
            {
                Popup.Show(true);
            }
        }

        /// <summary>
        /// Copies the object's effective material into the temp doc and points the attributes at it.
        /// </summary>
        static void ApplyExportMaterial(RhinoDoc src, RhinoDoc dst, RhinoObject obj,
            ObjectAttributes att, Dictionary<int, int> matCache)
        {
            // Finds the material actually shown: the layer's render material for layer-sourced
            // objects, the object's own index for object-sourced ones, and none for parent-sourced
            // ones.
            int srcMatIdx = -1;
            switch (obj.Attributes.MaterialSource)
            {
                case ObjectMaterialSource.MaterialFromLayer:
                    var layerIdx = obj.Attributes.LayerIndex;
                    var layer = layerIdx >= 0 && layerIdx < src.Layers.Count ? src.Layers[layerIdx] : null;
                    if (layer != null) srcMatIdx = layer.RenderMaterialIndex;
                    break;
                case ObjectMaterialSource.MaterialFromObject:
                    srcMatIdx = obj.Attributes.MaterialIndex;
                    break;
                default:
                    srcMatIdx = -1; // MaterialFromParent — renderer takes parent's
                    break;
            }
            // Indices outside the source table are treated as having no material.
            var dstMatIdx = srcMatIdx >= 0 && srcMatIdx < src.Materials.Count
                ? CopyMaterial(src, dst, srcMatIdx, matCache)
                : -1;

            // Without a copied material, the member reads its material from the layer, unless it
            // inherited from its parent, in which case that source is kept.
            if (dstMatIdx < 0)
            {
                // No copied material: fall back to the layer, unless the object inherits from its parent.
                if (obj.Attributes.MaterialSource != ObjectMaterialSource.MaterialFromParent)
                    att.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
                att.MaterialIndex = -1;
            }
            else
            {
                // Example: an object on a layer with material 3 becomes MaterialFromObject
                // pointing at the copy in the temp document, because layer 0 there carries no
                // material.
                att.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                att.MaterialIndex = dstMatIdx;
            }
        }

        /// <returns>the tmp document index for the material, or -1 when the source has none.</returns>
        static int CopyMaterial(RhinoDoc src, RhinoDoc dst, int srcMatIndex, Dictionary<int, int> cache)
        {
            // Copies one source material into the temp document at most once per export; the cache
            // maps source index to temp index.
            if (srcMatIndex < 0) return -1;
            if (cache.TryGetValue(srcMatIndex, out var cached)) return cached;

            Material srcMat = null;
            try { srcMat = src.Materials[srcMatIndex]; } catch { }
            if (srcMat == null || srcMat.IsDeleted) { return -1; }

            // Adding returns the new index in the temp table; a negative index means the add
            // failed, and the result is -1 without caching.
            var dstIdx = dst.Materials.Add(srcMat);
            if (dstIdx < 0) { return -1; }

            try
            {
                var finalMat = dst.Materials[dstIdx];
                if (finalMat != null)
                {
                    // An unnamed material gets a name from its 1-based source index; source index
                    // 4 becomes "Material 5".
                    if (string.IsNullOrWhiteSpace(finalMat.Name))
                        finalMat.Name = "Material " + (srcMatIndex + 1);

                    // Embed image textures into the temp doc and point the textures at bare file names.
                    EmbedTexturesInto(src, dst, finalMat);

                    // Commit the changed material to the temp doc's table.
                    dst.Materials.Modify(finalMat, dstIdx, quiet: true);
                }
            }
            catch (Exception patchEx)
            {
                // Texture walk isn't worth failing the whole export over.
                RhinoApp.WriteLine("[Export] material tidy-up skipped (" + patchEx.Message + ").");
            }

            // Cached even when the texture tidy-up threw, since the material itself was added.
            cache[srcMatIndex] = dstIdx;
            return dstIdx;
        }

        /// <summary>Embeds the material's texture images into <paramref name="dst"/> and reduces texture file names to bare names; returns how many images were embedded.</summary>
        static int EmbedTexturesInto(RhinoDoc src, RhinoDoc dst, Material mat)
        {
            // Returns 0 for a null material; otherwise counts the images added to the temp bitmap
            // table.
            if (mat == null) return 0;
            int embedded = 0;
            // Every texture type except None is checked; types that throw or have no texture are
            // skipped.
            foreach (TextureType t in Enum.GetValues(typeof(TextureType)))
            {
                if (t == TextureType.None) continue;

                Texture tex = null;
                try { tex = mat.GetTexture(t); } catch { }
                if (tex == null) continue;

                // Texture.FileName can be empty for embedded images.
                string raw = null;
                try { raw = tex.FileName; } catch { }
                // Textures with an empty file name are skipped and left unchanged.
                if (string.IsNullOrWhiteSpace(raw)) continue;

                string basename = null;
                try { basename = Path.GetFileName(raw); } catch { }
                if (string.IsNullOrWhiteSpace(basename)) continue;

                // A missing image is logged but not fatal; the texture name is still reduced to
                // its base name below.
                var resolved = ResolveTextureFile(src, raw);
                if (resolved != null)
                {
                    try
                    {
                        // Embeds the file into the destination doc's bitmap table.
                        dst.Bitmaps.AddBitmap(resolved, true);
                        embedded++;
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("[Export] embedding '" + basename + "' failed: " + ex.Message);
                    }
                }
                else
                {
                    RhinoApp.WriteLine("[Export] texture image not found on disk, asset will ship without it: " + raw);
                }

                // Point the texture at its bare file name, whether or not embedding succeeded.
                try
                {
                    // The texture points at the bare file name, e.g. "maps/brick.jpg" becomes
                    // "brick.jpg", matching the image added to the bitmap table.
                    tex.FileName = basename;
                    mat.SetTexture(tex, t);
                }
                catch { }
            }
            return embedded;
        }

        /// <summary>Finds the texture image on disk: as given, else beside the source document. Returns null when no file is found.</summary>
        static string ResolveTextureFile(RhinoDoc src, string raw)
        {
            // Already an existing absolute path.
            try { if (File.Exists(raw)) return raw; } catch { }

            // The second place looked at is the folder of the source document, using the same base
            // name; an unsaved document has no path, so only the raw path is tried.
            string basename = null;
            try { basename = Path.GetFileName(raw); } catch { }
            if (string.IsNullOrWhiteSpace(basename)) return null;

            // Source doc's directory.
            try
            {
                var docPath = src?.Path;
                if (!string.IsNullOrEmpty(docPath))
                {
                    var srcDir = Path.GetDirectoryName(docPath);
                    if (!string.IsNullOrEmpty(srcDir))
                    {
                        var candidate = Path.Combine(srcDir, basename);
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>Material count before an import; pass it to <see cref="MergeMaterialsAfterImport"/> afterwards.</summary>
        public static int SnapshotMaterials(RhinoDoc doc) => doc?.Materials?.Count ?? 0;

        /// <summary>
        /// Folds materials added by an import into identical existing ones; returns how many duplicates were removed.
        /// </summary>
        public static int MergeMaterialsAfterImport(RhinoDoc doc, int materialCountBeforeImport)
        {
            // Folds materials added after materialCountBeforeImport into identical ones; returns
            // the number of duplicates confirmed deleted.
            if (doc == null) return 0;
            int count = doc.Materials.Count;
            // With no new materials there is nothing to compare.
            if (count <= materialCountBeforeImport) return 0; // nothing new landed

            // Signature → index of the material kept for it. Existing materials are registered
            // first, so an existing material always wins over an imported twin.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < materialCountBeforeImport && i < count; i++)
            {
                var m = doc.Materials[i];
                if (m == null || m.IsDeleted) continue;
                var sig = MaterialSignature(m);
                if (!seen.ContainsKey(sig)) seen[sig] = i; // first-keep
            }

            var remap = new Dictionary<int, int>();
            // Example: 3 materials before with signatures A,B,C; new 3=A, 4=D, 5=D → remap {3→0,
            // 5→4}; index 4 stays as the keeper for D.
            for (int i = Math.Max(0, materialCountBeforeImport); i < count; i++)
            {
                var m = doc.Materials[i];
                if (m == null || m.IsDeleted) continue;
                var sig = MaterialSignature(m);
                if (seen.TryGetValue(sig, out var keeper))
                    remap[i] = keeper;
                else
                    seen[sig] = i; // first occurrence of this signature
            }

            // No duplicates: nothing is re-pointed or deleted.
            if (remap.Count == 0) return 0;

            // Point objects, layers and block members at the kept materials before deleting the duplicates.
            RepointMaterialIndices(doc, remap);

            // Delete the duplicates, highest index first, together with their render materials.
            int removed = 0;
            // All references are re-pointed first, so no object is left pointing at a deleted
            // material; deletion then runs from the highest index down.
            foreach (var dupIdx in remap.Keys.OrderByDescending(k => k))
            {
                // The render material id is read before deletion, while the material can still be
                // read.
                var riId = Guid.Empty;
                try { riId = doc.Materials[dupIdx]?.RenderMaterialInstanceId ?? Guid.Empty; }
                catch { }

                try { doc.Materials.DeleteAt(dupIdx); }
                catch { }

                // A duplicate counts as removed only if it is then null or flagged deleted; a
                // failed lookup also counts as removed.
                bool vanished = false;
                try { var m = doc.Materials[dupIdx]; vanished = m == null || m.IsDeleted; }
                catch { vanished = true; }
                if (vanished) removed++;

                // The render material with the same instance id is removed from the render content
                // list as well.
                if (riId != Guid.Empty)
                    try
                    {
                        foreach (var rm in doc.RenderMaterials)
                            if (rm != null && rm.Id == riId)
                            {
                                doc.RenderMaterials.Remove(rm);
                                break;
                            }
                    }
                    catch { }
            }
            return removed;
        }

        /// <summary>
        /// Rewrites material indices on objects, layers and block definition members according to <paramref name="remap"/>.
        /// </summary>
        static void RepointMaterialIndices(RhinoDoc doc, Dictionary<int, int> remap)
        {
            // ToList copies the object table before attributes are modified inside the loop.
            foreach (var ro in doc.Objects.ToList())
            {
                if (ro == null || ro.IsDeleted) continue;
                var att = ro.Attributes;
                // Only objects that use their own material index are changed; layer-sourced
                // objects are handled by the layer pass below.
                if (att.MaterialSource == ObjectMaterialSource.MaterialFromObject
                    && remap.TryGetValue(att.MaterialIndex, out var keeper))
                {
                    var copy = att.Duplicate();
                    copy.MaterialIndex = keeper;
                    try { doc.Objects.ModifyAttributes(ro, copy, quiet: true); }
                    catch { }
                }
            }

            // Layers whose render material is a duplicate are pointed at the keeper.
            for (int li = 0; li < doc.Layers.Count; li++)
            {
                var layer = doc.Layers[li];
                if (layer == null || layer.IsDeleted) continue;
                if (!remap.TryGetValue(layer.RenderMaterialIndex, out var keeper)) continue;
                layer.RenderMaterialIndex = keeper;
                try { doc.Layers.Modify(layer, li, quiet: true); }
                catch { }
            }

            // Block definitions: rewrite the members only when one of them changed.
            for (int d = 0; d < doc.InstanceDefinitions.Count; d++)
            {
                // Block members are not reached by the object pass, so each definition is rebuilt
                // from duplicated members.
                var def = doc.InstanceDefinitions[d];
                if (def == null || def.IsDeleted) continue;
                var children = def.GetObjects();
                if (children == null || children.Length == 0) continue;

                bool ok = true, changed = false;
                var geoms = new List<GeometryBase>();
                var atts = new List<ObjectAttributes>();
                foreach (var ch in children)
                {
                    var g = ch?.Geometry?.Duplicate();
                    // If any member has no duplicable geometry, the whole definition is left as it
                    // is rather than rebuilt without that member.
                    if (g == null) { ok = false; break; }
                    var a = ch.Attributes.Duplicate();
                    if (a.MaterialSource == ObjectMaterialSource.MaterialFromObject
                        && remap.TryGetValue(a.MaterialIndex, out var keeper))
                    {
                        a.MaterialIndex = keeper;
                        changed = true;
                    }
                    geoms.Add(g);
                    atts.Add(a);
                }
                // Definitions with no remapped member are not rewritten.
                if (!ok || !changed) continue;
                try { doc.InstanceDefinitions.ModifyGeometry(d, geoms, atts); }
                catch { }
            }
        }

        /// <summary>
        /// Key built from a material's normalised name, colours, finish values and texture file names; materials with equal keys are merged.
        /// </summary>
        static string MaterialSignature(Material m)
        {
            // Materials with equal keys are treated as the same material. A null material gives
            // the key "null".
            if (m == null) return "null";
            var sb = new StringBuilder();
            sb.Append(NormaliseMaterialName(m.Name)).Append('|');
            sb.Append(m.DiffuseColor.ToArgb()).Append('|');
            sb.Append(m.AmbientColor.ToArgb()).Append('|');
            sb.Append(m.EmissionColor.ToArgb()).Append('|');
            sb.Append(m.SpecularColor.ToArgb()).Append('|');
            sb.Append(m.ReflectionColor.ToArgb()).Append('|');
            sb.Append(m.TransparentColor.ToArgb()).Append('|');
            // Four decimal places, so 0.50001 and 0.5 both become "0.5000" and match.
            sb.Append(m.Shine.ToString("F4")).Append('|');
            sb.Append(m.Transparency.ToString("F4")).Append('|');
            sb.Append(m.Reflectivity.ToString("F4")).Append('|');
            sb.Append(m.IndexOfRefraction.ToString("F4")).Append('|');

            // Textures are compared by type and lower-cased base file name, so the same image in
            // different folders matches.
            foreach (TextureType tt in Enum.GetValues(typeof(TextureType)))
            {
                if (tt == TextureType.None) continue;
                Texture tex = null;
                try { tex = m.GetTexture(tt); } catch { }
                if (tex == null) continue;

                string raw = null;
                try { raw = tex.FileName; } catch { }
                sb.Append((int)tt).Append(':').Append((Path.GetFileName(raw ?? "") ?? "").ToLowerInvariant()).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>Strips Rhino's duplicate suffix — "Brick", "Brick.001", " brick " all fold to "brick" so they merge into one asset card.</summary>
        static string NormaliseMaterialName(string name)
        {
            // Blank or null names normalise to the empty string.
            if (string.IsNullOrWhiteSpace(name)) return "";
            var trimmed = name.Trim();
            int dot = trimmed.LastIndexOf('.');
            // Only a dot exactly four characters from the end and not at the start is tested.
            // Examples: "Brick.001" → "brick"; "Brick.12" → "brick.12"; "Brick.abc" → "brick.abc";
            // ".001" → ".001".
            if (dot > 0 && dot == trimmed.Length - 4)
            {
                // Peel digits after the LAST "." — Rhino's `.NNN` separator. Don't match `.5 Brick` or `Brick.abc`.
                bool allDigits = true;
                for (int i = dot + 1; i < trimmed.Length; i++)
                    if (!char.IsDigit(trimmed[i])) { allDigits = false; break; }
                if (allDigits) trimmed = trimmed.Substring(0, dot);
            }
            return trimmed.ToLowerInvariant();
        }

        /// <summary>
        /// Activating a tile (double-click) runs one asset's own action: sizables open in the
        /// builder for editing, code runs, materials apply, and anything else is inserted.
        /// </summary>
        void OnInsertAsset(Asset asset)
        {
            if (asset == null) return;
            switch (KindOf(asset))
            {
                case AssetKind.Sizable: OpenSizableForEdit(asset); break;
                case AssetKind.Code: RunCodeAsset(asset); break;
                case AssetKind.Material: ApplyMaterials(new List<Asset> { asset }, null, addOnly: false); break;
                default: InsertAssetsWithPrompt(new List<Asset> { asset }); break;
            }
        }

        void OnTilesDroppedOut(IReadOnlyList<Asset> assets)
        {
            if (assets == null || assets.Count == 0) return;
            // The cursor is read at release; a drop back onto the library window does nothing.
            var cursor = System.Windows.Forms.Cursor.Position;
            if (IsCursorOverAssetLibraryWindow(cursor)) return;
            // Materials dropped onto the viewport go to the object under the cursor.
            if (assets.All(a => KindOf(a) == AssetKind.Material)) { DropMaterials(assets, cursor); return; }
            // Mixed or non-material drops go through PerformPrimaryAction, which does nothing for
            // mixed kinds.
            PerformPrimaryAction(assets);
        }

        void OnExportSizableJson(Asset asset)
        {
            if (asset == null) return;
            // Uses the selection when there is one, otherwise the clicked asset, and keeps only
            // sizables.
            var sizables = (_grid.SelectedAssets.Count > 0 ? _grid.SelectedAssets : (IEnumerable<Asset>)new[] { asset })
                .Where(a => a != null && Welrolor_AssetInsertBridge.IsSizable(a)).ToList();
            if (sizables.Count == 0) return;
            EnsureServerFiles(sizables);

            var dlg = new SaveFileDialog
            {
                Title = sizables.Count > 1 ? $"Export {sizables.Count} sizables to JSON" : "Export Sizable JSON",
                FileName = (sizables.Count == 1 ? SafeJsonName(sizables[0].Name) : "sizables") + ".json"
            };
            dlg.Filters.Add(new FileFilter("JSON", ".json"));
            if (dlg.ShowDialog((Window)null) != DialogResult.Ok) return;

            // The export reports how many presets it wrote; zero gets its own message.
            var n = SizableTemplateStore.ExportAssetsToJson(sizables, dlg.FileName);
            RhinoApp.WriteLine(n > 0 ? $"Exported {n} sizable(s) to {dlg.FileName}" : "No sizable presets were exported (preset files missing?).");
        }

        static string SafeJsonName(string name)
        {
            name = string.IsNullOrWhiteSpace(name) ? "sizable" : name;
            // Each character not allowed in a file name becomes '_'. Example: "Rail: 2m" → "Rail_
            // 2m"; blank → "sizable".
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Builds a context menu for the tab. The Open tab offers favourites, plus apply and add
        /// for materials; the Custom tab adds rename, tags, category, share, JSON export for
        /// sizables, insert, delete and properties.
        /// </summary>
        void OnAssetContext(Asset asset)
        {
            if (asset == null) return;
            var menu = new ContextMenu();

            // The label follows the clicked asset's favourite state.
            bool isFav = FavoritesStore.Instance.Contains(asset.Id);
            var favItem = new ButtonMenuItem { Text = isFav ? "Remove from Favorites" : "Add to Favorites" };
            favItem.Click += (s, e) => ToggleFavorite(asset);

            var renameItem = new ButtonMenuItem { Text = "Rename…" };
            renameItem.Click += (s, e) => OnRenameAsset(asset);

            var tagsItem = new ButtonMenuItem { Text = "Add Tags…" };
            tagsItem.Click += (s, e) => OnAddTags(asset);

            var setCatItem = new ButtonMenuItem { Text = "Set Category" };
            // Each default category is a submenu item that applies to SelectionTargets(asset).
            foreach (var cat in AssetStore.DefaultCategories)
            {
                var c = cat;
                var sub = new ButtonMenuItem { Text = c };
                sub.Click += (s, e) => OnSetCategory(asset, c);
                setCatItem.Items.Add(sub);
            }

            var shareItem = new ButtonMenuItem { Text = "Share to Cloud" };
            shareItem.Click += (s, e) => OnShareAsset(asset);

            var isMaterial = KindOf(asset) == AssetKind.Material;
            var insertItem = new ButtonMenuItem { Text = isMaterial ? "Apply to Objects" : "Insert" };
            insertItem.Click += (s, e) => OnInsertAsset(asset);

            var addMatItem = new ButtonMenuItem { Text = "Add to Model Materials" };
            // Add-to-model acts on the clicked asset or the selection containing it;
            // ApplyMaterials drops non-materials.
            addMatItem.Click += (s, e) => ApplyMaterials(SelectionTargets(asset), null, addOnly: true);

            var exportJsonItem = new ButtonMenuItem { Text = "Export JSON…" };
            exportJsonItem.Click += (s, e) => OnExportSizableJson(asset);

            var deleteItem = new ButtonMenuItem { Text = "Delete" };
            deleteItem.Click += (s, e) =>
            {
                // Delete uses the whole selection whenever anything is selected, even if the
                // clicked asset is not in it.
                var targets = _grid.SelectedAssets.Count > 0
                    ? _grid.SelectedAssets.ToList()
                    : new List<Asset> { asset };
                foreach (var a in targets)
                    _store.Delete(a);
                if (_leftHost != null) _leftHost.Content = BuildLeftPanel();
                RefreshGrid();
            };
            var propertiesItem = new ButtonMenuItem { Text = "Properties…" };
            propertiesItem.Click += (s, e) => OnProperties(asset);

            // Items are added only for the active tab; other tab values get an empty menu.
            switch (_activeTab)
            {
                case Tab.Open:
                    menu.Items.Add(favItem);
                    if (isMaterial) { menu.Items.Add(insertItem); menu.Items.Add(addMatItem); }
                    break;
                case Tab.Custom:
                    menu.Items.Add(favItem);
                    menu.Items.Add(renameItem);
                    menu.Items.Add(tagsItem);
                    menu.Items.Add(setCatItem);
                    menu.Items.Add(shareItem);
                    if (Welrolor_AssetInsertBridge.IsSizable(asset)) menu.Items.Add(exportJsonItem);
                    menu.Items.Add(insertItem);
                    if (isMaterial) menu.Items.Add(addMatItem);
                    menu.Items.Add(deleteItem);
                    menu.Items.Add(propertiesItem);
                    break;
            }
            menu.Show(_grid);
        }

        /// <summary>
        /// Sets the category on the targets, saves, and rebuilds the left panel, which also resets
        /// the active category to All.
        /// </summary>
        void OnSetCategory(Asset clicked, string category)
        {
            var targets = SelectionTargets(clicked);
            if (targets.Count == 0) return;
            foreach (var a in targets)
                a.Category = category;
            _store.Save();
            if (_leftHost != null) _leftHost.Content = BuildLeftPanel();
            RefreshGrid();
        }

        bool PromptText(string title, string label, string initial, out string result)
        {
            // Holds the initial text until OK copies the box text, so a cancel returns the initial
            // value with false.
            string captured = initial ?? "";
            var box = new Eto.Forms.TextBox { Text = captured, Width = LeftWidth };
            box.SelectAll();
            var ok     = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel" };
            var body = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(6, 8) };
            body.BeginVertical();
            body.Add(new Label { Text = label });
            body.Add(box);
            var buttons = new DynamicLayout { Spacing = new Size(6, 0) };
            buttons.BeginHorizontal();
            buttons.Add(null, xscale: true);
            buttons.Add(cancel);
            buttons.Add(ok);
            buttons.EndHorizontal();
            body.Add(buttons);
            body.EndVertical();

            var dlg = new Dialog
            {
                Title = title,
                Resizable = false,
                Topmost = true,
                Content = body,
            };
            dlg.DefaultButton = ok;
            dlg.AbortButton = cancel;

            // Enter triggers OK and Esc triggers Cancel through DefaultButton and AbortButton;
            // closing the window leaves confirmed false.
            bool confirmed = false;
            ok.Click += (s, e) => { captured = box.Text; confirmed = true; dlg.Close(); };
            cancel.Click += (s, e) => { confirmed = false; dlg.Close(); };
            dlg.Shown += (s, e) => { dlg.BringToFront(); box.Focus(); };
            dlg.ShowModal(Popup);

            result = captured;
            return confirmed;
        }

        /// <summary>
        /// Pads a control on the left by CategoryIndent and lets it fill the row.
        /// </summary>
        static Control IndentRow(Control c)
        {
            var table = new DynamicLayout { Padding = new Padding(CategoryIndent, 0, 0, 0) };
            table.BeginHorizontal();
            table.Add(c, xscale: true);
            table.EndHorizontal();
            return table;
        }

        /// <summary>Runs <paramref name="show"/> with the library temporarily not topmost, so a modal dialog can sit above it.</summary>
        void WithLibraryNotTopmost(Action show)
        {
            // The previous Topmost value is restored in finally, even if the dialog throws.
            bool was = Popup.Topmost;
            Popup.Topmost = false;
            try { show(); }
            finally { Popup.Topmost = was; }
        }

        /// <summary>
        /// Edits name display, category and tags for the clicked asset or the selection containing
        /// it; thumbnail changes apply to the clicked asset alone.
        /// </summary>
        void OnProperties(Asset clicked)
        {
            var targets = SelectionTargets(clicked);
            if (targets.Count == 0) return;

            // The name is shown read-only, or as "(varies)" when the targets differ.
            var distinctNames = targets.Select(a => a.Name ?? "").Distinct().ToList();
            var nameValue = distinctNames.Count == 1 ? distinctNames[0] : "(varies)";

            // Tags are sorted case-insensitively before joining, so tag order does not matter;
            // "Oak, pine" and "pine, Oak" match, but "oak" and "Oak" differ.
            var distinctTagSets = targets.Select(a => string.Join(", ", (a.Tags ?? new List<string>()).OrderBy(t => t, StringComparer.OrdinalIgnoreCase))).Distinct().ToList();
            bool tagsVary = distinctTagSets.Count > 1;
            var tagsValue = tagsVary ? "(varies)" : distinctTagSets.Count == 1 ? distinctTagSets[0] : "";

            var nameLabel = new Label { Text = nameValue, TextColor = Color.FromGrayscale(0.2f) };
            var tagBox = new Eto.Forms.TextBox { Text = tagsValue };

            // "(varies)" is added at index 0 only when categories differ; otherwise the matching
            // default category is selected, or index 0 if it is not in the defaults.
            var distinctCats = targets.Select(a => a.Category ?? "Uncategorised").Distinct().ToList();
            bool catsVary = distinctCats.Count > 1;
            var catDrop = new DropDown();
            if (catsVary) catDrop.Items.Add("(varies)");
            foreach (var c in AssetStore.DefaultCategories) catDrop.Items.Add(c);
            if (catsVary)
            {
                catDrop.SelectedIndex = 0;
            }
            else
            {
                var target = distinctCats.Count == 1 ? distinctCats[0] : "Uncategorised";
                int sel = 0;
                for (int i = 0; i < catDrop.Items.Count; i++)
                    if (catDrop.Items[i].Text == target) { sel = i; break; }
                catDrop.SelectedIndex = sel;
            }

            // Total payload size of all targets, formatted by FormatBytes.
            var totalSize  = targets.Sum(a => AssetSizeBytes(a));
            var sizeLabel  = new Label { Text = FormatBytes(totalSize), TextColor = Color.FromGrayscale(0.2f) };

            // The preview shows the clicked asset's thumbnail even when several assets are edited.
            var thumbPath = clicked.ThumbnailPath(0);
            var thumbPreview = new ImageView { Size = new Size(120, 120) };
            try
            {
                if (!string.IsNullOrEmpty(thumbPath) && File.Exists(thumbPath))
                    thumbPreview.Image = new Bitmap(File.ReadAllBytes(thumbPath));
            }
            catch { }
            var uploadButton = new Button { Text = "Upload…" };
            var pasteButton  = new Button { Text = "Paste" };
            var thumbSection = new DynamicLayout { Spacing = new Size(0, 6) };
            thumbSection.BeginVertical();
            thumbSection.Add(new Label { Text = "Thumbnail", Font = SystemFonts.Bold() });
            thumbSection.Add(thumbPreview);
            thumbSection.Add(uploadButton);
            thumbSection.Add(pasteButton);
            thumbSection.Add(null, yscale: true);
            thumbSection.EndVertical();

            var cols = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(CategoryIndent, 0) };
            cols.BeginHorizontal();
            cols.Add(thumbSection, xscale: false);

            var grid = new DynamicLayout { Padding = new Padding(0), Spacing = new Size(6, 6) };
            grid.BeginVertical();
            grid.Add(new Label { Text = "Name", Font = SystemFonts.Bold() });
            grid.Add(IndentRow(nameLabel));
            grid.Add(new Label { Text = "Size", Font = SystemFonts.Bold() });
            grid.Add(IndentRow(sizeLabel));
            grid.Add(new Label { Text = "Category", Font = SystemFonts.Bold() });
            grid.Add(IndentRow(catDrop));
            grid.Add(new Label { Text = "Tags", Font = SystemFonts.Bold() });
            grid.Add(IndentRow(tagBox));
            grid.Add(null, yscale: true);
            grid.EndVertical();

            cols.Add(grid, xscale: true);
            cols.EndHorizontal();

            var cancelButton = new Button { Text = "Cancel" };
            var commitButton = new Button { Text = "Commit" };
            var buttons = new DynamicLayout { Padding = new Padding(8, 4) };
            buttons.BeginHorizontal();
            buttons.Add(null, xscale: true);
            buttons.Add(commitButton);
            buttons.Add(cancelButton);
            buttons.EndHorizontal();

            var dlg = new Dialog
            {
                Title = "Properties",
                Width = 540,
                Resizable = false,
                Topmost = true,
            };

            var rootLayout = new DynamicLayout();
            rootLayout.BeginVertical();
            rootLayout.Add(cols, yscale: true);
            rootLayout.Add(buttons);
            rootLayout.EndVertical();
            dlg.Content = rootLayout;

            cancelButton.Click += (s, e) => dlg.Close();
            // Tags are written unless the box still shows the "(varies)" placeholder; when tags
            // did not vary, the box always replaces them, so an empty box clears the tags.
            commitButton.Click += (s, e) =>
            {
                // Mixed tags stay untouched unless the user replaced "(varies)".
                if (!(tagsVary && tagBox.Text == "(varies)"))
                {
                    var tags = ParseTags(tagBox.Text);
                    foreach (var a in targets) a.Tags = new List<string>(tags);
                }

                // The category is written unless "(varies)" stays selected.
                var chosenCat = catDrop.SelectedIndex >= 0 ? catDrop.Items[catDrop.SelectedIndex].Text : null;
                if (!string.IsNullOrEmpty(chosenCat) && chosenCat != "(varies)")
                {
                    foreach (var a in targets) a.Category = chosenCat;
                }

                _store.Save();
                if (_leftHost != null) _leftHost.Content = BuildLeftPanel();
                RefreshGrid();
                dlg.Close();
            };

            // Both thumbnail buttons write at once and save the store, independent of Commit or
            // Cancel.
            uploadButton.Click += (s, e) => ReplaceThumbnailFromFile(clicked, thumbPreview, dlg);
            pasteButton.Click  += (s, e) => ReplaceThumbnailFromClipboard(clicked, thumbPreview);

            WithLibraryNotTopmost(() => dlg.ShowModal(Popup));
        }

        /// <summary>
        /// Renames one asset and copies the name to each variant's block definition name; a
        /// cancelled or blank entry changes nothing.
        /// </summary>
        void OnRenameAsset(Asset asset)
        {
            var current = asset.Name ?? "";
            if (!PromptText("Rename Asset", "Name:", current, out var result)) return;
            var trimmed = (result ?? "").Trim();
            if (trimmed.Length == 0) return;
            asset.Name = trimmed;
            // Keep the variants' block definition names in sync with the asset name.
            if (asset.Variants != null)
                foreach (var v in asset.Variants) v.BlockDefinitionName = trimmed;
            _store.Save();
            RefreshGrid();
        }

        /// <summary>
        /// Adds tags to the targets, merged case-insensitively with the existing ones. Example:
        /// existing "Wood" plus "wood, oak" keeps "Wood" and adds "oak".
        /// </summary>
        void OnAddTags(Asset clicked)
        {
            var targets = SelectionTargets(clicked);
            if (targets.Count == 0) return;
            if (!PromptText("Add Tags", "Comma-separated tags to add:", "", out var result)) return;
            var newTags = ParseTags(result);
            if (newTags.Count == 0) return;
            foreach (var a in targets)
            {
                // A case-insensitive set, so an existing spelling is kept over a new one that
                // differs only in case.
                var existing = new HashSet<string>(a.Tags ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                foreach (var t in newTags) existing.Add(t);
                a.Tags = existing.ToList();
            }
            _store.Save();
            if (_leftHost != null) _leftHost.Content = BuildLeftPanel();
            RefreshGrid();
        }

        /// <summary>
        /// Makes sure the files of server assets are cached locally.
        /// </summary>
        static void EnsureServerFiles(IEnumerable<Asset> assets)
        {
            // Only applies when the server store is a CloudAssetStore; each asset whose source is
            // Server has its files cached.
            if (!(AssetStore.Server is CloudAssetStore cloud) || assets == null) return;
            foreach (var a in assets)
                if (a != null && a.Source == AssetSource.Server)
                    cloud.EnsureAssetFilesCached(a);
        }

        /// <summary>
        /// Toggles favourites for the selection, or for the clicked asset when nothing is selected.
        /// </summary>
        void ToggleFavorite(Asset asset)
        {
            var targets = _grid.SelectedAssets.Count > 0
                ? _grid.SelectedAssets.ToList()
                : new List<Asset> { asset };
            // The new state comes from the clicked asset. If it was not a favourite, every target
            // becomes one, so a mixed selection ends up uniform.
            bool setFav = !FavoritesStore.Instance.Contains(asset.Id);
            foreach (var a in targets)
                FavoritesStore.Instance.Toggle(a.Id, setFav);
            if (_leftHost != null) _leftHost.Content = BuildLeftPanel();
            RefreshGrid();
        }

        /// <summary>
        /// Dims the viewport outside the centre square and outlines the square.
        /// </summary>
        class SquareMaskConduit : DisplayConduit
        {
            /// <summary>
            /// Draws on each redraw while enabled; CaptureSquareSnapshot turns it on for framing
            /// and off before capture.
            /// </summary>
            protected override void DrawForeground(DrawEventArgs e)
            {
                var vp = e.Viewport.Size;
                int w = vp.Width, h = vp.Height;
                // The same square as the crop, so the masked area matches what is saved.
                var sq = ComputeSquare(w, h);
                // Black at alpha 179 of 255, about 70 % opacity.
                var dim = DrawingColor.FromArgb(179, 0, 0, 0);

                // Four bands cover the top, the bottom and the two sides beside the square; a band
                // is drawn only where the square does not reach that edge.
                if (sq.Top    > 0) e.Display.Draw2dRectangle(new DrawingRectangle(0,        0,          w, sq.Top        ), dim, 0, dim);
                if (sq.Bottom < h) e.Display.Draw2dRectangle(new DrawingRectangle(0, sq.Bottom, w, h - sq.Bottom), dim, 0, dim);
                if (sq.Left   > 0) e.Display.Draw2dRectangle(new DrawingRectangle(0, sq.Top, sq.Left,        sq.Height), dim, 0, dim);
                if (sq.Right  < w) e.Display.Draw2dRectangle(new DrawingRectangle(sq.Right, sq.Top, w - sq.Right, sq.Height), dim, 0, dim);

                // Outline of the square: 1 px near-opaque white with no fill.
                e.Display.Draw2dRectangle(sq, DrawingColor.FromArgb(220, 255, 255, 255), 1, DrawingColor.Transparent);
            }
        }

        /// <summary>
        /// Kinds decided by KindOf; the test order there, not this enum order, decides which kind
        /// wins.
        /// </summary>
        enum AssetKind { Block, Sizable, Code, Material }

        /// <summary>
        /// Open uses the server store and Custom the custom store; ApplyActiveTab maps them.
        /// </summary>
        enum Tab { Open, Custom }
    }
}
