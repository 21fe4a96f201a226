/*
 * A shared palette of public, writable colour fields for the UI, grouped by use (curves,
 * highlights, terrain mesh, labels). It holds System.Drawing colours plus a few OpenGL.Vec4 values
 * for the same terrain tones. Several fields repeat another field's value under a second name.
 * Each of those is a separate field, so editing one does not change its twin.
 */
using System.Drawing;

namespace Welrolor
{
    /// <summary>
    /// Central colour palette for Welrolor's UI.
    /// </summary>
    public class Colors
    {
        // -- Curves --
        public Color CurveColor = Color.FromArgb(20, 20, 20);              // Primary curve color (dark)
        /// <summary>
        /// Selected and hovered curves share the same yellow, so the two states look alike unless
        /// one of these values is changed.
        /// </summary>
        public Color CurveColorSelected = Color.FromArgb(255, 255, 0);     // Curve color when selected (high contrast yellow)
        public Color CurveColorHovered = Color.FromArgb(255, 255, 0);      // Curve color on hover
        public Color ArrayColor = Color.FromArgb(195, 162, 124);
        public Color SweepColor = Color.FromArgb(103, 22, 22);
        /// <summary>
        /// The four-argument FromArgb takes alpha first, so this value has alpha 0 and blue 255.
        /// </summary>
        public Color StrokeColor = Color.FromArgb(0, 0, 0, 255);
        public Color HUDIconColor = Color.FromArgb(255, 255, 255);
        public Color PanelIconColor = Color.FromArgb(0, 0, 0);
        public Color TextHighlightColor = Color.FromArgb(54, 103, 178);
        public Color ContourColor = Color.FromArgb(100, 100, 100);
        public Color CurveSegmentHighlightCursorColor = Color.FromArgb(190, 128, 43);
        public Color CurveSegmentHighlight = Color.FromArgb(248, 167, 0);
        public Color CurveSegmentHighlightLighter = Color.FromArgb(248, 210, 184);
        public Color CurveSegmentHighlightAtRest = Color.FromArgb(40, 40, 40);
        public Color CurveHoverAdjacentColor = Color.FromArgb(255, 255, 255);
        public Color PointBorderColor = Color.Black;
        public Color ControlPointColor = Color.FromArgb(255, 255, 255);
        /// <summary>
        /// Alpha comes first here: 200 of 255 makes this a partly transparent white.
        /// ControlPointColor_inactive holds the same value.
        /// </summary>
        public Color ControlPointColorInactive = Color.FromArgb(200, 255, 255, 255);
        public Color CursorRedColor = Color.Red;
        public Color CursorColor = Color.White;

        // -- Highlights & highlight strokes --
        public Color HighlightColorDarker = Color.FromArgb(140, 111, 66);
        public Color HighlightColor = Color.FromArgb(248, 192, 109);
        public Color HighlightColorLighter = Color.FromArgb(230, 201, 159);
        public Color HighlightColorBlue = Color.FromArgb(70, 130, 180);
        public Color OrangeColorHighlight = Color.FromArgb(255, 133, 97, 43);

        // -- Terrain mesh --
        public Color BoundaryMeshColorLocked = Color.FromArgb(255, 198, 191, 178);
        /// <summary>
        /// The three mesh colours with a Vec4 twin below must be kept in step by hand, because
        /// nothing links them.
        /// </summary>
        public Color TerrainMeshColor = Color.FromArgb(250, 214, 196, 178); // Default mesh color
        public Color TerrainMeshColorDark = Color.FromArgb(250, 198, 168, 145); // Dark mesh color
        public Color TerrainMeshColorDarkest = Color.FromArgb(250, 150, 134, 118); // Darkest mesh color
        public Color TerrainMeshColorOrange = Color.FromArgb(255, 229, 196, 168); // Orange mesh color
        /// <summary>
        /// Each channel is the matching TerrainMeshColor byte divided by 255, for example 214/255 ≈
        /// 0.839. Alpha is 1.0 here, while the Color form uses 250.
        /// </summary>
        public OpenGL.Vec4 TerrainMeshColorVec4 = new OpenGL.Vec4(0.839f, 0.769f, 0.698f, 1.0f); // Default mesh color as Vec4
        /// <summary>
        /// Channels are 198/255, 168/255 and 145/255 from TerrainMeshColorDark.
        /// </summary>
        public OpenGL.Vec4 TerrainMeshColorDarkVec4 = new OpenGL.Vec4(0.776f, 0.659f, 0.569f, 1.0f); // Dark mesh color as Vec4
        /// <summary>
        /// Channels are 229/255, 196/255 and 168/255 from TerrainMeshColorOrange.
        /// </summary>
        public OpenGL.Vec4 TerrainMeshColorOrangeVec4 = new OpenGL.Vec4(0.898f, 0.769f, 0.659f, 1.0f); // Orange mesh color as Vec4
        public OpenGL.Vec4 DefaultMeshColorVec4 = new OpenGL.Vec4(0.96f, 0.96f, 0.9f, 1.0f);

        // -- Labels & text --
        public Color LabelInactiveColor = Color.FromArgb(116, 115, 135);
        /// <summary>
        /// Same value as ControlPointColorInactive under an underscored name.
        /// </summary>
        public Color ControlPointColor_inactive = Color.FromArgb(200, 255, 255, 255);
        public Color DefaultLabelColor = Color.FromArgb(255, 40, 40, 40);

        // -- Default pens (line drawing) --
        public Color DefaultCurveColor = Color.FromArgb(255, 40, 40, 40);

        /// <summary>
        /// The underscored fields from here to CurveSegmentHighlight_AtRest repeat the values of
        /// their unscored counterparts above.
        /// </summary>
        public Color HighlightColor_darker = Color.FromArgb(140, 111, 66);
        public Color YellowColor = Color.FromArgb(238, 255, 5);
        public Color CurvehoverColor = Color.FromArgb(60, 60, 60);
        public Color CurveSegmentHighlight_CursorColor = Color.FromArgb(190, 128, 43);
        public Color CurveSegmentHighlight_Lighter = Color.FromArgb(248, 210, 184);
        public Color CurveSegmentHighlight_AtRest = Color.FromArgb(40, 40, 40);

        /// <summary>
        /// This is an orange, unlike CurveHoverAdjacentColor, which is white.
        /// </summary>
        public Color CurveHoverAdjacentColor_2 = Color.FromArgb(206, 130, 25);
    }

}
