using System.Runtime.InteropServices;

namespace OpenGL
{
    /// <summary>
    /// Four floats as a shader's vec4 takes them (colours as r, g, b, a in 0..1; directions with
    /// w = 1), laid out in order so an array of them can be handed to OpenGL as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vec4
    {
        public float _x;
        public float _y;
        public float _z;
        public float _w;

        public Vec4(float x, float y, float z, float w)
        {
            _x = x;
            _y = y;
            _z = z;
            _w = w;
        }
    }
}
