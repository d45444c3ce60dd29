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
/// Data may point into FixedBuffer while 128 ints suffice, so copying the struct can leave Data
/// pointing into the old copy.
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
