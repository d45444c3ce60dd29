/*
 * Glyph metrics as integers, plus an optional SubTexture for the glyph's image.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct CharInfo
{
    public int Width;
    public int Height;
    public int Advance;
    public int BearingX;
    public int BearingY;
    public SubTexture? Subtexture;
}
