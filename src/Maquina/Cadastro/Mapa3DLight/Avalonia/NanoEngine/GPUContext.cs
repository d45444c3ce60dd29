/*
 * Keeps one GL handle and GL version for the whole process. SetGPUContext stores only the first
 * values it gets, so later calls leave them unchanged. GL and GetGLSLVersion expect it to have run
 * first.
 */
using System.Diagnostics;
using Avalonia.OpenGL;
using Silk.NET.OpenGL;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public static class GPUContext
{
    private static GL? gl;
    private static GlVersion? glVersion;

    public static GL GL => gl!;

    public static void SetGPUContext(GL gl, GlVersion glVersion) 
    {        
        if (GPUContext.gl == null) GPUContext.gl = gl;
        if (GPUContext.glVersion == null) GPUContext.glVersion = glVersion;
    }

    public static string GetGLSLVersion() 
    {
        // Desktop OpenGL gets GLSL 330 core, and every other profile is treated as OpenGL ES with
        // 300 es.
        if (glVersion!.Value.Type == GlProfileType.OpenGL) {
            Debug.Assert(glVersion!.Value.Major >= 3, "Platform not suports OpenGL 3+");
            return "330 core";
        } else {
            Debug.Assert(glVersion!.Value.Major >= 3, "Platform not suports OpenGL ES 3+");
            return "300 es";
        }     
    }
}
