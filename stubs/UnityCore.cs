// Stand-in for the Unity engine (not the real one): just enough for the plug-in to build and run outside the game.
// Object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        // Every live (not destroyed) object, in creation order.
        internal static readonly List<Object> s_live = new List<Object>();
        static int s_nextId;
        internal int m_id;
        internal bool m_destroyed;
        internal string m_name = "";

        public Object() { Register(); }

        internal void Register() { m_id = ++s_nextId; m_destroyed = false; s_live.Add(this); }

        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.m_name : m_name;
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.m_name = value; else m_name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => m_id;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) { DestroyGameObject(go); return; }
            if (obj is Transform tr && tr.m_gameObject != null)
            {
                Debug.LogError("Destroying the transform component of a GameObject is not allowed: destroy the GameObject instead.");
                return;
            }
            if (obj is Component comp) { DestroyComponent(comp, true); return; }
            obj.Forget();
        }

        internal void Forget() { m_destroyed = true; s_live.Remove(this); }

        static void DestroyGameObject(GameObject go)
        {
            Transform t = go.m_transform;
            for (int i = t.m_children.Count - 1; i >= 0; i--) DestroyGameObject(t.m_children[i].m_gameObject);
            bool active = go.activeInHierarchy;
            List<Component> comps = new List<Component>(go.m_components);
            foreach (Component c in comps) if (c != t) DestroyComponentCore(c, active);
            t.SetParentCore(null);
            go.m_components.Clear();
            t.Forget();
            go.Forget();
        }

        static void DestroyComponent(Component c, bool detach)
        {
            GameObject go = c.m_gameObject;
            DestroyComponentCore(c, go != null && go.activeInHierarchy);
            if (detach && go != null) go.m_components.Remove(c);
        }

        static void DestroyComponentCore(Component c, bool active)
        {
            if (c is MonoBehaviour mb)
            {
                if (active && mb.m_enabled && mb.m_awoken) mb.CallMagic("OnDisable");
                if (mb.m_awoken) mb.CallMagic("OnDestroy");
                EngineLoop.s_behaviours.Remove(mb);
                mb.StopAllCoroutines();
            }
            c.Forget();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_gameObject;
            if (go == null) return;
            go.transform.root.m_gameObject.m_scene = SceneManagement.SceneManager.s_dontDestroy;
        }

        // ---- finding ----
        static bool Findable(Object o, bool includeInactive)
        {
            if (o.m_destroyed) return false;
            if (includeInactive) return true;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.m_gameObject != null && c.m_gameObject.activeInHierarchy;
            return true;
        }

        static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in s_live.ToArray()) if (o is T t && Findable(o, includeInactive)) list.Add(t);
            return list;
        }

        public static T FindObjectOfType<T>() where T : Object { List<T> l = FindAll<T>(false); return l.Count > 0 ? l[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();

        // ---- cloning ----
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays, null, null);

        internal Object ShallowCopy() { Object o = (Object)MemberwiseClone(); o.Register(); return o; }

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_gameObject;
            if (srcGo == null)
            {
                Object copy = original.ShallowCopy();
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(srcGo, map);
            root.m_name = srcGo.m_name + "(Clone)";
            foreach (Object o in map.Values) RemapFields(o, map);
            Transform rt = root.m_transform;
            if (parent != null) rt.SetParentCore(parent);
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent != null && worldStays) { rt.position = srcGo.m_transform.position; rt.rotation = srcGo.m_transform.rotation; }
            if (root.activeInHierarchy) GameObject.Activate(root, false);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.m_name, true);
            map[src] = go;
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            foreach (Component c in src.m_components)
            {
                Component copy = (Component)c.ShallowCopy();
                copy.m_gameObject = go;
                if (copy is Transform t)
                {
                    t.m_parent = null;
                    t.m_children = new List<Transform>();
                    go.m_transform = t;
                }
                if (copy is MonoBehaviour mb) { mb.ResetLife(); EngineLoop.s_behaviours.Add(mb); }
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                GameObject cc = CloneTree(child.m_gameObject, map);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            return go;
        }

        static void RemapFields(Object o, Dictionary<Object, Object> map)
        {
            for (Type t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "m_gameObject" || f.Name == "m_parent" || f.Name == "m_children") continue;
                    object v = f.GetValue(o);
                    if (v is Object ov && map.TryGetValue(ov, out Object nv)) f.SetValue(o, nv);
                    else if (v is Object[] arr && arr.Length > 0)
                    {
                        Object[] copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (!ReferenceEquals(copy[i], null) && map.TryGetValue(copy[i], out Object ne)) copy[i] = ne;
                        f.SetValue(o, copy);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        /// <summary>
        /// The includeInactive argument is dropped here, unlike Unity, which uses it to decide
        /// whether inactive objects are searched.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_gameObject != null && m_gameObject.activeInHierarchy && mb.m_awoken)
                    mb.CallMagic(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;

        internal void ResetLife() { m_awoken = false; m_started = false; }

        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_magic = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        // Finds a parameterless message method (public or private, own or inherited) and calls it.
        internal bool CallMagic(string method)
        {
            Type type = GetType();
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, method);
            if (!s_magic.TryGetValue(key, out MethodInfo mi))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_magic[key] = mi;
            }
            if (mi == null) return false;
            try
            {
                object r = mi.Invoke(this, null);
                if (r is IEnumerator e && (method == "Start")) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, this); }
            return true;
        }

        internal void Awaken()
        {
            if (m_awoken) return;
            m_awoken = true;
            CallMagic("Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            Coroutine c = new Coroutine(this, routine);
            if (m_gameObject != null && !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                c.m_done = true;
                return c;
            }
            EngineLoop.s_coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.s_coroutines) if (c.m_owner == this) c.m_done = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal SceneManagement.Scene m_scene;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool bare)
        {
            m_name = name;
            m_scene = SceneManagement.SceneManager.s_active;
            if (bare) return;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public SceneManagement.Scene scene => m_transform.root.m_gameObject.m_scene;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy =>
            m_activeSelf && (m_transform == null || m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) ActivationChanged(this);
        }

        // Sends Awake/OnEnable or OnDisable through a subtree whose activeInHierarchy just flipped.
        internal static void ActivationChanged(GameObject go)
        {
            if (go.activeInHierarchy) Activate(go, true);
            else Deactivate(go);
        }

        internal static void Activate(GameObject go, bool onlyIfSelfActive)
        {
            if (!go.m_activeSelf) return;
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                mb.Awaken();
                if (mb.m_enabled && !mb.m_destroyed && go.activeInHierarchy) mb.CallMagic("OnEnable");
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray()) Activate(ch.m_gameObject, onlyIfSelfActive);
        }

        static void Deactivate(GameObject go)
        {
            foreach (Transform ch in go.m_transform.m_children.ToArray())
                if (ch.m_gameObject.m_activeSelf) Deactivate(ch.m_gameObject);
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb)) continue;
                if (mb.m_enabled && mb.m_awoken) mb.CallMagic("OnDisable");
                mb.StopAllCoroutines();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            if (c is Transform nt && m_transform != null)
            {
                // a RectTransform replaces the plain Transform, keeping place, parent and children
                Transform old = m_transform;
                nt.m_localPosition = old.m_localPosition; nt.m_localRotation = old.m_localRotation; nt.m_localScale = old.m_localScale;
                nt.m_parent = old.m_parent; nt.m_children = old.m_children;
                foreach (Transform ch in nt.m_children) ch.m_parent = nt;
                if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = nt;
                m_components[m_components.IndexOf(old)] = nt;
                m_transform = nt;
                old.Forget();
                return nt;
            }
            m_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.s_behaviours.Add(mb);
                if (activeInHierarchy)
                {
                    mb.Awaken();
                    if (mb.m_enabled && !mb.m_destroyed && activeInHierarchy) mb.CallMagic("OnEnable");
                }
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> l = new List<T>();
            Collect(this, includeInactive, l);
            return l.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) into.Add(t);
            foreach (Transform ch in go.m_transform.m_children) Collect(ch.m_gameObject, includeInactive, into);
        }

        /// <summary>
        /// This walk never checks whether an object is active, so in this stub components on
        /// inactive objects and parents are always found, while Unity skips them unless
        /// includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only an exact name match counts here, so a name containing '/' never matches, unlike
        /// Unity, which treats such a name as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in s_live)
                if (o is GameObject g && g.activeInHierarchy && g.m_name == name) return g;
            return null;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        protected internal Transform() { }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = Quaternion.Normalize(m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix =>
            (m_parent == null ? Matrix4x4.identity : m_parent.localToWorldMatrix) * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / m_localScale.x, 1f / m_localScale.y, 1f / m_localScale.z))
            * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_localRotation), Vector3.one) * Matrix4x4.TRS(-m_localPosition, Quaternion.identity, Vector3.one)
            * (m_parent == null ? Matrix4x4.identity : m_parent.worldToLocalMatrix);
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent == null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            v = Quaternion.Inverse(m_localRotation) * (v - m_localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

        // ---- hierarchy ----
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself."); return; }
            bool was = m_gameObject != null && m_gameObject.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            SetParentCore(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (m_gameObject != null && was != m_gameObject.activeInHierarchy) GameObject.ActivationChanged(m_gameObject);
        }
        internal void SetParentCore(Transform p)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
        }

        // Finds a child by name, or by a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform hit = null;
                foreach (Transform c in t.m_children) if (c.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }
}
