/*
 * Declares a fixed set of OpenGL entry points as static P/Invoke methods and hands them out as
 * delegates on request. On its first call GetProc<T> builds a table of this class's public methods
 * whose names start with gl. It then strips Proc from the delegate type's name to find the
 * matching method and wraps that method in a delegate of type T. Callers need delegate types named
 * after the entry point plus Proc, with signatures matching the declarations here. An entry point
 * not declared here comes back as null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

// Implements IPlatformGetProc over the Mac OpenGL interface.
namespace OpenGL.PlatformGL
{
    class MacGL : IPlatformGetProc
    {
        /// <summary>
        /// Maps a declared method's name to its MethodInfo; it stays null until the first GetProc
        /// call fills it and is not cleared afterwards.
        /// </summary>
        private Dictionary<string, MethodInfo> _glMethods;
        /// <summary>
        /// __Internal makes the runtime look entry points up among symbols already present in the
        /// running process instead of loading a named library, so the OpenGL functions must be
        /// linked in.
        /// </summary>
        private const string OPENGL_LIB = "__Internal";

        #region OpenGL P/Invoke Declarations

        /// <summary>
        /// The generate and delete calls pass an array that OpenGL fills with, or reads, n names,
        /// so the array must hold at least n elements.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteRenderbuffers")]
        public static extern void glDeleteRenderbuffers(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] renderbuffers);

        [DllImport(OPENGL_LIB, EntryPoint = "glGenRenderbuffers")]
        public static extern void glGenRenderbuffers(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] renderbuffers);

        [DllImport(OPENGL_LIB, EntryPoint = "glBindRenderbuffer")]
        public static extern void glBindRenderbuffer(uint target, uint renderbuffer);

        [DllImport(OPENGL_LIB, EntryPoint = "glRenderbufferStorage")]
        public static extern void glRenderbufferStorage(uint target, uint internalformat, int width, int height);

        [DllImport(OPENGL_LIB, EntryPoint = "glFramebufferRenderbuffer")]
        public static extern void glFramebufferRenderbuffer(uint target, uint attachment, uint renderbuffertarget, uint renderbuffer);

        [DllImport(OPENGL_LIB, EntryPoint = "glBlendFunc")]
        public static extern void glBlendFunc(uint sfactor, uint dfactor);

        [DllImport(OPENGL_LIB, EntryPoint = "glLineWidth")]
        public static extern void glLineWidth(float width);

        [DllImport(OPENGL_LIB, EntryPoint = "glPointSize")]
        public static extern void glPointSize(float size);

        [DllImport(OPENGL_LIB, EntryPoint = "glGetError")]
        public static extern uint glGetError();

        [DllImport(OPENGL_LIB, EntryPoint = "glEnable")]
        public static extern void glEnable(uint cap);

        [DllImport(OPENGL_LIB, EntryPoint = "glDisable")]
        public static extern void glDisable(uint cap);

        /// <summary>
        /// GLboolean crosses as byte, 0 for false and 1 for true, which is why this call,
        /// glDepthMask, glColorMask and the normalized and transpose parameters below use byte
        /// rather than bool.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glIsEnabled")]
        public static extern byte glIsEnabled(uint cap);

        [DllImport(OPENGL_LIB, EntryPoint = "glDepthMask")]
        public static extern void glDepthMask(byte flag);

        [DllImport(OPENGL_LIB, EntryPoint = "glDrawArrays")]
        public static extern void glDrawArrays(uint mode, int first, int count);

        /// <summary>
        /// indices is an IntPtr because, with an element buffer bound, OpenGL reads it as a byte
        /// offset into that buffer; IntPtr.Zero starts at the first index.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glDrawElements")]
        public static extern void glDrawElements(uint mode, int count, uint type, IntPtr indices);

        [DllImport(OPENGL_LIB, EntryPoint = "glBindTexture")]
        public static extern void glBindTexture(uint target, uint texture);

        [DllImport(OPENGL_LIB, EntryPoint = "glGenTextures")]
        public static extern void glGenTextures(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] textures);

        /// <summary>
        /// pixels may be IntPtr.Zero to allocate storage without uploading; otherwise it must cover
        /// width*height texels in the given format and type.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glTexImage2D")]
        public static extern void glTexImage2D(uint target, int level, int internalformat, int width, int height, int border, uint format, uint type, IntPtr pixels);

        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteTextures")]
        public static extern void glDeleteTextures(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] textures);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexParameteri")]
        public static extern void glTexParameteri(uint target, uint pname, int param);

        [DllImport(OPENGL_LIB, EntryPoint = "glGenerateTextureMipmap")]
        public static extern void glGenerateTextureMipmap(uint texture);

        [DllImport(OPENGL_LIB, EntryPoint = "glViewport")]
        public static extern void glViewport(int x, int y, int width, int height);

        [DllImport(OPENGL_LIB, EntryPoint = "glClear")]
        public static extern void glClear(uint mask);

        [DllImport(OPENGL_LIB, EntryPoint = "glClearColor")]
        public static extern void glClearColor(float r, float g, float b, float a);

        [DllImport(OPENGL_LIB, EntryPoint = "glDrawBuffer")]
        public static extern void glDrawBuffer(uint mode);

        [DllImport(OPENGL_LIB, EntryPoint = "glReadBuffer")]
        public static extern void glReadBuffer(uint mode);

        [DllImport(OPENGL_LIB, EntryPoint = "glColorMask")]
        public static extern void glColorMask(byte r, byte g, byte b, byte a);

        /// <summary>
        /// pixels must point to memory the caller owns that holds the whole block, e.g.
        /// width*height*4 bytes for RGBA unsigned bytes, since OpenGL writes into it during the
        /// call.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glReadPixels")]
        public static extern void glReadPixels(int x, int y, int width, int height, uint format, uint type, IntPtr pixels);

        [DllImport(OPENGL_LIB, EntryPoint = "glBindBuffer")]
        public static extern void glBindBuffer(uint target, uint buffer);

        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteBuffers")]
        public static extern void glDeleteBuffers(int n, uint[] buffers);

        [DllImport(OPENGL_LIB, EntryPoint = "glGenBuffers")]
        public static extern void glGenBuffers(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] buffers);

        /// <summary>
        /// size is pointer-sized to match GLsizeiptr; data may be IntPtr.Zero to reserve storage
        /// without filling it.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glBufferData")]
        public static extern void glBufferData(uint target, IntPtr size, IntPtr data, uint usage);

        [DllImport(OPENGL_LIB, EntryPoint = "glAttachShader")]
        public static extern void glAttachShader(uint program, uint shader);

        [DllImport(OPENGL_LIB, EntryPoint = "glCompileShader")]
        public static extern void glCompileShader(uint shader);

        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteShader")]
        public static extern void glDeleteShader(uint shader);

        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteProgram")]
        public static extern void glDeleteProgram(uint program);

        [DllImport(OPENGL_LIB, EntryPoint = "glCreateShader")]
        public static extern uint glCreateShader(uint type);

        [DllImport(OPENGL_LIB, EntryPoint = "glCreateProgram")]
        public static extern uint glCreateProgram();

        /// <summary>
        /// Each string is passed as a zero-terminated C string, and a null length array tells
        /// OpenGL every source ends at that zero.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glShaderSource")]
        public static extern void glShaderSource(uint shader, int count, string[] source, int[] length);

        [DllImport(OPENGL_LIB, EntryPoint = "glUseProgram")]
        public static extern void glUseProgram(uint program);

        [DllImport(OPENGL_LIB, EntryPoint = "glGetShaderiv")]
        public static extern void glGetShaderiv(uint shader, uint pname, out int parameter);

        /// <summary>
        /// The StringBuilder needs a capacity of at least bufSize, because OpenGL writes up to
        /// bufSize characters including the terminating zero; length receives the count without it.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glGetShaderInfoLog")]
        public static extern void glGetShaderInfoLog(
            uint shader, 
            int bufSize, 
            out int length, 
            StringBuilder infoLog
            );

        [DllImport(OPENGL_LIB, EntryPoint = "glLinkProgram")]
        public static extern void glLinkProgram(uint program);

        /// <summary>
        /// Both lookups return -1 for a name that is not active in the linked program, and uniform
        /// calls given location -1 do nothing, so a uniform the compiler dropped fails quietly.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glGetAttribLocation")]
        public static extern int glGetAttribLocation(uint program, string name);

        [DllImport(OPENGL_LIB, EntryPoint = "glGetUniformLocation")]
        public static extern int glGetUniformLocation(uint program, string name);

        [DllImport(OPENGL_LIB, EntryPoint = "glDisableVertexAttribArray")]
        public static extern void glDisableVertexAttribArray(uint index);

        [DllImport(OPENGL_LIB, EntryPoint = "glEnableVertexAttribArray")]
        public static extern void glEnableVertexAttribArray(uint index);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform1f")]
        public static extern void glUniform1f(int location, float v0);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform2f")]
        public static extern void glUniform2f(int location, float v0, float v1);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform3f")]
        public static extern void glUniform3f(int location, float v0, float v1, float v2);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform4f")]
        public static extern void glUniform4f(int location, float v0, float v1, float v2, float v3);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform1i")]
        public static extern void glUniform1i(int location, int v0);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform2i")]
        public static extern void glUniform2i(int location, int v0, int v1);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform3i")]
        public static extern void glUniform3i(int location, int v0, int v1, int v2);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform4i")]
        public static extern void glUniform4i(int location, int v0, int v1, int v2, int v3);

        /// <summary>
        /// count is the number of uniform elements, not floats: glUniform4fv with count 2 reads 8
        /// values.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glUniform1fv")]
        public static extern void glUniform1fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform2fv")]
        public static extern void glUniform2fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform3fv")]
        public static extern void glUniform3fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform4fv")]
        public static extern void glUniform4fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniform1iv")]
        public static extern void glUniform1iv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] int[] value);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI1i")]
        public static extern void glVertexAttribI1i(uint index, int x);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI2i")]
        public static extern void glVertexAttribI2i(uint index, int x, int y);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI3i")]
        public static extern void glVertexAttribI3i(uint index, int x, int y, int z);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI4i")]
        public static extern void glVertexAttribI4i(uint index, int x, int y, int z, int w);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib1f")]
        public static extern void glVertexAttrib1f(uint index, float x);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib2f")]
        public static extern void glVertexAttrib2f(uint index, float x, float y);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib3f")]
        public static extern void glVertexAttrib3f(uint index, float x, float y, float z);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib4f")]
        public static extern void glVertexAttrib4f(uint index, float x, float y, float z, float w);

        [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribPointer")]
        public static extern void glVertexAttribPointer(uint index, int size, uint type, byte normalized, int stride, IntPtr pointer);

        [DllImport(OPENGL_LIB, EntryPoint = "glPatchParameteri")]
        public static extern void glPatchParameteri(uint pname, int value);

        /// <summary>
        /// value holds count matrices of 9 or 16 floats, read column by column unless transpose is
        /// 1.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glUniformMatrix3fv")]
        public static extern void glUniformMatrix3fv(int location, int count, byte transpose, [MarshalAs(UnmanagedType.LPArray)] float[] value);

        [DllImport(OPENGL_LIB, EntryPoint = "glUniformMatrix4fv")]
        public static extern void glUniformMatrix4fv(int location, int count, byte transpose, [MarshalAs(UnmanagedType.LPArray)] float[] value);

        [DllImport(OPENGL_LIB, EntryPoint = "glBindVertexArray")]
        public static extern void glBindVertexArray(uint array);

        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteVertexArrays")]
        public static extern void glDeleteVertexArrays(int n, uint[] arrays);

        [DllImport(OPENGL_LIB, EntryPoint = "glGenVertexArrays")]
        public static extern void glGenVertexArrays(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] arrays);

        [DllImport(OPENGL_LIB, EntryPoint = "glActiveTexture")]
        public static extern void glActiveTexture(uint id);

        [DllImport(OPENGL_LIB, EntryPoint = "glGenerateMipmap")]
        public static extern void glGenerateMipmap(uint id);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexStorage2D")]
        public static extern void glTexStorage2D(uint target, int levels, uint internalformat, int width, int height);

        #endregion
        #region IPlatformGetProc implementation

        /// <summary>
        /// Resolution is by name: a delegate type named glClearProc looks up glClear. The last four
        /// characters are cut without checking they are Proc, and Substring throws if the type name
        /// is shorter than four characters.
        /// </summary>
        public Delegate GetProc<T>()
        {
            if (_glMethods == null)
            {
                _glMethods = new Dictionary<string, MethodInfo>();
                // GetMethods with no flags returns public instance and static methods, inherited
                // ones included. The case-sensitive gl prefix keeps the P/Invoke declarations and
                // drops GetProc and the object members. Add throws on a repeated key, so no gl
                // method here may be overloaded.
                foreach (MethodInfo mi in GetType().GetMethods())
                {
                    if (mi.Name.StartsWith("gl", StringComparison.Ordinal))
                        _glMethods.Add(mi.Name, mi);
                }
            }

            string typeName = typeof(T).Name;
            typeName = typeName.Substring(0, typeName.Length - "Proc".Length);
            // CreateDelegate throws when T's parameter or return types differ from the
            // declaration, such as int where uint is declared; a name with no declaration returns
            // null instead.
            if (_glMethods.ContainsKey(typeName))
                return _glMethods[typeName].CreateDelegate(typeof(T));
            else
                return null;
        }

        #endregion
    }
}
