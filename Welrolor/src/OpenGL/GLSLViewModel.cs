using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using static OpenGL.OpenGL;

namespace OpenGL
{
    /// <summary>
    /// One shader model: the sources of the program being compiled, the id of the program to
    /// draw with, and the meshes and uniforms handed to every program drawn from it. The shader
    /// sources and uniforms carry over from one compile to the next.
    /// </summary>
    public class GLSLViewModel
    {
        private readonly UniformsAndAttributes _uniformsAndAttributes = new UniformsAndAttributes();
        private static readonly float[] _identity3 = { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f };

        public string VertexShaderCode { get; set; }
        public string GeometryShaderCode { get; set; }
        public string FragmentShaderCode { get; set; }

        /// <summary>
        /// The program the next Draw uses; CompileProgram sets it to the program it built.
        /// </summary>
        public uint ProgramId { get; set; }

        public uint DrawMode { get; set; } = GL_TRIANGLES;

        /// <summary>
        /// Line width for the next Draw (contour lines).
        /// </summary>
        public float glLineWidth { get; set; } = 1f;

        public UniformsAndAttributes GetUniformsAndAttributes()
        {
            return _uniformsAndAttributes;
        }

        /// <summary>
        /// Compiles and links the current sources into a new program and makes it ProgramId. A
        /// stage that does not compile is reported on the command line. Without GL, ProgramId is 0.
        /// </summary>
        public void CompileProgram()
        {
            ProgramId = 0;
            if (!OpenGL.IsAvailable) return;

            var shaders = new List<uint>();
            shaders.Add(CompileStage(GL_VERTEX_SHADER, VertexShaderCode));
            if (!string.IsNullOrEmpty(GeometryShaderCode))
                shaders.Add(CompileStage(GL_GEOMETRY_SHADER, GeometryShaderCode));
            shaders.Add(CompileStage(GL_FRAGMENT_SHADER, FragmentShaderCode));

            uint program = glCreateProgram();
            foreach (uint shader in shaders)
                glAttachShader(program, shader);
            glLinkProgram(program);
            // Linked programs keep their code, so the stages are not needed any more.
            foreach (uint shader in shaders)
                glDeleteShader(shader);
            GLDiag.Gen("program", 1);
            ProgramId = program;
        }

        private static uint CompileStage(uint type, string source)
        {
            uint shader = glCreateShader(type);
            glShaderSource(shader, 1, new[] { source ?? string.Empty }, null);
            glCompileShader(shader);
            glGetShaderiv(shader, GL_COMPILE_STATUS, out int status);
            if (status == 0)
            {
                glGetShaderiv(shader, GL_INFO_LOG_LENGTH, out int length);
                var log = new StringBuilder(Math.Max(length, 1));
                glGetShaderInfoLog(shader, log.Capacity, out _, log);
                RhinoApp.WriteLine("Shader compile error: " + log);
            }
            return shader;
        }

        /// <summary>
        /// Draws every mesh of the model with ProgramId: the display's world-to-clip transform,
        /// then the uniforms, then the meshes, whose buffers are uploaded the first time.
        /// </summary>
        public void Draw(DisplayPipeline display, Welrolor.Terrain terrain)
        {
            if (ProgramId == 0 || !OpenGL.IsAvailable) return;

            glUseProgram(ProgramId);
            int location = PerFrameCache.UniformLocation(ProgramId, "_worldToClip");
            if (location >= 0) glUniformMatrix4fv(location, 1, false, display.GetOpenGLWorldToClip(true));
            // The lighting is kept fixed to the view, as for the cut/fill volumes.
            location = PerFrameCache.UniformLocation(ProgramId, "_worldToCameraNormal");
            if (location >= 0) glUniformMatrix3fv(location, 1, false, _identity3);

            foreach (var uniform in _uniformsAndAttributes._floatUniforms)
            {
                location = PerFrameCache.UniformLocation(ProgramId, uniform.Name);
                if (location >= 0) glUniform1fv(location, uniform.Count, uniform.Data);
            }
            foreach (var uniform in _uniformsAndAttributes._vec4Uniforms)
            {
                location = PerFrameCache.UniformLocation(ProgramId, uniform.Name);
                if (location < 0) continue;
                var data = new float[uniform.Count * 4];
                for (int i = 0; i < uniform.Count && i < uniform.Data.Length; i++)
                {
                    data[i * 4] = uniform.Data[i]._x;
                    data[i * 4 + 1] = uniform.Data[i]._y;
                    data[i * 4 + 2] = uniform.Data[i]._z;
                    data[i * 4 + 3] = uniform.Data[i]._w;
                }
                glUniform4fv(location, uniform.Count, data);
            }

            OpenGL.glLineWidth(glLineWidth);
            glEnable(GL_DEPTH_TEST);
            glDepthFunc(GL_LEQUAL);

            foreach (var mesh in _uniformsAndAttributes._meshes)
            {
                if (mesh.Mesh == null || mesh.Mesh.Faces.Count == 0) continue;
                mesh.Upload();

                glEnableVertexAttribArray(0);
                glBindBuffer(GL_ARRAY_BUFFER, mesh.VertexVbo);
                glVertexAttribPointer(0, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                // Without baked normals the shaders compute them per fragment.
                if (mesh.NormalVbo != 0)
                {
                    glEnableVertexAttribArray(1);
                    glBindBuffer(GL_ARRAY_BUFFER, mesh.NormalVbo);
                    glVertexAttribPointer(1, 3, GL_FLOAT, 0, 0, IntPtr.Zero);
                }
                else
                {
                    glDisableVertexAttribArray(1);
                }
                if (mesh.GroupIdVbo != 0)
                {
                    glEnableVertexAttribArray(3);
                    glBindBuffer(GL_ARRAY_BUFFER, mesh.GroupIdVbo);
                    glVertexAttribPointer(3, 1, GL_FLOAT, 0, 0, IntPtr.Zero);
                }
                else
                {
                    glDisableVertexAttribArray(3);
                    glVertexAttrib1f(3, 0f);
                }

                glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, mesh.TriangleIndexBuffer);
                glDrawElements(DrawMode, mesh.IndexCount, GL_UNSIGNED_INT, IntPtr.Zero);

                glDisableVertexAttribArray(0);
                glDisableVertexAttribArray(1);
                glDisableVertexAttribArray(3);
            }

            glBindBuffer(GL_ARRAY_BUFFER, 0);
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
            glUseProgram(0);
        }

        /// <summary>
        /// A named uniform of Count values of T (float or Vec4).
        /// </summary>
        public class UniformData<T>
        {
            public UniformData(string name, int count, T[] data)
            {
                Name = name;
                Count = count;
                Data = data;
            }

            public string Name { get; }
            public int Count { get; }
            public T[] Data { get; }
        }

        /// <summary>
        /// A mesh and the GL buffers holding it. A buffer name of 0 means "not uploaded"; setting a
        /// name to 0 makes the next draw upload that part again.
        /// </summary>
        public class MeshData
        {
            public MeshData(Mesh mesh)
            {
                Mesh = mesh;
            }

            public Mesh Mesh { get; }

            /// <summary>
            /// One value per vertex telling the shaded program which colour slot the vertex uses
            /// (0 topography, 1 drape, 2 feature, 3 wall); null draws every vertex in slot 0.
            /// </summary>
            public float[] GroupIds { get; set; }

            public uint VertexVbo { get; set; }
            public uint NormalVbo { get; set; }
            public uint GroupIdVbo { get; set; }
            public uint TriangleIndexBuffer { get; set; }

            /// <summary>
            /// Quads count as two triangles, as in the index buffer.
            /// </summary>
            public int IndexCount => 3 * (Mesh.Faces.TriangleCount + 2 * Mesh.Faces.QuadCount);

            /// <summary>
            /// Uploads the parts that have no buffer. Normals are uploaded together with the
            /// vertices only: a vertex buffer that stays while its normal buffer was dropped
            /// belongs to an edited mesh whose normals are stale.
            /// </summary>
            internal void Upload()
            {
                bool vertices = VertexVbo == 0;
                if (vertices)
                    VertexVbo = UploadArray(GL_ARRAY_BUFFER, GLShaderBase.LocalVertexArray(Mesh));
                if (vertices && NormalVbo == 0 && Mesh.Normals.Count == Mesh.Vertices.Count)
                {
                    var normals = new float[Mesh.Normals.Count * 3];
                    for (int i = 0; i < Mesh.Normals.Count; i++)
                    {
                        var n = Mesh.Normals[i];
                        normals[i * 3] = n.X;
                        normals[i * 3 + 1] = n.Y;
                        normals[i * 3 + 2] = n.Z;
                    }
                    NormalVbo = UploadArray(GL_ARRAY_BUFFER, normals);
                }
                if (GroupIdVbo == 0 && GroupIds != null && GroupIds.Length == Mesh.Vertices.Count)
                    GroupIdVbo = UploadArray(GL_ARRAY_BUFFER, GroupIds);
                if (TriangleIndexBuffer == 0)
                {
                    var indices = new int[IndexCount];
                    int index = 0;
                    foreach (var face in Mesh.Faces)
                    {
                        indices[index++] = face.A; indices[index++] = face.B; indices[index++] = face.C;
                        if (face.IsQuad) { indices[index++] = face.C; indices[index++] = face.D; indices[index++] = face.A; }
                    }
                    TriangleIndexBuffer = UploadArray(GL_ELEMENT_ARRAY_BUFFER, indices);
                }
            }

            private static uint UploadArray(uint target, Array data)
            {
                glGenBuffers(1, out var buffers);
                glBindBuffer(target, buffers[0]);
                var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
                glBufferData(target, (IntPtr)(4 * data.Length), handle.AddrOfPinnedObject(), GL_STATIC_DRAW);
                handle.Free();
                glBindBuffer(target, 0);
                GLDiag.Gen("buffer", 1);
                return buffers[0];
            }

            /// <summary>
            /// Queues the buffers for deletion (no context is needed) and forgets them.
            /// </summary>
            internal void Release()
            {
                GLRecycleBin.AddBufferToDeleteList(VertexVbo);
                GLRecycleBin.AddBufferToDeleteList(NormalVbo);
                GLRecycleBin.AddBufferToDeleteList(GroupIdVbo);
                GLRecycleBin.AddBufferToDeleteList(TriangleIndexBuffer);
                VertexVbo = NormalVbo = GroupIdVbo = TriangleIndexBuffer = 0;
            }
        }

        /// <summary>
        /// The meshes and uniforms of a model. A uniform added under a name it already has
        /// replaces the earlier one.
        /// </summary>
        public class UniformsAndAttributes
        {
            public readonly List<MeshData> _meshes = new List<MeshData>();
            public readonly List<UniformData<float>> _floatUniforms = new List<UniformData<float>>();
            public readonly List<UniformData<Vec4>> _vec4Uniforms = new List<UniformData<Vec4>>();

            public void AddMesh(Mesh mesh, float[] meshGroupIds)
            {
                _meshes.Add(new MeshData(mesh) { GroupIds = meshGroupIds });
            }

            public void AddUniform(string name, float[] values, int count)
            {
                Put(_floatUniforms, new UniformData<float>(name, count, values));
            }

            public void AddUniform(string name, Vec4[] values, int count)
            {
                Put(_vec4Uniforms, new UniformData<Vec4>(name, count, values));
            }

            private static void Put<T>(List<UniformData<T>> list, UniformData<T> uniform)
            {
                int i = list.FindIndex(u => u.Name == uniform.Name);
                if (i >= 0) list[i] = uniform;
                else list.Add(uniform);
            }

            /// <summary>
            /// Drops the meshes (their buffers go to the recycle bin) and the uniforms.
            /// </summary>
            public void ClearData()
            {
                foreach (var mesh in _meshes)
                    mesh.Release();
                _meshes.Clear();
                _floatUniforms.Clear();
                _vec4Uniforms.Clear();
            }
        }
    }
}
