// Stand-in for the Unity engine's GameObject (see README.md): components, activation (Awake/OnEnable/OnDisable), prefab flag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal Transform m_transform;
    internal bool m_activeSelf = true;
    private int m_layer;

    // Stand-in only: a prefab/asset object never gets Awake/OnEnable/Start/Update and is not found by FindObjectsByType.
    public bool IsPrefabAsset { get; internal set; }

    public GameObject(string name) : this(name, Type.EmptyTypes) { }

    public GameObject(string name, params Type[] components)
    {
        Init(name, components != null && components.Contains(typeof(RectTransform)), false);
        if (components != null)
            foreach (Type t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
    }

    private GameObject(bool bare) { }

    private void Init(string name, bool rect, bool prefab)
    {
        m_name = name ?? "";
        IsPrefabAsset = prefab;
        m_transform = rect ? new RectTransform() : new Transform();
        AttachComponent(m_transform);
        EngineLoop.Register(this);
    }

    // A GameObject that is registered but wakes nothing (for cloning).
    internal static GameObject CreateBare(string name, bool rect, bool prefab)
    {
        var go = new GameObject(true);
        go.Init(name, rect, prefab);
        return go;
    }

    public Transform transform => m_transform;

    public int layer
    {
        get => m_layer;
        set
        {
            if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
            m_layer = value;
        }
    }

    public bool activeSelf => m_activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            if (m_destroyed) return false;
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (!t.gameObject.m_activeSelf) return false;
            return true;
        }
    }

    // Live = gets engine messages.
    internal bool IsLiveActive => !m_destroyed && !IsPrefabAsset && activeInHierarchy;

    public void SetActive(bool value)
    {
        if (m_destroyed || m_activeSelf == value) return;
        bool was = IsLiveActive;
        m_activeSelf = value;
        bool now = IsLiveActive;
        if (!was && now) ActivateHierarchyIfLive();
        else if (was && !now) DeactivateHierarchy(this);
    }

    // Awake/OnEnable for every component of the hierarchy that is now live and active.
    internal void ActivateHierarchyIfLive()
    {
        if (!IsLiveActive) return;
        WakeRecursive(this);
    }

    private static void WakeRecursive(GameObject go)
    {
        if (go.m_destroyed || !go.m_activeSelf || go.IsPrefabAsset) return;
        foreach (Component c in go.m_components.ToArray())
        {
            if (go.m_destroyed || !go.IsLiveActive) return;
            c.Wake();
        }
        foreach (Transform child in go.m_transform.m_children.ToArray())
            WakeRecursive(child.gameObject);
    }

    // OnDisable for the hierarchy's enabled behaviours that were active; their coroutines stop.
    internal static void DeactivateHierarchy(GameObject go)
    {
        foreach (Component c in go.m_components.ToArray()) c.Sleep();
        foreach (Transform child in go.m_transform.m_children.ToArray())
            if (child.gameObject.m_activeSelf) DeactivateHierarchy(child.gameObject);
    }

    internal void SetPrefabRecursive(bool prefab)
    {
        if (prefab && !IsPrefabAsset && IsLiveActive) DeactivateHierarchy(this);
        SetPrefabFlag(this, prefab);
    }

    private static void SetPrefabFlag(GameObject go, bool prefab)
    {
        go.IsPrefabAsset = prefab;
        foreach (Transform child in go.m_transform.m_children) SetPrefabFlag(child.gameObject, prefab);
    }

    internal void AttachComponent(Component c)
    {
        c.m_gameObject = this;
        m_components.Add(c);
    }

    // ---- components ----

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            throw new ArgumentException("AddComponent requires a non-abstract Component type: " + componentType);
        if (m_destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
        if (componentType == typeof(Transform)) return null;
        if (componentType == typeof(RectTransform))
        {
            if (m_transform is RectTransform) return null;
            var rt = new RectTransform();
            rt.TakeOver(m_transform);
            m_components[m_components.IndexOf(m_transform)] = rt;
            rt.m_gameObject = this;
            m_transform = rt;
            return rt;
        }
        // Only the first type named by each RequireComponent is added here, unlike Unity, which
        // also adds the second and third types the attribute can name.
        foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (Type t in new[] { req.m_Type0 })
                if (t != null && GetComponent(t) == null) AddComponent(t);
        Component c = Component.CreateInstance(componentType);
        AttachComponent(c);
        if (IsLiveActive) c.Wake();
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in m_components)
            if (c is T t) return t;
        return default;
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_components)
            if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        foreach (T t in EnumerateInChildren<T>(this, includeInactive)) return t;
        return default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive) => EnumerateInChildren<T>(this, includeInactive).ToArray();

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        foreach (T t in EnumerateInParent<T>(this, includeInactive)) return t;
        return default;
    }

    internal static IEnumerable<T> EnumerateInChildren<T>(GameObject go, bool includeInactive)
    {
        if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) yield break;
        foreach (Component c in go.m_components.ToArray())
            if (c is T t) yield return t;
        foreach (Transform child in go.m_transform.m_children.ToArray())
        {
            if (!includeInactive && !child.gameObject.m_activeSelf) continue;
            foreach (T t in EnumerateInChildren<T>(child.gameObject, includeInactive)) yield return t;
        }
    }

    internal static IEnumerable<T> EnumerateInParent<T>(GameObject go, bool includeInactive)
    {
        for (Transform tr = go.m_transform; tr != null; tr = tr.m_parent)
        {
            GameObject g = tr.gameObject;
            if (!includeInactive && !g.activeInHierarchy) continue;
            foreach (Component c in g.m_components.ToArray())
                if (c is T t) yield return t;
        }
    }

    // ---- statics ----

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        AddByName(go, "MeshFilter");
        AddByName(go, "MeshRenderer");
        switch (type)
        {
            case PrimitiveType.Sphere: AddByName(go, "SphereCollider"); break;
            case PrimitiveType.Capsule:
            case PrimitiveType.Cylinder: AddByName(go, "CapsuleCollider"); break;
            case PrimitiveType.Cube: AddByName(go, "BoxCollider"); break;
            // Plane and Quad fall back to a BoxCollider when this assembly has no MeshCollider
            // type, unlike Unity, which always gives them a MeshCollider.
            default: if (!AddByName(go, "MeshCollider")) AddByName(go, "BoxCollider"); break;
        }
        return go;
    }

    private static bool AddByName(GameObject go, string typeName)
    {
        Type t = typeof(GameObject).Assembly.GetType("UnityEngine." + typeName);
        // A type this assembly does not define is skipped without error, so the primitive can lack
        // the mesh filter, renderer or collider that Unity always adds.
        if (t == null) return false;
        go.AddComponent(t);
        return true;
    }
}
