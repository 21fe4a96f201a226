/*
 * Replaces the static MainPanel with a heads-up popup for the scattering brush settings and shows
 * it. The method disposes the old panel and builds one DynamicLayout of stacked vertical sections:
 * a header with an icon and a title, a thin divider, a hint line, then four labeled rows that each
 * hold a SliderStepper bound to a Scattering value. A PopupBuilder then wraps the layout as a
 * static popup docked to the viewport's bottom-left corner. The popup is pushed down by TopBar and
 * DisplayPanel when both exist, gets the shared EnterHUDControls mouse handler, and is shown.
 */
#region Using

using Rhino;
using Rhino.UI;
using Eto;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.Kernel;

#endregion

namespace Welrolor
{
    using UI;

    #region HUD (Heads Up Display)

    public partial class Interface
    {
        #region HUD Display Features

        public static void ShowScatteringPanel()
        {
            // Dispose of the previous MainPanel
            InterfaceHelpers.DisposeAndClear(ref MainPanel);

            // Set up main panel
            MainPanel = null;

            // The root layout is held to _panelWidth, so every row laid out below shares that
            // width.
            DynamicLayout mainLayout = new DynamicLayout
            {
                // Set a little spacing
                Spacing = new Size(15, 0),

                // Set a little padding
                Padding = new Padding(2, 2),

                // Set up width
                Width = _panelWidth
            };

            // Null xscale and yscale leave this section's scaling to the layout's defaults, and
            // the same holds for every section opened below.
            mainLayout.BeginVertical(  
                  padding:      new Padding(left: 14, top: 7, right: 0, bottom: 0),
                  spacing:      new Size(16, 2),
                  xscale:       null, 
                  yscale:       null);

            // The header row holds the icon and the bold title, both added without horizontal
            // scaling so they keep their own widths.
            mainLayout.BeginHorizontal();

            mainLayout.Add(new ImageView

            { 
                Image = Runtime.Presets.LocalIcons.HUDScatter,
                Size = Settings.Instance.General.SmallIconButtonSize
            }, false);

            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Scatter" })
                    .AddStyle(LabelFont.BoldSmall)
                    .SetTextAlignment(TextAlignment.Left)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetWidth(_labelWidth)
                    .Build(), false
            );

            // A null control with xscale true acts as a stretching spacer, which takes the free
            // width and keeps the icon and title on the left.
            mainLayout.Add(null, true);
            mainLayout.EndHorizontal();

            // Closing the header section and opening a new one in a single call lets the divider
            // get its own padding and spacing.
            mainLayout.EndBeginVertical(
                  padding:      new Padding(left: 4, top: 1, right: 4, bottom: 1),
                  spacing:      new Size(5, 2),
                  xscale:       null,
                  yscale:       null);

            // The 2-pixel empty panel, the 1-pixel panel filled with StrokeColor and a second
            // 2-pixel empty panel together draw a thin rule with equal gaps above and below.
            mainLayout.Add(new Panel
            {
                Height = 2,
            });
            mainLayout.Add(new Panel
            {
                Height = 1,
                BackgroundColor = Settings.Instance.Colors.StrokeColor
            });
            mainLayout.Add(new Panel
            {
                Height = 2,
            });

            mainLayout.EndBeginVertical(
                  padding:      new Padding(left: 0, top: 1, right: 4, bottom: 1),
                  spacing:      new Size(5, 2),
                  xscale:       null,
                  yscale:       null);

            mainLayout.BeginHorizontal();

            // Initialize SliderStepper
            SliderStepper sizeSlider = new SliderStepperBuilder(Scattering.BrushSize)
                .SetHeight(_sliderHeight)
                .SetDisplayUnit(Runtime.DocumentUnit, false)
                .SetDecimalPlaces(2)
                .Build();

            SliderStepper strengthSlider = new SliderStepperBuilder(Scattering.BrushStrength)
                .SetHeight(_sliderHeight)
                .SetDecimalPlaces(1)
                .Build();

            SliderStepper rotationJitterSlider = new SliderStepperBuilder(Scattering.RotationJitter)
                .SetHeight(_sliderHeight)
                .SetDecimalPlaces(0)
                .Build();

            SliderStepper scalingJitterSlider = new SliderStepperBuilder(Scattering.ScalingJitter)
                .SetHeight(_sliderHeight)
                .SetDecimalPlaces(0)
                .Build();


            // This centered hint sits in its own section above the slider rows.
            mainLayout.Add(new LabelBuilder("Press Alt to call Brush Widget!")
                .AddStyle(LabelFont.InputSmall)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(TextAlignment.Center)
                .SetWidth(_labelWidth)
                .Build()
            );

            // Each slider row gets its own vertical section with a 1-pixel vertical spacing, which
            // packs the rows more tightly than the 2 used above.
            mainLayout.EndBeginVertical(
                  padding:      new Padding(left: 0, top: 1, right: 4, bottom: 1),
                  spacing:      new Size(5, 1),
                  xscale:       null,
                  yscale:       null);

            mainLayout.BeginHorizontal();

            // Every row label is right-aligned at _labelWidth, so the four sliders start at the
            // same x position.
            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Size" })
               .AddStyle(LabelFont.InputSmall)
               .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
               .SetTextAlignment(TextAlignment.Right)
               .SetWidth(_labelWidth)
               .Build()
            );


            mainLayout.Add(sizeSlider);

            mainLayout.EndHorizontal();

            mainLayout.EndBeginVertical(
                  padding:      new Padding(left: 0, top: 1, right: 4, bottom: 1),
                  spacing:      new Size(5, 1),
                  xscale:       null,
                  yscale:       null);

            mainLayout.BeginHorizontal();

            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Strength" })
               .AddStyle(LabelFont.InputSmall)
               .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
               .SetTextAlignment(TextAlignment.Right)
               .SetWidth(_labelWidth)
               .Build()
            );

            mainLayout.Add(strengthSlider);

            mainLayout.EndHorizontal();

            mainLayout.EndBeginVertical(
                  padding:      new Padding(left: 0, top: 1, right: 4, bottom: 1),
                  spacing:      new Size(5, 1),
                  xscale:       null,
                  yscale:       null);

            mainLayout.BeginHorizontal();

            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Rotation" })
               .AddStyle(LabelFont.InputSmall)
               .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
               .SetTextAlignment(TextAlignment.Right)
               .SetWidth(_labelWidth)
               .Build()
            );

            mainLayout.Add(rotationJitterSlider);

            mainLayout.EndHorizontal();

            mainLayout.EndBeginVertical(
                  padding:      new Padding(left: 0, top: 1, right: 4, bottom: 1),
                  spacing:      new Size(5, 1),
                  xscale:       null,
                  yscale:       null);

            mainLayout.BeginHorizontal();

            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Scaling" })
               .AddStyle(LabelFont.InputSmall)
               .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
               .SetTextAlignment(TextAlignment.Right)
               .SetWidth(_labelWidth)
               .Build()
            );

            mainLayout.Add(scalingJitterSlider);

            mainLayout.EndHorizontal();

            // This closes the last slider section, which brings the layout back to the root level
            // before the filler is added.
            mainLayout.EndVertical();

            // A null control with yscale true adds a vertical filler at the bottom that takes any
            // extra height, so the rows stay packed at the top.
            mainLayout.Add(null, null, true);

            // Main Panel
            PopupBuilder builder = new PopupBuilder(mainLayout)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorDark)
                .SetBorderColor(Eto.Drawing.Colors.Transparent)
                .AddRoundCorners(8f)
                .DockToViewport().SetStatic().SetPosition(PopupPosition.BottomLeft);

            // The offset needs the heights of both bars, so it is applied only when both exist. If
            // either is null, the popup sits at the plain bottom-left position.
            if (TopBar == null || DisplayPanel == null)
            {
                MainPanel = builder.Build();
            }
            else
            {
                // The vertical offset is the sum of the two bar heights. For example, a 40-pixel
                // TopBar and a 120-pixel DisplayPanel give an offset of (0, 160).
                MainPanel = builder.SetOffset(new Point(0, TopBar.Height + DisplayPanel.Height)).Build();
            }

            // Removing the handler before adding it means EnterHUDControls is attached at most
            // once to this panel instance.
            MainPanel.MouseEnter -= EnterHUDControls;
            MainPanel.MouseEnter += EnterHUDControls;
            MainPanel.Show(true);
        }

        #endregion
    }

    #endregion
}
