/*
 * Abstract base for terrain analyses: it holds UI bindings for name, visibility and gradient, the
 * owning terrain, and a delegate that runs the analysis on a mesh.
 */
using Eto.Drawing;
using Rhino;
using Eto.Forms;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;

namespace Welrolor
{
    using UI;

    public abstract class Analysis : BindableBase
    {
        public StringBinding Name { get; set; } = new StringBinding();
        /// <summary>
        /// Visible starts active, so a new analysis is shown until it is switched off.
        /// </summary>
        public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };
        public GradientBinding GradientBinding { get; set; }
        public Terrain ParentTerrain;
        public Action<Analysis, Mesh> RunAnalysis { get; set; }
        /// <summary>
        /// Independent analysis type that use GL lines to create conduits, LIC and Contour
        /// </summary>
        public bool IsGL_Line { get; set; }

        public Analysis(Action<Analysis, Mesh> setAnalysis, Terrain parentTerrain)
        {
            // The constructor only stores the delegate and terrain and does not call the delegate.
            RunAnalysis = setAnalysis;
            ParentTerrain = parentTerrain;
        }

        /// <summary>
        /// Does nothing by default and may be overridden to hook up events.
        /// </summary>
        public virtual void InitiateEvents() { }

    }
}
