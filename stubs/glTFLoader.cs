// Stand-in for the glTFLoader package (not served here): reads a .gltf JSON file into the schema
// members that ResourceLoader.LoadModel reads, with glTF 2.0's defaults for absent fields.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace glTFLoader
{
    public static class Interface
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static Schema.Gltf LoadModel(string filePath)
        {
            // This stub reads the file only as JSON text. The real glTFLoader also loads binary
            // .glb files.
            return JsonSerializer.Deserialize<Schema.Gltf>(File.ReadAllText(filePath), options)!;
        }
    }
}

namespace glTFLoader.Schema
{
    public class Gltf
    {
        public Buffer[]? Buffers { get; set; }
        public BufferView[]? BufferViews { get; set; }
        public Accessor[]? Accessors { get; set; }
        public Material[]? Materials { get; set; }
        public Mesh[]? Meshes { get; set; }
        public Node[]? Nodes { get; set; }
        public Scene[]? Scenes { get; set; }
    }

    public class Buffer
    {
        public string? Uri { get; set; }
    }

    public class BufferView
    {
        public int Buffer { get; set; }
        public int ByteOffset { get; set; }
        public int ByteLength { get; set; }
        public int? ByteStride { get; set; }
    }

    public class Accessor
    {
        /// <summary>
        /// Only two component types are named here. The real schema also names the byte, short and
        /// float types.
        /// </summary>
        public enum ComponentTypeEnum
        {
            UNSIGNED_SHORT = 5123,
            UNSIGNED_INT = 5125
        }

        public enum TypeEnum
        {
            SCALAR,
            VEC2,
            VEC3,
            VEC4,
            MAT2,
            MAT3,
            MAT4
        }

        public int? BufferView { get; set; }
        public int ByteOffset { get; set; }
        public ComponentTypeEnum ComponentType { get; set; }
        public int Count { get; set; }
        public TypeEnum Type { get; set; }
    }

    public class Material
    {
        public MaterialPbrMetallicRoughness PbrMetallicRoughness { get; set; } = new();
    }

    public class MaterialPbrMetallicRoughness
    {
        public float[] BaseColorFactor { get; set; } = { 1, 1, 1, 1 };
        public float MetallicFactor { get; set; } = 1;
        public float RoughnessFactor { get; set; } = 1;
    }

    public class Mesh
    {
        public string? Name { get; set; }
        public MeshPrimitive[] Primitives { get; set; } = [];
    }

    public class MeshPrimitive
    {
        public Dictionary<string, int> Attributes { get; set; } = new();
        public int? Indices { get; set; }
        public int? Material { get; set; }
    }

    public class Node
    {
        public string? Name { get; set; }
        public int[]? Children { get; set; }
        public int? Mesh { get; set; }
        public float[] Translation { get; set; } = { 0, 0, 0 };
        public float[] Rotation { get; set; } = { 0, 0, 0, 1 };
        public float[] Scale { get; set; } = { 1, 1, 1 };
    }

    public class Scene
    {
        public string? Name { get; set; }
        public int[] Nodes { get; set; } = [];
    }
}
