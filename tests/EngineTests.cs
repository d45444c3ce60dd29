/*
 * GPU tests for the engine. Each test opens a plain map and runs its GL work inside the gl
 * callback of host.Frame. It then closes the host and asserts on the captured frame or on values
 * copied out to locals. Every texture, buffer, shader and font is created and disposed inside the
 * callback. The helpers at the end set up the 2D camera, make solid-colour textures and fill a
 * batch.
 */
using System.Numerics;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Xunit;
using Buffer = Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine.Buffer;

namespace Mapa3DLight.Tests;

/// <summary>
/// The engine's GPU side under the map and the overlay, run in the control's GL context after the
/// map has drawn; a 400 x 400 window shows one device pixel per unit of the 2D camera.
/// </summary>
[Collection("Window")]
public sealed class EngineTests
{
    private static readonly Vector4 Red = new Vector4(1, 0, 0, 1);
    private static readonly Vector4 Blue = new Vector4(0, 0, 1, 1);

    [Fact]
    public async Task TheRendererDrawsPastTheIndexRangeAndTheSlotCountOfOneBatch()
    {
        MapHost host = await MapTests.OpenPlainMap();
        List<Texture> textures = new List<Texture>();
        Frame frame = await host.Frame(gl: () =>
        {
            // With a 400 × 400 top-left camera, one unit is one device pixel.
            Begin();
            // 16384 quads fill the ushort index range; the next one must still be drawn.
            for (int i = 0; i < 16384; i++)
                Renderer2D.DrawRect(new Vector2(0, 0), new Vector2(1, 1), Blue);
            // 16384 quads of 4 vertices each use all 65536 ushort indices. This red 20..60 square
            // appears at (40, 40) only if drawing carries on past that limit.
            Renderer2D.DrawRect(new Vector2(20, 20), new Vector2(40, 40), Red);
            // Seventeen textures, one more than a batch has slots.
            for (int i = 0; i < 17; i++)
            {
                // Strip i covers x = 100 + 10i to 110 + 10i. Strip 0 (100..110) is blue, and strip
                // 16 (260..270), the seventeenth texture, is the only red one. The asserts probe
                // each of these strips.
                textures.Add(Solid(1, 1, i == 16 ? Red : Blue, TextureSampling.Hard()));
                Renderer2D.DrawRect(new Vector2(100 + 10 * i, 20), new Vector2(10, 40), new SubTexture(textures[i], Vector2.Zero, Vector2.One), Vector4.One);
            }

            Renderer2D.End();
            // The textures are disposed only after End.
            textures.ForEach(texture => texture.Dispose());
        });
        await host.Close();

        MapTests.AssertColor(Red, frame.At(40, 40));
        MapTests.AssertColor(Blue, frame.At(105, 40));
        MapTests.AssertColor(Red, frame.At(265, 40));
    }

    [Fact]
    public async Task TexturesShowWhatWasUploaded()
    {
        MapHost host = await MapTests.OpenPlainMap();
        Frame frame = await host.Frame(gl: () =>
        {
            // A 64 x 64 texture filled after it was made, drawn at 4 x 4, is read from its mipmaps.
            Texture filled = Solid(64, 64, Red, TextureSampling.Smooth());
            // RGB rows of 6 bytes: red at the bottom, blue on top.
            Texture rgb = new Texture(new ImageData
            {
                ImageFormat = ImageFormat.RGB,
                Width = 2,
                Height = 2,
                Data = new byte[] { 255, 0, 0, 255, 0, 0, 0, 0, 255, 0, 0, 255 }
            }, TextureSampling.Hard());
            Begin();
            // The 4 × 4 square spans 20..24, so (22, 22) is its centre.
            Renderer2D.DrawRect(new Vector2(20, 20), new Vector2(4, 4), new SubTexture(filled, Vector2.Zero, Vector2.One), Vector4.One);
            // The first 6-byte row is two red pixels and the second is two blue ones. At (150,
            // 120), in the square's first 50 rows, the test expects blue; at (150, 180), in its
            // last 50, it expects red.
            Renderer2D.DrawRect(new Vector2(100, 100), new Vector2(100, 100), new SubTexture(rgb, Vector2.Zero, Vector2.One), Vector4.One);
            Renderer2D.End();
            filled.Dispose();
            rgb.Dispose();
        });
        await host.Close();

        MapTests.AssertColor(Red, frame.At(22, 22));
        MapTests.AssertColor(Blue, frame.At(150, 120));
        MapTests.AssertColor(Red, frame.At(150, 180));
    }

    [Fact]
    public async Task APartialUploadReplacesOnlyItsOwnIndices()
    {
        MapHost host = await MapTests.OpenPlainMap();
        Frame frame = await host.Frame(gl: () =>
        {
            Shader shader = new Shader(ResourceLoader.LoadText("Assets/polygon.vs"), ResourceLoader.LoadText("Assets/polygon.fs"));
            Batch batch = new Batch(16, 16, new BufferLayout(
                new LayoutElement(Shader.DataType.Vector2f, "v_position"),
                new LayoutElement(Shader.DataType.Float, "v_sensor")), Primitive.Triangle);
            batch.SetShader(shader);
            // With an identity matrix, the vertex positions are clip coordinates.
            shader.SetMatrix4f("uv_projectionView", Matrix4x4.Identity);
            // Every assert below expects the neutral grey with count set to 0.
            shader.SetInteger("count", 0);
            // Two squares in clip space, left and right of the centre.
            float[] vertices =
            {
                -0.9f, -0.5f, 0, -0.1f, -0.5f, 0, -0.1f, 0.5f, 0, -0.9f, 0.5f, 0,
                0.1f, -0.5f, 0, 0.9f, -0.5f, 0, 0.9f, 0.5f, 0, 0.1f, 0.5f, 0
            };
            // First the right square's indices draw the left one again; the second upload mends
            // only them, from byte 12 on.
            Upload(batch, vertices, new ushort[] { 0, 1, 2, 2, 3, 0, 0, 1, 2, 2, 3, 0 });
            batch.SendToGPU();
            Upload(batch, vertices, new ushort[] { 0, 1, 2, 2, 3, 0, 4, 5, 6, 6, 7, 4 });
            // 24 floats make 96 vertex bytes. Indices from byte 12 for 12 bytes are ushorts 6..11,
            // the right square's six.
            batch.SendToGPU(0, (uint)vertices.Length * sizeof(float), 12, 12);
            batch.Draw();
            batch.Dispose();
            shader.Dispose();
        });
        await host.Close();

        Vector4 neutral = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
        // Clip x from -0.9 to -0.1 maps to pixels 20..180, and y from -0.5 to 0.5 maps to
        // 100..300. So (100, 200) lies in the left square, and (360, 260) and (240, 140) lie in
        // the right one, which is drawn only if the partial upload took effect.
        MapTests.AssertColor(neutral, frame.At(100, 200));
        MapTests.AssertColor(neutral, frame.At(360, 260));
        MapTests.AssertColor(neutral, frame.At(240, 140));
    }

    [Fact]
    public async Task BuffersCountTheirOwnElements()
    {
        MapHost host = await MapTests.OpenPlainMap();
        (uint indices, uint vertices) counts = default;
        await host.Frame(gl: () =>
        {
            // Sizes are in bytes: 12 bytes of ushort indices count 6.
            IndexBuffer indexBuffer = new IndexBuffer(12, Buffer.Type.DynamicDraw);
            VertexArray vertexArray = new VertexArray(Primitive.Triangle);
            // 36 bytes at 12 bytes per Vector3f vertex count 3. The 64-byte buffer below holds one
            // 4 × 4 float matrix.
            vertexArray.AddVertexBuffer(new VertexBuffer(3 * 12, Buffer.Type.DynamicDraw,
                new BufferLayout(new LayoutElement(Shader.DataType.Vector3f, "v_position"))));
            // A per-instance matrix buffer after the vertices leaves the vertex count alone.
            vertexArray.AddVertexBuffer(new VertexBuffer(64, Buffer.Type.DynamicDraw,
                new BufferLayout(new LayoutElement(Shader.DataType.Matrix4f, "v_model"))));
            counts = (indexBuffer.GetCount(), vertexArray.GetCount());
            indexBuffer.Dispose();
            vertexArray.Dispose();
        });
        await host.Close();

        Assert.Equal((6u, 3u), counts);
    }

    [Fact]
    public async Task TextOutsideTheAtlasIsMeasuredAsSpaces()
    {
        MapHost host = await MapTests.OpenPlainMap();
        (float plain, float other) widths = default;
        await host.Frame(gl: () =>
        {
            Font font = new Font(ResourceLoader.LoadFont("Assets/DejaVuSans.ttf", 16));
            // Both strings have four characters. The tab and é are expected to measure as the
            // spaces in the same positions.
            widths = (font.TextWidth("a b "), font.TextWidth("a\tb\u00e9"));
            font.Dispose();
        });
        await host.Close();

        // A positive width keeps the equality check below from passing as 0 == 0.
        Assert.True(widths.plain > 0);
        Assert.Equal(widths.plain, widths.other);
    }

    private static void Begin()
    {
        Renderer2D.Begin(new OrthographicCamera(400, 400, -1, 1, OrthographicCameraAnchor.TopLeft), Transform.Identity);
    }

    private static unsafe Texture Solid(uint width, uint height, Vector4 color, TextureSampling sampling)
    {
        Texture texture = new Texture(width, height, sampling);
        // The four RGBA bytes are packed into one uint in machine byte order, so they stay in R,
        // G, B, A order in memory when copied back. The byte count passed on is four per pixel.
        uint[] pixels = Enumerable.Repeat(BitConverter.ToUInt32(new[] { (byte)(color.X * 255), (byte)(color.Y * 255), (byte)(color.Z * 255), (byte)255 }), (int)(width * height)).ToArray();
        fixed (uint* data = pixels)
            texture.SetData(data, width * height * 4);
        return texture;
    }

    private static unsafe void Upload(Batch batch, float[] vertices, ushort[] indices)
    {
        // The batch is restarted before the vertex and index bytes are copied in; both sizes are
        // given in bytes.
        batch.Begin();
        fixed (float* v = vertices)
            batch.AddVertices(v, (uint)vertices.Length * sizeof(float));
        fixed (ushort* i = indices)
            batch.AddIndices(i, (uint)indices.Length * sizeof(ushort));
    }
}
