/*
 * Creates and binds OpenGL ES textures of three kinds: an empty RGBA 2D texture for streaming, a
 * 2D texture uploaded from an ImageData, or a cube map built from an array of ImageData. Each
 * constructor binds the new texture, applies wrap and filter settings from a TextureSampling,
 * uploads the pixels and, if asked, builds mipmaps. TextureFilter, TextureClamp and ImageFormat
 * become GL values by indexing the static tables with their numeric value, so each table's order
 * must follow its enum's declaration order. Bind remembers whether the texture is 2D or a cube map
 * and uses the matching target.
 */
using Silk.NET.OpenGLES;
using System;

namespace Solribex.Apresentacao.Engine3D.Renderer
{
    public enum TextureFilter
    {
        Nearest = 0,
        Linear,
        NearestMipmapNearest,
        LinearMipmapNearest,
        NearestMipmapLinear,
        LinearMipmapLinear
    }

    public enum TextureClamp
    {
        ClampToEdge = 0,
        MirroredRepeat,
        Repeat
    }

    /// <summary>
    /// Sampling settings read by the Texture constructors; UseMipmap decides whether GenerateMipmap
    /// runs after the upload.
    /// </summary>
    public struct TextureSampling
    {
        public TextureFilter MinificationFilter;
        public TextureFilter MagnificationFilter;
        public TextureClamp Clamp;
        public bool UseMipmap;

        /// <summary>
        /// All three turn mipmap generation on; Smooth and Skybox also filter between mipmaps.
        /// </summary>
        public static TextureSampling Hard()
        {
            return new TextureSampling
            {
                MinificationFilter = TextureFilter.Nearest,
                MagnificationFilter = TextureFilter.Nearest,
                Clamp = TextureClamp.ClampToEdge,
                UseMipmap = true
            };
        }

        public static TextureSampling Smooth()
        {
            return new TextureSampling
            {
                MinificationFilter = TextureFilter.LinearMipmapLinear,
                MagnificationFilter = TextureFilter.Linear,
                Clamp = TextureClamp.ClampToEdge,
                UseMipmap = true
            };
        }

        public static TextureSampling Skybox()
        {
            return new TextureSampling
            {
                MinificationFilter = TextureFilter.LinearMipmapLinear,
                MagnificationFilter = TextureFilter.Linear,
                Clamp = TextureClamp.ClampToEdge,
                UseMipmap = true
            };
        }
    }

    public class Texture : IDisposable
    {
        private uint tbo;
        private uint width;
        private uint height;
        private TextureTarget type;
        private bool useMipmap;

        public uint Width => width;
        public uint Height => height;

        /// <summary>
        /// Indexed by TextureFilter, from Nearest at 0 to LinearMipmapLinear at 5, so a new enum
        /// member needs an entry at the same position.
        /// </summary>
        private static readonly int[] filter = new int[]
        {
            (int)GLEnum.Nearest,
            (int)GLEnum.Linear,
            (int)GLEnum.NearestMipmapNearest,
            (int)GLEnum.LinearMipmapNearest,
            (int)GLEnum.NearestMipmapLinear,
            (int)GLEnum.LinearMipmapLinear
        };

        private static readonly int[] clamp = new int[]
        {
            (int)GLEnum.ClampToEdge,
            (int)GLEnum.MirroredRepeat,
            (int)GLEnum.Repeat
        };

        /// <summary>
        /// Indexed by ImageFormat: G and R share 0 and map to Red, while GA and RG share 1 and map
        /// to RG. The same value also serves as the internal format, so these textures are unsized,
        /// with one to four channels.
        /// </summary>
        private static readonly PixelFormat[] formats = new PixelFormat[]
        {
            PixelFormat.Red,
            PixelFormat.RG,
            PixelFormat.Rgb,
            PixelFormat.Rgba
        };

        /// <summary>
        /// Leaves the handle at zero, which binds no texture; SubTexture uses this as its default.
        /// </summary>
        public Texture() { }

        /// <summary>
        /// Wraps an existing texture handle as it is, without setting parameters and without
        /// passing it to GPUObjectManager.Alloc.
        /// </summary>
        public Texture(uint tbo, uint width, uint height, TextureTarget type)
        {
            this.tbo = tbo;
            this.width = width;
            this.height = height;
            this.type = type;
        }

        /// <summary>
        /// Allocates width × height RGBA8 storage with no data, so the contents stay undefined
        /// until SetData writes them. A 256 × 256 texture reserves 262144 bytes.
        /// </summary>
        public unsafe Texture(uint width, uint height, TextureSampling textureSampling)
        {
            uint[] tbos = new uint[1];
            GPUContext.GL.GenTextures(1, tbos);
            tbo = tbos[0];

            GPUContext.GL.BindTexture(TextureTarget.Texture2D, tbo);

            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, clamp[(int)textureSampling.Clamp]);
            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, clamp[(int)textureSampling.Clamp]);

            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter[(int)textureSampling.MinificationFilter]);
            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter[(int)textureSampling.MagnificationFilter]);

            GPUContext.GL.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
            // Mipmaps built here come from the undefined image. SetData rebuilds them after each
            // upload because useMipmap is stored below.
            if (textureSampling.UseMipmap)
            {
                GPUContext.GL.GenerateMipmap(TextureTarget.Texture2D);
            }

            this.width = width;
            this.height = height;
            this.type = TextureTarget.Texture2D;
            this.useMipmap = textureSampling.UseMipmap;

            GPUObjectManager.Alloc(GPUObjectType.Texture, tbo);
        }

        /// <summary>
        /// Uploads image.Data in its own format, so Data must hold Width × Height × channels bytes,
        /// for example 3 × 3 × 3 = 27 bytes for a 3 × 3 RGB image.
        /// </summary>
        public unsafe Texture(ImageData image, TextureSampling textureSampling)
        {
            uint[] tbos = new uint[1];
            GPUContext.GL.GenTextures(1, tbos);
            tbo = tbos[0];

            GPUContext.GL.BindTexture(TextureTarget.Texture2D, tbo);

            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, clamp[(int)textureSampling.Clamp]);
            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, clamp[(int)textureSampling.Clamp]);

            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter[(int)textureSampling.MinificationFilter]);
            GPUContext.GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter[(int)textureSampling.MagnificationFilter]);

            fixed (byte* p = image.Data)
            {
                // The rows are tightly packed, so the unpack alignment is one byte; the default
                // of four would skew RGB rows whose width times three is not a multiple of four.
                GPUContext.GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
                GPUContext.GL.TexImage2D(TextureTarget.Texture2D, 0, (int)formats[(int)image.ImageFormat], image.Width, image.Height, 0, formats[(int)image.ImageFormat], PixelType.UnsignedByte, p);
            }

            if (textureSampling.UseMipmap)
            {
                GPUContext.GL.GenerateMipmap(TextureTarget.Texture2D);
            }

            width = image.Width;
            height = image.Height;
            type = TextureTarget.Texture2D;

            GPUObjectManager.Alloc(GPUObjectType.Texture, tbo);
        }

        /// <summary>
        /// Builds a cube map and takes its size from the first face. A null array returns before
        /// any GL call, leaving an empty texture with handle zero.
        /// </summary>
        public unsafe Texture(ImageData[] images, TextureSampling textureSampling)
        {
            if (images == null)
            {
                return;
            }

            uint[] tbos = new uint[1];
            GPUContext.GL.GenTextures(1, tbos);
            tbo = tbos[0];

            GPUContext.GL.BindTexture(TextureTarget.TextureCubeMap, tbo);

            GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapS, clamp[(int)textureSampling.Clamp]);
            GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapT, clamp[(int)textureSampling.Clamp]);
            // Cube maps are sampled with three coordinates, so the wrap mode for the R axis is set
            // as well.
            GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapR, clamp[(int)textureSampling.Clamp]);

            GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMinFilter, filter[(int)textureSampling.MinificationFilter]);
            GPUContext.GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMagFilter, filter[(int)textureSampling.MagnificationFilter]);

            // Set once for all faces and left at one afterwards, so later uploads in this context
            // also use one-byte alignment.
            GPUContext.GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            for (int i = 0; i < images.Length; ++i)
            {
                fixed (byte* p = images[i].Data)
                {
                    // Face i goes to target PositiveX + i, so the array order must be +X, −X, +Y,
                    // −Y, +Z, −Z, and six images fill every face.
                    GPUContext.GL.TexImage2D(TextureTarget.TextureCubeMapPositiveX + i, 0, (int)formats[(int)images[i].ImageFormat], images[i].Width, images[i].Height, 0, formats[(int)images[i].ImageFormat], PixelType.UnsignedByte, p);
                }
            }

            if (textureSampling.UseMipmap)
            {
                GPUContext.GL.GenerateMipmap(TextureTarget.TextureCubeMap);
            }

            width = images[0].Width;
            height = images[0].Height;
            type = TextureTarget.TextureCubeMap;

            GPUObjectManager.Alloc(GPUObjectType.Texture, tbo);
        }

        public uint GetID()
        {
            return tbo;
        }

        /// <summary>
        /// Selects texture unit Texture0 + slot and binds there, so slot 2 pairs with a sampler
        /// uniform set to 2 through SetInteger.
        /// </summary>
        public void Bind(uint slot)
        {
            GPUContext.GL.ActiveTexture(TextureUnit.Texture0 + (int)slot);
            GPUContext.GL.BindTexture(type, tbo);
        }

        public void Unbind(uint slot)
        {
            GPUContext.GL.ActiveTexture(TextureUnit.Texture0 + (int)slot);
            GPUContext.GL.BindTexture(type, 0);
        }

        /// <summary>
        /// SetData always replaces the whole 2D image as RGBA bytes; the size argument is ignored,
        /// so data must hold width times height times four bytes. Mipmaps are rebuilt from it.
        /// </summary>
        public unsafe void SetData(void* data, uint size)
        {
            // Binding to slot 0 leaves unit 0 active, with this texture bound, after the call
            // returns.
            Bind(0);
            GPUContext.GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, PixelFormat.Rgba, PixelType.UnsignedByte, data);
            if (useMipmap)
            {
                GPUContext.GL.GenerateMipmap(TextureTarget.Texture2D);
            }
        }

        /// <summary>
        /// Deletes the GL texture and passes the handle to GPUObjectManager.Free on every call.
        /// </summary>
        public void Dispose()
        {
            uint[] tbos = new uint[] { tbo };
            GPUContext.GL.DeleteTextures(1, tbos);
            GPUObjectManager.Free(GPUObjectType.Texture, tbo);
        }
    }
}
