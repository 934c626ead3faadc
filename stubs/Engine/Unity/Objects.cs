// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject; the engine is the host; written from the mod's callers only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {

/// <summary>
/// Imitates Unity's object model in plain managed code. Every Object registers itself in a live
/// list that the Find methods scan, and destroying one sets a flag that the overloaded == and bool
/// conversion treat as null. A GameObject keeps its Transform at index 0 of its component list.
/// Lifecycle finds Awake, OnEnable, OnDisable and OnDestroy by reflection, caching each lookup by
/// type, name and argument type, and calls them when active state, enabled state or destruction
/// changes. Cloner does Instantiate: it rebuilds the source hierarchy inactive, copies fields so
/// that references into the source point at the copies, then activates the new tree.
/// </summary>
public enum FindObjectsSortMode { None, InstanceID }
public enum Space { World, Self }
[Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute {}
[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute {}

public class Object {
    static int s_nextId;
    internal static readonly List<Object> s_live = new List<Object>();
    internal readonly int m_id;
    internal bool m_destroyed, m_destroyQueued;
    string m_name = "";
    public HideFlags hideFlags;

    public Object() { m_id = --s_nextId; s_live.Add(this); }

    public virtual string name { get => m_name; set => m_name = value ?? ""; }
    public int GetInstanceID() => m_id;
    public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";
    public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && m_destroyed;
    public override int GetHashCode() => m_id;

    static bool Gone(Object o) => o is null || o.m_destroyed;
    public static bool operator ==(Object a, Object b) { bool an = Gone(a), bn = Gone(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Gone(o);

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);

    // ---- Destroy ----
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) {
        if (Gone(obj)) return;
        if (obj is Transform tr && tr.gameObject != null) { Debug.LogError("Can't destroy Transform component of '" + tr.name + "'. Destroy the GameObject instead."); return; }
        if (obj.m_destroyQueued && t > 0) return;
        obj.m_destroyQueued = true;
        Engine.QueueDestroy(obj, Time.time + Math.Max(0, t));
    }
    public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
    /// <summary>
    /// Marks any GameObject, or the owner of any Component, even one with a parent; Unity applies
    /// DontDestroyOnLoad only to root GameObjects and warns for others.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) go.m_dontDestroy = true;
    }

    // ---- Find ----
    internal static bool Visible(Object o, bool includeInactive) {
        if (Gone(o)) return false;
        if (includeInactive) return true;
        if (o is GameObject g) return g.activeInHierarchy;
        if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
        return true;
    }
    internal static IEnumerable<Object> Live(Type type, bool includeInactive) {
        foreach (Object o in s_live.ToArray())
            if (type.IsInstanceOfType(o) && Visible(o, includeInactive)) yield return o;
    }
    public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T), false).Cast<T>().ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sort(Live(typeof(T), false).Cast<T>(), sortMode);
    static T[] Sort<T>(IEnumerable<T> all, FindObjectsSortMode mode) where T : Object => mode == FindObjectsSortMode.InstanceID ? all.OrderBy(o => o.m_id).ToArray() : all.ToArray();
}

public class GameObject : Object {
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_activeSelf = true, m_dontDestroy;
    int m_layer;
    string m_tag = "Untagged";

    public GameObject() : this("New Game Object") {}
    public GameObject(string name) {
        this.name = name;
        Transform t = new Transform();
        t.m_gameObject = this;
        m_components.Add(t);
    }
    public GameObject(string name, params Type[] components) : this(name) { foreach (Type c in components) AddComponent(c); }
    internal GameObject(string name, Type transformType) {
        this.name = name;
        Transform t = (Transform)Component.Make(transformType, this);
        m_components.Add(t);
    }

    public GameObject gameObject => this;
    public Transform transform => m_components.Count > 0 ? (Transform)m_components[0] : null;
    /// <summary>
    /// Stores any int in this stub; Unity accepts only layers 0 to 31 and logs an error for other
    /// values.
    /// </summary>
    public int layer { get => m_layer; set => m_layer = value; }
    /// <summary>
    /// Accepts any string and turns null into "Untagged"; Unity raises an error when the tag is not
    /// defined in the project's tag list.
    /// </summary>
    public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
    public bool CompareTag(string tag) => m_tag == tag;
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy {
        get {
            for (Transform t = transform; t != null; t = t.m_parent)
                if (!t.gameObject.m_activeSelf) return false;
            return true;
        }
    }
    public void SetActive(bool value) {
        if (m_activeSelf == value) return;
        bool was = activeInHierarchy;
        m_activeSelf = value;
        Lifecycle.ActiveChanged(this, was);
    }

    public static GameObject Find(string name) {
        foreach (Object o in s_live.ToArray()) {
            if (!(o is GameObject g) || !g || !g.activeInHierarchy) continue;
            if (name.Contains('/')) {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                if (g.transform.m_parent != null || g.name != first) continue;
                if (slash < 0) return g;
                Transform t = g.transform.Find(path.Substring(slash + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            } else if (g.name == name) return g;
        }
        return null;
    }

    // ---- components ----
    public Component AddComponent(Type componentType) => AddComponentCore(componentType, true);
    public T AddComponent<T>() where T : Component => (T)AddComponentCore(typeof(T), true);
    internal Component AddComponentCore(Type type, bool lifecycle) {
        if (this == null) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
        if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("AddComponent asked for a type that is no component: " + type); return null; }
        if (lifecycle)
            foreach (Attribute a in type.GetCustomAttributes(true)) {
                if (a.GetType().Name != "RequireComponent") continue;
                foreach (FieldInfo f in a.GetType().GetFields())
                    if (f.FieldType == typeof(Type) && f.GetValue(a) is Type need && need != type && GetComponent(need) == null) AddComponentCore(need, true);
            }
        if (typeof(Transform).IsAssignableFrom(type)) {
            if (type.IsInstanceOfType(transform)) return transform;
            return Transform.Replace(this, type);
        }
        if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
        Component c = Component.Make(type, this);
        m_components.Add(c);
        if (lifecycle && activeInHierarchy) Lifecycle.Activate(c);
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) {
        foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
        return null;
    }
    public T[] GetComponents<T>() => Own(typeof(T)).Cast<T>().ToArray();
    internal IEnumerable<Component> Own(Type type) {
        foreach (Component c in m_components.ToArray()) if (type.IsInstanceOfType(c) && !c.m_destroyed) yield return c;
    }
    internal IEnumerable<Component> Below(Type type, bool includeInactive) {
        if (!includeInactive && !activeInHierarchy) yield break;
        foreach (Component c in Own(type)) yield return c;
        foreach (Transform child in transform.m_children.ToArray())
            if (child && (includeInactive || child.gameObject.m_activeSelf))
                foreach (Component c in child.gameObject.Below(type, includeInactive)) yield return c;
    }
    internal IEnumerable<Component> Above(Type type, bool includeInactive) {
        for (Transform t = transform; t != null; t = t.m_parent) {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            foreach (Component c in t.gameObject.Own(type)) yield return c;
        }
    }
    public T GetComponentInChildren<T>() => (T)(object)Below(typeof(T), false).FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)Below(typeof(T), includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => Below(typeof(T), false).Cast<T>().ToArray();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(typeof(T), includeInactive).Cast<T>().ToArray();
    public T GetComponentInParent<T>() => (T)(object)Above(typeof(T), false).FirstOrDefault();
    public T GetComponentInParent<T>(bool includeInactive) => (T)(object)Above(typeof(T), includeInactive).FirstOrDefault();
}

public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) {} }

public class Component : Object {
    [ThreadStatic] static GameObject s_owner;
    internal GameObject m_gameObject;

    public Component() { m_gameObject = s_owner; s_owner = null; }
    internal static Component Make(Type type, GameObject owner) {
        s_owner = owner;
        Component c;
        try { c = (Component)Activator.CreateInstance(type, true); }
        catch (TargetInvocationException e) { s_owner = null; throw e.InnerException ?? e; }
        finally { s_owner = null; }
        c.m_gameObject = owner;
        return c;
    }

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;
    public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
    public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
    public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component {
    internal bool m_enabled = true;
    public bool enabled {
        get => m_enabled;
        set {
            if (m_enabled == value) return;
            m_enabled = value;
            if (m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed) Lifecycle.EnabledChanged(this);
        }
    }
    public bool isActiveAndEnabled => m_enabled && m_gameObject != null && !m_destroyed && m_gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour {
    internal bool m_awoken, m_enableCalled, m_started;

    public Coroutine StartCoroutine(IEnumerator routine) {
        if (routine == null) return null;
        if (m_gameObject == null || !m_gameObject.activeInHierarchy) {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        return Coroutines.Start(this, routine);
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Stop(routine); }

    public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1);
    public void InvokeRepeating(string methodName, float time, float repeatRate) => Invokes.Add(this, methodName, time, repeatRate);
}

/// <summary>
/// Empty in this stub, which provides no CreateInstance; Unity's ScriptableObject has that factory
/// method.
/// </summary>
public class ScriptableObject : Object {
}

public class Transform : Component, IEnumerable {
    internal Vector3 m_localPosition, m_localScale = Vector3.one;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new List<Transform>();
    public bool hasChanged { get; set; } = true;

    // Swaps a GameObject's Transform for one of a subclass (e.g. RectTransform), carrying over its place in the tree.
    internal static Transform Replace(GameObject go, Type type) {
        Transform old = go.transform;
        Transform t = (Transform)Make(type, go);
        t.m_localPosition = old.m_localPosition; t.m_localRotation = old.m_localRotation; t.m_localScale = old.m_localScale;
        t.m_parent = old.m_parent;
        if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
        foreach (Transform c in old.m_children) { c.m_parent = t; t.m_children.Add(c); }
        old.m_children.Clear();
        old.m_parent = null;
        go.m_components[0] = t;
        old.m_destroyed = true;
        return t;
    }

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays) {
        if (!(p is null) && p.m_destroyed) p = null;
        if (ReferenceEquals(p, m_parent)) return;
        for (Transform a = p; a != null; a = a.m_parent)
            if (a == this) { Debug.LogError("Cannot make '" + name + "' a child of itself"); return; }
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool was = gameObject.activeInHierarchy;
        if (m_parent != null) m_parent.m_children.Remove(this);
        m_parent = p;
        if (p != null) p.m_children.Add(this);
        if (worldPositionStays) {
            position = pos; rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        hasChanged = true;
        Lifecycle.ActiveChanged(gameObject, was);
    }
    static float Div(float a, float b) => b == 0 ? 0 : a / b;
    public int childCount => m_children.Count;
    /// <summary>
    /// An index out of range gives the List indexer's ArgumentOutOfRangeException here; Unity
    /// throws a UnityException reporting that the child is out of bounds.
    /// </summary>
    public Transform GetChild(int index) => m_children[index];
    public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
    public Transform Find(string n) {
        Transform t = this;
        foreach (string part in n.Split('/')) {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (Transform c in t.m_children) if (c.name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }
    public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
    public void SetSiblingIndex(int index) {
        if (m_parent == null) return;
        List<Transform> l = m_parent.m_children;
        l.Remove(this);
        l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
    }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

    public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; hasChanged = true; } }
    public Quaternion localRotation { get => m_localRotation; set { m_localRotation = Quaternion.Normalize(value); hasChanged = true; } }
    public Vector3 localScale { get => m_localScale; set { m_localScale = value; hasChanged = true; } }
    public Vector3 position {
        get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }
    public Quaternion rotation {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    Matrix4x4 LocalMatrix => Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
    public Matrix4x4 localToWorldMatrix => m_parent == null ? LocalMatrix : m_parent.localToWorldMatrix * LocalMatrix;
    public Matrix4x4 worldToLocalMatrix {
        get {
            Vector3 s = m_localScale;
            Matrix4x4 m = Matrix4x4.Scale(new Vector3(Div(1, s.x), Div(1, s.y), Div(1, s.z))) * Matrix4x4.Rotate(Quaternion.Inverse(m_localRotation)) * Matrix4x4.Translate(-m_localPosition);
            return m_parent == null ? m : m * m_parent.worldToLocalMatrix;
        }
    }
    public Vector3 TransformPoint(Vector3 p) {
        Vector3 w = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
        return m_parent == null ? w : m_parent.TransformPoint(w);
    }
    public Vector3 InverseTransformPoint(Vector3 p) {
        Vector3 l = m_parent == null ? p : m_parent.InverseTransformPoint(p);
        Vector3 v = Quaternion.Inverse(m_localRotation) * (l - m_localPosition);
        return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
}

// ---- lifecycle messages ----
static class Lifecycle {
    const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Dictionary<(Type, string, Type), MethodInfo> s_methods = new Dictionary<(Type, string, Type), MethodInfo>();

    internal static MethodInfo Find(Type type, string name, Type arg = null) {
        lock (s_methods) {
            if (s_methods.TryGetValue((type, name, arg), out MethodInfo found)) return found;
            Type[] args = arg == null ? Type.EmptyTypes : new[] { arg };
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType) {
                found = t.GetMethod(name, Flags, null, args, null);
                if (found != null && !found.IsAbstract && !found.ContainsGenericParameters) break;
                found = null;
            }
            s_methods[(type, name, arg)] = found;
            return found;
        }
    }
    internal static bool Has(object target, string name) => Find(target.GetType(), name) != null;
    // Calls a message; an exception is logged, as Unity does, and the caller goes on.
    internal static object Call(object target, string name, object arg = null, Type argType = null) {
        MethodInfo m = Find(target.GetType(), name, argType);
        if (m == null) return null;
        try { return m.Invoke(target, argType == null ? null : new[] { arg }); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
        catch (Exception e) { Debug.LogException(e, target as Object); }
        return null;
    }

    // The component's object became active in hierarchy (or the component was added to an active one).
    internal static void Activate(Component c) {
        if (!(c is MonoBehaviour mb) || c.m_destroyed) return;
        if (!mb.m_awoken) {
            mb.m_awoken = true;
            Engine.Track(mb);
            Call(mb, "Awake");
        }
        if (mb.m_enabled && !mb.m_enableCalled && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy) {
            mb.m_enableCalled = true;
            Call(mb, "OnEnable");
        }
    }
    internal static void Deactivate(Component c) {
        if (c is MonoBehaviour mb && mb.m_enableCalled) {
            mb.m_enableCalled = false;
            Call(mb, "OnDisable");
        }
    }
    internal static void EnabledChanged(Behaviour b) {
        if (!(b is MonoBehaviour mb)) return;
        if (b.m_enabled) Activate(mb); else Deactivate(mb);
    }
    internal static void ActiveChanged(GameObject go, bool was) {
        if (go.m_destroyed) return;
        bool now = go.activeInHierarchy;
        if (now == was) return;
        Walk(go, now);
    }
    static void Walk(GameObject go, bool now) {
        if (go.m_destroyed || !go.m_activeSelf) return;
        if (!now) Coroutines.StopAll(go);
        foreach (Component c in go.m_components.ToArray()) {
            if (c.m_destroyed || go.activeInHierarchy != now) continue;
            if (now) Activate(c); else Deactivate(c);
        }
        foreach (Transform t in go.transform.m_children.ToArray()) if (t) Walk(t.gameObject, now);
    }
    // Activates a freshly built hierarchy (Instantiate): every component of every active object.
    internal static void ActivateTree(GameObject go) {
        if (go.activeInHierarchy) Walk(go, true);
    }

    internal static void DestroyNow(Object obj) {
        if (obj is null || obj.m_destroyed) return;
        switch (obj) {
            case GameObject go:
                if (go.transform != null && go.transform.m_parent != null) {
                    go.transform.m_parent.m_children.Remove(go.transform);
                    go.transform.m_parent = null;
                }
                Tear(go);
                break;
            case Transform t when t.gameObject != null && !t.gameObject.m_destroyed:
                DestroyNow(t.gameObject);
                break;
            case Component c:
                Deactivate(c);
                if (c is MonoBehaviour mb && mb.m_awoken) Call(mb, "OnDestroy");
                c.m_destroyed = true;
                c.m_gameObject?.m_components.Remove(c);
                Coroutines.StopAll(c as MonoBehaviour);
                Invokes.Cancel(c as MonoBehaviour, null);
                break;
            default:
                if (obj is ScriptableObject) { Call(obj, "OnDisable"); Call(obj, "OnDestroy"); }
                obj.m_destroyed = true;
                break;
        }
    }
    static void Tear(GameObject go) {
        Coroutines.StopAll(go);
        foreach (Component c in go.m_components.ToArray()) if (!c.m_destroyed) Deactivate(c);
        foreach (Transform t in go.transform.m_children.ToArray()) if (t && !t.gameObject.m_destroyed) Tear(t.gameObject);
        foreach (Component c in go.m_components.ToArray()) {
            if (c.m_destroyed) continue;
            if (c is MonoBehaviour mb && mb.m_awoken) Call(mb, "OnDestroy");
            Invokes.Cancel(c as MonoBehaviour, null);
            c.m_destroyed = true;
        }
        go.m_destroyed = true;
    }
}

// ---- Instantiate ----
static class Cloner {
    const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation) {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null) {
            Object copy = (Object)New(original.GetType());
            var single = new Dictionary<Object, Object> { [original] = copy };
            CopyFields(original, copy, typeof(Object), true, single, 0);
            copy.name = original.name + "(Clone)";
            return copy;
        }
        var map = new Dictionary<Object, Object>();
        var pairs = new List<(Component, Component)>();
        GameObject root = Build(source, map, pairs);
        foreach ((Component from, Component to) in pairs) {
            Type stop = from is Transform ? typeof(Transform) : from is MonoBehaviour ? typeof(MonoBehaviour) : from is Behaviour ? typeof(Behaviour) : typeof(Component);
            CopyFields(from, to, stop, !(from is MonoBehaviour) && IsEngineType(from.GetType()), map, 0);
        }
        root.name = source.name + "(Clone)";
        Transform rt = root.transform;
        if (position.HasValue) {
            if (parent != null) rt.SetParent(parent, false);
            rt.SetPositionAndRotation(position.Value, rotation.Value);
        } else if (parent != null) rt.SetParent(parent, worldStays);
        root.m_activeSelf = source.m_activeSelf;
        Lifecycle.ActivateTree(root);
        return original is GameObject ? root : map[original];
    }

    static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs) {
        GameObject go = new GameObject(src.name, src.transform.GetType());
        go.m_activeSelf = false;
        go.layer = src.layer;
        go.tag = src.tag;
        go.hideFlags = src.hideFlags;
        map[src] = go;
        Transform st = src.transform, gt = go.transform;
        map[st] = gt;
        gt.m_localPosition = st.m_localPosition; gt.m_localRotation = st.m_localRotation; gt.m_localScale = st.m_localScale;
        pairs.Add((st, gt));
        foreach (Component c in src.m_components) {
            if (c is Transform || c.m_destroyed) continue;
            Component n = go.AddComponentCore(c.GetType(), false);
            if (n == null) continue;
            if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (Transform child in st.m_children) {
            if (!child) continue;
            GameObject cg = Build(child.gameObject, map, pairs);
            cg.m_activeSelf = child.gameObject.m_activeSelf;
            cg.transform.m_parent = gt;
            gt.m_children.Add(cg.transform);
        }
        return go;
    }

    internal static object New(Type t) {
        try { return Activator.CreateInstance(t, true); }
        catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
    }
    static bool IsFramework(Type t) { string a = t.Assembly.GetName().Name; return a == "System.Private.CoreLib" || a.StartsWith("System.") || a == "mscorlib" || a == "netstandard"; }
    // Unity's own types in the stand-in keep their native state in fields, so all their fields are copied.
    static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("UnityEngine");

    static void CopyFields(object from, object to, Type stop, bool all, Dictionary<Object, Object> map, int depth) {
        for (Type t = from.GetType(); t != null && t != stop && t != typeof(object); t = t.BaseType) {
            foreach (FieldInfo f in t.GetFields(Flags)) {
                if (f.IsLiteral || !all && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))) continue;
                if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                if (!all && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                object v = f.GetValue(from);
                if (!all && v != null && !f.FieldType.IsValueType && !Serialized(v.GetType())) continue;
                f.SetValue(to, Value(v, map, all, depth));
            }
        }
    }
    // Collections Unity does not serialize (dictionaries, sets ...) keep what the new instance's constructor gave it.
    static bool Serialized(Type t) {
        if (t.IsArray || t == typeof(string)) return true;
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return true;
        return !(typeof(IEnumerable).IsAssignableFrom(t) && IsFramework(t));
    }
    static object Value(object v, Dictionary<Object, Object> map, bool all, int depth) {
        switch (v) {
            case null: return null;
            case Object o: return map.TryGetValue(o, out Object c) ? c : o;
            case string _: return v;
            case Array a: {
                Array r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Value(a.GetValue(i), map, all, depth + 1), i);
                return r;
            }
        }
        Type t = v.GetType();
        if (t.IsPrimitive || t.IsEnum) return v;
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
            IList r = (IList)Activator.CreateInstance(t);
            foreach (object e in (IList)v) r.Add(Value(e, map, all, depth + 1));
            return r;
        }
        if (all && IsFramework(t) && t.IsGenericType && (v is IDictionary || t.GetGenericTypeDefinition() == typeof(HashSet<>))) {
            try { return Activator.CreateInstance(t, v); } catch { return v; }
        }
        if (depth > 10 || IsFramework(t) || v is Delegate) return v;
        if (t.IsValueType) {
            if (!HasReferences(t)) return v;
            object boxed = v;
            CopyFieldsInPlace(boxed, map, depth + 1);
            return boxed;
        }
        if (t.IsDefined(typeof(SerializableAttribute), false)) {
            object copy = New(t);
            CopyFields(v, copy, typeof(object), false, map, depth + 1);
            return copy;
        }
        return v;
    }
    static void CopyFieldsInPlace(object boxed, Dictionary<Object, Object> map, int depth) {
        foreach (FieldInfo f in boxed.GetType().GetFields(Flags))
            if (!f.IsLiteral && !f.IsInitOnly && !f.FieldType.IsPrimitive) f.SetValue(boxed, Value(f.GetValue(boxed), map, false, depth));
    }
    static readonly Dictionary<Type, bool> s_refs = new Dictionary<Type, bool>();
    static bool HasReferences(Type t) {
        lock (s_refs) {
            if (s_refs.TryGetValue(t, out bool r)) return r;
            s_refs[t] = false;
            r = t.GetFields(Flags).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
            s_refs[t] = r;
            return r;
        }
    }
}
}
