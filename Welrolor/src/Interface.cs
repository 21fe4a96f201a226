/*
 * Builds and manages the heads-up popups docked to the Rhino viewport: a top bar, a display panel
 * whose content follows the Prepare, Edit or Bake display mode, a main panel, and a properties
 * panel for the first terrain. InitiateControlsAndEvents creates the shared slider steppers once,
 * and CreateDisplayPanel later places them into its layout. CreateHUDControls builds the popups,
 * SwitchDisplayPanel rebuilds them for a mode, and CloseHUDControls disposes them and unhooks the
 * document and key handlers. Several handlers push their work to RhinoApp.Idle through one-shot
 * subscriptions, so panel changes run after the current Rhino event has finished. The mode
 * dropdown writes the edit mode's MouseMode, and UpdateHUDControlBasedOnCurrentMouseMode syncs it
 * back and shifts panels when the display panel's height changes.
 */
using Eto.Drawing;
using Eto.Forms;
using IconServer = Welrolor.LocalIcons.IconServer;
using ProjNet.CoordinateSystems;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Welrolor.Properties;
using UI;
using Color = System.Drawing.Color;
using Command = Rhino.Commands.Command;
using DockStyle = System.Windows.Forms.DockStyle;
using Enum = System.Enum;
using Label = UI.Label;
using Settings = UI.Settings;
using Size = Eto.Drawing.Size;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;

namespace Welrolor
{
public partial class Interface
{
    /// <summary>
    /// Both freeze methods below return without doing anything while this is false.
    /// </summary>
    public static bool UIInitiated = false;

    public static UI.Popup SketchWidget;
    public static UI.Popup BrushWidget;
    public static UI.Popup TopBar;
    /// <summary>
    /// CreateHUDControls sets this to true and CloseHUDControls sets it to false.
    /// </summary>
    public static bool PanelsShowed;

    public static WelrolorPanel ShapePanel;
    public static int SectorActive;

    private static ViewportControlObjects _viewportControlDisplayObjects;

    public static UI.Popup DisplayPanel;
    public static UI.Dropdown CurrentModeDropdownButton;
    private static UI.SliderStepper FontSizeSliderStepper;
    private static UI.SliderStepper FidelitySliderStepper;
    private static UI.SliderStepper DecimalPlaceSliderStepper;
    private static UI.SliderStepper SlopeSliderStepper;
    public static UI.Popup MainPanel;
    public static UI.Popup PropertiesPanel;
    public static UI.Popup Legend;
    public static ObjectBase CurrentSelectedObjectBase;
    /// <summary>
    /// UpdateHUDControlBasedOnCurrentMouseMode compares this with the edit mode's MouseMode and
    /// returns early when they are equal.
    /// </summary>
    private static MouseMode _currentMouseMode;
    private static UI.CustomButton _prepareButton;
    private static UI.CustomButton _editButton;
    private static UI.CustomButton _bakeButton;

    private bool _eventsInitiated;
    /// <summary>
    /// Holds the popup whose MouseEnter is waiting for the next idle tick. CancelPendingHudEnter
    /// clears it if the mouse leaves that popup first, and EnterHUDControls_Idle then does nothing.
    /// </summary>
    private static UI.Popup _pendingHudEnter;

    /// <summary>
    /// Re-entrancy guard for SwitchDisplayPanel. Building panels can raise events that call
    /// SwitchDisplayPanel again, and those nested calls return at once.
    /// </summary>
    private static bool _isSwitchingDisplayPanel;


    private static float[] _sunLegendRatios;
    private static float _sunLegendHoursPerDay;
    private static float[] _sunLegendValues;
    private static float[] _sunLegendWeights;

    private static bool _legendUpdateQueued;

    private const int PropertiesPanelChrome = 12;
    private const double SettleIntervalSeconds = 0.05;
    private const int SettleMaxTicks = 14;
    private const int SettleStableTicks = 3;

    private static Eto.Forms.Control _propertiesLayout;
    private static bool _fitPending;
    private static Eto.Forms.UITimer _settleTimer;
    private static bool _settleRunning;
    private static int _settleTicks;
    private static int _settleStable;

    private static int _lastFitTarget = 0;
    private static ObjectBase _lastSelectedObject;
    private static bool _panelSyncQueued;
    private static bool _panelSyncWaitingForIdle;
    private static int _panelSyncDeferrals;
    private const int PanelSyncMaxDeferrals = 40;
    
    private static bool _outlinerRefreshQueued;
    
    /// <summary>
    /// Win32 index for the extended window style, and the extended style bit that keeps a window
    /// from taking activation when clicked.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_NOACTIVATE = 0x08000000L;

    /// <summary>
    /// Reads and writes a window's long-pointer slot. With GWL_EXSTYLE as the index, these get and
    /// set the extended style bits.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    
    private static Stair _stairPanelStair;
    private static int _stairPanelLanding;

    private static UI.Label _prepareLabel;
    private static UI.Label _editLabel;
    private static UI.Label _bakeLabel;

    /// <summary>
    /// Does nothing before the UI is initiated or when no layer draggable exists. Pair each call
    /// with EndFreezeAllDraggableLayoutSelection.
    /// </summary>
    public static void FreezeAllDraggableLayoutSelection()
    {
        if (!UIInitiated)
            return;
        if (WelrolorPanel.LayerDraggable == null)
            return;

        WelrolorPanel.LayerDraggable.FreezeSelection();
    }

    public static void EndFreezeAllDraggableLayoutSelection()
    {
        if (!UIInitiated)
            return;
        if (WelrolorPanel.LayerDraggable == null)
            return;

        WelrolorPanel.LayerDraggable.EndFreezeSelection();
    }

    public static void InitiateControlsAndEvents()
    {

        Settings.Instance.Icons.UpdateColors(Settings.Instance.Colors.WhiteColorOpaque);
        Settings.Instance.Colors.TextOnPanelColor = Settings.Instance.Colors.WhiteColorOpaque;

        // Removing each handler before adding it means repeated calls leave one subscription, not
        // several that would all fire.
        RhinoDoc.DeselectAllObjects -= RhinoDoc_DeselectAllObjects;
        RhinoDoc.DeselectAllObjects += RhinoDoc_DeselectAllObjects;

        UI.Events.AltKeyDown -= Events_AltKeyDown;
        UI.Events.AltKeyDown += Events_AltKeyDown;

        // Shown in the document unit with two decimals. DocumentUnit_PropertyChanged refreshes the
        // text when that unit changes.
        FontSizeSliderStepper = new UI.SliderStepperBuilder(Runtime.ShapeData.FontSize)
            .SetDecimalPlaces(2)
            .SetDisplayUnit(Runtime.DocumentUnit, false)
            .SetHeight(_sliderHeight)
            .Build();

        // Fidelity and decimal places are whole numbers, so both are built with zero decimals and
        // lose their right-click menu.
        FidelitySliderStepper = new UI.SliderStepperBuilder(Runtime.ShapeData.Fidelity)
            .SetHeight(_sliderHeight)
            .SetDecimalPlaces(0)
            .Build();
        FidelitySliderStepper.DisableRightClickMenu = true;

        DecimalPlaceSliderStepper = new UI.SliderStepperBuilder(Runtime.ShapeData.DecimalPlaces)
            .SetHeight(_sliderHeight)
            .SetDecimalPlaces(0)
            .Build();
        DecimalPlaceSliderStepper.DisableRightClickMenu = true;
        
        // Displays the default slope in the preset slope unit. SlopeUnit_PropertyChanged refreshes
        // it when that unit changes.
        SlopeSliderStepper = new UI.SliderStepperBuilder(Runtime.ShapeData.DefaultSlope)
            .SetDisplayUnit(Runtime.Presets.SlopeUnit, false)
            .SetHeight(_sliderHeight)
            .Build();

        Runtime.Presets.SlopeUnit.PropertyChanged -= SlopeUnit_PropertyChanged;
        Runtime.Presets.SlopeUnit.PropertyChanged += SlopeUnit_PropertyChanged;

        Runtime.DocumentUnit.PropertyChanged -= DocumentUnit_PropertyChanged;
        Runtime.DocumentUnit.PropertyChanged += DocumentUnit_PropertyChanged;
    }

    /// <summary>
    /// Pressing Alt leaves the edit mode.
    /// </summary>
    private static void Events_AltKeyDown(object sender, int key)
    {
        Runtime.WelrolorEditMode.Disable();
    }

    /// <summary>
    /// Deselection while Runtime.Busy is set is ignored. Otherwise the panel decision waits for
    /// idle, so selection handling finishes first.
    /// </summary>
    public static void RhinoDoc_DeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
    {
        if (Runtime.Busy)
            return;

        RhinoApp.Idle += ClosePropertiesPanelAfterIdle;
    }

    private static void ClosePropertiesPanelAfterIdle(object sender, EventArgs e)
    {
        // Unsubscribes first, so each deselection produces one run.
        RhinoApp.Idle -= ClosePropertiesPanelAfterIdle;

        // If Busy was set between the deselect event and idle, this run clears the flag and skips
        // the panel update.
        if (Runtime.Busy)
        {
            Runtime.Busy = false;
            return;
        }

        // With at least one terrain, the properties panel is rebuilt for the first terrain instead
        // of being closed. With no terrain, the panel is disposed and the selection cleared.
        if (Runtime.ShapeData.Terrain.Any())
            CreateOrUpdatePropertyPanel(Runtime.ShapeData.Terrain[0] as Terrain);
        else
        {
            InterfaceHelpers.DisposeAndClear(ref PropertiesPanel);
            CurrentSelectedObjectBase = null;
            PropertiesPanel = null;

        }
            
    }

    /// <summary>
    /// Syncs the dropdown to the current mouse mode, then keeps the main panel directly under the
    /// display panel, whose height may change with the new hint layout.
    /// </summary>
    public static void UpdateHUDControlBasedOnCurrentMouseMode()
    {
        if (_currentMouseMode == Runtime.WelrolorEditMode.MouseMode)
            return;
        if (MainPanel == null)
            return;

        CurrentModeDropdownButton.SelectedItem = Runtime.WelrolorEditMode.MouseMode;
        UpdateHintLayout();

        var oldDisplayHeight = DisplayPanel.Height;
        var oY = MainPanel.Offset.Y;
        var oX = MainPanel.Offset.X;

        var displayContainer = DisplayPanel.Content as RoundedPanel;
        // Resizes the display panel to its content's preferred height. Setting the inner content
        // height to -1 returns it to automatic sizing.
        DisplayPanel.Height = (int)DisplayPanel.Content.GetPreferredSize().Height;
        displayContainer.Content.Height = -1;

        // Example: if the display panel grows from 120 to 150, the difference is 30 and the main
        // panel moves 30 down.
        var heightDifference = DisplayPanel.Height - oldDisplayHeight;

        MainPanel.Offset = new Point(oX, oY + heightDifference);

        if (PropertiesPanel?.Visible == true)
        {
            // The properties panel is stacked directly under the main panel's new bottom edge.
            PropertiesPanel.Offset = new Eto.Drawing.Point(MainPanel.Offset.X, MainPanel.Height + MainPanel.Offset.Y);

            // Force re-position PropertiesPanel
            PropertiesPanel.UpdateViewportDockedPopUpPosition();
        }

        // Force re-position MainPanel
        MainPanel.UpdateViewportDockedPopUpPosition();
    }

    /// <summary>
    /// The top bar is created first because CreateDisplayPanel offsets a new display panel by
    /// TopBar.Height.
    /// </summary>
    public static void CreateHUDControls()
    {
        PanelsShowed = true;
        CreateTopBar();

        UpdateHintLayout();

        SwitchDisplayPanel(_currentDisplayMode);

        if (Runtime.ShapeData.Terrain.Any())
            CreateOrUpdatePropertyPanel(Runtime.ShapeData.Terrain[0] as Terrain);

        TopBar?.Show();
        DisplayPanel?.Show();
        // The main panel is shown only in Edit mode.
        if (_currentDisplayMode == DisplayMode.Edit)
            MainPanel?.Show();
    }

    /// <summary>
    /// Disposes every HUD popup, closes tracked Win32 windows and removes the Alt-key and deselect
    /// handlers. CreateHUDControls can rebuild the HUD afterwards.
    /// </summary>
    public static void CloseHUDControls()
    {
        PanelsShowed = false;
        InterfaceHelpers.DisposeAndClear(ref SketchWidget);
        InterfaceHelpers.DisposeAndClear(ref BrushWidget);
        InterfaceHelpers.DisposeAndClear(ref PropertiesPanel);
        InterfaceHelpers.DisposeAndClear(ref Legend);
        CurrentSelectedObjectBase = null;
        UnhookAllEvents();

        InterfaceHelpers.DisposeAndClear(ref MainPanel);
        InterfaceHelpers.DisposeAndClear(ref DisplayPanel);
        InterfaceHelpers.DisposeAndClear(ref TopBar);

        PropertiesPanel = null;
        CurrentSelectedObjectBase = null;

        Win32Helpers.CloseAllTrackedWindows();

        UnhookAllEvents();

        TopBar = null;
        DisplayPanel = null;
        SketchWidget = null;
        BrushWidget = null;
        MainPanel = null;
    }

    public static void UnhookAllEvents()
    {
        UI.Events.AltKeyDown -= Events_AltKeyDown;
        RhinoDoc.DeselectAllObjects -= RhinoDoc_DeselectAllObjects;
    }


    /// <summary>
    /// Called when the mouse enters a HUD popup. The sketch widget is hidden unless the entered
    /// popup holds a DonutWidget. Leaving edit mode waits for idle, and a MouseLeave on the same
    /// popup before then cancels it.
    /// </summary>
    private static void EnterHUDControls(object sender, Eto.Forms.MouseEventArgs e)
    {
        if (sender is UI.Popup leavingPopup)
        {
            if (leavingPopup.Children.Any(x => x is DonutWidget) == false)
                SketchWidget?.Hide();
        }

        Runtime.CursorShown = true;

        if (sender is UI.Popup popup)
        {
            // Removing before adding keeps one MouseLeave handler per popup across repeated
            // enters.
            popup.MouseLeave -= CancelPendingHudEnter;
            popup.MouseLeave += CancelPendingHudEnter;
        }

        _pendingHudEnter = sender as UI.Popup;
        RhinoApp.Idle -= EnterHUDControls_Idle;
        RhinoApp.Idle += EnterHUDControls_Idle;
    }

    private static void CancelPendingHudEnter(object sender, Eto.Forms.MouseEventArgs e)
    {
        // Only the popup that set the pending enter can cancel it, so leaving a different popup
        // has no effect.
        if (ReferenceEquals(sender, _pendingHudEnter))
            _pendingHudEnter = null;
    }

    /// <summary>
    /// One-shot idle handler. It leaves edit mode only if the entered popup is still pending.
    /// </summary>
    private static void EnterHUDControls_Idle(object sender, EventArgs e)
    {
        RhinoApp.Idle -= EnterHUDControls_Idle;
        if (_pendingHudEnter == null)
            return;

        _pendingHudEnter = null;
        using (HudInputProbe.Scope("WelrolorEditMode.Disable"))
        {
            Runtime.WelrolorEditMode.Disable();
        }
    }

    private static void LeaveHUDControls(object sender, Eto.Forms.MouseEventArgs e)
    {
    }

    /// <summary>
    /// Reacts only to SelectedItem changes that carry a MouseMode, and copies that value to the
    /// edit mode.
    /// </summary>
    private static void Dropdown_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is Dropdown dd)
        {
            if (e.PropertyName == nameof(Dropdown.SelectedItem))
            {
                object selectedItem = dd.SelectedItem;

                if (selectedItem is MouseMode)
                {
                    var newMouseMode = (MouseMode)selectedItem;
                    Runtime.WelrolorEditMode.MouseMode = newMouseMode;
                }
            }
        }
    }

    private static void DocumentUnit_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        FontSizeSliderStepper.UpdateText();
        // A document unit change also resets the preset tolerance with fixed arguments.
        Runtime.Presets.SetTolerance(0.05, 5334);
    }

    private static void SlopeUnit_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        SlopeSliderStepper.UpdateText();
    }

    /// <summary>
    /// Rebuilds the HUD for a display mode. The finally block clears the guard flag even when the
    /// method returns early or throws.
    /// </summary>
    public static void SwitchDisplayPanel(DisplayMode mode)
    {
        if (_isSwitchingDisplayPanel)
            return;

        try
        {
            _isSwitchingDisplayPanel = true;

            var publishCommandId = RhinoDoc.ActiveDoc.ActiveCommandId;
            var extrudeCommandId = Command.LookupCommandId("GetPointProxy", true);
            var sketchCommandId = Command.LookupCommandId("Welrolor_Sculpt", true);
            var scatterCommandId = Command.LookupCommandId("Welrolor_Scatter", true);

            // While the point proxy, sculpt or scatter command is active, the mode does not
            // change, and the display mode and panels are left as they are.
            if (Command.InCommand())
            {
                if (publishCommandId == extrudeCommandId ||
                    publishCommandId == sketchCommandId ||
                    publishCommandId == scatterCommandId)
                    return;
            }

            UI.Events.IsAltKeyUp = true;

            // The mode and tab highlight are updated before building, so the new panels see the
            // new mode.
            _currentDisplayMode = mode;
            UpdateTabHighlight();

            switch (mode)
            {
                case DisplayMode.Prepare:
                    CreatePrepareDisplayPanel();
                    break;
                // Edit mode builds the display panel, then the main panel, and then the properties
                // panel for the first terrain if one exists.
                case DisplayMode.Edit:
                    CreateDisplayPanel("Grab Mode");
                    CreateMainPanel();
                    if (Runtime.ShapeData.Terrain.Count > 0)
                        CreateOrUpdatePropertyPanel(Runtime.ShapeData.Terrain[0] as Terrain);
                    break;
                case DisplayMode.Bake:
                    CreateBakeDisplayPanel();
                    break;
            }
        }
        finally
        {
            _isSwitchingDisplayPanel = false;
        }
    }

    /// <summary>
    /// Builds the Edit-mode display panel: the mouse-mode dropdown, toggle buttons, slider rows and
    /// the hint panel. If the panel is visible, its content is replaced; otherwise a new popup is
    /// created.
    /// </summary>
    public static void CreateDisplayPanel(string modeName)
    {
        // The handler is removed from the old dropdown before it is replaced, so the discarded
        // control no longer writes the mouse mode.
        if(CurrentModeDropdownButton != null)
            CurrentModeDropdownButton.PropertyChanged -= Dropdown_PropertyChanged;

        RhinoCommonHelpers.CheckUnit();

        var layout = new DynamicLayout();
        layout.Spacing = new Size(5, 5);
        layout.Padding = new Padding(2, 4);
        layout.Width = _panelWidth;

        int buttonHeight = Settings.Instance.General.ButtonHeight;
        layout.Spacing = new Size(15, 1);

        // ROW 1 - MODE SELECTION BUTTONS
        layout.BeginVertical(new Padding(4, 2, 4, 0), new Size(5, 2));
        layout.BeginHorizontal();


        // The items come from the MouseMode enum. Values without a case show a single space and no
        // icon.
        CurrentModeDropdownButton = new DropdownBuilder()
            .RemoveArrow()
            .AddItemsFromEnum<MouseMode>(default(MouseMode))
            .SetDisplayIconSize(Settings.Instance.General.SmallIconButtonSize.Height)
            .SetDisplayLabelFont(LabelFont.Small)

            .SetEnumDisplayText<MouseMode>(mm =>
            {
                switch (mm)
                {
                    case MouseMode.Grab:
                        return ShapeStrings.Grab;
                    case MouseMode.Offset:
                        return ShapeStrings.Offset;
                    case MouseMode.SetSlope:
                        return ShapeStrings.Set_Slope;
                    case MouseMode.PointEdit:
                        return ShapeStrings.PointEdit;
                    case MouseMode.Glue:
                        return ShapeStrings.Glue;
                    default:
                        return " ";
                }
            })

            .SetEnumIcons<MouseMode>(mm => mm switch
            {
                MouseMode.Grab => new IconGetter(IconServer.GetHUDSketchIcon, Settings.Instance.General.SmallIconHeight),
                MouseMode.Offset => new IconGetter(IconServer.GetHUDOffsetIcon, Settings.Instance.General.SmallIconHeight),
                MouseMode.SetSlope => new IconGetter(IconServer.GetHUDSetSlopeIcon, Settings.Instance.General.SmallIconHeight),
                MouseMode.PointEdit => new IconGetter(IconServer.GetHUDAddPointIcon, Settings.Instance.General.SmallIconHeight),
                MouseMode.Glue => new IconGetter(IconServer.GetHUDExtendIcon, Settings.Instance.General.SmallIconHeight),
                _ => null
            })
            .Build();

        CurrentModeDropdownButton.Width = 120;

        CurrentModeDropdownButton.PropertyChanged += Dropdown_PropertyChanged;
        layout.Add(CurrentModeDropdownButton);

        // An empty cell that scales horizontally, pushing the buttons after it to the right.
        layout.Add(null, true);

        // Toggle buttons built with a preset value keep that setting in sync with their on/off
        // state.
        var altM = new CustomButtonBuilder(new IconGetter(IconServer.GetWidget, buttonHeight), Runtime.Presets.IsAltWidgetEnabled)
                                .SetStyle(VisualStyle.Uniformed)
                                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                                .EnableToggleMode()
                                .Build();
        altM.TooltipText = "Toggle Alt Widget";
        altM.Width = buttonHeight;

        var lockSlope = new CustomButtonBuilder(new IconGetter(IconServer.GetHUDLockSlopeIcon, buttonHeight), Runtime.Presets.IsSlopeLocked)
                                .SetStyle(VisualStyle.Uniformed)
                                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                                .EnableToggleMode()
                                .Build();
        lockSlope.TooltipText = "Lock Slope";
        lockSlope.Width = buttonHeight;

        var showTerrain = new CustomButtonBuilder(new IconGetter(IconServer.GetCleanTerrain, buttonHeight))
                        .SetStyle(VisualStyle.Uniformed)
                        .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                        .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                        .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                        .SetClickAction((b) =>
                        {
                            // No Welrolor_ShowTerrain command exists: the click turns the clean terrain view
                            // (Runtime.ShowCleanTerrain, read by the terrain and feature draws) on and off.
                            Runtime.ShowCleanTerrain = !Runtime.ShowCleanTerrain;
                            RhinoDoc.ActiveDoc.Views.Redraw();
                        })
                        .Build();
        showTerrain.TooltipText = "Show Clean Terrain";
        showTerrain.Width = buttonHeight;

        var simplifySlopeM = new CustomButtonBuilder(new IconGetter(IconServer.GetHUDSimplifySlopeIcon, buttonHeight), Runtime.Presets.IsSimplifySlope)
                                .SetStyle(VisualStyle.Uniformed)
                                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                                .EnableToggleMode()
                                .Build();
        simplifySlopeM.TooltipText = "Simplify Slope";
        simplifySlopeM.Width = buttonHeight;

        layout.Add(new Panel() {Width = 30}, true);
        layout.Add(showTerrain, false);
        layout.Add(altM, false);
        layout.Add(lockSlope, false);
        layout.Add(simplifySlopeM, false);

        layout.EndHorizontal();

        // COLOR SPACER

        layout.EndBeginVertical(new Padding(4, 1, 4, 1), new Size(5, 2));
        // A one-pixel line in the stroke color that separates the buttons from the settings rows.
        layout.Add(new Panel()
        {
            Height = 1,
            BackgroundColor = Settings.Instance.Colors.StrokeColor
        });

        // ADDITIONAL SETTINGS 

        layout.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));

        layout.BeginHorizontal();

        layout.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));

        layout.BeginHorizontal();
        layout.Add(new LabelBuilder(new StringBinding() { Text = $"Font Size" })
            .AddStyle(LabelFont.Default)
            .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
            .SetWidth(_labelWidth)
            .Build());
        layout.Add(FontSizeSliderStepper);
        layout.EndHorizontal();

        layout.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));

        layout.BeginHorizontal();
        layout.Add(new LabelBuilder(new StringBinding() { Text = "Fidelity" })
            .AddStyle(LabelFont.Default)
            .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
            .SetWidth(_labelWidth)
            .Build());
        layout.Add(FidelitySliderStepper);
        layout.EndHorizontal();

        layout.EndBeginVertical(new Padding(0, 0, 4, 0), new Size(5, 0));

        layout.BeginHorizontal();
        layout.Add(new LabelBuilder(new StringBinding() { Text = $"Decimal Places" })
            .AddStyle(LabelFont.Default)
            .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
            .SetWidth(_labelWidth)
            .Build());
        layout.Add(DecimalPlaceSliderStepper);
        layout.EndHorizontal();

        layout.EndBeginVertical(new Padding(0, 0, 4, 0), new Size(5, 0));
        layout.Add(HintPanel);

        // An empty cell that scales vertically takes up the leftover height.
        layout.Add(null, null, true);

        // Returns the layout's height to automatic, so GetPreferredSize reports the content
        // height.
        layout.Height = -1;

        if (DisplayPanel?.Visible == true)
        {
            // Reusing the visible popup keeps its position and mouse handlers.
            DisplayPanel.UpdateContent(layout);
        }
        else
        {
            // A new popup needs TopBar to exist, because its offset is TopBar.Height.
            DisplayPanel = new PopupBuilder(layout)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorDark)
                .SetBorderColor(Eto.Drawing.Colors.Transparent)
                .AddRoundCorners(6)
                .DockToViewport()
                .SetPosition(PopupPosition.TopLeft)
                .SetStatic()
                .SetOffset(new Point(0, TopBar.Height))
                .Build();
            DisplayPanel.Show();

            // Removing before adding keeps one MouseEnter handler on the display panel.
            DisplayPanel.MouseEnter -= EnterHUDControls;
            DisplayPanel.MouseEnter += EnterHUDControls;
        }
    }
}
}
