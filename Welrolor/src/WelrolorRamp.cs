/*
 * Builds a sloped ramp from a picked Rhino curve in one of two modes. In area mode a closed curve
 * is projected to a level plan, four picked parameters are ordered into two landings and two side
 * edges, and a grid is interpolated between those four boundaries, with each row's height set by
 * its normalized plan distance along the centre line. In curve mode an open curve is projected to
 * world XY and its height is driven from one end to the other. Creation builds the fixed plan data
 * once; later height changes go through ApplyHeights, which rebuilds every elevated output and
 * bumps Version. CreateSurface (area) and CreateRampedCurve (curve) produce the final geometry
 * from that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor
{
    public class WelrolorRamp
    {
        /// <summary>
        /// Static, so it is shared by every ramp; when set, creation and CreateSurface write
        /// diagnostic lines to the Rhino command line.
        /// </summary>
        public static bool RampDebug;

        /// <summary>
        /// Target grid cell edge in meters; BuildPlan converts it to document units and uses the
        /// raw number if the conversion gives zero or less.
        /// </summary>
        private const double BaseCellSizeMeters = 0.75;
        /// <summary>
        /// Span limits handed to MergeSamplePositions: the Along pair for the side edges, the
        /// Across pair for the landings.
        /// </summary>
        private const int MinSpansAlong = 8;
        private const int MaxSpansAlong = 300;
        private const int MinSpansAcross = 4;
        private const int MaxSpansAcross = 120;

        /// <summary>
        /// Spacing and control-point cap passed to PrepareZDrivenCurve for the side edges and for
        /// the curve-mode template.
        /// </summary>
        private const double ZRefineSpacingMeters = 0.5;
        private const int MaxEdgeControlPoints = 4000;
        /// <summary>
        /// Approximate number of grid nodes BuildPatchControlPoints may hand to the patch builder.
        /// </summary>
        private const int PatchControlPointBudget = 2500;
        /// <summary>
        /// Plan length of each curve-mode end handle, converted to document units in
        /// BuildCurveHandles.
        /// </summary>
        private const double HandleLengthMeters = 3.0;

        /// <summary>
        /// Small positive floor used for near-zero run lengths, divisors and weld distances.
        /// </summary>
        private const double Tiny = 2.3283064365386963e-10;

        /// <summary>
        /// Public fields, so they can be written directly, but only SetLandingZ and SetSlopeRatio
        /// also run ApplyHeights to refresh the geometry.
        /// </summary>
        public double Landing1Z;
        public double Landing2Z;

        /// <summary>
        /// Spans along (landing to landing) and across (side to side); the grid holds (_n + 1) *
        /// (_m + 1) nodes indexed through Idx.
        /// </summary>
        private int _n;
        private int _m;
        /// <summary>
        /// Plan X and Y of every grid node, fixed by BuildPlan; _grid holds the same nodes with the
        /// current heights.
        /// </summary>
        private double[] _gx;
        private double[] _gy;
        /// <summary>
        /// Sorted sample positions in [0,1] that start at 0 and end at 1, shared by both side edges
        /// (_sAlong) and by both landings (_sAcross).
        /// </summary>
        private double[] _sAlong;
        private double[] _sAcross;
        /// <summary>
        /// Normalized plan distance of each row along the centre line, from 0 at landing 1 to 1 at
        /// landing 2; it is the height fraction for that row.
        /// </summary>
        private double[] _uAt;
        private Point3d[] _grid;
        /// <summary>
        /// Boundary node indices in loop order with coincident neighbours removed, and the indices
        /// of every node off the outer rows and columns.
        /// </summary>
        private int[] _ringIndices;
        private int[] _interiorIndices;

        /// <summary>
        /// Plan curves prepared for elevating; the F arrays hold the per-sample height fractions
        /// that ApplyHeights passes with the two landing heights.
        /// </summary>
        private NurbsCurve _landing1Template;
        private NurbsCurve _landing2Template;
        private NurbsCurve _edge1Template;
        private NurbsCurve _edge2Template;
        private double[] _edge1F;
        private double[] _edge2F;

        /// <summary>
        /// Curve-mode template, its height fractions, and a table used to place the handle ends.
        /// </summary>
        private NurbsCurve _curveTemplate;
        private double[] _curveF;
        private Geometry.ArcLengthTable _curveTable;

        public enum RampMode
        {
            Area = 0,
            Curve = 1,
        }

        public RampMode Mode { get; private set; }

        public bool IsCurveMode
        {
            get { return Mode == RampMode.Curve; }
        }

        public Curve SourceCurve { get; private set; }
        public Curve PlanCurve { get; private set; }
        /// <summary>
        /// Ordered picks: landing 1 runs forward from T0 to T1, edge 1 from T1 to T2, landing 2
        /// from T2 to T3, and edge 2 from T3 back to T0.
        /// </summary>
        public double T0 { get; private set; }
        public double T1 { get; private set; }
        public double T2 { get; private set; }
        public double T3 { get; private set; }
        public double Tolerance { get; private set; }
        /// <summary>
        /// Incremented by every ApplyHeights call, so a caller can compare it to spot new geometry.
        /// </summary>
        public int Version { get; private set; }

        public Mesh PreviewMesh { get; private set; }
        public Polyline OuterRing { get; private set; }
        public List<Point3d> InteriorPoints { get; private set; }
        public Curve Landing1Curve { get; private set; }
        public Curve Landing2Curve { get; private set; }
        public Curve Edge1Curve { get; private set; }
        public Curve Edge2Curve { get; private set; }
        public Curve CenterRibline { get; private set; }
        public Point3d Landing1Mid { get; private set; }
        public Point3d Landing2Mid { get; private set; }
        /// <summary>
        /// Plan length of the centre line in area mode, or of the projected curve in curve mode.
        /// </summary>
        public double PlanRunOfRibline { get; private set; }

        public double Slope
        {
            get
            {
                // The negated test also returns 0 when the run is NaN.
                if (!(PlanRunOfRibline > Tiny))
                {
                    return 0.0;
                }
                // Example: landings at 0 and 1.5 over a run of 30 give 0.05, which SlopeText shows
                // as 5.0 percent.
                return (Landing2Z - Landing1Z) / PlanRunOfRibline;
            }
        }

        public string SlopeText
        {
            get { return UI.Units.GetStringWithUnitSymbol(Slope * 100.0, UI.Unit.Percent, 1); }
        }

        /// <summary>
        /// Row-major index: with _m = 4, node (2, 3) is 2 * 5 + 3 = 13.
        /// </summary>
        private int Idx(int i, int j)
        {
            return i * (_m + 1) + j;
        }

        /// <summary>
        /// Instances come only from Create or CreateFromCurve, which fill the plan data before any
        /// heights are applied.
        /// </summary>
        private WelrolorRamp()
        {
        }

        /// <summary>
        /// The four picks are used directly on the plan copy, whose domain is set to [0,1], so they
        /// have to be given as normalized parameters; their order within each landing and the
        /// landing order may be arbitrary.
        /// </summary>
        public static WelrolorRamp Create(Curve picked, double ta, double tb, double tc, double td, out string error)
        {
            error = null;
            if (picked == null)
            {
                error = "No curve.";
                return null;
            }
            if (!picked.IsClosed)
            {
                error = "The curve must be closed.";
                return null;
            }

            // Uses 0.001 as the tolerance when there is no active document.
            double tolerance = Rhino.RhinoDoc.ActiveDoc != null ? Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001;

            // Works on a copy so the picked curve is left untouched; the [0,1] domain lets Wrap01
            // and Offset treat parameters as fractions of one loop.
            Curve source = picked.DuplicateCurve();
            source.Domain = new Interval(0.0, 1.0);
            // The mean height of 33 samples sets the projection plane and is the fallback for a
            // landing whose own average is not finite.
            double averageZ = AverageZ(source, 32);

            Curve plan = source.DuplicateCurve();
            plan.Transform(Transform.PlanarProjection(new Plane(new Point3d(0.0, 0.0, averageZ), Vector3d.ZAxis)));
            plan.Domain = new Interval(0.0, 1.0);

            double t0, t1, t2, t3;
            // Fails when no pairing puts the two landings on separate stretches of the loop.
            if (!ResolveOrder(ta, tb, tc, td, plan, out t0, out t1, out t2, out t3))
            {
                error = "Those four picks do not give two separated landings. Pick both points of one landing, then both points of the landing on the other side.";
                return null;
            }

            WelrolorRamp ramp = new WelrolorRamp
            {
                Mode = RampMode.Area,
                SourceCurve = source,
                PlanCurve = plan,
                T0 = t0,
                T1 = t1,
                T2 = t2,
                T3 = t3,
                Tolerance = tolerance
            };
            // Each landing starts at the mean source height along its own forward arc.
            ramp.Landing1Z = AverageZOfArc(source, t0, t1, averageZ);
            ramp.Landing2Z = AverageZOfArc(source, t2, t3, averageZ);

            // BuildPlan must run first, because ApplyHeights reads the grid, ring, mesh and
            // templates it creates.
            if (!ramp.BuildPlan(out error))
            {
                return null;
            }
            ramp.ApplyHeights();
            return ramp;
        }

        /// <summary>
        /// Takes an open curve; its end heights become the landing heights and the plan projection
        /// fixes the run.
        /// </summary>
        public static WelrolorRamp CreateFromCurve(Curve picked, out string error)
        {
            error = null;
            if (picked == null)
            {
                error = "No curve.";
                return null;
            }
            if (picked.IsClosed)
            {
                error = "The curve is closed - pick two landings instead.";
                return null;
            }

            double tolerance = Rhino.RhinoDoc.ActiveDoc != null ? Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001;

            Curve source = picked.DuplicateCurve();
            source.Domain = new Interval(0.0, 1.0);

            Curve plan = source.DuplicateCurve();
            // Projects onto world XY, so the plan curve lies at z = 0.
            plan.Transform(Transform.PlanarProjection(Plane.WorldXY));
            plan.Domain = new Interval(0.0, 1.0);

            double run = plan.GetLength();
            // The negated test also rejects a NaN length.
            if (!(run > tolerance))
            {
                error = "That curve has no length in plan, so it cannot carry a slope.";
                return null;
            }

            WelrolorRamp ramp = new WelrolorRamp
            {
                Mode = RampMode.Curve,
                SourceCurve = source,
                PlanCurve = plan,
                Tolerance = tolerance,
                PlanRunOfRibline = run
            };
            ramp.Landing1Z = source.PointAtStart.Z;
            ramp.Landing2Z = source.PointAtEnd.Z;

            double spacing;
            UI.Units.ConvertUnit(ZRefineSpacingMeters, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out spacing);
            if (!(spacing > 0.0))
            {
                spacing = ZRefineSpacingMeters;
            }

            double[] fractions;
            // The returned fractions are kept with the template and passed to ApplyZFromFractions
            // with the landing heights in ApplyCurveHeights.
            ramp._curveTemplate = Geometry.PrepareZDrivenCurve(plan, spacing, MaxEdgeControlPoints, out fractions);
            if (ramp._curveTemplate == null)
            {
                error = "That curve could not be prepared for elevating.";
                return null;
            }
            ramp._curveF = fractions;
            // Built on the plan template; BuildCurveHandles reads parameters from it to place the
            // handle ends.
            ramp._curveTable = new Geometry.ArcLengthTable(ramp._curveTemplate);

            ramp.ApplyHeights();

            if (RampDebug)
            {
                Rhino.RhinoApp.WriteLine("Welrolor_Ramp: curve mode, " + ramp._curveTemplate.Points.Count.ToString()
                    + " control points, plan run " + run.ToString("0.###", CultureInfo.InvariantCulture));
            }
            return ramp;
        }

        /// <summary>
        /// Tries the four combinations of flipping each pair and measures offsets forward from the
        /// first point. Example with picks 0.1, 0.2, 0.6, 0.5: unflipped first and flipped second
        /// gives offsets 0.1, 0.4, 0.5, total landing span 0.2; every other combination fails a
        /// test, so the result is 0.1, 0.2, 0.5, 0.6.
        /// </summary>
        private static bool ResolveOrder(double ta, double tb, double tc, double td, Curve plan,
            out double t0, out double t1, out double t2, out double t3)
        {
            t0 = t1 = t2 = t3 = 0.0;
            double best = double.MaxValue;
            bool found = false;

            for (int flipFirst = 0; flipFirst < 2; flipFirst++)
            {
                for (int flipSecond = 0; flipSecond < 2; flipSecond++)
                {
                    double a0 = flipFirst == 0 ? ta : tb;
                    double a1 = flipFirst == 0 ? tb : ta;
                    double b0 = flipSecond == 0 ? tc : td;
                    double b1 = flipSecond == 0 ? td : tc;

                    double offA1 = Offset(a0, a1);
                    double offB0 = Offset(a0, b0);
                    double offB1 = Offset(a0, b1);

                    // Rejects a combination unless the second landing starts after the first one
                    // ends, runs forward, and ends before the loop returns to a0; the 1e-06
                    // margins also reject coinciding picks.
                    if (offB0 < offA1 + 1e-06 || offB1 < offB0 || 1.0 - offB1 < 1e-06)
                    {
                        continue;
                    }

                    // Sum of the two landings' forward lengths in parameter fraction; keeping the
                    // smallest leaves the long stretches of the loop as the ramp edges.
                    double landingSpan = offA1 + (offB1 - offB0);
                    if (landingSpan >= best)
                    {
                        continue;
                    }

                    best = landingSpan;
                    t0 = a0;
                    t1 = a1;
                    t2 = b0;
                    t3 = b1;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Forward distance around a unit-periodic parameter, in [0,1); from 0.9 to 0.1 gives -0.8
        /// + 1 = 0.2.
        /// </summary>
        private static double Offset(double from, double to)
        {
            double d = Wrap01(to) - Wrap01(from);
            if (d < 0.0)
            {
                d += 1.0;
            }
            return d;
        }

        /// <summary>
        /// The C# remainder keeps the sign of t, so -0.25 becomes 0.75; 1.0 maps to 0.
        /// </summary>
        private static double Wrap01(double t)
        {
            t %= 1.0;
            if (t < 0.0)
            {
                t += 1.0;
            }
            return t;
        }

        /// <summary>
        /// Takes samples + 1 points including both ends, so on a closed curve the start point is
        /// counted twice.
        /// </summary>
        private static double AverageZ(Curve curve, int samples)
        {
            Interval domain = curve.Domain;
            double sum = 0.0;
            for (int i = 0; i <= samples; i++)
            {
                sum += curve.PointAt(domain.ParameterAt((double)i / samples)).Z;
            }
            return sum / (samples + 1);
        }

        /// <summary>
        /// Averages 17 evenly spaced parameter samples along the forward arc from a, wrapping
        /// across the seam, so it relies on the [0,1] domain; a near-zero arc returns the height at
        /// a.
        /// </summary>
        private static double AverageZOfArc(Curve curve, double a, double b, double fallback)
        {
            double span = Offset(a, b);
            if (span < 1e-09)
            {
                return curve.PointAt(Wrap01(a)).Z;
            }

            double sum = 0.0;
            for (int i = 0; i <= 16; i++)
            {
                sum += curve.PointAt(Wrap01(a + span * i / 16.0)).Z;
            }
            double average = sum / 17.0;
            if (!Rhino.RhinoMath.IsValidDouble(average))
            {
                return fallback;
            }
            return average;
        }

        /// <summary>
        /// Splits the plan loop into the four forward arcs, samples the sides and landings at
        /// shared positions, and fills a Coons grid whose rows run across the ramp.
        /// </summary>
        private bool BuildPlan(out string error)
        {
            error = null;

            Curve landing1 = ForwardArc(PlanCurve, T0, T1, Tolerance);
            Curve landing2 = ForwardArc(PlanCurve, T2, T3, Tolerance);
            Curve edge1 = ForwardArc(PlanCurve, T1, T2, Tolerance);
            Curve edge2 = ForwardArc(PlanCurve, T3, T0, Tolerance);

            // A landing may be missing when its two picks coincide, but the ramp needs both side
            // edges.
            if (edge1 == null || edge2 == null)
            {
                error = "The two landings meet - there is no ramp between them.";
                return false;
            }

            double edge1Length = edge1.GetLength();
            double edge2Length = edge2.GetLength();
            if (edge1Length <= Tolerance || edge2Length <= Tolerance)
            {
                error = "The two landings meet - there is no ramp between them.";
                return false;
            }

            // Edge 2 runs from landing 2 back to landing 1; reversed, it runs the same way as edge
            // 1, so one set of along-positions serves both sides. Landing 2 is reversed so that,
            // like landing 1, it runs from the edge 2 side to the edge 1 side.
            Curve edge2Reversed = edge2.DuplicateCurve();
            edge2Reversed.Reverse();

            Curve landing2Reversed = null;
            if (landing2 != null)
            {
                landing2Reversed = landing2.DuplicateCurve();
                landing2Reversed.Reverse();
            }

            double cell;
            UI.Units.ConvertUnit(BaseCellSizeMeters, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out cell);
            if (!(cell > 0.0))
            {
                cell = BaseCellSizeMeters;
            }

            Geometry.ArcLengthTable edge1Table = new Geometry.ArcLengthTable(edge1);
            Geometry.ArcLengthTable edge2Table = new Geometry.ArcLengthTable(edge2Reversed);
            // A missing landing gets no table, which makes SampleAt return its fallback point for
            // every position.
            Geometry.ArcLengthTable landing1Table = landing1 == null ? null : new Geometry.ArcLengthTable(landing1);
            Geometry.ArcLengthTable landing2Table = landing2Reversed == null ? null : new Geometry.ArcLengthTable(landing2Reversed);

            // Sample count follows the longer curve of each pair, so both sides or both landings
            // share one set of positions.
            _sAlong = MergeSamplePositions(edge1, edge1Table, edge2Reversed, edge2Table, cell, MinSpansAlong, MaxSpansAlong);
            _sAcross = MergeSamplePositions(landing1, landing1Table, landing2Reversed, landing2Table, cell, MinSpansAcross, MaxSpansAcross);
            _n = _sAlong.Length - 1;
            _m = _sAcross.Length - 1;

            // Plan point at T0, used when a side edge cannot be sampled.
            Point3d start = PlanCurve.PointAt(Wrap01(T0));
            Point3d[] side1 = SampleAt(edge1, edge1Table, _sAlong, start);
            Point3d[] side2 = SampleAt(edge2Reversed, edge2Table, _sAlong, start);
            // A missing landing collapses to the edge 2 corner point; the mesh then gets triangles
            // at that end.
            Point3d[] end1 = SampleAt(landing1, landing1Table, _sAcross, side2[0]);
            Point3d[] end2 = SampleAt(landing2Reversed, landing2Table, _sAcross, side2[_n]);

            // Forces the landing ends onto the side samples, so the four boundaries meet exactly
            // at the corners as the Coons correction term requires.
            end1[0] = side2[0];
            end1[_m] = side1[0];
            end2[0] = side2[_n];
            end2[_m] = side1[_n];

            Point3d c00 = end1[0];
            Point3d c01 = end1[_m];
            Point3d c10 = end2[0];
            Point3d c11 = end2[_m];

            // Plan midpoints between matching side samples; the polyline through them is the
            // centre line whose length is the plan run.
            Point3d[] mids = new Point3d[_n + 1];
            for (int i = 0; i <= _n; i++)
            {
                mids[i] = new Point3d((side1[i].X + side2[i].X) * 0.5, (side1[i].Y + side2[i].Y) * 0.5, 0.0);
            }

            // Example: midpoint gaps of 2 and 6 give cumulative 0, 2, 8 and _uAt 0, 0.25, 1. With
            // a near-zero run the rows are spaced evenly by index instead.
            _uAt = new double[_n + 1];
            double[] cumulative = new double[_n + 1];
            for (int i = 1; i <= _n; i++)
            {
                cumulative[i] = cumulative[i - 1] + mids[i - 1].DistanceTo(mids[i]);
            }
            PlanRunOfRibline = cumulative[_n];
            if (PlanRunOfRibline > Tiny)
            {
                for (int i = 0; i <= _n; i++)
                {
                    _uAt[i] = cumulative[i] / PlanRunOfRibline;
                }
            }
            else
            {
                for (int i = 0; i <= _n; i++)
                {
                    _uAt[i] = (double)i / _n;
                }
            }
            // Pins the ends exactly so the end rows sit at the landing heights despite rounding.
            _uAt[0] = 0.0;
            _uAt[_n] = 1.0;

            int count = (_n + 1) * (_m + 1);
            _gx = new double[count];
            _gy = new double[count];
            _grid = new Point3d[count];

            // Coons blend: the across and along ruled interpolations are added and the bilinear
            // corner term is taken away. At t = 0 this reduces to side2[i], and likewise for the
            // other three boundaries, so edge nodes reproduce the sampled curves exactly.
            for (int i = 0; i <= _n; i++)
            {
                double s = _sAlong[i];
                for (int j = 0; j <= _m; j++)
                {
                    double t = _sAcross[j];
                    int k = Idx(i, j);
                    _gx[k] = (1.0 - t) * side2[i].X + t * side1[i].X + (1.0 - s) * end1[j].X + s * end2[j].X
                        - ((1.0 - s) * (1.0 - t) * c00.X + (1.0 - s) * t * c01.X + s * (1.0 - t) * c10.X + s * t * c11.X);
                    _gy[k] = (1.0 - t) * side2[i].Y + t * side1[i].Y + (1.0 - s) * end1[j].Y + s * end2[j].Y
                        - ((1.0 - s) * (1.0 - t) * c00.Y + (1.0 - s) * t * c01.Y + s * (1.0 - t) * c10.Y + s * t * c11.Y);
                    _grid[k] = new Point3d(_gx[k], _gy[k], 0.0);
                }
            }

            // Ring and mesh read _gx and _gy, so they must follow the grid fill.
            BuildRingAndInterior();
            BuildMeshTopology();
            BuildEdgeTemplates(landing1, landing2, edge1, edge2);

            if (RampDebug)
            {
                Rhino.RhinoApp.WriteLine("Welrolor_Ramp: grid " + _n.ToString() + " x " + _m.ToString()
                    + ", ribline run " + PlanRunOfRibline.ToString("0.###", CultureInfo.InvariantCulture)
                    + ", edge control points " + (_edge1Template == null ? 0 : _edge1Template.Points.Count).ToString()
                    + " / " + (_edge2Template == null ? 0 : _edge2Template.Points.Count).ToString());
            }
            return true;
        }

        /// <summary>
        /// Landings are prepared with zero spacing and cap, since their height is constant; edge
        /// fractions are mapped through RampFractionAt so an edge's height follows the centre-line
        /// distance of the row beside it rather than the edge's own length.
        /// </summary>
        private void BuildEdgeTemplates(Curve landing1, Curve landing2, Curve edge1, Curve edge2)
        {
            double spacing;
            UI.Units.ConvertUnit(ZRefineSpacingMeters, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out spacing);
            if (!(spacing > 0.0))
            {
                spacing = ZRefineSpacingMeters;
            }

            double[] unused;
            _landing1Template = Geometry.PrepareZDrivenCurve(landing1, 0.0, 0, out unused);
            _landing2Template = Geometry.PrepareZDrivenCurve(landing2, 0.0, 0, out unused);

            double[] edge1Fractions;
            _edge1Template = Geometry.PrepareZDrivenCurve(edge1, spacing, MaxEdgeControlPoints, out edge1Fractions);
            _edge1F = MapToRamp(edge1Fractions, false);

            double[] edge2Fractions;
            _edge2Template = Geometry.PrepareZDrivenCurve(edge2, spacing, MaxEdgeControlPoints, out edge2Fractions);
            // Edge 2 is passed unreversed and runs from landing 2, so its fractions are flipped
            // before mapping.
            _edge2F = MapToRamp(edge2Fractions, true);
        }

        /// <summary>
        /// Returns null for null input; otherwise each fraction is read on the _sAlong scale and
        /// turned into a height fraction.
        /// </summary>
        private double[] MapToRamp(double[] arcFractions, bool reversed)
        {
            if (arcFractions == null)
            {
                return null;
            }
            double[] result = new double[arcFractions.Length];
            for (int i = 0; i < arcFractions.Length; i++)
            {
                double f = arcFractions[i];
                result[i] = RampFractionAt(reversed ? 1.0 - f : f);
            }
            return result;
        }

        /// <summary>
        /// Binary-searches the _sAlong pair around s and interpolates _uAt linearly. Example:
        /// _sAlong 0, 0.5, 1 with _uAt 0, 0.3, 1 and s = 0.75 gives lo 1, hi 2, t 0.5, result 0.65.
        /// Before BuildPlan fills the arrays, s is returned unchanged.
        /// </summary>
        private double RampFractionAt(double s)
        {
            if (_sAlong == null || _uAt == null || _sAlong.Length < 2)
            {
                return s;
            }
            if (s <= 0.0)
            {
                return 0.0;
            }
            if (s >= 1.0)
            {
                return 1.0;
            }

            int lo = 0;
            int hi = _sAlong.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (_sAlong[mid] <= s)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            double span = _sAlong[hi] - _sAlong[lo];
            double t = span > 0.0 ? (s - _sAlong[lo]) / span : 0.0;
            return _uAt[lo] + (_uAt[hi] - _uAt[lo]) * t;
        }

        /// <summary>
        /// Combines the C1 breaks of both curves with evenly spaced positions, so grid lines land
        /// on corners of the boundary. The even spacing comes from the longer curve divided by the
        /// cell size and clamped to the span limits.
        /// </summary>
        private static double[] MergeSamplePositions(Curve a, Geometry.ArcLengthTable ta, Curve b, Geometry.ArcLengthTable tb,
            double cell, int minSpans, int maxSpans)
        {
            double length = 0.0;
            if (ta != null && ta.IsValid)
            {
                length = Math.Max(length, ta.Length);
            }
            if (tb != null && tb.IsValid)
            {
                length = Math.Max(length, tb.Length);
            }

            // With neither table valid the length stays 0, Ceiling gives 0 and the count is raised
            // to minSpans.
            int spans = Clamp((int)Math.Ceiling(length / Math.Max(cell, Tiny)), minSpans, maxSpans);

            List<double> kinks = new List<double>();
            AddKinkFractions(a, ta, kinks);
            AddKinkFractions(b, tb, kinks);
            kinks.Sort();

            List<double> interiorKinks = new List<double>(kinks.Count);
            foreach (double k in kinks)
            {
                // Breaks at either end are dropped, since 0 and 1 are added below, and breaks
                // shared by both curves within 1e-06 are kept once.
                if (k <= 1e-06 || k >= 0.999999)
                {
                    continue;
                }
                if (interiorKinks.Count > 0 && k - interiorKinks[interiorKinks.Count - 1] < 1e-06)
                {
                    continue;
                }
                interiorKinks.Add(k);
            }

            // An even position closer to a break than 0.35 of a span is dropped. Example: with 10
            // spans the gap is 0.035, so a break at 0.52 removes 0.5.
            double minGap = 0.35 / spans;
            List<double> merged = new List<double>(interiorKinks.Count + spans + 2);
            merged.AddRange(interiorKinks);
            for (int i = 1; i < spans; i++)
            {
                double f = (double)i / spans;
                if (NearestDistance(interiorKinks, f) >= minGap)
                {
                    merged.Add(f);
                }
            }
            merged.Add(0.0);
            merged.Add(1.0);
            merged.Sort();

            List<double> result = new List<double>(merged.Count);
            foreach (double f in merged)
            {
                if (result.Count > 0 && f - result[result.Count - 1] < 1e-09)
                {
                    continue;
                }
                result.Add(f);
            }

            if (result.Count < 2)
            {
                result = new List<double> { 0.0, 1.0 };
            }

            // Over the cap, picks evenly spaced indices; the step (count - 1) / (maxCount - 1)
            // makes the first and last picks the first and last entries.
            int maxCount = maxSpans + 1;
            if (result.Count > maxCount)
            {
                List<double> thinned = new List<double>(maxCount);
                double step = (double)(result.Count - 1) / (maxCount - 1);
                for (int i = 0; i < maxCount; i++)
                {
                    double f = result[(int)Math.Round(i * step)];
                    if (thinned.Count > 0 && f - thinned[thinned.Count - 1] < 1e-09)
                    {
                        continue;
                    }
                    thinned.Add(f);
                }
                result = thinned;
            }

            // Pins the ends in case thinning or rounding moved them.
            result[0] = 0.0;
            result[result.Count - 1] = 1.0;
            return result.ToArray();
        }

        /// <summary>
        /// Linear scan that stops at the first value above the target, so the list must be sorted;
        /// an empty list gives MaxValue, which keeps every even position.
        /// </summary>
        private static double NearestDistance(List<double> sorted, double value)
        {
            if (sorted == null || sorted.Count == 0)
            {
                return double.MaxValue;
            }
            double best = double.MaxValue;
            for (int i = 0; i < sorted.Count; i++)
            {
                double d = Math.Abs(sorted[i] - value);
                if (d < best)
                {
                    best = d;
                }
                if (sorted[i] > value)
                {
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// Walks the C1 discontinuities from the domain start and stores each as a fraction through
        /// the table; it stops when no break is found, when the parameter stops advancing, or after
        /// 20000 steps.
        /// </summary>
        private static void AddKinkFractions(Curve curve, Geometry.ArcLengthTable table, List<double> into)
        {
            if (curve == null || table == null || !table.IsValid)
            {
                return;
            }
            Interval domain = curve.Domain;
            double t = domain.T0;
            int guard = 0;
            while (guard++ < 20000)
            {
                double next;
                if (!curve.GetNextDiscontinuity(Continuity.C1_continuous, t, domain.T1, out next))
                {
                    break;
                }
                into.Add(table.FractionAt(next));
                if (!(next > t))
                {
                    break;
                }
                t = next;
            }
        }

        /// <summary>
        /// Evaluates the curve at the parameter the table gives for each fraction; without a usable
        /// curve or table every entry is the fallback point.
        /// </summary>
        private static Point3d[] SampleAt(Curve curve, Geometry.ArcLengthTable table, double[] fractions, Point3d fallback)
        {
            Point3d[] points = new Point3d[fractions.Length];
            if (curve == null || table == null || !table.IsValid)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = fallback;
                }
                return points;
            }
            for (int i = 0; i < fractions.Length; i++)
            {
                points[i] = curve.PointAt(table.ParameterAt(fractions[i]));
            }
            return points;
        }

        /// <summary>
        /// The loop runs along row 0 (landing 1), up column _m (edge 1), back along row _n (landing
        /// 2) and down column 0 (edge 2) to row 1, so each corner appears once.
        /// </summary>
        private void BuildRingAndInterior()
        {
            List<int> ring = new List<int>((_n + _m) * 2 + 4);
            for (int j = 0; j <= _m; j++)
            {
                ring.Add(Idx(0, j));
            }
            for (int i = 1; i <= _n; i++)
            {
                ring.Add(Idx(i, _m));
            }
            for (int j = _m - 1; j >= 0; j--)
            {
                ring.Add(Idx(_n, j));
            }
            for (int i = _n - 1; i >= 1; i--)
            {
                ring.Add(Idx(i, 0));
            }

            // Consecutive nodes within half the tolerance, as on a collapsed landing, are kept
            // once; points at the tail that match the first are dropped while more than three
            // remain.
            double weld = Math.Max(Tolerance * 0.5, Tiny);
            List<int> welded = new List<int>(ring.Count);
            foreach (int index in ring)
            {
                if (welded.Count > 0 && SamePlanPoint(welded[welded.Count - 1], index, weld))
                {
                    continue;
                }
                welded.Add(index);
            }
            while (welded.Count > 3 && SamePlanPoint(welded[0], welded[welded.Count - 1], weld))
            {
                welded.RemoveAt(welded.Count - 1);
            }
            _ringIndices = welded.ToArray();

            // Math.Max keeps the capacity non-negative when a grid dimension is below 1.
            List<int> interior = new List<int>(Math.Max(0, (_n - 1) * (_m - 1)));
            for (int i = 1; i < _n; i++)
            {
                for (int j = 1; j < _m; j++)
                {
                    interior.Add(Idx(i, j));
                }
            }
            _interiorIndices = interior.ToArray();
        }

        /// <summary>
        /// Vertices are added in grid order, so vertex k is node k; ApplyHeights relies on this
        /// when it moves vertices by grid index.
        /// </summary>
        private void BuildMeshTopology()
        {
            PreviewMesh = new Mesh();
            for (int k = 0; k < _grid.Length; k++)
            {
                PreviewMesh.Vertices.Add(_gx[k], _gy[k], 0.0);
            }

            double weld = Math.Max(Tolerance * 0.5, Tiny);
            for (int i = 0; i < _n; i++)
            {
                for (int j = 0; j < _m; j++)
                {
                    int a = Idx(i, j);
                    int b = Idx(i + 1, j);
                    int c = Idx(i + 1, j + 1);
                    int d = Idx(i, j + 1);
                    // A cell with a collapsed row-i side becomes triangle a, b, c, one with a
                    // collapsed row-i+1 side becomes a, b, d, and a cell with both collapsed is
                    // skipped.
                    bool firstCollapsed = SamePlanPoint(a, d, weld);
                    bool secondCollapsed = SamePlanPoint(b, c, weld);
                    if (firstCollapsed && secondCollapsed)
                    {
                        continue;
                    }
                    if (firstCollapsed)
                    {
                        PreviewMesh.Faces.AddFace(a, b, c);
                    }
                    else if (secondCollapsed)
                    {
                        PreviewMesh.Faces.AddFace(a, b, d);
                    }
                    else
                    {
                        PreviewMesh.Faces.AddFace(a, b, c, d);
                    }
                }
            }
        }

        /// <summary>
        /// Compares squared plan distances, which avoids a square root.
        /// </summary>
        private bool SamePlanPoint(int a, int b, double weld)
        {
            double dx = _gx[a] - _gx[b];
            double dy = _gy[a] - _gy[b];
            return dx * dx + dy * dy <= weld * weld;
        }

        /// <summary>
        /// Only landings 1 and 2 are accepted; any other number or a non-finite height returns
        /// without changing or rebuilding anything.
        /// </summary>
        public void SetLandingZ(int landing, double z)
        {
            if (!Rhino.RhinoMath.IsValidDouble(z))
            {
                return;
            }
            if (landing == 1)
            {
                Landing1Z = z;
            }
            else if (landing == 2)
            {
                Landing2Z = z;
            }
            else
            {
                return;
            }
            ApplyHeights();
        }

        /// <summary>
        /// Keeps landing 1 and moves landing 2; ratio 0.05 over a 40 unit run sets Landing2Z to
        /// Landing1Z + 2.
        /// </summary>
        public void SetSlopeRatio(double ratio)
        {
            if (!Rhino.RhinoMath.IsValidDouble(ratio))
            {
                return;
            }
            Landing2Z = Landing1Z + ratio * PlanRunOfRibline;
            ApplyHeights();
        }

        /// <summary>
        /// In area mode every node of row i gets Landing1Z + _uAt[i] * rise, so each row across the
        /// ramp is level; the mesh, ring, interior points, elevated curves, centre line and landing
        /// midpoints are then rebuilt from those heights.
        /// </summary>
        public void ApplyHeights()
        {
            if (Mode == RampMode.Curve)
            {
                ApplyCurveHeights();
                Version++;
                return;
            }

            double rise = Landing2Z - Landing1Z;
            for (int i = 0; i <= _n; i++)
            {
                double z = Landing1Z + _uAt[i] * rise;
                for (int j = 0; j <= _m; j++)
                {
                    int k = Idx(i, j);
                    _grid[k] = new Point3d(_gx[k], _gy[k], z);
                    PreviewMesh.Vertices.SetVertex(k, _gx[k], _gy[k], z);
                }
            }
            // Normals are recomputed because the vertices moved.
            PreviewMesh.Normals.ComputeNormals();

            OuterRing = new Polyline(_ringIndices.Length + 1);
            foreach (int index in _ringIndices)
            {
                OuterRing.Add(_grid[index]);
            }
            // Repeats the first node so the polyline closes.
            OuterRing.Add(_grid[_ringIndices[0]]);

            InteriorPoints = new List<Point3d>(_interiorIndices.Length);
            foreach (int index in _interiorIndices)
            {
                InteriorPoints.Add(_grid[index]);
            }

            Landing1Curve = Geometry.ApplyZFromFractions(_landing1Template, null, Landing1Z, Landing1Z);
            Landing2Curve = Geometry.ApplyZFromFractions(_landing2Template, null, Landing2Z, Landing2Z);
            Edge1Curve = Geometry.ApplyZFromFractions(_edge1Template, _edge1F, Landing1Z, Landing2Z);
            Edge2Curve = Geometry.ApplyZFromFractions(_edge2Template, _edge2F, Landing1Z, Landing2Z);

            // Same midpoints as the plan centre line in BuildPlan, now carrying the row heights.
            Point3d[] rib = new Point3d[_n + 1];
            for (int i = 0; i <= _n; i++)
            {
                Point3d p = _grid[Idx(i, 0)];
                Point3d q = _grid[Idx(i, _m)];
                rib[i] = new Point3d((p.X + q.X) * 0.5, (p.Y + q.Y) * 0.5, (p.Z + q.Z) * 0.5);
            }
            CenterRibline = new PolylineCurve(rib);

            // Midpoint by length along each landing, or the edge 2 corner node when that landing
            // curve is null.
            Landing1Mid = MidOf(Landing1Curve, _grid[Idx(0, 0)]);
            Landing2Mid = MidOf(Landing2Curve, _grid[Idx(_n, 0)]);

            Version++;
        }

        /// <summary>
        /// When elevating fails, the handles and midpoints from the previous call are left as they
        /// were.
        /// </summary>
        private void ApplyCurveHeights()
        {
            CenterRibline = Geometry.ApplyZFromFractions(_curveTemplate, _curveF, Landing1Z, Landing2Z);
            if (CenterRibline == null)
            {
                return;
            }
            Landing1Mid = CenterRibline.PointAtStart;
            Landing2Mid = CenterRibline.PointAtEnd;
            BuildCurveHandles();
        }

        /// <summary>
        /// In curve mode the landing curves are end handles cut from the elevated curve. The handle
        /// fraction is the handle length over the run, clamped to 0.02 to 0.25: a 3 unit handle on
        /// a run of 30 gives 0.1, and on a run of 6 gives 0.5, clamped to 0.25.
        /// </summary>
        private void BuildCurveHandles()
        {
            Landing1Curve = null;
            Landing2Curve = null;
            if (CenterRibline == null)
            {
                return;
            }

            double handleLength;
            UI.Units.ConvertUnit(HandleLengthMeters, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out handleLength);
            if (!(handleLength > 0.0))
            {
                handleLength = HandleLengthMeters;
            }

            double fraction = PlanRunOfRibline > Tiny
                ? Math.Min(0.25, Math.Max(0.02, handleLength / PlanRunOfRibline))
                : 0.25;

            Interval domain = CenterRibline.Domain;
            bool useTable = _curveTable != null && _curveTable.IsValid;
            // Parameters are taken from the plan template's table and applied to CenterRibline.
            double tStart = useTable ? _curveTable.ParameterAt(fraction) : domain.ParameterAt(fraction);
            double tEnd = useTable ? _curveTable.ParameterAt(1.0 - fraction) : domain.ParameterAt(1.0 - fraction);

            Landing1Curve = CenterRibline.Trim(domain.T0, tStart);
            Landing2Curve = CenterRibline.Trim(tEnd, domain.T1);
        }

        private static Point3d MidOf(Curve curve, Point3d fallback)
        {
            if (curve == null)
            {
                return fallback;
            }
            double t;
            if (curve.NormalizedLengthParameter(0.5, out t))
            {
                return curve.PointAt(t);
            }
            return curve.PointAt(curve.Domain.Mid);
        }

        /// <summary>
        /// Area mode only: patches the grid control points against the joined elevated boundary and
        /// trims. If that fails, the closed outer ring and interior points go to the simple patch
        /// instead.
        /// </summary>
        public Brep CreateSurface()
        {
            if (Mode != RampMode.Area)
            {
                return null;
            }

            Curve boundary = BuildExactBoundaryLoop();
            if (boundary == null)
            {
                return null;
            }

            List<Point3d> controlPoints = BuildPatchControlPoints(PatchControlPointBudget);
            double deviation;
            Brep brep = Geometry.CreatePatchThenTrim(boundary, controlPoints, "ramp", out deviation);
            // The boundary loop is freshly built for this call and not used again.
            boundary.Dispose();

            if (brep == null || !brep.IsValid)
            {
                if (brep != null)
                {
                    brep.Dispose();
                }
                if (OuterRing != null && OuterRing.IsClosed)
                {
                    Rhino.RhinoApp.WriteLine("Welrolor_Ramp: falling back to the standard patch - the boundary may lose fine detail.");
                    return Geometry.CreateSimplePatch(OuterRing, InteriorPoints);
                }
                return null;
            }

            double tolerance = Tolerance > 0.0 ? Tolerance : 0.001;
            // The deviation is reported in debug mode, or whenever it exceeds ten times the
            // tolerance.
            if (RampDebug || deviation > tolerance * 10.0)
            {
                Rhino.RhinoApp.WriteLine("Welrolor_Ramp: trimmed edge is within " + deviation.ToString("0.#####", CultureInfo.InvariantCulture)
                    + " of the picked boundary in plan.");
            }
            return brep;
        }

        /// <summary>
        /// Joins whichever of the four elevated curves exist; the join has to give exactly one
        /// curve, and a gap is closed if it is within ten times the tolerance. Otherwise the ring
        /// polyline is used, or null when that is not closed.
        /// </summary>
        private Curve BuildExactBoundaryLoop()
        {
            double tolerance = Tolerance > 0.0 ? Tolerance : 0.001;

            List<Curve> pieces = new List<Curve>(4);
            if (Landing1Curve != null)
            {
                pieces.Add(Landing1Curve);
            }
            if (Edge1Curve != null)
            {
                pieces.Add(Edge1Curve);
            }
            if (Landing2Curve != null)
            {
                pieces.Add(Landing2Curve);
            }
            if (Edge2Curve != null)
            {
                pieces.Add(Edge2Curve);
            }

            if (pieces.Count > 1)
            {
                Curve[] joined = Curve.JoinCurves(pieces, Math.Max(tolerance * 2.0, Tiny));
                if (joined != null && joined.Length == 1 && joined[0] != null)
                {
                    Curve loop = joined[0];
                    if (!loop.IsClosed)
                    {
                        loop.MakeClosed(Math.Max(tolerance * 10.0, Tiny));
                    }
                    if (loop.IsClosed)
                    {
                        return loop;
                    }
                    loop.Dispose();
                }
            }

            if (OuterRing != null && OuterRing.IsClosed)
            {
                return OuterRing.ToNurbsCurve();
            }
            return null;
        }

        /// <summary>
        /// Thins the grid with one stride in both directions so the count stays near the budget,
        /// adding the last row and column when the stride skips them. Example: a 101 by 61 grid has
        /// 6161 nodes, which is more than 2500, so the factor is about 1.57 and the stride 2,
        /// giving 51 * 31 = 1581 points.
        /// </summary>
        private List<Point3d> BuildPatchControlPoints(int budget)
        {
            List<Point3d> points = new List<Point3d>();
            if (_grid == null)
            {
                return points;
            }
            if (budget < 64)
            {
                budget = 64;
            }

            int total = (_n + 1) * (_m + 1);
            double factor = total > budget ? Math.Sqrt((double)total / budget) : 1.0;
            int stepAlong = Math.Max(1, (int)Math.Ceiling(factor));
            int stepAcross = Math.Max(1, (int)Math.Ceiling(factor));

            for (int i = 0; i <= _n; i += stepAlong)
            {
                for (int j = 0; j <= _m; j += stepAcross)
                {
                    points.Add(_grid[Idx(i, j)]);
                }
                if (_m % stepAcross != 0)
                {
                    points.Add(_grid[Idx(i, _m)]);
                }
            }

            if (_n % stepAlong != 0)
            {
                for (int j = 0; j <= _m; j += stepAcross)
                {
                    points.Add(_grid[Idx(_n, j)]);
                }
                if (_m % stepAcross != 0)
                {
                    points.Add(_grid[Idx(_n, _m)]);
                }
            }
            return points;
        }

        /// <summary>
        /// Returns a copy, so changes to the result do not touch CenterRibline; null outside curve
        /// mode or before elevation succeeds.
        /// </summary>
        public Curve CreateRampedCurve()
        {
            if (Mode != RampMode.Curve || CenterRibline == null)
            {
                return null;
            }
            return CenterRibline.DuplicateCurve();
        }

        /// <summary>
        /// Expects a closed curve with domain [0,1]. Coinciding ends give null; a forward arc over
        /// the seam is built from the part after a and the part before b, joined and turned to
        /// start at a. If the join does not give one curve, only the tail is returned.
        /// </summary>
        public static Curve ForwardArc(Curve closed, double a, double b, double tol)
        {
            a = Wrap01(a);
            b = Wrap01(b);
            if (Math.Abs(b - a) < 1e-09)
            {
                return null;
            }
            if (b > a)
            {
                return closed.Trim(a, b);
            }

            Curve tail = 1.0 - a > 1e-09 ? closed.Trim(a, 1.0) : null;
            Curve head = b > 1e-09 ? closed.Trim(0.0, b) : null;
            if (tail == null)
            {
                return head;
            }
            if (head == null)
            {
                return tail;
            }

            Curve[] joined = Curve.JoinCurves(new Curve[] { tail, head }, Math.Max(tol, Tiny));
            if (joined != null && joined.Length == 1)
            {
                Curve arc = joined[0];
                Point3d start = closed.PointAt(a);
                if (arc.PointAtStart.DistanceTo(start) > arc.PointAtEnd.DistanceTo(start))
                {
                    arc.Reverse();
                }
                return arc;
            }
            return tail;
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Keeps digits and points, turns commas into points, accepts a minus only as the first
        /// kept character and drops everything else. Example: "-1,25 m" parses as -1.25, "12-3" as
        /// 123, and "1.234,5" becomes "1.234.5", which fails.
        /// </summary>
        public static bool TryParseNumber(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsDigit(ch) || ch == '.')
                {
                    sb.Append(ch);
                }
                else if (ch == '-' && sb.Length == 0)
                {
                    sb.Append(ch);
                }
                else if (ch == ',')
                {
                    sb.Append('.');
                }
            }

            string cleaned = sb.ToString();
            if (cleaned.Length == 0 || cleaned == "-" || cleaned == ".")
            {
                return false;
            }
            return double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Rounds to three places, then prints two decimals with an explicit sign: 2.5 gives
        /// "+2.50", and -0.004 gives "-0.00".
        /// </summary>
        public static string FormatElevation(double z)
        {
            double rounded = Math.Round(z, 3);
            return (rounded >= 0.0 ? "+" : "-") + Math.Abs(rounded).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
