/*
 * Plain mesh data: an optional name, vertices of position and normal, and uint indices.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct MeshData
{
    public string? Name;
    public VertexData[]? Vertices;
    public uint[]? Indices;
}

public struct VertexData
{
    public Vector3 Position;
    public Vector3 Normal;
}
