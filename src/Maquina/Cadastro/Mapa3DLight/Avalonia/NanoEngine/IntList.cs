/*
 * Stores records of NumFields ints each in one unmanaged block, addressed as Data[n * NumFields +
 * field]. PushBack appends a record and grows the block when needed. Erase puts a record on a free
 * list threaded through its first field, and Insert reuses the most recently erased record before
 * it appends. Erased records still count in Size.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public class IntList
{	
	private IntListData il;

	public IntList(int numFields) {
		Create(numFields);
	}
	
	~IntList() {
		Destroy();
	}
	
	/// <summary>
	/// The memory is kept; only the count and the free list are reset.
	/// </summary>
	public void Clear()	{
		il.Num = 0;
		il.FreeElement = -1;
	}
	public int Size() { return il.Num; }
	public int Get(int n, int field) {
		Debug.Assert(n >= 0 && n < il.Num, "Invalid Range");
        unsafe {
            return il.Data[n * il.NumFields + field];
        }
    }
	
	public void Set(int n, int field, int val) {
		Debug.Assert(n >= 0 && n < il.Num, "Invalid Range");
        unsafe {
            il.Data[n * il.NumFields + field] = val;
        }
    }
	
	public int PushBack() {		
		// realloc if needed
		int need = (il.Num + 1) * il.NumFields;
		unsafe
		{
			if (need > il.Cap) {
				// Growth doubles what is needed. With 3 fields and 10 records, need is 33 ints,
				// and if Cap is smaller the block becomes 66 ints, or 264 bytes.
				int newCap = need * 2;
				il.Data = (int*)Marshal.ReAllocHGlobal((IntPtr)il.Data, newCap * 4);
				il.Cap = newCap;
			}
		}
		// The new record's fields are not set and hold whatever the memory held before.
		return il.Num++;
	}
	
	public void PopBack() {
		Debug.Assert(il.Num > 0, "Empty list");
		il.Num--;
	}
	public int Insert() {
		if (il.FreeElement != -1) {
			int n = il.FreeElement;
        	unsafe
			{
				int b = n * il.NumFields;
				il.FreeElement = il.Data[b];
			}
			return n;
		} else {
			return PushBack();
		}
	}
	
	public void Erase(int n) {        
		unsafe
		{
			int b = n * il.NumFields;
			il.Data[b] = il.FreeElement;
		}
		il.FreeElement = n;
	}
	
	private void Create(int numFields) {
		unsafe
		{
			// The data starts on the unmanaged heap: the inline buffer moves with this object
			// whenever the garbage collector compacts, and a pointer into it would go stale.
			il.Data = (int*)Marshal.AllocHGlobal((int)Capacity.ILFixed * 4);
		}
		il.Num = 0;
		il.Cap = (int)Capacity.ILFixed;
		il.NumFields = numFields;
		il.FreeElement = -1;
	}
	
	private void Destroy() {        
        unsafe
		{
			fixed (int* p = il.FixedBuffer)
				if (il.Data != p) Marshal.FreeHGlobal((IntPtr)il.Data);
		}
	}
	
}
