/*
 * Merges many small meshes into one vertex array and one index array. Each added mesh gets an ID
 * and its own copy of the data. Add, Replace and Remove only mark the merged arrays stale, and
 * GetVertices and GetIndices rebuild them on their next call. Both walk the meshes in the same
 * order, so the rebased indices point at the right vertices.
 */
using System.Numerics;
using Silk.NET.OpenGL;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal struct Geometry
{
	public UnsafeArray<float> Vertices;
	public UnsafeArray<ushort> Indices;

	public Geometry()
	{
		Vertices = null;
		Indices = null;
	}
}

internal sealed class GeometryList
{
	public GeometryList(BufferLayout bufferLayout)
	{
		vertexSize = bufferLayout.GetStride();
	}

	public uint Add(float[] vertices, ushort[] indices)
	{
		Geometry geometry = new Geometry();
		geometry.Vertices = new UnsafeArray<float>(vertices.Length);
		geometry.Indices = new UnsafeArray<ushort>(indices.Length);
		geometry.Vertices.AppendRange(vertices);
		geometry.Indices.AppendRange(indices);

		geometries.Add(lastID, geometry);
		recalculateVertices = true;
		recalculateIndices = true;

		// IDs start at 0 and count up, so an ID is not handed out again after Remove.
		return lastID++;
	}

	public void Replace(uint id, float[] vertices, ushort[] indices)
	{
		// Geometry is a struct, but its arrays are references, so clearing and refilling them
		// through this copy changes the stored mesh. An unknown ID throws KeyNotFoundException.
		Geometry geometry = geometries[id];
		geometry.Vertices.Clear(true);
		geometry.Indices.Clear(true);
		geometry.Vertices.AppendRange(vertices);
		geometry.Indices.AppendRange(indices);
		recalculateVertices = true;
		recalculateIndices = true;
	}
	
	public void Remove(uint id) {
		geometries.Remove(id);
		recalculateVertices = true;
		recalculateIndices = true;
	}

	public UnsafeArray<float> GetVertices()
	{
		if (recalculateVertices)
		{
			vertices.Clear(true);
			foreach (KeyValuePair<uint, Geometry> item in geometries)
			{
				// The slice keeps only the first Count elements of the backing array.
				if (item.Value.Vertices != null)
					vertices.AppendRange(item.Value.Vertices.GetArray()[..(int)item.Value.Vertices.Count]);
			}

			recalculateVertices = false;
		}
		return vertices;
	}

	public UnsafeArray<ushort> GetIndices()
	{
		ushort offset = 0;
		if (recalculateIndices)
		{
			indices.Clear(true);
			foreach (KeyValuePair<uint, Geometry> item in geometries)
			{
				// Each mesh's indices are shifted by the number of vertices in all meshes before
				// it. Count floats times 4 gives bytes, and dividing by the stride gives vertices.
				// With a 20-byte stride, a 15-float mesh adds 3 to the next mesh's indices.
				if (item.Value.Indices != null)
				{
					uint size = indices.Count;
					indices.AppendRange(item.Value.Indices.GetArray()[..(int)item.Value.Indices.Count]);
					for (uint i = size; i < indices.Count; i++)
						indices[i] += offset;

					// offset size
					if (item.Value.Vertices != null)
						offset += (ushort)(item.Value.Vertices.Count * 4 / vertexSize);
				
				}
			}
			
			recalculateIndices = false;
		}
		return indices;
	}

	private Dictionary<uint, Geometry> geometries = new Dictionary<uint, Geometry>();
	private uint lastID = 0;
	private uint vertexSize;

	private UnsafeArray<float> vertices = new UnsafeArray<float>(1024);
	private UnsafeArray<ushort> indices = new UnsafeArray<ushort>(1024);
	private bool recalculateVertices = true;
	private bool recalculateIndices = true;
}
