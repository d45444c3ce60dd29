/*
 * Stages vertex and index bytes in pinned CPU arrays, then uploads and draws them with one draw
 * call per flush. A caller sets the shader, calls Begin, adds vertices, indices and textures, and
 * ends with End. Flush uploads the data, binds up to 16 textures to units 0 to 15, draws and
 * begins again; it also runs when texture slots run out. All sizes and offsets are in bytes and
 * indices are 16-bit. Statistics keep adding up across flushes until ResetStatistics.
 */
using System;
using System.Diagnostics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine
{
    public struct BatchStatistics
    {
        public uint DrawCalls;
        public uint ObjectCount;
        public uint VertexCount;
        public uint IndexCount;

        /// <summary>
        /// Sum and scale act on each of the four counters separately.
        /// </summary>
        public static BatchStatistics operator +(BatchStatistics a, BatchStatistics b)
        {
            return new BatchStatistics()
            {
                DrawCalls = a.DrawCalls + b.DrawCalls,
                ObjectCount = a.ObjectCount + b.ObjectCount,
                VertexCount = a.VertexCount + b.VertexCount,
                IndexCount = a.IndexCount + b.IndexCount
            };
        }

        public static BatchStatistics operator *(BatchStatistics a, uint m)
        {
            return new BatchStatistics()
            {
                DrawCalls = a.DrawCalls * m,
                ObjectCount = a.ObjectCount * m,
                VertexCount = a.VertexCount * m,
                IndexCount = a.IndexCount * m
            };
        }
    }

    public class Batch : IDisposable
    {
        public Batch(uint vertexCount, uint indexCount, BufferLayout bufferLayout, Primitive primitive)
        {
            if (bufferLayout != null)
                vertexStride = bufferLayout.GetStride();

            // Limits are in bytes: a 20-byte stride and 1000 vertices give a maxVertexSize of
            // 20000 and a float array of 5000 entries. maxIndexSize allows indexCount ushort
            // indices.
            maxVertexSize = vertexCount * vertexStride;
            maxIndexSize = indexCount * 2;

            vertexBuffer = new VertexBuffer(vertexCount * vertexStride, Buffer.Type.DynamicDraw, bufferLayout);
            vertexArray = new VertexArray(primitive);
            vertexArray.AddVertexBuffer(vertexBuffer);

            if (indexCount != 0)
            {
                indexBuffer = new IndexBuffer(indexCount * 4, Buffer.Type.DynamicDraw);
                vertexArray.SetIndexBuffer(indexBuffer);

                indices = GC.AllocateArray<ushort>((int)indexCount, pinned: true);
            }

            vertices = GC.AllocateArray<float>((int)(vertexCount * (vertexStride / 4)), pinned: true);
            texturesSlots = new Texture[maxTextureSlots];
        }

        /// <summary>
        /// Builds a batch with no index buffer, so indices stay null. Draw then counts vertices as
        /// vertexSize / vertexStride.
        /// </summary>
        public Batch(uint vertexCount, BufferLayout bufferLayout, Primitive primitive)
        {
            if (bufferLayout != null)
                vertexStride = bufferLayout.GetStride();

            maxVertexSize = vertexCount * vertexStride;

            vertexBuffer = new VertexBuffer(vertexCount * vertexStride, Buffer.Type.DynamicDraw, bufferLayout);
            vertexArray = new VertexArray(primitive);
            vertexArray.AddVertexBuffer(vertexBuffer);

            vertices = GC.AllocateArray<float>((int)(vertexCount * (vertexStride / 4)), pinned: true);
            texturesSlots = new Texture[maxTextureSlots];
        }

        public void Dispose()
        {
            vertexBuffer.Dispose();
            indexBuffer?.Dispose();
            vertexArray.Dispose();
        }

        public unsafe void Begin()
        {
            // The pointers are kept after the fixed block ends; AddVertices and AddIndices write
            // through them, which is safe because the arrays live on the pinned heap.
            fixed (void* v = vertices)
            {
                vertexPtr = (byte*)v;
            }

            fixed (void* i = indices)
            {
                indexPtr = (byte*)i;
            }

            // Resets the byte counts and texture slots, so nothing staged before is kept.
            vertexSize = 0;
            indexSize = 0;

            currentTextureSlot = 0;
        }

        public void End()
        {
            Flush();
        }

        public void Draw()
        {
            shader?.Bind();
            // The index count is bytes over 2 and the vertex count is bytes over stride: 600 index
            // bytes draw 300 indices.
            RendererCommand.Draw(vertexArray, vertexArray.HasIndexBuffer() ? indexSize / 2: vertexSize / vertexStride);
        }

        public unsafe void SendToGPU()
        {
            vertexArray.Bind();

            if (indexSize != 0)
            {
                fixed (void* i = indices)
                {
                    indexBuffer?.SetData(i, indexSize);
                }
            }

            fixed (void* v = vertices)
            {
                vertexBuffer.SetData(v, vertexSize);
            }
        }

        public unsafe void SendToGPU(int vertexOffset, uint vertexSize, int indexOffset, uint indexSize)
        {
            vertexArray.Bind();

            if (indexSize != 0)
            {
                // Offsets are bytes; the ushort indices take 2 bytes each.
                fixed (void* i = &indices[indexOffset / 2])
                {
                    indexBuffer?.SetData(i, indexSize, indexOffset);

                }
            }

            // An offset of 40 bytes starts at vertices[10], since each float takes 4 bytes.
            fixed (void* v = &vertices[vertexOffset / 4])
            {
                vertexBuffer.SetData(v, vertexSize, vertexOffset);
            }
        }

        public void Flush()
        {
            // The order matters: upload, bind textures, draw, then Begin resets the pointers and
            // slots so the next batch starts empty.
            SendToGPU();

            for (uint i = 0; i < currentTextureSlot; i++)
            {
                texturesSlots[i].Bind(i);
            }

            Draw();
            Begin();

            statistics.DrawCalls++;
        }

        public uint GetIndexOffset()
        {
            // Returns the number of vertices staged so far, the base for the next object's
            // indices: three 4-vertex quads at a 20-byte stride give 240 / 20 = 12.
            return vertexSize / vertexStride;
        }

        public bool HasVertexSpace(uint size)
        {
            return vertexSize + size <= maxVertexSize;
        }

        public bool HasIndexSpace(uint size)
        {
            return indexSize + size <= maxIndexSize;
        }

        public bool HasSpace(uint vertexSize, uint indexSize)
        {
            // True only when both the vertex bytes and the index bytes fit.
            return !((this.vertexSize + vertexSize) > maxVertexSize || (this.indexSize + indexSize) > maxIndexSize);
        }

        public unsafe void AddVertices(void* data, uint size)
        {
            Debug.Assert(size < maxVertexSize, "Maximo de vertices atigido");

            // Copies size bytes to the vertex cursor and moves the cursor on; each call counts as
            // one object in the statistics.
            System.Buffer.MemoryCopy(data, vertexPtr, maxVertexSize, size);
            vertexPtr += size;
            vertexSize += size;

            statistics.ObjectCount += 1;
            statistics.VertexCount += size / vertexStride;
        }

        public unsafe void AddIndices(void* data, uint size)
        {
            Debug.Assert(size < maxIndexSize, "Maximo de indices atigido");

            System.Buffer.MemoryCopy(data, indexPtr, maxIndexSize, size);
            indexPtr += size;
            indexSize += size;

            // IndexCount grows by the number of 16-bit indices, size / 2.
            statistics.IndexCount += size / 2;
        }

        public int AddTexture(Texture texture)
        {
            // Returns the texture's slot. A slot whose texture has the same GetID() is reused, and
            // null gives -1.
            if (texture == null)
                return -1;

            int found = FindTexture(texture);

            if (found == -1)
            {
                // With every slot taken, what is batched so far is drawn first, and the new
                // texture starts the next batch.
                if (currentTextureSlot == texturesSlots.Length)
                    Flush();

                texturesSlots[currentTextureSlot++] = texture;
                return (int)(currentTextureSlot - 1);
            }

            return found;
        }

        public void SetShader(Shader shader)
        {
            // A null shader leaves the current one in place.
            if (shader == null)
                return;

            this.shader = shader;

            // Sampler uniform i is bound to texture unit i, for maxTextureSlots units (16).
            int[] indices = new int[maxTextureSlots];
            for (uint i = 0; i < maxTextureSlots; i++)
            {
                indices[i] = (int)i;
            }

            shader.Bind();
            shader.SetIntArray("uf_textures", indices, maxTextureSlots);
        }

        public void ResetStatistics()
        {
            // Flush and Begin never clear the statistics; only this method does.
            statistics.DrawCalls = 0;
            statistics.ObjectCount = 0;
            statistics.VertexCount = 0;
            statistics.IndexCount = 0;
        }

        public BatchStatistics GetStatistics()
        {
            return statistics;
        }

        public void Close()
        {
            // Replaces the staging vertex array with an empty one and forces a collection; the GPU
            // buffers remain until Dispose.
            vertices = Array.Empty<float>();
            GC.Collect();
        }
   
        private int FindTexture(Texture texture)
        {
            for (int i = 0; i < currentTextureSlot; i++)
            {
                if (texturesSlots[i].GetID() == texture.GetID())
                    return i;
            }

            return -1;
        }

        VertexBuffer vertexBuffer;
        IndexBuffer indexBuffer;
        VertexArray vertexArray;

        float[] vertices;
        ushort[] indices;

        /// <summary>
        /// Write cursors into the pinned arrays, set by Begin and moved on by each add.
        /// </summary>
        unsafe byte* vertexPtr;
        unsafe byte* indexPtr;

        /// <summary>
        /// Bytes staged since the last Begin.
        /// </summary>
        uint vertexSize;
        uint indexSize;

        uint maxVertexSize;
        uint maxIndexSize;
        uint vertexStride;

        /// <summary>
        /// Static, so every batch shares it; it also sets the length of the sampler index array in
        /// SetShader.
        /// </summary>
        static uint maxTextureSlots = 16;
        Texture[] texturesSlots;
        uint currentTextureSlot;

        Shader shader;
        BatchStatistics statistics;  
    }
}
