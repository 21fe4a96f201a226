/*
 * Draws a filled double arrow at a point, only in the active viewport, about 20 screen pixels tall
 * and capped at 40 meters. Each arrowhead is the same outline, shifted by the animated offset,
 * scaled, turned half a turn from the other, and then carried onto a camera-facing plane at the
 * point, so that one head points up world Z and the other points down.
 */
namespace Welrolor;

using System;

using Rhino;
using Rhino.Display;
using Rhino.Geometry;

using static Welrolor.Runtime;

/// <summary>
/// Vector arrowhead marking a vertical landing drag.
/// </summary>
internal static class WelrolorRampCursor
{
    /// <summary>
    /// One pass per arrowhead. The yaw is 1.5π for the first pass and 2.5π for the second, so the
    /// two heads point opposite ways along local X.
    /// </summary>
    private const int Sides = 2;

    /// <summary>
    /// Outline of a single head in local XY, pointing along +Y: a shaft from y 0.5 to about 1.1,
    /// then the tip at 1.6. It is closed by repeating the first point.
    /// </summary>
    private static readonly Point3d[] Profile =
    {
        new Point3d(-0.120, +0.50, 0.0),
        new Point3d(+0.120, +0.50, 0.0),
        new Point3d(+0.090, +1.10, 0.0),
        new Point3d(+0.300, +1.05, 0.0),
        new Point3d(+0.000, +1.60, 0.0),
        new Point3d(-0.300, +1.05, 0.0),
        new Point3d(-0.090, +1.10, 0.0),
        new Point3d(-0.120, +0.50, 0.0)
    };

    public static void Draw(DrawEventArgs e, Point3d point)
    {
        if (point == Point3d.Unset) return;

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;

        var view = doc.Views.ActiveView;
        // Drawn only when this draw pass is for the document's active viewport.
        if (view is null || view.ActiveViewport.Id != e.Viewport.Id) return;

        var size = GetArrowScale(e.Viewport, point);
        // A zero, negative or NaN size from the scale lookup skips drawing.
        if (!(size > 0.0)) return;

        var rotate = GetVerticalTransform(e.Viewport, point);

        var shift = Transform.Translation(new Vector3d(0.0, Runtime.WelrolorEditMode.AnimatedOffset, 0.0));
        var scale = Transform.Scale(Point3d.Origin, size);

        var color = Runtime.Presets.Colors.CursorColor;

        for (var i = 0; i < Sides; i++)
        {
            var yaw = Transform.Rotation(Math.PI * (i + 1) + (Math.PI / 2), Point3d.Origin);

            var outline = new Point3d[Profile.Length];

            for (var j = 0; j < Profile.Length; j++)
            {
                var p = Profile[j];
                // The shift is applied before the scale, so the animated offset is in profile
                // units and grows with the arrow.
                p.Transform(shift);
                p.Transform(scale);
                p.Transform(yaw);
                p.Transform(rotate);

                outline[j] = p;
            }

            // The closed outline is filled as a solid hatch (pattern 0), and only the first
            // resulting hatch is drawn.
            var hatches = Hatch.Create(new PolylineCurve(outline), 0, 0.0, 0.0, 0.1);
            if (hatches is not null && hatches.Length > 0)
                e.Display.DrawHatch(hatches[0], color, color);
        }
    }

    private static double GetArrowScale(RhinoViewport viewport, Point3d point)
    {
        double units_per_pixel;
        if (!viewport.GetWorldToScreenScale(point, out units_per_pixel) || units_per_pixel <= 0.0)
            return 0.0;

        const double pixels = 20.0;

        // The screen size is 20 pixels divided by the viewport's world-to-screen value, times the
        // UI screen scale. For example, a value of 2 at screen scale 1 gives 10 units.
        var screen = pixels / units_per_pixel * UI.Settings.Instance.General.ScreenScale;

        const double limit = 40.0;

        // The 40 meter cap is converted into document units, and the smaller of the cap and the
        // screen size wins.
        UI.Units.ConvertUnit(limit, UI.Unit.Meter, DocumentUnit.Unit, out var capped);

        return Math.Min(capped, screen);
    }

    /// <summary>
    /// Maps world YZ onto a horizontal plane at the point, so local X, the precord normal, becomes
    /// world Z. The precord is first turned about X by π/2 minus the camera's horizontal angle to
    /// world X, which makes the arrows face the camera.
    /// </summary>
    private static Transform GetVerticalTransform(RhinoViewport viewport, Point3d point)
    {
        viewport.GetCameraFrame(out var frame);

        var direction = frame.ZAxis;

        // Acos only returns 0 to π, so a negative camera Y flips the rotation axis to cover the
        // other half of the headings. For example, a camera looking along +X gives angle 0 and a
        // quarter-turn rotation.
        var seam = direction.Y < 0.0;

        var horizontal = new Vector3d(direction.X, direction.Y, 0.0);
        horizontal.Unitize();

        var cosine = horizontal * Vector3d.XAxis;
        if (cosine > 1.0) cosine = 1.0;
        else if (cosine < -1.0) cosine = -1.0;

        var angle = Math.Acos(cosine);

        var precord = Plane.WorldYZ;
        precord.Rotate(Math.PI / 2.0 - angle, Vector3d.XAxis * (seam ? -1 : 1), Point3d.Origin);

        var ptarget = new Plane(point, Vector3d.XAxis, Vector3d.YAxis);

        return Transform.PlaneToPlane(precord, ptarget);
    }
}
