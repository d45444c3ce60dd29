using System.Runtime.CompilerServices;
// ReSharper disable FieldCanBeMadeReadOnly.Global
// ReSharper disable CheckNamespace
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable InconsistentNaming
// ReSharper disable FieldCanBeMadeReadOnly.Local
// ReSharper disable ConvertToConstant.Local
// ReSharper disable RedundantExplicitArraySize

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal enum Capacity
{
	ILFixed = 128
}

/// <summary>
/// Data points to unmanaged memory that IntList allocates; FixedBuffer is not used for it.
/// </summary>
public struct IntListData
{
	public unsafe fixed int FixedBuffer[(int)(Capacity.ILFixed)];
	public unsafe int* Data;

	public int NumFields;
	public int Num;
	public int Cap;
	public int FreeElement;
}
