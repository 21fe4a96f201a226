/*
 * Holds GLSL 3.30 shaders that colour a mesh by a per-vertex group id. Each fragment takes one of
 * four mesh_colors entries and shades it with a 0.1 ambient term plus the absolute cosine to the
 * first light.
 */
using Rhino.Display;
using Rhino;
using Rhino.Geometry;

namespace OpenGL.Analysis{
  internal class Matcap{
    public static string vertexShader = @"#version 330
layout(location = 0) in vec3 _meshVertex;
layout(location = 1) in vec3 _meshNormal;
layout(location = 2) in vec2 _meshTextureCoordinate;
layout(location = 3) in float _meshGroupId;
uniform mat4 _worldToClip;
uniform mat3 _worldToCameraNormal;
out vec3 normal;
out vec3 v_normal;
out vec2 texcoord;
out float heightVal;
flat out float groupId;  // ADD 'flat' HERE
void main() {
    heightVal = _meshVertex.z;
    normal = _meshNormal;
    groupId = _meshGroupId;
    gl_Position = _worldToClip * vec4(_meshVertex , 1.0);
    v_normal = _worldToCameraNormal * normal;
    texcoord = _meshTextureCoordinate;
}
";

    /// <summary>
    /// colorIndex truncates the flat group id, so ids must be whole numbers from 0 to 3 to match
    /// the four colours. For example, diffuse (1,0,0,1) facing the light head-on gives rgb
    /// (1.1,0,0) with alpha 1.
    /// </summary>
    public static string fragmentShader = @"#version 330
uniform vec3 _lightDirection[4];
uniform mat3 _worldToCameraNormal;
uniform vec4 mesh_colors[4];
in vec3 normal;
flat in float groupId;  // ADD 'flat' HERE
out vec4 fragment_color;
void main() {
    vec3 l = normalize(_lightDirection[0]);
    vec3 camNormal = _worldToCameraNormal * normal;
    float intensity = dot(l, normalize(camNormal.xyz));
    
    int colorIndex = int(groupId);
    vec4 diffuse = mesh_colors[colorIndex];
    
    vec3 ambient = vec3(0.1, 0.1, 0.1) * diffuse.rgb;
    vec3 c = ambient + diffuse.rgb * abs(intensity);
    fragment_color = vec4(c, diffuse.a);
}
";
  }
}
