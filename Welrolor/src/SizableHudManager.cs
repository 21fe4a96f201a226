using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using UI;
using Application = Eto.Forms.Application;
using Colors = Eto.Drawing.Colors;
using Form = Eto.Forms.Form;
using WindowStyle = Eto.Forms.WindowStyle;
using Point = System.Drawing.Point;
using Size = Eto.Drawing.Size;
using TextBox = Eto.Forms.TextBox;

namespace Welrolor; // hud manager

/// <summary>
/// Owns the sizable-object HUD. It builds a handle per editable value of the active sizable object and turns
/// a mouse drag on a handle into a NumericalBinding edit.
/// </summary>
internal sealed class SizableHudManager {
 private const int DragDeadzonePx = 8;
 private const int EditBoxWidth = 46;
 private const int EditBoxHeight = 30;
 private const int EditFontSize = 12;

 public static bool ShowHandles = true;

 private static SizableHudManager _instance;
 private readonly List<SizableHandle> _handles = new List<SizableHandle>();
 private readonly List<HitEntry> _hitCache = new List<HitEntry>();
 private readonly SizableHudConduit _conduit;
 private readonly Stopwatch _buildTimer = Stopwatch.StartNew();
 private readonly ISizableHudSource[] _sources = {new BuilderHudSource()};

 private ISizableHudSource _dragSource;
 private NumericalBinding _dragBinding;
 private Plane _dragPlane;
 private Point3d _dragStartPoint;
 private double _dragStartValueDoc;
 private double _dragStartValue;
 private double _dragStartMax;
 private double _dragStartMin;
 private Point _dragStartScreen;
 private bool _dragMoved;
 private int _hoverIndex = -1;
 // #### ARRAY DIMENSION INTERACTION — hit cache ####
 // mesh hit-test for sizable objects; invalidated when the sizable build changes
 private int _hitSig;
 private object _hitScopeKey;
 private ObjectBase _hoverObject;
 private SizableHandle _drag;   // actively-dragged handle
 // #### END hit cache ####

 // #### ARRAY DIMENSION INTERACTION — inline value edit ####
 // a small number box at the handle; commit a typed value
 private bool _editing;
 private SizableHandle _editHandle;
 private NumericalBinding _editBinding;
 private Eto.Forms.TextBox _editBox;
 private Form _editForm;
 // #### END inline value edit ####

 public static SizableHudManager Instance => _instance ?? (_instance = new SizableHudManager());

 public static void EnsureCreated() {
  _ = Instance;
 }

 /// <summary>Ends any edit or drag, clears the HUD and disables the conduit.</summary>
 public static void Shutdown() {
  if (_instance == null) return;

  _instance.EndValueEdit(false);
  _instance.ClearDragState();
  _instance._handles.Clear();
  _instance._hitCache.Clear();
  _instance._hoverIndex = -1;
  _instance._hitSig = 0;
  _instance._hitScopeKey = null;
  _instance._hoverObject = null;
  _instance._conduit.Handles = _instance._handles;
  _instance._conduit.HoverIndex = -1;
  _instance._conduit.HighlightBreps = null;
  _instance._conduit.ActiveBreps = null;
  _instance._conduit.EditPoint = null;
  _instance._conduit.Enabled = false;
  _instance = null;
  RhinoDoc.ActiveDoc?.Views.Redraw();
 }

 public bool IsDragging => _drag != null;

 public bool IsEditing => _editing;

 public static bool DragInProgress => _instance != null && _instance._dragBinding != null;

 private SizableHudManager() {
  _conduit = new SizableHudConduit {
   Enabled = true,
  };

  SizableHudMouseHook.EnsureCreated();
 }

 /// <summary>First source that currently has an active gizmo (the active sizable object).</summary>
 private bool Resolve(out SizablePreset preset, out Curve curve) {
  // #### ARRAY DIMENSION INTERACTION — handle ownership ####
  // during a drag, keep resolving the source that owns the dragged binding — never
  // switch mid-drag (which re-anchors every handle to the wrong source)
  if (_dragBinding != null) {
   // While a drag is running, the source that owns the dragged binding wins over the first source
   // in the list, so the handles cannot jump to another object halfway through a drag.
   if (_dragSource != null && _dragSource.TryGet(out preset, out curve)) return true;
  }
  // #### END handle ownership ####

  foreach (var source in _sources) {
   if (!source.TryGet(out preset, out curve)) continue;

   // _dragSource is recorded only while a binding is being dragged; outside a drag it stays null
   // and the first source is used.
   if (_dragBinding != null) _dragSource = source;
   return true;
  }

  preset = null;
  curve = null;
  return false;
 }

 /// <summary>Rebuilds the handles and hit cache for the active sizable object and hands them to the conduit.</summary>
 public void RefreshForDraw() {
  // During a drag or an inline edit the handle list is kept as it is and only the draw points
  // move. A rebuild here would swap out the handle objects held by _drag and _editHandle.
  if (_drag != null || _editing) {
   foreach (var h in _handles) h.UpdateDrawPoint();
   _conduit.Handles = _handles;
   _conduit.EditPoint = _editing && _editHandle != null ? _editHandle.HandlePoint : (Point3d?)null;
   return;
  }

  _conduit.EditPoint = null;
  _handles.Clear();

  if (!Resolve(out var preset, out var curve)) {
   if (_dragBinding == null) _hoverIndex = -1;
   _drag = null;
   _hoverObject = null;
   _conduit.Handles = _handles;
   _conduit.HoverIndex = -1;
   _conduit.HighlightBreps = null;
   _conduit.ActiveBreps = null;
   return;
  }

  var scope = Tuple.Create((object) preset, (object) curve);
  // When the preset or curve changes, the signature is reset to 0 so the hit cache is always
  // rebuilt, and the old hover highlight is dropped because it belongs to the previous object.
  if (!Equals(scope, _hitScopeKey)) {
   _hitSig = 0;
   _hitScopeKey = scope;
   _hoverObject = null;
   _conduit.HighlightBreps = null;
  }

  BuildHandles(preset, curve);
  EnsureHitCache(preset, curve);

  var builder = SizableEditSession.Current;
  var ownedByBuilder = builder != null && builder.IsActive;
  // While the builder session is active, no active object breps are handed to the conduit.
  var active = ownedByBuilder ? null : preset?.ActiveObjectBase as ObjectBase;
  _conduit.ActiveBreps = active == null ? null : BrepsForOwner(active);

  foreach (var h in _handles) h.UpdateDrawPoint();
  _conduit.Handles = _handles;
  _conduit.HoverIndex = _hoverIndex >= 0 && _hoverIndex < _handles.Count ? _hoverIndex : -1;
 }

 /// <summary>True while Rhino must own keyboard/mouse/viewport picking: any Rhino command is running,
 /// or the HUD input is suspended.</summary>
 internal static bool InputSuspended {
  get {
   if (SuspendInput) return true;
   try {
    // If the command query throws, input is treated as not suspended.
    return Convert.ToBoolean(Rhino.Commands.Command.InCommand());
   } catch {
    return false;
   }
  }
 }

 /// <summary>When set, the HUD takes no input.</summary>
 internal static bool SuspendInput { get; set; }

 /// <summary>Mouse-tool MouseDown: a usable value hit starts a drag (handled), anything else lets Rhino pick normally.</summary>
 public bool TryBeginDrag(RhinoViewport vp, Point screenPt) {
  // The element UI gets first pick of the press, even while input is suspended.
  if (SizableElementUI.RouteMouseDown(screenPt)) return true;
  if (InputSuspended) return false;
  if (_editing || vp == null) return false;

  RefreshForDraw();

  var hit = HitTest(vp, screenPt);
  // A press that misses every handle falls through to selecting the build under the cursor.
  if (hit < 0 || hit >= _handles.Count) return TryActivateAtClick(vp, screenPt);

  var handle = _handles[hit];
  if (handle.Binding == null) return false;

  _hoverObject = null;
  _conduit.HighlightBreps = null;
  _conduit.HoverIndex = hit;
  _hoverIndex = hit;
  _drag = handle;
  // The binding is left unset until the pointer moves past the deadzone, which keeps
  // DragInProgress false for a plain click.
  _dragBinding = null;
  _dragSource = null;
  _dragStartValue = handle.Binding.CurrentValue;
  _dragStartScreen = screenPt;
  _dragMoved = false;
  _buildTimer.Restart();

  RhinoDoc.ActiveDoc?.Views.Redraw();
  return true;
 }

 /// <summary>MouseMove from the HUD Mouse Tool: drag the handle along its axis, firing live previews.</summary>
 public void UpdateDrag(RhinoViewport vp, Point screenPt) {
  if (SizableElementUI.RouteMouseMove(screenPt, dragging: true)) return;
  if (_drag == null || vp == null) return;

  // Nothing about the binding is captured until the pointer leaves an 8 pixel box around the press
  // point; a release inside that box is treated as a click and opens the number box instead of
  // editing.
  if (!_dragMoved) {
   if (Math.Abs(screenPt.X - _dragStartScreen.X) <= DragDeadzonePx &&
     Math.Abs(screenPt.Y - _dragStartScreen.Y) <= DragDeadzonePx) return;

   _dragMoved = true;

   _dragBinding = _drag.Binding;
   if (_dragBinding == null) {
    ClearDragState();
    return;
   }

   // Max and min are captured before the drag so undo can restore the range that
   // ReconcileRangeToValue widens on release.
   _dragStartMax = _dragBinding.MaxValue;
   _dragStartMin = _dragBinding.MinValue;
   // The soft clamp stays off for the whole drag so the range is not refit on every move;
   // ClearDragState always turns it back on, whatever way the drag ends.
   _dragBinding.SoftClampSuspended = true;
   _dragSource = null;
   // With _dragBinding now set and _dragSource cleared, this records the source that owns the
   // drag, so later resolves stay with it until the drag ends.
   Resolve(out _, out _);

   _drag.Axis.Unitize();
   _dragPlane = new Plane(_drag.HandlePoint, vp.CameraDirection);
   if (!MousePointOnPlane(vp, _dragStartScreen, _dragPlane, out _dragStartPoint)) {
    ClearDragState();
    return;
   }

   _dragStartValueDoc = SizableHudUtil.ToDoc(_dragBinding.CurrentValue, _dragBinding.Unit);
  }

  if (_dragBinding == null) return;
  if (!MousePointOnPlane(vp, screenPt, _dragPlane, out var mousePoint)) return;

  var axis = _drag.Axis;
  axis.Unitize();

  // The start point and the mouse point both lie on a plane facing the camera through the handle,
  // so only the component along the handle's axis counts and sideways motion is ignored.
  var dragDelta = (mousePoint - _dragStartPoint) * axis;
  // The drag maps pointer travel along the unit axis, in document units, back to a binding value:
  // with a start of 10 doc units, a 4-unit move along the axis and Scale 1, the result is 14
  // before conversion to the binding's unit. Scale is floored at 1e-6 so a zero scale cannot
  // divide by zero.
  var dragResult = _dragStartValueDoc + dragDelta / Math.Max(1e-6, _drag.Scale);
  var newDisplayValue = SizableHudUtil.FromDoc(dragResult, _dragBinding.Unit);

  _dragBinding.CurrentValue = newDisplayValue;
  _drag.UpdateDrawPoint();

  // Rebuilding the source is limited to once every 40 ms; the value and handle still move on every
  // mouse move.
  if (_buildTimer.ElapsedMilliseconds >= 40) {
   _dragSource?.Rebuild();
   _buildTimer.Restart();
  }

  RhinoDoc.ActiveDoc?.Views.Redraw();
 }

 public void EndDrag(RhinoView view) {
  if (_drag == null) return;

  // No movement past the deadzone, or no binding, means a plain click: the drag state is cleared
  // first so the number box opens with no drag active.
  if (!_dragMoved || _dragBinding == null) {
   var handle = _drag;
   ClearDragState();
   BeginValueEdit(handle, view);
   return;
  }

  var binding = _drag.Binding;
  var startVal = _dragStartValue;
  var startMax = _dragStartMax;
  var startMin = _dragStartMin;

  if (binding != null) {
   // #### ARRAY DIMENSION INTERACTION — drag-released ####
   binding.SoftClampSuspended = false;
   // The range is reconciled only once, on release, so max and min do not chase the value during
   // the drag.
   binding.ReconcileRangeToValue(); // delayed range: set max/min once, only on release

   try {
    ArrayLibrary.MarkParametersChanged();
   } catch {
   }
  }
  ClearDragState();
  RebuildActiveSource();

  // single undo entry for the whole drag
  if (binding != null && Math.Abs(binding.CurrentValue - startVal) > 1e-12) {
   RhinoDoc.ActiveDoc?.AddCustomUndoEvent("Edit Sizable Handle", (s, ev) => {
    binding.MaxValue = startMax;
    binding.MinValue = startMin;
    binding.CurrentValue = startVal;
    RebuildActiveSource();
    RhinoDoc.ActiveDoc?.Views.Redraw();
   });
  }

  RhinoDoc.ActiveDoc?.Views.Redraw();
 }

 private void ClearDragState() {
  if (_dragBinding != null) _dragBinding.SoftClampSuspended = false; // never leave the refit locked

  _dragBinding = null;
  _drag = null;
  _dragSource = null;
  _dragMoved = false;
  _hitSig = 0;
 }

 private void RebuildActiveSource() {
  foreach (var source in _sources) {
   if (!source.TryGet(out _, out _)) continue;

   source.Rebuild();
   return;
  }
 }
 // #### END drag-released ####

 // #### ARRAY DIMENSION INTERACTION — inline value edit ####

 /// <summary>Edit a binding's value in place at a given viewport point.</summary>
 public void BeginValueEditAt(NumericalBinding binding, Point viewportPt, RhinoView view) {
  BeginValueEditCore(null, binding, viewportPt, view);
 }

 /// <summary>Open an inline number box at the handle on the active view — type, Enter commits, Esc cancels.</summary>
 private void BeginValueEdit(SizableHandle handle, RhinoView view) {
  if (handle?.Binding == null || view == null) return;

  var world = view.ActiveViewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen) * handle.HandlePoint;
  BeginValueEditCore(handle, handle.Binding, new Point((int) world.X, (int) world.Y), view);
 }

 private void BeginValueEditCore(SizableHandle handle, NumericalBinding binding, Point viewportPt, RhinoView view) {
  if (binding == null || view == null) return;

  // Only one edit box exists at a time; any open box is closed without committing before a new one
  // opens.
  EndValueEdit(false);
  _editing = true;
  _editHandle = handle;
  _editBinding = binding;

  var rect = view.ScreenRectangle;
  // The box is placed in screen coordinates, offset from the handle's viewport point by
  // EditFontSize to the right and 10 pixels up.
  var x = rect.Left + viewportPt.X + EditFontSize;
  var y = rect.Top + viewportPt.Y - 10;
  _editBox = new Eto.Forms.TextBox {
   Text = binding.CurrentValue.ToString("0.###", CultureInfo.InvariantCulture),
   Width = EditBoxWidth,
   Height = EditBoxHeight,
   BackgroundColor = Eto.Drawing.Color.FromArgb(250, 250, 250, 255),
   TextColor = Eto.Drawing.Colors.Black,
   Font = new Eto.Drawing.Font(SystemFont.Default, EditFontSize),
   Size = new Size(EditBoxWidth, EditBoxHeight),
  };

  _editBox.SelectAll();
  _editBox.KeyDown += EditBox_KeyDown;
  // Losing focus commits the typed value the same way Enter does.
  _editBox.LostFocus += (s2, e2) => EndValueEdit(true);

  _editForm = new Form {
   WindowStyle = WindowStyle.None,
   Resizable = false,
   Topmost = true,
   ShowActivated = true,
   Content = _editBox,
   Location = new Eto.Drawing.Point(x, y),
   ClientSize = new Size(EditBoxWidth, EditBoxHeight),
  };

  _editForm.Show();
  // The sizes are set again after Show, so the box keeps its fixed 46 by 30 size once it is on
  // screen.
  _editForm.ClientSize = new Size(EditBoxWidth, EditBoxHeight);
  _editBox.Size = new Size(EditBoxWidth, EditBoxHeight);
  _editBox.Focus();
  RhinoDoc.ActiveDoc?.Views.Redraw();
 }

 private void EditBox_KeyDown(object sender, KeyEventArgs e) {
  if (e.Key == Keys.Enter) {
   e.Handled = true;
   EndValueEdit(true);
  } else if (e.Key == Keys.Escape) {
   e.Handled = true;
   EndValueEdit(false);
  }
 }

 private void EndValueEdit(bool commit) {
  if (!_editing) return;

  var binding = _editBinding;
  var text = _editBox?.Text;
  // Edit state is cleared before the form closes. Closing raises LostFocus, which calls back into
  // this method, and _editing is already false by then, so the value cannot be committed twice.
  _editing = false;
  _editHandle = null;
  _editBinding = null;

  var form = _editForm;
  var box = _editBox;
  _editForm = null;
  _editBox = null;
  if (box != null) box.KeyDown -= EditBox_KeyDown;

  try {
   form?.Close();
  } catch {
  }

  // Text is parsed with the invariant culture, matching the "0.###" format used to fill the box;
  // text that does not parse is dropped with no change.
  if (commit && binding != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) {
   var startVal = binding.CurrentValue;
   var startMax = binding.MaxValue;
   var startMin = binding.MinValue;

   // #### ARRAY DIMENSION INTERACTION — delayed range ####
   binding.SoftClampSuspended = true;
   binding.CurrentValue = v;
   binding.SoftClampSuspended = false;
   binding.ReconcileRangeToValue();

   try {
    ArrayLibrary.MarkParametersChanged();
   } catch {
   }

   RebuildActiveSource();

   // An undo entry is added if the value, max or min changed by more than 1e-12.
   if (Math.Abs(binding.CurrentValue - startVal) > 1e-12 ||
     Math.Abs(binding.MaxValue - startMax) > 1e-12 ||
     Math.Abs(binding.MinValue - startMin) > 1e-12) {
    RhinoDoc.ActiveDoc?.AddCustomUndoEvent("Edit Sizable Value", (s, ev) => {
     binding.MaxValue = startMax;
     binding.MinValue = startMin;
     binding.CurrentValue = startVal;
     RebuildActiveSource();
     RhinoDoc.ActiveDoc?.Views.Redraw();
    });
   }
  }

  _conduit.EditPoint = null;
  RhinoDoc.ActiveDoc?.Views.Redraw();
 }
 // #### END inline value edit ####

 // #### ARRAY DIMENSION INTERACTION — marker hover ####

 /// <summary>MouseHover update: highlight the nearest handle under the cursor, otherwise the sizable
 /// build under it.</summary>
 public void UpdateHover(RhinoViewport vp, Point screenPt) {
  if (_editing) return;
  if (SizableElementUI.RouteMouseMove(screenPt, dragging: false)) return;
  if (InputSuspended) {
   _hoverIndex = -1;
   return;
  }

  RefreshForDraw();

  var hit = HitTest(vp, screenPt);
  if (hit >= 0) {
   // A redraw happens only when the hovered handle changes or an object highlight is being
   // cleared.
   var changed = hit != _hoverIndex || _hoverObject != null;
   _hoverIndex = hit;
   _conduit.HoverIndex = hit;
   _hoverObject = null;
   _conduit.HighlightBreps = null;
   if (changed) RhinoDoc.ActiveDoc?.Views.Redraw();
   return;
  }

  // #### ARRAY DIMENSION INTERACTION — build hover ####
  // value handles win; otherwise highlight the hovered sizable's build
  ObjectBase newHover = null;

  if (Resolve(out var preset, out var curve)) newHover = HitObjectAt(vp, screenPt, preset, curve);

  var changedBuild = _hoverIndex != -1 || !ReferenceEquals(newHover, _hoverObject);
  _hoverIndex = -1;
  _conduit.HoverIndex = -1;
  if (!ReferenceEquals(newHover, _hoverObject)) {
   _hoverObject = newHover;
   _conduit.HighlightBreps = newHover == null ? null : BrepsForOwner(newHover);
  }

  if (changedBuild) RhinoDoc.ActiveDoc?.Views.Redraw();
  // #### END build hover ####
 }
 // #### END marker hover ####

 private int HitTest(RhinoViewport vp, Point mouse) {
  if (vp == null) return -1;

  var best = -1;
  // Only handles within 12 pixels of the cursor count. The <= test on later handles means that
  // when two distances are equal, the later handle wins.
  var bestDist = 12.0;
  for (var i = 0; i < _handles.Count; i++) {
   var h = _handles[i];
   var p = vp.WorldToClient(h.HandlePoint);
   var dx = p.X - mouse.X;
   var dy = p.Y - mouse.Y;
   var d = Math.Sqrt(dx * dx + dy * dy);
   if (d > bestDist) continue;
   bestDist = d;
   best = i;
  }

  return best;
 }

 private static bool MousePointOnPlane(RhinoViewport vp, Point mouse, Plane plane, out Point3d point) {
  point = Point3d.Unset;
  if (vp == null) return false;

  var line = vp.ClientToWorld(mouse);
  if (!Intersection.LinePlane(line, plane, out var rayParameter)) return false;

  point = line.PointAt(rayParameter);
  return true;
 }

 private void Add(
  string label,
  SizableHandleKind kind,
  NumericalBinding binding,
  Point3d anchor,
  Vector3d axis,
  double scale
 ) {
  if (binding == null || !axis.IsValid || axis.IsTiny()) return;

  axis.Unitize();
  _handles.Add(new SizableHandle {
   Label = label,
   Kind = kind,
   Binding = binding,
   Anchor = anchor,
   Axis = axis,
   Scale = scale,
  });
 }

 /// <summary>
 /// Frame on the curve nearest the placed reference point (so handles sit on the actual sweep),
 /// falling back to normalised t at 0.
 /// </summary>
 private static void FrameAtReference(Curve curve, Point3d reference, out Point3d C, out Vector3d T, out Vector3d H, out Vector3d V) {
  var normalisedT = 0.0;
  if (curve != null && reference.IsValid && curve.ClosestPoint(reference, out var parameter)) {
   var domain = curve.Domain;
   // The domain is normalised to 0..1 and clamped; a domain shorter than the tiny threshold maps
   // to 0 so there is no division by a near-zero length.
   normalisedT = domain.Length > 2.3283064365386963e-10 ? (parameter - domain.Min) / domain.Length : 0;
   if (normalisedT < 0) normalisedT = 0;
   if (normalisedT > 1) normalisedT = 1;
  }

  Frame(curve, normalisedT, out C, out T, out H, out V);
 }

 private static void Frame(Curve curve, double normalisedT, out Point3d C, out Vector3d T, out Vector3d H, out Vector3d V) {
  C = Point3d.Origin;
  T = Vector3d.XAxis;
  H = Vector3d.YAxis;
  V = Vector3d.ZAxis;
  if (curve == null) return;

  var domain = curve.Domain;
  var parameter = domain.ParameterAt(normalisedT);
  C = curve.PointAt(parameter);
  T = curve.TangentAt(parameter);
  if (!T.Unitize()) T = Vector3d.XAxis;

  // V is always world Z, so H is horizontal. When the tangent is vertical the cross product
  // collapses and H falls back to world Y.
  V = Vector3d.ZAxis;
  H = Vector3d.CrossProduct(T, V);
  if (!H.Unitize()) {
   H = Vector3d.YAxis;
   H.Unitize();
  }
 }

 // #### ARRAY DIMENSION INTERACTION — hit cache ####

 /// <summary>One Brep + its cached triangle mesh, tagged with the sizable object that built it.</summary>
 private sealed class HitEntry {
  public ObjectBase Owner;
  public Brep Brep;
  public Mesh Mesh;
 }

 private void EnsureHitCache(SizablePreset preset, Curve curve) {
  var sig = BuildSig(preset, curve);
  // An empty cache is always rebuilt, even if the signature matches.
  if (sig == _hitSig && _hitCache.Count > 0) return;

  _hitCache.Clear();
  _hitSig = sig;

  if (preset == null || curve == null) return;

  if (preset.Sweeps != null) {
   foreach (var sweep in preset.Sweeps.OfType<SizableSweep>()) {
    // Hidden sweeps and arrays are left out of the cache, so they cannot be hovered or clicked.
    if (sweep.Visible != null && !sweep.Visible.Active) continue; // hidden → not pickable
    var breps = sweep.ExecuteSweep(curve);
    if (breps == null) continue;
    foreach (var brep in breps) AddHit(brep, sweep);
   }
  }

  if (preset.Arrays != null) {
   foreach (var array in preset.Arrays.OfType<SizableArray>()) {
    if (array.Visible != null && !array.Visible.Active) continue;
    var breps = array.ExecuteArray(curve);
    if (breps == null) continue;
    foreach (var brep in breps) AddHit(brep, array);
   }
  }
 }

 private void AddHit(Brep b, ObjectBase owner) {
  if (b == null) return;
  // Each brep is meshed and the pieces are joined into one mesh; a brep with no faces after
  // meshing is skipped.
  var pieces = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
  if (pieces == null) return;

  var mesh = new Mesh();
  foreach (var p in pieces)
   if (p != null) mesh.Append(p);
  if (mesh.Faces.Count == 0) return;

  _hitCache.Add(new HitEntry {Owner = owner, Brep = b, Mesh = mesh});
 }

 /// <summary>The sizable object physically under the cursor, nearest ray hit wins, null if none.</summary>
 private ObjectBase HitObjectAt(RhinoViewport vp, Point screenPt, SizablePreset preset, Curve curve) {
  EnsureHitCache(preset, curve);
  if (_hitCache.Count == 0) return null;

  if (!vp.GetFrustumLine(screenPt.X, screenPt.Y, out var ray)) return null;

  ObjectBase best = null;
  var bestT = double.MaxValue;
  foreach (var hit in _hitCache) {
   var pts = Intersection.MeshLine(hit.Mesh, ray, out _);
   if (pts == null) continue;

   foreach (var p in pts) {
    // The distance from the ray start decides the winner, so the nearest surface along the view
    // ray wins across all cached meshes.
    var t = p.DistanceTo(ray.From);
    if (t >= bestT) continue;
    bestT = t;
    best = hit.Owner;
   }
  }

  return best;
 }

 private List<Brep> BrepsForOwner(ObjectBase owner) {
  var list = new List<Brep>();
  foreach (var hit in _hitCache) {
   if (ReferenceEquals(hit.Owner, owner) && hit.Brep != null) list.Add(hit.Brep);
  }

  return list;
 }

 /// <summary>Cheap build signature over what shapes the body; a change forces a cache rebuild.</summary>
 private static int BuildSig(SizablePreset preset, Curve curve) {
  if (preset == null) return 0;
  // The signature may overflow, which is allowed here. A hash collision would leave the hit cache
  // stale until something else changes the signature.
  unchecked {
   var h = 17;
   h = h * 31 + (curve != null ? curve.GetHashCode() : 0);

   if (preset.Sweeps != null) {
    foreach (var s in preset.Sweeps.OfType<SizableSweep>()) {
     h = h * 31 + s.GetHashCode();
     h = Acc(h, s.Width.CurrentValue);
     h = Acc(h, s.Height.CurrentValue);
     h = Acc(h, s.OffsetX.CurrentValue);
     h = Acc(h, s.OffsetY.CurrentValue);
     h = h * 31 + ((s.Visible?.Active ?? true) ? 1 : 0);
    }
   }

   if (preset.Arrays != null) {
    foreach (var a in preset.Arrays.OfType<SizableArray>()) {
     h = h * 31 + a.GetHashCode();
     h = Acc(h, a.Spacing.CurrentValue);
     h = Acc(h, a.Size.CurrentValue);
     h = Acc(h, a.Height.CurrentValue);
     h = Acc(h, a.OffsetX.CurrentValue);
     h = Acc(h, a.OffsetY.CurrentValue);
     h = Acc(h, a.OffsetZ.CurrentValue);
     if (a.SkipPattern != null) {
      h = h * 31 + a.SkipPattern.Count;
      // The pattern's count is mixed in before its entries, so patterns that differ only in length
      // give different signatures.
      for (var i = 0; i < a.SkipPattern.Count; i++) h = h * 31 + (a.SkipPattern[i] ? 1 : 0);
     }

     h = h * 31 + ((a.TrimEnd?.Active ?? false) ? 1 : 0);
     h = h * 31 + ((a.Visible?.Active ?? true) ? 1 : 0);
    }
   }

   return h;
  }
 }

 private static int Acc(int h, double v) {
  unchecked {
   return h * 31 + v.GetHashCode();
  }
 }

 // #### END hit cache ####

 // #### ARRAY DIMENSION INTERACTION — post-run activation ####

 /// <summary>Double-click activation is disabled; always returns false.</summary>
 public bool TryActivateAtDoubleClick(RhinoViewport vp, Point screenPt) => false; // activation moved to single click

 // #### END post-run activation ####

 /// <summary>
 /// Mouse-down on empty space (no handle): if the click lands on a sizable build, select it and,
 /// unless the builder is open, show its element menu.
 /// </summary>
 public bool TryActivateAtClick(RhinoViewport vp, Point screenPt) {
  if (InputSuspended) return false;
  if (_editing || vp == null) return false;
  if (!Resolve(out var preset, out var curve)) return false;

  var toolTarget = HitObjectAt(vp, screenPt, preset, curve);
  if (toolTarget == null) return false;

  toolTarget.Select(false);
  SizableEditSession.Current?.RefreshPreview();

  RefreshForDraw();
  RhinoDoc.ActiveDoc?.Views.Redraw();

  if (Welrolor_SizableBuilder.IsOpen) return true;

  var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
  var pt = screenPt;
  // The menu opens after the mouse event returns, using the view and point captured here.
  Application.Instance.AsyncInvoke(() => SizableElementUI.ShowMenu(toolTarget, view, pt));
  return true;
 }

 /// <summary>
 /// Called by panel number boxes after a typed value change. Keeps live sizable value states
 /// fresh and triggers Builder rebuild, without moving the Rhino view.
 /// </summary>
 public void NotifyBindingEdited() {
  try {
   ArrayLibrary.MarkParametersChanged();
  } catch {
  }

  RebuildActiveSource();
  RefreshForDraw();
  RhinoDoc.ActiveDoc?.Views.Redraw();
 }

 /// <summary>Sweep: X/Y from the path anchor, W/H at the offset point. Array: X/Y/Z offsets, then Spacing/Size/Height at the offset point.</summary>
 private void BuildHandles(SizablePreset preset, Curve curve) {
  var active = preset?.ActiveObjectBase;

  if (active is SizableSweep sweep && (sweep.Visible == null || sweep.Visible.Active)) {
   FrameAtReference(curve, sweep.BasePoint, out var C, out var T, out var H, out var V);

   var xDoc = SizableHudUtil.ToDoc(sweep.OffsetX.CurrentValue, sweep.OffsetX.Unit);
   var yDoc = SizableHudUtil.ToDoc(sweep.OffsetY.CurrentValue, sweep.OffsetY.Unit);
   var xAnchor = C + H * xDoc;
   // Handles are chained: Y starts where the X offset ends, and W and H start at the combined X
   // and Y offset point.
   var wAnchor = xAnchor + V * yDoc;

   Add("X", SizableHandleKind.Offset, sweep.OffsetX, C, H, 1.0);
   Add("Y", SizableHandleKind.Offset, sweep.OffsetY, xAnchor, V, 1.0);
   Add("W", SizableHandleKind.Sizing, sweep.Width, wAnchor, H, 1.0);
   Add("H", SizableHandleKind.Sizing, sweep.Height, wAnchor, V, 1.0);
  }
  else if (active is SizableArray array && (array.Visible == null || array.Visible.Active)) {
   FrameAtReference(curve, array.BasePoint, out var C, out var T, out var Hc, out var V);
   // Array handles use the side direction flipped relative to the sweep frame; their X offset runs
   // along the tangent instead of the side.
   var H = -Hc;

   var xDoc = SizableHudUtil.ToDoc(array.OffsetX.CurrentValue, array.OffsetX.Unit);
   var yDoc = SizableHudUtil.ToDoc(array.OffsetY.CurrentValue, array.OffsetY.Unit);
   var zDoc = SizableHudUtil.ToDoc(array.OffsetZ.CurrentValue, array.OffsetZ.Unit);
   var xAnchor = C + T * xDoc;
   var yAnchor = xAnchor + H * yDoc;
   var zAnchor = yAnchor + Vector3d.ZAxis * zDoc;

   Add("X", SizableHandleKind.Offset, array.OffsetX, C, T, 1.0);
   Add("Y", SizableHandleKind.Offset, array.OffsetY, xAnchor, H, 1.0);
   Add("Z", SizableHandleKind.Offset, array.OffsetZ, yAnchor, Vector3d.ZAxis, 1.0);

   Add("Spacing", SizableHandleKind.Spacing, array.Spacing, zAnchor, T, 1.0);
   Add("Size", SizableHandleKind.Sizing, array.Size, zAnchor, H, 1.0);
   Add("Height", SizableHandleKind.Sizing, array.Height, zAnchor, Vector3d.ZAxis, 1.0);
  }
 }
}
