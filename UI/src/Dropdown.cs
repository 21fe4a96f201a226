/*
 * A clickable selector that shows the chosen item's text and optional icon on a custom button and,
 * when clicked, opens a popup listing every item as a toggle button. Items live in an observable
 * list that is either owned by the control or taken from a bound collection, and each add, remove
 * or reset of that list recomputes the selected index. Selection is held as both an item and an
 * index kept in step, and display texts and icons are looked up per item in dictionaries, with
 * ToString as the text fallback. Nothing is drawn until _initiated is set; after that the first
 * UpdateDisplay builds the button once, and later calls only refresh its text and icon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    public class Dropdown : Drawable
    {
        internal bool _hasArrow { get; set; } = true;
        internal CustomButton DropdownButton;
        internal LabelFont _labelFont = LabelFont.UIText;
        private Eto.Forms.ImageView _currentIcon = new Eto.Forms.ImageView();
        internal Label _label;
        internal int _displayIconSize;
        private Popup _popup;
        /// <summary>
        /// Keyed by item equality, so equal values such as the same enum member share one icon;
        /// filled by SetItemIcon and read whenever the display or popup is built.
        /// </summary>
        private Dictionary<object, Image> _iconMapping = new Dictionary<object, Image>();
        /// <summary>
        /// The display label is bound to this, so setting its Text updates the shown label without
        /// rebuilding the button.
        /// </summary>
        private readonly StringBinding _displayTextBinding = new StringBinding();
        /// <summary>
        /// Replaced rather than cleared by AddItems after a bind and by BindToCollection, which is
        /// why each replacement re-attaches Items_CollectionChanged.
        /// </summary>
        private ObservableCollection<object> _items = new ObservableCollection<object>();
        private object _selectedItem;
        private readonly Dictionary<object, string> _displayTextMapping = new Dictionary<object, string>();
        internal bool _initiated = false;
        /// <summary>
        /// -1 means nothing is selected or the selected item is not in the list.
        /// </summary>
        private int _selectedIndex = -1;
        internal bool ControlsAreDraggable { get; set; }

        /// <summary>
        /// True while _items is a bound collection or a mirror of one; AddItems checks it to drop
        /// the binding before adding.
        /// </summary>
        private bool _isExternalCollection = false;
        /// <summary>
        /// The collection most recently bound; mirror handlers compare the event sender against it
        /// so changes from an earlier collection are ignored.
        /// </summary>
        private object _syncSource;

        public ObservableCollection<object> Items => _items;
        public StringBinding DisplayTextBinding => _displayTextBinding;
        public object SelectedItem
        {
            get => _selectedItem;
            set
            {
                // Setting an equal value does nothing and raises no events; otherwise the index is
                // recomputed from the list, giving -1 when the item is not in it.
                if (!Equals(_selectedItem, value))
                {
                    _selectedItem = value;
                    UpdateSelectedIndex();
                    UpdateDisplay();
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    // An index outside 0..Count-1 is stored but leaves the selected item and
                    // displayed text unchanged; with 3 items, setting 5 stores 5 while the old
                    // item stays shown.
                    if (value >= 0 && value < _items.Count)
                    {
                        _selectedItem = _items[value];
                        UpdateDisplay();
                        OnPropertyChanged(nameof(SelectedItem));
                    }
                }
            }
        }
        public event EventHandler<PropertyChangedEventArgs> PropertyChanged;
        public Dropdown()
        {
            _items.CollectionChanged += Items_CollectionChanged;
        }
        /// <summary>
        /// Runs on every change to the current list so the index follows the selected item as it
        /// moves; removing that item gives -1 while the item itself stays selected.
        /// </summary>
        private void Items_CollectionChanged(object sender,
                                   NotifyCollectionChangedEventArgs e)
        {
            UpdateSelectedIndex();
            OnPropertyChanged(nameof(Items));
        }
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        private void UpdateSelectedIndex()
        {
            _selectedIndex = _selectedItem != null ? _items.IndexOf(_selectedItem) : -1;
            OnPropertyChanged(nameof(SelectedIndex));
        }
        public void UpdateDisplay()
        {
            // Before the builder's Build sets _initiated this returns at once, so settings applied
            // while building take effect on the first real call.
            if (!_initiated) return;

            // The button and its layout are made only once; later calls skip this block and just
            // update the bound text and the icon below.
            if (Content == null)
            {
                var label = new LabelBuilder(DisplayTextBinding)
                     .AddStyle(_labelFont)
                     .Build();

                var layout = new DynamicLayout
                {
                    Padding = new Padding(8, 0),
                    Spacing = new Size(18, 4)
                };

                layout.BeginHorizontal();

                if (_selectedItem != null && _iconMapping.TryGetValue(_selectedItem, out var icon))
                {
                    _currentIcon.Image = icon;
                    // A size of 0 means the icon's own size; any other value forces a square of
                    // that many pixels, so 20 gives 20x20.
                    _currentIcon.Size = _displayIconSize == 0 ? icon.Size : new Size(_displayIconSize, _displayIconSize);
                }

                layout.Add(_currentIcon);
                layout.Add(label, true);

                if (_hasArrow)
                {
                    layout.Add(new ImageView
                    {
                        Image = Settings.Instance.Icons.Expand,
                        Size = new Size(16, 16)
                    });
                }

                layout.EndHorizontal();

                DropdownButton = new CustomButtonBuilder(layout, null)
                     .SetStyle(VisualStyle.RoundedRectangle)
                     .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                     .SetHoverColor(Colors.CalculateHoverColor(Settings.Instance.Colors.ButtonColorDarker, 30))
                     .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                     .SetClickAction(b => ShowDropdown())
                     .Build();

                Content = DropdownButton;
            }

            // With no selection the text is cleared, but the last icon is left as it was.
            if (_selectedItem == null)
            {
                _displayTextBinding.Text = string.Empty;
                return;
            }

            _displayTextBinding.Text = _displayTextMapping.TryGetValue(_selectedItem, out var displayText)
                ? displayText
                : _selectedItem.ToString();

            if (_selectedItem != null && _iconMapping.TryGetValue(_selectedItem, out var dIcon))
            {
                _currentIcon.Image = dIcon;
                _currentIcon.Size = _displayIconSize == 0 ? dIcon.Size : new Size(_displayIconSize, _displayIconSize);
            }
        }

        /// <summary>
        /// The item buttons are rebuilt on each opening, so items, texts and icons changed since
        /// the last opening are shown.
        /// </summary>
        internal void ShowDropdown()
        {
            if (_items == null)
            {
                _items = new ObservableCollection<object>();
                _items.CollectionChanged += Items_CollectionChanged;
                _isExternalCollection = false;
            }
            var controls = new ObservableCollection<Control>();

            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                // A per-iteration copy, so each click handler selects its own row rather than the
                // loop's final value.
                var index = i;
                var isSelected = Equals(item, _selectedItem);

                var buttonLayout = new DynamicLayout
                {
                    Padding = new Padding(8, 0),
                    Spacing = new Size(4, 4)
                };

                buttonLayout.BeginHorizontal();

                if (_iconMapping.TryGetValue(item, out var icon))
                {
                    buttonLayout.Add(new ImageView { Image = icon, Size = icon.Size });
                }

                buttonLayout.Add(
                    new LabelBuilder(GetDisplayText(item))
                        .AddStyle(LabelFont.UIText)
                        .Build(),
                    true
                );

                buttonLayout.EndHorizontal();

                // Toggle mode with Active set from isSelected marks the row of the current item.
                var button = new CustomButtonBuilder(buttonLayout, new BooleanBinding { Active = isSelected })
                    .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                    .SetHoverColor(Colors.CalculateHoverColor(Settings.Instance.Colors.ButtonColorMedium, 30))
                    .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                    .EnableToggleMode()
                    .SetClickAction(btn =>
                    {
                        // _popup is read at click time, after it has been assigned below, and the
                        // selection is made before the popup closes.
                        SelectedIndex = index;
                        _popup.Close();
                    })
                    .Build();

                controls.Add(button);
            }


            if (ControlsAreDraggable)
            {
                _popup = Popup.CreateDropDown(DropdownButton, controls, null, null, null);
            }
            else
            {
                _popup = Popup.CreateDropDown(
                                DropdownButton,
                                controls,
                                1,
                                null,
                                null,
                                new Padding(4, 4, 4, 0),
                                Settings.Instance.Colors.ButtonColorDark,
                                PopupPosition.BottomCenter
                            );
            }

            // These settings are applied after creation, in both branches.
            _popup.BackgroundColor = Settings.Instance.Colors.ButtonColorDark;
            _popup.Offset = new Point(0, 1);
            _popup.Padding = new Padding(5, 0, 5, 0);
            _popup.EscapeKeyPressed += (s, e) => _popup.Close();
            _popup.Show(true);
        }

        /// <summary>
        /// Adds to the owned list; when a collection is bound, the binding is dropped first and a
        /// fresh owned list started, so these items do not go into the caller's collection.
        /// Example: an empty dropdown given A and B ends with SelectedIndex 0 and shows A.
        /// </summary>
        public Dropdown AddItems(IEnumerable<object> items)
        {
            if (items == null) return this;

            if (_isExternalCollection)
            {
                DetachFromCollection();

                _items = new ObservableCollection<object>();
                _items.CollectionChanged += Items_CollectionChanged;
                _isExternalCollection = false;
            }

            foreach (var item in items)
            {
                _items.Add(item);
            }

            if (_selectedIndex == -1 && _items.Count > 0)
            {
                SelectedIndex = 0;
            }

            return this;
        }

        public Dropdown SetItemIcon(object item, IconGetter icon)
        {
            if (item == null || icon == null) return this;
            // GetIcon is called once here and its image stored; the shown icon changes only at the
            // next UpdateDisplay or popup opening.
            _iconMapping[item] = icon.GetIcon();
            return this;
        }

        public Dropdown SetDisplayText(object item, string displayText)
        {
            if (item == null) return this;

            _displayTextMapping[item] = displayText;

            // Only the selected item's text is on screen, so only that case needs a refresh; other
            // texts appear when the popup is next built.
            if (Equals(item, _selectedItem))
            {
                UpdateDisplay();
            }

            return this;
        }

        public string GetDisplayText(object item)
        {
            if (item == null) return string.Empty;

            return _displayTextMapping.TryGetValue(item, out var displayText)
                ? displayText
                : item.ToString();
        }

        /// <summary>
        /// An ObservableCollection&lt;object&gt; is used directly as the item list, while any other
        /// element type is copied into an owned mirror that replays the source's change events.
        /// </summary>
        public Dropdown BindToCollection<T>(ObservableCollection<T> collection)
        {
            if (collection == null) return this;

            // Only this control's handler is removed. A sync handler attached to an earlier typed
            // collection stays subscribed but ignores changes once another collection is bound.
            DetachFromCollection();
            _syncSource = collection;

            if (typeof(T) == typeof(object))
            {
                // The cast succeeds because T is object, so the list and the caller's collection
                // are one instance and edits reach Items_CollectionChanged directly.
                _items = (ObservableCollection<object>)(object)collection;
                _isExternalCollection = true;
            }
            else
            {

                _items = new ObservableCollection<object>();
                _isExternalCollection = true;

                foreach (var item in collection)
                {
                    _items.Add(item);
                }

                // This handler stays on the source after later binds; the sender check keeps it
                // from touching a list it no longer mirrors.
                collection.CollectionChanged += (sender, e) =>
                {
                    if (ReferenceEquals(sender, _syncSource))
                        SynchronizeCollections(sender, e);
                };
            }

            _items.CollectionChanged += Items_CollectionChanged;

            // With nothing selected the first item is chosen; otherwise the old selection is
            // looked up in the new list, giving -1 if it is absent.
            if (_selectedIndex == -1 && _items.Count > 0)
            {
                SelectedIndex = 0;
            }
            else
            {
                UpdateSelectedIndex();
            }

            OnPropertyChanged(nameof(Items));
            UpdateDisplay();

            return this;
        }

        private void SynchronizeCollections(object sender,
                                          NotifyCollectionChangedEventArgs e)
        {
            // Unhooked during the replay so the index is not recomputed for each step; it is
            // recomputed once after the handler is re-attached.
            _items.CollectionChanged -= Items_CollectionChanged;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        _items.Insert(e.NewStartingIndex + i, e.NewItems[i]);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        // Each removal shifts the next item into the same slot, so the start index
                        // is reused; removing 2 items at index 3 calls RemoveAt(3) twice.
                        _items.RemoveAt(e.OldStartingIndex);
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        _items[e.NewStartingIndex + i] = e.NewItems[i];
                    }
                    break;

                case NotifyCollectionChangedAction.Move:
                    // Moves a single item from OldStartingIndex to NewStartingIndex.
                    var item = _items[e.OldStartingIndex];
                    _items.RemoveAt(e.OldStartingIndex);
                    _items.Insert(e.NewStartingIndex, item);
                    break;

                case NotifyCollectionChangedAction.Reset:
                    _items.Clear();
                    // A reset event carries no items, so the mirror is refilled by enumerating the
                    // source itself.
                    if (sender is System.Collections.IEnumerable enumerable)
                    {
                        foreach (var newItem in enumerable)
                        {
                            _items.Add(newItem);
                        }
                    }
                    break;
            }

            _items.CollectionChanged += Items_CollectionChanged;
            UpdateSelectedIndex();
            UpdateDisplay();
            OnPropertyChanged(nameof(Items));
        }

        public Dropdown AddItemsFromEnum<TEnum>(params TEnum[] excludeValues)
            where TEnum : Enum
        {
            // Values come in Enum.GetValues order and go through AddItems, which also selects the
            // first one when nothing is selected.
            var enumValues = Enum.GetValues(typeof(TEnum));
            var excludeSet = new HashSet<TEnum>(excludeValues);
            var items = new List<object>();

            foreach (var value in enumValues)
            {
                if (value is TEnum enumValue && !excludeSet.Contains(enumValue))
                {
                    items.Add(value);
                }
            }

            return AddItems(items);
        }

        public Dropdown SetEnumDisplayText<TEnum>(Func<TEnum, string> displayTextProvider)
            where TEnum : Enum
        {
            if (displayTextProvider == null) return this;

            // Only items already in the list are mapped, so enum items must be added before this
            // is called.
            foreach (var item in _items)
            {
                if (item is TEnum enumItem)
                {
                    SetDisplayText(enumItem, displayTextProvider(enumItem));
                }
            }

            UpdateDisplay();
            return this;
        }

        public Dropdown SetEnumIcons<TEnum>(Func<TEnum, IconGetter> iconProvider)
            where TEnum : Enum
        {
            if (iconProvider == null) return this;

            // As with display text, only enum items already added receive icons, and the display
            // is not refreshed here.
            foreach (var item in _items)
            {
                if (item is TEnum enumItem)
                {
                    SetItemIcon(enumItem, iconProvider(enumItem));
                }
            }

            return this;
        }
        public void OnColorChanged(string propertyName, Color newColor)
        {
            // Colors are matched by name string; unlisted names are ignored, and a text color
            // change only triggers a repaint.
            switch (propertyName)
            {
                case "ButtonColor":
                    DropdownButton.BackgroundColor = newColor;
                    break;
                case "HighlightColorLightest":
                    DropdownButton.HighlightColor = newColor;
                    break;
                case "TextOnPanelColor":
                    Invalidate();
                    break;
            }
        }
        private void DetachFromCollection()
        {
            // Removes only this control's handler from the current list.
            if (_items != null)
            {
                _items.CollectionChanged -= Items_CollectionChanged;
            }
        }

        /// <summary>
        /// After unloading, the control no longer reacts to changes in its list.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            DetachFromCollection();
        }
    }
}
