/*
 * Enum orders must match Texture's lookup tables, which map each value by its integer position.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public enum TextureClamp
{
    ClampToEdge,
    MirroredRepeat,
    Repeat,
}

public enum TextureFilter
{
    Nearest, 
    Linear,
    NearestMipmapNearest,
    LinearMipmapNearest,
    NearestMipmapLinear,
    LinearMipmapLinear,
}
