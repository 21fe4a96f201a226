/*
 * Reshapes a display curve so its height follows per-interval slopes defined on a master curve,
 * and edits the list of slope intervals. Intervals are parameters of the master curve, and each is
 * carried onto the display curve by intersecting it with a vertical line through the matching
 * master-curve point. CreateCurveBasedOnSlopeSegments uses FindIntervalOnDisplayCurve to cut out
 * the affected stretch, splits it at interval boundaries and Greville points, and raises control
 * points by a running height built from each interval's slope. InsertDomain, FindNextDomain and
 * CleanUpSmallDomains edit parallel lists of intervals and slopes, which must stay the same length
 * and index-aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Geometry.Intersect;
using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Geometry.Delaunay;
using Rhino.Geometry.Collections;

namespace Welrolor
{
    public class SlopeSetting
    {
        /// <summary>
        /// Maps a master-curve interval onto the display curve by dropping vertical lines through
        /// the master points at T0 and T1 and taking the display parameter of the first hit of
        /// each.
        /// </summary>
        public static Interval FindIntervalOnDisplayCurve(Curve displayCurve, Curve masterCurve, Interval intervalOnMasterCurve)
        {
            Point3d pointStart = masterCurve.PointAt(intervalOnMasterCurve.T0);
            Point3d pointEnd = masterCurve.PointAt(intervalOnMasterCurve.T1);
            // Reparameterizes the caller's curve in place, so every parameter returned, here and
            // by later intersections, lies in 0..1.
            displayCurve.Domain = new Interval(0, 1);
            List<double> interseptDisplayParams = new List<double>();
            Interval intervalOnDisplayCurve = new Interval(0, 1);
            // An end at exactly 0 or 1 needs no intersection; it maps to the matching end of the
            // display curve.
            if (intervalOnMasterCurve.T0 != 0)
            {
                Line line1 = new Line(pointStart, new Vector3d(0, 0, 1));
                CurveIntersections intercections1 = Intersection.CurveLine(displayCurve, line1, 0.01, 0.01);
                if (intercections1.Count > 0)
                {
                    interseptDisplayParams.Add(intercections1[0].ParameterA);
                }
            }
            if (intervalOnMasterCurve.T1 != 1)
            {
                Line line2 = new Line(pointEnd, new Vector3d(0, 0, 1));
                CurveIntersections intercections2 = Intersection.CurveLine(displayCurve, line2, 0.01, 0.01);
                if (intercections2.Count > 0)
                {
                    interseptDisplayParams.Add(intercections2[0].ParameterA);
                }
            }
            // With both ends found, the interval keeps the order of the two hits, so it can come
            // out decreasing if the curves run in opposite directions.
            if (interseptDisplayParams.Count == 2)
            {
                intervalOnDisplayCurve = new Interval(interseptDisplayParams[0], interseptDisplayParams[1]);
            }
            else if(interseptDisplayParams.Count == 1)
            {
                // Only one hit was found: the other end is filled in from the domain end it sits
                // on. If both ends were interior but one line missed, neither case matches and
                // [0,1] is returned.
                if (intervalOnMasterCurve.T1 == 1)
                {
                    intervalOnDisplayCurve = new Interval(interseptDisplayParams[0], 1);
                }
                else if (intervalOnMasterCurve.T0 == 0)
                {
                    intervalOnDisplayCurve = new Interval(0, interseptDisplayParams[0]);
                }
            }
            return intervalOnDisplayCurve;
        }

        public static Curve CreateCurveBasedOnSlopeSegments(Curve displayCrv, FeatureBase feature, Interval[] intervals, double[] slopes)
        {
            // The bool result is not checked; when the overload fails before splitting,
            // outSegments stays empty and the display curve comes back unchanged.
            CreateCurveBasedOnSlopeSegments(displayCrv, feature, intervals, slopes, new Interval(0, 1), out Curve[] outSegments, out double zDelta);
            Curve[] joined = Curve.JoinCurves(outSegments);
            return joined.Length > 0 ? joined[0] : displayCrv;
        }

        public static bool CreateCurveBasedOnSlopeSegments(Curve displayCrv, FeatureBase feature, Interval[] intervals, double[] slopes, 
            Interval affected_interval, out Curve[] out_segments, out double zDelta)
        {
            out_segments = new Curve[] { };
            zDelta = 0;

            List<Interval> valid_intervals = new List<Interval>();
            List<double> valid_slopes = new List<double>();
            for (int i = 0; i < intervals.Length; i++)
            {
                // Only intervals lying wholly inside the affected interval take part; slopes must
                // have an entry for every index of intervals.
                if (affected_interval.IncludesParameter(intervals[i].T0) && affected_interval.IncludesParameter(intervals[i].T1))
                {
                    valid_intervals.Add(intervals[i]);
                    valid_slopes.Add(slopes[i]);
                }
            }

            if (valid_intervals.Count == 0)
            {
                return false;
            }
            displayCrv.Domain = new Interval(0, 1);
            Interval curveInterval = FindIntervalOnDisplayCurve(displayCrv, feature.CurveMatrices.MasterCurve, affected_interval);
            // subCurve is the stretch being reshaped; dp2 is shifted by the total rise at the end.
            Curve subCurve = Sketching.SubCurve(displayCrv, curveInterval, out Curve dp1, out Curve dp2);
            // Breaks are each interval's start plus the last end, deduplicated; for example
            // [0,0.3],[0.3,0.7],[0.7,1] gives {0,0.3,0.7,1}.
            HashSet<double> domainSet = valid_intervals.Select(i => i.T0).ToHashSet();
            domainSet.Add(valid_intervals.Last().T1);
            List<double> masterCurveParams = domainSet.ToList();
            List<double> params_point_display = new List<double>();

            for (int i = 0; i < masterCurveParams.Count; i++)
            {
                // 0 and 1 are ends of the master curve, not interior breaks, so they are skipped.
                // In the example this leaves 0.3 and 0.7.
                if (masterCurveParams[i] != 1 && masterCurveParams[i] != 0)
                {
                    Point3d pointOnMasterCrv = feature.CurveMatrices.MasterCurve.PointAt(masterCurveParams[i]);
                    Line line = new Line(pointOnMasterCrv, new Vector3d(0, 0, 1));
                    CurveIntersections intercections = Intersection.CurveLine(subCurve, line, 0.01, 0.01);
                    if (intercections.Count > 0)
                    {
                        double param = intercections[0].ParameterA;
                        params_point_display.Add(param);
                    }
                    else
                    {
                        // Any interior break without a vertical hit on subCurve aborts the whole
                        // reshape.
                        return false;
                    }
                }
            }

            if (displayCrv.IsClosed)
            {
                // On a closed curve a split parameter at 0 is added at the seam, but only when
                // there are other breaks.
                if (params_point_display.Count != 0)
                    params_point_display.Insert(0, 0);
            }

            // In the example the two parameters give three segments, matching the three slopes.
            out_segments = subCurve.Split(params_point_display);
            // No break parameters means no split; the whole sub-curve is a single segment.
            if (out_segments.Count() == 0)
            {
                out_segments = new Curve[] { subCurve };
            }
            else if (valid_slopes.Count != out_segments.Length)
            {
                return false;
            }

            List<Point3d> domain_points = new List<Point3d>();
            // Greville points of the master curve inside the affected interval become extra split
            // points, so each piece can be rebuilt from its own control-point matrix.
            for (int i = 0; i < feature.CurveMatrices.GrevilleParameters.Count; i++)
            {
                if (affected_interval.IncludesParameter(feature.CurveMatrices.GrevilleParameters[i]))
                {
                    domain_points.Add(feature.CurveMatrices.MasterCurve.PointAt(feature.CurveMatrices.GrevilleParameters[i]));
                }
            }
            for (int i = 0; i < out_segments.Length; i++)
            {
                out_segments[i].Domain = new Interval(0, 1);
                Sketching.FindDisplayPointOnCurve(out_segments[i], domain_points, out List<Point3d> displayPrmsPoints, out List<double> shapePoints_TSet, 1e-05);

                Curve[] out_segment_divided = out_segments[i].Split(shapePoints_TSet);
                if (out_segment_divided.Length == 0)
                {
                    Sketching.GetShapeSegmentsAndMatrix(out_segments[i], out double[][] params_u, out Point3d[][] m_display_points, 
                        out Curve[][] m_poly_crvs, out NurbsCurve[] m_nurbsCrvs);
                    for (int j = 0; j < m_display_points.Length; j++)
                    {
                        // zDelta is a running height carried across rows, pieces and segments, so
                        // each row starts at the height where the previous one ended and the curve
                        // stays continuous.
                        m_display_points[j][0] += new Vector3d(0, 0, zDelta);
                        for (int p = 1; p < m_display_points[j].Length; p++)
                        {
                            // Each span adds its own rise. If the first two spans give 0.5 and
                            // 0.3, the second and third points rise by 0.5 and 0.8, and the next
                            // row starts at 0.8.
                            zDelta += Sketching.GetZDeltaFromSlope(m_poly_crvs[j][p - 1], valid_slopes[i]);
                            m_display_points[j][p] += new Vector3d(0, 0, zDelta);
                        }
                    }

                    out_segments[i] = Sketching.CreateShapeCurveFromGrevilleMatrix(m_display_points, m_nurbsCrvs);
                }
                else
                {
                    for (int j = 0; j < out_segment_divided.Length; j++)
                    {
                        Sketching.GetShapeSegmentsAndMatrix(out_segment_divided[j], out double[][] params_u1, out Point3d[][] m_display_points1, 
                            out Curve[][] m_poly_crvs1, out NurbsCurve[] m_nurbsCrvs1);
                        for (int k = 0; k < m_display_points1.Length; k++)
                        {
                            m_display_points1[k][0] += new Vector3d(0, 0, zDelta);
                            for (int p = 1; p < m_display_points1[k].Length; p++)
                            {
                                zDelta += Sketching.GetZDeltaFromSlope(m_poly_crvs1[k][p - 1], valid_slopes[i]);
                                m_display_points1[k][p] += new Vector3d(0, 0, zDelta);
                            }
                        }

                        out_segment_divided[j] = Sketching.CreateShapeCurveFromGrevilleMatrix(m_display_points1, m_nurbsCrvs1);
                    }
                    // Pieces of a closed segment are joined by a closed-curve helper; open ones
                    // take the first result of JoinCurves.
                    if (out_segments[i].IsClosed)
                    {
                        out_segments[i] = Sketching.JoinToFormClosedCurve(out_segment_divided.ToList());
                    }
                    else
                    {
                        out_segments[i] = Curve.JoinCurves(out_segment_divided)[0];
                    }
                }
            }
            if (dp2 != null)
            {
                // dp2 is lifted by the total rise so it meets the raised end of the reshaped
                // stretch; zDelta is also returned to the caller.
                Transform T = Transform.Translation(new Vector3d(0, 0, zDelta));
                dp2.Transform(T);
            }
            return true;
        }

        /// <summary>
        /// Inserts a slope interval into sorted, contiguous domains, trimming neighbours it
        /// overlaps and removing those it covers, with slopes kept in step. Comparisons use copies
        /// rounded to 8 decimals; stored values stay unrounded.
        /// </summary>
        public static void InsertDomain(Interval domain, double slope, ref List<Interval> domains, ref List<double> slopes)
        {
            if (domain.T0 > domain.T1)
            {
                // A reversed interval is flipped so T0 is the lower end before any comparison.
                domain.Swap();
            }
            List<Interval> rounded_domains = domains.Select(i => new Interval(Math.Round(i.T0, 8), Math.Round(i.T1, 8))).ToList();
            Interval new_domain = new Interval(Math.Round(domain.T0, 8), Math.Round(domain.T1, 8));

            for (int i = 0; i < rounded_domains.Count; i++)
            {
                // The first domain starting at or after the new start is where the new domain
                // goes.
                if (rounded_domains[i].T0 >= new_domain.T0)
                {
                    // Same start: the old domain now begins where the new one ends. Otherwise the
                    // preceding domain is cut short at the new start, which needs i above 0.
                    if (rounded_domains[i].T0 == new_domain.T0)
                    {
                        domains[i] = new Interval(domain.T1, domains[i].T1);
                    }
                    else
                    {
                        // Example: [0,0.5],[0.5,1] with [0.2,0.6] inserted gives
                        // [0,0.2],[0.2,0.6], then the loop below turns [0.5,1] into [0.6,1].
                        domains[i - 1] = new Interval(domains[i - 1].T0, domain.T0);
                    }

                    domains.Insert(i, domain);
                    rounded_domains.Insert(i, domain);
                    slopes.Insert(i, slope);
                    int count = i + 1;
                    // A gap after the new domain is filled with an interval carrying the slope of
                    // the domain before the new one.
                    if (rounded_domains[count].T0 > new_domain.T1)
                    {
                        domains.Insert(count, new Interval(domain.T1, domains[count].T0));
                        rounded_domains.Insert(count, new Interval(Math.Round(domain.T1, 8), Math.Round(domains[count].T0, 8)));
                        slopes.Insert(count, (slopes[i - 1]));
                    }
                    // Following domains that start inside the new one are moved to start at its
                    // end; any that end up zero-length, or end before the new end, are removed.
                    // The first surviving nonzero domain ends the loop.
                    while (count < rounded_domains.Count)
                    {
                        if (rounded_domains[count].T0 < new_domain.T1)
                        {
                            domains[count] = new Interval(domain.T1, domains[count].T1);
                        }
                        if (new_domain.T1 <= rounded_domains[count].T1)
                        {
                            if (Math.Round(domains[count].T0, 6) != Math.Round(domains[count].T1, 6))
                            {
                                break;
                            }
                        }
                        domains.RemoveAt(count);
                        rounded_domains.RemoveAt(count);
                        slopes.RemoveAt(count);
                    }
                    return;
                }
                else
                {
                    // A single domain starting before the new one. This case does not return, so
                    // the loop goes on.
                    if (i == 0 && rounded_domains.Count == 1)
                    {
                        if (new_domain.T0 == 0)
                        {
                            if (new_domain.T1 != 1)
                            {
                                domains[i] = new Interval(domain.T1, domains[i].T1);
                            }
                            else
                            {
                                domains.Clear();
                                rounded_domains.Clear();
                                slopes.Clear();
                            }
                            domains.Insert(i, new_domain);
                            rounded_domains.Insert(i, new_domain);
                            slopes.Insert(i, slope);
                            return;
                        }
                        else if (new_domain.T0 > 0)
                        {
                            domains[i] = new Interval(domains[i].T0, domain.T0);
                            domains.Insert(i + 1, domain);
                            rounded_domains.Insert(i + 1, new_domain);
                            slopes.Insert(i + 1, slope);
                        }
                        // Tracing [0,1] with [0.2,0.6]: this yields [0,0.2],[0.2,0.6],[0.6,1]; the
                        // next pass matches the new domain by start and leaves a zero-length
                        // [0.6,0.6] that the removal loop deletes.
                        if (new_domain.T1 < 1)
                        {
                            domains.Insert(2, new Interval(domain.T1, 1));
                            rounded_domains.Insert(2, new Interval(new_domain.T1, 1));
                            slopes.Insert(2, slopes[i]);
                        }
                    }
                    else if (i == domains.Count - 1)
                    {
                        // Last domain holding the new one: it is trimmed, or dropped if it starts
                        // at the same point, and the new domain is appended. The remainder up to 1
                        // keeps the old slope.
                        if (rounded_domains[i].IncludesInterval(new_domain))
                        {
                            double prev_slope = slopes[i];
                            if (new_domain.T0 == rounded_domains[i].T0)
                            {
                                domains.RemoveAt(i);
                                rounded_domains.RemoveAt(i);
                                slopes.RemoveAt(i);
                            }
                            else
                            {
                                domains[i] = new Interval(domains[i].T0, domain.T0);
                            }
                            domains.Add(domain);
                            slopes.Add(slope);
                            if (domain.T1 != 1)
                            {
                                domains.Add(new Interval(domain.T1, 1));
                                slopes.Add(prev_slope);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the first domain, in array order, that starts at or after the
        /// current domain's end, comparing at 5 decimals; -1 if none does. For
        /// [0,0.2],[0.2,0.6],[0.6,1] and current [0.2,0.6], the answer is 2.
        /// </summary>
        public static int FindNextDomain(Interval[] domains, Interval domain_current)
        {
            if (domain_current.T0 > domain_current.T1)
            {
                domain_current.Swap();
            }
            for (int i = 0; i < domains.Length; i++)
            {
                if (Math.Round(domains[i].T0, 5) >= Math.Round(domain_current.T1, 5))
                {
                    return i;
                }
            }
            return -1;
        }
        public static void CleanUpSmallDomains(ref List<Interval> domains, ref List<double> slopes)
        {
            // Walks backwards so each removal leaves unvisited indices in place. Abs also catches
            // reversed intervals, whose Length is negative.
            for (int i = domains.Count - 1; i >= 0; i--)
            {
                if (Math.Abs(domains[i].Length) < 0.0001)
                {
                    domains.RemoveAt(i);
                    slopes.RemoveAt(i);
                }
            }
        }
    }
}
