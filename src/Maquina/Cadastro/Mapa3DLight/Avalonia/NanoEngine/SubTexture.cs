/*
 * Pairs a Texture with four corner texture coordinates that mark a rectangle inside it; CharInfo
 * holds one per glyph.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class SubTexture : IDisposable
{    
    private Texture texture;
    private Vector2[] textureCoordinates = new Vector2[4];

    public SubTexture()
    {
        this.texture = new Texture();
    }

    /// <summary>
    /// Y is flipped: start (0,0) and end (0.5,0.25) give corners (0,1), (0.5,1), (0.5,0.75) and
    /// (0,0.75).
    /// </summary>
    public SubTexture(Texture texture, Vector2 start, Vector2 end)
    {
        var coordinates = new Vector2[] {
            new Vector2(start.X, 1.0f - start.Y),
            new Vector2(end.X, 1.0f - start.Y),
            new Vector2(end.X, 1.0f - end.Y),
            new Vector2(start.X, 1.0f - end.Y)
        };
        
        this.texture = texture;
        this.textureCoordinates = coordinates;
    }
    
    /// <summary>
    /// Disposes the Texture itself, which affects every SubTexture built on that Texture.
    /// </summary>
    public void Dispose() { this.texture.Dispose(); }

    public Texture GetTexture() { return texture; }

    public Vector2[] GetTextureCoordinates() { return textureCoordinates; }
}
