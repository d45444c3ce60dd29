/*
 * Tracks GPU object IDs per object type and per managed thread. Alloc records each new ID with a
 * stack trace of its call site, Free removes it, and CheckLeaks groups the trackers by type and
 * visits each one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Solribex.Apresentacao.Engine3D.Renderer
{
    /// <summary>
    /// One tracker per type-and-thread pair, holding the live IDs and, for each ID, the stack trace
    /// text taken when it was allocated.
    /// </summary>
    internal sealed class GPUObject
    {
        private HashSet<uint> allocations;
        public GPUObjectType GPUObjectType { get => gpuObjectType; }
        private GPUObjectType gpuObjectType;
        private Thread thread;
        private Dictionary<uint, string> verboseText;
        public GPUObject(GPUObjectType gpuObjectType, Thread thread)
        {
            allocations = new HashSet<uint>();
            this.gpuObjectType = gpuObjectType;
            this.thread = thread;
            verboseText = new Dictionary<uint, string>();
        }

        public void Alloc(uint objectID, string verboseText)
        {
            
            // A repeated ID is ignored, which keeps its first trace and stops Dictionary.Add from
            // throwing on a duplicate key.
            if (allocations.Add(objectID))
            {
                this.verboseText.Add(objectID, verboseText);
            }
        }

        public void Free(uint objectID)
        {
            // Unknown IDs are ignored. The text is removed only together with its ID, so both
            // collections keep the same keys.
            if (allocations.Remove(objectID))
            {
                verboseText.Remove(objectID);
            }
        }

        public void CheckLeaks(bool verbose)
        {
            if (allocations.Count > 0)
            {
                foreach (var leak in allocations)
                {
                }
            }
        }
    }

    internal static class GPUObjectManager
    {
        public static bool Verbose { get; set; } = true;
        
        /// <summary>
        /// The key pairs the type with the managed thread ID, so Free finds an allocation only when
        /// it is called from the thread that allocated it.
        /// </summary>
        private static Dictionary<Tuple<GPUObjectType, int>, GPUObject> gpuObjects = new Dictionary<Tuple<GPUObjectType, int>, GPUObject>();
        
        public static void Alloc(GPUObjectType gpuObjectType, uint objectID)
        {
            if (gpuObjects.TryGetValue(new Tuple<GPUObjectType, int>(gpuObjectType, Environment.CurrentManagedThreadId), out var gpuObject))
            {
                gpuObject.Alloc(objectID, new StackTrace(true).ToString());
            }
            else
            {
                // The first allocation of a type on a thread creates that thread's tracker and
                // registers it under the same key.
                var gpuObjectAlloc = new GPUObject(gpuObjectType, Thread.CurrentThread);
                gpuObjectAlloc.Alloc(objectID, new StackTrace(true).ToString());
                gpuObjects.Add(new Tuple<GPUObjectType, int>(gpuObjectType, Environment.CurrentManagedThreadId), gpuObjectAlloc);
            }
        }

        public static void Free(GPUObjectType gpuObjectType, uint objectID)
        {
            // A Free for a type and thread with no tracker does nothing.
            if (gpuObjects.TryGetValue(new Tuple<GPUObjectType, int>(gpuObjectType, Environment.CurrentManagedThreadId), out var gpuObject))
            {
                gpuObject.Free(objectID);
            }
        }

        public static void CheckLeaks()
        {
            // Groups trackers by type. For example, a type allocated on two threads gives a list
            // of two trackers.
            var leakTypes = new Dictionary<GPUObjectType, List<GPUObject>>();
            foreach (var gpuObject in gpuObjects.Values)
            {
                if (leakTypes.TryGetValue(gpuObject.GPUObjectType, out var alloc))
                {
                    alloc.Add(gpuObject);
                }
                else
                {
                    var newList = new List<GPUObject>();
                    newList.Add(gpuObject);
                    leakTypes.Add(gpuObject.GPUObjectType, newList);
                }
            }
            foreach (var gpuObjects in leakTypes.Values)
            {
                foreach (var gpuObject in gpuObjects)
                {
                    gpuObject.CheckLeaks(true);
                }
            }
        }
    }
}
