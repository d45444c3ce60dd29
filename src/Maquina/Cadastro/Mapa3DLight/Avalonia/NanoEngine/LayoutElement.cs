/*
 * Describes one vertex attribute by shader data type, name and normalization flag, and computes
 * its byte size from the type at construction. Offset is not set here and stays 0 until assigned.
 */
using System.Diagnostics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class LayoutElement
{
	public LayoutElement(Shader.DataType type, string name, bool normalized = false)
	{
		Type = type;
		Name = name;
		Normalized = normalized;
		Size = GetSize();
	}

	public int GetComponentCount()
	{
		switch (Type)
		{
			case Shader.DataType.Float:    return 1;
			case Shader.DataType.Vector2f:   return 2;
			case Shader.DataType.Vector3f:   return 3;
			case Shader.DataType.Vector4f:   return 4;
			// Matrices report 3 or 4 components, the same as a vector, while GetSize covers the
			// whole matrix at 36 or 64 bytes.
			case Shader.DataType.Matrix3f:   return 3;
			case Shader.DataType.Matrix4f:   return 4;
			case Shader.DataType.Int:      return 1;
			case Shader.DataType.Vector2i:   return 2;
			case Shader.DataType.Vector3i:   return 3;
			case Shader.DataType.Vector4i:   return 4;
			case Shader.DataType.Bool:     return 1;
		}
		
		Debug.Assert(false, "Shader.DataType não conhecido!");
		return 0;
	}
	
	public uint GetSize()
	{
		switch (Type)
		{
			case Shader.DataType.Float:    return 4;
			case Shader.DataType.Vector2f:   return 4 * 2;
			case Shader.DataType.Vector3f:   return 4 * 3;
			case Shader.DataType.Vector4f:   return 4 * 4;
			case Shader.DataType.Matrix3f:   return 4 * 3 * 3;
			case Shader.DataType.Matrix4f:   return 4 * 4 * 4;
			case Shader.DataType.Int:      return 4;
			case Shader.DataType.Vector2i:   return 4 * 2;
			case Shader.DataType.Vector3i:   return 4 * 3;
			case Shader.DataType.Vector4i:   return 4 * 4;
			// Bool takes one byte, unlike Int, which takes four. An unknown type fails the
			// assertion in debug builds and gives a size of 0.
			case Shader.DataType.Bool:     return 1;
		}
		Debug.Assert(false, "Shader::DataType não conhecido!");
		return 0;
	}

	public string Name;
	public Shader.DataType Type;
	public uint Size;
	public uint Offset;
	public bool Normalized;
}
