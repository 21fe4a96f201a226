/*
 * Shows a collection as rows of controls, one row per item, and rebuilds the whole layout when the
 * control finishes loading and again on every change to the collection. For each item, the field
 * names in OrderOfFields are looked up by reflection on the item's runtime type, and each value is
 * turned into a control by the matching creator in ControlCreators. The table's width follows its
 * parent's width. Changes to the field order, creators or column widths show only at the next
 * rebuild.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using System.Reflection;

namespace UI
{
    public class DynamicTable<T> : Drawable where T : class
    {
        private DynamicLayout _layout;
        private ObservableCollection<T> _items;

        // list to specify order of the data fields to be displayed:
        public List<string> OrderOfFields { get; set; } = new List<string>();

        // property to store the spacing between the fields:
        public Size Spacing { get; set; }

        // dictionary to store the control creators for each field:
        public Dictionary<string, Func<object, Control>> ControlCreators { get; } = new Dictionary<string, Func<object, Control>>();

        // dictionary to store the width of each column:
        public Dictionary<string, int> ColumnWidths { get; set; } = new Dictionary<string, int>();

        public DynamicTable(ObservableCollection<T> items)
        {
            Spacing = new Size(0, 0);
            _items = items;
            _items.CollectionChanged -= Items_CollectionChanged; //just to ensure that the event is only subscribed once
            _items.CollectionChanged += Items_CollectionChanged;
        }
        public void OnColorChanged(string propertyName, Color newColor)
        {
            switch (propertyName)
            {
                case "TextOnPanelColor":
                    Invalidate();
                    break;
            }
        }
        /// <summary>
        /// The parent handler is removed before it is added, so repeated loads leave one
        /// subscription.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            ArrangeControls();
            Content = _layout;

            Parent.SizeChanged -= Parent_SizeChanged;
            Parent.SizeChanged += Parent_SizeChanged;
        }

        private void Parent_SizeChanged(object sender, EventArgs e)
        {
            Width = Parent.Width;
        }

        /// <summary>
        /// The event's details are ignored; every change rebuilds all rows from scratch.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ArrangeControls();
            Content = _layout;
            Invalidate();
        }
        private void ArrangeControls()
        {
            _layout = new DynamicLayout
            {
                DefaultSpacing = Spacing
            };

            foreach (var item in _items)
            {
                var horizontalLayout = new DynamicLayout();
                horizontalLayout.BeginHorizontal();

                foreach (var field in OrderOfFields)
                {
                    var property = item.GetType().GetProperty(field);
                    // A field is skipped unless the item has a property of that name and a creator
                    // is registered for it.
                    if (property != null && ControlCreators.TryGetValue(field, out var controlCreator))
                    {
                        var control = controlCreator(property.GetValue(item));
                        // A width from ColumnWidths wraps the control in a panel of that width, so
                        // 120 gives a 120-pixel panel for that field.
                        if (ColumnWidths.TryGetValue(field, out int width))
                        {
                            horizontalLayout.Add(new Panel { Width = width, Content = control });
                        }
                        else
                        {
                            horizontalLayout.Add(control);
                        }
                        // A spacer of Spacing.Width follows each shown field, including the last.
                        horizontalLayout.Add(new Panel { Width = Spacing.Width });
                    }
                }

                horizontalLayout.EndHorizontal();
                _layout.AddRow(horizontalLayout);
            }
        }
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
        }
    }
}
