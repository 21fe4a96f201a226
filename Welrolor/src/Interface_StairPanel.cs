/*
 * Builds and keeps current the properties panel for a stair. The entry point marks the stair as
 * the current selection, mounts a panel built from the stair's bindings and shows the viewport
 * editor for it. Static state shared across Interface records which stair the panel was built for
 * and which landing it shows, so a rebuild for the same stair keeps that landing. Landing edits
 * pass from two local bindings into the stair and are read back under a reentrancy flag. Rebuilds
 * are queued on the UI thread and happen only while the mounted panel is tagged with the object
 * being refreshed.
 */
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using UI;
using System;
using System.Linq;
using static Welrolor.Interface;

namespace Welrolor
{
    public partial class Interface
    {
        private static void BuildStairPropertyPanel(Stair stair)
        {
            // The semaphore is released in the finally block even if mounting throws, so the
            // caller must have acquired _panelSemaphore before calling this; otherwise its count
            // would grow with every call.
            try
            {
                // The previously active object is left unmarked when another stair is selected.
                if (CurrentSelectedObjectBase != null && CurrentSelectedObjectBase != stair && CurrentSelectedObjectBase.Selected != null)
                    CurrentSelectedObjectBase.Selected.Active = false;

                // The selection is set before mounting so that handlers run during mounting
                // already see this stair as current.
                CurrentSelectedObjectBase = stair;
                MountPropertiesPanel(BuildStairPanel(stair), stair);
                // The viewport editor follows the stair whose panel is open.
                StairHud.ShowFor(stair);
            }
            finally
            {
                _panelSemaphore.Release();
            }
        }

        // Points the panel at the object that replaced the one it was built for.
        internal static void RebindPropertyPanel(ObjectBase oldObject, ObjectBase newObject)
        {
            // Nothing is rebound when either object is null or the replacement is the same
            // instance.
            if (oldObject == null || newObject == null || oldObject == newObject)
                return;

            // The rebind goes ahead when the old object is the current selection or the mounted
            // panel is tagged with it; any other replacement leaves the panel alone.
            if (CurrentSelectedObjectBase != oldObject && (PropertiesPanel == null || PropertiesPanel.Tag != oldObject))
                return;

            CurrentSelectedObjectBase = newObject;

            // When the replacement is not a Stair, the as-cast leaves _stairPanelStair null, and
            // the next BuildStairPanel then treats its stair as a new one and resets the shown
            // landing to 0.
            if (_stairPanelStair == oldObject)
                _stairPanelStair = newObject as Stair;

            // The rebuild is queued rather than run here, so the caller finishes the swap before
            // the panel reads the new object.
            RefreshPropertyPanelLater(newObject);
        }

        // Rebuilds the panel later when it is armed for the given object.
        internal static void RefreshPropertyPanelFor(ObjectBase objectBase)
        {
            if (objectBase == null || PropertiesPanel == null)
                return;

            // The check is by reference, so a panel mounted for any other object, or for an
            // earlier instance of this one, is not rebuilt.
            if (PropertiesPanel.Tag != objectBase)
                return;

            RefreshPropertyPanelLater(objectBase);
        }

        private static void RefreshPropertyPanelLater(ObjectBase objectBase)
        {
            // AsyncInvoke queues the rebuild on the UI thread and returns at once. Several calls
            // in one handler therefore queue several rebuilds, and each runs against the state at
            // the time it runs.
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    CreateOrUpdatePropertyPanel(objectBase);
                }
                catch (Exception ex)
                {
                    // The failure is written to the Rhino command line and not rethrown, so a
                    // failed rebuild leaves the old panel in place without crashing the UI loop.
                    RhinoApp.WriteLine("Welrolor: could not refresh the properties panel - " + ex.Message);
                }
            });
        }

        // A slider that brackets each drag in a live edit of the stair.
        private static SliderStepper StairSlider(Stair stair, NumericalBinding binding, bool length)
        {
            var builder = new SliderStepperBuilder(binding).SetHeight(_sliderHeight);
            // A length slider shows values in the document's unit. Any other slider, such as the
            // max risers count, shows whole numbers with zero decimal places.
            builder = length ? builder.SetDisplayUnit(Runtime.DocumentUnit, false) : builder.SetDecimalPlaces(0);
            var slider = builder.Build();
            // BeginLiveEdit is called on the type with the stair as argument, while EndLiveEdit is
            // called on the instance. Each drag is therefore bracketed by one begin when it starts
            // and one end when it finishes.
            slider.StartEditing += (s, e) => Stair.BeginLiveEdit(stair);
            slider.FinishedEdit += (s, e) => stair.EndLiveEdit();
            return slider;
        }

        // Sets a binding's value with the soft clamp suspended, then fits its range to the value.
        private static void SetStairBinding(NumericalBinding binding, double value)
        {
            // The soft clamp is suspended only while the value is written. It is turned back on
            // before ReconcileRangeToValue runs.
            binding.SoftClampSuspended = true;
            binding.CurrentValue = value;
            binding.SoftClampSuspended = false;
            binding.ReconcileRangeToValue();
        }

        /// <summary>
        /// Builds the whole panel as a DynamicLayout. Sliders and toggles are bound straight to the
        /// stair's bindings, while the landing editor uses two local bindings kept in step with the
        /// shown landing.
        /// </summary>
        private static DynamicLayout BuildStairPanel(Stair stair)
        {
            // A click first ends the pending live edit, then acts.
            Control TextButton(string text, int width, Action click)
            {
                var label = new LabelBuilder(new StringBinding { Text = text })
                    .AddStyle(UI.LabelFont.Regular).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Center).SetWidth(width).Build();

                return new CustomButtonBuilder(label, null).SetStyle(VisualStyle.TextButton)
                    .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                    .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                    .SetClickAction(bx => { Stair.FinishPendingLiveEdit(); click(); }).Build();
            }

            // Leading row caption, trailing control.
            void AddTrailingRow(DynamicLayout into, string label, Control control)
            {
                into.BeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
                into.BeginHorizontal();
                into.Add(CreateRowLabel(label));
                into.Add(null, true);   // hug: the field column absorbs the free width
                into.Add(control, false);
                into.EndHorizontal();
                into.EndVertical();
            }

            // Any live edit still open is ended before the controls read the stair's values.
            Stair.FinishPendingLiveEdit();

            if (_stairPanelStair != stair)   // a different stair opens on the origin landing
            {
                _stairPanelStair = stair;
                _stairPanelLanding = 0;
            }

            // All section separators share this stroke color at 35% alpha.
            var faintColor = new Color(Settings.Instance.Colors.StrokeColor, .35f);

            int nameCaptionWidth = 35;

            var risePanel = StairSlider(stair, stair.Riser, true);
            var runPanel = StairSlider(stair, stair.Run, true);
            var widthPanel = StairSlider(stair, stair.Width, true);
            var thicknessPanel = StairSlider(stair, stair.Thickness, true);

            // Fit and join buttons are 35 + 10 = 45 pixels wide.
            var buttonWidth = nameCaptionWidth + 10;

            // Enum.GetValues returns the StairFitMode values ordered by their underlying value,
            // and the buttons are created in that order. The LandingFit value gets the caption
            // "Landing" and every other value gets "Run".
            var fitButtons = (StairFitMode[])Enum.GetValues(typeof(StairFitMode));
            var fitButtonList = new CustomButton[fitButtons.Length];
            for (int b = 0; b < fitButtons.Length; b++)
                fitButtonList[b] = ShapeUIHelpers.CreateGenericButtonOnHUD(fitButtons[b] == StairFitMode.LandingFit ? "Landing" : "Run", null, buttonWidth);
            // The toggle layout is given the property name and the stair, so choosing a button
            // writes the stair's FitChoice; JoinType is handled the same way below.
            var fitButtonsLayout = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum(nameof(stair.FitChoice), stair, fitButtonList);

            var joinTypeButtons = new CustomButton[] {
                ShapeUIHelpers.CreateGenericButtonOnHUD("Miter", null, buttonWidth),
                ShapeUIHelpers.CreateGenericButtonOnHUD("Round", null, buttonWidth) };
            var joinTypeLayout = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum(nameof(stair.JoinType), stair, joinTypeButtons);

            // The swatch is bound to TreadColor, and clicking it opens the color drop-down.
            var colorPanel = new CustomButtonBuilder(new SolidColor(VisualStyle.TextButton, stair.TreadColor), null)
                .SetStyle(VisualStyle.TextButton).SetBackgroundColor(Eto.Drawing.Colors.Transparent).AttachBinding(stair.TreadColor)
                .SetClickAction(Popup.ShowColorDropDown).SetHeight(_sliderHeight).Build();

            var autoSwitch = new ToggleSwitch(stair.AutoLandings, 150);
            var cornerSwitch = new ToggleSwitch(stair.CornerLandings, 150);
            var maxRisersPanel = StairSlider(stair, stair.MaxRisersPerFlight, false);
            var landingLengthPanel = StairSlider(stair, stair.LandingLength, true);

            var landingCaption = new StringBinding { Text = string.Empty };

            // These ranges are only starting values. SyncBindings overwrites both bindings and
            // widens their ranges whenever a landing is shown, for example to a landing at riser
            // 25, above the MaxValue of 20.
            var landingAt = new NumericalBinding
            {
                Name = "At riser",
                Unit = UI.Unit.Undefined,
                MinAllowedValue = 1, MinValue = 1, MaxValue = 20, CurrentValue = 1, Increment = 1
            };
            var landingLength = new NumericalBinding { Name = "Its length", Unit = UI.Unit.Meter, MinAllowedValue = 0.3, MinValue = 0.6, MaxValue = 5.0, CurrentValue = 1.2, Increment = 0.05 };
            // The flag tells RecalcPlacements whether a binding change comes from the user, which
            // must be committed, or from SyncBindings reading values back, which must not be.
            bool pullingLanding = false;

            string LandingNote()
            {
                // For example, with MaxRisersPerFlight at 16, last is 15. With no landings and a
                // longest flight of 12, the note reads "Needs one more landing". With three
                // landings and the second one shown, it reads "Landing 2 of 3".
                int last = (int)stair.MaxRisersPerFlight.CurrentValue - 1;
                int placements = stair.Landings.Count;
                StairSchedule schedule = stair.PeekSchedule;
                // If no schedule is available, riseRun is 0, so the note with no landings always
                // reads "Needs one more landing" unless last is 0 or less.
                int riseRun = schedule != null ? schedule.MaxRisersInAFlight : 0;
                // The hint depends on whether the longest flight falls short of the last index.
                if (placements == 0)
                    return riseRun < last ? "Needs one more landing" : "Add a landing to shorten each flight";
                return $"Landing {_stairPanelLanding + 1} of {placements}";
            }

            void RecalcPlacements()
            {
                // Only a user edit reaches the first branch. A write made by SyncBindings finds
                // the flag set and only refreshes the caption.
                if (landingAt != null && !pullingLanding)
                {
                    pullingLanding = true;
                    try
                    {
                        // The shown landing takes the edited riser and length, then the bindings
                        // are pulled back from what the stair kept.
                        stair.SetLanding(_stairPanelLanding, (int)landingAt.CurrentValue, landingLength.CurrentValue);
                        SyncBindings();
                    }
                    finally
                    {
                        // The flag is cleared even when a commit throws, so later edits are not
                        // shut out.
                        pullingLanding = false;
                    }
                }
                else
                {
                    // With no landings, a change to either binding only updates this caption and
                    // never reaches the stair.
                    landingCaption.Text = LandingNote() ?? string.Empty;
                }
            }

            double SyncBindings()
            {
                // The shown landing's length and riser are pulled back into the bindings with
                // their ranges widened to fit; with no landing they stay as they are. The flag
                // keeps the first write from committing the other, not yet pulled, value.
                bool pulling = pullingLanding;
                // The previous flag value is saved and restored rather than cleared. A call made
                // inside RecalcPlacements therefore leaves the flag set until RecalcPlacements
                // itself clears it.
                pullingLanding = true;
                try
                {
                    // When the shown index is past the last landing, as it is with no landings,
                    // neither binding is touched.
                    if (_stairPanelLanding < stair.Landings.Count)
                    {
                        SetStairBinding(landingLength, stair.Landings[_stairPanelLanding].Length);
                        SetStairBinding(landingAt, stair.Landings[_stairPanelLanding].AtRiser);
                    }
                }
                finally
                {
                    pullingLanding = pulling;
                }
                landingCaption.Text = LandingNote() ?? string.Empty;
                // The stair's current width is returned to the caller.
                return stair.Width.CurrentValue;
            }
            ((BindableBase)landingAt).PropertyChanged += (s, e) => RecalcPlacements();
            ((BindableBase)landingLength).PropertyChanged += (s, e) => RecalcPlacements();

            var landingRows = new Panel();

            var arrowRow = new DynamicLayout { Spacing = new Size(3, 0) };
            arrowRow.BeginHorizontal();
            // The arrows step through the landings, and the plus and minus buttons add a landing
            // or remove the shown one. Each goes through TextButton, so a pending live edit is
            // finished first.
            arrowRow.Add(TextButton("<", 14, () => UpdateStairPlacements(stair, false)), false);
            arrowRow.Add(new LabelBuilder(landingCaption).AddStyle(UI.LabelFont.Regular).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Center).Build(), true);
            arrowRow.Add(TextButton(">", 14, () => UpdateStairPlacements(stair, true)), false);
            arrowRow.Add(TextButton("+", 14, () => UpdateLanding(stair, true)), false);
            arrowRow.Add(TextButton("-", 14, () => UpdateLanding(stair, false)), false);
            arrowRow.EndHorizontal();

            var landingControls = new DynamicLayout { Spacing = new Size(5, 2) };
            landingControls.BeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            landingControls.BeginHorizontal();
            landingControls.Add(CreateRowLabel("Auto land"));
            landingControls.Add(autoSwitch, false);
            landingControls.Add(null, true);
            landingControls.EndHorizontal();
            landingControls.EndVertical();
            landingControls.BeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            landingControls.BeginHorizontal();
            landingControls.Add(CreateRowLabel("At turns"));
            landingControls.Add(cornerSwitch, false);
            landingControls.Add(null, true);
            landingControls.EndHorizontal();
            landingControls.EndVertical();
            AddLabeledRow(landingControls, "Max risers", maxRisersPanel);
            AddLabeledRow(landingControls, "Landing", landingLengthPanel);
            AddLabeledRow(landingControls, "Landings", arrowRow);
            landingControls.BeginVertical(new Padding(0), new Size(5, 2));
            // An empty placeholder panel that sits below the landing navigation row.
            landingControls.Add(landingRows);
            landingControls.EndVertical();

            // Seeds the landing bindings and the caption from the stair once before the panel is
            // shown; no rebuild is needed for this first fill.
            SyncBindings();

            var advancedExpander = new ExpanderBuilder("Advanced", landingControls, StairAdvancedExpanded).AddArrow().Build();
            advancedExpander.SizeChanged -= ExpanderSizeChangedSync;
            advancedExpander.SizeChanged += ExpanderSizeChangedSync;

            var cutSlopePanel = new SliderStepperBuilder(stair.CuttingOffset.Slope).SetDisplayUnit(new UnitBinding { Unit = UI.Unit.Percentage }, false).SetHeight(_sliderHeight).Build();
            var fillSlopePanel = new SliderStepperBuilder(stair.FillingOffset.Slope).SetDisplayUnit(new UnitBinding { Unit = UI.Unit.Percentage }, false).SetHeight(_sliderHeight).Build();

            // Finishing a cut or fill slope drag recomputes the terrain. This handler is
            // subscribed before the terrain's DraggingEnded below, so it runs first.
            cutSlopePanel.FinishedEdit += (sender, e) => Runtime.ComputeTerrain.UpdateTerrain(-1);
            fillSlopePanel.FinishedEdit += (sender, e) => Runtime.ComputeTerrain.UpdateTerrain(-1);

            // Only the first terrain in the shape data, if there is one, is told when a slope drag
            // starts and ends.
            if (Runtime.ShapeData.Terrain.Any())
            {
                var tf = (Terrain)Runtime.ShapeData.Terrain[0];
                cutSlopePanel.StartEditing += tf.WelrolorEditMode_DraggingStarted;
                cutSlopePanel.FinishedEdit += tf.WelrolorEditMode_DraggingEnded;
                fillSlopePanel.StartEditing += tf.WelrolorEditMode_DraggingStarted;
                fillSlopePanel.FinishedEdit += tf.WelrolorEditMode_DraggingEnded;
            }

            // The override slope is applied with an argument of 0.1.
            var applySlopeButton   = TextButton("Apply Override", _labelWidth, () => stair.ApplyOverriddenSlope(0.1));
            var resetSlopeButton   = TextButton("Reset Slopes", _labelWidth, () => stair.RiblineGroup.ClearAllRiblineActivations());
            var terminateInterface = TextButton("Bake Stair", _labelWidth, () => Stair.Bake(stair));

            // Empty panels of label width, here and for the reset and bake rows, keep these
            // buttons aligned with the field column of the labeled rows above.
            var slopeLabelHeader = new Panel { Width = _labelWidth };
            var slopeOverrideRows = new DynamicLayout { Spacing = new Size(5, 2) };
            AddLabeledRow(slopeOverrideRows, "Cut Slope", cutSlopePanel);
            AddLabeledRow(slopeOverrideRows, "Fill Slope", fillSlopePanel);
            slopeOverrideRows.BeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            slopeOverrideRows.BeginHorizontal();
            slopeOverrideRows.Add(slopeLabelHeader);
            slopeOverrideRows.Add(applySlopeButton, true);
            slopeOverrideRows.EndHorizontal();
            slopeOverrideRows.EndVertical();

            // The expander's toggle switch is bound to SlopeOverrideEnabled, so switching it on or
            // off sets the stair's override state as well as showing or hiding the rows.
            var slopeExpander = new ExpanderBuilder("Override Slope", slopeOverrideRows, stair.SlopeOverrideEnabled)
                .AddToggleSwitch().Build();
            slopeExpander.SizeChanged -= ExpanderSizeChangedSync;
            slopeExpander.SizeChanged += ExpanderSizeChangedSync;

            var resetRow = new Panel { Width = _labelWidth };
            var bakeLabelHeader = new Panel { Width = _labelWidth };

            var iconView = new ImageView { Image = Runtime.Presets.LocalIcons.Path, Size = Settings.Instance.General.SmallIconButtonSize };

            var upperControls = new DynamicLayout();
            upperControls.Spacing = new Size(15, 0);
            upperControls.Padding = new Padding(2, 2);
            upperControls.Width = _panelWidth;

            // A faint separator line between the panel's sections.
            void AddSeparator(Padding padding, int thickness)
            {
                upperControls.BeginVertical(padding);
                upperControls.Add(new Panel { Height = thickness, BackgroundColor = faintColor });
                upperControls.EndVertical();
            }

            // Header row: the path icon followed by the stair's name in semibold, with a
            // stretching spacer pushing both to the left.
            upperControls.BeginVertical(new Padding(14, 7, 0, 0), new Size(16, 2));
            upperControls.BeginHorizontal();
            upperControls.Add(iconView, false);
            upperControls.Add(new LabelBuilder(stair.Name).AddStyle(UI.LabelFont.Semibold).SetTextAlignment(TextAlignment.Left).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetWidth(_labelWidth).Build(), false);
            upperControls.Add(null, true);
            upperControls.EndHorizontal();

            AddSeparator(new Padding(4, 1), 2);
            // EndBeginVertical closes the header section and opens a new one. Each section below
            // begins the same way after its separator.
            upperControls.EndBeginVertical(new Padding(0), new Size(5, 0));
            AddLabeledRow(upperControls, "Riser", risePanel);
            AddLabeledRow(upperControls, "Run", runPanel);
            AddLabeledRow(upperControls, "Width", widthPanel);
            AddLabeledRow(upperControls, "Thickness", thicknessPanel);
            AddTrailingRow(upperControls, "Fit", fitButtonsLayout);
            AddTrailingRow(upperControls, "Join Type", joinTypeLayout);
            AddLabeledRow(upperControls, "Color", colorPanel);

            AddSeparator(new Padding(8, 6, 8, 4), 2);
            upperControls.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            upperControls.Add(advancedExpander);

            AddSeparator(new Padding(8, 6, 8, 4), 2);
            upperControls.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            upperControls.Add(slopeExpander);
            upperControls.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            upperControls.BeginHorizontal();
            upperControls.Add(resetRow);
            upperControls.Add(resetSlopeButton, true);
            upperControls.EndHorizontal();

            AddSeparator(new Padding(8, 6, 8, 2), 4);
            upperControls.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            upperControls.BeginHorizontal();
            upperControls.Add(bakeLabelHeader);
            upperControls.Add(terminateInterface, true);
            upperControls.EndHorizontal();

            // The trailing null with vertical scaling takes up any spare height, so the sections
            // stay packed at the top of the panel.
            upperControls.Add(null, null, true);
            upperControls.EndVertical();

            return upperControls;
        }

        // Steps the panel to the landing before or after the shown one, wrapping at the ends.
        private static void UpdateStairPlacements(Stair stair, bool forward)
        {
            int count = stair.Landings.Count;
            if (count == 0)
                return;

            // Stepping back adds count - 1, which is -1 modulo count and keeps the sum
            // non-negative. For example, with 3 landings, going back from 0 gives (0 + 2) % 3 = 2,
            // and going forward from 2 gives 3 % 3 = 0.
            _stairPanelLanding = (_stairPanelLanding + (forward ? 1 : count - 1)) % count;
            // The rebuild is queued and happens only if the mounted panel is tagged with this
            // stair; the new index is used when the panel is rebuilt.
            RefreshPropertyPanelFor(stair);
        }

        // Adds a landing and shows it, or removes the shown one and shows the one now in its
        // place, or the last.
        private static void UpdateLanding(Stair stair, bool add)
        {
            if (add)
            {
                int index = stair.AddLanding();
                // A negative index from AddLanding leaves the shown landing as it was.
                if (index >= 0)
                    _stairPanelLanding = index;
            }
            else if (_stairPanelLanding < stair.Landings.Count)
            {
                stair.RemoveLanding(_stairPanelLanding);
                // The index is clamped to the new count. With 3 landings, removing index 2 leaves
                // count 2, so min(2, 1) gives 1. Removing the only landing gives min(0, -1) = -1,
                // which max raises to 0.
                _stairPanelLanding = Math.Max(0, Math.Min(_stairPanelLanding, stair.Landings.Count - 1));
            }

            RefreshPropertyPanelFor(stair);
        }
    }
}
