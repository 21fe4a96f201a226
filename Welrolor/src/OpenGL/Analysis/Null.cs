/*
 * Holds the simplest shader pair in the set. Vertices are only projected by _worldToClip, and
 * every fragment gets the single mesh_color uniform with no lighting, so the whole mesh draws as
 * one flat colour.
 */
using Rhino.Display;
using Rhino;
using Rhino.Geometry;

namespace OpenGL.Analysis
{
    internal class Null
    {
        // ======================================== Vertex Shader ========================================

        public static string vertexShader = @"#version 330

layout(location = 0) in vec3 _meshVertex;
layout(location = 1) in vec3 _meshNormal;

uniform mat4 _worldToClip;

void main() {
  gl_Position = _worldToClip * vec4(_meshVertex , 1.0);
}

";


        // ======================================== Fragment Shader ========================================

        public static string fragmentShader = @"#version 330

uniform vec4 mesh_color;

out vec4 fragment_color;

void main() {
  fragment_color = vec4(mesh_color);
}
";
    }
}
