/*
 * Holds a perspective projection built once from field of view, aspect ratio and clip distances,
 * and multiplies the inverse of a camera Transform by it to give the projection-view matrix.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

using System.Numerics;

public class PerspectiveCamera
{
    private Matrix4x4 projection;
    private Matrix4x4 projectionView;
    private float aspect;
    private float fovy;
    private float zNear, zFar;

    public PerspectiveCamera(float aspect, float fovy, float zNear, float zFar)
    {
        this.aspect = aspect;
        this.fovy = fovy;
        this.zNear = zNear;
        this.zFar = zFar;

        UpdateProjection();
    }

    public Matrix4x4 GetProjectionMatrix()
    {

        return projection;
    }

    public Matrix4x4 GetProjectionViewMatrix(Transform transform)

    {
        projectionView = transform.Inverse().ToMatrix() * projection;

        return projectionView;
    }

    private void UpdateProjection()
    {
        // CreatePerspectiveFieldOfView takes fovy in radians and throws unless 0 < fovy < π and 0
        // < zNear < zFar.
        projection = Matrix4x4.CreatePerspectiveFieldOfView(fovy, aspect, zNear, zFar);
    }
}
