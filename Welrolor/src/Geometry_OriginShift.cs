using System.Linq;
using System.Collections.Generic;
using System;
using Rhino;
using Rhino.Geometry;
using System.Runtime.CompilerServices;

namespace Welrolor
{
    public partial class Geometry
    {
        /* ==== Scene-space translation (the "origin shift") ============
         *
         * Float32 can't resolve sub-metre detail at UTM-magnitude world
         * coords (ULP ~8-16 m at 500 km, growing further at 1000+ km).
         * Geometry far from the world origin loses precision on the way
         * to the GPU, so the scene is translated to sit near (0,0,0).
         *
         * This struct captures the translation offset. When float32
         * precision at the scene's largest world coordinate is fine
         * compared with the model tolerance, Active=false and the
         * helpers are no-ops. Otherwise geometry can be moved into the
         * scene-local frame (local = world − Offset) and back.
         */
        internal readonly struct OriginShift
        {
            public readonly Vector3d Offset;
            public readonly bool Active;
            private const double FloatUlpRatio = 1.1920928955078125e-07; // 2^-23 (float32 mantissa ULP / unit magnitude)
            public const double Threshold = 10000.0;

            private OriginShift(Vector3d offset, bool active)
            {
                Offset = offset;
                Active = active;
            }

            /// <summary>Compute the shift from world bounds. Engages when
            /// float32 ULP at the max world-coord magnitude is a
            /// meaningful fraction of Rhino's modeling tolerance. The
            /// offset rounds to integer metres so world↔local conversions
            /// stay precise.</summary>
            public static OriginShift For(BoundingBox bbox)
            {
                // An invalid or empty box gives an inactive shift, so every helper leaves its
                // input unchanged.
                if (!bbox.IsValid) return new OriginShift(Vector3d.Zero, false);
                // Takes the largest absolute coordinate on any axis, because float32 precision
                // depends on magnitude, not on which side of the origin the value lies.
                double maxAbs = Math.Max(
                    Math.Max(Math.Abs(bbox.Min.X), Math.Abs(bbox.Max.X)),
                    Math.Max(
                        Math.Max(Math.Abs(bbox.Min.Y), Math.Abs(bbox.Max.Y)),
                        Math.Max(Math.Abs(bbox.Min.Z), Math.Abs(bbox.Max.Z))));
                // Falls back to the tessellation sag when there is no active document. A zero or
                // negative tolerance also uses the fallback, which keeps the test below
                // meaningful.
                double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres;
                if (tol <= 0) tol = TessellationSagMetres;
                // Recenter when float32 ULP at maxAbs would be a non-trivial
                // fraction of Rhino's modeling tolerance. Float32 ULP = 2^-23
                // × magnitude (≈ 1.19e-7 × maxAbs). The 0.25 factor leaves 4×
                // headroom under the tolerance.
                if (maxAbs * FloatUlpRatio <= tol * 0.25) return new OriginShift(Vector3d.Zero, false);
                Point3d center = bbox.Center;
                // Each component is rounded to a whole metre so the offset is exact in a double
                // and subtracting it adds no fractional error. For example, a centre of (500123.6,
                // 4200987.2, 35.4) gives an offset of (500124, 4200987, 35).
                var offset = new Vector3d(Math.Round(center.X), Math.Round(center.Y), Math.Round(center.Z));
                // If rounding zeroed the offset (the centroid lands near the
                // origin), leave the shift inactive.
                return new OriginShift(offset, offset.Length > 0);
            }

            /// <summary>Translate a GeometryBase (mesh, curve, …) from
            /// world into scene-local space. No-op when inactive.</summary>
            public void ToLocal(GeometryBase? g)
            {
                // Mutates g in place, and null is ignored. Calling ToLocal twice shifts the
                // geometry twice, so each object must be converted exactly once.
                if (Active && g != null) g.Translate(new Vector3d(-Offset.X, -Offset.Y, -Offset.Z));
            }

            /// <summary>Inverse — lift geometry from scene-local space
            /// back into world space. No-op when inactive.</summary>
            public void ToWorld(GeometryBase? g)
            {
                if (Active && g != null) g.Translate(Offset);
            }

            /// <summary>Translate a polyline in place from world into
            /// scene-local space. No-op when inactive.</summary>
            public void ToLocal(Polyline? p)
            {
                if (Active && p != null)
                    p.Transform(Transform.Translation(new Vector3d(-Offset.X, -Offset.Y, -Offset.Z)));
            }

            /// <summary>Inverse <see cref="ToLocal(Polyline)"/>: lift a
            /// polyline back into world space. No-op when inactive.</summary>
            public void ToWorld(Polyline? p)
            {
                if (Active && p != null)
                    p.Transform(Transform.Translation(Offset));
            }

            /// <summary>Point-valued world → local.</summary>
            public Point3d ToLocal(Point3d p) => Active ? p - Offset : p;
        }
        // Helper class to store both outer and inner boundaries
        public class PolylineGroup
        {
            /// <summary>
            /// Null while no outer boundary has been assigned. Holes are kept in InnerBoundaries.
            /// </summary>
            public Polyline? OuterBoundary { get; set; }
            public List<Polyline> InnerBoundaries { get; set; } = new List<Polyline>();
        }
    }
}
