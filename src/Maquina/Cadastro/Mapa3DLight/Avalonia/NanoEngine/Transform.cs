/*
 * Position, rotation and per-axis scale that map a local point p to Position + Rotation(Scale *
 * p). Apply composes two transforms, Inverse and RelativeTo undo them, and Blend interpolates.
 * ToMatrix gives the same mapping as a row-vector matrix. LookAt rebuilds only the rotation from a
 * target direction.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct Transform
{
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Scale;

    /// <summary>
    /// A scale axis smaller than this in magnitude inverts to 0 instead of a huge value.
    /// </summary>
    private const float Epsilon = 0.000001f;

    /// <summary>
    /// Zero position, identity rotation and unit scale. A default(Transform) or a fresh array
    /// element skips this constructor and gets zero scale and an all-zero quaternion.
    /// </summary>
    public static readonly Transform Identity = new Transform();

    public Transform() {
        Position    = new Vector3(0);
        Rotation    = Quaternion.Identity;
        Scale       = new Vector3(1);
    }
    
    public Transform(Vector3 position, Quaternion rotation, Vector3 scale) {
        Position    = new Vector3(0);
        Rotation    = Quaternion.Identity;
        Scale       = new Vector3(1);
        
        this.Position   = position;
        this.Rotation   = rotation;
        this.Scale      = scale;
    }

    /// <summary>
    /// The argument acts as the outer transform, applied after this one, so Position becomes
    /// argument.ApplyPoint(this.Position). For example, (1,0,0) under scale 2, a 90° turn about Z
    /// and offset (0,0,5) becomes (2,0,0), then (0,2,0), then (0,2,5).
    /// </summary>
    public Transform Apply(Transform transform)
    {
        Transform outTransform = new Transform();
        outTransform.Scale      = transform.Scale * this.Scale;
        outTransform.Rotation   = Quaternion.Normalize(Quaternion.Multiply(transform.Rotation, this.Rotation));
        outTransform.Position   = Vector3.Transform(transform.Scale * this.Position, transform.Rotation);
        outTransform.Position   = transform.Position + outTransform.Position;

        return outTransform;
    }

    public Vector3 ApplyVector(Vector3 vector)
    {
        return Vector3.Transform(this.Scale * vector, this.Rotation);
    }
    
    public Vector3 ApplyPoint(Vector3 point)
    {
        var p = Vector3.Transform(this.Scale * point, this.Rotation);
        p = this.Position + p;
        return p;
    }
    
    /// <summary>
    /// Expresses this transform in the parent's local space by applying the parent's inverse as the
    /// outer transform.
    /// </summary>
    public Transform RelativeTo(Transform parent)
    {
        return Apply(parent.Inverse());
    }
    
    /// <summary>
    /// Undoes ApplyPoint in reverse order: translation, then rotation, then scale.
    /// </summary>
    public Vector3 ToRelative(Vector3 worldPoint)
    {
        Transform inverse = Inverse();
        return inverse.Scale * Vector3.Transform(worldPoint - Position, inverse.Rotation);
    }

    /// <summary>
    /// Inverts the rotation with Quaternion.Inverse and each scale axis separately; a near-zero
    /// axis inverts to 0 and collapses that axis.
    /// </summary>
    public Transform Inverse()
    {
        Transform outTransform = new Transform();
        outTransform.Rotation = Quaternion.Inverse(Rotation);
        outTransform.Scale.X = (Math.Abs(Scale.X) < Epsilon) ? 0.0f : 1.0f / Scale.X;
        outTransform.Scale.Y = (Math.Abs(Scale.Y) < Epsilon) ? 0.0f : 1.0f / Scale.Y;
        outTransform.Scale.Z = (Math.Abs(Scale.Z) < Epsilon) ? 0.0f : 1.0f / Scale.Z;
        // Position is -S⁻¹(R⁻¹·P): un-rotating comes before un-scaling. Rotation and scale as a
        // pair are exact only for uniform scale, so ToRelative maps points itself.
        outTransform.Position = Vector3.Multiply(outTransform.Scale, Vector3.Transform(-Position, outTransform.Rotation));

        return outTransform;
    }

    /// <summary>
    /// t runs from 0 (this) to 1 (the argument), with a normalized linear quaternion blend;
    /// flipping a target whose dot product is negative takes the shorter arc, since q and -q are
    /// the same rotation.
    /// </summary>
    public Transform Blend(Transform transform, float t)
    {
        Quaternion quaternion = transform.Rotation;
        if (Quaternion.Dot(this.Rotation, quaternion) < 0.0f)
        {
            quaternion = -quaternion;            
        }
        
        return new Transform(
            Vector3.Lerp(this.Position, transform.Position, t),
            Quaternion.Normalize(Quaternion.Lerp(this.Rotation, quaternion, t)),
            Vector3.Lerp(this.Scale, transform.Scale, t)
        );
    }
    
    /// <summary>
    /// Rows are the rotated X, Y and Z axes scaled per axis, with Position in the last row, so
    /// Vector3.Transform(p, matrix) equals ApplyPoint(p).
    /// </summary>
    public Matrix4x4 ToMatrix()
    {
        var ax = Vector3.Transform(new Vector3(1.0f, 0, 0), Rotation);
        var ay = Vector3.Transform(new Vector3(0, 1.0f, 0), Rotation);
        var az = Vector3.Transform(new Vector3(0, 0, 1.0f), Rotation);

        ax = ax * Scale.X; 
        ay = ay * Scale.Y; 
        az = az * Scale.Z; 

        return new Matrix4x4(
            ax.X, ax.Y, ax.Z, 0.0f,
            ay.X, ay.Y, ay.Z, 0.0f,
            az.X, az.Y, az.Z, 0.0f,
            Position.X, Position.Y, Position.Z, 1.0f
        );
    }

    /// <summary>
    /// Changes only Rotation: local +Z is turned to point from target toward Position, so local -Z
    /// faces the target and +Y leans toward worldUp. A Position equal to target, or a worldUp
    /// parallel to that line, normalizes a zero vector and yields NaN.
    /// </summary>
    public void LookAt(Vector3 target, Vector3 worldUp)
    {
        var d = Vector3.Normalize(this.Position - target);
        var x = Vector3.Normalize(Vector3.Cross(worldUp, d));
        var y = Vector3.Cross(d, x);

        // Turns +Z onto d first, then twists about d until the carried-along up axis meets y; the
        // product q1*q0 applies q0 first.
        Quaternion q0 = QuaternionFromVectors(new Vector3(0, 0, 1.0f), d);
        var ry = Vector3.Transform(new Vector3(0, 1.0f, 0), q0);
        Quaternion q1 = QuaternionFromVectors(ry, y);
        Rotation = Quaternion.Normalize(Quaternion.Multiply(q1, q0));
    }
    
    /// <summary>
    /// Shortest-arc rotation built from the half vector: for from X and to Y, half is
    /// (0.707,0.707,0), the cross product gives (0,0,0.707) and w is 0.707, a 90° turn about Z.
    /// </summary>
    private Quaternion QuaternionFromVectors(Vector3 from, Vector3 to)
    {
        var q = new Quaternion(0, 0, 0, 0);

        var u = Vector3.Normalize(from);
        var v = Vector3.Normalize(to);

        if (u == v)
        {
            q.X = 0; q.Y = 0; q.Z = 0; q.W = 1;
        }
        else if (u == -v)
        {
            // Opposite vectors have no unique axis, so the code takes one perpendicular to u and
            // turns 180°: u = (1,0,0) picks Y, which gives axis Z and q = (0,0,1,0).
            Vector3 t = new Vector3(1.0f, 0, 0);

            if (Math.Abs(u.Y) < Math.Abs(u.X)) t = new Vector3(0, 1.0f, 0);
            if (Math.Abs(u.Z) < Math.Abs(u.Y) && Math.Abs(u.Z) < Math.Abs(u.X)) t = new Vector3(0, 0, 1.0f);

            var axis = Vector3.Normalize(Vector3.Cross(u, t));
            q.X = axis.X; q.Y = axis.Y; q.Z = axis.Z; q.W = 0;
        }
        else
        {
            var half = Vector3.Normalize(u + v);
            var cross = Vector3.Cross(u, half);
            q.X = cross.X; q.Y = cross.Y; q.Z = cross.Z; q.W = Vector3.Dot(u, half);
        }

        return q;
    }
}
