using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
    [CommandStyle(Style.ScriptRunner)]
    public class Welrolor_Array : Command
    {
        public override string EnglishName => "Welrolor_Array";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!ShapePlugin.LicenseCheck) return Result.Cancel;

            var go = new GetObject();
            go.SetCommandPrompt("Select curves for Sizable array");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.AcceptNothing(false);
            // Anything but an object pick, Enter included, cancels the command.
            if (go.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // Each picked curve is a base curve.
            List<Curve> curves = new List<Curve>();
            List<System.Guid> curveIds = new List<System.Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef objRef = go.Object(i);
                Curve crv = objRef?.Curve();
                // Curves are duplicated so later edits never touch the document geometry; ids stay
                // aligned with the curves by index.
                if (crv != null) { curves.Add(crv.DuplicateCurve()); curveIds.Add(objRef.ObjectId); }
            }
            if (curves.Count == 0) return Result.Cancel;
            // With several base curves, both the sweep profile prompt and the profile objects
            // prompt are skipped.
            bool multiCurve = curves.Count > 1;

            // Optional sweep profile: pick one planar curve + a base point. Skipped for multiple curves.
            Curve sweepProfile = null;
            System.Guid sweepProfileId = System.Guid.Empty;
            Point3d profileBasePoint = Point3d.Origin;
            if (!multiCurve)
            {
              var goProfile = new GetObject();
              goProfile.SetCommandPrompt("Select sweep profile curve (press Enter to skip)");
              goProfile.GeometryFilter = ObjectType.Curve;
              goProfile.SubObjectSelect = false;
              goProfile.EnablePreSelect(false, true);
              goProfile.AcceptNothing(true);
              GetResult pr = goProfile.Get();
              // Enter skips the sweep, while Escape cancels the whole command.
              if (pr == GetResult.Cancel) return Result.Cancel;
              if (pr == GetResult.Object)
              {
                ObjRef profRef = goProfile.Object(0);
                sweepProfile = profRef.Curve()?.DuplicateCurve();
                sweepProfileId = profRef.ObjectId;
                // A non-planar profile is dropped with a message instead of ending the command.
                if (!SizableSweep.IsPlanarProfile(sweepProfile))
                {
                  RhinoApp.WriteLine("Sweep profile must be planar - skipping the sweep.");
                  sweepProfile = null; sweepProfileId = System.Guid.Empty;
                }
                if (sweepProfile != null)
                {
                  // base point for the profile -- Enter = its own start point
                  var getBase = new GetPoint();
                  getBase.SetCommandPrompt("Base point for sweep profile");
                  GetResult br = getBase.Get();
                  if (br == GetResult.Cancel) return Result.Cancel;
                  // Enter at the base point prompt falls back to the profile's start point.
                  profileBasePoint = br == GetResult.Point ? getBase.Point() : sweepProfile.PointAtStart;
                }
              }
            }

            // optional array-object profiles: picked objects are taken as Breps (one per profile), with the
            // centre of their bounding box as the origin unless a base point is set below. Skipped for multiple curves.
            List<Brep> profileBreps = null;
            List<System.Guid> profileIds = null;
            Point3d basePoint = Point3d.Origin;
            if (!multiCurve)
            {
              var twoPick = new GetObject();
              twoPick.SetCommandPrompt("Select array profile objects (press Enter to skip)");
              twoPick.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion;
              twoPick.SubObjectSelect = false;
              twoPick.GroupSelect = true;
              twoPick.EnablePreSelect(false, true);
              twoPick.AcceptNothing(true);
              GetResult pickResult = twoPick.GetMultiple(1, 0);
              if (pickResult == GetResult.Cancel) return Result.Cancel;
              if (pickResult == GetResult.Object)
              {
                var breps = new List<Brep>();
                var bids = new List<System.Guid>();
                for (int i = 0; i < twoPick.ObjectCount; i++)
                {
                  ObjRef objRef = twoPick.Object(i);
                  Brep b = objRef.Brep();
                  // Objects that can't be turned into a Brep are skipped, and the id list stays in
                  // step with the Brep list.
                  if (b != null) { breps.Add(b.DuplicateBrep()); bids.Add(objRef.ObjectId); }
                }
                if (breps.Count > 0)
                {
                  profileBreps = breps;
                  profileIds = bids;

                  // optional single base point for the array objects (Enter = objects' centre).
                  var getBase = new GetPoint();
                  getBase.SetCommandPrompt("Base point for array objects (Enter = objects' centre)");
                  GetResult baseResult = getBase.Get();
                  if (baseResult == GetResult.Cancel) return Result.Cancel;
                  if (baseResult == GetResult.Point) basePoint = getBase.Point();
                  else
                  {
                    // Default to the centre of the objects' combined bounding box
                    var bb = BoundingBox.Empty;
                    foreach (var b in breps) bb.Union(b.GetBoundingBox(true));
                    // If no valid bounding box is found, the origin is used.
                    basePoint = bb.IsValid ? bb.Center : Point3d.Origin;
                  }
                }
              }
            }
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // Initial direction of the array objects: the first curve's tangent at the point closest to the
            // array objects' base point; X axis when there are no array objects or the point doesn't project.
            Vector3d initialCurveDirection = Vector3d.XAxis;
            // The tangent is only taken when array objects exist; a tiny or invalid tangent keeps
            // the X axis.
            if (profileBreps != null && curves.Count > 0 && curves[0] != null
                && curves[0].ClosestPoint(basePoint, out double bendAnchorT))
            {
              Vector3d bendTangent = curves[0].TangentAt(bendAnchorT);
              if (bendTangent.IsValid && !bendTangent.IsTiny())
                initialCurveDirection = bendTangent;
            }

            // Initial front direction of the sweep: perpendicular (in plan) to the first curve's tangent at the
            // point closest to the sweep profile's base point. Only with a planar sweep profile.
            Vector3d initialSweepFrontDir = Vector3d.XAxis;
            if (sweepProfile != null && curves.Count > 0 && curves[0] != null
                && curves[0].ClosestPoint(profileBasePoint, out double sweepAnchorT))
            {
              // Z crossed with the reversed tangent gives the tangent turned 90 degrees clockwise
              // in plan, so a tangent of +X gives a front of -Y.
              Vector3d sweepFront = Vector3d.CrossProduct(Vector3d.ZAxis, -curves[0].TangentAt(sweepAnchorT));
              if (sweepFront.IsValid && !sweepFront.IsTiny())
                initialSweepFrontDir = sweepFront;
            }

            ArrayLibrary.OpenForCurves(doc, curves, curveIds, sweepProfile, profileBasePoint,
              profileBreps, basePoint, initialCurveDirection, initialSweepFrontDir, profileIds, sweepProfileId);
            return Result.Success;
        }
    }
}
