/*
 * Holds static viewport state shared across the plug-in and sets up how views are drawn. The hit
 * and cursor fields are plain statics that other code reads and writes, and
 * Globals.EndCommandCleanUp clears HitPoint. RedrawWhenIdle suspends redraws until Rhino next goes
 * idle. It then redraws once and runs DoAfterRedraw, if one is set, a single time.
 * ConfigureViewportControl prepares an embedded viewport with a 0.1 m grid and a customised
 * ambient-occlusion display mode.
 */
using OpenGL;
using System;
using System.Drawing;
using UI;
using Rhino.UI;
using ER = Welrolor.Runtime;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using Rhino.Display;

namespace Welrolor
{
    public class Display
    {
        public static Ray3d Ray;
        public static bool IsHit = false;
        /// <summary>
        /// Nullable, so "no hit" stays distinct from a hit at the origin; EndCommandCleanUp resets
        /// it to null.
        /// </summary>
        public static Point3d? HitPoint;
        public static Plane HitPlane;
        public static int HitFaceIndex;
        public static WelrolorEditMode ShapeCursor = WelrolorEditMode.None;
        public static Point3d CursorPoint = new Point3d();
        public static Point3d ReferencePoint = new Point3d();
        public static Plane CameraPlane;
        public static System.Drawing.Point cursorLocation = new System.Drawing.Point(0, 0);

        #region ConstructionPlane

        /// <summary>
        /// Callback that runs once after the next idle redraw and is then cleared.
        /// </summary>
        public static Action DoAfterRedraw;
        /// <summary>
        /// Suspends view redraws and defers one redraw to the next Idle event, so several changes
        /// made before then cost a single repaint.
        /// </summary>
        public static void RedrawWhenIdle()
        {
            RhinoApp.Idle += RedrawWhenIdle;
            RhinoDoc.ActiveDoc.Views.RedrawEnabled = false;
        }

        /// <summary>
        /// Unsubscribes itself first so it handles only one Idle event, then restores redrawing,
        /// repaints, and runs and clears the pending callback.
        /// </summary>
        private static void RedrawWhenIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= RedrawWhenIdle;
            RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
            RhinoDoc.ActiveDoc.Views.Redraw();
            if (DoAfterRedraw != null)
            {
                DoAfterRedraw();
            }
            DoAfterRedraw = null;
        }
        #endregion

        #region Rhino Overwrite


        public static void DrawOverlay(object sender, DrawEventArgs e)
        {
        }
        #endregion

        #region UI

        public static DisplayMaterial ConfigureDisplayShadedMaterial(Color color)
        {
            // Diffuse and Emission share the colour, so faces stay close to that colour even on
            // sides turned away from the light.
            return new DisplayMaterial(color)
            {
                Shine = 0.2,
                Diffuse = color,
                Emission = color,
                IsTwoSided = false
            };
        }


        public static void ConfigureViewportControl(ref Rhino.UI.Controls.ViewportControl viewportControl)
        {
            viewportControl.Viewport.ConstructionGridVisible = true;
            var plane = viewportControl.Viewport.GetConstructionPlane();
            // This converts 0.1 metre into document units and keeps the fractional value.
            UI.Units.ConvertUnit(0.1, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out var spacingResult);
            plane.GridSpacing = spacingResult;
            viewportControl.Viewport.SetConstructionPlane(plane);

            // The edited attributes are written back to the ambient-occlusion mode itself through
            // UpdateDisplayMode, not only to this viewport.
            var advancedDisplayMode = Rhino.Display.DisplayModeDescription.GetDisplayMode(DisplayModeDescription.AmbientOcclusionId);
            advancedDisplayMode.DisplayAttributes.ViewSpecificAttributes.DrawGrid = true;
            advancedDisplayMode.DisplayAttributes.ViewSpecificAttributes.DrawTransparentGridPlane = true;
            advancedDisplayMode.DisplayAttributes.ShowSurfaceEdges = true;
            advancedDisplayMode.DisplayAttributes.ShowTangentEdges = true;
            advancedDisplayMode.DisplayAttributes.UseCustomObjectColor = true;
            advancedDisplayMode.DisplayAttributes.ShowTangentSeams = true;
            // Four-colour gradient background filled from two greys, 180 and 160.
            advancedDisplayMode.DisplayAttributes.FillMode = DisplayPipelineAttributes.FrameBufferFillMode.Gradient4Color;
            advancedDisplayMode.DisplayAttributes.SetFill(System.Drawing.Color.FromArgb(180, 180, 185),
    System.Drawing.Color.FromArgb(160, 160, 165));        
            Rhino.Display.DisplayModeDescription.UpdateDisplayMode(advancedDisplayMode);
            viewportControl.Viewport.DisplayMode = advancedDisplayMode;
            Runtime.ViewportToIgnore = viewportControl.Viewport;
            viewportControl.Height = 250;
        }
        #endregion
    }
}
