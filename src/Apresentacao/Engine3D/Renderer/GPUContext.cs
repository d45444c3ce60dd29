/*
 * Holds one process-wide GL handle and GL version, kept from the first SetGPUContext call, and
 * derives the GLSL version string for shaders from the stored profile.
 */
using System;
using Avalonia.OpenGL;
using Silk.NET.OpenGLES;

namespace Solribex.Apresentacao.Engine3D.Renderer;

public static class GPUContext
{
    private static GL? gl;
    private static GlVersion? glVersion;
    public static GL GL { get => gl; }

    public static void SetGPUContext(GL gl, GlVersion glVersion)
    {
        // Each field is set only while still empty, so later calls cannot replace it.
        if (GPUContext.gl == null)
            GPUContext.gl = gl;
        if (!GPUContext.glVersion.HasValue)
            GPUContext.glVersion = glVersion;
    }

    public static string GetGLSLVersion()
    {
        // Throws if SetGPUContext has not run, because glVersion is then null.
        if (glVersion!.Value.Type == GlProfileType.OpenGL)
        {
            return "330 core";
        }
        else
        {
            return "300 es";
        }
    }
}
