using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace UI
{
    /// <summary>
    /// Radial menu whose sectors are numbered clockwise from the top; sector i's highlight sits at
    /// i * 360 / count degrees.
    /// </summary>
    public class DonutWidget : AnimatedControlBase
    {
        #region Parameters that can be manipulated to change the design

        // The size of the widget, it's a square, width = height = widgetSize.
        private int _widgetSize = 200;

        // What proportion the outer ring takes up from the inner circle
        private double _outerRingProportion = 0.235;

        // Space reserved at the top and the bottom of the panel
        private int _spaceForDescription = 120;

        // Space reserved on the left and the right side of the panel
        private int _horizontalSpaceForDescription = 30;

        // Gap between the outer ring and the description label.
        private int _descriptionPadding = 15;

        // Icon radius
        private int _iconRadius = 14;

        // Thickness of circle strokes
        private int _donutStrokeThickness = 2;
        #endregion

        #region Parameters that can be used to change timings of the animations

        // Time in milliseconds over which ScaleIn animation's duration is scaled
        private int _animationDurationScaleIn = 50;

        // Time in milliseconds over which the highlight moves to a new section
        private int _animationDurationHighlightMove = 150;

        // Time in milliseconds over which commit animation is played
        private int _animationDurationCommit = 250;

        /// <summary>
        /// If the popup hides within this many milliseconds since the animation has started 
        /// and the mouse was moved to a new sector, the hovered action is committed.
        /// </summary>
        private int _speedyCommitTime = 500;

        #endregion
        #region Parameters specific to the Donut Widget

        /// <summary>
        /// Index of the last committed sector; Reset starts the highlight there when the popup is
        /// shown again.
        /// </summary>
        public int SectorActive
        {
            get;
            set;
        }

        private PointF _widgetCenter;

        // Angle in degrees that each sector spans.
        private float _angleInterval;

        // Width of the donut ring, by which the inner circle is inset
        private int _innerOffset;

        // Description label's extra padding.
        private int _descriptionLabelInnerPadding = 8;

        // If moved less than this amount, donut doesn't react, it's a small deadzone in the center.
        private int _inactiveZone;

        // Number of sectors 
        private int _totalSectors;

        // Label to display the name of a section that's hovered upon
        private Eto.Forms.Label _label;

        // Label to display the description of a section that's hovered upon
        private Eto.Forms.Label _descriptionLabel;

        // Layout to position the labels
        private PixelLayout _pixelLayout;

        // To add a background
        private RoundedPanel _descriptionRoundedPanel;

        #endregion

        #region Path of highlight & additional parameters
        // Path of the highlight of the selected sector
        private GraphicsPath _sectorHighlight;

        // Manipulated path of sectorHighlight that's drawn on OnPaint method
        private GraphicsPath _sectorHighlight_current;

        // Highlighter for below the icons
        private GraphicsPath _innerCircleHighlight;

        // Operation geometry
        private GraphicsPath _outerCircleHighlight;

        // The path of the inner circle
        private RectangleF _innerCircle;

        // The path of the outer circle
        private RectangleF _outerCircle;

        // The frame of the donut widget, used for painting
        private GraphicsPath _donut;

        // Lines that separate sections one from each other, they are inset
        private GraphicsPath[] _divisionLines;

        // Contains frames of icons
        private RectangleF[] _iconFrames;

        // Width of the description label
        private int _descriptionLabelWidth;

        // The sections' names
        private string[] _menuTexts;

        // The sections' images
        private Image[] _menuimages;

        // What actions should be executed after the sections are clicked
        private Action[] _clickActions;

        // the sections' descriptions
        private string[] _descriptionTexts;

        // What is the index of the hovered sector at the moment
        private int _sectorHovered;

        // The animated value of highlight
        private double _highlightRotation;
        #endregion

        #region Animation Values
        private const string _progress = "Progress";
        private const string _opacity = "Opacity";

        public DonutWidget(string[] menuTexts, Image[] menuimages, Action[] clickActions, string[] descriptionTexts)
        {
            // menuTexts and menuimages and clickActions should have the same length
            if (menuTexts.Length != menuimages.Length && menuimages.Length != clickActions.Length)
            {
                // The check passes when only one pair of lengths matches, so mismatched arrays can
                // still get through to later indexing.
                throw new ArgumentNullException(nameof(DonutWidget));
            }

            // To receive keyboard input
            CanFocus = true;

            // Sets timer's interval
            Interval = 0.01;

            // Set menu names
            _menuTexts = menuTexts;

            // Set empty icons if none provided
            for (int i = 0; i < menuTexts.Length; i++)
            {
                if (menuimages[i] == null)
                {
                    // Null icons are replaced in the caller's array itself, because the array is
                    // stored rather than copied.
                    menuimages[i] = Settings.Instance.Icons.Empty;
                }
            }

            // Set menu images
            _menuimages = menuimages;

            // Set click actions
            _clickActions = clickActions;

            // Set menu descriptions
            _descriptionTexts = descriptionTexts;

            /*
             Construct the donut widget
            elements:
            - inner circle
            - donut part (between inner and outer circles)
             - division lines
            - icons
             - highlight of the selected section
             - highlight underneath the icons
            */

            _totalSectors = menuTexts.Length;

            // Inset proportional to widgetSize
            _innerOffset = (int)(_widgetSize * _outerRingProportion);

            // Inactive deadzone in the middle of the widget
            _inactiveZone = (int)((_widgetSize - _innerOffset) / 2 * 0.25);

            // How much does each section take in degrees. 360 degrees / number of sections.
            _angleInterval = (360f) / _totalSectors;

            // Construct the widget frame
            Size = new Size(_widgetSize + _horizontalSpaceForDescription * 2, _widgetSize + _spaceForDescription * 2);

            // Center of the widget, not panel, as the panel can have reserved space resulting in a different center
            _widgetCenter = new PointF(Width / 2f, _widgetSize / 2f + _spaceForDescription);

            // Set description label size which takes up majority of the panel's width
            _descriptionLabelWidth = (int)(Width * 0.8);

            // Initialize the icon frames
            _iconFrames = new RectangleF[menuTexts.Length];

            // Initialize the pixel layout
            _pixelLayout = new PixelLayout();

            // Label for the section's name
            _label = new Eto.Forms.Label
            {
                Text = _menuTexts[_sectorHovered],
                Font = Settings.Instance.Fonts.UIFont_12f_Medium,
                TextColor = Settings.Instance.Colors.TextOnHUDColor,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Width = Width
            };

            // Label for the section's description
            _descriptionLabel = new Eto.Forms.Label
            {
                Text = _descriptionTexts[_sectorHovered],
                Font = Settings.Instance.Fonts.UIFont_10f_Light,
                TextColor = Settings.Instance.Colors.TextOnHUDColor,
                TextAlignment = TextAlignment.Center,
                Width = _descriptionLabelWidth,
            };

            // Add rounded background to the description label
            _descriptionRoundedPanel = new RoundedPanel(_descriptionLabel)
            {
                Background = Settings.Instance.Colors.ButtonColorDark,
                CornerRadius = 4f,
                Border = Eto.Drawing.Colors.Transparent,
                Padding = _descriptionLabelInnerPadding,
            };

            // Add label with section's name to the layout so that it is centered in the widget
            // Floor it to prevent graphical issues
            _pixelLayout.Add(_label, new Point(
                (int)_widgetCenter.X - Width / 2,
                (int)_widgetCenter.Y - (int)(_label.GetPreferredSize().Height / 2f)
                ));

            // Add description label
            _pixelLayout.Add(_descriptionRoundedPanel, new Point(
                (int)_widgetCenter.X - _descriptionLabelWidth / 2 - _descriptionLabelInnerPadding,
                _widgetSize + _descriptionPadding + _spaceForDescription
                ));

            // Set the content
            Content = _pixelLayout;

            // Draw the graphics
            DrawGraphics();
        }

        public override void Reset()
        {
            base.Reset();

            // Reset selection, color, opacity and flags
            UpdateSector(SectorActive);
            // Rotation and both animation endpoints start at the same value, so no stale move
            // animation plays on show.
            _highlightRotation = _sectorHovered * (360 / (double)_totalSectors);
            _targetValues[_progress] = _startValues[_progress] = _highlightRotation;
            _currentOpacity = 1;
            _committing = false;
            _scalingIn = false;
            _mouseMoved = false;

            // Time the widget was shown.
            _showTime = DateTime.Now;

            Invalidate();
        }

        public void OnColorChanged(string propertyName, Color newColor)
        {
            // If color change is related's to the DonutWidget, redraw it.
            if (propertyName == nameof(Settings.Instance.Colors.ButtonColorDark) ||
                propertyName == nameof(Settings.Instance.Colors.HighlightColorStrongestDarkOpaque) ||
                propertyName == nameof(Settings.Instance.Colors.WhiteColorOpaque))
            {
                Invalidate();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Listen to keyboard input on Popup
            Popup popup = Parents.Where(x => x is Popup).FirstOrDefault() as Popup;
            if (popup is not null)
            {
                // Unsubscribing before subscribing keeps the handlers single when the control is
                // loaded more than once.
                popup.Hiding -= Popup_Hiding;
                popup.Hiding += Popup_Hiding;
                popup.PreShow -= Popup_PreShow;
                popup.PreShow += Popup_PreShow;
                popup.KeyDown -= KeyboardInput_KeyDown;
                popup.KeyDown += KeyboardInput_KeyDown;
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Receive input on Keyboard, update the display accordingly.
        /// </summary>
        private void KeyboardInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Digit keys select and commit the sector with the same number
            if ((int)e.Key >= (int)Keys.D0 && (int)e.Key <= (int)Keys.D9)
            {
                // Keys 1..N map to sectors 0..N-1; 0 and numbers above the sector count are
                // ignored.
                int newSector = ((int)e.Key) - (int)Keys.D0;
                if (newSector >= 1 && newSector <= _totalSectors)
                {
                    UpdateSector(newSector - 1);
                    Commit(_sectorHovered);
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }

        private void Popup_PreShow(object sender, EventArgs e)
        {
            Reset();
        }

        private void Popup_Hiding(object sender, EventArgs e)
        {
            // During this time frame, Widget has been shown and a mouse movement occurred.
            // Commit on click, skip animation.
            if (_mouseMoved && !_committing)
            {
                // Check if it's within speedyCommitTime to allow skipping the animation
                if ((DateTime.UtcNow - _startTime).TotalMilliseconds < _speedyCommitTime)
                {
                    Commit(_sectorHovered);
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Instantly set the ScaleIn animation to last frame so that the first-frame issue is avoided
            // where the graphics are painted first with ScaleIn factor 0 which results in widget not being painted at all.
            ScaleInFinished(this, "");

            // On popup, mouse up event is received on the parent popup, so focus is required.
            Popup popup = Parents.Where(x => x is Popup).FirstOrDefault() as Popup;
            if (popup is not null)
            {
                popup.Focus();
            }

            Focus();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (_scalingIn)
            {
                PaintOnScaleIn(e);
                // During scale-in only the growing circles are painted; the highlight and icons
                // are skipped.
                return;
            }
            else if (_committing)
            {
                PaintOnCommit(e);
            }
            else
            {
                PaintOnSelecting(e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Early return during animations
            if (_committing || _scalingIn)
            {
                return;
            }

            // Don't react to mouse movement if there's not enough deviation from the center
            if (e.Location.Distance(_widgetCenter) < _inactiveZone)
            {
                return;
            }

            // Sets the mouse moved flag which allows committing if the popup is hidden soon after the mouse moved.
            _mouseMoved = true;

            // Rotate the angle to match the mouse's angle considering the widget's rotation
            float angle = _widgetCenter.AngleTo(e.Location) + 90;
            angle = angle < 0 ? angle + 360 : angle;

            // Get index of the sector from the mouse's angle
            double portion = 1 / (double)_totalSectors;
            // Rounding centres each sector on its multiple of the interval; angles near 360 round
            // to _totalSectors, which is mapped back to 0 below.
            int hitsector = (int)(Math.Round(angle / (360.0 * portion)));

            // Only update if a different section is being hovered over
            if (hitsector != _sectorHovered)
            {
                // The shorter circular direction is chosen, so the highlight never spins more than
                // half a turn; equal distances go backwards.
                int forwardCircularDistance = (hitsector - _sectorHovered + _totalSectors) % _totalSectors;
                int backwardCircularDistance = (_sectorHovered - hitsector + _totalSectors) % _totalSectors;
                double startRotation = _sectorHovered * (360 / (double)_totalSectors);
                // Example with 4 sectors: from 0 to sector 3, forward 3 and backward 1 give an end
                // of -90 rather than 270.
                double endRotation = startRotation + (forwardCircularDistance < backwardCircularDistance ? forwardCircularDistance : -backwardCircularDistance) * (360 / (double)_totalSectors);

                // Early return if start is equal to end, e.g.: -45 to 315 would be an animation from -45 to 315 lasting a full turn.
                if (startRotation == endRotation)
                {
                    return;
                }

                _startValues[_progress] = startRotation;
                _targetValues[_progress] = endRotation;

                // There are 11 sectors (0-10) and the highlight rotates from 310(10) to 330(11) which is the first index,
                // If it's at the last index, reset it back to first index.
                int newSector = hitsector == _totalSectors ? 0 : hitsector;
                UpdateSector(newSector);

                // Set animation duration for highlight move animation
                AnimationDuration = _animationDurationHighlightMove;
                EnableAnimationSmoothing = true;

                // Make a smooth motion between sections
                InitializeAnimation(_progress, startRotation, endRotation);
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Commit(_sectorHovered);
        }

        /// <summary>
        /// Handles animations.
        /// </summary>
        protected override void UpdateAnimatedValue(string propertyKey, double newValue)
        {
            // Highlight rotating animation
            if (propertyKey == _progress)
            {
                // Skipping unchanged values avoids needless repaints.
                if (_highlightRotation == newValue) return;

                // Update and repaint, DonutWidget's OnPaint method checks whether an animation is playing and invokes necessary method.
                _highlightRotation = newValue;
                Invalidate();
            }
            // Commit Opacity animation
            else if (propertyKey == _opacity)
            {
                if (!_committing) return;

                // Update and repaint
                _currentOpacity = newValue;
                Invalidate();
            }
            // ScaleIn animation
            else if (propertyKey == _scale)
            {
                // Advance the progress of the scale in animation and repaint.
                if (_scalingIn)
                {
                    // The scale value is not used; each tick adds one step, and PaintOnScaleIn
                    // turns the step count into size factors.
                    _scaleInAnimatedProgress += 1;
                    Invalidate();
                }
            }
        }
        #endregion
        #region Paint helper methods

        /// <summary>
        /// Draws graphics of the Donut Widget.
        /// </summary>
        private void DrawGraphics()
        {
            _divisionLines = new GraphicsPath[_totalSectors];

            // Background highlight between the center and the start of the donut ring
            _sectorHighlight = new GraphicsPath();
            _innerCircleHighlight = new GraphicsPath();

            // Background circle below the icons
            _outerCircleHighlight = new GraphicsPath();

            // The circles that are stretched like straight rubber band to form a donut ring together
            _donut = new GraphicsPath();

            int sectorHighlightRadius = _widgetSize / 2;

            // Create the outer circle frame
            _outerCircle = Painting.CreateSquareFromCenter(_widgetCenter, sectorHighlightRadius);
            _innerCircle = Painting.CreateSquareFromCenter(_widgetCenter, sectorHighlightRadius - _innerOffset);

            // Create the donut ring from the two circles
            _donut.AddEllipse(_outerCircle);
            _donut.AddEllipse(_innerCircle);


            // First division line in vertical position, the rest are drawn by rotating this
            int halfRadius = _innerOffset / 2 + _donutStrokeThickness;
            // Icons sit midway across the ring, vertically above the centre, then rotate with the
            // division lines.
            PointF reference = new PointF(_widgetCenter.X, halfRadius + _spaceForDescription);
            GraphicsPath firstDivisionLine = new GraphicsPath();
            firstDivisionLine.AddLine(new PointF(_widgetCenter.X, _donutStrokeThickness + _spaceForDescription), new PointF(_widgetCenter.X, _innerOffset + _spaceForDescription));
            // Division lines are rotated by half an interval, so they fall between sectors while
            // icons sit at sector centres.
            IMatrix rotation = Matrix.FromRotationAt(-_angleInterval / 2, _widgetCenter);
            firstDivisionLine.Transform(rotation);
            _iconFrames[0] = Painting.CreateSquareFromCenter(reference, _iconRadius);

            _divisionLines[0] = firstDivisionLine;


            // Create subsequent division lines
            for (int i = 1; i < _totalSectors; i++)
            {
                // Each line and icon is produced from the previous one, so positions accumulate
                // rotations of one interval each.
                GraphicsPath copiedLine = new GraphicsPath(_divisionLines[i - 1].Clone());
                rotation = Matrix.FromRotationAt(_angleInterval, _widgetCenter);
                reference = rotation.TransformPoint(reference);
                _iconFrames[i] = Painting.CreateSquareFromCenter(reference, _iconRadius);

                copiedLine.Transform(rotation);
                _divisionLines[i] = copiedLine;
            }

            // Draw the sections
            // Build geometry anti-clockwise starting from the left.

            float worldAngle = 360 / _totalSectors;
            int angle = (int)(worldAngle * -0.5);

            // The sector must point to the top, the initial position returned by ContentRect is where the 0 in x axis is.
            // Later, -90 on initial and final angle should be used to rotate it to point up.
            float outerHeight = _widgetCenter.Y - _donutStrokeThickness - _spaceForDescription;
            RectangleF outerContentRect = Painting.CreateSquareFromCenter(_widgetCenter, outerHeight);

            // The arc is centred on -90 (the top): it is drawn from outer start to end, then back
            // along the inner arc, closing the wedge.
            _sectorHighlight.AddArc(outerContentRect, angle - 90, worldAngle);

            // clockwise inwards
            int innerOffsetHighlighter = _innerOffset + _donutStrokeThickness;

            float innerHeight = _widgetCenter.Y - innerOffsetHighlighter - _spaceForDescription;
            RectangleF innerContentRect = Painting.CreateSquareFromCenter(_widgetCenter, innerHeight);

            _sectorHighlight.AddArc(innerContentRect, angle * -1 - 90, worldAngle * -1);

            // Create the highlight below the icons
            float worldAngleForIcon = ((360 / _totalSectors) * 0.95f);
            int angleForIcons = (int)(worldAngleForIcon * -0.5);

            int innerOffsetHighlighter1 = _innerOffset + _donutStrokeThickness;
            float innerHeight1 = _widgetCenter.Y - innerOffsetHighlighter1 - _spaceForDescription;
            RectangleF innerContentRect1 = Painting.CreateSquareFromCenter(_widgetCenter, innerHeight1);
            _innerCircleHighlight.AddArc(innerContentRect1, angleForIcons * -1 - 90, worldAngleForIcon * -1);
        }

        /// <summary>
        /// Paint method used in general when the user is observing the UI and not taking an action 
        /// (not when committing with MouseUp/ScaleIn/ScaleOut animations).
        /// </summary>
        private void PaintOnSelecting(PaintEventArgs e)
        {
            // Paint inner circle
            e.Graphics.FillEllipse(Settings.Instance.Colors.ButtonColorDarker, _innerCircle);

            // Paint the donut with the tab lines
            e.Graphics.FillPath(Settings.Instance.Colors.ButtonColorDark, _donut);

            // Rotate the sector highlight & generally paint on sector rotation
            _sectorHighlight_current = new GraphicsPath();
            GraphicsPath currentIconHighlighter = new GraphicsPath();
            _sectorHighlight_current.AddPath(_sectorHighlight, false);
            currentIconHighlighter.AddPath(_innerCircleHighlight, false);
            IMatrix rotation = Matrix.FromRotationAt((float)_highlightRotation, _widgetCenter);
            _sectorHighlight_current.Transform(rotation);
            currentIconHighlighter.Transform(rotation);

            e.Graphics.FillPath(Settings.Instance.Colors.HighlightColorStrongestDarkOpaque, _sectorHighlight_current);

            // Paint the donut with the tab lines
            e.Graphics.DrawPath(new Pen(Settings.Instance.Colors.ButtonColorDark, _donutStrokeThickness), _donut);

            // Paint highlight below the icons
            e.Graphics.DrawPath(new Pen(Settings.Instance.Colors.WhiteColorOpaque, 3), currentIconHighlighter);

            // Paint icons at the center of each stripe
            int count = 0;
            foreach (RectangleF rect in _iconFrames)
            {
                e.Graphics.DrawImage(_menuimages[count], new RectangleF(_menuimages[count].Size), rect);

                // Paint the lines that separate sections
                e.Graphics.DrawPath(new Pen(Settings.Instance.Colors.ButtonColorDark, 1.5f), _divisionLines[count]);
                count++;
            }
        }

        /// <summary>
        /// Updates highlight to the specified section
        /// </summary>
        /// <param name="sector_new_adjusted"></param>
        private void UpdateSector(int sector_new_adjusted)
        {
            _label.Text = _menuTexts[sector_new_adjusted];
            _descriptionLabel.Text = _descriptionTexts[sector_new_adjusted];
            _sectorHovered = sector_new_adjusted;
        }

        #endregion

        #region ScaleIn Animation
        private int _scaleInAnimatedProgress;
        private int _scaleInAnimationIntervals;
        private const string _scale = "Scale";
        private bool _mouseMoved, _committing, _scalingIn;
        private DateTime _showTime;
        private double _outerCircleSizeFactor = 1;
        private double _innerCircleSizeFactor = 1;

        private void PaintOnScaleIn(PaintEventArgs e)
        {
            // the remainder value
            double delta = (1.0 / _scaleInAnimationIntervals) * 2;
            // The first half of the steps grows the inner circle and the second half the ring,
            // each by 2/steps per paint.
            if (_scaleInAnimatedProgress < (_scaleInAnimationIntervals / 2))
            {
                _innerCircleSizeFactor = _innerCircleSizeFactor + delta;
                _innerCircleSizeFactor = Math.Min(_innerCircleSizeFactor, 1);
            }
            else if (_scaleInAnimatedProgress >= (_scaleInAnimationIntervals / 2))
            {
                _outerCircleSizeFactor = _outerCircleSizeFactor + delta;
                _outerCircleSizeFactor = Math.Min(_outerCircleSizeFactor, 1);
            }

            float innerRadius = (float)((_widgetSize / 2 - _innerOffset) * (float)_innerCircleSizeFactor);
            RectangleF innerCircle = Painting.CreateSquareFromCenter(_widgetCenter, innerRadius);

            e.Graphics.FillEllipse(Settings.Instance.Colors.ButtonColorDarker, innerCircle);

            // The size factor starts at 0, so the ring is only painted once it has begun to grow.
            if (_outerCircleSizeFactor > 0)
            {
                GraphicsPath donut = new GraphicsPath();
                float outerRadius = (float)(innerRadius + _innerOffset * _outerCircleSizeFactor);
                RectangleF outerCircle = Painting.CreateSquareFromCenter(_widgetCenter, outerRadius);

                donut.AddEllipse(innerCircle);
                donut.AddEllipse(outerCircle);
                e.Graphics.FillPath(Settings.Instance.Colors.ButtonColorDark, donut);
            }
        }

        private void StartScaleInAnimation()
        {
            // Unhook the content so that nothing is painted during widget scale in animation
            Content = null;

            _scalingIn = true;
            _scaleInAnimatedProgress = 0;

            // Paint outer circle if radius is 0
            _outerCircleSizeFactor = 0;
            _innerCircleSizeFactor = 0;

            EnableAnimationSmoothing = false;
            AnimationFinished -= ScaleInFinished;
            AnimationFinished += ScaleInFinished;

            AnimationDuration = _animationDurationScaleIn;
            // Example: 50 ms / (1000 * 0.01) = 5 steps.
            _scaleInAnimationIntervals = (int)Math.Round(AnimationDuration / (1000 * Interval));

            // _scaleInAnimatedProgress increases until it reachs _scaleInAnimatedIntervals and the stop method is invoked
            InitializeAnimation(
                key: _scale,
                startValue: 0,
                endValue: 1
                );
        }

        private void ScaleInFinished(object sender, string key)
        {
            AnimationFinished -= ScaleInFinished;
            _scalingIn = false;

            // If _descriptionRoundedPanel has been removed, add it back
            if (!_pixelLayout.Children.Contains(_descriptionRoundedPanel))
            {
                _pixelLayout.Add(_descriptionRoundedPanel, new Point(
                (int)_widgetCenter.X - _descriptionLabelWidth / 2 - _descriptionLabelInnerPadding,
                _widgetSize + _descriptionPadding + _spaceForDescription
                ));
            }

            Content = _pixelLayout;
            Invalidate();
        }
        #endregion

        #region Commit logic

        /// <summary>
        /// Executes the action of the selected sector and starts the commit animation.
        /// </summary>
        private void Commit(int selectedIndex)
        {
            // Cap the selected index to be 0 by default
            SectorActive = selectedIndex == _totalSectors ? 0 : selectedIndex;

            // Index is in bounds, execute action and animate a release
            if (SectorActive < _clickActions.Length)
            {
                // The action runs before the fade starts, so a slow action delays the animation.
                _clickActions[SectorActive].Invoke();
            }

            StartCommitAnimation();
        }

        private void StartCommitAnimation()
        {
            _committing = true;
            IsAnimationInProgress = true;
            EnableAnimationSmoothing = true;

            // Remove description label to clean the center
            _pixelLayout.Remove(_descriptionRoundedPanel);
            Invalidate();

            AnimationDuration = _animationDurationCommit;

            // We animate the opacity of highlight and iconography and the highlight background circle.
            InitializeAnimation(_opacity, 1, 0);
        }

        private double _currentOpacity;
        /// <summary>
        /// Graphics when opacity of colored/white sections is being decreased away.
        /// </summary>
        private void PaintOnCommit(PaintEventArgs e)
        {
            // Paint the animated graphics
            Color highlightColor = Colors.SetOpacity(Settings.Instance.Colors.TextOnHUDColor, _currentOpacity);
            Color whiteColor = Colors.SetOpacity(Settings.Instance.Colors.WhiteColorOpaque, _currentOpacity);
            Color highlightAreaColor = Colors.SetOpacity(Settings.Instance.Colors.HighlightColorStrongestDarkOpaque, _currentOpacity);

            // Set the highlight color to the current opacity-adjusted value
            _sectorHighlight_current = new GraphicsPath();
            GraphicsPath currentIconHighlighter = new GraphicsPath();

            _sectorHighlight_current.AddPath(_sectorHighlight, false);
            currentIconHighlighter.AddPath(_innerCircleHighlight, false);

            // Rotate the highlight to the last one
            IMatrix rotation = Matrix.FromRotationAt(_sectorHovered * (360 / _totalSectors), _widgetCenter);
            _sectorHighlight_current.Transform(rotation);
            currentIconHighlighter.Transform(rotation);

            // Draw the section's name directly, as the content is removed while committing
            SizeF size = e.Graphics.MeasureString(Settings.Instance.Fonts.UIFont_12f_Medium, _menuTexts[SectorActive]);
            e.Graphics.DrawText(Settings.Instance.Fonts.UIFont_12f_Medium, new SolidBrush(highlightColor), Painting.CreateRectangleFromCenter(_widgetCenter, Width, size.Height), _menuTexts[SectorActive], FormattedTextWrapMode.Word, FormattedTextAlignment.Center, FormattedTextTrimming.WordEllipsis);

            // The rotating highlight behind the icons with adjusted opacity
            e.Graphics.FillPath(highlightAreaColor, _sectorHighlight_current);

            // Paint highlight below the icons
            e.Graphics.DrawPath(new Pen(whiteColor, 3), currentIconHighlighter);

            // No need to get it painted anymore
            Content = null;
        }
        #endregion
    }
}
