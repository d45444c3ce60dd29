/*
 * Wraps one OpenGL texture name as either a 2D texture or a cube map. Each creating constructor
 * generates a name and binds it on whichever unit is active. It then sets wrap and filter modes
 * through the static lookup tables, uploads level 0, optionally builds mipmaps and registers the
 * name with GPUObjectManager. Dispose deletes the name and frees that record. Bind and Unbind
 * select a unit first and use the target stored at creation, so cube maps bind as cube maps.
 */
using Silk.NET.OpenGL;
using System.Diagnostics;
using static Silk.NET.OpenGL.GLOverloads;


namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class Texture : IDisposable
{
    /// <summary>
    /// Indexed by TextureFilter's integer value, so both must keep the same order; index 1 is
    /// TextureMagFilter.Linear, which has the same numeric value as the minification Linear.
    /// </summary>
    private static int[] filter = new int[]
    {
        (int)TextureMinFilter.Nearest,
        (int)TextureMagFilter.Linear,
        (int)TextureMinFilter.NearestMipmapNearest,
        (int)TextureMinFilter.LinearMipmapNearest,
        (int)TextureMinFilter.NearestMipmapLinear,
        (int)TextureMinFilter.LinearMipmapLinear
    };

    /// <summary>
    /// Indexed by TextureClamp's integer value, so the orders must match.
    /// </summary>
    private static int[] clamp = new int[]
    {
        (int)TextureWrapMode.ClampToEdge,
        (int)TextureWrapMode.MirroredRepeat,
        (int)TextureWrapMode.Repeat
    };

    /// <summary>
    /// Indexed by ImageFormat's value: G and R (0) become Red, GA and RG (1) become RG, RGB becomes
    /// Rgb and RGBA becomes Rgba. The same entry also serves as the internal format, so a gray
    /// image is stored as one red channel.
    /// </summary>
    private static PixelFormat[] formats = new PixelFormat[]
    {
        PixelFormat.Red,
        PixelFormat.RG,
        PixelFormat.Rgb,
        PixelFormat.Rgba
    };
    
    /// <summary>
    /// OpenGL texture name; stays 0 when no texture was generated.
    /// </summary>
    private uint       tbo;
    private uint       width;
    private uint       height;
    private TextureTarget type;
    /// <summary>
    /// Set only by the width/height constructor; SetData reads it to decide whether to rebuild
    /// mipmaps.
    /// </summary>
    private bool useMipmap;

    public uint Width => width;
    public uint Height => height;

    /// <summary>
    /// Leaves the name at 0 and the target at its default; SubTexture's parameterless constructor
    /// uses it.
    /// </summary>
    public Texture() { }

    /// <summary>
    /// Wraps an existing name without calling GPUObjectManager.Alloc, yet Dispose still deletes
    /// that name and calls Free for it.
    /// </summary>
    public Texture(uint tbo, uint width, uint height, TextureTarget type)
    {
        this.tbo = tbo;
        this.width = width;
        this.height = height;
        this.type = type;
    }

    /// <summary>
    /// Allocates width by height RGBA8 storage with no initial data, for content written later
    /// through SetData.
    /// </summary>
    public unsafe Texture(uint width, uint height, TextureSampling textureSampling)
    {
        uint[] tbos = new uint[1];
        GPUContext.GL.GenTextures(1, tbos);
        tbo = tbos[0];

        GPUContext.GL.BindTexture(TextureTarget.Texture2D, tbo);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, clamp[(int)(textureSampling.Clamp)]);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, clamp[(int)(textureSampling.Clamp)]);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter[(int)(textureSampling.MinificationFilter)]);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter[(int)(textureSampling.MagnificationFilter)]);
        // A null data pointer only reserves storage, whose contents stay undefined until something
        // writes them.
        GPUContext.GL.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);

        if (textureSampling.UseMipmap == true)
            GPUContext.GL.GenerateMipmap(TextureTarget.Texture2D);
        
        this.width = width;
        this.height = height;
        this.type = TextureTarget.Texture2D;
        this.useMipmap = textureSampling.UseMipmap;

        GPUObjectManager.Alloc(GPUObjectType.Texture, tbo);
    }

    /// <summary>
    /// Uploads one image as a 2D texture whose internal format follows its channel layout; with
    /// tight packing, a 5x2 RGB image reads 30 bytes.
    /// </summary>
    public unsafe Texture(ImageData image, TextureSampling textureSampling)
    {
        uint[] tbos = new uint[1];
        GPUContext.GL.GenTextures(1, tbos);
        tbo = tbos[0];

        GPUContext.GL.BindTexture(TextureTarget.Texture2D, tbo);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, clamp[(int)(textureSampling.Clamp)]);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, clamp[(int)(textureSampling.Clamp)]);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter[(int)(textureSampling.MinificationFilter)]);
        GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter[(int)(textureSampling.MagnificationFilter)]);
        // Rows are tightly packed, so an RGB row of any width starts right after the last one.
        GPUContext.GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        // A null Data pins to a null pointer, so the upload then only reserves storage.
        fixed (byte* pData = image.Data)
        {
            GPUContext.GL.TexImage2D(TextureTarget.Texture2D,
                                     0,
                                     (int)(formats[(int)image.ImageFormat]),
                                     image.Width,
                                     image.Height,
                                     0,
                                     formats[(int)image.ImageFormat],
                                     PixelType.UnsignedByte,
                                     pData);
        }

        if (textureSampling.UseMipmap == true)
            GPUContext.GL.GenerateMipmap(TextureTarget.Texture2D);
        
        this.width = image.Width;
        this.height = image.Height;
        this.type = TextureTarget.Texture2D;

        GPUObjectManager.Alloc(GPUObjectType.Texture, tbo);
    }

    /// <summary>
    /// Builds a cube map from six faces; a null array returns at once, leaving the name at 0 and
    /// nothing registered.
    /// </summary>
    public unsafe Texture(ImageData[] images, TextureSampling textureSampling)
    {
        if (images == null)
            return;
        
        Debug.Assert(images.Length == 6, "Skybox without 6 images");

        uint[] tbos = new uint[1];
        GPUContext.GL.GenTextures(1, tbos);
        tbo = tbos[0];

        GPUContext.GL.BindTexture(TextureTarget.TextureCubeMap, tbo);
        GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapS, clamp[(int)(textureSampling.Clamp)]);
        GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapT, clamp[(int)(textureSampling.Clamp)]);
        GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapR, clamp[(int)(textureSampling.Clamp)]);
        GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMinFilter, filter[(int)(textureSampling.MinificationFilter)]);
        GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMagFilter, filter[(int)(textureSampling.MagnificationFilter)]);

        GPUContext.GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        // Face i goes to TextureCubeMapPositiveX + i, and OpenGL numbers these targets in a row,
        // so the array order is +X, -X, +Y, -Y, +Z, -Z.
        for (int i = 0; i < images.Length; i++)
        {
            fixed (byte* pData = images[i].Data)
            {
                GPUContext.GL.TexImage2D(TextureTarget.TextureCubeMapPositiveX + i,
                                         0,
                                         (int)(formats[(int)images[i].ImageFormat]),
                                         images[i].Width,
                                         images[i].Height,
                                         0,
                                         formats[(int)images[i].ImageFormat],
                                         PixelType.UnsignedByte,
                                         pData);
            }
        }

        if (textureSampling.UseMipmap == true)
            GPUContext.GL.GenerateMipmap(TextureTarget.TextureCubeMap);
        
        // The reported size comes only from the first face.
        this.width = images[0].Width;
        this.height = images[0].Height;
        this.type = TextureTarget.TextureCubeMap;

        GPUObjectManager.Alloc(GPUObjectType.Texture, tbo);
    }

    public uint GetID() { return tbo; }
    
    /// <summary>
    /// The slot is an offset from Texture0: slot 3 activates Texture3, binds this texture there and
    /// leaves that unit active.
    /// </summary>
    public void Bind(uint slot)
    {
        GPUContext.GL.ActiveTexture(TextureUnit.Texture0 + (int)slot);
        GPUContext.GL.BindTexture(type, tbo);
    }

    /// <summary>
    /// Binds 0 to this texture's target on the given unit, clearing whatever texture sits there.
    /// </summary>
    public void Unbind(uint slot)
    {
        GPUContext.GL.ActiveTexture(TextureUnit.Texture0 + (int)slot);
        GPUContext.GL.BindTexture(type, 0);
    }

    /// <summary>
    /// Always overwrites the whole level-0 image as RGBA8 and ignores size, then rebuilds the
    /// mipmaps if the texture has them. Binding uses unit 0, which changes whatever was bound there.
    /// </summary>
    public unsafe void SetData(void* data, uint size)
    {
        Bind(0);
        GPUContext.GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, PixelFormat.Rgba, PixelType.UnsignedByte, data);
        if (useMipmap)
            GPUContext.GL.GenerateMipmap(TextureTarget.Texture2D);
    }

    /// <summary>
    /// Deletes the GL name and removes its record from GPUObjectManager; OpenGL ignores a delete of
    /// name 0.
    /// </summary>
    public void Dispose()
    {
        uint[] tbos = new uint[] { tbo };

        GPUContext.GL.DeleteTextures(1, tbos);
        
        GPUObjectManager.Free(GPUObjectType.Texture, tbo);
    }
}
