/*
 * Models a 2D segment from A to B. It can be shifted by a vector, return its direction or a normal
 * rotated 90° counterclockwise, and be intersected with another segment (or the infinite lines
 * through both) using parametric cross products.
 */
using System;
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class LineSegment
{
    public Vector2 A;
    public Vector2 B;

    public LineSegment(Vector2 a, Vector2 b)
    {
        A = a; B = b;
    }

    public static LineSegment operator + (LineSegment l, Vector2 v) => new LineSegment(l.A + v, l.B + v);
    public static LineSegment operator - (LineSegment l, Vector2 v) => new LineSegment(l.A - v, l.B - v);

    public Vector2 Direction(bool normalized = true)
    {
        var d = this.B - this.A;
        return normalized ? Vector2.Normalize(d) : d;
    }

    public Vector2 Normal()
    {
        var d = Direction();
        return new Vector2(-d.Y, d.X);
    }

    /// <summary>
    /// Solves A + t*dir1 = other.A + s*dir2. For example, (0,0)-(2,0) against (1,-1)-(1,1) gives
    /// dir1 (2,0), dir2 (0,2), wplane (1,-1), planesAng 4, t 0.5 and s 0.5, so the point is (1,0).
    /// On failure the point is NaN.
    /// </summary>
    public bool Intersection(LineSegment lineSegment,out Vector2 intersectionPoint, bool infiniteLines)
    {
        var dir1 = this.Direction(false);
        var dir2 = lineSegment.Direction(false);

        var wplane = lineSegment.A - this.A;
        float plane_ang = Cross(wplane, dir1);
        float planesAng = Cross(dir1, dir2);

        // The threshold applies to the unnormalized cross product, so it depends on the segment
        // lengths. Parallel lines, collinear lines and zero-length segments all land here.
        if (MathF.Abs(planesAng) < 0.0001f)
        {
            intersectionPoint.X = float.NaN;
            intersectionPoint.Y = float.NaN;
            return false;
        }

        // s is the position along the argument segment and t the position along this one; with
        // infiniteLines false, both must lie in [0,1].
        float s = plane_ang / planesAng;
        float t = Cross(wplane, dir2) / planesAng;

        if (!infiniteLines)
        {
            if (t < 0.0f || t > 1.0f || s < 0.0f || s > 1.0f)
            {
                intersectionPoint.X = float.NaN;
                intersectionPoint.Y = float.NaN;
                return false;
            }
        }

        intersectionPoint = this.A + dir1 * t;
        return true;
    }

    private float Cross(Vector2 a, Vector2 b)
    {
        return a.X * b.Y - a.Y * b.X;
    }

}
