/*
 * Holds GLSL 3.30 shaders that colour each triangle by its slope angle. The vertex shader passes
 * world positions through unchanged. The geometry shader then computes a face normal from the
 * triangle's edges and converts its angle from world +Z into degrees. It scales that angle into a
 * ratio between slope_minimumAngle and slope_maximumAngle. The fragment shader picks one of 100
 * colours by that ratio and can shade it by the first light's angle.
 */
using Rhino.Display;
using Rhino;
using Rhino.Geometry;

namespace OpenGL.Analysis {
    /// <summary>
    /// The face normal comes from cross(v1, v2), so its sign follows vertex winding and not the
    /// mesh normals. acos(z)/pi*180 gives 0 for a face pointing straight up, 90 for a vertical wall
    /// and 180 for one facing down. With the default 0 to 180 range, a vertical wall gives ratio
    /// 0.5 and index int(0.5*99)=49. The clamp keeps angles outside the range on the first or last
    /// colour. Because the normal is flat, each triangle gets a single colour.
    /// </summary>
    internal class Slope {
        // ======================================== Vertex Shader ========================================

        public static string vertexShader = @"#version 330
        layout(location = 0) in vec3 _meshVertex;
        layout(location = 1) in vec3 _meshNormal;

        uniform mat4 _worldToClip;
        out vec3 normal;
        out vec3 position;

        void main()
        {
            normal = _meshNormal;
            position = _meshVertex;
            gl_Position = _worldToClip * vec4(_meshVertex, 1.0);
        }";

        // ======================================== geometry Shader ========================================

        public static string geometryShader = @"#version 330

        layout(triangles) in;
        layout(triangle_strip, max_vertices = 3) out;

        in vec3 position[];

        flat out vec3 normalt;
        out float slope_ratio;

        uniform float slope_maximumAngle = 180;
        uniform float slope_minimumAngle = 0;
        uniform float pi = 3.14159265359;

        void main() {
            
            vec3 v1 = position[1] - position[0];
            vec3 v2 = position[2] - position[0];
            vec3 faceNormal = normalize(cross(v1, v2));
    
        slope_ratio= (abs(acos(faceNormal.z) / pi) * 180 - slope_minimumAngle) / (slope_maximumAngle - slope_minimumAngle);
        

        normalt = faceNormal;
    
            for (int i = 0; i < 3; i++)
            {
                gl_Position = gl_in[i].gl_Position;
                EmitVertex();
            }
        }";

        // ======================================== Fragment Shader ========================================

        public static string fragmentShader = @"#version 330

        flat in vec3 normalt;

        uniform vec3 _lightDirection[4];
        uniform mat3 _worldToCameraNormal;
        uniform float slope_Shadow;

        uniform vec4 slope_colors[100];
        uniform float numColors = 100;

        in float slope_ratio;
        out vec4 fragment_color;
        
        void main() {
            
            vec3 light = normalize(_lightDirection[0]);
            vec3 cameraNormal = _worldToCameraNormal * normalt;
            float lightIntensity = abs(dot(light, normalize(cameraNormal.xyz)));
            vec4 shadeModifier = slope_Shadow > 0.5 ? vec4(vec3(lightIntensity * 0.5 - 0.25), 0.0) : vec4(0.0, 0.0, 0.0, 0.0);

             int index = int(slope_ratio * (numColors - 1));
            index = clamp(index, 0, int(numColors - 1));

            fragment_color = slope_colors[index]-shadeModifier;

        }";


    }
}
