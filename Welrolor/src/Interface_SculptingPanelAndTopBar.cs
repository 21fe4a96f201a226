/*
 * Builds the sculpt-mode HUD panel and the top tab bar, and provides small label, button and row
 * factories for the rest of the partial Interface class. ShowSculptingPanel disposes any existing
 * MainPanel and lays out a header, brush settings and a contour section in one DynamicLayout. It
 * then wraps that layout in a static popup docked bottom-left, offset from DisplayPanel when one
 * exists. CreateTopBar rebuilds TopBar with Prepare, Edit and Bake tabs and a close icon; tab
 * clicks go to SwitchDisplayPanel, and UpdateTabHighlight paints the tabs from
 * _currentDisplayMode. Both popups share the static width, label width and slider height fields
 * and register the HUD mouse handlers.
 */
using System.Collections.Generic;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;

namespace Welrolor
{
    using UI;

    public partial class Interface
    {
        //Layouts and Bindings
        public static BooleanBinding FeaturesExpanded = new BooleanBinding { Active = true };
        /// <summary>
        /// These section-expansion flags are static, so their state survives panel rebuilds; every
        /// one starts expanded except SizableSuboptionExpanded and StairAdvancedExpanded, which
        /// start collapsed.
        /// </summary>
        public static BooleanBinding LabelsExpanded = new BooleanBinding { Active = true };
        public static BooleanBinding ModifierExpanded = new BooleanBinding { Active = true };
        public static BooleanBinding AnalysisExpanded = new BooleanBinding { Active = true };
        public static BooleanBinding SizableExpanded = new BooleanBinding { Active = true };
        public static BooleanBinding PathExpanded = new BooleanBinding { Active = true };
        public static BooleanBinding SizableSuboptionExpanded = new BooleanBinding { Active = false };
        public static StringBinding BlockingObjectsBinding = new StringBinding();

        public static StringBinding AdditionalContextBinding = new StringBinding();

        /// <summary>
        /// One draggable layout per Terrain key; being static, both maps are shared by every panel
        /// that reads them and outlive any single popup.
        /// </summary>
        public static Dictionary<Terrain, DraggableLayout> AnalysisDraggables = new Dictionary<Terrain, DraggableLayout>();
        public static Dictionary<Terrain, DraggableLayout> ModifierDraggables = new Dictionary<Terrain, DraggableLayout>();

        /// <summary>
        /// Fixed width given to both the sculpt layout and the top bar, so the two popups line up
        /// at the same width.
        /// </summary>
        private static int _panelWidth = 265;
        private static int _mainPanelHeight = 250;

        /// <summary>
        /// Read once, when the class is first initialized, so a later change to SliderHeight in
        /// settings does not reach panels built afterwards.
        /// </summary>
        private static int _sliderHeight = Settings.Instance.General.SliderHeight;
        /// <summary>
        /// Internal so the other parts of Interface can size their row labels the same; a shared
        /// width keeps the controls to the right of labels starting in one column.
        /// </summary>
        internal static int _labelWidth = 80;

        public static Eto.Forms.Panel HintPanel = new Eto.Forms.Panel();
        /// <summary>
        /// Starts at Edit; the tab click handlers compare against it to ignore clicks on the
        /// already active tab, and UpdateTabHighlight reads it to pick the highlighted tab.
        /// </summary>
        private static DisplayMode _currentDisplayMode = DisplayMode.Edit;
        /// <summary>
        /// With initial and maximum count both 1, this semaphore admits a single holder at a time
        /// and so acts as a mutex for whoever waits on it.
        /// </summary>
        private static SemaphoreSlim _panelSemaphore = new SemaphoreSlim(1, 1);

        public static BooleanBinding StairAdvancedExpanded = new BooleanBinding { Active = false };

        private static readonly List<Popup> _propertyPopups = new List<Popup>();

        /// <summary>
        /// Rebuilds the sculpt HUD from scratch on every call: old panel disposed, fresh sliders
        /// bound to the Sculpting settings, new layout, then show and wire mouse handlers.
        /// </summary>
        public static void ShowSculptingPanel()
        {
            // ---   Close and refresh the old panel (if it is already opened) -------------
            InterfaceHelpers.DisposeAndClear(ref MainPanel);
            MainPanel = null; // Erase old panel's references

            // build HUD controls 
            var BrushSize = new SliderStepperBuilder(Sculpting.BrushSize)
                .SetDisplayUnit(Runtime.DocumentUnit)
                .SetHeight(_sliderHeight)
                .Build();

            // Strength is displayed in the document unit just like size, while falloff below gets
            // no unit and shows a bare number.
            var BrushStrength = new SliderStepperBuilder(Sculpting.BrushStrength)
                .SetDisplayUnit(Runtime.DocumentUnit)
                .SetHeight(_sliderHeight)
                .Build();

            var BrushFalloff = new SliderStepperBuilder(Sculpting.BrushFalloff)
                .SetHeight(_sliderHeight)
                .Build();

            // The local functions below capture this layout, so AddContourRow writes into the same
            // c; AddContourSection must be called at the point where the contour rows should
            // appear.
            var c = new Eto.Forms.DynamicLayout();

            // Adds the contour color button and the interval and major-interval sliders, each as
            // its own labelled row.
            void AddContourSection()
            {
                // The button is bound to ContourColor, so picking a color from the dropdown
                // updates the setting; its height matches the sliders so rows stay even.
                var colorButton = new CustomButtonBuilder(new SolidColor(VisualStyle.Accent, Sculpting.ContourColor))
                    .SetStyle(VisualStyle.Accent)
                    .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                    .AttachBinding(Sculpting.ContourColor)
                    .SetClickAction(Popup.ShowColorDropDown)
                    .SetHeight(_sliderHeight)
                    .Build();

                var interval = new SliderStepperBuilder(Sculpting.ContourInterval)
                    .SetDisplayUnit(Runtime.DocumentUnit)
                    .SetHeight(_sliderHeight)
                    .Build();

                // Zero decimal places make the major interval show as a whole number.
                var majorInterval = new SliderStepperBuilder(Sculpting.ContourMajorInterval)
                    .SetDecimalPlaces(0)
                    .SetHeight(_sliderHeight)
                    .Build();

                AddContourRow("Color", colorButton);
                AddContourRow(Sculpting.ContourInterval.Name, interval);
                AddContourRow(Sculpting.ContourMajorInterval.Name, majorInterval);
            }

            // Wraps each row in its own vertical section with the same padding and spacing used by
            // the brush rows, so contour rows align with them.
            void AddContourRow(string label, Eto.Forms.Control control)
            {
                c.BeginVertical(new Eto.Drawing.Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                c.BeginHorizontal();
                c.Add(new LabelBuilder(new StringBinding { Text = label })
                    .AddStyle(LabelFont.SmallBold)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
                c.Add(control);
                c.EndHorizontal();
                c.EndVertical();
            }

            // organize HUD layout
            c.Spacing = new Eto.Drawing.Size(15, 0);
            c.Padding = new Eto.Drawing.Padding(2, 6);
            c.Width = _panelWidth;

            // Outer section with extra left and top padding for the mode header.
            c.BeginVertical(
                new Eto.Drawing.Padding(14, 7, 0, 0),
                new Eto.Drawing.Size(16, 2));

            // Sculpt mode header
            c.BeginHorizontal();
            c.Add(new ImageView
            {
                Image = Welrolor.Runtime.Presets.LocalIcons.Sculpt,
                Size = Settings.Instance.General.SmallIconButtonSize,
            }, false);

            c.Add(new LabelBuilder(new StringBinding { Text = "Sculpt" })
                .AddStyle(LabelFont.Bold)
                .SetTextAlignment(Eto.Forms.TextAlignment.Left)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetWidth(_labelWidth)
                .Build(), false);

            // A null control with xscale true soaks up the spare width, which keeps the icon and
            // title packed to the left.
            c.Add(null, true); // left aligned 
            c.EndHorizontal();

            // EndBeginVertical closes the current section and opens the next one with new padding,
            // which is how this layout moves from block to block.
            c.EndBeginVertical(
                new Eto.Drawing.Padding(4, 1),
                new Size(5, 2));

            // Divider: a 1-pixel StrokeColor line between two 2-pixel spacers.
            c.Add(new Eto.Forms.Panel { Height = 2 });
            c.Add(new Eto.Forms.Panel
            {
                Height = 1,
                BackgroundColor = Settings.Instance.Colors.StrokeColor
            });
            c.Add(new Eto.Forms.Panel { Height = 2 });

            c.EndBeginVertical(
                new Eto.Drawing.Padding(0, 1, 4, 1),
                new Size(5, 2));

            // General
            c.BeginHorizontal();
            c.Add(new LabelBuilder("Press Alt to call Brush Widget!").AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Center)
                .SetWidth(_labelWidth)
                .Build());
            c.EndBeginVertical(
                new Eto.Drawing.Padding(0, 1, 4, 1),
                new Size(5, 2));
            
            c.BeginHorizontal();
            c.Add(new LabelBuilder("Maintain Boundary").AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                .Build(), true);

            // The switch is bound to ShouldBoundaryKeepAnchored, so flipping it changes the
            // sculpting setting directly.
            c.Add(new ToggleSwitch(Sculpting.ShouldBoundaryKeepAnchored, 22, Settings.Instance.General.SwitchSize.Height, 150));
            c.EndHorizontal();

            c.EndBeginVertical(
                new Eto.Drawing.Padding(0, 1, 4, 1),
                new Size(5, 2));

            // Brush mode
            c.BeginHorizontal();
            c.Add(new LabelBuilder("Brush Mode").AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                .SetWidth(_labelWidth)
                .Build(), false);

            // Enum buttons
            var buttonZAxis = ShapeUIHelpers.CreateGenericButtonOnHUD("Z Axis", width: _labelWidth);
            var buttonNormal = ShapeUIHelpers.CreateGenericButtonOnHUD("Normal", width: _labelWidth);
            var buttonGrab = ShapeUIHelpers.CreateGenericButtonOnHUD("Grab", width: _labelWidth);
            // The helper builds a toggle group for the enum property named Mode on
            // Sculpting.Settings from these three buttons, passed in Z Axis, Normal, Grab order.
            var brushModeToggle = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum("Mode", Sculpting.Settings, new[] { buttonZAxis, buttonNormal, buttonGrab }, null, 1);

            c.Add(brushModeToggle);
            c.EndHorizontal();

            c.EndBeginVertical(
                new Eto.Drawing.Padding(0, 1, 4, 1),
                new Size(5, 2));

            // Size, strength and falloff share one vertical section, unlike the contour rows,
            // which each open their own.
            c.BeginHorizontal();
            c.Add(new LabelBuilder(Sculpting.BrushSize.Name)
                .AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                .SetWidth(_labelWidth)
                .Build());
            c.Add(BrushSize);
            c.EndHorizontal();

            c.BeginHorizontal();
            c.Add(new LabelBuilder(Sculpting.BrushStrength.Name)
                .AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                .SetWidth(_labelWidth)
                .Build());
            c.Add(BrushStrength);
            c.EndHorizontal();

            c.BeginHorizontal();
            c.Add(new LabelBuilder(Sculpting.BrushFalloff.Name)
                .AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                .SetWidth(_labelWidth)
                .Build());
            c.Add(BrushFalloff);
            c.EndHorizontal();

            c.EndBeginVertical(
                new Eto.Drawing.Padding(4, 1),
                new Size(5, 2));

            // Second divider, built the same way as the one under the header, separating brush
            // settings from the contour section.
            c.Add(new Eto.Forms.Panel { Height = 2 });
            c.Add(new Eto.Forms.Panel
            {
                Height = 1,
                BackgroundColor = Settings.Instance.Colors.StrokeColor
            });
            c.Add(new Eto.Forms.Panel { Height = 2 });

            c.EndBeginVertical(
                new Eto.Drawing.Padding(0, 1, 4, 1),
                new Size(5, 2));

            AddContourSection();

            // A null control with yscale true takes up spare height so the rows stay packed at the
            // top.
            c.Add(null, yscale: true);
            c.EndVertical();

            // An existing panel only gets its content swapped; otherwise a new static popup is
            // built around the layout.
            if (MainPanel != null) MainPanel.UpdateContent(c);
            else
            {
                var builder = new PopupBuilder(c)
                    .SetBackgroundColor(Settings.Instance.Colors.ButtonColorDark)
                    .SetBorderColor(Eto.Drawing.Colors.Transparent)
                    .AddRoundCorners(6f)
                    .DockToViewport()
                    .SetPosition(PopupPosition.BottomLeft)
                    .SetStatic();

                // Offset is X = DisplayPanel.Offset.X and Y = DisplayPanel.Height +
                // DisplayPanel.Offset.Y; with offset (10, 20) and height 40 this gives (10, 60),
                // stacking the sculpt panel just past the display panel.
                if (DisplayPanel != null)
                {
                    builder.SetOffset(new Eto.Drawing.Point(DisplayPanel.Offset.X, DisplayPanel.Height + DisplayPanel.Offset.Y));
                }

                MainPanel = builder.Build();
            }

            // Shown only when hidden, and focus then goes back to Rhino's main window so the
            // viewport keeps getting keyboard input.
            if (!MainPanel.Visible)
            {
                MainPanel.Show(true);
                Rhino.RhinoApp.SetFocusToMainWindow();
            }

            // Common controls 
            MainPanel.MouseEnter -= EnterHUDControls;
            // Detaching before attaching keeps exactly one subscription of each handler even if
            // the same panel object passes through here again.
            MainPanel.MouseEnter += EnterHUDControls;

            MainPanel.MouseLeave -= LeaveHUDControls;
            MainPanel.MouseLeave += LeaveHUDControls;
        }

        /// <summary>
        /// Rebuilds the tab bar each time it is called; the tab buttons and labels are stored in
        /// static fields so UpdateTabHighlight can restyle them later.
        /// </summary>
        public static void CreateTopBar()
        {
            // ---   Close and refresh the old panel (if it is already opened) -------------
            InterfaceHelpers.DisposeAndClear(ref TopBar);

            // ---   HUD CORE -----------------
            var c = new Eto.Forms.DynamicLayout
            {
                Spacing = new Eto.Drawing.Size(25, 0),
                Padding = new Eto.Drawing.Padding(34, 4, 4, 4)
            };
            c.BeginHorizontal();

            // ---   Create display mode buttons ----
            _prepareButton = ShapeUIHelpers.CreateTabButton("Prepare", out _prepareLabel);
            _editButton = ShapeUIHelpers.CreateTabButton("Edit", out _editLabel);
            _bakeButton = ShapeUIHelpers.CreateTabButton("Bake", out _bakeLabel);

            // Each tab ignores a click on the already active mode; Edit also re-shows MainPanel,
            // if one exists, after switching.
            _prepareButton.Clicked = (b) => { if (_currentDisplayMode == DisplayMode.Prepare) return; SwitchDisplayPanel(DisplayMode.Prepare); };
            _editButton.Clicked = (b) => { if (_currentDisplayMode == DisplayMode.Edit) return; SwitchDisplayPanel(DisplayMode.Edit); MainPanel?.Show(true); };
            _bakeButton.Clicked = (b) => { if (_currentDisplayMode == DisplayMode.Bake) return; SwitchDisplayPanel(DisplayMode.Bake); };

            // ---   Create operation buttons ------------
            c.Add(_prepareButton, false);
            c.Add(_editButton, false);
            c.Add(_bakeButton, false);
            // Spacer with xscale true pushes the close icon to the right edge.
            c.Add(null, true);

            // ---   Exit button -------
            c.Add(InterfaceHelpers.CreateHUDIcon("Close", new IconGetter(LocalIcons.IconServer.GetClose, Settings.Instance.General.ButtonHeight), (b) =>
            {
                // Closing is routed through the Welrolor_Close command run as a script, with echo
                // on, rather than disposing the popups here.
                Rhino.RhinoApp.RunScript("Welrolor_Close", true);
            }, null));

            c.EndHorizontal();

            // Same width as the sculpt panel so the two popups line up.
            c.Width = _panelWidth;
            TopBar = new PopupBuilder(c)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorDark)
                .SetBorderColor(Eto.Drawing.Colors.Transparent)
                .AddRoundCorners(8f)
                .DockToViewport()
                .SetStatic()
                .SetPosition(PopupPosition.BottomLeft)
                .Build();

            // Only MouseEnter is wired for the top bar; unlike MainPanel, no MouseLeave handler is
            // attached here.
            TopBar.MouseEnter -= EnterHUDControls;
            TopBar.MouseEnter += EnterHUDControls;

            // Must run after the three tab buttons and labels are assigned above, since it writes
            // to all of them.
            UpdateTabHighlight();
        }

        /// <summary>
        /// Highlights the tab matching _currentDisplayMode with a darker background and bold text
        /// and clears the other two, so exactly one tab is marked.
        /// </summary>
        private static void UpdateTabHighlight()
        {
            var highlight = Settings.Instance.Colors.ButtonColorDarker;
            var transparent = Eto.Drawing.Colors.Transparent;

            _prepareButton.BackgroundColor = _currentDisplayMode == DisplayMode.Prepare ? highlight : transparent;
            _editButton.BackgroundColor = _currentDisplayMode == DisplayMode.Edit ? highlight : transparent;
            _bakeButton.BackgroundColor = _currentDisplayMode == DisplayMode.Bake ? highlight : transparent;

            SetTabBold(_prepareLabel, _currentDisplayMode == DisplayMode.Prepare);
            SetTabBold(_editLabel, _currentDisplayMode == DisplayMode.Edit);
            SetTabBold(_bakeLabel, _currentDisplayMode == DisplayMode.Bake);

            // Invalidate makes each button repaint now with its new background.
            _prepareButton.Invalidate();
            _editButton.Invalidate();
            _bakeButton.Invalidate();
        }

        /// <summary>
        /// Swaps in a new Font that keeps the label's family and size and changes only the style,
        /// then repaints the label.
        /// </summary>
        private static void SetTabBold(UI.Label label, bool bold)
        {
            var font = label.Font;
            var style = bold
                ? Eto.Drawing.FontStyle.Bold
                : Eto.Drawing.FontStyle.None;
            label.Font = new Eto.Drawing.Font(font.Family, font.Size, style);
            label.Invalidate();
        }

        /// <summary>
        /// Centered extra-small bold caption at the shared label width; no text color is set, so it
        /// keeps the builder's default.
        /// </summary>
        internal static Eto.Forms.Control CreateCaptionLabel(string text)
        {
            return new LabelBuilder(new StringBinding { Text = text })
                .AddStyle(LabelFont.XSmallBold)
                .SetTextAlignment(Eto.Forms.TextAlignment.Center)
                .SetWidth(_labelWidth)
                .Build();
        }

        /// <summary>
        /// Text button in accent style with medium background and darker highlight; the click
        /// action ignores the button argument and just calls action.
        /// </summary>
        internal static Eto.Forms.Control CreateTextButton(string text, System.Action action)
        {
            return new CustomButtonBuilder(new LabelBuilder(new StringBinding { Text = text })
                .AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Center)
                .Build())
                .SetStyle(VisualStyle.Accent)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction((b) => { action(); })
                .Build();
        }

        /// <summary>
        /// Right-aligned small bold white label at _labelWidth, the same styling the sculpt panel
        /// uses for its row labels.
        /// </summary>
        internal static Eto.Forms.Control CreateRowLabel(string text)
        {
            return new LabelBuilder(new StringBinding { Text = text })
                .AddStyle(LabelFont.SmallBold)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                .SetWidth(_labelWidth)
                .Build();
        }

        /// <summary>
        /// Adds one label-plus-control row in its own vertical section; right padding here is 3,
        /// one less than the sculpt panel's rows.
        /// </summary>
        internal static void AddLabeledRow(DynamicLayout into, string label, Eto.Forms.Control control)
        {
            into.BeginVertical(new Eto.Drawing.Padding(0, 1, 3, 1), new Eto.Drawing.Size(5, 2));
            into.BeginHorizontal();
            into.Add(CreateRowLabel(label));
            into.Add(control);
            into.EndHorizontal();
            into.EndVertical();
        }
    }
}
