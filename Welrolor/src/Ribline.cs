/*
 * Holds one rib of a ribline group, a polyline from BasePoint to its BoundaryPoint.
 * CalculateRibLineProfile rebuilds that polyline from RiblineProfile. The three curved profiles
 * share one recipe: a single cubic span through four control points, with the two inner points
 * placed near one third and two thirds of the way along. Only the heights of those inner points
 * differ between profiles, and the span is sampled into a six-point polyline. Mouse presses send
 * right clicks to the parent group's deactivation and, in the variable offset cursor mode, start
 * an undoable glue drag.
 */
using Newtonsoft.Json;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using System.Collections.Generic;

namespace Welrolor
{
    /// <summary>
    /// Defines the Ribline class. Ribline is a curve that is drawn from the start boundary point to the end boundary point
    /// from which terrain is created.
    /// </summary>
    public class Ribline
    {
        #region Properties
        /// <summary>
        /// Excluded from JSON because the parent's Riblines list refers back to this ribline, so
        /// serializing it would loop.
        /// </summary>
        [JsonIgnore]
        public RiblineGroup ParentRiblineGroup { get; set; }
        public Point3d BasePoint { get; set; }
        public BoundaryPoint BoundaryPoint { get; set; }
        public Polyline RibPolyline;
        public bool Selected { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// DisplayOnly riblines cannot be selected and never start glue mode.
        /// </summary>
        public bool DisplayOnly { get; set; }
        public ProfileType RiblineProfile;
        #endregion

        public Ribline() { }

        /// <summary>
        /// The copy keeps the source's ParentRiblineGroup, and RiblineProfile stays at its default
        /// because it is not assigned here.
        /// </summary>
        public Ribline(Ribline ribline)
        {
            this.ParentRiblineGroup = ribline.ParentRiblineGroup;
            this.BasePoint = ribline.BasePoint;
            this.BoundaryPoint = ribline.BoundaryPoint;
            this.RibPolyline = ribline.RibPolyline;
            this.Selected = ribline.Selected;
            this.Active = ribline.Active;
            this.DisplayOnly = ribline.DisplayOnly;
        }

        #region Profiles
        /// <summary>
        /// Every branch reads BasePoint and BoundaryPoint, so both must be set first; an unlisted
        /// profile leaves RibPolyline unchanged, and Straight gives just two points.
        /// </summary>
        public void CalculateRibLineProfile()
        {
            switch (RiblineProfile)
            {
                case ProfileType.Straight:
                    this.RibPolyline = new Polyline(new List<Point3d>() { BasePoint, BoundaryPoint.Point });
                    break;
                case ProfileType.Concave:
                    this.RibPolyline = CreateConcaveProfile();
                    break;
                case ProfileType.Convex:
                    this.RibPolyline = CreateConvexProfile();
                    break;
                case ProfileType.Bezier:
                    this.RibPolyline = CreateBezierProfile();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Both inner control points keep the base height, so the curve stays low near the start
        /// and rises late; for base (0,0,0) and boundary (9,0,3) they are (2.97,0,0) and
        /// (6.03,0,0).
        /// </summary>
        private Polyline CreateConvexProfile()
        {
            var startToEnd = BoundaryPoint.Point - BasePoint;

            Point3d controlPoint2 = BasePoint + startToEnd * 0.33;
            controlPoint2 = new Point3d(controlPoint2.X, controlPoint2.Y, BasePoint.Z);

            Point3d controlPoint3 = BasePoint + startToEnd * 0.67;
            controlPoint3 = new Point3d(controlPoint3.X, controlPoint3.Y, BasePoint.Z);

            Curve interpolateCurve = Curve.CreateControlPointCurve(
            new List<Point3d>() { BasePoint, controlPoint2, controlPoint3, BoundaryPoint.Point }, 3);
            // Five segments with ends included give six parameters, so the profile is a six-point,
            // five-segment polyline whose ends are BasePoint and the boundary point.
            double[] divisibleOnCurve = interpolateCurve.DivideByCount(5, true);

            List<Point3d> controlPoints = new List<Point3d>();
            foreach (var divider in divisibleOnCurve)
            {
                controlPoints.Add(interpolateCurve.PointAt(divider));
            }

            return new Polyline(controlPoints);
        }

        /// <summary>
        /// Both inner points take the boundary height instead, so the curve rises early and
        /// flattens; for base (0,0,0) and boundary (9,0,3) they are (2.97,0,3) and (6.03,0,3).
        /// </summary>
        private Polyline CreateConcaveProfile()
        {
            var startToEnd = BoundaryPoint.Point - BasePoint;

            Point3d controlPoint2 = BasePoint + startToEnd * 0.33;
            controlPoint2 = new Point3d(controlPoint2.X, controlPoint2.Y, BoundaryPoint.Point.Z);

            Point3d controlPoint3 = BasePoint + startToEnd * 0.67;
            controlPoint3 = new Point3d(controlPoint3.X, controlPoint3.Y, BoundaryPoint.Point.Z);

            Curve interpolateCurve = Curve.CreateControlPointCurve(
            new List<Point3d>() { BasePoint, controlPoint2, controlPoint3, BoundaryPoint.Point }, 3);

            double[] divisibleOnCurve = interpolateCurve.DivideByCount(5, true);

            List<Point3d> controlPoints = new List<Point3d>();
            foreach (var divider in divisibleOnCurve)
            {
                controlPoints.Add(interpolateCurve.PointAt(divider));
            }

            return new Polyline(controlPoints);
        }

        private Polyline CreateBezierProfile()
        {
            var startToEnd = BoundaryPoint.Point - BasePoint;

            Point3d controlPoint2 = BasePoint + startToEnd * 0.33;
            // The first inner point climbs a fifth of the height difference and the second reaches
            // the boundary height; for base Z 0 and boundary Z 3 they get Z 0.6 and Z 3.
            controlPoint2 = new Point3d(controlPoint2.X, controlPoint2.Y, BasePoint.Z + (BoundaryPoint.Point.Z - BasePoint.Z) * 0.2);

            Point3d controlPoint3 = BasePoint + startToEnd * 0.67;
            controlPoint3 = new Point3d(controlPoint3.X, controlPoint3.Y, BoundaryPoint.Point.Z);

            Curve interpolateCurve = Curve.CreateControlPointCurve(
            new List<Point3d>() { BasePoint, controlPoint2, controlPoint3, BoundaryPoint.Point }, 3);
            double[] divisibleOnCurve = interpolateCurve.DivideByCount(5, true);

            List<Point3d> controlPoints = new List<Point3d>();
            foreach (var divider in divisibleOnCurve)
            {
                controlPoints.Add(interpolateCurve.PointAt(divider));
            }

            return new Polyline(controlPoints);
        }
        #endregion

        public void OnMouseDown(MouseCallbackEventArgs e)
        {
            // Clicks are ignored while a command runs.
            if (Runtime.WelrolorEditMode.CheckIfInCommand())
            {
                return;
            }

            // Set the ribline in nonactive
            if (e.MouseButton == MouseButton.Right)
            {
                // The click is cancelled only when something was deactivated; with no selected
                // ribline, or none active at its boundary index, edit mode is switched off
                // instead.
                if (ParentRiblineGroup.SetRiblineInActive())
                {
                    e.Cancel = true;
                }
                else
                {
                    Runtime.WelrolorEditMode.Disable();
                }
                return;
            }

            // Set the ribline in glue mode
            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset_Variable)
            {
                if (DisplayOnly)
                {
                    return;
                }

                // The glue drag runs inside an undoable action on the path's custom curve, tagged
                // as a binding edit; the tag is reset to None right after.
                ParentRiblineGroup.ParentPath.CustomCurve.CreateUndoableAction(undo =>
                {
                    GlueMode glueMode = new GlueMode(this);
                    glueMode.StartDragging(undo);
                }, TransformOperation.ModifyingCustomCurveBinding);
                ParentRiblineGroup.ParentPath.CustomCurve.TransformOperation = TransformOperation.None;

                // Cancelling keeps Rhino from handling this click itself.
                e.Cancel = true;
            }
        }
    }
}
// End of File
