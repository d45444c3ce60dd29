// ReSharper disable UnusedParameter.Global
// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// These are category tags for GPUObjectManager's Alloc and Free bookkeeping.
/// </summary>
internal enum GPUObjectType
{
    VertexArray,
    VertexBuffer,
    IndexBuffer,
    Framebuffer,
    Texture,
    Shader,
}
