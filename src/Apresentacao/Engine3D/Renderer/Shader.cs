/*
 * Compiles a vertex shader and a fragment shader into an OpenGL ES program and sets its uniforms
 * by name. Each stage's source gets a #version line from GPUContext in front of it before
 * compiling. The program is then linked, with transform feedback outputs if any are given, and the
 * stage objects are deleted, leaving only the program handle. The uniform setters look up the
 * location on every call and write to whichever program is current, so Bind must come first. Init
 * and Deinit manage one unmanaged 512-byte block shared by the class.
 */
using Silk.NET.OpenGLES;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Solribex.Apresentacao.Engine3D.Renderer
{
    public partial class Shader : IDisposable
    {
        /// <summary>
        /// None is zero. LayoutElement and VertexArray switch on the other values to get sizes,
        /// component counts and GL attribute types.
        /// </summary>
        public enum DataType
        {
            None = 0,
            Float,
            Vector2f,
            Vector3f,
            Vector4f,
            Int,
            Vector2i,
            Vector3i,
            Vector4i,
            Matrix3f,
            Matrix4f,
            Bool
        }

        private static readonly byte[] Buffer = new byte[512];
        private static int bufferSize = 512;
        private static nint unmanagedBuffer = nint.Zero;
        private static int i = 0;
        private uint spo;
        private bool disposed = false;

        /// <summary>
        /// Allocates the shared unmanaged block with Marshal.AllocHGlobal. Deinit releases it and
        /// resets the pointer, so a second Deinit does nothing.
        /// </summary>
        public static void Init()
        {
            unmanagedBuffer = Marshal.AllocHGlobal(bufferSize);
        }

        public static void Deinit()
        {
            if (unmanagedBuffer != nint.Zero)
            {
                Marshal.FreeHGlobal(unmanagedBuffer);
                unmanagedBuffer = nint.Zero;
            }
        }

        /// <summary>
        /// Delegates with an empty varyings list, which skips the transform feedback step.
        /// </summary>
        public Shader(string vertexSrc, string fragmentSrc) : this(vertexSrc, fragmentSrc, new List<string>()) { }

        public Shader(string vertexSrc, string fragmentSrc, List<string> feedbackVaryings)
        {
            uint vertex = LoadShader(ShaderType.VertexShader, vertexSrc);
            uint fragment = LoadShader(ShaderType.FragmentShader, fragmentSrc);

            spo = GPUContext.GL.CreateProgram();
            GPUContext.GL.AttachShader(spo, vertex);
            GPUContext.GL.AttachShader(spo, fragment);

            // Varyings must be declared before LinkProgram because GL applies them at the next
            // link. SeparateAttribs sends each output to its own buffer binding.
            if (feedbackVaryings != null && feedbackVaryings.Count > 0)
            {
                GPUContext.GL.TransformFeedbackVaryings(spo, (uint)feedbackVaryings.Count, feedbackVaryings.ToArray(), TransformFeedbackBufferMode.SeparateAttribs);
            }

            GPUContext.GL.LinkProgram(spo);

            GPUContext.GL.GetProgram(spo, GLEnum.LinkStatus, out int success);
            // A link failure throws with the program info log, after deleting the program and
            // shader objects created so far.
            if (success == 0)
            {
                string log = GPUContext.GL.GetProgramInfoLog(spo);
                GPUContext.GL.DeleteProgram(spo);
                GPUContext.GL.DeleteShader(vertex);
                GPUContext.GL.DeleteShader(fragment);
                throw new Exception("Program failed to link with error: " + log);
            }

            // Once linked, the program keeps its own executable, so the stage objects are detached
            // and deleted to release them.
            GPUContext.GL.DetachShader(spo, vertex);
            GPUContext.GL.DetachShader(spo, fragment);
            GPUContext.GL.DeleteShader(vertex);
            GPUContext.GL.DeleteShader(fragment);

            GPUObjectManager.Alloc(GPUObjectType.Shader, spo);
        }

        public void Bind()
        {
            GPUContext.GL.UseProgram(spo);
        }

        public void Unbind()
        {
            GPUContext.GL.UseProgram(0);
        }
        /// <summary>
        /// Each setter from here on ignores a null name. An unknown name yields location -1, which
        /// GL ignores without error, so a misspelt uniform has no effect. A bool is sent as the
        /// integer 1 or 0.
        /// </summary>
        public unsafe void SetBoolean(string name, bool value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.Uniform1(location, value ? 1 : 0);
        }

        public unsafe void SetInteger(string name, int value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.Uniform1(location, value);
        }

        /// <summary>
        /// Uses the unsigned form of glUniform1, so the GLSL uniform must be declared uint for the
        /// call to match.
        /// </summary>
        public unsafe void SetUnsignedInteger(string name, uint value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.Uniform1(location, value);
        }

        public unsafe void SetFloat(string name, float value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.Uniform1(location, value);
        }

        public unsafe void SetVector2f(string name, Vector2 value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.Uniform2(location, value.X, value.Y);
        }

        public unsafe void SetVector3f(string name, Vector3 value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.Uniform3(location, value.X, value.Y, value.Z);
        }

        public unsafe void SetVector4f(string name, Vector4 value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.Uniform4(location, value.X, value.Y, value.Z, value.W);
        }

        /// <summary>
        /// The 16 floats are passed in field order M11, M12, M13, M14, M21 and so on, with no
        /// transpose. GL reads them column by column, so each System.Numerics row becomes a GLSL
        /// column.
        /// </summary>
        public unsafe void SetMatrix4f(string name, Matrix4x4 value)
        {
            if (name == null)
            {
                return;
            }

            int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name));
            GPUContext.GL.UniformMatrix4(location, 1, false, (float*)&value);
        }

        /// <summary>
        /// Sets each element under its own indexed name, for example "u[0]" and then "u[1]", with
        /// one location lookup per element. The loop runs over values.Length.
        /// </summary>
        public void SetIntArray(string name, int[] values, uint count)
        {
            if (values == null || name == null)
            {
                return;
            }

            for (int i = 0; i < values.Length; i++)
            {
                SetInteger(name + "[" + i + "]", values[i]);
            }
        }

        /// <summary>
        /// Deletes the program only once; the flag makes later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                GPUContext.GL.DeleteProgram(spo);
                GPUObjectManager.Free(GPUObjectType.Shader, spo);
            }
        }

        private string GetVersionDirective()
        {
            return "#version " + GPUContext.GetGLSLVersion() + "\n";
        }

        /// <summary>
        /// Any non-blank info log is treated as a compile failure, not just a failed status. The
        /// shader object is deleted before the exception is thrown.
        /// </summary>
        private uint LoadShader(ShaderType type, string src)
        {
            uint shader = GPUContext.GL.CreateShader(type);
            // A #version line must come first in GLSL source, so it is prepended here rather than
            // expected inside src.
            GPUContext.GL.ShaderSource(shader, GetVersionDirective() + src);
            GPUContext.GL.CompileShader(shader);

            string infoLog = GPUContext.GL.GetShaderInfoLog(shader);
            if (!string.IsNullOrWhiteSpace(infoLog))
            {
                GPUContext.GL.DeleteShader(shader);
                throw new Exception($"Error compiling shader of type {type}, failed with error {infoLog}");
            }

            return shader;
        }
    }
}
