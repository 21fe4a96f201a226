using Eto.Drawing;
using Eto.Forms;
using ShapeUI;
using System.ComponentModel;
using System;

namespace UI
{
    /// <summary>
    /// The toggle switch uses eto animations... because why not!
    /// </summary>
    public class ToggleSwitch : AnimatedControlBase
    {
        /// <summary>
        /// Cache the background color.
        /// </summary>
        private Color _backgroundColor;
        
        // Switch location.
        private float _switchPosition;

        /// <summary>
        /// Let's us know if the mouse was pressed on the switch.
        /// </summary>
        private bool _hover;

        /// <summary>
        /// Cache the rectangle.
        /// </summary>
        private IGraphicsPath _backgroundRectangle;

        /// <summary>
        /// The top margin we'll use to draw the toggle.
        /// </summary>
        private int _topMargin = 4;
        
        /// <summary>
        /// Key to cache our position animation.
        /// </summary>
        private const string _position = "Position";

        /// <summary>
        /// Hold the data binding.
        /// </summary>
        public BooleanBinding DataBinding { get; private set; }
        
        /// <summary>
        /// Switch width.
        /// </summary>
        public int SwitchWidth { get; set; }
        
        /// <summary>
        /// Switch height.
        /// </summary>
        public int SwitchHeight { get; set; }

        /// <summary>
        /// Main constructor for a toggle switch.
        /// </summary>
        public ToggleSwitch(BooleanBinding booleanBinding, int width, int height, int animationDuration = 150)
        {
            DataBinding = booleanBinding;
            SwitchWidth = width;
            SwitchHeight = height;
            AnimationDuration = animationDuration;
            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
            // Only the width is set here; the height waits for OnLoad, where the top margin is
            // added.
            Width = SwitchWidth;
        }
        
        /// <summary>
        /// Alternative constructor that autopopulates width and height
        /// through the Settings.json file!
        /// </summary>
        public ToggleSwitch(BooleanBinding booleanBinding, int animationDuration = 150)
        {
            DataBinding = booleanBinding;
            SwitchWidth = Settings.Instance.General.SwitchSize.Width;
            SwitchHeight = Settings.Instance.General.SwitchSize.Height;
            AnimationDuration = animationDuration;
            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
            Width = SwitchWidth;
        }

        public void OnColorChanged(string propertyName, Color newColor)
        {
            if (propertyName == "HighlightColor" || propertyName == "ButtonColor")
            {
                _backgroundColor = SetBackgroundColor();
                Invalidate();
            }
        }

        private void DataBinding_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Active")
            {
                _backgroundColor = SetBackgroundColor();
                // Animates from the current drawn position, so a state change mid-animation
                // continues smoothly instead of jumping.
                InitializeAnimation(_position, _switchPosition, SetSwitchPosition());
            }
        }

        /// <summary>
        /// On load, set switch (or toggle) properties.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The extra margin gives the knob room above the track; OnSizeChanged may recompute
            // it.
            Height = SwitchHeight + _topMargin;
            _switchPosition = SetSwitchPosition();
            _backgroundColor = SetBackgroundColor();
            DrawGraphics();
        }

        /// <summary>
        /// Recenter the switch vertically when the size changes.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            
            var delta = Height - SwitchHeight;
            
            // Only apply positive margin
            if (delta > 0)
            {
                // Centres the track vertically: a 28 px control with a 20 px switch gets a 4 px
                // margin. A smaller control keeps the previous margin.
                _topMargin = delta / 2;
            }

            // The cached path depends on the margin, so it is rebuilt on every size change.
            DrawGraphics();
        }


        /// <summary>
        /// Realize and cache a rectangle for our control background.
        /// </summary>
        private void DrawGraphics()
        {
            // One pixel inset each side keeps the rounded track inside the control width.
            var bounds = new Rectangle(1, _topMargin, SwitchWidth-2, SwitchHeight);
            _backgroundRectangle = GraphicsPath.GetRoundRect(bounds, 6f);
        }

        /// <summary>
        /// Update the positon of the switch while it animates.
        /// </summary>
        protected override void UpdateAnimatedValue(string propertyKey, double newValue)
        {
            if (propertyKey == _position)
            {
                // Any key triggers a repaint, but only the position key moves the knob.
                _switchPosition = (float)newValue;    
            }
            
            Invalidate();
        }

        /// <summary>
        /// Based on the boolean state, we should set the switch to the left
        /// or the right!
        /// </summary>
        private float SetSwitchPosition()
        {
            if (!DataBinding.Active)
            {
                return 0.0f;
            }

            // The knob is half the switch wide, so this puts its right edge one pixel short of the
            // track end: a 40 px switch moves the knob to x = 19.
            return SwitchWidth * 0.5f - 1.0f;
        }

        /// <summary>
        /// Set the background color of the slot, depending on the state!
        /// </summary>
        private Color SetBackgroundColor()
        {
            if (!DataBinding.Active)
            {
                return Settings.Instance.Colors.ButtonColor;
            }
            
            return Settings.Instance.Colors.HighlightColor;
        }

        /// <summary>
        /// Main graphic draw function for the toggle switch.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            
            e.Graphics.FillPath(_backgroundColor, _backgroundRectangle);
            
            // The knob is a circle sized from the width, so it only fits the track when the height
            // is about half the width.
            e.Graphics.FillEllipse(Eto.Drawing.Colors.White,
                new RectangleF(_switchPosition, _topMargin, SwitchWidth*0.5f, SwitchWidth*0.5f));
            
            e.Graphics.DrawEllipse(Settings.Instance.Colors.HighlightColor,
                new RectangleF(_switchPosition, _topMargin, SwitchWidth*0.5f, SwitchWidth*0.5f));

        }

        /// <summary>
        /// Control mouse down overwrite.
        /// Set a bool to true to not fire invalid setting state changes.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Marks that the press started on the switch so a release after pressing elsewhere
            // does not toggle it.
            _hover = true;
            e.Handled = true;
        }

        /// <summary>
        /// Control mouse up overwrite.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // Check if clicked in the panel itself
            if (!_hover)
                return;

            e.Handled = true;
            _hover = false;
        
            // Setting Active may also raise PropertyChanged, which starts the same animation again
            // from the same values.
            DataBinding.Active = !DataBinding.Active;

            _backgroundColor = SetBackgroundColor();
            InitializeAnimation(_position, _switchPosition, SetSwitchPosition());
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
        }
    }
}
