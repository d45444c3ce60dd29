/*
 * Pairs buffer usage names with Silk.NET OpenGL ES usage hints; the BufferType array lists hints
 * in the same order as the enum's first four members.
 */
using System;
using Silk.NET.OpenGLES;
using static Solribex.Apresentacao.Engine3D.Renderer.BufferLayout;

namespace Solribex.Apresentacao.Engine3D.Renderer;

public static class Buffer
{
    public enum Type
    {
        StaticDraw,
        DynamicDraw,
        StaticCopy,
        DynamicCopy,
        DynamicStorege
    }

    public static BufferUsageARB[] BufferType = new[]
    {
        BufferUsageARB.StaticDraw,
        BufferUsageARB.DynamicDraw,
        BufferUsageARB.StaticCopy,
        BufferUsageARB.DynamicCopy 
    }; 
}
