/*
 * Scrolls one content control inside a fixed-height view frame and draws its own rounded scroll
 * bar, which fades in and out. The content sits in a PixelLayout and is moved up by the current
 * offset. MeasureContent reads the content's preferred height, and RecomputeScrollMetrics turns it
 * into the bar's size and travel and clamps the offset. Dragging in the right-hand strip and
 * turning the mouse wheel both go through ScrollTo, which clamps the offset, places the bar and
 * moves the content. Bar opacity is animated through the base class, and a Popup ancestor's height
 * can resize the frame.
 */
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Linq;

namespace UI
{
    public class ScrollablePanel : AnimatedControlBase
    {
        /// <summary>
        /// Visible height in pixels, which OnSizeChanged, UpdateViewFrame and Popup resizes
        /// overwrite; every scroll range is content height minus this.
        /// </summary>
        public int ViewFrameHeight;
        public bool DrawBackground { get; set; } = true;
        private PixelLayout _layout;
        private StackLayout _stackLayout;
        private Control _content;
        private UITimer _scrollWheelTimer;
        /// <summary>
        /// Falls back to Size.Width when Width is not yet positive and never returns less than 1.
        /// </summary>
        private int ContentWidth
        {
            get
            {
                int width = this.Width > 0 ? this.Width : this.Size.Width;
                return Math.Max(1, width);
            }
        }

        private IGraphicsPath _backgroundContainer;
        private IGraphicsPath _scrollBar;
        /// <summary>
        /// Share of the content that is visible, capped at 1 when the content fits.
        /// </summary>
        private float _viewFrameRatio;
        /// <summary>
        /// Top of the bar when it rests at the bottom of the track; the drag and wheel mappings
        /// scale offsets against it.
        /// </summary>
        private float _maxScrollBarPosition;

        private float _scrollBarPosition;
        private float _scrollBarWidth = 7f;
        private float _scrollBarHeight;
        private float _scrollBarCornerRadius = 3f;
        private double _scrollBarOpacity;

        /// <summary>
        /// Bar position and pointer Y saved on mouse down, so a drag moves the bar by the pointer's
        /// travel from that point.
        /// </summary>
        private float _scrollBarPositionOnClick;
        private float _contentOffset;
        private float _contentHeight;
        /// <summary>
        /// Height from the previous measure, which lets RecomputeScrollMetrics notice that the
        /// content shrank.
        /// </summary>
        private float _lastKnownContentHeight;
        /// <summary>
        /// Stops MeasureContent from re-entering itself through size events raised while it
        /// recomputes.
        /// </summary>
        private bool _isMeasuring;

        private bool _isDragging = false;
        private bool _isAnimating = false;
        private float _mousePositionOnClick;
        /// <summary>
        /// Pixels scrolled per unit of wheel delta.
        /// </summary>
        private float _scrollWheelMultiplier = 24f;

        /// <summary>
        /// Animation key shared by SetScrollBarOpacity and UpdateAnimatedValue.
        /// </summary>
        private const string _opacity = "Opacity";
        public event EventHandler EmptySpaceClicked;

        public ScrollablePanel(Control content, int viewFrameHeight)
        {
            ViewFrameHeight = viewFrameHeight;
            _content = content;

            _layout = new PixelLayout();
            _layout.Add(_content, 0, 0);
            // Keeps the content exactly as wide as the panel, so it lays out to the visible width.
            _layout.SizeChanged += (s, e) =>
            {
                int width = ContentWidth;
                if (_content.Width != width)
                {
                    _content.Width = width;
                }
            };

            // Recompute when layout (or content inside) resizes
            _layout.SizeChanged -= MeasureContent;
            _layout.SizeChanged += MeasureContent;

            _stackLayout = new StackLayout() { Height = ViewFrameHeight };
            _stackLayout.Items.Add(new StackLayoutItem(_layout, false));
            Content = _stackLayout;

            // A width of -1 leaves the width to Eto's layout, while the height is fixed to the
            // frame.
            Size = new Size(-1, ViewFrameHeight);

            AnimationFinished -= OnAnimationFinished;
            AnimationFinished += OnAnimationFinished;

            AnimationDuration = 300;
            // Half-second timer started on each wheel scroll; until it fires, OnMouseMove does
            // nothing, and when it fires the bar fades out.
            _scrollWheelTimer = new UITimer() { Interval = 0.5 };
            _scrollWheelTimer.Elapsed += ScrollWheelTimer_Elapsed;
            UpdateBackgroundContainer();
            UpdateScrollBar();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Outside a SubdividedPanel, the first Popup among the ancestors drives the frame
            // height whenever it resizes.
            if (!(this.Parent is SubdividedPanel))
            {
                var popup = Parents.Where(x => x is Popup).FirstOrDefault() as Popup;
                if (popup != null)
                {
                    popup.SizeChanged -= Popup_SizeChanged;
                    popup.SizeChanged += Popup_SizeChanged;
                }
            }
        }

        private void Popup_SizeChanged(object sender, EventArgs e)
        {
            Popup popup = sender as Popup;
            if (popup != null)
            {
                int viewFrameHeight = popup.Height;
                UpdateViewFrame(viewFrameHeight);
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Content and layout take the parent's width when it is known, and otherwise this
            // control's width.
            int desiredWidth = (Parent != null && Parent.Width > 0) ? Parent.Width : this.Width;
            if (desiredWidth > 0)
            {
                if (_content.Width != desiredWidth)
                {
                    _content.Width = desiredWidth;
                }

                if (_layout.Width != desiredWidth)
                {
                    _layout.Width = desiredWidth;
                }
            }

            // The frame follows the control's own height, with a floor of 1 to keep the ratios
            // finite.
            ViewFrameHeight = Math.Max(1, (this.Height > 0 ? this.Height : this.Size.Height));
            _stackLayout.Height = ViewFrameHeight;

            RecomputeScrollMetrics();
            UpdateBackgroundContainer();
            UpdateScrollBar();
            Invalidate();
        }

        public void UpdateViewFrame(int targetValue)
        {
            // Non-positive heights are ignored.
            if (targetValue <= 0) return;

            // Width falls back through parent, own width, size, layout and content, and ends at 1
            // if none of these is positive.
            int desiredWidth = (Parent != null && Parent.Width > 0) ? Parent.Width : this.Width;
            if (desiredWidth <= 0) desiredWidth = this.Size.Width;
            if (desiredWidth <= 0) desiredWidth = _layout.Width;
            if (desiredWidth <= 0) desiredWidth = _content.Width;
            if (desiredWidth <= 0) desiredWidth = 1;

            // Nothing changes when both height and width already match.
            if (targetValue == ViewFrameHeight && this.Width == desiredWidth) return;

            ViewFrameHeight = targetValue;
            _stackLayout.Height = ViewFrameHeight;

            this.Width = desiredWidth;
            this.Size = new Size(desiredWidth, ViewFrameHeight);
            _layout.Width = desiredWidth;
            _content.Width = desiredWidth;

            // Content height is measured here only if no measure has run yet.
            if (_contentHeight <= 0) _contentHeight = (float)Math.Ceiling(_content.GetPreferredSize().Height);

            RecomputeScrollMetrics();
            // A frame taller than the layout resets the scroll to the top.
            if (ViewFrameHeight > _layout.Height)
            {
                ScrollTo(0);
            }

            Invalidate();
        }

        private void MeasureContent(object sender, EventArgs e)
        {
            if (_isMeasuring) return;
            _isMeasuring = true;
            try
            {
                // The old height is saved before remeasuring, so RecomputeScrollMetrics can tell a
                // shrink from growth.
                _lastKnownContentHeight = _contentHeight;
                // Rounded up with a floor of 1; a preferred height of 412.3 gives 413.
                _contentHeight = Math.Max(1f, (float)Math.Ceiling(_content.GetPreferredSize().Height));
                RecomputeScrollMetrics();
            }
            finally
            {
                _isMeasuring = false;
            }
        }

        /// <summary>
        /// Recompute the content height and update scrollbar metrics.
        /// If defer is true, the recompute runs in the next UI pass (after layout has settled),
        /// which is safer after rebuilding rows.
        /// </summary>
        public void RefreshMeasure(bool defer = true)
        {
            if (defer)
            {
                // Queued to run later on the UI thread instead of running inside the current call.
                Application.Instance.AsyncInvoke(() => MeasureContent(this, EventArgs.Empty));
            }
            else
            {
                MeasureContent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Public hook when external code just rebuilt content/layout.
        /// </summary>
        public void RefreshContent()
        {
            // Always takes the deferred path.
            RefreshMeasure();
        }

        private void RecomputeScrollMetrics()
        {
            // Keeps the division below from using zero.
            if (_contentHeight <= 0) _contentHeight = 1f;

            // With a 300 frame and 1200 content the ratio is 0.25, the bar is 75 high and its
            // travel is 225; 10000 content gives a 9 px bar, which is raised to the 30 px minimum.
            _viewFrameRatio = Math.Min(1f, ViewFrameHeight / _contentHeight);
            _scrollBarHeight = Math.Max(ViewFrameHeight * _viewFrameRatio, 30);

            // Maximum top position the scrollbar can have *inside* the view frame
            _maxScrollBarPosition = ViewFrameHeight - _scrollBarHeight;

            // A shrink, or an offset beyond the scrollable range, pulls the offset back, so content
            // that grows keeps the user's place; content 1200 shrinking to 500 in a 300 frame caps
            // the offset at 200.
            if (_contentHeight < _lastKnownContentHeight || _contentOffset > Math.Max(0, _contentHeight - ViewFrameHeight))
            {
                _contentOffset = Math.Min(_contentOffset, Math.Max(0, _contentHeight - ViewFrameHeight));
            }

            // The bar position is derived only after the offset is clamped, then the bar path is
            // rebuilt and the content is moved.
            UpdateBackgroundContainer();
            UpdateScrollBarPosition();
            UpdateScrollBar();
            ScrollContent();
        }

        private void UpdateBackgroundContainer()
        {
            // Background covers the whole control, rounded with the shared button corner radius.
            _backgroundContainer = GraphicsPath.GetRoundRect(new RectangleF(0, 0, this.Width, this.Height), Settings.Instance.General.ButtonCornerRadius);
        }

        private void UpdateScrollBar()
        {
            // Bar sits flush against the right edge at its current position.
            RectangleF rect = new RectangleF((this.Width - _scrollBarWidth), _scrollBarPosition, _scrollBarWidth, _scrollBarHeight);
            _scrollBar = GraphicsPath.GetRoundRect(rect, _scrollBarCornerRadius);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (DrawBackground)
            {
                e.Graphics.FillPath(Settings.Instance.Colors.ScrollablePanelBackgroundColor, _backgroundContainer);
            }

            // Opacity comes from the animation, so at 0 the bar is painted but invisible.
            e.Graphics.FillPath(
                new Color(Settings.Instance.Colors.HighlightColor, (float)_scrollBarOpacity),
                _scrollBar
                );
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The grab zone is a strip twice the bar width (14 px) along the right edge; a press
            // anywhere in it starts a drag from the current bar position.
            if (e.Location.X > this.Width - (2f * _scrollBarWidth))
            {
                _isDragging = true;
                _mousePositionOnClick = e.Location.Y;
                _scrollBarPositionOnClick = _scrollBarPosition;
                return;
            }

            // Y is compared with the content height, not shifted by the scroll offset; a press
            // lower than that raises EmptySpaceClicked.
            if (e.Location.Y > _contentHeight)
            {
                EmptySpaceClicked?.Invoke(this, e);
                return;
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            _isDragging = false;
            // Every release ends any drag and sends focus to the main window.
            Settings.Instance.Events.FocusToMainWindow();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Moves are ignored during an opacity fade, while the wheel timer runs, or when the
            // bar fills the control's height.
            if (_isAnimating || _scrollWheelTimer.Started || (_scrollBarHeight + 1f) >= this.Height) return;

            if (_isDragging)
            {
                //position of the scrollbar does not go over the _maxScrollBarPosition
                float deltaY = e.Location.Y - _mousePositionOnClick;
                float newScrollBarPos = _scrollBarPositionOnClick + deltaY;

                // Clamp within [0, _maxScrollBarPosition]
                newScrollBarPos = Math.Max(0, Math.Min(newScrollBarPos, _maxScrollBarPosition));

                // Compute how far we've scrolled
                // If newScrollBarPos / _maxScrollBarPosition = fraction,
                // multiply by total “scrollable” range = (_contentHeight - ViewFrameHeight)
                float scrollFraction = newScrollBarPos / _maxScrollBarPosition;
                float newContentOffset = scrollFraction * Math.Max(0, _contentHeight - ViewFrameHeight);
                ScrollTo(newContentOffset);
            }
            else if (e.Location.X > (this.Width - (2f * _scrollBarWidth)))
            {
                // Hovering the strip shows the bar, and moving elsewhere fades it.
                UpdateScrollBarPosition();
                UpdateScrollBar();
                SetScrollBarOpacity(1f);
            }
            else
            {
                SetScrollBarOpacity(0f);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (CheckIfContentIsLargerThanViewFrame())
            {
                SetScrollBarOpacity(1f);
                _scrollWheelTimer.Start();
                // A positive delta reduces the offset toward the top; a delta of 1 scrolls up 24
                // px.
                float deltaY = e.Delta.Height * _scrollWheelMultiplier;
                ScrollTo(_contentOffset - deltaY);
            }
        }

        private void ScrollTo(float offset)
        {
            //clamp
            float maxOffset = Math.Max(0, _contentHeight - ViewFrameHeight);
            // Offset is clamped to the range from 0 to content minus frame, which is 0 when the
            // content fits.
            _contentOffset = Math.Max(0f, Math.Min(offset, maxOffset));

            UpdateScrollBarPosition();
            ScrollContent();
        }

        private void UpdateScrollBarPosition()
        {
            if (CheckIfContentIsLargerThanViewFrame())
            {
                float totalScrollableHeight = _contentHeight - ViewFrameHeight;
                // Inverse of the drag mapping: an offset of 360 out of 900 puts the bar at 0.4
                // times 225, which is 90.
                _scrollBarPosition = (_contentOffset / totalScrollableHeight) * _maxScrollBarPosition;

                //clamp part of the code
                _scrollBarPosition = Math.Max(0, Math.Min(_scrollBarPosition, _maxScrollBarPosition));
            }
            else
            {
                // When the content fits, the bar spans the whole frame from the top, overriding
                // the height set in RecomputeScrollMetrics.
                _scrollBarPosition = 0;
                _scrollBarHeight = ViewFrameHeight;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            SetScrollBarOpacity(0f);
        }

        public bool CheckIfContentIsLargerThanViewFrame()
        {
            return _contentHeight > ViewFrameHeight;
        }

        public void SetScrollBarOpacity(float opacity)
        {
            // A fade starts only toward a new target, from the current opacity; the flag stays set
            // until AnimationFinished.
            if (_scrollBarOpacity != opacity)
            {
                _isAnimating = true;
                InitializeAnimation(_opacity, _scrollBarOpacity, opacity);
            }
        }

        public void ScrollContent()
        {
            // Content moves up by the offset truncated to whole pixels.
            _layout.Move(_content, 0, -(int)_contentOffset);
            UpdateScrollBar();
            Invalidate();
        }

        protected override void UpdateAnimatedValue(string propertyKey, double newValue)
        {
            if (propertyKey == _opacity)
            {
                // Other keys are ignored, but every update repaints.
                _scrollBarOpacity = newValue;
            }

            Invalidate();
        }

        private void ScrollWheelTimer_Elapsed(object sender, EventArgs e)
        {
            _scrollWheelTimer.Stop();
            SetScrollBarOpacity(0f);
        }

        private void OnAnimationFinished(object sender, string key)
        {
            // Clears the flag so OnMouseMove handles input again.
            _isAnimating = false;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
        }
    }
}
