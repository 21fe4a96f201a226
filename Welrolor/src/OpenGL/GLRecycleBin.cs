using System.Collections.Generic;
using static OpenGL.OpenGL;

namespace OpenGL
{
    /// <summary>
    /// GL objects whose deletion waits for a current context. Code that can run without one
    /// (origin changes, replaced attributes, clean-up) queues the names here, and a draw callback,
    /// which holds the context, deletes them with Recycle.
    /// </summary>
    public static class GLRecycleBin
    {
        private static readonly List<uint> _buffers = new List<uint>();
        private static readonly List<uint> _programs = new List<uint>();
        private static readonly object _lock = new object();

        /// <summary>
        /// Name 0 is no object and is not queued.
        /// </summary>
        public static void AddBufferToDeleteList(uint buffer)
        {
            if (buffer == 0) return;
            lock (_lock) { _buffers.Add(buffer); }
        }

        public static void AddVboToDeleteList(uint vbo)
        {
            AddBufferToDeleteList(vbo);
        }

        public static void AddProgramToDeleteList(uint program)
        {
            if (program == 0) return;
            lock (_lock) { _programs.Add(program); }
        }

        /// <summary>
        /// Deletes everything queued. Without GL the queue is kept for a later call.
        /// </summary>
        public static void Recycle()
        {
            if (!OpenGL.IsAvailable) return;
            uint[] buffers;
            uint[] programs;
            lock (_lock)
            {
                buffers = _buffers.ToArray();
                programs = _programs.ToArray();
                _buffers.Clear();
                _programs.Clear();
            }

            if (buffers.Length > 0)
            {
                glDeleteBuffers(buffers.Length, buffers);
                GLDiag.Free("buffer", buffers.Length);
            }
            foreach (uint program in programs)
                glDeleteProgram(program);
            GLDiag.Free("program", programs.Length);
        }
    }
}
