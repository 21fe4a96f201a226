using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor
{
    #region StairBuilder

    /// <summary>
    /// The stair maths.
    ///
    /// The riser asked for sets the number of steps. Each leg of the climb
    /// is divided evenly between its risers, and the runs are fitted to the
    /// curve's length, with landings at the turns, at level stretches and
    /// wherever a flight would have too many risers. The treads are then
    /// built one by one between the two rails.
    /// </summary>
    internal static class StairBuilder
    {
        #region Constants

        // Anything shorter than this is no length at all.
        private const double MinimumLength = 2.3283064365386963e-10;

        #endregion

        #region Thresholds

        // A cap on the number of risers, so a width drawn in the wrong units
        // cannot ask for tens of thousands of steps.
        private const int MaxSteps = 600;

        // What counts as level enough to be a landing. Two per cent is well
        // under what anyone walks up by choice, far above the height
        // rounding on any drawn curve.
        private const double LevelGrade = 0.02;

        // A corner turning this much, or more, gets a landing.
        internal const double TurnLandingDegrees = 30.0;

        // How far along the footprint's edge a change of level is ramped,
        // so its risers are not exactly plumb. Never more than a fifth of
        // the half width.
        private const double RiserRampMetres = 0.005;

        #endregion

        #region Api

        /// <summary>
        /// Build the whole stair. The schedule is always filled in, so a
        /// stair that cannot climb still reports why.
        /// </summary>
        public static StairBuildResult Build(Stair stair)
        {
            var result = new StairBuildResult();
            if (stair == null)
                return result;

            // The drawn curve, or the sketch while one is being drawn.
            Polyline drawn = CentrelinePolyline(stair);

            if (drawn == null || drawn.Count < 2)
            {
                result.Schedule = Invalid("No curve.");
                return result;
            }

            double width = stair.WidthDoc;
            if (width <= MinimumLength)
            {
                result.Schedule = Invalid("Width is zero.");
                return result;
            }

            // The rails are offset with the stair's own join.
            ClipperHelpers.JoinType join = stair.JoinType;
            Centreline line = Centreline.Create(drawn, width * 0.5, join);
            if (line == null)
            {
                result.Schedule = Invalid("Curve has no usable length.");
                return result;
            }

            // What the ground heights are read from.
            var sampler = TerrainSampler.For(stair.GetTerrainMeshForSampling());
            StairSchedule schedule = BuildSchedule(stair, line, sampler, width);
            result.Schedule = schedule;
            if (!schedule.IsValid || schedule.Elements.Count == 0)
                return result;

            // Where the runs no longer add up to the drawn length, the rails
            // follow the curve fitted to the runs instead.
            if (NeedsRefit(schedule.RequiredLength, line.Length))
            {
                // Refitting the drawn curve, rather than the rails, keeps the width and join the
                // same as the first offset.
                var refit = Centreline.Create(FitToLength(drawn, schedule.RequiredLength), width * 0.5, join);
                if (refit != null)
                    line = refit;
            }

            double thickness = ThicknessOf(stair, schedule);
            result.Thickness = thickness;

            // One mesh for the whole flight, so the solid is one object
            // rather than one per tread.
            var mesh = new Mesh();
            // Double precision keeps treads far from the origin from losing their shape to single
            // precision rounding.
            mesh.Vertices.UseDoublePrecisionVertices = true;

            BoundingBox box = BoundingBox.Unset;
            bool has = false;

            // The tolerance scales with the width, so it behaves the same in any document unit.
            double coincident = width * 1e-7;

            // One list of rail points per side, reused by every step.
            var leftWalk = new List<StairRailPoint>();
            var rightWalk = new List<StairRailPoint>();

            for (int i = 0; i < schedule.Elements.Count; i++)
            {
                // One tread, built between the two rails.
                if (BuildStep(
                    schedule.Elements[i], line, thickness, coincident,
                    leftWalk, rightWalk,
                    out Mesh block, out Polyline treadOutline))
                {
                    // Each tread's own solid.
                    result.TreadMeshes.Add(block);

                    // And its outline on the plan.
                    if (treadOutline != null)
                        result.TreadOutlines.Add(treadOutline);

                    mesh.Append(block);

                    // Each tread's own box. The flight's box is their sum.
                    BoundingBox treadBox = block.GetBoundingBox(false);
                    if (treadBox.IsValid)
                    {
                        if (!has)
                        {
                            box = treadBox;
                            has = true;
                        }
                        else
                        {
                            box.Union(treadBox);
                        }
                    }
                }
            }

            if (mesh.Faces.Count > 0)
            {
                // Normals for the whole flight, only where the treads did
                // not bring them.
                if (mesh.Normals.Count != mesh.Vertices.Count)
                    mesh.Normals.ComputeNormals();

                mesh.Compact();

                result.TreadMesh = mesh;
            }

            result.BoundingBox = has ? box : BoundingBox.Unset;

            result.Footprint = BuildFootprint(schedule, line, coincident);

            return result;
        }

        #endregion

        #region Shape

        /// <summary>
        /// Is a required length far enough from the available one to be worth
        /// walking again? The relative term keeps the floating point error of
        /// walking the same distance twice from counting.
        /// </summary>
        internal static bool NeedsRefit(double required, double available)
        {
            if (required <= MinimumLength)
                return false;
            // The tolerance is one part in a billion of the available length, plus MinimumLength
            // for very short curves.
            return Math.Abs(required - available) > available * 1e-9 + MinimumLength;
        }

        /// <summary>
        /// What the stair is floored with: the user's value, else the schedule's
        /// riser, else the riser asked for.
        /// </summary>
        private static double ThicknessOf(Stair stair, StairSchedule schedule)
        {
            double thickness = stair.ThicknessDoc;
            if (thickness > MinimumLength)
                return thickness;

            if (schedule.Riser > MinimumLength)
                return schedule.Riser;

            return stair.RiserDoc;
        }

        /// <summary>
        /// The drawn curve cut or lengthened to a given plan length, holding its
        /// shape. A shorter curve is cut where the length runs out; a longer one
        /// carries on along its last piece.
        /// </summary>
        internal static Polyline FitToLength(Polyline source, double target)
        {
            if (source == null || source.Count < 2 || target <= MinimumLength)
                return source;

            var raw = new List<Point3d>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                if (!source[i].IsValid)
                    continue;
                if (raw.Count > 0)
                {
                    Point3d last = raw[raw.Count - 1];
                    double dx = source[i].X - last.X;
                    double dy = source[i].Y - last.Y;

                    // Points closer than 1e-9 on the plan repeat the point before and are dropped.
                    if (dx * dx + dy * dy < 1e-18)
                        continue;
                }
                raw.Add(source[i]);
            }

            if (raw.Count < 2)
                return source;

            var result = new Polyline();
            result.Add(raw[0]);
            double run = 0.0;
            for (int i = 1; i < raw.Count; i++)
            {
                double dx = raw[i].X - raw[i - 1].X;
                double dy = raw[i].Y - raw[i - 1].Y;
                double l = Math.Sqrt(dx * dx + dy * dy);
                // A small allowance lets a target that lands on a vertex end there, rather than on
                // the next piece.
                if (run + l >= target - 1e-12)
                {
                    double t = l > 1e-15 ? (target - run) / l : 0.0;
                    if (t < 0.0)
                        t = 0.0;
                    result.Add(Between(raw[i - 1], raw[i], t));
                    if (result.Count < 2)
                        return source;
                    return result;
                }
                run += l;
                result.Add(raw[i]);
            }
            // The curve is shorter than the target. Extend past the end on
            // the last piece.
            int n = raw.Count - 1;
            double ex = raw[n].X - raw[n - 1].X;
            double ey = raw[n].Y - raw[n - 1].Y;
            double le = Math.Sqrt(ex * ex + ey * ey);
            if (le < 1e-15)
                return result;
            double extra = target - run;
            // The extension keeps the last point's height, going on level along the last piece's
            // direction on the plan.
            result.Add(new Point3d(
                raw[n].X + ex / le * extra,
                raw[n].Y + ey / le * extra,
                raw[n].Z));
            return result;
        }

        private static Point3d Between(Point3d a, Point3d b, double t) => new(
            a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

        /// <summary>
        /// The polyline the stair follows. The drawn curve, or the sketch before
        /// it has one.
        /// </summary>
        internal static Polyline CentrelinePolyline(Stair stair)
        {
            // The curve being drawn, which has no object to hand.
            if (stair.PreviewCentreline != null)
                return stair.PreviewCentreline;

            // A modified curve, sampled once where it already has been.
            if (stair.ModifiedCurve != null)
            {
                // A cached polyline with fewer than two points is not used, and the curve is
                // sampled instead.
                if (stair.ModifiedCurvePolyline != null && stair.ModifiedCurvePolyline.Count > 1)
                    return stair.ModifiedCurvePolyline;

                return Geometry.ToPolyline(stair.ModifiedCurve);
            }

            CustomCurve curve = stair.CustomCurve;

            if (curve == null)
                return null;

            // Sampled once when the curve is set, not once per preview.
            if (curve.CurvePolyline != null && curve.CurvePolyline.Count > 1)
                return curve.CurvePolyline;

            if (curve.CurveGeometry == null)
                return null;

            return Geometry.ToPolyline(curve.CurveGeometry);
        }

        #endregion

        #region Schedule data

        private static StairSchedule Invalid(string message) =>
            new StairSchedule { IsValid = false, Message = message };

        /// <summary>
        /// The climb, without building anything.
        ///
        /// The heights come from the curve where it has enough height to read,
        /// else from the ground at its ends. The curve is split into legs that
        /// climb one way or stand level, the risers are counted and placed
        /// along them, the landings collected, and the runs fitted to the
        /// curve's length.
        /// </summary>
        private static StairSchedule BuildSchedule(Stair stair, Centreline line, TerrainSampler sampler, double width)
        {
            var schedule = new StairSchedule();

            // The curve's length, until the fit says otherwise.
            schedule.CurveLength = line.Length;
            schedule.RequiredLength = line.Length;
            schedule.Width = width;

            double riser = stair.RiserDoc;
            double run = stair.RunDoc;

            // The most risers a flight may have, at least one.
            int maxPerFlight = (int)Math.Round(stair.MaxRisersPerFlight.CurrentValue);
            if (maxPerFlight < 1)
                maxPerFlight = 1;

            if (riser <= MinimumLength || run <= MinimumLength)
                return Invalid("Riser and run must be above zero.");

            int lastPoint = line.Points.Length - 1;

            // Does the curve itself decide the heights? Only a curve with a
            // quarter of a riser or more of height to it does; a flat one
            // takes its ends from the ground.
            bool followCurve = line.ElevationRange() > riser * 0.25;

            // The heights of the curve's two ends.
            double startZ;
            double endZ;

            if (followCurve)
            {
                startZ = line.Points[0].Z;
                endZ = line.Points[lastPoint].Z;
            }
            else
            {
                startZ = GroundLevel(line.Points[0], sampler);
                endZ = GroundLevel(line.Points[lastPoint], sampler);
            }

            schedule.StartZ = startZ;
            schedule.EndZ = endZ;
            // The direction is taken from the total rise, and a level pair of ends counts as up.
            schedule.TotalRise = endZ - startZ;
            schedule.FollowsCurve = followCurve;
            schedule.Direction = schedule.TotalRise >= 0.0 ? 1 : -1;

            // The curve, cut into legs that climb one way or stand level.
            List<Leg> legs = SplitLegs(
                line, followCurve, startZ, endZ,
                riser, run, stair.LandingLengthDoc);

            // How many risers, at about the riser asked for.
            int ideal = CountRisers(legs, startZ, riser);

            // Too many. Raise the riser until the count is under the cap.
            if (ideal > MaxSteps)
            {
                double raised = riser;

                // Each pass raises the riser by at least 0.1 per cent, or by the ratio the count
                // is over. The count falls as the riser grows, so the loop ends.
                while (ideal > MaxSteps)
                {
                    raised *= Math.Max(1.001, (double)ideal / MaxSteps);
                    ideal = CountRisers(legs, startZ, raised);
                }

                schedule.Message = "Capped at " + MaxSteps + " risers.";
            }

            // Nothing to climb. The stair is the ground between its ends.
            if (ideal < 1)
            {
                var element = new StairElement();
                element.Start = 0.0;
                element.End = line.Length;
                element.Z = startZ;
                element.IsLanding = true;
                element.IsApproach = true;
                element.StepIndex = 0;

                schedule.Elements.Add(element);

                schedule.Run = run;

                if (string.IsNullOrEmpty(schedule.Message))
                    schedule.Message = "Ends are level - nothing to climb.";

                schedule.IsValid = true;
                return schedule;
            }

            // Where each riser stands, how much it rises, and the level it
            // rises to.
            int n = ideal;

            double[] target = new double[n];
            double[] rise = new double[n];
            double[] level = new double[n];

            PlaceRisers(line, legs, target, rise, level);

            double[] minimum;
            bool fitted = false;
            // LandingFit keeps every step in a flight to exactly one run and lets only the
            // landings and ends stretch; otherwise each run is fitted on its own.
            bool aligned = stair.FitMode == StairFitMode.LandingFit;

            // Landings at the corners that turn.
            List<int> placed = TurnLandings(
                stair, line, legs, target);

            // Landings where the climb turns back or stands level.
            Dictionary<int, double> landings = DrawnLandings(stair, legs, target);

            var fixedAt = new List<int>(placed);
            fixedAt.AddRange(landings.Keys);

            // This has to come after both landing sources, because the automatic landings are
            // spaced between them.
            SortedSet<int> landingSet = CollectLandings(stair, n, maxPerFlight, fixedAt);

            // Fitting moves the runs, never the risers or their count.
            if (aligned)
            {
                minimum = FitLandings(stair, line.Length, n, target, landingSet, run);
                if (minimum == null && string.IsNullOrEmpty(schedule.Message))
                    schedule.Message = "Flights do not fit the curve - the stair runs past it.";
            }
            else
            {
                minimum = FitRuns(stair, line.Length, n, target, landingSet, landings, run);
                if (minimum == null && string.IsNullOrEmpty(schedule.Message))
                    schedule.Message = "Curve too short for this run - the stair runs past it.";
            }

            // Where the fit fails, the runs as set, and the stair runs past
            // the curve.
            fitted = minimum != null;
            if (!fitted)
                minimum = ExactRuns(stair, n, landingSet, landings, run);

            schedule.LandingFitUsed = aligned && fitted;

            double required = 0.0;

            for (int k = 0; k <= n; k++)
                required += minimum[k];

            // A fitted stair exactly fills the curve; otherwise its length is the sum of the runs
            // as set, which may overrun the curve.
            schedule.RequiredLength = fitted ? line.Length : required;

            // One element per run, from the first end to the last.
            double station = 0.0;
            int step = 0;
            int level_index = 0;
            for (int k = 0; k <= n; k++)
            {
                // The last element always ends at the required length, which absorbs any rounding
                // left in the sum of the runs.
                double next = k == n ? schedule.RequiredLength : station + minimum[k];

                bool atLanding = landingSet.Contains(k);

                // A run of no length, such as an end the fit squeezed to nothing, makes no
                // element, but its step and level counts still move on.
                if (next - station > MinimumLength)
                {
                    var element = new StairElement();
                    element.Start = station;
                    element.End = next;
                    // Element k stands at the level reached after riser k minus one; element 0 is
                    // at the start height.
                    element.Z = (k == 0)
                        ? startZ
                        : level[k - 1];
                    element.IsLanding = atLanding;
                    element.IsApproach = (k == 0 || k == n);
                    element.StepIndex = k;
                    element.LevelIndex = level_index * schedule.Direction;
                    element.FlightIndex = step;

                    schedule.Elements.Add(element);
                }

                // A landing at k closes a flight, so the elements after it take the next flight
                // index.
                if (atLanding)
                    step += 1;

                station = next;

                if (k < n)
                    level_index += rise[k] > 0.0 ? 1 : -1;
            }

            double minRun = double.MaxValue;
            double maxRun = 0.0;
            double sumRun = 0.0;
            int goingCount = 0;
            int landingCount = 0;
            double minLanding = double.MaxValue;
            // Only inner runs are counted; the two approaches at 0 and n are not treads or
            // landings.
            for (int k = 1; k < n; k++)
            {
                double g = minimum[k];

                if (landingSet.Contains(k))
                {
                    landingCount++;
                    if (g < minLanding)
                        minLanding = g;
                    continue;
                }

                goingCount++;
                sumRun += g;
                if (g < minRun)
                    minRun = g;

                if (g > maxRun)
                    maxRun = g;
            }

            schedule.MinGoing = goingCount > 0 ? minRun : 0.0;
            schedule.MaxGoing = goingCount > 0 ? maxRun : 0.0;
            schedule.Run = goingCount > 0 ? sumRun / goingCount : run;
            schedule.LandingCount = landingCount;
            schedule.MinLandingLength = landingCount > 0 ? minLanding : 0.0;

            // The spread of the risers.
            double minRise = double.MaxValue;
            double maxRise = 0.0;
            for (int k = 0; k < n; k++)
            {
                double r = Math.Abs(rise[k]);
                if (r < minRise) minRise = r;

                if (r > maxRise) maxRise = r;
            }

            schedule.RiserCount = n;
            schedule.MinRiser = minRise;
            schedule.MaxRiser = maxRise;
            // The riser reported is the largest one, the worst case a walker meets.
            schedule.Riser = maxRise;

            int maximumRisers = 0;
            int currentRisers = 0;
            double maximumClimb = 0.0;
            double currentClimb = 0.0;

            for (int k = 1; k <= n; k++)
            {
                currentRisers += 1;
                currentClimb += Math.Abs(rise[k - 1]);

                // A flight closes at each landing and at the last riser, so its rise is everything
                // since the landing before it.
                if (k >= n || landingSet.Contains(k))
                {
                    if (currentRisers > maximumRisers)
                        maximumRisers = currentRisers;
                    if (currentClimb > maximumClimb)
                        maximumClimb = currentClimb;

                    currentRisers = 0;
                    currentClimb = 0.0;
                }
            }

            schedule.FlightCount = landingSet.Count + 1;
            schedule.MaxRisersInAFlight = maximumRisers;
            schedule.MaxFlightRise = maximumClimb;

            // A fit with no landings whose two ends take more than four runs between them means
            // the curve has room to spare.
            if (aligned && fitted && landingSet.Count == 0 &&
                minimum[0] + minimum[n] > 4.0 * run &&
                string.IsNullOrEmpty(schedule.Message))
                schedule.Message = "One flight - add landings to spread it.";

            if (!fitted && string.IsNullOrEmpty(schedule.Message))
            {
                double extra = schedule.RequiredLength - line.Length;
                // Overruns of 1 per cent or less are not reported.
                if (extra > line.Length * 0.01)
                    schedule.Message = "Stair runs " + Stair.FormatLength(extra) + " past the curve.";
            }

            // The schedule is valid only when at least one element has length.
            schedule.IsValid = schedule.Elements.Count > 0;
            if (!schedule.IsValid && string.IsNullOrEmpty(schedule.Message))
                schedule.Message = "No steps fit on this curve.";
            return schedule;
        }

        /// <summary>
        /// Cut the curve into legs, so each leg runs one way.
        ///
        /// A curve that does not set the heights is one leg between the two
        /// end heights. Otherwise the level stretches are legs of their own,
        /// and what lies between them is cut where the climb turns back by a
        /// riser or more.
        /// </summary>
        private static List<Leg> SplitLegs(
            Centreline line, bool followCurve,
            double startZ, double endZ, double riser, double run, double landing)
        {
            var legs = new List<Leg>();
            int last = line.Points.Length - 1;

            if (!followCurve)
            {
                Leg leg = NewLeg(line, 0, last);
                leg.FromZ = startZ;
                leg.ToZ = endZ;
                leg.Linear = true;
                legs.Add(leg);
                return legs;
            }

            // The level stretches, at least a tread or half a landing long,
            // and within half a riser in height.
            int from = 0;
            // Stretches come in station order and do not overlap, so the curve between them is cut
            // at its reversals in turn. The last vertex of one stretch is the first of what
            // follows it.
            foreach (VertexSpan stretch in LevelStretches(
                line, Math.Max(run, landing * 0.5), riser * 0.5))
            {
                SplitAtReversals(line, from, stretch.First, riser, legs);
                Leg level = NewLeg(line, stretch.First, stretch.Last);
                level.Flat = true;
                legs.Add(level);
                from = stretch.Last;
            }

            SplitAtReversals(line, from, last, riser, legs);
            return legs;
        }

        private static Leg NewLeg(Centreline line, int first, int last)
        {
            return new Leg
            {
                First = first,
                Last = last,
                Start = line.Stations[first],
                End = line.Stations[last],
                FromZ = line.Points[first].Z,
                ToZ = line.Points[last].Z,
            };
        }

        /// <summary>
        /// The stretches the drawn curve stands level on: runs of level pieces
        /// at least minLength long whose heights stay within maxRange.
        /// </summary>
        private static List<VertexSpan> LevelStretches(
            Centreline line, double minLength, double maxRange)
        {
            var stretches = new List<VertexSpan>();

            Point3d[] points = line.Points;
            int lastVertex = points.Length - 1;

            int i = 0;
            while (i < lastVertex)
            {
                if (!IsLevel(line, i)) { i++; continue; }

                int first = i;
                double low = points[i].Z;
                double high = points[i].Z;

                while (i < lastVertex && IsLevel(line, i))
                {
                    i++;
                    if (points[i].Z < low) low = points[i].Z;
                    if (points[i].Z > high) high = points[i].Z;
                }

                // The scan ends on the first vertex past the level run, so the stretch runs from
                // first to i inclusive.
                if (line.Stations[i] - line.Stations[first] >= minLength && high - low <= maxRange)
                    stretches.Add(new VertexSpan(first, i));
            }

            return stretches;
        }

        /// <summary>
        /// Is the piece after a vertex level? Its grade is no more than
        /// LevelGrade.
        /// </summary>
        private static bool IsLevel(Centreline line, int i)
        {
            // Stations here run along the curve on the plan, so the grade is height change over
            // plan length.
            double across = line.Stations[i + 1] - line.Stations[i];

            return Math.Abs(line.Points[i + 1].Z - line.Points[i].Z) <= across * LevelGrade;
        }

        private static void SplitAtReversals(
            Centreline line, int first, int last, double reversal, List<Leg> legs)
        {
            if (last <= first)
                return;

            Point3d[] points = line.Points;

            // A turn has to move back by a riser to count; the factor keeps
            // a reversal of exactly one riser from being lost to rounding.
            double threshold = reversal * 0.999999999;

            int leg = first;
            int direction = 0;
            int start = first;
            int max = first;
            int min = first;

            for (int i = first + 1; i <= last; i++)
            {
                double z = points[i].Z;

                // Until the first move of a riser from the leg's start, the direction is unknown;
                // the highest and lowest points seen so far are tracked.
                if (direction == 0)
                {
                    if (z > points[max].Z) max = i;
                    if (z < points[min].Z) min = i;

                    if (points[max].Z - points[first].Z >= threshold) { direction = 1; start = max; }
                    else if (points[first].Z - points[min].Z >= threshold) { direction = -1; start = min; }

                    continue;
                }

                // Start follows the furthest point reached in the current direction; a fall of a
                // riser back from it ends the leg there.
                double along = (z - points[start].Z) * direction;

                if (along > 0.0)
                {
                    start = i;
                    continue;
                }

                if (-along >= threshold)
                {
                    // The new leg begins at that extreme, so consecutive legs share a vertex and
                    // each runs one way.
                    legs.Add(NewLeg(line, leg, start));
                    leg = start;
                    start = i;
                    direction = -direction;
                }
            }

            legs.Add(NewLeg(line, leg, last));
        }

        /// <summary>
        /// How many risers a set of legs is, at about the target riser each.
        /// Each leg climbs from the level the one before it reached to its own
        /// end height, in equal risers; a leg too short for a riser climbs
        /// nothing.
        /// </summary>
        private static int CountRisers(List<Leg> legs, double startZ, double target)
        {
            double level = startZ;
            int index = 0;

            foreach (Leg leg in legs)
            {
                leg.StartLevel = level;
                leg.FirstRiser = index;

                double difference = leg.ToZ - level;
                // The count is rounded to the nearest whole riser, so each riser is within half a
                // target of the riser asked for. A 1.0 climb at 0.17 gives 6 risers of about 0.167
                // each.
                double count = Math.Round(Math.Abs(difference) / target);
                // The count is clamped before the int cast so a tiny target cannot overflow it.
                // The cap at MaxSteps is applied by the caller.
                int risers = count > 100000.0 ? 100000 : (int)count;

                leg.Risers = risers;
                leg.Riser = risers > 0 ? difference / risers : 0.0;

                // A leg with no risers leaves the level where it was. The next leg then climbs
                // from that level, so a small change in height carries forward and is never lost.
                if (risers > 0)
                    level = leg.ToZ;

                index += risers;
            }

            return index;
        }

        /// <summary>
        /// Where each riser stands, how much it rises, and the level it rises
        /// to. A riser stands where the curve is half way up it, or, on a leg
        /// that does not follow the curve's height, evenly along the leg.
        /// </summary>
        private static void PlaceRisers(
            Centreline line, List<Leg> legs, double[] ideal, double[] rise, double[] levels)
        {
            foreach (Leg leg in legs)
            {
                int risers = leg.Risers;
                if (risers < 1)
                    continue;

                double change = leg.ToZ - leg.FromZ;
                bool byStation = leg.Linear || Math.Abs(change) <= MinimumLength;

                double[] fraction = LegFractions(line, leg, byStation);
                int last = fraction.Length;

                int segment = 1;
                for (int i = 1; i <= risers; i++)
                {
                    // On the curve's height, a riser stands where the curve reaches the middle of
                    // its rise. For a leg from 0 to 1 with 4 risers of 0.25, the first riser
                    // stands where the curve is at 0.125.
                    double f = byStation
                        ? (i - 0.5) / risers
                        : (leg.StartLevel + (i - 0.5) * leg.Riser - leg.FromZ) / change;

                    // A leg whose climb started from a level carried over may ask for heights past
                    // its ends, so the fraction is clamped.
                    if (f < 0.0) f = 0.0;
                    if (f > 1.0) f = 1.0;

                    // The first piece that reaches the fraction. The risers
                    // come in order, so the search carries on from the last.
                    while (segment < last - 1 && fraction[segment] < f)
                        segment++;

                    double low = fraction[segment - 1];
                    double high = fraction[segment];

                    double inside;
                    if (f <= low)
                    {
                        inside = 0.0;
                    }
                    else if (high - low > 1e-15)
                    {
                        inside = (f - low) / (high - low);
                    }
                    else
                    {
                        // A piece whose two ends share a fraction puts the riser at its far end.
                        inside = 1.0;
                    }

                    if (inside > 1.0)
                        inside = 1.0;

                    double a = line.Stations[leg.First + segment - 1];
                    double b = line.Stations[leg.First + segment];

                    int k = leg.FirstRiser + i - 1;

                    ideal[k] = a + (b - a) * inside;
                    rise[k] = leg.Riser;
                    // The last riser lands exactly on the leg's end height, so rounding in i times
                    // the riser never shifts later legs.
                    levels[k] = (i == risers) ? leg.ToZ : leg.StartLevel + i * leg.Riser;
                }
            }
        }

        /// <summary>
        /// Where each vertex sits along a leg, as a fraction from 0 to 1, so the
        /// risers can be placed over it. By station this is distance along the
        /// curve; otherwise it is height against the leg's climb, made to run
        /// one way by taking the middle of the rising and the falling envelope,
        /// so that every riser finds one place. The ends are forced to 0 and 1.
        /// </summary>
        private static double[] LegFractions(Centreline line, Leg leg, bool byStation)
        {
            int inside = leg.Last - leg.First;
            var fraction = new double[inside + 1];

            if (byStation)
            {
                double length = leg.End - leg.Start;
                for (int p = 0; p <= inside; p++)
                    fraction[p] = length > 0.0
                        ? (line.Stations[leg.First + p] - leg.Start) / length
                        : 0.0;

                fraction[inside] = 1.0;
                return fraction;
            }

            double change = leg.ToZ - leg.FromZ;
            for (int p = 0; p <= inside; p++)
                fraction[p] = (line.Points[leg.First + p].Z - leg.FromZ) / change;

            var up = new double[inside + 1];
            var down = new double[inside + 1];

            up[0] = fraction[0];
            for (int i = 1; i <= inside; i++)
                up[i] = Math.Max(up[i - 1], fraction[i]);

            // Down is the running minimum from the end, and up the running maximum from the start.
            // Their mean lies between them and never decreases on a curve that falls and rises
            // again.
            down[inside] = fraction[inside];
            for (int i = inside - 1; i >= 0; i--)
                down[i] = Math.Min(down[i + 1], fraction[i]);

            double floor = 0.0;
            for (int i = 0; i <= inside; i++)
            {
                double f = 0.5 * (up[i] + down[i]);
                // Clamping to the one before keeps the fractions never decreasing, which the
                // search in PlaceRisers needs.
                if (f < floor)
                    f = floor;
                if (f > 1.0)
                    f = 1.0;

                fraction[i] = f;
                floor = f;
            }

            fraction[0] = 0.0;
            fraction[inside] = 1.0;
            return fraction;
        }

        /// <summary>
        /// The first riser that stands at or after a station.
        /// </summary>
        private static int PieceAt(double[] ideal, double station)
        {
            int low = 0;
            int high = ideal.Length;

            while (low < high)
            {
                int mid = (low + high) / 2;

                // This is a lower bound search, and it needs ideal to be sorted. It returns
                // ideal.Length when every riser stands before the station.
                if (ideal[mid] < station) low = mid + 1;
                else high = mid;
            }

            return low;
        }

        /// <summary>
        /// The runs as set, without the curve's length imposed: the tread for
        /// every step and both ends, and for a landing its own set length, else
        /// the length the curve gives it, else the stair's landing length. Used
        /// when the runs cannot be fitted to the curve.
        /// </summary>
        private static double[] ExactRuns(
            Stair stair, int risers, SortedSet<int> landings,
            Dictionary<int, double> drawn, double run)
        {
            double[] minimum = new double[risers + 1];

            for (int k = 1; k < risers; k++)
            {
                if (!landings.Contains(k))
                {
                    minimum[k] = run;
                    continue;
                }

                double atRiser = SetLandingLength(stair, k);
                if (atRiser > 0.0)
                    minimum[k] = atRiser;
                else if (drawn.TryGetValue(k, out double drawnLength))
                    minimum[k] = drawnLength;
                else
                    minimum[k] = stair.LandingLengthDoc;
            }

            minimum[0] = run;
            minimum[risers] = run;

            return minimum;
        }

        /// <summary>
        /// Each riser as near the station it was placed at as the runs allow:
        /// steps at least the tread apart and landings at least their length,
        /// the whole within the curve's length. A landing with a length set, or
        /// one the curve did not draw, holds the risers either side of it
        /// together. Null when the minimum runs are longer than the curve.
        /// </summary>
        private static double[] FitRuns(
            Stair stair, double length, int risers,
            double[] ideal, SortedSet<int> landings, Dictionary<int, double> drawn, double minRun)
        {
            // The shortest the stair can be before each riser, and whether a
            // riser is tied to the next one.
            var offset = new double[risers];
            var tied = new bool[risers];

            double before = 0.0;
            double landingLength = stair.LandingLengthDoc;
            for (int k = 0; k < risers; k++)
            {
                offset[k] = before;
                // The last riser has no run after it inside the flight; its trailing run is
                // settled from the curve's length later.
                if (k + 1 >= risers)
                    continue;

                int corner = k + 1;
                if (!landings.Contains(corner))
                {
                    before += minRun;
                    continue;
                }

                double set = SetLandingLength(stair, corner);
                if (set > 0.0)
                {
                    // A set length pins the landing, so the risers either side must move as one
                    // and it keeps exactly that length.
                    tied[k] = true;
                    before += set;
                }
                else if (drawn.ContainsKey(corner))
                {
                    // A landing the curve drew is not tied. Its risers may drift apart, and the
                    // landing can grow past the stair's landing length toward where the curve
                    // placed them.
                    before += landingLength;
                }
                else
                {
                    // A landing neither set nor drawn, such as one added for a long flight, is
                    // tied at the stair's landing length so it is not stretched.
                    tied[k] = true;
                    before += landingLength;
                }
            }

            // How much the curve has to spare over the minimum runs.
            double slack = length - offset[risers - 1];

            // The tolerance scales with the length, with a floor of one, so rounding in the
            // offsets of a long curve does not reject a stair that exactly fits.
            if (slack < -1e-9 * Math.Max(1.0, length))
                return null;
            if (slack < 0.0)
                slack = 0.0;

            // The targets are the ideal stations with the minimum runs taken off, so a
            // never-decreasing series of targets is exactly a set of stations at least the minimum
            // runs apart. For ideal 1.0 and 1.1 with a run of 0.28, the targets are 1.0 and 0.82,
            // which pool to 0.91, putting the risers at 0.91 and 1.19.
            double[] target = new double[risers];
            for (int k = 0; k < risers; k++)
                target[k] = ideal[k] - offset[k];

            double[] fit = PoolAdjacentViolators(target, tied);

            double[] minimum = new double[risers + 1];
            double limit = 0.0;

            for (int k = 0; k < risers; k++)
            {
                double run = fit[k];

                if (run < 0.0)
                    run = 0.0;
                // Clamping to the slack keeps the last riser within the curve, so the final run,
                // length minus limit, is never negative.
                if (run > slack)
                    run = slack;

                double at = offset[k] + run;
                // The run before riser k is its station less the station of the riser before it.
                // Because the fit never decreases and offsets only grow, each run is at least its
                // minimum.
                minimum[k] = at - limit;
                limit = at;
            }

            // The last run takes whatever the curve has left past the last riser, so the runs
            // always add up to the curve's length.
            minimum[risers] = length - limit;
            return minimum;
        }

        /// <summary>
        /// The closest never-decreasing series to the targets, where a value
        /// tied to the one before it always shares its value. Blocks are merged
        /// backward while they are out of order, and each takes its average.
        /// </summary>
        private static double[] PoolAdjacentViolators(double[] target, bool[] tiedToNext)
        {
            int count = target.Length;
            var sum = new double[count];
            var size = new int[count];

            int blocks = 0;

            for (int i = 0; i < count; i++)
            {
                sum[blocks] = target[i];
                size[blocks] = 1;
                blocks++;

                // A riser tied to the one before joins that riser's block before any ordering, so
                // the two always get one shared value. A block merged this way may then be out of
                // order and is pooled further by the loop below.
                if (i > 0 && tiedToNext[i - 1])
                    Merge(sum, size, ref blocks);

                // Pool while the block before has the higher mean. The means are compared by
                // cross-multiplying, sum[a]*size[b] against sum[b]*size[a], so no division is
                // done; sizes are always at least one.
                while (blocks > 1 && sum[blocks - 2] * size[blocks - 1] > sum[blocks - 1] * size[blocks - 2])
                    Merge(sum, size, ref blocks);
            }

            var fit = new double[count];

            // Each block's average is written back over every slot it covers. The blocks come out
            // in order, so the result never decreases; for targets 3, 1, 2 with no ties, 3 and 1
            // pool to 2, then 2 and 2 stay apart, giving 2, 2, 2.
            int k = 0;
            for (int block = 0; block < blocks; block++)
            {
                double average = sum[block] / size[block];
                for (int j = 0; j < size[block]; j++)
                    fit[k++] = average;
            }

            return fit;
        }

        private static void Merge(double[] sum, int[] size, ref int blocks)
        {
            sum[blocks - 2] += sum[blocks - 1];
            size[blocks - 2] += size[blocks - 1];
            blocks -= 1;
        }

        /// <summary>
        /// Flight-by-flight fit. Every step in a flight is one tread, and the
        /// landings and the two ends share out what is left of the curve, each
        /// as near where the flights' risers were placed as the landing
        /// lengths allow. Null when the landings do not fit.
        /// </summary>
        private static double[] FitLandings(
            Stair stair, double length, int risers,
            double[] ideal, SortedSet<int> landings, double run)
        {
            // Flights are separated by landings. Each flight runs from its
            // first riser to the landing that closes it.
            var flightStart = new List<int>();
            var flightEnd = new List<int>();

            int startStep = 1;
            foreach (int landing in landings)
            {
                flightStart.Add(startStep);
                flightEnd.Add(landing);
                startStep = landing + 1;
            }

            // The last flight, up to the last riser.
            flightStart.Add(startStep);
            flightEnd.Add(risers);

            int flights = flightStart.Count;

            // What the treads leave for the landings and the two ends.
            double slack = length - (risers - flights) * run;

            var cumulative = new double[flights + 1];
            var corner = new double[flights + 1];

            double point = 0.0;

            for (int f = 0; f < flights; f++)
            {
                int start = flightStart[f];
                int last = flightEnd[f];

                double centre = 0.0;
                for (int k = start; k <= last; k++)
                    centre += ideal[k - 1];

                // A flight's centre is the mean of where its risers were placed. Its treads are
                // centred on that point, each half span of the flight lying either side.
                centre /= (last - start + 1);

                double halfSpan = (last - start) * run * 0.5;

                // The target for the piece before flight f is the gap from where the previous
                // flight ended to where this one, centred, would start. Piece 0 is the start
                // approach, and the pieces between flights are the landings.
                cumulative[f] = centre - halfSpan - point;
                point = centre + halfSpan;

                // Only the gaps between flights have a landing minimum. The two ends keep a
                // minimum of zero, so they can shrink to nothing.
                if (f > 0)
                    corner[f] = LandingLengthAt(stair, start - 1, stair.LandingLengthDoc);
            }

            // The last piece is whatever lies past the last flight's end, the finishing approach.
            cumulative[flights] = length - point;

            double[] target = Distribute(cumulative, corner, slack);

            if (target == null)
                return null;

            var minimum = new double[risers + 1];

            for (int k = 1; k < risers; k++)
                minimum[k] = run;

            minimum[0] = target[0];
            // The landing closing a flight sits on the riser before the next flight's first one,
            // so that index takes the landing's share.
            for (int f = 1; f < flights; f++)
                minimum[flightStart[f] - 1] = target[f];

            minimum[risers] = target[flights];

            return minimum;
        }

        /// <summary>
        /// Share a total over the pieces, each as near its target as it can be
        /// and none under its minimum. Null when the minimums do not fit.
        /// </summary>
        private static double[] Distribute(double[] target, double[] minimum, double total)
        {
            int count = target.Length;

            double floor = 0.0;
            for (int i = 0; i < count; i++)
                floor += minimum[i];

            // Null when the minimums alone overrun the total; a tolerance relative to the total
            // forgives rounding.
            if (floor > total + 1e-9 * Math.Max(1.0, total))
                return null;

            var result = new double[count];
            var pinned = new bool[count];

            for (int i = 0; i < count; i++)
                result[i] = target[i];

            // Each pass pins the pieces under their minimum and then rebalances the rest. Count
            // plus two passes bounds the loop, since each pass that does not finish pins at least
            // one more piece.
            for (int pass = 0; pass < count + 2; pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    if (result[i] < minimum[i])
                    {
                        result[i] = minimum[i];
                        pinned[i] = true;
                    }
                }

                double sum = 0.0;
                for (int i = 0; i < count; i++)
                    sum += result[i];

                double excess = sum - total;
                if (Math.Abs(excess) <= 1e-9 * Math.Max(1.0, total))
                    break;

                if (excess < 0.0)
                {
                    // Short: the free pieces grow in proportion to their size.
                    double free = 0.0;
                    int freeCount = 0;
                    for (int i = 0; i < count; i++)
                    {
                        if (pinned[i])
                            continue;
                        free += result[i];
                        freeCount++;
                    }

                    // With every piece pinned and still short, the last piece takes the shortfall
                    // so the sum still equals the total.
                    if (freeCount == 0)
                    {
                        result[count - 1] -= excess;
                        break;
                    }

                    for (int i = 0; i < count; i++)
                    {
                        if (!pinned[i])
                            result[i] -= excess * (free > 1e-12 ? result[i] / free : 1.0 / freeCount);
                    }

                    // Growing cannot push a piece under its minimum, so no further pass is needed.
                    break;
                }

                // Long: the free pieces give up what they have above their
                // minimum, in proportion.
                double room = 0.0;
                for (int i = 0; i < count; i++)
                {
                    if (!pinned[i])
                        room += result[i] - minimum[i];
                }

                // Too long, and nothing free has room above its minimum: the total cannot be met.
                if (room <= 1e-12)
                    return null;

                for (int i = 0; i < count; i++)
                {
                    if (!pinned[i])
                        result[i] -= excess * (result[i] - minimum[i]) / room;
                }
            }

            return result;
        }

        #endregion

        #region Landings

        /// <summary>
        /// The landings, as riser indices: the fixed ones, the user's own, and,
        /// where automatic landings are on, evenly spaced ones wherever a
        /// flight would otherwise have more than maxPerFlight risers.
        /// </summary>
        private static SortedSet<int> CollectLandings(
            Stair stair, int riserCount, int maxPerFlight,
            IEnumerable<int> fixedAt = null)
        {
            var landings = new SortedSet<int>();

            if (riserCount < 2)
                return landings;

            if (fixedAt != null)
            {
                foreach (int landing in fixedAt)
                {
                    // Landings at riser 0 or at the last riser would be the ends, so only inner
                    // risers are kept.
                    if (landing >= 1 && landing < riserCount)
                        landings.Add(landing);
                }
            }

            if (stair.Landings != null)
            {
                for (int i = 0; i < stair.Landings.Count; i++)
                {
                    StairLanding landing = stair.Landings[i];

                    if (landing == null || landing.AtRiser < 1 || landing.AtRiser >= riserCount)
                        continue;

                    landings.Add(landing.AtRiser);
                }
            }

            // Automatic landings are spaced between the fixed ones, so they must be worked out
            // after every fixed and user landing has been added to bounds.
            if (!stair.AutoLandings.Active || maxPerFlight < 1)
                return landings;

            var bounds = new List<int>();
            bounds.Add(0);
            bounds.AddRange(landings);
            bounds.Add(riserCount);

            for (int i = 1; i < bounds.Count; i++)
            {
                int span = bounds[i] - bounds[i - 1];
                // The number of flights a span needs is span divided by the maximum, rounded up.
                // For 25 risers and at most 12 per flight that is 3, which adds two landings.
                int needed = (span + maxPerFlight - 1) / maxPerFlight;
                if (needed < 2)
                    continue;

                // The span is shared as evenly as whole risers allow, and the first flights take
                // one extra riser each. For 25 in 3 that is 9, 8 and 8, so landings go at 9 and 17
                // past the bound.
                int size = span / needed;
                int extra = span % needed;
                int at = bounds[i - 1];

                for (int k = 0; k < needed - 1; k++)
                {
                    at += size + (k < extra ? 1 : 0);
                    landings.Add(at);
                }
            }

            return landings;
        }

        /// <summary>
        /// The corners turning by TurnLandingDegrees or more, as riser indices.
        /// The stretch a landing's length long around each corner is kept clear
        /// of risers: each leg's risers are squeezed into what is left of it,
        /// and the landing goes at the riser that meets the stretch.
        /// </summary>
        private static List<int> TurnLandings(
            Stair stair, Centreline line, List<Leg> legs, double[] ideal)
        {
            var placed = new List<int>();

            if (stair.CornerLandings == null || !stair.CornerLandings.Active)
                return placed;

            if (ideal.Length < 2 || line.TurnDegrees == null)
                return placed;

            double half = stair.LandingLengthDoc * 0.5;
            if (half <= MinimumLength)
                return placed;

            // The stretch around each corner.
            var starts = new List<double>();
            var ends = new List<double>();

            for (int i = 1; i < line.Points.Length - 1; i++)
            {
                if (line.TurnDegrees[i] < TurnLandingDegrees)
                    continue;

                // The stretch is a landing's length centred on the corner, cut at the curve's two
                // ends.
                double a = Math.Max(0.0, line.Stations[i] - half);
                double b = Math.Min(line.Length, line.Stations[i] + half);
                if (b - a <= MinimumLength)
                    continue;

                // Two corners close together share one stretch.
                int last = starts.Count - 1;
                // Corners are visited in station order, so a stretch that starts before the last
                // one ends overlaps it and widens it.
                if (last >= 0 && a <= ends[last])
                {
                    ends[last] = Math.Max(ends[last], b);
                    continue;
                }

                starts.Add(a);
                ends.Add(b);
            }

            if (starts.Count == 0)
                return placed;

            var covered = new List<double>();
            var clear = new List<double>();

            foreach (Leg leg in legs)
            {
                if (leg.Risers < 1)
                    continue;

                covered.Clear();
                clear.Clear();

                for (int i = 0; i < starts.Count; i++)
                {
                    double a = Math.Max(starts[i], leg.Start);
                    double b = Math.Min(ends[i], leg.End);
                    if (b - a <= MinimumLength)
                        continue;

                    covered.Add(a);
                    clear.Add(b);
                }

                if (covered.Count == 0)
                    continue;

                double span = leg.End - leg.Start;

                // What the stretches leave of the leg. A leg they take nearly
                // all of is left as it is.
                double standoff = 0.0;
                for (int i = 0; i < covered.Count; i++)
                    standoff += clear[i] - covered[i];

                // Inside is what the leg has clear of the stretches. The risers are compressed
                // into it in proportion, then pushed past each stretch they reach.
                double inside = span - standoff;
                if (inside <= span * 1e-6)
                    continue;

                double scale = inside / span;
                int last = leg.FirstRiser + leg.Risers;

                for (int p = leg.FirstRiser; p < last; p++)
                {
                    // Scaling about the leg's start keeps the risers in order. Adding each stretch
                    // that lies before a riser then lifts it clear of the stretch, so no riser
                    // stands inside a corner's stretch.
                    double into = leg.Start + (ideal[p] - leg.Start) * scale;

                    for (int i = 0; i < covered.Count; i++)
                    {
                        if (into < covered[i])
                            break;
                        into += clear[i] - covered[i];
                    }

                    // The result is capped at the leg's end so no riser spills into the next leg.
                    ideal[p] = Math.Min(into, leg.End);
                }
            }

            // The riser that meets the middle of each stretch.
            for (int i = 0; i < starts.Count; i++)
            {
                // PieceAt finds the first riser at or past the stretch's middle. Since the risers
                // have been cleared off the stretch, that is the riser at its far side, and the
                // landing goes there.
                int caught = PieceAt(ideal, 0.5 * (starts[i] + ends[i]));
                // A landing must sit between two risers, so index 0 and anything past the last
                // riser are dropped, as are duplicates from merged stretches.
                if (caught >= 1 && caught <= ideal.Length - 1 && !placed.Contains(caught))
                    placed.Add(caught);
            }

            return placed;
        }

        /// <summary>
        /// The landings the curve itself draws: where the climb turns back, and
        /// in the middle of each level stretch. Each gets the length between
        /// its risers, at least the stair's landing length.
        /// </summary>
        private static Dictionary<int, double> DrawnLandings(
            Stair stair, List<Leg> legs, double[] ideal)
        {
            var drawn = new Dictionary<int, double>();

            int riserCount = ideal.Length;

            var turns = new List<int>();
            int side = 0;

            foreach (Leg leg in legs)
            {
                // The risers of a leg go one way, so a leg that goes the
                // other way from the one before starts with a landing.
                if (leg.Risers > 0)
                {
                    int climb = leg.Riser > 0.0 ? 1 : -1;
                    // Side is zero until the first leg with risers, so the first climbing leg
                    // never counts as a turn back.
                    if (side != 0 && climb != side)
                        turns.Add(leg.FirstRiser);
                    side = climb;
                    continue;
                }

                // A level stretch is one landing, at its middle.
                if (leg.Flat)
                    turns.Add(PieceAt(ideal, 0.5 * (leg.Start + leg.End)));
            }

            double minimum = stair.LandingLengthDoc;
            foreach (int at in turns)
            {
                // A landing must fall between risers, and the first landing found at a riser wins.
                if (at < 1 || at > riserCount - 1 || drawn.ContainsKey(at))
                    continue;

                // A drawn landing spans from the riser before to its own riser, and is never
                // shorter than the stair's landing length.
                drawn[at] = Math.Max(ideal[at] - ideal[at - 1], minimum);
            }

            return drawn;
        }

        /// <summary>
        /// The length the user set on the landing at a riser, in document
        /// units, or zero where none is set.
        /// </summary>
        private static double SetLandingLength(Stair stair, int atRiser)
        {
            if (stair.Landings == null)
                return 0.0;

            for (int i = 0; i < stair.Landings.Count; i++)
            {
                StairLanding landing = stair.Landings[i];
                if (landing == null || landing.AtRiser != atRiser)
                    continue;

                // A length at or below 1e-9 counts as unset, so zero is returned and the caller
                // falls back to another length.
                if (landing.Length <= 1e-9)
                    return 0.0;

                // Landing lengths are held in metres and converted to the document's unit here.
                UI.Units.ConvertUnit(landing.Length, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double length);
                return length;
            }

            return 0.0;
        }

        private static double LandingLengthAt(Stair stair, int atRiser, double defaultLength)
        {
            double length = SetLandingLength(stair, atRiser);
            return length > 0.0 ? length : defaultLength;
        }

        /// <summary>
        /// The ground under a point, or the point's own height where the ground
        /// cannot be read.
        /// </summary>
        private static double GroundLevel(Point3d point, TerrainSampler sampler)
        {
            if (sampler != null && sampler.IsValid && sampler.TryHeight(point.X, point.Y, out double height))
                return height;

            return point.Z;
        }

        #endregion

        #region Geometry

        /// <summary>
        /// The stair's outline on the plan with its heights: along the right
        /// rail and back along the left, each edge stepping with the levels.
        /// </summary>
        private static StairFootprint BuildFootprint(StairSchedule schedule, Centreline line, double tolerance)
        {
            if (schedule == null || schedule.Elements == null || schedule.Elements.Count == 0)
                return null;

            if (line == null || line.Left == null || line.Right == null)
                return null;

            List<StairElement> elements = schedule.Elements;
            StairElement first = elements[0];
            StairElement last = elements[elements.Count - 1];

            // Every change of level along the stair, the ends dropping to the
            // ground where it is lower.
            var changes = new List<LevelChange>(elements.Count + 1);
            // The ends drop to the ground only where the ground is lower than the stair's first or
            // last level; a higher ground leaves the end level.
            changes.Add(new LevelChange(0.0, Math.Min(schedule.StartZ, first.Z), first.Z));

            for (int i = 0; i + 1 < elements.Count; i++)
                changes.Add(new LevelChange(elements[i].End, elements[i].Z, elements[i + 1].Z));

            changes.Add(new LevelChange(line.Length, last.Z, Math.Min(schedule.EndZ, last.Z)));

            // The ramp is held in metres and converted to the document's unit, then held to a
            // fifth of the half width.
            UI.Units.ConvertUnit(RiserRampMetres, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double ramp);
            ramp = Math.Min(ramp, line.HalfWidth * 0.2);

            List<EdgePoint> right = RailEdge(line.Right, changes, first.Z, tolerance, ramp);
            List<EdgePoint> left = RailEdge(line.Left, changes, first.Z, tolerance, ramp);

            if (right == null || left == null || right.Count < 2 || left.Count < 2)
                return null;

            int count = right.Count + left.Count + 1;

            var footprint = new StairFootprint();
            footprint.Points = new Point3d[count];
            footprint.Sides = new Position[count];
            footprint.Stations = new double[count];

            int at = 0;
            for (int i = 0; i < right.Count; i++, at++)
            {
                EdgePoint point = right[i];
                footprint.Points[at] = new Point3d(point.X, point.Y, point.Z);
                // The first and last points of each rail are the stair's ends, not its sides.
                footprint.Sides[at] = i == 0 || i == right.Count - 1 ? Position.End : Position.Right;
                footprint.Stations[at] = point.S;
            }

            for (int i = left.Count - 1; i >= 0; i--, at++)
            {
                EdgePoint point = left[i];
                footprint.Points[at] = new Point3d(point.X, point.Y, point.Z);
                footprint.Sides[at] = i == 0 || i == left.Count - 1 ? Position.End : Position.Left;
                footprint.Stations[at] = point.S;
            }

            // Closed.
            footprint.Points[at] = footprint.Points[0];
            footprint.Sides[at] = footprint.Sides[0];
            footprint.Stations[at] = footprint.Stations[0];

            return footprint;
        }

        /// <summary>
        /// One edge of the footprint along a rail: the rail's corners at the
        /// level they stand on, and a short ramp at each change of level.
        /// </summary>
        private static List<EdgePoint> RailEdge(
            StairRail rail, List<LevelChange> changes, double firstLevel, double tolerance, double ramp)
        {
            if (rail == null || rail.Count < 2)
                return null;

            // The rail's corners on the plan. Points that coincide are one
            // corner, met from the first of their stations to the last.
            var xs = new List<double>(rail.Count);
            var ys = new List<double>(rail.Count);
            var firstStation = new List<double>(rail.Count);
            var lastStation = new List<double>(rail.Count);

            for (int i = 0; i < rail.Count; i++)
            {
                int kept = xs.Count;
                if (kept > 0)
                {
                    double dx = rail.X[i] - xs[kept - 1];
                    double dy = rail.Y[i] - ys[kept - 1];
                    // Points that coincide on the plan, as at a mitred join on the inside of a
                    // turn, are one corner. Its stations run from the first point to the last, so
                    // a change of level within them lands on that corner.
                    if (dx * dx + dy * dy <= tolerance * tolerance)
                    {
                        lastStation[kept - 1] = rail.S[i];
                        continue;
                    }
                }

                xs.Add(rail.X[i]);
                ys.Add(rail.Y[i]);
                firstStation.Add(rail.S[i]);
                lastStation.Add(rail.S[i]);
            }

            int corners = xs.Count;
            if (corners < 2)
                return null;

            // Distance along the rail on the plan.
            var along = new double[corners];
            for (int i = 1; i < corners; i++)
            {
                double dx = xs[i] - xs[i - 1];
                double dy = ys[i] - ys[i - 1];
                along[i] = along[i - 1] + Math.Sqrt(dx * dx + dy * dy);
            }

            double total = along[corners - 1];

            // Each change of level, placed on the rail. Changes that fall
            // together are one.
            var at = new List<double>(changes.Count);
            var before = new List<double>(changes.Count);
            var after = new List<double>(changes.Count);

            int segment = 0;
            for (int i = 0; i < changes.Count; i++)
            {
                double station = changes[i].Station;

                while (segment + 1 < corners && firstStation[segment + 1] <= station)
                    segment++;

                double position;
                // A station that falls within a corner's stations sits on that corner; otherwise
                // it is placed part way along the piece by station.
                if (segment >= corners - 1 || station <= lastStation[segment])
                {
                    position = along[segment];
                }
                else
                {
                    double span = firstStation[segment + 1] - lastStation[segment];
                    double t = span > 0.0 ? (station - lastStation[segment]) / span : 0.0;
                    if (t < 0.0)
                        t = 0.0;
                    else if (t > 1.0)
                        t = 1.0;

                    position = along[segment] + (along[segment + 1] - along[segment]) * t;
                }

                int placed = at.Count;
                // Changes placed within tolerance merge into one. The first one's level before is
                // kept, and the last one's level after.
                if (placed > 0 && position - at[placed - 1] <= tolerance)
                {
                    after[placed - 1] = changes[i].After;
                }
                else
                {
                    at.Add(position);
                    before.Add(changes[i].Before);
                    after.Add(changes[i].After);
                }
            }

            // A change that changes nothing is dropped.
            for (int i = at.Count - 1; i >= 0; i--)
            {
                // The negated test also drops a change whose level is NaN.
                if (!(Math.Abs(after[i] - before[i]) > tolerance))
                {
                    at.RemoveAt(i);
                    before.RemoveAt(i);
                    after.RemoveAt(i);
                }
            }

            // Each change is ramped over a short length, a rise ahead of
            // where it happens and a drop behind it, never more than half
            // way to the next.
            int steps = at.Count;
            var rampStart = new double[steps];
            var rampEnd = new double[steps];

            for (int i = 0; i < steps; i++)
            {
                if (after[i] > before[i])
                {
                    // A rise is ramped forward and a drop backward, so the edge never stands above
                    // the lower level at the step's own station. Each ramp is kept to half the gap
                    // to its neighbour.
                    double room = i + 1 < steps ? (at[i + 1] - at[i]) * 0.5 : total - at[i];
                    double length = Math.Min(ramp, Math.Max(0.0, room));
                    rampStart[i] = at[i];
                    rampEnd[i] = at[i] + length;
                }
                else
                {
                    double room = i > 0 ? (at[i] - at[i - 1]) * 0.5 : at[i];
                    double length = Math.Min(ramp, Math.Max(0.0, room));
                    rampStart[i] = at[i] - length;
                    rampEnd[i] = at[i];
                }
            }

            var edge = new List<EdgePoint>(corners + 2 * steps);

            // The ramp ends placed so far, two per change, the piece of the
            // rail the next one falls on, and the change the corners are at.
            int end = 0;
            int piece = 0;
            int current = 0;

            for (int v = 0; v < corners; v++)
            {
                // The ramp ends up to this corner.
                while (end < 2 * steps)
                {
                    // The ramp ends are taken in order, two to each change: even for the start,
                    // odd for the end.
                    int index = end >> 1;
                    bool isStart = (end & 1) == 0;
                    double position = isStart ? rampStart[index] : rampEnd[index];
                    if (position > along[v])
                        break;

                    while (piece < corners - 2 && along[piece + 1] < position)
                        piece++;

                    double length = along[piece + 1] - along[piece];
                    double t = length > 0.0 ? (position - along[piece]) / length : 0.0;
                    if (t < 0.0)
                        t = 0.0;
                    else if (t > 1.0)
                        t = 1.0;

                    var point = new EdgePoint
                    {
                        X = xs[piece] + (xs[piece + 1] - xs[piece]) * t,
                        Y = ys[piece] + (ys[piece + 1] - ys[piece]) * t,
                        Z = isStart ? before[index] : after[index],
                        S = t > 0.0
                            ? lastStation[piece] + (firstStation[piece + 1] - lastStation[piece]) * t
                            : firstStation[piece],
                        U = position,
                    };

                    AddEdgePoint(edge, point, tolerance);
                    end++;
                }

                // The corner itself, at the level it stands on, or part way
                // up a ramp it falls on.
                while (current < steps && rampEnd[current] < along[v])
                    current++;

                double z;
                // A corner under a ramp takes a height interpolated along it; a ramp of no width
                // takes the lower of its two levels.
                if (current < steps && rampStart[current] <= along[v])
                {
                    double width = rampEnd[current] - rampStart[current];
                    z = width > 0.0
                        ? before[current] + (after[current] - before[current]) * (along[v] - rampStart[current]) / width
                        : Math.Min(before[current], after[current]);
                }
                else if (current > 0)
                {
                    z = after[current - 1];
                }
                else
                {
                    // Before any change, the corner stands at the first change's level before, or
                    // at the first element's level where nothing changes.
                    z = steps > 0 ? before[0] : firstLevel;
                }

                var corner = new EdgePoint
                {
                    X = xs[v],
                    Y = ys[v],
                    Z = z,
                    S = firstStation[v],
                    U = along[v],
                };

                AddEdgePoint(edge, corner, tolerance);
            }

            // Ramp ends past the last corner go at the last corner.
            for (; end < 2 * steps; end++)
            {
                int index = end >> 1;
                bool isStart = (end & 1) == 0;

                var point = new EdgePoint
                {
                    X = xs[corners - 1],
                    Y = ys[corners - 1],
                    Z = isStart ? before[index] : after[index],
                    S = lastStation[corners - 1],
                    U = total,
                };

                AddEdgePoint(edge, point, tolerance);
            }

            return edge;
        }

        /// <summary>
        /// Add a point to an edge. A point on top of the last one is not
        /// added; the lower of the two heights is kept.
        /// </summary>
        private static void AddEdgePoint(List<EdgePoint> edge, EdgePoint point, double tolerance)
        {
            int count = edge.Count;
            if (count > 0)
            {
                EdgePoint last = edge[count - 1];
                double dx = point.X - last.X;
                double dy = point.Y - last.Y;
                if (dx * dx + dy * dy <= tolerance * tolerance)
                {
                    if (point.Z < last.Z)
                    {
                        // The lower height wins, so where a ramp end and a corner coincide, the
                        // edge never rides over the step.
                        last.Z = point.Z;
                        edge[count - 1] = last;
                    }
                    return;
                }
            }

            edge.Add(point);
        }

        /// <summary>
        /// One tread: its top at the element's level between the two rails,
        /// and, with a thickness, its underside and sides. False where the
        /// element has no run or no area.
        /// </summary>
        private static bool BuildStep(
            StairElement element, Centreline line, double thickness, double tolerance,
            List<StairRailPoint> left, List<StairRailPoint> right,
            out Mesh solid, out Polyline outline)
        {
            solid = null;
            outline = null;

            if (!(element.End > element.Start))
                return false;

            // The walk lists are reused by every step, so both are refilled here before any is
            // read.
            line.Left.Walk(element.Start, element.End, tolerance, left);
            line.Right.Walk(element.Start, element.End, tolerance, right);

            int leftCount = left.Count;
            int rightCount = right.Count;
            // Fewer than three rail points cannot make a triangle.
            if (leftCount + rightCount < 3)
                return false;

            double z = element.Z;
            bool hasThickness = thickness > MinimumLength;

            var mesh = new Mesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;

            // The top, left rail then right.
            for (int i = 0; i < leftCount; i++)
                mesh.Vertices.Add(left[i].X, left[i].Y, z);
            for (int i = 0; i < rightCount; i++)
                mesh.Vertices.Add(right[i].X, right[i].Y, z);

            int bottom = mesh.Vertices.Count;

            // The underside, in the same order.
            if (hasThickness)
            {
                double underside = z - thickness;
                for (int i = 0; i < leftCount; i++)
                    mesh.Vertices.Add(left[i].X, left[i].Y, underside);
                for (int i = 0; i < rightCount; i++)
                    mesh.Vertices.Add(right[i].X, right[i].Y, underside);
            }

            // Triangles between the rails, advancing along whichever rail's
            // next point comes first. Slivers are skipped.
            double minimumArea = tolerance * tolerance;
            int l = 0;
            int r = 0;
            while (l < leftCount - 1 || r < rightCount - 1)
            {
                bool advanceLeft;
                if (l >= leftCount - 1)
                {
                    advanceLeft = false;
                }
                else if (r >= rightCount - 1)
                {
                    advanceLeft = true;
                }
                else
                {
                    StairRailPoint nextLeft = left[l + 1];
                    StairRailPoint nextRight = right[r + 1];
                    // On equal stations, the left rail goes first unless its point ranks above the
                    // right one, which keeps the strip from crossing itself.
                    advanceLeft = nextLeft.S < nextRight.S ||
                                  (nextLeft.S == nextRight.S && !(nextLeft.Rank > nextRight.Rank));
                }

                int a = l;
                int b = leftCount + r;
                int c = advanceLeft ? l + 1 : leftCount + r + 1;

                if (advanceLeft)
                    l++;
                else
                    r++;

                // Only triangles turning positively by more than tolerance squared are kept;
                // slivers and reversed triangles are dropped.
                if (SignedArea(left, right, a, b, c) > minimumArea)
                {
                    mesh.Faces.AddFace(a, b, c);
                    if (hasThickness)
                        mesh.Faces.AddFace(bottom + a, bottom + c, bottom + b);
                }
            }

            if (hasThickness)
            {
                // The sides along each rail.
                for (int i = 0; i < leftCount - 1; i++)
                    mesh.Faces.AddFace(i + 1, bottom + i + 1, bottom + i, i);

                for (int i = 0; i < rightCount - 1; i++)
                {
                    int from = leftCount + i;
                    int to = leftCount + i + 1;
                    mesh.Faces.AddFace(from, bottom + from, bottom + to, to);
                }

                // The front and back, where the rails do not meet.
                int startLeft = 0;
                int startRight = leftCount;
                int endLeft = leftCount - 1;
                int endRight = leftCount + rightCount - 1;

                // Where the two rails meet at a point, as at the inner side of a sharp turn, there
                // is no face across it.
                if (!SameXY(left[0], right[0], tolerance))
                    mesh.Faces.AddFace(startLeft, bottom + startLeft, bottom + startRight, startRight);

                if (!SameXY(left[leftCount - 1], right[rightCount - 1], tolerance))
                    mesh.Faces.AddFace(endRight, bottom + endRight, bottom + endLeft, endLeft);
            }

            if (mesh.Faces.Count == 0)
                return false;

            // Culling drops the vertices no kept face uses.
            mesh.Vertices.CullUnused();
            mesh.Compact();
            mesh.Normals.ComputeNormals();

            // The plan outline at the tread's level, closed.
            outline = new Polyline();
            for (int i = 0; i < leftCount; i++)
                outline.Add(new Point3d(left[i].X, left[i].Y, z));
            for (int i = rightCount - 1; i >= 0; i--)
                outline.Add(new Point3d(right[i].X, right[i].Y, z));
            outline.Add(new Point3d(left[0].X, left[0].Y, z));

            solid = mesh;
            return true;
        }

        private static double SignedArea(List<StairRailPoint> left, List<StairRailPoint> right, int a, int b, int c)
        {
            StairRailPoint pa = Corner(left, right, a);
            StairRailPoint pb = Corner(left, right, b);
            StairRailPoint pc = Corner(left, right, c);
            return 0.5 * ((pb.X - pa.X) * (pc.Y - pa.Y) - (pc.X - pa.X) * (pb.Y - pa.Y));
        }

        // A top vertex index, left rail first, as its rail point.
        private static StairRailPoint Corner(List<StairRailPoint> left, List<StairRailPoint> right, int index)
        {
            if (index >= left.Count)
                return right[index - left.Count];
            return left[index];
        }

        private static bool SameXY(StairRailPoint a, StairRailPoint b, double tolerance)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy <= tolerance * tolerance;
        }

        #endregion

        #region Types

        // A stretch of the curve between two vertices that climbs one way,
        // or stands level, and the risers it holds.
        private sealed class Leg
        {
            public int First;
            public int Last;
            public double Start;
            public double End;
            public double FromZ;
            public double ToZ;
            public bool Linear;
            public bool Flat;
            public double StartLevel;
            public int Risers;
            public double Riser;
            public int FirstRiser;
        }

        private struct VertexSpan
        {
            public int First;
            public int Last;

            public VertexSpan(int first, int last)
            {
                First = first;
                Last = last;
            }
        }

        private struct LevelChange
        {
            public double Station;
            public double Before;
            public double After;

            public LevelChange(double station, double before, double after)
            {
                Station = station;
                Before = before;
                After = after;
            }
        }

        private struct EdgePoint
        {
            public double X;
            public double Y;
            public double Z;
            public double S;
            public double U;
        }

        #endregion
    }

    #endregion
}
