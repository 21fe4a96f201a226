/*
 * Draws terrain analysis views with custom OpenGL programs inside the Rhino display pipeline, and
 * computes per-vertex sunlight exposure on the GPU. One shared GLSLViewModel holds the terrain
 * buffers and uniforms. CompileGLPrograms compiles that model repeatedly with different shader
 * sources and keeps each program id, and PreDrawObjects picks one per frame from the first
 * terrain's analysis type. ComputeSunlightAnalysis renders a shadow map and an additive
 * accumulation texture for each sun vector, then uploads the resulting exposure ratios as vertex
 * buffers for the sunlight draw. Uploaded positions are relative to GLOrigin, and caches compare
 * GLOriginVersion and the current context to know when to rebuild.
 */
using OpenGL.Analysis;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Render;
using Rhino.Runtime;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using static OpenGL.OpenGL;
using static OpenGL.GLSLViewModel;
using static OpenGL.GLShaderBase;
using static Welrolor.RhinoCommonHelpers;
using static Welrolor.ShapeUIHelpers;
using static Welrolor.Runtime;
using Eto.Drawing;
namespace OpenGL
{
    /// <summary>
    /// All state here is static, so one set of programs, buffers and analysis results serves every
    /// viewport. Methods that call GL outside a draw callback need a current context, which
    /// ActivateGlContext supplies.
    /// </summary>
    public static class GLShaderBase
    {
        /// <summary>
        /// The shared model is compiled once per program by CompileGLPrograms and
        /// CompileSculptProgram and drawn through DrawModel. Its first mesh entry is the terrain
        /// whose buffers ReplaceVertex, ReplaceVertices and the sunlight path use. It stays null
        /// until CreateGLSLModel runs, and most methods dereference it without checking.
        /// </summary>
        private static GLSLViewModel _displayModel;
        /// <summary>
        /// Supplies the Z range for the sculpt elevation gradient, and is the box
        /// CalculateBoundingBox reports while IsSculpting is true.
        /// </summary>
        private static BoundingBox _sculptBoundingBox;
        /// <summary>
        /// Program ids are copied out of _displayModel after each compile. Zero means not compiled
        /// yet. SetProgram or glUseProgram selects among them per frame.
        /// </summary>
        private static uint _displayProgramIdShaded;
        private static uint _displayProgramIdNull;
        private static uint _displayProgramIdContours;
        private static uint _displayProgramIdWireframe;
        private static uint _displayProgramIdElevation;
        private static uint _displayProgramIdSlope;
        private static uint _displayProgramIdAspect;
        /// <summary>
        /// Holds one float of terrain exposure per vertex, bound as attribute 2 by the sunlight
        /// draw. UploadExposureVBO deletes and replaces it on each successful upload.
        /// </summary>
        private static uint _exposureVbo;
        /// <summary>
        /// Together with _hglrc, this lets ActivateGlContext make the captured context current
        /// again on that view's device context outside a draw callback.
        /// </summary>
        private static uint _viewSerialNumber;
        /// <summary>
        /// Native context handle captured from a draw callback. It is zero until the first capture,
        /// and is cleared again when its view no longer exists.
        /// </summary>
        private static IntPtr _hglrc;
        /// <summary>
        /// Set once by Initialize and never cleared in this class, so the one-shot context capture
        /// is hooked only once per session.
        /// </summary>
        private static bool _initializeCallbackSet;
        /// <summary>
        /// The sunlight display program, followed by the shadow and accumulation programs.
        /// CompileGLPrograms builds all three, and ComputeSunlightAnalysis overwrites the last two
        /// with its own builds that have no clipping injection.
        /// </summary>
        private static uint _displayProgramIdSunlight;
        private static uint _sunlightShadowProgramId;
        private static uint _sunlightAccumProgramId;
        /// <summary>
        /// Built by CompileSculptProgram, along with _sculptContourProgramId, and used only by
        /// DrawSculptPreview.
        /// </summary>
        private static uint _sculptProgramId;
        private static uint _sculptContourProgramId;
        /// <summary>
        /// Column-major, top-down orthographic view-projection of the scene box in GLOrigin-local
        /// space. ProjectToAccum and the accumulation pass both use it, so CPU texel positions
        /// agree with what the GPU rasterized.
        /// </summary>
        private static float[] _orthoViewProjMatrix = new float[16];
        /// <summary>
        /// False until a ComputeSunlightAnalysis run finishes. CreateGLSLModel resets it.
        /// ReadAccumulationData and ReadSunlightExposureRatios return null while it is false.
        /// </summary>
        private static bool _sunlightComputed = false;
        /// <summary>
        /// The framebuffers and their attachments are deleted and recreated on every
        /// ComputeSunlightAnalysis run.
        /// </summary>
        private static uint _shadowFBO;
        private static uint _shadowDepthTex;
        /// <summary>
        /// Nonzero only when the depth-only shadow framebuffer was incomplete and a color
        /// renderbuffer had to be attached so it could complete.
        /// </summary>
        private static uint _shadowColorRbo = 0;
        private static uint _accumFBO;
        private static uint _accumTex;
        /// <summary>
        /// Normalizer for the accumulated sums. In Direct mode it is the sun vector count; in
        /// Radiation mode it is the sum of the positive Z components of the unit sun vectors.
        /// </summary>
        private static float _sunTotalVectors;
        /// <summary>
        /// One flag per accumulation texel, true where a terrain triangle projects.
        /// SampleAccumulation leaves out texels that are false.
        /// </summary>
        private static bool[] _accumCoverage;
        /// <summary>
        /// The shadow map is 2048 texels square and the accumulation target 1024. Readback arrays,
        /// viewports and projection scales are all sized from these constants.
        /// </summary>
        private const int SHADOW_RES = 2048;
        private const int ACCUM_RES = 1024;

        // Terrain exposure ratios cached per mesh after ComputeSunlightAnalysis
        private static float[] _terrainExposureRatios;
        /// <summary>
        /// The mesh reference that the cached ratios belong to. ReadSunlightExposureRatios reuses
        /// the cache only for that same reference with an unchanged vertex count.
        /// </summary>
        private static Mesh _terrainExposureMesh;

        // Context meshes drawn into the sunlight shadow pass as occluders.
        private static List<MeshData> _contextMeshes = new List<MeshData>();

        // Additional solid meshes injected by cut/fill analysis during sunlight computation.
        // Each entry gets its own exposure VBO; retrieve via GetAdditionalExposureRatios().
        private static List<Mesh> _additionalMeshes = new List<Mesh>();
        /// <summary>
        /// These lists are index-aligned with _additionalMeshes once ComputeSunlightAnalysis
        /// completes. SetAdditionalMeshes empties both.
        /// </summary>
        private static List<uint> _additionalExposureVbos = new List<uint>();
        private static List<float[]> _additionalExposureRatios = new List<float[]>();
        /// <summary>
        /// Created once by ComputeSunlightAnalysis and kept for later runs. It stays bound while
        /// the compute sets up its attributes.
        /// </summary>
        private static uint _sunlightVAO;
        /// <summary>
        /// -1 until SetSunlightVertexCount runs. The sunlight draw uses the exposure path only
        /// while the terrain's vertex count equals this value; otherwise it shows the shaded
        /// program.
        /// </summary>
        private static int _sunlightVertexCount = -1;

        private const float VolumeAlpha = 1.0f;
        /// <summary>
        /// Set to the program kind before each compile and each draw. OnContourBindingChanged saves
        /// and restores it around its uniform update.
        /// </summary>
        public static ShaderName ShaderNames;
        /// <summary>
        /// Set true by CompileGLPrograms once it has a context and terrain; CleanUpDisplayPipeline
        /// sets it false.
        /// </summary>
        private static bool programsCompiled;
        /// <summary>
        /// Guards AttachContourBindingHooks so the three PropertyChanged handlers are added only
        /// once.
        /// </summary>
        private static bool _contourHooksAttached;
        /// <summary>
        /// True while one of the compile methods has PreDrawObjects subscribed.
        /// CleanUpDisplayPipeline clears it, so the next compile subscribes again.
        /// </summary>
        public static bool _conduitEnabled = false;

        /// <summary>
        /// While true, PreDrawObjectsCore draws only the sculpt preview, and CalculateBoundingBox
        /// reports _sculptBoundingBox.
        /// </summary>
        public static bool IsSculpting { get; set; }

        // Cut/Fill display buffers
        private static readonly GLMeshBuffer _resultBuf = new GLMeshBuffer();
        /// <summary>
        /// Each cut/fill mesh gets its own cached buffer. Drawing several meshes in one frame then
        /// does not force re-uploads as the draw moves from one mesh to the next.
        /// </summary>
        private static readonly GLMeshBuffer _cutBuf    = new GLMeshBuffer();
        private static readonly GLMeshBuffer _fillBuf   = new GLMeshBuffer();
        private static readonly GLMeshBuffer _featureBuf = new GLMeshBuffer();

        // Planar parting-plane caps at the current clip floor.
        private static readonly GLClipCap _cutCap  = new GLClipCap();
        /// <summary>
        /// Caps come from GLClipCap.GetCap. Their buffers are separate from the volume buffers, so
        /// drawing a cap does not replace the volume upload.
        /// </summary>
        private static readonly GLClipCap _fillCap = new GLClipCap();
        private static readonly GLMeshBuffer _cutCapBuf  = new GLMeshBuffer();
        private static readonly GLMeshBuffer _fillCapBuf = new GLMeshBuffer();

        // Analysis meshes are uploaded in mesh-local coordinates (map minus
        // GLOrigin) and drawn with a translation back into map space, so float
        // precision holds at large map coordinates. GLOrigin stays zero while
        // the geometry is near the world origin.
        //
        // Everything below must consistently use mesh-local coordinates:
        //   - Mesh VBOs / bounding boxes: subtract GLOrigin
        //   - Sunlight shadow/accum matrices: built from local-space bbox
        //   - Exposure VBOs are handed from compute to draw via static fields
        public static Vector3d GLOrigin { get; private set; } = Vector3d.Zero;
        /// <summary>
        /// Incremented on each origin change. GLMeshBuffer and EnsureAdditionalMeshBuffers compare
        /// it with their stored value to detect buffers holding stale local coordinates.
        /// </summary>
        public static int GLOriginVersion { get; private set; }

        /// <summary>
        /// Moves GLOrigin only when needed. While an origin is set, a new center within 100000
        /// units in XY keeps it. A center with |X| or |Y| above 100000 gets a nonzero origin
        /// snapped to a 1024-unit grid; otherwise the origin returns to zero. Example: center
        /// (250000, 80000) rounds to 244 and 78 grid steps, giving origin (249856, 79872, 0). Z is
        /// zero in both branches, so heights are uploaded unchanged.
        /// </summary>
        public static void SetGLOrigin(BoundingBox worldBounds)
        {
            // An invalid box is treated as centered on the world origin.
            var center = worldBounds.IsValid ? worldBounds.Center : Point3d.Origin;
            double max = Math.Max(Math.Abs(center.X), Math.Abs(center.Y));

            // Horizontal distance from the current origin. Only XY counts because the origin never
            // has a Z offset.
            double xyMove = Math.Sqrt((center.X - GLOrigin.X) * (center.X - GLOrigin.X) +
                                      (center.Y - GLOrigin.Y) * (center.Y - GLOrigin.Y));
            // With an origin already set, small shifts are ignored so buffers are not rebuilt. A
            // zero origin always falls through, so a far-off mesh can get one.
            if (!GLOrigin.IsZero && xyMove < 100000.0)
                return;

            // Example of the threshold: a center at (50000, 90000) has max 90000, so it keeps or
            // returns to a zero origin.
            var newOrigin = max > 100000.0
                ? new Vector3d(center.X, center.Y, 0.0)
                : Vector3d.Zero;

            // Snap to a coarse grid so small moves near the boundary don't
            // re-key repeatedly.
            if (!newOrigin.IsZero)
                newOrigin = new Vector3d(
                    Math.Round(newOrigin.X / 1024.0) * 1024.0,
                    Math.Round(newOrigin.Y / 1024.0) * 1024.0,
                    0.0);

            // Equal after snapping means there is nothing to rebuild. The version stays the same,
            // so every cache remains valid.
            if (newOrigin.EpsilonEquals(GLOrigin, 1e-9))
                return;

            // The version bump and the invalidation both happen after GLOrigin is assigned, so
            // anything rebuilt afterwards reads the new origin.
            GLOrigin = newOrigin;
            GLOriginVersion++;
            InvalidateVertexBuffers();
        }

        // VBOs are in GLOrigin-local coords and must be rebuilt when the origin
        // moves. Source mesh data is untouched; defer delete to context-holding
        // call sites via GLRecycleBin.
        private static void InvalidateVertexBuffers()
        {
            // Only the model's meshes and the context meshes are reset here. GLMeshBuffer and the
            // additional-mesh buffers notice the version change on their next draw instead.
            var dataList = _displayModel?.GetUniformsAndAttributes()?._meshes;
            if (dataList != null)
            {
                foreach (var data in dataList)
                {
                    // Buffers are queued rather than deleted, since this can run without a current
                    // GL context. Zeroed fields mark them as absent; DrawContextMeshRaw uploads
                    // again when it sees zero.
                    if (data.VertexVbo != 0) QueueBufferForDelete(data.VertexVbo);
                    if (data.NormalVbo != 0) QueueBufferForDelete(data.NormalVbo);
                    data.VertexVbo = 0;
                    data.NormalVbo = 0;
                }
            }
            // Context meshes only lose their vertex buffer. Their index buffer holds indices,
            // which do not depend on the origin.
            if (_contextMeshes != null)
            {
                foreach (var d in _contextMeshes)
                {
                    if (d.VertexVbo != 0)
                        QueueBufferForDelete(d.VertexVbo);
                    d.VertexVbo = 0;
                }
            }
        }

        /// <summary>
        /// Reaches GLRecycleBin.AddBufferToDeleteList(uint) through reflection. When no public
        /// static method with that signature is found, the buffer is not queued. Zero is skipped
        /// because it is never a buffer name.
        /// </summary>
        private static void QueueBufferForDelete(uint buffer)
        {
            if (buffer == 0) return;
            var method = typeof(GLRecycleBin).GetMethod("AddBufferToDeleteList", new Type[] { typeof(uint) });
            method?.Invoke(null, new object[] { buffer });
        }

        // Builds a local-coordinate vertex array for upload. Identity fast path
        // when GLOrigin is zero, which is the overwhelmingly common case.
        public static float[] LocalVertexArray(Mesh mesh)
        {
            // With a zero origin, the mesh's own float copy is already local.
            if (GLOrigin.IsZero)
                return mesh.Vertices.ToFloatArray();

            // The output holds three floats per vertex. For example, 1000 vertices give 3000
            // floats, which is 12000 bytes once uploaded.
            var count = mesh.Vertices.Count;
            var buffer = new float[count * 3];
            double ox = GLOrigin.X, oy = GLOrigin.Y, oz = GLOrigin.Z;
            for (int i = 0; i < count; i++)
            {
                var v = mesh.Vertices.Point3dAt(i);
                buffer[i * 3] = (float)(v.X - ox);
                buffer[i * 3 + 1] = (float)(v.Y - oy);
                buffer[i * 3 + 2] = (float)(v.Z - oz);
            }
            return buffer;
        }

        // Pushes the GLOrigin translation onto the display's model transform for
        // a span of drawing and pops it again on Dispose.
        private readonly struct GLLocalFrame : IDisposable
        {
            private readonly DisplayPipeline _display;
            private readonly bool _pushed;

            public GLLocalFrame(DrawEventArgs args)
            {
                _display = args.Display;
                // No transform is pushed at a zero origin, so the common case adds no work.
                _pushed = !GLOrigin.IsZero;
                if (_pushed)
                {
                    _display.PushModelTransform(Transform.Translation(GLOrigin));
                    // Clipping is refreshed after the push, while the translated model transform
                    // is in place.
                    GLClipping.Update(args);
                }
            }

            public void Dispose()
            {
                if (_pushed)
                    _display.PopModelTransform();
            }
        }

        /// <summary>
        /// Every draw of the shared model goes through here so the local-space translation is
        /// applied. The terrain argument is null in the sculpt preview.
        /// </summary>
        private static void DrawModel(DrawEventArgs args, Welrolor.Terrain terrain)
        {
            using var frame = new GLLocalFrame(args);
            _displayModel.Draw(args.Display, terrain);
        }

        /// <summary>
        /// Records the vertex count that the exposure buffers were computed for; see
        /// _sunlightVertexCount for how it gates the exposure draw.
        /// </summary>
        public static void SetSunlightVertexCount(int count) { _sunlightVertexCount = count; }

        /// <summary>
        /// Draws a mesh in one flat color with alpha blending. It uploads temporary vertex, index
        /// and array objects and deletes them before returning, so nothing is cached between calls.
        /// Depth is tested but not written, so geometry drawn later is not hidden behind the
        /// translucent surface.
        /// </summary>
        private static void DrawFlatTranslucentMesh(DrawEventArgs args, Mesh mesh, Eto.Drawing.Color color, float alpha)
        {
            using var frame = new GLLocalFrame(args);
            // The frame is created before this check; an early return still pops the transform
            // through Dispose.
            if (mesh == null || mesh.Faces.Count == 0) return;

            var verts = LocalVertexArray(mesh);
            // Quads become two triangles, so the index count is 3 × (triangles + 2 × quads). For
            // example, 10 triangles and 4 quads give 54 indices.
            int triCount = mesh.Faces.TriangleCount + 2 * mesh.Faces.QuadCount;
            var indices = new int[triCount * 3];
            int idx = 0;
            foreach (var face in mesh.Faces) { indices[idx++]=face.A; indices[idx++]=face.B; indices[idx++]=face.C; if (face.IsQuad){indices[idx++]=face.A;indices[idx++]=face.C;indices[idx++]=face.D;} }

            // Use null program — just outputs vertex position, fragment outputs uniform color
            glUseProgram(_displayProgramIdNull);
            // Clip-space matrix taken from the display. The local-frame translation pushed above
            // is part of the model transform this reads.
            var worldToClip = args.Display.GetOpenGLWorldToClip(true);
            SetUniformMatrix4("_worldToClip", _displayProgramIdNull, worldToClip);
            GLClipping.Apply(_displayProgramIdNull);

            int mcLoc = glGetUniformLocation(_displayProgramIdNull, "mesh_color");
            // Color channels are passed as floats, and the alpha argument replaces the color's own
            // alpha.
            if (mcLoc >= 0) glUniform4fv(mcLoc, 1, new float[]{color.R, color.G, color.B, alpha});

            // Each temporary object is created with its own gen call and released together at the
            // end of the method.
            glGenBuffers(1, out var vBufs); var vbo = vBufs[0];
            glBindBuffer(GL_ARRAY_BUFFER, vbo);
            { var h = GCHandle.Alloc(verts, GCHandleType.Pinned); glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4*verts.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }

            glGenBuffers(1, out var iBufs); var ibo = iBufs[0];
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, ibo);
            { var h = GCHandle.Alloc(indices, GCHandleType.Pinned); glBufferData(GL_ELEMENT_ARRAY_BUFFER, (IntPtr)(4*indices.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }

            // The array object is created after both buffers, then records the position attribute
            // from the vertex buffer.
            glGenVertexArrays(1, out var vaos); var vao = vaos[0];
            glBindVertexArray(vao);
            glEnableVertexAttribArray(0);
            glBindBuffer(GL_ARRAY_BUFFER, vbo);
            glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);

            glEnable(GL_DEPTH_TEST);
            glDepthMask(0); // don't write depth — let terrain show through
            glEnable(GL_BLEND);
            glBlendFunc(GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA);

            // The element buffer binding is part of vertex array state, so it is bound again after
            // the array object is active. The earlier bind only served the upload.
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, ibo);
            glDrawElements(GL_TRIANGLES, indices.Length, GL_UNSIGNED_INT, IntPtr.Zero);

            // Depth writes and blending are put back to writes on and blending off, the state the
            // other passes expect.
            glDepthMask(1);
            glDisable(GL_BLEND);
            // Bindings are cleared before deletion so no deleted name stays bound.
            glDisableVertexAttribArray(0); glBindBuffer(GL_ARRAY_BUFFER, 0); glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0); glBindVertexArray(0);
            glDeleteVertexArrays(1, vaos); glDeleteBuffers(2, new[]{vbo, ibo});
            glUseProgram(0);
        }

        /// <summary>
        /// Returns the normalizer from the last ComputeSunlightAnalysis run; zero before any run.
        /// </summary>
        public static float GetTotalSunVectorLength() { return _sunTotalVectors; }
        // ==================================================================
        // Context meshes — occluders in the sunlight shadow pass
        // ==================================================================


        public static void AddContextMesh(Mesh mesh)
        {
            // Only one context mesh is kept: the list is cleared before the add, and a null mesh
            // leaves it empty. The origin follows this mesh too, since context geometry is drawn
            // in the same local frame.
            if (mesh != null) SetGLOrigin(mesh.GetBoundingBox(false));
            if (_contextMeshes == null)
                _contextMeshes = new List<MeshData>();
            _contextMeshes.Clear();
            if (mesh != null) _contextMeshes.Add(new MeshData(mesh));
        }

        public static void ClearContextMeshes()
        {
            // A null list is replaced so later loops can iterate without checking.
            if (_contextMeshes == null)
                _contextMeshes = new List<MeshData>();
            _contextMeshes.Clear();
        }

        // ==================================================================
        // Additional solid meshes — exposure injected into the sunlight pass
        // ==================================================================

        /// <summary>
        /// Registers solid meshes for inclusion in the sunlight exposure computation.
        /// Each mesh receives its own exposure VBO; results available via GetAdditionalExposureRatios().
        /// Should be called before ComputeSunlightAnalysis and CreateGLSLModel.
        /// </summary>
        public static void SetAdditionalMeshes(List<Mesh> meshes)
        {
            // A null list becomes an empty one so later loops need no null check. Null entries
            // inside the list are skipped here, in the accumulation, in the buffer cache and in
            // the scene box.
            _additionalMeshes = meshes ?? new List<Mesh>();
            // The origin tracks both the ground mesh and these solids, which
            // sit in the same map frame.
            BoundingBox union = BoundingBox.Unset;
            // The union starts from the first valid box rather than from Unset, so the result is a
            // real box. When no box is valid, the origin is left alone.
            bool any = false;
            foreach (var m in _additionalMeshes)
            {
                if (m == null) continue;
                var bb = m.GetBoundingBox(false);
                if (!bb.IsValid) continue;
                if (!any) { union = bb; any = true; }
                else union.Union(bb);
            }
            if (any) SetGLOrigin(union);
            // Delete exposure VBOs from a previous sunlight compute before clearing the list
            foreach (var vbo in _additionalExposureVbos)
                if (vbo != 0) glDeleteBuffers(1, new[] { vbo });
            // The old exposure buffers are deleted directly with glDeleteBuffers, not queued, so a
            // current GL context is expected here. Their ratios are dropped with them, so no
            // result from the previous mesh list is paired with the new one.
            _additionalExposureVbos.Clear();
            _additionalExposureRatios.Clear();
        }

        /// <summary>
        /// Returns per-vertex exposure ratios for each additional mesh registered via
        /// SetAdditionalMeshes, in the same order as the input list. Populated by
        /// ComputeSunlightAnalysis.
        /// </summary>
        public static List<float[]> GetAdditionalExposureRatios() => _additionalExposureRatios;

        /// <summary>
        /// Returns the additional meshes registered via SetAdditionalMeshes.
        /// </summary>
        public static List<Mesh> GetAdditionalMeshes() => _additionalMeshes;

        /// <summary>
        /// True once CreateGLSLModel has run. The compile and update methods dereference the model
        /// without checking it.
        /// </summary>
        public static bool HasGLLSModel()
        {
            return _displayModel != null;
        }
        /// <summary>
        /// Replaces the shared model with a fresh one holding the terrain's working mesh and its
        /// per-vertex group ids, and clears the old model's data. Sunlight results are marked stale
        /// and the vertex-count gate reset, so the sunlight view shows shaded until a new compute
        /// runs.
        /// </summary>
        public static void CreateGLSLModel(Welrolor.Terrain terrain, float[] meshGroupIds)
        {
            _sunlightComputed = false;
            _sunlightVertexCount = -1; 
            _displayModel?.GetUniformsAndAttributes()?.ClearData();
            var model = new GLSLViewModel();
            var mesh = terrain.WorkingMesh;
            // SetGLOrigin runs while _displayModel still points to the old model, so any
            // invalidation it triggers applies to the old model's buffers.
            SetGLOrigin(mesh.GetBoundingBox(false));
            model.GetUniformsAndAttributes().AddMesh(mesh, meshGroupIds);
            _displayModel = model;
        }
        /// <summary>
        /// Same as the Terrain overload for a bare mesh with no group ids; _sunlightVertexCount is
        /// left unchanged here.
        /// </summary>
        public static void CreateGLSLModel(Mesh terrain)
        {
            _sunlightComputed = false;
            _displayModel?.GetUniformsAndAttributes()?.ClearData();
            var model = new GLSLViewModel();
            SetGLOrigin(terrain.GetBoundingBox(false));
            model.GetUniformsAndAttributes().AddMesh(terrain, null);
            _displayModel = model;
        }

        /// <summary>
        /// Appends the working mesh as another display mesh; the model must already exist. Code
        /// that indexes _meshes[0] still refers to the first mesh added.
        /// </summary>
        public static void AddMeshForDisplay(Welrolor.Terrain Terrain)
        {
            SetGLOrigin(Terrain.WorkingMesh.GetBoundingBox(false));
            _displayModel.GetUniformsAndAttributes()._meshes.Add(new MeshData(Terrain.WorkingMesh));
        }
        /// <summary>
        /// Clears every display mesh and the context meshes, whichever terrain is passed.
        /// </summary>
        public static void RemoveMeshForDisplay(Welrolor.Terrain Terrain)
        {
            _displayModel?.GetUniformsAndAttributes()._meshes.Clear();
            ClearContextMeshes();
        }

        /// <summary>
        /// Overwrites one vertex in the first display mesh's vertex buffer. Vertex location starts
        /// at byte 12 × location, so location 5 starts at byte 60. The point is converted to
        /// origin-local coordinates, as in the full upload. It is boxed and pinned for the copy,
        /// and glBufferSubData reads it before returning, so the handle is freed right after.
        /// </summary>
        public static void ReplaceVertex(Welrolor.Terrain terrain, int location, Point3f vertex)
        {
            var offset = new IntPtr(12 * location);            // Starting point of location, number of bytes per vertex (point3f.sizeof)
            var size = new IntPtr(12);                          // Size in bytes (point3f.sizeof)
            var local = new Point3f(
                (float)(vertex.X - GLOrigin.X),
                (float)(vertex.Y - GLOrigin.Y),
                (float)(vertex.Z - GLOrigin.Z));
            var v = GCHandle.Alloc(local, GCHandleType.Pinned);
            var data = v.AddrOfPinnedObject();
            // Binding the array buffer here changes global GL state, and a current context is
            // needed.
            glBindBuffer(GL_ARRAY_BUFFER, _displayModel.GetUniformsAndAttributes()._meshes[0].VertexVbo);
            glBufferSubData(GL_ARRAY_BUFFER, offset, size, data);  // Copy vertex position into buffer
            v.Free();
        }

        /// <summary>
        /// Same byte layout as ReplaceVertex, applied to the normal buffer. Normals are directions,
        /// so no origin is subtracted.
        /// </summary>
        public static void ReplaceNormalVector(int location, Vector3f normalVector)
        {
            var offset = new IntPtr(12 * location);            // Starting point of location, number of bytes per normal (vector3f.sizeof)
            var size = new IntPtr(12);                          // Size in bytes (vector3f.sizeof)
            var v = GCHandle.Alloc(normalVector, GCHandleType.Pinned);
            var data = v.AddrOfPinnedObject();
            glBindBuffer(GL_ARRAY_BUFFER, _displayModel.GetUniformsAndAttributes()._meshes[0].NormalVbo);
            glBufferSubData(GL_ARRAY_BUFFER, offset, size, data);  // Copy normal into buffer
            v.Free();
        }

        /// <summary>
        /// Replaces the float uniform with that name, or adds it when none exists. Entries are
        /// replaced with new objects, so a reference held elsewhere to the old entry keeps the old
        /// value.
        /// </summary>
        public static void UpdateUniformValue(string name, float value, Welrolor.Terrain terrain)
        {
            var newUniform = new UniformData<float>(name, 1, new float[] { value });
            List<UniformData<float>> uniforms = _displayModel.GetUniformsAndAttributes()._floatUniforms;
            for (int i = 0; i < uniforms.Count; i++)
            {
                if (name == uniforms[i].Name)
                {
                    uniforms[i] = newUniform;
                    return;
                }
            }

            // Only reached when no entry matched; the uniform is registered with a count of 1.
            _displayModel.GetUniformsAndAttributes().AddUniform(name, new float[] { value }, 1);
        }
        /// <summary>
        /// Unlike UpdateUniformValue, an unknown name is ignored rather than added, so the uniform
        /// must already have been registered during compilation. The count is taken from the array
        /// length.
        /// </summary>
        public static void UpdateUniformValues(string name, float[] values, Welrolor.Terrain terrain)
        {
            var newUniform = new UniformData<float>(name, values.Length, values);
            List<UniformData<float>> uniforms = _displayModel.GetUniformsAndAttributes()._floatUniforms;
            for (int i = 0; i < uniforms.Count; i++)
            {
                if (name == uniforms[i].Name)
                {
                    uniforms[i] = newUniform;
                    return;
                }
            }
        }

        /// <summary>
        /// Replaces an existing vec4 array uniform by name, with the count taken from the array
        /// length; unknown names are ignored.
        /// </summary>
        public static void UpdateIndividualVec4UniformValue(string name, Vec4[] color, Welrolor.Terrain terrain)
        {
            var newUniform = new UniformData<Vec4>(name, color.Length, color);
            List<UniformData<Vec4>> uniforms = _displayModel.GetUniformsAndAttributes()._vec4Uniforms;
            for (int i = 0; i < uniforms.Count; i++)
            {
                if (name == uniforms[i].Name)
                {
                    uniforms[i] = newUniform;
                    return;
                }
            }
        }

        /// <summary>
        /// Same lookup and replace as UpdateIndividualVec4UniformValue.
        /// </summary>
        public static void UpdateVec4UniformValue(string name, Vec4[] color, Welrolor.Terrain terrain)
        {
            var newUniform = new UniformData<Vec4>(name, color.Length, color);
            List<UniformData<Vec4>> uniforms = _displayModel.GetUniformsAndAttributes()._vec4Uniforms;
            for (int i = 0; i < uniforms.Count; i++)
            {
                if (name == uniforms[i].Name)
                {
                    uniforms[i] = newUniform;
                    return;
                }
            }
        }

        /// <summary>
        /// Same byte-offset write into the first display mesh's vertex buffer as the terrain
        /// overload.
        /// </summary>
        public static void ReplaceVertex(Mesh mesh, int location, Point3f vertex)
        {
            var offset = new IntPtr(12 * location);            // Starting point of location, number of bytes per vertex (point3f.sizeof)
            var size = new IntPtr(12);                          // Size in bytes (point3f.sizeof)
            var local = new Point3f(
                (float)(vertex.X - GLOrigin.X),
                (float)(vertex.Y - GLOrigin.Y),
                (float)(vertex.Z - GLOrigin.Z));
            var v = GCHandle.Alloc(local, GCHandleType.Pinned);
            var data = v.AddrOfPinnedObject();
            glBindBuffer(GL_ARRAY_BUFFER, _displayModel.GetUniformsAndAttributes()._meshes[0].VertexVbo);
            glBufferSubData(GL_ARRAY_BUFFER, offset, size, data);  // Copy vertex position into buffer
            v.Free();
        }

        // Updates the working mesh's vertex positions, then refreshes only the
        // affected VBO entries via glBufferSubData. VBOs are in GLOrigin-local
        // coords, so subtract the current origin. Without a GL context the
        // vertex VBO is dropped so it gets rebuilt.
        public static void ReplaceVertices(int[] indices, double[] vertices)
        {
            // Only the first display mesh is edited. vertices is flat and parallel to indices:
            // entry i supplies vertices[3i], [3i+1] and [3i+2]. For example, indices {7, 2} need
            // six doubles, and the second triple goes to vertex 2.
            var meshData = _displayModel?.GetUniformsAndAttributes()?._meshes?.FirstOrDefault();
            var mesh = meshData?.Mesh;
            if (mesh == null || indices == null || vertices == null) return;

            for (int i = 0; i < indices.Length; i++)
            {
                int v = indices[i];
                // Out-of-range indices are skipped in both loops, so the CPU mesh and the buffer
                // receive the same vertices.
                if (v < 0 || v >= mesh.Vertices.Count) continue;
                mesh.Vertices.SetVertex(v, vertices[i * 3], vertices[i * 3 + 1], vertices[i * 3 + 2]);
            }

            // Baked normals are now stale. Force the fragment shader into its compute path.
            meshData.NormalVbo = 0;

            // With NormalVbo zero, the sunlight case in PreDrawObjectsCore falls back to the null
            // program. Without a context the buffer cannot be written, so the vertex buffer is
            // zeroed too, marking it absent.
            if (meshData.VertexVbo == 0 || !ActivateGlContext())
            {
                meshData.VertexVbo = 0;
                return;
            }

            var o = GLOrigin;
            var ox = o.X; var oy = o.Y; var oz = o.Z;
            // One pinned three-float scratch array is reused for every write. glBufferSubData
            // copies it during the call, so refilling it for the next vertex does not disturb the
            // previous one.
            var scratch = new float[3];
            var scratchH = GCHandle.Alloc(scratch, GCHandleType.Pinned);
            var dataPtr = scratchH.AddrOfPinnedObject();
            var sizeBytes = new IntPtr(12);

            // Bound once for the whole loop and unbound after it.
            glBindBuffer(GL_ARRAY_BUFFER, meshData.VertexVbo);
            for (int i = 0; i < indices.Length; i++)
            {
                int v = indices[i];
                if (v < 0 || v >= mesh.Vertices.Count) continue;
                scratch[0] = (float)(vertices[i * 3]     - ox);
                scratch[1] = (float)(vertices[i * 3 + 1] - oy);
                scratch[2] = (float)(vertices[i * 3 + 2] - oz);
                // Each vertex's 12 bytes go to offset 12 × index, in local coordinates, matching
                // the original upload.
                glBufferSubData(GL_ARRAY_BUFFER, new IntPtr(12 * v), sizeBytes, dataPtr);
            }
            glBindBuffer(GL_ARRAY_BUFFER, 0);
            scratchH.Free();
        }

        /// <summary>
        /// Queues the display programs and recycles them, releases the additional-mesh buffers,
        /// empties the section cache and unsubscribes the draw handler. programsCompiled and
        /// _conduitEnabled go false, so the next compile subscribes again.
        /// </summary>
        public static void CleanUpDisplayPipeline()
        {
            GLRecycleBin.AddProgramToDeleteList(_displayProgramIdElevation);
            GLRecycleBin.AddProgramToDeleteList(_displayProgramIdContours);
            GLRecycleBin.AddProgramToDeleteList(_displayProgramIdWireframe);
            GLRecycleBin.AddProgramToDeleteList(_displayProgramIdShaded);
            GLRecycleBin.AddProgramToDeleteList(_displayProgramIdNull);
            GLRecycleBin.AddProgramToDeleteList(_displayProgramIdSlope);
            GLRecycleBin.AddProgramToDeleteList(_displayProgramIdAspect);
            GLRecycleBin.Recycle();

            // These buffers are queued after Recycle has run, so they wait for the next Recycle
            // call, such as the one at the end of a full draw.
            foreach (var gpu in _additionalGpu)
                if (gpu != null)
                {
                    QueueBufferForDelete(gpu.Vbo);
                    QueueBufferForDelete(gpu.Nbo);
                    QueueBufferForDelete(gpu.Ibo);
                }
            _additionalGpu.Clear();

            // Emptying the cache also drops mesh references kept only for section lookups.
            _clipSectionCache.Clear();
            DisplayPipeline.PreDrawObjects -= PreDrawObjects;
            programsCompiled = false;
            _conduitEnabled = false;
        }

        // Hooks a one-shot DrawForeground handler that captures the GL context on the next redraw.
        public static void Initialize()
        {
            // The flag is set before subscribing, so a second call made before the first redraw
            // does not add the handler twice. The redraw makes the capture happen soon.
            if (!_initializeCallbackSet)
            {
                _initializeCallbackSet = true;
                DisplayPipeline.DrawForeground += DisplayPipeline_DrawForeground;
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        // Captured once on the first draw call so we always have a valid context.
        private static void DisplayPipeline_DrawForeground(object sender, DrawEventArgs e)
        {
            // Unsubscribes first so the handler runs once. Inside this draw callback the
            // viewport's context is current, so wglGetCurrentContext returns the context to reuse
            // later. The view serial number identifies the window to bind it to.
            DisplayPipeline.DrawForeground -= DisplayPipeline_DrawForeground;
            if (!OpenGL.Initialized)
                OpenGL.Initialize();
            _hglrc = wglGetCurrentContext();
            var view = e.Display.Viewport.ParentView ?? e.RhinoDoc.Views.ActiveView;
            // Uses the active view when the drawing viewport has no parent view.
            _viewSerialNumber = view.RuntimeSerialNumber;
        }

        /// <summary>
        /// Returns true when GL calls can be made. On macOS it returns true without any context
        /// switch. Otherwise an already-current context is used as is; failing that, the captured
        /// context is made current on the captured view's device context.
        /// </summary>
        public static bool ActivateGlContext()
        {
            if (!OpenGL.IsAvailable)
                return false;
            if (Rhino.Runtime.HostUtils.RunningOnOSX)
                return true;
            if (wglGetCurrentContext() != IntPtr.Zero)
                return true;
            if (IntPtr.Zero == _hglrc)
                return false;

            // If the captured view no longer exists, both captured values are cleared, so later
            // calls return false until a new capture.
            var view = Rhino.Display.RhinoView.FromRuntimeSerialNumber(_viewSerialNumber);
            if (view == null)
            {
                _hglrc = IntPtr.Zero;
                _viewSerialNumber = 0;
                return false;
            }

            wglMakeCurrent(GetDC(view.Handle), _hglrc);
            return true;
        }

        /// <summary>
        /// Subscribes the draw and sun-change handlers once per enabled period, then builds every
        /// analysis program from the shared model. Each block sets ShaderNames, shader sources and
        /// uniforms, compiles, and copies ProgramId out before the next block changes the sources.
        /// Blocks that do not set GeometryShaderCode reuse whatever the previous block set, so
        /// Shaded and Elevation run with the pass-through geometry stage set for Null, and
        /// reordering blocks would change that.
        /// </summary>
        public static void CompileGLPrograms(Welrolor.Terrain terrain)
        {
            if (!_conduitEnabled)
            {
                Initialize();
                Sun.Changed -= UpdateSunDirection; // -= to avoid multiple subscribes
                Sun.Changed += UpdateSunDirection;
                DisplayPipeline.PreDrawObjects -= PreDrawObjects; // -= to avoid multiple subscribes
                DisplayPipeline.PreDrawObjects += PreDrawObjects;
                _conduitEnabled = true;
            }

            // Shaders are only needed when there is terrain, but the conduit and
            // sun refresh are still required without it.
            if (!ShapeData.Terrain.Any())
                return;

            // GL program compilation needs a current GL context.
            if (!ActivateGlContext())
                return;

            // This only logs; compilation goes on after the message.
            if (!OpenGL.IsAvailable)   // Check to make sure we can use the needed functions
            {
                RhinoApp.WriteLine("Unable to access required OpenGL features");
            }

            programsCompiled = true;

            // Set all analysis type shaders

            if (_displayProgramIdNull != 0)
                GLRecycleBin.AddProgramToDeleteList(_displayProgramIdNull);
            // Old ids are handed to GLRecycleBin, which deletes them on its next Recycle. Zero ids
            // are not queued.
            if (_displayProgramIdShaded != 0)
                GLRecycleBin.AddProgramToDeleteList(_displayProgramIdShaded);
            if (_displayProgramIdElevation != 0)
                GLRecycleBin.AddProgramToDeleteList(_displayProgramIdElevation);
            if (_displayProgramIdAspect != 0)
                GLRecycleBin.AddProgramToDeleteList(_displayProgramIdAspect);
            if (_displayProgramIdSlope != 0)
                GLRecycleBin.AddProgramToDeleteList(_displayProgramIdSlope);
            if (_displayProgramIdContours != 0)
                GLRecycleBin.AddProgramToDeleteList(_displayProgramIdContours);
            if (_sunlightShadowProgramId != 0)
                GLRecycleBin.AddProgramToDeleteList(_sunlightShadowProgramId);
            if (_sunlightAccumProgramId != 0)
                GLRecycleBin.AddProgramToDeleteList(_sunlightAccumProgramId);
            if (_displayProgramIdSunlight != 0)
                GLRecycleBin.AddProgramToDeleteList(_displayProgramIdSunlight);


            // Null program: pass-through geometry stage, vertex shader with clipping injection,
            // and one mesh_color uniform set to the preset mesh color.
            ShaderNames = ShaderName.Null;
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(null);
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Null.vertexShader, true);
            _displayModel.FragmentShaderCode = Null.fragmentShader;
            _displayModel.GetUniformsAndAttributes().AddUniform("mesh_color", new Vec4[] { Presets.Colors.DefaultMeshColorVec4 }, 1);
            _displayModel.CompileProgram();
            _displayProgramIdNull = _displayModel.ProgramId;

            // Shaded keeps the geometry stage from the Null block. mesh_colors holds four entries
            // in this order: topography, connection mesh, feature, wall.
            ShaderNames = ShaderName.Shaded;
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Matcap.vertexShader);
            _displayModel.FragmentShaderCode = Matcap.fragmentShader;
            _displayModel.GetUniformsAndAttributes().AddUniform("_lightDirection", ShapeData.SunDirection, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("mesh_colors", new Vec4[] {
                terrain.TopographyColor.Color.ConvertToVec4(),
                terrain.ConnectionMeshColor.Color.ConvertToVec4(),
                terrain.FeatureColor.Color.ConvertToVec4(),
                terrain.WallColor.Color.ConvertToVec4()
            }, 4);
            _displayModel.CompileProgram();
            _displayProgramIdShaded = _displayModel.ProgramId;

            // elevation_blend is 1 for a smooth gradient and 0 when the binding is stepped.
            // startPoint and endPoint are the binding's current minimum and maximum heights.
            ShaderNames = ShaderName.Elevation;
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Elevation.vertexShader);
            _displayModel.FragmentShaderCode = Elevation.fragmentShader;
            _displayModel.GetUniformsAndAttributes().AddUniform("elevation_blend", new float[] { (!terrain.ElevationGradientControlBinding.Stepped) ? 1f : 0 }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("elevation_shadow", new[] { 1f }, 1);
            // The gradient is sampled to 100 colors. When the conversion yields null, 100 default
            // Vec4 values are used instead.
            _displayModel.GetUniformsAndAttributes().AddUniform("elevation_colors", terrain.ElevationGradientControlBinding.ToArray(100).ConvertToVec4() == null ? new Vec4[100] : terrain.ElevationGradientControlBinding.ToArray(100).ConvertToVec4(), 100);
            _displayModel.GetUniformsAndAttributes().AddUniform("startPoint", new float[] { (float)terrain.ElevationGradientControlBinding.MinValue.CurrentValue }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("endPoint", new float[] { (float)terrain.ElevationGradientControlBinding.MaxValue.CurrentValue }, 1);
            _displayModel.CompileProgram();
            _displayProgramIdElevation = _displayModel.ProgramId;

            // Aspect uses slope limits of 0 to 90 degrees, shadow on and slope overlay off, and
            // brings its own geometry shader.
            ShaderNames = ShaderName.Aspect;
            _displayModel.GetUniformsAndAttributes().AddUniform("aspect_north", new float[] { (float)terrain.AspectNorth.CurrentValue }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("aspect_slopeMaxAngle", new[] { 90f }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("aspect_slopeMinAngle", new float[1], 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("aspect_shadow", new[] { 1f }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("aspect_overlayWithSlope", new float[1], 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("aspect_colors", terrain.AspectGradientControlBinding.ToArray(100).ConvertToVec4() == null ? new Vec4[100] : terrain.AspectGradientControlBinding.ToArray(100).ConvertToVec4(), 100);
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Aspect.vertexShader, true);
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(Aspect.geometryShader);
            _displayModel.FragmentShaderCode = Aspect.fragmentShader;
            _displayModel.CompileProgram();
            _displayProgramIdAspect = _displayModel.ProgramId;

            ShaderNames = ShaderName.Slope;
            // Slope limits are converted from the binding's unit to degrees before they are stored
            // in slope_minimumAngle and slope_maximumAngle.
            UI.Units.ConvertUnit(terrain.SlopeGradientControlBinding.MinValue.CurrentValue, terrain.SlopeGradientControlBinding.Unit, UI.Unit.Degrees, out var minAngle);
            UI.Units.ConvertUnit(terrain.SlopeGradientControlBinding.MaxValue.CurrentValue, terrain.SlopeGradientControlBinding.Unit, UI.Unit.Degrees, out var maxAngle);

            _displayModel.GetUniformsAndAttributes().AddUniform("slope_blend", new float[] { (!terrain.SlopeGradientControlBinding.Stepped) ? 1f : 0 }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("slope_Shadow", new[] { 1f }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("slope_colors", terrain.SlopeGradientControlBinding.ToArray(100).ConvertToVec4() == null ? new Vec4[100] : terrain.SlopeGradientControlBinding.ToArray(100).ConvertToVec4(), 100);
            _displayModel.GetUniformsAndAttributes().AddUniform("slope_maximumAngle", new float[] { (float)maxAngle }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("slope_minimumAngle", new float[] { (float)minAngle }, 1);
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Slope.vertexShader, true);
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(Slope.geometryShader);
            _displayModel.FragmentShaderCode = Slope.fragmentShader;
            _displayModel.CompileProgram();
            _displayProgramIdSlope = _displayModel.ProgramId;

            // Contour spacing is the binding value times the unit scale, and a non-positive result
            // falls back to 0.01 × scale. majorInterval is the major multiplier times that
            // spacing. For example, interval 0.5, scale 1 and multiplier 5 give 0.5 and 2.5. Minor
            // and major lines share the contour color.
            ShaderNames = ShaderName.Contours;
            double unitScale = Welrolor.Sculpting.UnitScale;
            float interval = (float)(terrain.ContourInterval.CurrentValue * unitScale);
            if (interval <= 0f) interval = (float)(0.01 * unitScale);
            _displayModel.GetUniformsAndAttributes().AddUniform("interval", new[] { interval }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("majorInterval", new float[] { (float)(terrain.ContourMajorInterval.CurrentValue * interval) }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("minorColor", new Vec4[] { terrain.ContourColor.Color.ConvertToVec4() }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("majorColor", new Vec4[] { terrain.ContourColor.Color.ConvertToVec4() }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("drawMajorOnly", new float[1], 1);
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Contours.vertexShader, true);
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(Contours.geometryShader);
            _displayModel.FragmentShaderCode = Contours.fragmentShader;
            _displayModel.CompileProgram();
            _displayProgramIdContours = _displayModel.ProgramId;

            // These two sunlight programs get clipping injection here. ComputeSunlightAnalysis
            // builds and stores its own versions without it at the start of each compute.
            ShaderNames = ShaderName.Sunlight;
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Sunlight.shadowVertexShader);
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(null);
            _displayModel.FragmentShaderCode = Sunlight.shadowFragmentShader;
            _displayModel.CompileProgram();
            _sunlightShadowProgramId = _displayModel.ProgramId;

            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Sunlight.accumVertexShader, true);
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(Sunlight.accumGeometryShader);
            _displayModel.FragmentShaderCode = Sunlight.accumFragmentShader;
            _displayModel.CompileProgram();
            _sunlightAccumProgramId = _displayModel.ProgramId;

            // The sunlight display program gets 100 gradient colors and starting values for
            // sun_shadow and sun_totalVectors. The sunlight draw path sets these uniforms directly
            // each frame.
            ShaderNames = ShaderName.Sunlight;
            _displayModel.GetUniformsAndAttributes().AddUniform("sun_shadow", new[] { 1f }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("sun_totalVectors", new float[1], 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("sun_colors", terrain.SunlightGradientControlBinding.ToArray(100).ConvertToVec4() ?? new Vec4[100], 100);
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Sunlight.vertexShader, true);
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(Sunlight.geometryShader);
            _displayModel.FragmentShaderCode = Sunlight.fragmentShader;
            _displayModel.CompileProgram();
            _displayProgramIdSunlight = _displayModel.ProgramId;
        }

        /// <summary>
        /// Called each frame so the captured context and view follow the viewport that is currently
        /// drawing. A viewport without a parent view keeps the previous serial number.
        /// </summary>
        public static void UpdateContext(DrawEventArgs args)
        {
            _hglrc = wglGetCurrentContext();
            if (args.Display.Viewport?.ParentView != null)
                _viewSerialNumber = args.Display.Viewport.ParentView.RuntimeSerialNumber;
        }

        // ==================================================================
        // Sculpting GL support
        // ==================================================================

        /// <summary>Includes the sculpt bounds while sculpting, otherwise the first terrain's
        /// working mesh, in the scene bounding box.</summary>
        public static void CalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            // Adds nothing before a model exists. While sculpting, only the sculpt bounds are
            // reported; otherwise the first terrain's working mesh box is, so the view's depth
            // range includes the GPU-drawn terrain.
            if (_displayModel == null) return;
            if (IsSculpting)
            {
                e.IncludeBoundingBox(_sculptBoundingBox);
                return;
            }
            if (ShapeData.Terrain.Any())
            {
                if (ShapeData.Terrain[0] is Welrolor.Terrain terrain && terrain.WorkingMesh != null)
                    e.IncludeBoundingBox(terrain.WorkingMesh.GetBoundingBox(false));
            }
        }


        /// <summary>
        /// Refreshes the sculpt bounds and rewrites startPoint and endPoint to the mesh's Z range,
        /// so heights 12 to 48 make the elevation gradient span 12 to 48. Only existing entries are
        /// rewritten, and the model must exist.
        /// </summary>
        public static void UpdateSculptBounds(Mesh mesh)
        {
            var bbox = mesh.GetBoundingBox(false);
            _sculptBoundingBox = bbox;
            var uniforms = _displayModel.GetUniformsAndAttributes()._floatUniforms;
            for (int i = 0; i < uniforms.Count; i++)
            {
                if (uniforms[i].Name == "startPoint")
                    uniforms[i] = new UniformData<float>("startPoint", 1, new float[] { (float)bbox.Min.Z });
                else if (uniforms[i].Name == "endPoint")
                    uniforms[i] = new UniformData<float>("endPoint", 1, new float[] { (float)bbox.Max.Z });
            }
        }

        /// <summary>
        /// Builds the two sculpt programs from the shared model: an elevation fill with a fixed
        /// preset gradient over the mesh's Z range, and a contour overlay. Besides PreDrawObjects
        /// it subscribes CalculateBoundingBox, which CompileGLPrograms does not.
        /// </summary>
        public static void CompileSculptProgram(Mesh mesh)
        {
            if (!_conduitEnabled)
            {
                Initialize();
                DisplayPipeline.PreDrawObjects -= PreDrawObjects;
                DisplayPipeline.PreDrawObjects += PreDrawObjects;
                DisplayPipeline.CalculateBoundingBox -= CalculateBoundingBox;
                DisplayPipeline.CalculateBoundingBox += CalculateBoundingBox;
                _conduitEnabled = true;
            }

            if (!ActivateGlContext())
                return;
            var bbox = mesh.GetBoundingBox(false);
            _sculptBoundingBox = bbox;
            ShaderNames = ShaderName.Elevation;
            var elevationBinding = new UI.GradientBinding(UI.Settings.Instance.Gradients.SpringFlowers);
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Elevation.vertexShader);
            _displayModel.FragmentShaderCode = Elevation.fragmentShader;
            // The geometry stage is reset before the fill compile because an earlier contour,
            // slope or aspect build may have left one set.
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(null); // clear stale geometry shader
            _displayModel.GetUniformsAndAttributes().AddUniform("elevation_blend", new[] { 1f }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("elevation_shadow", new[] { 1f }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("elevation_colors", elevationBinding.ToArray(100).ConvertToVec4() ?? new Vec4[100], 100);
            _displayModel.GetUniformsAndAttributes().AddUniform("startPoint", new float[] { (float)bbox.Min.Z }, 1);
            _displayModel.GetUniformsAndAttributes().AddUniform("endPoint", new float[] { (float)bbox.Max.Z }, 1);
            _displayModel.CompileProgram();
            _sculptProgramId = _displayModel.ProgramId;

            ShaderNames = ShaderName.Contours;
            _displayModel.VertexShaderCode = GLClipping.InjectVertex(Contours.vertexShader, true);
            _displayModel.GeometryShaderCode = GLClipping.InjectGeometry(Contours.geometryShader);
            _displayModel.FragmentShaderCode = Contours.fragmentShader;
            // Contour uniforms come from the sculpt bindings, not from a terrain.
            ApplyContourUniforms();
            _displayModel.CompileProgram();
            _sculptContourProgramId = _displayModel.ProgramId;
            // Hooks are attached after the contour program exists, since the handler returns early
            // while its id is zero.
            AttachContourBindingHooks();
            // Logs the resulting program ids and the interval to the command line.
            RhinoApp.WriteLine($"sculpt fill={_sculptProgramId} contour={_sculptContourProgramId} interval={Welrolor.Sculpting.ContourInterval.CurrentValue}");
        }

        // Publishes the sculpt contour binding values to the contours shader
        // uniforms. The interval is scaled by the model unit scale; a
        // non-positive interval falls back to 0.01 model units, and the major
        // interval is a multiple (at least 1) of the minor one.
        private static void ApplyContourUniforms()
        {
            double s = Welrolor.Sculpting.UnitScale;

            // Example: interval 2 at scale 0.001 gives 0.002. A major multiplier of 0.5 is raised
            // to 1, so majorInterval then equals interval.
            float interval = (float)(Welrolor.Sculpting.ContourInterval.CurrentValue * s);
            if (interval <= 0f) interval = (float)(0.01 * s);

            float major = (float)Welrolor.Sculpting.ContourMajorInterval.CurrentValue;
            if (major < 1f) major = 1f;

            // Color channels are copied as they are, alpha included, into one Vec4 shared by minor
            // and major lines.
            var c = Welrolor.Sculpting.ContourColor.Color;
            var clr = new Vec4[] { new Vec4(c.R, c.G, c.B, c.A) };

            var ub = _displayModel.GetUniformsAndAttributes();
            ub.AddUniform("interval", new[] { interval }, 1);
            ub.AddUniform("majorInterval", new[] { interval * major }, 1);
            ub.AddUniform("minorColor", clr, 1);
            ub.AddUniform("majorColor", clr, 1);
            ub.AddUniform("drawMajorOnly", new float[1], 1);
        }

        private static void AttachContourBindingHooks()
        {
            // Subscribes once for the session. The flag is never cleared in this class, so the
            // handlers stay attached after CleanUpDisplayPipeline.
            if (_contourHooksAttached) return;
            _contourHooksAttached = true;
            Welrolor.Sculpting.ContourInterval.PropertyChanged += OnContourBindingChanged;
            Welrolor.Sculpting.ContourMajorInterval.PropertyChanged += OnContourBindingChanged;
            Welrolor.Sculpting.ContourColor.PropertyChanged += OnContourBindingChanged;
        }

        // Refreshes the contours shader uniform buffer whenever a contour
        // binding changes, so a dialog edit applies immediately.
        private static void OnContourBindingChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Does nothing until the sculpt contour program exists, or when no context can be
            // activated.
            if (_sculptContourProgramId == 0)
                return;
            if (!ActivateGlContext())
                return;

            // ShaderNames is switched to Contours only for the uniform write and then restored, so
            // code that reads it afterwards sees the previous value.
            var saved = ShaderNames;
            ShaderNames = ShaderName.Contours;
            ApplyContourUniforms();
            ShaderNames = saved;

            // The redraw shows the new values straight away.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // ==================================================================
        // Per-frame preview during a sculpting drag
        // ==================================================================

        private static void DrawSculptPreview(DrawEventArgs args)
        {
            // The per-frame cache scope wraps both passes. The fill uses the sculpt elevation
            // program. Contours draw twice over the same model: first every line at width 1 with
            // drawMajorOnly 0, then major lines at width 3 with drawMajorOnly 1.
            using (PerFrameCache.BeginFrame(args.Display, _displayModel))
            {
                _displayModel.DrawMode = GL_TRIANGLES;

                ShaderNames = ShaderName.Elevation;
                SetProgram(_sculptProgramId);
                // A null terrain is passed, since the sculpt preview has no terrain object.
                DrawModel(args, null);

                // Contour overlay (minor, then major lines), skipped while clipping planes are active.
                if (GLClipping.PlaneCount == 0)
                {
                    ShaderNames = ShaderName.Contours;
                    SetProgram(_sculptContourProgramId);
                    UpdateUniformValue("drawMajorOnly", 0f, null);
                    _displayModel.glLineWidth = 1;
                    DrawModel(args, null);

                    UpdateUniformValue("drawMajorOnly", 1.0f, null);
                    _displayModel.glLineWidth = 3;
                    DrawModel(args, null);
                }

                // Pending GL deletions are flushed while the drawing context is current, then
                // clipping is disabled, still inside the cache scope.
                GLRecycleBin.Recycle();
                GLClipping.Disable();
            }
        }


        // Section cache for clipping plane overlays — avoids re-intersecting every frame
        private sealed class ClipSectionCacheEntry
        {
            /// <summary>
            /// Entries are keyed on mesh reference and plane value, so a mesh changed in place
            /// keeps its old sections until the entry is evicted or the cache is cleared.
            /// </summary>
            public Mesh Mesh;
            public Plane Plane;
            public Polyline[] Sections;
        }
        /// <summary>
        /// Oldest-first eviction: at 16 entries, the entry at index 0 is removed before a new one
        /// is added.
        /// </summary>
        private const int ClipSectionCacheLimit = 16;
        private static readonly List<ClipSectionCacheEntry> _clipSectionCache = new List<ClipSectionCacheEntry>();

        /// <summary>
        /// Intersection.MeshPlane may return null. An empty array is cached instead, so a plane
        /// that misses the mesh is not intersected again each frame.
        /// </summary>
        private static Polyline[] GetClipSections(Mesh mesh, Plane plane)
        {
            // O(n) comparison — n is always small
            for (int i = 0; i < _clipSectionCache.Count; i++)
            {
                var entry = _clipSectionCache[i];
                if (ReferenceEquals(entry.Mesh, mesh) && entry.Plane == plane)
                    return entry.Sections;
            }

            var sections = Intersection.MeshPlane(mesh, plane) ?? new Polyline[0];

            if (_clipSectionCache.Count >= ClipSectionCacheLimit)
                _clipSectionCache.RemoveAt(0);

            _clipSectionCache.Add(new ClipSectionCacheEntry { Mesh = mesh, Plane = plane, Sections = sections });
            return sections;
        }

        /// <summary>
        /// For every clipping plane in the active viewport, draws the cross-section of each
        /// supplied mesh on that plane, using the display pipeline and plane/mesh intersections.
        /// </summary>
        private static void DrawClipSections(
            DrawEventArgs e,
            IEnumerable<Mesh> meshes,
            System.Drawing.Color color,
            int thickness)
        {
            // A document is needed to find clipping planes; the active document is used when the
            // event carries none.
            var doc = e.RhinoDoc ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var vp = e.Display.Viewport;
            var planes = doc.Objects.FindClippingPlanesForViewport(vp);
            if (planes == null || planes.Length == 0) return;

            var camLoc = vp.CameraLocation;

            foreach (var planeObj in planes)
            {
                var surface = planeObj.ClippingPlaneGeometry;
                if (surface == null) continue;

                var plane      = surface.Plane;
                var towardCam  = plane.Normal;
                // The normal is flipped to the camera's side. A negative dot product of the normal
                // and the plane-to-camera vector means the camera is behind it.
                if (towardCam * (camLoc - plane.Origin) < 0) towardCam.Reverse();

                // Lift the sections 2 pixels toward the camera, in model units, so
                // coplanar geometry does not hide them. Falls back to ten times the
                // model tolerance when the screen scale is unavailable.
                double wx;
                // Example: at 4 pixels per model unit, the lift is 2 / 4 = 0.5 units. The scale
                // must exceed 1e-9 so the division stays meaningful.
                double lift = vp.GetWorldToScreenScale(plane.Origin, out wx) && wx > 1e-9
                    ? 2.0 / wx
                    : doc.ModelAbsoluteTolerance * 10;
                var xlate  = Transform.Translation(towardCam * lift);

                foreach (var mesh in meshes)
                {
                    // Null or faceless meshes are skipped, so callers can pass cut and fill meshes
                    // that may not exist.
                    if (mesh == null || mesh.Faces.Count == 0) continue;

                    var sections = GetClipSections(mesh, plane);
                    if (sections == null) continue;

                    foreach (var section in sections)
                    {
                        // Each section is copied before translating, so the cached polylines are
                        // left where they are.
                        var lifted = new Polyline(section);
                        lifted.Transform(xlate);
                        e.Display.DrawPolyline(lifted, color, thickness);
                    }
                }
            }
        }

        // ==================================================================
        // Conduit — main render pipeline
        // ==================================================================
        public static void PreDrawObjects(object sender, DrawEventArgs args)
        {
            // Profiled as the GL terrain section.
            long __gl_t0 = Welrolor.WelrolorDrawProfiler.Begin();
            // try/finally ends the profiler section even when drawing throws.
            try { PreDrawObjectsCore(args); }
            finally { Welrolor.WelrolorDrawProfiler.End(Welrolor.WelrolorDrawProfiler.Section.GLTerrain, __gl_t0); }
        }

        /// <summary>
        /// Early exits in order: suppressed terrain, uninitialized OpenGL, no model, sculpting
        /// (which draws its own preview), and no visible terrain.
        /// </summary>
        private static void PreDrawObjectsCore(DrawEventArgs args)
        {
            // Suppressed while an edit is shown as the temporary live mesh
            // instead (see SizableEditSession.SuppressTerrain).
            if (Welrolor.SizableEditSession.SuppressTerrain) return;

            if (!OpenGL.Initialized) return;
            // Context capture and clipping refresh come before the model check, so they run every
            // frame, even without a model.
            UpdateContext(args);
            GLClipping.Update(args);

            if (_displayModel == null)
                return;
            if (IsSculpting)
            {
                DrawSculptPreview(args);
                return;
            }

            // Nothing is drawn unless at least one terrain is visible; the cast expects every
            // entry to be a Terrain.
            if (!ShapeData.Terrain.Any(x => ((Welrolor.Terrain)x).Visible.Active))
                return;
            // The analysis type and colors come from the first terrain in the list.
            var terrain = ShapeData.Terrain.FirstOrDefault() as Welrolor.Terrain;

            using (PerFrameCache.BeginFrame(args.Display, _displayModel))
            {
                // DrawMode is reset to triangles at the start of each frame because the same model
                // object serves every pass.
                _displayModel.DrawMode = GL_TRIANGLES;

                switch (terrain.Analysis)
                {
                    // Shaded: depth test with LEQUAL, depth writes on and blending off, set around
                    // the draw so the shaded terrain is opaque.
                    case Welrolor.AnalysisType.None:
                    {
                        ShaderNames = ShaderName.Shaded;
                        SetProgram(_displayProgramIdShaded);
                        glEnable((uint)GL_DEPTH_TEST);
                        glDepthFunc((uint)GL_LEQUAL);
                        glDepthMask(1);
                        glDisable((uint)GL_BLEND);

                        DrawModel(args, terrain);

                        glDepthMask(1);
                        glDisable((uint)GL_BLEND);
                        break;
                    }
                    case Welrolor.AnalysisType.Elevation:
                    {
                        ShaderNames = ShaderName.Elevation;
                        SetProgram(_displayProgramIdElevation);
                        DrawModel(args, terrain);
                        break;
                    }
                    case Welrolor.AnalysisType.Slope:
                    {
                        ShaderNames = ShaderName.Slope;
                        SetProgram(_displayProgramIdSlope);
                        DrawModel(args, terrain);
                        break;
                    }
                    case Welrolor.AnalysisType.Aspect:
                    {
                        ShaderNames = ShaderName.Aspect;
                        SetProgram(_displayProgramIdAspect);
                        DrawModel(args, terrain);
                        break;
                    }
                    case Welrolor.AnalysisType.Sunlight:
                    {
                        // Sunlight uses the first display mesh, so the list must not be empty.
                        // There are three levels. With any terrain buffer missing, the null
                        // program draws. Without a matching finished compute, the shaded program
                        // draws. Only when exposure, buffers and vertex count all agree does the
                        // exposure program run.
                        var sunData = _displayModel.GetUniformsAndAttributes()._meshes[0];
                        if (sunData.VertexVbo == 0 || sunData.NormalVbo == 0 || sunData.TriangleIndexBuffer == 0)
                        {
                            SetProgram(_displayProgramIdNull);
                            DrawModel(args, terrain);
                            break;
                        }
                        // Compute results are only used for the mesh they came from: the vertex
                        // count must still equal the count recorded through
                        // SetSunlightVertexCount.
                        if (!_sunlightComputed || _exposureVbo == 0 || sunData.Mesh == null
                            || sunData.VertexVbo == 0 || sunData.NormalVbo == 0 || sunData.TriangleIndexBuffer == 0
                            || sunData.Mesh.Vertices.Count != _sunlightVertexCount)
                        {
                            ShaderNames = ShaderName.Shaded;
                            SetProgram(_displayProgramIdShaded);
                            DrawModel(args, terrain);
                            break;
                        }

                        ShaderNames = ShaderName.Sunlight;
                        // The index count matches the uploaded triangle split, so 1000 quads give
                        // 6000 indices.
                        int sunlightIndexCount = 3 * (sunData.Mesh.Faces.TriangleCount + 2 * sunData.Mesh.Faces.QuadCount);
                        // The local frame is pushed because the buffers are origin-local, and
                        // clipping is refreshed before Apply runs.
                        using (var frame = new GLLocalFrame(args))
                        {
                        glUseProgram(_displayProgramIdSunlight);

                        var worldToClip = args.Display.GetOpenGLWorldToClip(true);
                        // Uniforms are set after glUseProgram because the helpers write to the
                        // bound program.
                        SetUniformMatrix4("_worldToClip", _displayProgramIdSunlight, worldToClip);
                        GLClipping.Apply(_displayProgramIdSunlight);
                        SetUniformFloat("sun_totalVectors", _displayProgramIdSunlight, _sunTotalVectors);
                        SetUniformFloat("sun_shadow", _displayProgramIdSunlight, 1f);
                        // 100 must equal the number of gradient colors uploaded to sun_colors
                        // below.
                        SetUniformInt("sun_colorsCount", _displayProgramIdSunlight, 100);

                        // Sun direction uniform
                        var sunDir = ShapeData.SunDirection[0];
                        // Only the first sun direction feeds the display lighting.
                        int sunDirLoc = glGetUniformLocation(_displayProgramIdSunlight, "_lightDirection");
                        if (sunDirLoc >= 0) glUniform3f(sunDirLoc, sunDir._x, sunDir._y, sunDir._z);

                        // Gradient colors: terrain.SunlightGradientControlBinding
                        var gradColors = terrain.SunlightGradientControlBinding.ToArray(100).ConvertToVec4() ?? new Vec4[100];
                        // The gradient is flattened to 400 floats, four per color, for one
                        // glUniform4fv call. Colors that are missing stay zero.
                        var colorsData = new float[400];
                        for (int i = 0; i < gradColors.Length && i < 100; i++) { colorsData[i*4]=gradColors[i]._x; colorsData[i*4+1]=gradColors[i]._y; colorsData[i*4+2]=gradColors[i]._z; colorsData[i*4+3]=gradColors[i]._w; }
                        int colorsLoc = glGetUniformLocation(_displayProgramIdSunlight, "sun_colors");
                        if (colorsLoc >= 0) glUniform4fv(colorsLoc, 100, colorsData);

                        // Bind vertex + normal + exposure VBOs as separate attributes in unified VAO
                        glGenVertexArrays(1, out var sunVaos); var sunVao = sunVaos[0];
                        glBindVertexArray(sunVao);
                        glEnableVertexAttribArray(0);
                        glBindBuffer(GL_ARRAY_BUFFER, sunData.VertexVbo);
                        glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                        glEnableVertexAttribArray(1);
                        glBindBuffer(GL_ARRAY_BUFFER, sunData.NormalVbo);
                        glVertexAttribPointer(1, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                        glEnableVertexAttribArray(2);
                        glBindBuffer(GL_ARRAY_BUFFER, _exposureVbo);
                        glVertexAttribPointer(2, 1, GL_FLOAT, 0, 0, IntPtr.Zero);

                        // Blending stays on for the additional meshes too and is turned off after
                        // the loop.
                        glEnable(GL_DEPTH_TEST);
                        glEnable(GL_BLEND);
                        glBlendFunc(GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA);

                        glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, sunData.TriangleIndexBuffer);
                        glDrawElements(GL_TRIANGLES, sunlightIndexCount, GL_UNSIGNED_INT, IntPtr.Zero);

                        // Additional meshes (e.g., hardscape tops from Cut/Fill analysis) — drawn after ground with per-mesh exposure.
                        // Buffers are cached in _additionalGpu and rebuilt only when the mesh list,
                        // GL context, or GLOrigin version changes.
                        EnsureAdditionalMeshBuffers();
                        // The loop is bounded by both lists, so a mesh registered after the last
                        // compute has no exposure buffer and is skipped.
                        for (int ai = 0; ai < _additionalMeshes.Count && ai < _additionalExposureVbos.Count; ai++)
                        {
                            var aExpVbo = _additionalExposureVbos[ai];
                            // A zero exposure buffer or incomplete cached buffers skip just that
                            // mesh.
                            if (aExpVbo == 0) continue;
                            if (ai >= _additionalGpu.Count) break;
                            var gpu = _additionalGpu[ai];
                            if (gpu == null || gpu.Vbo == 0 || gpu.Nbo == 0 || gpu.Ibo == 0 || gpu.IndexCount == 0) continue;

                            // Each mesh's array object is created and deleted within the same
                            // iteration.
                            glGenVertexArrays(1, out var aVaos); var aVao = aVaos[0];
                            glBindVertexArray(aVao);
                            glEnableVertexAttribArray(0); glBindBuffer(GL_ARRAY_BUFFER, gpu.Vbo);
                            glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                            glEnableVertexAttribArray(1); glBindBuffer(GL_ARRAY_BUFFER, gpu.Nbo);
                            glVertexAttribPointer(1, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                            glEnableVertexAttribArray(2); glBindBuffer(GL_ARRAY_BUFFER, aExpVbo);
                            glVertexAttribPointer(2, 1, GL_FLOAT, 0, 0, IntPtr.Zero);
                            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, gpu.Ibo);
                            glDrawElements(GL_TRIANGLES, gpu.IndexCount, GL_UNSIGNED_INT, IntPtr.Zero);
                            glDisableVertexAttribArray(0); glDisableVertexAttribArray(1); glDisableVertexAttribArray(2); glBindVertexArray(0);
                            glDeleteVertexArrays(1, aVaos);
                        }

                        // Attribute, buffer, array and program bindings are cleared, so the
                        // display pipeline's own drawing starts from zero bindings.
                        glDisableVertexAttribArray(0); glDisableVertexAttribArray(1); glDisableVertexAttribArray(2);
                        glBindBuffer(GL_ARRAY_BUFFER, 0); glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
                        glBindVertexArray(0);
                        glDeleteVertexArrays(1, sunVaos);
                        glDisable(GL_BLEND);

                        glUseProgram(0);
                        }
                        break;
                    }
                    case Welrolor.AnalysisType.CutAndFill:
                    {
                        // Draw the solid meshes with distinct colors (fill, cut, feature)
                        double cutFillAlpha = terrain.CutFillTransparency?.CurrentValue ?? 50.0;
                        float cutFillAlphaF = (float)(1.0 - cutFillAlpha / 100.0);
                        cutFillAlphaF = Math.Max(0f, Math.Min(1f, cutFillAlphaF));

                        // Fill draws before cut. DrawShaded writes depth even when blending, so
                        // draw order decides which volume shows through the other.
                        if (terrain.FillVolumeMesh != null)
                        {
                            _fillBuf.DrawShaded(args, terrain.FillVolumeMesh, terrain.FillVolumeColor.Color, 0.5f);

                            // Planar cap at the current clip floor.
                            var fillCap = _fillCap.GetCap(terrain.FillVolumeMesh);
                            if (fillCap != null)
                                _fillCapBuf.DrawShaded(args, fillCap, terrain.FillVolumeColor.Color, 0.85f);

                            // Outline colors use 40% of each byte channel, so a channel of 200
                            // becomes 80.
                            var fc = terrain.FillVolumeColor.Color;
                            var fillEdgeColor = System.Drawing.Color.FromArgb(
                                (int)(fc.Rb * 0.4),
                                (int)(fc.Gb * 0.4),
                                (int)(fc.Bb * 0.4));
                            foreach (var section in _fillCap.Sections)
                                args.Display.DrawPolyline(section, fillEdgeColor, 2);
                        }
                        if (terrain.CutVolumeMesh != null)
                        {
                            _cutBuf.DrawShaded(args, terrain.CutVolumeMesh, terrain.CutVolumeColor.Color, 0.5f);

                            var cutCap = _cutCap.GetCap(terrain.CutVolumeMesh);
                            if (cutCap != null)
                                _cutCapBuf.DrawShaded(args, cutCap, terrain.CutVolumeColor.Color, 0.85f);

                            var cc = terrain.CutVolumeColor.Color;
                            var cutEdgeColor = System.Drawing.Color.FromArgb(
                                (int)(cc.Rb * 0.4),
                                (int)(cc.Gb * 0.4),
                                (int)(cc.Bb * 0.4));
                            foreach (var section in _cutCap.Sections)
                                args.Display.DrawPolyline(section, cutEdgeColor, 2);
                        }

                        // Clipping-plane sections of both volumes are drawn in black at width 15;
                        // DrawClipSections skips null meshes.
                        DrawClipSections(args,
                            new[] { terrain.CutVolumeMesh, terrain.FillVolumeMesh },
                            System.Drawing.Color.Black, 15);

                        // Draw the mesh wireframe
                        if (terrain.CutFillResultMesh != null)
                        {
                            // The wire color is the cut/fill terrain color scaled to 45% per
                            // channel.
                            var wireColor = terrain.CutFillTerrainColor.Color;
                            var lineColor = System.Drawing.Color.FromArgb(
                                (int)(wireColor.Rb * 0.45),
                                (int)(wireColor.Gb * 0.45),
                                (int)(wireColor.Bb * 0.45));
                            // Drawn by the display pipeline in world coordinates, outside any
                            // local frame, so the result mesh needs no origin shift.
                            args.Display.DrawMeshWires(terrain.CutFillResultMesh, lineColor, 1);
                        }

                        if (terrain.CutFillFeatureMesh != null)
                        {
                            _featureBuf.Draw(args, terrain.CutFillFeatureMesh, terrain.FeatureColor.Color, cutFillAlphaF);
                        }
                        break;
                    }
                }

                // Contour overlay, skipped for Cut/Fill and while clipping planes are active.
                if (terrain.Analysis != Welrolor.AnalysisType.CutAndFill && terrain.IsContourOn.Active
                    && GLClipping.PlaneCount == 0)
                {
                    // Two passes over the model: every contour at width 1, then major contours at
                    // width 3 with drawMajorOnly set. The uniform is set to 0 first, so the first
                    // pass does not inherit the 1 left by the previous frame.
                    ShaderNames = ShaderName.Contours;
                    SetProgram(_displayProgramIdContours);
                    _displayModel.DrawMode = GL_TRIANGLES;
                    UpdateUniformValue("drawMajorOnly", 0f, terrain);
                    _displayModel.glLineWidth = 1;
                    DrawModel(args, terrain);
                    UpdateUniformValue("drawMajorOnly", 1.0f, terrain);
                    _displayModel.glLineWidth = 3;
                    DrawModel(args, terrain);
                }


                // Pending deletions are flushed while the context is current, then clipping is
                // disabled, still inside the per-frame cache scope.
                GLRecycleBin.Recycle();
                GLClipping.Disable();
            }
        }

        // Accumulates sunlight exposure onto additional solid meshes (e.g., hardscape surfaces)
        // using the already-populated shadow depth map. Requires Pass 1 to have been completed.
        private static void AccumulateAdditionalMeshExposure(float[] sunViewProjMatrix, Vector3d sunDir, int sunMode)
        {
            // Reads the whole shadow map back once per sun vector: 2048 × 2048 floats, 16 MiB.
            // Then every vertex of every additional mesh is tested on the CPU. Each mesh must hold
            // one normal per vertex.
            if (_additionalMeshes.Count == 0) return;

            // Binding the shadow framebuffer makes glReadPixels read its depth attachment.
            glBindFramebuffer(GL_FRAMEBUFFER, _shadowFBO);
            var depthBuf = new float[SHADOW_RES * SHADOW_RES];
            var depthHandle = GCHandle.Alloc(depthBuf, GCHandleType.Pinned);
            glReadPixels(0, 0, SHADOW_RES, SHADOW_RES, GL_DEPTH_COMPONENT, GL_FLOAT, depthHandle.AddrOfPinnedObject());
            depthHandle.Free();

            for (int mi = 0; mi < _additionalMeshes.Count; mi++)
            {
                var mesh = _additionalMeshes[mi];
                // Arrays are appended until index mi exists, each sized to its mesh's vertex count
                // or empty for a null mesh, so indices stay aligned with _additionalMeshes. Sums
                // add up across sun vectors.
                while (_additionalExposureRatios.Count <= mi)
                    _additionalExposureRatios.Add(mesh == null ? new float[0] : new float[mesh.Vertices.Count]);
                if (mesh == null) continue;

                for (int vi = 0; vi < mesh.Vertices.Count; vi++)
                {
                    var v = mesh.Vertices.Point3dAt(vi);
                    // Local coordinates match the local-space sun matrix. The matrix is
                    // column-major, with the translation in entries 12 to 14.
                    float wx = (float)(v.X - GLOrigin.X), wy = (float)(v.Y - GLOrigin.Y), wz = (float)(v.Z - GLOrigin.Z);
                    float cx = sunViewProjMatrix[0]*wx + sunViewProjMatrix[4]*wy + sunViewProjMatrix[8]*wz  + sunViewProjMatrix[12];
                    float cy = sunViewProjMatrix[1]*wx + sunViewProjMatrix[5]*wy + sunViewProjMatrix[9]*wz  + sunViewProjMatrix[13];
                    float cz = sunViewProjMatrix[2]*wx + sunViewProjMatrix[6]*wy + sunViewProjMatrix[10]*wz + sunViewProjMatrix[14];
                    float cw = sunViewProjMatrix[3]*wx + sunViewProjMatrix[7]*wy + sunViewProjMatrix[11]*wz + sunViewProjMatrix[15];
                    float ndcX = cx/cw, ndcY = cy/cw, ndcZ = cz/cw;
                    // NDC from -1 to 1 is mapped to 0 to 1 for texture coordinates and depth, so
                    // ndcX 0.2 gives u 0.6.
                    float u = ndcX * 0.5f + 0.5f, vP = ndcY * 0.5f + 0.5f, zLight = ndcZ * 0.5f + 0.5f;

                    if (u < 0f || u > 1f || vP < 0f || vP > 1f)
                    {
                        // No shadow map coverage — use backface check
                        var n = mesh.Normals[vi];
                        // Outside the shadow map there is no depth to test against, so only
                        // orientation decides: a normal facing the sun by more than 0.01 adds 1 in
                        // Direct mode, or N·L in Radiation mode. sunDir arrives unitized from the
                        // compute loop.
                        float ndotl = (float)(n.X * sunDir.X + n.Y * sunDir.Y + n.Z * sunDir.Z);
                        if (ndotl > 0.01f) _additionalExposureRatios[mi][vi] += (sunMode == 0) ? 1f : ndotl;
                        continue;
                    }

                    // Nearest texel, clamped so u = 1 maps to 2047 rather than past the end.
                    int px = Math.Min((int)(u * (SHADOW_RES - 1)), SHADOW_RES - 1);
                    int py = Math.Min((int)(vP * (SHADOW_RES - 1)), SHADOW_RES - 1);
                    float occluder = depthBuf[py * SHADOW_RES + px];

                    var nrm = mesh.Normals[vi];
                    float nDotL = Math.Max(0f, (float)(nrm.X * sunDir.X + nrm.Y * sunDir.Y + nrm.Z * sunDir.Z));
                    if (nDotL <= 0.01f) continue; // back-facing — no exposure

                    // Slope-scaled bias of 0.002 / N·L, with N·L floored at 0.01 and the result
                    // never below 0.0005. N·L 1 gives 0.002, 0.5 gives 0.004, 0.02 gives 0.1. A
                    // vertex counts as lit when its depth minus the bias is not beyond the stored
                    // occluder depth.
                    float tangent = Math.Max(0.002f / Math.Max(nDotL, 0.01f), 0.0005f);
                    float inShadow = (zLight - tangent > occluder) ? 0f : 1f;
                    if (sunMode == 0)
                        _additionalExposureRatios[mi][vi] += inShadow;      // Direct
                    else
                        _additionalExposureRatios[mi][vi] += inShadow * nDotL; // Radiation
                }
            }
        }

        // Per-additional-mesh GPU resources. VBO + NBO in GLOrigin-local coords plus
        // a triangle IBO. Rebuilt lazily only when mesh identity, GL context, or
        // GLOrigin version changes; otherwise reused across frames.
        private sealed class AdditionalMeshGpu
        {
            /// <summary>
            /// Mesh records the reference the buffers were built from, so
            /// EnsureAdditionalMeshBuffers can detect a replaced list entry.
            /// </summary>
            public Mesh Mesh;
            public uint Vbo, Nbo, Ibo;
            public int IndexCount;
        }
        private static readonly List<AdditionalMeshGpu> _additionalGpu = new List<AdditionalMeshGpu>();
        /// <summary>
        /// The context and origin version the cached buffers belong to; -1 makes the first call
        /// start from an empty cache.
        /// </summary>
        private static IntPtr _additionalGpuContext = IntPtr.Zero;
        private static int _additionalGpuOrigin = -1;

        private static void EnsureAdditionalMeshBuffers()
        {
            // Keeps _additionalGpu index-aligned with _additionalMeshes. A new context drops every
            // entry without deleting it; a new origin version deletes and drops them. Then each
            // slot is rebuilt when empty or when its mesh reference changed, and null meshes keep
            // a null slot. Runs with the drawing context current, as the sunlight draw does.
            var ctx = wglGetCurrentContext();
            if (ctx != _additionalGpuContext)
            {
                // New GL context — old VBO/IBO handles belong to a dead context. Drop
                // them; the GL driver reclaims the resources with the context.
                _additionalGpu.Clear();
                _additionalGpuContext = ctx;
            }
            // GLOrigin changed — VBOs hold GLOrigin-local coords and must be rebuilt.
            if (_additionalGpuOrigin != GLOriginVersion)
            {
                foreach (var gpu in _additionalGpu) DeleteAdditionalMeshGpu(gpu);
                _additionalGpu.Clear();
                _additionalGpuOrigin = GLOriginVersion;
            }

            for (int i = 0; i < _additionalMeshes.Count; i++)
            {
                var mesh = _additionalMeshes[i];
                while (_additionalGpu.Count <= i) _additionalGpu.Add(null);
                var gpu = _additionalGpu[i];
                // A different mesh at the same index frees the old buffers before new ones are
                // built.
                if (gpu != null && !ReferenceEquals(gpu.Mesh, mesh))
                {
                    DeleteAdditionalMeshGpu(gpu);
                    _additionalGpu[i] = null;
                    gpu = null;
                }
                if (gpu == null) _additionalGpu[i] = (mesh == null) ? null : BuildAdditionalMeshGpu(mesh);
            }
            // Walks backward so RemoveAt does not shift slots that have yet to be visited; slots
            // past the mesh count are deleted.
            for (int i = _additionalGpu.Count - 1; i >= _additionalMeshes.Count; i--)
            {
                DeleteAdditionalMeshGpu(_additionalGpu[i]);
                _additionalGpu.RemoveAt(i);
            }
        }

        /// <summary>
        /// Uploads local positions, normals and triangle indices. The sunlight draw binds them into
        /// its own temporary array object. Expects one normal per vertex, since the normal buffer
        /// is sized from Normals.Count.
        /// </summary>
        private static AdditionalMeshGpu BuildAdditionalMeshGpu(Mesh addMesh)
        {
            var verts = LocalVertexArray(addMesh);
            var norms = new float[addMesh.Normals.Count * 3];
            for (int vi = 0; vi < addMesh.Normals.Count; vi++)
            {
                var n = addMesh.Normals[vi];
                norms[vi * 3] = n.X; norms[vi * 3 + 1] = n.Y; norms[vi * 3 + 2] = n.Z;
            }
            int triCount = addMesh.Faces.TriangleCount + 2 * addMesh.Faces.QuadCount;
            var indices = new int[triCount * 3];
            int idx = 0;
            foreach (var face in addMesh.Faces)
            {
                indices[idx++] = face.A; indices[idx++] = face.B; indices[idx++] = face.C;
                // Quads are split into (A, B, C) and (C, D, A), the same diagonal as (A, C, D).
                if (face.IsQuad) { indices[idx++] = face.C; indices[idx++] = face.D; indices[idx++] = face.A; }
            }

            // IndexCount keeps the total so the draw does not recompute it from the mesh.
            var gpu = new AdditionalMeshGpu { Mesh = addMesh, IndexCount = indices.Length };

            glGenBuffers(1, out var vBufs); gpu.Vbo = vBufs[0];
            glBindBuffer(GL_ARRAY_BUFFER, gpu.Vbo);
            { var h = GCHandle.Alloc(verts, GCHandleType.Pinned);
              glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4 * verts.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }

            glGenBuffers(1, out var nBufs); gpu.Nbo = nBufs[0];
            glBindBuffer(GL_ARRAY_BUFFER, gpu.Nbo);
            { var h = GCHandle.Alloc(norms, GCHandleType.Pinned);
              glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4 * norms.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }

            glGenBuffers(1, out var iBufs); gpu.Ibo = iBufs[0];
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, gpu.Ibo);
            { var h = GCHandle.Alloc(indices, GCHandleType.Pinned);
              glBufferData(GL_ELEMENT_ARRAY_BUFFER, (IntPtr)(4 * indices.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }

            glBindBuffer(GL_ARRAY_BUFFER, 0);
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
            return gpu;
        }

        /// <summary>
        /// glDeleteBuffers ignores zero names, so one call covers partly built entries. Clearing
        /// Mesh keeps the entry from matching a mesh again.
        /// </summary>
        private static void DeleteAdditionalMeshGpu(AdditionalMeshGpu gpu)
        {
            if (gpu == null) return;
            if (gpu.Vbo != 0 || gpu.Nbo != 0 || gpu.Ibo != 0)
                glDeleteBuffers(3, new[] { gpu.Vbo, gpu.Nbo, gpu.Ibo });
            gpu.Vbo = gpu.Nbo = gpu.Ibo = 0;
            gpu.Mesh = null;
        }

        // Upload the terrain exposure VBO after mesh read
        private static void UploadExposureVBO(Mesh mesh)
        {
            // ReadSunlightExposureRatios returns null before a compute or without a context; in
            // that case the previous buffer stays. Otherwise the old buffer is deleted and a fresh
            // one holds one float per vertex.
            var data = ReadSunlightExposureRatios(mesh);
            if (data == null) return;
            if (_exposureVbo != 0) glDeleteBuffers(1, new[] { _exposureVbo });
            glGenBuffers(1, out var expBuf); _exposureVbo = expBuf[0];
            glBindBuffer(GL_ARRAY_BUFFER, _exposureVbo);
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4 * data.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW);
            h.Free();
            glBindBuffer(GL_ARRAY_BUFFER, 0);
        }


        // Draws a context mesh with raw buffer binding — no shader uniform/texture upload overhead
        private static void DrawContextMeshRaw(MeshData data, uint programId)
        {
            // Upload buffers if needed (cheap if already uploaded)
            if (data.VertexVbo == 0) { glGenBuffers(1, out var b); data.VertexVbo = b[0]; glBindBuffer(GL_ARRAY_BUFFER, data.VertexVbo); { var verts = LocalVertexArray(data.Mesh); var v = GCHandle.Alloc(verts, GCHandleType.Pinned); var p = v.AddrOfPinnedObject(); var s = new IntPtr(4 * verts.Length); glBufferData(GL_ARRAY_BUFFER, s, p, GL_STATIC_DRAW); v.Free(); } }
            // Draws with whatever program and framebuffer are current, using only the position
            // attribute. Buffers are uploaded only when their field is zero, with positions in
            // local coordinates and quads split as (A, B, C) and (C, D, A).
            if (data.TriangleIndexBuffer == 0) { glGenBuffers(1, out var b); data.TriangleIndexBuffer = b[0]; glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, data.TriangleIndexBuffer); { var ints = new int[3 * (data.Mesh.Faces.TriangleCount + 2 * data.Mesh.Faces.QuadCount)]; int ci = 0; foreach (var face in data.Mesh.Faces) { ints[ci++] = face.A; ints[ci++] = face.B; ints[ci++] = face.C; if (face.IsQuad) { ints[ci++] = face.C; ints[ci++] = face.D; ints[ci++] = face.A; } } var v = GCHandle.Alloc(ints, GCHandleType.Pinned); var p = v.AddrOfPinnedObject(); var s = new IntPtr(4 * ints.Length); glBufferData(GL_ELEMENT_ARRAY_BUFFER, s, p, GL_STATIC_DRAW); v.Free(); } }

            // Attribute 0 is set on whichever array object is bound; during the compute that is
            // _sunlightVAO.
            glEnableVertexAttribArray(0); glBindBuffer(GL_ARRAY_BUFFER, data.VertexVbo); glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, data.TriangleIndexBuffer);
            int indexCount = 3 * (data.Mesh.Faces.TriangleCount + 2 * data.Mesh.Faces.QuadCount);
            glDrawElements(GL_TRIANGLES, indexCount, GL_UNSIGNED_INT, IntPtr.Zero);
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0); glBindBuffer(GL_ARRAY_BUFFER, 0);
            glDisableVertexAttribArray(0);
        }

        // ==================================================================
        // Sunlight — GPU-accelerated orthographic accumulation
        // ==================================================================

        // SHADOW_RES / ACCUM_RES declared near other fields at the top of the class.

        private static void SetupSunlightFBOs()
        {
            // Creates the shadow framebuffer with a 24-bit depth texture (nearest filtering,
            // clamped edges) and no color output. Also creates the accumulation framebuffer with a
            // single-channel 32-bit float texture, so additive sums over many sun vectors do not
            // saturate. Leaves framebuffer 0 bound.
            var fbs = new uint[1];
            var texs = new uint[1];

            // Shadow depth map
            glGenFramebuffers(1, fbs); _shadowFBO = fbs[0];
            glBindFramebuffer(GL_FRAMEBUFFER, _shadowFBO);
            glGenTextures(1, texs); _shadowDepthTex = texs[0];
            glBindTexture(GL_TEXTURE_2D, _shadowDepthTex);
            glTexImage2D(GL_TEXTURE_2D, 0, GL_DEPTH_COMPONENT24, SHADOW_RES, SHADOW_RES, 0, GL_DEPTH_COMPONENT, GL_UNSIGNED_INT, IntPtr.Zero);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_NEAREST);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_NEAREST);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE);
            glFramebufferTexture2D(GL_FRAMEBUFFER, GL_DEPTH_ATTACHMENT, GL_TEXTURE_2D, _shadowDepthTex, 0);
            {
                // GL errors at this point are only logged; setup goes on.
                var err = ErrorOccurred(out var e);
                if (err)
                    RhinoApp.WriteLine("GL error after shadow depth tex: " + e);
            }
            glDrawBuffer(GL_NONE); glReadBuffer(GL_NONE);

            // Some drivers reject a depth-only FBO — fall back to a color renderbuffer if incomplete
            glDrawBuffer(GL_NONE);
            glReadBuffer(GL_NONE);
            var status = glCheckFramebufferStatus(GL_FRAMEBUFFER);
            if (status != GL_FRAMEBUFFER_COMPLETE)
            {
                // The fallback attaches an RGBA8 color renderbuffer of the shadow size. The new
                // status is only logged.
                var rbos = new uint[1]; glGenRenderbuffers(1, rbos); _shadowColorRbo = rbos[0];
                glBindRenderbuffer(GL_RENDERBUFFER, _shadowColorRbo);
                glRenderbufferStorage(GL_RENDERBUFFER, GL_RGBA8, SHADOW_RES, SHADOW_RES);
                glFramebufferRenderbuffer(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, GL_RENDERBUFFER, _shadowColorRbo);
                status = glCheckFramebufferStatus(GL_FRAMEBUFFER);
                RhinoApp.WriteLine($"Shadow FBO status after RBO fallback: {status}");
            }

            // Accumulation target (R32F)
            glGenFramebuffers(1, fbs); _accumFBO = fbs[0];
            glGenTextures(1, texs); _accumTex = texs[0];
            glBindTexture(GL_TEXTURE_2D, _accumTex);
            glTexImage2D(GL_TEXTURE_2D, 0, GL_R32F, ACCUM_RES, ACCUM_RES, 0, GL_RED, GL_FLOAT, IntPtr.Zero);
            // Linear filtering on the accumulation texture; SampleAccumulation interpolates the
            // CPU readback itself.
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_LINEAR);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_LINEAR);
            glBindFramebuffer(GL_FRAMEBUFFER, _accumFBO);
            glFramebufferTexture2D(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, GL_TEXTURE_2D, _accumTex, 0);
            status = glCheckFramebufferStatus(GL_FRAMEBUFFER);

            glBindFramebuffer(GL_FRAMEBUFFER, 0);
        }

        /// <summary>
        /// Reads the accumulation texture back as 1024 × 1024 floats (4 MiB). Row 0 is the bottom
        /// row, the same orientation ProjectToAccum produces. Returns null before a compute or
        /// without a context.
        /// </summary>
        public static float[] ReadAccumulationData()
        {
            if (!_sunlightComputed) return null;
            if (!ActivateGlContext()) return null;
            var buf = new float[ACCUM_RES * ACCUM_RES];
            glBindFramebuffer(GL_FRAMEBUFFER, _accumFBO);
            var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            glReadPixels(0, 0, ACCUM_RES, ACCUM_RES, GL_RED, GL_FLOAT, h.AddrOfPinnedObject());
            h.Free();
            glBindFramebuffer(GL_FRAMEBUFFER, 0);
            return buf;
        }

        /// <summary>
        /// Computes per-vertex sunlight exposure ratios for mesh by projecting each vertex
        /// into the ortho accumulation space and sampling the GPU accumulation texture (bilinear).
        /// The result is cached for the same mesh until the next ComputeSunlightAnalysis.
        /// </summary>
        public static float[] ReadSunlightExposureRatios(Mesh mesh)
        {
            // A cache hit needs the same mesh reference and vertex count; ComputeSunlightAnalysis
            // clears the cache.
            if (!_sunlightComputed || mesh == null) return null;

            // Return cached result if same mesh reference
            if (_terrainExposureRatios != null
                && ReferenceEquals(mesh, _terrainExposureMesh)
                && _terrainExposureRatios.Length == mesh.Vertices.Count)
                return _terrainExposureRatios;

            // The texture is read back only on a cache miss.
            var accumData = ReadAccumulationData();
            if (accumData == null) return null;

            var ratios = new float[mesh.Vertices.Count];
            for (int vi = 0; vi < mesh.Vertices.Count; vi++)
            {
                ProjectToAccum(mesh.Vertices.Point3dAt(vi), out float px, out float py);
                // Positions are clamped to 0 through 1024 and shifted by half a texel, because
                // texel i has its center at i + 0.5: px 10.5 samples texel 10 exactly. A raw sum
                // of 6 with _sunTotalVectors 8 gives 0.75. Results clamp to 0 through 1, and a
                // zero normalizer gives 0.
                px = Math.Max(0f, Math.Min(ACCUM_RES, px));
                py = Math.Max(0f, Math.Min(ACCUM_RES, py));
                float raw = SampleAccumulation(accumData, px - 0.5f, py - 0.5f);
                ratios[vi] = _sunTotalVectors > 0 ? Math.Max(0f, Math.Min(1f, raw / _sunTotalVectors)) : 0f;
            }

            _terrainExposureRatios = ratios;
            _terrainExposureMesh = mesh;
            return ratios;
        }


        /// <summary>Projects a world-space point to accumulation space using the ortho projection.</summary>
        private static void ProjectToAccum(Point3d p, out float px, out float py)
        {
            // Only the X and Y rows are evaluated, with no divide: the orthographic matrix has
            // bottom row (0, 0, 0, 1), so w is 1. NDC from -1 to 1 maps to 0 to 1024, so cx 0
            // gives 512.
            float wx = (float)(p.X - GLOrigin.X);
            float wy = (float)(p.Y - GLOrigin.Y);
            float wz = (float)(p.Z - GLOrigin.Z);
            float cx = _orthoViewProjMatrix[0]*wx + _orthoViewProjMatrix[4]*wy + _orthoViewProjMatrix[8]*wz  + _orthoViewProjMatrix[12];
            float cy = _orthoViewProjMatrix[1]*wx + _orthoViewProjMatrix[5]*wy + _orthoViewProjMatrix[9]*wz  + _orthoViewProjMatrix[13];
            px = (cx * 0.5f + 0.5f) * ACCUM_RES;
            py = (cy * 0.5f + 0.5f) * ACCUM_RES;
        }

        // Bilinear sample with weighted renormalization across the 2x2 quad.
        // Skips texels the terrain never covered, so empty texels are not blended
        // in as zeros. When the whole 2x2 is outside coverage, returns the
        // nearest covered texel value within a small square search.
        private static float SampleAccumulation(float[] accumData, float fx, float fy)
        {
            // Example: fx 10.25, fy 20.75 give base texel (10, 20) with fractions 0.25 and 0.75.
            // Weights are 0.1875 for (10,20), 0.0625 for (11,20), 0.5625 for (10,21) and 0.1875
            // for (11,21). If (11,21) is uncovered, the other three sum to 0.8125 and the result
            // is divided by that.
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float fracX = fx - x0, fracY = fy - y0;
            float wSum = 0f, accum = 0f;
            for (int row = 0; row < 2; row++)
            {
                // Neighbor indices clamp at the texture border, so samples at the edge reuse
                // border texels.
                int cy = Math.Max(0, Math.Min(ACCUM_RES - 1, y0 + row));
                float wy = (row == 0) ? (1f - fracY) : fracY;
                for (int col = 0; col < 2; col++)
                {
                    int cx = Math.Max(0, Math.Min(ACCUM_RES - 1, x0 + col));
                    int ci = cy * ACCUM_RES + cx;
                    // Uncovered texels are left out of both sum and weight, which renormalizes the
                    // remaining ones.
                    if (_accumCoverage != null && !_accumCoverage[ci]) continue;
                    float w = ((col == 0) ? (1f - fracX) : fracX) * wy;
                    accum += accumData[ci] * w;
                    wSum += w;
                }
            }
            if (wSum > 1e-6f) return accum / wSum;
            if (_accumCoverage == null) return accum; // no mask available

            // Fallback search: squares of radius 1, 2 and 3 texels around the nearest texel. It
            // returns the covered texel closest to the sample point, compared by squared distance,
            // or 0 when none lies within 3.
            int nx = Math.Max(0, Math.Min(ACCUM_RES - 1, (int)Math.Round(fx)));
            int ny = Math.Max(0, Math.Min(ACCUM_RES - 1, (int)Math.Round(fy)));
            for (int r = 1; r <= 3; r++)
            {
                float best = 0f, bestD2 = float.MaxValue;
                for (int cy = Math.Max(0, ny - r); cy <= Math.Min(ACCUM_RES - 1, ny + r); cy++)
                    for (int cx = Math.Max(0, nx - r); cx <= Math.Min(ACCUM_RES - 1, nx + r); cx++)
                    {
                        int ci = cy * ACCUM_RES + cx;
                        if (!_accumCoverage[ci]) continue;
                        float dx = cx - fx, dy = cy - fy;
                        float d2 = dx * dx + dy * dy;
                        if (d2 < bestD2) { bestD2 = d2; best = accumData[ci]; }
                    }
                if (bestD2 < float.MaxValue) return best;
            }
            return 0f;
        }

        // ---------------------------------------------------------------
        // Accumulation coverage mask: a texel is "covered" if its center lies
        // inside (edges included) any projected mesh triangle, for either winding.
        // ---------------------------------------------------------------
        private static bool[] BuildAccumCoverage(Mesh mesh)
        {
            // Needs _orthoViewProjMatrix to be built first, because vertices are projected with
            // ProjectToAccum. Each vertex is projected once, then every triangle (quads as (A, B,
            // C) and (C, D, A)) is rasterized into the mask.
            var covered = new bool[ACCUM_RES * ACCUM_RES];
            int n = mesh.Vertices.Count;
            var px = new float[n];
            var py = new float[n];
            for (int i = 0; i < n; i++) ProjectToAccum(mesh.Vertices.Point3dAt(i), out px[i], out py[i]);
            foreach (var f in mesh.Faces)
            {
                MarkCoveredTexels(covered, px, py, f.A, f.B, f.C);
                if (f.IsQuad) MarkCoveredTexels(covered, px, py, f.C, f.D, f.A);
            }
            return covered;
        }

        private static void MarkCoveredTexels(bool[] covered, float[] px, float[] py, int a, int b, int c)
        {
            // sgn is twice the signed area, and zero means a degenerate triangle, which marks
            // nothing. A texel is inside when all three edge functions share sgn's sign, with zero
            // counting as inside. Example: triangle (0,0), (4,0), (0,4) has sgn 16; texel (1,1),
            // centered at (1.5, 1.5), gives 6, 4 and 6, so it is marked.
            float ax = px[a], ay = py[a];
            float bx = px[b], by = py[b];
            float cx = px[c], cy = py[c];
            float sgn = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            if (sgn == 0f) return;
            // The scan is limited to texels whose centers can fall inside the triangle's projected
            // bounds, clamped to the texture.
            int x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)) - 0.5f));
            int x1 = Math.Min(ACCUM_RES - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)) - 0.5f));
            int y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)) - 0.5f));
            int y1 = Math.Min(ACCUM_RES - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)) - 0.5f));
            for (int y = y0; y <= y1; y++)
            {
                float pyc = y + 0.5f;
                for (int x = x0; x <= x1; x++)
                {
                    float pxc = x + 0.5f;
                    float w0 = (bx - ax) * (pyc - ay) - (by - ay) * (pxc - ax);
                    float w1 = (cx - bx) * (pyc - by) - (cy - by) * (pxc - bx);
                    float w2 = (ax - cx) * (pyc - cy) - (ay - cy) * (pxc - cx);
                    bool inside = sgn > 0f ? (w0 >= 0f && w1 >= 0f && w2 >= 0f)
                                           : (w0 <= 0f && w1 <= 0f && w2 <= 0f);
                    if (inside) covered[y * ACCUM_RES + x] = true;
                }
            }
        }
        // Runs a shadow pass and an accumulation pass per sun vector, then uploads
        // the per-vertex exposure ratios of the terrain and of any additional meshes.
        public static void ComputeSunlightAnalysis(Vector3d[] sunVectors, Welrolor.Terrain terrain)
        {
            // Returns before touching any state when no context can be activated, so the previous
            // results and _sunlightComputed stay as they were.
            var ctxOk = ActivateGlContext();
            if (!ctxOk) return;

            // Release FBOs from a previous run, then recreate them
            if (_shadowFBO != 0)
            {
                // Everything from the last run is deleted. Only _shadowFBO is zeroed here, and
                // SetupSunlightFBOs overwrites the other handles.
                glDeleteFramebuffers(1, new[] { _shadowFBO }); glDeleteFramebuffers(1, new[] { _accumFBO });
                glDeleteTextures(1, new[] { _shadowDepthTex }); glDeleteTextures(1, new[] { _accumTex });
                if (_shadowColorRbo != 0) { glDeleteRenderbuffers(1, new[] { _shadowColorRbo }); _shadowColorRbo = 0; }
                _shadowFBO = 0;
            }
            SetupSunlightFBOs();
            // Cached terrain ratios and additional-mesh sums are cleared, so this run starts from
            // zero. AccumulateAdditionalMeshExposure recreates the per-mesh arrays.
            _additionalExposureRatios.Clear();
            _terrainExposureRatios = null;
            _terrainExposureMesh = null;

            // The sunlight passes use their own programs, built without clipping injection
            uint CompileStage(uint type, string source)
            {
                // Local helper that creates, sources and compiles one shader stage and returns its
                // name.
                uint shader = glCreateShader(type);
                glShaderSource(shader, 1, new[] { source }, null);
                glCompileShader(shader);
                return shader;
            }

            uint shadowVs = CompileStage(GL_VERTEX_SHADER, Sunlight.shadowVertexShader);
            uint shadowFs = CompileStage(GL_FRAGMENT_SHADER, Sunlight.shadowFragmentShader);
            // The shadow program has vertex and fragment stages only.
            uint shadowProgram = glCreateProgram();
            glAttachShader(shadowProgram, shadowVs);
            glAttachShader(shadowProgram, shadowFs);
            glLinkProgram(shadowProgram);
            // Stages are deleted right after linking, since the linked program keeps what it
            // needs. The new ids replace the ones CompileGLPrograms stored.
            glDeleteShader(shadowVs);
            glDeleteShader(shadowFs);
            _sunlightShadowProgramId = shadowProgram;

            // The accumulation program adds a geometry stage.
            uint accumVs = CompileStage(GL_VERTEX_SHADER, Sunlight.accumVertexShader);
            uint accumGs = CompileStage(GL_GEOMETRY_SHADER, Sunlight.accumGeometryShader);
            uint accumFs = CompileStage(GL_FRAGMENT_SHADER, Sunlight.accumFragmentShader);
            uint accumProgram = glCreateProgram();
            glAttachShader(accumProgram, accumVs);
            glAttachShader(accumProgram, accumGs);
            glAttachShader(accumProgram, accumFs);
            glLinkProgram(accumProgram);
            glDeleteShader(accumVs);
            glDeleteShader(accumGs);
            glDeleteShader(accumFs);
            _sunlightAccumProgramId = accumProgram;

            // VAO created once
            if (_sunlightVAO == 0)
            {
                // The array object is created once and reused on later runs. It stays bound for
                // the whole compute, so the attribute setups below record into it.
                glGenVertexArrays(1, out var sunVaos);
                _sunlightVAO = sunVaos[0];
            }
            glBindVertexArray(_sunlightVAO);

            // AABB of terrain + context and additional meshes for the ortho projection
            var sceneBBox = terrain.WorkingMesh.GetBoundingBox(false);
            // The projection must enclose everything that can cast or receive shadow, so context
            // and additional meshes extend the terrain box.
            if (_contextMeshes != null)
            {
                foreach (var ctxData in _contextMeshes)
                    sceneBBox.Union(ctxData.Mesh.GetBoundingBox(false));
            }
            if (_additionalMeshes != null)
            {
                foreach (var addMesh in _additionalMeshes)
                    if (addMesh != null)
                        sceneBBox.Union(addMesh.GetBoundingBox(false));
            }

            // Local-space pipeline: all matrix math runs in mesh-local coordinates
            // (map minus GLOrigin) to avoid float32 precision loss at large map coords.
            if (!GLOrigin.IsZero)
                sceneBBox.Transform(Transform.Translation(-GLOrigin));
            // Example for the normalizer: unit sun vectors with Z components 0.5, 0.8 and -0.1
            // give 3 in Direct mode and 1.3 in Radiation mode.
            _sunTotalVectors = sunVectors.Length;
            if ((int)terrain.SunlightMode == 0)
            {
                // Direct: every sun contributes a binary hit, so the denominator is the count.
                _sunTotalVectors = sunVectors.Length;
            }
            else
            {
                // Radiation: each sun contributes up to its upward component.
                float rad = 0f;
                // Each vector is unitized on a copy, so the caller's array is unchanged, since
                // Vector3d is a struct.
                foreach (var sv in sunVectors) { var sv2 = sv; sv2.Unitize(); rad += (float)Math.Max(sv2.Z, 0.0); }
                _sunTotalVectors = rad;
            }

            // Build ORTHO matrix from scene AABB (view along the Z axis)
            BuildOrthoMatrix(sceneBBox, Vector3d.ZAxis, _orthoViewProjMatrix);

            // Terrain vertex, normal and index arrays
            var mesh = terrain.WorkingMesh;

            // Coverage mask of the texels the terrain projects onto, used when sampling the accumulation.
            _accumCoverage = BuildAccumCoverage(mesh);

            // Positions are uploaded in local form and normals as they are. Mesh.Normals must hold
            // one normal per vertex for the attribute arrays to line up.
            var meshVerts = LocalVertexArray(mesh);

            var meshNorms = new float[mesh.Normals.Count * 3];
            for (int vi = 0; vi < mesh.Normals.Count; vi++)
            {
                 var n = mesh.Normals[vi]; meshNorms[vi * 3] = n.X; meshNorms[vi * 3 + 1] = n.Y; meshNorms[vi * 3 + 2] = n.Z;
            }
            
            int triCount = mesh.Faces.TriangleCount + 2 * mesh.Faces.QuadCount;
            var meshIdx = new int[triCount * 3];
            int ri = 0;
            foreach (var face in mesh.Faces) { meshIdx[ri++]=face.A;meshIdx[ri++]=face.B;meshIdx[ri++]=face.C; if (face.IsQuad){meshIdx[ri++]=face.C;meshIdx[ri++]=face.D;meshIdx[ri++]=face.A;} }

            // These terrain buffers live only for this call and are deleted after the loop.
            glGenBuffers(1, out var t1Bufs); uint vbo = t1Bufs[0];
            glBindBuffer(GL_ARRAY_BUFFER, vbo);
            { var h = GCHandle.Alloc(meshVerts, GCHandleType.Pinned); glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4*meshVerts.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }

            glGenBuffers(1, out var t2Bufs); uint nbo = t2Bufs[0];
            glBindBuffer(GL_ARRAY_BUFFER, nbo);
            { var h = GCHandle.Alloc(meshNorms, GCHandleType.Pinned); glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4*meshNorms.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }

            glGenBuffers(1, out var ibufs); uint ibo = ibufs[0];
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, ibo);
            { var h = GCHandle.Alloc(meshIdx, GCHandleType.Pinned); glBufferData(GL_ELEMENT_ARRAY_BUFFER, (IntPtr)(4*meshIdx.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW); h.Free(); }
            glBindBuffer(GL_ARRAY_BUFFER, 0);
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
            // Context mesh buffers are uploaded on demand by DrawContextMeshRaw

            // Setup accumulation FBO
            glBindFramebuffer(GL_FRAMEBUFFER, _accumFBO);
            // The accumulation target is cleared to zero once, before the loop, so contributions
            // from every sun vector add up in it.
            glViewport(0, 0, ACCUM_RES, ACCUM_RES);
            glClearColor(0, 0, 0, 0); glClear(GL_COLOR_BUFFER_BIT);
            glBindFramebuffer(GL_FRAMEBUFFER, 0);
            // Culling and scissor are off for the offscreen passes, and are turned back on at the
            // end whatever their earlier state.
            glDisable(GL_CULL_FACE); glDisable(GL_SCISSOR_TEST);

            // ---- Pass each sun vector ----
            var sunMatrix = new float[16];
            // Steps per vector: shadow depth pass for terrain and context meshes, CPU exposure for
            // additional meshes, then the additive accumulation pass. The CPU step sits between
            // the two passes, once the shadow map is complete.
            foreach (var sunInitVec in sunVectors)
            {
                var sunDir = sunInitVec;
                sunDir.Unitize();
                // The shadow view looks along -sunDir, so depth grows away from the sun and the
                // depth test keeps the surface nearest the sun in each texel.
                BuildOrthoMatrix(sceneBBox, -sunDir, sunMatrix);

                // --- Pass 1: Shadow depth map from sun ---
                glBindFramebuffer(GL_FRAMEBUFFER, _shadowFBO);
                glViewport(0, 0, SHADOW_RES, SHADOW_RES);
                // Only depth is cleared, since the shadow framebuffer has no color output unless
                // the fallback renderbuffer was attached.
                glClear(GL_DEPTH_BUFFER_BIT);
                glEnable(GL_DEPTH_TEST); glDepthMask(1); glDisable(GL_BLEND);

                // glUseProgram comes before the matrix upload, because the uniform helpers write
                // to the bound program.
                glUseProgram(_sunlightShadowProgramId);
                SetUniformMatrix4("_sunViewProj", _sunlightShadowProgramId, sunMatrix);
                glEnableVertexAttribArray(0);
                glBindBuffer(GL_ARRAY_BUFFER, vbo);
                glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, ibo);
                glDrawElements(GL_TRIANGLES, meshIdx.Length, GL_UNSIGNED_INT, IntPtr.Zero);
                glDisableVertexAttribArray(0);

                // Context meshes shadow pass with raw buffer binding
                if (_contextMeshes != null)
                foreach (var ctxData in _contextMeshes)
                    DrawContextMeshRaw(ctxData, _sunlightShadowProgramId);

                // Read the finished shadow depth map for the additional meshes
                AccumulateAdditionalMeshExposure(sunMatrix, sunDir, (int)terrain.SunlightMode);

                // --- Pass 2: GPU accumulation from ortho camera ---
                glBindFramebuffer(GL_FRAMEBUFFER, _accumFBO);
                // Pass 2 renders the terrain from the top-down orthographic camera into the
                // accumulation texture.
                glViewport(0, 0, ACCUM_RES, ACCUM_RES);
                // Depth test is off, so every terrain fragment adds its output, not just the
                // nearest one; GL_ONE, GL_ONE blending sums them.
                glDisable(GL_DEPTH_TEST);
                glEnable(GL_BLEND);
                glBlendFunc(GL_ONE, GL_ONE);

                glUseProgram(_sunlightAccumProgramId);
                SetUniformMatrix4("_orthoViewProj", _sunlightAccumProgramId, _orthoViewProjMatrix);
                SetUniformMatrix4("_sunViewProj", _sunlightAccumProgramId, sunMatrix);
                SetUniformVec3("sun_direction", _sunlightAccumProgramId, sunDir);
                // The 0.002 bias matches the base constant of the CPU test in
                // AccumulateAdditionalMeshExposure.
                SetUniformFloat("sun_shadowBias", _sunlightAccumProgramId, 0.002f);
                // Direct mode is passed as 0; other modes pass their integer value.
                SetUniformInt("sun_mode", _sunlightAccumProgramId, (int)terrain.SunlightMode);

                
                // The texture bound to unit 0 and the sampler uniform set to 0 must agree.
                glActiveTexture(GL_TEXTURE0); glBindTexture(GL_TEXTURE_2D, _shadowDepthTex);
                SetUniformInt("_shadowMap", _sunlightAccumProgramId, 0);

                glEnableVertexAttribArray(0); glEnableVertexAttribArray(1);
                glBindBuffer(GL_ARRAY_BUFFER, vbo); glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                glBindBuffer(GL_ARRAY_BUFFER, nbo); glVertexAttribPointer(1, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, ibo);
                glDrawElements(GL_TRIANGLES, meshIdx.Length, GL_UNSIGNED_INT, IntPtr.Zero);
                glDisableVertexAttribArray(0); glDisableVertexAttribArray(1);
                glDisable(GL_BLEND);
            }

            // The per-run terrain buffers are deleted; the array object is kept for reuse.
            glDeleteBuffers(1, new[] { vbo }); glDeleteBuffers(1, new[] { nbo }); glDeleteBuffers(1, new[] { ibo });

            // Framebuffer, array, buffer and texture bindings are cleared so the viewport's
            // drawing resumes from default bindings.
            glBindFramebuffer(GL_FRAMEBUFFER, 0);
            glBindVertexArray(0);
            glEnable(GL_DEPTH_TEST);
            glBindBuffer(GL_ARRAY_BUFFER, 0);
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
            glBindTexture(GL_TEXTURE_2D, 0);
            glEnable(GL_CULL_FACE); glEnable(GL_CULL_FACE); glEnable(GL_SCISSOR_TEST);
            // Marked computed before the upload, because ReadSunlightExposureRatios, which
            // UploadExposureVBO calls, returns null while this is false.
            _sunlightComputed = true;
            // Upload terrain exposure VBO for GPU rendering path
            UploadExposureVBO(terrain.WorkingMesh);
            // Upload exposure VBOs for any additional solid meshes (hardscape tops, etc.)
            foreach (var oldVbo in _additionalExposureVbos)
                if (oldVbo != 0) glDeleteBuffers(1, new[] { oldVbo });
            _additionalExposureVbos.Clear();
            // Additional sums are normalized in place by the same denominator and clamped to 0
            // through 1. Each mesh then gets one buffer, in list order; a null mesh gets an empty
            // array and a buffer of size zero.
            for (int ei = 0; ei < _additionalMeshes.Count; ei++)
            {
                var ratios = _additionalExposureRatios[ei];
                for (int vi = 0; vi < ratios.Length; vi++)
                    ratios[vi] = _sunTotalVectors > 0 ? Math.Max(0f, Math.Min(1f, ratios[vi] / _sunTotalVectors)) : 0f;
                glGenBuffers(1, out var evBufs);
                glBindBuffer(GL_ARRAY_BUFFER, evBufs[0]);
                var h = GCHandle.Alloc(ratios, GCHandleType.Pinned);
                glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4 * ratios.Length), h.AddrOfPinnedObject(), GL_STATIC_DRAW);
                h.Free();
                glBindBuffer(GL_ARRAY_BUFFER, 0);
                _additionalExposureVbos.Add(evBufs[0]);
            }
        }

        // ==================================================================
        // Ortho matrix builder
        // ==================================================================
        private static void BuildOrthoMatrix(BoundingBox bbox, Vector3d direction, float[] result)
        {
            // Builds into result a column-major orthographic view-projection that looks along
            // direction and fits bbox, padded by 5% of its diagonal on every side. direction is a
            // struct copy, so unitizing it leaves the caller's value alone.
            direction.Unitize();
            // Scene center
            Point3d center = bbox.Center;

            // Compute orthonormal basis with Z = direction
            Vector3d up = Math.Abs(direction.Z) > 0.9 ? (Math.Abs(direction.X) > 0.9 ? Vector3d.YAxis : Vector3d.XAxis) : Vector3d.ZAxis;
            // The helper up axis is Z unless direction is within about 26 degrees of vertical,
            // then X; cross products then make the basis orthonormal. For a straight-down view, up
            // starts as X, right = Z × X = Y, and up becomes Y × Z = X.
            Vector3d right = Vector3d.CrossProduct(direction, up); right.Unitize();
            up = Vector3d.CrossProduct(right, direction); up.Unitize();

            var corners = bbox.GetCorners(); double minX=double.MaxValue,maxX=double.MinValue,minY=double.MaxValue,maxY=double.MinValue,minZ=double.MaxValue,maxZ=double.MinValue;
            // Extents come from the eight corners projected onto the basis relative to the center,
            // so the box fits whatever the view direction.
            foreach (var c in corners)
            {
                // project corners onto right, up, direction axes to get the extents
                var rel = c - center;
                double rx = rel * right, ry = rel * up, rz = rel * direction;
                minX = Math.Min(minX, rx); maxX = Math.Max(maxX, rx);
                minY = Math.Min(minY, ry); maxY = Math.Max(maxY, ry);
                minZ = Math.Min(minZ, rz); maxZ = Math.Max(maxZ, rz);
            }

            // Padding: 5% of the bounding box diagonal.
            double pad = bbox.Diagonal.Length * 0.05;
            minX -= pad; maxX += pad; minY -= pad; maxY += pad; minZ -= pad; maxZ += pad;

            // Each axis maps its padded range to -1..1. For a 100 by 100 by 10 box the pad is
            // about 7.09, so the range -57.09..57.09 gives scale 2 / 114.18, about 0.0175, and
            // offset 0.
            double sx = 2.0 / (maxX - minX), sy = 2.0 / (maxY - minY), sz = 2.0 / (maxZ - minZ);
            double tx = -(maxX + minX) / (maxX - minX), ty = -(maxY + minY) / (maxY - minY), tz = -(maxZ + minZ) / (maxZ - minZ);

            // Center in double precision, folded into the translation column.
            double cx = center.X, cy = center.Y, cz = center.Z;

            // Each row projects (p - center) onto one basis axis, scaled and offset into NDC.
            result[0] = (float)(sx * right.X);  result[4] = (float)(sx * right.Y);  result[8] = (float)(sx * right.Z);  result[12] = (float)(-(sx * (right.X*cx+right.Y*cy+right.Z*cz)) + tx);
            result[1] = (float)(sy * up.X);     result[5] = (float)(sy * up.Y);     result[9] = (float)(sy * up.Z);     result[13] = (float)(-(sy * (up.X*cx+up.Y*cy+up.Z*cz)) + ty);
            result[2] = (float)(sz * direction.X); result[6] = (float)(sz * direction.Y); result[10] = (float)(sz * direction.Z); result[14] = (float)(-(sz * (direction.X*cx+direction.Y*cy+direction.Z*cz)) + tz);
            // The bottom row is (0, 0, 0, 1): there is no perspective and w stays 1.
            result[3] = 0; result[7] = 0; result[11] = 0; result[15] = 1;
        }

        // ==================================================================
        // Uniform helpers
        // ==================================================================
        private static void SetUniformMatrix4(string name, uint programId, float[] matrix)
        {
            // The location is looked up by name on each call. A name the program does not use
            // returns -1, and the value is skipped without error. Values go to the currently bound
            // program, so callers bind the program first.
            int loc = glGetUniformLocation(programId, name);
            if (loc >= 0) glUniformMatrix4fv(loc, 1, false, matrix);
        }
        /// <summary>
        /// A 3 × 3 matrix passed untransposed as nine floats.
        /// </summary>
        private static void SetUniformMatrix3(string name, uint program, float[] m9)
        {
            int loc = glGetUniformLocation(program, name);
            if (loc >= 0) glUniformMatrix3fv(loc, 1, false, m9);
        }
        private static void SetUniformVec3(string name, uint programId, Vector3d v)
        {
            int loc = glGetUniformLocation(programId, name);
            if (loc >= 0) glUniform3f(loc, (float)v.X, (float)v.Y, (float)v.Z);
        }
        private static void SetUniformInt(string name, uint programId, int value)
        {
            int loc = glGetUniformLocation(programId, name);
            if (loc >= 0) glUniform1i(loc, value);
        }
        private static void SetUniformFloat(string name, uint programId, float value)
        {
            int loc = glGetUniformLocation(programId, name);
            if (loc >= 0) glUniform1f(loc, value);
        }
        private static void SetProgram(uint id)
        {
            // Only records the id on the shared model and applies clipping to it. No glUseProgram
            // is issued here.
            _displayModel.ProgramId = id;
            GLClipping.Apply(id);
        }

        // ==================================================================
        // Cut/Fill display helpers
        // ==================================================================

        /// <summary>
        /// Maintains a cached GPU buffer (VBO/NBO/IBO + VAO) for one Cut/Fill mesh.
        /// The mesh is only re-uploaded when a new mesh reference, GL context or
        /// GLOrigin version is detected, avoiding a per-frame upload.
        /// </summary>
        private class GLMeshBuffer
        {
            /// <summary>
            /// _builtContext and _builtOrigin record the context and origin version of the current
            /// upload; _built distinguishes a never-built buffer from a built one.
            /// </summary>
            private Mesh _mesh;
            private uint _vbo, _nbo, _ibo, _vao;
            private int _indexCount;
            private bool _built;
            private IntPtr _builtContext;
            private int _builtOrigin = -1;

            /// <summary>
            /// Flat-color draw with the null program: blending on, depth tested but not written.
            /// The alpha argument replaces the color's own alpha.
            /// </summary>
            public void Draw(DrawEventArgs args, Mesh mesh, Eto.Drawing.Color color, float alpha)
            {
                using (var frame = new GLLocalFrame(args))
                {
                    // Prepare binds the program, so the uniform set below goes to it.
                    if (!Prepare(args, mesh, _displayProgramIdNull, false, true))
                        return;

                    int mcLoc = glGetUniformLocation(_displayProgramIdNull, "mesh_color");
                    if (mcLoc >= 0)
                        glUniform4fv(mcLoc, 1, new float[] { color.R, color.G, color.B, alpha });

                    Render();
                }
            }

            /// <summary>
            /// Depth is always written. Blending is on only below alpha 0.999, so 0.5 volumes blend
            /// and fully opaque ones do not.
            /// </summary>
            public void DrawShaded(DrawEventArgs args, Mesh mesh, Eto.Drawing.Color color, float alpha)
            {
                using (var frame = new GLLocalFrame(args))
                {
                    bool opaque = alpha >= 0.999f;
                    if (!Prepare(args, mesh, _displayProgramIdShaded, true, !opaque))
                        return;

                    // The shaded shader multiplies _worldToCameraNormal into its view
                    // direction; an identity matrix keeps the lighting fixed.
                    SetUniformMatrix3("_worldToCameraNormal", _displayProgramIdShaded, _identity3);

                    // Only element 0 of the light and color arrays is set; the other slots keep
                    // their earlier values in the program.
                    int ldLoc = glGetUniformLocation(_displayProgramIdShaded, "_lightDirection[0]");
                    if (ldLoc >= 0)
                        glUniform3fv(ldLoc, 1, _lightDir);

                    int mcLoc = glGetUniformLocation(_displayProgramIdShaded, "mesh_colors[0]");
                    if (mcLoc >= 0)
                        glUniform4fv(mcLoc, 1, new float[] { color.R, color.G, color.B, alpha });

                    // Attributes 2 and 3 are not bound here; disable them and give
                    // location 3 a constant zero so leftovers from a previous pass
                    // don't leak in.
                    glDisableVertexAttribArray(2);
                    glDisableVertexAttribArray(3);
                    glVertexAttrib1f(3, 0f);

                    Render();
                }
            }

            private static readonly float[] _identity3 = new float[]
            {
                1f, 0f, 0f,
                0f, 1f, 0f,
                0f, 0f, 1f
            };

            /// <summary>
            /// Fixed light vector for cut/fill meshes, independent of the sun direction.
            /// </summary>
            private static readonly float[] _lightDir = new float[] { -0.3f, -0.5f, -0.8f };

            private bool Prepare(DrawEventArgs args, Mesh mesh, uint program, bool depthWrite, bool blend)
            {
                // Returns false for a null or faceless mesh, or for a program id of 0 (not yet
                // compiled), so callers draw nothing.
                if (mesh == null || mesh.Faces.Count == 0 || program == 0)
                    return false;

                var ctx = wglGetCurrentContext();
                // Rebuilds when nothing is built, the mesh reference differs, the context differs
                // or the origin version has moved. Only a context change skips deleting the old
                // handles, since they belonged to the previous context.
                if (!_built || !ReferenceEquals(_mesh, mesh) || _builtContext != ctx
                    || _builtOrigin != GLOriginVersion)
                {
                    bool contextChanged = _built && _builtContext != ctx;
                    Rebuild(mesh, ctx, !contextChanged);
                }

                // A rebuild that produced no handles also cancels the draw.
                if (_vao == 0 || _vbo == 0 || _ibo == 0)
                    return false;

                // The program is bound before the uniform helpers, which write to the current
                // program.
                glUseProgram(program);

                var worldToClip = args.Display.GetOpenGLWorldToClip(true);
                SetUniformMatrix4("_worldToClip", program, worldToClip);
                GLClipping.Apply(program);

                glEnable(GL_DEPTH_TEST);
                glDepthFunc(GL_LEQUAL);
                // Depth writes and blending follow the caller's choice for this draw.
                glDepthMask((byte)(depthWrite ? 1 : 0));
                if (blend)
                {
                    glEnable(GL_BLEND);
                    glBlendFunc(GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA);
                }
                else
                {
                    glDisable(GL_BLEND);
                }

                return true;
            }

            private void Render()
            {
                // The element buffer is bound again even though the array object records it. Depth
                // writes and blending are reset after the draw, so Prepare's settings do not carry
                // over into later drawing.
                glBindVertexArray(_vao);
                glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, _ibo);
                glDrawElements(GL_TRIANGLES, _indexCount, GL_UNSIGNED_INT, IntPtr.Zero);

                glDepthMask(1);
                glDisable(GL_BLEND);

                glBindVertexArray(0);
                glBindBuffer(GL_ARRAY_BUFFER, 0);
                glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
                glUseProgram(0);
            }

            /// <summary>
            /// Uploads positions, normals and indices for mesh, and records the context and origin
            /// version they belong to.
            /// </summary>
            private void Rebuild(Mesh mesh, IntPtr ctx, bool deleteOld)
            {
                // Handles from a lost context are dropped, not deleted
                if (deleteOld)
                    Delete();
                else
                    _vao = _vbo = _nbo = _ibo = 0;

                // Vertex positions are in GLOrigin-local coords to keep float
                // precision at large map coordinates; the buffer is rebuilt when
                // the GLOrigin version changes.
                var verts = LocalVertexArray(mesh);

                // Quads are split into two triangles.
                int triCount = mesh.Faces.TriangleCount + 2 * mesh.Faces.QuadCount;
                // Quads are split as (A, B, C) and (A, C, D); the index count is 3 × (triangles +
                // 2 × quads).
                var indices = new int[triCount * 3];
                int idx = 0;
                foreach (var face in mesh.Faces)
                {
                    indices[idx++] = face.A; indices[idx++] = face.B; indices[idx++] = face.C;
                    if (face.IsQuad)
                    {
                        indices[idx++] = face.A; indices[idx++] = face.C; indices[idx++] = face.D;
                    }
                }

                _indexCount = indices.Length;

                // VAO holds all buffer bindings so subsequent draws avoid per-frame
                // glVertexAttribPointer calls.
                glGenVertexArrays(1, out var vaos);
                _vao = vaos[0];
                // Bound before any buffer, so the attribute pointers and the element buffer
                // binding are recorded in it.
                glBindVertexArray(_vao);

                glGenBuffers(1, out var vboList);
                _vbo = vboList[0];
                glBindBuffer(GL_ARRAY_BUFFER, _vbo);

                // Upload vertex positions
                var handle = GCHandle.Alloc(verts, GCHandleType.Pinned);
                // Four bytes per float, so 1000 vertices upload 12000 bytes.
                glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4 * verts.Length), handle.AddrOfPinnedObject(), GL_STATIC_DRAW);
                handle.Free();

                // Position attribute (layout = 0 in shader)
                glEnableVertexAttribArray(0);
                // Attribute 0 holds three tightly packed floats per vertex.
                glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);

                // Upload vertex normals, computing them first when missing
                if (mesh.Normals.Count != mesh.Vertices.Count)
                    mesh.Normals.ComputeNormals();

                // Normals are computed on the caller's mesh itself when their count does not
                // match, so drawing can modify the mesh. The array is sized by vertex count, which
                // that step guarantees matches.
                var normArr = new float[mesh.Vertices.Count * 3];
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    var n = mesh.Normals[i];
                    normArr[i * 3]     = n.X;
                    normArr[i * 3 + 1] = n.Y;
                    normArr[i * 3 + 2] = n.Z;
                }

                glGenBuffers(1, out var nboList);
                _nbo = nboList[0];
                glBindBuffer(GL_ARRAY_BUFFER, _nbo);

                var nHandle = GCHandle.Alloc(normArr, GCHandleType.Pinned);
                glBufferData(GL_ARRAY_BUFFER, (IntPtr)(4 * normArr.Length), nHandle.AddrOfPinnedObject(), GL_STATIC_DRAW);
                nHandle.Free();

                // Attribute 1 holds the normals and is recorded in the same array object.
                glEnableVertexAttribArray(1);
                glVertexAttribPointer(1, 3, GL_FLOAT, 0, 0, IntPtr.Zero);

                // Upload triangle indices
                glGenBuffers(1, out var iboList);
                _ibo = iboList[0];
                // Bound while the array object is active, so the array object records it.
                glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, _ibo);

                var iHandle = GCHandle.Alloc(indices, GCHandleType.Pinned);
                glBufferData(GL_ELEMENT_ARRAY_BUFFER, (IntPtr)(4 * indices.Length), iHandle.AddrOfPinnedObject(), GL_STATIC_DRAW);
                iHandle.Free();

                // The VAO keeps the bindings; Render() only needs glBindVertexArray.
                glBindVertexArray(0);
                // The array object is unbound before the element binding is cleared; in the other
                // order, the cleared binding would be recorded in it.
                glBindBuffer(GL_ARRAY_BUFFER, 0);
                glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);

                // The mesh, context, built flag and origin version are recorded only once the
                // upload is complete.
                _mesh = mesh;
                _builtContext = ctx;
                _built = true;
                _builtOrigin = GLOriginVersion;
            }

            /// <summary>
            /// Deletes each nonzero handle and marks the buffer unbuilt. The context that created
            /// the handles must be current.
            /// </summary>
            public void Delete()
            {
                if (_vao != 0) { glDeleteVertexArrays(1, new[] { _vao }); _vao = 0; }
                if (_vbo != 0) { glDeleteBuffers(1, new[] { _vbo }); _vbo = 0; }
                if (_nbo != 0) { glDeleteBuffers(1, new[] { _nbo }); _nbo = 0; }
                if (_ibo != 0) { glDeleteBuffers(1, new[] { _ibo }); _ibo = 0; }
                _built = false;
                _mesh = null;
            }
        }
    }
}
