/*
 * Batches 2D quads and text into one GPU batch between Begin and End. Init builds a shared shader,
 * a vertex batch for up to 20000 rectangles and a 1x1 white texture. Begin binds the shader,
 * uploads the camera matrix and opens the batch. Each DrawRect writes four vertices and six
 * indices into static scratch arrays and appends them to the batch, and End closes it. DrawText
 * turns each character into a textured DrawRect from the font's glyph data. All state is static,
 * so Init must run before Begin, and Shutdown releases everything Init created.
 */
using System.Diagnostics;
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal sealed class Renderer2D
{
    /// <summary>
    /// One vertex as the batch's buffer layout reads it: position, RGBA color, texture coordinate
    /// and the id that AddTexture returned for the quad's texture. The field order must match the
    /// four layout elements declared in Init.
    /// </summary>
    private struct RectVertex
    {
        public Vector3 Position;
        public Vector4 Color;
        public Vector2 UV;
        public int TextureID;

        public RectVertex(Vector3 position, Vector4 color, Vector2 uv, int textureID)
        {
            Position = position;
            Color = color;
            UV = uv;
            TextureID = textureID;
        }
    }

    static bool initialized = false;
    /// <summary>
    /// Capacity in rectangles; 20000 gives 80000 vertices and 120000 indices, at four and six per
    /// quad.
    /// </summary>
    static uint maxRects = 20000;
    static uint maxRectVertices = maxRects * 4;
    static uint maxRectIndices = maxRects * 6;

    static Shader? rectBatchShader = null;
    static Batch? rectBatch = null;
    static Texture whiteTexture = null!;

    /// <summary>
    /// Scratch vertices reused by every DrawRect call; their starting values are overwritten before
    /// each copy into the batch.
    /// </summary>
    static RectVertex[] rectVertices = new RectVertex[] { new RectVertex(new Vector3(-0.5f, -0.5f, 0), new(1.0f), new Vector2(0, 0), 0), new RectVertex(new Vector3(0.5f, -0.5f, 0), new(1.0f), new Vector2(1, 0), 0), new RectVertex(new Vector3(0.5f, 0.5f, 0), new(1.0f), new Vector2(1, 1), 0), new RectVertex(new Vector3(-0.5f, 0.5f, 0), new(1.0f), new Vector2(0, 1), 0) };
    /// <summary>
    /// Corners of the unit square in the order the base indices expect: (0,0), (1,0), (1,1), (0,1).
    /// </summary>
    static Vector3[] topLeftVerticesPosition = new Vector3[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) };
    /// <summary>
    /// Scratch index buffer, rewritten for each quad with baseIndices shifted by the batch's
    /// current vertex count.
    /// </summary>
    static ushort[] indices = new ushort[] { 0, 1, 2, 2, 3, 0 };
    /// <summary>
    /// Two triangles, 0-1-2 and 2-3-0, that together cover the four corners.
    /// </summary>
    static ushort[] baseIndices = new ushort[] { 0, 1, 2, 2, 3, 0 };
    /// <summary>
    /// Texture coordinates for plain rectangles; the corner at local (0,0) gets UV (0,1), so V runs
    /// opposite to the local Y axis.
    /// </summary>
    static Vector2[] defaultTextureCoordinates = new Vector2[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0) };

    public static unsafe void Init()
    {
        // The flag makes repeated Init calls do nothing, so the GPU objects are created only once.
        if (!initialized)
        {
            initialized = true;

            rectBatchShader = new Shader(ResourceLoader.LoadText("Assets/ui.vs"),
                                         ResourceLoader.LoadText("Assets/ui.fs"));
            var bufferLayout = new BufferLayout([
                new LayoutElement(Shader.DataType.Vector3f, "v_position"),
                new LayoutElement(Shader.DataType.Vector4f, "v_color"),
                new LayoutElement(Shader.DataType.Vector2f, "v_texCoord"),
                new LayoutElement(Shader.DataType.Int, "v_textureID")
            ]);
            rectBatch = new Batch(maxRectVertices, maxRectIndices, bufferLayout, Primitive.Triangle);
            rectBatch.SetShader(rectBatchShader);
            whiteTexture = new Texture(1, 1, TextureSampling.Smooth()); // Default texture, solid color
            // Opaque white: SetData receives 4 bytes, exactly one RGBA pixel with every channel at
            // 255.
            uint whiteData = 0xffffffff;
            whiteTexture.SetData(&whiteData, 4);
        }
    }

    public static void Shutdown()
    {
        // Disposes the shader, batch and white texture and clears the references, so a later Init
        // can build them again.
        if (initialized)
        {
            initialized = false;

            rectBatchShader?.Dispose();
            rectBatchShader = null;
            rectBatch?.Dispose();
            rectBatch = null;
            whiteTexture.Dispose();
            whiteTexture = null!;
        }
    }

    /// <summary>
    /// Must follow Init. The shader is bound before its uniforms are set because OpenGL writes
    /// uniforms to the program in use. The model transform stays identity because DrawRect already
    /// maps each corner to its final position.
    /// </summary>
    public static void Begin(OrthographicCamera camera, Transform transform)
    {
        Debug.Assert(rectBatch != null, "PrimitiveRender não inicializado...");
        Debug.Assert(rectBatchShader != null, "PrimitiveRender não inicializado...");
        Debug.Assert(whiteTexture != null, "PrimitiveRender não inicializado...");
        var viewProjectionMtx = camera.GetProjectionViewMatrix(transform);
        rectBatchShader!.Bind();
        rectBatchShader!.SetMatrix4f("uv_projectionView", viewProjectionMtx);
        rectBatchShader!.SetMatrix4f("uv_transform", Matrix4x4.Identity);
        // The white texture is added right after the batch opens, so solid-color rectangles can
        // refer to it.
        rectBatch!.Begin();
        rectBatch!.AddTexture(whiteTexture);
    }

    public static void End()
    {
        Debug.Assert(rectBatch != null, "PrimitiveRender não inicializado...");
        rectBatch!.End();
    }

    /// <summary>
    /// Solid rectangle drawn with the white texture and the default coordinates.
    /// </summary>
    public static void DrawRect(Vector2 position, Vector2 size, Vector4 color)
    {
        DrawRect(position, size, color, whiteTexture, defaultTextureCoordinates);
    }

    /// <summary>
    /// Draws a region of an atlas texture, using the sub-texture's own coordinates and a tint
    /// color.
    /// </summary>
    public static void DrawRect(Vector2 position, Vector2 size, SubTexture texture, Vector4 tintColor)
    {
        DrawRect(position, size, tintColor, texture.GetTexture(), texture.GetTextureCoordinates());
    }

    /// <summary>
    /// textureCoordinates must hold at least 4 entries, in the same corner order as
    /// topLeftVerticesPosition.
    /// </summary>
    public static unsafe void DrawRect(Vector2 position, Vector2 size, Vector4 color, Texture texture, Vector2[] textureCoordinates)
    {
        // With 65532 vertices already queued, 65532 + 4 = 65536 is not above the limit, so the
        // quad fits as vertices 65532 to 65535. At 65533 the batch is flushed first.
        Debug.Assert(rectBatch != null, "PrimitiveRender não inicializado...");
        // Indices are ushort, so a batch that holds 65536 vertices is drawn before the next quad.
        if (rectBatch!.GetIndexOffset() + 4 > ushort.MaxValue + 1)
            rectBatch.Flush();

        // The texture id is requested after the possible flush above, and every corner of the quad
        // stores it.
        var textureId = rectBatch!.AddTexture(texture);
        // Built from position and size with identity rotation and a Z scale of 1; the four
        // unit-square corners are mapped through it.
        var transform = new Transform(new Vector3(position.X, position.Y, 0), Quaternion.Identity, new Vector3(size.X, size.Y, 1.0f));

        rectVertices[0].Position = transform.ApplyPoint(topLeftVerticesPosition[0]);
        rectVertices[0].Color = color;
        rectVertices[0].UV = textureCoordinates[0];
        rectVertices[0].TextureID = textureId;

        rectVertices[1].Position = transform.ApplyPoint(topLeftVerticesPosition[1]);
        rectVertices[1].Color = color;
        rectVertices[1].UV = textureCoordinates[1];
        rectVertices[1].TextureID = textureId;

        rectVertices[2].Position = transform.ApplyPoint(topLeftVerticesPosition[2]);
        rectVertices[2].Color = color;
        rectVertices[2].UV = textureCoordinates[2];
        rectVertices[2].TextureID = textureId;

        rectVertices[3].Position = transform.ApplyPoint(topLeftVerticesPosition[3]);
        rectVertices[3].Color = color;
        rectVertices[3].UV = textureCoordinates[3];
        rectVertices[3].TextureID = textureId;

        // Index values are offset by the number of vertices already in the batch, which stays
        // within the ushort range.
        for (var i = 0; i < 6; i++)
            indices[i] = (ushort)(rectBatch.GetIndexOffset() + baseIndices[i]);

        // For example, with 8 vertices already queued, the indices become 8, 9, 10, 10, 11, 8. The
        // struct array stays pinned while its bytes are copied; the byte count is four times the
        // struct size.
        fixed (void* ptrVertices = rectVertices)
            rectBatch.AddVertices(ptrVertices, 4 * (uint)sizeof(RectVertex));
        // Six ushort indices take 12 bytes.
        fixed (void* ptrIndices = &indices[0])
            rectBatch.AddIndices(ptrIndices, 12);
    }

    /// <summary>
    /// Lays out the first count characters of text; the array must hold at least count entries.
    /// Each newline returns x to position.X and adds one line height to y. Starting at (10, 20)
    /// with a line height of 16, the first line is drawn at y 36, and the line after a newline at y
    /// 52.
    /// </summary>
    public static void DrawText(Vector2 position, char[] text, int count, Vector4 color, Font font)
    {
        float xOffset = position.X;
        float lineHeightIncrement = font.LineHeight;
        // The first line sits one line height past position.Y.
        float yOffset = position.Y + font.LineHeight;
        for (var i = 0; i < count; i++)
        {
            if (text[i] == '\n')
            {
                xOffset = position.X;
                yOffset += lineHeightIncrement;
                continue;
            }

            // Each glyph is offset from the pen by its bearing and drawn at its own width and
            // height from the font's sub-texture.
            var char_info = font.GetChar(text[i]);
            DrawRect(position: new(xOffset + char_info.BearingX, yOffset + char_info.BearingY),
                     size: new(char_info.Width, char_info.Height),
                     texture: char_info.Subtexture,
                     tintColor: color);

            /* Increment xOffset so we can draw the next character */
            xOffset += char_info.Advance;
        }
    }
}
