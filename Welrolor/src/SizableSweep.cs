using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using ShapeUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UI;

namespace Welrolor
{
    public class SizableSweep : ObjectBase
    {
        [JsonIgnore]
        public SizablePreset ParentSizablePreset;

        /// <summary>Cosine above which a rail tangent counts as vertical.</summary>
        private const double VerticalCos = 0.9999;

        private bool _redrawing;

        // Tangent break, in degrees, that counts as a sharp kink; also a multiple of the document tolerance.
        private const double SharpKinkDegrees = 10.0;

        /// <summary>
        /// HOW a cross-section is carried along its rail. The mode is decided by the profile, not by the rail:
        /// <list type="bullet">
        /// <item><c>StandUp</c> — flat-in-plan profile (lines, rectangles, polylines, plan curves): the section
        ///   is stood up across the run.</item>
        /// <item><c>Transport</c> — a profile that is not flat in plan and has no captured frame: the section
        ///   follows the rail's heading in plan.</item>
        /// <item><c>Perpendicular</c> — a profile that is not flat in plan and has a captured frame: the
        ///   section is placed in a frame perpendicular to the rail at every station.</item>
        /// </list>
        /// </summary>
        private enum SectionMode { StandUp, Transport, Perpendicular }

        /// <summary>
        /// The profile curve that determines the shape of the sweep.
        /// </summary>
        public Curve ProfileCurve { get; set; }

        public Point3d BasePoint { get; set; }

        public NumericalBinding OffsetX { get; set; }

        public NumericalBinding OffsetY { get; set; }

        public NumericalBinding Width { get; set; }

        public NumericalBinding Height { get; set; }

        public List<Brep> RenderedBrepsInViewportControl { get; set; }

        [JsonProperty]
        public Vector3d BaseXAxis { get; set; } = Vector3d.XAxis;

        /// <summary>
        /// X/Y axes of the frame the profile was CAPTURED in. Both valid = the profile keeps its 3D pose and
        /// only that pose is carried along a curve. Unset = a flat-in-plan profile, or one without a captured pose.
        /// </summary>
        [JsonProperty]
        public Vector3d BaseFrameX { get; set; } = Vector3d.Unset;

        [JsonProperty]
        public Vector3d BaseFrameY { get; set; } = Vector3d.Unset;

        /// <summary>
        /// Whether the profile has a captured 3D pose of its own.
        /// </summary>
        [JsonIgnore]
        public bool HasBaseFrame
        {
            get
            {
                return BaseFrameX.IsValid && !BaseFrameX.IsTiny() && BaseFrameY.IsValid && !BaseFrameY.IsTiny();
            }
        }

        /// <summary>The captured frame, placed at the base point.</summary>
        public Plane BaseFrame()
        {
            return new Plane(BasePoint, BaseFrameX, BaseFrameY);
        }

        public static Plane PerpendicularFrame(Point3d origin, Vector3d tangent)
        {
            return PerpendicularFrame(origin, tangent, Vector3d.Unset);
        }

        /// <summary>
        /// A frame whose normal is the tangent and whose Y axis is world Z made perpendicular to it. On a
        /// vertical tangent the up hint, when valid, is used instead.
        /// </summary>
        public static Plane PerpendicularFrame(Point3d origin, Vector3d tangent, Vector3d upHint)
        {
            Vector3d tan = tangent;
            if (!tan.Unitize()) tan = Vector3d.XAxis;

            // Removes from world Z its component along the tangent, leaving the up direction
            // perpendicular to the rail.
            Vector3d up = Vector3d.ZAxis - Vector3d.ZAxis * tan * tan;
            // Near a vertical tangent the projected Z collapses and its direction becomes
            // unstable, so a valid hint, itself projected off the tangent, takes its place.
            if (Math.Abs(tan * Vector3d.ZAxis) > VerticalCos && upHint.IsValid)
            {
                Vector3d hinted = upHint - upHint * tan * tan;
                if (hinted.Unitize()) up = hinted;
            }
            // Falls back to world Y only when both the projection and the hint degenerate, so a
            // frame is always produced.
            if (!up.Unitize()) up = Vector3d.YAxis;

            // up × tan makes X, so (X, up, tan) is right-handed and the plane normal equals the
            // tangent.
            Vector3d xAxis = Vector3d.CrossProduct(up, tan);
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            return new Plane(origin, xAxis, up);
        }

        /// <summary>
        /// Captures the frame perpendicular to the rail at the point nearest the base point.
        /// </summary>
        public void CaptureBaseFrame(Curve rail)
        {
            if (rail == null) return;
            if (IsFlatInPlanProfile()) return;

            // Uses the tangent at the rail point nearest the base point, or at the domain start
            // when ClosestPoint fails.
            Vector3d tangent = rail.ClosestPoint(BasePoint, out double t) ? rail.TangentAt(t) : rail.TangentAt(rail.Domain.Min);
            // Reversing the tangent against an existing frame keeps the recaptured normal on the
            // same side, so a curve and its reverse capture the same pose.
            tangent = AnchorTangentToStoredFrame(tangent);
            Plane frame = PerpendicularFrame(BasePoint, tangent);
            BaseFrameX = frame.XAxis;
            BaseFrameY = frame.YAxis;
            // The perpendicular frame can face against the profile plane's normal; it is flipped
            // to agree before BaseXAxis is copied from it.
            AlignFrameToProfileNormal();

            if (BaseFrameX.IsValid && !BaseFrameX.IsTiny()) BaseXAxis = BaseFrameX;
        }

        /// <summary>
        /// Flips the captured frame when its normal points against the profile plane's normal.
        /// </summary>
        public void AlignFrameToProfileNormal()
        {
            if (!HasBaseFrame || IsFlatInPlanProfile()) return;
            if (!TryGetProfilePlane(out Plane profile)) return;

            Vector3d profileNormal = profile.Normal;
            if (!profileNormal.Unitize()) return;

            Vector3d capturedNormal = Vector3d.CrossProduct(BaseFrameX, BaseFrameY);
            if (!capturedNormal.Unitize()) return;

            if (profileNormal * capturedNormal < 0)
            {
                // A new perpendicular frame about the reversed normal, not a negation of the axes,
                // so the Y axis stays derived from world Z.
                Plane flipped = PerpendicularFrame(BasePoint, -capturedNormal);
                BaseFrameX = flipped.XAxis;
                BaseFrameY = flipped.YAxis;
            }
        }

        /// <summary>
        /// Rebuilds the captured frame from the profile's own plane and moves the base point onto that plane.
        /// </summary>
        public void RecaptureFrameFromProfile()
        {
            if (!HasBaseFrame) return;
            if (IsFlatInPlanProfile()) return;
            if (!TryGetProfilePlane(out Plane profile)) return;

            Vector3d normal = profile.Normal;
            if (!normal.Unitize()) return;

            Vector3d capturedNormal = Vector3d.CrossProduct(BaseFrameX, BaseFrameY);
            // TryGetPlane may return either sign of normal; it is matched to the existing captured
            // normal so the recaptured frame does not flip.
            if (capturedNormal.Unitize() && normal * capturedNormal < 0) normal = -normal;

            Plane frame = PerpendicularFrame(BasePoint, normal);
            BaseFrameX = frame.XAxis;
            BaseFrameY = frame.YAxis;

            // The document tolerance is floored at 1e-6 and defaults to 0.001 when no document is
            // open; the same rule is repeated in the other planar checks.
            double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
            double offPlane = (BasePoint - profile.Origin) * normal;
            // Projects the base point onto the profile plane so scaling and PlaneToPlane placement
            // pivot on the section itself and do not shift it along the rail.
            if (Math.Abs(offPlane) > tol) BasePoint -= normal * offPlane;
        }

        /// <summary>Reverses a tangent that points against the captured frame's normal.</summary>
        private Vector3d AnchorTangentToStoredFrame(Vector3d tan)
        {
            if (!HasBaseFrame) return tan;
            Vector3d capturedNormal = Vector3d.CrossProduct(BaseFrameX, BaseFrameY);
            // A tangent exactly perpendicular to the normal (dot 0) is kept as is.
            if (capturedNormal.Unitize() && tan * capturedNormal < 0) return -tan;
            return tan;
        }

        /// <summary>Moves the profile rigidly to the guide's canonical end and captures its frame there.</summary>
        public void MoveToGuideStart(Curve guide)
        {
            if (!TryGetGuideTransform(guide, out Transform xf, out Vector3d newBaseXAxis)) return;
            ApplyRigid(xf, newBaseXAxis);
            CaptureBaseFrame(guide);
        }

        /// <summary>
        /// The rigid transform that carries the profile from its base frame to the guide's canonical end.
        /// </summary>
        public bool TryGetGuideTransform(Curve guide, out Transform xf, out Vector3d newBaseXAxis)
        {
            xf = Transform.Identity;
            newBaseXAxis = BaseXAxis;
            if (guide == null || ProfileCurve == null || ProfileCurve.Disposed) return false;

            // Runs first so a stale flipped frame cannot reverse the tangent anchoring below.
            AlignFrameToProfileNormal();
            bool flat = IsFlatInPlanProfile();
            bool atMax = CanonicalEndIsMax(guide);
            Point3d anchor = atMax ? guide.PointAtEnd : guide.PointAtStart;
            Vector3d tangent = atMax ? guide.TangentAt(guide.Domain.Max) : guide.TangentAt(guide.Domain.Min);
            // A stored frame is ignored for flat-in-plan profiles; they are always stood up in
            // plan.
            bool captured = HasBaseFrame && !flat;
            if (captured) tangent = AnchorTangentToStoredFrame(tangent);

            Plane source, target;
            if (captured)
            {
                source = BaseFrame();
                target = PerpendicularFrame(anchor, tangent);
            }
            else if (flat)
            {
                Vector3d xAxis = new Vector3d(BaseXAxis.X, BaseXAxis.Y, 0);
                if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
                source = new Plane(BasePoint, xAxis, Vector3d.CrossProduct(Vector3d.ZAxis, xAxis));

                Vector3d heading = new Vector3d(tangent.X, tangent.Y, 0);
                if (!heading.Unitize()) heading = Vector3d.XAxis;
                // Z × (−heading) points across the run in plan; it is turned to agree with
                // BaseXAxis so OffsetX keeps its side.
                Vector3d across = Vector3d.CrossProduct(Vector3d.ZAxis, -heading);
                if (!across.Unitize()) across = xAxis;
                if (across * xAxis < 0) across = -across;
                target = new Plane(anchor, across, Vector3d.CrossProduct(Vector3d.ZAxis, across));
            }
            else
            {
                source = BaseOrientationPlane(BasePoint);
                target = PerpendicularFrame(anchor, tangent);
            }

            xf = Transform.PlaneToPlane(source, target);
            // The new BaseXAxis is the target frame's X, so later in-plan frames are built from
            // the placed orientation.
            newBaseXAxis = target.XAxis;
            return true;
        }

        /// <summary>Applies a rigid transform to the profile, its base point and its captured frame.</summary>
        public void ApplyRigid(Transform xf, Vector3d newBaseXAxis)
        {
            if (ProfileCurve == null || ProfileCurve.Disposed) return;

            // Works on a copy; the stored ProfileCurve is replaced, not transformed in place.
            Curve moved = ProfileCurve.DuplicateCurve();
            moved.Transform(xf);

            Vector3d frameX = BaseFrameX;
            Vector3d frameY = BaseFrameY;
            // The frame check is taken before UpdateProfileCurve, because that call recaptures the
            // frame from the moved profile.
            bool hadFrame = HasBaseFrame;
            if (hadFrame)
            {
                frameX.Transform(xf);
                frameY.Transform(xf);
            }

            // UpdateProfileCurve rebuilds Width and Height from the moved profile and resets them
            // to its extent.
            UpdateProfileCurve(moved, xf * BasePoint, newBaseXAxis);

            if (hadFrame)
            {
                // The moved axes are kept only when both unitize; otherwise the frame recaptured
                // by UpdateProfileCurve stays.
                if (frameX.Unitize() && frameY.Unitize())
                {
                    BaseFrameX = frameX;
                    BaseFrameY = frameY;
                }
                AlignFrameToProfileNormal();
            }
        }

        public BooleanBinding Visible { get; set; } = new BooleanBinding { Active = true };

        public NumericalBinding Division { get; set; } = new NumericalBinding
        {
            MinAllowedValue = 0,
            Unit = Unit.Decimal,
            MinValue = 0,
            MaxValue = 100,
            Increment = 1.0,
            CurrentValue = 100
        };

        public BooleanBinding Rebuild { get; set; } = new BooleanBinding { Active = false };

        public SizableSweep() { }


        public SizableSweep(SizableSweep parent)
        {
            Name = parent.Name;
            ProfileCurve = parent.ProfileCurve.DuplicateCurve();
            BasePoint = new Point3d(parent.BasePoint);
            BaseXAxis = new Vector3d(parent.BaseXAxis);
            BaseFrameX = new Vector3d(parent.BaseFrameX);
            BaseFrameY = new Vector3d(parent.BaseFrameY);
            Visible = new BooleanBinding(parent.Visible);
            OffsetX = new NumericalBinding(parent.OffsetX);
            OffsetY = new NumericalBinding(parent.OffsetY);
            Width = new NumericalBinding(parent.Width);
            Height = new NumericalBinding(parent.Height);
            // Throws when the parent has no rendered breps list.
            RenderedBrepsInViewportControl = parent.RenderedBrepsInViewportControl.Select(b => (Brep)b.Duplicate()).ToList();
            InitiateEventsAndBoundaries();
        }

        public SizableSweep(Curve profileCurve, Point3d basePoint)
        {
            UpdateProfileCurve(profileCurve, basePoint);
        }

        public SizableSweep(Curve profileCurve, Point3d basePoint, Vector3d baseXAxis)
        {
            UpdateProfileCurve(profileCurve, basePoint, baseXAxis);
        }

        public override void Deserialize()
        {
        }

        public void RotateProfile(Vector3d axis)
        {
            if (ProfileCurve == null || ProfileCurve.Disposed) return;
            Curve curve = ProfileCurve.DuplicateCurve();
            // Turns a quarter turn about the given axis through the base point; each call adds
            // another 90 degrees.
            Transform xform = Transform.Rotation(Math.PI / 2.0, axis, BasePoint);
            curve.Transform(xform);
            UpdateProfileCurve(curve, BasePoint);
        }

        /// <summary>
        /// Whether the curve lies in a plane within the document tolerance.
        /// </summary>
        public static bool IsPlanarProfile(Curve c)
        {
            if (c == null || c.Disposed) return false;
            double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
            return c.TryGetPlane(out Plane plane, tol);
        }

        /// <summary>
        /// The normal of the profile plane, carried to the start of the rail the way the sections are placed.
        /// A flat-in-plan profile uses the reversed rail tangent at the start.
        /// </summary>
        public bool TryGetPlacedSectionNormal(Curve rail, out Vector3d normal)
        {
            normal = Vector3d.ZAxis;
            if (rail == null) return false;
            // A stood-up section faces against the rail's travel at the start, so its normal is
            // the reversed start tangent.
            if (IsFlatInPlanProfile()) { normal = -rail.TangentAt(rail.Domain.Min); return normal.Unitize(); }

            if (!TryGetProfilePlane(out Plane profile)) return false;

            Plane sourceFrame, placedFrame;
            if (HasBaseFrame)
            {
                sourceFrame = BaseFrame();
                // Uses the same travel sign as BuildSections, so this normal matches the first
                // section the sweep places.
                placedFrame = PerpendicularFrame(rail.PointAtStart, rail.TangentAt(rail.Domain.Min) * TravelSign(rail, SectionMode.Perpendicular));
            }
            else
            {
                double tt;
                Vector3d t0 = rail.ClosestPoint(BasePoint, out tt) ? rail.TangentAt(tt) : rail.TangentAt(rail.Domain.Min);
                sourceFrame = HeadingFrame(BasePoint, t0);
                placedFrame = HeadingFrame(rail.PointAtStart, rail.TangentAt(rail.Domain.Min));
            }

            Vector3d n = profile.Normal;
            n.Transform(Transform.PlaneToPlane(sourceFrame, placedFrame));
            normal = n;
            return normal.Unitize();
        }

        /// <summary>
        /// The plane the profile geometry actually lies in.
        /// </summary>
        public bool TryGetProfilePlane(out Plane plane)
        {
            plane = Plane.WorldXY;
            if (ProfileCurve == null || ProfileCurve.Disposed) return false;
            double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
            return ProfileCurve.TryGetPlane(out plane, tol);
        }

        /// <summary>
        /// The orientation frame the sizing boxes are measured against. For a planar profile that is not
        /// flat in plan it is built from the profile's own plane; otherwise from BaseXAxis in plan.
        /// </summary>
        public Plane BaseOrientationPlane(Point3d origin)
        {
            if (ProfileCurve != null && !ProfileCurve.Disposed)
            {
                double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
                if (ProfileCurve.TryGetPlane(out Plane pl, tol))
                {
                    Vector3d n = pl.Normal;
                    // Only profiles tilted more than about 18 degrees from plan (|n·Z| < 0.95) use
                    // their own plane; flatter ones fall through to the in-plan frame built from
                    // BaseXAxis.
                    if (n.Unitize() && Math.Abs(n * Vector3d.ZAxis) < 0.95)
                    {
                        // Orient the profile normal with the captured frame's normal.
                        if (HasBaseFrame)
                        {
                            Vector3d capturedNormal = Vector3d.CrossProduct(BaseFrameX, BaseFrameY);
                            if (capturedNormal.Unitize() && n * capturedNormal < 0) n = -n;
                        }

                        // The frame's Y axis is world Z projected into the profile plane, so
                        // Height measures the profile's most upright direction.
                        Vector3d az = Vector3d.ZAxis - Vector3d.ZAxis * n * n;
                        if (az.Unitize())
                        {
                            Vector3d x = Vector3d.CrossProduct(az, n);
                            if (x.Unitize()) return new Plane(origin, x, az);
                        }
                    }
                }
            }
            Vector3d xAxis = new Vector3d(BaseXAxis.X, BaseXAxis.Y, 0);
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            return new Plane(origin, xAxis, normal);
        }

        #region Construct

        public void UpdateProfileCurve(Curve profileCurve, Point3d basePoint)
        {
            UpdateProfileCurve(profileCurve, basePoint, BaseXAxis);
        }

        public void UpdateProfileCurve(Curve profileCurve, Point3d basePoint, Vector3d baseXAxis)
        {
            ProfileCurve = profileCurve;
            BasePoint = basePoint;
            // A missing or zero X axis falls back to world X.
            BaseXAxis = baseXAxis.IsValid && !baseXAxis.IsTiny() ? baseXAxis : Vector3d.XAxis;

            // Recapture runs before the bounding box so Width and Height are measured in the frame
            // the sweep will use.
            RecaptureFrameFromProfile();

            if (ProfileCurve.Disposed) return;

            // The curve is copied before GetBoundingBox in this plane.
            BoundingBox bounding = ProfileCurve.DuplicateCurve().GetBoundingBox(BaseOrientationPlane(BasePoint));
            double profileX = Math.Abs(bounding.Max.X - bounding.Min.X);
            double profileY = Math.Abs(bounding.Max.Y - bounding.Min.Y);
            UI.Units.ConvertUnit(profileX, ShapeUIHelpers.GetDocumentUnit(), Unit.Meter, out double profileXMeter);
            UI.Units.ConvertUnit(profileY, ShapeUIHelpers.GetDocumentUnit(), Unit.Meter, out double profileYMeter);

            Width = new NumericalBinding
            {
                Name = ShapeStrings.Width,
                MinValue = 0,
                MinAllowedValue = 0,
                MaxValue = profileXMeter * 2,
                Unit = Unit.Meter,
                CurrentValue = profileXMeter,
            };

            Height = new NumericalBinding
            {
                Name = ShapeStrings.Height,
                MinValue = 0,
                MinAllowedValue = 0,
                MaxValue = profileYMeter * 2,
                Unit = Unit.Meter,
                CurrentValue = profileYMeter,
            };

            if (OffsetX == null)
            {
                OffsetX = new NumericalBinding
                {
                    Name = ShapeStrings.OffsetX,
                    MinValue = -profileXMeter * 5,
                    MaxValue = profileXMeter * 5,
                    Unit = Unit.Meter,
                    CurrentValue = 0,
                };
            }

            if (OffsetY == null)
            {
                OffsetY = new NumericalBinding
                {
                    Name = ShapeStrings.OffsetY,
                    MinValue = -profileYMeter * 5,
                    MaxValue = 2,
                    Unit = Unit.Meter,
                    CurrentValue = 0,
                };
            }

            InitiateEventsAndBoundaries();
            CreateRenderedBreps();
        }

        #endregion

        public override void InitiateEventsAndBoundaries()
        {
            // Unsubscribing first keeps handlers from doubling when this runs again on the same
            // bindings.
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

        private void Visible_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Welrolor_SizableBuilder.Instance.UpdateDisplay(false);
        }

        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_redrawing)
            {
                RhinoApp.Idle += DelayToRedraw;
                _redrawing = true;
            }

            if (Selected.Active)
            {
                if (Welrolor_SizableBuilder.Instance.ActiveSizablePreset == null) return;

                DeactivateBindings(Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Sweeps);
                DeactivateBindings(Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Arrays);
                Welrolor_SizableBuilder.Instance.UpdatePropertyLayout();

                if (Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Arrays.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                {
                    if (Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Sweeps.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                    {
                        Select(false);
                    }
                }

                CreateRenderedBreps();
                InvokePropertyChange(nameof(Selected));
            }
        }

        private void DelayToRedraw(object sender, EventArgs e)
        {
            // The handler detaches itself so the redraw runs once per queued request.
            RhinoApp.Idle -= DelayToRedraw;
            _redrawing = false;
            Welrolor_SizableBuilder.Instance?.UpdatePreview();
            var doc = RhinoDoc.ActiveDoc;
            doc?.Views.Redraw();
        }

        private void Sweep_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue) || e.PropertyName == nameof(BooleanBinding.Active))
            {
                CreateRenderedBreps();
                InvokePropertyChange(nameof(SizableSweep));
            }
        }

        public void CreateRenderedBreps()
        {
            if (ProfileCurve == null || ProfileCurve.Disposed) return;
            if (ParentSizablePreset == null) return;
            if (RhinoDoc.ActiveDoc == null) return;

            UI.Units.ConvertUnit(ParentSizablePreset.SweepCurveLengthInViewportControl, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double length);

            // The preview rail is a straight line on the plan diagonal from the origin, with equal
            // X and Y components taken from the converted preset length.
            Vector3d xdir = new Point3d(length, length, 0) - Point3d.Origin;
            LineCurve baseCurve = new LineCurve(new Line(Point3d.Origin, xdir));
            RenderedBrepsInViewportControl = ExecuteSweep(baseCurve);
        }

        /// <summary>
        /// Sweeps the resized profile along the guiding curve. Sections are placed at stations along the
        /// rail according to the section mode and joined with Rhino's segmented sweep; if that fails, the
        /// first and last sections, then the first section alone, are tried.
        /// </summary>
        public List<Brep> ExecuteSweep(Curve guidingCurve)
        {
            List<Brep> outBreps = new List<Brep>();
            // An empty list, not null, is returned when the rail or profile is missing.
            if (guidingCurve == null || ProfileCurve == null) return outBreps;

            Curve track = guidingCurve.DuplicateCurve();
            Curve profile = ProfileCurve.ToNurbsCurve();
            Plane baseplane = BaseOrientationPlane(BasePoint);

            bool flat = IsFlatInPlanProfile();
            SectionMode mode = flat ? SectionMode.StandUp
                             : HasBaseFrame ? SectionMode.Perpendicular
                             : SectionMode.Transport; // legacy: no captured frame

            // Fit the boxes against the same plane the geometry is carried in.
            Plane fitPlane = baseplane;
            // A captured frame is used only for profiles that are not flat in plan, matching the
            // mode chosen above.
            if (!flat && HasBaseFrame) fitPlane = BaseFrame();

            BoundingBox ori = profile.GetBoundingBox(fitPlane);
            UI.Units.ConvertUnit(Width.CurrentValue, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double boxWidth);
            UI.Units.ConvertUnit(Height.CurrentValue, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double boxHeight);
            UI.Units.ConvertUnit(OffsetX.CurrentValue, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double offsetX);
            UI.Units.ConvertUnit(OffsetY.CurrentValue, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double offsetY);

            double oriW = Math.Abs(ori.Max.X - ori.Min.X);
            double oriH = Math.Abs(ori.Max.Y - ori.Min.Y);
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Extents within tolerance keep a scale of 1, so a straight-line profile is not
            // divided by zero; e.g. a 2 m wide profile with Width 3 m scales by 1.5.
            double wScale = oriW > tol ? boxWidth / oriW : 1.0;
            double hScale = oriH > tol ? boxHeight / oriH : 1.0;

            // Scale about the fit plane's origin along its own X and Y.
            Transform profileScale = Transform.Scale(fitPlane, wScale, hScale, 1.0);
            NurbsCurve crv = profile.ToNurbsCurve();
            // MakeDeformable is called before the non-uniform scale is applied.
            crv.MakeDeformable();
            crv.Transform(profileScale);

            Curve section = crv;

            Plane movedBasePlane;
            List<Curve> sectionCrvs;
            Brep brep;

            if (mode == SectionMode.Perpendicular)
            {
                movedBasePlane = BaseFrame();
            }
            else if (mode == SectionMode.Transport)
            {
                double tt;
                Vector3d t0 = track.ClosestPoint(BasePoint, out tt)
                    ? track.TangentAt(tt)
                    : track.TangentAt(track.Domain.Min);
                movedBasePlane = HeadingFrame(BasePoint, t0);
            }
            else
            {
                movedBasePlane = fitPlane.Clone();
                movedBasePlane.Origin = BasePoint;
            }

            // OffsetY lifts the whole rail in world Z rather than moving the section, so it is
            // vertical in every mode.
            if (offsetY != 0) { track = track.DuplicateCurve(); track.Transform(Transform.Translation(0, 0, offsetY)); }

            // OffsetX slides the seed section along the fit plane's X axis, so every section derived from it follows.
            if (offsetX != 0) section.Translate(fitPlane.XAxis * offsetX);

            // The unlifted guiding curve decides the travel sign and canonical end, so OffsetY
            // cannot change orientation.
            sectionCrvs = BuildPerpendicularSections(track, section, movedBasePlane, mode, guidingCurve);

            // Fall back to the end sections, then to the first section alone.
            brep = sectionCrvs.Count > 0 ? CreateSingleSweep(sectionCrvs, track, true) : null;
            if (brep == null && sectionCrvs.Count > 2)
                brep = CreateSingleSweep(new List<Curve> { sectionCrvs[0], sectionCrvs[sectionCrvs.Count - 1] }, track, true);
            if (brep == null && sectionCrvs.Count > 0)
                brep = CreateSingleSweep(new List<Curve> { sectionCrvs[0] }, track, true);

            if (brep != null) outBreps.Add(brep);

            return outBreps;
        }

        private static Plane HeadingFrame(Point3d p, Vector3d heading)
        {
            // A horizontal frame whose X axis follows the heading in plan.
            Vector3d xAxis = new Vector3d(heading.X, heading.Y, 0);
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            return new Plane(p, xAxis, normal);
        }

        /// <summary>
        /// True when the rail is missing or when its tangent at any of 17 evenly spaced stations is
        /// nearly vertical.
        /// </summary>
        public static bool IsRailNearlyVertical(Curve rail)
        {
            if (rail == null) return true;
            for (int i = 0; i <= 16; i++)
            {
                double t = rail.Domain.ParameterAt(i / 16.0);
                Vector3d tan = rail.TangentAt(t);
                // Uses a looser limit than VerticalCos: any station more than about 11 degrees
                // from vertical in angle to Z counts as steep.
                if (tan.Unitize() && Math.Abs(tan * Vector3d.ZAxis) > 0.98) return true;
            }
            return false;
        }

        /// <summary>Exposed for diagnostics - whether the profile is treated as flat in plan.</summary>
        public bool DebugIsFlatInPlan() { return IsFlatInPlanProfile(); }

        public string DebugMode()
        {
            if (IsFlatInPlanProfile()) return "StandUp";
            return HasBaseFrame ? "Perpendicular" : "Transport (LEGACY - no captured frame)";
        }

        /// <summary>
        /// One block of plain-text facts about this sweep and the rail it is bound to, for diagnostics.
        /// Read-only: never changes the sweep.
        /// </summary>
        public string DebugReport(Curve rail)
        {
            var sb = new System.Text.StringBuilder();
            // Unset vectors print as UNSET, not as huge numbers.
            Func<Vector3d, string> f = (Vector3d v) => v.IsValid ? $"({v.X:0.####},{v.Y:0.####},{v.Z:0.####})" : "UNSET";

            sb.AppendLine($"  mode            : {DebugMode()}");
            sb.AppendLine($"  profile planar  : {IsPlanarProfile(ProfileCurve)}");
            if (TryGetProfilePlane(out Plane pp))
            {
                Vector3d pn = pp.Normal;
                pn.Unitize();
                sb.AppendLine($"  profile normal  : {f(pn)}   |n.Z| = {Math.Abs(pn * Vector3d.ZAxis):0.####}  (>=0.95 => flat-in-plan)");
            }
            else sb.AppendLine("  profile normal  : NON-PLANAR PROFILE  <-- sweep frame is undefined");

            sb.AppendLine($"  BasePoint       : ({BasePoint.X:0.###},{BasePoint.Y:0.###},{BasePoint.Z:0.###})");
            sb.AppendLine($"  BaseXAxis       : {f(BaseXAxis)}");
            sb.AppendLine($"  HasBaseFrame    : {HasBaseFrame}");
            if (HasBaseFrame)
            {
                // How far the captured frame disagrees with the profile that is actually in the model.
                Vector3d capN = Vector3d.CrossProduct(BaseFrameX, BaseFrameY); capN.Unitize();
                sb.AppendLine($"  BaseFrame X/Y/N : {f(BaseFrameX)} {f(BaseFrameY)} {f(capN)}");
                if (!IsFlatInPlanProfile() && TryGetProfilePlane(out Plane pp2))
                {
                    Vector3d pn2 = pp2.Normal; pn2.Unitize();
                    // Uses |dot|, so a frame that only faces the opposite way reads as 0 degrees.
                    double ang = Rhino.RhinoMath.ToDegrees(Math.Acos(Math.Max(-1.0, Math.Min(1.0, Math.Abs(pn2 * capN)))));
                    sb.AppendLine($"  frame vs profile: {ang:0.###} deg  {(ang > 0.5 ? "<<<< STALE FRAME - sections will be rotated by this angle" : "consistent")}");
                    double off = (BasePoint - pp2.Origin) * pn2;
                    sb.AppendLine($"  base point off-plane: {Math.Abs(off):0.######}  {(Math.Abs(off) > 0.001 ? "<<<< shifts the section along the rail" : "ok")}");
                    Plane bop = BaseOrientationPlane(BasePoint);
                    Vector3d boX = bop.XAxis, fxU = BaseFrameX;
                    if (boX.Unitize() && fxU.Unitize())
                        sb.AppendLine($"  offset basis X.dot: {boX * fxU:0.####}  {(boX * fxU < 0 ? "<<<< MIRRORED OffsetX - this part lands on the wrong side" : "ok")}");
                }
            }
            sb.AppendLine($"  OffsetX / OffsetY: {OffsetX?.CurrentValue:0.###} / {OffsetY?.CurrentValue:0.###} m");

            if (ProfileCurve != null && !ProfileCurve.Disposed)
            {
                // Measure in the frame the sweep builds its sections in.
                Plane fitPlane = !IsFlatInPlanProfile() && HasBaseFrame ? BaseFrame() : BaseOrientationPlane(BasePoint);
                BoundingBox ob = ProfileCurve.GetBoundingBox(fitPlane);
                double oX = Math.Abs(ob.Max.X - ob.Min.X), oY = Math.Abs(ob.Max.Y - ob.Min.Y);
                UI.Units.ConvertUnit(Width?.CurrentValue ?? 0, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double bw);
                UI.Units.ConvertUnit(Height?.CurrentValue ?? 0, Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double bh);
                double tol2 = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                double sx = oX > tol2 ? bw / oX : 1, sy = oY > tol2 ? bh / oY : 1;
                sb.AppendLine($"  Width / Height  : {Width?.CurrentValue:0.####} / {Height?.CurrentValue:0.####} m  -> {bw:0.####} / {bh:0.####} doc");
                sb.AppendLine($"  profile extent  : {oX:0.####} x {oY:0.####} doc");
                sb.AppendLine($"  SCALE APPLIED   : {sx:0.####} x {sy:0.####}  {(Math.Abs(sx - 1) > 1e-3 || Math.Abs(sy - 1) > 1e-3 ? "<<<< resized about the SHARED base point - this separates the parts" : "1:1, no separation from scaling")}");
                // Where the profile actually lives, because a sweep built from it is positioned from it.
                Point3d pc = ProfileCurve.GetBoundingBox(false).Center;
                sb.AppendLine($"  profile centre  : ({pc.X:0.###},{pc.Y:0.###},{pc.Z:0.###})   distance from BasePoint {pc.DistanceTo(BasePoint):0.####}");
            }

            if (rail != null)
            {
                Vector3d tAtBase = rail.ClosestPoint(BasePoint, out double bt) ? rail.TangentAt(bt) : rail.TangentAt(rail.Domain.Min);
                Vector3d tStart = rail.TangentAt(rail.Domain.Min);
                Vector3d tEnd = rail.TangentAt(rail.Domain.Max);
                tAtBase.Unitize(); tStart.Unitize(); tEnd.Unitize();
                sb.AppendLine($"  rail tan start  : {f(tStart)}");
                sb.AppendLine($"  rail tan end    : {f(tEnd)}   start.end = {tStart * tEnd:0.####}");
                sb.AppendLine($"  turn angle      : {Rhino.RhinoMath.ToDegrees(Math.Acos(Math.Max(-1.0, Math.Min(1.0, tStart * tEnd)))):0.#} deg");
                sb.AppendLine($"  tan @ BasePoint : {f(tAtBase)}");
                // This flag is reported only; ExecuteSweep does not read it.
                sb.AppendLine($"  rail vertical   : {IsRailNearlyVertical(rail)}  ({(IsRailNearlyVertical(rail) ? "FREEFORM fallback" : "ROADLIKE world-Z transport")})");
                // The end of the rail the orientation is decided at.
                sb.AppendLine($"  canonical end   : {(CanonicalEndIsMax(rail) ? "Domain.Max" : "Domain.Min")}  (must name the SAME physical end for a curve and its reverse)");

                // What the current sweep builds on this rail.
                SectionMode mode2 = IsFlatInPlanProfile() ? SectionMode.StandUp
                                  : (HasBaseFrame ? SectionMode.Perpendicular : SectionMode.Transport);
                Plane baseplane2 = mode2 == SectionMode.Perpendicular ? BaseFrame()
                                  : (mode2 == SectionMode.Transport ? HeadingFrame(BasePoint, tAtBase)
                                                             : BaseOrientationPlane(BasePoint));
                // Built on the unscaled, unoffset profile, so the counts reflect the rail and
                // orientation, not the current sizes.
                SectionBuild built = BuildSections(rail, ProfileCurve, baseplane2, mode2, rail);
                sb.AppendLine($"  travel sign     : {(built.Sign < 0 ? "-1 (rail runs against the profile - EVERY station uses the reversed tangent)" : "+1")}   decided at {built.SignSource}");
                sb.AppendLine($"  sharp corners   : {built.SharpKinks}  (stations sitting on one, dropped: {built.AtKinks})");
                sb.AppendLine($"  sections built  : {built.Sections.Count} of {built.Stations} stations (self-authored; Rhino only lofts between them)");
                sb.AppendLine($"  misplaced       : {built.Misplaced}  {(built.UsedUnverified ? "<<<< Rhino would misplace EVERY section - swept unverified (is the profile perpendicular to the rail?)" : (built.Misplaced > 0 ? "dropped - Rhino would have put them across a corner / out of order" : "ok"))}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Geometry to put on the debug layer: the base/placement frames drawn as short axis tripods, and
        /// the profile as it currently stands. Returned as (curve, tag) pairs so the command layer owns all
        /// layer and attribute bookkeeping.
        /// </summary>
        public List<Tuple<Curve, string>> DebugFrameGeometry(Curve rail, double axisLength)
        {
            var outp = new List<Tuple<Curve, string>>();
            Action<Plane, string> tripod = (pl, tag) =>
            {
                outp.Add(Tuple.Create<Curve, string>(new LineCurve(pl.Origin, pl.Origin + pl.XAxis * axisLength), tag + " X"));
                outp.Add(Tuple.Create<Curve, string>(new LineCurve(pl.Origin, pl.Origin + pl.YAxis * axisLength), tag + " Y"));
                outp.Add(Tuple.Create<Curve, string>(new LineCurve(pl.Origin, pl.Origin + pl.Normal * axisLength), tag + " N"));
            };

            if (HasBaseFrame) tripod(BaseFrame(), "BaseFrame");
            tripod(BaseOrientationPlane(BasePoint), "BaseOrientationPlane");
            if (rail != null)
                tripod(PerpendicularFrame(rail.PointAtStart, rail.TangentAt(rail.Domain.Min) * TravelSign(rail, SectionMode.Perpendicular)), "PlacementFrame@start");

            if (ProfileCurve != null && !ProfileCurve.Disposed) outp.Add(Tuple.Create<Curve, string>(ProfileCurve.DuplicateCurve(), "ProfileCurve (as stored)"));
            return outp;
        }

        #region Sweep Utilities

        private bool IsFlatInPlanProfile()
        {
            if (ProfileCurve == null || ProfileCurve.Disposed) return true;
            double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
            if (!ProfileCurve.TryGetPlane(out Plane pl, tol)) return true;
            Vector3d n = pl.Normal;
            return !n.Unitize() || Math.Abs(n * Vector3d.ZAxis) >= 0.95;
        }

        private Curve OrientSection(Curve startingSection, Curve railCurve, Plane baseplane, double t,
            double sign, SectionMode mode, ref Vector3d prevUp, ref Vector3d prevTan)
        {
            Vector3d tan = railCurve.TangentAt(t);
            if (!tan.Unitize()) return null;
            Point3d p = railCurve.PointAt(t);

            Plane movedPlane;
            if (mode == SectionMode.Transport)
            {
                movedPlane = HeadingFrame(p, tan);
            }
            else if (mode == SectionMode.Perpendicular)
            {
                // Perpendicular and stand-up sections use the signed tangent; Transport follows
                // the raw heading.
                tan *= sign;

                Vector3d up = Vector3d.Unset;
                // On a vertical stretch the previous up is rotated by the turn from the previous
                // tangent, so the section does not spin where projected Z degenerates.
                if (Math.Abs(tan * Vector3d.ZAxis) > VerticalCos && prevUp.IsValid && prevTan.IsValid)
                {
                    up = prevUp;
                    up.Transform(Transform.Rotation(prevTan, tan, Point3d.Origin));
                }

                movedPlane = PerpendicularFrame(p, tan, up);
                prevUp = movedPlane.YAxis;
            }
            else
            {
                tan *= sign;
                // The section stands in the vertical plane across the run; on a vertical tangent
                // the previous cross direction is reused.
                Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, -tan);
                if (!normal.Unitize()) normal = prevUp.IsValid ? prevUp : Vector3d.XAxis;
                movedPlane = new Plane(p, normal, Vector3d.ZAxis);
                prevUp = normal;
            }

            // Stored after signing, so the next vertical-stretch rotation compares like with like.
            prevTan = tan;

            Curve movedSection = startingSection.DuplicateCurve();
            movedSection.Transform(Transform.PlaneToPlane(baseplane, movedPlane));
            return movedSection;
        }

        private double TravelSign(Curve rail, SectionMode mode)
        {
            return TravelSign(rail, mode, out string source);
        }

        /// <summary>
        /// +1 when the rail runs WITH the profile's travel direction, -1 when it runs against it. Decided once
        /// per rail: at the base point when the rail passes close to it and agrees clearly, otherwise at the
        /// rail's canonical end.
        /// </summary>
        private double TravelSign(Curve rail, SectionMode mode, out string source)
        {
            source = "n/a (transport mode follows the raw heading)";
            if (rail == null || mode == SectionMode.Transport) return 1.0;

            // The base point decides only when it lies within the near-rail distance and the
            // agreement is at least 0.5 in magnitude (within 60 degrees of the axis).
            if (rail.ClosestPoint(BasePoint, out double t) && rail.PointAt(t).DistanceTo(BasePoint) <= NearRailDistance())
            {
                double agreement = TravelAgreement(rail.TangentAt(t), mode);
                if (Math.Abs(agreement) >= 0.5)
                {
                    source = $"the base point (rail it was picked on, agreement {agreement:0.###})";
                    return agreement < 0 ? -1.0 : 1.0;
                }
            }

            bool atMax = CanonicalEndIsMax(rail);
            double endAgreement = TravelAgreement(rail.TangentAt(atMax ? rail.Domain.Max : rail.Domain.Min), mode);
            source = $"the canonical end (foreign rail, agreement {endAgreement:0.###})";
            // Zero agreement at the canonical end counts as +1.
            return endAgreement < 0 ? -1.0 : 1.0;
        }

        /// <summary>
        /// How well a rail tangent agrees with the profile's travel direction: against the captured normal in
        /// Perpendicular mode, otherwise the plan cross-track against BaseXAxis.
        /// </summary>
        private double TravelAgreement(Vector3d tan, SectionMode mode)
        {
            if (!tan.Unitize()) return 0.0;

            if (mode == SectionMode.Perpendicular)
            {
                Vector3d capturedNormal = Vector3d.CrossProduct(BaseFrameX, BaseFrameY);
                if (!capturedNormal.Unitize()) return 0.0;
                return tan * capturedNormal;
            }

            Vector3d lateral = new Vector3d(BaseXAxis.X, BaseXAxis.Y, 0);
            Vector3d heading = new Vector3d(tan.X, tan.Y, 0);
            if (!lateral.Unitize() || !heading.Unitize()) return 0.0;
            // The plan cross-track Z × (−heading) compared against BaseXAxis, the same measure the
            // flat placement uses.
            return Vector3d.CrossProduct(Vector3d.ZAxis, -heading) * lateral;
        }

        // How close the base point must be to a rail for that rail to count as the one it was picked on.
        private double NearRailDistance()
        {
            double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
            double scale = 0.0;
            if (ProfileCurve != null && !ProfileCurve.Disposed)
            {
                BoundingBox b = ProfileCurve.GetBoundingBox(true);
                if (b.IsValid) scale = b.Diagonal.Length;
            }
            // Twice the profile's bounding-box diagonal, but never less than ten document
            // tolerances.
            return Math.Max(2.0 * scale, SharpKinkDegrees * tol);
        }

        /// <summary>
        /// Whether the rail's Domain.Max end is the canonical one. Decided by the lateral bearing of the end
        /// tangents against the frame the sections are built in; on a tie, the end nearer BasePoint wins.
        /// </summary>
        public bool CanonicalEndIsMax(Curve guide)
        {
            if (guide == null) return false;

            // Measure against the frame the sections are built in, so the choice does not depend on which
            // end of the rail was drawn first.
            Point3d c0 = guide.PointAtStart, c1 = guide.PointAtEnd;
            Vector3d t0 = guide.TangentAt(guide.Domain.Min);
            Vector3d t1 = guide.TangentAt(guide.Domain.Max);

            double s0, s1;
            if (HasBaseFrame && !IsFlatInPlanProfile())
            {
                // Perpendicular-to-profile part: the offset basis IS the frame the sections are built in.
                Vector3d basis = Vector3d.CrossProduct(BaseFrameX, BaseFrameY); basis.Unitize();
                // Both end tangents are anchored to the frame, so reversing the curve gives the
                // same scores and picks the same physical end.
                s0 = AnchorTangentToStoredFrame(t0) * basis;
                s1 = AnchorTangentToStoredFrame(t1) * basis;
            }
            else
            {
                // Legacy / stand-up: cross-track against BaseXAxis keeps the historic OffsetX sign.
                Vector3d latOld = new Vector3d(BaseXAxis.X, BaseXAxis.Y, 0);
                if (!latOld.Unitize()) latOld = Vector3d.XAxis;
                Func<Vector3d, double> lat = (Vector3d tan) =>
                {
                    Vector3d heading = new Vector3d(tan.X, tan.Y, 0);
                    // A vertical end tangent scores −2, below any real cosine, so it never wins
                    // the comparison.
                    if (!heading.Unitize()) return -2.0;
                    Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, -heading);
                    return normal.Unitize() ? normal * latOld : -2.0;
                };
                s0 = lat(t0);
                s1 = lat(t1);
            }

            // The end whose tangent agrees more with the basis is canonical; differences within
            // 1e-9 count as a tie.
            if (Math.Abs(s1 - s0) > 1e-9) return s1 > s0;

            // Identical lateral bearing: the end nearer the base point.
            return c1.DistanceTo(BasePoint) < c0.DistanceTo(BasePoint);
        }

        /// <summary>
        /// Builds the station sections along the rail and returns them in parameter order.
        /// </summary>
        private List<Curve> BuildPerpendicularSections(Curve rail, Curve section, Plane movedBasePlane, SectionMode mode, Curve signRail = null)
        {
            return BuildSections(rail, section, movedBasePlane, mode, signRail).Sections;
        }

        /// <summary>
        /// Places one section per station, measured by arc length. Stations within a short arc distance of a
        /// sharp kink are dropped; a section counts as verified when the rail point nearest its start lies
        /// within half a station of its own station with no kink between. Verified sections are preferred;
        /// when none verify, all placed sections are used.
        /// </summary>
        private SectionBuild BuildSections(Curve rail, Curve section, Plane movedBasePlane, SectionMode mode, Curve signRail)
        {
            var sb = new SectionBuild();
            if (rail == null || section == null) return sb;
            if (signRail == null) signRail = rail;

            double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
            int stations = 1;
            if (!rail.IsLinear(tol))
            {
                double turn = 0.0;
                Vector3d prev = Vector3d.Unset;
                for (int k = 0; k <= 32; k++)
                {
                    double rt = rail.Domain.ParameterAt(k / 32.0);
                    Vector3d h = rail.TangentAt(rt);
                    if (!h.Unitize()) continue;
                    // Sums the angle between successive unit tangents at 33 samples to estimate
                    // total turning; samples with a zero tangent are skipped without resetting
                    // prev, so the next angle spans the gap.
                    if (prev != Vector3d.Unset) turn += Math.Acos(Math.Max(-1.0, Math.Min(1.0, prev * h)));
                    prev = h;
                }
                // One station per 3 degrees of turning plus 3, clamped to 3..120; e.g. a 90-degree
                // bend gives 30 + 3 = 33 stations. A linear rail keeps a single station.
                stations = (int)Math.Round(Rhino.RhinoMath.ToDegrees(turn) / 3.0) + 3;
                stations = Math.Max(3, Math.Min(120, stations));
            }

            double[] divAt = rail.DivideByCount(stations, true);
            // DivideByCount with includeEnds yields stations + 1 parameters; when division fails,
            // the two domain ends are used so at least two stations are always tried.
            List<double> ts = (divAt == null || divAt.Length == 0) ? new List<double> { rail.Domain.Min, rail.Domain.Max } : divAt.ToList();
            if (ts.Count < 2) ts = new List<double> { rail.Domain.Min, rail.Domain.Max };

            sb.Stations = ts.Count;

            sb.Sign = TravelSign(signRail, mode, out string srcWhy);
            sb.SignSource = srcWhy;

            // Distances along the rail are measured by arc length, not by parameter difference.
            double railLength = rail.GetLength();
            bool   closed     = rail.IsClosed;

            double step = railLength / Math.Max(1, stations);
            // A station counts as on a kink within 5% of a station step, but never less than ten
            // document tolerances; e.g. a 10 m rail with 10 stations gives 0.05 m.
            double atKink    = Math.Max(SharpKinkDegrees * tol, 0.05 * step);
            // A placed section is verified only when it lands within half a station step of its
            // own station, with the same tolerance floor.
            double neighbour = Math.Max(SharpKinkDegrees * tol, 0.50 * step);

            List<double> kinkLens = SharpKinkLengths(rail, railLength);
            // On a closed rail the seam corner is recorded at both 0 and the full length; only
            // positions short of the full length are counted so the seam is reported once.
            sb.SharpKinks = kinkLens.Count(l => l < railLength - tol);   // the closure overlap is not a corner

            // Station work stays in parameter space, then derives its real ARC position once.
            List<double> workTs = new List<double>(ts);
            // Stations are walked from the canonical end so that prevUp and prevTan carry
            // orientation from the same physical end for a curve and its reverse; the result is
            // re-sorted by parameter below.
            if (CanonicalEndIsMax(signRail)) workTs.Reverse();

            var solidFiltered = new List<KeyValuePair<double, Curve>>();
            var preferred = new List<KeyValuePair<double, Curve>>();

            Vector3d prevUp = Vector3d.Unset;
            Vector3d prevTan = Vector3d.Unset;

            foreach (double t in workTs)
            {
                double pos = ArcPosition(rail, t);

                // Within `atKink` of a corner this ring is indistinguishable from being ACROSS the corner.
                if (kinkLens.Any(k => ArcGap(pos, k, railLength, closed) <= atKink)) { sb.AtKinks++; continue; }

                Curve m = OrientSection(section, rail, movedBasePlane, t, sb.Sign, mode, ref prevUp, ref prevTan);
                if (m == null) continue;
                solidFiltered.Add(new KeyValuePair<double, Curve>(t, m));

                // A preferred section must sit where the station was intended:
                // within a fraction of a STATION of THAT station, on the same side of
                // every kink.
                if (rail.ClosestPoint(m.PointAtStart, out double u))
                {
                    double back = ArcPosition(rail, u);
                    if (ArcGap(pos, back, railLength, closed) <= neighbour
                        && !KinkBetween(pos, back, kinkLens, atKink, railLength, closed))
                    {
                        preferred.Add(new KeyValuePair<double, Curve>(t, m));
                        // Verified sections are added to both lists, so solidFiltered holds every
                        // placed section and preferred only the verified ones.
                        continue;
                    }
                }
                sb.Misplaced++;
            }

            // Nothing survived the filter: keep the raw build rather than reporting an empty section list.
            if (solidFiltered.Count == 0)
            {
                foreach (double t in workTs)
                {
                    Curve m = OrientSection(section, rail, movedBasePlane, t, sb.Sign, mode, ref prevUp, ref prevTan);
                    if (m != null) solidFiltered.Add(new KeyValuePair<double, Curve>(t, m));
                }
            }

            List<KeyValuePair<double, Curve>> basis =
                preferred.Count > 0 ? preferred : solidFiltered;
            // True when no section verified, so the sweep uses sections whose placement was not
            // confirmed.
            sb.UsedUnverified = preferred.Count == 0 && solidFiltered.Count > 0;

            // Sections must reach the segmented sweep in rail parameter order, whatever order the
            // stations were walked in.
            basis.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var k in basis) sb.Sections.Add(k.Value);
            return sb;
        }

        // -- Arc-length section layout ---------------------------------------------------------
        //
        // Every section position is an ARC position along the rail.

        private static double ArcPosition(Curve rail, double t)
        {
            Interval dom = rail.Domain;
            if (t <= dom.Min) return 0.0;
            if (t >= dom.Max) return rail.GetLength();
            return rail.GetLength(new Interval(dom.Min, t));
        }

        /// <summary>Distance between two ARC positions; wraps once on a closed rail.</summary>
        private static double ArcGap(double a, double b, double length, bool closed)
        {
            double direct = Math.Abs(a - b);
            return closed ? Math.Min(direct, length - direct) : direct;
        }

        /// <summary>
        /// Arc positions of every sharp tangent break on the rail.
        /// </summary>
        private static List<double> SharpKinkLengths(Curve rail, double railLength)
        {
            var lens = new List<double>();
            if (rail == null) return lens;

            Interval dom = rail.Domain;
            double cos = Math.Cos(Rhino.RhinoMath.ToRadians(SharpKinkDegrees));
            double from = dom.Min;
            double u;
            // Hard cap on iterations; the loop also stops when GetNextDiscontinuity makes no
            // forward progress.
            for (int guard = 0; guard++ < 100000; )
            {
                // G1 breaks sharper than SharpKinkDegrees, found by comparing the cosine of the
                // tangent angle against cos(10 degrees).
                if (!rail.GetNextDiscontinuity(Continuity.G1_continuous, from, dom.Max, cos, 1.490116119385e-08, out u)) break;
                if (u <= from) break;   // no progress - never spin
                lens.Add(ArcPosition(rail, u));
                from = u;
            }

            // On a closed rail whose end and start tangents disagree, the seam is a corner at both ends.
            if (rail.IsClosed)
            {
                Vector3d a = rail.TangentAtEnd, b = rail.TangentAtStart;
                // The seam of a closed rail is not reported by the discontinuity search, so it is
                // tested separately with the same angle limit.
                if (a.Unitize() && b.Unitize() && a * b <= cos)
                {
                    lens.Add(0.0);
                    lens.Add(railLength);
                }
            }

            lens.Sort();
            return lens;
        }

        /// <summary>True when a kink lies within <paramref name="eps"/> of <paramref name="b"/>, or strictly
        /// between the two positions. For a closed rail, "between" wraps once.</summary>
        private static bool KinkBetween(double a, double b, List<double> kinks, double eps, double length, bool closed)
        {
            double lo = Math.Min(a, b), hi = Math.Max(a, b);
            // On a closed rail, when the direct span is longer than the way round, "between" means
            // outside [lo, hi]; e.g. on a 10 m loop, positions 1 and 9 are 2 m apart across the
            // seam.
            bool wrap = closed && (hi - lo > length - (hi - lo));
            foreach (double k in kinks)
            {
                // A kink at b itself always counts, but one at a only counts when the walk from a
                // crosses it, so a station sitting near a kink is not rejected twice.
                if (Math.Abs(k - b) <= eps) return true;
                if (Math.Abs(k - a) <= eps) continue;
                bool between = lo < k && k < hi;
                if (wrap ? !between : between) return true;
            }
            return false;
        }

        private Brep CreateSingleSweep(List<Curve> sectionCrvs, Curve railCrv, bool cap,
            Vector3d roadlikeUp = default(Vector3d))
        {
            var sections = sectionCrvs?.Where(c => c != null).ToList() ?? new List<Curve>();
            if (sections.Count == 0 || railCrv == null) return null;

            // Roadlike framing is used only when a non-tiny up vector is passed; every call shown
            // passes none, so those sweeps use Freeform framing.
            bool roadlike = roadlikeUp.IsValid && !roadlikeUp.IsTiny();
            var breps = Brep.CreateFromSweepSegmented(railCrv, sections,
                Point3d.Unset, Point3d.Unset,
                roadlike ? SweepFrame.Roadlike : SweepFrame.Freeform,
                roadlike ? roadlikeUp : Vector3d.Unset,
                true, // closed
                SweepBlend.Local,
                SweepMiter.Untrimmed,
                RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                SweepRebuild.None,
                0,
                0.0);

            if (breps == null || breps.Length == 0) return null;
            Brep result = breps[0];
            // Capping is attempted only on an open result; CapPlanarHoles may return null, in
            // which case the uncapped sweep is kept. An inward-facing solid is flipped so its
            // normals point out.
            if (cap && !result.IsSolid)
            {
                result = result.CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) ?? result;
                if (result.SolidOrientation == BrepSolidOrientation.Inward) result.Flip();
            }
            return result;
        }
        #endregion

        /// <summary>Stations kept by BuildSections and how each survived.</summary>
        private sealed class SectionBuild
        {
            public int Stations, SharpKinks, AtKinks, Misplaced;
            public bool UsedUnverified;
            public readonly List<Curve> Sections = new List<Curve>();
            public double Sign = 1.0;
            public string SignSource = "";
        }
    }
}
