/*
 * Base class for interactive point-drag modes built on Rhino's GetPoint. The constructor marks the
 * edit mode as dragging, records the mouse-down point and hooks command and bounding-box events;
 * Finish unhooks the handlers and clears the dragging flag. StartDragging runs the subclass's
 * Initiate with autosave turned off. Mouse moves with the left button down are routed to
 * OnDragging, and Cancel holds back redraws until the application is idle.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Render;
using System;
using UI;
using System.Diagnostics;
using ApplicationSettings = Rhino.ApplicationSettings;

namespace Welrolor
{
    public abstract class Dragging : GetPoint
    {
        /// <summary>
        /// Feature being edited; subclasses set it in Initiate, and Cancel reads it.
        /// </summary>
        public FeatureBase _featureBase;

        public bool Hovered;

        /// <summary>
        /// Set by Cancel, or by the end of the point-get command with a cancel result; while it is
        /// true, OnDynamicDraw returns early.
        /// </summary>
        public bool Cancelling;

        public bool Committing;

        public bool Osnap_triggered;
        public Point3d cursorPoint_o;

        public bool TabKeyDown = false;
        public bool UndoKeyDown = false;

        /// <summary>
        /// Set by the first dynamic draw that happens outside a cancel.
        /// </summary>
        public bool UndoFinished = false;

        public Action<EventHandler<CustomUndoEventArgs>> RegisteredUndoAction;

        public Dragging()
        {
            SetCursor(Rhino.UI.CursorStyle.Default);
            // Captured at construction, so the mode has to be created at mouse-down; subclasses
            // measure drag offsets from this point.
            WelrolorCurveMouseInteractions.MouseDownPoint = Runtime.WelrolorEditMode.CursorPoint;
            Runtime.WelrolorEditMode.Dragging = true;
            // Removing before adding keeps each handler subscribed at most once, even when several
            // instances are built.
            Command.BeginCommand -= BreakIfCommandBegin;
            Command.BeginCommand += BreakIfCommandBegin;
            Command.EndCommand -= Dragging_EndCommand;
            Command.EndCommand += Dragging_EndCommand;

            DisplayPipeline.CalculateBoundingBox -= OnCalculateBoundingBox;
            DisplayPipeline.CalculateBoundingBox += OnCalculateBoundingBox;
        }

        private Stopwatch _timer;

        internal abstract bool Initiate(EventHandler<CustomUndoEventArgs> undo);

        internal bool StartDragging(EventHandler<CustomUndoEventArgs> undo)
        {
            // Autosave stays off while Initiate runs, including its blocking point get. The
            // previous setting comes back in finally even when Initiate throws; exceptions are
            // logged and rethrown.
            var autoSaveEnabled = ApplicationSettings.FileSettings.AutoSaveEnabled;
            var initiated = false;
            try
            {
                ApplicationSettings.FileSettings.AutoSaveEnabled = false;
                initiated = this.Initiate(undo);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(">>> EXCEPTION in Initiate: " + ex.Message);
                RhinoApp.WriteLine(">>> Stack trace: " + ex.StackTrace);
                throw;
            }
            finally
            {
                ApplicationSettings.FileSettings.AutoSaveEnabled = autoSaveEnabled;
            }
            return initiated;
        }

        internal void BeginUndoRecord(EventHandler<CustomUndoEventArgs> undo)
        {
            // The record is named after the concrete mode, for example Modifying followed by "
            // AddKinkMode ."; the returned handle is kept in Runtime.UndoRecord.
            Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord(UIStrings.Modifying + " " + this.GetType().Name + " .");
            RhinoDoc.ActiveDoc.AddCustomUndoEvent(UIStrings.Modifying ?? "", undo);
        }

        private void Dragging_EndCommand(object sender, CommandEventArgs e)
        {
            // Reacts only to the end of the point-get command: a cancel result marks the drag as
            // cancelling, any other result runs Finish.
            if (e.CommandEnglishName == "GetPointProxy")
            {
                Cancelling = e.CommandResult == Result.Cancel;
                // Removing and re-adding leaves the handler subscribed once; Finish is what
                // unhooks it.
                Command.EndCommand -= Dragging_EndCommand;
                Command.EndCommand += Dragging_EndCommand;
                if (!Cancelling)
                {
                    Finish();
                }
            }
        }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            // The latest mouse arguments are kept on the edit mode even when no button is held,
            // for code such as the mouse-leave in RevertChanges.
            Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs = new WelrolorMouseCallbackEventArgs(e);
            if (e.LeftButtonDown)
            {
                base.EnableTransparentCommands(true);
                OnDragging(e);
            }
        }

        protected virtual void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {

        }

        protected virtual void OnDragging(GetPointMouseEventArgs e)
        {

        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            if (Cancelling)
            {
                return;
            }
            UndoFinished = true;

        }


        public Point3d SnapAndAvoidGhost(Plane cursorplane, GetPointMouseEventArgs e)
        {
            // Intersects the view ray through the mouse with the plane, so that without snapping
            // the point stays on the plane whatever the view angle.
            e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line vector);
            Rhino.Geometry.Intersect.Intersection.LinePlane(vector, cursorplane, out double t);
            Point3d nonsnappedCursorPoint = vector.PointAt(t);

            var onObject = e.Source.PointOnObject();
            var closestOsnapObjectEventArgs = onObject?.Object();
            // When an object snap fires, constraints are cleared and Rhino's snapped point is
            // returned instead of the point on the plane.
            Osnap_triggered = e.Source.OsnapEventType != Rhino.ApplicationSettings.OsnapModes.None;
            e.Source.EnableObjectSnapCursors(Osnap_triggered);

            if (Osnap_triggered)
            {
                ClearConstraints();
            }

            if (!Osnap_triggered)
            {
                return nonsnappedCursorPoint;
            }
            else
            {
                return e.Point;
            }

        }

        public virtual void Finish()
        {
            var cancelling = Cancelling;
            Runtime.WelrolorEditMode.Dragging = false;

            Command.BeginCommand -= BreakIfCommandBegin;
            Command.EndCommand -= Dragging_EndCommand;

            DisplayPipeline.CalculateBoundingBox -= OnCalculateBoundingBox;
        }

        internal virtual void Cancel()
        {
            Cancelling = true;
            // Redraw stays off until the next idle event, where DelayToRedraw turns it back on and
            // clears Runtime.Busy.
            RhinoDoc.ActiveDoc.Views.EnableRedraw(false, false, false);
            RhinoApp.Idle += DelayToRedraw;
            if (_featureBase != null) _featureBase.PreserveCurveMatricesOnNextReplace = false;
            Runtime.Busy = true;
            Finish();
        }

        private void DelayToRedraw(object sender, EventArgs e)
        {
            // Unsubscribes first so that it runs once per Cancel.
            RhinoApp.Idle -= DelayToRedraw;
            RhinoDoc.ActiveDoc.Views.EnableRedraw(true, true, true);
            Runtime.Busy = false;
        }

        public bool TabKeyUp = true;
        public bool UndoKeyUp = true;

        private void BreakIfCommandBegin(object sender, CommandEventArgs e)
        {


        }
    }
}
