/*
 * Holds the scatter tool's shared static state: brush settings as numeric bindings, a
 * meter-to-document-unit factor, and dictionaries that map each brush point to the scattered
 * object or group member ids placed there. IdsAt resolves one point to ids, and AllScatteredIds
 * collects them across points. Reset clears placement state between runs while keeping the brush
 * settings.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using static Welrolor.Runtime;

namespace Welrolor
{
    public class Scattering
    {
        public static Random Damping = new Random();
        public static ObjRef[] ObjectsToBeScattered;

        public static double UnitScale
        {
            get
            {
                // A non-positive conversion result falls back to 1.0, so scaling by this factor
                // never zeroes or flips a length.
                double s; UI.Units.ConvertUnit(1.0, UI.Unit.Meter, DocumentUnit.Unit, out s);
                return s > 0 ? s : 1.0;
            }
        }

        // In real-world meters, converted to doc units at point of use.
        public static NumericalBinding BrushSize { get; set; } = new()
        {
            Name = "Size",
            Unit = UI.Unit.Meter,
            Increment = 0.1,
            CurrentValue = 10.0,
            MaxValue = 100.0,
            MinValue = 0.1
        };

        /// <summary>
        /// The Size value, in meters, is used directly as the radius after conversion to document
        /// units.
        /// </summary>
        public static double BrushRadius => ShapeUIHelpers.ConvertMeterToDocumentUnit(BrushSize.CurrentValue);

        public static NumericalBinding BrushFalloff { get; set; } = new()
        {
            Name = "Falloff",
            Unit = UI.Unit.Unknown,
            Increment = 0.01,
            CurrentValue = 0.35,
            MinValue = 0,
            MaxValue = 1.0
        };
        public static NumericalBinding BrushStrength { get; set; } = new()
        {
            Name = "Intensity",
            Unit = UI.Unit.Number,
            Increment = 0.1,
            CurrentValue = 1,
            MaxValue = 3.0,
            MinValue = 0.1
        };
        public static NumericalBinding RotationJitter { get; set; } = new()
        {
            Name = "Rotation",
            Unit = UI.Unit.Number,
            Increment = 1,
            CurrentValue = 10,
            MaxValue = 100,
            MinValue = 0
        };
        public static NumericalBinding ScalingJitter { get; set; } = new()
        {
            Name = "Scaling",
            Unit = UI.Unit.Number,
            Increment = 1,
            CurrentValue = 0,
            MaxValue = 100,
            MinValue = 0
        };
        public static int Seed = 0;
        public static bool ReverseScatter = false;
        public static bool AlignToSurfaceNormal = false;

        public static List<Point3d> ScatterPoints = new();
        /// <summary>
        /// Both maps are keyed by exact Point3d equality, so a lookup must use the very point that
        /// was stored, not a recomputed one.
        /// </summary>
        public static Dictionary<Point3d, ObjRef> ObjRefByBrushPoints = new();
        public static Dictionary<Point3d, List<Guid>> GroupMembersByBrushPoints = new();
        public static List<Point3d> CursorPoints = new List<Point3d>();

        public static IEnumerable<Guid> IdsAt(Point3d pt)
        {
            // Group member ids take precedence over the single object reference; a null or missing
            // reference yields an empty sequence.
            if (GroupMembersByBrushPoints.TryGetValue(pt, out var ids)) return ids;
            if (ObjRefByBrushPoints.TryGetValue(pt, out var o) && o is not null) return new[] { o.ObjectId };
            return System.Array.Empty<Guid>();
        }

        public static IEnumerable<Guid> AllScatteredIds() =>
            ObjRefByBrushPoints.Keys.SelectMany(IdsAt).ToList();

        public static void Reset()
        {
            ScatterPoints.Clear();
            ObjRefByBrushPoints.Clear();
            GroupMembersByBrushPoints.Clear();
            CursorPoints.Clear();
            // Brush bindings, Damping and AlignToSurfaceNormal are not touched here.
            ObjectsToBeScattered = null;
            Seed = 0;
            ReverseScatter = false;
        }
    }
}
