/*
 * Holds shaders that draw a mesh's edges in the first wireframeColor entry. Each vertex is pushed
 * along 0.01 times its normal before projection. This is a fixed world-space offset, so the
 * on-screen gap varies with zoom and normal length.
 */
using Rhino.Display;
using Rhino;
using Rhino.Geometry;

namespace OpenGL.Analysis
{
    internal class Wireframe
    {
        // ======================================== Vertex Shader ========================================

        public static string vertexShader = @"#version 330

layout(location = 0) in vec3 _meshVertex;
layout(location = 1) in vec3 _meshNormal;
uniform mat4 _worldToClip;

void main() {
vec3 _normal = vec3(_meshNormal * 0.01); // offset the wireframe by a small amount to prevent Z-fighting
gl_Position = _worldToClip * vec4(_meshVertex + _normal, 1.0);
}
";


        // ======================================== Fragment Shader ========================================

        public static string fragmentShader = @"#version 130
uniform vec4 wireframeColor[100];
out vec4 fragment_color;

void main() 
{
fragment_color = wireframeColor[0];
}
";
    }
}
