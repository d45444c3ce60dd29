/*
 * Per-glyph layout metrics, plus the subtexture region that holds the glyph's image.
 */
namespace Solribex.Apresentacao.Engine3D.Renderer
{
    public struct CharInfo
    {
        public int Width, Height;
        public int Advance;
        public int BearingX, BearingY;
        public SubTexture Subtexture;
    }
}
