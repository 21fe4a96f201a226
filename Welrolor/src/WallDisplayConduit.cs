/*
 * Draws wall meshes as two-sided shaded geometry in Rhino viewports and, for a hovered wall,
 * outlines its influence polygon and fills it with 45° hatch lines. SetWalls and SetInfluenceWall
 * replace the shared state (meshes, walls, hovered wall and its cached polygon) that
 * CalculateBoundingBox and PostDrawObjects read on each redraw. The hatch is built per draw in the
 * XY plane by intersecting evenly spaced parallel lines with the polygon's edges.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using Rhino.UI;
using System.Drawing;

namespace Welrolor
{
    public class WallDisplayConduit : DisplayConduit
    {
        public System.Drawing.Color Color = FeaturePalette.Wall.ToSystemDrawing();
        public List<Rhino.Geometry.Mesh> Meshes = new List<Rhino.Geometry.Mesh>();
        public List<Wall> Walls = new List<Wall>();
        public Wall InfluenceWall;
        public Polyline HoveredInfluence;

        /// <summary>
        /// Call this whenever your walls list changes.
        /// This updates the display geometry and the hovered influence polygon.
        /// </summary>
        public void SetWalls(List<Wall> walls, List<Mesh> meshes)
        {
            Walls = walls ?? new List<Wall>();
            Meshes = meshes ?? new List<Mesh>();

            // The cached polygon is rebuilt for the new wall state, and the hover is cleared if
            // its wall is no longer listed; unlike SetInfluenceWall, no redraw is requested here.
            if (InfluenceWall != null && Walls.Contains(InfluenceWall))
            {
                HoveredInfluence = InfluenceWall.GetInfluenceDisplayPolygon();
            }
            else
            {
                InfluenceWall = null;
                HoveredInfluence = null;
            }
        }

        public void SetInfluenceWall(Wall wall)
        {
            InfluenceWall = wall;
            HoveredInfluence = wall?.GetInfluenceDisplayPolygon();
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Meshes widen the view bounding box so the viewport's clipping range includes them.
            if (Meshes == null) return;

            foreach (var m in Meshes)
            {
                if (m != null)
                    e.IncludeBoundingBox(m.GetBoundingBox(false));
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (Meshes != null)
            {
                var mat = new DisplayMaterial(Color)
                {
                    IsTwoSided = true,
                    BackDiffuse = Color
                };

                foreach (var mesh in Meshes)
                {
                    if (mesh == null) continue;
                    if (mesh.Faces.Count == 0) continue;

                    e.Display.DrawMeshShaded(mesh, mat);
                }
            }

            // Semi-transparent white: alpha 158 for the outline and 45 for the fainter hatch.
            Color outlineColor = System.Drawing.Color.FromArgb(158, 255, 255, 255);
            System.Drawing.Color hatchColor = System.Drawing.Color.FromArgb(45, 255, 255, 255);

            if (HoveredInfluence != null && HoveredInfluence.Count >= 3)
            {
                e.Display.DrawPolyline(HoveredInfluence, outlineColor, 1);

                double fontSize = Runtime.ShapeData.FontSize.CurrentValue;
                double hatchSpacing = fontSize > 1e-6 ? (fontSize / 2.0) : 1.0;

                var hatchLines = BuildHatchLines(HoveredInfluence, hatchSpacing, 45);
                foreach (var line in hatchLines)
                    e.Display.DrawLine(line, hatchColor, 1);
            }
        }

        private static List<Line> BuildHatchLines(Polyline poly, double spacing, double angleDeg)
        {
            var result = new List<Line>();

            int n = poly.Count;
            // Fewer than three points enclose no area, and a spacing at or below zero would never
            // advance the sweep loop.
            if (n < 3 || spacing <= 1e-9)
                return result;

            // Every hatch line is placed at the first vertex's height.
            double z = poly[0].Z;

            double angleRad = angleDeg * System.Math.PI / 180.0;

            var dir = new Vector3d(
                System.Math.Cos(angleRad),
                System.Math.Sin(angleRad),
                0.0
            );

            // Perpendicular to dir; at 45° dir is about (0.707, 0.707) and normal about (-0.707,
            // 0.707).
            var normal = new Vector3d(
                -System.Math.Sin(angleRad),
                System.Math.Cos(angleRad),
                0.0
            );

            double minD = double.MaxValue;
            double maxD = double.MinValue;

            for (int i = 0; i < n; i++)
            {
                // Projection of each vertex onto the normal; the extremes bound the range of hatch
                // offsets.
                double d = poly[i].X * normal.X + poly[i].Y * normal.Y;
                if (d < minD) minD = d;
                if (d > maxD) maxD = d;
            }

            var xs = new List<double>();

            // Offsets start half a spacing in: with minD 0, maxD 5 and spacing 2, lines sit at 1
            // and 3.
            for (double d = minD + spacing * 0.5; d < maxD; d += spacing)
            {
                // Point on the hatch line nearest the origin; the line is this point plus tAlong
                // times dir.
                double px = normal.X * d;
                double py = normal.Y * d;

                xs.Clear();

                // Only consecutive point pairs are used, so the closing edge is covered only when
                // the last point repeats the first.
                for (int i = 0; i < n - 1; i++)
                {
                    double x1 = poly[i].X;
                    double y1 = poly[i].Y;
                    double x2 = poly[i + 1].X;
                    double y2 = poly[i + 1].Y;

                    double sx = x2 - x1;
                    double sy = y2 - y1;

                    // 2D cross product of edge and hatch direction; near zero means the edge is
                    // parallel to the line.
                    double den = sx * dir.Y - dir.X * sy;
                    if (System.Math.Abs(den) < 1e-12)
                        continue;

                    double wx = x1 - px;
                    double wy = y1 - py;

                    // Cramer's rule solving point + tAlong·dir = edge start + tOnSeg·edge; tOnSeg
                    // within [0, 1] puts the crossing on the edge.
                    double tAlong = (sx * wy - sy * wx) / den;
                    double tOnSeg = (dir.X * wy - dir.Y * wx) / den;

                    if (tOnSeg >= -1e-9 && tOnSeg <= 1.0 + 1e-9)
                        xs.Add(tAlong);
                }

                if (xs.Count < 2)
                    continue;

                // Sorted crossings are paired as entry and exit, so each drawn segment spans the
                // inside of the polygon.
                xs.Sort();

                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    var a = new Point3d(
                        px + dir.X * xs[i],
                        py + dir.Y * xs[i],
                        z
                    );

                    var b = new Point3d(
                        px + dir.X * xs[i + 1],
                        py + dir.Y * xs[i + 1],
                        z
                    );

                    result.Add(new Line(a, b));
                }
            }

            return result;
        }
    }
}
