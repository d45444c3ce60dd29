using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// Turns a polyline into a triangle list of the given thickness: one quad per segment, a round
/// wedge on the outer side of each joint and a half circle at each end.
/// </summary>
internal static class PolylineMesher
{
    internal enum JointStyle
    {
        ROUND
    }

    internal enum EndCapStyle
    {
        ROUND
    }

    /// <summary>
    /// Triangles per full circle of a round joint or cap.
    /// </summary>
    private const int CircleSteps = 16;

    /// <summary>
    /// Three vectors per triangle. Repeated points are skipped; fewer than two distinct points
    /// give an empty list.
    /// </summary>
    public static List<Vector2> Create(Vector2[] points, float thickness, JointStyle jointStyle, EndCapStyle endCapStyle)
    {
        List<Vector2> triangles = new List<Vector2>();
        float halfThickness = thickness / 2;

        List<LineSegment> segments = new List<LineSegment>();
        for (int i = 1; i < points.Length; i++)
        {
            if (points[i] != points[i - 1])
                segments.Add(new LineSegment(points[i - 1], points[i]));
        }

        if (segments.Count == 0)
            return triangles;

        foreach (LineSegment segment in segments)
        {
            Vector2 offset = segment.Normal() * halfThickness;
            LineSegment left = segment + offset;
            LineSegment right = segment - offset;
            triangles.AddRange([left.A, right.A, right.B, right.B, left.B, left.A]);
        }

        for (int i = 1; i < segments.Count; i++)
        {
            Vector2 d0 = segments[i - 1].Direction();
            Vector2 d1 = segments[i].Direction();
            float turn = MathF.Atan2(d0.X * d1.Y - d0.Y * d1.X, Vector2.Dot(d0, d1));
            // The gap opens on the outer side: the right edge on a left turn, the left on a right.
            Vector2 start = turn > 0 ? -segments[i - 1].Normal() : segments[i - 1].Normal();
            AddArc(triangles, segments[i].A, start, turn, halfThickness);
        }

        // Both caps sweep half a turn counterclockwise: from the left edge round the back at the
        // start, from the right edge round the front at the end.
        AddArc(triangles, segments[0].A, segments[0].Normal(), MathF.PI, halfThickness);
        AddArc(triangles, segments[^1].B, -segments[^1].Normal(), MathF.PI, halfThickness);

        return triangles;
    }

    /// <summary>
    /// Adds a fan around center from the unit direction start through angle radians.
    /// </summary>
    private static void AddArc(List<Vector2> triangles, Vector2 center, Vector2 start, float angle, float radius)
    {
        int steps = (int)MathF.Ceiling(MathF.Abs(angle) / (2 * MathF.PI) * CircleSteps);
        float startAngle = MathF.Atan2(start.Y, start.X);
        Vector2 previous = center + start * radius;
        for (int i = 1; i <= steps; i++)
        {
            float a = startAngle + angle * i / steps;
            Vector2 current = center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
            triangles.AddRange([center, previous, current]);
            previous = current;
        }
    }
}
