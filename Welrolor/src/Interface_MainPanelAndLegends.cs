/*
 * Manages three popups docked to the viewport: the main panel, the properties panel and an
 * analysis legend. Each popup is offset vertically by the height and offset of the one before it,
 * so they stack. The legend is rebuilt from the first terrain's analysis type. Cut and fill gets a
 * summary in cubic meters, and every other type gets a gradient bar chart. Property-panel syncs
 * and legend updates are merged through queued flags and AsyncInvoke, and a panel sync waits for
 * Rhino idle while the app is busy. The properties panel's height is fitted to its measured
 * content, then fitted again on a timer until the height settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using static Welrolor.Runtime;
using Rhino;
using Rhino.Geometry;

namespace Welrolor
{
    public partial class Interface
    {
        /// <summary>
        /// Builds the cut and fill legend: a header, a net-volume line and a bar chart of cut
        /// versus fill. An existing Legend popup gets this layout swapped in; a new popup is
        /// created only when PropertiesPanel exists.
        /// </summary>
        static void UpdateCutFillLegend(Terrain terrain)
        {
            double dUnitScale;
            // dUnitScale is the length in meters of one document unit, so volumes scale by its
            // cube. In millimeters the factor is 0.001 and the cube is 1e-9, so a cut of 2e9 mm³
            // becomes 2 m³.
            UI.Units.ConvertUnit(1.0, Runtime.DocumentUnit.Unit, UI.Unit.Meters, out dUnitScale);
            double dScale3 = dUnitScale * dUnitScale * dUnitScale;
            double dCutVolumeM3 = terrain.CutVolume * dScale3;
            double dFillVolumeM3 = terrain.FillVolume * dScale3;
            double dNetM3 = dCutVolumeM3 - dFillVolumeM3;

            string sNetText;
            // A net under half a cubic meter either way reads as balanced. Cut 10.3 and fill 10.0
            // give 0.3, which is Balanced. Cut 12 and fill 10 give a Surplus of 2. Cut 10 and fill
            // 12 give -2, which is negated so the Deficit shows a positive amount.
            if (Math.Abs(dNetM3) < 0.5) sNetText = "Balanced";
            else if (dNetM3 > 0) sNetText = "Surplus:  " + CutFillBarChart.FormatVolume(dNetM3);
            else sNetText = "Deficit:  " + CutFillBarChart.FormatVolume(-dNetM3);

            DynamicLayout layout = new DynamicLayout() { Width = 265 };

            // This local function captures layout, so the first creation and the retry after a
            // failed Show build the same popup. The offset reads PropertiesPanel's X, and its
            // height plus its Y, so the legend stacks past the properties panel.
            UI.Popup BuildLegendPopup() => new UI.PopupBuilder(layout)
                .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorDark)
                .SetBorderColor(Eto.Drawing.Colors.Transparent)
                .AddRoundCorners(6f)
                .DockToViewport()
                .SetPosition(UI.PopupPosition.BottomLeft)
                .SetStatic()
                .SetOffset(new Eto.Drawing.Point(PropertiesPanel.Offset.X,
                    PropertiesPanel.Height + PropertiesPanel.Offset.Y))
                .Build();

            // Header row: an icon and a bold title, then a null cell that stretches and pushes
            // both to the left.
            layout.BeginVertical(new Padding(14, 7, 0, 0), new Size(16, 2));
            layout.BeginHorizontal();
            layout.Add(new ImageView()
            {
                Image = Runtime.Presets.LocalIcons.HUDCustom,
                Size = UI.Settings.Instance.General.SmallIconButtonSize
            }, false);
            layout.Add(new UI.LabelBuilder(new UI.StringBinding() { Text = "Cut & Fill Analysis" })
                .AddStyle(UI.LabelFont.SmallBold)
                .SetTextAlignment(TextAlignment.Left)
                .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                .Build(), false);
            layout.Add(null, true);
            layout.EndHorizontal();

            // Separator: a 2 px spacer, a 1 px line in the stroke color, and another 2 px spacer.
            layout.EndBeginVertical(new Padding(4, 1), new Size(5, 2));
            layout.Add(new Panel() { Height = 2 });
            layout.Add(new Panel() { Height = 1, BackgroundColor = UI.Settings.Instance.Colors.StrokeColor });
            layout.Add(new Panel() { Height = 2 });

            layout.EndBeginVertical(new Padding(10, 2, 10, 0), new Size(5, 2));
            layout.Add(new UI.LabelBuilder(new UI.StringBinding() { Text = sNetText })
                .AddStyle(UI.LabelFont.Medium)
                .SetTextAlignment(TextAlignment.Center)
                .SetTextColor(UI.Settings.Instance.Colors.TextOnPanelColor)
                .Build());

            layout.EndBeginVertical(new Padding(8, 2, 8, 8), new Size(5, 2));
            // The chart gets the cubic-meter volumes and the terrain's own cut and fill colors. A
            // width of 245 plus the 8 px side paddings fits inside the 265 px layout.
            layout.Add(new CutFillBarChart(dCutVolumeM3, dFillVolumeM3,
                terrain.CutVolumeColor.Color, terrain.FillVolumeColor.Color) { Width = 245, Height = 110 });
            layout.EndVertical();


            // A live popup only has its content replaced. Without PropertiesPanel no popup is
            // built, because the offset depends on it, and the legend stays absent.
            if (Legend != null)
            {
                Legend.UpdateContent(layout);
            }
            else if (PropertiesPanel != null)
            {
                Legend = BuildLegendPopup();
            }

            // Show runs only when the popup is hidden. If Show throws, a new popup is built from
            // the same layout and shown. Focus then goes back to the Rhino main window.
            if (Legend != null && !Legend.Visible)
            {
                try
                {
                    Legend.Show(true);
                }
                catch
                {
                    Legend = BuildLegendPopup();
                    Legend.Show(true);
                }

                RhinoApp.SetFocusToMainWindow();
            }
        }

        /// <summary>
        /// Turns per-vertex sunlight ratios into one hours-per-day value per triangle, plus a
        /// weight equal to the triangle's area in plan. The chart uses these weights. The results
        /// are cached against the ratio array reference and the hours value.
        /// </summary>
        static void GetSunlightLegendValues(Mesh mesh, float[] ratios, float hoursPerDay,
            out float[] values, out float[] weights)
        {
            // Same ratio buffer + same hours-per-day → cached values.
            if (ratios == _sunLegendRatios && hoursPerDay == _sunLegendHoursPerDay)
            {
                values = _sunLegendValues;
                weights = _sunLegendWeights;
                return;
            }

            // Capacity assumes two triangles per quad. Degenerate triangles are skipped later, so
            // the lists can end up shorter.
            int iMeshFaceCount = mesh.Faces.TriangleCount + (2 * mesh.Faces.QuadCount);
            var valueList = new List<float>(iMeshFaceCount);
            var weightList = new List<float>(iMeshFaceCount);

            void AddTriangle(int faceA, int faceB, int faceC)
            {
                Point3d pointA = mesh.Vertices.Point3dAt(faceA);
                Point3d pointB = mesh.Vertices.Point3dAt(faceB);
                Point3d pointC = mesh.Vertices.Point3dAt(faceC);
                // This is twice the triangle's area projected onto the XY plane, from the Z part
                // of the cross product. Abs makes the winding direction irrelevant. For A(0,0),
                // B(2,0), C(0,3): 2·3 − 0·0 = 6, so the weight is 3.
                double areaTwice = Math.Abs((pointB.X - pointA.X) * (pointC.Y - pointA.Y) -
                    (pointB.Y - pointA.Y) * (pointC.X - pointA.X));

                // The negated test rejects zero and NaN, so faces with no plan area, such as
                // vertical ones, add no value and no weight.
                if (!(areaTwice > 0)) return;

                // ratios is indexed by vertex index. The three vertex ratios are averaged and
                // clamped to 0–1. Ratios 0.2, 0.5 and 0.8 with 10 hours per day give 0.5, which is
                // 5 h.
                float ratio = Math.Max(0f, Math.Min(1f, (ratios[faceA] + ratios[faceB] + ratios[faceC]) / 3f));
                valueList.Add(ratio * hoursPerDay);
                weightList.Add((float)(0.5 * areaTwice));
            }

            foreach (MeshFace face in mesh.Faces)
            {
                // A quad A,B,C,D is split into triangles ABC and CDA along its C–A diagonal.
                AddTriangle(face.A, face.B, face.C);

                if (face.IsQuad)
                    AddTriangle(face.C, face.D, face.A);
            }

            // The cache is written only after the full pass. The arrays returned are the cached
            // ones, so a caller that changes them also changes later cache hits.
            _sunLegendRatios = ratios;
            _sunLegendHoursPerDay = hoursPerDay;
            _sunLegendValues = values = valueList.ToArray();
            _sunLegendWeights = weights = weightList.ToArray();
        }

        /// <summary>
        /// Merges bursts of calls into one deferred rebuild. While a rebuild is queued, later calls
        /// return at once. The flag is cleared at the start of the callback, so a call made during
        /// the rebuild queues another. If AsyncInvoke itself throws, the rebuild runs on the spot.
        /// Errors inside the queued rebuild are swallowed.
        /// </summary>
        public static void UpdateLegend()
        {
            if (_legendUpdateQueued) return;
            _legendUpdateQueued = true;
            try
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    _legendUpdateQueued = false;
                    try { UpdateLegendCore(); }
                    catch { }
                });
            }
            catch
            {
                _legendUpdateQueued = false;
                UpdateLegendCore();
            }
        }

        /// <summary>
        /// Reads only the first terrain. The legend is hidden when there is no terrain or no
        /// analysis. Cut and fill goes to its own builder. Every other handled type picks a
        /// gradient binding, value range, unit, precision and sample values for a BarChartLegend.
        /// </summary>
        static void UpdateLegendCore()
        {
            if (!Runtime.ShapeData.Terrain.Any())
            {
                Legend?.Hide(false);
                return;
            }

            Terrain terrain = Runtime.ShapeData.Terrain[0] as Terrain;
            if (terrain.Analysis == AnalysisType.None)
            {
                Legend?.Hide(false);
                return;
            }

            if (terrain.Analysis == AnalysisType.CutAndFill)
            {
                UpdateCutFillLegend(terrain);
                return;
            }

            // Defaults for the switch below: two decimals, not aspect, no values, no weights and
            // no detail line. Each case overrides only what it needs.
            UI.GradientBinding gradientBinding;
            double dValueMin;
            double dValueMax;
            UI.Unit unitSource;
            UI.Unit? displayUnitOverride = null;
            int iValuePrecision = 2;
            bool bIsAspect = false;
            float[] legendValues = null;
            float[] legendWeights = null;
            string analysisDetailText = null;

            switch (terrain.Analysis)
            {
                // Elevation takes its range and decimals from the gradient's spinners and asks for
                // values in the document unit.
                case AnalysisType.Elevation:
                    gradientBinding = terrain.ElevationGradientControlBinding;
                    dValueMin = gradientBinding.MinValue.CurrentValue;
                    dValueMax = gradientBinding.MaxValue.CurrentValue;
                    unitSource = Runtime.DocumentUnit.Unit;
                    iValuePrecision = (int)gradientBinding.Decimal.CurrentValue;
                    legendValues = terrain.GetLegendAnalysisValues(AnalysisType.Elevation, unitSource);
                    break;

                // Slope values come in the binding's unit, while the labels use the binding's
                // separate display unit.
                case AnalysisType.Slope:
                    gradientBinding = terrain.SlopeGradientControlBinding;
                    unitSource = gradientBinding.Unit;
                    displayUnitOverride = gradientBinding.DisplayUnit;
                    dValueMin = gradientBinding.MinValue.CurrentValue;
                    dValueMax = gradientBinding.MaxValue.CurrentValue;
                    iValuePrecision = (int)gradientBinding.Decimal.CurrentValue;
                    legendValues = terrain.GetLegendAnalysisValues(AnalysisType.Slope, unitSource);
                    break;

                // Aspect is fixed to 0–360 degrees with whole numbers, and bIsAspect tells the
                // chart the scale is angular.
                case AnalysisType.Aspect:
                    gradientBinding = terrain.AspectGradientControlBinding;
                    dValueMin = 0d;
                    dValueMax = 360d;
                    unitSource = UI.Unit.Degrees;
                    iValuePrecision = 0;
                    bIsAspect = true;
                    legendValues = terrain.GetLegendAnalysisValues(AnalysisType.Aspect, unitSource);
                    break;

                case AnalysisType.Sunlight:
                {
                    gradientBinding = terrain.SunlightGradientControlBinding;
                    float totalSunVectorLength = OpenGL.GLShaderBase.GetTotalSunVectorLength();
                    // The month range is inclusive, so months 3 to 5 give 3. With a total
                    // sun-vector length of 36 that is 12 h per day. A count of zero or less gives
                    // 0 hours.
                    int monthCount = (int)(terrain.MonthDurationMax.CurrentValue - terrain.MonthDurationMin.CurrentValue) + 1;
                    float hoursInDay = monthCount > 0 ? totalSunVectorLength / monthCount : 0f;
                    dValueMin = 0d;
                    dValueMax = hoursInDay;
                    unitSource = UI.Unit.Hours;
                    iValuePrecision = 1;

                    // If the GPU readback returns null, legendValues and legendWeights stay null
                    // and the chart gets no samples.
                    float[] gpuRatios = OpenGL.GLShaderBase.ReadSunlightExposureRatios(terrain.WorkingMesh);
                    if (gpuRatios != null)
                        GetSunlightLegendValues(terrain.WorkingMesh, gpuRatios, hoursInDay,
                            out legendValues, out legendWeights);

                    int analysisStart = (int)terrain.HourDurationMin.CurrentValue;
                    // The end hour is forced to at least start plus one, so the label never shows
                    // an empty or reversed window. Start 18 with end 17 shows 18:00–19:00. The 00
                    // format pads 7 to 07.
                    int analysisEnd = Math.Max((int)terrain.HourDurationMax.CurrentValue, analysisStart + 1);
                    analysisDetailText = (terrain.SunlightMode == SunlightMode.Irradiance
                        ? "Avg. full-sun equivalent, h/day"
                        : "Avg. direct sun, h/day") +
                        $"  ({analysisStart:00}:00–{analysisEnd:00}:00)" +
                        $"\nFully exposed: {hoursInDay:0.0} h/day";
                    break;
                }

                // Other analysis types return early and leave the legend unchanged.
                default:
                    return;
            }

            // The title comes from the enum name, so Slope gives "Slope Analysis".
            string sTitle = terrain.Analysis.ToString() + " Analysis";

            {
                // Weights are passed only in the Sunlight case; every other case leaves
                // legendWeights null.
                BarChartLegend barChart = new BarChartLegend(
                    gradientBinding, dValueMin, dValueMax,
                    unitSource, legendValues, iValuePrecision, bIsAspect,
                    displayUnitOverride, legendWeights)
                    { Width = 245, Height = 110 };

                // This uses the same header and separator layout as the cut and fill legend, with
                // the chart placed after the separator.
                DynamicLayout legendPopupLayout = new DynamicLayout() { Width = 265 };

                legendPopupLayout.BeginVertical(new Padding(14, 7, 0, 0), new Size(16, 2));
                legendPopupLayout.BeginHorizontal();
                legendPopupLayout.Add(new ImageView()
                {
                    Image = Runtime.Presets.LocalIcons.HUDCustom,
                    Size = UI.Settings.Instance.General.SmallIconButtonSize
                }, false);
                legendPopupLayout.Add(new UI.LabelBuilder(new UI.StringBinding() { Text = sTitle })
                    .AddStyle(UI.LabelFont.SmallBold)
                    .SetTextAlignment(TextAlignment.Left)
                    .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                    .Build(), false);
                legendPopupLayout.Add(null, true);
                legendPopupLayout.EndHorizontal();

                legendPopupLayout.EndBeginVertical(new Padding(4, 1), new Size(5, 2));
                legendPopupLayout.Add(new Panel() { Height = 2 });
                legendPopupLayout.Add(new Panel() { Height = 1, BackgroundColor = UI.Settings.Instance.Colors.StrokeColor });
                legendPopupLayout.Add(new Panel() { Height = 2 });

                // The detail label is added only for Sunlight, the one case that sets
                // analysisDetailText.
                if (analysisDetailText != null)
                {
                    legendPopupLayout.EndBeginVertical(new Padding(10, 0, 10, 0), new Size(5, 2));
                    legendPopupLayout.Add(new UI.LabelBuilder(new UI.StringBinding() { Text = analysisDetailText })
                        .AddStyle(UI.LabelFont.Medium)
                        .SetTextAlignment(TextAlignment.Center)
                        .SetTextColor(UI.Settings.Instance.Colors.TextOnPanelColor)
                        .Build());
                }

                legendPopupLayout.EndBeginVertical(new Padding(8, 0, 8, 8), new Size(5, 2));
                legendPopupLayout.Add(barChart);
                legendPopupLayout.EndVertical();


                // The same reuse-or-create rule applies as in the cut and fill legend: replace
                // content when Legend exists, and create one only when PropertiesPanel exists.
                if (Legend != null)
                {
                    Legend.UpdateContent(legendPopupLayout);
                }
                else if (PropertiesPanel != null)
                {
                    Legend = new UI.PopupBuilder(legendPopupLayout)
                        .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorDark)
                        .SetBorderColor(Eto.Drawing.Colors.Transparent)
                        .AddRoundCorners(6f)
                        .DockToViewport()
                        .SetPosition(UI.PopupPosition.BottomLeft)
                        .SetStatic()
                        .SetOffset(new Eto.Drawing.Point(PropertiesPanel.Offset.X,
                            PropertiesPanel.Height + PropertiesPanel.Offset.Y))
                        .Build();
                }

                // Shows a hidden legend. If Show throws, a new popup is built from the same layout
                // and shown, then focus goes back to the main window.
                if (Legend != null && !Legend.Visible)
                {
                    try
                    {
                        Legend.Show(true);
                    }
                    catch
                    {
                        Legend = new UI.PopupBuilder(legendPopupLayout)
                            .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorDark)
                            .SetBorderColor(Eto.Drawing.Colors.Transparent)
                            .AddRoundCorners(6f)
                            .DockToViewport()
                            .SetPosition(UI.PopupPosition.BottomLeft)
                            .SetStatic()
                            .SetOffset(new Eto.Drawing.Point(PropertiesPanel.Offset.X,
                                PropertiesPanel.Height + PropertiesPanel.Offset.Y))
                            .Build();
                        Legend.Show(true);
                    }

                    RhinoApp.SetFocusToMainWindow();
                }
            }
        }

        /// <summary>
        /// Rebuilds the main panel content. A visible popup keeps its frame and only swaps content.
        /// Otherwise a new popup is built, offset past the top bar and display panel heights.
        /// Handlers come off the old popup first, so a replaced popup keeps no subscriptions.
        /// </summary>
        public static void CreateMainPanel()
        {
            if (MainPanel != null)
            {
                MainPanel.SizeChanged -= MainPanel_SizeChanged;
                MainPanel.MouseEnter -= EnterHUDControls;
            }

            WelrolorPanel welrolorPanel = new WelrolorPanel();
            // _mainPanelHeight holds the last height seen by MainPanel_SizeChanged, so a rebuilt
            // panel keeps the user's size.
            welrolorPanel.Width = _panelWidth;
            welrolorPanel.Height = _mainPanelHeight;

            if (MainPanel?.Visible == true)
            {
                MainPanel.UpdateContent(welrolorPanel);
            }
            else
            {
                MainPanel = new UI.PopupBuilder(welrolorPanel)
                    .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorDark)
                    .SetBorderColor(Eto.Drawing.Colors.Transparent)
                    .AddRoundCorners(8f)
                    .DockToViewport()
                    .SetStatic()
                    .SetPosition(UI.PopupPosition.BottomLeft)
                    .SetOffset(new Eto.Drawing.Point(0, TopBar.Height + DisplayPanel.Height))
                    .Build();
            }

            // Removing before adding leaves exactly one subscription, whether the popup was reused
            // or is new.
            MainPanel.MouseEnter -= EnterHUDControls;
            MainPanel.MouseEnter += EnterHUDControls;

            MainPanel.SizeChanged -= MainPanel_SizeChanged;
            MainPanel.SizeChanged += MainPanel_SizeChanged;
        }

        /// <summary>
        /// Records the new height and restacks the popups above it. The properties panel moves
        /// first because the legend's offset is computed from the properties panel's updated
        /// offset.
        /// </summary>
        static void MainPanel_SizeChanged(object sender, EventArgs e)
        {
            _mainPanelHeight = MainPanel.Height;

            if (PropertiesPanel?.Visible == true)
            {
                PropertiesPanel.Offset = new Eto.Drawing.Point(MainPanel.Offset.X, MainPanel.Height + MainPanel.Offset.Y);
                PropertiesPanel.UpdateViewportDockedPopUpPosition();
            }

            if (Legend?.Visible == true && PropertiesPanel != null)
            {
                Legend.Offset = new Eto.Drawing.Point(PropertiesPanel.Offset.X, PropertiesPanel.Height + PropertiesPanel.Offset.Y);
                Legend.UpdateViewportDockedPopUpPosition();
            }
        }

        // Autosize the PropertiesPanel popup to its layout. We measure only
        // when the content is actually loaded, then give nested tables/spinners
        // one bounded timer window to settle.
        static void FitPropertiesPanelToContent()
        {
            // The flag stops queuing a second fit while one is pending. It is cleared inside the
            // callback, so later size changes can queue again.
            if (_fitPending) return;
            _fitPending = true;
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                _fitPending = false;
                ApplyPropertiesPanelFit();
                StartSettleWindow();
            });
        }

        /// <summary>
        /// Resets both counters on every call, so each new fit request restarts the settle window.
        /// The timer is created once, and is started only when it is not already running.
        /// </summary>
        static void StartSettleWindow()
        {
            _settleTicks = 0;
            _settleStable = 0;

            if (_settleTimer == null)
            {
                _settleTimer = new Eto.Forms.UITimer
                {
                    Interval = SettleIntervalSeconds
                };
                _settleTimer.Elapsed += SettleTimer_Elapsed;
            }

            if (!_settleRunning)
            {
                _settleRunning = true;
                _settleTimer.Start();
            }
        }

        /// <summary>
        /// Each tick fits again and counts ticks in a row where the target height stayed the same.
        /// The timer stops after SettleStableTicks stable ticks or SettleMaxTicks ticks in total.
        /// </summary>
        static void SettleTimer_Elapsed(object sender, EventArgs e)
        {
            _settleTicks++;
            int previousTarget = _lastFitTarget;
            ApplyPropertiesPanelFit();

            if (_lastFitTarget == previousTarget)
                _settleStable++;
            else
                _settleStable = 0;

            // About 0.75s is enough for the common nested-panel settle
            // without making popup corrections feel sluggish.
            if (_settleStable >= SettleStableTicks || _settleTicks >= SettleMaxTicks)
            {
                _settleTimer.Stop();
                _settleRunning = false;
            }
        }

        /// <summary>
        /// Uses the larger of the popup content's preferred height and the rows layout's preferred
        /// height, each measured only once loaded, then adds PropertiesPanelChrome. A content
        /// height of 312.4 rounds up to 313 before the chrome is added.
        /// </summary>
        static void ApplyPropertiesPanelFit()
        {
            var popup = PropertiesPanel;
            if (popup == null || popup.IsDisposed || popup.WasClosed) return;

            double layoutHeightF = 0.0;
            var content = popup.Content;
            if (content != null && !content.IsDisposed && content.Loaded)
                layoutHeightF = content.GetPreferredSize().Height;

            var rowsLayout = _propertiesLayout;
            if (rowsLayout != null && !rowsLayout.IsDisposed && rowsLayout.Loaded)
            {
                float rowsHeightF = rowsLayout.GetPreferredSize().Height;
                if (rowsHeightF > layoutHeightF) layoutHeightF = rowsHeightF;
            }
            // If nothing loaded could be measured, the height is left alone and _lastFitTarget is
            // not changed.
            if (layoutHeightF <= 0) return;

            int newHeight = (int)Math.Ceiling(layoutHeightF) + PropertiesPanelChrome;
            // The target is recorded even when the height already matches, so the settle timer can
            // count a stable tick.
            _lastFitTarget = newHeight;
            if (popup.Height == newHeight) return;

            popup.Height = newHeight;
            if (popup.Visible) popup.UpdateViewportDockedPopUpPosition();
        }

        /// <summary>
        /// Every size or load event sends work through the merged FitPropertiesPanelToContent.
        /// </summary>
        static void PropertiesContent_SizeChanged(object sender, EventArgs e) => FitPropertiesPanelToContent();
        static void PropertiesContent_LoadComplete(object sender, EventArgs e) => FitPropertiesPanelToContent();
        static void PropertiesPanel_ViewModified(object sender, UI.ViewModifiedEventArgs e)
        {
            // Only view changes flagged as a resize trigger a refit.
            if (e.Resized)
                FitPropertiesPanelToContent();
        }
        static void LayoutSizeChangedSync(object sender, EventArgs e) => FitPropertiesPanelToContent();
        static void RowsLayout_SizeChanged(object sender, EventArgs e) => FitPropertiesPanelToContent();
        static void ExpanderSizeChangedSync(object sender, EventArgs e) => FitPropertiesPanelToContent();

        public static void ResetPanels()
        {
            // Releases only when the count is 0, so this call raises the count by one at most.
            if (_panelSemaphore.CurrentCount < 1) _panelSemaphore.Release();
        }

        // ---------------------------------------------------------
        // Property-panel sync — the hooks that callers use INSTEAD of
        // manipulating PropertiesPanel directly. These helpers own the
        // cheap state transitions and DEFER the create/close work to
        // the UI loop or to idle.
        // ---------------------------------------------------------

        internal static void NotifySelectionChanged(ObjectBase objectBase)
        {
            // The object is remembered only while its selection is active. A deselect still
            // triggers a sync, so the panel can move to another target or close.
            if (objectBase != null && objectBase.Selected != null && objectBase.Selected.Active)
                _lastSelectedObject = objectBase;

            RequestPropertyPanelSync();
        }

        internal static void RequestPropertyPanelSync()
        {
            if (_panelSyncQueued) return;
            _panelSyncQueued = true;
            // If AsyncInvoke throws, the flag is cleared so a later request can try again. No sync
            // runs on the spot here.
            try { Eto.Forms.Application.Instance.AsyncInvoke(RunPropertyPanelSync); }
            catch { _panelSyncQueued = false; }
        }

        // Called when an object is replaced by a new one, so the last
        // selection and the panel binding follow the replacement.
        internal static void NotifyBindingReplaced(ObjectBase oldObject, ObjectBase newObject)
        {
            if (oldObject == null || newObject == null || oldObject == newObject) return;
            if (_lastSelectedObject == oldObject) _lastSelectedObject = newObject;

            // Whether the panel showed the old object is read before rebinding. The Tag then moves
            // to the new object, so PropertyPanelShows matches the replacement.
            bool panelShowsOld = PropertiesPanel != null && PropertiesPanel.Tag == oldObject;
            RebindPropertyPanel(oldObject, newObject);
            if (panelShowsOld && PropertiesPanel != null) PropertiesPanel.Tag = newObject;

            // Outliner refreshes are merged the same way as the other queued updates. Errors are
            // swallowed.
            if (_outlinerRefreshQueued) return;
            _outlinerRefreshQueued = true;
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                // WelrolorPanel can be closed (and its ScrollablePanel disposed)
                // between queueing and running.
                _outlinerRefreshQueued = false;
                try { WelrolorPanel.ScrollablePanel?.RefreshContent(); }
                catch { }
            });
        }

        internal static void RebuildPropertyPanelAfterUndo()
        {
            // Clearing both the Tag and the current selection makes PropertyPanelShows false for
            // every target, so the next sync rebuilds the panel.
            if (PropertiesPanel != null) PropertiesPanel.Tag = null;
            CurrentSelectedObjectBase = null;
            RequestPropertyPanelSync();
        }

        internal static bool PropertyPanelShows(ObjectBase target)
        {
            var popup = PropertiesPanel;
            if (popup == null || target == null) return false;
            // A disposed or closed popup never counts as showing anything, even when its Tag still
            // matches.
            if (popup.IsDisposed || popup.WasClosed) return false;
            if (popup.Tag != target) return false;
            return CurrentSelectedObjectBase == target;
        }

        internal static void ClosePropertiesPanel()
        {
            var popup = PropertiesPanel;
            // The field is cleared before the popup is retired. CloseOrphanedPropertyPanels then
            // removes every remaining tracked popup, since none can match a null PropertiesPanel.
            PropertiesPanel = null;
            CurrentSelectedObjectBase = null;
            if (popup != null) _propertyPopups.Remove(popup);
            RetirePopup(popup);
            CloseOrphanedPropertyPanels();
        }

        static void RunPropertyPanelSync()
        {
            _panelSyncQueued = false;

            // While Busy or while the semaphore is held, the sync waits for Rhino idle, up to
            // PanelSyncMaxDeferrals times. After that it releases the semaphore and runs anyway.
            // The counter resets whenever a sync goes ahead.
            if ((Busy || _panelSemaphore.CurrentCount < 1)
                && _panelSyncDeferrals < PanelSyncMaxDeferrals)
            {
                _panelSyncDeferrals++;
                WaitForIdleThenSync();
                return;
            }

            _panelSyncDeferrals = 0;
            if (_panelSemaphore.CurrentCount < 1) ResetPanels();

            try { SyncPropertyPanelNow(); }
            catch (Exception) { }
        }

        static void WaitForIdleThenSync()
        {
            // The idle handler is attached at most once per wait.
            if (_panelSyncWaitingForIdle) return;
            _panelSyncWaitingForIdle = true;
            RhinoApp.Idle += PropertyPanelSync_Idle;
        }

        static void PropertyPanelSync_Idle(object sender, EventArgs e)
        {
            // The handler detaches itself first, so each wait triggers one attempt, and that
            // attempt may defer again.
            RhinoApp.Idle -= PropertyPanelSync_Idle;
            _panelSyncWaitingForIdle = false;
            RunPropertyPanelSync();
        }

        static void SyncPropertyPanelNow()
        {
            // Syncs only in Edit mode with a visible main panel. A null target closes the panel,
            // and a target already shown is left as is.
            if (_currentDisplayMode != DisplayMode.Edit) return;
            if (MainPanel == null || !MainPanel.Visible) return;

            ObjectBase target = ResolvePropertyPanelTarget();
            if (target == null) { ClosePropertiesPanel(); return; }
            if (PropertyPanelShows(target)) return;

            CreateOrUpdatePropertyPanel(target);
        }

        /// <summary>
        /// Picks the target in this order: the last selected live feature, the current one, the
        /// first selected live feature in shape-data order, and finally the first terrain, which
        /// may be null.
        /// </summary>
        static ObjectBase ResolvePropertyPanelTarget()
        {
            if (_lastSelectedObject is FeatureBase last && IsSelectedLiveFeature(last))
                return last;
            if (CurrentSelectedObjectBase is FeatureBase current && IsSelectedLiveFeature(current))
                return current;

            foreach (FeatureBase f in Runtime.ShapeData.GetAllFeatureBases())
            {
                if (IsSelectedLiveFeature(f)) return f;
            }
            return Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain;
        }

        static bool IsSelectedLiveFeature(FeatureBase feature)
        {
            // A feature counts as live when its selection is active and its custom curve is
            // neither deleted nor disposed. An exception from those checks counts as not live.
            if (feature == null || feature.Selected == null || !feature.Selected.Active) return false;
            CustomCurve cc = feature.CustomCurve;
            if (cc == null) return false;
            try
            {
                if (cc.IsDeleted || cc.Disposed) return false;
            }
            catch { return false; }
            // The feature must also still be in the shape data, found by reference equality.
            foreach (FeatureBase f in Runtime.ShapeData.GetAllFeatureBases())
            {
                if (f == feature) return true;
            }
            return false;
        }

        static UI.Popup AdoptLivePropertyPopup()
        {
            // Scans newest first, so the most recently added live popup wins. Null entries and
            // popups that throw on inspection are skipped.
            for (int i = _propertyPopups.Count - 1; i >= 0; i--)
            {
                var popup = _propertyPopups[i];
                if (popup == null) continue;
                bool live;
                try { live = !popup.IsDisposed && !popup.WasClosed; }
                catch { live = false; }
                if (live) return popup;
            }
            return null;
        }

        static void CloseOrphanedPropertyPanels()
        {
            // Goes backwards so RemoveAt does not skip entries. Every entry except the current
            // PropertiesPanel, null entries included, is removed and retired.
            for (int i = _propertyPopups.Count - 1; i >= 0; i--)
            {
                var popup = _propertyPopups[i];
                if (popup == null || popup != PropertiesPanel)
                {
                    _propertyPopups.RemoveAt(i);
                    RetirePopup(popup);
                }
            }
        }

        static void RetirePopup(UI.Popup popup)
        {
            if (popup == null) return;
            // Closing and disposing are guarded separately, so a failed close still tries to
            // dispose. The ref clears only this local copy, not the caller's variable.
            try { if (!popup.IsDisposed && !popup.WasClosed) popup.Close(); }
            catch { }
            try { InterfaceHelpers.DisposeAndClear(ref popup); }
            catch { }
        }
    }
}
