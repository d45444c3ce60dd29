/*
 * Tests ResourceLoader against real files. Init with an assembly unpacks its embedded files so
 * that LoadText and LoadFont can read them by relative path. Images and glTF models are written by
 * WriteFile under TemporaryPath and loaded by a path relative to it. The glTF tests build a binary
 * buffer from typed arrays and check that the scene tree, parent links, transforms, per-primitive
 * meshes, strided attributes and material values come through.
 */
using System.Runtime.InteropServices;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Xunit;

namespace Mapa3DLight.Tests;

/// <summary>
/// Loading goes through the folder that Init unpacks embedded files into; the files made here are
/// written beside them.
/// </summary>
public sealed class ResourceLoaderTests
{
    /// <summary>
    /// The subfolder shared by every written file, which the load calls pass as their relative
    /// prefix.
    /// </summary>
    private static readonly string folder = "Mapa3DLight.Tests";

    [Fact]
    public void InitUnpacksEmbeddedFilesForLoadText()
    {
        // Init gets the test assembly, so this test's embedded data is what gets unpacked.
        ResourceLoader.Init(typeof(ResourceLoaderTests).Assembly);

        // Trim drops any line ending the embedded file may carry.
        Assert.Equal("embedded by the test project", ResourceLoader.LoadText("Data/embedded.txt").Trim());
    }

    [Fact]
    public void LoadFontReadsTheLibrarysFontMetrics()
    {
        // The library's assembly is passed so that its bundled font is unpacked.
        ResourceLoader.Init(typeof(Mapa3DLightComponent).Assembly);

        FontData font = ResourceLoader.LoadFont("Assets/DejaVuSans.ttf", 32);

        // At size 32 the line height must fall between 32 and 40, with the ascent above the
        // baseline positive and the descent below it negative.
        Assert.InRange(font.LineHeight, 32, 40);
        Assert.True(font.Ascent > 0 && font.Descent < 0 && font.Scale > 0);
        Assert.NotNull(font.Data);
    }

    [Fact]
    public void LoadImageDecodesToRgba()
    {
        // A 2 x 2 PNG: red, green / blue, half-transparent white.
        WriteFile("tiny.png", Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAE0lEQVR4nGP4z8DwHwyBNAg0AABJSQl4KKDbdwAAAABJRU5ErkJggg=="));

        ImageData image = ResourceLoader.LoadImage(Path.Combine(folder, "tiny.png"));

        Assert.Equal((2u, 2u, ImageFormat.RGBA), (image.Width, image.Height, image.ImageFormat));
        // Four bytes per pixel in row order, top row first: 2 x 2 x 4 = 16 bytes.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 128 }, image.Data);
    }

    [Fact]
    public void LoadModelReadsTheSceneTreeMeshAndMaterial()
    {
        float[] positions = { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        float[] normals = { 0, 0, 1, 0, 0, 1, 0, 0, 1 };
        ushort[] indices = { 0, 1, 2 };
        // Spreading the spans makes one byte array: 36 bytes of positions, 36 of normals at offset
        // 36 and 6 bytes of indices at 72, 78 bytes in all, which matches the buffer views.
        WriteFile("triangle.bin", [.. MemoryMarshal.AsBytes<float>(positions), .. MemoryMarshal.AsBytes<float>(normals), .. MemoryMarshal.AsBytes<ushort>(indices)]);
        WriteFile("triangle.gltf", System.Text.Encoding.UTF8.GetBytes("""
            {
              "scenes": [{ "name": "Scene", "nodes": [0] }],
              "nodes": [
                { "name": "Root", "translation": [1, 2, 3], "children": [1] },
                { "name": "Triangle", "mesh": 0 }
              ],
              "meshes": [{ "name": "Tri", "primitives": [{ "attributes": { "POSITION": 0, "NORMAL": 1 }, "indices": 2, "material": 0 }] }],
              "materials": [{ "pbrMetallicRoughness": { "baseColorFactor": [1, 0, 0, 1], "metallicFactor": 0.25 } }],
              "accessors": [
                { "bufferView": 0, "componentType": 5126, "count": 3, "type": "VEC3" },
                { "bufferView": 1, "componentType": 5126, "count": 3, "type": "VEC3" },
                { "bufferView": 2, "componentType": 5123, "count": 3, "type": "SCALAR" }
              ],
              "bufferViews": [
                { "buffer": 0, "byteOffset": 0, "byteLength": 36 },
                { "buffer": 0, "byteOffset": 36, "byteLength": 36 },
                { "buffer": 0, "byteOffset": 72, "byteLength": 6 }
              ],
              "buffers": [{ "uri": "triangle.bin", "byteLength": 78 }]
            }
            """));

        // The returned node is the scene itself, named from the scene entry, with its node list as
        // its children.
        NodeData scene = ResourceLoader.LoadModel(Path.Combine(folder, "triangle.gltf"));

        NodeData root = Assert.Single(scene.Children);
        NodeData triangle = Assert.Single(root.Children);
        Assert.Equal(("Scene", "Root", "Triangle"), (scene.Name, root.Name, triangle.Name));
        Assert.Same(root, triangle.Parent);
        // Root's translation becomes its transform position, while the child keeps its own default
        // transform.
        Assert.Equal(new System.Numerics.Vector3(1, 2, 3), root.Transform.Position);
        // Absent fields take glTF's defaults: no turn, unit scale, roughness 1.
        Assert.Equal(System.Numerics.Quaternion.Identity, triangle.Transform.Rotation);
        Assert.Equal(System.Numerics.Vector3.One, triangle.Transform.Scale);

        MeshData mesh = Assert.Single(triangle.Meshes);
        Assert.Equal("Tri", mesh.Name);
        Assert.Equal(new System.Numerics.Vector3(1, 0, 0), mesh.Vertices![1].Position);
        Assert.Equal(new System.Numerics.Vector3(0, 0, 1), mesh.Vertices[2].Normal);
        // The 16-bit indices come back widened to uint.
        Assert.Equal(new uint[] { 0, 1, 2 }, mesh.Indices);
        MaterialData material = Assert.Single(triangle.Materials);
        // baseColorFactor becomes Albedo and metallicFactor becomes Metallic.
        Assert.Equal((new System.Numerics.Vector4(1, 0, 0, 1), 0.25f, 1.0f), (material.Albedo, material.Metallic, material.Roughness));
    }

    [Fact]
    public void LoadModelReadsInterleavedAttributesAndLeavesAbsentNormalsZero()
    {
        // Position then normal for each vertex, 24 bytes apart, and the indices after them.
        float[] vertices = { 0, 0, 0, 0, 0, 1, 1, 0, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0 };
        ushort[] indices = { 0, 1, 2 };
        // The vertices take 18 floats, which is 72 bytes, so the indices start at 72 as the second
        // buffer view says.
        WriteFile("interleaved.bin", [.. MemoryMarshal.AsBytes<float>(vertices), .. MemoryMarshal.AsBytes<ushort>(indices)]);
        WriteFile("interleaved.gltf", System.Text.Encoding.UTF8.GetBytes("""
            {
              "scenes": [{ "nodes": [0] }],
              "nodes": [{ "name": "Triangle", "mesh": 0 }],
              "meshes": [{ "name": "Tri", "primitives": [
                { "attributes": { "POSITION": 0, "NORMAL": 1 }, "indices": 2, "material": 0 },
                { "attributes": { "POSITION": 0 }, "indices": 2, "material": 0 }
              ] }],
              "materials": [{}],
              "accessors": [
                { "bufferView": 0, "byteOffset": 0, "componentType": 5126, "count": 3, "type": "VEC3" },
                { "bufferView": 0, "byteOffset": 12, "componentType": 5126, "count": 3, "type": "VEC3" },
                { "bufferView": 1, "componentType": 5123, "count": 3, "type": "SCALAR" }
              ],
              "bufferViews": [
                { "buffer": 0, "byteOffset": 0, "byteLength": 72, "byteStride": 24 },
                { "buffer": 0, "byteOffset": 72, "byteLength": 6 }
              ],
              "buffers": [{ "uri": "interleaved.bin", "byteLength": 78 }]
            }
            """));

        // The scene has no name and is not checked here; Single takes its only child.
        NodeData triangle = Assert.Single(ResourceLoader.LoadModel(Path.Combine(folder, "interleaved.gltf")).Children);

        // Each primitive becomes its own MeshData, so two primitives give two meshes on one node.
        Assert.Equal(2, triangle.Meshes.Count);
        // With the 24-byte stride, vertex 1's position starts at float 6 and reads (1, 0, 0); read
        // as packed data it would start at float 3 and give (0, 0, 1).
        Assert.Equal(new System.Numerics.Vector3(1, 0, 0), triangle.Meshes[0].Vertices![1].Position);
        // The normal accessor's 12-byte offset plus 2 x 24 bytes lands on float 15 and reads (1,
        // 0, 0), where packed reading would give (0, 1, 0).
        Assert.Equal(new System.Numerics.Vector3(1, 0, 0), triangle.Meshes[0].Vertices![2].Normal);
        Assert.Equal(new System.Numerics.Vector3(0, 1, 0), triangle.Meshes[1].Vertices![2].Position);
        // The second primitive has no NORMAL attribute, so its normals stay zero, while its
        // positions come from the same accessor as the first.
        Assert.Equal(System.Numerics.Vector3.Zero, triangle.Meshes[1].Vertices![2].Normal);
    }

    private static void WriteFile(string name, byte[] data)
    {
        // Writes under TemporaryPath so the loader finds the file through the relative path that
        // the tests pass.
        string path = Path.Combine(ResourceLoader.TemporaryPath, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Missing folders are created first, and an existing file of the same name is overwritten.
        File.WriteAllBytes(path, data);
    }
}
