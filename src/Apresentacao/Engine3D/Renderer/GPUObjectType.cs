/*
 * Kinds of GPU object, passed to GPUObjectManager.Alloc and Free together with each handle.
 */
namespace Solribex.Apresentacao.Engine3D.Renderer
{
    internal enum GPUObjectType
    {
        VertexArray = 0,
        VertexBuffer,
        IndexBuffer,
        Framebuffer,
        Texture,
        Shader
    }
}
