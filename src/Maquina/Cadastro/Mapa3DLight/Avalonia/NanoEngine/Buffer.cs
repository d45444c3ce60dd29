/*
 * Maps a Buffer.Type to its OpenGL usage by indexing BufferType with the enum value, so the first
 * four values equal their array positions.
 */
using Silk.NET.OpenGL;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine
{
    public static class Buffer
    {
        public static BufferUsageARB[] BufferType =
        {
            BufferUsageARB.StaticDraw,
            BufferUsageARB.DynamicDraw,
            BufferUsageARB.StaticCopy,
            BufferUsageARB.DynamicCopy,
        };

        public enum Type
        {
            StaticDraw = 0, DynamicDraw = 1, StaticCopy = 2, DynamicCopy = 3, DynamicStorege
        }
    }
}
