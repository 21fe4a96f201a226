using System;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    /// <summary>
    /// Easily add solid colors to your UI!
    /// Customized Eto Drawable class that accepts a <see cref="ColorBinding.Color"/>, to draw buttons and icons.
    /// Multiple visual styles are prepared.
    /// </summary>
    public class SolidColor : Drawable
    {
        /// <summary>
        /// Cached radius for the button corners.
        /// </summary>
        private float _borderRadius = Settings.Instance.General.ButtonCornerRadius;

        /// <summary> 
        /// Opacitiy slider from 0 - 1.
        /// </summary>
        public double Opacity = 1.0f;

        /// <summary>
        /// Changes how the color is drawn onscreen!
        /// </summary>
        public VisualStyle VisualStyle { get; set; }

        /// <summary>
        /// If set as true, these colors will draw an outline behind the color.
        /// </summary>
        public bool HasStroke { get; set; }

        /// <summary>
        /// Connect a color picker DataBinding from the Settings file to use the same colors throughout the GUI!
        /// </summary>
        public ColorBinding DataBinding { get; set; }

        /// <summary>
        /// Constructor for a new SolidColor.
        /// </summary>
        public SolidColor(VisualStyle visualStyle, ColorBinding dataBinding)
        {
            VisualStyle = visualStyle;
            DataBinding = dataBinding;
            // Subscribing here ties the control's lifetime to the binding; the handler is removed
            // on unload and added again on load.
            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DataBinding.PropertyChanged -= DataBinding_PropertyChanged;
            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
        }

        public void OnColorChanged(string propertyName, Color newColor)
        {
            // Only the shared stroke colour triggers a repaint here; the fill colour arrives
            // through the DataBinding handler instead.
            if (propertyName == "StrokeColor")
            {
                Invalidate();
            }
        }

        private void DataBinding_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Repaint when the color changes.
            if (e.PropertyName == "Color")
            {
                Invalidate();
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            DataBinding.PropertyChanged -= DataBinding_PropertyChanged;
        }

        /// <summary>
        /// Implementation of the Eto Drawing graphics.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Integer Width divided by 2.0f keeps the half pixel, so a 21 px wide control centres
            // at 10.5 rather than 10.
            var center = new PointF(Width / 2.0f, Height / 2.0f);
            // Padding shrinks the shape on both sides: a 24 px control with 2 px padding each side
            // draws a 20 px shape.
            var rect = Painting.CreateRectangleFromCenter(center, Width - Padding.Horizontal, Height - Padding.Vertical);

            switch (VisualStyle)
            {
                // LargeCircle and Circle draw identically here; any size difference must come from
                // the control's own dimensions.
                case VisualStyle.LargeCircle:
                case VisualStyle.Circle:
                    e.Graphics.FillEllipse(DataBinding.Color.SetOpacity(Opacity), rect);
                    
                    if (HasStroke)
                    {
                        // The stroke shape is one pixel smaller and shifted up-left by half a
                        // pixel so a one pixel line lands on pixel centres inside the fill rather
                        // than blurring across its edge.
                        var strokeRect = Painting.CreateRectangleFromCenter(center, Width - Padding.Horizontal - 1.0f, Height - Padding.Vertical - 1.0f);
                        strokeRect.Offset(-0.5f,-0.5f);
                        e.Graphics.DrawEllipse(Settings.Instance.Colors.StrokeColor.SetOpacity(Opacity), strokeRect);
                    }
                    break;
                case VisualStyle.Rectangle:
                    e.Graphics.FillRectangle(DataBinding.Color.SetOpacity(Opacity), rect);
                    
                    if (HasStroke)
                    {
                        var strokeRect = Painting.CreateRectangleFromCenter(center, Width - Padding.Horizontal - 1.0f, Height - Padding.Vertical - 1.0f);
                        strokeRect.Offset(-0.5f, -0.5f);
                        e.Graphics.DrawRectangle(Settings.Instance.Colors.StrokeColor.SetOpacity(Opacity), strokeRect);
                    }
                    break;
                case VisualStyle.RoundedRectangle:
                    // The same cached corner radius is used for fill and stroke so their curves
                    // match.
                    var path = GraphicsPath.GetRoundRect(rect, _borderRadius);
                    e.Graphics.FillPath(DataBinding.Color.SetOpacity(Opacity), path);
                    
                    if (HasStroke)
                    {
                        var strokeRect = Painting.CreateRectangleFromCenter(center, Width - Padding.Horizontal - 1.0f, Height - Padding.Vertical - 1.0f);
                        strokeRect.Offset(-0.5f, -0.5f);
                        var strokePath = GraphicsPath.GetRoundRect(strokeRect, _borderRadius);
                        e.Graphics.DrawPath(Settings.Instance.Colors.StrokeColor.SetOpacity(Opacity), strokePath);
                    }
                    break;
            }
            
        }
    }
}
