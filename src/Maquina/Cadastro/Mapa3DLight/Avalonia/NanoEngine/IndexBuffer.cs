/*
 * Wraps one OpenGL index buffer. The constructors create it and register it with GPUObjectManager,
 * Bind attaches it as the element array, SetData rewrites its contents, and Dispose deletes it
 * only once. The count of indices depends on ElementType at the moment the count is computed.
 */
using Avalonia.Controls.Platform;
using Silk.NET.OpenGL;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class IndexBuffer : IDisposable
{
	public DrawElementsType ElementType = DrawElementsType.UnsignedShort;

	public unsafe IndexBuffer(void* indices, uint size, Buffer.Type type)
	{    
        uint[] ids = new uint[1];
        GPUContext.GL.GenBuffers(1, ids);
		ibo = ids[0];
		// The upload goes through the ArrayBuffer target, so the element-array binding, which
		// belongs to the current vertex array object, stays unchanged.
		GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, ibo);
		GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, indices, Buffer.BufferType[(int)type]);

		// Count follows ElementType: 2 bytes per unsigned short index, 4 per unsigned int.
		count = size / IndexSize();
		GPUObjectManager.Alloc(GPUObjectType.IndexBuffer, ibo);
	}

	/// <summary>
	/// Reserves size bytes with no contents, ready for later SetData calls.
	/// </summary>
	public unsafe IndexBuffer(uint size, Buffer.Type type)
	{
		uint[] ids = new uint[1];
		GPUContext.GL.GenBuffers(1, ids);
		ibo = ids[0];
		GPUContext.GL.BindBuffer(BufferTargetARB.ArrayBuffer, ibo);
		GPUContext.GL.BufferData(BufferTargetARB.ArrayBuffer, size, null, Buffer.BufferType[(int)type]);

		count = size / IndexSize();
		GPUObjectManager.Alloc(GPUObjectType.IndexBuffer, ibo);
	}

	public void Dispose()
	{
		if (!dispose) {
			dispose = true;
			uint[] ids = { ibo };
			GPUContext.GL.DeleteBuffers(1, ids);
			// The tracker is keyed by thread, so Dispose has to run on the thread that created the
			// buffer.
			GPUObjectManager.Free(GPUObjectType.IndexBuffer, ibo);
		}
		
	}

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
		// An empty upload only sets the count to zero and leaves the old data on the GPU.
		if (size == 0) {
			count = 0;
		}
		else {
			GPUContext.GL.BindBuffer(BufferTargetARB.ElementArrayBuffer, ibo);
			// BufferSubData cannot grow the buffer, so size must fit in the bytes reserved at
			// construction. For example, 600 bytes of unsigned shorts give a count of 300.
			GPUContext.GL.BufferSubData(BufferTargetARB.ElementArrayBuffer, 0, size, data);
			count = size / IndexSize();
		}
	}

	public unsafe void SetData(void* data, uint size, int offset)
	{
		if (size == 0) {
			count = 0;
		}
		else {
			GPUContext.GL.BindBuffer(BufferTargetARB.ElementArrayBuffer, ibo);
			// This overload writes at a byte offset and leaves the count unchanged.
			GPUContext.GL.BufferSubData(BufferTargetARB.ElementArrayBuffer, offset, size, data);
		}
	}

	/// <summary>
	/// Indices are unsigned int or unsigned short.
	/// </summary>
	private uint IndexSize()
	{
		return ElementType == DrawElementsType.UnsignedInt ? 4u : 2u;
	}

	private uint ibo;        
	private uint count;
	private bool dispose;
}
