/*
 * Gives the shader code one static entry point to OpenGL. The 1.1 functions are plain P/Invoke
 * imports. The later functions sit in private delegate fields that Initialize fills by reflection,
 * and public wrappers of the same name call those fields. Initialize must run on a thread with a
 * current context before any of those wrappers is used, and IsAvailable reports whether every
 * delegate field was bound. The context helpers wrap their imports, so a system without the
 * library, or without Windows device contexts, gets zero or false instead of an exception.
 * ErrorOccurred turns the next GL error flag into readable text.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenGL
{
    /// <summary>
    /// The OpenGL functions and constants the shader code calls. Functions of OpenGL 1.1 are taken
    /// straight from the system library (opengl32.dll; on other systems a Mono dllmap in
    /// Welrolor.dll.config points the name at libGL.so.1). Later functions are not exported by
    /// opengl32.dll and are looked up by name once a context is current (Initialize): through
    /// wglGetProcAddress, or on macOS through the functions linked into the process (MacGL).
    /// Nothing here calls into the library before Initialize found a current context, so without
    /// one IsAvailable stays false and the drawing code skips.
    /// </summary>
    public static class OpenGL
    {
        /// <summary>
        /// The runtime resolves this name when a P/Invoke method is first called, not when the
        /// class loads, so merely referring to OpenGL never fails on a system without the library.
        /// </summary>
        private const string OPENGL_LIB = "opengl32.dll";
        /// <summary>
        /// Only called behind RunningOnWindows, so other systems never try to load this library.
        /// </summary>
        private const string USER32_LIB = "user32.dll";

        #region Constants

        /// <summary>
        /// These are the numeric enum values of the OpenGL standard. They are declared as int, so
        /// callers cast them to uint for the parameters below, for example (uint)GL_TEXTURE_2D.
        /// </summary>
        public const int GL_NO_ERROR = 0;
        public const int GL_NONE = 0;
        public const int GL_ONE = 1;
        public const int GL_TRIANGLES = 0x0004;
        public const int GL_LEQUAL = 0x0203;
        public const int GL_SRC_ALPHA = 0x0302;
        public const int GL_ONE_MINUS_SRC_ALPHA = 0x0303;
        public const int GL_CULL_FACE = 0x0B44;
        public const int GL_DEPTH_TEST = 0x0B71;
        public const int GL_BLEND = 0x0BE2;
        public const int GL_SCISSOR_TEST = 0x0C11;
        public const int GL_TEXTURE_2D = 0x0DE1;
        public const int GL_UNSIGNED_INT = 0x1405;
        public const int GL_FLOAT = 0x1406;
        public const int GL_DEPTH_COMPONENT = 0x1902;
        public const int GL_RED = 0x1903;
        public const int GL_NEAREST = 0x2600;
        public const int GL_LINEAR = 0x2601;
        public const int GL_TEXTURE_MAG_FILTER = 0x2800;
        public const int GL_TEXTURE_MIN_FILTER = 0x2801;
        public const int GL_TEXTURE_WRAP_S = 0x2802;
        public const int GL_TEXTURE_WRAP_T = 0x2803;
        public const int GL_CLAMP_TO_EDGE = 0x812F;
        /// <summary>
        /// Internal formats such as this one and GL_R32F go into glTexImage2D's int internalformat
        /// parameter or into glRenderbufferStorage's uint parameter, so they need a cast for the
        /// latter only.
        /// </summary>
        public const int GL_RGBA8 = 0x8058;
        public const int GL_DEPTH_COMPONENT24 = 0x81A6;
        public const int GL_R32F = 0x822E;
        public const int GL_TEXTURE0 = 0x84C0;
        public const int GL_ARRAY_BUFFER = 0x8892;
        public const int GL_ELEMENT_ARRAY_BUFFER = 0x8893;
        public const int GL_STATIC_DRAW = 0x88E4;
        public const int GL_FRAGMENT_SHADER = 0x8B30;
        public const int GL_VERTEX_SHADER = 0x8B31;
        public const int GL_COMPILE_STATUS = 0x8B81;
        public const int GL_INFO_LOG_LENGTH = 0x8B84;
        public const int GL_FRAMEBUFFER_COMPLETE = 0x8CD5;
        public const int GL_COLOR_ATTACHMENT0 = 0x8CE0;
        public const int GL_DEPTH_ATTACHMENT = 0x8D00;
        public const int GL_FRAMEBUFFER = 0x8D40;
        public const int GL_RENDERBUFFER = 0x8D41;
        public const int GL_GEOMETRY_SHADER = 0x8DD9;
        /// <summary>
        /// These two are bit masks that glClear accepts together: GL_COLOR_BUFFER_BIT |
        /// GL_DEPTH_BUFFER_BIT gives 0x4100, which clears both buffers in one call.
        /// </summary>
        public const int GL_DEPTH_BUFFER_BIT = 0x00000100;
        public const int GL_COLOR_BUFFER_BIT = 0x00004000;

        #endregion

        #region State

        /// <summary>
        /// True once Initialize ran with a current context.
        /// </summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// True when every function below could be bound; only then may they be called.
        /// </summary>
        public static bool IsAvailable { get; private set; }

        /// <summary>
        /// Binds the functions of OpenGL 2.0 and later. They can only be looked up with a current
        /// context, so without one (or without the system library) this leaves GL unavailable and
        /// may be called again later.
        /// </summary>
        public static void Initialize()
        {
            // Both flags are reset first, so a later call that finds no context cannot leave a
            // stale true from an earlier successful run.
            Initialized = false;
            IsAvailable = false;
            // On macOS the context check is skipped and lookup goes ahead. Elsewhere, a zero
            // context (which is also what the wrapper answers when the library is absent) ends the
            // call with both flags false.
            if (!Rhino.Runtime.HostUtils.RunningOnOSX && wglGetCurrentContext() == IntPtr.Zero)
                return;

            Initialized = true;
            // This starts true and is ANDed with each field's result, so one unbound function is
            // enough to keep IsAvailable false.
            bool all = true;
            // A non-null platform selects the macOS path below. On every other system the address
            // comes from the wglGetProcAddress import.
            var platform = Rhino.Runtime.HostUtils.RunningOnOSX ? new PlatformGL.MacGL() : null;
            // This is resolved on every system but only invoked when platform is non-null.
            // GetMethod finds the public method by its name, and the method must be generic so
            // MakeGenericMethod can close it over each field's delegate type.
            MethodInfo getProc = typeof(PlatformGL.MacGL).GetMethod(nameof(PlatformGL.MacGL.GetProc));
            // NonPublic|Static also returns the private string constants OPENGL_LIB and
            // USER32_LIB, which is why the delegate-type check follows.
            foreach (FieldInfo field in typeof(OpenGL).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Skips every field that is not a delegate, so only the _gl fields are bound. Any
                // new private static delegate field is picked up automatically and must follow the
                // same naming rule.
                if (!typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                // The field _glBindBuffer holds glBindBuffer, of delegate type glBindBufferProc.
                string name = field.Name.Substring(1);
                // This stays null when no address is found, and the null is still written into the
                // field.
                Delegate proc = null;
                if (platform != null)
                {
                    // Invoke is given null for the arguments, so GetProc takes none. The closed
                    // method is built per field, for example GetProc<glBindBufferProc> for
                    // _glBindBuffer, and a null result counts as unbound.
                    proc = (Delegate)getProc.MakeGenericMethod(field.FieldType).Invoke(platform, null);
                }
                else
                {
                    // The import marshals name as an ANSI string, which matches the char pointer
                    // wglGetProcAddress takes.
                    IntPtr address = wglGetProcAddress(name);
                    // Some drivers answer small values instead of zero for a missing function.
                    long a = address.ToInt64();
                    // Any address in this set leaves proc null. For example, an answer of 2 keeps
                    // the field null and makes IsAvailable false, rather than wrapping an address
                    // that would crash when called.
                    if (a != 0 && a != 1 && a != 2 && a != 3 && a != -1)
                        proc = Marshal.GetDelegateForFunctionPointer(address, field.FieldType);
                }
                // Overwrites any delegate left from an earlier call, including with null, so the
                // fields always match the latest lookup.
                field.SetValue(null, proc);
                all &= proc != null;
            }
            // IsAvailable becomes true only when the loop bound every delegate field. Callers
            // should test it, not Initialized, before calling the later functions.
            IsAvailable = all;
        }

        /// <summary>
        /// Reads the next error flag; false when there is none. The text names the error.
        /// </summary>
        public static bool ErrorOccurred(out string error)
        {
            error = null;
            // glGetError returns one flag and clears it. GL can hold several flags, so a caller
            // that wants all of them calls this in a loop until it returns false.
            uint code = glGetError();
            if (code == GL_NO_ERROR)
                return false;

            // These cases cover the common codes of the standard, and each maps to its enum name.
            switch (code)
            {
                case 0x0500: error = "GL_INVALID_ENUM"; break;
                case 0x0501: error = "GL_INVALID_VALUE"; break;
                case 0x0502: error = "GL_INVALID_OPERATION"; break;
                case 0x0505: error = "GL_OUT_OF_MEMORY"; break;
                case 0x0506: error = "GL_INVALID_FRAMEBUFFER_OPERATION"; break;
                // Any other code is shown in uppercase hex padded to four digits; for example
                // 0x0507 gives "0x0507", and longer codes keep all their digits.
                default: error = "0x" + code.ToString("X4"); break;
            }
            return true;
        }

        #endregion

        #region Context (wgl, user32)

        /// <summary>
        /// The native functions get private Native names so the public methods below can wrap them
        /// with catches or platform checks.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "wglGetCurrentContext")]
        private static extern IntPtr NativeGetCurrentContext();

        [DllImport(OPENGL_LIB, EntryPoint = "wglMakeCurrent")]
        private static extern bool NativeMakeCurrent(IntPtr hdc, IntPtr hglrc);

        /// <summary>
        /// Kept private: its result is only meaningful inside Initialize, where a current context
        /// has already been found.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "wglGetProcAddress")]
        private static extern IntPtr wglGetProcAddress(string name);

        /// <summary>
        /// Takes a window handle and returns its device context. It is only reached through GetDC
        /// on Windows.
        /// </summary>
        [DllImport(USER32_LIB, EntryPoint = "GetDC")]
        private static extern IntPtr NativeGetDC(IntPtr hwnd);

        /// <summary>
        /// Win32NT covers desktop Windows. Under Mono on Linux or macOS the platform is Unix, so
        /// the Windows-only calls are skipped there.
        /// </summary>
        private static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// The calling thread's current context, or zero. The dllmap maps it to
        /// glXGetCurrentContext; without the system library there is no context either.
        /// </summary>
        public static IntPtr wglGetCurrentContext()
        {
            // The first call is where the runtime loads the library, so this is where a missing
            // library or entry point shows up.
            try
            {
                return NativeGetCurrentContext();
            }
            catch (DllNotFoundException)
            {
                // A library that cannot be loaded means there can be no context, and Initialize
                // then returns early.
                return IntPtr.Zero;
            }
            catch (EntryPointNotFoundException)
            {
                // A library that exports no such name is treated the same way. Any other exception
                // still reaches the caller.
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Makes a captured context current on a window's device context. Contexts and device
        /// contexts are Windows' own; elsewhere the answer is false.
        /// </summary>
        public static bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc)
        {
            // The && short-circuits, so NativeMakeCurrent is never called off Windows and
            // opengl32.dll is never loaded there through this path.
            return RunningOnWindows && NativeMakeCurrent(hdc, hglrc);
        }

        /// <summary>
        /// The device context of a window; zero where there are no device contexts.
        /// </summary>
        public static IntPtr GetDC(IntPtr hwnd)
        {
            // Off Windows the answer is zero without loading user32.dll.
            return RunningOnWindows ? NativeGetDC(hwnd) : IntPtr.Zero;
        }

        #endregion

        #region OpenGL 1.1 (exported by the library)

        /// <summary>
        /// The 1.1 imports have no try/catch. On a system without the library they throw at their
        /// first call, so drawing code should only reach them after IsAvailable is true.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glGetError")]
        public static extern uint glGetError();

        [DllImport(OPENGL_LIB, EntryPoint = "glEnable")]
        public static extern void glEnable(uint cap);

        [DllImport(OPENGL_LIB, EntryPoint = "glDisable")]
        public static extern void glDisable(uint cap);

        [DllImport(OPENGL_LIB, EntryPoint = "glBlendFunc")]
        public static extern void glBlendFunc(uint sfactor, uint dfactor);

        [DllImport(OPENGL_LIB, EntryPoint = "glDepthFunc")]
        public static extern void glDepthFunc(uint func);

        /// <summary>
        /// GLboolean is one byte: pass 0 for false and 1 for true, for example 0 to stop depth
        /// writes while blending.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glDepthMask")]
        public static extern void glDepthMask(byte flag);

        [DllImport(OPENGL_LIB, EntryPoint = "glLineWidth")]
        public static extern void glLineWidth(float width);

        /// <summary>
        /// When an element array buffer is bound, indices is a byte offset into it, so IntPtr.Zero
        /// starts at its first index. count is the number of indices, for example 6 for two
        /// triangles.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glDrawElements")]
        public static extern void glDrawElements(uint mode, int count, uint type, IntPtr indices);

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

        /// <summary>
        /// pixels must point to memory of at least width × height × bytes per pixel; a 4×4 read of
        /// one float channel needs 64 bytes.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glReadPixels")]
        public static extern void glReadPixels(int x, int y, int width, int height, uint format, uint type, IntPtr pixels);

        /// <summary>
        /// The array must hold at least n entries, and GL writes n new names into it.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glGenTextures")]
        public static extern void glGenTextures(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] textures);

        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteTextures")]
        public static extern void glDeleteTextures(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] textures);

        [DllImport(OPENGL_LIB, EntryPoint = "glBindTexture")]
        public static extern void glBindTexture(uint target, uint texture);

        /// <summary>
        /// pixels may be IntPtr.Zero, which allocates the texture's storage without uploading data,
        /// as a render target needs.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glTexImage2D")]
        public static extern void glTexImage2D(uint target, int level, int internalformat, int width, int height, int border, uint format, uint type, IntPtr pixels);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexParameteri")]
        public static extern void glTexParameteri(uint target, uint pname, int param);

        #endregion

        #region OpenGL 2.0 and later (bound by Initialize)

        // Each delegate type is named after its function plus "Proc" and has the signature of
        // MacGL's declaration, so MacGL.GetProc can bind it.
        private delegate void glActiveTextureProc(uint id);
        /// <summary>
        /// Delegates declared without marshalling attributes use the default interop rules, so the
        /// string and array parameters below are marshalled the way a plain DllImport would marshal
        /// them.
        /// </summary>
        private delegate void glAttachShaderProc(uint program, uint shader);
        private delegate void glBindBufferProc(uint target, uint buffer);
        private delegate void glBindFramebufferProc(uint target, uint framebuffer);
        private delegate void glBindRenderbufferProc(uint target, uint renderbuffer);
        private delegate void glBindVertexArrayProc(uint array);
        /// <summary>
        /// size and offset are IntPtr because GLsizeiptr and GLintptr are pointer-sized: a 64-byte
        /// buffer is passed as new IntPtr(64).
        /// </summary>
        private delegate void glBufferDataProc(uint target, IntPtr size, IntPtr data, uint usage);
        private delegate void glBufferSubDataProc(uint target, IntPtr offset, IntPtr size, IntPtr data);
        private delegate uint glCheckFramebufferStatusProc(uint target);
        private delegate void glCompileShaderProc(uint shader);
        private delegate uint glCreateProgramProc();
        private delegate uint glCreateShaderProc(uint type);
        private delegate void glDeleteBuffersProc(int n, uint[] buffers);
        private delegate void glDeleteFramebuffersProc(int n, uint[] framebuffers);
        private delegate void glDeleteProgramProc(uint program);
        private delegate void glDeleteRenderbuffersProc(int n, uint[] renderbuffers);
        private delegate void glDeleteShaderProc(uint shader);
        private delegate void glDeleteVertexArraysProc(int n, uint[] arrays);
        private delegate void glDisableVertexAttribArrayProc(uint index);
        private delegate void glEnableVertexAttribArrayProc(uint index);
        private delegate void glFramebufferRenderbufferProc(uint target, uint attachment, uint renderbuffertarget, uint renderbuffer);
        private delegate void glFramebufferTexture2DProc(uint target, uint attachment, uint textarget, uint texture, int level);
        private delegate void glGenBuffersProc(int n, uint[] buffers);
        private delegate void glGenFramebuffersProc(int n, uint[] framebuffers);
        private delegate void glGenRenderbuffersProc(int n, uint[] renderbuffers);
        private delegate void glGenVertexArraysProc(int n, uint[] arrays);
        /// <summary>
        /// GL writes the queried value through the out parameter, for example GL_COMPILE_STATUS
        /// gives 1 on success and 0 on failure.
        /// </summary>
        private delegate void glGetShaderivProc(uint shader, uint pname, out int parameter);
        /// <summary>
        /// infoLog must have capacity for bufSize characters, so a caller usually creates it with
        /// the length read through GL_INFO_LOG_LENGTH.
        /// </summary>
        private delegate void glGetShaderInfoLogProc(uint shader, int bufSize, out int length, StringBuilder infoLog);
        /// <summary>
        /// GL returns -1 for a name that is not an active uniform, and uniform calls given -1 are
        /// ignored by GL.
        /// </summary>
        private delegate int glGetUniformLocationProc(uint program, string name);
        private delegate void glLinkProgramProc(uint program);
        private delegate void glRenderbufferStorageProc(uint target, uint internalformat, int width, int height);
        /// <summary>
        /// count is the number of strings in source. Passing null for length tells GL that every
        /// string ends at its terminator.
        /// </summary>
        private delegate void glShaderSourceProc(uint shader, int count, string[] source, int[] length);
        private delegate void glUniform1fProc(int location, float v0);
        private delegate void glUniform1iProc(int location, int v0);
        private delegate void glUniform3fProc(int location, float v0, float v1, float v2);
        private delegate void glUniform1fvProc(int location, int count, float[] value);
        private delegate void glUniform3fvProc(int location, int count, float[] value);
        private delegate void glUniform4fvProc(int location, int count, float[] value);
        /// <summary>
        /// transpose is a GLboolean byte; the bool wrappers below convert it.
        /// </summary>
        private delegate void glUniformMatrix3fvProc(int location, int count, byte transpose, float[] value);
        private delegate void glUniformMatrix4fvProc(int location, int count, byte transpose, float[] value);
        private delegate void glUseProgramProc(uint program);
        private delegate void glVertexAttrib1fProc(uint index, float x);
        /// <summary>
        /// With an array buffer bound, pointer is a byte offset into it and stride is the byte
        /// distance between vertices; 0 means tightly packed.
        /// </summary>
        private delegate void glVertexAttribPointerProc(uint index, int size, uint type, byte normalized, int stride, IntPtr pointer);

        /// <summary>
        /// Every field is null until Initialize binds it. Calling its wrapper before then throws a
        /// NullReferenceException from the invocation.
        /// </summary>
        private static glActiveTextureProc _glActiveTexture;
        private static glAttachShaderProc _glAttachShader;
        private static glBindBufferProc _glBindBuffer;
        private static glBindFramebufferProc _glBindFramebuffer;
        private static glBindRenderbufferProc _glBindRenderbuffer;
        private static glBindVertexArrayProc _glBindVertexArray;
        private static glBufferDataProc _glBufferData;
        private static glBufferSubDataProc _glBufferSubData;
        private static glCheckFramebufferStatusProc _glCheckFramebufferStatus;
        private static glCompileShaderProc _glCompileShader;
        private static glCreateProgramProc _glCreateProgram;
        private static glCreateShaderProc _glCreateShader;
        private static glDeleteBuffersProc _glDeleteBuffers;
        private static glDeleteFramebuffersProc _glDeleteFramebuffers;
        private static glDeleteProgramProc _glDeleteProgram;
        private static glDeleteRenderbuffersProc _glDeleteRenderbuffers;
        private static glDeleteShaderProc _glDeleteShader;
        private static glDeleteVertexArraysProc _glDeleteVertexArrays;
        private static glDisableVertexAttribArrayProc _glDisableVertexAttribArray;
        private static glEnableVertexAttribArrayProc _glEnableVertexAttribArray;
        private static glFramebufferRenderbufferProc _glFramebufferRenderbuffer;
        private static glFramebufferTexture2DProc _glFramebufferTexture2D;
        private static glGenBuffersProc _glGenBuffers;
        private static glGenFramebuffersProc _glGenFramebuffers;
        private static glGenRenderbuffersProc _glGenRenderbuffers;
        private static glGenVertexArraysProc _glGenVertexArrays;
        private static glGetShaderivProc _glGetShaderiv;
        private static glGetShaderInfoLogProc _glGetShaderInfoLog;
        private static glGetUniformLocationProc _glGetUniformLocation;
        private static glLinkProgramProc _glLinkProgram;
        private static glRenderbufferStorageProc _glRenderbufferStorage;
        private static glShaderSourceProc _glShaderSource;
        private static glUniform1fProc _glUniform1f;
        private static glUniform1iProc _glUniform1i;
        private static glUniform3fProc _glUniform3f;
        private static glUniform1fvProc _glUniform1fv;
        private static glUniform3fvProc _glUniform3fv;
        private static glUniform4fvProc _glUniform4fv;
        private static glUniformMatrix3fvProc _glUniformMatrix3fv;
        private static glUniformMatrix4fvProc _glUniformMatrix4fv;
        private static glUseProgramProc _glUseProgram;
        private static glVertexAttrib1fProc _glVertexAttrib1f;
        private static glVertexAttribPointerProc _glVertexAttribPointer;

        /// <summary>
        /// Each wrapper forwards unchanged to its field, so it has no check of its own; IsAvailable
        /// is the one guard.
        /// </summary>
        public static void glActiveTexture(uint id) => _glActiveTexture(id);
        public static void glAttachShader(uint program, uint shader) => _glAttachShader(program, shader);
        public static void glBindBuffer(uint target, uint buffer) => _glBindBuffer(target, buffer);
        public static void glBindFramebuffer(uint target, uint framebuffer) => _glBindFramebuffer(target, framebuffer);
        public static void glBindRenderbuffer(uint target, uint renderbuffer) => _glBindRenderbuffer(target, renderbuffer);
        public static void glBindVertexArray(uint array) => _glBindVertexArray(array);
        public static void glBufferData(uint target, IntPtr size, IntPtr data, uint usage) => _glBufferData(target, size, data, usage);
        public static void glBufferSubData(uint target, IntPtr offset, IntPtr size, IntPtr data) => _glBufferSubData(target, offset, size, data);
        public static uint glCheckFramebufferStatus(uint target) => _glCheckFramebufferStatus(target);
        public static void glCompileShader(uint shader) => _glCompileShader(shader);
        public static uint glCreateProgram() => _glCreateProgram();
        public static uint glCreateShader(uint type) => _glCreateShader(type);
        public static void glDeleteBuffers(int n, uint[] buffers) => _glDeleteBuffers(n, buffers);
        public static void glDeleteFramebuffers(int n, uint[] framebuffers) => _glDeleteFramebuffers(n, framebuffers);
        public static void glDeleteProgram(uint program) => _glDeleteProgram(program);
        public static void glDeleteRenderbuffers(int n, uint[] renderbuffers) => _glDeleteRenderbuffers(n, renderbuffers);
        public static void glDeleteShader(uint shader) => _glDeleteShader(shader);
        public static void glDeleteVertexArrays(int n, uint[] arrays) => _glDeleteVertexArrays(n, arrays);
        public static void glDisableVertexAttribArray(uint index) => _glDisableVertexAttribArray(index);
        public static void glEnableVertexAttribArray(uint index) => _glEnableVertexAttribArray(index);
        public static void glFramebufferRenderbuffer(uint target, uint attachment, uint renderbuffertarget, uint renderbuffer) => _glFramebufferRenderbuffer(target, attachment, renderbuffertarget, renderbuffer);
        public static void glFramebufferTexture2D(uint target, uint attachment, uint textarget, uint texture, int level) => _glFramebufferTexture2D(target, attachment, textarget, texture, level);
        public static void glGenFramebuffers(int n, uint[] framebuffers) => _glGenFramebuffers(n, framebuffers);
        public static void glGenRenderbuffers(int n, uint[] renderbuffers) => _glGenRenderbuffers(n, renderbuffers);
        public static void glGetShaderiv(uint shader, uint pname, out int parameter) => _glGetShaderiv(shader, pname, out parameter);
        public static void glGetShaderInfoLog(uint shader, int bufSize, out int length, StringBuilder infoLog) => _glGetShaderInfoLog(shader, bufSize, out length, infoLog);
        public static int glGetUniformLocation(uint program, string name) => _glGetUniformLocation(program, name);
        public static void glLinkProgram(uint program) => _glLinkProgram(program);
        public static void glRenderbufferStorage(uint target, uint internalformat, int width, int height) => _glRenderbufferStorage(target, internalformat, width, height);
        /// <summary>
        /// source holds count strings, and length may be null when every string is complete as it
        /// stands.
        /// </summary>
        public static void glShaderSource(uint shader, int count, string[] source, int[] length) => _glShaderSource(shader, count, source, length);
        public static void glUniform1f(int location, float v0) => _glUniform1f(location, v0);
        public static void glUniform1i(int location, int v0) => _glUniform1i(location, v0);
        public static void glUniform3f(int location, float v0, float v1, float v2) => _glUniform3f(location, v0, v1, v2);
        public static void glUniform1fv(int location, int count, float[] value) => _glUniform1fv(location, count, value);
        public static void glUniform3fv(int location, int count, float[] value) => _glUniform3fv(location, count, value);
        public static void glUniform4fv(int location, int count, float[] value) => _glUniform4fv(location, count, value);
        /// <summary>
        /// Maps the bool to GLboolean: true gives 1, false gives 0. The line below does the same
        /// for 4×4 matrices.
        /// </summary>
        public static void glUniformMatrix3fv(int location, int count, bool transpose, float[] value) => _glUniformMatrix3fv(location, count, (byte)(transpose ? 1 : 0), value);
        public static void glUniformMatrix4fv(int location, int count, bool transpose, float[] value) => _glUniformMatrix4fv(location, count, (byte)(transpose ? 1 : 0), value);
        public static void glUseProgram(uint program) => _glUseProgram(program);
        public static void glVertexAttrib1f(uint index, float x) => _glVertexAttrib1f(index, x);
        public static void glVertexAttribPointer(uint index, int size, uint type, byte normalized, int stride, IntPtr pointer) => _glVertexAttribPointer(index, size, type, normalized, stride, pointer);

        /// <summary>
        /// Generates n buffer names into a new array.
        /// </summary>
        public static void glGenBuffers(int n, out uint[] buffers)
        {
            // The array is sized by n, so n = 3 yields three names. n = 0 yields an empty array,
            // and a negative n throws an OverflowException before GL is called.
            buffers = new uint[n];
            _glGenBuffers(n, buffers);
        }

        /// <summary>
        /// Generates n vertex array names into a new array.
        /// </summary>
        public static void glGenVertexArrays(int n, out uint[] arrays)
        {
            // Same as glGenBuffers: the new array is filled by GL and returned through the out
            // parameter, so callers need no array of their own.
            arrays = new uint[n];
            _glGenVertexArrays(n, arrays);
        }

        #endregion
    }
}
