using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using StbTrueTypeSharp;
using static StbTrueTypeSharp.StbTrueType;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public partial class Font : IDisposable
{
    private const int CHARACTER_MARGIN = 30;
    private Texture atlas;

    private List<CharInfo> charsInfo = new List<CharInfo>();
    private float lineHeight;
    public float LineHeight { get => lineHeight; }

    #region Construtores

    public Font(FontData fontData)
    {
        #region Criando atlas

        //
        // Geramos nosso atlas de fontes em formato de grade.
        // Cada letra é separada por uma margem fixa de 30px, para que não aconteça
        // problemas na hora da renderização.
        //
        // Será salvo em um buffer onde cada sequencia de bytes indica a cor do alpha
        // de cada pixel.
        //
        CharacterRange range = Charset.GetCharacterRange(Charset.Location.BasicLatin);
        // The target row width aims for a square grid of cells. For example, 96 glyphs at size 32
        // give sqrt(96) × 62 + 1, about 608.
        int atlasWidth = (int)(MathF.Sqrt(range.GetNumberOfGlyphs()) * (fontData.FontSize + CHARACTER_MARGIN) + 1);

        // Guarda a posição atual dos caracteres
        int cposx = CHARACTER_MARGIN;
        int cposy = CHARACTER_MARGIN;
        int atlasCurrentWidth = 0;
        // Starts with one row plus the top and bottom margins. Each wrap adds another row.
        int atlasHeight = CHARACTER_MARGIN + fontData.LineHeight + CHARACTER_MARGIN;

        //Primeiro passo: Fazemos o calculo de todos os caracteres para saber o tamanho da textura
        List<CharData> chars = new List<CharData>();
        for (int i = range.Start; i <= range.End; i++)
        {
            CharInfo characterMetrics = GetCharacterMetrics(fontData, i);
            var charData = new CharData();
            charData.X = cposx;
            charData.Y = cposy;
            charData.Width = characterMetrics.Width;
            charData.Height = characterMetrics.Height;
            charData.Codepoint = i;
            chars.Add(charData);

            atlasCurrentWidth = Math.Max(cposx + characterMetrics.Width + CHARACTER_MARGIN, atlasCurrentWidth);

            // Passo para o proximo caractere a direita
            cposx += characterMetrics.Width + CHARACTER_MARGIN;

            // Terminou a linha, passa para a proxima
            if (cposx > atlasWidth)
            {
                cposx = CHARACTER_MARGIN;
                cposy += fontData.LineHeight + CHARACTER_MARGIN;

                atlasHeight += fontData.LineHeight + CHARACTER_MARGIN;
            }
        }

        // Rounds up to a multiple of four. For example, 613 becomes 616.
        atlasCurrentWidth = (atlasCurrentWidth + 3) & ~3;
        //Segundo passo: Agora criamos o espaço na memória e aplicamos o Bitmap de cada letra
        byte[] atlasBuffer = new byte[atlasCurrentWidth * atlasHeight];
        for (int i = 0; i < chars.Count; i++)
        {
            CharData data = chars[i];

            // Gera e aplica como sub imagem no buffer principal
            byte[] charBuffer = GetCharacterBitmap(fontData, data.Codepoint, out CharInfo charInfo);

            if (charBuffer != null)
            {
                WriteSubImageMonocromatic(
                    atlasBuffer, atlasCurrentWidth, atlasHeight,
                    charBuffer, charInfo.Width, charInfo.Height,
                    data.X, data.Y);
            }

            // Entries stay in codepoint order from range.Start, which GetChar relies on.
            charsInfo.Add(charInfo);
        }

        ImageData imageData;
        // Converte o monocromatico para RGBA
        imageData.Data = ToRGBABuffer(atlasBuffer);
        imageData.Width = (uint)atlasCurrentWidth;
        imageData.Height = (uint)atlasHeight;
        imageData.ImageFormat = ImageFormat.RGBA;

        atlas = new Texture(imageData, TextureSampling.Smooth());


        for (int i = 0; i < chars.Count; i++)
        {
            CharData data = chars[i];
            CharInfo charInfo = charsInfo[i];
            // UVs come from the top-left layout coordinates; SubTexture flips V, which matches
            // the rows that WriteSubImageMonocromatic stores bottom-up.
            Vector2 min = new Vector2((float)data.X / atlas.Width,
                                      (float)data.Y / atlas.Height);

            Vector2 max = new Vector2((float)(data.X + data.Width) / atlas.Width,
                                      (float)(data.Y + data.Height) / atlas.Height);

            charInfo.Subtexture = new SubTexture(atlas, min, max);
            charsInfo[i] = charInfo;
        }


        this.lineHeight = fontData.LineHeight;

        #endregion
    }

    #endregion

    #region Funções
    public Texture GetAtlas()
    {
        return atlas;
    }


    /// <summary>
    /// Retorna informações sobre um caractere dentro da fonte. Passa em Unicode
    /// </summary>
    /// <param name="unicode"></param>
    /// <returns></returns>
    public CharInfo GetChar(int unicode)
    {
        // Only codepoints 32 to 127 have an entry; anything else, such as a tab or an accented
        // letter, takes the space's.
        if (unicode < 32 || unicode - 32 >= charsInfo.Count)
            unicode = 32;

        return charsInfo[unicode - 32];
    }

    /// <summary>
    /// Realiza o calculo da largura total do texto
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public float TextWidth(string text)
    {
        if (text == null) { return 0; }

        float totalWidth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            CharInfo info = GetChar(text[i]);

            totalWidth += info.Advance;
        }
        return totalWidth;
    }


    public float TextWidth(ReadOnlySpan<char> text)
    {
        float totalWidth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            CharInfo info = GetChar(text[i]);
            totalWidth += info.Advance;
        }
        return totalWidth;
    }

    /// <summary>
    /// Retorna a altura de uma linha de texto.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public float TextHeight(string text)
    {
        return lineHeight;
    }

    public void Dispose()
    {
        atlas.Dispose();
    }
    #endregion

    #region Funções Auxiliares

    /// <summary>
    /// Get a char metrics information of a character.
    /// </summary>
    /// <param name="fontData"></param>
    /// <param name="c"></param>
    /// <returns></returns>
    private unsafe CharInfo GetCharacterMetrics(FontData fontData, int c)
    {
        CharInfo charInfo = new CharInfo();
        int glyphIndex = stbtt_FindGlyphIndex(fontData.Info, c);
        // Glyph index 0 means the font lacks the character, so it gets zero size and advance.
        if (glyphIndex == 0)
        {
            charInfo.Width = 0;
            charInfo.Height = 0;
            charInfo.BearingX = 0;
            charInfo.BearingY = 0;
            charInfo.Advance = 0;
            return charInfo;
        }

        int advance = 0;
        int leftSideBearing = 0;
        stbtt_GetGlyphHMetrics(fontData.Info, glyphIndex, &advance, &leftSideBearing);
        // The advance is scaled to pixels and rounded half up.
        advance = (int)(advance * fontData.Scale + 0.5f);
        charInfo.Advance = advance;

        int x0 = 0;
        int y0 = 0;
        int x1 = 0;
        int y1 = 0;
        stbtt_GetGlyphBitmapBox(fontData.Info, glyphIndex, fontData.Scale, fontData.Scale, &x0, &y0, &x1, &y1);

        charInfo.BearingX = x0;
        // stb's y axis grows downward, so y0 is negative for parts above the baseline.
        charInfo.BearingY = y0;
        charInfo.Width = Math.Abs(x1 - x0);
        charInfo.Height = Math.Abs(y1 - y0);

        return charInfo;
    }

    /// <summary>
    /// Renders one character as an 8-bit coverage bitmap of charInfo's size, row by row from the
    /// top. A glyph with no area, such as the space, gives null.
    /// </summary>
    private unsafe byte[] GetCharacterBitmap(FontData fontData, int c, out CharInfo charInfo)
    {
        charInfo = GetCharacterMetrics(fontData, c);
        if (charInfo.Width == 0 || charInfo.Height == 0)
            return null;

        byte[] bitmap = new byte[charInfo.Width * charInfo.Height];
        fixed (byte* output = bitmap)
        {
            stbtt_MakeCodepointBitmap(fontData.Info, output, charInfo.Width, charInfo.Height, charInfo.Width,
                                      fontData.Scale, fontData.Scale, c);
        }

        return bitmap;
    }

    /// <summary>
    /// Write a sub image on buffer A
    /// </summary>
    /// <param name="bufferA"></param>
    /// <param name="wA"></param>
    /// <param name="hA"></param>
    /// <param name="bufferB"></param>
    /// <param name="wB"></param>
    /// <param name="hB"></param>
    /// <param name="x"></param>
    /// <param name="y"></param>
    private void WriteSubImageMonocromatic(
        byte[] bufferA, int wA, int hA,
        byte[] bufferB, int wB, int hB,
        int x, int y)
    {
        int sizeA = wA * hA;
        int pixelSize = 1;
        for (int j = 0; j < hB; j++)
        {
            for (int i = 0; i < wB; i++)
            {

                // Rows are written bottom-up, so layout row y+j lands at row hA-1-(y+j).
                int indexA = ((hA - 1) - (y + j)) * pixelSize * wA + (x + i) * pixelSize;
                int indexB = (j) * pixelSize * wB + i * pixelSize;
                // Only the upper bound of the buffer is checked here.
                if (indexA < sizeA)
                {
                    bufferA[indexA] = bufferB[indexB];
                }
            }
        }
    }

    private byte[] ToRGBABuffer(byte[] monocromatic)
    {
        byte[] rgba = new byte[monocromatic.Length * 4];
        for (int i = 0; i < monocromatic.Length; i++)
        {
            // The colour is white and the coverage goes into alpha, so the glyph colour comes from
            // whatever tints it.
            rgba[i * 4 + 0] = 255;
            rgba[i * 4 + 1] = 255;
            rgba[i * 4 + 2] = 255;
            rgba[i * 4 + 3] = monocromatic[i];
        }
        
        return rgba;
    }
    #endregion


    private struct CharData
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public int Codepoint;
    }
}
