/*
 * Collects settings through chained calls and then, in Build, turns either a collection of
 * controls or a collection of data objects into the rows of one DraggableLayout. For data objects,
 * each row is a CustomButton or an expander whose header is filled by AddVisualControls.
 * AddVisualControls reads the object's properties by name through reflection and adds icons,
 * labels and small buttons in the order their Add calls were made. All row builders share this
 * builder's fields, including a side-bar seed that grows by one per row. Build reads the colors
 * and flags when it runs and hands the row factories to the layout, so every setting should be
 * made before Build is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace UI;

public class DraggableLayoutBuilder
{
    /// <summary>
    /// The single layout that all calls act on; padding and stroke settings are written straight to
    /// it instead of being kept in fields here.
    /// </summary>
    private readonly DraggableLayout _draggable;
    /// <summary>
    /// Only one of these two is set, depending on which constructor ran, and Build checks each for
    /// null to choose the row factory.
    /// </summary>
    private ObservableCollection<Control>? _controls;
    private ObservableCollection<object>? _bindings;

    private Color _hoverColor;
    private Color _highlightColor;

    /// <summary>
    /// Element keys in the order the Add calls were made. AddVisualControls walks this list, so
    /// call order becomes left-to-right order in each row. Calling the same Add method twice adds
    /// its key twice, and the element then appears twice, both using the last stored setting.
    /// </summary>
    private readonly List<string> _orderOfControls = new();

    /// <summary>
    /// Names of public properties on each bound object, looked up by reflection for every row. The
    /// icon property must hold an IconGetter, the text and side-bar color properties a
    /// StringBinding, and the selection, lock and visibility properties a BooleanBinding.
    /// </summary>
    private string _iconBindingProperty;
    private string _stringBindingProperty;
    private string _selectionBindingProperty;
    private string _colorReferenceProperty;
    private string _colorBindingProperty;
    private string _lockBindingProperty;
    private string _visibilityBindingProperty;

    /// <summary>
    /// Seed for side-bar colors: each row uses the current value and then increments it, so
    /// AddSideBar(5) gives the first three rows colors from seeds 5, 6 and 7.
    /// </summary>
    private int _seedForSideBarColor;

    private Action<CustomButton> _tickAction;
    private Action<CustomButton> _zoomAction;
    private Action<CustomButton> _deleteAction;
    private Func<CustomButton, bool> _deletePreventionCheck;

    private Action<CustomButton> _tabClickAction;

    private LabelFont _titleLabelFont;
    private Func<object, Control> _createExpanderControl;
    private string _expanderExpandedBindingProperty;

    private bool _createItemAsButton;
    private bool _addSideBar;
    private bool _addExpander;
    private bool _titleEditable;
    private bool _trimStrokeToSideBar;
    private bool _enableSingleSelection;
    private bool _enableMultipleSelection;
    private bool _addGrip;
    /// <summary>
    /// Separates an explicit hover color from the default; only when it is set do the small buttons
    /// inside a row get a hover color.
    /// </summary>
    private bool _hoverColorIsSet;

    /// <summary>
    /// Keys stored in _orderOfControls and matched by the switch in AddVisualControls.
    /// </summary>
    private const string _dLabel = "Label";
    private const string _dIcon = "Image";
    private const string _dTick = "Tick";
    private const string _dZoom = "Zoom";
    private const string _dColor = "Color";
    private const string _dLock = "Lock";
    private const string _dVisibility = "Visibility";
    private const string _dDelete = "Delete";

    private bool _dDarkVisibilityButton;
    private bool _dDarkDeleteButton;

    /// <summary>
    /// Each control is either wrapped in a CustomButton row or placed as it is, depending on
    /// createItemAsButton.
    /// </summary>
    public DraggableLayoutBuilder(ObservableCollection<Control> controls, bool createItemAsButton = true)
    {
        _draggable = new DraggableLayout();
        _createItemAsButton = createItemAsButton;
        _controls = controls;
    }

    public DraggableLayoutBuilder(
        ObservableCollection<object> bindings)
    {
        _draggable = new DraggableLayout();
        _bindings = bindings;
    }

    public DraggableLayoutBuilder AddGrip()
    {
        _addGrip = true;

        return this;
    }

    public DraggableLayoutBuilder AddIcon(string iconGetterProperty)
    {
        _iconBindingProperty = iconGetterProperty;
        _orderOfControls.Add(_dIcon);

        return this;
    }

    public DraggableLayoutBuilder AddStroke(bool addTopStroke = false)
    {
        _draggable.AddStroke = true;
        _draggable.AddTopStroke = addTopStroke;

        return this;
    }

    /// <summary>
    /// Without a seed or a property name, side-bar colors come from seeds counting up from zero.
    /// </summary>
    public DraggableLayoutBuilder AddSideBar(bool trimStrokeToSideBar = false)
    {
        _addSideBar = true;
        _trimStrokeToSideBar = trimStrokeToSideBar;

        return this;
    }

    public DraggableLayoutBuilder AddSideBar(int seedForSideBarColor, bool trimStrokeToSideBar = false)
    {
        _addSideBar = true;
        _trimStrokeToSideBar = trimStrokeToSideBar;
        _seedForSideBarColor = seedForSideBarColor;

        return this;
    }

    /// <summary>
    /// The side-bar color then comes from the Text of the named StringBinding property on each
    /// object instead of from the running seed.
    /// </summary>
    public DraggableLayoutBuilder AddSideBar(string colorReferenceProperty, bool trimStrokeToSideBar = false)
    {
        _addSideBar = true;
        _trimStrokeToSideBar = trimStrokeToSideBar;
        _colorReferenceProperty = colorReferenceProperty;

        return this;
    }

    public DraggableLayoutBuilder AddText(string stringBindingProperty, LabelFont labelFont = LabelFont.ContentOnHUD,
        bool editable = true)
    {
        _stringBindingProperty = stringBindingProperty;
        _titleEditable = editable;
        _titleLabelFont = labelFont;
        _orderOfControls.Add(_dLabel);

        return this;
    }

    public DraggableLayoutBuilder SetTabClickAction(Action<CustomButton> tabClickAction)
    {
        _tabClickAction = tabClickAction;

        return this;
    }

    public DraggableLayoutBuilder AddZoomButton(Action<CustomButton> zoomButtonClickAction)
    {
        _zoomAction = zoomButtonClickAction;
        _orderOfControls.Add(_dZoom);

        return this;
    }

    public DraggableLayoutBuilder AddTickButton(Action<CustomButton> tickButtonClickAction)
    {
        _tickAction = tickButtonClickAction;
        _orderOfControls.Add(_dTick);

        return this;
    }

    /// <summary>
    /// When shouldPreventDelete is null, the null-conditional call yields null, which is not true,
    /// so deletion always goes ahead.
    /// </summary>
    public DraggableLayoutBuilder AddDeleteButton(Action<CustomButton> deleteButtonClickAction,
        Func<CustomButton, bool>? shouldPreventDelete = null, bool darkDeleteButton = false)
    {
        _deleteAction = deleteButtonClickAction;
        _deletePreventionCheck = shouldPreventDelete;
        _dDarkDeleteButton = darkDeleteButton;
        _orderOfControls.Add(_dDelete);

        return this;
    }

    public DraggableLayoutBuilder AddColorButton(string colorBindingProperty)
    {
        _colorBindingProperty = colorBindingProperty;
        _orderOfControls.Add(_dColor);

        return this;
    }

    public DraggableLayoutBuilder AddLockButton(string lockBindingProperty)
    {
        _lockBindingProperty = lockBindingProperty;
        _orderOfControls.Add(_dLock);

        return this;
    }

    public DraggableLayoutBuilder AddVisibilityButton(string booleanBindingProperty, bool darkVisibilityButton = false)
    {
        _visibilityBindingProperty = booleanBindingProperty;
        _orderOfControls.Add(_dVisibility);
        _dDarkVisibilityButton = darkVisibilityButton;

        return this;
    }

    public DraggableLayoutBuilder SetHoverColor(Color hoverColor)
    {
        _hoverColor = hoverColor;
        _hoverColorIsSet = true;

        return this;
    }

    /// <summary>
    /// An empty booleanBindingProperty leaves the expanded-state property unset, so each expander
    /// gets its own BooleanBinding that starts active.
    /// </summary>
    public DraggableLayoutBuilder AddExpander(Func<object, Control> createExpanderControl,
        string booleanBindingProperty = "")
    {
        _addExpander = true;
        _createExpanderControl = createExpanderControl;

        if (booleanBindingProperty != "") _expanderExpandedBindingProperty = booleanBindingProperty;

        return this;
    }

    /// <summary>
    ///     Highlight Color is the color that is used when the corresponding object is in focus.
    ///     E.g. a curve should be highlighted when it is selected.
    /// </summary>
    public DraggableLayoutBuilder SetHighlightColor(Color highlightColor)
    {
        _highlightColor = highlightColor;

        return this;
    }

    public DraggableLayoutBuilder SetPadding(Padding padding)
    {
        _draggable.Padding = padding;

        return this;
    }

    /// <summary>
    /// Single and multiple selection share one property name; single selection also makes
    /// activating one item deactivate all the others.
    /// </summary>
    public DraggableLayoutBuilder EnableSingleSelection(string selectionBindingProperty)
    {
        _selectionBindingProperty = selectionBindingProperty;
        _enableSingleSelection = true;

        return this;
    }

    public DraggableLayoutBuilder EnableMultipleSelection(string selectionBindingProperty)
    {
        _selectionBindingProperty = selectionBindingProperty;
        _enableMultipleSelection = true;

        return this;
    }

    public DraggableLayout Build()
    {
        // An unset Color field equals transparent black, so a color that was never set, or was set
        // to exactly that value, is replaced by the settings default.
        if (_hoverColor == Color.FromArgb(0, 0, 0, 0)) _hoverColor = Settings.Instance.Colors.ButtonColorLight;

        if (_highlightColor == Color.FromArgb(0, 0, 0, 0))
            _highlightColor = Settings.Instance.Colors.HighlightColorLightest;

        // Expanders are only built for data objects; rows made from controls never get them.
        if (_bindings != null)
        {
            if (_addExpander)
                _draggable.CreateFromObjects(BuildExpanderFromObject, _bindings);
            else
                _draggable.CreateFromObjects(BuildButtonFromObject, _bindings);
        }

        if (_controls != null)
        {
            // Without wrapping, the identity factory places each control in the layout unchanged.
            if (_createItemAsButton)
                _draggable.CreateFromControls(BuildButtonFromControl, _controls);
            else
                _draggable.CreateFromControls(control => control, _controls);
        }

        // The stroke offset is applied only when the stroke is trimmed to the side bar and a grip
        // is also shown.
        if (_trimStrokeToSideBar && _addGrip) _draggable.StrokeOffset = Settings.Instance.General.DraggableLayoutOffset;

        return _draggable;
    }

    /// <summary>
    /// Appends one element per key in _orderOfControls to the row's horizontal layout, reading each
    /// object property by reflection.
    /// </summary>
    private void AddVisualControls(object binding, DynamicLayout layout)
    {
        // Small buttons use a hover color derived from the configured one by CalculateHoverColor
        // with 30, not the row's own hover color.
        var hover = Colors.CalculateHoverColor(_hoverColor, 30);

        for (var i = 0; i < _orderOfControls.Count; i++)
        {
            var element = _orderOfControls[i];

            switch (element)
            {
                case _dIcon:
                {
                    var iconProperty = binding.GetType().GetProperty(_iconBindingProperty);
                    // continue moves on to the next key, so a missing property leaves that element
                    // out of the row without raising an error.
                    if (iconProperty == null) continue;

                    var iconGetter = iconProperty.GetValue(binding) as IconGetter;

                    // The image view takes both its image and its size from the same icon getter.
                    var icon = new ImageView
                        {Image = iconGetter.GetIcon(), Size = iconGetter.GetIcon().Size};
                    layout.Add(icon, false);

                    break;
                }
                case _dLabel:
                {
                    var textProperty = binding.GetType().GetProperty(_stringBindingProperty);
                    if (textProperty == null) continue;

                    var bindingText = textProperty.GetValue(binding) as StringBinding;
                    if (bindingText == null) continue;

                    var labelBuilder =
                        new LabelBuilder(bindingText).AddStyle(_titleLabelFont);
                    if (_titleEditable)
                        labelBuilder.IsEditable();

                    var label = labelBuilder.Build();
                    // The label sits 2 units from its left neighbour in an expander header and 4
                    // units in a button row.
                    label.Padding = new Padding(_addExpander ? 2 : 4, 0, 0, 0);
                    // True lets the label take the row's spare width, so the elements added after
                    // it sit at the far end of the row.
                    layout.Add(label, true);

                    break;
                }
                case _dTick:
                {
                    // No property is read here; the row's object is attached so the tick action
                    // receives a button that carries it.
                    var tickButton =
                        new CustomButtonBuilder(
                                new IconGetter(IconServer.GetTickIcon, Settings.Instance.General.SmallIconButtonSize.Height))
                            .SetStyle(VisualStyle.Circle)
                            .AttachBinding(binding)
                            .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                            .SetClickAction(_tickAction);
                    if (_hoverColorIsSet) tickButton.SetHoverColor(hover);

                    var button = tickButton.Build();
                    layout.Add(button, false);

                    break;
                }
                case _dZoom:
                {
                    var zoomButton =
                        new CustomButtonBuilder(
                                new IconGetter(IconServer.GetZoomIcon, Settings.Instance.General.SmallIconButtonSize.Height))
                            .SetStyle(VisualStyle.Circle)
                            .AttachBinding(binding)
                            .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                            .SetClickAction(_zoomAction);
                    if (_hoverColorIsSet) zoomButton.SetHoverColor(hover);

                    var button = zoomButton.Build();
                    layout.Add(button, false);

                    break;
                }
                case _dColor:
                {
                    var colorProperty = binding.GetType().GetProperty(_colorBindingProperty);
                    if (colorProperty == null) continue;

                    var colorBinding = colorProperty.GetValue(binding) as ColorBinding;
                    if (colorBinding == null) continue;

                    var colorIcon =
                        new SolidColor(VisualStyle.Circle, colorBinding)
                        {
                            Size = Settings.Instance.General.ColorButtonSize,
                            HasStroke = true
                        };

                    // This button is bound to the ColorBinding itself rather than to the row's
                    // object, and clicking it opens the color drop-down.
                    var colorButton =
                        new CustomButtonBuilder(colorIcon).SetStyle(VisualStyle.Circle)
                            .SetBackgroundColor(Eto.Drawing.Colors.Transparent).AttachBinding(colorBinding)
                            .SetClickAction(Popup.ShowColorDropDown);
                    if (_hoverColorIsSet) colorButton.SetHoverColor(hover);

                    var button = colorButton.Build();
                    layout.Add(button, false);

                    break;
                }
                case _dVisibility:
                {
                    var visibilityProperty =
                        binding.GetType().GetProperty(_visibilityBindingProperty);
                    var visibilityBinding = visibilityProperty.GetValue(binding) as BooleanBinding;
                    if (visibilityBinding == null) continue;

                    // The off icon becomes the button's main image and the on icon its toggle
                    // image, while the visibility binding supplies the state; the dark flag only
                    // picks darker variants.
                    var enabled = !_dDarkVisibilityButton
                        ? new IconGetter(IconServer.GetOffLightenedIcon, Settings.Instance.General.SmallIconButtonSize.Height)
                        : new IconGetter(IconServer.GetOffLightenedIconDark, Settings.Instance.General.SmallIconButtonSize.Height);
                    var disabled = !_dDarkVisibilityButton
                        ? new IconGetter(IconServer.GetOnIcon, Settings.Instance.General.SmallIconButtonSize.Height)
                        : new IconGetter(IconServer.GetOnIconDark, Settings.Instance.General.SmallIconButtonSize.Height);

                    var visibilityButton = new CustomButtonBuilder(enabled, visibilityBinding)
                        .SetStyle(VisualStyle.Circle)
                        .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                        .EnableToggleMode(false)
                        .AttachBinding(binding)
                        .AddToggleImage(disabled);

                    if (_hoverColorIsSet) visibilityButton.SetHoverColor(hover);

                    var button = visibilityButton.Build();
                    layout.Add(button, false);

                    break;
                }
                case _dLock:
                {
                    var lockProperty =
                        binding.GetType().GetProperty(_lockBindingProperty);
                    var lockBinding = lockProperty.GetValue(binding) as BooleanBinding;

                    // The unlock icon is the main image and the lock icon the toggle image, with
                    // the lock binding supplying the state.
                    var disabled =
                        new IconGetter(IconServer.GetUnlockIcon, Settings.Instance.General.SmallIconButtonSize.Height);
                    var enabled = new IconGetter(IconServer.GetLockIcon,
                        Settings.Instance.General.SmallIconButtonSize.Height);

                    var lockButton =
                        new CustomButtonBuilder(disabled, lockBinding)
                            .SetStyle(VisualStyle.Circle)
                            .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                            .EnableToggleMode(false)
                            .AttachBinding(binding)
                            .AddToggleImage(enabled);
                    if (_hoverColorIsSet) lockButton.SetHoverColor(hover);

                    var button = lockButton.Build();
                    layout.Add(button, false);

                    break;
                }
                case _dDelete:
                {
                    // The dark variant tints the delete icon to near-black gray and wraps it in an
                    // ImageView, so it is not sized through SmallIconButtonSize like the light
                    // variant.
                    var deleteButton =
                        _dDarkDeleteButton
                            ? new CustomButtonBuilder(new ImageView() { Image = CustomButton.TintImage(IconServer.GetDeleteIcon(), Color.FromGrayscale(0.1f, 1f)) })
                            : new CustomButtonBuilder(new IconGetter(IconServer.GetDeleteIcon, Settings.Instance.General.SmallIconButtonSize.Height));

                    deleteButton.SetStyle(VisualStyle.Circle).SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                        .AttachBinding(binding).SetClickAction(button =>
                        {
                            // Order matters here: the check can veto the delete, the caller's
                            // action then runs while the object is still in the collection, and
                            // only afterwards is the object removed from _bindings.
                            if (_deletePreventionCheck?.Invoke(button) == true) return;
                            _deleteAction?.Invoke(button);
                            if (_bindings.Contains(binding)) _bindings.Remove(binding);
                        });

                    if (_hoverColorIsSet) deleteButton.SetHoverColor(hover);

                    var button = deleteButton.Build();
                    layout.Add(button, false);

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Wraps one control in a transparent CustomButton row that uses the builder's shared colors,
    /// click action, grip and side-bar settings.
    /// </summary>
    private CustomButton BuildButtonFromControl(Control control)
    {
        var layout = new DynamicLayout();
        layout.AddSeparateRow(control);

        var builder = new CustomButtonBuilder(layout).SetBackgroundColor(Eto.Drawing.Colors.Transparent)
            .SetHoverColor(_hoverColor).SetHighlightColor(_highlightColor).SetClickAction(_tabClickAction);

        if (_enableSingleSelection || _enableMultipleSelection) builder.EnableToggleMode(true);

        if (_addGrip) builder.AddGrip();

        if (_addSideBar) builder.AddSideBar(Colors.GetRandomColor(_seedForSideBarColor));
        // The seed grows even when no side bar is drawn, so turning side bars on later does not
        // shift which seed each row position gets.
        _seedForSideBarColor++;

        return builder.Build();
    }

    /// <summary>
    /// Builds a row for one data object: AddVisualControls fills the header, and selection, grip
    /// and side bar are then layered on by the button builder.
    /// </summary>
    private CustomButton BuildButtonFromObject(object binding)
    {
        var layout = new DynamicLayout
            {Padding = new Padding(0, 0, 0, 0), Spacing = new Size(2, 0)};
        layout.BeginHorizontal();

        AddVisualControls(binding, layout);

        CustomButtonBuilder buttonBuilder;
        // With a selection property, its BooleanBinding is handed to the button builder so the
        // toggle state follows the object's selection.
        if (_selectionBindingProperty != null && _selectionBindingProperty != string.Empty)
        {
            var selectBinding =
                binding.GetType().GetProperty(_selectionBindingProperty)
                    .GetValue(binding) as BooleanBinding;

            // Only single selection supplies a handler. Removing it before adding it keeps a
            // single subscription when a row is built again for the same object.
            var handler = _enableSingleSelection
                ? new PropertyChangedEventHandler(DataBinding_PropertyChanged_SingleSelection)
                : null;
            selectBinding.PropertyChanged -= handler;
            selectBinding.PropertyChanged += handler;

            buttonBuilder = new CustomButtonBuilder(layout, selectBinding);
        }
        else
        {
            buttonBuilder = new CustomButtonBuilder(layout);
        }

        buttonBuilder
            .SetBackgroundColor(Eto.Drawing.Colors.Transparent).AttachBinding(binding).SetHoverColor(_hoverColor)
            .SetHighlightColor(_highlightColor).SetClickAction(_tabClickAction);
        if (_enableSingleSelection || _enableMultipleSelection) buttonBuilder.EnableToggleMode(true);

        if (_addGrip) buttonBuilder.AddGrip();

        if (_addSideBar)
        {
            if (_colorReferenceProperty == null)
                buttonBuilder.AddSideBar(Colors.GetRandomColor(_seedForSideBarColor));
            else
            {
                // The side-bar color comes from the object's current Text when the row is built.
                var colorBinding = binding.GetType().GetProperty(_colorReferenceProperty).GetValue(binding) as StringBinding;

                buttonBuilder.AddSideBar(Colors.GetRandomColor(colorBinding.Text));
            }
        }

        // The seed still grows here, so rows that switch between seed-based and text-based colors
        // keep their seed positions.
        _seedForSideBarColor++;

        return buttonBuilder.Build();
    }

    /// <summary>
    /// Builds an expander whose header holds the same visual controls as a button row and whose
    /// body comes from the AddExpander callback, which is called once per object.
    /// </summary>
    private Control BuildExpanderFromObject(object binding)
    {
        var layout = new DynamicLayout()
            {Padding = new Padding(0, 0, 0, 0), Spacing = new Size(2, 0)};
        layout.BeginHorizontal();

        AddVisualControls(binding, layout);

        // Without a named property, a fresh binding that starts active is used, so every expander
        // starts expanded and keeps its state only in this binding.
        var boolBinding = new BooleanBinding {Active = true};
        if (!string.IsNullOrEmpty(_expanderExpandedBindingProperty))
            boolBinding = binding.GetType().GetProperty(_expanderExpandedBindingProperty).GetValue(binding) as
                BooleanBinding;

        // The highlight color passed here serves as the header's second background color next to
        // the hover color.
        var expanderBuilder = new ExpanderBuilder(layout, _createExpanderControl.Invoke(binding), boolBinding)
            .AddArrow()
            .BoldenHeaderWhenExpanded()
            .SetHeaderHoverBackground(_hoverColor, _highlightColor)
            .SetLeftPadding(Settings.Instance.General.ExpanderHeaderPadding, 2);

        if (_addGrip) expanderBuilder.AddGrip();

        if (_addSideBar)
        {
            if (_colorReferenceProperty == null)
                expanderBuilder.AddSideBar(Colors.GetRandomColor(_seedForSideBarColor));
            else
            {
                var colorBinding = binding.GetType().GetProperty(_colorReferenceProperty).GetValue(binding) as StringBinding;

                expanderBuilder.AddSideBar(Colors.GetRandomColor(colorBinding.Text));
            }
        }

        var expander = expanderBuilder.Build();

        //Disables header highlight when mouse is not over the header area.
        expander.MouseMove += (s, e) =>
        {
            // The sender is cast to Expander; that holds because the handler is only attached to
            // this expander.
            if (!(s as Expander)!.HeaderButton.IsHovered) e.Handled = true;
        };

        // The seed advances once per expander, matching the button rows.
        _seedForSideBarColor++;

        return expander;
    }

    /// <summary>
    /// Enforces single selection across all bound objects whenever one selection binding changes.
    /// </summary>
    private void DataBinding_PropertyChanged_SingleSelection(object sender, PropertyChangedEventArgs e)
    {
        var senderBinding = sender as BooleanBinding;

        // Only a change that leaves Active true triggers clearing. The other items then turn false
        // and raise their own events, which this check ignores, so there is no cascade. For
        // example, with A active, activating C sets A and B to false, and C stays true.
        if (e.PropertyName == nameof(senderBinding.Active) && senderBinding.Active)
        {
            foreach (var dataBinding in _bindings)
            {
                // The reference check against sender keeps the item that was just activated.
                if (dataBinding.GetType().GetProperty(_selectionBindingProperty)!.GetValue(dataBinding) is
                        BooleanBinding selectableBinding && selectableBinding != sender)
                    selectableBinding.Active = false;
            }
        }
    }
}
