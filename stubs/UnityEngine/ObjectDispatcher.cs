// Stand-in for the Unity engine: ObjectDispatcher (the engine's internal change tracker of objects
// and transforms, reached by reflection), with the Allocator and NativeArray it hands out.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Finds changes by scanning Object.LiveObjects on each call. Type tracking compares each
    /// object's state (renderer flags, shared mesh, mesh bounds, or null) with the last call and
    /// reports ids no longer seen as destroyed. Transform tracking compares localToWorldMatrix.
    /// Enabling either first records a baseline.
    /// </summary>
    internal sealed class ObjectDispatcher : IDisposable
    {
        public enum TypeTrackingFlags { SceneObjects = 1, Assets = 2 }
        public enum TransformTrackingType { GlobalTRS = 0 }

        public struct TypeDispatchData : IDisposable
        {
            public Object[] changed;
            public NativeArray<int> destroyedID;
            public void Dispose() { }
        }

        // Per tracked type, the objects seen at the last call by instance id, with the state a change is told by.
        private readonly Dictionary<Type, (TypeTrackingFlags flags, Dictionary<int, object> known)> types = new Dictionary<Type, (TypeTrackingFlags, Dictionary<int, object>)>();
        private readonly Dictionary<Type, Dictionary<int, Matrix4x4>> transforms = new Dictionary<Type, Dictionary<int, Matrix4x4>>();

        // Objects present when tracking starts are not reported as changes.
        public void EnableTypeTracking(TypeTrackingFlags flags, params Type[] tracked)
        {
            foreach (Type type in tracked)
            {
                types[type] = (flags, new Dictionary<int, object>());
                Collect(type);
            }
        }

        public void EnableTransformTracking(TransformTrackingType trackingType, params Type[] tracked)
        {
            foreach (Type type in tracked)
            {
                transforms[type] = new Dictionary<int, Matrix4x4>();
                GetTransformChangesAndClear(type, trackingType, false);
            }
        }

        // Created objects and those whose state changed since the last call, and the ids of those destroyed.
        public TypeDispatchData GetTypeChangesAndClear(Type type, Allocator allocator, bool sortByInstanceID, bool noScriptingArray)
        {
            (List<Object> changed, List<int> destroyed) = Collect(type);
            return new TypeDispatchData { changed = changed.ToArray(), destroyedID = new NativeArray<int>(destroyed.ToArray()) };
        }

        // Components of the type whose world transform moved since the last call.
        public Component[] GetTransformChangesAndClear(Type type, TransformTrackingType trackingType, bool sortByInstanceID)
        {
            var moved = new List<Component>();
            Dictionary<int, Matrix4x4> known = transforms[type];
            foreach (Object o in Object.LiveObjects)
            {
                if (!type.IsInstanceOfType(o)) continue;
                Component component = (Component)o;
                Matrix4x4 matrix = component.transform.localToWorldMatrix;
                if (known.TryGetValue(o.GetInstanceID(), out Matrix4x4 previous) && !previous.Equals(matrix)) moved.Add(component);
                known[o.GetInstanceID()] = matrix;
            }
            return moved.ToArray();
        }

        public void Dispose()
        {
            types.Clear();
            transforms.Clear();
        }

        private (List<Object>, List<int>) Collect(Type type)
        {
            (TypeTrackingFlags flags, Dictionary<int, object> known) = types[type];
            var changed = new List<Object>();
            var seen = new HashSet<int>();
            foreach (Object o in Object.LiveObjects)
            {
                bool scene = o is Component || o is GameObject;
                if (!type.IsInstanceOfType(o) || (flags & (scene ? TypeTrackingFlags.SceneObjects : TypeTrackingFlags.Assets)) == 0) continue;
                int id = o.GetInstanceID();
                object state = State(o);
                seen.Add(id);
                if (!known.TryGetValue(id, out object previous) || !Equals(previous, state)) changed.Add(o);
                known[id] = state;
            }
            var destroyed = new List<int>();
            foreach (int id in known.Keys)
                if (!seen.Contains(id)) destroyed.Add(id);
            foreach (int id in destroyed) known.Remove(id);
            return (changed, destroyed);
        }

        private static object State(Object o) => o switch
        {
            Renderer r => (r.enabled, r.forceRenderingOff, r.gameObject.activeInHierarchy),
            MeshFilter f => f.sharedMesh,
            Mesh m => m.bounds,
            _ => null
        };
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        /// <summary>
        /// Wraps a managed array, unlike Unity's NativeArray, which holds native memory released
        /// with Dispose. This stub has neither Dispose nor an index setter.
        /// </summary>
        public NativeArray(T[] items) { this.items = items; }
        public int Length => items == null ? 0 : items.Length;
        public T this[int index] => items[index];
    }
}
