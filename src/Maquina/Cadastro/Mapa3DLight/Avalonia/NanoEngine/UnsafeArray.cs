/*
 * Growable array of unmanaged values kept on the pinned object heap, so GetPointer can pass its
 * address to native calls. Count tracks the used slots, while the backing array may be longer.
 */
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal sealed class UnsafeArray<T> where T : unmanaged
{
    private T[] array;
    private uint count;

    public UnsafeArray(int initialCapacity = 4)
    {
        array = GC.AllocateArray<T>(initialCapacity, pinned: true);
        count = 0;
    }

    public uint Count { get => count; }

    public void Append(T value)
    {
        EnsureCapacity(count + 1);
        array[count++] = value;
    }

    public void AppendRange(T[] values)
    {
        if (values == null)
            return;

        EnsureCapacity(count + (uint)values.Length);
        System.Array.Copy(values, 0, this.array, count, values.Length);
        count += (uint)values.Length;
    }

    /// <summary>
    /// Only resets Count; the old values stay in the array.
    /// </summary>
    public void Clear(bool soft = true) { count = 0; }

    /// <summary>
    /// Indexers check the backing array's length, not Count.
    /// </summary>
    public T this[int index] { get => array[index]; set => array[index] = value; }

    public T this[uint index] { get => array[index]; set => array[index] = value; }
    
    public T[] GetArray() { return array; }

    /// <summary>
    /// Address of the first element. The array lives on the pinned heap, so the address holds
    /// until the array grows.
    /// </summary>
    public unsafe T* GetPointer() { return (T*)Unsafe.AsPointer(ref array[0]); }

    /// <summary>
    /// Size in bytes of the used part: 10 floats give 40.
    /// </summary>
    public unsafe uint GetSize() { return count * (uint)sizeof(T); }
    
    /// <summary>
    /// Adds 4096 slots, then doubles until the size is enough: length 4 needing 10000 goes 4100,
    /// 8200, 16400. The values move to a new pinned array, so earlier pointers go stale.
    /// </summary>
    private void EnsureCapacity(uint minCapacity)
    {
        if (minCapacity <= array.Length)
            return;

        int newCapacity = array.Length + 4096;
        while (newCapacity < minCapacity)
            newCapacity *= 2;

        T[] grown = GC.AllocateArray<T>(newCapacity, pinned: true);
        Array.Copy(array, grown, array.Length);
        array = grown;
    }
}
