/*
 * Holds a label's bindable name, colour, visibility and selection flags, defaulting to visible and
 * unselected. Construction subscribes to selection changes, and Dispose raises Deleting before
 * detaching handlers.
 */
using System;
using System.ComponentModel;
using UI;
using Rhino.Display;
using Eto.Forms;
using Eto.Drawing;
using Newtonsoft.Json;

namespace Welrolor
{
    public class LabelBinding : BindableBase
    {
        public StringBinding Name { get; set; }
        public event EventHandler Deleting;
        public ColorBinding Color { get; set; } = new ColorBinding(Eto.Drawing.Color.FromArgb(221, 194, 155, 255));
        public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };
        public BooleanBinding Selected { get; set; } = new BooleanBinding();

        // Constructor

        public LabelBinding()
        {
            InitiateEvents();
        }

        // Methods

        private void OnDraw(object sender, DrawEventArgs e) // Post draw objects event
        { }
        public void UnhookEvents()
        {
            Selected.PropertyChanged -= Selected_PropertyChanged;
            DisplayPipeline.PostDrawObjects -= OnDraw;
        }
        public void Dispose()
        {
            // Subscribers are notified while handlers are still attached; unhooking comes
            // afterwards.
            Deleting?.Invoke(this, EventArgs.Empty);
            UnhookEvents();
        }
        private void InitiateEvents()
        {
            // Removing first keeps a single subscription even if this runs more than once.
            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;
        }
        /// <summary>
        /// Runs on any Selected property change, but only an active state triggers the ShapeData
        /// deselect call.
        /// </summary>
        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        { if (Selected.Active) { ShapeData.DeselectBindingCollection(true, true, false); } }
    }
}
