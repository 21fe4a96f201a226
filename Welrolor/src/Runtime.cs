/*
 * Holds process-wide static state that the rest of the plugin reads and writes directly: bindings
 * for document unit, edit mode and terrain computation, the latest ray-hit results, default
 * settings for sizable array and sweep output, and a cursor visibility switch. Because every
 * member is static, all callers share one copy of each value.
 */
using UI;
using ProjNet.Geometries;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Diagnostics;
using Eto.Drawing;
using Rhino.Collections;

namespace Welrolor;

public class Runtime
{
  public static UnitBinding DocumentUnit { get; set; } = new();
  public static RhinoViewport ViewportToIgnore;
  public static WelrolorEditMode WelrolorEditMode { get; set; } = new();
  public static BooleanBinding EditModeOn = new();
  public static ComputeTerrain ComputeTerrain { get; set; } = new();
  public static BoundingBox OpenGLGeometriesBoundingBox;
  public static WelrolorMouse WelrolorMouse = new();
  private static bool _busy;
  /// <summary>
  /// The setter only stores the value and raises no notification, so anything watching Busy must
  /// poll it.
  /// </summary>
  public static bool Busy
  {
    get { return _busy; }
    set
    {
      _busy = value;
    }
  }
  public static bool HighlightDrapingMesh;
  public static bool ShowCleanTerrain;
  public static Stopwatch _timer;

  public static SizablePreset ActiveSizablePreset { get; set; }
  public static ShapeData ShapeData { get; set; }
  public static Presets Presets { get; set; }
  
  #region Frequently Updated Components
  
  // Ray
  public static Ray3d Ray;
  
  // IsHit
  public static bool IsHit;

  // Projected Location
  public static Point3d? HitPoint;
  
  // HitPlane
  public static Plane HitPlane;
  
  // Hit Face Index
  public static int HitFaceIndex;
  
  // UndoRecord
  public static uint UndoRecord;

  #endregion

  #region Sizable Settings
  /// <summary>
  /// Preview starts enabled and baking together with the mesh starts disabled.
  /// </summary>
  public static BooleanBinding SizablePreview = new BooleanBinding() {Active = true};
  public static BooleanBinding SizableBakeWithMesh = new BooleanBinding() {Active = false};
  /// <summary>
  /// The "::" separator is Rhino's full-path syntax for a child layer under a parent layer.
  /// </summary>
  public static StringBinding SizableArrayLayer = new StringBinding() {Text = "DalviRio::Upstands"};
  public static StringBinding SizableSweepLayer = new StringBinding() {Text = "DalviRio::Rails"};
  /// <summary>
  /// The three-argument FromArgb sets alpha to 255, so both colors are fully opaque.
  /// </summary>
  public static System.Drawing.Color SizableArrayColor = System.Drawing.Color.FromArgb(195, 162, 124);
  public static System.Drawing.Color SizableSweepColor = System.Drawing.Color.FromArgb(103, 22, 22);

  #endregion

  #region Mostly for Script Use

  private static bool _CursorShown = true;
  public static bool CursorShown
  {
    get => _CursorShown;
    set
    {
      // The early return keeps Cursor.Show and Cursor.Hide calls paired, because Windows keeps a
      // display counter and two Hide calls would need two Show calls to bring the cursor back.
      if (value == _CursorShown) return;
      _CursorShown = value;
      if (value)
      {
        System.Windows.Forms.Cursor.Show();
        // Handlers receive a fresh object as the sender, so they cannot tell which caller changed
        // the cursor from the sender.
        CursorShowing?.Invoke(new object(), EventArgs.Empty);
      }
      else
      {
        System.Windows.Forms.Cursor.Hide();
        CursorHiding?.Invoke(new object(), EventArgs.Empty);
      }
    }
  }
  public static event EventHandler CursorShowing;
  public static event EventHandler CursorHiding;
  #endregion
  
}
