using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ShapeUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using UI;
using static UI.Units;
namespace Welrolor
{
    public class VariableOffset : INotifyPropertyChanged
    {
        #region Properties
        //values that act like the domain of the curve
        private ObservableCollection<int> _curveDomain = new ObservableCollection<int>();

        //value that act like the percentage of offset to use along the `CurveDomain`
        private ObservableCollection<double> _offsetFactors = new ObservableCollection<double>();

        #region Arclength cache

        // Normalized arc-length of every polyline vertex, kept so the per-point offset
        // lookup is a dictionary/array read. Valid while the stamp below still matches
        // the polyline handed in.
        private Dictionary<int, double> _lengthParameters;
        private double[] _lengthArray;
        private Polyline _lengthCachePolyline;
        private PolylineStamp _lengthCacheStamp;

        // Cheap identity/shape stamp for cache invalidation: the count and the first,
        // middle and last vertices, compared exactly.
        private struct PolylineStamp
        {
            int _count;
            Point3d _first;
            Point3d _mid;
            Point3d _last;

            public static PolylineStamp Of(Polyline p)
            {
                var s = new PolylineStamp();
                // A null or empty polyline leaves the default stamp, with count 0 and all points
                // zero.
                if (p == null || p.Count == 0)
                    return s;

                s._count = p.Count;
                s._first = p[0];
                s._mid = p[p.Count / 2];
                s._last = p[p.Count - 1];
                return s;
            }

            public bool SameAs(PolylineStamp o) =>
                _count == o._count && _first == o._first && _mid == o._mid && _last == o._last;
        }
        #endregion

        /// <summary>
        /// The normalized positions of the anchors along the path, parallel to <see cref="CurveDomain"/>.
        /// </summary>
        public List<double> AnchorParameters { get; set; }

        /// <summary>
        /// Anchor positions expressed as fractional spans of the vertex frame named by
        /// <see cref="AnchorFrameCount"/>: the integer part selects the frame entry and the
        /// fractional part interpolates linearly to the next one. Cleared whenever
        /// <see cref="AnchorParameters"/> is.
        /// </summary>
        public List<double> AnchorSpans { get; set; }

        /// <summary>
        /// Length of the frame <see cref="AnchorSpans"/> was derived on (0 = no frame;
        /// spans equal the parameters).
        /// </summary>
        public int AnchorFrameCount { get; set; }

        /// <summary>
        /// Supplies the normalized anchor frame for a polyline. Installed by the owning path.
        /// </summary>
        internal Func<Polyline, double[]> AnchorFrameProvider;

        // Version stamp for the cached positions below (any mutation of the anchor data).
        private int _anchorVersion;
        private int _anchorCacheVersion = -1;
        private Polyline _anchorCachePolyline;
        private PolylineStamp _anchorCacheStamp;
        private double[] _anchorCachePositions;

        // True when the stored anchor arrays are parallel to CurveDomain.
        private bool HasAnchorPositions =>
            CurveDomain != null
            && CurveDomain.Count > 0
            && OffsetFactors != null && OffsetFactors.Count == CurveDomain.Count
            && AnchorParameters != null && AnchorParameters.Count == CurveDomain.Count
            && AnchorSpans != null && AnchorSpans.Count == CurveDomain.Count;


        public bool HasVariableOffset
        {
            get
            {
                // More than two anchors is variable offset outright; exactly two read as
                // variable offset whenever they differ from the 1/1 default.
                if (OffsetFactors?.Count > 2)
                    return true;

                // Two anchors both at factor 1 match a uniform offset and do not count as
                // variable.
                return OffsetFactors?.Count == 2 && (OffsetFactors[0] != 1 || OffsetFactors[1] != 1);
            }
        }


        /// <summary>
        /// The base offset binding
        /// </summary>
        private NumericalBinding _offset;
        public NumericalBinding Offset
        {
            get => _offset;
            set
            {
                if (_offset != null)
                    _offset.PropertyChanged -= InvokePropertyChanged;

                _offset = value;

                if (_offset != null)
                    _offset.PropertyChanged += InvokePropertyChanged;

                OnPropertyChanged(nameof(Offset));
            }
        }


        private BooleanBinding _smooth;

        /// <summary>
        /// A numeric slider for applying a slope rather than typing <see cref="Offset"/>.
        /// When enabled (and terrain exists), offsets are derived from elevation gradient.
        /// Default is disabled (Slope = 0).
        /// </summary>
        private NumericalBinding _slope;


        public NumericalBinding Slope
        {
            get => _slope;
            set
            {
                if (_slope != null)
                    _slope.PropertyChanged -= InvokeSlopePropertyChanged;

                _slope = value;

                if (_slope != null)
                    _slope.PropertyChanged += InvokeSlopePropertyChanged;

                OnPropertyChanged(nameof(Slope));
            }
        }


        /// <summary>
        /// A slope of zero means the override is off.
        /// </summary>
        public bool SlopeOverrideEnabled => Slope != null && Slope.CurrentValue > 0;


        public event PropertyChangedEventHandler PropertyChanged;

        private void InvokeSlopePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy == true) return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs($"Slope.{e.PropertyName}"));
        }



        public ObservableCollection<double> OffsetFactors
        {
            get => _offsetFactors;
            set
            {
                if (_offsetFactors != null)
                    _offsetFactors.CollectionChanged -= OnOffsetFactorsChanged;

                _offsetFactors = value;

                if (_offsetFactors != null)
                    _offsetFactors.CollectionChanged += OnOffsetFactorsChanged;

                OnPropertyChanged(nameof(OffsetFactors));
            }
        }

        public ObservableCollection<int> CurveDomain
        {
            get => _curveDomain;
            set
            {
                if (_curveDomain != null)
                    _curveDomain.CollectionChanged -= OnCurveDomainChanged;

                _curveDomain = value;

                if (_curveDomain != null)
                    _curveDomain.CollectionChanged += OnCurveDomainChanged;

                OnPropertyChanged(nameof(CurveDomain));
            }
        }

        #endregion

        public VariableOffset()
        {
            EnsureSlope();
        }

        private void InvokePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy == true)
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs($"Offset.{e.PropertyName}"));
        }

        private void OnCurveDomainChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Runtime.Busy == true)
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurveDomain)));
        }

        private void OnOffsetFactorsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Runtime.Busy == true)
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetFactors)));
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (Runtime.Busy == true)
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public VariableOffset(double currentOffsetValue)
        {
            EnsureSlope();

            if (Offset == null)
                Offset = new NumericalBinding
                {
                    CurrentValue = currentOffsetValue,
                    Unit = UI.Unit.Meters
                };

            Offset.CurrentValue = currentOffsetValue;
        }

        public VariableOffset(VariableOffset variableOffset)
        {
            EnsureSlope();

            if (Offset == null)
                Offset = new NumericalBinding();

            // Busy is set while copying so the per-item collection changes raise no
            // PropertyChanged. The earlier state is restored afterwards.
            var wasBusy = Runtime.Busy;
            Runtime.Busy = true;

            Offset.ReadAllValuesFromBinding(variableOffset.Offset);

            CurveDomain.Clear();
            foreach (var b in variableOffset.CurveDomain)
                CurveDomain.Add(b);

            OffsetFactors.Clear();
            foreach (var a in variableOffset.OffsetFactors)
                OffsetFactors.Add(a);

            if (variableOffset.Slope != null)
                Slope.ReadAllValuesFromBinding(variableOffset.Slope);

            // Clone the anchor data too.
            CopyAnchoringFrom(variableOffset);

            Runtime.Busy = wasBusy;
        }

        private void CopyAnchoringFrom(VariableOffset source)
        {
            AnchorParameters = source.AnchorParameters != null
                ? new List<double>(source.AnchorParameters)
                : null;
            AnchorSpans = source.AnchorSpans != null
                ? new List<double>(source.AnchorSpans)
                : null;
            AnchorFrameCount = source.AnchorFrameCount;
            // Bumping the version makes any cached positions from before the copy stale.
            _anchorVersion++;
            // AnchorFrameProvider belongs to the owning curve and is not copied.
        }

        private void EnsureSlope()
        {
            if (Slope != null)
                return;

            Slope = new NumericalBinding
            {
                Name = "Slope",
                Unit = UI.Unit.Unset,
                NonNegative = true,
                MinAllowedValue = 0,
                MaxValue = 1.0,
                MinValue = 0.0,
                Increment = 0.01,
                CurrentValue = 0
            };
        }

        public void ReadDeepCopy(VariableOffset variableOffset)
        {
            var wasBusy = Runtime.Busy;
            Runtime.Busy = true;

            // New collections are assigned here rather than cleared and refilled. The setters
            // re-hook the change handlers but notify nothing while Busy is set.
            OffsetFactors = new ObservableCollection<double>(variableOffset.OffsetFactors);
            CurveDomain = new ObservableCollection<int>(variableOffset.CurveDomain);
            Offset.ReadAllValuesFromBinding(variableOffset.Offset);
            if (variableOffset.Slope != null)
                Slope.ReadAllValuesFromBinding(variableOffset.Slope);

            CopyAnchoringFrom(variableOffset);

            Runtime.Busy = wasBusy;
        }


        #region Methods

        public void RemoveOffsetFactorsDomain(int i)
        {
            int remIndex = CurveDomain.IndexOf(i);

            if (remIndex != -1)
            {
                // Keep the anchor data in step with the domain (the entries are parallel arrays).
                var anchored = HasAnchorPositions;

                var wasBusy = Runtime.Busy;
                Runtime.Busy = true;

                CurveDomain.RemoveAt(remIndex);
                OffsetFactors.RemoveAt(remIndex);

                if (anchored)
                {
                    AnchorParameters.RemoveAt(remIndex);
                    AnchorSpans.RemoveAt(remIndex);
                }
                // The version is bumped even when no anchor arrays were present, which drops
                // cached positions.
                _anchorVersion++;

                Runtime.Busy = wasBusy;
            }
        }

        public void AddOffsetFactorsDomain(WelrolorPath parentPath, double offsetFactor, int index, out int? additionalActiveIndex)
        {
            additionalActiveIndex = null;

            int remIndex = CurveDomain.IndexOf(index);
            // An index that already has an anchor only has its factor replaced. The domain and the
            // anchor positions stay as they are.
            if (remIndex != -1)
            {
                var wasBusy = Runtime.Busy;
                Runtime.Busy = true;

                OffsetFactors[remIndex] = offsetFactor;

                Runtime.Busy = wasBusy;
                return;
            }

            // Read the anchor positions from the polyline being edited before the domain changes.
            var anchorReference = parentPath != null && this == parentPath.Offset
                ? (Runtime.WelrolorEditMode.MouseMode == MouseMode.Glue ? parentPath.Boundary?.BoundaryPolyline : parentPath.CustomCurve?.CurvePolyline)
                : null;
            // Anchor positions are snapshotted before the domain is changed, because
            // GetAnchorPositions reads CurveDomain.Count and the stored arrays, which the insert
            // below puts out of step. The copy keeps the snapshot from being changed through the
            // cache array.
            var priorAnchorPositions = anchorReference != null && HasAnchorPositions
                ? (double[])GetAnchorPositions(anchorReference).Clone()
                : null;
            int splitInsertedIndex = -1;

            var wasBusyMain = Runtime.Busy;
            Runtime.Busy = true;

            if (CurveDomain.Count == 0)
            {
                if (Runtime.WelrolorEditMode.MouseMode == MouseMode.Glue)
                {
                    var maxIndex = parentPath.Boundary.BoundaryPolyline.Count - 1;

                    // Define the anchor indices for the initial domain
                    // Only 2 anchors are allowed at the time
                    int midPoint = (index + maxIndex / 2) % (maxIndex + 1);

                    if (index < midPoint)
                    {
                        CurveDomain.Add(index);
                        OffsetFactors.Add(offsetFactor);

                        CurveDomain.Add(midPoint);
                        OffsetFactors.Add(1);
                    }
                    else
                    {
                        CurveDomain.Add(midPoint);
                        OffsetFactors.Add(1);

                        CurveDomain.Add(index);
                        OffsetFactors.Add(offsetFactor);
                    }

                    additionalActiveIndex = midPoint;
                }

                else if (Runtime.WelrolorEditMode.MouseMode == MouseMode.Offset)
                {
                    var polyline = parentPath.CustomCurve.CurvePolyline;

                    var maxIndex = polyline.Count - 1;

                    // Define the anchor indices for the initial domain
                    if (polyline.IsClosed)
                    {
                        if (index == 0 || index == maxIndex)
                        {
                            CurveDomain.Add(index);
                            OffsetFactors.Add(offsetFactor);

                            CurveDomain.Add(maxIndex);
                            OffsetFactors.Add(offsetFactor);
                        }
                        else
                        {
                            CurveDomain.Add(0);
                            CurveDomain.Add(index);
                            CurveDomain.Add(maxIndex);

                            OffsetFactors.Add(1);
                            OffsetFactors.Add(offsetFactor);
                            OffsetFactors.Add(1);
                        }
                    }
                    else
                    {
                        if (index == 0)
                        {
                            CurveDomain.Add(0);
                            CurveDomain.Add(maxIndex);

                            OffsetFactors.Add(offsetFactor);
                            OffsetFactors.Add(1);
                        }
                        else if (index == maxIndex)
                        {
                            CurveDomain.Add(0);
                            CurveDomain.Add(maxIndex);

                            OffsetFactors.Add(1);
                            OffsetFactors.Add(offsetFactor);
                        }
                        else
                        {
                            CurveDomain.Add(0);
                            CurveDomain.Add(index);
                            CurveDomain.Add(maxIndex);

                            OffsetFactors.Add(1);
                            OffsetFactors.Add(offsetFactor);
                            OffsetFactors.Add(1);
                        }
                    }
                }
            }

            else
            {
                // The insertion point is the count of smaller entries, so CurveDomain stays sorted
                // ascending, provided it was already sorted. OffsetFactors is inserted at the same
                // slot to stay parallel.
                var a = CurveDomain.TakeWhile(d => d < index).Count();

                OffsetFactors.Insert(a, offsetFactor);
                CurveDomain.Insert(a, index);

                splitInsertedIndex = a;
            }

            // Keep the anchor data in step by hand - these domain mutations run with
            // Runtime.Busy suppressing PropertyChanged.
            if (anchorReference != null && anchorReference.Count >= 2)
            {
                var positions = new List<double>(CurveDomain.Count);

                // When this edit inserted into an existing domain, the existing anchors keep
                // their prior positions and only the new anchor is derived from its vertex.
                bool holdExisting = splitInsertedIndex >= 0
                    && priorAnchorPositions != null
                    && priorAnchorPositions.Length + 1 == CurveDomain.Count;

                for (int i = 0; i < CurveDomain.Count; i++)
                {
                    if (holdExisting && i != splitInsertedIndex)
                        positions.Add(priorAnchorPositions[i < splitInsertedIndex ? i : i - 1]);
                    else
                        positions.Add(IndexToParameter(anchorReference, CurveDomain[i], CurveDomain.Max()));
                }
                SetAnchorParameters(anchorReference, positions);
            }

            Runtime.Busy = wasBusyMain;
        }

        #region Slope-derived VariableOffset

        /// <summary>
        /// Overrides <see cref="Offset"/> with the slope-derived distance from the centerline
        /// to the terrain at the given path point, measured along the point's normal.
        /// Formula: offset = |pointElevation − groundElevation| / slope.
        /// </summary>
        public double OverrideOffsetWithSlope(double slope, Polyline plyline, int targetPointIndex, Mesh terrainMesh = null)
        {
            ConvertUnit(Offset.CurrentValue, Offset.Unit, Runtime.DocumentUnit.Unit, out double currentOffset);

            if (plyline == null || targetPointIndex < 0 || targetPointIndex >= plyline.Count)
                return currentOffset;

            // Reset any variable offset data; a disengaged slope keeps the current offset.
            ResetVariableOffsetData();
            if (slope <= 0)
                return currentOffset;

            if (terrainMesh == null)
            {
                if (Runtime.ShapeData.Terrain.Count == 0)
                    return currentOffset;

                var terrain = Runtime.ShapeData.Terrain[0] as Terrain;
                Runtime.ShapeData.GetActiveLayer(out int activeLayerIndex);
                terrainMesh = terrain?.GetTopographyMesh(activeLayerIndex);
            }

            if (terrainMesh == null)
                return currentOffset;

            double calculatedOffset = slope;

            var targetPoint = plyline[targetPointIndex];
            if (!TrySampleTerrainZ(terrainMesh, targetPoint, out double terrainZAtTarget))
                return currentOffset;   // point is outside the terrain — keep current offset

            // Initial guess: offset from the target point's own elevation to the terrain's
            // elevation directly below/above it.
            double dZ = Math.Abs(targetPoint.Z - terrainZAtTarget);
            // The horizontal run is the rise divided by the slope. Example: a 2 m drop at slope
            // 0.5 gives a 4 m run.
            double distance = dZ / calculatedOffset;

            // Iterative refinement: step out along the outward normal to find the ground
            // at the offset point, then recompute the drop from there.
            var outward = GetOutwardDirection(plyline, targetPointIndex);

            if (!outward.IsZero)
            {
                // The loop stops once successive estimates differ by less than ten model
                // tolerances, falling back to 0.01 without an active document. It is capped at
                // five passes.
                var tolerance = (RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001) * 10.0;

                for (int i = 0; i < 5; i++)
                {
                    var offsetPoint = targetPoint + outward * distance;

                    if (!TrySampleTerrainZ(terrainMesh, offsetPoint, out double groundZ))
                        break;   // left the terrain — keep the last stable estimate

                    var newDistance = Math.Abs(targetPoint.Z - groundZ) / calculatedOffset;

                    if (Math.Abs(newDistance - distance) < tolerance)
                    {
                        distance = newDistance;
                        break;
                    }

                    distance = newDistance;
                }
            }

            // The result is never below the binding's minimum allowed value.
            return Math.Max(distance, Offset.MinAllowedValue);
        }

        /// <summary>
        /// Fallback offset for the slope-override path when no terrain exists: the current
        /// value of this offset's own Offset binding.
        /// </summary>
        public double GetFallbackOffset()
        {
            if (Offset == null) return 0;

            ConvertUnit(Offset.CurrentValue, Offset.Unit, Runtime.DocumentUnit.Unit, out double value);
            return value;
        }

        /// <summary>
        /// Static method to get the appropriate VariableOffset based on position relative to terrain.
        /// </summary>
        public static double GetSlopeDerivedOffset(
            VariableOffset cuttingOffset,
            VariableOffset fillingOffset,
            Polyline plyline,
            int targetPointIndex,
            Mesh terrainMesh)
        {
            if (plyline == null || targetPointIndex < 0 || targetPointIndex >= plyline.Count || terrainMesh == null)
            {
                var fallback = cuttingOffset ?? fillingOffset;
                // Without a usable point or mesh, the cutting offset's plain value is preferred,
                // then the filling offset's.
                return fallback != null ? fallback.GetFallbackOffset() : 0.0; // slope override requires terrain
            }

            // A point above the ground is in fill, otherwise in cut.
            Point3d targetPoint = plyline[targetPointIndex];

            VariableOffset selectedOffset;

            if (TrySampleTerrainZ(terrainMesh, targetPoint, out double terrainZAtTarget))
            {
                // A point on or above the ground counts as fill.
                selectedOffset = (targetPoint.Z - terrainZAtTarget) >= 0 ? fillingOffset : cuttingOffset;
            }
            else
            {
                // The point is off the terrain footprint: use the cutting offset.
                selectedOffset = cuttingOffset;
            }

            if (selectedOffset == null)
                selectedOffset = cuttingOffset ?? fillingOffset;

            if (selectedOffset == null)
                return 0.0;

            // Pass the already resolved mesh forward so it isn't rebuilt per point.
            return selectedOffset.OverrideOffsetWithSlope(selectedOffset.Slope.CurrentValue, plyline, targetPointIndex, terrainMesh);
        }

        /// <summary>
        /// Samples <paramref name="terrainMesh"/> vertically and reports the terrain
        /// height at <paramref name="point"/>. False when the point misses the terrain
        /// footprint entirely.
        /// </summary>
        private static bool TrySampleTerrainZ(Mesh terrainMesh, Point3d point, out double terrainZ)
        {
            terrainZ = 0;

            // The ray starts far above the point and casts straight down, so it can hit terrain
            // that is above the point as well as below it.
            var rayOrigin = point + (Vector3d.ZAxis * 99999);
            var terrainRay = new Ray3d(rayOrigin, -Vector3d.ZAxis);
            double t = Intersection.MeshRay(terrainMesh, terrainRay);
            if (t < 0)
                return false;

            terrainZ = terrainRay.PointAt(t).Z;
            return true;
        }

        /// <summary>
        /// 2D outward normal of the polyline at <paramref name="index"/>, derived from the
        /// segment tangent (previous → next) and oriented away from the polyline's center.
        /// </summary>
        private static Vector3d GetOutwardDirection(Polyline plyline, int index)
        {
            // A closed polyline repeats vertex 0 at the end, so that duplicate is left out of the
            // neighbour wrap.
            int count = plyline.IsClosed ? plyline.Count - 1 : plyline.Count; // physical vertex count (closed curves duplicate vertex 0)
            if (count < 2)
                return Vector3d.Zero;

            // Previous/next vertices (wrapped on closed, clamped on open polylines).
            int previous = plyline.IsClosed ? ((index - 1) + count) % count : Math.Max(index - 1, 0);
            int next = plyline.IsClosed ? (index + 1) % count : Math.Min(index + 1, count - 1);

            var flow = plyline[next] - plyline[previous];
            flow.Z = 0; // ground is 2D

            if (!flow.Unitize())
                return Vector3d.Zero;

            // Perpendicular of the tangent, flipped to point away from the center.
            var outward = new Vector3d(flow.Y, -flow.X, 0);
            var center = plyline.CenterPoint();
            var toAnchor = plyline[index] - center;
            toAnchor.Z = 0;
            // The normal is flipped so it points away from the polyline's center point.
            if (outward * toAnchor < 0)
                outward.Reverse();

            return outward;
        }
        #endregion

        /// <summary>
        /// Resets all variable offset data (CurveDomain and OffsetFactors) to their default values.
        /// This removes any variable offset points that were previously set.
        /// </summary>
        public void ResetVariableOffsetData()
        {
            if (CurveDomain.Count == 0 && OffsetFactors.Count == 0)
                return;

            var wasBusy = Runtime.Busy;
            Runtime.Busy = true;

            CurveDomain.Clear();
            OffsetFactors.Clear();
            AnchorParameters = null;
            AnchorSpans = null;
            AnchorFrameCount = 0;
            _anchorVersion++;
            InvalidateLengthCache();

            Runtime.Busy = wasBusy;
        }

        /// <summary>
        /// Drops the arc-length cache so the next lookup recomputes against the polyline
        /// it is handed. Also drops the resolved anchor positions.
        /// </summary>
        public void InvalidateLengthCache()
        {
            _lengthParameters = null;
            _lengthArray = null;
            _lengthCachePolyline = null;
            _anchorCachePositions = null;
        }

        /// <summary>
        /// Normalized arc-lengths of every vertex of <paramref name="plyline"/> (0 at the
        /// first, 1 at the last), computed once per distinct polyline and cached.
        /// </summary>
        private Dictionary<int, double> GetLengthParameters(Polyline plyline)
        {
            var stamp = PolylineStamp.Of(plyline);

            // The cache is hit only for the same Polyline instance with an unchanged stamp. Edits
            // to other vertices of the same instance are not detected.
            if (_lengthParameters != null && ReferenceEquals(plyline, _lengthCachePolyline) && stamp.SameAs(_lengthCacheStamp))
                return _lengthParameters;

            int count = plyline.Count;
            _lengthParameters = new Dictionary<int, double>(count);
            _lengthArray = new double[count];

            double total = 0.0;
            for (int i = 0; i < count - 1; i++)
            {
                _lengthArray[i] = total;
                total += plyline[i].DistanceTo(plyline[i + 1]);
            }
            // The last vertex is written outside the loop, which runs over segments only.
            _lengthArray[count - 1] = total;

            // Normalize
            for (int i = 0; i < count; i++)
            {
                // Below this tiny total length every vertex maps to 0, which avoids a division by
                // a near-zero length.
                _lengthArray[i] = total > 2.3283064365386963E-10 ? _lengthArray[i] / total : 0.0;
                _lengthParameters[i] = _lengthArray[i];
            }

            _lengthCachePolyline = plyline;
            _lengthCacheStamp = stamp;
            return _lengthParameters;
        }

        /// <summary>
        /// Get the interpolated offset value at any point index based on the 
        /// variable offset domains defined by CurveDomain indices.
        /// Uses smooth interpolation between offset points based on arc length parameter.
        /// </summary>
        /// <param name="plyline">The polyline containing the point</param>
        /// <param name="targetPointIndex">Index of the point to get offset for</param>
        /// <returns>Interpolated offset value at the specified point</returns>
        public double GetOffsetFromOriginalIndex(Polyline plyline, int targetPointIndex)
        {
            if (plyline == null)
                return 1;

            // Anchored data is read from stored positions and never pruned by vertex count.
            // Unanchored data drops indices that point past this polyline before any lookup.
            bool anchored = HasAnchorPositions;
            if (!anchored)
                ValidateDomainIndices(plyline.Count);

            ConvertUnit(Offset.CurrentValue, Offset.Unit, Runtime.DocumentUnit.Unit, out double currentOffset);

            if (CurveDomain.Count == 0)
                return currentOffset;

            // An index outside the polyline gets the base offset clamped to the minimum, with no
            // factor applied.
            if (targetPointIndex < 0 || targetPointIndex >= plyline.Count)
                return Math.Max(currentOffset, Offset.MinAllowedValue);

            int maxIndex = plyline.Count - 1;

            var lengthParams = GetLengthParameters(plyline);
            double targetParameter = lengthParams[targetPointIndex];

            // Build parallel arrays for anchor positions and their offset factors
            List<double> anchorPositions = new List<double>();
            List<double> anchorValues = new List<double>();

            if (anchored)
            {
                var positions = GetAnchorPositions(plyline);

                // A single anchor is paired with its opposite position at factor 1.
                if (positions.Length == 1)
                {
                    double onlyAnchor = positions[0];
                    // The partner sits half the normalized length away, wrapped into [0,1).
                    // Example: an anchor at 0.7 gets a partner at 0.2, which is then listed first
                    // so the anchors stay in ascending order.
                    double opposite = (onlyAnchor + 0.5) % 1.0;

                    if (onlyAnchor < opposite)
                    {
                        anchorPositions.Add(onlyAnchor);
                        anchorValues.Add(OffsetFactors[0]);

                        anchorPositions.Add(opposite);
                        anchorValues.Add(1.0);
                    }
                    else
                    {
                        anchorPositions.Add(opposite);
                        anchorValues.Add(1.0);

                        anchorPositions.Add(onlyAnchor);
                        anchorValues.Add(OffsetFactors[0]);
                    }
                }
                else
                {
                    // The interpolation walk needs the anchors ordered along the curve.
                    foreach (var i in Enumerable.Range(0, positions.Length).OrderBy(k => positions[k]).ToArray())
                    {
                        anchorPositions.Add(positions[i]);
                        anchorValues.Add(OffsetFactors[i]);
                    }
                }
            }
            else
            {
                int endAnchorIndex = CurveDomain.Count > 0 ? CurveDomain.Max() : -1;
                var anchorIndices = new List<int>();

                if (CurveDomain.Count == 1)
                {
                    // A single anchor is paired with the opposite vertex at factor 1.
                    int anchorAt = CurveDomain[0];
                    double level = OffsetFactors[0];

                    // Index-based counterpart of the half-way partner. Example: with 11 vertices
                    // (maxIndex 10), anchor 8 pairs with (8 + 5) % 11 = 2.
                    int opposite = (anchorAt + maxIndex / 2) % (maxIndex + 1);

                    if (anchorAt < opposite)
                    {
                        anchorIndices.Add(anchorAt);
                        anchorValues.Add(level);

                        anchorIndices.Add(opposite);
                        anchorValues.Add(1.0);
                    }
                    else
                    {
                        anchorIndices.Add(opposite);
                        anchorValues.Add(1.0);

                        anchorIndices.Add(anchorAt);
                        anchorValues.Add(level);
                    }
                }
                else
                {
                    anchorIndices.AddRange(CurveDomain);
                    anchorValues.AddRange(OffsetFactors);
                }

                // The highest domain index is forced to 1.0 even when it is not the last vertex,
                // so the final anchor always sits at the path end in normalized terms.
                anchorPositions.AddRange(anchorIndices.Select(idx => idx == endAnchorIndex ? 1.0 : lengthParams[idx]));
            }

            // If no interval contains the target, the first anchor's factor is used as it stands.
            double factor = anchorValues[0];

            for (int i = 0; i < anchorPositions.Count; i++)
            {
                // The last anchor pairs with the first, so the interval past the last anchor wraps
                // round to the start of the path. This covers targets that lie before the first
                // anchor or after the last one.
                int next = (i + 1) % anchorPositions.Count;

                double start = anchorPositions[i];
                double end = anchorPositions[next];
                double factorStart = anchorValues[i];
                double factorEnd = anchorValues[next];

                // The interval covering the point may wrap past the last anchor.
                bool inBetween = false;
                double local = 0.0;
                if (end > start)
                {
                    if (targetParameter >= start && targetParameter <= end)
                    {
                        inBetween = true;
                        local = (targetParameter - start) / (end - start);
                    }
                }
                else if (targetParameter >= start || targetParameter <= end)
                {
                    inBetween = true;
                    // A wrapping interval runs from start up to 1 and then on from 0 to end.
                    // Example: start 0.8 and end 0.2 give span 0.4, and a target at 0.1 gives
                    // local (1 - 0.8 + 0.1) / 0.4 = 0.75.
                    double span = (1.0 - start) + end;
                    if (span <= 2.3283064365386963E-10)
                        local = 0.0;
                    else if (targetParameter >= start)
                        local = (targetParameter - start) / span;
                    else
                        local = (1.0 - start + targetParameter) / span;
                }

                if (inBetween)
                {
                    // Quintic smoothstep 6t^5 - 15t^4 + 10t^3: it is 0 at local 0 and 1 at local
                    // 1, with zero first and second derivative at both ends, so the factor eases
                    // into each anchor without a kink. Example: local 0.5 gives easing 0.5, so
                    // factors 1 and 2 blend to 1.5.
                    double easing = local * local * local * (local * ((local * 6) - 15) + 10);
                    factor = factorStart + (easing * (factorEnd - factorStart));
                    break;
                }
            }

            return Math.Max(factor * currentOffset, Offset.MinAllowedValue);
        }

        /// <summary>
        /// Computes the offset for every vertex of <paramref name="baseply"/>; a closed
        /// polyline repeats the first offset at its closing vertex.
        /// </summary>
        public void CalculateOffset(Polyline baseply, out double[] offsets)
        {
            if (!HasAnchorPositions)
                ValidateDomainIndices(baseply.Count);

            offsets = new double[baseply.Count];
            for (int i = 0; i < baseply.Count; i++)
                offsets[i] = GetOffsetFromOriginalIndex(baseply, i);

            // The closing vertex duplicates vertex 0, so it copies the first offset. The
            // interpolation could otherwise give a different value there.
            if (baseply.IsClosed && baseply.Count > 1)
                offsets[baseply.Count - 1] = offsets[0];
        }

        /// <summary>
        /// Removes the domain entries that point past the end of the polyline.
        /// </summary>
        private void ValidateDomainIndices(int polylineCount)
        {
            // This check does not require OffsetFactors to match, unlike HasAnchorPositions.
            // Anchor arrays are trimmed whenever their counts match the domain.
            bool anchored = AnchorParameters != null && AnchorParameters.Count == CurveDomain.Count
                && AnchorSpans != null && AnchorSpans.Count == CurveDomain.Count;

            var wasBusy = Runtime.Busy;
            Runtime.Busy = true;

            // The loop walks backwards so that removals do not shift indices that have not been
            // visited yet.
            for (int i = CurveDomain.Count - 1; i >= 0; i--)
            {
                if (CurveDomain[i] >= polylineCount)
                {
                    CurveDomain.RemoveAt(i);
                    OffsetFactors.RemoveAt(i);

                    if (anchored)
                    {
                        AnchorParameters.RemoveAt(i);
                        AnchorSpans.RemoveAt(i);
                    }
                    _anchorVersion++;
                }
            }

            Runtime.Busy = wasBusy;
        }

        /// <summary>
        /// Re-sorts the anchors along <paramref name="committed"/>, snaps each domain index
        /// to the nearest vertex and stores the anchor positions.
        /// </summary>
        internal void SyncAnchors(Polyline committed)
        {
            if (AnchorFrameProvider == null)
                return;

            if (committed == null || committed.Count < 2)
                return;

            int count = CurveDomain.Count;
            if (count == 0)
            {
                if (AnchorParameters != null || AnchorSpans != null)
                {
                    AnchorParameters = null;
                    AnchorSpans = null;
                    AnchorFrameCount = 0;
                    _anchorVersion++;
                }
                return;
            }

            // Mismatched domain and factor lists are left untouched.
            if (OffsetFactors.Count != count)
                return;

            double[] positions;
            if (HasAnchorPositions)
            {
                positions = (double[])GetAnchorPositions(committed).Clone();
            }
            else
            {
                int endAnchorIndex = CurveDomain.Max();
                positions = new double[count];
                for (int i = 0; i < count; i++)
                    positions[i] = IndexToParameter(committed, CurveDomain[i], endAnchorIndex);
            }

            // The anchors are sorted by position along the committed curve. Domain indices and
            // factors are then rewritten in that order, so all the parallel arrays agree again.
            var order = Enumerable.Range(0, count).OrderBy(k => positions[k]).ToArray();
            // The factors are copied first because OffsetFactors is overwritten in place while the
            // loop still reads the original order.
            var factors = OffsetFactors.ToArray();
            var sortedPositions = new List<double>(count);

            // This fills _lengthArray for the committed polyline; NearestVertex reads it straight
            // from the field.
            GetLengthParameters(committed);

            // Busy stays set while the collections are edited element by element, so no
            // PropertyChanged fires for each write.
            var wasBusy = Runtime.Busy;
            Runtime.Busy = true;

            for (int i = 0; i < count; i++)
            {
                double position = positions[order[i]];
                sortedPositions.Add(position);

                // Each anchor snaps to the vertex nearest its arc-length position. The position
                // itself is kept, so the anchor does not drift to the vertex.
                int vertex = NearestVertex(_lengthArray, position);
                if (CurveDomain[i] != vertex)
                    CurveDomain[i] = vertex;

                if (OffsetFactors[i] != factors[order[i]])
                    OffsetFactors[i] = factors[order[i]];
            }

            Runtime.Busy = wasBusy;

            SetAnchorParameters(committed, sortedPositions);
        }

        private void SetAnchorParameters(Polyline reference, IList<double> positions)
        {
            AnchorParameters = new List<double>(positions.Count);
            // Positions are clamped to [0,1] before storing.
            foreach (var position in positions)
                AnchorParameters.Add(Math.Max(0.0, Math.Min(1.0, position)));

            // With a frame of two or more entries, each anchor is also stored relative to the
            // frame, so the anchor follows its handles when the geometry is reshaped.
            double[] frame = AnchorFrameProvider?.Invoke(reference);
            if (frame != null && frame.Length >= 2)
            {
                AnchorSpans = AnchorParameters.Select(p => ParameterToSpan(frame, p)).ToList();
                AnchorFrameCount = frame.Length;
            }
            else
            {
                AnchorSpans = new List<double>(AnchorParameters);
                AnchorFrameCount = 0;
            }

            _anchorVersion++;
        }

        private double[] GetAnchorPositions(Polyline plyline)
        {
            var stamp = PolylineStamp.Of(plyline);

            // Cached positions are reused only while the anchor version, the polyline instance and
            // its stamp all still match.
            if (_anchorCachePositions != null && _anchorCacheVersion == _anchorVersion
                && ReferenceEquals(plyline, _anchorCachePolyline) && stamp.SameAs(_anchorCacheStamp))
                return _anchorCachePositions;

            int count = CurveDomain.Count;
            var positions = new double[count];

            // Spans are used only when the frame has the same length as the one they were derived
            // on. Otherwise the stored normalized parameters are used directly.
            double[] frame = AnchorFrameCount >= 2 ? AnchorFrameProvider?.Invoke(plyline) : null;
            bool useSpans = frame != null && frame.Length == AnchorFrameCount;

            for (int i = 0; i < count; i++)
                positions[i] = useSpans ? SpanToParameter(frame, AnchorSpans[i]) : AnchorParameters[i];

            _anchorCachePositions = positions;
            _anchorCachePolyline = plyline;
            _anchorCacheStamp = stamp;
            _anchorCacheVersion = _anchorVersion;
            return positions;
        }

        internal bool TryGetAnchorPositionsOn(Polyline plyline, out double[] positions)
        {
            positions = null;

            if (plyline == null || plyline.Count < 2)
                return false;

            int count = CurveDomain.Count;
            if (count == 0 || OffsetFactors.Count != count)
                return false;

            if (HasAnchorPositions)
            {
                positions = (double[])GetAnchorPositions(plyline).Clone();
                return true;
            }

            int endAnchorIndex = CurveDomain.Max();
            positions = new double[count];
            for (int i = 0; i < count; i++)
                positions[i] = IndexToParameter(plyline, CurveDomain[i], endAnchorIndex);

            return true;
        }

        internal double GetOffsetForFactor(double factor)
        {
            ConvertUnit(Offset.CurrentValue, Offset.Unit, Runtime.DocumentUnit.Unit, out double currentOffset);
            return Math.Max(factor * currentOffset, Offset.MinAllowedValue);
        }

        /// <summary>
        /// Point and unit tangent at the normalized arc-length <paramref name="s"/> of the polyline.
        /// </summary>
        internal bool EvaluateAtNormalized(Polyline plyline, double s, out Point3d point, out Vector3d tangent)
        {
            point = Point3d.Unset;
            tangent = Vector3d.Zero;

            if (plyline == null || plyline.Count < 2)
                return false;

            GetLengthParameters(plyline);
            double[] lengths = _lengthArray;
            if (lengths == null || lengths.Length < 2)
                return false;

            s = Math.Max(0.0, Math.Min(1.0, s));

            // BinarySearch needs _lengthArray to be ascending, which cumulative lengths are. A
            // miss yields the complement of the insertion point, and one less than that is the
            // segment starting at or before s.
            int segment = System.Array.BinarySearch(lengths, s);
            if (segment < 0)
                segment = ~segment - 1;
            if (segment < 0)
                segment = 0;
            if (segment > lengths.Length - 2)
                segment = lengths.Length - 2;

            // Skip zero-length segments.
            while (segment < lengths.Length - 2 && lengths[segment + 1] <= lengths[segment])
                segment++;

            double start = lengths[segment];
            double end = lengths[segment + 1];
            double local = end > start ? (s - start) / (end - start) : 0.0;
            if (local < 0)
                local = 0;
            else if (local > 1)
                local = 1;

            var from = plyline[segment];
            var to = plyline[segment + 1];
            point = from + (to - from) * local;
            tangent = to - from;
            return tangent.Unitize();
        }

        // Normalized arc-length of a stored curve index; the end anchor maps to 1.
        private double IndexToParameter(Polyline plyline, int index, int endAnchorIndex)
        {
            if (index <= 0)
                return 0;

            // An index at or past the last vertex, or equal to the end anchor, maps to 1.
            if (index >= plyline.Count - 1 || index == endAnchorIndex)
                return 1;

            return GetLengthParameters(plyline)[index];
        }

        #region Anchor geometry

        private static int NearestVertex(double[] normalizedLengths, double position)
        {
            if (normalizedLengths == null || normalizedLengths.Length == 0)
                return 0;

            int found = System.Array.BinarySearch(normalizedLengths, position);
            if (found >= 0)
                return found;

            int insertAt = ~found;
            if (insertAt <= 0)
                return 0;

            if (insertAt >= normalizedLengths.Length)
                return normalizedLengths.Length - 1;

            // On a tie the earlier vertex wins.
            return position - normalizedLengths[insertAt - 1] <= normalizedLengths[insertAt] - position
                ? insertAt - 1
                : insertAt;
        }

        private static double SpanToParameter(double[] frame, double span)
        {
            int last = frame.Length - 1;

            if (span <= 0)
                return frame[0];

            if (span >= last)
                return frame[last];

            // The span is clamped below the last index so i + 1 stays in range. Example: frame [0,
            // 0.4, 1] and span 1.5 give 0.4 + 0.5 × 0.6 = 0.7.
            int i = Math.Min((int)Math.Floor(span), last - 1);
            double fraction = span - i;
            return frame[i] + fraction * (frame[i + 1] - frame[i]);
        }

        private static double ParameterToSpan(double[] frame, double position)
        {
            int last = frame.Length - 1;

            if (position <= frame[0])
                return 0;

            if (position >= frame[last])
                return last;

            // A zero-length frame interval (end equal to start) is skipped, so a position there
            // maps to the next interval that actually grows.
            for (int i = 0; i < last; i++)
            {
                double start = frame[i];
                double end = frame[i + 1];
                if (end > start && position >= start && position <= end)
                    return i + (position - start) / (end - start);
            }

            return last;
        }

        /// <summary>
        /// Normalized arc-length frame of <paramref name="polyline"/>: 0, the position of
        /// each handle projected (in XY) onto the polyline in order, then 1.
        /// </summary>
        internal static double[] ComputeAnchorFrame(Polyline polyline, IList<Point3d> handles)
        {
            if (polyline == null || polyline.Count < 2 || handles == null || handles.Count == 0)
                return null;

            int count = polyline.Count;
            var cumulative = new double[count];
            for (int i = 1; i < count; i++)
                cumulative[i] = cumulative[i - 1] + polyline[i - 1].DistanceTo(polyline[i]);

            double total = cumulative[count - 1];
            if (total <= 2.3283064365386963E-10)
                return null;

            // The segment search stops early once a match lies within 0.2% of the total length and
            // distances start growing again.
            double snapTolerance = total * 0.002;

            var frame = new double[handles.Count + 2];
            frame[0] = 0;

            int startSegment = 0;
            for (int i = 0; i < handles.Count; i++)
            {
                var handle = handles[i];
                int bestSegment = -1;
                double bestT = 0;
                double bestDistance = double.MaxValue;

                for (int segment = startSegment; segment < count - 1; segment++)
                {
                    ClosestOnSegmentXY(polyline[segment], polyline[segment + 1], handle, out double t, out double distance);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestSegment = segment;
                        bestT = t;
                    }
                    else if (bestDistance <= snapTolerance)
                    {
                        break;
                    }
                }

                double position;
                if (bestSegment < 0)
                {
                    // A handle with no segment left to search repeats the previous frame entry.
                    position = frame[i];
                }
                else
                {
                    // The next handle searches from this segment onward, so the handles are taken
                    // as ordered along the polyline.
                    startSegment = bestSegment;
                    position = (cumulative[bestSegment] + bestT * (cumulative[bestSegment + 1] - cumulative[bestSegment])) / total;
                }

                // Frame entries are kept non-decreasing and at most 1, which SpanToParameter and
                // ParameterToSpan depend on.
                frame[i + 1] = Math.Max(frame[i], Math.Min(1.0, position));
            }

            frame[handles.Count + 1] = 1;
            return frame;
        }

        private static void ClosestOnSegmentXY(Point3d start, Point3d end, Point3d p, out double t, out double distance)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lengthSquared = dx * dx + dy * dy;

            t = lengthSquared > 1e-24 ? ((p.X - start.X) * dx + (p.Y - start.Y) * dy) / lengthSquared : 0.0;
            if (t < 0)
                t = 0;
            else if (t > 1)
                t = 1;

            double ox = start.X + t * dx - p.X;
            double oy = start.Y + t * dy - p.Y;
            distance = Math.Sqrt(ox * ox + oy * oy);
        }
        #endregion

        #endregion
    }
}
