/*
 * Enums naming sampler texture units, shader programs and shader stages for the OpenGL display
 * code, plus an interface that returns a delegate for a type argument.
 */
using System;

namespace OpenGL
{
    /// <summary>
    /// Values start at 1, so default(SamplerTextureUnit), which is 0, has no named member.
    /// </summary>
    internal enum SamplerTextureUnit
    {
        InitialColorBuffer = 1,
        InitialDepthBuffer = 2,
        BaseSampler = 3,
    }

    public enum ShaderName
    {
        Null,
        Shaded,
        Elevation,
        Slope,
        Contours,
        Aspect,
        Sunlight,
    }

    internal enum ShaderType
    {
        TransformFeedbackVertex,
        Vertex,
        Geometry,
        TessellationControl,
        TessellationEval,
        Fragment,
    }
}

namespace OpenGL.PlatformGL
{
    internal interface IPlatformGetProc
    {
        Delegate GetProc<T>();
    }
}
