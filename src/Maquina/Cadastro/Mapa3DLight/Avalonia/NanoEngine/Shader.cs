/*
 * Wraps one linked OpenGL program and sets its uniforms by name. The constructor compiles a vertex
 * and a fragment stage, each prefixed with the context's GLSL version line, links them and
 * registers the program with GPUObjectManager. Dispose deletes and unregisters the program once.
 * Uniform setters write into the program currently in use, so Bind must come first. They look
 * names up through a single static unmanaged buffer that the static Init allocates and Deinit
 * frees.
 */
using System.Numerics;
using System.Runtime.InteropServices;

using Silk.NET.OpenGL;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public partial class Shader : IDisposable
{
	public enum DataType
	{
		None,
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
		Bool,
	}

	/// <summary>
	/// Must run before any uniform setter, since StringToChar writes into this 512-byte buffer.
	/// </summary>
	public static void Init() {
		unmanagedBuffer = Marshal.AllocHGlobal(bufferSize);
	}

	/// <summary>
	/// Zeroing the pointer makes a second Deinit harmless.
	/// </summary>
	public static void Deinit() {
		if (unmanagedBuffer != IntPtr.Zero) {
			Marshal.FreeHGlobal(unmanagedBuffer);
			unmanagedBuffer = IntPtr.Zero;
		}
	}

	private static readonly byte[] Buffer = new byte[512];
	private static int i;
	private static int bufferSize = 512;
	private static nint unmanagedBuffer = IntPtr.Zero;

	uint spo;
	bool disposed;

	public Shader(string vertexSrc, string fragmentSrc)
		: this(vertexSrc, fragmentSrc, new List<string>()) { }

	public Shader(string vertexSrc, string fragmentSrc, List<string> feedbackVaryings)
	{
		var vertexShader = LoadShader(ShaderType.VertexShader, vertexSrc);
		var fragmentShader = LoadShader(ShaderType.FragmentShader, fragmentSrc);

		spo = GPUContext.GL.CreateProgram();
		GPUContext.GL.AttachShader (spo, vertexShader);
		GPUContext.GL.AttachShader(spo, fragmentShader);

		// Transform feedback varyings have to be declared before linking to take effect; they are
		// captured interleaved into one buffer.
		if(feedbackVaryings is not null && feedbackVaryings.Count > 0)
            GPUContext.GL.TransformFeedbackVaryings(spo, (uint) feedbackVaryings.Count, feedbackVaryings.ToArray(), TransformFeedbackBufferMode.InterleavedAttribs);

		GPUContext.GL.LinkProgram(spo);

        GPUContext.GL.GetProgram(spo, GLEnum.LinkStatus, out int success);
		// On link failure, the program and both stages are deleted before the exception carries
		// the link log.
		if(success == 0)
		{
			string log = GPUContext.GL.GetProgramInfoLog(spo);
			GPUContext.GL.DeleteProgram(spo);
			GPUContext.GL.DeleteShader(vertexShader);
			GPUContext.GL.DeleteShader(fragmentShader);
			throw new Exception($"Program failed to link with error: {log}");
		}

		// After a successful link the program keeps its own binary, so the stage objects are
		// detached and deleted.
		GPUContext.GL.DetachShader(spo, vertexShader);
		GPUContext.GL.DetachShader(spo, fragmentShader);
		GPUContext.GL.DeleteShader(vertexShader);
		GPUContext.GL.DeleteShader(fragmentShader);

		GPUObjectManager.Alloc(GPUObjectType.Shader, spo);
	}

	public void Bind() {
		GPUContext.GL.UseProgram(spo);
	}

	public void Unbind() {
		GPUContext.GL.UseProgram(0);
	}

	/// <summary>
	/// Each setter looks the location up on every call and writes to the bound program. An unknown
	/// name gives location −1, which OpenGL ignores.
	/// </summary>
	public unsafe void SetBoolean(string name, bool value) {
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		GPUContext.GL.Uniform1 (location, value ? 1 : 0);
	}

	public unsafe void SetInteger(string name, int value) {
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		GPUContext.GL.Uniform1 (location, value);
	}
	
	public unsafe void SetUnsignedInteger(string name, uint value) {
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		GPUContext.GL.Uniform1 (location, value);
	}

	public unsafe void SetFloat(string name, float value) {
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		GPUContext.GL.Uniform1 (location, value);
	}

    public unsafe void SetVector2f(string name, Vector2 value) {
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		GPUContext.GL.Uniform2 (location, value.X, value.Y);
	}

	public unsafe void SetVector3f(string name, Vector3 value) {
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		GPUContext.GL.Uniform3 (location, value.X ,value.Y, value.Z);
	}
	
	public unsafe void SetVector4f(string name, Vector4 value) {
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		GPUContext.GL.Uniform4 (location, value.X, value.Y, value.Z, value.W);
	}

	public unsafe void SetMatrix4f(string name, Matrix4x4 value)
	{
		if(name == null) return;
		int location = GPUContext.GL.GetUniformLocation(spo, StringToChar(name)!);
		// The 16 floats are passed in Matrix4x4 field order, M11 to M44, with the transpose flag
		// off.
		GPUContext.GL.UniformMatrix4(location, 1, false, (float*)&value);
	}

	/// <summary>
	/// Sets each element through its own uniform name (name[0], name[1] and so on), with one
	/// location lookup per element.
	/// </summary>
	public void SetIntArray(string name, int[] values, uint count)
	{
		if (values == null || name == null) return;
		for(var i = 0; i < values.Length; i++)
		{
			SetInteger(name + "["+ i.ToString() +"]", values[i]);
		}
	}
	
	/// <summary>
	/// The flag stops a second Dispose from deleting or freeing the program twice.
	/// </summary>
	public void Dispose()
	{
		if(!disposed)
		{
			disposed = true;
			GPUContext.GL.DeleteProgram(spo);
			GPUObjectManager.Free(GPUObjectType.Shader, spo);
		}
	}

	/// <summary>
	/// Writes the name as NUL-terminated ASCII into the buffer that Init allocates, so uniform
	/// lookups allocate nothing; the pointer is valid until the next call.
	/// </summary>
	static unsafe byte* StringToChar(string name)
	{
		byte* chars = (byte*)unmanagedBuffer;
		// At most 511 bytes are written, so the terminator always fits; GetBytes throws when the
		// name is longer.
		int length = System.Text.Encoding.ASCII.GetBytes(name, new Span<byte>(chars, bufferSize - 1));
		chars[length] = 0;
		return chars;
	}

	string GetVersionDirective()
	{
		return "#version " + GPUContext.GetGLSLVersion() + "\n";
	}

	uint LoadShader(ShaderType type, string src)
	{
		var shader = GPUContext.GL.CreateShader(type);
		GPUContext.GL.ShaderSource(shader, GetVersionDirective() + src);
		GPUContext.GL.CompileShader(shader);
		var infoLog = GPUContext.GL.GetShaderInfoLog(shader);
		// Any non-blank compile log counts as failure, and the stage object is deleted before the
		// exception is thrown.
		if(!string.IsNullOrWhiteSpace(infoLog))
		{
			GPUContext.GL.DeleteShader(shader);
			throw new Exception($"Error compiling shader of type {type}, failed with error {infoLog}");
		}
		return shader;
	}
}
