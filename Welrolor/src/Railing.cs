/*
 * Manages a curve-based railing feature that turns the curve into two sets of Breps, sweep and
 * array, using the selected RailingPreset; it draws them as a preview and bakes them into the
 * Rhino document. Choosing a preset, replacing the curve or adding the feature to the document
 * calls UpdatePreview, which rebuilds both lists, the bounding box and the viewport. OnDraw paints
 * those lists with shaded materials that are rebuilt when either color binding changes. Bake
 * writes them to the sweep and array layers stored in Runtime.ShapeData, which every railing
 * shares, and groups them under the curve's Id. The side-panel builder adds the preset drop-down
 * and the bake-settings popup that edit that shared state.
 */
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using OsmSharp.Changesets;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.UI;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using UI;
using static Welrolor.Constants;
using static Welrolor.RhinoCommonHelpers;

namespace Welrolor
{
    public class Railing : FeatureBase
    {
        /// <summary>
        /// Backing field for SelectedPreset; it stays null when no preset in the collection has the
        /// Generic name.
        /// </summary>
        private RailingPreset _selectedPreset;

        public RailingPreset SelectedPreset
        {
            get 
            {
                // Falls back to the preset named ShapeStrings.Generic. If none matches, the result
                // is null, so the lookup runs again on the next get.
                _selectedPreset ??= Runtime.ShapeData.RailingPresetsCollection.Cast<RailingPreset>().Where(x => x.Name.Text == ShapeStrings.Generic).FirstOrDefault();
                return _selectedPreset;
            }
            set 
            {
                // Compares references, so assigning the preset that is already selected skips the
                // preview rebuild. UpdatePreview reads the getter, which by then returns the new
                // preset, and the label binding is updated after that.
                if (_selectedPreset != value)
                {
                    _selectedPreset = value;
                    UpdatePreview();
                    _selectedPresetName.Text = _selectedPreset.Name.Text;
                }
            }
        }
        /// <summary>
        /// Both colors start from the preset colors. Changes to them reach the viewport through the
        /// handlers that InitiateEventsAndBoundaries attaches.
        /// </summary>
        public UI.ColorBinding ArrayColor = new UI.ColorBinding() { Color = UI.EtoHelpers.ToEtoColor(Runtime.Presets.Colors.ArrayColor) };
        public UI.ColorBinding SweepColor = new UI.ColorBinding() { Color = UI.EtoHelpers.ToEtoColor(Runtime.Presets.Colors.SweepColor) };
        /// <summary>
        /// UpdatePreview replaces these lists with new ones rather than editing them in place;
        /// OnDraw and Bake only read them.
        /// </summary>
        public List<Brep> ArrayBreps = new List<Brep>();
        public List<Brep> SweepBreps = new List<Brep>();
        /// <summary>
        /// Text shown on the preset drop-down button; the SelectedPreset setter keeps it in sync.
        /// </summary>
        private UI.StringBinding _selectedPresetName = new UI.StringBinding();

        #region ShowPerformance
        Stopwatch sw = new Stopwatch();
        #endregion
        private Rhino.Display.DisplayMaterial _arrayDisplayMaterial;
        private Rhino.Display.DisplayMaterial _sweepDisplayMaterial;
        /// <summary>
        /// Assigns the field directly instead of using the setter, so constructing a railing does
        /// not call UpdatePreview.
        /// </summary>
        public Railing()
        {
            _selectedPreset = Runtime.ShapeData.RailingPresetsCollection.Cast<RailingPreset>().Where(x => x.Name.Text == ShapeStrings.Generic).FirstOrDefault();
            _selectedPresetName.Text = _selectedPreset.Name.Text;
            // Display materials are built once here from the initial colors and later rebuilt only
            // by the color change handlers.
            _sweepDisplayMaterial = Display.ConfigureDisplayShadedMaterial(SweepColor.Color.ToSystemDrawing());
            _arrayDisplayMaterial = Display.ConfigureDisplayShadedMaterial(ArrayColor.Color.ToSystemDrawing());
        }
        public override void Deserialize()
        {
        }

        /// <summary>
        /// Adds two rows to dl: a preset selector and a row with the Bake and bake-settings
        /// buttons. The drop-down items are rebuilt on every click, so presets added since the last
        /// click appear.
        /// </summary>
        public static void CreateControlsInSidePanel(Railing railing, ref DynamicLayout dl)
        {
            #region SelectPreset
            CustomButton selectRailingPresetButtonDropDown = new CustomButtonBuilder(new LabelBuilder(railing._selectedPresetName).AddStyle(UI.LabelFont.SubContentTextAlignedLeft).Build(), null).SetClickAction((button) =>
            {
                var items = new ObservableCollection<Control>();
                // Items in the collection that are not RailingPreset get no button.
                foreach (var item in Runtime.ShapeData.RailingPresetsCollection)
                {
                    if (item is RailingPreset preset)
                    {
                        CustomButton bkFromPresetButton = CustomButton.CreateButtonWithIconAndLabel(UI.IconServer.GetEmptyIcon(), preset.Name.Text, Eto.Forms.HorizontalAlignment.Stretch, (b) =>
                        {
                            // Goes through the setter, so the preview regenerates and the button
                            // label changes together.
                            railing.SelectedPreset = preset;
                            b.FadesAway();
                        });
                        items.Add(bkFromPresetButton);
                    }
                }

                CustomButton customizeButton = CustomButton.CreateButtonWithIconAndLabel(UI.IconServer.GetEmptyIcon(), ShapeStrings.Customize, Eto.Forms.HorizontalAlignment.Stretch, (b) =>
                {
                    // Starts the railing builder command by its English name; the second argument
                    // turns off echoing the script to the command line.
                    Rhino.RhinoApp.RunScript(Welrolor_RailingBuilder.Instance.EnglishName, false);
                    b.FadesAway();
                });

                // Adds a 3-pixel spacer, a 1-pixel separator line and another spacer between the
                // preset list and the Customize button.
                items.Add(new Panel() { Height = 3 });
                items.Add(new Panel() { Height = 1, BackgroundColor = Settings.Instance.Colors.LightStrokeColor });
                items.Add(new Panel() { Height = 3 });
                items.Add(customizeButton);

                
                var popUp = Popup.CreateDropDown(button, items, 1, null, null, new Padding(6), Settings.Instance.Colors.PopupBackgroundColor);
                popUp.Width = button.Width;
                // Clears the global popup-visible flag when the drop-down closes, however it is
                // dismissed.
                popUp.Closed += (ds, de) =>
                {
                    Settings.Instance.General.IsPopupVisible = false;
                };
                popUp.Show();

            }).Build();

            dl.AddRow(new LabelBuilder(ShapeStrings.Select_Railing_Preset).SetWidth(ShapeUIHelpers.LabelFirstColumnWidth).Build(), selectRailingPresetButtonDropDown);

            #endregion  
            
            #region Bake
            dl.EndBeginVertical(ShapeUIHelpers.SidePanelLayoutPadding, ShapeUIHelpers.SidePanelLayoutSpacing);
            {
                dl.BeginHorizontal();
                {
                    dl.AddSpace(xscale: true);
                    dl.Add(CustomButton.CreateButtonWithIconAndLabel(UI.IconServer.GetBakeIcon(), UIStrings.Bake, HorizontalAlignment.Left, (b) =>
                    {
                        railing.Bake();
                    }, 100), false);
                }
                //Bake Section
                {
                    dl.Add(CustomButton.CreateButtonWithIconAndLabel(UI.IconServer.GetSettingsIcon(), ShapeStrings.Settings, HorizontalAlignment.Left, (b) =>
                    {
                        // `?.IsDeleted == false` is true only when the layer is non-null and not
                        // deleted; a null layer gives null, which does not equal false.
                        bool sweepLayerExists = Runtime.ShapeData.SweepLayer?.IsDeleted == false;
                        bool arrayLayerExists = Runtime.ShapeData.ArrayLayer?.IsDeleted == false;

                        // Shows the stored layer's full path, or the default path that Bake would
                        // create if it ran now.
                        var sweepLayerName = new UI.StringBinding() { Text = sweepLayerExists ? GetLayerFullPathFromLayer(Runtime.ShapeData.SweepLayer) : DefaultSweepBakeLayerPath };
                        var arrayLayerName = new UI.StringBinding() { Text = arrayLayerExists ? GetLayerFullPathFromLayer(Runtime.ShapeData.ArrayLayer) : DefaultArrayBakeLayerPath };
                        var bakeSection = new DynamicLayout() { Padding = 15, Spacing = new Size(15, 8) };
                        bakeSection.BeginVertical(new Padding(0,5), new Size(15, 5));

                        //Header
                        bakeSection.Add(new LabelBuilder(ShapeStrings.Bake_Settings).AddStyle(UI.LabelFont.LabelTextAlignedCenter).Build());
                        bakeSection.Add(new Panel() { Height = 6 });
                        
                        //BakeWithMesh
                        bakeSection.BeginHorizontal();
                        bakeSection.Add(new UI.ToggleSwitch(Runtime.Presets.BakeWithMesh, Settings.Instance.General.SwitchSize.Width, Settings.Instance.General.SwitchSize.Height, 300), false);
                        bakeSection.Add(new LabelBuilder(ShapeStrings.Bake_With_Mesh).SetTextAlignment(Eto.Forms.TextAlignment.Left).SetWidth(100).Build());
                        bakeSection.AddSpace(xscale: true);

                        //Break
                        bakeSection.EndBeginVertical(new Padding(0,0,0,5), new Size(15, 5));
                        bakeSection.Add(new Panel() { Height = 1, BackgroundColor = Settings.Instance.Colors.StrokeColor });
                        bakeSection.EndBeginVertical(null, new Size(15, 5));

                        //ArrayLayer
                        bakeSection.BeginHorizontal();
                        bakeSection.Add(new LabelBuilder(ShapeStrings.Array_Layer + " :").SetTextAlignment(Eto.Forms.TextAlignment.Left).SetWidth(100).Build());
                        bakeSection.Add(new CustomButtonBuilder(new LabelBuilder(arrayLayerName).SetTextAlignment(Eto.Forms.TextAlignment.Center).Build(), null).SetClickAction
                            ((a) =>
                            {
                                // Freezes the enclosing popup while Rhino's modal layer dialog is
                                // open, then gives focus back and unfreezes it.
                                Popup p = a.Parents.Where(x => x is Popup).FirstOrDefault() as UI.Popup;
                                p.Freeze();
                                int layerIndex = -1;
                                bool setCurrent = false;
                                var result = Rhino.UI.Dialogs.ShowSelectLayerDialog(ref layerIndex, ShapeStrings.Select + ShapeStrings.Array_Layer, false, false, ref setCurrent);
                                p.Focus();
                                p.Unfreeze();
                                // A layer index still at -1 means nothing was picked, so the
                                // stored layer and the label stay unchanged.
                                if (layerIndex == -1) return;
                                // Stored in Runtime.ShapeData, so the choice applies to the next
                                // Bake of any railing, not only this one.
                                Runtime.ShapeData.ArrayLayer = Rhino.RhinoDoc.ActiveDoc.Layers.FindIndex(layerIndex);
                                arrayLayerName.Text = RhinoCommonHelpers.GetLayerFullPathFromLayer(Runtime.ShapeData.ArrayLayer);
                            }
                            ).Build());


                        //SweepLayer
                        bakeSection.EndBeginVertical(new Padding(0, 5), new Size(15, 5));
                        bakeSection.BeginHorizontal();
                        bakeSection.Add(new LabelBuilder(ShapeStrings.Sweep_Layer + " :").SetTextAlignment(Eto.Forms.TextAlignment.Left).SetWidth(100).Build());
                        bakeSection.Add(new CustomButtonBuilder(new LabelBuilder(sweepLayerName).SetTextAlignment(Eto.Forms.TextAlignment.Center).Build(), null).SetClickAction
                            ((b) =>
                            {
                                Popup p = b.Parents.Where(x => x is Popup).FirstOrDefault() as UI.Popup;
                                p.Freeze();
                                int layerIndex = -1;
                                bool setCurrent = false;
                                var result = Rhino.UI.Dialogs.ShowSelectLayerDialog(ref layerIndex, ShapeStrings.Select + ShapeStrings.Sweep_Layer, false, false, ref setCurrent);
                                p.Focus();
                                p.Unfreeze();
                                if (layerIndex == -1) return;
                                // Same flow as the array layer button, but writes the shared sweep
                                // layer.
                                Runtime.ShapeData.SweepLayer = Rhino.RhinoDoc.ActiveDoc.Layers.FindIndex(layerIndex);
                                sweepLayerName.Text = RhinoCommonHelpers.GetLayerFullPathFromLayer(Runtime.ShapeData.SweepLayer);
                            }
                            ).Build());

                        bakeSection.EndVertical();


                        // The whole settings layout goes in as one control in a drop-down anchored
                        // to the settings button.
                        var bakeDropDown = Popup.CreateDropDown(b, new ObservableCollection<Control>() { bakeSection }, 1, null, null, new Padding(0), Settings.Instance.Colors.PopupBackgroundColor);
                        bakeDropDown.HeaderHeight = 40;
                        bakeDropDown.Width = 350;
                        bakeDropDown.Show();
                    }, 100), false);
                }
            }
            #endregion

        }

        /// <summary>
        /// Builds both lists from ModifiedCurve when it is set, otherwise from the original curve
        /// geometry. The bounding box is the union of sweep and array Breps together.
        /// </summary>
        public void UpdatePreview()
        {
            SweepBreps = SelectedPreset.GetSweepPreviewBreps(ModifiedCurve ?? CustomCurve.CurveGeometry);
            ArrayBreps = SelectedPreset.GetArrayPreviewBreps(ModifiedCurve ?? CustomCurve.CurveGeometry);
            var allbreps = new List<Brep>();
            allbreps.AddRange(SweepBreps);
            allbreps.AddRange(ArrayBreps);
            BoundingBox = Geometry.GetBoundingBoxUnion(allbreps);
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Names the new railing with ShapeStrings.Railing followed by the next unique index
        /// computed over all existing features, then attaches the given curve object through
        /// ReplaceCurve.
        /// </summary>
        public static void CreateFeatureFromCurveObject(Rhino.DocObjects.CurveObject curveObject)
        {
            new Railing() { Name = new UI.StringBinding() { Text = $"{ShapeStrings.Railing} {ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.GetAllFeatureBases().ToArray())}" } }.ReplaceCurve(curveObject);
        }

        public void Bake()
        {
            // Returns when there is nothing to bake, before any layer or group is created.
            if (ArrayBreps.Count == 0 && SweepBreps.Count == 0) return;
            bool sweepLayerExists = Runtime.ShapeData.SweepLayer?.IsDeleted == false;
            bool arrayLayerExists = Runtime.ShapeData.ArrayLayer?.IsDeleted == false;

            // A missing or deleted layer is recreated from its default path with the preset color
            // and stored back as the shared layer.
            if (!sweepLayerExists)
            {
                Runtime.ShapeData.SweepLayer = CreateLayerFromString(DefaultSweepBakeLayerPath, Runtime.Presets.Colors.SweepColor);
            }
            if (!arrayLayerExists)
            {
                Runtime.ShapeData.ArrayLayer = CreateLayerFromString(DefaultArrayBakeLayerPath, Runtime.Presets.Colors.ArrayColor);
            }

            // The group is named after the curve's Id string. FindName then looks it up by that
            // name, so objects from repeated bakes of the same curve end up in the same named
            // group.
            var new_guid = CustomCurve.Id;
            var group_exists = Rhino.RhinoDoc.ActiveDoc.Groups.Add(new_guid.ToString());
            var a = Rhino.RhinoDoc.ActiveDoc.Groups.FindName(new_guid.ToString());

            #region SweepBreps
            List<Guid> sweepGuids = new List<Guid>();
            var attSweep = new Rhino.DocObjects.ObjectAttributes
            {
                LayerIndex = Runtime.ShapeData.SweepLayer.Index,
            };

            foreach (var brep in SweepBreps)
            {
                Guid new_id = Guid.Empty;
                // With BakeWithMesh on, each Brep is meshed with density 0.5 and the model's
                // absolute tolerance as minimum edge length. Every mesh returned is added as its
                // own object.
                if (Runtime.Presets.BakeWithMesh.Active)
                    foreach (var mesh in Mesh.CreateFromBrep(brep, new MeshingParameters(0.5, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)))
                    {
                        new_id = Rhino.RhinoDoc.ActiveDoc.Objects.Add(mesh, attSweep);
                        sweepGuids.Add(new_id);
                    }
                else
                {
                    new_id = Rhino.RhinoDoc.ActiveDoc.Objects.Add(brep, attSweep);
                    sweepGuids.Add(new_id);
                }

            }
            // Sweep objects get their own unnamed group and also join the curve's named group, so
            // they can be picked as a set or together with the array objects.
            Rhino.RhinoDoc.ActiveDoc.Groups.Add(sweepGuids);
            Rhino.RhinoDoc.ActiveDoc.Groups.AddToGroup(a.Index, sweepGuids);
            #endregion

            #region ArrayBreps
            List<Guid> arrayGuids = new List<Guid>();
            var attArray = new Rhino.DocObjects.ObjectAttributes
            {
                LayerIndex = Runtime.ShapeData.ArrayLayer.Index,
            };
            Guid arrayId = Guid.Empty;
            foreach (var brep in ArrayBreps)
            {
                if (Runtime.Presets.BakeWithMesh.Active)
                    foreach (var mesh in Mesh.CreateFromBrep(brep, new MeshingParameters(0.5, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)))
                    {
                        arrayId = Rhino.RhinoDoc.ActiveDoc.Objects.Add(mesh, attArray);
                        arrayGuids.Add(arrayId);
                    }
                else
                {
                    arrayId = Rhino.RhinoDoc.ActiveDoc.Objects.Add(brep, attArray);
                    arrayGuids.Add(arrayId);
                }

            }
            // Same grouping as the sweep objects: one group of their own, then membership in the
            // curve's named group.
            Rhino.RhinoDoc.ActiveDoc.Groups.Add(arrayGuids);
            Rhino.RhinoDoc.ActiveDoc.Groups.AddToGroup(a.Index, arrayGuids);
            #endregion

            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Regenerates the preview after the feature's curve is replaced.
        /// </summary>
        internal override void OnReplaced()
        {
            base.OnReplaced();
            UpdatePreview();
        }
        /// <summary>
        /// Regenerates the preview when the feature is added to the document.
        /// </summary>
        internal override void OnAddingToDocument()
        {
            base.OnAddingToDocument();
            UpdatePreview();
        }
        internal override void OnDraw(Rhino.Display.DrawEventArgs e)
        {
            base.OnDraw(e);
            // While ModifiedCurve is set, this override draws nothing of its own beyond what the
            // base draws.
            if (ModifiedCurve == null)
            {
                // Uses the selected color when IsSelected returns 2 or the feature is hovered,
                // otherwise the feature's own color.
                var curveColor = CustomCurve.IsSelected(false) == 2 ? Runtime.Presets.Colors.CurveColorSelected : Color.Color.ToSystemDrawing();
                e.Display.DrawCurve(CustomCurve.CurveGeometry, Hovered ? Runtime.Presets.Colors.CurveColorSelected : curveColor, 3);
                // A hidden feature still draws its curve but skips all preview geometry.
                if (!Visible.Active) return;
                foreach (var item in ArrayBreps)
                {
                    if (item != null) //preview might not be updated yet
                        e.Display.DrawBrepShaded(item, _arrayDisplayMaterial);
                }
                foreach (var item in SweepBreps)
                {
                    if (item != null)
                        e.Display.DrawBrepShaded(item, _sweepDisplayMaterial);
                }
            }
        }


        /// <summary>
        /// Removes each handler before adding it, so repeated calls leave exactly one subscription
        /// per event.
        /// </summary>
        public override void InitiateEventsAndBoundaries()
        {
            base.InitiateEventsAndBoundaries();
            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;
            
                ArrayColor.PropertyChanged -= ArrayColor_PropertyChanged;
                ArrayColor.PropertyChanged += ArrayColor_PropertyChanged;

            
                SweepColor.PropertyChanged -= SweepColor_PropertyChanged;
                SweepColor.PropertyChanged += SweepColor_PropertyChanged;
        }

        /// <summary>
        /// Rebuilds the material so the next draw uses the new sweep color.
        /// </summary>
        private void SweepColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _sweepDisplayMaterial = Display.ConfigureDisplayShadedMaterial(SweepColor.Color.ToSystemDrawing());
        }

        /// <summary>
        /// Rebuilds the material so the next draw uses the new array color.
        /// </summary>
        private void ArrayColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _arrayDisplayMaterial = Display.ConfigureDisplayShadedMaterial(ArrayColor.Color.ToSystemDrawing());
        }

        /// <summary>
        /// On selection, deselects other bindings and fills the railing property panels. On
        /// deselection, hides the feature properties expander only when no feature at all remains
        /// selected.
        /// </summary>
        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Selected.Active)
            {
                ShapeData.DeselectBindingCollection(true, false, true);
                Interface.UpdateRailingPanels(this);

            }
            else
            {
                if (!Runtime.ShapeData.GetAllFeatureBases().Any(x => x.Selected.Active))
                {
                    WelrolorPanel.FeaturePropertiesExpander.Visible = false;
                }
            }
        }

        private void _selectedPreset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdatePreview();
        }
        /// <summary>
        /// Copies only the name, lock state, visibility and a new CurveMatrices instance; the
        /// preset and colors are left at their constructor defaults.
        /// </summary>
        internal override CustomCurveBindableBase CreateDeepCopy()
        {
            Railing f = new Railing();
            f.Name.Text = this.Name.Text;
            f.Locked.Active = this.Locked.Active;
            f.Visible.Active = this.Visible.Active;
            f._textboxEnabled = false;
            if (CurveMatrices != null)
            {
                f.CurveMatrices = new CurveMatrices(this.CurveMatrices);
            }
            return f;
        }

        /// <summary>
        /// Ignores copies that are not Railing objects. When the copy has no CurveMatrices, the
        /// current ones are kept.
        /// </summary>
        internal override void ReadFromDeepCopy(CustomCurveBindableBase deepCopy)
        {
            if (deepCopy is Railing f)
            {
                Name.Text = f.Name.Text;
                Locked.Active = f.Locked.Active;
                Visible.Active = f.Visible.Active;
                if (f.CurveMatrices != null)
                {
                    this.CurveMatrices = new CurveMatrices(f.CurveMatrices);
                }
                ResetTextBox();
            }
        }
    }
}
