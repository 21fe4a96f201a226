/*
 * Holds a catalogue of named color ramps for the UI. Each ramp is a list of gradient stops, and
 * each stop pairs a position with an opaque color. In every list the positions rise from 0.00 to
 * 1.00, and each color is built with Eto's Color.FromArgb with 255 as the fourth argument. The
 * lists are public instance fields grouped into natural and analytical regions. There are also
 * three settable collections of controls for preset pickers, which stay null until a caller
 * assigns them, since the class has no constructor or initializer for them.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    /// <summary>
    /// Has no methods. A caller creates an instance and reads the fields directly. Field
    /// initializers run for each new instance, so every Gradients object gets its own lists, and
    /// editing one object's ramp does not change another's.
    /// </summary>
    public class Gradients
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned. Being an ObservableCollection, it
        /// raises change notifications when controls are added to or removed from it after
        /// assignment.
        /// </summary>
        public ObservableCollection<Control> AnalyticalGradientPresets { get; set; }
        public ObservableCollection<Control> NaturalGradientPresets { get; set; }
        public ObservableCollection<Control> ChromaticGradientPresets { get; set; }
        #region "NATURAL GRADIENTS"
        /// <summary>
        /// Four stops at roughly thirds: 0.00, 0.33, 0.66 and 1.00. The last stop is a neutral grey
        /// (100,100,100), so the top third of the ramp ends away from the saturated colors.
        /// </summary>
        public List<GradientStop> Rastafari = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(30, 150, 0, 255)),
            new GradientStop(0.33f, Color.FromArgb(255, 242, 0, 255)),
            new GradientStop(0.66f, Color.FromArgb(255, 0, 0, 255)),
            new GradientStop(1.00f, Color.FromArgb(100, 100, 100, 255)),
        };
        /// <summary>
        /// Three stops with the middle at exactly 0.50, so both halves of the ramp span the same
        /// width.
        /// </summary>
        public List<GradientStop> Sand = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(138, 35, 135, 255)),
            new GradientStop(0.50f, Color.FromArgb(233, 64, 87, 255)),
            new GradientStop(1.00f, Color.FromArgb(242, 113, 33, 255)),
        };
        /// <summary>
        /// The simplest kind of ramp: only the two end stops, with no interior positions.
        /// </summary>
        public List<GradientStop> Sea = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(33, 147, 176, 255)),
            new GradientStop(1.00f, Color.FromArgb(109, 213, 237, 255)),
        };
        public List<GradientStop> Summer = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(34, 193, 195, 255)),
            new GradientStop(1.00f, Color.FromArgb(253, 187, 45, 255)),
        };
        /// <summary>
        /// Six stops spaced evenly every 0.20. Interior colors dip to a dark (143,99,94) at 0.60
        /// before rising to near-white at 1.00, so the ramp is not monotonic in brightness.
        /// </summary>
        public List<GradientStop> CalmOcean = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(109, 165, 208, 255)),
            new GradientStop(0.20f, Color.FromArgb(202, 202, 139, 255)),
            new GradientStop(0.40f, Color.FromArgb(197, 178, 140, 255)),
            new GradientStop(0.60f, Color.FromArgb(143, 99, 94, 255)),
            new GradientStop(0.80f, Color.FromArgb(127, 147, 146, 255)),
            new GradientStop(1.00f, Color.FromArgb(253, 253, 255, 255)),
        };
        public List<GradientStop> SpringFlowers = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(117, 184, 150, 255)),
            new GradientStop(0.33f, Color.FromArgb(109, 198, 211, 255)),
            new GradientStop(0.66f, Color.FromArgb(251, 230, 145, 255)),
            new GradientStop(1.00f, Color.FromArgb(218, 156, 118, 255)),
        };
        /// <summary>
        /// Five stops spaced evenly every 0.25.
        /// </summary>
        public List<GradientStop> Fresh = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(10, 166, 78, 255)),
            new GradientStop(0.25f, Color.FromArgb(127, 191, 70, 255)),
            new GradientStop(0.50f, Color.FromArgb(203, 222, 112, 255)),
            new GradientStop(0.75f, Color.FromArgb(170, 214, 159, 255)),
            new GradientStop(1.00f, Color.FromArgb(190, 225, 233, 255)),
        };
        /// <summary>
        /// Five stops every 0.25. Its second color (78,201,237) also appears as the second stop of
        /// the analytical lists further down.
        /// </summary>
        public List<GradientStop> WindVelocity = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(56, 84, 165, 255)),
            new GradientStop(0.25f, Color.FromArgb(78, 201, 237, 255)),
            new GradientStop(0.50f, Color.FromArgb(105, 189, 69, 255)),
            new GradientStop(0.75f, Color.FromArgb(246, 238, 37, 255)),
            new GradientStop(1.00f, Color.FromArgb(237, 28, 36, 255)),
        };
        /// <summary>
        /// Two stops, from pure black at 0.00 to pure white at 1.00, with nothing in between.
        /// </summary>
        public List<GradientStop> BlackWhite = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(0, 0, 0, 255)),
            new GradientStop(1.00f, Color.FromArgb(255, 255, 255, 255)),
        };
        /// <summary>
        /// Six stops every 0.20. The colors go from near-black (10,10,25) up to pale yellow
        /// (252,253,191), so brightness rises along the ramp.
        /// </summary>
        public List<GradientStop> Magma = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(10, 10, 25, 255)),
            new GradientStop(0.20f, Color.FromArgb(57, 15, 110, 255)),
            new GradientStop(0.40f, Color.FromArgb(137, 40, 129, 255)),
            new GradientStop(0.60f, Color.FromArgb(217, 70, 107, 255)),
            new GradientStop(0.80f, Color.FromArgb(253, 152, 105, 255)),
            new GradientStop(1.00f, Color.FromArgb(252, 253, 191, 255)),
        };
        /// <summary>
        /// Five stops every 0.25 with a near-white center (250,250,255) at 0.50. The ramp diverges:
        /// a grey side below the middle and a red side above it.
        /// </summary>
        public List<GradientStop> RedPoppy = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(64, 64, 70, 255)),
            new GradientStop(0.25f, Color.FromArgb(186, 186, 192, 255)),
            new GradientStop(0.50f, Color.FromArgb(250, 250, 255, 255)),
            new GradientStop(0.75f, Color.FromArgb(244, 165, 130, 255)),
            new GradientStop(1.00f, Color.FromArgb(202, 0, 32, 255)),
        };
        /// <summary>
        /// Like the previous list, five stops every 0.25 with a near-white center (245,245,245) at
        /// 0.50. Here the low side is brown and the high side is teal.
        /// </summary>
        public List<GradientStop> Autumn = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(166, 97, 26, 255)),
            new GradientStop(0.25f, Color.FromArgb(233, 194, 125, 255)),
            new GradientStop(0.50f, Color.FromArgb(245, 245, 245, 255)),
            new GradientStop(0.75f, Color.FromArgb(128, 205, 193, 255)),
            new GradientStop(1.00f, Color.FromArgb(1, 133, 113, 255)),
        };
        #endregion
        #region "ANALYTICAL GRADIENTS"
        /// <summary>
        /// Eight stops spaced at multiples of 1/7. Worked example: the second position 0.14285715f
        /// is 1/7 stored as a float, and the fifth, 0.57142860f, is 4/7. When adding a stop,
        /// recompute all positions so they stay ascending and still end at 1.00.
        /// </summary>
        public List<GradientStop> Aspect = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(133, 214, 0, 255)),
            new GradientStop(0.14285715f, Color.FromArgb(0, 171, 69, 255)),
            new GradientStop(0.28571430f, Color.FromArgb(0, 105, 191, 255)),
            new GradientStop(0.42857143f, Color.FromArgb(107, 0, 163, 255)),
            new GradientStop(0.57142860f, Color.FromArgb(201, 0, 156, 255)),
            new GradientStop(0.71428573f, Color.FromArgb(255, 84, 105, 255)),
            new GradientStop(0.85714287f, Color.FromArgb(255, 171, 71, 255)),
            new GradientStop(1.00f, Color.FromArgb(245, 250, 0, 255)),
        };
        /// <summary>
        /// Twelve stops at multiples of 1/11, so 0.09090909f is 1/11 and 0.54545456f is 6/11. The
        /// last stop is pure white (255,255,255).
        /// </summary>
        public List<GradientStop> Sunlight = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(95, 122, 146, 255)),
            new GradientStop(0.09090909f, Color.FromArgb(115, 144, 130, 255)),
            new GradientStop(0.18181819f, Color.FromArgb(132, 165, 115, 255)),
            new GradientStop(0.27272728f, Color.FromArgb(148, 187, 99, 255)),
            new GradientStop(0.36363637f, Color.FromArgb(165, 207, 84, 255)),
            new GradientStop(0.45454547f, Color.FromArgb(191, 211, 82, 255)),
            new GradientStop(0.54545456f, Color.FromArgb(217, 211, 87, 255)),
            new GradientStop(0.63636360f, Color.FromArgb(242, 211, 87, 255)),
            new GradientStop(0.72727275f, Color.FromArgb(254, 218, 111, 255)),
            new GradientStop(0.81818180f, Color.FromArgb(252, 235, 157, 255)),
            new GradientStop(0.90909094f, Color.FromArgb(253, 250, 206, 255)),
            new GradientStop(1.00f, Color.FromArgb(255, 255, 255, 255)),
        };
        /// <summary>
        /// Eleven stops spaced evenly every 0.10, from 0.00 to 1.00.
        /// </summary>
        public List<GradientStop> DaylightFactor = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(70, 29, 84, 255)),
            new GradientStop(0.10f, Color.FromArgb(83, 44, 121, 255)),
            new GradientStop(0.20f, Color.FromArgb(72, 69, 125, 255)),
            new GradientStop(0.30f, Color.FromArgb(67, 91, 134, 255)),
            new GradientStop(0.40f, Color.FromArgb(58, 112, 153, 255)),
            new GradientStop(0.50f, Color.FromArgb(53, 126, 156, 255)),
            new GradientStop(0.60f, Color.FromArgb(35, 155, 131, 255)),
            new GradientStop(0.70f, Color.FromArgb(61, 185, 114, 255)),
            new GradientStop(0.80f, Color.FromArgb(139, 198, 65, 255)),
            new GradientStop(0.90f, Color.FromArgb(232, 230, 45, 255)),
            new GradientStop(1.00f, Color.FromArgb(232, 231, 116, 255)),
        };
        /// <summary>
        /// Six stops at uneven positions: 0.17, 0.36, 0.53 and 0.76. The widest gap, 0.24 wide,
        /// lies between the last interior stop and 1.00.
        /// </summary>
        public List<GradientStop> Lawson1978 = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(65, 112, 183, 255)),
            new GradientStop(0.17f, Color.FromArgb(78, 201, 237, 255)),
            new GradientStop(0.36f, Color.FromArgb(111, 200, 182, 255)),
            new GradientStop(0.53f, Color.FromArgb(179, 211, 54, 255)),
            new GradientStop(0.76f, Color.FromArgb(248, 153, 32, 255)),
            new GradientStop(1.00f, Color.FromArgb(213, 44, 41, 255)),
        };

        /// <summary>
        /// Uses the same first four colors as the previous list, but packs them closer together at
        /// 0.16, 0.24 and 0.32. It inserts a yellow (240,234,27) at 0.4 and adds a final
        /// (213,66,13) at 1.00, giving eight stops instead of six.
        /// </summary>
        public List<GradientStop> Lawson2001 = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(65, 112, 183, 255)),
            new GradientStop(0.16f, Color.FromArgb(78, 201, 237, 255)),
            new GradientStop(0.24f, Color.FromArgb(111, 200, 182, 255)),
            new GradientStop(0.32f, Color.FromArgb(179, 211, 54, 255)),
            new GradientStop(0.4f, Color.FromArgb(240, 234, 27, 255)),
            new GradientStop(0.6f, Color.FromArgb(248, 153, 32, 255)),
            new GradientStop(0.8f, Color.FromArgb(213, 44, 41, 255)),
            new GradientStop(1.00f, Color.FromArgb(213, 66, 13, 255)),
        };

        /// <summary>
        /// Uses the same six colors as the earlier six-stop list, in the same order, at different
        /// positions. Each interior position doubles the one before it (0.10, 0.20, 0.40, 0.80), so
        /// the low end of the ramp is compressed and the span from 0.40 to 0.80 is the widest.
        /// </summary>
        public List<GradientStop> NEN8100 = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(65, 112, 183, 255)),
            new GradientStop(0.10f, Color.FromArgb( 78, 201, 237, 255)),
            new GradientStop(0.20f, Color.FromArgb(111, 200, 182, 255)),
            new GradientStop(0.40f, Color.FromArgb(179, 211, 54, 255)),
            new GradientStop(0.80f, Color.FromArgb(248, 153, 32, 255)),
            new GradientStop(1.00f, Color.FromArgb(213, 44, 41, 255)),
        };
        /// <summary>
        /// Eleven stops at uneven positions that alternate gaps of 0.12 and 0.08: 0.12, 0.24, 0.32,
        /// 0.44 and so on. Past the red at 0.72 the colors turn dark and then blue-violet, so the
        /// highest values read as dark rather than as the brightest red.
        /// </summary>
        public List<GradientStop> SoundPressure = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(16, 122, 61, 255)),
            new GradientStop(0.12f, Color.FromArgb(96, 177, 70, 255)),
            new GradientStop(0.24f, Color.FromArgb(151, 201, 63, 255)),
            new GradientStop(0.32f, Color.FromArgb(240, 234, 27, 255)),
            new GradientStop(0.44f, Color.FromArgb(243, 213, 14, 255)),
            new GradientStop(0.52f, Color.FromArgb(239, 171, 29, 255)),
            new GradientStop(0.64f, Color.FromArgb(228, 131, 38, 255)),
            new GradientStop(0.72f, Color.FromArgb(213, 44, 41, 255)),
            new GradientStop(0.84f, Color.FromArgb(151, 27, 35, 255)),
            new GradientStop(0.92f, Color.FromArgb(45, 42, 109, 255)),
            new GradientStop(1.00f, Color.FromArgb(67, 65, 109, 255)),
        };
        /// <summary>
        /// Eleven stops spaced evenly every 0.10. The 0.40 and 0.50 colors (152,205,118) and
        /// (148,204,117) are nearly the same, so the middle of the ramp is almost flat.
        /// </summary>
        public List<GradientStop> ViewStudy = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(237, 28, 145, 255)),
            new GradientStop(0.10f, Color.FromArgb(234, 64, 152, 255)),
            new GradientStop(0.20f, Color.FromArgb(203, 117, 140, 255)),
            new GradientStop(0.30f, Color.FromArgb(160, 197, 133, 255)),
            new GradientStop(0.40f, Color.FromArgb(152, 205, 118, 255)),
            new GradientStop(0.50f, Color.FromArgb(148, 204, 117, 255)),
            new GradientStop(0.60f, Color.FromArgb(127, 200, 147, 255)),
            new GradientStop(0.70f, Color.FromArgb(87, 196, 191, 255)),
            new GradientStop(0.80f, Color.FromArgb(39, 195, 237, 255)),
            new GradientStop(0.90f, Color.FromArgb(31, 188, 236, 255)),
            new GradientStop(1.00f, Color.FromArgb(46, 142, 178, 255)),
        };
        /// <summary>
        /// Three stops starting at a neutral grey (146,146,146). The 0.50 green (93,187,70) is
        /// brighter than the final green (63,128,48), so the ramp brightens to the middle and then
        /// darkens.
        /// </summary>
        public List<GradientStop> DaylightAutonomy = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(146, 146, 146, 255)),
            new GradientStop(0.50f, Color.FromArgb(93, 187, 70, 255)),
            new GradientStop(1.00f, Color.FromArgb(63, 128, 48, 255)),
        };

        /// <summary>
        /// Has the same shape as the previous list: the same grey at 0.00, then an orange at 0.50
        /// and a darker orange at 1.00.
        /// </summary>
        public List<GradientStop> AnnualSunExposure = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(146, 146, 146, 255)),
            new GradientStop(0.50f, Color.FromArgb(239, 158, 49, 255)),
            new GradientStop(1.00f, Color.FromArgb(191, 126, 39, 255)),
        };
        /// <summary>
        /// Six stops every 0.20. The stops at 0.80 and 1.00 are both pure black (0,0,0), so every
        /// position from 0.80 to 1.00 has the same color, however the span between stops is filled.
        /// </summary>
        public List<GradientStop> Glare = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(156, 217, 255, 255)),
            new GradientStop(0.20f, Color.FromArgb(255, 243, 77, 255)),
            new GradientStop(0.40f, Color.FromArgb(255, 115, 0, 255)),
            new GradientStop(0.60f, Color.FromArgb(255, 0, 0, 255)),
            new GradientStop(0.80f, Color.FromArgb(0, 0, 0, 255)),
            new GradientStop(1.00f, Color.FromArgb(0, 0, 0, 255)),
        };
        /// <summary>
        /// Twelve stops at multiples of 1/11 forming a blue-to-red diverging ramp. The white stop
        /// (255,255,255) sits at 5/11, about 0.4545, not at 0.50, so the neutral point lies
        /// slightly below the middle of the range.
        /// </summary>
        public List<GradientStop> ShadeBenefit = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(5, 48, 97, 255)),
            new GradientStop(0.09090909f, Color.FromArgb(33, 102, 172, 255)),
            new GradientStop(0.18181819f, Color.FromArgb(67, 147, 195, 255)),
            new GradientStop(0.27272728f, Color.FromArgb(146, 197, 222, 255)),
            new GradientStop(0.36363637f, Color.FromArgb(209, 229, 240, 255)),
            new GradientStop(0.45454547f, Color.FromArgb(255, 255, 255, 255)),
            new GradientStop(0.54545456f, Color.FromArgb(253, 219, 199, 255)),
            new GradientStop(0.63636360f, Color.FromArgb(244, 165, 130, 255)),
            new GradientStop(0.72727275f, Color.FromArgb(214, 96, 77, 255)),
            new GradientStop(0.81818180f, Color.FromArgb(178, 24, 43, 255)),
            new GradientStop(0.90909094f, Color.FromArgb(103, 0, 31, 255)),
            new GradientStop(1.00f, Color.FromArgb(128, 0, 29, 255)),
        };
        /// <summary>
        /// Six stops every 0.20. It shares its end colors (74,108,171) and (191,34,30) and its
        /// yellow (245,236,89) with the next list, and here that yellow is at 0.40.
        /// </summary>
        public List<GradientStop> SolarIrradiationLow = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(74, 108, 171, 255)),
            new GradientStop(0.20f, Color.FromArgb(176, 202, 233, 255)),
            new GradientStop(0.40f, Color.FromArgb(245, 236, 89, 255)),
            new GradientStop(0.60f, Color.FromArgb(235, 132, 35, 255)),
            new GradientStop(0.80f, Color.FromArgb(235, 41, 36, 255)),
            new GradientStop(1.00f, Color.FromArgb(191, 34, 30, 255)),
        };
        /// <summary>
        /// Eight stops at multiples of 1/7. It has the same ends as the previous list, but the
        /// shared yellow (245,236,89) moves to 3/7, about 0.4286, with two extra blue-grey steps
        /// placed before it.
        /// </summary>
        public List<GradientStop> SolarIrradiationHigh = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(74, 108, 171, 255)),
            new GradientStop(0.14285715f, Color.FromArgb(145, 174, 219, 255)),
            new GradientStop(0.28571430f, Color.FromArgb(193, 214, 209, 255)),
            new GradientStop(0.42857143f, Color.FromArgb(245, 236, 89, 255)),
            new GradientStop(0.57142860f, Color.FromArgb(241, 158, 30, 255)),
            new GradientStop(0.71428573f, Color.FromArgb(234, 101, 36, 255)),
            new GradientStop(0.85714287f, Color.FromArgb(233, 41, 36, 255)),
            new GradientStop(1.00f, Color.FromArgb(191, 34, 30, 255)),
        };
        /// <summary>
        /// Eleven stops spaced evenly every 0.10, running from blue at 0.00 through yellow near
        /// 0.50 to red at 1.00.
        /// </summary>
        public List<GradientStop> Ladybug = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(75, 107, 169, 255)),
            new GradientStop(0.10f, Color.FromArgb(115, 147, 202, 255)),
            new GradientStop(0.20f, Color.FromArgb(170, 200, 247, 255)),
            new GradientStop(0.30f, Color.FromArgb(193, 213, 208, 255)),
            new GradientStop(0.40f, Color.FromArgb(245, 239, 103, 255)),
            new GradientStop(0.50f, Color.FromArgb(252, 230, 74, 255)),
            new GradientStop(0.60f, Color.FromArgb(239, 156, 21, 255)),
            new GradientStop(0.70f, Color.FromArgb(234, 123, 0, 255)),
            new GradientStop(0.80f, Color.FromArgb(234, 74, 0, 255)),
            new GradientStop(0.90f, Color.FromArgb(234, 38, 0, 255)),
            new GradientStop(1.00f, Color.FromArgb(191, 31, 0, 255)),
        };
        /// <summary>
        /// Also eleven stops every 0.10, with more saturated colors. It ends on the same (128,0,29)
        /// as the ramp with the white center above and the next list.
        /// </summary>
        public List<GradientStop> LadybugSaturated = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(4, 25, 145, 255)),
            new GradientStop(0.10f, Color.FromArgb(7, 48, 224, 255)),
            new GradientStop(0.20f, Color.FromArgb(7, 88, 255, 255)),
            new GradientStop(0.30f, Color.FromArgb(1, 232, 255, 255)),
            new GradientStop(0.40f, Color.FromArgb(97, 246, 156, 255)),
            new GradientStop(0.50f, Color.FromArgb(166, 249, 86, 255)),
            new GradientStop(0.60f, Color.FromArgb(254, 244, 1, 255)),
            new GradientStop(0.70f, Color.FromArgb(255, 121, 0, 255)),
            new GradientStop(0.80f, Color.FromArgb(239, 39, 0, 255)),
            new GradientStop(0.90f, Color.FromArgb(138, 17, 0, 255)),
            new GradientStop(1.00f, Color.FromArgb(128, 0, 29, 255)),
        };
        /// <summary>
        /// Twelve stops at multiples of 1/11. Its palest color (255,255,191) sits at 5/11, matching
        /// where the white stop sits in the diverging blue-red list above. Its last color
        /// (128,0,29) also matches that list and the previous one.
        /// </summary>
        public List<GradientStop> LadybugNuanced = new List<GradientStop>()
        {
            new GradientStop(0.00f, Color.FromArgb(49, 54, 149, 255)),
            new GradientStop(0.09090909f, Color.FromArgb(69, 117, 180, 255)),
            new GradientStop(0.18181819f, Color.FromArgb(116, 173, 209, 255)),
            new GradientStop(0.27272728f, Color.FromArgb(171, 217, 233, 255)),
            new GradientStop(0.36363637f, Color.FromArgb(224, 243, 248, 255)),
            new GradientStop(0.45454547f, Color.FromArgb(255, 255, 191, 255)),
            new GradientStop(0.54545456f, Color.FromArgb(254, 224, 144, 255)),
            new GradientStop(0.63636360f, Color.FromArgb(253, 174, 97, 255)),
            new GradientStop(0.72727275f, Color.FromArgb(244, 109, 67, 255)),
            new GradientStop(0.81818180f, Color.FromArgb(215, 48, 39, 255)),
            new GradientStop(0.90909094f, Color.FromArgb(165, 0, 38, 255)),
            new GradientStop(1.00f, Color.FromArgb(128, 0, 29, 255)),
        };
        /// <summary>
        /// Ten stops at uneven positions that are all multiples of 1/95. Worked example: 0.1368421f
        /// is 13/95, 0.51578945f is 49/95 and 0.9052632f is 86/95. The widest gap, from 27/95 to
        /// 40/95, is about 0.14. To move one stop, rework it in ninety-fifths so the list stays in
        /// ascending order.
        /// </summary>
        public List<GradientStop> UTCI = new List<GradientStop>()
        {
           new GradientStop(0.00f, Color.FromArgb(63, 110, 183, 255)),
           new GradientStop(0.1368421f, Color.FromArgb(96, 170, 225, 255)),
           new GradientStop(0.28421053f, Color.FromArgb(137, 196, 238, 255)),
           new GradientStop(0.42105263f, Color.FromArgb(153, 206, 216, 255)),
           new GradientStop(0.51578945f, Color.FromArgb(151, 197, 94, 255)),
           new GradientStop(0.69473684f, Color.FromArgb(238, 210, 110, 255)),
           new GradientStop(0.75789475f, Color.FromArgb(235, 186, 59, 255)),
           new GradientStop(0.8210526f, Color.FromArgb(212, 114, 62, 255)),
           new GradientStop(0.9052632f, Color.FromArgb(184, 75, 49, 255)),
           new GradientStop(1.00f, Color.FromArgb(140, 57, 37, 255)),
        };
        #endregion
    }
}
