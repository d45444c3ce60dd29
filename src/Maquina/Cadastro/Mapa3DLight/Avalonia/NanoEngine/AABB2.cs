/*
 * A 2D axis-aligned box with fields set only by the constructor. Each Unite returns a new box that
 * spans this one and another box or point, and Size is max minus min. A box grown from
 * default(AABB2) always includes the origin.
 */
using System;
using System.Linq;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine
{
    using System.Numerics;

    public struct AABB2
    {
        Vector2 min;
        Vector2 max;

        public AABB2(Vector2 min, Vector2 max)
        {
            this.min = min;
            this.max = max;
        }


        public AABB2 Unite(AABB2 aabb)
        {
            return new AABB2(new Vector2(MathF.Min(min.X, aabb.min.X), MathF.Min(min.Y, aabb.min.Y)), new Vector2(MathF.Max(max.X, aabb.max.X), MathF.Max(max.Y, aabb.max.Y)));
        }

        public AABB2 Unite(Vector2 p)
        {
            return new AABB2(new Vector2(MathF.Min(min.X, p.X), MathF.Min(min.Y, p.Y)), new Vector2(MathF.Max(max.X, p.X), MathF.Max(max.Y, p.Y)));
        }

        public Vector2 Size()
        {
            return max - min;
        }
    }
}
