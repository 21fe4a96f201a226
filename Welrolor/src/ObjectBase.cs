/*
 * Abstract base for bindable objects that carry a name, a selection flag kept out of JSON, and a
 * lock flag that starts active, with helpers to select this object and clear selection on the
 * others.
 */
using Newtonsoft.Json;
using Rhino.FileIO;
using Rhino;
using Rhino.DocObjects;
using System.Runtime;
using UI;

namespace Welrolor
{
    public abstract class ObjectBase : BindableBase
    {
        public StringBinding Name { get; set; } = new StringBinding();
        [JsonIgnore] public BooleanBinding Selected { get; set; } = new BooleanBinding();
        public BooleanBinding Locked { get; set; } = new BooleanBinding() { Active = true };

        public abstract void InitiateEventsAndBoundaries();
        public abstract void Deserialize();

        public ObjectBase() { }

        public void Select(bool overrideBusy = false)
        {
            // Busy is raised around the change only when the caller does not opt out, but it is
            // set false afterwards in both cases.
            if (!overrideBusy) Runtime.Busy = true;

            Selected.Active = true;

            Runtime.Busy = false;
        }

        protected void DeactivateBindings(System.Collections.Generic.IEnumerable<object> bindings)
        {
            foreach (var binding in bindings)
            {
                // Items that are not ObjectBase are ignored, and this instance keeps its
                // selection.
                if (binding is ObjectBase objectBase && !ReferenceEquals(binding, this))
                    objectBase.Selected.Active = false;
            }
        }
    }
}
