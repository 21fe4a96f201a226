/*
 * Holds GLSL 3.30 source for an elevation colour ramp. The vertex shader turns each vertex's world
 * Z into a ratio between the startPoint and endPoint uniforms. The fragment shader uses that ratio
 * to pick an entry from a 100-entry colour array, optionally blending neighbouring entries and
 * shading by the first light's angle. Whatever compiles these strings must supply the named
 * uniforms and bind positions to location 0 and normals to location 1.
 */
using Rhino.Display;
using Rhino;
using Rhino.Geometry;

namespace OpenGL.Analysis
{
    /// <summary>
    /// The vertex shader is an interpolated verbatim string, so its GLSL braces are doubled, and a
    /// single brace would be read as a C# interpolation hole. Ratios below 0 clamp to 0 but ratios
    /// above 1 do not, and an equal start and end gives 0. For example, ratio 0.255 gives t 25.5
    /// and a half blend of entries 25 and 26, while anything from 0.99 up uses entry 99. The shadow
    /// term subtracts lightIntensity*0.5-0.25 from RGB, so intensity 0 adds 0.25 and intensity 1
    /// subtracts 0.25.
    /// </summary>
    internal class Elevation
    {
        // ======================================== Vertex Shader ========================================

        public static string vertexShader = $@"#version 330

        layout(location = 0) in vec3 _meshVertex;
        layout(location = 1) in vec3 _meshNormal;
        
        uniform mat4 _worldToClip;
        uniform mat4 _worldToScreen;
        uniform float startPoint;
        uniform float endPoint;
        
        out float gradientPosition;
        out vec3 vertexNormal;
        
        float interpolate(float start, float end, float elevation){{
            float value = 0; 
            if (end - start != 0)
              value = (elevation - start) / (end - start);
            
            return value < 0 ? 0 : value;
        }}
        
        void main() 
        {{
            vertexNormal = _meshNormal;
            gradientPosition = interpolate(startPoint, endPoint, _meshVertex.z);
            gl_Position = _worldToClip * vec4(_meshVertex,1.0);
        }}
        ";

        // ======================================== Fragment Shader ========================================

        public static string fragmentShader = @"#version 330

        uniform vec4 elevation_colors[100];
        uniform float numColors = 100;
        uniform float elevation_shadow;
        uniform float elevation_blend;

        uniform vec3 _lightDirection[4];
        uniform mat3 _worldToCameraNormal;
        
        in float gradientPosition;
        in vec3 vertexNormal;
        
        out vec4 fragment_color;
        
        void main()
        {
            vec3 light = normalize(_lightDirection[0]);
            vec3 cameraNormal = _worldToCameraNormal * vertexNormal;
            float lightIntensity = abs(dot(light, normalize(cameraNormal.xyz)));  
            vec4 shadeModifier = elevation_shadow > 0.5 ? vec4(vec3(lightIntensity * 0.5 - 0.25), 0.0) : vec4(0.0, 0.0, 0.0, 0.0); 
            
            float t = gradientPosition * (numColors);
            int next = int(t + 1) < numColors - 1 ? int(t + 1.0) : int(numColors - 1);
            int first = int(t) < numColors - 1 ? int(t) : int(numColors - 1);
            
          if(elevation_blend > 0.5)
            fragment_color = mix(elevation_colors[first]-shadeModifier, elevation_colors[next]-shadeModifier, t-floor(t));
          else
            fragment_color = elevation_colors[first]-shadeModifier;

        }
        ";
    }
}
