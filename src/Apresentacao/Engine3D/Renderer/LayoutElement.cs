/*
 * Describes one vertex attribute in a buffer layout: its shader data type, its name, its byte
 * size, its offset within a vertex and a normalized flag. The constructor fixes Size from the
 * type, while Offset stays zero here until it is assigned from outside. VertexArray reads both
 * values when it sets attribute pointers.
 */
namespace Solribex.Apresentacao.Engine3D.Renderer
{
    public class LayoutElement
    {
        public string Name;
        public Shader.DataType Type;
        public uint Size;
        public uint Offset;
        public bool Normalized;

        public LayoutElement(Shader.DataType type, string name, bool normalized = false)
        {
            Type = type;
            Name = name;
            Normalized = normalized;
            Size = GetSize();
        }

        /// <summary>
        /// Matrix types report their column length, 3 or 4, not 9 or 16, and VertexArray uses this
        /// value both as the number of attribute slots and as the components in each slot. None and
        /// unknown types give 0.
        /// </summary>
        public int GetComponentCount()
        {
            switch (Type)
            {
                case Shader.DataType.Float: return 1;
                case Shader.DataType.Vector2f: return 2;
                case Shader.DataType.Vector3f: return 3;
                case Shader.DataType.Vector4f: return 4;
                case Shader.DataType.Matrix3f: return 3;
                case Shader.DataType.Matrix4f: return 4;
                case Shader.DataType.Int: return 1;
                case Shader.DataType.Vector2i: return 2;
                case Shader.DataType.Vector3i: return 3;
                case Shader.DataType.Vector4i: return 4;
                case Shader.DataType.Bool: return 1;
            }
            return 0;
        }

        /// <summary>
        /// Sizes are four bytes per component, so Matrix3f is 9 × 4 = 36 bytes and Matrix4f is 16 ×
        /// 4 = 64 bytes. Bool takes a single byte, and None gives 0.
        /// </summary>
        public uint GetSize()
        {
            switch (Type)
            {
                case Shader.DataType.Float: return 4u;
                case Shader.DataType.Vector2f: return 8u;
                case Shader.DataType.Vector3f: return 12u;
                case Shader.DataType.Vector4f: return 16u;
                case Shader.DataType.Matrix3f: return 36u;
                case Shader.DataType.Matrix4f: return 64u;
                case Shader.DataType.Int: return 4u;
                case Shader.DataType.Vector2i: return 8u;
                case Shader.DataType.Vector3i: return 12u;
                case Shader.DataType.Vector4i: return 16u;
                case Shader.DataType.Bool: return 1u;
            }
            return 0;
        }
    }
}
