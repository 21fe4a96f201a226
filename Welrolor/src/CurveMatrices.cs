/*
 * Keeps the editable shape of one feature's curve in two linked forms. One is a jagged array of
 * points, where each row is a run of points and neighbouring rows share their joining point as a
 * kink. The other is a list of slope segments that split the curve's 0–1 parameter range into
 * intervals, each with a slope. Point edits rewrite the array and go through UpdateMasterCurve,
 * which rebuilds MasterCurve and its parameter list. Slope edits go through
 * OnDynamicUpdateSlopeSegments, which rebuilds only the changed intervals, caches the result until
 * Rhino's next Idle event, joins it into ParentFeatureBase.ModifiedCurve and then calls
 * ReloadDisplay to drop each array point vertically onto that curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Display;
using Rhino.UI;
using System.Windows.Forms;
using System.Data;
using Eto.Forms;
using System.Timers;
using Grasshopper;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor
{
    /// <summary>
    /// Curves built or read here have their domain reset to 0–1 before use, so every stored
    /// interval and parameter is a normalized position along the curve; on a closed curve both 0
    /// and 1 mean the seam, and several methods swap one for the other.
    /// </summary>
    public class CurveMatrices
    {
        /// <summary>
        /// Both filling constructors and UpdateMasterCurve set its domain to 0–1. UpdateMasterCurve
        /// replaces the object rather than editing it, so slope segments built earlier keep the old
        /// curve until UpdateSlopeSegments points them at the new one.
        /// </summary>
        public Curve MasterCurve { get; set; }                 // the master curve generating all attached custom curve normal vector
        public FeatureBase ParentFeatureBase;                   // this variable is set and used is curve control only,
        /// <summary>
        /// When not null it is used in place of SlopeSegments by CreateDisplayCurve, ReloadDisplay,
        /// UpdateSlopeSegments and the domain updaters. OnDynamicUpdateSlopeSegments fills it, and
        /// the copy constructor does not carry it over.
        /// </summary>
        public SlopeSegment[] SlopeSegmentsModified;                   // this variable is set and used is curve control only,

        // Greville matrix actual generating master curve - it is also directly control by grasshopper matrix component - 
        // when this is not set, master curve actually equals to original attached curve.
        public Point3d[][] GrevilleMatrixOriginal { get; set; }            // use this to find modified curve, based on the greville matrix
        /// <summary>
        /// A point adds a value only when its closest point on MasterCurve lies within 0.0001, so
        /// the list can be shorter than the point count and its indexes need not match array
        /// positions.
        /// </summary>
        public List<double> GrevilleParameters { get; set; }                // generated from greville matrix and master curve for all entity curves to map their tangent unit vector

        /// <summary>
        /// ReloadDisplay() resets it to a clone of GrevilleMatrixOriginal and then moves each point
        /// onto the displayed curve. The copy constructor clones it row by row, so it must not be
        /// null there.
        /// </summary>
        public Point3d[][] GrevilleMatrixOriginalDisplay { get; set; }       // this one is for displaying purpose that is used after Welrolor UI cof greville matrix,
                                                                              // when it is not set greville matrix original and display are the same
        public Interval[] DisplaySegmentIntervals { get; set; }                 // this is also for display purpose            
        /// <summary>
        /// Consecutive entries share their boundary: Init_SlopeSegments builds them from
        /// consecutive break parameters, and the domain updaters set each new start as the previous
        /// segment's end.
        /// </summary>
        public SlopeSegment[] SlopeSegments { get; set; }              // for table panel tp input slope and also drive curve display
        
        /// <summary>
        /// Rebuilt by ReloadDisplay(): each slope segment's stretch of the displayed curve is cut
        /// again at the display interval ends that fall strictly inside it, so these pieces also
        /// break at the array points.
        /// </summary>
        public List<Curve> SlopeSegmentsHighRes { get; set; }                  // a highres version of slope segment - for grasshopper input and FH tool

        /// <summary>
        /// When false, CreateDisplayCurve ignores the slope segments and returns a copy of
        /// MasterCurve. InsertDomain, OnDynamicUpdateSlopeSegments and UpdateSlopes switch it back
        /// on.
        /// </summary>
        public bool SlopeSegmentsDriveDisplayCurve { get; set; } = true;
        /// <summary>
        /// Entry 0 is the {row, index} of the existing point under the cursor, read by RemovePoint,
        /// ReplaceCPWithKink and ReplaceKinkWithCP. Entry 1 is the {row, index} where AddCP and
        /// AddKink insert a new point.
        /// </summary>
        public int[][] HoveredAddress;      // rest after curve control

        // cacah for dynamic draw
        private bool _dynamicRunning = false;
        /// <summary>
        /// These cache fields hold the last result of OnDynamicUpdateSlopeSegments and live only
        /// until the next Rhino Idle event, when ClearCach empties them. While they are set, a call
        /// with no changed interval or slope returns at once and unchanged segments are taken from
        /// the cache.
        /// </summary>
        private Interval[] _intervalsCached;
        private double[] _slopesCached;
        private Curve[] _segmentsCached;
        private double _zDeltaCached = 0;
        public CurveMatrices()
        {

        }
        /// <summary>
        /// Copies the source's state: MasterCurve is duplicated and renormalized, and each array
        /// row is cloned. Point3d is a value type, so a cloned row holds independent points. The
        /// DisplaySegmentIntervals array is shared, and the high-res list is new but holds the same
        /// curve objects. The source's two arrays and high-res list must not be null, because
        /// Select and the List constructor throw ArgumentNullException on null.
        /// </summary>
        public CurveMatrices(CurveMatrices cm)
        {
            this.ParentFeatureBase = cm.ParentFeatureBase;
            this.MasterCurve = cm.MasterCurve.DuplicateCurve();
            this.MasterCurve.Domain = new Interval(0, 1);
            this.DisplaySegmentIntervals = cm.DisplaySegmentIntervals;

            this.GrevilleMatrixOriginal = cm.GrevilleMatrixOriginal.Select(x => x.Clone() as Point3d[]).ToArray();
            this.GrevilleMatrixOriginalDisplay = cm.GrevilleMatrixOriginalDisplay.Select(x => x.Clone() as Point3d[]).ToArray();
            // Has to run after MasterCurve and GrevilleMatrixOriginal are set, since it projects
            // the array onto the curve.
            UpdateGrevilleParameters();
            if (cm.SlopeSegments != null)
            {
                this.SlopeSegments = cm.SlopeSegments.Select(x => new SlopeSegment(x)).ToArray();
            }
            if(cm.HoveredAddress != null)
            {
                this.HoveredAddress = cm.HoveredAddress.Select(x => x.Clone() as int[]).ToArray();
            }
            this.SlopeSegmentsHighRes = new List<Curve>(cm.SlopeSegmentsHighRes);
           
        }
        /// <summary>
        /// Builds everything from the feature's custom curve: the point array, a normalized
        /// duplicate as MasterCurve, the parameter list, initial slope segments and a full display
        /// reload. The order matters because ReloadDisplay reads ParentFeatureBase and
        /// SlopeSegments, so both must be set first.
        /// </summary>
        public CurveMatrices(FeatureBase featureBase)
        {
            GrevilleMatrixOriginal = Geometry.RecalculateGrevilleMatrix(featureBase.CustomCurve.CurveGeometry);
            ParentFeatureBase = featureBase;

            MasterCurve = ParentFeatureBase.CustomCurve.CurveGeometry.DuplicateCurve();
            MasterCurve.Domain = new Interval(0, 1);

            UpdateGrevilleParameters();
            // Passing false cuts only where the slope changes by more than 0.001.
            // Init_SlopeSegments also resets the feature curve's own domain to 0–1.
            SlopeSegments = Init_SlopeSegments(ParentFeatureBase.CustomCurve, false);
            ReloadDisplay();
        }

        /// <summary>
        /// Moves the master curve and the point array, then each slope segment's curve in place.
        /// Each slope is recomputed afterwards because transforms such as rotations change rise
        /// over run. The display array and SlopeSegmentsModified are left as they are until the
        /// next reload.
        /// </summary>
        public void OnTransform(Transform transform)
        {
            TransformMasterCurve(transform);
            foreach (var slopeSeg in SlopeSegments)
            {
                slopeSeg.Segment.Transform(transform);
                slopeSeg.Slope = Sketching.CalculateSlope(slopeSeg.Segment);
            }
        }
        /// <summary>
        /// Each array element is changed in place: calling Transform on
        /// GrevilleMatrixOriginal[i][j] mutates the stored Point3d because an array element is a
        /// variable, while a List indexer would hand back a copy. The parameters are refreshed
        /// afterwards because the curve has moved.
        /// </summary>
        public void TransformMasterCurve(Transform xf)
        {
            MasterCurve.Transform(xf);
            for (int i = 0; i < GrevilleMatrixOriginal.Length; i++)
            {
                for (int j = 0; j < GrevilleMatrixOriginal[i].Length; j++)
                {
                    GrevilleMatrixOriginal[i][j].Transform(xf);
                }
            }
            UpdateGrevilleParameters();
        }
        /// <summary>
        /// Always returns a new curve, never MasterCurve itself. It passes the full 0–1 range as
        /// the changing interval, so every segment is rebuilt. If building fails it falls back to a
        /// copy of MasterCurve. For an open curve, only the first curve that JoinCurves returns is
        /// used.
        /// </summary>
        public Curve CreateDisplayCurve()
        {
            if(!SlopeSegmentsDriveDisplayCurve)
            {
                return MasterCurve.DuplicateCurve() ;
            }
            SlopeSegment[] si = SlopeSegmentsModified ?? SlopeSegments;
            var intervals = si.Select(i => i.DomainAtParentCurve).ToArray();
            var slopes = si.Select(i => i.Slope).ToArray();

            Curve[] segments;
            double zDelta;


            if (!Sketching.CreateCurveBasedOnSlopeSegments(MasterCurve, ParentFeatureBase, intervals, slopes, new Interval(0, 1),  out segments, out zDelta))
                return MasterCurve.DuplicateCurve();
            if (MasterCurve.IsClosed)
            {
                return Sketching.JoinToFormClosedCurve(segments.ToList());
            }
            return Curve.JoinCurves(segments)[0];

        }
        /// <summary>
        /// Partial display refresh. A display point is kept when it still lies within 0.1 of the
        /// displayed curve and its parameter is outside affectInterval. Otherwise the original
        /// point is dropped along Z onto the curve. For example, with affectInterval 0.3–0.6, a
        /// point at 0.45 is re-projected and one at 0.8 is kept. A point whose vertical line misses
        /// the curve adds no parameter at all.
        /// </summary>
        public void ReloadDisplay(Interval affectInterval)
        {
            var greville_parameters = new List<double>();
            var domains =new List<Interval>();
            int n = 0;
            var displayCrv = ParentFeatureBase.ModifiedCurve ?? ParentFeatureBase.CustomCurve.CurveGeometry.DuplicateCurve();
            displayCrv.Domain = new Interval(0, 1);

            // check if greville matrix is the same
            if(!Sketching.CheckIfMatricesAreTheSame(GrevilleMatrixOriginal, GrevilleMatrixOriginalDisplay))
            {
                GrevilleMatrixOriginalDisplay = GrevilleMatrixOriginal.Select(x => x.Clone() as Point3d[]).ToArray();
            }

            for (int i = 0; i < GrevilleMatrixOriginal.Length; i++)
            {

                for (int j = 0; j < GrevilleMatrixOriginal[i].Length; j++)
                {
                    double param;
                    
                    // The || short-circuits, so affectInterval is tested only after a successful
                    // closest-point lookup. A failed lookup always leads to re-projection, which
                    // overwrites param.
                    if (!displayCrv.ClosestPoint(GrevilleMatrixOriginalDisplay[i][j], out param, 0.1) || affectInterval.IncludesParameter(param))
                    {
                        var ln = new Line(GrevilleMatrixOriginal[i][j], new Vector3d(0, 0, -1));
                        var intersections = Intersection.CurveLine(displayCrv, ln, 0.01, 0.01);

                        // use axis intersection
                        if (intersections.Count == 0)
                            continue;
                        GrevilleMatrixOriginalDisplay[i][j] = intersections[0].PointA;
                        param = intersections[0].ParameterA;
                    }

                    // On a closed curve the seam is both 0 and 1; any point after the first that
                    // lands on 0 is treated as 1.
                    if (displayCrv.IsClosed && param == 0 && j != 0) {
                        param = 1;
                    }
                    // Parameters are compared by exact equality. A kink point appears twice, at
                    // the end of one row and the start of the next, and lands on the same
                    // parameter, so its second copy adds nothing. Each new parameter closes an
                    // interval with the previous one: 0, 0.3, 0.3, 0.7, 1 gives [0,0.3], [0.3,0.7]
                    // and [0.7,1].
                    if (!greville_parameters.Contains(param))
                    {
                        if (n > 0)
                        {
                            domains.Add(new Interval(greville_parameters[n - 1], param));
                        }
                        ++n;
                        greville_parameters.Add(param);
                    }
                }
            }
            // Unlike ReloadDisplay(), this overload stores the intervals even when none were found
            // and leaves SlopeSegmentsHighRes as it was.
            DisplaySegmentIntervals = domains.ToArray();
        }
        /// <summary>
        /// Full display refresh. It resets the display array, re-projects every point along Z onto
        /// ModifiedCurve (or a copy of the custom curve), rebuilds the intervals and then rebuilds
        /// the high-res pieces from the current slope segments. The constructor calls it, and so
        /// does OnDynamicUpdateSlopeSegments when accurate is true.
        /// </summary>
        public void ReloadDisplay()
        {
           
            GrevilleMatrixOriginalDisplay = GrevilleMatrixOriginal.Select(x =>x.Clone() as Point3d[] ).ToArray();
            var displayCrv = ParentFeatureBase.ModifiedCurve ?? ParentFeatureBase.CustomCurve.CurveGeometry.DuplicateCurve();
            displayCrv.Domain = new Interval(0, 1);
            var greville_parameters = new List<double>();
            var domains  = new List<Interval>();
            int n = 0;
            var skipped = new List<Point3d>();
            for (int i = 0; i < GrevilleMatrixOriginal.Length; i++)
            {
                for (int j = 0; j < GrevilleMatrixOriginal[i].Length; j++)
                {
                    var ln = new Line(GrevilleMatrixOriginal[i][j], new Vector3d(0, 0, -1));
                    var intersections = Intersection.CurveLine(displayCrv, ln, 0.01, 0.1);

                    // use axis intersection
                    if (intersections.Count == 0)
                        continue;
                    var count = 0;
                    var flatPoint = new Point3d(GrevilleMatrixOriginal[i][j]);
                    var transform = Transform.PlanarProjection(Plane.WorldXY);
                    flatPoint.Transform(transform);


                    // When the vertical line crosses the curve twice, the first point at a given
                    // plan position takes intersections[0] and its flattened position is recorded.
                    // A later point at the same plan position, with squared distance under
                    // 0.00001, takes intersections[1] and consumes the most recent matching
                    // record, so the two points land on different crossings.
                    if(intersections.Count == 2)
                    {
                        for(int k = skipped.Count-1;k>=0;--k)
                        {
                            if(skipped[k].DistanceToSquared(flatPoint) < 0.00001)
                            {
                                count = 1;
                                skipped.RemoveAt(k);
                                break;
                            }
                        }
                    }
                    GrevilleMatrixOriginalDisplay[i][j] = intersections[count].PointA;
                    var param = intersections[count].ParameterA;

                    if (displayCrv.IsClosed && param == 0 && j != 0) {
                        param = 1;
                    }
                    if (!greville_parameters.Contains(param))
                    {
                        if (n > 0)
                        {
                            domains.Add(new Interval(greville_parameters[n - 1], param));
                        }
                        ++n;
                        greville_parameters.Add(param);
                        // A position is recorded only when its parameter was new, so a repeated
                        // point that maps to an existing parameter leaves no record.
                        if (intersections.Count == 2)
                        {
                            
                            skipped.Add(flatPoint);
                        }
                    }
                    
                }
            }
            // Returns before storing anything when no interval was found. The previous
            // DisplaySegmentIntervals and SlopeSegmentsHighRes stay, though the display array has
            // already been reset and partly refilled.
            if (greville_parameters.Count == 0 || domains.Count==0) return;
            DisplaySegmentIntervals = domains.ToArray();    // temporary set - until call upper level methods 

            // Interior break parameters are the ends of all intervals except the last, which is
            // the curve end. For [0,0.3], [0.3,0.7] and [0.7,1] this gives 0.3 and 0.7.
            var prams = DisplaySegmentIntervals.Select(x=>x.T1).ToList();
            prams.RemoveAt(DisplaySegmentIntervals.Length - 1);

            var si = SlopeSegmentsModified ?? SlopeSegments;
            SlopeSegmentsHighRes = new List<Curve>();
            for (int i = 0; i < si.Length; i++)
            {
                // A segment without a curve contributes no high-res pieces.
                if(si[i].Segment != null)
                {
                    var pt0 = si[i].Segment.PointAtStart;
                    var pt1 = si[i].Segment.PointAtEnd;
                    displayCrv.ClosestPoint(pt0, out double t0, 0.01);
                    displayCrv.ClosestPoint(pt1, out double t1, 0.01);
                    // Seam handling on a closed curve: an end found at 0 means the segment runs up
                    // to the seam, so it becomes 1, and a start found at 1 means it begins at the
                    // seam, so it becomes 0.
                    if (t1 < 0.00000000001)
                    {
                        t1 = 1;
                    }
                    if(t0 > 1-0.0000000001)
                    {
                        t0 = 0;
                    }
                    var crvInterval = new Interval(t0, t1);
                    // Breaks are compared at four decimals and must lie strictly inside (true
                    // excludes the ends), so an end of the segment is not added again. For a
                    // segment from 0.2 to 0.8 with breaks 0.3 and 0.7, the cut list is 0.2, 0.8,
                    // 0.3, 0.7, using the unrounded values.
                    var t0t1 = new Interval(Math.Round(t0, 4), Math.Round(t1, 4));
                    var curveParams = new List<double> {crvInterval.T0, crvInterval.T1};
                    for (int j = 0; j < prams.Count; j++)
                    {
                        var gvp = Math.Round(prams[j], 4);
                        if (t0t1.IncludesParameter(gvp,true))
                        {
                            curveParams.Add( prams[j]);
                        }
                    }
                    var segments = Sketching.SubCurve(displayCrv, curveParams);
                    SlopeSegmentsHighRes.AddRange(segments);
                }

            }
        }
        // some old operations
        public double ParamAtMasterCurve(Point3d pt)
        {
            // Returns the MasterCurve parameter of the first crossing of a vertical line through
            // pt, or -1 when there is none. Because MasterCurve's domain is 0–1, -1 cannot be a
            // real result.
            double z1 = -1;
            var axis = new Line(pt, new Vector3d(0, 0, -1));
            var intersections = Intersection.CurveLine(MasterCurve, axis, 0.1, 0.1);
            if (intersections.Count > 0)
            {
                return intersections[0].ParameterA;
            }
            return z1;
        }
        /// <summary>
        /// Works from SlopeSegments, not the modified copy. A zero-length domain returns after the
        /// drive flag has already been switched on. Sketching.InsertDomain rewrites the interval
        /// and slope lists by ref. The result goes through a dynamic update with a full reload, and
        /// the new interval is then marked as hovered in SlopeSegmentsModified.
        /// </summary>
        public void InsertDomain(Curve displayCrv, Interval domain, double slope)
        {
            SlopeSegmentsDriveDisplayCurve = true;


            var intervals = SlopeSegments.Select(i => i.DomainAtParentCurve).ToList();
            var slopes = SlopeSegments.Select(i => i.Slope).ToList();

            if (domain.T0 == domain.T1) return;

            Sketching.InsertDomain(domain, slope, ref intervals, ref slopes);

            OnDynamicUpdateSlopeSegments(displayCrv, intervals.ToArray(), slopes.ToArray(), true);
            SetHoverToSlopeSegment(domain);
        }
        /// <summary>
        /// Matches a segment whose domain equals the given one exactly, in either direction, since
        /// a domain may arrive with T0 and T1 swapped. Only the first match is marked. Other
        /// Hovered flags are left unchanged, and nothing happens when SlopeSegmentsModified is
        /// null.
        /// </summary>
        public void SetHoverToSlopeSegment(Interval domain)
        {
            
            if (SlopeSegmentsModified != null)
            {
                var domain_reverse = new Interval(domain);
                domain_reverse.Swap();

                var sl = SlopeSegmentsModified.Where(i =>
                            i.DomainAtParentCurve == domain ||
                            i.DomainAtParentCurve == domain_reverse).FirstOrDefault();
                if (sl != null)
                    sl.Hovered = true;
            }
            
        }
        /// <summary>
        /// addresses[k] is a {row, index} pair and pts_to_replace[k] is its new point, so the
        /// second array must be at least as long. The array is passed by ref and reassigned in case
        /// the helper hands back a different array. The master curve is rebuilt once after all
        /// replacements; the display array and slope segments are not touched.
        /// </summary>
        public void UpdateMatrix(int[][] addresses, Point3d[] pts_to_replace)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                var pt = new Point3d(pts_to_replace[i]);
                var matrix = GrevilleMatrixOriginal;
                Sketching.ReplacePointInMatrix(ref matrix, addresses[i][0], addresses[i][1], pt);
                GrevilleMatrixOriginal = matrix;
            }
            UpdateMasterCurve();

        }
        /// <summary>
        /// Every point-array edit except ReplaceKinkWithCP ends here. The domain is normalized
        /// before the parameters are refreshed, so they fall in 0–1.
        /// </summary>
        public void UpdateMasterCurve()
        {
            MasterCurve = Sketching.CreateShapeCurveFromGrevilleMatrix(GrevilleMatrixOriginal);
            MasterCurve.Domain = new Interval(0, 1);
            UpdateGrevilleParameters();
        }

        private void UpdateGrevilleParameters()
        {
            GrevilleParameters = new List<double>();
            for (int i = 0; i < GrevilleMatrixOriginal.Length; i++)
            {
                for (int j = 0; j < GrevilleMatrixOriginal[i].Length; j++)
                {
                    var pt = GrevilleMatrixOriginal[i][j];
                    double param;
                    if (MasterCurve.ClosestPoint(pt, out param, 0.0001))
                    {
                        GrevilleParameters.Add(param);
                    }
                }
            }
        }
        /// <summary>
        /// domains and slopes run in parallel, and slopes needs at least domains.Count entries. New
        /// SlopeSegment objects are built on MasterCurve and written into SlopeSegmentsModified
        /// when it is set, otherwise into SlopeSegments. The previous objects, including their
        /// Hovered flags, are dropped; si is only a staging array.
        /// </summary>
        public void UpdateSlopeSegmentsWithDomainsAndSlopes(List<Interval> domains, List<double> slopes)
        {
            var si = new SlopeSegment[domains.Count];
            if (SlopeSegmentsModified != null)
            {
                SlopeSegmentsModified = new SlopeSegment[domains.Count];
            }
            else
            {
                SlopeSegments = new SlopeSegment[domains.Count];
            }

            for (int i = 0; i < domains.Count; i++)
            {
                si[i] = new SlopeSegment(MasterCurve, domains[i], slopes[i]);
                if (SlopeSegmentsModified != null)
                {
                    SlopeSegmentsModified[i] = si[i];
                }
                else
                {
                    SlopeSegments[i] = si[i];
                }
            }
        }

        /// <summary>
        /// Turns rises into slopes as rise divided by run: a rise of 2 over a run of 8 gives 0.25.
        /// A count mismatch changes nothing, and a zero run yields infinity or NaN by double
        /// division rather than an exception. Only SlopeSegments is touched and no segment curve is
        /// rebuilt.
        /// </summary>
        public void UpdateSlopeSegmentsSlope(List<double> rise_o)
        {

            // rise / run => tan
            // rise = tan * run
            if (SlopeSegments.Length != rise_o.Count) return;
            for (int i = 0; i < SlopeSegments.Length; i++)
            {


                var run = SlopeSegments[i].GetSegmentRun();
                SlopeSegments[i].Slope = rise_o[i] / run;
            }


        }
        /// <summary>
        /// Moves slope segment starts to given positions. ts[i] is a fraction, from 0 to 1, of arc
        /// length within the span between one array point and the next that holds segment i's
        /// start, and -1 marks an entry as done. The walk goes span by span from address {0,0}
        /// until the addresses run out or every entry is -1, and then the segments are rebuilt.
        /// </summary>
        public void UpdateSlopeSegmentsDomains(List<double> t0s_of_SlopeSegmentsDomain)
        {
            var transform = Transform.PlanarProjection(Plane.WorldXY);
            var si = SlopeSegmentsModified ?? SlopeSegments;

            // create segments if not exists
            foreach (SlopeSegment slopeSegment in si)
            {
                // A segment without a curve is rebuilt from ModifiedCurve. If there is no
                // ModifiedCurve, the method returns with no domain changed, though segments
                // already rebuilt keep their new curves.
                if (slopeSegment.Segment == null)
                {
                    if(ParentFeatureBase.ModifiedCurve != null)
                    {
                        slopeSegment.UpdateSegmentWithNewCurve(ParentFeatureBase.ModifiedCurve);
                    }
                    else
                    {
                        return;
                    }
                }
                
            }

            var length = si[0].Segment.GetLength();

            var domains = si.Select(i => i.DomainAtParentCurve).ToList();
            var slopes = si.Select(i => i.Slope).ToList();
            var currentAddress = new int[] {0, 0};
            // Copied so the caller's list is not consumed by the -1 marks.
            var ts = new List<double>(t0s_of_SlopeSegmentsDomain);

            SnapSlopeSegmentIntervalToGivenLengthParameters(currentAddress, ref ts,ref si,ref domains);
            while (Sketching.FindMatrixNextAddress(GrevilleMatrixOriginal, currentAddress, out int[] nextAddress))
            {
                currentAddress = nextAddress;
                SnapSlopeSegmentIntervalToGivenLengthParameters(currentAddress, ref ts, ref si, ref domains);
                if (!ts.Any(x => x != -1 )) break;
            }
            UpdateSlopeSegmentsWithDomainsAndSlopes(domains, slopes);

            return;


        }
        /// <summary>
        /// Same walk, used while the point at skip_address is being edited and the display and
        /// original arrays may differ. At that address, distinct point counts decide: equal counts
        /// mean collapsed, more display points mean merged (the display address moves ahead), and
        /// fewer mean the original address skips one. The flags are never reset, so every later
        /// span uses the shifted display addressing. original_crv's domain is normalized in place
        /// on each pass.
        /// </summary>
        public void UpdateSlopeSegmentsDomains(Curve original_crv, List<double> t0s_of_SlopeSegmentsDomain, int[] skip_address)
        {

            var transform = Transform.PlanarProjection(Plane.WorldXY);
            var si = SlopeSegmentsModified ?? SlopeSegments;
            var length = si[0].Segment.GetLength();

            var domains = si.Select(i => i.DomainAtParentCurve).ToList();
            var slopes = si.Select(i => i.Slope).ToList();
            var currentAddress = new int[2] { 0, 0 };
            // Starts at {0,0} and advances one step per loop pass, in step with the original
            // address.
            var currentDisplayAddress = new int[2];
            var ts = new List<double>(t0s_of_SlopeSegmentsDomain);

            SnapSlopeSegmentIntervalToGivenLengthParameters(currentAddress, ref ts, ref si, ref domains);

            var modified = false;
            var collapsed = false;
            var merged = false;
            while (Sketching.FindMatrixNextAddress(GrevilleMatrixOriginal, currentAddress, out currentAddress))
            {
                Sketching.FindMatrixNextAddress(GrevilleMatrixOriginalDisplay, currentDisplayAddress, out currentDisplayAddress);
                if (currentAddress[0] == skip_address[0] && currentAddress[1] == skip_address[1])
                {

                    // Distinct uses Point3d value equality, so a kink point stored twice counts
                    // once.
                    var displayPointCount = GrevilleMatrixOriginalDisplay.
                                    SelectMany(x => x).Distinct().Count();
                    var originalPointCount = GrevilleMatrixOriginal.
                                    SelectMany(x => x).Distinct().Count();

                    if (displayPointCount == originalPointCount)
                    {
                        collapsed = true;
                    }
                    else
                    {
                        merged = displayPointCount > originalPointCount;
                        Sketching.FindMatrixNextAddress(GrevilleMatrixOriginalDisplay, currentAddress,out currentDisplayAddress);
                        if (!merged)
                        {
                            Sketching.FindMatrixNextAddress(GrevilleMatrixOriginal, currentAddress, out currentAddress);
                        }

                        modified = true;
                    }
                }

                original_crv.Domain = new Interval(0, 1);
                var address_display_L = currentAddress[0];
                var address_display_LL = currentAddress[1];


                // The span's right end is the next original point; when there is none, the walk
                // ends.
                if (!Sketching.FindMatrixNextAddress(GrevilleMatrixOriginal, currentAddress, out int[] address_display_R_)) break;
                var relaxed_t0 = 0.0;
                var relaxed_t1 = 1.0;

                // The display points that bound the relaxed interval depend on the case. Merged
                // uses the current display address and its successor. Fewer points uses the
                // previous display address and the one after it. Collapsed uses the current
                // display address and its successor. Untouched spans use the original address's
                // display successor.
                if (modified)
                {
                    if (merged)
                    {
                        Sketching.FindMatrixNextAddress(GrevilleMatrixOriginalDisplay, currentDisplayAddress, out int[] address_display_R);
                        original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[currentDisplayAddress[0]][currentDisplayAddress[1]], out relaxed_t0, 0.0001);
                        original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[address_display_R[0]][address_display_R[1]], out relaxed_t1, 0.0001);
                    }
                    else
                    {
                        Sketching.FindMatrixPreviousAddress(GrevilleMatrixOriginalDisplay, currentDisplayAddress, out int[] address_display_L_);
                        Sketching.FindMatrixNextAddress(GrevilleMatrixOriginalDisplay, address_display_L_, out int[] address_display_R);
                        original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[address_display_L_[0]][address_display_L_[1]], out relaxed_t0, 0.0001);
                        original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[address_display_R[0]][address_display_R[1]], out relaxed_t1, 0.0001);
                    }
                }
                else if (collapsed)
                {
                    Sketching.FindMatrixNextAddress(GrevilleMatrixOriginalDisplay, currentDisplayAddress, out int[] address_display_R0);
                    original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[currentDisplayAddress[0]][currentDisplayAddress[1]], out relaxed_t0, 0.0001);
                    original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[address_display_R0[0]][address_display_R0[1]], out relaxed_t1, 0.0001);
                }
                else
                {
                    Sketching.FindMatrixNextAddress(GrevilleMatrixOriginalDisplay, currentAddress, out int[] address_display_R0);
                    original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[address_display_L][address_display_LL], out relaxed_t0, 0.0001);
                    original_crv.ClosestPoint(GrevilleMatrixOriginalDisplay[address_display_R0[0]][address_display_R0[1]], out relaxed_t1, 0.0001);
                }

                MasterCurve.ClosestPoint(GrevilleMatrixOriginal[address_display_L][address_display_LL], out double param_t0, 0.0001);
                MasterCurve.ClosestPoint(GrevilleMatrixOriginal[address_display_R_[0]][address_display_R_[1]], out double param_t1, 0.0001);
                // Seam handling: a start at 1 becomes 0 and an end at 0 becomes 1, so a closed
                // curve's last span from 0.8 to the seam reads 0.8–1.
                if (relaxed_t0 == 1) relaxed_t0 = 0;
                if (relaxed_t1 == 0) relaxed_t1 = 1;
                if (param_t0 == 1) param_t0 = 0;
                if (param_t1 == 0) param_t1 = 1;

                // The relaxed interval is rounded to 8 decimals so it matches the rounded start
                // parameters. The ts fractions are measured along slicedCrv, the MasterCurve piece
                // of the span.
                var relaxedInterval = new Interval(Math.Round(relaxed_t0, 8), Math.Round(relaxed_t1, 8));
                var segIterval = new Interval(param_t0, param_t1);
                var slicedCrv = Sketching.SubCurve(MasterCurve, segIterval);
                slicedCrv.Domain = new Interval(0, 1);

                for (int i = 0; i < si.Length; i++)
                {
                    if (ts[i] >= 0)
                    {
                        var start = si[i].Segment.PointAtStart;
                        if (original_crv.ClosestPoint(start, out double startParam, 0.001) )
                        {
                            // Segments are scanned in order along the curve, so the first start
                            // past the span's end stops the scan for this span.
                            if (Math.Round(startParam, 8) > relaxedInterval.T1)
                            {
                                break;
                            }
                            
                            // A fraction of 1 puts the start at the span's end, which is handled
                            // as fraction 0 of the next span. The scan stops here unless merged is
                            // set and the start equals the span's start exactly, in which case it
                            // is placed now at fraction 0.
                            if (ts[i] == 1)
                            {
                                ts[i] = 0;
                                if (!merged || relaxedInterval.T0 != Math.Round(startParam, 8))
                                {
                                    break;
                                }
                            }

                            // Example: for a span from 0.2 to 0.5 on MasterCurve and ts 0.5, the
                            // point at half the piece's length gives parameter t. That t becomes
                            // segment i's start and segment i-1's end, so the two stay joined.
                            if (relaxedInterval.IncludesParameter(Math.Round(startParam, 8)))
                            {
                                var ptu = slicedCrv.PointAtNormalizedLength(ts[i]);
                                MasterCurve.ClosestPoint(ptu, out double t, 0.0001);
                                var tmp = domains[i];
                                tmp.T0 = t;
                                domains[i] = tmp;

                                ts[i] = -1;
                                if (i > 0)
                                {
                                    var tmpprev = domains[i - 1];
                                    tmpprev.T1 = t;
                                    domains[i - 1] = tmpprev;
                                }
                            }
                        }
                    }
                }

                if (!ts.Any(x => x != -1)) break;
            }
            UpdateSlopeSegmentsWithDomainsAndSlopes(domains, slopes);
        }
        /// <summary>
        /// Handles one span of the walk, from address to its successor, changing ts and domains by
        /// ref. It reads ModifiedCurve or the custom curve and normalizes that curve's domain in
        /// place. At the last address there is no successor and it returns unchanged.
        /// </summary>
        private void SnapSlopeSegmentIntervalToGivenLengthParameters(int[] address, ref List<double> ts, ref SlopeSegment[] ss, ref List<Interval> domains)
        {
            
            var orignal_geometry = ParentFeatureBase.ModifiedCurve ?? ParentFeatureBase.CustomCurve.CurveGeometry;

            orignal_geometry.Domain = new Interval(0, 1);
            var address_display_L = address[0];
            var address_display_LL = address[1];


            if (!Sketching.FindMatrixNextAddress(GrevilleMatrixOriginal, address, out int[] addressDisplayR)) return;

            // Reads the display array at the same address as the original, so both arrays must
            // share their addressing up to here.
            Sketching.FindMatrixNextAddress(GrevilleMatrixOriginalDisplay, address, out int[] addressDisplayRR);

            orignal_geometry.ClosestPoint(GrevilleMatrixOriginalDisplay[address_display_L][address_display_LL], out double relaxed_t0, 0.0001);
            orignal_geometry.ClosestPoint(GrevilleMatrixOriginalDisplay[addressDisplayRR[0]][addressDisplayRR[1]], out double relaxed_t1, 0.0001);

            MasterCurve.ClosestPoint(GrevilleMatrixOriginal[address_display_L][address_display_LL], out double param_t0, 0.0001);
            MasterCurve.ClosestPoint(GrevilleMatrixOriginal[addressDisplayR[0]][addressDisplayR[1]], out double param_t1, 0.0001);
            if (relaxed_t0 == 1) relaxed_t0 = 0;
            if (relaxed_t1 == 0) relaxed_t1 = 1;
            if (param_t0 == 1) param_t0 = 0;
            if (param_t1 == 0) param_t1 = 1;

            var relaxedInterval = new Interval(Math.Round(relaxed_t0, 8), Math.Round(relaxed_t1, 8));
            var segIterval = new Interval(param_t0, param_t1);
            var slicedCrv = Sketching.SubCurve(MasterCurve, segIterval);
            slicedCrv.Domain = new Interval(0, 1);

            for (int i = 0; i < ss.Length; i++)
            {

                if (ts[i] >= 0)
                {
                    var start = ss[i].Segment.PointAtStart;
                    if (orignal_geometry.ClosestPoint(start, out double startParam, 0.001))
                    {
                        // On the first span, a start found at 1 is the seam of a closed curve and
                        // is counted as 0 so that it falls in this span.
                        if (startParam == 1 && address_display_L == 0 && address_display_LL == 0) 
                        {
                            startParam = 0;
                        }
                        if (startParam == 1 && ts.Count == 1)
                                ts[i] = -1;
                        if (Math.Round(startParam, 8) > relaxedInterval.T1)
                        {
                            break;
                        }

                        // A fraction of 1 is deferred to the next span as 0, and the scan for this
                        // span stops.
                        if (ts[i] == 1)
                        {
                            ts[i] = 0;
                            break;
                        }

                        if (relaxedInterval.IncludesParameter(Math.Round(startParam, 8)))
                        {
                            var ptu = slicedCrv.PointAtNormalizedLength(ts[i]);
                            MasterCurve.ClosestPoint(ptu, out double t, 0.0001);
                            // A result at the seam is stored as 0, since it is a start.
                            if (t == 1) t = 0;
                            var tmp = domains[i];
                            tmp.T0 = t;
                            domains[i] = tmp;

                            ts[i] = -1;
                            if (i > 0)
                            {
                                var tmpprev = domains[i - 1];
                                tmpprev.T1 = t;
                                domains[i - 1] = tmpprev;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Points every segment at the current MasterCurve and fits it to curve, changing the
        /// existing objects. Segments left without a curve are dropped, so the array can shrink and
        /// indexes shift. A null curve changes nothing.
        /// </summary>
        public void UpdateSlopeSegments(Curve curve)
        {
            if (curve == null) return;
            var ss = SlopeSegmentsModified ?? SlopeSegments;
            var newSE = new List<SlopeSegment>();
            for (int i = 0; i < ss.Length; i++)
            {
                ss[i].MasterCurve = MasterCurve;
                ss[i].UpdateSegmentWithNewCurve(curve);
                if (ss[i].Segment != null)
                    newSE.Add(ss[i]);
            }
            var newSegments = newSE.ToArray();
            if (SlopeSegmentsModified != null)
            {
                SlopeSegmentsModified = newSegments;
            }
            else
            {
                SlopeSegments = newSegments;
            }

        }
        // domain and slopes will use segment in curve param as temp values to drive the curve
       
        public void OnDynamicUpdateSlopeSegments(Curve displayCrv, Interval[] intervals, double[] slopes, bool accurate = true)
        {

            // Rebuilds the changed slope intervals, stitches unchanged ones from the cache or from
            // SlopeSegments, aligns them in Z, joins the result into ModifiedCurve and reloads the
            // display. Mismatched array lengths return after the drive flag has been set.
            SlopeSegmentsDriveDisplayCurve = true;
            if (intervals.Length != slopes.Length) return;

            // The Idle handler is attached once per run of calls; _dynamicRunning stops it from
            // being added again before ClearCach detaches it.
            if (!_dynamicRunning)
            {
                RhinoApp.Idle += RhinoApp_Idle;
                _dynamicRunning = true;
            }

            // no cache - create a cach
            var changedDomainIndices = new List<int>();
            double firstD = 0;
            double lastD = 1;

            // With a cache and a ModifiedCurve, an index counts as changed when its interval is
            // found nowhere in the cached intervals (exact match) or, when the count is unchanged,
            // its slope differs from the cached one. Nothing changed means nothing is rebuilt.
            // Without a cache, the whole 0–1 range is rebuilt.
            if (_intervalsCached != null && ParentFeatureBase.ModifiedCurve != null)
            {
                for (int i = 0; i < intervals.Length; i++)
                {
                    if (!_intervalsCached.Contains(intervals[i]))
                    {
                        changedDomainIndices.Add(i);
                    }
                }
                if (_slopesCached.Length == slopes.Length)
                    for (int i = 0; i < slopes.Length; i++)
                    {
                        if (_slopesCached[i] != slopes[i])
                        {
                            changedDomainIndices.Add(i);
                        }
                    }

                if (changedDomainIndices.Count == 0)
                    return;
            }


            // Only the lowest and highest changed index are used, so unchanged segments between
            // them are rebuilt too. With intervals [0,0.3], [0.3,0.6] and [0.6,1] and only slope 1
            // changed, firstIndex and lastIndex are 1 and changingInterval is 0.3–0.6.
            var lastIndex = intervals.Length - 1;
            var firstIndex = 0;
            if (changedDomainIndices.Count != 0)
            {
                lastIndex = changedDomainIndices.Max();
                firstIndex = changedDomainIndices.Min();

                firstD = intervals[firstIndex].T0;
                lastD = intervals[lastIndex].T1;
            }

            var changingInterval = new Interval(firstD, lastD);
            var createdSuccess = Sketching.CreateCurveBasedOnSlopeSegments(displayCrv, ParentFeatureBase, intervals, slopes, changingInterval, out Curve[] segments, out double zDelta);
            // Index of the first hovered segment in SlopeSegments, or -1; together with the cursor
            // arrow it selects how segments outside the changed range are filled.
            var i1  = SlopeSegments.Select((i, n) => i.Hovered? n : -1).Where(i=>i>=0);
            var i2x = i1.Count() > 0? i1.First() : -1;
            var cursorMove = new Vector3d(0,0,0);
            // Z delta may have different behaviour when drag vertical guides and rotate the guide shape.
            // move whole shape to meet guide line
            if (createdSuccess)
            {
                SlopeSegmentsModified = new SlopeSegment[intervals.Length];
                int n = 0;
                var transform = Transform.Translation(new Vector3d(0, 0, zDelta));
                for (int i = 0; i < SlopeSegmentsModified.Length; ++i)
                {
                    
                    if (i < firstIndex)
                    {

                        // Before the range: with a vertical arrow and the first segment hovered, a
                        // copy of the original is shifted down by zDelta; with a vertical arrow
                        // and nothing hovered, a plain copy is used; otherwise the cached curve
                        // and interval are used, or the original object when there is no cache.
                        if (i2x == 0 && Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Vertical)
                        {
                            var segC = SlopeSegments[i].Segment.DuplicateCurve();
                            var trans = Transform.Translation(new Vector3d(0, 0, -zDelta));
                            segC.Transform(trans);
                            SlopeSegmentsModified[i] = new SlopeSegment(SlopeSegments[i]);
                            SlopeSegmentsModified[i].Segment = segC;
                        }
                        else if(i2x == -1 && Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Vertical)
                        {
                            var segC = SlopeSegments[i].Segment.DuplicateCurve();
                            SlopeSegmentsModified[i] = new SlopeSegment(SlopeSegments[i]);
                            SlopeSegmentsModified[i].Segment = segC;
                        }
                        else if (_segmentsCached != null)
                        {
                            SlopeSegmentsModified[i] = new SlopeSegment(SlopeSegments[i]);
                            SlopeSegmentsModified[i].Segment = _segmentsCached[i].DuplicateCurve();
                            SlopeSegmentsModified[i].DomainAtParentCurve = _intervalsCached[i];
                            
                        }
                        else
                        {
                            SlopeSegmentsModified[i] = SlopeSegments[i];
                        }
                        
                    }
                    
                    else if (i <= lastIndex && n < segments.Length)
                    {

                        // Rebuilt curves are used in order. If they run out before lastIndex, the
                        // remaining indexes fall through to the branches below.
                        SlopeSegmentsModified[i] = new SlopeSegment(MasterCurve, segments[n], intervals[i]);
                        n++;
                    }

                    else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Vertical && i2x ==-1&&firstIndex == 0 && lastIndex == 0)
                    // drag vertical curve
                    {
                        SlopeSegmentsModified[i] = SlopeSegments[i];
                    }
                    else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Vertical && firstIndex == 1 && lastIndex == 1 && i2x == 0)
                    {
                        SlopeSegmentsModified[i] = SlopeSegments[i];

                    }
                    else if (_segmentsCached == null)
                    {
                        SlopeSegmentsModified[i] = SlopeSegments[i];
                    }
                    else
                    {
                        // The tail comes from the cache. gap maps a new index to a cached one:
                        // with 4 segments now and 3 cached, new index 3 reads cached index 2.
                        // Every remaining cached curve is moved by the same offset so the first
                        // one starts where the last rebuilt segment ends; break then ends the
                        // outer loop.
                        var gap = SlopeSegmentsModified.Length - _segmentsCached.Length;
                        var oriIdNeeded = i - gap;
                        // update front pt (old domain)


                        var pt1 = segments.Last().PointAtEnd;
                        var pt2 = _segmentsCached[oriIdNeeded].PointAtStart;
                        cursorMove = pt1 - pt2;
                        var trans = Transform.Translation(cursorMove);
                        for (int j = i; j < SlopeSegmentsModified.Length; j++)
                        {

                            var dupeSeg = _segmentsCached[oriIdNeeded].DuplicateCurve();
                            dupeSeg.Transform(trans);
                            SlopeSegmentsModified[j] = new SlopeSegment(MasterCurve, dupeSeg, intervals[j]);
                            oriIdNeeded += 1;
                        }
                        break;
                    }

                }


                // The cache stores duplicates, so in-place transforms of SlopeSegmentsModified
                // below do not reach it until it is copied again.
                _segmentsCached = SlopeSegmentsModified.Select(i => i.Segment.DuplicateCurve()).ToArray();
                _intervalsCached = intervals.Select(i => i).ToArray();
                _slopesCached = slopes.Select(i => i).ToArray();
                _zDeltaCached = zDelta;
                // Offset from the end of the segment before the range to the start of the first
                // rebuilt one. When it has any Z part, every segment from firstIndex on is moved
                // by the whole offset, X and Y included, and the cache is copied again.
                if (firstIndex > 0)
                {
                   var pt1 = _segmentsCached[firstIndex - 1].PointAtEnd;
                   var pt2 = segments[0].PointAtStart;
                    cursorMove = pt1 - pt2;
                   if(Math.Abs(cursorMove.Z) > 0)
                    {
                        var trans = Transform.Translation(cursorMove);
                        for (int i = firstIndex; i < SlopeSegmentsModified.Length; i++)
                        {
                            SlopeSegmentsModified[i].Segment.Transform(trans);
                        }
                        _segmentsCached = SlopeSegmentsModified.Select(i => i.Segment.DuplicateCurve()).ToArray();
                    }
                    
                }
                // When the change starts at the first segment and stops before the last, this
                // measures the offset from the last rebuilt end to the next cached start. When
                // that offset has any Z part, all segments are moved by it.
                if (firstIndex == 0 && lastIndex < _segmentsCached.Length - 1)
                {
                   var pt1 = segments.Last().PointAtEnd;
                    var pt2 = _segmentsCached[lastIndex + 1].PointAtStart;
                    cursorMove = pt1 - pt2;
                    if(Math.Abs(cursorMove.Z) > 0)
                    {
                        var trans = Transform.Translation(cursorMove);
                        for (int i = firstIndex; i < SlopeSegmentsModified.Length; i++)
                        {
                            SlopeSegmentsModified[i].Segment.Transform(trans);
                        }
                        _segmentsCached = SlopeSegmentsModified.Select(i => i.Segment.DuplicateCurve()).ToArray();
                    }
                    
                }
                // ModifiedCurve must be set before the reload below, which reads it. For an open
                // curve, only the first curve from JoinCurves is kept.
                if (displayCrv.IsClosed)
                {
                    ParentFeatureBase.ModifiedCurve = Sketching.JoinToFormClosedCurve(_segmentsCached.ToList());
                }
                else
                {
                    ParentFeatureBase.ModifiedCurve = Curve.JoinCurves(_segmentsCached)[0];
                }


                // accurate runs the full reload, which also rebuilds the high-res pieces;
                // otherwise only points inside changingInterval are re-projected.
                if (accurate)
                {
                    ReloadDisplay();
                }
                else
                {
                    ReloadDisplay(changingInterval);
                }
            }
        }
        /// <summary>
        /// target must be an element of SlopeSegments by reference. Otherwise IndexOf returns -1
        /// and, once building succeeds, SlopeSegments[-1] throws. Only target's domain is rebuilt:
        /// its curve becomes the first result, and every later segment is raised by zDelta in Z.
        /// ModifiedCurve, SlopeSegmentsModified and the cache are left unchanged.
        /// </summary>
        public void UpdateSlopes(SlopeSegment target, double slope)
        {
            SlopeSegmentsDriveDisplayCurve = true;

            target.Slope = slope;

            var idx = System.Array.IndexOf(SlopeSegments, target);
            var intervals = SlopeSegments.Select(i => i.DomainAtParentCurve).ToArray();
            var slopes = SlopeSegments.Select(i => i.Slope).ToArray();
            var createdSuccess = Sketching.CreateCurveBasedOnSlopeSegments(ParentFeatureBase.ModifiedCurve ?? ParentFeatureBase.CustomCurve.CurveGeometry, ParentFeatureBase, intervals, slopes, target.DomainAtParentCurve, out Curve[] segments, out double zDelta);
            if (createdSuccess)
            {
                var transform = Transform.Translation(new Vector3d(0, 0, zDelta));
                SlopeSegments[idx].Segment = segments[0];
                for (int i = idx + 1; i < SlopeSegments.Length; i++)
                {
                    var seg = SlopeSegments[i].Segment;
                    seg.Transform(transform);
                    SlopeSegments[i].Segment = seg;
                }
            }
        }

        public void RemovePoint()
        {

            // The seam point of a closed curve, at {0,0}, cannot be removed.
            if (MasterCurve.IsClosed && HoveredAddress[0][0] == 0 && HoveredAddress[0][1] == 0)
            {
                return;
            }
            var i = HoveredAddress[0][0];
            var j = HoveredAddress[0][1];
            var greville_matrix = GrevilleMatrixOriginal.ToList();
            var row = greville_matrix[i].ToList();
            row.RemoveAt(j);
            // A removal that would leave the last row with one point or none is refused; other
            // rows may shrink that far. The work so far is on copies, so returning leaves the
            // array unchanged.
            if (row.Count <= 1 && i == GrevilleMatrixOriginal.Length - 1)
            {
                return;
            }
            // Removing a row's last point, the shared kink, merges the next row into this one
            // without its duplicate first point: [A,B,K] and [K,C,D] with K removed at (0,2) give
            // [A,B,C,D].
            if (j == GrevilleMatrixOriginal[i].Length - 1 && i < GrevilleMatrixOriginal.Length - 1)
            {
                var nextRow = i + 1;
                var nextRowList = GrevilleMatrixOriginal[nextRow].ToList();
                nextRowList.RemoveAt(0);
                row.AddRange(nextRowList);
                //should also remove next row reduntant
                greville_matrix.RemoveAt(nextRow);
            }

            greville_matrix[i] = row.ToArray();
            GrevilleMatrixOriginal = greville_matrix.ToArray();

            UpdateMasterCurve();

        }
        /// <summary>
        /// Inserts a point with the cursor's X and Y and the given Z at HoveredAddress[1]; later
        /// points in the row shift up one index. Only that row is replaced in the existing outer
        /// array.
        /// </summary>
        public void AddCP(double z_OnMasterCurve)
        {

            var i = HoveredAddress[1][0];
            var j = HoveredAddress[1][1];
            var row = GrevilleMatrixOriginal[i].ToList();
            var ptN = new Point3d(Runtime.WelrolorEditMode.CursorPoint.X, Runtime.WelrolorEditMode.CursorPoint.Y, z_OnMasterCurve);

            row.Insert(j, ptN);
            GrevilleMatrixOriginal[i] = row.ToArray();
            UpdateMasterCurve();
        }
        /// <summary>
        /// The new point ends one row and starts the next, forming a kink: inserting P into
        /// [A,B,C,D] at index 2 gives [A,B,P] and [P,C,D].
        /// </summary>
        public void AddKink(double z_OnMasterCurve)
        {
            var i = HoveredAddress[1][0];
            var j = HoveredAddress[1][1];

            var greville_matrix = GrevilleMatrixOriginal.ToList();
            var row = greville_matrix[i].ToList();
            var ptN = new Point3d(Runtime.WelrolorEditMode.CursorPoint.X, Runtime.WelrolorEditMode.CursorPoint.Y, z_OnMasterCurve);
            row.Insert(j, ptN);
            var restCP = row.GetRange(j, row.Count - j);
            row.RemoveRange(j + 1, row.Count - j - 1);
            greville_matrix[i] = row.ToArray();
            greville_matrix.Insert(i + 1, restCP.ToArray());
            GrevilleMatrixOriginal = greville_matrix.ToArray();

            UpdateMasterCurve();
        }

        /// <summary>
        /// Splits at an existing point, which then ends one row and starts the next: [A,B,C,D] at
        /// index 2 gives [A,B,C] and [C,D]. At a row's last point, the new row holds only that
        /// point.
        /// </summary>
        public void ReplaceCPWithKink()
        {
            var i = HoveredAddress[0][0];
            var j = HoveredAddress[0][1];

            var greville_matrix = GrevilleMatrixOriginal.ToList();
            var row = greville_matrix[i].ToList();

            var restCP = row.GetRange(j, row.Count - j);
            row.RemoveRange(j + 1, row.Count - j - 1);
            greville_matrix[i] = row.ToArray();
            greville_matrix.Insert(i + 1, restCP.ToArray());
            GrevilleMatrixOriginal = greville_matrix.ToArray();

            UpdateMasterCurve();
        }
        /// <summary>
        /// Merges the next row, minus its duplicate first point, onto the hovered row whatever j
        /// is, so the hovered row needs a following row: [A,B,K] and [K,C] give [A,B,K,C]. The
        /// first and last points of the whole array are refused. Unlike the other edits it does not
        /// call UpdateMasterCurve, so MasterCurve and GrevilleParameters stay as they were.
        /// </summary>
        public void ReplaceKinkWithCP()
        {
            var i = HoveredAddress[0][0];
            var j = HoveredAddress[0][1];

            var greville_matrix = GrevilleMatrixOriginal.ToList();

            if (i == GrevilleMatrixOriginal.Length - 1 && j == GrevilleMatrixOriginal[i].Length - 1)
            {
                return;
            }
            if (i == 0 && j == 0)
            {
                return;
            }
            var nextRow = i + 1;
            var nextRowList = GrevilleMatrixOriginal[nextRow].ToList();
            nextRowList.RemoveAt(0);
            greville_matrix.RemoveAt(nextRow);

            var row = greville_matrix[i].ToList();
            row.AddRange(nextRowList);

            greville_matrix[i] = row.ToArray();
            GrevilleMatrixOriginal = greville_matrix.ToArray();
        }
        /// <summary>
        /// Splits the curve into slope segments. It normalizes hcrv's own geometry domain in place,
        /// cuts each piece of the curve at its Greville parameters, and starts a new segment where
        /// a sub-piece's slope departs from the reference. Each break's position is found on the
        /// whole curve by closest point.
        /// </summary>
        public SlopeSegment[] Init_SlopeSegments(CustomCurve hcrv, bool SetSlopeOnAllSegment)
        {

            var hc_Geometry = hcrv.CurveGeometry;
            hc_Geometry.Domain = new Interval(0, 1);
            var segments = hc_Geometry.DuplicateSegments();
            var segmentSegmentList = new List<SlopeSegment>();

            var prams = new List<double>() { 0 };
            var prev_slope = 0.0;
            for (int i = 0; i < segments.Length; i++)
            {
                var nurbseg = segments[i].ToNurbsCurve();
                var grevilleSegments = nurbseg.Split(nurbseg.GrevilleParameters());
                if (i == 0)
                {
                    // The reference slope starts as the first sub-piece's slope, so the curve's
                    // opening never adds a break.
                    prev_slope = Sketching.CalculateSlope(grevilleSegments[0]);
                }
                for (int j = 0; j < grevilleSegments.Length; j++)
                {
                    var s = Sketching.CalculateSlope(grevilleSegments[j]);

                    // With the flag set, every sub-piece after the first in each piece starts a
                    // segment without updating the reference slope; the first sub-piece of each
                    // piece still goes through the slope test.
                    if (SetSlopeOnAllSegment && j > 0)
                    {
                        var point = grevilleSegments[j].PointAtStart;
                        hc_Geometry.ClosestPoint(point, out double param, 0.01);
                        prams.Add(param);
                    }
                    else if (Math.Abs(s - prev_slope) > 0.001)
                    {
                        // A change over 0.001 starts a segment here and becomes the new reference:
                        // sub-piece slopes 0.1, 0.1005 and 0.3 give a single break, at the third.
                        prev_slope = s;
                        var point = grevilleSegments[j].PointAtStart;

                        hc_Geometry.ClosestPoint(point, out double param, 0.01);

                        prams.Add(param);
                    }



                }
            }
            // The closing 1 lets the last interval reach the curve end: break list 0, 0.4, 1 gives
            // segments over [0,0.4] and [0.4,1].
            prams.Add(1);
            //create segments
            for (int i = 1; i < prams.Count; i++)
            {
               var p = new Interval(prams[i - 1], prams[i]);
                var segment = Sketching.SubCurve(hc_Geometry, p);
                var s = new SlopeSegment(hc_Geometry, segment, p);

                segmentSegmentList.Add(s);

            }
            return segmentSegmentList.ToArray();
        }
        /// <summary>
        /// Ends a run of dynamic updates at the first idle moment, so the next
        /// OnDynamicUpdateSlopeSegments call rebuilds the whole range.
        /// </summary>
        private void RhinoApp_Idle(object sender, EventArgs e)
        {
            ClearCach();

        }

        /// <summary>
        /// Can be called when no handler is attached, since removing an absent delegate leaves the
        /// event unchanged.
        /// </summary>
        public void ClearCach()
        {
            RhinoApp.Idle -= RhinoApp_Idle;
            _dynamicRunning = false;
            _zDeltaCached = 0;
            _segmentsCached = null;
            _intervalsCached = null;
            _slopesCached = null;
        }
    }

}
