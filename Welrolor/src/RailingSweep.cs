/*
 * Stores a railing profile curve, its base point and a set of bindings, and turns them into one
 * capped swept Brep for the viewport. UpdateProfileCurve measures the profile, sizes the Width and
 * Height bindings from it in inches, wires the change handlers and rebuilds. A change to any wired
 * binding's CurrentValue or Active reruns CreateRenderedBreps, which builds a straight diagonal
 * rail and calls ExecuteSweep. ExecuteSweep scales the profile to the requested size, shifts it by
 * the offsets, orients copies at the rail's two ends and sweeps them. Nothing is rebuilt until
 * ParentRailingPreset and an active Rhino document are both present.
 */
using System;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;
using UI;

namespace Welrolor;

public class RailingSweep : ObjectBase
{
    /// <summary>
    /// Excluded from JSON, so after loading it stays null and CreateRenderedBreps returns early
    /// until it is assigned again.
    /// </summary>
    [JsonIgnore]
    public RailingPreset ParentRailingPreset;
    public Curve ProfileCurve { get; set; }
    public Point3d BasePoint { get; set; }
    public NumericalBinding OffsetX { get; set; }
    public NumericalBinding OffsetY { get; set; }
    public NumericalBinding Width { get; set; }
    public NumericalBinding Height { get; set; }
    /// <summary>
    /// Replaced by every CreateRenderedBreps call that gets past its guards, and left unchanged
    /// when one of them returns early.
    /// </summary>
    public List<Brep> RenderedBrepsInViewportControl { get; set; }
    public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };
    /// <summary>
    /// Changes to this binding trigger a rebuild through Sweep_PropertyChanged, like the other
    /// bindings.
    /// </summary>
    public NumericalBinding Division { get; set; } = new NumericalBinding()
    {
        MinAllowedValue = 0,
        Unit = Unit.None,
        MinValue = 0.0,
        MaxValue = 100.0,
        Increment = 1,
        CurrentValue = 100.0,
    };
    /// <summary>
    /// Toggling Active both rebuilds the breps and refreshes the builder display, because two
    /// handlers are attached to it.
    /// </summary>
    public BooleanBinding Rebuild { get; set; } = new BooleanBinding() { Active = false };

    // Default constructor
    public RailingSweep()
    {
    }

    // Copy constructor for cloning
    public RailingSweep(RailingSweep parent)
    {
        Name = parent.Name;
        // The clone gets its own curve copy, so the parent must have a non-null ProfileCurve here.
        ProfileCurve = parent.ProfileCurve.DuplicateCurve();
        BasePoint = new Point3d(parent.BasePoint);

        Visible = new BooleanBinding(parent.Visible);
        OffsetX = new NumericalBinding(parent.OffsetX);
        OffsetY = new NumericalBinding(parent.OffsetY);
        Width = new NumericalBinding(parent.Width);
        Height = new NumericalBinding(parent.Height);
        // A null list stays null, and a null entry stays null inside the copied list.
        RenderedBrepsInViewportControl = parent.RenderedBrepsInViewportControl?.Select(brep => (Brep)brep?.Duplicate()).ToList();

        // Must run after the bindings are replaced, because the handlers were attached to the
        // parent's binding objects. ParentRailingPreset, Division and Rebuild are not copied, so
        // the clone builds nothing until its preset is set.
        InitiateEventsAndBoundaries();
    }

    public RailingSweep(Curve profileCurve, Point3d basePoint)
    {
        // ParentRailingPreset is still null at this point, so this derives the bindings but builds
        // no breps.
        UpdateProfileCurve(profileCurve, basePoint);
    }

    public override void Deserialize()
    {
    }

    /// <summary>
    /// Rotates a copy 90 degrees about an axis through BasePoint, then reruns UpdateProfileCurve,
    /// so Width and Height are rebuilt from the rotated box while the existing offsets are kept.
    /// For example, a 2 by 4 inch profile rotated about Z becomes 4 by 2, so Width becomes 4 with a
    /// maximum of 8.
    /// </summary>
    public void RotateProfile(Vector3d axis)
    {
        if (ProfileCurve == null || ProfileCurve.Disposed)
            return;

        var rotatedCurve = ProfileCurve.DuplicateCurve();
        var rotation = Transform.Rotation(Rhino.RhinoMath.ToRadians(90), axis, BasePoint);
        rotatedCurve.Transform(rotation);

        UpdateProfileCurve(rotatedCurve, BasePoint);
    }

    public void UpdateProfileCurve(Curve profileCurve, Point3d basePoint)
    {
        ProfileCurve = profileCurve;
        BasePoint = basePoint;

        // A disposed curve is still stored, but the bindings and breps keep their previous values.
        if (ProfileCurve.Disposed)
            return;

        // Only the X and Y extents are used, because the profile is sized in its own XY plane.
        BoundingBox bbox = ProfileCurve.DuplicateCurve().GetBoundingBox(true);
        var dimx = Math.Abs(bbox.Max.X - bbox.Min.X);
        var dimy = Math.Abs(bbox.Max.Y - bbox.Min.Y);
        // Converts document units to inches. For example, a profile 2 units wide in a foot-based
        // document gives 24, so Width runs from 0 to 48 and starts at 24.
        UI.Units.ConvertUnit(dimx, ShapeUIHelpers.GetDocumentUnit(), Unit.Inch, out double dimxInFt);
        UI.Units.ConvertUnit(dimy, ShapeUIHelpers.GetDocumentUnit(), Unit.Inch, out double dimyInFt);

        Width = new NumericalBinding()
        {
            Name = ShapeStrings.Width,
            MinValue = 0,
            MinAllowedValue = 0,
            MaxValue = dimxInFt * 2,
            Unit = Unit.Inch,
            CurrentValue = dimxInFt,
        };

        Height = new NumericalBinding()
        {
            Name = ShapeStrings.Height,
            MinValue = 0,
            MinAllowedValue = 0,
            MaxValue = dimyInFt * 2,
            Unit = Unit.Inch,
            CurrentValue = dimyInFt,
        };

        // Kept when already set, so offsets survive later profile updates; the ranges come from
        // the first profile measured.
        OffsetX ??= new NumericalBinding()
        {
            Name = ShapeStrings.OffsetX,
            MinValue = -dimxInFt * 5,
            MaxValue = dimxInFt * 5,
            Unit = Unit.Inch,
            CurrentValue = 0.0,
        };

        // Only the lower bound scales with the profile height; the upper bound is a fixed 2
        // inches.
        OffsetY ??= new NumericalBinding()
        {
            Name = ShapeStrings.OffsetY,
            MinValue = -dimyInFt * 5,
            MaxValue = 2,
            Unit = Unit.Inch,
            CurrentValue = 0,
        };

        // Going to have to do this everytime we need to update profile curve
        InitiateEventsAndBoundaries();
        CreateRenderedBreps();
    }

    /// <summary>
    /// Each handler is detached before it is attached, so repeated calls leave exactly one
    /// subscription per handler on each binding.
    /// </summary>
    public override void InitiateEventsAndBoundaries()
    {
        Width.PropertyChanged -= Sweep_PropertyChanged;
        Width.PropertyChanged += Sweep_PropertyChanged;

        Height.PropertyChanged -= Sweep_PropertyChanged;
        Height.PropertyChanged += Sweep_PropertyChanged;

        OffsetX.PropertyChanged -= Sweep_PropertyChanged;
        OffsetX.PropertyChanged += Sweep_PropertyChanged;

        OffsetY.PropertyChanged -= Sweep_PropertyChanged;
        OffsetY.PropertyChanged += Sweep_PropertyChanged;

        Visible.PropertyChanged -= Sweep_PropertyChanged;
        Visible.PropertyChanged += Sweep_PropertyChanged;

        Rebuild.PropertyChanged -= Sweep_PropertyChanged;
        Rebuild.PropertyChanged += Sweep_PropertyChanged;

        Division.PropertyChanged -= Sweep_PropertyChanged;
        Division.PropertyChanged += Sweep_PropertyChanged;

        Visible.PropertyChanged -= Visible_PropertyChanged;
        Visible.PropertyChanged += Visible_PropertyChanged;

        Rebuild.PropertyChanged -= Visible_PropertyChanged;
        Rebuild.PropertyChanged += Visible_PropertyChanged;

        Selected.PropertyChanged -= Selected_PropertyChanged;
        Selected.PropertyChanged += Selected_PropertyChanged;
    }

    private void Visible_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Raised for Visible and Rebuild changes, in addition to the rebuild done by
        // Sweep_PropertyChanged.
        Welrolor_RailingBuilder.Instance.UpdateDisplay(false);
    }

    private void Selected_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only selecting reacts here; deselecting does nothing.
        if (Selected.Active)
        {
            if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset == null)
                return;

            DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps);
            DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays);
            Welrolor_RailingBuilder.Instance.UpdatePropertyLayout();

            // Crazy logic to deselect everything elese. Can't do this through the binding, because it already provided a redraw, and the ignore set the backing field.
            var count = Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays.Cast<ObjectBase>().Where(x => x.Selected.Active).Count();
            // Sweeps are counted only when no array is selected, and Select(false) runs only when
            // neither group has a selected item.
            if (count == 0)
            {
                count = Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps.Cast<ObjectBase>().Where(x => x.Selected.Active).Count();

                if (count == 0)
                {
                    // Don't need this for all elses, because we call CreateRenderedBreps below
                    Select(false);
                }
            }

            // Render basedd on selection
            CreateRenderedBreps();
            InvokePropertyChange("Selected");
        }
    }

    private void Sweep_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property notifications, such as range edits, do not rebuild.
        if (e.PropertyName == "CurrentValue" || e.PropertyName == "Active")
        {
            CreateRenderedBreps();
            InvokePropertyChange("RailingSweep");
        }
    }
    

    public void CreateRenderedBreps()
    {
        if (ProfileCurve == null || ProfileCurve.Disposed)
            return;

        if (ParentRailingPreset == null)
            return;

        if (RhinoDoc.ActiveDoc == null)
            return;

        // Convert a guide curve in inch by construction. We could simplify this, but there's a bit of abstraction here.
        UI.Units.ConvertUnit(ParentRailingPreset.SweepCurveLengthInViewportControl, Unit.Inch, ShapeUIHelpers.GetDocumentUnit(), out double weight);
        var vec = new Point3d(weight, weight, 0) - Point3d.Origin;
        var ln = new LineCurve(new Line(Point3d.Origin, vec));
        RenderedBrepsInViewportControl = ExecuteSweep(ln);
    }


    /// <summary>
    /// Returns an empty list when either curve is null; otherwise one entry, which is null when the
    /// sweep fails.
    /// </summary>
    public List<Brep> ExecuteSweep(Curve guidingCurve)
    {
        List<Brep> sweeps = new List<Brep>();

        if (guidingCurve == null || ProfileCurve == null)
            return sweeps;

        // Duplicate curves for safety
        var rail = guidingCurve.DuplicateCurve();
        NurbsCurve baseSection = ProfileCurve.ToNurbsCurve();

        BoundingBox railingProfileBbox = baseSection.GetBoundingBox(true);

        // Set up the base plane of the profile
        var baseplane = new Plane(BasePoint, Vector3d.XAxis, Vector3d.YAxis);
        // Scale it
        UI.Units.ConvertUnit(Width.CurrentValue, Unit.Inch, ShapeUIHelpers.GetDocumentUnit(), out double dimx);
        UI.Units.ConvertUnit(Height.CurrentValue, Unit.Inch, ShapeUIHelpers.GetDocumentUnit(), out double dimy);
        UI.Units.ConvertUnit(OffsetX.CurrentValue, Unit.Inch, ShapeUIHelpers.GetDocumentUnit(), out double offsetX);
        UI.Units.ConvertUnit(OffsetY.CurrentValue, Unit.Inch, ShapeUIHelpers.GetDocumentUnit(), out double offsetY);

        double dimensionxInRhinoUnit = Math.Abs(railingProfileBbox.Max.X - railingProfileBbox.Min.X);
        double dimensionyInRhinoUnit = Math.Abs(railingProfileBbox.Max.Y - railingProfileBbox.Min.Y);

        double rhinoDocumentTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
        // Factor is target size over measured size, so a profile 2 units wide with Width converted
        // to 4 gives 2. Extents at or below the model tolerance keep a factor of 1 to avoid
        // dividing by a near-zero width.
        double xFactor = dimensionxInRhinoUnit > rhinoDocumentTol ? dimx / dimensionxInRhinoUnit : 1.0; // 1.0 sets the scale as identity.
        double yFactor = dimensionyInRhinoUnit > rhinoDocumentTol ? dimy / dimensionyInRhinoUnit : 1.0; // 1.0 sets the scale as identity.

        // Scaling about a plane at BasePoint keeps BasePoint fixed while the profile grows or
        // shrinks around it.
        Transform scale = Transform.Scale(baseplane, xFactor, yFactor, 1.0);

        // A separate NURBS copy, made deformable so the non-uniform scale can be applied.
        NurbsCurve scaledProfileSection = baseSection.ToNurbsCurve();
        scaledProfileSection.MakeDeformable();
        scaledProfileSection.Transform(scale);

        Plane returnplane = baseplane.Clone();
        returnplane.Origin = BasePoint;

        // Offset if possible
        Transform offset = Transform.Translation(0.0, 0.0, offsetY);
        rail.Transform(offset);


        // Heuristically, two curves are guaranteed at rail's start/end t for any type of sweep
        Vector3d previousTangentForCheck = Vector3d.Unset;

        if (offsetX != 0.0)
        {
            // Shifts the profile along its local X before orientation, which becomes the sideways
            // direction across the rail.
            scaledProfileSection.Translate(offsetX, 0.0, 0.0);

        }

        // Both calls share the tangent, so the end is checked against the start; on this straight
        // rail the tangents match and neither end returns null.
        var startCurve = OrientCurveToPerpendicularPlaneOfRail(ref previousTangentForCheck, scaledProfileSection, rail, returnplane, rail.Domain.Min);
        var endCurve = OrientCurveToPerpendicularPlaneOfRail(ref previousTangentForCheck, scaledProfileSection, rail, returnplane, rail.Domain.Max);

        var sweep = CreateSingleSweep(new List<Curve>() { startCurve, endCurve }, rail, true);

        sweeps.Add(sweep);
        return sweeps;
    }
    /// <summary>
    /// Places a copy of the profile at the rail point for parameter t, facing the reversed tangent.
    /// When a previous tangent exists, a dot product between -0.5 and 0.2 returns null, for example
    /// 0 at a right angle, and a value below -0.5, such as -0.8, flips the axis. The target plane's
    /// X axis is world Z crossed with the tangent and its Y axis is world Z, so the profile stays
    /// upright along the rail.
    /// </summary>
    private Curve OrientCurveToPerpendicularPlaneOfRail(ref Vector3d previousTangentForCheck, Curve startingSection, Curve railCurve, Plane baseplane, double current_t)
    {
        Curve crvOrientedInPlace = startingSection.DuplicateCurve();
        var orientationAxis = railCurve.TangentAt(current_t);
        orientationAxis *= -1;

        if (previousTangentForCheck != Vector3d.Unset)
        {
            if ((orientationAxis * previousTangentForCheck < 0.2) && (orientationAxis * previousTangentForCheck > -0.5)) // Generally this means a sharp turn at near orthogonal angle. Return null for a mitre
            {
                previousTangentForCheck = orientationAxis;
                return null;
            }
            // A dot product of antiparallel indicates the tangent at t is flipped, so treat it as such
            else if ((orientationAxis * previousTangentForCheck) < -0.5)
            {
                orientationAxis *= -1;
            }

        }
        // Go ahead and set them after validation
        previousTangentForCheck = orientationAxis;

        // Set up the new plane. This ensumes the Y axis rotates along with the rail curve so the profile will be oriented in the same manner throughout the sweep.
        var rotDir = Vector3d.CrossProduct(Vector3d.ZAxis, orientationAxis);
        Plane movedPlaneToPoint = new Plane(railCurve.PointAt(current_t), rotDir, Vector3d.ZAxis);

        // Place the profile in the same oriented place at the sweeps
        Transform orientationTransform = Transform.PlaneToPlane(baseplane, movedPlaneToPoint);
        crvOrientedInPlace.Transform(orientationTransform);

        return crvOrientedInPlace;
    }

    private Brep CreateSingleSweep(List<Curve> sectionCrvs, Curve railCrv, bool cap)
    {
        // Only the first Brep is used; a null or empty result gives null.
        Brep[] breps = Brep.CreateFromSweepSegmented(railCrv, sectionCrvs, Point3d.Unset, Point3d.Unset, SweepFrame.Freeform, Vector3d.Unset, true, SweepBlend.Local, SweepMiter.Untrimmed, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, SweepRebuild.None, 0, 0.0);
        if (breps == null || breps.Length == 0)
            return null;

        Brep brepResult = breps[0];

        if (cap && !brepResult.IsSolid)
        {
            // Falls back to the uncapped Brep when capping returns null, and flips an
            // inward-facing solid so its normals point outward.
            brepResult = (brepResult.CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) ?? brepResult);

            if (brepResult.SolidOrientation == BrepSolidOrientation.Inward)
                brepResult.Flip();
        }

        return brepResult;
    }
}
