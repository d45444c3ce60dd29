/*
 * Names a rectangle of a texture by four corner texture coordinates, as used for atlas entries
 * such as glyphs.
 */
using System;
using System.Numerics;

namespace Solribex.Apresentacao.Engine3D.Renderer
{
    public class SubTexture : IDisposable
    {
        private Texture texture;
        private Vector2[] textureCoordinates = new Vector2[4];

        public SubTexture()
        {
            texture = new Texture();
        }

        /// <summary>
        /// Y is flipped, so start (0, 0) and end (0.5, 0.25) give the corners (0, 1), (0.5, 1),
        /// (0.5, 0.75) and (0, 0.75), in that order.
        /// </summary>
        public SubTexture(Texture texture, Vector2 start, Vector2 end)
        {
            Vector2[] textureCoordinates =
            {
                new Vector2(start.X, 1.0f - start.Y),
                new Vector2(end.X, 1.0f - start.Y),
                new Vector2(end.X, 1.0f - end.Y),
                new Vector2(start.X, 1.0f - end.Y),
            };

            this.texture = texture;
            this.textureCoordinates = textureCoordinates;
        }

        /// <summary>
        /// Disposes the shared texture itself, so every subtexture cut from that texture loses its
        /// image as well.
        /// </summary>
        public void Dispose()
        {
            texture.Dispose();
        }

        public Texture GetTexture()
        {
            return texture;
        }

        public Vector2[] GetTextureCoordinates()
        {
            return textureCoordinates;
        }
    }
}
