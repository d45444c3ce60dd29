// ReSharper disable CheckNamespace
// ReSharper disable InconsistentNaming

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// The node callback receives the node and depth plus the integer center and size.
/// </summary>
public unsafe delegate void QtNodeFunc(Quadtree qt, void* userData, int node, int depth, int mx, int my, int sx, int sy);
