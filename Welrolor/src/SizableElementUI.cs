/*
 * Builds and drives a heads-up menu drawn in a Rhino viewport for editing the active sizable sweep
 * or array. ShowMenu fills a HudLayout with sliders, toggles and buttons and hands it to a
 * SizableMenuPanel, while the Route methods convert screen mouse input to logical HUD coordinates
 * and forward it to that panel. Static fields hold the single open panel, its layout, a remembered
 * origin and a floating text editor opened by double-clicking a slider. The add, replace and
 * remove actions run a Rhino picking command with HUD input suspended, read the pick from
 * SelectionCache, change the preset and rebuild the menu through AfterStructureChange.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Keys = Eto.Forms.Keys;
using KeyEventArgs = Eto.Forms.KeyEventArgs;
using Font = Eto.Drawing.Font;
using Color = Eto.Drawing.Color;
using Window = Eto.Forms.Window;
using Padding = Eto.Drawing.Padding;
using Point = Eto.Drawing.Point;

namespace Welrolor
{
    internal static class SizableElementUI
    {
        /// <summary>
        /// Origin used until RememberLocation has stored one.
        /// </summary>
        private static readonly System.Drawing.PointF DefaultOrigin = new System.Drawing.PointF(12f, 12f);

        /// <summary>
        /// Null means no menu is open, and the Route methods then return false so the caller
        /// handles the event itself.
        /// </summary>
        private static SizableMenuPanel _panel;
        /// <summary>
        /// Kept beside the panel so the double-click routing can walk the same widgets the panel
        /// shows.
        /// </summary>
        private static HudLayout _layout;
        /// <summary>
        /// Not cleared by Close, so a rebuilt or reopened menu appears where the last one was left.
        /// </summary>
        private static System.Drawing.PointF? _lastLocation;

        /// <summary>
        /// Non-null exactly while the numeric editor window is open; IsEditingText reads this.
        /// </summary>
        private static Form _numForm;
        private static Eto.Forms.TextBox _numBox;
        private static HudSlider _numSlider;
        /// <summary>
        /// Set only for the duration of a widget's OnDoubleClick call, so a slider's
        /// RequestTextEdit can place the editor over the view that was clicked.
        /// </summary>
        private static Rhino.Display.RhinoView _dblClickView;

        public static void ShowMenu(ObjectBase obj, Rhino.Display.RhinoView view, System.Drawing.Point screenPt)
        {
            // A null view returns before Close, so an already open menu stays as it is.
            if (view == null)
                return;

            // Closing first disposes any old panel and editor, so the static fields refer only to
            // the menu built below.
            Close();

            // Sync failures are swallowed so the menu still opens.
            try { ArrayLibrary.SyncActiveSweepProfile(); } catch { }

            var layout = new HudLayout(HudTheme.PanelWidth, HudTheme.PanelPad, HudTheme.RowSpacing);

            // Kept in a local because it is made clickable for renaming once the panel exists.
            var title = new HudLabel(DisplayName(obj), HudAlign.Center, HudTheme.Title, HudTheme.TitleFontPx);
            layout.AddFull(title, HudTheme.TitleH);

            // Sweeps and arrays get their own rows; a null or other object gets only the title,
            // the remove button where applicable, and the session buttons.
            if (obj is SizableSweep sweep)
            {
                AddSlider(layout, "Width", sweep.Width);
                AddSlider(layout, "Height", sweep.Height);
                AddSlider(layout, "Offset X", sweep.OffsetX);
                AddSlider(layout, "Offset Y", sweep.OffsetY);
                layout.AddFull(new HudButton("Replace Profile", ReplaceSweepProfile), HudTheme.ButtonH);
                // The rotate buttons look up the active sweep when clicked rather than capturing
                // this sweep.
                layout.AddSplit(HudTheme.ButtonH, 6f,
                    new HudButton("Rotate X", () => RotateSweep(Vector3d.XAxis)),
                    new HudButton("Rotate Y", () => RotateSweep(Vector3d.YAxis)),
                    new HudButton("Rotate Z", () => RotateSweep(Vector3d.ZAxis)));
            }
            else if (obj is SizableArray array)
            {
                AddSlider(layout, "Spacing", array.Spacing);
                AddPatternRow(layout, "Skip Every", array);
                AddSlider(layout, "Size", array.Size);
                AddSlider(layout, "Height", array.Height);
                AddSlider(layout, "Offset X", array.OffsetX);
                AddSlider(layout, "Offset Y", array.OffsetY);
                AddSlider(layout, "Offset Z", array.OffsetZ);

                // The toggle reads and writes through closures, so it shows the array's current
                // TrimEnd state each time it is queried.
                var trimEnd = new HudToggle(
                    () => array.TrimEnd.Active,
                    v => array.TrimEnd.Active = v);

                layout.AddTrailing(
                    new HudLabel("Trim End", HudAlign.Right, HudTheme.Label, HudTheme.FontPx),
                    trimEnd, 40f, HudTheme.ToggleRowH, HudTheme.ColGap);
            }

            
            // With no object there is nothing to remove or rename, and the title reads "Sizable".
            if (obj != null)
            {
                layout.AddFull(new HudButton($"Remove {DisplayName(obj)}", () => RemoveActive(obj)), HudTheme.ButtonH);
            }

            layout.AddSplit(HudTheme.ButtonH, 6f,
                new HudButton("Cancel", CancelSession),
                new HudButton("Commit", CommitSession));

            var origin = _lastLocation ?? DefaultOrigin;
            // Stored before the panel is created so double-click routing sees the same layout.
            _layout = layout;
            _panel = new SizableMenuPanel(layout, view, origin);
            // The add icons are present whatever is selected, including when there is no active
            // object.
            _panel.SetIconRow(new[] {
                new SizableMenuPanel.HudIconButton { Icon = Runtime.Presets.LocalIcons.Sweep, Tooltip = "Add Sweep", Action = AddSweep },
                new SizableMenuPanel.HudIconButton { Icon = Runtime.Presets.LocalIcons.Array, Tooltip = "Add Array", Action = AddArray } });

            if (obj != null)
            {
                _panel.MakeLabelClickable(
                    title,
                    () => RenameActive(obj));
            }

            _panel.Show();
            // Redraw so the new panel is drawn at once.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Lets the preset ensure an active object before it is read, then rebuilds the menu for it
        /// on the given or the active view.
        /// </summary>
        public static void ShowForActive(Rhino.Display.RhinoView view = null)
        {
            view ??= RhinoDoc.ActiveDoc?.Views.ActiveView;

            if (view == null)
                return;

            var preset = Runtime.ActiveSizablePreset;
            preset?.EnsureActiveObject();

            ShowMenu(preset?.ActiveObjectBase as ObjectBase, view, new System.Drawing.Point(20, 30));
        }

        /// <summary>
        /// Refreshes only an already open menu, always on the active view, and never opens one.
        /// </summary>
        public static void Rebuild()
        {
            if (_panel == null)
                return;

            ShowForActive();
        }

        /// <summary>
        /// A null binding adds no row. The slider label shows the bound value in document units
        /// with at most two decimals, e.g. a converted 12.345 shows as "12.35", and ToDisplay and
        /// FromDisplay convert between the binding's unit and document units.
        /// </summary>
        private static void AddSlider(HudLayout layout, string label, UI.NumericalBinding b)
        {
            if (b == null)
                return;

            var slider = new HudSlider(
                b, value => SizableHudUtil.ToDoc(value, b.Unit).ToString("0.##"))
            {
                ToDisplay = value =>
                {
                    return (SizableHudUtil.ToDoc(value, b.Unit));
                },
                FromDisplay = value =>
                {
                    return (SizableHudUtil.FromDoc(value, b.Unit));
                }
            };

            // _dblClickView is only set during RouteMouseDoubleClick; outside that call
            // OpenNumericEditor falls back to the active view.
            slider.RequestTextEdit = s => OpenNumericEditor(s, _dblClickView);

            layout.AddLabeled(
                new HudLabel(label, HudAlign.Right, HudTheme.Label, HudTheme.FontPx),
                slider, HudTheme.SliderRowH, HudTheme.LabelColW, HudTheme.ColGap);
        }

        private static void AddPatternRow(HudLayout layout, string label, SizableArray a)
        {
            if (a == null)
                return;

            // Setting a pattern also notifies the HUD manager so dependent bindings refresh.
            var pattern = new HudPatternButton(
                () => a.SkipPattern,
                v =>
                {
                    a.SetSkipPattern(v);
                    SizableHudManager.Instance?.NotifyBindingEdited();
                });

            layout.AddLabeled(
                new HudLabel(label, HudAlign.Right, HudTheme.Label, HudTheme.FontPx),
                pattern, HudTheme.ButtonH, HudTheme.LabelColW, HudTheme.ColGap);
        }

        /// <summary>
        /// While true, RouteMouseDoubleClick swallows double-clicks.
        /// </summary>
        public static bool IsEditingText => _numForm != null;

        /// <summary>
        /// Places a borderless, topmost window with a text box exactly over the slider, converting
        /// the slider's logical bounds to pixels with the viewport DPI and offsetting by the view's
        /// screen rectangle.
        /// </summary>
        private static void OpenNumericEditor(HudSlider slider, RhinoView view)
        {
            view ??= RhinoDoc.ActiveDoc?.Views.ActiveView;

            if (slider == null || view == null)
                return;
            // Any editor still open is dropped without committing, so at most one exists.
            CloseNumericEditor(commit: false);

            // DPI comes from the active viewport, not from the view passed in; a non-positive
            // result is treated as 1.
            float dpi = HudDpi.For(ActiveVp);

            if (dpi <= 0f)
                dpi = 1f;

            System.Drawing.Rectangle rect = view.ScreenRectangle;
            // Example at dpi 1.5 with bounds X 100, Y 40, width 200, height 16: width 300, height
            // max(24, 33) = 33, left rect.Left + 150, top rect.Top + 60 - (33 - 24) / 2 = rect.Top
            // + 56 after integer division.
            int width = Math.Max(56, (int)Math.Round(slider.Bounds.Width * dpi));
            int height = Math.Max(24, (int)Math.Round(22f * dpi));
            int left = rect.Left + (int)Math.Round(slider.Bounds.X * dpi);
            // Subtracting half the height difference centres the taller box vertically on the
            // slider.
            int top = rect.Top + (int)Math.Round(slider.Bounds.Y * dpi)
                      - (height - (int)Math.Round(slider.Bounds.Height * dpi)) / 2;

            _numSlider = slider;

            _numBox = new Eto.Forms.TextBox
            {
                Text = slider.DisplayValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                Width = width,
                Height = height,
                Size = new Size(width, height),
                Font = new Font(SystemFont.Default, 12f),
                BackgroundColor = Color.FromArgb(250, 250, 250, 255),
                TextColor = Eto.Drawing.Colors.Black,
            };

            // Selecting all lets typing replace the old value at once.
            _numBox.SelectAll();
            _numBox.KeyDown += NumBox_KeyDown;
            // Clicking away commits the typed value, just like Enter.
            _numBox.LostFocus += delegate { CloseNumericEditor(true); };

            _numForm = new Form
            {
                WindowStyle = WindowStyle.None,
                Resizable = false,
                Topmost = true,
                ShowActivated = true,
                Content = _numBox,
                Location = new Point(left, top),
                ClientSize = new Size(width, height),
            };

            _numForm.Show();
            _numForm.ClientSize = new Size(width, height);
            // Focus makes keystrokes reach NumBox_KeyDown and lets LostFocus fire later.
            _numBox.Focus();
        }

        /// <summary>
        /// Enter commits and Escape discards; marking the key handled stops it from reaching other
        /// handlers.
        /// </summary>
        private static void NumBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Enter)
            {
                e.Handled = true;
                CloseNumericEditor(commit: true);
            }
            else if (e.Key == Keys.Escape)
            {
                e.Handled = true;
                CloseNumericEditor(commit: false);
            }
        }

        /// <summary>
        /// The fields are cleared before anything else, so a re-entrant call, such as LostFocus
        /// firing while the form closes, finds no form and returns, and the value is committed at
        /// most once.
        /// </summary>
        private static void CloseNumericEditor(bool commit)
        {
            Form form = _numForm;
            Eto.Forms.TextBox box = _numBox;
            HudSlider slider = _numSlider;
            _numForm = null;
            _numBox = null;
            _numSlider = null;

            if (form == null)
                return;

            // The text is read before the form is closed.
            string text = box?.Text;

            if (box != null) 
                box.KeyDown -= NumBox_KeyDown;

            // A failing close is ignored so the commit and redraw still run.
            try 
            { 

                form.Close(); 
            
            }
            catch 
            { 
                
            }

            // Only text that parses in the invariant culture commits: "1.5" or "2e3" pass, while
            // "1,5" or "abc" are dropped silently.
            if (commit && slider != null && double.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double valueD))
            {
                slider.CommitTyped(valueD);
            }

            // Redraws on cancel as well as on commit.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Null when there is no active document or view; all DPI conversions here use it.
        /// </summary>
        private static RhinoViewport ActiveVp => RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;

        /// <summary>
        /// Each router returns false with no panel open; otherwise it converts the screen point to
        /// logical HUD coordinates and returns whether the panel consumed the event.
        /// </summary>
        public static bool RouteMouseDown(System.Drawing.Point screenPt)
        {
            if (_panel == null)
                return false;

            var p = HudDpi.ToLogical(ActiveVp, screenPt);
            return _panel.HandleMouseDown(p.X, p.Y);
        }

        public static bool RouteMouseMove(System.Drawing.Point screenPt, bool dragging)
        {
            if (_panel == null)
                return false;

            var p = HudDpi.ToLogical(ActiveVp, screenPt);
            return _panel.HandleMouseMove(p.X, p.Y, dragging);
        }

        public static bool RouteMouseUp(System.Drawing.Point screenPt)
        {
            if (_panel == null)
                return false;

            var p = HudDpi.ToLogical(ActiveVp, screenPt);
            return _panel.HandleMouseUp(p.X, p.Y);
        }

        /// <summary>
        /// Overload without a position, for ending an interaction when no point is available.
        /// </summary>
        public static bool RouteMouseUp() => _panel != null && _panel.HandleMouseUp();

        public static bool RouteMouseWheel(System.Drawing.Point screenPt, int delta)
        {
            if (_panel == null)
                return false;

            var p = HudDpi.ToLogical(ActiveVp, screenPt);
            return _panel.HandleMouseWheel(p.X, p.Y, delta);
        }

        /// <summary>
        /// Widgets are tested in reverse order of addition, so the last added enabled widget that
        /// wants double-clicks and contains the point handles it, and the event counts as consumed.
        /// </summary>
        public static bool RouteMouseDoubleClick(System.Drawing.Point screenPt, RhinoView view)
        {
            if (IsEditingText)
                return true;

            if (_panel == null || _layout == null)
                return false;

            var p = HudDpi.ToLogical(ActiveVp, screenPt);

            for (int i = _layout.Widgets.Count - 1; i >= 0; i--)
            {
                var widget = _layout.Widgets[i];

                if (widget == null || !widget.Enabled || !widget.WantsDoubleClick || !widget.Contains(p.X, p.Y))
                    continue;

                // The view is stored only around OnDoubleClick, and the finally clears it even if
                // the handler throws.
                _dblClickView = view ?? RhinoDoc.ActiveDoc?.Views.ActiveView;

                try { widget.OnDoubleClick(p.X, p.Y); } finally { _dblClickView = null; }
                return true;
            }

            return false;
        }

        /// <summary>
        /// A panel that exists but is hidden does not count as open.
        /// </summary>
        public static bool IsOpen => _panel != null && _panel.Visible;

        public static void RememberLocation(System.Drawing.PointF origin) => _lastLocation = origin;

        private static void RotateSweep(Vector3d axis)
        {
            // Acts on the preset's active sweep at click time and does nothing if that is not a
            // sweep.
            var sweep = Runtime.ActiveSizablePreset?.ActiveObjectBase as SizableSweep;

            if (sweep != null)
            {
                sweep.RotateProfile(axis);
                Runtime.ActiveSizablePreset.InvokePropertyChange("SizableSweep");
                SizableHudManager.Instance.NotifyBindingEdited();
                SizableEditSession.Current?.RefreshPreview();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        private static void ReplaceSweepProfile()
        {
            var preset = Runtime.ActiveSizablePreset;
            var sweep = preset?.ActiveObjectBase as SizableSweep;

            if (preset == null || sweep == null)
                return;

            // HUD input is suspended while the picking command runs, and the finally restores it
            // even if the command throws.
            SizableHudManager.SuspendInput = true;

            try 
            { 

                RhinoApp.RunScript(Welrolor.GetSingleCurveWithBasePoint.Instance.EnglishName, false); 
            
            }
            finally 
            { 
                
                SizableHudManager.SuspendInput = false; 
            
            }

            // A cancelled pick leaves no curve or an unset point, and the sweep keeps its profile.
            if (SelectionCache.CurveCached == null || SelectionCache.PointCached == Point3d.Unset)
                return;

            if (!SizableSweep.IsPlanarProfile(SelectionCache.CurveCached))
            {
                RhinoApp.WriteLine("Sweep profile must be planar.");
                // The cache is cleared so the rejected pick is not reused by a later action.
                SelectionCache.CurveCached = null;
                SelectionCache.PointCached = Point3d.Unset;
                return;
            }

            // Without a guide curve, or if the cross product is degenerate, the normal stays the X
            // axis. With a tangent of (1,0,0), Z × (-1,0,0) gives (0,-1,0); a tangent along Z
            // gives a zero vector and is rejected.
            var guideCrv = CurrentGuideCurve();
            var normal = Vector3d.XAxis;

            if (guideCrv != null && guideCrv.ClosestPoint(SelectionCache.PointCached, out double crvParam))
            {
                var n = Vector3d.CrossProduct(Vector3d.ZAxis, -guideCrv.TangentAt(crvParam)); 

                if (n.IsValid && !n.IsTiny()) 
                    normal = n;
            }

            sweep.UpdateProfileCurve(SelectionCache.CurveCached, SelectionCache.PointCached, normal);

            // The base frame is captured only when a guide curve exists.
            if (guideCrv != null) 
                sweep.CaptureBaseFrame(guideCrv);

            SelectionCache.CurveCached = null;
            SelectionCache.PointCached = Point3d.Unset;
            ArrayLibrary.MarkProfileChanged();
            AfterStructureChange(preset, "SizableSweep");
        }

        /// <summary>
        /// Follows the same pick, check and normal steps as ReplaceSweepProfile, but builds a new
        /// sweep. The cache is cleared before the sweep is added, and the base frame is captured
        /// after.
        /// </summary>
        private static void AddSweep()
        {
            var preset = Runtime.ActiveSizablePreset;

            if (preset == null)
                return;

            SizableHudManager.SuspendInput = true;

            try 
            { 
                
                RhinoApp.RunScript(Welrolor.GetSingleCurveWithBasePoint.Instance.EnglishName, false); 
            }
            finally 
            { 
                
                SizableHudManager.SuspendInput = false; 
            
            }

            if (SelectionCache.CurveCached == null || SelectionCache.PointCached == Point3d.Unset)
                return;

            if (!SizableSweep.IsPlanarProfile(SelectionCache.CurveCached))
            {
                RhinoApp.WriteLine("Sweep profile must be planar.");
                SelectionCache.CurveCached = null;
                SelectionCache.PointCached = Point3d.Unset;
                return;
            }

            var guideCrv = CurrentGuideCurve();
            var normal = Vector3d.XAxis;

            if (guideCrv != null && guideCrv.ClosestPoint(SelectionCache.PointCached, out double crvParam))
            {
                var n = Vector3d.CrossProduct(Vector3d.ZAxis, -guideCrv.TangentAt(crvParam));

                if (n.IsValid && !n.IsTiny()) 
                    normal = n;
            }

            var sweep = new SizableSweep(SelectionCache.CurveCached, SelectionCache.PointCached, normal);
            SelectionCache.CurveCached = null;
            SelectionCache.PointCached = Point3d.Unset;

            preset.AddSweep(sweep);

            if (guideCrv != null) 
                sweep.CaptureBaseFrame(guideCrv);

            sweep.Select(false);
            ArrayLibrary.MarkProfileChanged();
            AfterStructureChange(preset, "SizableSweep");
        }

        /// <summary>
        /// Picks one or more breps with a base point. The guide curve tangent at the closest point
        /// orients the array, falling back to the X axis.
        /// </summary>
        private static void AddArray()
        {
            var preset = Runtime.ActiveSizablePreset;

            if (preset == null)
                return;

            SizableHudManager.SuspendInput = true;

            try 
            { 
                
                RhinoApp.RunScript(Welrolor.GetMultipleBrepsWithBasePoint.Instance.EnglishName, false); 
            }
            finally 
            { 
                
                SizableHudManager.SuspendInput = false; 
            
            }

            if (SelectionCache.BrepsCached == null || SelectionCache.BrepsCached.Count == 0 || SelectionCache.PointCached == Point3d.Unset)
                return;

            var guideCrv = CurrentGuideCurve();
            var tangent = Vector3d.XAxis;

            if (guideCrv != null && guideCrv.ClosestPoint(SelectionCache.PointCached, out double crvParam))
            {
                var t = guideCrv.TangentAt(crvParam);

                if (t.IsValid && !t.IsTiny()) 
                    tangent = t;
            }

            var array = new SizableArray(SelectionCache.BrepsCached, SelectionCache.PointCached, tangent);

            // New arrays start with the end trim off.
            if (array.TrimEnd != null) 
                array.TrimEnd.Active = false;

            // ApplyCurveDefaults receives the guide curve even when it is null.
            array.ApplyCurveDefaults(guideCrv);

            SelectionCache.BrepsCached = null;
            preset.AddArray(array);
            array.Select(false);
            // Anchors already captured for the other elements are kept.
            preset.CaptureCurveAnchors(guideCrv, onlyUncaptured: true);
            ArrayLibrary.MarkProfileChanged();
            AfterStructureChange(preset, "SizableArray");
        }

        /// <summary>
        /// The order is: notify the preset, refresh the session preview, tell the HUD manager (its
        /// errors are swallowed), rebuild the menu for the new active object, then redraw.
        /// </summary>
        private static void AfterStructureChange(SizablePreset preset, string propertyName)
        {
            preset.InvokePropertyChange(propertyName);
            SizableEditSession.Current?.RefreshPreview();
            try { SizableHudManager.Instance?.NotifyBindingEdited(); } catch { }
            ShowForActive();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Only sweeps and arrays are removed; any other type returns before anything changes.
        /// Afterwards the first remaining sweep, or failing that the first array, gets
        /// Select(false).
        /// </summary>
        private static void RemoveActive(ObjectBase obj)
        {
            var preset = Runtime.ActiveSizablePreset;

            if (preset == null || obj == null)
                return;

            if (obj is SizableSweep)
                preset.Sweeps?.Remove(obj);

            else if (obj is SizableArray)
                preset.Arrays?.Remove(obj);

            else
                return;

            (preset.Sweeps?.OfType<ObjectBase>().FirstOrDefault()
             ?? preset.Arrays?.OfType<ObjectBase>().FirstOrDefault())?.Select(false);

            ArrayLibrary.MarkProfileChanged();
            AfterStructureChange(preset, obj is SizableSweep ? "SizableSweep" : "SizableArray");
        }

        /// <summary>
        /// A null, empty or whitespace name falls back to the type word, e.g. "Sweep".
        /// </summary>
        private static string DisplayName(ObjectBase obj)
        {
            string n = obj?.Name?.Text;
            return !string.IsNullOrWhiteSpace(n) ? n : ObjName(obj);
        }

        /// <summary>
        /// A cancelled dialog or a blank name leaves the object unchanged; a missing name binding
        /// is created.
        /// </summary>
        private static void RenameActive(ObjectBase obj)
        {
            if (obj == null)
                return;

            if (!PromptText("Rename " + ObjName(obj), DisplayName(obj), out string newName))
                return;

            if (string.IsNullOrWhiteSpace(newName))
                return;

            if (obj.Name == null) 
            
                obj.Name = new UI.StringBinding(newName); 
            
            else 

                obj.Name.Text = newName;

            Runtime.ActiveSizablePreset?.InvokePropertyChange("Name");
            ShowForActive();
        }

        /// <summary>
        /// Shows a modal dialog over the Rhino main window. result always receives the box text,
        /// even on cancel, so callers must check the return value, which is true only when OK was
        /// clicked.
        /// </summary>
        internal static bool PromptText(string title, string initial, out string result)
        {
            result = initial ?? "";

            var box = new Eto.Forms.TextBox { Text = result, Width = 220 };
            box.SelectAll();

            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel" };

            var layout = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(6, 8) }; 

            layout.BeginVertical();
            layout.Add(box);
            layout.BeginHorizontal();
            // A null control marked to scale acts as a spacer that pushes the buttons to the
            // right.
            layout.Add(null, true);
            layout.Add(cancel);
            layout.Add(ok);
            layout.EndHorizontal();
            layout.EndVertical();

            var dlg = new Dialog
            {
                Title = title,
                Content = layout,
                Resizable = false,
                DefaultButton = ok,
                AbortButton = cancel,
            };

            bool accepted = false;

            // DefaultButton and AbortButton map Enter and Escape to these handlers, and closing
            // the window any other way leaves accepted false.
            ok.Click += (s, e) => { accepted = true; dlg.Close(); };
            cancel.Click += (s, e) => dlg.Close();

            dlg.ShowModal(RhinoEtoApp.MainWindow);

            result = box.Text;
            return accepted;
        }

        /// <summary>
        /// The menu closes first. If the library is open it handles the commit and the session is
        /// not ended here; errors are swallowed.
        /// </summary>
        private static void CommitSession()
        {
            Close();

            try
            {
                if (ArrayLibrary.IsOpen)
                { 
                    ArrayLibrary.RequestCommit(); return; 
                }

                SizableEditSession.Current?.End(true);
            }
            catch { }
        }

        /// <summary>
        /// Same routing as CommitSession, but the library is asked to close and the session ends
        /// without committing.
        /// </summary>
        private static void CancelSession()
        {
            Close();

            try
            {
                if (ArrayLibrary.IsOpen)
                { 
                    ArrayLibrary.RequestClose(); return; 
                }

                SizableEditSession.Current?.End(false);
            }
            catch { }
        }

        /// <summary>
        /// Ends the current session without committing, re-assigns the preset read before End, and
        /// clears every pending bridge field before running the builder command; if the library is
        /// open, it edits instead.
        /// </summary>
        private static void EditSizable()
        {
            Close();

            if (ArrayLibrary.IsOpen)
            { 
                ArrayLibrary.EditActive(); return; 
            }

            var preset = Runtime.ActiveSizablePreset;

            try 
            {

                SizableEditSession.Current?.End(false); 
            }
            catch 
            { 

                
            }

            if (preset != null)
                Runtime.ActiveSizablePreset = preset;

            Welrolor_SizableBuilderBridge.PendingEditAsset = null;
            Welrolor_SizableBuilderBridge.PendingFeature = null;
            Welrolor_SizableBuilderBridge.PendingGuideCurve = null;
            Welrolor_SizableBuilderBridge.PendingArrayCurves = null;
            Welrolor_SizableBuilderBridge.PendingArrayCurveIds = null;
            Welrolor_SizableBuilderBridge.PendingTemplateSave = false;

            RhinoApp.RunScript("Welrolor_SizableBuilder", false);
        }

        /// <summary>
        /// Null gives "Sizable", and an ObjectBase that is neither sweep nor array gives "Element".
        /// </summary>
        private static string ObjName(ObjectBase obj) =>
            obj is SizableSweep ? "Sweep" : obj is SizableArray ? "Array" : obj != null ? "Element" : "Sizable";

        /// <summary>
        /// The editor is dropped without committing, and the fields are cleared before the panel
        /// closes, so calls made during the close see no menu. Close errors are swallowed, and
        /// _lastLocation is kept.
        /// </summary>
        public static void Close()
        {
            CloseNumericEditor(false);

            var p = _panel; 
            _panel = null; 
            _layout = null;

            try 
            {
                

                p?.Close(); 
            }
            catch 
            { 
                
            
            }
        }

        /// <summary>
        /// Prefers the edit session's guide curve, then the active feature's custom curve, and may
        /// return null, in which case callers keep their default axes.
        /// </summary>
        private static Curve CurrentGuideCurve()
        {
            return SizableEditSession.Current?.GuideCurve
                   ?? FeatureBase.ActiveFeature?.CustomCurve?.CurveGeometry;
        }
    }
}
