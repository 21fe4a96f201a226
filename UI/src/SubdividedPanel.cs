using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using ShapeUI;

namespace UI
{
    /// <summary>
    /// This panel functions as a framework for your UI, allowing a user to split up the space
    /// into multiple scrollable panels. Doing so allows you to orgnaize large UI elements! 
    /// Just make sure your <see cref="PanelHeights"/> has equal height to your controls members.
    /// </summary>
    public class SubdividedPanel : Drawable{
        
        /// <summary>
        /// Colors for the background .
        /// </summary>
        public Color BackgroundFill = Settings.Instance.Colors.MainPanelBackgroundColor;
        
        /// <summary>
        /// To allow fast resizing, we hold the index of the
        /// control above the cursor while resizing.
        /// </summary>
        private int _selectedControlIndex = -1;
        
        /// <summary>
        /// We might want a buffer around the cursor.
        /// </summary>
        private int _cursorLocationBuffer = 2;
        
        /// <summary>
        /// We probably also do not want to resize a row to super small, so
        /// lets hold a minimum resizable height.
        /// </summary>
        private int _minimumControlHeight = 20;
        
        /// <summary>
        /// Panel internal padding.
        /// </summary>
        private int _padding = 4;
        
        /// <summary>
        /// Hold an internal stack layout to manage scrollable controls.
        /// </summary>
        private StackLayout? _stackLayout;
        
        /// <summary>
        /// Hold a list of scrollable pannels.
        /// </summary>
        private List<ScrollablePanel>? _scrollablePanels;
        
        /// <summary>
        /// Tell us if the cursor is between panels.
        /// </summary>
        private bool _isCursorBetweenPanels;
        
        /// <summary>
        /// Tell us if the controls are changing height.
        /// </summary>
        private bool _isBeingResized;
        
        /// <summary>
        /// Storing the cursor location.
        /// </summary>
        private int _cursorLocationOnClick;
        
        /// <summary>
        /// Cache the height of the control above the cursor.
        /// </summary>
        private int _controlHeightAboveCursor;
        
        /// <summary>
        /// Catche the height of the control below the cursor.
        /// </summary>
        private int _controlHeightBelowCursor;

        /// <summary>
        /// The controls, each displayed on its own scrollable panel.
        /// </summary>
        private List<Control> _controls;

        private bool _isMeasuring = false;
        private int _lastComputedHeight;
        private bool _isRecomputing = false;

        public List<int> PanelHeights;

        /// <summary>
        /// Main constructor.
        /// </summary>
        public SubdividedPanel(List<Control> controls, List<int> heights)
        {
            // Padding.Top doubles as the gap between stacked panels, so changing this value
            // changes both the border and the spacing.
            Padding = _padding;
            _controls = controls;
            PanelHeights = heights;
        }

        public void OnColorChanged(string propertyName, Color newColor)
        {
            if (propertyName == "MainPanelBackgroundColor")
            {
                BackgroundFill = newColor;
                Invalidate();
            }
        }
        
        /// <summary>
        /// We package our main contents last!
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            
            // Panels are built on load rather than in the constructor because the fallback height
            // reads Parent.Height, which is only known once the control is attached.
            _scrollablePanels = new List<ScrollablePanel>();
            _stackLayout = new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = Padding.Top
            };

            for (int i = 0; i < _controls.Count; i++)
            {
                // Extra controls beyond the supplied heights are dropped; heights and controls are
                // matched by index.
                if (i == PanelHeights.Count)
                {
                    break;
                }
                
                // Fallback to full height if not provided or invalid
                if (PanelHeights[i] < 0 && Parent != null)
                {
                    PanelHeights[i] = Parent.Height > 0 
                        ? Parent.Height - Padding.Vertical 
                        : -1;
                }

                var scrollablePanel = new ScrollablePanel(_controls[i], PanelHeights[i]);
                _scrollablePanels.Add(scrollablePanel);
                _stackLayout.Items.Add(new StackLayoutItem(scrollablePanel, false));
            }

            Content = _stackLayout;

            // Hook into parent resize event
            Parent.SizeChanged -= Parent_SizeChanged;
            // Removing before adding keeps a single subscription if the control is loaded more
            // than once.
            Parent.SizeChanged += Parent_SizeChanged;
        }

        private void Parent_SizeChanged(object? sender, EventArgs e)
        {
            // Guards against re-entry when updating a view frame resizes the parent and raises
            // this event again.
            if (_isRecomputing) return;
            if (_scrollablePanels is not { Count: > 0 }) return;

            _isRecomputing = true;

            try
            {
                for (int i = 0; i < _scrollablePanels.Count; i++)
                {
                    // Returning here still runs the finally block, so the re-entry flag is always
                    // cleared.
                    if (i >= PanelHeights.Count) return;
                    
                    // Panels with a zero or unresolved (-1) height are left at their current size.
                    if (PanelHeights[i] > 0)
                    {
                        _scrollablePanels[i].UpdateViewFrame(PanelHeights[i]);
                    }
                }

            }
            finally
            {
                _isRecomputing = false;    
            }
        }

        /// <summary>
        /// When the mouse is down, if the cursor is between panels we can resize the panel heights!
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!_isCursorBetweenPanels)
            {
                base.OnMouseDown(e);
                return;
            }
            
            StartResizing(e);
            e.Handled = true;
        }
        
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            
            if (!_isBeingResized)
            {
                FindSpaceBetweenPanels(e);
                return;
            }
            
            PerformResize(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            Cursor = Cursors.Default;
            
            _isCursorBetweenPanels = false;
            _isBeingResized = false;
        }
        
        /// <summary>
        /// Begins the resizing action if the mouse is pressed down
        /// while between panels.
        /// </summary>
        private void StartResizing(MouseEventArgs e)
        {
            _isBeingResized = true;
            _cursorLocationOnClick = (int)e.Location.Y;
            // The selected index is set by FindSpaceBetweenPanels and is always below Count - 1,
            // so the panel below always exists.
            _controlHeightAboveCursor = _scrollablePanels[_selectedControlIndex].Height;
            _controlHeightBelowCursor = _scrollablePanels[_selectedControlIndex + 1].Height;
            Invalidate();
        }

        /// <summary>
        /// Finds the space between the two panels.
        /// </summary>
        private void FindSpaceBetweenPanels(MouseEventArgs e)
        {
            // This relies on the StackLayout's content being a TableLayout with one cell per panel
            // row, in the same order as the scrollable panels.
            var layout = (TableLayout)((Panel)_stackLayout).Content;

            for (int i = 0; i < _scrollablePanels.Count - 1; i++)
            {
                // Adjust Y by top padding
                int bottom1 = layout.Rows[i].Cells[0].Control.Bounds.Bottom + Padding.Top;
                // Bounds are relative to the layout, so the panel's top padding is added to match
                // mouse coordinates.
                int top2 = layout.Rows[i + 1].Cells[0].Control.Bounds.Top + Padding.Top;

                // Check if cursor is within buffer zone between bottom1 and top2
                if (e.Location.Y > bottom1 - _cursorLocationBuffer &&
                    e.Location.Y < top2 + _cursorLocationBuffer)
                {
                    Cursor = Cursors.HorizontalSplit;
                    _selectedControlIndex = i;
                    _isCursorBetweenPanels = true;
                    e.Handled = true;
                    
                    return;
                }
            }

            Cursor = Cursors.Default;
            _isCursorBetweenPanels = false;
        }
        
        /// <summary>
        /// Actually does the resizing of the panels.
        /// </summary>
        private void PerformResize(MouseEventArgs e)
        {
            // find the change in height
            int changeInHeight = (int)e.Location.Y - _cursorLocationOnClick;

            // check that the controls are not going to be too small
            if (_controlHeightAboveCursor + changeInHeight > _minimumControlHeight && _controlHeightBelowCursor - changeInHeight > _minimumControlHeight)
            {
                // Heights are written back so a later parent resize restores the user's split.
                PanelHeights[_selectedControlIndex] = _controlHeightAboveCursor + changeInHeight;
                PanelHeights[_selectedControlIndex + 1] = _controlHeightBelowCursor - changeInHeight;
                _scrollablePanels[_selectedControlIndex].UpdateViewFrame(_controlHeightAboveCursor + changeInHeight);
                _scrollablePanels[_selectedControlIndex].ScrollContent();
                _scrollablePanels[_selectedControlIndex +1].UpdateViewFrame(_controlHeightBelowCursor - changeInHeight);
            }
            
            Invalidate();
        }

        /// <summary>
        /// Draws the background.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(BackgroundFill, new Rectangle(0, 0, Width, Height));
        }
        
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
        }
    }
}
