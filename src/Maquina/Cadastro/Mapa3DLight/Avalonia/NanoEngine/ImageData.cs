/*
 * Raw image bytes with width, height and channel layout; R shares 0 with G, and RG shares 1 with
 * GA.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct ImageData
{
    public ImageFormat ImageFormat;
    public byte[]? Data;
    public uint Width;
    public uint Height;
}

public enum ImageFormat
{
    G       = 0,
    GA      = 1,
    RGB     = 2,
    RGBA    = 3,
    R       = 0,
    RG      = 1,
}
