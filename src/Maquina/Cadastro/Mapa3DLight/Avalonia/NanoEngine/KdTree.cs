/*
 * Keeps polygon outlines in one flat float buffer and finds the ones near a position through a 2D
 * kd tree. Add expands each polygon's indexed vertices into consecutive x,y pairs. It then
 * registers a tree element holding the polygon's first indexed point, its buffer offset and its
 * vertex count. GetVerticesPolygons asks the tree for elements within the configured search
 * distance and copies each matching range into a fresh array.
 */
using Solribex.Mathematics.Infraestrutura.KDTree.Constrained.SinglePrecision;
using Solribex.Mathematics.Model.Geometry.SinglePrecision;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

sealed class KdTree : IDisposable
{

    private UnsafeArray<float> unsafeArray = new(4);
    
    private TreeNode2D<KdTreePolygonElement> kdTreePolygon = new(32);


    /// <summary>
    /// Vertices are interleaved x,y and indices must not be empty; indices [2,0] append
    /// vertices[4], vertices[5], vertices[0], vertices[1].
    /// </summary>
    public void Add(float[] vertices, ushort[] indices)
    {
        // The offset is counted in floats, so a lookup can add it straight to a buffer index.
        var firstVertexIndex = (uint)unsafeArray.Count;
        for (var i = 0; i < indices.Length; i++)
        {
            var index = 2 * indices[i];
            unsafeArray.Append(vertices[index]);
            unsafeArray.Append(vertices[index+1]);
        }
        var vertexCount = (uint)indices.Length;


        // kdTree add
        var firstPointIndex = 2 * indices[0];
        var kdTreePolygonElement = new KdTreePolygonElement(new Point2D(vertices[firstPointIndex], vertices[firstPointIndex + 1]), firstVertexIndex, vertexCount);
        kdTreePolygon.AddPoint(kdTreePolygonElement);
    }

    public void Dispose()
    {
        kdTreePolygon.Dispose();
    }

    public UnsafeArray<float> GetVerticesPolygons(System.Numerics.Vector2 position)
    {

        var verticesPolygon = new UnsafeArray<float>(4);
        var maxSearchDistance = Configurations.PolygonsMaxDistanceSearch;

        var nearestNeighbours = this.kdTreePolygon.NearestNeighbours(new Point2D(position.X, position.Y), maxSearchDistance);
        foreach (var neighbour in nearestNeighbours)
        {
            // Each vertex takes two floats: FirstVertex 6 with VertexCount 3 copies buffer entries
            // 6 through 11.
            var vertexCount = neighbour.Value.VertexCount * 2;
            var firstIndex = neighbour.Value.FirstVertex;
            for (uint i = 0; i < vertexCount; i++)
            {
                verticesPolygon.Append(unsafeArray[(int)(firstIndex + i)]);
            }
        }

        return verticesPolygon;
    }
}

sealed class KdTreePolygonElement : Point2DIndexable
{
    private uint firstVertex;
    private uint vertexCount;
    private Point2D pointIndex;

    public uint FirstVertex => firstVertex;

    public uint VertexCount => vertexCount;

    public KdTreePolygonElement(Point2D pointIndex, uint firstVertex, uint vertexCount)
    {
        this.pointIndex = pointIndex;
        this.firstVertex = firstVertex;
        this.vertexCount = vertexCount;
    }
}
