/*
 * Base for objects bound to a CustomCurve. It holds the back-reference and the Id, the pick and
 * hover flags, and the deep copy pair that CustomCurve's undo relies on. ReplaceCurve turns a
 * plain curve into a bound CustomCurve. The virtual hooks are called from CustomCurve's document,
 * draw and mouse callbacks, and most of them do nothing by default.
 */
using System;
using System.Collections.Generic;
using UI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Welrolor
{
    public abstract class CustomCurveBindableBase : ObjectBase
    {
        /// <summary>
        /// Set by BindCustomCurve and by the CustomCurve constructor.
        /// </summary>
        internal CustomCurve CustomCurve;
        /// <summary>
        /// When true, CustomCurve.OnPick hands the result of a hit to OnOverridePick.
        /// </summary>
        public bool PickDisabled;
        public bool Hovered;

        public Guid CustomCurveId { get; set; }

        public CustomCurveBindableBase()
        {
        }

        /// <summary>
        /// Undo and redo restore binding state only through this pair.
        /// </summary>
        internal abstract CustomCurveBindableBase CreateDeepCopy();

        internal abstract void ReadFromDeepCopy(CustomCurveBindableBase deepCopy);

        /// <summary>
        /// Links both directions and stores the curve's Id.
        /// </summary>
        public void BindCustomCurve(CustomCurve customCurve)
        {
            CustomCurve = customCurve;
            customCurve.Binding = this;
            CustomCurveId = customCurve.Id;
        }

        public void Dispose()
        {
            CustomCurve.Dispose();
        }

        //Convert another curve object to a custom curve.
        public void ReplaceCurve(CurveObject fromCurveObject)
        {
            // The constructor already points this binding at cCrv, so the curve's OnAddToDocument
            // finds itself bound and deletes no other object.
            CustomCurve cCrv = new CustomCurve(fromCurveObject.CurveGeometry, this);

            cCrv.CreateUndoableAction(undo =>
                {
                    Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord($"{UIStrings.Modifying} {GetType().Name} .");
                    RhinoDoc.ActiveDoc.AddCustomUndoEvent(UIStrings.Modifying ?? "", undo);
                    ObjRef objRef = new ObjRef(fromCurveObject);
                    RhinoDoc.ActiveDoc.Objects.Replace(objRef, cCrv);
                    BindCustomCurve(cCrv);
                    RhinoDoc.ActiveDoc.Views.Redraw();
                },
                TransformOperation.ReplacingCurveObjectWithCustomCurve);
        }

        internal virtual void OnTransformed()
        {
        }

        internal virtual void OnReplaced()
        {

        }

        internal virtual void OnReplacing(CustomCurveBindableBase oldBinding, CustomCurveBindableBase newBinding)
        {
        }

        internal virtual void OnDraw(DrawEventArgs e)
        {
        }

        internal virtual void OnDrawForeground(DrawEventArgs e)
        {
        }

        /// <summary>
        /// Set by hover and cleared only by OnMouseLeave; OnMouseEnter leaves it unchanged.
        /// </summary>
        internal virtual void OnMouseHover(EventArgs e)
        {
            Hovered = true;
        }

        internal virtual void OnMouseEnter(EventArgs e)
        {
        }

        internal virtual void OnMouseLeave(EventArgs e)
        {
            Hovered = false;
        }

        internal virtual void OnRightClicked(EventArgs e)
        {
        }

        internal virtual void OnMouseDown(EventArgs e)
        {
        }

        internal virtual void OnMouseUp(EventArgs e)
        {
        }

        internal virtual void OnSelectChanged()
        {
            // Any non-zero selection state counts as selected.
            Selected.Active = CustomCurve.IsSelected(false) != 0;
        }

        internal virtual IEnumerable<ObjRef> OnOverridePick(PickContext context)
        {
            return null;
        }

        internal virtual void OnAddingToDocument()
        {
        }

        internal virtual void OnTransform(Transform tranform)
        {
        }

        internal virtual void OnDeletingFromDocument()
        {
        }

        internal virtual void OnCopying(CustomCurve shpCrv)
        {
        }
    }
}
