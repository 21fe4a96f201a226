/*
 * Holds one stop of a colour gradient: its colour and position along the gradient, plus the
 * drag-handle state (pixel location, radius, selection, hover) used for drawing it in a slider.
 */
namespace UI
{
    public class GradientStop : BindableBase
    {
        public float Position { get; set; }             // normalised [0,1]
        public Eto.Drawing.Color Color { get; set; }
        public Eto.Drawing.PointF PixelLocation { get; set; }   // where in the slider it draws
        public float Radius { get; set; }               // drag-handle radius (px)
        public bool Selected { get; set; }
        public bool Hover { get; set; }

        public GradientStop(float position, Eto.Drawing.Color color)
        {
            Position = position;
            Color = color;
            // Only the handle radius gets a non-default start value of 4 px; PixelLocation stays
            // at the zero point and Selected and Hover stay false until set.
            Radius = 4f;
        }
    }
}
