/*
 * Sorts meshes into square cells of side 2 × HalfSize on the x-y plane and keeps one growing
 * vertex array and one index array per cell. A whole mesh goes into the cell of its first vertex.
 * Add appends the indices unchanged. GetIndexOffset gives the count of vertices already in a cell,
 * which is the base for the indices of the next mesh placed there.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal sealed class HashGrid
{
	public HashGrid(BufferLayout bufferLayout)
	{
		vertexSize = bufferLayout.GetStride();
	}

	public float HalfSize => halfSize;

	public void Add(float[] vertices, ushort[] indices)
	{
		// Cells are centred on multiples of 200. For x = 150, floor(250 / 200) = 1; x = 99 gives
		// 0, and x = -101 gives -1.
		int x = (int)MathF.Floor((vertices[0] + halfSize) / (2f * halfSize));
		int y = (int)MathF.Floor((vertices[1] + halfSize) / (2f * halfSize));

		int v;
		int hash = HashCoordinate(x, y);
		if (cells.TryGetValue(hash, out v))
		{
			this.vertices[v].AppendRange(vertices);
			this.indices[v].AppendRange(indices);
			
		} else {
			
			// A new cell's arrays go at the same position in both lists, so one stored position
			// serves both.
			v = this.vertices.Count;
			this.vertices.Add(new UnsafeArray<float>(1024));
			this.vertices[v].AppendRange(vertices);			
			
			v = this.indices.Count;
			this.indices.Add(new UnsafeArray<ushort>(1024));
			this.indices[v].AppendRange(indices);

			cells[hash] = v;
		}
	}

	public ushort GetIndexOffset(float x, float y)
	{
		int xHash = (int)MathF.Floor((x + halfSize) / (2f * halfSize));
		int yHash = (int)MathF.Floor((y + halfSize) / (2f * halfSize));

		int t;
		int hash = HashCoordinate(xHash, yHash);
		if (cells.TryGetValue(hash, out t))
		{
			return (ushort)(vertices[t].GetSize() / vertexSize);
		
		} else return 0;
	}

	public bool Check(float x, float y)
	{
		int xHash = (int)MathF.Floor((x + halfSize) / (2f * halfSize));
		int yHash = (int)MathF.Floor((y + halfSize) / (2f * halfSize));

		return cells.ContainsKey(HashCoordinate(xHash, yHash));
	}

	public UnsafeArray<float> GetVertices(float x, float y)
	{
		int xHash = (int)MathF.Floor((x + halfSize) / (2f * halfSize));
		int yHash = (int)MathF.Floor((y + halfSize) / (2f * halfSize));

		// A point in an empty cell throws KeyNotFoundException here; Check tells whether the cell
		// exists.
		return vertices[cells[HashCoordinate(xHash, yHash)]];
	}

	public UnsafeArray<ushort> GetIndices(float x, float y)
	{
		int xHash = (int)MathF.Floor((x + halfSize) / (2f * halfSize));
		int yHash = (int)MathF.Floor((y + halfSize) / (2f * halfSize));

		return indices[cells[HashCoordinate(xHash, yHash)]];
	}

	private int HashCoordinate(int x, int y) {
		// Only the low 16 bits of each coordinate are kept, so -1 becomes 0xFFFF, and cells 65536
		// apart on an axis share a key.
		return (x & 0xFFFF) | ((y & 0xFFFF) << 16);
	}

	private uint vertexSize;
	private float halfSize = 100;
	private Dictionary<int, int> cells = new Dictionary<int, int>();
	private List<UnsafeArray<float>> vertices = new List<UnsafeArray<float>>();
	private List<UnsafeArray<ushort>> indices = new List<UnsafeArray<ushort>>();
}
