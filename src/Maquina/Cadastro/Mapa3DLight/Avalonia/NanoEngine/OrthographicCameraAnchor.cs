/*
 * Lists two anchor choices for an orthographic camera: Center as 0 and TopLeft as 1.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public enum OrthographicCameraAnchor
{
    Center      = 0,
    TopLeft     = 1,
}
