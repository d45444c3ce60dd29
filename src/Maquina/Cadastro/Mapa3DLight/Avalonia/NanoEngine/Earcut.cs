namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// Triangulates a simple polygon, convex or concave, by ear clipping. The result holds three
/// indices into the input points per triangle.
/// </summary>
internal static class Earcut
{
    /// <summary>
    /// flatPoints holds x, y pairs. Only the outer ring is cut: with holeIndices it ends where the
    /// first hole starts. Fewer than three distinct points give no triangles.
    /// </summary>
    public static List<int> Tessellate(double[] flatPoints, int[] holeIndices = null)
    {
        List<int> triangles = new List<int>();
        int count = (holeIndices != null && holeIndices.Length > 0) ? holeIndices[0] : flatPoints.Length / 2;

        // Repeated points, such as a closing point equal to the first, would give empty ears.
        List<int> ring = new List<int>();
        for (int i = 0; i < count; i++)
        {
            if (ring.Count == 0 || !SamePoint(flatPoints, ring[^1], i))
                ring.Add(i);
        }

        while (ring.Count > 1 && SamePoint(flatPoints, ring[0], ring[^1]))
            ring.RemoveAt(ring.Count - 1);

        // Ears are tested for a left turn, so a clockwise ring is walked the other way.
        if (SignedArea(flatPoints, ring) < 0)
            ring.Reverse();

        int current = 0;
        int misses = 0;
        // A full turn without an ear means the ring is not simple; what is left stays uncut.
        while (ring.Count >= 3 && misses < ring.Count)
        {
            int prev = ring[(current + ring.Count - 1) % ring.Count];
            int ear = ring[current];
            int next = ring[(current + 1) % ring.Count];
            double turn = Cross(flatPoints, prev, ear, next);

            if (turn == 0 || (turn > 0 && IsEar(flatPoints, ring, prev, ear, next)))
            {
                // A collinear point adds no area, so it is dropped without a triangle.
                if (turn != 0)
                {
                    triangles.Add(prev);
                    triangles.Add(ear);
                    triangles.Add(next);
                }

                ring.RemoveAt(current);
                if (current >= ring.Count)
                    current = 0;
                misses = 0;
            }
            else
            {
                current = (current + 1) % ring.Count;
                misses++;
            }
        }

        return triangles;
    }

    /// <summary>
    /// No other point of the ring may lie inside the ear or on its edges.
    /// </summary>
    private static bool IsEar(double[] p, List<int> ring, int a, int b, int c)
    {
        foreach (int i in ring)
        {
            if (i == a || i == b || i == c)
                continue;

            if (SamePoint(p, i, a) || SamePoint(p, i, b) || SamePoint(p, i, c))
                continue;

            if (Cross(p, a, b, i) >= 0 && Cross(p, b, c, i) >= 0 && Cross(p, c, a, i) >= 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Twice the area of a, b, c; positive when the three turn left (counterclockwise).
    /// </summary>
    private static double Cross(double[] p, int a, int b, int c)
    {
        return (p[2 * b] - p[2 * a]) * (p[2 * c + 1] - p[2 * a + 1]) -
               (p[2 * b + 1] - p[2 * a + 1]) * (p[2 * c] - p[2 * a]);
    }

    private static double SignedArea(double[] p, List<int> ring)
    {
        double area = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            area += p[2 * ring[j]] * p[2 * ring[i] + 1] - p[2 * ring[i]] * p[2 * ring[j] + 1];
        return area / 2;
    }

    private static bool SamePoint(double[] p, int a, int b)
    {
        return p[2 * a] == p[2 * b] && p[2 * a + 1] == p[2 * b + 1];
    }
}
