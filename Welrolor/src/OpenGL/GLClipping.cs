using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace OpenGL
{
    /// <summary>
    /// Shared clipping-plane support for Welrolor GL display conduits.
    ///
    /// The active Rhino clipping planes are transformed into clip space, a
    /// gl_ClipDistance write is injected into the vertex shader, and the
    /// matching GL_CLIP_DISTANCEn states are enabled when a program is applied.
    /// </summary>
    public static class GLClipping
    {
        /// <summary>
        /// When off, Update collects no planes and InjectVertex returns shaders unchanged.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Must match the array size 6 and the six gl_ClipDistance writes in ClipUniforms.
        /// </summary>
        public const int MaxPlanes = 6;
        private const uint GL_CLIP_DISTANCE0 = 0x3000;

        private const string Marker = "_welrolorWriteClip";

        /// <summary>
        /// Four floats (a, b, c, d) per plane, packed in plane order.
        /// </summary>
        private static readonly float[] _planeData = new float[MaxPlanes * 4];
        private static int _count;

        // World-space planes and a signature of the active set, recomputed on
        // each conduit frame. Both feed GLClipCap; the signature keys its cap
        // cache.
        private static readonly List<Plane> _worldPlanes = new List<Plane>();
        private static string _stateKey = "";

        /// <summary>The world-space planes used in the last <see cref="Update"/>.</summary>
        public static IList<Plane> WorldPlanes { get { return _worldPlanes; } }

        /// <summary>Changes whenever any clipping plane moves or the set changes.</summary>
        public static string StateKey { get { return _stateKey; } }

        /// <summary>
        /// Number of valid clipping planes collected by the last <see cref="Update"/>.
        /// </summary>
        public static int PlaneCount { get { return _count; } }

        /// <summary>
        /// Collect the active Rhino clipping planes and transform them into
        /// Rhino's OpenGL clip space.
        /// </summary>
        public static void Update(DrawEventArgs args)
        {
            // Reset first so every early return below leaves zero planes and an empty key. Apply
            // then disables all six distances.
            _count = 0;
            _worldPlanes.Clear();
            _stateKey = "";
            Array.Clear(_planeData, 0, _planeData.Length);

            if (!Enabled) return;
            if (args == null || args.Display == null) return;

            RhinoViewport viewport = args.Display.Viewport;
            if (viewport == null) return;

            RhinoDoc doc = args.RhinoDoc ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;

            ClippingPlaneObject[] planes;
            try
            {
                // Any exception leaves this frame unclipped.
                planes = doc.Objects.FindClippingPlanesForViewport(viewport);
            }
            catch
            {
                return;
            }
            if (planes == null || planes.Length == 0) return;

            // The world-to-clip matrix arrives column-major.
            float[] m = args.Display.GetOpenGLWorldToClip(true);
            if (m == null || m.Length < 16) return;

            // m[c * 4 + r] is row r, column c; for example m[1] is row 1, column 0.
            Transform ray = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    ray[r, c] = m[c * 4 + r];

            Transform inverse;
            // A singular matrix leaves this frame unclipped.
            if (!ray.TryGetInverse(out inverse)) return;

            // Planes beyond MaxPlanes are ignored.
            for (int i = 0; i < planes.Length && _count < MaxPlanes; i++)
            {
                ClippingPlaneObject rhinoPlane = planes[i];
                if (rhinoPlane == null || rhinoPlane.IsDeleted) continue;
                if (rhinoPlane.Attributes != null && !rhinoPlane.Attributes.Visible) continue;

                // Respect the visibility of the layer this plane lives on.
                if (rhinoPlane.Attributes != null)
                {
                    Layer layer = doc.Layers.FindIndex(rhinoPlane.Attributes.LayerIndex);
                    if (layer != null && !layer.IsVisible) continue;
                }

                ClippingPlaneSurface geometry = rhinoPlane.ClippingPlaneGeometry;
                if (geometry == null) continue;

                // Plane normal plus plane offset D.
                Plane surface = geometry.Plane;
                Vector3d nr = surface.Normal;
                Point3d po = surface.Origin;
                double nx = nr.X, ny = nr.Y, nz = nr.Z;
                // Normal (0,0,1) through (0,0,5) gives (0,0,1,-5). A point at z = 7 yields +2, so
                // the side the normal points to is positive, and GL keeps positive distances.
                double dw = -(nr.X * po.X + nr.Y * po.Y + nr.Z * po.Z);
                double[] peq = { nx, ny, nz, dw };

                // Clip-space plane: sum_c worldToClip^-1[c,r] * peq[c].
                for (int r = 0; r < 4; r++)
                {
                    // Multiplying by the transposed inverse keeps dot(clipPlane, clipPos) equal to
                    // dot(worldPlane, worldPos) for every vertex.
                    double v = 0.0;
                    for (int c = 0; c < 4; c++)
                        v += inverse[c, r] * peq[c];
                    _planeData[_count * 4 + r] = (float)v;
                }

                _count++;
                _worldPlanes.Add(surface);
                // Origin and normal are rounded to four decimals, in collection order. Moves under
                // 0.00005 leave the key unchanged, and so do view changes.
                _stateKey += string.Format("{0:F4},{1:F4},{2:F4},{3:F4},{4:F4},{5:F4};",
                    po.X, po.Y, po.Z, nr.X, nr.Y, nr.Z);
            }
        }

        // Whether Apply left any GL_CLIP_DISTANCEn enabled, so Disable can skip
        // the state changes when nothing is on.
        private static bool _statesEnabled;

        /// <summary>
        /// Unused slots write 1.0, which never clips, so an enabled distance beyond the count has
        /// no effect.
        /// </summary>
        private const string ClipUniforms =
            "\r\n// ---- Welrolor clipping planes (injected) ----\r\n" +
            "uniform vec4 _welrolorClipPlanes[6];\r\n" +
            "uniform int  _welrolorClipCount;\r\n" +
            "void _welrolorWriteClip(vec4 welrolorClipPos)\r\n{\r\n" +
            "    gl_ClipDistance[0] = (_welrolorClipCount > 0) ? dot(_welrolorClipPlanes[0], welrolorClipPos) : 1.0;\r\n" +
            "    gl_ClipDistance[1] = (_welrolorClipCount > 1) ? dot(_welrolorClipPlanes[1], welrolorClipPos) : 1.0;\r\n" +
            "    gl_ClipDistance[2] = (_welrolorClipCount > 2) ? dot(_welrolorClipPlanes[2], welrolorClipPos) : 1.0;\r\n" +
            "    gl_ClipDistance[3] = (_welrolorClipCount > 3) ? dot(_welrolorClipPlanes[3], welrolorClipPos) : 1.0;\r\n" +
            "    gl_ClipDistance[4] = (_welrolorClipCount > 4) ? dot(_welrolorClipPlanes[4], welrolorClipPos) : 1.0;\r\n" +
            "    gl_ClipDistance[5] = (_welrolorClipCount > 5) ? dot(_welrolorClipPlanes[5], welrolorClipPos) : 1.0;\r\n" +
            "}\r\n";

        // Every emitted vertex writes the current clip distances.
        private const string GeomEmitter =
            "void _welrolorEmitVertex() { _welrolorWriteClip(gl_Position); EmitVertex(); }\r\n";
        // The original main() runs first, so gl_Position is set before the
        // clip distances are written.
        private const string VertexTail =
            "\r\nvoid main()\r\n{\r\n    _welrolorInnerMain();\r\n    _welrolorWriteClip(gl_Position);\r\n}\r\n";

        /// <summary>
        /// Upload the planes to <paramref name="programId"/> and enable one
        /// GL_CLIP_DISTANCEn per active plane.
        /// </summary>
        public static void Apply(uint programId)
        {
            // Program 0 is ignored and GL state is left untouched.
            if (programId == 0) return;

            // glUniform applies to the current program, so this must come first. The program stays
            // bound afterwards.
            OpenGL.glUseProgram(programId);

            int countLocation = OpenGL.glGetUniformLocation(programId, "_welrolorClipCount");
            // The location is -1 when the shader was not injected or the uniform was optimized
            // out; nothing is uploaded then.
            if (countLocation >= 0) OpenGL.glUniform1i(countLocation, _count);

            if (_count > 0)
            {
                // Both the "[0]" name and the bare array name are valid queries; the second is
                // tried only if the first fails.
                int planesLocation = OpenGL.glGetUniformLocation(programId, "_welrolorClipPlanes[0]");
                if (planesLocation < 0) planesLocation = OpenGL.glGetUniformLocation(programId, "_welrolorClipPlanes");
                // Only _count vec4s are read from the 24-float buffer.
                if (planesLocation >= 0) OpenGL.glUniform4fv(planesLocation, _count, _planeData);
            }

            // Distances above the count are disabled explicitly, so states left on by a program
            // with more planes do not persist.
            for (uint i = 0; i < MaxPlanes; i++)
            {
                if (countLocation >= 0 && i < (uint)_count) OpenGL.glEnable(GL_CLIP_DISTANCE0 + i);
                else OpenGL.glDisable(GL_CLIP_DISTANCE0 + i);
            }

            _statesEnabled = countLocation >= 0 && _count > 0;
        }

        /// <summary>
        /// Turn off every GL_CLIP_DISTANCEn that <see cref="Apply"/> left enabled.
        /// </summary>
        public static void Disable()
        {
            // When Apply enabled none, it has already disabled all six.
            if (!_statesEnabled) return;

            for (uint i = 0; i < MaxPlanes; i++)
                OpenGL.glDisable(GL_CLIP_DISTANCE0 + i);

            _statesEnabled = false;
        }

        /// <summary>
        /// Inject clipping into the vertex shader's main(). Returns the original
        /// source when it cannot be injected safely.
        /// </summary>
        public static string InjectVertex(string src)
        {
            return InjectVertex(src, false);
        }

        /// <summary>
        /// Shaders paired with a geometry program are returned unchanged.
        /// </summary>
        public static string InjectVertex(string src, bool hasGeometryShader)
        {
            if (!Enabled) return src;
            if (string.IsNullOrEmpty(src)) return src;
            if (hasGeometryShader) return src;
            // The marker means this source was already injected, so it is not injected twice.
            if (src.Contains(Marker)) return src;
            if (!SupportsClipDistance(src)) return src;

            // Every void main() or void main(void) is renamed. The appended VertexTail supplies
            // the new main.
            string body = _mainRegex.Replace(src, "void _welrolorInnerMain()");
            // With no main found, the source is returned untouched.
            if (!body.Contains("_welrolorInnerMain")) return src;

            // The injected declarations go after the #version/#extension header.
            body = InsertAfterHeader(body, ClipUniforms);

            // Appended at the end so _welrolorInnerMain and _welrolorWriteClip are declared before the
            // new main.
            return body + VertexTail;
        }

        /// <summary>
        /// Geometry-program injection is disabled; the source is returned unchanged.
        /// </summary>
        public static string InjectGeometry(string src)
        {
            return src;
        }

        /// <summary>
        /// gl_ClipDistance needs #version 130 or later; older shaders are declined.
        /// </summary>
        private const int MinGlslVersion = 130;
        private static readonly Regex _versionRegex =
            new Regex(@"^\s*#version\s+(\d+)", RegexOptions.Multiline | RegexOptions.Compiled);

        private static readonly Regex _mainRegex =
            new Regex(@"\bvoid\s+main\s*\(\s*(void)?\s*\)", RegexOptions.Compiled);

        private static bool SupportsClipDistance(string src)
        {
            Match m = _versionRegex.Match(src);
            // A shader with no #version directive is GLSL 1.10 and is declined.
            if (!m.Success) return false;
            int v;
            if (!int.TryParse(m.Groups[1].Value, out v)) return false;
            // "#version 120" is declined; "#version 330 core" is accepted.
            return v >= MinGlslVersion;
        }

        private static readonly Regex _emitRegex =
            new Regex(@"\bEmitVertex\s*\(\s*\)", RegexOptions.Compiled);

        /// <summary>
        /// Scans the leading blank, comment and directive lines, but insertAt advances only past
        /// '#' lines. For "#version 330\n// c\nin vec3 p;" the block goes before "// c".
        /// </summary>
        private static string InsertAfterHeader(string src, string block)
        {
            int insertAt = 0;
            int i = 0;
            while (i < src.Length)
            {
                int nl = src.IndexOf('\n', i);
                // A last line without a newline is taken to the end of the string.
                if (nl < 0) nl = src.Length - 1;
                string line = src.Substring(i, nl - i + 1).Trim();
                bool header = line.Length == 0 ||
                              line.StartsWith("//") ||
                              line.StartsWith("#version") ||
                              line.StartsWith("#extension") ||
                              line.StartsWith("#pragma") ||
                              line.StartsWith("#line");
                if (!header) break;
                i = nl + 1;
                if (line.StartsWith("#")) insertAt = i;
            }
            // With no leading directives, insertAt is 0 and the block goes first.
            return src.Insert(insertAt, block);
        }
    }
}
