using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// The height of a terrain mesh under a point on the plan: the highest face the point
    /// falls on. A sampler without a mesh, or with a mesh without faces, is not valid and
    /// gives no heights.
    /// </summary>
    internal sealed class TerrainSampler
    {
        private readonly Mesh _mesh;

        private TerrainSampler(Mesh mesh)
        {
            _mesh = mesh;
        }

        public static TerrainSampler For(Mesh mesh)
        {
            return new TerrainSampler(mesh);
        }

        public bool IsValid
        {
            get { return _mesh != null && _mesh.Faces.Count > 0; }
        }

        /// <summary>
        /// The height under (x, y). False where no face lies under it.
        /// </summary>
        public bool TryHeight(double x, double y, out double z)
        {
            z = double.NaN;
            if (!IsValid)
                return false;

            bool found = false;
            for (int i = 0; i < _mesh.Faces.Count; i++)
            {
                MeshFace face = _mesh.Faces[i];
                // A quad is read as its two triangles.
                if (OnTriangle(face.A, face.B, face.C, x, y, out double h) ||
                    (face.IsQuad && OnTriangle(face.A, face.C, face.D, x, y, out h)))
                {
                    if (!found || h > z)
                        z = h;
                    found = true;
                }
            }
            return found;
        }

        // Whether (x, y) lies on a triangle on the plan, and its height there.
        private bool OnTriangle(int a, int b, int c, double x, double y, out double z)
        {
            z = 0.0;
            Point3d pa = _mesh.Vertices[a];
            Point3d pb = _mesh.Vertices[b];
            Point3d pc = _mesh.Vertices[c];

            double d = (pb.Y - pc.Y) * (pa.X - pc.X) + (pc.X - pb.X) * (pa.Y - pc.Y);
            // A triangle standing on edge has no area on the plan.
            if (System.Math.Abs(d) < 1e-18)
                return false;

            double u = ((pb.Y - pc.Y) * (x - pc.X) + (pc.X - pb.X) * (y - pc.Y)) / d;
            double v = ((pc.Y - pa.Y) * (x - pc.X) + (pa.X - pc.X) * (y - pc.Y)) / d;
            double w = 1.0 - u - v;
            // A point on an edge counts for both faces beside it.
            const double edge = -1e-9;
            if (u < edge || v < edge || w < edge)
                return false;

            z = u * pa.Z + v * pb.Z + w * pc.Z;
            return true;
        }
    }
}
