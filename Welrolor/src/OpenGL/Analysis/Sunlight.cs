/*
 * Holds three shader pipelines for a sun-exposure analysis. A depth-only pass renders the mesh
 * through _sunViewProj to fill a shadow map. An accumulation pass renders it through
 * _orthoViewProj, looks each fragment up in that map and writes one float contribution per pixel.
 * A final pass draws the mesh with a per-vertex _exposure attribute at location 2 and maps it to a
 * colour. The shadow map must exist before accumulation, and the final pass expects exposure
 * already reduced to a value per vertex.
 */
using Rhino.Display;
using Rhino;
using Rhino.Geometry;

namespace OpenGL.Analysis {
    internal class Sunlight {
        // ======================================== Depth-only shadow map pass ========================================
        public static string shadowVertexShader = @"#version 330
layout(location = 0) in vec3 _meshVertex;
uniform mat4 _sunViewProj;
void main() {
    gl_Position = _sunViewProj * vec4(_meshVertex, 1.0);
}
";

        /// <summary>
        /// This pass writes no colour, so only its depth buffer matters. The same _sunViewProj must
        /// reach the accumulation pass, or the shadow lookups will not line up.
        /// </summary>
        public static string shadowFragmentShader = @"#version 330
void main() { }
";

        // ======================================== Per-face sun-exposure accumulation ========================================
        // Draws the mesh from the analysis camera's view, shades each pixel against the sun shadow map, and
        // emits a per-pixel contribution (lambert x shadow).
        public static string accumVertexShader = @"#version 330
layout(location = 0) in vec3 _meshVertex;
layout(location = 1) in vec3 _meshNormal;
uniform mat4 _orthoViewProj;
uniform mat4 _sunViewProj;
out vec3 worldPos;
out vec4 sunSpacePos;
out vec3 vertNormal;
void main() {
    worldPos = _meshVertex;
    vertNormal = _meshNormal;
    sunSpacePos = _sunViewProj * vec4(_meshVertex, 1.0);
    gl_Position = _orthoViewProj * vec4(_meshVertex, 1.0);
}
";

        /// <summary>
        /// The face normal is flipped to agree with the averaged vertex normals, so winding does
        /// not matter here. Triangles with dot(normal, sun_direction) at or below 0 emit no
        /// vertices and add nothing. sun_direction therefore points toward the sun, and it must be
        /// normalised to keep the Lambert term within 0 to 1.
        /// </summary>
        public static string accumGeometryShader = @"#version 330
layout(triangles) in;
layout(triangle_strip, max_vertices = 3) out;
in vec3 worldPos[];
in vec4 sunSpacePos[];
in vec3 vertNormal[];
out vec4 fragSunSpacePos;
flat out vec3 faceNormal;
uniform vec3 sun_direction;
void main() {
    vec3 v1 = worldPos[1] - worldPos[0];
    vec3 v2 = worldPos[2] - worldPos[0];
    vec3 fn = normalize(cross(v1, v2));
    vec3 avgN = normalize(vertNormal[0] + vertNormal[1] + vertNormal[2]);
    if (dot(fn, avgN) < 0.0) fn = -fn;
    if (dot(fn, sun_direction) <= 0.0)
        return;
    faceNormal = fn;
    for (int i = 0; i < 3; i++) {
        fragSunSpacePos = sunSpacePos[i];
        gl_Position = gl_in[i].gl_Position;
        EmitVertex();
    }
    EndPrimitive();
}
";

        /// <summary>
        /// Fragments that project outside the shadow map count as unshadowed, giving 1.0 in mode 0
        /// or the Lambert term otherwise. Inside the map, the bias grows as the sun grazes the
        /// face. For example, sun_shadowBias 0.001 at cosTheta 0.5 gives 0.002, and the bias never
        /// drops below 0.0005. Mode 0 yields 0 or 1 per pixel, and any other mode multiplies that
        /// by the cosine.
        /// </summary>
        public static string accumFragmentShader = @"#version 330
in vec4 fragSunSpacePos;
flat in vec3 faceNormal;
uniform sampler2D _shadowMap;
uniform vec3 sun_direction;
uniform float sun_shadowBias;
uniform int sun_mode;
out float contribution;
void main() {
    vec3 proj = fragSunSpacePos.xyz / fragSunSpacePos.w;
    proj = proj * 0.5 + 0.5;
    if (proj.x < 0.0 || proj.x > 1.0 ||
        proj.y < 0.0 || proj.y > 1.0) {
        float lambert = max(dot(faceNormal, sun_direction), 0.0);
        contribution = (sun_mode == 0) ? 1.0 : lambert;
        return;
    }
    float cosTheta = max(dot(faceNormal, sun_direction), 0.0);
    float bias = max(sun_shadowBias / max(cosTheta, 0.01), 0.0005);
    float closestDepth = texture(_shadowMap, proj.xy).r;
    float shadow = (proj.z - bias > closestDepth) ? 0.0 : 1.0;
    float lambert = max(dot(faceNormal, sun_direction), 0.0);
    contribution = (sun_mode == 0) ? shadow : shadow * lambert;
}
";

        // ======================================== Final colour mapping ========================================
        public static string vertexShader = @"#version 330
layout(location = 0) in vec3 _meshVertex;
layout(location = 1) in vec3 _meshNormal;
layout(location = 2) in float _exposure;
uniform mat4 _worldToClip;
out vec3 vPosition;
out vec3 vNormal;
out float vExposure;
void main() {
    vPosition = _meshVertex;
    vNormal = _meshNormal;
    vExposure = _exposure;
    gl_Position = _worldToClip * vec4(_meshVertex, 1.0);
}
";

        /// <summary>
        /// Exposure is averaged over the three vertices, clamped to 0 to 1 and mapped onto
        /// sun_colorsCount entries. For example, 8 colours and an average of 0.6 give index
        /// int(0.6*7)=4, and a count of 0 or 1 always selects entry 0. When sun_shadow exceeds 0.5,
        /// the fragment stage scales the colour from 0.75 for vertical faces up to 1.0 for
        /// horizontal ones.
        /// </summary>
        public static string geometryShader = @"#version 330
layout(triangles) in;
layout(triangle_strip, max_vertices = 3) out;
in vec3 vPosition[];
in vec3 vNormal[];
in float vExposure[];
flat out vec4 color;
flat out vec3 normalt;
uniform float sun_totalVectors;
uniform vec4 sun_colors[100];
uniform int sun_colorsCount;
void main() {
    vec3 v1 = vPosition[1] - vPosition[0];
    vec3 v2 = vPosition[2] - vPosition[0];
    normalt = normalize(cross(v1, v2));
    vec3 avgN = normalize(vNormal[0] + vNormal[1] + vNormal[2]);
    if (dot(normalt, avgN) < 0.0) normalt = -normalt;

    float ratio = clamp((vExposure[0] + vExposure[1] + vExposure[2]) / 3.0, 0.0, 1.0);

    int maxIdx = max(sun_colorsCount - 1, 0);
    int index = clamp(int(ratio * float(maxIdx)), 0, maxIdx);
    color = sun_colors[index];

    for (int i = 0; i < 3; i++) {
        gl_Position = gl_in[i].gl_Position;
        EmitVertex();
    }
    EndPrimitive();
}
";

        // ======================================== Fragment Shader ========================================

        public static string fragmentShader = @"#version 330
flat in vec4 color;
flat in vec3 normalt;
uniform float sun_shadow;
out vec4 fragmentColor;
void main() {
    float shade = (sun_shadow > 0.5)
        ? 0.75 + 0.25 * abs(normalt.z)
        : 1.0;
    fragmentColor = vec4(color.rgb * shade, color.a);
}
";
    }
}
