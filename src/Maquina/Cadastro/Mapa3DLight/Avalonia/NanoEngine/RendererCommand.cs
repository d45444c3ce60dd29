/*
 * Thin wrappers over the shared OpenGL context for render state and draw calls.
 * DefaultRenderContext sets a blended state with no depth test, and Draw chooses indexed or plain
 * drawing from what the vertex array holds. The remaining methods pass straight through to the
 * clear, depth and viewport calls.
 */
using System.Drawing;
using Silk.NET.OpenGL;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal sealed class RendererCommand
{
    /// <summary>
    /// Standard alpha blending (source alpha, one minus source alpha), with depth testing and face
    /// culling off, so overlapping quads blend in draw order whatever their winding.
    /// </summary>
    public static void DefaultRenderContext()
    {
        GPUContext.GL.Enable(EnableCap.Blend);
        GPUContext.GL.Disable(EnableCap.DepthTest);
        GPUContext.GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        GPUContext.GL.Disable(EnableCap.CullFace);
    }

    public static void Draw(VertexArray vertexArray)
    {
        // The count is the index count when an index buffer exists, and the vertex count
        // otherwise.
        var count = vertexArray.HasIndexBuffer() ? vertexArray.GetIndexBuffer()!.GetCount() : vertexArray.GetCount();
        Draw(vertexArray, count);
    }

    public static unsafe void Draw(VertexArray vertexArray, uint count)
    {
        // A zero count returns before anything is bound.
        if (count == 0) return;
        var indexBuffer = vertexArray.GetIndexBuffer();
        vertexArray.Bind();
        if (indexBuffer != null)
        {
            // A null offset starts drawing at the beginning of the bound index buffer.
            GPUContext.GL.DrawElements((PrimitiveType)vertexArray.GetPrimitive(), count, indexBuffer.ElementType, null);
        }
        else
        {
            GPUContext.GL.DrawArrays((PrimitiveType)vertexArray.GetPrimitive(), 0, count);
        }
    }

    /// <summary>
    /// Draws 3 × count vertices as triangles from whatever vertex array is currently bound, without
    /// binding one itself.
    /// </summary>
    public static void DispatchTriangles(uint count)
    {
        GPUContext.GL.DrawArrays(Silk.NET.OpenGL.PrimitiveType.Triangles, 0, 3 * count);
    }

    public static void ClearColor(float r, float g, float b, float a)
    {
        GPUContext.GL.ClearColor(r, g, b, a);
    }

    public static void Clear()
    {
        GPUContext.GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
    }

    /// <summary>
    /// Turns depth writes on or off; the depth test itself is switched by DepthTest.
    /// </summary>
    public static void DepthTestMask(bool depthTest)
    {
        GPUContext.GL.DepthMask(depthTest);
    }

    public static void DepthTest(bool depthTest)
    {
        if (depthTest)
        {
            GPUContext.GL.Enable(EnableCap.DepthTest);
        }
        else
        {
            GPUContext.GL.Disable(EnableCap.DepthTest);
        }
    }

    public static void Viewport(int x, int y, int width, int height)
    {
        GPUContext.GL.Viewport(new Rectangle(x, y, width, height));
    }
}
