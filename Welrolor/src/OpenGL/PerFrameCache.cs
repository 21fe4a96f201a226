using System;
using System.Collections.Generic;
using Rhino.Display;
using static OpenGL.OpenGL;

namespace OpenGL
{
    /// <summary>
    /// Values that stay the same for one frame of one display: the uniform locations of the
    /// programs drawn in it. The terrain is drawn several times a frame (fill, then minor and major
    /// contours), and each draw would otherwise ask GL for every location again. The cache lives
    /// from BeginFrame until the returned scope is disposed; the model drawn needs nothing cached.
    /// </summary>
    public static class PerFrameCache
    {
        private static readonly Dictionary<(uint, string), int> _locations = new Dictionary<(uint, string), int>();
        private static DisplayPipeline _display;

        public static IDisposable BeginFrame(DisplayPipeline display, GLSLViewModel model)
        {
            _locations.Clear();
            _display = display;
            return new FrameScope();
        }

        /// <summary>
        /// The uniform's location in the program, cached while a frame is open.
        /// </summary>
        internal static int UniformLocation(uint program, string name)
        {
            if (_display == null)
                return glGetUniformLocation(program, name);
            if (!_locations.TryGetValue((program, name), out int location))
            {
                location = glGetUniformLocation(program, name);
                _locations[(program, name)] = location;
            }
            return location;
        }

        private sealed class FrameScope : IDisposable
        {
            public void Dispose()
            {
                _locations.Clear();
                _display = null;
            }
        }
    }
}
