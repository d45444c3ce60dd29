/*
 * Two internal structs: one transform with a visibility flag, and one with a Transform array and a
 * bool array.
 */
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;


internal struct Vehicle
{
    public Transform Transform;
    public bool Visible;
}

internal struct Implement
{
    public Transform[] Transform;
    public bool[] State;
}
