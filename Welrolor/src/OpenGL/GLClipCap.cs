using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace OpenGL
{
    /// <summary>
    /// Builds a planar cap for a mesh cut by the active clipping planes.
    ///
    /// GPU clipping (<see cref="GLClipping"/>) discards the part of a surface that
    /// lies behind a clipping plane, so a clipped solid is left open. The cap
    /// closes it: the mesh is intersected with each plane, the section pieces are
    /// joined into closed loops, and the region inside the loops is meshed.
    ///
    /// Planar breps built from the loops are tried first. When they yield
    /// nothing, each loop is meshed as a planar boundary instead.
    /// </summary>
    public class GLClipCap
    {
        /// <summary>
        /// Diagnostic logging to the Rhino command line. Off by default.
        /// </summary>
        public static bool Verbose;

        /// <summary>
        /// The cache is keyed by Mesh reference identity plus StateKey, not by mesh content, so the
        /// same instance with the same planes always returns the stored cap.
        /// </summary>
        private Mesh _source;
        private string _key;
        private Mesh _cap;
        private readonly List<Polyline> _sections = new List<Polyline>();

        /// <summary>
        /// The section outlines in world space, valid after <see cref="GetCap"/>
        /// has been called for the current frame.
        /// </summary>
        public IList<Polyline> Sections
        {
            get { return _sections; }
        }

        /// <summary>
        /// Build or retrieve the cap for <paramref name="source"/>, or null when
        /// nothing is clipped.
        /// </summary>
        public Mesh GetCap(Mesh source)
        {
            // An empty source or no active planes drops the whole cache, so Sections is empty
            // afterwards.
            if (source == null || source.Faces.Count == 0 || GLClipping.PlaneCount == 0)
            {
                _source = null;
                _key = null;
                _cap = null;
                _sections.Clear();
                return null;
            }

            // Rebuild only when the source or the clipping-plane set changes.
            string key = GLClipping.StateKey;
            if (!ReferenceEquals(_source, source) || _key != key)
            {
                _source = source;
                _key = key;
                // Build clears and refills _sections, so on a cache hit Sections still holds the
                // outlines of the last build.
                _cap = Build(source, _sections);
            }
            return _cap;
        }

        /// <summary>
        /// Forces the next GetCap to rebuild even for the same source and state key.
        /// </summary>
        public void Clear()
        {
            _source = null;
            _key = null;
            _cap = null;
            _sections.Clear();
        }

        private static Mesh Build(Mesh source, List<Polyline> outSections)
        {
            outSections.Clear();

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Falls back to 0.001 when there is no active document or its tolerance is not
            // positive.
            double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.001;
            if (tol <= 0) tol = 0.001;

            // The diagonal scales the offsets below. A 1000-unit diagonal with tolerance 0.001
            // gives offset max(0.01, 0.0005) = 0.01 and an outline lift of 0.002.
            BoundingBox bbox = source.GetBoundingBox(false);
            if (!bbox.IsValid) return null;

            // Offset along the normal: enough to beat depth precision at the
            // cut, small enough that the cap never shows past the geometry.
            double offset = Math.Max(bbox.Diagonal.Length * 1e-5, tol * 0.5);

            // The outlines are lifted by a fraction of the cap offset.
            double outlineOffset = offset * 0.2;

            // Stays null until a piece with faces is appended.
            Mesh cap = null;
            // These are the planes from the last GLClipping.Update, at most MaxPlanes of them.
            IList<Plane> planes = GLClipping.WorldPlanes;

            for (int i = 0; i < planes.Count; i++)
            {
                Plane plane = planes[i];
                Vector3d n = plane.Normal;
                // Unitized so the offsets are in model units and the orientation test below
                // depends only on direction.
                n.Unitize();

                Polyline[] sections;
                try
                {
                    sections = Intersection.MeshPlane(source, plane);
                }
                catch
                {
                    // A failed intersection skips only this plane; the other planes are still
                    // capped.
                    continue;
                }

                if (sections == null || sections.Length == 0)
                {
                    if (Verbose) RhinoApp.WriteLine("GLClipCap: plane {0} produced no section.", i);
                    continue;
                }

                // --- 1. Join the section into closed loops. ---
                double seamTol = Math.Max(tol * 10.0, bbox.Diagonal.Length * 1e-6);

                // The seam tolerance is max(tol * 10, diagonal * 1e-6); with tol 0.001 and
                // diagonal 1000 that is 0.01. Pieces with fewer than two points cannot form a
                // curve and are dropped.
                List<Curve> segs = new List<Curve>();
                for (int s = 0; s < sections.Length; s++)
                {
                    Polyline pl = sections[s];
                    if (pl == null || pl.Count < 2) continue;
                    var pc = pl.ToPolylineCurve();
                    if (pc != null && pc.IsValid) segs.Add(pc);
                }

                if (segs.Count == 0) continue;

                Curve[] joined = null;
                try { joined = Curve.JoinCurves(segs, seamTol); } catch { }
                // If joining fails, the unjoined pieces are used, so each can still be closed on
                // its own.
                if (joined == null || joined.Length == 0) joined = segs.ToArray();

                // Keep only loops that close. A loop that cannot be closed within
                // the seam tolerance is closed straight across its gap.
                List<Curve> loops = new List<Curve>();
                int forced = 0;

                for (int k = 0; k < joined.Length; k++)
                {
                    Curve c = joined[k];
                    if (c == null || !c.IsValid) continue;
                    // Curves no longer than the tolerance are treated as degenerate.
                    if (c.GetLength() <= tol) continue;

                    if (!c.IsClosed && !c.MakeClosed(seamTol))
                    {
                        Polyline pts;
                        // At least three points are needed for the closing segment to enclose
                        // area. Curves that are not polylines are dropped here.
                        if (!c.TryGetPolyline(out pts) || pts.Count < 3) continue;
                        pts.Add(pts[0]);
                        c = pts.ToPolylineCurve();
                        forced++;
                    }

                    // Only closed curves reach the meshers.
                    if (c.IsClosed) loops.Add(c);
                }

                if (loops.Count == 0)
                {
                    if (Verbose) RhinoApp.WriteLine("GLClipCap: plane {0} gave {1} section piece(s), no usable loop.", i, sections.Length);
                    continue;
                }

                if (Verbose && forced > 0)
                    RhinoApp.WriteLine("GLClipCap: plane {0} force-closed {1} loop(s) - source volume has a gap.", i, forced);

                // --- 2. Publish the outline for overlay rendering. ---
                for (int k = 0; k < loops.Count; k++)
                {
                    Polyline outline;
                    // A loop that is not a polyline gets no outline but is still meshed.
                    if (!loops[k].TryGetPolyline(out outline)) continue;

                    // Lifted along the same normal as the cap, by a fifth of the cap's shift.
                    outline.Transform(Transform.Translation(n * outlineOffset));
                    outSections.Add(outline);
                }

                // --- 3. Mesh the interior of the loops. ---
                // First tier: planar breps from all loops, meshed for rendering.
                List<Mesh> caps = new List<Mesh>();
                Brep[] breps = null;
                // All loops go in together, so nested loops can become holes. In tier 2 each loop
                // is meshed alone and is filled.
                try { breps = Brep.CreatePlanarBreps(loops, tol); } catch { }
                if (breps != null && breps.Length != 0)
                    for (int b = 0; b < breps.Length; b++)
                    {
                        Mesh[] pieces = Mesh.CreateFromBrep(breps[b], MeshingParameters.FastRenderMesh);
                        if (pieces != null)
                            for (int k = 0; k < pieces.Length; k++)
                                if (pieces[k] != null && pieces[k].Faces.Count > 0) caps.Add(pieces[k]);
                    }

                // Tier 2: one boundary mesher per loop.
                if (caps.Count == 0)
                {
                    for (int k = 0; k < loops.Count; k++)
                    {
                        Mesh b = null;
                        // A failure on one loop does not stop the others.
                        try { b = Mesh.CreateFromPlanarBoundary(loops[k], MeshingParameters.FastRenderMesh, tol); }
                        catch { }
                        if (b != null && b.Faces.Count > 0) caps.Add(b);
                    }
                    if (Verbose) RhinoApp.WriteLine("GLClipCap: plane {0} fell back to boundary meshing, {1} piece(s).", i, caps.Count);
                }

                for (int k = 0; k < caps.Count; k++)
                {
                    Mesh piece = caps[k];

                    // Make the cap face away from the plane normal. Flip the
                    // faces, not just the stored normal.
                    piece.FaceNormals.ComputeFaceNormals();
                    // The first face's normal decides the flip for the whole piece. This relies on
                    // a planar cap having all faces oriented alike.
                    if (piece.FaceNormals.Count > 0)
                    {
                        Vector3d fn = new Vector3d(
                            piece.FaceNormals[0].X, piece.FaceNormals[0].Y, piece.FaceNormals[0].Z);
                        // A positive dot means the piece faces along n. Flip reverses the face
                        // winding together with both normal sets.
                        if (fn * n > 0) piece.Flip(true, true, true);
                    }

                    // Vertex normals are recomputed so they match the flipped winding.
                    piece.Normals.ComputeNormals();

                    // Shift the cap along the plane normal by the depth offset.
                    piece.Translate(n * offset);

                    if (cap == null) cap = new Mesh();
                    cap.Append(piece);
                }
            }

            // A null cap can still leave outlines in Sections, because they are published before
            // meshing.
            if (cap == null || cap.Faces.Count == 0)
            {
                if (Verbose) RhinoApp.WriteLine("GLClipCap: no cap built.");
                return null;
            }

            // Compact drops unused vertices, which can leave the normal count out of step with the
            // vertex count.
            cap.Compact();
            if (cap.Normals.Count != cap.Vertices.Count)
                cap.Normals.ComputeNormals();

            if (Verbose) RhinoApp.WriteLine("GLClipCap: cap {0} faces, {1} outline(s).", cap.Faces.Count, outSections.Count);
            return cap;
        }
    }
}
