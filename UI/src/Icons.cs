/*
 * Builds and hands out the UI's recolorable icon set. Icons renders each of its icon properties
 * from an SVG resource at one fixed size in a single pass. UpdateColors re-renders the whole set
 * in a new color and then runs any callbacks registered through RegisterExternalIcon. IconServer
 * exposes each icon as a delegate that reads Settings.Instance.Icons only when invoked, so a
 * caller holding a delegate gets the current render after a color change. IconGetter pairs such a
 * delegate with a target size and resizes the icon on every request.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Newtonsoft.Json;
using System.Windows.Interop;
using Image = Eto.Drawing.Image;
using ShapeUI.Properties;

namespace UI {
  public class Icons {
    /// <summary>
    /// Pixel width and height used for every icon built in InitializeIcons; callers that need
    /// another size go through IconGetter, which resizes at request time.
    /// </summary>
    private const int DEFAULT_SIZE = 36;

    /// <summary>
    /// Each icon property is reassigned on every recolor, so a reference taken before UpdateColors
    /// still points at the earlier icon; read through IconServer to get the current one.
    /// </summary>
    public Icon On { get; private set; }
    public Icon Off { get; private set; }
    public Icon Off_Lightened { get; private set; }
    public Icon Share { get; private set; }
    public Icon Share_Lightened { get; private set; }
    public Icon Sizable { get; private set; }
    public Icon Python { get; private set; }
    public Icon DenseTile { get; private set; }
    public Icon SparseTile { get; private set; }
    public Icon Unlock { get; private set; }
    public Icon Lock { get; private set; }
    public Icon Tick { get; private set; }
    public Icon Bake { get; private set; }
    public Icon Zoom { get; private set; }
    public Icon Revert { get; private set; }
    public Icon Reverse { get; private set; }
    public Icon Add { get; private set; }
    public Icon Delete { get; private set; }
    public Icon Import { get; private set; }
    public Icon Export { get; private set; }
    public Icon Save { get; private set; }
    public Icon Duplicate { get; private set; }
    public Icon Menu { get; private set; }
    public Icon HideMenu { get; private set; }
    public Icon Expand { get; private set; }
    public Icon Collapse { get; private set; }
    public Icon Cursor { get; private set; }
    public Icon Grip { get; private set; }
    public Icon SmoothGradient { get; private set; }
    public Icon SteppedGradient { get; private set; }
    public Icon Location { get; private set; }
    public Icon Empty { get; private set; }
    public Icon Settings { get; private set; }
    public Icon Edit { get; private set; }
    public Icon ClearAll { get; private set; }
    public Icon ClockwiseRotate { get; private set; }
    public Icon AntiClockwiseRotate { get; private set; }
    /// <summary>
    /// Callbacks for icons built outside this class, kept in registration order and never removed;
    /// only UpdateColors runs them, the constructor does not.
    /// </summary>
    private List<Action<Color>> _externalIconUpdaters = new List<Action<Color>>();

    /// <summary>
    /// A null color is passed through unchanged to SVG.CreateSVGIcon for every icon; Settings
    /// builds its instance this way, with no argument.
    /// </summary>
    public Icons(Color? initialColor = null) {
      InitializeIcons(initialColor);
    }

    /// <summary>
    /// Rebuilds the built-in icons before running external updaters, so an updater that reads this
    /// object's icons already sees the new renders. An exception thrown by one updater stops the
    /// updaters registered after it from running.
    /// </summary>
    public void UpdateColors(Color newColor) {
      InitializeIcons(newColor);
      NotifyExternalIcons(newColor);
    }

    /// <summary>
    /// Assigns every icon property with the same size and color in one pass; a new icon property
    /// has to be added here too, or it remains null.
    /// </summary>
    private void InitializeIcons(Color? color) {
      On = SVG.CreateSVGIcon(Resources.Icons_On, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Off = SVG.CreateSVGIcon(Resources.Icons_Off, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Off_Lightened = SVG.CreateSVGIcon(Resources.Icons_Off_Lightened, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Share = SVG.CreateSVGIcon(Resources.Icons_Share, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Share_Lightened = SVG.CreateSVGIcon(Resources.Icons_Share_Lightened, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Sizable = SVG.CreateSVGIcon(Resources.Icons_Sizable, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Python = SVG.CreateSVGIcon(Resources.Icons_Python, DEFAULT_SIZE, DEFAULT_SIZE, color);
      DenseTile = SVG.CreateSVGIcon(Resources.Icons_DenseTile, DEFAULT_SIZE, DEFAULT_SIZE, color);
      SparseTile = SVG.CreateSVGIcon(Resources.Icons_SparseTile, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Unlock = SVG.CreateSVGIcon(Resources.Icons_Unlock, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Lock = SVG.CreateSVGIcon(Resources.Icons_Lock, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Tick = SVG.CreateSVGIcon(Resources.Icons_Tick, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Bake = SVG.CreateSVGIcon(Resources.Icons_Bake, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Zoom = SVG.CreateSVGIcon(Resources.Icons_Zoom, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Revert = SVG.CreateSVGIcon(Resources.Icons_Revert, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Reverse = SVG.CreateSVGIcon(Resources.Icons_Reverse, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Add = SVG.CreateSVGIcon(Resources.Icons_Add, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Delete = SVG.CreateSVGIcon(Resources.Icons_Delete, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Import = SVG.CreateSVGIcon(Resources.Icons_Import, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Export = SVG.CreateSVGIcon(Resources.Icons_Export, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Save = SVG.CreateSVGIcon(Resources.Icons_Save, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Duplicate = SVG.CreateSVGIcon(Resources.Icons_Duplicate, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Menu = SVG.CreateSVGIcon(Resources.Icons_Menu, DEFAULT_SIZE, DEFAULT_SIZE, color);
      HideMenu = SVG.CreateSVGIcon(Resources.Icons_HideMenu, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Expand = SVG.CreateSVGIcon(Resources.Icons_Expand, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Collapse = SVG.CreateSVGIcon(Resources.Icons_Collapse, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Cursor = SVG.CreateSVGIcon(Resources.Icons_Cursor, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Grip = SVG.CreateSVGIcon(Resources.Icons_Grip, DEFAULT_SIZE, DEFAULT_SIZE, color);
      SmoothGradient = SVG.CreateSVGIcon(Resources.Icons_SmoothGradient, DEFAULT_SIZE, DEFAULT_SIZE, color);
      SteppedGradient = SVG.CreateSVGIcon(Resources.Icons_SteppedGradient, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Location = SVG.CreateSVGIcon(Resources.Icons_Location, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Empty = SVG.CreateSVGIcon(Resources.Icons_Empty, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Settings = SVG.CreateSVGIcon(Resources.Icons_Settings, DEFAULT_SIZE, DEFAULT_SIZE, color);
      ClearAll = SVG.CreateSVGIcon(Resources.Icons_ClearAll, DEFAULT_SIZE, DEFAULT_SIZE, color);
      ClockwiseRotate = SVG.CreateSVGIcon(Resources.Icons_ClockwiseRotate, DEFAULT_SIZE, DEFAULT_SIZE, color);
      AntiClockwiseRotate = SVG.CreateSVGIcon(Resources.Icons_AntiClockwiseRotate, DEFAULT_SIZE, DEFAULT_SIZE, color);
      Edit = SVG.CreateSVGIcon(Resources.Icons_Edit, DEFAULT_SIZE, DEFAULT_SIZE, color);
    }

    /// <summary>
    /// Adding the same delegate twice makes it run twice per UpdateColors call; it is not called at
    /// registration, so the caller must apply the current color itself.
    /// </summary>
    public void RegisterExternalIcon(Action<Color> updateAction) {
      _externalIconUpdaters.Add(updateAction);
    }

    /// <summary>
    /// Calls each updater with the new color, in the order the updaters were registered.
    /// </summary>
    private void NotifyExternalIcons(Color newColor) {
      foreach (var updater in _externalIconUpdaters) {
        updater(newColor);
      }
    }
  }

  /// <summary>
  /// Defers both the icon lookup and the resize to GetIcon, so a control can ask again after a
  /// color change and get a freshly looked-up icon at its own size.
  /// </summary>
  public class IconGetter {
    private readonly Func<Icon> _getIcon;
    private readonly int _width;
    private readonly int _height;

    public IconGetter(Func<Icon> getIcon, int width, int height) {
      _getIcon = getIcon;
      _width = width;
      _height = height;
    }

    /// <summary>
    /// Square shorthand: a size of 24 gives a 24 by 24 icon.
    /// </summary>
    public IconGetter(Func<Icon> getIcon, int size) : this(getIcon, size, size) {
    }

    /// <summary>
    /// Invokes the delegate on every request and applies Eto's WithSize to the result; nothing is
    /// cached here.
    /// </summary>
    public Icon GetIcon() {
      return _getIcon().WithSize(_width, _height);
    }
  }

  /// <summary>
  /// Each property returns a new lambda on every access, and the lambda does the Settings.Instance
  /// lookup only when it is invoked. The first such invocation creates the Settings singleton if
  /// nothing else has, which builds the icon set with no color.
  /// </summary>
  public static class IconServer {
    public static Func<Icon> GetOnIcon => () => {
      return Settings.Instance.Icons.On;
    };

    public static Func<Icon> GetSizable => () => {
      return Settings.Instance.Icons.Sizable;
    };

    public static Func<Icon> GetPython => () => {
      return Settings.Instance.Icons.Python;
    };

    /// <summary>
    /// Tints the current On icon with a near-black gray (level 0.1, full alpha) through
    /// CustomButton.TintImage, casts the result to Bitmap and wraps it in a new Icon at scale 1, so
    /// every call produces a fresh icon.
    /// </summary>
    public static Func<Icon> GetOnIconDark => () => {
      return new Icon(1f, (Bitmap)CustomButton.TintImage(Settings.Instance.Icons.On, Color.FromGrayscale(0.1f, 1f)));
    };

    public static Func<Icon> GetOffIcon => () => {
      return Settings.Instance.Icons.Off;
    };

    public static Func<Icon> GetOffLightenedIcon => () => {
      return Settings.Instance.Icons.Off_Lightened;
    };

    /// <summary>
    /// Uses the same tint as GetOnIconDark, but gets its source by invoking the GetOffLightenedIcon
    /// delegate instead of reading the property directly; both paths end at
    /// Settings.Instance.Icons.Off_Lightened.
    /// </summary>
    public static Func<Icon> GetOffLightenedIconDark => () => {
      return new Icon(1f, (Bitmap)CustomButton.TintImage(GetOffLightenedIcon(), Color.FromGrayscale(0.1f, 1f)));
    };

    public static Func<Icon> GetShareIcon => () => {
      return Settings.Instance.Icons.Share;
    };

    public static Func<Icon> GetShareLightenedIcon => () => {
      return Settings.Instance.Icons.Share_Lightened;
    };

    public static Func<Icon> GetUnlockIcon => () => {
      return Settings.Instance.Icons.Unlock;
    };

    public static Func<Icon> GetLockIcon => () => {
      return Settings.Instance.Icons.Lock;
    };

    public static Func<Icon> GetTickIcon => () => {
      return Settings.Instance.Icons.Tick;
    };

    public static Func<Icon> GetBakeIcon => () => {
      return Settings.Instance.Icons.Bake;
    };

    public static Func<Icon> GetZoomIcon => () => {
      return Settings.Instance.Icons.Zoom;
    };

    public static Func<Icon> GetRevertIcon => () => {
      return Settings.Instance.Icons.Revert;
    };

    public static Func<Icon> GetReverseIcon => () => {
      return Settings.Instance.Icons.Reverse;
    };

    public static Func<Icon> GetAddIcon => () => {
      return Settings.Instance.Icons.Add;
    };

    public static Func<Icon> GetDeleteIcon => () => {
      return Settings.Instance.Icons.Delete;
    };

    public static Func<Icon> GetImportIcon => () => {
      return Settings.Instance.Icons.Import;
    };

    public static Func<Icon> GetExportIcon => () => {
      return Settings.Instance.Icons.Export;
    };

    public static Func<Icon> GetSaveIcon => () => {
      return Settings.Instance.Icons.Save;
    };

    public static Func<Icon> GetDuplicateIcon => () => {
      return Settings.Instance.Icons.Duplicate;
    };

    public static Func<Icon> GetMenuIcon => () => {
      return Settings.Instance.Icons.Menu;
    };

    public static Func<Icon> GetHideMenuIcon => () => {
      return Settings.Instance.Icons.HideMenu;
    };

    public static Func<Icon> GetExpandIcon => () => {
      return Settings.Instance.Icons.Expand;
    };

    public static Func<Icon> GetCollapseIcon => () => {
      return Settings.Instance.Icons.Collapse;
    };

    public static Func<Icon> GetCursorIcon => () => {
      return Settings.Instance.Icons.Cursor;
    };

    public static Func<Icon> GetGripIcon => () => {
      return Settings.Instance.Icons.Grip;
    };

    public static Func<Icon> GetSmoothGradientIcon => () => {
      return Settings.Instance.Icons.SmoothGradient;
    };

    public static Func<Icon> GetSteppedGradientIcon => () => {
      return Settings.Instance.Icons.SteppedGradient;
    };

    public static Func<Icon> GetLocationIcon => () => {
      return Settings.Instance.Icons.Location;
    };

    public static Func<Icon> GetEmptyIcon => () => {
      return Settings.Instance.Icons.Empty;
    };

    public static Func<Icon> GetSettingsIcon => () => {
      return Settings.Instance.Icons.Settings;
    };

    public static Func<Icon> GetClearAllIcon => () => {
      return Settings.Instance.Icons.ClearAll;
    };

    public static Func<Icon> GetClockwiseRotateIcon => () => {
      return Settings.Instance.Icons.ClockwiseRotate;
    };

    public static Func<Icon> GetAntiClockwiseRotateIcon => () => {
      return Settings.Instance.Icons.AntiClockwiseRotate;
    };

    public static Func<Icon> GetEditIcon => () => {
      return Settings.Instance.Icons.Edit;
    };
  }

}
