/*
 * Draws on-screen edit handles in Rhino views: it outlines active breps after objects are drawn,
 * then highlights breps and draws handle lines, handle points and an edit point in the overlay,
 * and shows a value bubble for the hovered handle in the foreground. Other code sets Handles,
 * HoverIndex, the brep lists and EditPoint, and the conduit only reads them. BuilderHudSource
 * reads the preset and guide curve from the current edit session. HandlePoint returns the stored
 * DrawPoint, so UpdateDrawPoint must run after a bound value changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Welrolor
{
    internal sealed class SizableHudConduit : DisplayConduit
    {
        private const int BaseFontPx = 14;

        private static readonly Color ColAxis       = Color.FromArgb(45, 165, 255);
        private static readonly Color ColHover      = Color.FromArgb(255, 180, 40);
        private static readonly Color ColLabel      = Color.White;
        private static readonly Color ColGeoHover   = Color.FromArgb(100, 255, 235, 130); // Light pastel yellow
        private static readonly Color ColActive     = Color.FromArgb(201, 144, 94);

        public IList<SizableHandle> Handles { get; set; } = new List<SizableHandle>();
        public int                  HoverIndex { get; set; } = -1;
        public List<Brep>           HighlightBreps;
        public List<Brep>           ActiveBreps;
        public Point3d?             EditPoint;

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Depth testing is off so active outlines show through other geometry; it is turned
            // back on afterwards so later drawing in the frame is depth-tested again.
            e.Display.EnableDepthTesting(false);

            if (!SizableEditSession.HideHudChrome && ActiveBreps != null)
            {
                foreach (Brep b in ActiveBreps)
                {
                    if (b != null) e.Display.DrawBrepWires(b, ColActive, 2);
                }
            }

            e.Display.EnableDepthTesting(true);
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // With no handles and no edit point this returns early, so hover-highlighted breps are
            // not drawn either.
            if ((Handles == null || Handles.Count == 0) && !EditPoint.HasValue) return;

            if (HighlightBreps != null)
            {
                foreach (Brep b in HighlightBreps)
                {
                    if (b != null) e.Display.DrawBrepWires(b, ColGeoHover, 1);
                }
            }

            // draws handles with lines and points.
            if (Handles != null)
            {
            for (int i = 0; i < Handles.Count; i++)
            {
                SizableHandle h   = Handles[i];
                // HoverIndex of -1 matches no index, so no handle is drawn hot.
                bool          hot = i == HoverIndex;
                int           w   = hot ? 3 : 2;

                // draw lines first
                if (h.Kind == SizableHandleKind.Offset)
                    e.Display.DrawPatternedLine(h.Anchor, h.HandlePoint, ColAxis, 0x0F0F0F0F, w);
                else
                    e.Display.DrawLine(h.Anchor, h.HandlePoint, ColAxis, w);

                // then draw points
                PointStyle style = PointStyle.RoundActivePoint;
                // The hot handle is drawn larger, 11 instead of 8, in the hover color; the others
                // take their kind's color.
                e.Display.DrawPoint(h.HandlePoint, style, hot ? 11f : 8f, hot ? ColHover : ColorFor(h.Kind));
            }
            }

            if (EditPoint.HasValue)
            {
                e.Display.DrawPoint(EditPoint.Value, PointStyle.RoundActivePoint, 13f, ColHover);
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // The range check keeps a stale HoverIndex from indexing a list that has since been
            // replaced or shortened.
            if (Handles == null || HoverIndex < 0 || HoverIndex >= Handles.Count) return;

            SizableHandle h  = Handles[HoverIndex];
            // allows text to display upright despite CPlane orientations.
            Transform     xf = e.Viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
            // Converting to screen space lets the bubble be laid out in pixels beside the handle.
            Point3d       sp = xf * h.HandlePoint;

            // draws text bubble next to cursor.
            float dpi      = e.Display.DpiScale <= 0f ? 1f : e.Display.DpiScale;
            // A DpiScale of zero or less is treated as 1; at 1.5 the font is 21 px.
            int   fontPx   = (int)Math.Round(BaseFontPx * dpi);
            string paramName = string.IsNullOrEmpty(h.Binding?.Name) ? h.Label : h.Binding.Name;
            // The value is shown with up to two decimals; with no binding the part after the colon
            // is empty.
            string text    = $"{paramName}: {h.Binding?.CurrentValue:0.##}";
            double padX    = 6 * dpi;
            double padY    = 4 * dpi;
            // Width is estimated at 0.55 of the font size per character: "Width: 12.5" at 14 px
            // gives 84.7 plus 12 padding, truncated to 96.
            double width   = text.Length * fontPx * 0.55 + padX * 2;
            double height  = fontPx + padY * 2;
            double xL      = sp.X + 14 * dpi;
            // The bubble sits 14 scaled pixels right of the handle and is centered on it
            // vertically.
            double yT      = sp.Y - height / 2;
            var rect       = new Rectangle((int)xL, (int)yT, (int)width, (int)height);

            e.Display.Draw2dRectangle(rect, Color.Transparent, 0, Color.FromArgb(170, 15, 15, 15));
            e.Display.Draw2dText(text, ColLabel, new Point2d(xL + width / 2, yT + height / 2), true, fontPx);
        }

        /// gives each handle a color.
        private static Color ColorFor(SizableHandleKind kind)
        {
            switch (kind)
            {
                case SizableHandleKind.Offset:  return Color.FromArgb(45, 165, 255);
                case SizableHandleKind.Spacing: return Color.FromArgb(110, 210, 110);
                case SizableHandleKind.Sizing:  return Color.FromArgb(210, 110, 255);
                // Unlisted kinds fall back to the axis color.
                default:                        return ColAxis;
            }
        }
    }

    internal sealed class BuilderHudSource : ISizableHudSource
    {
        public bool TryGet(out SizablePreset preset, out Curve curve)
        {
            preset = null;
            curve  = null;
            var session = SizableEditSession.Current;
            // With no active session both outputs stay null.
            if (session == null || !session.IsActive) return false;
            preset = Runtime.ActiveSizablePreset;
            curve  = session.GuideCurve;
            // The result is true only when both the preset and the curve are set; on false, preset
            // can still hold a value.
            return preset != null && curve != null;
        }

        public void Rebuild() => SizableEditSession.Current?.RefreshPreview();
    }

    internal sealed class SizableHandle
    {
        public string             Label;
        public SizableHandleKind  Kind;
        public UI.NumericalBinding Binding;
        public Point3d            Anchor;
        public Vector3d           Axis;
        public double             Scale;
        public Point3d            DrawPoint;

        public Point3d HandlePoint => DrawPoint;

        public void UpdateDrawPoint()
        {
            // Unitize changes Axis in place, so the stored axis becomes unit length.
            Axis.Unitize();
            double coreValue = Binding == null ? 0.0 : SizableHudUtil.ToDoc(Binding.CurrentValue, Binding.Unit);
            DrawPoint = Anchor + Axis * coreValue * Scale;
        }
    }
}
