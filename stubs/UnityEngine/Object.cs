// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        static readonly List<Object> s_Live = new List<Object>();
        static int s_DestroyedInList;
        static readonly object s_Lock = new object();

        int m_InstanceID;
        internal string m_Name = "";
        internal bool IsDestroyed;

        public HideFlags hideFlags { get; set; }

        public Object() { Register(); }

        void Register()
        {
            lock (s_Lock)
            {
                m_InstanceID = ++s_NextId;
                s_Live.Add(this);
            }
        }

        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value;
                else m_Name = value;
            }
        }

        public int GetInstanceID() => m_InstanceID;

        // Every constructed, not destroyed Object in creation order.
        internal static IEnumerable<Object> LiveObjects
        {
            get
            {
                for (int i = 0; i < s_Live.Count; i++)
                {
                    Object o = s_Live[i];
                    if (!o.IsDestroyed) yield return o;
                }
            }
        }

        // Drops destroyed entries; called between frames, when nothing enumerates LiveObjects.
        internal static void CompactLive()
        {
            lock (s_Lock)
            {
                if (s_DestroyedInList < 256 || s_DestroyedInList < s_Live.Count / 4) return;
                s_Live.RemoveAll(o => o.IsDestroyed);
                s_DestroyedInList = 0;
            }
        }

        protected internal virtual Object CloneForInstantiate()
        {
            Object copy = (Object)MemberwiseClone();
            copy.IsDestroyed = false;
            copy.Register();
            return copy;
        }

        protected internal virtual void OnDestroyedByEngine() { }

        internal void MarkDestroyed()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            lock (s_Lock) s_DestroyedInList++;
            OnDestroyedByEngine();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.IsDestroyed, bNull = b is null || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.IsDestroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destruction is immediate: the object compares equal to null as soon as Destroy returns.
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.IsDestroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Transform: Debug.LogError("Destroying the transform component is not allowed."); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.MarkDestroyed(); break;
            }
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)InstantiateCore(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)InstantiateCore(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)InstantiateCore(original, parent, true, position, rotation);

        static Object InstantiateCore(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot is null)
            {
                Object copy = original.CloneForInstantiate();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = srcRoot.CloneHierarchy(map);
            root.m_Name = srcRoot.m_Name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && c is not Transform) Remap.Fields(c, map);

            Transform t = root.transform, st = srcRoot.transform;
            if (position.HasValue)
            {
                t.SetParentRaw(parent);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent is not null)
            {
                t.SetParentRaw(parent);
                if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
            }
            else
            {
                t.localPosition = st.position;
                t.localRotation = st.rotation;
            }
            GameObject.ActivateNew(root);
            return original is GameObject ? root : map[original];
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in LiveObjects)
                if (o is T t && Findable(o, inactive)) list.Add(t);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
        {
            foreach (Object o in LiveObjects)
                if (o is T t && Findable(o, inactive)) return t;
            return null;
        }
        // As in the engine, objects flagged DontSave are left out, and so are inactive ones unless asked for.
        static bool Findable(Object o, FindObjectsInactive inactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
            if ((o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave || (go is not null && (go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)) return false;
            return inactive == FindObjectsInactive.Include || go is null || go.activeInHierarchy;
        }
    }

    // Field remapping for cloned components: references into the source hierarchy point at the clones,
    // and arrays/lists get their own copies, as the engine's serialized copy gives.
    static class Remap
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static void Fields(object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(target.GetType()))
            {
                object v = f.GetValue(target);
                object r = Value(v, map);
                if (!ReferenceEquals(v, r) || f.FieldType.IsValueType) f.SetValue(target, r);
            }
        }

        static object Value(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case Array a:
                    {
                        Type et = a.GetType().GetElementType();
                        if (et.IsPrimitive || et.IsEnum || a.Rank != 1) return a.Clone();
                        Array copy = (Array)a.Clone();
                        if (!MayHoldObjects(et)) return copy;
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Value(copy.GetValue(i), map), i);
                        return copy;
                    }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType(), list);
                        if (!MayHoldObjects(v.GetType().GetGenericArguments()[0])) return copy;
                        for (int i = 0; i < copy.Count; i++) copy[i] = Value(copy[i], map);
                        return copy;
                    }
            }
            Type t = v.GetType();
            // Other collections (dictionaries, sets, queues) get a shallow copy, so clone and source do not share one.
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic" && v is IEnumerable)
            {
                try { return Activator.CreateInstance(t, v); }
                catch (MissingMethodException) { return v; }
            }
            if (t.IsValueType && !t.IsPrimitive && !t.IsEnum && MayHoldObjects(t))
            {
                Fields(v, map); // v is boxed; the caller stores the box back
                return v;
            }
            return v;
        }

        static bool MayHoldObjects(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
            if (!t.IsValueType) return true;
            return FieldsOf(t).Length > 0;
        }

        // Instance fields that may hold engine objects, excluding the engine's own bookkeeping.
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            }
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || typeof(Delegate).IsAssignableFrom(ft)) continue;
                    if (ft.IsValueType && ft != type && !MayHoldObjectsNoCache(ft, 0)) continue;
                    list.Add(f);
                }
            FieldInfo[] result = list.ToArray();
            lock (s_Fields) s_Fields[type] = result;
            return result;
        }

        static bool MayHoldObjectsNoCache(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
            if (!t.IsValueType || depth > 4) return true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (MayHoldObjectsNoCache(f.FieldType, depth + 1)) return true;
            return false;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_Name = name;
            m_Transform = (Transform)AddComponentRaw(typeof(Transform));
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        GameObject(bool forClone) { }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed) return false;
                for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (IsDestroyed || m_ActiveSelf == value) return;
            ChangeHierarchy(this, () => m_ActiveSelf = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent cannot add " + type.Name);
                return null;
            }
            Component c = AddComponentRaw(type);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.AwakeAndEnable();
            return c;
        }

        internal Component AddComponentRaw(Type type)
        {
            GameObject previous = Component.s_Constructing;
            Component.s_Constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = this;
                m_Components.Add(c);
                return c;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                Component.s_Constructing = previous;
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t && !c.IsDestroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.IsDestroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t && !c.IsDestroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                found = child.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(results, includeInactive);
        }
        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (c is T t && !c.IsDestroyed) list.Add(t);
            foreach (Transform child in m_Transform.m_Children)
                child.m_GameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Runs change and then fires Awake/OnEnable/OnDisable for every object under root whose
        // activeInHierarchy flipped, and stops the coroutines of those that went inactive.
        internal static void ChangeHierarchy(GameObject root, Action change)
        {
            var nodes = new List<GameObject>();
            root.CollectHierarchy(nodes);
            var before = new bool[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) before[i] = nodes[i].activeInHierarchy;
            change();
            for (int i = 0; i < nodes.Count; i++)
            {
                GameObject go = nodes[i];
                bool now = go.activeInHierarchy;
                if (now == before[i] || go.IsDestroyed) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is not MonoBehaviour mb || mb.IsDestroyed) continue;
                    if (now) mb.AwakeAndEnable();
                    else
                    {
                        mb.StopAllCoroutines();
                        if (mb.m_Awoken && mb.m_Enabled) mb.SendMessageInternal("OnDisable");
                    }
                }
            }
        }

        // Awake and OnEnable for the MonoBehaviours of a new hierarchy that is active.
        internal static void ActivateNew(GameObject root)
        {
            var nodes = new List<GameObject>();
            root.CollectHierarchy(nodes);
            foreach (GameObject go in nodes)
            {
                if (go.IsDestroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.IsDestroyed) mb.AwakeAndEnable();
            }
        }

        internal void CollectHierarchy(List<GameObject> nodes)
        {
            nodes.Add(this);
            foreach (Transform child in m_Transform.m_Children) child.m_GameObject.CollectHierarchy(nodes);
        }

        internal void DestroyHierarchy()
        {
            var nodes = new List<GameObject>();
            CollectHierarchy(nodes);
            foreach (GameObject go in nodes)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && mb.m_Enabled && !mb.IsDestroyed)
                    {
                        mb.StopAllCoroutines();
                        mb.SendMessageInternal("OnDisable");
                    }
            }
            foreach (GameObject go in nodes)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.IsDestroyed)
                    {
                        mb.StopAllCoroutines();
                        if (mb.m_Awoken) mb.SendMessageInternal("OnDestroy");
                    }
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            foreach (GameObject go in nodes)
            {
                foreach (Component c in go.m_Components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(true)
            {
                m_Name = m_Name,
                layer = layer,
                tag = tag,
                m_ActiveSelf = m_ActiveSelf,
                hideFlags = hideFlags
            };
            map[this] = clone;
            foreach (Component c in m_Components)
            {
                if (c.IsDestroyed) continue;
                Component cc = (Component)c.CloneForInstantiate();
                cc.m_GameObject = clone;
                cc.ResetAfterClone();
                clone.m_Components.Add(cc);
                map[c] = cc;
                if (c is Transform) clone.m_Transform = (Transform)cc;
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                GameObject cg = child.m_GameObject.CloneHierarchy(map);
                cg.m_Transform.m_Parent = clone.m_Transform;
                clone.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return clone;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject m_GameObject;

        public Component() { m_GameObject = s_Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        // Engine state a clone must not share with its source.
        internal virtual void ResetAfterClone() { }

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.m_Awoken && mb.m_Enabled && m_GameObject.activeInHierarchy) mb.SendMessageInternal("OnDisable");
                if (mb.m_Awoken) mb.SendMessageInternal("OnDestroy");
            }
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        protected Transform() { }

        internal override void ResetAfterClone()
        {
            m_Parent = null;
            m_Children = new List<Transform>();
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        // Enumerates a snapshot, so children may be destroyed or reparented while iterating.
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent)) return;
            if (parent is not null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or its descendant.");
                return;
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            GameObject.ChangeHierarchy(m_GameObject, () => SetParentRaw(parent));
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal void SetParentRaw(Transform parent)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent is null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = m_Parent is null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // World scale as the engine reports it: the diagonal of rotation^-1 * (world rotation and scale).
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent is null) return m_LocalScale;
                Matrix4x4 rs = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(rs.m00, rs.m11, rs.m22);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb.m_Awoken && !IsDestroyed && m_GameObject.activeInHierarchy)
                    mb.SendMessageInternal(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !IsDestroyed && m_GameObject is not null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_Awoken, m_Started;
        internal List<Coroutine> m_Coroutines = new List<Coroutine>();

        public MonoBehaviour() { lock (s_All) s_All.Add(this); }

        internal override void ResetAfterClone()
        {
            m_Awoken = false;
            m_Started = false;
            m_Coroutines = new List<Coroutine>();
            lock (s_All) s_All.Add(this);
        }

        // Live behaviours in creation order; destroyed ones are dropped here.
        internal static List<MonoBehaviour> Snapshot()
        {
            lock (s_All)
            {
                s_All.RemoveAll(b => b.IsDestroyed);
                return new List<MonoBehaviour>(s_All);
            }
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((type, name), out MethodInfo cached)) return cached;
            }
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            lock (s_Messages) s_Messages[(type, name)] = found;
            return found;
        }

        internal bool HasMessage(string name) => FindMessage(GetType(), name) != null;

        // Calls a message method if the type has one; an exception is logged, as the engine does.
        internal void SendMessageInternal(string name)
        {
            MethodInfo m = FindMessage(GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(this, null);
                if (result is IEnumerator routine && !IsDestroyed) StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal void AwakeAndEnable()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                SendMessageInternal("Awake");
                if (IsDestroyed || !m_GameObject.activeInHierarchy) return;
            }
            if (m_Enabled) SendMessageInternal("OnEnable");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (IsDestroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            CoroutineRunner.Start(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_Owner, this)) routine.Stop();
        }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
                if (co.m_Root == routine) co.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Stop();
        }
    }
}
