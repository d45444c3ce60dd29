/*
 * Wraps one OpenGL ES buffer of 32-bit indices. A constructor creates it and either fills it or
 * reserves it, Bind attaches it as the element array, and SetData overwrites part or all of it.
 * The index count is the byte size divided by four, so a 24-byte upload gives 6 indices, and
 * GetCount reports it for drawing. Each handle goes to GPUObjectManager.Alloc when it is created
 * and to Free when it is disposed.
 */
using Silk.NET.OpenGLES;
using System;

namespace Solribex.Apresentacao.Engine3D.Renderer
{
    public class IndexBuffer : IDisposable
    {
        private uint ibo;
        private uint count;
        /// <summary>
        /// Guards Dispose so the buffer is deleted and freed only once, even when both the owning
        /// VertexArray and a caller dispose it.
        /// </summary>
        private bool dispose = false;

        public unsafe IndexBuffer(void* indices, uint size, Renderer.Buffer.Type type)
        {
            uint[] ibos = new uint[1];
            GPUContext.GL.GenBuffers(1, ibos);
            ibo = ibos[0];

            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, ibo);
            GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, indices, Renderer.Buffer.BufferType[(int)type]);

            count = size / 4u;

            GPUObjectManager.Alloc(GPUObjectType.IndexBuffer, ibo);
        }

        /// <summary>
        /// Reserves size bytes with undefined contents, yet the count already reflects the full
        /// capacity until a SetData call replaces it.
        /// </summary>
        public unsafe IndexBuffer(uint size, Renderer.Buffer.Type type)
        {
            uint[] ibos = new uint[1];
            GPUContext.GL.GenBuffers(1, ibos);
            ibo = ibos[0];

            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, ibo);
            GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, null, Renderer.Buffer.BufferType[(int)type]);

            count = size / 4u;

            GPUObjectManager.Alloc(GPUObjectType.IndexBuffer, ibo);
        }

        public void Dispose()
        {
            if (!dispose)
            {
                dispose = true;
                uint[] ibos = new uint[] { ibo };
                GPUContext.GL.DeleteBuffers(1, ibos);
                GPUObjectManager.Free(GPUObjectType.IndexBuffer, ibo);
            }
        }

        /// <summary>
        /// While a vertex array is bound, it records this element-array binding, which is why
        /// VertexArray.SetIndexBuffer binds its array first.
        /// </summary>
        public void Bind()
        {
            GPUContext.GL.BindBuffer(BufferTargetARB.ElementArrayBuffer, ibo);
        }

        public void Unbind()
        {
            GPUContext.GL.BindBuffer(BufferTargetARB.ElementArrayBuffer, 0);
        }

        public uint GetCount()
        {
            return count;
        }

        public unsafe void SetData(void* data, uint size)
        {
            // An empty upload sends nothing to the GPU but sets the count to zero, so a following
            // draw uses no indices.
            if (size == 0)
            {
                count = 0;
                return;
            }

            GPUContext.GL.BindBuffer(BufferTargetARB.ElementArrayBuffer, ibo);
            GPUContext.GL.BufferSubData(BufferTargetARB.ElementArrayBuffer, 0, size, data);
            count = size / 4u;
        }

        /// <summary>
        /// Writes size bytes at a byte offset and leaves count as it was, so the count from the
        /// last whole upload stays in force.
        /// </summary>
        public unsafe void SetData(void* data, uint size, int offset)
        {
            if (size == 0)
            {
                count = 0;
                return;
            }

            GPUContext.GL.BindBuffer(BufferTargetARB.ElementArrayBuffer, ibo);
            GPUContext.GL.BufferSubData(BufferTargetARB.ElementArrayBuffer, offset, size, data);
        }
    }
}
