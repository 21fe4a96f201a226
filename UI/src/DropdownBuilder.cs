/*
 * Fluent setup for a Dropdown: each call sets a field or forwards to the dropdown and returns the
 * builder. Build then marks the dropdown initiated and runs its first UpdateDisplay, which creates
 * the button. Arrow, font and icon-size settings must come before Build because the button is made
 * only once, and enum display texts and icons must come after the items they map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace UI
{
    public class DropdownBuilder
    {
        private readonly Dropdown _dropdown;

        public DropdownBuilder()
        {
            _dropdown = new Dropdown();
        }

        public DropdownBuilder RemoveArrow() { _dropdown._hasArrow = false; return this; }
        public DropdownBuilder SetDisplayLabelFont(LabelFont font) { _dropdown._labelFont = font; return this; }
        public DropdownBuilder SetDisplayIconSize(int size) { _dropdown._displayIconSize = size; return this; }
        public DropdownBuilder SetDraggable() { _dropdown.ControlsAreDraggable = true; return this; }

        /// <summary>
        /// Boxes each item into an object list so any element type can go through
        /// Dropdown.AddItems; a null sequence is ignored.
        /// </summary>
        public DropdownBuilder AddItems<T>(IEnumerable<T> items)
        {
            if (items != null)
            {
                var convertedItems = new List<object>();
                foreach (var item in items)
                {
                    convertedItems.Add(item);
                }
                _dropdown.AddItems(convertedItems);
            }
            return this;
        }

        public DropdownBuilder BindToCollection<T>(ObservableCollection<T> items)
        {
            _dropdown.BindToCollection<T>(items);
            return this;
        }

        public DropdownBuilder AddItemsFromEnum<TEnum>(params TEnum[] excludeValues)
            where TEnum : Enum
        {
            _dropdown.AddItemsFromEnum<TEnum>(excludeValues);
            return this;
        }

        public DropdownBuilder SetEnumDisplayText<TEnum>(Func<TEnum, string> displayTextProvider)
            where TEnum : Enum
        {
            if (displayTextProvider != null)
            {
                _dropdown.SetEnumDisplayText<TEnum>(displayTextProvider);
            }
            return this;
        }

        public DropdownBuilder SetEnumIcons<TEnum>(Func<TEnum, IconGetter> iconProvider)
            where TEnum : Enum
        {
            if (iconProvider != null)
            {
                _dropdown.SetEnumIcons<TEnum>(iconProvider);
            }
            return this;
        }

        /// <summary>
        /// Before Build this only stores the selection; its text appears when Build runs
        /// UpdateDisplay.
        /// </summary>
        public DropdownBuilder SetSelectedIndex(int index) { _dropdown.SelectedIndex = index; return this; }
        public DropdownBuilder SetDisplayText(object item, string displayText)
        {
            if (item != null)
            {
                _dropdown.SetDisplayText(item, displayText);
            }
            return this;
        }

        public Dropdown Build()
        {
            // The flag must be set before UpdateDisplay, which otherwise returns without building
            // anything.
            _dropdown._initiated = true;
            _dropdown.UpdateDisplay();
            return _dropdown;
        }
    }
}
