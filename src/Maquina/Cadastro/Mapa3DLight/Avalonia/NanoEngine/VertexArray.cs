/*
 * Owns one OpenGL vertex array object together with the vertex buffers and index buffer attached
 * to it. AddVertexBuffer turns each buffer's layout into attribute pointers, numbering locations
 * in the order buffers and elements arrive. SetIndexBuffer records the element buffer inside the
 * VAO. GetCount and GetPrimitive report the vertex count and topology for drawing. Dispose deletes
 * the VAO and every attached buffer, so the attached buffers belong to this object.
 */
using Silk.NET.OpenGL;
using System.Diagnostics;
using static Silk.NET.OpenGL.GLOverloads;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class VertexArray : IDisposable
{
    private uint vao;
    /// <summary>
    /// Vertex count taken from the first buffer added; 0 until one is added.
    /// </summary>
    private uint count = 0;
    private IndexBuffer? indexBuffer;
    /// <summary>
    /// Next free attribute location, shared by all buffers: a first buffer with two elements takes
    /// locations 0 and 1, so a second buffer starts at 2.
    /// </summary>
    private uint vertexBufferIndex = 0;
    Primitive primitive;
    List<VertexBuffer> vertexBuffers;
    /// <summary>
    /// Makes a second Dispose call do nothing.
    /// </summary>
    private bool disposed = false;

    public VertexArray(Primitive primitive)
    {
        uint[] vaos = new uint[1];
        GPUContext.GL.GenVertexArrays(1, vaos);
        vao = vaos[0];
        this.primitive = primitive;
        vertexBuffers = new List<VertexBuffer>();
        count = 0;
        vertexBufferIndex = 0;

        // Checked in debug builds only; in release builds a zero name is still registered.
        Debug.Assert(vao != 0, "Invalid VAO...");

        GPUObjectManager.Alloc(GPUObjectType.VertexArray, vao);
    }

    public void Dispose()
    {
        if (!disposed)
        {
            disposed = true;
            uint[] vaos = new uint[] { vao };
            GPUContext.GL.DeleteVertexArrays(1, vaos);
            
            foreach (VertexBuffer vb in vertexBuffers)
                vb.Dispose();
            
            indexBuffer?.Dispose();

            GPUObjectManager.Free(GPUObjectType.VertexArray, vao);
        }
    }

    public void Bind() { GPUContext.GL.BindVertexArray(vao); }
    public void Unbind() { GPUContext.GL.BindVertexArray(0); }

    public unsafe void AddVertexBuffer(VertexBuffer vertexBuffer)
    {
        if (vertexBuffer == null)
            return;
        
        // The VAO must be bound so the pointers below are stored in it, and the buffer must be
        // bound because each pointer captures the current ArrayBuffer; both stay bound afterwards.
        GPUContext.GL.BindVertexArray(vao);
        vertexBuffer.Bind();

        var layout = vertexBuffer.GetLayout();
        foreach (var element in layout.Elements())
        {
            switch (element.Type)
            {
                case Shader.DataType.Float:
                case Shader.DataType.Vector2f:
                case Shader.DataType.Vector3f:
                case Shader.DataType.Vector4f:
                    // Float types go through VertexAttribPointer, so the shader reads floats,
                    // normalized if the element asks for it.
                    GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                    void* floatOffset = (void*)element.Offset;
                    GPUContext.GL.VertexAttribPointer(vertexBufferIndex,
                                                      element.GetComponentCount(),
                                                      ShaderTypeToOpenGLType(element.Type),
                                                      element.Normalized,
                                                      layout.GetStride(),
                                                      floatOffset);
                    vertexBufferIndex++;
                    break;

                case Shader.DataType.Int:
                case Shader.DataType.Vector2i:
                case Shader.DataType.Vector3i:
                case Shader.DataType.Vector4i:
                case Shader.DataType.Bool:
                    // Integer and bool types use VertexAttribIPointer, so the shader receives
                    // exact integers rather than converted floats.
                    GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                    void* intOffset = (void*)element.Offset;
                    GPUContext.GL.VertexAttribIPointer(vertexBufferIndex,
                                                       element.GetComponentCount(),
                                                       (VertexAttribIType)ShaderTypeToOpenGLType(element.Type),
                                                       layout.GetStride(),
                                                       intOffset);
                    vertexBufferIndex++;
                    break;

                case Shader.DataType.Matrix3f:
                case Shader.DataType.Matrix4f:
                    // A matrix takes count consecutive locations, each holding count floats; if
                    // GetComponentCount returns 4, the offsets are element.Offset plus 0, 16, 32
                    // and 48 bytes.
                    uint count = (uint)element.GetComponentCount();
                    for (uint i = 0; i < count; i++)
                    {
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        void* matrixOffset = (void*)(element.Offset + sizeof(float) * count * i);
                        GPUContext.GL.VertexAttribPointer(vertexBufferIndex,
                                                          (int)count,
                                                          ShaderTypeToOpenGLType(element.Type),
                                                          element.Normalized,
                                                          layout.GetStride(),
                                                          matrixOffset);
                        // Divisor 1 advances this attribute once per instance rather than once per
                        // vertex.
                        GPUContext.GL.VertexAttribDivisor(vertexBufferIndex, 1);
                        vertexBufferIndex++;
                    }
                    break;

                // Unknown types are skipped and take no attribute location.
                default:
                    Debug.WriteLine(false, "Shader.DataType não conhecido!");
                    break;
            }
        }

        // The count comes from the first buffer, the per-vertex one; a later one, such as
        // per-instance matrices, leaves it. For example, 480 bytes with a 24-byte stride gives 20
        // vertices.
        if (vertexBuffers.Count == 0)
            count = vertexBuffer.GetSize() / layout.GetStride();
        vertexBuffers.Add(vertexBuffer);
    }

    /// <summary>
    /// Binding the index buffer while the VAO is bound stores it in the VAO; a null argument is
    /// ignored and keeps any earlier buffer.
    /// </summary>
    public void SetIndexBuffer(IndexBuffer indexBuffer)
    {
        if (indexBuffer == null)
            return;
        
        GPUContext.GL.BindVertexArray(vao);
        indexBuffer.Bind();
        this.indexBuffer = indexBuffer;
    }

    public bool HasIndexBuffer() { return (indexBuffer != null); }

    public IndexBuffer GetIndexBuffer() { return indexBuffer; }
    public VertexBuffer GetVertexBuffer(int index) { return vertexBuffers[index]; }
    public uint GetCount() { return count; }
    public Primitive GetPrimitive() { return primitive; }

    /// <summary>
    /// The integer cases return Int, which the caller casts to VertexAttribIType; both enums use
    /// the same OpenGL constant.
    /// </summary>
    private VertexAttribPointerType ShaderTypeToOpenGLType(Shader.DataType type)
    {
        switch (type)
        {
            case Shader.DataType.Float:     return VertexAttribPointerType.Float;
            case Shader.DataType.Vector2f:  return VertexAttribPointerType.Float;
            case Shader.DataType.Vector3f:  return VertexAttribPointerType.Float;
            case Shader.DataType.Vector4f:  return VertexAttribPointerType.Float;
            case Shader.DataType.Matrix3f:  return VertexAttribPointerType.Float;
            case Shader.DataType.Matrix4f:  return VertexAttribPointerType.Float;
            case Shader.DataType.Int:       return VertexAttribPointerType.Int;
            case Shader.DataType.Vector2i:  return VertexAttribPointerType.Int;
            case Shader.DataType.Vector3i:  return VertexAttribPointerType.Int;
            case Shader.DataType.Vector4i:  return VertexAttribPointerType.Int;
            case Shader.DataType.Bool:      return VertexAttribPointerType.Int;
        }

        // An unknown type asserts in debug builds and returns 0.
        Debug.Assert(false, "Shader::DataType não conhecido!");
        return 0;
    }
}
