using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;

namespace UI;

public class DraggableLayout : Drawable
{
    /// <summary>Drag group name — only DraggableLayouts sharing the same non-empty
    /// name will accept drops from each other. Empty (default) keeps the
    /// per-instance behavior where only the same layout instance accepts its drops.</summary>
    public string DragGroupName { get; set; }

    /// <summary>Fires after an item has been moved out of a different DraggableLayout
    /// into this one.</summary>
    public event System.EventHandler<CrossContainerDropEventArgs> ItemDroppedFromForeign;

    private DynamicLayout _layout;
    internal ObservableCollection<Control> ContentControls;
    internal INotifyCollectionChanged BindingCollection;
    private bool _frozen;
    internal bool AddStroke;
    internal bool AddTopStroke;
    internal int StrokeOffset;
    private Func<object, Control> _createControl;
    private object _originalBindings;
    private bool _dragging = false;
    private RectangleF? _divider;
    int _targetIndex = 0;

    int _dividerHeight;

    PointF _clickPoint;
    private readonly PointF _pointUnset = new PointF(9999, 9999);

    /// <summary>Globally unique per-instance number.</summary>
    private int _instanceNumber;
    private static int _instanceCounter = 0;

    private bool _disposed;

    /// <summary>Static weak-keyed registry of all live DraggableLayout instances, keyed by their
    /// per-instance ID (base.ID). Lets us find sibling layouts that share a DragGroupName so
    /// items can flow between them. Entries are removed in Dispose.</summary>
    private static readonly Dictionary<string, WeakReference<DraggableLayout>> _registry
        = new Dictionary<string, WeakReference<DraggableLayout>>();

    public int SelectedControlIndex { get; private set; }

    public DraggableLayout()
    {
        _dividerHeight = Settings.Instance.General.DividerHeight;
        _pointUnset = new PointF(9999, 9999);
        // Interlocked keeps instance numbers unique even when layouts are built on several
        // threads.
        _instanceNumber = Interlocked.Increment(ref _instanceCounter);
        this.Content = _layout;
        this.ID = Guid.NewGuid().ToString();
        this.CanFocus = true;
        Content = _layout;
        ID = Guid.NewGuid().ToString();
        CanFocus = true;
        // Only a weak reference is registered, so the registry does not keep a layout alive.
        _registry[ID] = new WeakReference<DraggableLayout>(this);
    }

    protected override void Dispose(bool disposing)
    {
        // The guard makes cleanup run only once and only on explicit disposal. The registry entry
        // and event subscriptions are dropped here.
        if (!_disposed & disposing)
        {
            _disposed = true;
            _registry.Remove(ID);
            if (BindingCollection != null)
            {
                BindingCollection.CollectionChanged -= BindingCollection_CollectionChanged;
            }
            if (ContentControls != null)
            {
                ContentControls.CollectionChanged -= CollectionChanged;
            }
            ContentControls?.Clear();
            ContentControls = null;
            BindingCollection = null;
            _originalBindings = null;
            _createControl = null;
        }
        base.Dispose(disposing);
    }

    protected override void OnUnLoad(EventArgs e)
    {
        base.OnUnLoad(e);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (_disposed)
        {
            // trying to load after disposed, don't proceed 
            return;
        }
        // Handlers are re-attached on every load so a reloaded layout keeps reacting. The -= first
        // keeps them from doubling.
        if (BindingCollection != null)
        {
            BindingCollection.CollectionChanged -= BindingCollection_CollectionChanged;
            BindingCollection.CollectionChanged += BindingCollection_CollectionChanged;
        }

        if (ContentControls != null)
        {
            ContentControls.CollectionChanged -= CollectionChanged;
            ContentControls.CollectionChanged += CollectionChanged;
        }
    }

		/// <summary>
    /// Adds controls to the layout using the specified observable collection
    /// </summary>
    /// <param name="controls">Controls.</param>
    public void AddControls(ObservableCollection<Control> controls)
    {
        ContentControls = controls;
        ContentControls.CollectionChanged -= CollectionChanged;
        ContentControls.CollectionChanged += CollectionChanged;
        ArrangeControls();
        Content = _layout;
    }

    private void CreateFrom<T>(Func<T, Control> createControl, ObservableCollection<T> bindings)
    {
        _originalBindings = bindings;
        BindingCollection = bindings;
        _createControl = (obj) => createControl((T)obj);

        ContentControls = new ObservableCollection<Control>();
        foreach (var obj in bindings)
        {
            var content = createControl(obj);
            ContentControls.Add(content);
        }
        // Unsubscribing before subscribing keeps the handler attached at most once when this runs
        // more than once.
        BindingCollection.CollectionChanged -= BindingCollection_CollectionChanged;
        BindingCollection.CollectionChanged += BindingCollection_CollectionChanged;
        ContentControls.CollectionChanged -= CollectionChanged;
        ContentControls.CollectionChanged += CollectionChanged;

        ArrangeControls();
        Content = _layout;
    }

    /// <summary>
    /// Create DraggableLayout from objects
    /// </summary> 
    /// <param name="createControl">function that maps object to control</param>
    /// <param name="bindings">object bindings</param>
    public void CreateFromObjects(Func<object, Control> createControl, ObservableCollection<object> bindings)
    {
        CreateFrom(createControl, bindings);
    }

    /// <summary>
    /// Create DraggableLayout from controls
    /// </summary>
    /// <param name="createControl">function that maps a Control to the one that should be assigned</param>
    /// <param name="bindings">control bindings</param>
    public void CreateFromControls(Func<Control, Control> createControl, ObservableCollection<Control> bindings)
    {
        CreateFrom(createControl, bindings);
    }

    /// <summary>
    /// Freeze the selection state for all controls
    /// </summary>
    public void FreezeSelection()
    {
        _frozen = true;
        if (ContentControls == null)
            return;
        foreach (var c in ContentControls)
        {
            (c as CustomButton)?.DataBinding.Freeze();
        }
    }

    /// <summary>
    /// Ends the freeze selection state
    /// </summary>
    public void EndFreezeSelection()
    {
        _frozen = false;
        if (ContentControls == null)
            return;
        foreach (var c in ContentControls)
        {
            (c as CustomButton)?.DataBinding.Unfreeze();
        }
    }

    /// <summary>
    /// Changes to the bound collection are mirrored onto ContentControls at the same indices. Each
    /// change to ContentControls then re-arranges the layout through CollectionChanged.
    /// </summary>
    private void BindingCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Reset:
                ContentControls.Clear();
                break;
            case NotifyCollectionChangedAction.Add:
                for (var i = 0; i < e.NewItems.Count; i++)
                {
                    var item = e.NewItems[i];
                    var control = _createControl(item);
                    ContentControls.Insert(e.NewStartingIndex + i, control);

                    // Controls created while selection is frozen are frozen too, so they match the
                    // existing ones.
                    if (_frozen)
                    {
                        (control as CustomButton)?.DataBinding.Freeze();
                    }
                }
                break;
            case NotifyCollectionChangedAction.Move:
                ContentControls.Move(e.OldStartingIndex, e.NewStartingIndex);
                break;
            case NotifyCollectionChangedAction.Remove:
                // A Remove arriving when no controls are left is ignored.
                if (ContentControls.Count > 0)
                    ContentControls.RemoveAt(e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Replace:
                // Only the first new item of a Replace is turned into a control.
                ContentControls[e.OldStartingIndex] = _createControl(e.NewItems[0]);
                break;
        }
    }
    public void OnColorChanged(string propertyName, Color newColor)
    {
        if (propertyName == nameof(Settings.Instance.Colors.ButtonColorLight) ||
            propertyName == nameof(Settings.Instance.Colors.StrokeColor) ||
            propertyName == nameof(Settings.Instance.Colors.HighlightColorLightest) ||
            propertyName == nameof(Settings.Instance.Colors.DragDropColor))
            Invalidate();
    }

    private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        ArrangeControls();
        Content = _layout;
        Invalidate();
    }

    /// <summary>
    /// update the layout collection with the new observable collection.
    /// removes all controls and replaces them with the new ones
    /// </summary>
    /// <param name="controls"></param>
    public void UpdateCollection(ObservableCollection<Control> controls)
    {
        // The handler is detached during the bulk rebuild so the layout is arranged once, not once
        // per control.
        ContentControls.CollectionChanged -= CollectionChanged;
        ContentControls.Clear();
        foreach (var control in controls)
        {
            ContentControls.Add(control);
        }
        ContentControls.CollectionChanged += CollectionChanged;
        // The handler ignores its arguments, so null is passed just to force the rebuild and
        // repaint.
        CollectionChanged(null, null);
    }

    private void ArrangeControls()
    {
        // A fresh DynamicLayout is created when none exists or it has no rows. Otherwise the
        // existing one is cleared and refilled.
        if (_layout == null || _layout.Rows.Count == 0)
            _layout = new DynamicLayout { Spacing = new Size(0, 0) };
        else
            _layout.Clear();
        foreach (var content in ContentControls)
        {
            // Null entries in ContentControls are skipped and get no row.
            if (content == null)
                continue;
            _layout.AddRow(content);
        }
        _layout.GetPreferredSize();
    }

    /// <summary>
    /// Decide whether a drag event should be handled by THIS DraggableLayout, and identify the
    /// source layout it came from. Accepts drops from:
    ///   1. Itself (same-instance reorder)
    ///   2. Any other live DraggableLayout that shares this layout's DragGroupName
    /// Returns false if neither matches — drop is silently ignored.
    /// When accepted, sourceLayout is set to the originating layout (this for case 1, the
    /// matched instance for case 2).
    /// </summary>
    private bool IsCompatibleSource(DragEventArgs e, out DraggableLayout sourceLayout)
    {
        sourceLayout = null;

        // Per-instance match — primary path for non-stacked layouts.
        if (e.Data.Contains(this.ID ?? ""))
        {
            sourceLayout = this;
            return true;
        }

        // Cross-layout match — only meaningful when this layout has a group name
        // and a sibling layout in the same group is the drag source. Prune dead WeakReferences
        // on the way through.
        if (string.IsNullOrEmpty(DragGroupName))
            return false;

        // Dead entries are gathered and removed only after the loop, because removing from the
        // dictionary while enumerating it would throw.
        List<string> dead = null;
        foreach (var kvp in _registry)
        {
            if (!kvp.Value.TryGetTarget(out var candidate))
            {
                (dead ??= new List<string>()).Add(kvp.Key);
                continue;
            }
            // Candidates are skipped unless they are a different live layout with exactly the same
            // group name that also appears in the drag data.
            if (ReferenceEquals(candidate, this)) continue;
            if (candidate.DragGroupName != DragGroupName) continue;
            if (!e.Data.Contains(candidate.ID ?? "")) continue;

            sourceLayout = candidate;
            if (dead != null) foreach (var d in dead) _registry.Remove(d);
            return true;
        }
        if (dead != null) foreach (var d in dead) _registry.Remove(d);
        return false;
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _clickPoint = e.Location;
        SelectedControlIndex = GetSelectedControlIndex(e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        ResetDragging();
        Settings.Instance.Events.FocusToMainWindow();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Any move without the primary button alone pressed ends a drag in progress.
        if (e.Buttons != MouseButtons.Primary)
        {
            ResetDragging();
            return;
        }

        // _pointUnset marks that no press point is held, as after ResetDragging. The first
        // primary-button move then takes over as the press point.
        if (_clickPoint == _pointUnset)
        {
            _clickPoint = e.Location;
            SelectedControlIndex = GetSelectedControlIndex(e.Location);
            // A press that lands on no control never starts a drag.
            if (SelectedControlIndex == -1)
                return;
        }
        if (_dragging)
        {
            e.Handled = true;
        }

        if (!_dragging)
        {
            // A drag starts only once the pointer has moved more than half a grid row vertically,
            // and more vertically than horizontally. Smaller or sideways moves stay ordinary
            // clicks.
            if (Math.Abs(e.Location.Y - _clickPoint.Y) > Settings.Instance.General.GridRowHeight / 2 &&
                Math.Abs(e.Location.Y - _clickPoint.Y) > Math.Abs(e.Location.X - _clickPoint.X))
            {
                _dragging = true;
                var data = new DataObject();
                // The data object is keyed by this layout's ID. IsCompatibleSource finds the
                // source by testing Contains with that same ID.
                data.SetObject(data, ID ?? "");
                DoDragDrop(data, DragEffects.Move);
                e.Handled = true;
            }
        }

    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        if (!IsCompatibleSource(e, out _))
            return;

        e.Effects = DragEffects.Move;

        if (e.SupportsDropDescription)
        {
            e.SetDropDescription(null, null);
        }

        int top = Padding.Top;
        _targetIndex = 0;
        for (var i = 0; i < ContentControls.Count; i++)
        {
            // The drop slot is chosen by comparing the pointer to each control's vertical
            // midpoint. For a row with Bounds.Bottom 60 and Height 20 and Padding.Top 4, a pointer
            // above Y 54 targets that row's index. Past the last midpoint, the target becomes
            // Count, meaning append.
            if (e.Location.Y < Padding.Top + ContentControls[i].Bounds.Bottom - ContentControls[i].Height / 2)
            {
                top += ContentControls[i].Bounds.Top;
                _targetIndex = i;
                break;
            }
            else if (i == ContentControls.Count - 1)
            {
                // When the pointer is below every midpoint, the marker sits under the last
                // control, one divider height further down.
                top = Padding.Top + ContentControls[i].Bounds.Bottom + _dividerHeight;
                _targetIndex = i + 1;
            }
        }

        // The marker is clamped to lie fully inside this control, between 0 and Height -
        // _dividerHeight.
        int dividerY = Math.Max(0, Math.Min(Height - _dividerHeight, top - _dividerHeight));
        _divider = new RectangleF(Padding.Left, dividerY, Width - Padding.Horizontal, _dividerHeight);
        Invalidate();
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        if (!IsCompatibleSource(e, out var source))
            return;

        // Capture cross-layout state BEFORE ResetDragging(). The branch
        // below needs to know whether this is a same-instance reorder or
        // a cross-layout move (the layout that received the drop wasn't the one the item
        // started in — typical with a shared DragGroupName).
        bool isCrossLayout = !ReferenceEquals(source, this);

        // Dragging state is cleared before the move so the drop marker goes away even when the
        // move returns early.
        ResetDragging();

        if (isCrossLayout)
        {
            HandleCrossContainerDrop(source);
            return;
        }

        if (SelectedControlIndex == -1)
            return;

        // A target equal to the item's own index or the one just after it would leave the item
        // where it is, so no move is made and only the button state is reset.
        if (SelectedControlIndex == _targetIndex || SelectedControlIndex + 1 == _targetIndex)
        {
            if (ContentControls[SelectedControlIndex] is CustomButton cb)
                cb.ResetState();
            return;
        }

        // Removing the dragged item first shifts every later index down by one, so a downward
        // target is reduced to match. Dragging item 1 to target 4 (before old item 4) ends with
        // the item at index 3.
        if (SelectedControlIndex < _targetIndex)
            _targetIndex--;
        if (_originalBindings is ObservableCollection<object> objBindings)
            objBindings.Move(SelectedControlIndex, _targetIndex);
        else if (_originalBindings is ObservableCollection<Control> ctrlBindings)
            ctrlBindings.Move(SelectedControlIndex, _targetIndex);
        else
            ContentControls.Move(SelectedControlIndex, _targetIndex);

        // The bounds check skips recoloring when the target index falls outside the controls.
        if (_targetIndex >= 0 && _targetIndex < ContentControls.Count)
        {
            if (ContentControls[_targetIndex] is CustomButton cb2)
                cb2.SetBackgroundColor();
        }
    }

    /// <summary>
    /// Move the dragged item from the source layout's bindings into THIS layout's bindings,
    /// then fire ItemDroppedFromForeign so subscribers can update any owner-level state
    /// that no longer applies after the move.
    /// </summary>
    private void HandleCrossContainerDrop(DraggableLayout source)
    {
        if (source == null)
            return;
        // Cross-layout moves happen only when both layouts were built from object bindings. Any
        // other combination drops the item silently.
        if (!(source._originalBindings is ObservableCollection<object> srcObj) ||
            !(_originalBindings is ObservableCollection<object> dstObj))
            return;

        // The dragged item is found from the source layout's own mouse-down index, not from
        // anything carried in the drag data.
        int srcIdx = source.SelectedControlIndex;
        if (srcIdx < 0 || srcIdx >= srcObj.Count)
            return;

        var item = srcObj[srcIdx];
        // The item is removed from the source before it is inserted here. Each layout's binding
        // handler then updates its own controls.
        srcObj.RemoveAt(srcIdx);
        // The target index was worked out during drag-over, so it is clamped to the destination's
        // current count before inserting.
        int insertAt = Math.Max(0, Math.Min(_targetIndex, dstObj.Count));
        dstObj.Insert(insertAt, item);

        ItemDroppedFromForeign?.Invoke(this, new CrossContainerDropEventArgs
        {
            SourceLayout = source,
            DroppedItem = item,
            TargetIndex = insertAt
        });
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        if (!IsCompatibleSource(e, out _))
            return;
        ResetDragging();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (ContentControls == null)
            return;
        if (AddTopStroke)
        {
            e.Graphics.DrawLine(Settings.Instance.Colors.StrokeColor, new PointF(StrokeOffset + Padding.Left, 0), new PointF(Width - Padding.Right, 0));
        }
        if (AddStroke)
        {
            // Separator lines are drawn only between items, so there are Count - 1 of them,
            // centred in the divider gap.
            for (var i = 0; i < ContentControls.Count - 1; i++)
            {
                e.Graphics.DrawLine(Settings.Instance.Colors.StrokeColor, new PointF(StrokeOffset + Padding.Left, ContentControls[i].Bounds.Bottom + Padding.Top + _dividerHeight / 2), new PointF(Width - Padding.Right, ContentControls[i].Bounds.Bottom + Padding.Top + _dividerHeight / 2));
            }
        }
        if (_divider != null)
            e.Graphics.FillRectangle(Settings.Instance.Colors.DragDropColor, _divider.Value);
    }

    private int GetSelectedControlIndex(PointF point)
    {
        for (var i = 0; i < ContentControls.Count; i++)
        {
            var rectangle = ContentControls[i].Bounds;
            // Control bounds are relative to the content, so the point is shifted up by the top
            // padding before hit-testing.
            if (rectangle.Contains(new Point((int)point.X, (int)point.Y - Padding.Top)))
                return i;
        }
        return -1;
    }

    private void ResetDragging()
    {
        _dragging = false;
        _divider = null;
        _clickPoint = _pointUnset;
        Invalidate();
    }
}
