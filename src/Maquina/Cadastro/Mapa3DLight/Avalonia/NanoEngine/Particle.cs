/*
 * Holds one particle's type, motion, lifetime, size, color and spin; ParticleType lists two kinds,
 * Generator and Normal.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct Particle
{
    public int     Type;
    public Vector3 Position;
    public Vector3 Velocity;
    public float   LifeTime;
    public float   Size;
    public float   Life;
    public Vector4 Color;
    public float   AngularVelocity;
    public float   Rotation;
}

public enum ParticleType
{
    Generator,
    Normal
}
