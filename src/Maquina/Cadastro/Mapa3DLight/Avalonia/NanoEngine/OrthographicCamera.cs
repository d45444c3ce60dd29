/*
 * Builds an orthographic projection once at construction, either centred on the origin or anchored
 * at the top-left corner, and combines it with the inverse of a caller's Transform to give a
 * projection-view matrix.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

using System.Numerics;

public class OrthographicCamera
{
    private Matrix4x4 projection;
    private Matrix4x4 projectionView;

    private float width, height;
    private float zNear, zFar;

    private OrthographicCameraAnchor anchor;

    public OrthographicCamera(float width, float height, float zNear, float zFar, OrthographicCameraAnchor anchor)
    {
        this.width = width;
        this.height = height;
        this.zNear = zNear;
        this.zFar = zFar;
        this.anchor = anchor;

        UpdateProjection();
    }

    public Matrix4x4 GetProjectionViewMatrix(Transform transform)
    {

        RecalculateViewMatrix(transform);
        return projectionView;
    }

    private void RecalculateViewMatrix(Transform transform)
    {
        // In System.Numerics row-vector order the inverse transform (view) is applied first, then
        // the projection.
        projectionView = transform.Inverse().ToMatrix() * projection;
    }

    private void UpdateProjection()
    {
        if (anchor == OrthographicCameraAnchor.Center)
        {
            projection = Matrix4x4.CreateOrthographicOffCenter(-width / 2, width / 2, -height / 2, height / 2, zNear, zFar);
        }
        else
        {
            // Passing bottom = height and top = 0 flips y so that it grows downward, as screen
            // pixels do.
            projection = Matrix4x4.CreateOrthographicOffCenter(0, width, height, 0, zNear, zFar);
        }
    }
}
