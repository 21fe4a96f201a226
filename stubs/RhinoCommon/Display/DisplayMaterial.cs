// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.DisplayMaterial, a holder of the
// shading values set on it.
using System;
using System.Drawing;

namespace Rhino.Display
{
    public class DisplayMaterial : IDisposable
    {
        public DisplayMaterial(Color diffuse)
            : this(diffuse, 0.0)
        {
        }

        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            BackDiffuse = diffuse;
            Transparency = transparency;
        }

        public Color Diffuse { get; set; }
        public Color BackDiffuse { get; set; }
        public Color Specular { get; set; } = Color.White;
        public Color Emission { get; set; } = Color.Black;
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public bool IsTwoSided { get; set; }

        /// <summary>
        /// Dispose does nothing here, unlike Rhino, where it frees the native material.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
