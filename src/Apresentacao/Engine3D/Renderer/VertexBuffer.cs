/*
 * Wraps one OpenGL ES array buffer together with the BufferLayout that describes its vertices. The
 * byte size given at construction is kept, and VertexArray divides it by the layout stride to get
 * its vertex count. Later SetData calls write into the existing storage and change neither that
 * size nor the count. Bind targets the array buffer slot that attribute pointers read from.
 */
using Silk.NET.OpenGLES;
using System;

namespace Solribex.Apresentacao.Engine3D.Renderer
{
    public class VertexBuffer : IDisposable
    {
        private uint vbo;
        private uint size;
        private BufferLayout layout;
        private bool dispose = false;

        public unsafe VertexBuffer(void* vertices, uint size, Renderer.Buffer.Type type, BufferLayout layout)
        {
            uint[] vbos = new uint[1];
            GPUContext.GL.GenBuffers(1, vbos);
            vbo = vbos[0];

            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
            GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, vertices, Renderer.Buffer.BufferType[(int)type]);

            this.size = size;
            this.layout = layout;

            GPUObjectManager.Alloc(GPUObjectType.VertexBuffer, vbo);
        }

        /// <summary>
        /// Reserves size bytes with undefined contents, for data streamed in later through SetData.
        /// </summary>
        public unsafe VertexBuffer(uint size, Renderer.Buffer.Type type, BufferLayout layout)
        {
            uint[] vbos = new uint[1];
            GPUContext.GL.GenBuffers(1, vbos);
            vbo = vbos[0];

            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
            GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, null, Renderer.Buffer.BufferType[(int)type]);

            this.size = size;
            this.layout = layout;

            GPUObjectManager.Alloc(GPUObjectType.VertexBuffer, vbo);
        }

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

        public void Bind()
        {
            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        }

        public void Unbind()
        {
            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, 0);
        }

        /// <summary>
        /// A new layout affects only vertex arrays that add this buffer afterwards; attribute
        /// pointers already set keep the old layout.
        /// </summary>
        public void SetLayout(BufferLayout layout)
        {
            this.layout = layout;
        }

        public uint GetID()
        {
            return vbo;
        }

        public BufferLayout GetLayout()
        {
            return layout;
        }
        public uint GetSize()
        {
            return size;
        }

        public unsafe void SetData(void* data, uint size)
        {
            // A zero-size call is skipped entirely, and the buffer keeps its previous contents.
            if (size == 0)
            {
                return;
            }

            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
            GPUContext.GL.BufferSubData(BufferTargetARB.ArrayBuffer, 0, size, data);
        }

        /// <summary>
        /// Writes size bytes starting at a byte offset. Offset plus size must stay within the size
        /// reserved at construction, or GL rejects the write.
        /// </summary>
        public unsafe void SetData(void* data, uint size, int offset)
        {
            GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
            GPUContext.GL.BufferSubData(BufferTargetARB.ArrayBuffer, offset, size, data);
        }
    }
}
