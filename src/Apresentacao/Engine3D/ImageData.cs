namespace Solribex.Apresentacao.Engine3D
{
    /// <summary>
    /// Values index the Texture format table, so 0 to 3 must match its order of one to four
    /// channels.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// Grayscale texture with 1 channel.
        /// </summary>
        G = 0,

        /// <summary>
        /// Red texture with 1 channel.
        /// </summary>
        R = G,

        /// <summary>
        /// Grayscale texture with 2 channels.
        /// </summary>
        GA = 1,

        /// <summary>
        /// Red and Green texture with 2 channels.
        /// </summary>
        RG = GA,

        /// <summary>
        /// RGB texture with 3 channels (24bpp).
        /// </summary>
        RGB = 2,

        /// <summary>
        /// RGBA texture with 4 channels (32bpp).
        /// </summary>
        RGBA = 3
    };

    /// <summary>
    /// Data holds tightly packed 8-bit channels, row by row.
    /// </summary>
    public struct ImageData
    {
        public ImageFormat ImageFormat;
        public byte[] Data;
        public uint Width, Height;
    }
}
