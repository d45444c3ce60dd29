/*
 * Turns a list of points into unique points plus one index per input point. It matches points by
 * exact equality and numbers them in the order they first appear. For example, A, B, A gives
 * points A, B and indices 0, 1, 0.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal sealed class Indexer
{
    public static (Vector2[] vertices, ushort[] indices) ToIndexed(List<Vector2> points)
    {
        List<Vector2> indexedPoints = new List<Vector2>();
        Dictionary<Vector2, ushort> map = new Dictionary<Vector2, ushort>();
        ushort[] indices = new ushort[points.Count];

        for (int i = 0; i < points.Count; i++)
        {
            Vector2 point = points[i];

            if (map.TryGetValue(point, out ushort index))
            {
                indices[i] = index;
                continue;
            }

            index = (ushort)indexedPoints.Count;
            indexedPoints.Add(point);
            map[point] = index;
            indices[i] = index;
        }

        return (indexedPoints.ToArray(), indices);
    }
}
