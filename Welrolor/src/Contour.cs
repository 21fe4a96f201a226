/*
 * Contour analysis for a terrain, drawn with GL lines, with bindings for colour, minor and major
 * intervals, thickness and label spacing and size, plus buffers for contour points and labels.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor
{
    using UI;

    public class Contour : Analysis
    {
        public BooleanBinding isContourLabelOn { get; set; }
        public ColorBinding ContourColor { get; set; }
        public NumericalBinding ContourMinorInterval { get; set; }
        public NumericalBinding ContourMajorInterval { get; set; }
        public NumericalBinding ContourThickness { get; set; }
        public NumericalBinding ContourLabelSpacing { get; set; }
        public NumericalBinding ContourLabelFontSize { get; set; }

        /// <summary>
        /// Point buffer with a matching pointer, and generated counts with a size pointer; this
        /// class never fills them.
        /// </summary>
        public float[] ContourPoints;
        public IntPtr ContourPointsPointer;
        public uint[] GeneratedPointsCount;
        public IntPtr ContourPointsSize;
        /// <summary>
        /// Each double key maps to one tuple of paired point and normal lists.
        /// </summary>
        public Dictionary<double, (List<Point3d> Points, List<Vector3d> Normals)> ContourLabels;
        
        public Contour(Action<Analysis, Mesh> setAnalysis, Terrain parentTerrain) : base(setAnalysis, parentTerrain)
        {
            IsGL_Line = true;
        }
        
        /// <summary>
        /// Swaps in a new empty dictionary, dropping earlier labels without adding any.
        /// </summary>
        public void UpdateContourLabels()
        {
            var points = new Dictionary<double, (List<Point3d> Points, List<Vector3d> Normals)>();
            ContourLabels = points;
        }
    }
}
