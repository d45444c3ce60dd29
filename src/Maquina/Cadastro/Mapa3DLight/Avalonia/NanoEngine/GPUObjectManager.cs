/*
 * Tracks live GPU object IDs in debug output so that leaks and double frees show up. Alloc and
 * Free find or create one GPUObject for each pair of object type and calling thread, and it
 * records each ID with the stack trace taken when the ID was allocated. CheckLeaks walks every
 * tracker and prints the IDs still held, with their traces when Verbose is set. Trackers are per
 * thread, so an object has to be freed on the thread that allocated it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal sealed class GPUObject
{
	public GPUObject(GPUObjectType gpuObjectType, Thread thread)
	{
		allocations = new HashSet<uint>();
		this.gpuObjectType = gpuObjectType;
		this.thread = thread;
		verboseText = new Dictionary<uint, string>();
	}
	
	public GPUObjectType GPUObjectType => gpuObjectType;

	public void Alloc(uint objectID, string verboseText)
	{
		// A repeated ID is only logged and its first stack trace is kept. So allocations and
		// verboseText always hold the same IDs, which CheckLeaks relies on when it reads
		// verboseText[id].
		if (!allocations.Add(objectID))
			Debug.WriteLine("Adicionado objeto ja existente em: " + gpuObjectType + " (" + objectID + " - " + thread.Name + ")");
		else {
			this.verboseText.Add(objectID, verboseText);
		}
	}

	public void Free(uint objectID) {
		// Freeing an unknown ID, for example a second time, logs a message instead of throwing.
		if (!allocations.Remove(objectID))
			Debug.WriteLine("Removendo objeto inexistente: " + gpuObjectType + " (" + objectID + " - " + thread.Name + ")");
		else {
			verboseText.Remove(objectID);
		}
	}

	public void CheckLeaks(bool verbose)
	{
		if (allocations.Count > 0) {
			foreach (uint id in allocations) {
				Debug.WriteLine("Vazamento de objeto: " + gpuObjectType + " (ID: " + id
					+ " - Thread: " + thread.ManagedThreadId + ")");
				if (verbose) {
					Debug.WriteLine(verboseText[id]);
				}
			}
		}
	}
	
	private HashSet<uint> allocations;
	private Dictionary<uint, string> verboseText;
	private GPUObjectType gpuObjectType;
	private Thread thread;
};

internal static class GPUObjectManager
{
	public static void Alloc(GPUObjectType gpuObjectType, uint objectID)
	{
		GPUObject gpuObject;
		// The key pairs the object type with the managed thread ID, for example (IndexBuffer, 7),
		// so each thread has its own tracker for each type.
		if (gpuObjects.TryGetValue(new Tuple<GPUObjectType, int>(gpuObjectType, Environment.CurrentManagedThreadId), out gpuObject)) {
			gpuObject.Alloc(objectID, new StackTrace(true).ToString());
		} else {
			gpuObject = new GPUObject(gpuObjectType, Thread.CurrentThread);
			gpuObject.Alloc(objectID, new StackTrace(true).ToString());
			gpuObjects.TryAdd(new Tuple<GPUObjectType, int>(gpuObjectType, Environment.CurrentManagedThreadId), gpuObject);
		}
	}

	public static void Free(GPUObjectType gpuObjectType, uint objectID)
	{
		GPUObject gpuObject;
		// If this thread has no tracker for the type, the assertion fails in debug builds, and
		// otherwise nothing happens.
		if (gpuObjects.TryGetValue(new Tuple<GPUObjectType, int>(gpuObjectType, Environment.CurrentManagedThreadId), out gpuObject)) {
			gpuObject.Free(objectID);
		} else Debug.Assert(false, "Tentando liberar objeto já liberado ou de Thread diferente");
	}

	public static void CheckLeaks() 
	{
		// Trackers are grouped by type first, so the report lists each type's leaks together
		// across threads.
		Dictionary<GPUObjectType, List<GPUObject>> objects = new Dictionary<GPUObjectType, List<GPUObject>>();
		foreach (GPUObject gpuObject in gpuObjects.Values) {
			List<GPUObject> gpuObjectList;
			if (objects.TryGetValue(gpuObject.GPUObjectType, out gpuObjectList))
				gpuObjectList.Add(gpuObject);
			else {
				List<GPUObject> list = new List<GPUObject>();
				list.Add(gpuObject);
				objects.Add(gpuObject.GPUObjectType, list);
			}
		}

		foreach (List<GPUObject> gpuObjectList in objects.Values) {
			foreach (GPUObject gpuObject in gpuObjectList) {
				gpuObject.CheckLeaks(Verbose);
			}
		}
	}

	// Concurrent, since each thread that makes GPU objects adds its own buckets.
	private static ConcurrentDictionary<Tuple<GPUObjectType, int>, GPUObject> gpuObjects = new ConcurrentDictionary<Tuple<GPUObjectType, int>, GPUObject>();

	public static bool Verbose {get;set;} = true;
}
