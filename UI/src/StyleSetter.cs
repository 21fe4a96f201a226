using System.Windows.Controls;
using System.Windows.Media;
using Eto.Drawing;

namespace UI {
  public static class StyleSetter {
    /// <summary>
    /// Registers named Eto styles; call this before panels using "transparent",
    /// "transparent-dropshadow" or "RemoveShadow" are created, so the handlers are in place.
    /// </summary>
    public static void SetWindowStyles() {
      // Set styles for transparent panels
      Eto.Style.Add<Eto.Forms.Panel>("transparent", control => {
        SetTransparent(control);
      });

      Eto.Style.Add<Eto.Forms.Panel>("transparent-dropshadow", control => {
        SetTransparent(control);
        SetDropShadow(control);
      });

      // Replaces any existing effect with a DropShadowEffect of opacity 0.
      Eto.Style.Add<Eto.Forms.Panel>("RemoveShadow", control => {
        if (control.ControlObject is { } container) {
          // Find the 'System.Windows.Media.Effects.DropShadowEffect' type in PresentationCore.
          var dropShadowEffectType = System.Type.GetType("System.Windows.Media.Effects.DropShadowEffect, PresentationCore");
          if (dropShadowEffectType != null) {
            // Create an instance using the Activator class
            var dropShadowEffect = System.Activator.CreateInstance(dropShadowEffectType);

            // Set its properties using reflection
            SetProperty(dropShadowEffect, "Opacity", 0);

            // Assuming container is a WPF element (such as Control, UserControl, ContentControl, Panel, etc.) with an Effect property
            SetProperty(container, "Effect", dropShadowEffect);
          }
        }
      });
    }

    public static void SetControlStyles(Eto.DefaultStyleProvider styleProvider) {
      // Give the control a transparent background
      styleProvider.Add<Eto.Forms.Control>("TransparentBackground", control => {
        control.BackgroundColor = Eto.Drawing.Colors.Transparent;
      });
    }

    /// <summary>
    /// Sets the Eto background first, then the native one through reflection because the native
    /// type is not known here.
    /// </summary>
    internal static void SetTransparent(Eto.Forms.Control control) {
      control.BackgroundColor = Eto.Drawing.Colors.Transparent;

      var controlObject = control.ControlObject;

      // Without a native control only the Eto background is changed.
      if (controlObject is null) return;

      // Allow transparency, then clear the background
      SetProperty(controlObject, "AllowsTransparency", true);
      var background = controlObject.GetType().GetProperty("Background");
      if (background != null) {
        // dynamic is used so Clone and Opacity bind on whatever brush type the native control
        // returns.
        dynamic currentBrush = background.GetValue(controlObject);
        if (currentBrush != null) {
          // The 'Clone' method duplicates the Brush to allow unique modification to this panel.
          var clonedBrush = currentBrush.Clone();
          clonedBrush.Opacity = 0.0;
          background.SetValue(controlObject, clonedBrush);
        }
      }
      else {
        // Otherwise, try to access a 'BackgroundColor' property:
        var backgroundColor = controlObject.GetType().GetProperty("BackgroundColor");
        if (backgroundColor != null) {
          // Needs a public static FromRgba(int, int, int, int) on the property's type; with any
          // other signature nothing is set.
          var newTransparentColor = backgroundColor.PropertyType.GetMethod("FromRgba", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
            null,
            new System.Type[] { typeof(int), typeof(int), typeof(int), typeof(int) },
            null);
          if (newTransparentColor != null) {
            // Invoke the method with the desired RGBA values for transparency.
            var transparentColorValue = newTransparentColor.Invoke(null, new object[] { 0, 0, 0, 0 });
            backgroundColor.SetValue(controlObject, transparentColorValue);
          }
        }
      }
    }

    internal static void SetDropShadow(Eto.Forms.Control control) {
      var controlObject = control.ControlObject;

      if (controlObject is null) return;

      // Find the 'System.Windows.Media.Effects.DropShadowEffect' type in PresentationCore.
      var dropShadowEffectType = System.Type.GetType("System.Windows.Media.Effects.DropShadowEffect, PresentationCore");
      if (dropShadowEffectType != null) {
        // Create an instance using the Activator class
        var dropShadowEffect = System.Activator.CreateInstance(dropShadowEffectType);

        // Set its properties using reflection
        SetProperty(dropShadowEffect, "Color", System.Windows.Media.Colors.Black);
        // 315 degrees with depth 4 places the shadow down and to the right at 30 percent opacity.
        SetProperty(dropShadowEffect, "Direction", 315d);
        SetProperty(dropShadowEffect, "ShadowDepth", 4d);
        SetProperty(dropShadowEffect, "Opacity", 0.3);
        SetProperty(dropShadowEffect, "BlurRadius", 4d);

        // Assuming container is a WPF element (such as Control, UserControl, ContentControl, Panel, etc.) with an Effect property
        SetProperty(controlObject,"Effect", dropShadowEffect);
      }
    }

    /// <summary>
    /// Sets only public instance properties found by exact name; a missing property is ignored, but
    /// a value of the wrong type or a null obj throws.
    /// </summary>
    internal static void SetProperty(object obj, string propertyName, object value) {
      var propertyInfo = obj.GetType().GetProperty(propertyName);
      if (propertyInfo != null) {
        propertyInfo.SetValue(obj, value);
      }
    }
  }
}
