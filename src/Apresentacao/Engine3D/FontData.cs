/*
 * Holds one loaded font: its raw file bytes, the stb_truetype font info, its size and scale, and
 * its vertical metrics.
 */
using StbTrueTypeSharp;

namespace Solribex.Apresentacao.Engine3D
{
    public struct FontData
    {
        public float FontSize;
        public float Scale;
        public int Ascent, Descent, LineHeight;
        public StbTrueType.stbtt_fontinfo Info;
        public byte[] Data;
    }
}
