using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// An input curve, the id of the object it was read from and its layer index.
    /// </summary>
    public class WelrolorOffsetInput
    {
        public Curve Curve;
        public Guid Id;
        /// <summary>
        /// -1 means no layer has been set.
        /// </summary>
        public int LayerIndex = -1;
    }

    /// <summary>
    /// A prepared input curve as a polyline in world space, with its local frame.
    /// </summary>
    public class WelrolorOffsetSource
    {
        public Guid Id;
        public int LayerIndex = -1;
        public bool IsClosed;
        public Polyline World;
        public List<Polyline> Parts;
        public Polyline Original;
        public Plane Frame;
        public Transform ToLocal;
        public Transform ToWorld;
        public WelrolorOffsetHeight Height;
        public Point3d PlaneOrigin;
        public Vector3d PlaneNormal;
        internal WelrolorOffsetGrid Grid;
    }

    /// <summary>
    /// The offset of one input path.
    /// </summary>
    public class WelrolorOffsetResult
    {
        public int SourceIndex;
        public int Sign;
        public bool IsClosed;
        public bool IsStrip;
        public Polyline Local;
        public Polyline World;
        /// <summary>
        /// Per segment, whether it is grabbable. Null means every segment is.
        /// </summary>
        public bool[] Grabbable;

        public bool IsGrabbable(int segment)
        {
            // Indices outside the array count as grabbable, the same as a null array.
            return Grabbable == null || segment < 0 || segment >= Grabbable.Length
                || Grabbable[segment];
        }
    }

    /// <summary>
    /// The settings that affect the computed offsets.
    /// </summary>
    public struct WelrolorOffsetState : IEquatable<WelrolorOffsetState>
    {
        public double Distance;
        public bool BothSides;
        public int SideSign;
        public WelrolorOffsetCorner Corner;
        public WelrolorOffsetCap Cap;

        public bool Equals(WelrolorOffsetState other)
        {
            // Distance is compared with a relative tolerance so tiny rounding differences do not
            // count as a change. Below magnitude 1 the tolerance is absolute 1e-12.
            return Math.Abs(Distance - other.Distance) <= 1e-12 * Math.Max(1.0, Math.Abs(Distance))
                && BothSides == other.BothSides
                && SideSign == other.SideSign
                && Corner == other.Corner
                && Cap == other.Cap;
        }

        public override bool Equals(object obj) { return obj is WelrolorOffsetState && Equals((WelrolorOffsetState)obj); }

        public override int GetHashCode()
        {
            // Distance is left out of the hash because two states that compare equal may differ
            // slightly in Distance and must hash the same.
            return unchecked((SideSign * 397) ^ ((int)Cap * 31) ^ (BothSides ? 7 : 0) ^ ((int)Corner * 3));
        }
    }
}
