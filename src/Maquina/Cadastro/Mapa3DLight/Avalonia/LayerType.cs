/*
 * Defines an enum with three shape kinds that a layer can take.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia
{
    public enum LayerType
    {
        /// <summary>
        /// Circle is value zero, so an unassigned LayerType reads as Circle.
        /// </summary>
        Circle,
        Polygon,
        Line
    }
}
