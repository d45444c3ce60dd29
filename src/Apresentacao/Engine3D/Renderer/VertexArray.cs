/*
 * Builds an OpenGL ES vertex array object from vertex buffers and an optional index buffer, and
 * supplies the primitive and the counts a draw call needs. AddVertexBuffer turns each
 * LayoutElement of a buffer's layout into one or more numbered attribute slots. The slot counter
 * runs on across buffers, so the order in which buffers are added fixes the shader locations. The
 * first buffer added sets the vertex count, and matrix attributes advance once per instance. The
 * array takes ownership: Dispose deletes the VAO and disposes every added vertex buffer and the
 * index buffer.
 */
using Silk.NET.OpenGLES;
using System;
using System.Collections.Generic;

namespace Solribex.Apresentacao.Engine3D.Renderer
{
    /// <summary>
    /// Drawing modes reported by GetPrimitive; the numbers 0 to 4 match GL's own POINTS, LINES,
    /// LINE_LOOP, LINE_STRIP and TRIANGLES values.
    /// </summary>
    public enum Primitive
    {
        Point = 0,
        Line = 1,
        LineLoop = 2,
        LineStrip = 3,
        Triangle = 4
    }

    public class VertexArray : IDisposable
    {
        private uint vao;
        /// <summary>
        /// Vertex count taken from the first buffer added; it stays 0 until a buffer is added.
        /// </summary>
        private uint count;
        /// <summary>
        /// Next free attribute location. It is never reset, so a second buffer's attributes
        /// continue after the first buffer's, for example locations 0 and 1 and then 2 to 5 for a
        /// Matrix4f.
        /// </summary>
        private uint vertexBufferIndex;
        private Primitive primitive;
        private List<VertexBuffer> vertexBuffers;
        private IndexBuffer indexBuffer;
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

            GPUObjectManager.Alloc(GPUObjectType.VertexArray, vao);
        }

        /// <summary>
        /// Each added buffer and the index buffer are disposed here, so a buffer shared with
        /// another vertex array is deleted for both. The flag makes repeat calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                uint[] vaos = new uint[] { vao };
                GPUContext.GL.DeleteVertexArrays(1, vaos);
                foreach (VertexBuffer vertexBuffer in vertexBuffers)
                {
                    vertexBuffer.Dispose();
                }
                indexBuffer?.Dispose();

                GPUObjectManager.Free(GPUObjectType.VertexArray, vao);
            }
        }

        public void Bind()
        {
            GPUContext.GL.BindVertexArray(vao);
        }

        public void Unbind()
        {
            GPUContext.GL.BindVertexArray(0);
        }

        /// <summary>
        /// The VAO is bound first and then the buffer, because each attribute pointer records the
        /// array buffer bound at that moment and is stored in the bound VAO. A null buffer is
        /// ignored and changes nothing.
        /// </summary>
        public unsafe void AddVertexBuffer(VertexBuffer vertexBuffer)
        {
            if (vertexBuffer == null)
            {
                return;
            }

            GPUContext.GL.BindVertexArray(vao);
            vertexBuffer.Bind();

            BufferLayout layout = vertexBuffer.GetLayout();
            foreach (LayoutElement element in layout.Elements())
            {
                Shader.DataType type = element.Type;

                switch (type)
                {
                    // Float types go through VertexAttribPointer, which hands the shader floats
                    // and passes the element's Normalized flag along.
                    case Shader.DataType.Float:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        // The element's byte offset within a vertex is passed in pointer form, as
                        // GL expects while a buffer is bound.
                        void* offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            element.Normalized ? true : false, layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    case Shader.DataType.Vector2f:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            element.Normalized ? true : false, layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    case Shader.DataType.Vector3f:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            element.Normalized ? true : false, layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    case Shader.DataType.Vector4f:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            element.Normalized ? true : false, layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    // Integer types and Bool use VertexAttribIPointer, so the shader receives ints
                    // without conversion and no normalized flag applies.
                    case Shader.DataType.Int:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribIPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    case Shader.DataType.Vector2i:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribIPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    case Shader.DataType.Vector3i:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribIPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    case Shader.DataType.Vector4i:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribIPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    case Shader.DataType.Bool:
                        GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                        offset = (void*)(uint)element.Offset;
                        GPUContext.GL.VertexAttribIPointer(vertexBufferIndex, element.GetComponentCount(), ShaderTypeToOpenGLType(element.Type),
                            layout.GetStride(), offset);
                        vertexBufferIndex++;
                        break;
                    // A Matrix3f takes one slot per column: 3 slots of 3 floats each, 12 bytes
                    // apart.
                    case Shader.DataType.Matrix3f:
                        int iterations3f = element.GetComponentCount();
                        for (int i = 0; i < iterations3f; ++i)
                        {
                            GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                            offset = (void*)(uint)(element.Offset + (sizeof(float) * iterations3f * i));
                            GPUContext.GL.VertexAttribPointer(vertexBufferIndex, iterations3f, ShaderTypeToOpenGLType(element.Type),
                                element.Normalized ? true : false, layout.GetStride(), offset);
                            // A divisor of 1 advances the column once per instance instead of once
                            // per vertex; only matrix columns get a divisor here.
                            GPUContext.GL.VertexAttribDivisor(vertexBufferIndex, 1);
                            vertexBufferIndex++;
                        }
                        break;
                    // For a Matrix4f at offset 32, the columns start at 32, 48, 64 and 80, each a
                    // 4-float slot that advances per instance.
                    case Shader.DataType.Matrix4f:
                        int iterations4f = element.GetComponentCount();
                        for (int i = 0; i < iterations4f; ++i)
                        {
                            GPUContext.GL.EnableVertexAttribArray(vertexBufferIndex);
                            offset = (void*)(uint)(element.Offset + (sizeof(float) * iterations4f * i));
                            GPUContext.GL.VertexAttribPointer(vertexBufferIndex, iterations4f, ShaderTypeToOpenGLType(element.Type),
                                element.Normalized ? true : false, layout.GetStride(), offset);
                            GPUContext.GL.VertexAttribDivisor(vertexBufferIndex, 1);
                            vertexBufferIndex++;
                        }
                        break;
                }
            }

            // The vertex count comes from the first buffer, the per-vertex one; a later one, such
            // as per-instance matrices, leaves it. A 480-byte buffer with a 24-byte stride gives 20
            // vertices.
            if (vertexBuffers.Count == 0)
            {
                count = vertexBuffer.GetSize() / layout.GetStride();
            }
            vertexBuffers.Add(vertexBuffer);
        }

        /// <summary>
        /// The VAO is bound first so that it records the element buffer binding, and the array then
        /// owns the buffer and disposes it. A null argument keeps any buffer already set.
        /// </summary>
        public void SetIndexBuffer(IndexBuffer indexBuffer)
        {
            if (indexBuffer == null)
            {
                return;
            }

            GPUContext.GL.BindVertexArray(vao);
            indexBuffer.Bind();
            this.indexBuffer = indexBuffer;
        }

        public bool HasIndexBuffer()
        {
            return indexBuffer != null;
        }

        public IndexBuffer GetIndexBuffer()
        {
            return indexBuffer;
        }

        /// <summary>
        /// Returns buffers in the order they were added; an index outside the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public VertexBuffer GetVertexBuffer(int index)
        {
            return vertexBuffers[index];
        }

        public uint GetCount()
        {
            return count;
        }

        public Primitive GetPrimitive()
        {
            return primitive;
        }

        /// <summary>
        /// Maps every float-based type, matrices included, to Float, and every integer type and
        /// Bool to Int. None and unknown types give 0.
        /// </summary>
        private VertexAttribPointerType ShaderTypeToOpenGLType(Shader.DataType type)
        {
            switch (type)
            {
                case Shader.DataType.Float: return VertexAttribPointerType.Float;
                case Shader.DataType.Vector2f: return VertexAttribPointerType.Float;
                case Shader.DataType.Vector3f: return VertexAttribPointerType.Float;
                case Shader.DataType.Vector4f: return VertexAttribPointerType.Float;
                case Shader.DataType.Matrix3f: return VertexAttribPointerType.Float;
                case Shader.DataType.Matrix4f: return VertexAttribPointerType.Float;
                case Shader.DataType.Int: return VertexAttribPointerType.Int;
                case Shader.DataType.Vector2i: return VertexAttribPointerType.Int;
                case Shader.DataType.Vector3i: return VertexAttribPointerType.Int;
                case Shader.DataType.Vector4i: return VertexAttribPointerType.Int;
                case Shader.DataType.Bool: return VertexAttribPointerType.Int;
                default:
                    break;
            }
            return 0;
        }
    }
}
