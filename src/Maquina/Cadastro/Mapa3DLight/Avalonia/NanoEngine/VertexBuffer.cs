/*
 * Owns one OpenGL array buffer plus its byte size and the BufferLayout that VertexArray reads when
 * setting up attributes. Both constructors create and bind the buffer, allocate size bytes with
 * the usage hint Buffer.BufferType[(int)type], and register it with GPUObjectManager. SetData
 * overwrites part of that storage without changing the stored size.
 */
using Silk.NET.OpenGL;
using static Silk.NET.OpenGL.GLOverloads;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class VertexBuffer : IDisposable
{
    private uint vbo;

    private uint size;

    private BufferLayout layout;

    private bool dispose = false;

    public unsafe VertexBuffer(void* vertices, uint size, Buffer.Type type, BufferLayout layout)
    {
        uint[] vbos = new uint[1];
        GPUContext.GL.GenBuffers(1, vbos);
        vbo = vbos[0];
        GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, vertices, Buffer.BufferType[(int)type]);
        this.size = size;
        this.layout = layout;
        
        GPUObjectManager.Alloc(GPUObjectType.VertexBuffer, vbo);
    }

    /// <summary>
    /// Reserves size bytes with undefined contents, to be filled later through SetData.
    /// </summary>
    public unsafe VertexBuffer(uint size, Buffer.Type type, BufferLayout layout)
    {
        uint[] vbos = new uint[1];
        GPUContext.GL.GenBuffers(1, vbos);
        vbo = vbos[0];
        GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, null, Buffer.BufferType[(int)type]);
        this.size = size;
        this.layout = layout;
        
        GPUObjectManager.Alloc(GPUObjectType.VertexBuffer, vbo);
    }

    /// <summary>
    /// The flag makes any later call do nothing, so the owner and VertexArray's Dispose can both
    /// call it.
    /// </summary>
    public void Dispose()
    {
        if (!dispose)
        {
            dispose = true;

            uint[] vbos = new uint[] { vbo }; 
            GPUContext.GL.DeleteBuffers(1, vbos);
            
            GPUObjectManager.Free(GPUObjectType.VertexBuffer, vbo);
        }
    }

    public void Bind() { GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo); }

    public void Unbind() { GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, 0); }

    /// <summary>
    /// A new layout does not change attributes that a VertexArray has already set up from the old
    /// one.
    /// </summary>
    public void SetLayout(BufferLayout layout) { this.layout = layout; }

    public uint GetID() { return vbo; }
    
    public BufferLayout GetLayout() { return layout; }

    public uint GetSize() { return size; }

    /// <summary>
    /// Writes size bytes starting at offset 0, and a zero size returns before binding; the data
    /// must fit within the allocated size, which never grows.
    /// </summary>
    public unsafe void SetData(void* data, uint size)
    {
        if (size == 0)
            return;

        GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        GPUContext.GL.BufferSubData(BufferTargetARB.ArrayBuffer, 0, size, data);
    }

    /// <summary>
    /// Offset is in bytes; this overload has no zero-size check and leaves the buffer bound.
    /// </summary>
    public unsafe void SetData(void* data, uint size, int offset)
    {
        GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        GPUContext.GL.BufferSubData(BufferTargetARB.ArrayBuffer, offset, size, data);
    }
}
