/*
 * Sampling settings read by Texture's constructors: each enum field indexes Texture's lookup
 * tables, and UseMipmap decides whether mipmaps are generated after upload.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct TextureSampling
{
    public TextureFilter MinificationFilter;
    public TextureFilter MagnificationFilter;
    public TextureClamp Clamp;
    public bool UseMipmap;

    /// <summary>
    /// Nearest filtering both ways; mipmaps are still built, although a Nearest minification filter
    /// samples only level 0.
    /// </summary>
    public static TextureSampling Hard()
    {
        return new TextureSampling() {
            MinificationFilter  = TextureFilter.Nearest,
            MagnificationFilter = TextureFilter.Nearest,
            Clamp               = TextureClamp.ClampToEdge,
            UseMipmap           = true
        };
    }

    /// <summary>
    /// Trilinear minification across mipmaps with linear magnification.
    /// </summary>
    public static TextureSampling Smooth()
    {
        return new TextureSampling() {
            MinificationFilter  = TextureFilter.LinearMipmapLinear,
            MagnificationFilter = TextureFilter.Linear,
            Clamp               = TextureClamp.ClampToEdge,
            UseMipmap           = true
        };
    }

    /// <summary>
    /// Same values as Smooth.
    /// </summary>
    public static TextureSampling Skybox()
    {
        return new TextureSampling {
            MinificationFilter  = TextureFilter.LinearMipmapLinear,
            MagnificationFilter = TextureFilter.Linear,
            Clamp               = TextureClamp.ClampToEdge,
            UseMipmap           = true
        };
    }
}
