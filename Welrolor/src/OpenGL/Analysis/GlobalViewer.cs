/*
 * GLSL programs for two terrain overlays, held as C# strings. The Aspect programs color each mesh
 * triangle by the compass direction its face points to. They can also fade that color on gentle
 * slopes and shade it by a light direction. The Contours programs turn each triangle into line
 * segments where it crosses horizontal levels spaced by a uniform interval, and color each segment
 * as a major or minor line. In both sets the geometry stage does the per-triangle work and the
 * fragment stage writes the color it receives.
 */
namespace OpenGL.Analysis
{
    
    /// <summary>
    /// When aspect_overlayWithSlope is 0.5 or more, slope_ratio places the face slope between
    /// aspect_slopeMinAngle and aspect_slopeMaxAngle and picks saturation and lightness factors for
    /// an HSL round trip. With the defaults 0 and 180, a 45° face gives 0.25, so its color keeps
    /// 0.4 of its saturation and gets 1.1 times its lightness. Above 0.6 both factors are 1.
    /// </summary>
    internal class Aspect
    {
        /// <summary>
        /// The strings are verbatim interpolated, so every GLSL brace is written doubled; a single
        /// brace would be read as a C# interpolation hole. This stage already moves vertices to
        /// clip space, while the raw position goes on so the geometry stage can build the face
        /// normal from world coordinates.
        /// </summary>
        public static string vertexShader = $@"#version 330

        layout(location = 0) in vec3 _meshVertex;
        layout(location = 1) in vec3 _meshNormal;
        
        uniform mat4 _worldToClip;
        out vec3 normal;
        out vec3 position;

        void main() {{
            normal = _meshNormal;
            position = _meshVertex;
            gl_Position = _worldToClip * vec4(_meshVertex, 1.0);
        }}
        ";

        /// <summary>
        /// Per triangle, the face normal comes from the cross product of two edges and the slope in
        /// degrees from acos of its z. The aspect is a bearing from atan of its east and north
        /// parts, where north and east are first turned clockwise by aspect_north degrees
        /// (rotate((0,1), 90°) gives (1,0)). The bearing 0..360 picks one of the 100 aspect_colors:
        /// a west-facing face gives atan(-1,0) = -90, then 270, index int(270/360*100) = 75. A
        /// bearing of exactly 0 gets fixed grey.
        /// </summary>
        public static string geometryShader = $@"
        #version 330

        layout(triangles) in;
        layout(triangle_strip, max_vertices = 3) out;

        in vec3 position[];

        uniform float aspect_north;

        flat out vec3 normalt;
        flat out vec4 color;

        uniform vec4 aspect_colors[100];
        uniform float aspect_slopeMaxAngle = 180;
        uniform float aspect_slopeMinAngle = 0;
        uniform float aspect_overlayWithSlope = 0;
        uniform float pi = 3.14159265359;

        uniform int colorsCount;

        uniform vec3 north = vec3(0, 1, 0);
        uniform vec3 east = vec3(1, 0, 0);

        vec3 rotate(vec3 v, float angle) {{
            mat2 rotationMatrix = mat2(
                cos(angle), -sin(angle),
                sin(angle), cos(angle)
            );

            return vec3(rotationMatrix * v.xy, v.z);
        }}
        float hueToRGB(float temp1, float temp2, float hue) {{
          if (hue < 0.0) {{
            hue += 1.0;
          }} else if (hue > 1.0) {{
            hue -= 1.0;
          }}
  
          if ((6.0 * hue) < 1.0) {{
            return temp1 + ((temp2 - temp1) * 6.0 * hue);
          }} else if ((2.0 * hue) < 1.0) {{
            return temp2;
          }} else if ((3.0 * hue) < 2.0) {{
            return temp1 + ((temp2 - temp1) * ((2.0 / 3.0) - hue) * 6.0);
          }} else {{
            return temp1;
          }}
        }}
        vec4 modifySaturation(vec4 color, float saturationFactor, float lightnessFactor) {{
          // Convert RGB to HSL
          float minVal = min(min(color.r, color.g), color.b);
          float maxVal = max(max(color.r, color.g), color.b);
          float delta = maxVal - minVal;
  
          float h, s, l;
  
          l = (maxVal + minVal) / 2.0;
  
          if (delta == 0.0) {{
            h = 0.0;
            s = 0.0;
          }} else {{
            if (l < 0.5) {{
              s = delta / (maxVal + minVal);
            }} else {{
              s = delta / (2.0 - maxVal - minVal);
            }}
  
            float deltaR = (((maxVal - color.r) / 6.0) + (delta / 2.0)) / delta;
            float deltaG = (((maxVal - color.g) / 6.0) + (delta / 2.0)) / delta;
            float deltaB = (((maxVal - color.b) / 6.0) + (delta / 2.0)) / delta;
  
            if (color.r == maxVal) {{
              h = deltaB - deltaG;
            }} else if (color.g == maxVal) {{
              h = (1.0 / 3.0) + deltaR - deltaB;
            }} else if (color.b == maxVal) {{
              h = (2.0 / 3.0) + deltaG - deltaR;
            }}
  
            if (h < 0.0) {{
              h += 1.0;
            }} else if (h > 1.0) {{
              h -= 1.0;
            }}
          }}
  
          // Modify the saturation
          s *= saturationFactor;
          s = clamp(s, 0.0, 1.0);
  
          // Modify the lightness
          l *= lightnessFactor;
          l = clamp(l,0.0,1.0);
  
          // Convert HSL back to RGB
          if (s == 0.0) {{
            color.r = l;
            color.g = l;
            color.b = l;
          }} else {{
            float temp1, temp2;
  
            if (l < 0.5) {{
              temp2 = l * (1.0 + s);
            }} else {{
              temp2 = l + s - (l * s);
            }}
  
            temp1 = 2.0 * l - temp2;
  
            color.r = hueToRGB(temp1, temp2, h + (1.0 / 3.0));
            color.g = hueToRGB(temp1, temp2, h);
            color.b = hueToRGB(temp1, temp2, h - (1.0 / 3.0));
          }}
  
          return color;
        }}


        void main() {{
    
            vec3 v1 = position[1] - position[0];
            vec3 v2 = position[2] - position[0];
            vec3 faceNormal = normalize(cross(v1, v2));
    

            float slope_ratio= (abs(acos(faceNormal.z) / pi) * 180 - aspect_slopeMinAngle) / (aspect_slopeMaxAngle - aspect_slopeMinAngle);
    
    
            float initial_north_angle = radians(aspect_north);
            vec3 rotated_north = rotate(north, initial_north_angle);
            vec3 rotated_east = rotate(east, initial_north_angle);

            float aspect = atan(dot(faceNormal, rotated_east), dot(faceNormal, rotated_north));
            aspect = degrees(aspect);
    
            if (aspect < 0.0)
            aspect += 360.0;
    
            int index = int(aspect/360*100);
    
            if (aspect == 0.0)
                color = vec4(0.8,0.8,0.8,1);
            else if (aspect_overlayWithSlope<0.5f)
            {{
            color = aspect_colors[index];
            }}
            else 
            {{
               //color = vec4(slope_ratio,slope_ratio,slope_ratio,1);
            if (slope_ratio>0.6)
            color = modifySaturation(aspect_colors[index],1,1);
            else if (slope_ratio>0.4)
            color = modifySaturation(aspect_colors[index],0.7,1.05);
            else if (slope_ratio>0.2)
            color = modifySaturation(aspect_colors[index] ,0.4,1.1);
            else 
                color = modifySaturation(aspect_colors[index],0.1,1.15);
            }}     

            normalt = faceNormal;
            for (int i = 0; i < 3; i++)
            {{
                gl_Position = gl_in[i].gl_Position;
                EmitVertex();
            }}
        }}
";

        /// <summary>
        /// Shading uses only the first light direction and the world-space face normal, and abs
        /// lights both sides alike. RGB is reduced by intensity*0.75-0.25 while alpha is kept, so a
        /// face square to the light loses 0.5 and one edge-on to it gains 0.25. An aspect_shadow
        /// below 0.5 leaves the aspect color unshaded.
        /// </summary>
        public static string fragmentShader = $@"
#version 330

flat in vec4 color;
flat in vec3 normalt;

uniform vec3 _lightDirection[4];
uniform mat3 _worldToCameraNormal;
uniform float aspect_shadow = 1;

uniform float div;
uniform vec4 col;
in  vec3 vertexNormal;
out vec4 fragmentColor;

void main() {{

    vec3 l = normalize(_lightDirection[0]);
    vec3 camNormal = _worldToCameraNormal * normalt;
    float lightIntensity = abs(dot(l, normalt));

    vec4 shadeModifier = aspect_shadow > 0.5 ? vec4(vec3(lightIntensity * 0.75 - 0.25), 0.0) : vec4(0.0, 0.0, 0.0, 0.0); 

    fragmentColor = color -shadeModifier;
}}


        ";
    }

    /// <summary>
    /// A single draw emits only major or only minor lines, chosen by drawMajorOnly, so showing both
    /// takes two draws with that uniform changed. A level is major when round(z*multiplier) is a
    /// multiple of round(majorInterval*multiplier): with multiplier 100 and majorInterval 5, z = 10
    /// gives 1000 mod 500 = 0.
    /// </summary>
    internal class Contours
    {
        /// <summary>
        /// Positions leave this stage still in world space, raised by 0.01 in z so the lines sit
        /// just above the surface. The geometry stage needs world heights to find levels and
        /// applies _worldToClip itself.
        /// </summary>
        public static string vertexShader = $@"#version 330
layout(location = 0) in vec3 _meshVertex;
layout(location = 1) in vec3 _meshNormal;

out vec3 _normal;

void main() {{
    _normal = _meshNormal;
    vec3 offset = vec3(0.0, 0.0, 0.01);
    gl_Position = vec4(_meshVertex + offset, 1.0);
}}";
        /// <summary>
        /// computeIntersections lists, in rising height, where an edge crosses multiples of
        /// interval. For z from 3.2 to 7.9 with interval 2 it tries 2, 4 and 6, skips 2 as below
        /// the edge, and returns 4 and 6, with x and y interpolated from the edge's start even when
        /// start is the higher end. main assigns the edge lists to start, end and mid by comparing
        /// vertex 0's height with the others. drawContours then joins start[i] to end[i] from the
        /// bottom, and the rest of end to mid from the top, trying at most 35 and 15 segments.
        /// </summary>
        public static string geometryShader = $@"#version 330 core
layout (triangles) in;
layout (line_strip, max_vertices = 64) out;

uniform mat4 _worldToClip;
uniform vec4 minorColor;
uniform vec4 majorColor;

uniform float majorInterval;
uniform float interval;
uniform int multiplier = 100;
uniform float drawMajorOnly;

in vec3 _normal[];
out vec4 color;
out vec3 _positionT;
out vec3 _normalT;

int countAB;
int countBC;
int countCA;

float interpolate(float start, float end, float t){{
    return start + t * (end - start);
}}

vec3[100] computeIntersections(vec4 start, vec4 end, inout int counter){{
    vec3[100] points;
    counter = 0;
    
    float minValue = min(start.z, end.z);
    float maxValue = max(start.z, end.z);
    float startValue = minValue - mod(minValue, interval);
    float delta = maxValue - minValue;
    float nLevels = floor((maxValue - startValue) / interval);

    for(int i = 0; i <= nLevels; i++){{
        float value = startValue + (i * interval);
        if (value < minValue || value > maxValue)
            continue;
        float ratio = (value - minValue) / delta;
        if(start.z > end.z) ratio = 1 - ratio;
        vec3 point = vec3(interpolate(start.x, end.x, ratio), interpolate(start.y, end.y, ratio), value);
        points[counter] = point;
        counter++;
    }}
    return points;
}}

void drawContours(vec3 normalVector, vec3[100] start, vec3[100] end, vec3[100] mid, int startCount, int endCount, int midCount) {{
    _normalT = normalVector;

    for (int i = 0; i < 35; i++) {{
        if (i >= startCount) break;
        bool isMajor = mod(round(start[i].z * multiplier), round(majorInterval * multiplier)) == 0;
        if (drawMajorOnly > 0.5 && !isMajor) continue;
        if (drawMajorOnly < 0.5 && isMajor) continue;
        color = isMajor ? majorColor : minorColor;

        _positionT = vec3(start[i].x, start[i].y, start[i].z);
        gl_Position = _worldToClip * vec4(start[i], 1.0);
        EmitVertex();
        _positionT = vec3(end[i].x, end[i].y, end[i].z);
        gl_Position = _worldToClip * vec4(end[i], 1.0);
        EmitVertex();
        EndPrimitive();
    }}

    int count = endCount - startCount;
    for (int i = 0; i < 15; i++) {{
        if (i >= count) break;
        bool isMajor = mod(round(end[endCount - 1 - i].z * multiplier), round(majorInterval * multiplier)) == 0;
        if (drawMajorOnly > 0.5 && !isMajor) continue;
        if (drawMajorOnly < 0.5 && isMajor) continue;
        color = isMajor ? majorColor : minorColor;

        _positionT = vec3(end[endCount - 1 - i].x, end[endCount - 1 - i].y, end[endCount - 1 - i].z);
        gl_Position = _worldToClip * vec4(end[endCount - 1 - i], 1.0);
        EmitVertex();
        _positionT = vec3(mid[midCount - 1 - i].x, mid[midCount - 1 - i].y, mid[midCount - 1 - i].z);
        gl_Position = _worldToClip * vec4(mid[midCount - 1 - i], 1.0);
        EmitVertex();
        EndPrimitive();
    }}
}}

void main() {{    
    vec3[] AB = computeIntersections(gl_in[0].gl_Position, gl_in[1].gl_Position, countAB);
    vec3[] BC = computeIntersections(gl_in[1].gl_Position, gl_in[2].gl_Position, countBC);
    vec3[] CA = computeIntersections(gl_in[2].gl_Position, gl_in[0].gl_Position, countCA);
    
    if (gl_in[0].gl_Position.z < gl_in[1].gl_Position.z && gl_in[0].gl_Position.z < gl_in[2].gl_Position.z)
    {{
        if(countAB < countCA)
            drawContours(_normal[0], AB, CA, BC, countAB, countCA, countBC);
        else
            drawContours(_normal[0], CA, AB, BC, countCA, countAB, countBC);
    }} 
    else if (gl_in[0].gl_Position.z > gl_in[1].gl_Position.z && gl_in[0].gl_Position.z > gl_in[2].gl_Position.z)
    {{
        if(countAB < countCA)
            drawContours(_normal[0], BC, CA, AB, countBC, countCA, countAB);
        else
            drawContours(_normal[0], BC, AB, CA, countBC, countAB, countCA);
    }} 
    else if (gl_in[2].gl_Position.z > gl_in[0].gl_Position.z && gl_in[0].gl_Position.z > gl_in[1].gl_Position.z)
    {{
        drawContours(_normal[0], AB, BC, CA, countAB, countBC, countCA);
    }}
    else
    {{
        drawContours(_normal[0], CA, BC, AB, countCA, countBC, countAB);
    }}
}}";

        /// <summary>
        /// Writes the per-segment color chosen in the geometry stage unchanged; contour lines get
        /// no lighting.
        /// </summary>
        public static string fragmentShader = $@"#version 330 core
out vec4 FragColor;
in vec4 color;

void main()
{{
    FragColor = color;
}}";
    }
}
