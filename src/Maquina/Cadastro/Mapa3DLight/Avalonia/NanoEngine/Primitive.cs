// ReSharper disable UnusedParameter.Global
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// Draw topology that a VertexArray stores and returns through GetPrimitive.
/// </summary>
public enum Primitive
{
    Point,
    Line,
    LineLoop,
    LineStrip,
    Triangle,
}
