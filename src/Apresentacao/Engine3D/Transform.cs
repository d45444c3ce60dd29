using System;
using System.Numerics;
using Solribex.Apresentacao.Engine3D.Util;

namespace Solribex.Apresentacao.Engine3D;
/// <summary>
/// Transform representa um Translate, Scale e Rotation da Matrix Mathematica
/// </summary>
public struct Transform
{
    /// <summary>
    /// Built with the parameterless constructor, so the scale is one and the rotation is identity,
    /// not all zeros.
    /// </summary>
    public static readonly Transform Identity = new Transform();
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Scale;

    /// <summary>
    /// Scale components with a magnitude below this value count as zero in Inverse.
    /// </summary>
    const float Epsilon = 1e-6f;
    
    #region Construtores
    public Transform()
    {
        Position = new Vector3(0);
        Rotation = Quaternion.Identity;
        Scale = new Vector3(1);
    }

    /// <summary>
    /// The values are stored as given. The rotation is not normalized here.
    /// </summary>
    public Transform(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        Position = new Vector3(0);
        Rotation = Quaternion.Identity;
        Scale = new Vector3(1);

        Position = position;
        Rotation = rotation;
        Scale = scale;
    }

    #endregion


    #region Funções 

    /// <summary>
    /// Aplica uma transform com a transform atual
    /// </summary>
    /// <param name="transform"></param>
    /// <returns>Nova Transform</returns>
    public Transform Apply(Transform transform)
    {
        // Expresses this transform inside the given one: scale, then rotate, then translate by the
        // parent. For example, position (1,0,0) under a parent with scale 2 and position (0,5,0)
        // and no rotation gives (2,5,0).
        Transform t = new Transform();
        t.Scale = transform.Scale * Scale;
        // The parent rotation is applied after the child's. Normalizing keeps rounding drift from
        // building up over repeated composition.
        t.Rotation = Quaternion.Normalize(Quaternion.Multiply(transform.Rotation, Rotation));
        t.Position = Vector3.Transform(transform.Scale * Position, transform.Rotation);
        t.Position = transform.Position + t.Position;
        return t;
    }

    /// <summary>
    /// Aplica a transformação no vetor
    /// </summary>
    /// <param name="vector"></param>
    /// <returns></returns>
    public Vector3 ApplyVector(Vector3 vector)
    {
        return Vector3.Transform(Scale * vector, Rotation);
    }
    
    /// <summary>
    /// Aplica a transformação no ponto
    /// </summary>
    /// <param name="point"></param>
    /// <returns></returns>
    public Vector3 ApplyPoint(Vector3 point)
    {
        return Vector3.Transform(Scale * point, Rotation) + Position;
    }


    /// <summary>
    ///  Utilizado para aplicar uma transformation relativa a um outro transform
    ///  caso seja o mundo, a transform parent será identidade, o que significa
    ///  que nada vai mudar.
    /// </summary>
    /// <param name="parent"></param>
    /// <returns>Nova Transform</returns>
    public Transform RelativeTo(Transform parent)
    {
        // Composing with the parent's inverse removes the parent, so an identity parent leaves the
        // result unchanged.
        Transform t = parent.Inverse();
        return Apply(t);
    }

    
    /// <summary>
    /// Converte um vetor para relativo. Basicamente faz o inverso da transformação
    /// </summary>
    /// <param name="worldPoint"></param>
    /// <returns></returns>
    public Vector3 ToRelative(Vector3 worldPoint)
    {
        // Undoes translation, then rotation, then scale: ApplyPoint's order reversed.
        Transform t = Inverse();
        return t.Scale * Vector3.Transform(worldPoint - Position, t.Rotation);
    }
    
    /// <summary>
    /// Retorna uma transform inversa
    /// </summary>
    /// <returns></returns>
    public Transform Inverse()
    {
        Transform t = new Transform();

        // Inverte a rotação
        t.Rotation = Quaternion.Inverse(Rotation);


        // Inverte a escala. Vamos considerar zero e os eixos proximos de zero para zero.
        t.Scale.X = Math.Abs(Scale.X) < Epsilon ? 0.0f : 1 / Scale.X;
        t.Scale.Y = Math.Abs(Scale.Y) < Epsilon ? 0.0f : 1 / Scale.Y;
        t.Scale.Z = Math.Abs(Scale.Z) < Epsilon ? 0.0f : 1 / Scale.Z;

        // Translação: un-rotating comes before un-scaling.
        t.Position = Vector3.Multiply(t.Scale, Vector3.Transform(-Position, t.Rotation));
        return t;
    }
    
    /// <summary>
    /// Faz uma interpolação dos dados
    /// </summary>
    /// <param name="transform"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    public Transform Blend(Transform transform, float t)
    {
        Quaternion _rotation = transform.Rotation;
        // The quaternions q and -q are the same rotation. Flipping to a positive dot product makes
        // the lerp follow the shorter arc.
        if (Quaternion.Dot(Rotation, _rotation) < 0.0f)
        {
            _rotation = -_rotation;
        }

        // This is a normalized lerp, not a slerp, so the angular speed is not constant across t
        // for large angles.
        return new Transform(
            Vector3.Lerp(Position, transform.Position, t),
            Quaternion.Normalize(Quaternion.Lerp(Rotation, _rotation, t)),
            Vector3.Lerp(Scale, transform.Scale, t));
    }
    
    /// <summary>
    /// Convert TRS into Matrix
    /// </summary>
    /// <returns></returns>
    public Matrix4x4 ToMatrix()
    {
        // Each row holds a scaled rotated axis and the last row holds the translation, following
        // the row-vector convention of System.Numerics.
        Vector3 axisX = Vector3.Transform(new Vector3(1, 0, 0), Rotation);
        Vector3 axisY = Vector3.Transform(new Vector3(0, 1, 0), Rotation);
        Vector3 axisZ = Vector3.Transform(new Vector3(0, 0, 1), Rotation);

        axisX *= Scale.X;
        axisY *= Scale.Y;
        axisZ *= Scale.Z;
        return new Matrix4x4(
            axisX.X, axisX.Y, axisX.Z, 0,
            axisY.X, axisY.Y, axisY.Z, 0,
            axisZ.X, axisZ.Y, axisZ.Z, 0,
            Position.X, Position.Y, Position.Z, 1);
    }

    /// <summary>
    /// Altera a transformação para olhar para um ponto
    /// </summary>
    /// <param name="target"></param>
    /// <param name="worldUp"></param>
    public void LookAt(Vector3 target, Vector3 worldUp)
    {
        // Calculate the direction from the target to the current position
        var forward = Vector3.Normalize(Position - target);
        // worldUp must not be parallel to forward, because the cross product would be zero and
        // normalizing it yields NaN.
        var side = Vector3.Normalize(Vector3.Cross(worldUp, forward));
        var up = Vector3.Cross(forward, side);

        // The local +Z axis is turned to point away from the target.
        var startRotation = QuaternionFromVectors(new Vector3(0, 0, 1), forward);

        var rotatedUp = Vector3.Transform(new Vector3(0, 1, 0), startRotation);

        // A second rotation rolls around forward so that the rotated local up matches the computed
        // up.
        var finalRotation = QuaternionFromVectors(rotatedUp, up);

        // Apply the final rotation
        Rotation = Quaternion.Normalize(Quaternion.Multiply(finalRotation, startRotation));
    }

    /// <summary>
    /// Calculates the quaternion needed to rotate a vector from one direction to another.
    /// </summary>
    /// <param name="from">The initial direction vector.</param>
    /// <param name="to">The target direction vector.</param>
    /// <returns>Quaternion representing the rotation from the initial direction to the target direction.</returns>
    private Quaternion QuaternionFromVectors(Vector3 from, Vector3 to)
    {
        // The special cases below use exact equality, so nearly opposite vectors fall into the
        // general case.
        Quaternion result = new Quaternion(0, 0, 0, 0);
        // Normalize the input vectors (avoid potential issues with non-unit vectors)
        Vector3 normalizedFrom = Vector3.Normalize(from);
        Vector3 normalizedTo = Vector3.Normalize(to);

        // Check for special cases
        if (normalizedFrom == normalizedTo) // Vectors are already aligned
        {
            result.X = 0f;
            result.Y = 0f;
            result.Z = 0f;
            result.W = 1f;
        }
        else if (normalizedFrom == -normalizedTo) // Opposite vectors, rotate by 180 degrees about any axis
        {
            // Picks the axis least aligned with 'from', so the cross product below stays well away
            // from zero.
            Vector3 axis = new Vector3(1, 0, 0); // Arbitrary axis vector
                                                 // Choose the axis that is not parallel to 'from'
            if (Math.Abs(normalizedFrom.Y) < Math.Abs(normalizedFrom.X))
                axis = new Vector3(0, 1, 0);
            if (Math.Abs(normalizedFrom.Z) < Math.Abs(normalizedFrom.Y) && Math.Abs(normalizedFrom.Z) < Math.Abs(normalizedFrom.X))
                axis = new Vector3(0, 0, 1);

            // Calculate a perpendicular vector to 'from' by taking the cross product
            axis = Vector3.Normalize(Vector3.Cross(normalizedFrom, axis));

            result.X = axis.X;
            result.Y = axis.Y;
            result.Z = axis.Z;
            // W = 0 is a half turn about the axis.
            result.W = 0f;
        }
        else // General case
        {
            // Halfway vector between 'from' and 'to'
            var halfway = Vector3.Normalize(normalizedFrom + normalizedTo);

            // Calculate the cross product between 'from' and the normalized halfway vector
            // This cross product gives the axis of rotation necessary to rotate 'from' towards 'to'
            var axis = Vector3.Cross(normalizedFrom, halfway);

            // Assign the components of the computed quaternion
            result.X = axis.X;  // X component of the quaternion axis
            result.Y = axis.Y;  // Y component of the quaternion axis
            result.Z = axis.Z;  // Z component of the quaternion axis
            result.W = Vector3.Dot(normalizedFrom, halfway);
            // W component: dot product between 'from' and the normalized halfway vector
            // This indicates the amount of rotation needed around the axis defined by the cross product
        }

        return result;
    }
    #endregion
}
