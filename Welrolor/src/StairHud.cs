using System;
using System.ComponentModel;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;

namespace Welrolor
{
    // ---------------------------------------------------------------
    // Editor for the stair under the cursor.
    //
    // The widget tree is built once and only rebuilt when its shape
    // changes (the advanced section opening, landings being added or
    // removed), so a value edit re-arranges nothing.
    //
    // Three controls shape how the stair is laid out:
    //   - Fit mode, toggled by the button under the plan sliders.
    //   - Auto land, which lets the stair add landings itself.
    //   - Advanced, which exposes the cap on a flight's risers, the default
    //     landing length and the list of your own landings, each placed by
    //     the riser it sits on and how long it is.
    // ---------------------------------------------------------------
    internal sealed class StairHud : MouseCallback
    {
        private static StairHud _instance;
        private static PointF   _origin   = new PointF(20f, 70f);

        // Off until the user opens it. Static so it survives the HUD being
        // re-attached.
        private static bool _advancedOpen;

        private const float WidgetWidth  = 234f;
        private const float Pad          = 12f;
        private const float TitleHeight  = 22f;
        private const float RowSpacing   = 3f;
        private const float ButtonRow    = 25f;
        private const float ToggleRow    = 25f;

        // How often, while the HUD is up, to re-check that the stair under
        // it still exists.
        private const int AliveCheckMs = 200;

        private Stair        _stair;
        private HudLayout    _layout;
        private HudWidget    _captured;
        private bool         _draggingPanel;
        private PointF       _grab;

        private bool _drawing;
        private bool _hooked;

        private int _lastAliveCheck;

        // The landing list is edited with three widgets - a stepper that
        // picks the landing, and two numeric sliders for its riser and its
        // length - and this index says which landing they are showing.
        private int _landingIndex;

        // Which label goes with each live slider, so a double-click can name
        // the value it is opening. Rebuilt with the layout.
        private readonly System.Collections.Generic.Dictionary<HudWidget, string> _sliderLabels =
            new System.Collections.Generic.Dictionary<HudWidget, string>();

        private UI.NumericalBinding _landingAt;
        private UI.NumericalBinding _landingLength;

        // The length last loaded into _landingLength, so an unmoved slider
        // leaves a landing that follows the default as it is.
        private double _shownLandingLength;

        // How many landings the HUD last knew about. A change means the
        // layout has to be rebuilt.
        private int _manualLandingCount = -1;

        static StairHud()
        {
            HudRegistry.Register(() => Hide());
        }

        public StairHud() { }

        // ---------------------------------------------------------------
        // Show / retarget
        // ---------------------------------------------------------------

        public static void ShowFor(Stair stair)
        {
            if (stair == null) return;
            if (_instance == null) _instance = new StairHud();
            _instance.Attach(stair);
        }

        public static void HideFor(Stair stair)
        {
            if (_instance == null || stair == null) return;
            if (!ReferenceEquals(_instance._stair, stair)) return;
            _instance.Detach();
        }

        public static void Hide()
        {
            if (_instance != null) _instance.Detach();
        }

        public static void Rebind(Stair oldStair, Stair newStair)
        {
            if (_instance == null || oldStair == null || newStair == null) return;
            if (!ReferenceEquals(_instance._stair, oldStair)) return;
            _instance.Attach(newStair);
        }

        public static void Invalidate()
        {
            if (_instance == null || _instance._stair == null) return;
            _instance.BuildLayout();
        }

        public static bool IsShowing(Stair stair)
        {
            return _instance != null && ReferenceEquals(_instance._stair, stair);
        }

        public static bool HandlesPoint(RhinoViewport viewport, Point devicePoint)
        {
            if (_instance == null
                || _instance._stair == null
                || _instance._layout == null) return false;

            PointF p = HudDpi.ToLogical(viewport, devicePoint);
            return _instance.InPanel(p);
        }

        // ---------------------------------------------------------------
        // Attach / build
        // ---------------------------------------------------------------

        private void Attach(Stair stair)
        {
            _stair = stair;
            _landingIndex = 0;

            EnsureLandingFields();
            BuildLayout();
            PullLandingFields();

            if (!_hooked)
            {
                DisplayPipeline.DrawForeground -= OnDrawForeground;
                // Unsubscribing first keeps a second subscription from ever stacking up, even if
                // the flag and the actual subscription fall out of step.
                DisplayPipeline.DrawForeground += OnDrawForeground;

                RhinoApp.Idle -= OnIdle;
                RhinoApp.Idle += OnIdle;
                _hooked = true;
            }

            // Enabled switches the mouse callback on, so the panel receives clicks only while a
            // stair is attached.
            Enabled = true;
            RequestRedraw();
        }

        private void Detach()
        {
            // Leaving mid-drag ends the live preview before _stair is cleared.
            if (Stair.LivePreview)
            {
                // Turned off before the stair reference is dropped; otherwise the flag stays set
                // with no HUD left to clear it on release.
                Stair.LivePreview = false;

                if (_stair != null)
                {
                    // The last slider position becomes the document.
                    _stair.SyncWidthToOffset();
                    _stair.MarkDirty();
                }
            }

            _stair      = null;
            _layout     = null;
            _captured   = null;
            _draggingPanel = false;

            if (_hooked)
            {
                DisplayPipeline.DrawForeground -= OnDrawForeground;
                RhinoApp.Idle -= OnIdle;
                _hooked = false;
            }

            Enabled = false;

            // The code window belongs to the edited stair, so it closes along with the HUD.
            StairCodeWindow.Close();

            RequestRedraw();
        }

        // A stair the user has deleted, or whose creation was undone, must
        // stop being edited immediately.
        //
        // `checkModel` additionally requires the stair to be among the
        // features that `ShapeData.GetAllFeatureBases` lists.
        private static bool IsAlive(Stair stair, bool checkModel)
        {
            if (stair == null) return false;
            try
            {
                // Each check below is one way a stair can have left the model; the first failing
                // one ends the test.
                if (stair.Selected == null || !stair.Selected.Active) return false;

                CustomCurve curve = stair.CustomCurve;
                if (curve == null || curve.IsDeleted) return false;

                TerrainLayer layer = stair.ParentLayer;
                if (layer == null
                    || layer.FeatureCollection == null
                    || !layer.FeatureCollection.Contains(stair)) return false;

                // The cheap checks alone are enough when picking a replacement; the full model
                // scan runs only for the stair being shown.
                if (!checkModel) return true;

                ShapeData data = Runtime.ShapeData;
                if (data == null) return false;

                foreach (FeatureBase f in data.GetAllFeatureBases())
                {
                    if (ReferenceEquals(f, stair)) return true;
                }
                return false;
            }
            catch { return false; }
        }

        private static Stair FindSelectedStair()
        {
            ShapeData data = Runtime.ShapeData;
            if (data == null) return null;
            try
            {
                foreach (FeatureBase fb in data.GetAllFeatureBases())
                {
                    Stair s = fb as Stair;
                    // Returns the first live stair the model lists, so with several selected the
                    // model's order decides which one is picked.
                    if (s != null && IsAlive(s, false)) return s;
                }
            }
            catch { }
            return null;
        }

        private void OnIdle(object sender, EventArgs e)
        {
            if (_stair == null) return;

            int now = Environment.TickCount;
            // Subtracting tick counts stays correct when Environment.TickCount wraps past
            // int.MaxValue, because the subtraction wraps as well.
            if (unchecked((uint)(now - _lastAliveCheck)) < AliveCheckMs) return;
            _lastAliveCheck = now;

            // If the stair this HUD shows has gone, fall back to another
            // selected stair, or close.
            if (IsAlive(_stair, true)) return;

            Stair under = FindSelectedStair();
            // Attach resets the landing index and rebuilds, so the panel never shows the old
            // stair's landing.
            if (under != null) { Attach(under); return; }

            Detach();
        }

        private void EnsureLandingFields()
        {
            // Created once and reused across stairs and rebuilds; PullLandingFields overwrites
            // their values for each landing.
            if (_landingAt == null)
                _landingAt = new UI.NumericalBinding
                {
                    Unit = UI.Unit.None,
                    MinAllowedValue = 1.0,
                    MinValue = 1.0, MaxValue = 20.0,
                    CurrentValue = 1.0,
                    Increment = 1.0,
                };

            if (_landingLength == null)
                _landingLength = new UI.NumericalBinding
                {
                    Unit = UI.Unit.Meters,
                    MinAllowedValue = 0.3,
                    MinValue = 0.600,
                    MaxValue = 5.0,
                    CurrentValue = 1.2,
                    Increment = 0.05,
                };
        }

        // A thickness of zero follows the riser, so it is shown as such.
        private string FormatThickness(double metres)
        {
            // Anything above 1e-9 counts as a real thickness, so floating-point noise around zero
            // still reads as following the riser.
            if (metres > 1e-9) return Stair.FormatMetres(metres);
            Stair stair = _stair;
            StairSchedule s = stair != null ? stair.PeekSchedule : null;
            // Without a valid schedule there is no riser height to show, so only the word is
            // returned.
            return s != null && s.IsValid && s.Riser > 0.0
                ? "riser " + Stair.FormatLength(s.Riser)
                : "riser";
        }

        private void BuildLayout()
        {
            Stair stair = _stair;
            // With no stair the layout is cleared, so HandlesPoint and the mouse handlers see no
            // panel.
            if (stair == null) { _layout = null; return; }

            // Cleared because the sliders recorded in it are about to be replaced by new ones.
            _sliderLabels.Clear();

            // Recorded when the stepper is built, so a later change in the
            // number of landings can be noticed.
            _manualLandingCount = stair.Landings != null ? stair.Landings.Count : 0;

            // Clamp before anything reads the index: a landing can be removed
            // from elsewhere, and PullLandingFields then indexes past the list.
            if (_landingIndex >= _manualLandingCount)
                _landingIndex = Math.Max(0, _manualLandingCount - 1);

            HudLayout layout = new HudLayout(WidgetWidth, Pad, RowSpacing);

            // --- Header -------------------------------------------------
            layout.AddFull(new HudDynamicLabel(
                () => stair.Name != null ? stair.Name.Text : "Stair",
                HudAlign.Center, () => HudTheme.Title, HudTheme.TitleFontPx), TitleHeight);

            // --- The plan ------------------------------------------------
            AddLengthSlider(layout, "Riser",     stair.Riser);
            AddLengthSlider(layout, "Run",       stair.Run);
            AddLengthSlider(layout, "Width",     stair.Width);
            AddLengthSlider(layout, "Thickness", stair.Thickness, FormatThickness);
            AddSeparator(layout);

            // --- Fit mode -------------------------------------------------
            layout.AddFull(new HudDynamicButton(
                () => stair.FitModeText(),
                () => { stair.ToggleFitMode(); OnEdited(); }), ButtonRow);

            // --- The stair's code, in its own window ---------------------
            layout.AddFull(new HudDynamicButton(
                () => stair.CodeButtonText(),
                () => StairCodeWindow.Show(stair)), ButtonRow);

            AddSeparator(layout);

            AddToggle(layout, "Auto land",
                () => stair.AutoLandings.Active,
                v => stair.AutoLandings.Active = v);

            // --- The rest, on request -----------------------------------
            layout.AddFull(new HudDynamicButton(
                () => _advancedOpen ? "Advanced controls  -" : "Advanced controls  +",
                ToggleAdvanced), ToggleRow);

            if (_advancedOpen)
            {
                AddCountSlider(layout, "Max risers", stair.MaxRisersPerFlight);
                AddLengthSlider(layout, "Landing", stair.LandingLength);

                layout.AddFull(new HudIndexStepper(
                        LandingCaption, LandingCount, LandingIndex,
                        SetLandingIndex, AddLanding, RemoveLanding),
                    ButtonRow);

                // With no manual landings there is nothing for the two sliders to edit, so they
                // are left out and the stepper alone remains.
                if (_manualLandingCount > 0)
                {
                    AddCountSlider(layout, "At riser", _landingAt);
                    AddLengthSlider(layout, "Its length", _landingLength);
                }
            }

            // Wired after all widgets exist so every widget, including the stepper and toggle,
            // reports back through the same handlers.
            foreach (HudWidget w in layout.Widgets)
            {
                w.RequestRedraw    = RequestRedraw;
                w.RequestAnimation = RequestRedraw;
                w.NotifyEdited     = OnEdited;
            }

            _layout = layout;
            // Positions are set now so hit-testing works before the first draw; drawing arranges
            // again after clamping.
            _layout.Arrange(_origin.X, _origin.Y);
        }

        // ---------------------------------------------------------------
        // The advanced section
        // ---------------------------------------------------------------

        // Opening it is not a document change, but the widget tree changes,
        // so the layout is rebuilt.
        private void ToggleAdvanced()
        {
            _advancedOpen = !_advancedOpen;
            // The captured widget may not be in the new tree, and a later mouse-up would otherwise
            // go to a widget that is no longer shown.
            _captured = null;              // the tree under the cursor just changed
            BuildLayout();
            RequestRedraw();
        }

        // Lands on the newest landing and refills the sliders with it.
        private void AddLanding()
        {
            if (_stair == null) return;
            _stair.AddLanding();
            // The index is set before the rebuild, so the clamp in BuildLayout keeps it and the
            // new landing is the one shown.
            _landingIndex = Math.Max(0, _stair.Landings.Count - 1);
            BuildLayout();                  // the stepper, and the sliders for it
            PullLandingFields();
        }

        private void RemoveLanding()
        {
            if (_stair == null || _stair.Landings.Count == 0) return;
            _stair.RemoveLanding(_landingIndex);
            // Stays on the same slot, which now holds the next landing, or moves back one when the
            // last landing was removed; for example, removing 3 of 3 shows 2 of 2.
            _landingIndex = Math.Max(0, Math.Min(_landingIndex,
                                                 _stair.Landings.Count - 1));
            BuildLayout();
            PullLandingFields();
        }

        private void AddSeparator(HudLayout layout)
        {
            layout.AddFull(new HudSeparator(), 7f);
        }

        private void AddLengthSlider(HudLayout layout, string label,
                                     UI.NumericalBinding binding)
        {
            AddLengthSlider(layout, label, binding, FormatMetres);
        }

        private void AddLengthSlider(HudLayout layout, string label,
                                     UI.NumericalBinding binding,
                                     Func<double, string> format)
        {
            HudLiveSlider slider = new HudLiveSlider(binding, format)
            {
                ToDisplay   = MetresToDocument,
                FromDisplay = DocumentToMetres,
                RequestTextEdit = OpenTextEdit,
                PreviewChanged  = OnSliderPreview,
            };
            // Keyed by this slider instance; a rebuild clears the map, so entries for widgets that
            // are no longer shown go with it.
            _sliderLabels[slider] = label;
            layout.AddLabeled(new HudLabel(label, HudAlign.Left, HudTheme.Label, HudTheme.FontPx),
                              slider, HudTheme.SliderRowH, HudTheme.LabelColW, HudTheme.ColGap);
        }

        private void AddCountSlider(HudLayout layout, string label,
                                    UI.NumericalBinding binding)
        {
            HudLiveSlider slider = new HudLiveSlider(binding, FormatCount)
            {
                Snap = true,
                RequestTextEdit = OpenTextEdit,
                PreviewChanged  = OnSliderPreview,
            };
            _sliderLabels[slider] = label;
            layout.AddLabeled(new HudLabel(label, HudAlign.Left, HudTheme.Label, HudTheme.FontPx),
                              slider, HudTheme.SliderRowH, HudTheme.LabelColW, HudTheme.ColGap);
        }

        private void AddToggle(HudLayout layout, string label, Func<bool> get, Action<bool> set)
        {
            HudToggle toggle = new HudToggle(get, set);
            layout.AddTrailing(new HudLabel(label, HudAlign.Right, HudTheme.Label, HudTheme.FontPx), toggle,
                               40f, HudTheme.ToggleRowH, HudTheme.ColGap);
        }

        private static string FormatMetres(double metres)
        {
            return Stair.FormatMetres(metres);
        }

        private static string FormatCount(double value)
        {
            return value.ToString("0");
        }

        // Length bindings are held in metres; the slider shows the
        // document unit.
        private static double MetresToDocument(double metres)
        {
            // For example, with the document in millimetres 1.2 m is shown as 1200, and typing
            // 1200 stores 1.2.
            double v; UI.Units.ConvertUnit(metres, UI.Unit.Meters,
                                           Runtime.DocumentUnit.Unit, out v);
            return v;
        }

        private static double DocumentToMetres(double document)
        {
            double v; UI.Units.ConvertUnit(document, Runtime.DocumentUnit.Unit,
                                           UI.Unit.Meters, out v);
            return v;
        }

        // ---------------------------------------------------------------
        // Landings
        // ---------------------------------------------------------------

        private int LandingCount()
        {
            return _stair != null && _stair.Landings != null
                ? _stair.Landings.Count : 0;
        }

        private int LandingIndex() { return _landingIndex; }

        private void SetLandingIndex(int index)
        {
            _landingIndex = index;
            PullLandingFields();
        }

        private string LandingCaption()
        {
            int count = LandingCount();
            // Shown one-based: index 0 reads as "Landing 1 / n".
            return count == 0
                ? "Landings: auto only"
                : "Landing " + (_landingIndex + 1) + " / " + count;
        }

        // The two sliders hold one landing at a time. They are filled when
        // the user steps on to one, and read back when they move.
        //
        // The upper bound of _landingAt is set here, every time, from the
        // schedule the stair currently has: it is a riser number, and a
        // landing cannot be on a riser that is not in the flight.
        private void PullLandingFields()
        {
            if (_stair == null || _landingAt == null || _landingLength == null) return;

            StairSchedule s = _stair.CurrentSchedule;
            // When there is no valid schedule the upper bound is 20, the same as the picker's
            // initial maximum.
            int upper = s != null && s.IsValid ? s.RiserCount : 20;
            // Kept at 2 or more so the maximum is at least 1, the minimum, and the range never
            // turns inside out.
            if (upper < 2) upper = 2;
            // A landing sits between risers, so the last riser is excluded; for example, 12 risers
            // allow a landing at 1 to 11.
            _landingAt.MaxValue = upper - 1;

            if (_landingIndex < 0 || _landingIndex >= _stair.Landings.Count) return;
            StairLanding l = _stair.Landings[_landingIndex];
            if (l == null) return;

            // A length of zero means the landing uses the stair's default landing length, and that
            // default is shown.
            double length = l.Length > 1e-9 ? l.Length : _stair.LandingLength.CurrentValue;

            // The soft clamp is suspended so a stored value outside the track, such as 0.4 m, is
            // kept as it is instead of being pulled to 0.6 m.
            _landingAt.SoftClampSuspended = true;
            _landingAt.CurrentValue = l.AtRiser;
            _landingAt.SoftClampSuspended = false;
            // Then the track is widened to include the value that was loaded.
            _landingAt.ReconcileRangeToValue();

            _landingLength.SoftClampSuspended = true;
            _landingLength.CurrentValue = length;
            _landingLength.SoftClampSuspended = false;
            _landingLength.ReconcileRangeToValue();
            _shownLandingLength = _landingLength.CurrentValue;
        }

        private void PushLandingFields()
        {
            if (_stair == null || _landingAt == null || _landingLength == null) return;
            if (_landingIndex < 0 || _landingIndex >= _stair.Landings.Count) return;

            StairLanding l = _stair.Landings[_landingIndex];
            if (l == null) return;

            // Rounded because the slider holds a double; 3.6 becomes riser 4, and anything below 1
            // is raised to 1.
            l.AtRiser = (int)Math.Round(_landingAt.CurrentValue);
            if (l.AtRiser < 1) l.AtRiser = 1;
            if (l.Length > 1e-9 || Math.Abs(_landingLength.CurrentValue - _shownLandingLength) > 1e-9)
                l.Length = _landingLength.CurrentValue;
        }

        // ---------------------------------------------------------------
        // Live preview
        // ---------------------------------------------------------------

        // Every slider drives the live preview, not just width.
        //
        // Width is special only because it also moves the edit curve, which
        // has to follow on release.
        private void OnSliderPreview(HudLiveSlider slider, bool active)
        {
            // Set on both press and release; only a release goes on to finish the edit.
            Stair.LivePreview = active;
            if (active || _stair == null) return;

            if (slider != null && ReferenceEquals(slider.Binding, _stair.Width))
                _stair.SyncWidthToOffset();

            // Rebuilding the boundary is deferred until release, since during the drag the live
            // preview carries the shape.
            _stair.RefreshBoundaryIfFitChanged();

            RequestRedraw();
        }

        // Values only. Afterwards the landing count is checked, because a
        // change in it has to rebuild the widgets.
        private void OnEdited()
        {
            if (_stair == null) return;

            PushLandingFields();                 // no-op unless a landing is shown
            // The stair is marked dirty before any build, so the build below picks up the new
            // values.
            _stair.MarkDirty();

            // During a live drag the stair is built at once.
            if (Stair.LivePreview)
                _stair.EnsureBuilt();
            else
                _stair.RefreshBoundaryIfFitChanged();

            // Checked after the build above, which can add landings.
            if ((_stair.Landings != null ? _stair.Landings.Count : 0) != _manualLandingCount)
            {
                BuildLayout();
                PullLandingFields();
            }

            RequestRedraw();
        }

        // ---------------------------------------------------------------
        // Exact entry
        // ---------------------------------------------------------------

        private void OpenTextEdit(HudLiveSlider slider)
        {
            if (slider == null) return;

            string current = slider.DisplayValue.ToString("0.###");
            string code = null;
            bool ok = false;

            string label;
            if (!_sliderLabels.TryGetValue(slider, out label) || string.IsNullOrEmpty(label))
                label = "Value";

            try
            {
                ok = Rhino.UI.Dialogs.ShowEditBox("Welrolor", label, current, false, out code);
            }
            catch { return; }

            if (!ok || string.IsNullOrEmpty(code)) return;

            double display;
            // Parsed with the current culture, the same culture ToString used to fill the box;
            // text that does not parse is ignored.
            if (!double.TryParse(code.Trim(), out display)) return;

            // The value is in document units, like the text shown, and the slider converts it
            // back.
            slider.CommitTyped(display);
            OnEdited();
        }

        // ---------------------------------------------------------------
        // Drawing
        // ---------------------------------------------------------------

        private void OnDrawForeground(object sender, DrawEventArgs e)
        {
            Stair stair = _stair;
            if (stair == null || _layout == null) return;
            // Drawing is skipped for a stair that has gone; the idle check then retargets or
            // closes the panel.
            if (!IsAlive(stair, true)) return;
            if (!IsActiveView(e.Viewport != null ? e.Viewport.ParentView : null)) return;

            float dpi = 1f;
            // If the display reports no usable DPI scale, 1 is used so the divisions below never
            // divide by zero.
            try { dpi = (float)e.Display.DpiScale; } catch { dpi = 1f; }
            if (dpi <= 0f) dpi = 1f;

            HudGraphics g = new HudGraphics(e.Display, dpi);

            float panelHeight = _layout.TotalHeight;
            // Clamped on every draw because the viewport can shrink, and the panel must stay
            // reachable.
            ClampOrigin(e.Viewport, dpi, panelHeight);
            _layout.Arrange(_origin.X, _origin.Y);

            float pw = WidgetWidth + 2f;
            g.FillRoundRect(_origin.X - 1f,
                            _origin.Y - 1f,
                            pw, panelHeight + 2f,
                            8f, HudTheme.PanelBorder);

            g.FillRoundRect(_origin.X, _origin.Y, WidgetWidth, panelHeight,
                            HudTheme.PanelRadius, HudTheme.PanelBg);

            // While drawing, a redraw request is queued rather than run, so drawing never starts
            // inside itself.
            _drawing = true;
            try
            {
                for (int i = 0; i < _layout.Widgets.Count; i++)
                    _layout.Widgets[i].Draw(g);
            }
            catch (Exception) { }
            finally { _drawing = false; }
        }

        private void ClampOrigin(RhinoViewport viewport, float dpi, float panelHeight)
        {
            if (viewport == null) return;

            Size sz = viewport.Size;
            float canvasW = sz.Width / dpi;
            float canvasH = sz.Height / dpi;
            // Very small viewports are left alone, since the clamp would push the panel to
            // negative positions.
            if (canvasW < 40f || canvasH < 40f) return;

            float maxX = canvasW - WidgetWidth - 8f;
            float maxY = canvasH - panelHeight - 8f;
            if (_origin.X > maxX) _origin.X = maxX;
            if (_origin.Y > maxY) _origin.Y = maxY;
            // The lower bounds are applied last and so win; when the panel is larger than the
            // view, its top-left corner stays visible.
            if (_origin.X < 8f)   _origin.X = 8f;
            if (_origin.Y < 8f)   _origin.Y = 8f;
        }

        private static bool IsActiveView(RhinoView view)
        {
            if (view == null) return false;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || doc.Views == null) return false;
            RhinoView activeView = doc.Views.ActiveView;
            if (activeView == null) return false;
            // Compared by viewport ID, so only the active view draws the panel or takes its
            // clicks.
            return view.ActiveViewportID == activeView.ActiveViewportID;
        }

        private void RequestRedraw()
        {
            if (_drawing || WelrolorEditMode.IsDrawingOverlay)
            {
                WelrolorEditMode.QueueRedraw();
                return;
            }
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || doc.Views == null) return;
            RhinoView view = doc.Views.ActiveView;
            if (view != null) view.Redraw();
        }

        // ---------------------------------------------------------------
        // Mouse
        // ---------------------------------------------------------------

        private bool InPanel(PointF point)
        {
            if (_layout == null) return false;
            return point.X >= _origin.X && point.X <= _origin.X + WidgetWidth
                && point.Y >= _origin.Y && point.Y <= _origin.Y + _layout.TotalHeight;
        }

        private PointF ToLogical(MouseCallbackEventArgs e)
        {
            return HudDpi.ToLogical(e.View != null ? e.View.ActiveViewport : null,
                                    e.ViewportPoint);
        }

        // The title bar is the drag handle - the whole panel is not, because
        // the sliders and buttons live in it too.
        private bool InTitleBar(PointF point)
        {
            // Only the lower edge is tested; callers have already checked that the point is inside
            // the panel.
            return point.Y < _origin.Y + Pad + TitleHeight;
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            base.OnMouseDown(e);
            if (_stair == null || _layout == null) return;
            if (e.MouseButton != MouseButton.Left) return;
            if (!IsActiveView(e.View)) return;

            PointF p = ToLogical(e);
            if (!InPanel(p)) return;

            // The stair may have gone since the last check; nothing here may
            // edit a dead stair.
            if (!IsAlive(_stair, true)) { Detach(); return; }

            if (InTitleBar(p))
            {
                _draggingPanel = true;
                _grab = new PointF(p.X - _origin.X, p.Y - _origin.Y);
                e.Cancel = true;
                return;
            }

            for (int i = 0; i < _layout.Widgets.Count; i++)
            {
                HudWidget w = _layout.Widgets[i];
                if (!w.Enabled || !w.Contains(p.X, p.Y)) continue;

                // The event is consumed even when the widget does not capture, so a click on the
                // panel never reaches the model.
                if (w.OnMouseDown(p.X, p.Y)) _captured = w;
                e.Cancel = true;
                RequestRedraw();
                return;
            }

            // A click on empty panel space is also kept from selecting what lies behind it.
            e.Cancel = true;
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            base.OnMouseMove(e);
            if (_stair == null || _layout == null) return;
            if (!IsActiveView(e.View)) return;

            PointF p = ToLogical(e);

            if (_draggingPanel)
            {
                _origin = new PointF(p.X - _grab.X, p.Y - _grab.Y);
                _layout.Arrange(_origin.X, _origin.Y);
                e.Cancel = true;
                RequestRedraw();
                return;
            }

            if (_captured != null)
            {
                // A captured widget keeps getting moves even when the cursor is outside the panel,
                // so a slider drag can go past its edge.
                _captured.OnMouseMove(p.X, p.Y, true);
                e.Cancel = true;
                return;
            }

            if (!InPanel(p)) return;

            for (int i = 0; i < _layout.Widgets.Count; i++)
                _layout.Widgets[i].OnMouseMove(p.X, p.Y, false);
            e.Cancel = true;
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            base.OnMouseUp(e);

            if (_draggingPanel)
            {
                _draggingPanel = false;
                e.Cancel = true;
                RequestRedraw();
                return;
            }

            // With nothing captured, the mouse-up is left to pass through to the viewport.
            if (_captured == null) return;

            PointF p = ToLogical(e);
            HudWidget w = _captured;
            _captured = null;

            // The last argument tells whether the press was released over the widget itself; a
            // button can use it to ignore a release that happened elsewhere.
            w.OnMouseUp(p.X, p.Y, w.Contains(p.X, p.Y));
            e.Cancel = true;
            RequestRedraw();
        }

        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (_stair == null || _layout == null) return;
            if (e.MouseButton != MouseButton.Left) return;
            if (!IsActiveView(e.View)) return;

            PointF p = ToLogical(e);
            if (!InPanel(p)) return;

            for (int i = 0; i < _layout.Widgets.Count; i++)
            {
                HudWidget w = _layout.Widgets[i];
                if (!w.WantsDoubleClick || !w.Contains(p.X, p.Y)) continue;

                w.OnDoubleClick(p.X, p.Y);
                e.Cancel = true;
                return;
            }
            e.Cancel = true;
        }

        protected override void OnMouseLeave(MouseCallbackEventArgs e)
        {
            base.OnMouseLeave(e);
            // The captured widget is released at a point that can never be inside it, so it ends
            // its drag without counting the release as a click.
            if (_captured != null) { _captured.OnMouseUp(-1f, -1f, false); _captured = null; }
            _draggingPanel = false;
        }
    }
}
