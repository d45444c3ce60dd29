/*
 * Font state for StbTrueTypeSharp: parsed font info, size, scale, vertical metrics and the font
 * bytes.
 */
using StbTrueTypeSharp;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct FontData
{
    public StbTrueType.stbtt_fontinfo Info;
    public float FontSize;
    public float Scale;
    public int Ascent;
    public int Descent;
    public int LineHeight;
    public byte[]? Data;
}
