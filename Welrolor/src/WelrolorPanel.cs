/*
 * Builds a Rhino dockable panel that shows a terrain header and a draggable list of terrain
 * layers, each of which expands into its features, and wires Rhino application events to shared
 * handlers held in Settings. OnLoad records the main and viewport window handles, then SetContent
 * builds the content through CreateOutlinerExpander, which fills the static TerrainItemContent via
 * UpdateTerrainButton and builds LayerDraggable over Runtime.ShapeData.LayersCollection. Buttons
 * change Runtime.ShapeData or run Rhino commands, then call ScrollablePanel.RefreshContent. The
 * controls live in static fields, so all instances share one set. OnUnLoad detaches the handlers
 * attached in OnLoad and BindApplicationEvents and disposes the layer list.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using static Welrolor.Runtime;
using UI;
using Expander = UI.Expander;
using Label = UI.Label;

namespace Welrolor
{
    /// <summary>
    /// The constructor reads this attribute back through typeof(...).GUID, and Panels_Show compares
    /// that value with incoming panel ids to find requests aimed at this panel.
    /// </summary>
    [Guid("2EEC336D-0BC1-498E-BDE5-2571919FDB7A")]
    public class WelrolorPanel : MainPanel
    {
        private static bool _presetLoaded;
        public static Expander ModifierExpander;
        public static Expander AnalysisExpander;
        public static Expander FeaturePropertiesExpander;
        public static DraggableLayout TerrainDraggable;
        public static DraggableLayout LayerDraggable;
        public static DraggableLayout LabelDraggable;

        public static ScrollablePanel ScrollablePanel;
        /// <summary>
        /// Created once and never replaced; UpdateTerrainButton only swaps the Content of
        /// TerrainItemContent, so the layout that embeds it in CreateOutlinerExpander keeps the
        /// same container while the header changes.
        /// </summary>
        public static Panel TerrainPropertyStack = new Panel();
        public static Panel TerrainItemContent = new Panel();
        private global::UI.Unit Unit;

        public WelrolorPanel()
        {
            GUID = typeof(WelrolorPanel).GUID;
        }

        public override void BindApplicationEvents()
        {
            // Each handler is removed before it is added, so repeated calls to this method do not
            // attach extra copies of the same handler to an event.
            RhinoApp.KeyboardEvent -= HandleModifierKeys;
            RhinoApp.KeyboardEvent += HandleModifierKeys;

            RhinoApp.EscapeKeyPressed -= Settings.Instance.Events.OnEscapeKeyPressed;
            RhinoApp.EscapeKeyPressed += Settings.Instance.Events.OnEscapeKeyPressed;

            RhinoApp.Idle -= Settings.Instance.Events.OnIdle;
            RhinoApp.Idle += Settings.Instance.Events.OnIdle;

            RhinoView.Modified -= Settings.Instance.Events.OnViewportModified;
            RhinoView.Modified += Settings.Instance.Events.OnViewportModified;

            // Stored as a delegate on Settings, so code that holds only Settings can return focus
            // to Rhino's main window.
            Settings.Instance.Events.FocusToMainWindow = () =>
            {
                RhinoApp.SetFocusToMainWindow();
            };

            Settings.Instance.Delegates.ShowColorDialog = Rhino.UI.Dialogs.ShowColorDialog;

            // Registers a style for the UI Label type (the alias above, not Eto's own Label) with
            // a null style name, giving those labels a transparent background.
            Styles.Add<Label>(null, new Action<Label>(c =>
            {
                c.BackgroundColor = Eto.Drawing.Colors.Transparent;
            }));

            Settings.Instance.Delegates.GetRecentlyUsedColorSwatches = () =>
            {
                // Reads the swatch list from Rhino's persistent settings under UI, then Settings.
                // Each null-conditional step makes the delegate return null instead of throwing
                // when a level is null, and a missing key yields the empty-array default.
                return Rhino.PersistentSettings.FromPlugInId(RhinoApp.CurrentRhinoId)?.AddChild("UI")?.AddChild("Settings")?.GetStringList("ColorPanelSwatches", new string[0]);
            };

        }

        protected override void OnLoad(EventArgs e)
        {
            // Runs first, so NormalIconHeight is already set when SetContent later builds the zoom
            // and delete buttons that size their icons from it.
            SetUISettings();
            Settings.Instance.General.MainWindowHandle = Rhino.RhinoApp.MainWindowHandle();

            Settings.Instance.General.MainWindow = new System.Windows.Win32Window(Settings.Instance.General.MainWindowHandle);

            // Looks up the MDIClient child of Rhino's main window and stores both its raw handle
            // and a Win32Window wrapper as the viewport window.
            IntPtr viewportWindowHandle = Win32Helpers.FindChildWindow(Rhino.RhinoApp.MainWindowHandle(), "MDIClient");
            Settings.Instance.General.ViewportWindow = new System.Windows.Win32Window(viewportWindowHandle);
            Settings.Instance.General.ViewportWindowHandle = viewportWindowHandle;

            base.OnLoad(e);


            // Uses the same remove-then-add pattern so that reloading the panel leaves one
            // Panels_Show subscription, not several.
            Rhino.UI.Panels.Show -= Panels_Show;
            Rhino.UI.Panels.Show += Panels_Show;


            // The edit mouse mode is reset to Grab on every load.
            Runtime.WelrolorEditMode.MouseMode = MouseMode.Grab;
            // Registers this instance as the shared ShapePanel before its content is built.
            Interface.ShapePanel = this;
            SetContent();

        }
        private void SetUISettings()
        {
            Settings.Instance.General.NormalIconHeight = 20;
        }

        private void Panels_Show(object sender, Rhino.UI.ShowPanelEventArgs e)
        {
            // Skips events for other panels and events whose Show flag already matches IsVisible,
            // so SetVisibility runs only on a real change; for example, a show request for a panel
            // that is already visible returns here.
            if (GUID != e.PanelId || IsVisible == e.Show)
                return;

            SetVisibility(e.Show);

        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);

            // Detaches the handlers attached in OnLoad and BindApplicationEvents; the focus,
            // color-dialog and swatch delegates set there remain on Settings.
            Rhino.UI.Panels.Show -= Panels_Show;
            RhinoApp.KeyboardEvent -= HandleModifierKeys;
            RhinoApp.Idle -= Settings.Instance.Events.OnIdle;
            RhinoApp.EscapeKeyPressed -= Settings.Instance.Events.OnEscapeKeyPressed;
            RhinoView.Modified -= Settings.Instance.Events.OnViewportModified;

            LayerDraggable.Dispose();

            try
            {
                // ToList takes a snapshot, so the loop does not enumerate Children while child
                // layouts are being disposed. Any exception raised in this block is caught and
                // ignored, so unloading still finishes.
                var collectionCopy = LayerDraggable.Children.ToList();
                foreach (var item in collectionCopy.ToList())
                {
                    if (item is DraggableLayout dragLayout)
                    {
                        dragLayout.Dispose();
                    }
                }

            }
            catch
            {

            }
        }

        private void InitiateEvents()
        {
            // OnShow and OnHide get the same remove-then-add treatment, so calling SetContent
            // again does not stack handlers.
            OnShow -= Events.ShapePanel_OnShow;
            OnShow += Events.ShapePanel_OnShow;

            OnHide -= Events.ShapePanel_OnHide;
            OnHide += Events.ShapePanel_OnHide;
        }
        private void SetContent()
        {
            InitiateEvents();

            DynamicLayout layout = new DynamicLayout();
            layout.Add(new Button((s, e) =>
            {
                var mapView = new MapView(45, 12, "YOUR_MAPBOX_ACCESS_TOKEN", MapViewMode.Default, SiteImportMode.Terrain, null, false, 15);
                mapView.Resizable = true;
                mapView.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
            }) { Text = "Launch Map" });
            layout.Add(new Button((s, e) => Interface.TopBar?.Show(true)) { Text = "Welrolor" });
            layout.Add(new Button((s, e) => { }) { Text = "Debug" });

            // Only the scrollable outliner becomes the panel's Content. Clicking empty space
            // inside it clears every feature selection.
            ScrollablePanel = CreateOutlinerExpander();
            ScrollablePanel.EmptySpaceClicked -= ScrollablePanel_EmptySpaceClicked;
            ScrollablePanel.EmptySpaceClicked += ScrollablePanel_EmptySpaceClicked;
            Content = ScrollablePanel;
        }

        /// <summary>
        /// Builds the terrain header row: a 120-wide label button that opens the terrain property
        /// panel, a stretching spacer, then zoom, visibility, add-layer, bake and delete buttons.
        /// Some click actions use the captured terrain argument and others read
        /// Runtime.ShapeData.Terrain when clicked.
        /// </summary>
        DynamicLayout CreateTerrainHeader(Terrain terrain)
        {
            DynamicLayout layout = new DynamicLayout() { Padding = new Padding(0,0) };
            layout.BeginVertical(new Padding(0, 0, 0, 0), new Size(5, 2));

            layout.BeginHorizontal();
            DynamicLayout topLabel = new DynamicLayout() { Padding = new Padding(6, 0) };
            topLabel.BeginHorizontal();
            topLabel.Add(new ImageView() { Image = Runtime.Presets.LocalIcons.Terrain, Size = Settings.Instance.General.SmallIconButtonSize }, false);
            topLabel.Add(new Panel() { Width = 20, }, false);
            topLabel.Add(new LabelBuilder(ShapeStrings.Terrain).AddStyle(LabelFont.Bold).SetTextAlignment(TextAlignment.Left).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetWidth(Interface._labelWidth).Build(), true);
            topLabel.EndHorizontal();
            CustomButton addTerrainButton = new CustomButtonBuilder(topLabel) { }.SetStyle(VisualStyle.Button)
                 .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                 .SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                  .SetClickAction(button => {
                      // Reads Terrain[0] when clicked rather than using the terrain passed into
                      // this method.
                      Interface.CreateOrUpdatePropertyPanel(Runtime.ShapeData.Terrain[0] as Terrain);
                  })
                 .Build();

            addTerrainButton.Width = 120;

            layout.Add(addTerrainButton, false);
            // A null control with horizontal scaling acts as a stretching spacer, so the buttons
            // added after it are pushed toward the right edge.
            layout.Add(null, true);

            CustomButton bakeButton = new CustomButtonBuilder(new IconGetter(IconServer.GetBakeIcon, Settings.Instance.General.ButtonHeight), null)
                .SetStyle(VisualStyle.Button)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)

                .SetClickAction(button =>
                {
                    // Reads the list at click time, so a click made after the terrain list was
                    // cleared does nothing.
                    if (Runtime.ShapeData.Terrain.Count > 0)
                    {
                        (Runtime.ShapeData.Terrain[0] as Terrain).Bake();
                    }
                })
                .Build();

            bakeButton.TooltipText = "Bake";
            bakeButton.Width = Settings.Instance.General.ButtonHeight;

            // Create the zoom button
            CustomButton zoomButton = new CustomButtonBuilder(new IconGetter(IconServer.GetZoomIcon, Settings.Instance.General.NormalIconHeight), null)
                .SetStyle(VisualStyle.Button)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                .SetClickAction(button =>
                {

                    // Zooming needs the scene object's id, so a terrain without a CustomTerrain
                    // leaves the click with no effect.
                    if (terrain.CustomTerrain != null)
                        RhinoCommonHelpers.ZoomToObjRef(terrain.CustomTerrain.Id);

                })
                .Build();
            zoomButton.TooltipText = "Zoom";
            zoomButton.Width = Settings.Instance.General.ButtonHeight;

            // Create the visibility button
            CustomButton visibilityButton = new CustomButtonBuilder(
                new IconGetter(IconServer.GetOffIcon, Settings.Instance.General.SmallIconButtonSize.Height), terrain.Visible)
                .SetStyle(VisualStyle.Button)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                .EnableToggleMode(false)
                .AttachBinding(terrain)
                .AddToggleImage(new IconGetter(IconServer.GetOnIcon, Settings.Instance.General.SmallIconButtonSize.Height))
                .SetClickAction(button =>
                {
                    // The button is bound to terrain and swaps between the off and on icons,
                    // starting from terrain.Visible. The click action itself only redraws the
                    // active document's views.
                    RhinoDoc.ActiveDoc.Views.Redraw();

                })
                .Build();

            visibilityButton.TooltipText = "Visibility";
            visibilityButton.Width = Settings.Instance.General.ButtonHeight;

            // Create the add layer button
            CustomButton addLayerButton = new CustomButtonBuilder(
                new IconGetter(IconServer.GetDuplicateIcon, 14))
                .SetStyle(VisualStyle.Button)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .AttachBinding(terrain)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                .SetClickAction(button =>
                {
                    // The new layer's name comes from GetNextUniqueIndex over LayersCollection; if
                    // it returns 3, the name is Layer 3. Each new layer starts active.
                    TerrainLayer layer = new TerrainLayer()
                    {
                        Name = new StringBinding() { Text = "Layer " + ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.LayersCollection) },
                        Active = new BooleanBinding { Active = true }
                    };

                    // Inserting at index 0 places the new layer first in LayersCollection, and the
                    // outliner is refreshed right after.
                    Runtime.ShapeData.LayersCollection.Insert(0, layer);
                    ScrollablePanel?.RefreshContent();

                })
                .Build();
            addLayerButton.TooltipText = "Add Layer";
            addLayerButton.Width = Settings.Instance.General.ButtonHeight;

            // Create the delete button
            CustomButton deleteButton = new CustomButtonBuilder(
                new IconGetter(IconServer.GetDeleteIcon, Settings.Instance.General.NormalIconHeight))
                .SetStyle(VisualStyle.Button)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .AttachBinding(terrain)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                .SetClickAction(button =>
                {
                    // There are two delete paths. With no CustomTerrain, the whole terrain list is
                    // cleared and the outliner refreshed. Otherwise the terrain is restored to its
                    // original object, the properties panel is closed if the current selection is
                    // a terrain, the selection is cleared and the legend is updated.
                    if(terrain.CustomTerrain == null)
                    {
                        Runtime.ShapeData.Terrain.Clear();
                        ScrollablePanel?.RefreshContent();
                    }
                    else
                    {
                        terrain.CustomTerrain.RestoreBackToOriginalObject();
                        if (Interface.CurrentSelectedObjectBase is Terrain)
                        {
                            Interface.PropertiesPanel?.Close();
                        }
                        Interface.CurrentSelectedObjectBase = null;
                        Interface.UpdateLegend();
                    }
                })
                .Build();

            deleteButton.TooltipText = "Delete";
            deleteButton.Width = Settings.Instance.General.ButtonHeight;


            // Assemble the layout
            layout.Add(zoomButton);
            // These buttons follow the spacer in this order, so they sit together at the right of
            // the header.
            layout.Add(visibilityButton);
            layout.Add(addLayerButton);
            layout.Add(bakeButton);
            layout.Add(deleteButton, false);

            return layout;
        }

        public void UpdateTerrainButton()
        {
            // With no terrain, the header is replaced by a single button that runs the
            // Welrolor_AddTerrain command, and the method returns before any terrain is read.
            if (Runtime.ShapeData.Terrain.Count == 0)
            {
                var label = new LabelBuilder("Click To Set A Terrain!").AddStyle(LabelFont.SubHeader).SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor).Build();
                var btn = new CustomButtonBuilder(label)
                .SetBackgroundColor(Settings.Instance.Colors.HighlightColor)
                .SetClickAction(button =>
                {
                    Rhino.RhinoApp.RunScript("Welrolor_AddTerrain", false);
                }).Build();

                TerrainItemContent.Content = btn;

                return;
            }



            // Only the first terrain is shown. Every call builds a fresh header, which replaces
            // whatever TerrainItemContent held before.
            Terrain terrain = Runtime.ShapeData.Terrain[0] as Terrain;

            TerrainItemContent.Content = CreateTerrainHeader(terrain);

        }

        /// <summary>
        /// Sets Selected to inactive on every non-null feature base in the shape data, then asks
        /// the interface to sync the property panel with that empty selection.
        /// </summary>
        private void ScrollablePanel_EmptySpaceClicked(object sender, EventArgs e)
        {
            foreach (var fb in Runtime.ShapeData.GetAllFeatureBases())
            {
                if (fb != null)
                {
                    fb.Selected.Active = false;
                }
            }
            Interface.RequestPropertyPanelSync();
        }

        private void Sl_MouseDown(object sender, MouseEventArgs e)
        {
            var scrollablePanel = sender as SubdividedPanel;
            if (scrollablePanel != null)
            {
                // Only clicks whose Y lies inside the first subdivision count; for example, Y 10
                // with PanelHeights[0] at 40 deselects all three binding collections. Lower
                // clicks, and senders that are not a SubdividedPanel, are ignored.
                if (e.Location.Y < scrollablePanel.PanelHeights[0])
                {
                    ShapeData.DeselectBindingCollection(true, true, true);
                }
            }
        }

        ScrollablePanel CreateOutlinerExpander()
        {
            // Set to transparent before the ScrollablePanel at the end of this method is
            // constructed.
            Settings.Instance.Colors.ScrollablePanelBackgroundColor = Eto.Drawing.Colors.Transparent;

            // Fills TerrainItemContent first, so the layout below embeds a header that is already
            // populated.
            UpdateTerrainButton();
            // Create and configure the DraggableLayout
            LayerDraggable = new DraggableLayoutBuilder(Runtime.ShapeData.LayersCollection)
                .AddText("Name", LabelFont.Bold)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorMedium)
                .AddVisibilityButton("Visible")
                .AddDeleteButton(btn =>
                {
                    // btn.Tag holds the row's TerrainLayer, and OnDeleting runs on it before the
                    // outliner refreshes. The predicate passed next to this action is true only
                    // for the row whose layer name is exactly Layer 0.
                    var terrainLayer = btn.Tag as TerrainLayer;
                    terrainLayer.OnDeleting();
                    ScrollablePanel?.RefreshContent();
                },
                    btn => (btn.Tag as TerrainLayer).Name.Text == "Layer 0"
                )
                .AddStroke()
                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDark)
                .AddExpander(CreateFeatureBaseDraggableWithinLayers, "Active")
                .Build();

            // Stacks the terrain header, a 1-pixel divider in the stroke color and the layer list,
            // then wraps them with padding 6 inside a ScrollablePanel built with 180.
            DynamicLayout bl = new DynamicLayout();
            bl.Spacing = new Size(2, 4);
            bl.Add(TerrainItemContent);
            bl.Add(new Panel() { Height = 1, BackgroundColor = Settings.Instance.Colors.StrokeColor });
            bl.Add(LayerDraggable);

            return new ScrollablePanel(new Panel() { Content = bl, Padding = 6 }, 180);
        }

        /// <summary>
        /// Builds the expander body for one layer row: a draggable list of that layer's features
        /// with zoom, lock, visibility and delete buttons and single selection, then an Add Path
        /// button on its own row and Add Wall and Add Stair sharing the next. Any binding that is
        /// not a TerrainLayer gets an empty vertical layout.
        /// </summary>
        private static Control CreateFeatureBaseDraggableWithinLayers(object layerBinding)
        {
            var layout = new DynamicLayout
            {
                Padding = new Padding(Settings.Instance.General.DraggableLayoutOffset + 5, 0, 0, 2),
                Spacing = new Size(0, 2)
            };
            layout.BeginVertical();
            if (layerBinding is TerrainLayer terrainLayerBinding)
            {
                var fbDraggable = new DraggableLayoutBuilder(terrainLayerBinding.FeatureCollection)
                    .AddSideBar(900, true)
                    .AddText("Name", LabelFont.Bold)
                    .SetHoverColor(Settings.Instance.Colors.ButtonColorMedium)
                    .AddZoomButton(btn =>
                    {
                        // A feature with no CustomCurve has no object to zoom to, so the click
                        // returns without doing anything.
                        var featureBase = btn.Tag as FeatureBase;
                        if (featureBase.CustomCurve != null)
                            RhinoCommonHelpers.ZoomToObjRef(featureBase.CustomCurve.Id);
                        else return;

                    })
                    .AddLockButton("Locked")
                    .AddVisibilityButton("Visible")
                    .AddDeleteButton(btn =>
                    {
                        // The feature's curve is restored only when it has one, but the outliner
                        // is refreshed in both cases.
                        var featureBase = btn.Tag as FeatureBase;
                        if (featureBase.CustomCurve != null)
                        {
                            featureBase.CustomCurve.RestoreBackToCurve();
                        }
                        ScrollablePanel?.RefreshContent();
                    })
                    .EnableSingleSelection("Selected")
                    .AddStroke()
                    .SetHighlightColor(Settings.Instance.Colors.ButtonColorDark)
                    .Build();


                Control buttonAddPath = CreateAddFeatureButton("Add Path", "Welrolor_AddPath");
                Control buttonAddWall = CreateAddFeatureButton("Add Wall", "Welrolor_AddWall");
                Control buttonAddStair = CreateAddFeatureButton("Add Stair", "Welrolor_AddStair");


                layout.Add(fbDraggable);
                // EndBeginVertical closes the list's section and opens new sections, so each
                // button row gets its own horizontal spacing of 2.
                layout.EndBeginVertical();
                layout.EndBeginVertical(spacing: new Size(2, 0));
                layout.BeginHorizontal();
                layout.Add(buttonAddPath, true);
                layout.EndHorizontal();
                layout.EndBeginVertical(spacing: new Size(2, 0));
                layout.BeginHorizontal();
                layout.Add(buttonAddWall, true);
                layout.Add(buttonAddStair, true);
                layout.EndHorizontal();
            }

            return layout;
        }

        /// <summary>
        /// Wraps a Rhino command in a left-aligned button with an icon and a label. RunScript
        /// echoes the command because its second argument is true, and the outliner refreshes as
        /// soon as RunScript returns.
        /// </summary>
        private static Control CreateAddFeatureButton(string label, string commandName)
        {
            var result = ShapeUIHelpers.CreateButtonWithIconAndLabel(Settings.Instance.Icons.Add, label, horizontalAlignment:HorizontalAlignment.Left, (button) =>
            {
                Rhino.RhinoApp.RunScript(commandName, true);
                ScrollablePanel?.RefreshContent();
            });

            return result;
        }


    }

}
