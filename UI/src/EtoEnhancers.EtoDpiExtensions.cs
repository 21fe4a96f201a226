using System;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    /// <summary>
    /// Lots of problems with DPI in eto/wpf because they don't know how to handle the fact that Window.Screen.LogicicalPixelSize can be different
    /// per screen and they have no awareness of the per-monitor dpi awareness capabilities present of windows 10+
    /// Real world example:
    /// On a surface 5 (original size), with 100% scaling:
    /// scaling - 100%
    /// resolution - 2736x1824
    /// LogicalPixelSize - 0.8000000
    /// DpiScale - 65763.973
    /// 
    /// On a surface 5 (original size), with 150% scaling:
    /// scaling - 150%
    /// resolution - 2160x1440
    /// LogicalPixelSize - 1.2500000
    /// DpiScale - 87684.410
    /// 
    /// </summary>
    public static class EtoHelpers
    {
        #region Constructors
        /// <summary>
        /// Enjoy this abomination, I copied decomp from WpfEto and removed some internals, so ScreenToLogical&LogicalToScreen will compile and obtain the wrapped
        /// value correctly. I know this is far from ideal but there are no references to Wpf eto in rhinocommon and wpfeto is incompatible with rhino 7.
        /// </summary>
        static readonly Lazy<(MethodInfo screenMethod, MethodInfo logicalMethod)> Methods = new Lazy<(MethodInfo screenMethod, MethodInfo logicalMethod)>(() =>
        {
            // Loaded by name through reflection, and throws on first use if the type is absent.
            var win32 = Assembly.Load("Eto.Wpf").GetType("Eto.Win32", throwOnError: true);
            // Prefers the overload taking a third boolean argument and falls back to the
            // two-argument form.
            var screenMethod =
                win32.GetMethod("ScreenToLogical", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Point), typeof(System.Windows.Forms.Screen), typeof(bool) }, null) ??
                    // 2.7
                win32.GetMethod("ScreenToLogical", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Point), typeof(System.Windows.Forms.Screen) }, null);
            var logicalMethod =
                win32.GetMethod("LogicalToScreen", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(PointF), typeof(Eto.Forms.Screen), typeof(bool) }, null) ??
                win32.GetMethod("LogicalToScreen", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(PointF) }, null);
            return (screenMethod, logicalMethod);
        });


        public static PointF ScreenToLogical(Point screenPoint)
        {
	        // The screen argument is passed as null in both overloads.
	        var (screenMethod, _) = Methods.Value;

            // the 3 parameter version has a 3rd argument to account for DPI of the parent window (if it exists),
            // allowing us to use a specific DPI of the screen instead.
            return screenMethod.GetParameters().Length != 3
	            ? (PointF)screenMethod.Invoke(null, new object?[] { screenPoint, null })
	            : (PointF)screenMethod.Invoke(null, new object?[] { screenPoint, null, true });
        }

        public static Point LogicalToScreen(PointF etoPoint)
        {
	        var (_, logicalMethod) = Methods.Value;
	        // same case as in ScreenToLogical
	        return logicalMethod.GetParameters().Length != 3
		        ? (Point)logicalMethod.Invoke(null, new object?[] { etoPoint })
		        : (Point)logicalMethod.Invoke(null, new object?[] { etoPoint, null, true });
        }
        /// <summary>
        /// Based on the ToolWindow sample from Eto.Contrib.Forms.ToolWindow,
        /// but modified to use a different desktop resolution dpi (see Win32Helpers.SystemDpi) other than the eto one when OS is per-monitor dpi aware. 
        /// Will fall tu native OS if not. Issue reported here https://github.com/picoe/Eto/issues/1675
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Point PointToScreen(Control owner, PointF point)
        {
	        var wpfElement = owner.ControlObject as System.Windows.FrameworkElement;
	        PointF physicalPoint;
	        // Rescales the point from system DPI to the owning window's screen scale before the
	        // WPF conversion.
	        if (Win32Helpers.IsSystemDpiAware)
	        {
		        // if Eto is dpi aware, we need to calculate the DPI ourselves since
		        // Eto bases the screen DPI on the current window position, whereas
		        // the actual DPI is always based on the screen the item resides in
		        var clientDpi = owner.ParentWindow.Screen.LogicalPixelSize;
		        var systemDpi = Win32Helpers.SystemDpi;
		        point = point / systemDpi * clientDpi;
		        // The WPF conversion runs inside a chosen DPI awareness context so it reports
		        // physical pixels.
		        physicalPoint = Win32Helpers.ExecuteInDpiAwarenessContext(() => wpfElement.PointToScreen(point.ToWpf())).ToEto();
		        // The Eto / WPF PointToScreen doesn't handle padding / margins around user controls, so calculate offset.
		        var rootElement = Win32Helpers.GetVisualParents(wpfElement).OfType<System.Windows.UIElement>().Last();
		        var totalLeftPad = wpfElement.TranslatePoint(new System.Windows.Point(0, 0), rootElement).ToEto();
		        // Adds the offset of the element within its root, rescaled by the difference
		        // between client and system DPI.
		        physicalPoint += totalLeftPad * clientDpi - totalLeftPad * systemDpi;
	        }
	        else
	        {
		        physicalPoint = Win32Helpers.ExecuteInDpiAwarenessContext(() => wpfElement.PointToScreen(point.ToWpf())).ToEto();
	        }

	        // Truncation to whole pixels happens before the conversion back to logical units.
	        return new Point(EtoHelpers.ScreenToLogical(Point.Truncate(physicalPoint)));
        }

        public static PointF ToEto(this System.Windows.Point value) => new PointF((float)value.X, (float)value.Y);
        public static System.Windows.Point ToWpf(this PointF value) => new System.Windows.Point(value.X, value.Y);
        #endregion

        #region Conversions
        /// <summary>
        /// Eto's FromArgb takes alpha last, so the channels are passed as red, green, blue, alpha.
        /// </summary>
        public static Color ToEtoColor(System.Drawing.Color color) => Color.FromArgb(color.R, color.G, color.B, color.A);
        #endregion
    }
}
