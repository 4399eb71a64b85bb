// Stand-in for the Unity engine's Object (see README.md): identity, "destroyed equals null", Destroy, Instantiate (hierarchy clone), Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

public enum FindObjectsInactive { Exclude = 0, Include = 1 }

public class Object
{
    private static int s_nextId;
    internal int m_instanceId = NextId();
    internal bool m_destroyed;
    internal string m_name = "";

    public string name
    {
        get => GetObjectName();
        set => SetObjectName(value);
    }

    internal virtual string GetObjectName() => m_name;
    internal virtual void SetObjectName(string value) => m_name = value ?? "";

    public int GetInstanceID() => m_instanceId;

    // Stand-in hook: called on every clone made by Instantiate (components of a cloned hierarchy and cloned assets),
    // after its fields were copied from the source. Engine types override it to duplicate state they own.
    internal virtual void AfterClone(Object source) { }

    // Stand-in hook: called when the object is destroyed (after OnDestroy), for engine types to drop registrations.
    internal virtual void OnEngineDestroyed() { }

    internal static int NextId() => System.Threading.Interlocked.Increment(ref s_nextId);

    internal static bool IsAlive(Object o) => o is not null && !o.m_destroyed;

    private static bool CompareBaseObjects(Object lhs, Object rhs)
    {
        bool lhsNull = lhs is null, rhsNull = rhs is null;
        if (lhsNull && rhsNull) return true;
        if (rhsNull) return lhs.m_destroyed;
        if (lhsNull) return rhs.m_destroyed;
        return ReferenceEquals(lhs, rhs);
    }

    public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
    public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
    public static implicit operator bool(Object exists) => IsAlive(exists);

    public override bool Equals(object other)
    {
        if (other is not null && other is not Object) return false;
        return CompareBaseObjects(this, other as Object);
    }

    public override int GetHashCode() => m_instanceId;

    public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

    // ---- Destroy ----

    public static void Destroy(Object obj) => Destroy(obj, 0f);

    public static void Destroy(Object obj, float t)
    {
        if (!IsAlive(obj)) return;
        if (obj is Transform)
        {
            Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead.");
            return;
        }
        EngineLoop.ScheduleDestroy(obj, t);
    }

    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

    /// <summary>
    /// allowDestroyingAssets is ignored and assets are destroyed like scene objects. Unity refuses
    /// to destroy an asset unless this flag is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
    {
        if (!IsAlive(obj)) return;
        if (obj is Transform)
        {
            Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead.");
            return;
        }
        EngineLoop.DestroyNow(obj);
    }

    /// <summary>
    /// The body is empty, so nothing is marked to survive a scene load, unlike Unity, which keeps
    /// the object across loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    // ---- Find ----

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

    /// <summary>
    /// sortMode is ignored. Results come in the order of EngineLoop.AllGameObjects, each GameObject
    /// followed by its components, whereas Unity sorts by instance ID when InstanceID is asked for.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
    {
        var result = new List<T>();
        bool includeInactive = findObjectsInactive == FindObjectsInactive.Include;
        foreach (GameObject go in EngineLoop.AllGameObjects())
        {
            if (go.m_destroyed || go.IsPrefabAsset) continue;
            if (!includeInactive && !go.activeInHierarchy) continue;
            if (go is T g) result.Add(g);
            foreach (Component c in go.m_components)
                if (!c.m_destroyed && c is T tc) result.Add(tc);
        }
        return result.ToArray();
    }

    // ---- Prefab flag (stand-in only) ----

    // Marks the whole hierarchy under go as a prefab asset: it never gets Awake/OnEnable/Start/Update and
    // is not listed by FindObjectsByType. Behaviours already enabled on it get OnDisable.
    public static void MarkAsPrefab(GameObject go)
    {
        if (!IsAlive(go)) return;
        go.SetPrefabRecursive(true);
    }

    // Stand-in only: clones original (any GameObject) into a new prefab asset without waking anything
    // (what the modding library's CreateClonedPrefab needs). The clone keeps the original's name unless one is given.
    public static GameObject InstantiatePrefab(GameObject original, string name = null)
    {
        if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject clone = Cloner.CloneHierarchy(original, asPrefab: true);
        clone.name = name ?? original.name;
        Transform src = original.transform;
        clone.transform.SetLocalPose(src.position, src.rotation, src.localScale);
        return clone;
    }

    // ---- Instantiate ----

    public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)InstantiateCore(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => (T)InstantiateCore(original, null, true, position, rotation);

    private static Object InstantiateCore(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
    {
        if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo == null)
        {
            Object asset = Cloner.CloneAsset(original);
            asset.name = original.name + "(Clone)";
            return asset;
        }

        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject clone = Cloner.CloneHierarchy(srcGo, asPrefab: false, map);
        clone.name = srcGo.name + "(Clone)";
        Transform st = srcGo.transform, ct = clone.transform;
        if (position.HasValue)
        {
            // position/rotation are world values
            if (parent != null) ct.SetParentNoWake(parent, false);
            ct.SetPositionAndRotation(position.Value, rotation.Value);
        }
        else if (parent != null)
        {
            if (worldSpace)
            {
                Vector3 p = st.position; Quaternion r = st.rotation; Vector3 s = st.lossyScale;
                ct.SetParentNoWake(parent, false);
                ct.SetPositionAndRotation(p, r);
                Vector3 ps = parent.lossyScale;
                ct.localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            else
            {
                ct.SetParentNoWake(parent, false);
            }
        }
        else
        {
            ct.SetLocalPose(st.position, st.rotation, st.lossyScale);
        }
        if (parent != null && parent.gameObject.IsPrefabAsset) clone.SetPrefabRecursive(true);
        clone.ActivateHierarchyIfLive();
        return original is GameObject ? clone : map[original];
    }

    private static float Div(float a, float b) => b == 0f ? a : a / b;
}

// Copies objects for Instantiate. Components of engine types (declared in this assembly) get ALL their instance
// fields copied (class-typed engine state, arrays and collections deep-copied; UnityEngine.Object references
// re-pointed into the copy); user types (plug-in, game) get only the fields the engine serializes.
internal static class Cloner
{
    private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
    private static readonly Dictionary<Type, FieldInfo[]> s_engineFields = new();
    private static readonly Dictionary<Type, FieldInfo[]> s_serializedFields = new();
    private const int MaxDepth = 10;

    internal static GameObject CloneHierarchy(GameObject source, bool asPrefab, Dictionary<Object, Object> map = null)
    {
        map ??= new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component src, Component dst)>();
        GameObject root = CloneNode(source, null, asPrefab, map, pairs);
        foreach (var (src, dst) in pairs) CopyComponent(src, dst, map);
        foreach (var (src, dst) in pairs)
        {
            try { dst.AfterClone(src); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
        return root;
    }

    private static GameObject CloneNode(GameObject src, Transform parent, bool asPrefab, Dictionary<Object, Object> map,
        List<(Component, Component)> pairs)
    {
        GameObject dst = GameObject.CreateBare(src.name, src.transform is RectTransform, asPrefab);
        map[src] = dst;
        map[src.transform] = dst.transform;
        dst.layer = src.layer;
        dst.m_activeSelf = src.m_activeSelf;
        if (parent != null) dst.transform.AttachTo(parent);
        Transform st = src.transform;
        dst.transform.SetLocalPose(st.localPosition, st.localRotation, st.localScale);
        if (st is RectTransform) pairs.Add((st, dst.transform));
        foreach (Component c in src.m_components)
        {
            if (c is Transform || c.m_destroyed) continue;
            Component copy = Component.CreateInstance(c.GetType());
            dst.AttachComponent(copy);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (Transform child in st.m_children.ToArray())
            if (!child.m_destroyed) CloneNode(child.gameObject, dst.transform, asPrefab, map, pairs);
        return dst;
    }

    internal static Object CloneAsset(Object original)
    {
        Type t = original.GetType();
        Object copy;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        if (t.Assembly == EngineAssembly)
        {
            copy = (Object)RuntimeHelpers.GetUninitializedObject(t);
            CopyEngineFields(original, copy, t, typeof(Object), map);
        }
        else
        {
            copy = (Object)Activator.CreateInstance(t, nonPublic: true);
            CopyUserFields(original, copy, t, map);
        }
        copy.m_instanceId = NewId();
        copy.m_destroyed = false;
        copy.m_name = original.m_name;
        try { copy.AfterClone(original); }
        catch (Exception ex) { Debug.LogException(ex); }
        if (copy is ScriptableObject so) so.SendCreateMessages();
        return copy;
    }

    private static int NewId() => Object.NextId();

    private static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
    {
        if (src is Behaviour sb && dst is Behaviour db) db.m_enabled = sb.m_enabled;
        Type t = src.GetType();
        if (t.Assembly == EngineAssembly)
            CopyEngineFields(src, dst, t, StopType(t), map);
        else
            CopyUserFields(src, dst, t, map);
    }

    // Engine base classes whose own fields are the stand-in's bookkeeping and are never copied.
    private static Type StopType(Type t)
    {
        if (typeof(MonoBehaviour).IsAssignableFrom(t)) return typeof(MonoBehaviour);
        if (typeof(Behaviour).IsAssignableFrom(t)) return typeof(Behaviour);
        if (typeof(Transform).IsAssignableFrom(t)) return typeof(Transform);
        return typeof(Component);
    }

    private static void CopyEngineFields(object src, object dst, Type t, Type stop, Dictionary<Object, Object> map)
    {
        var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        foreach (FieldInfo f in EngineFields(t, stop))
            f.SetValue(dst, DeepCopy(f.GetValue(src), map, seen));
    }

    private static FieldInfo[] EngineFields(Type t, Type stop)
    {
        lock (s_engineFields)
        {
            if (s_engineFields.TryGetValue(t, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != stop && k != typeof(Object) && k != typeof(object); k = k.BaseType)
            {
                if (k == typeof(Component) || k == typeof(Behaviour) || k == typeof(MonoBehaviour) || k == typeof(Transform)) break;
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f); // the clone keeps its own handlers
            }
            return s_engineFields[t] = list.ToArray();
        }
    }

    // Engine state: UnityEngine.Object references re-pointed (or shared), engine classes, arrays and
    // collections deep-copied, everything else shared/copied by value.
    private static object DeepCopy(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen)
    {
        if (v == null) return null;
        if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
        Type t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type || v is decimal) return v;
        if (seen.TryGetValue(v, out var done)) return done;
        if (v is Array arr)
        {
            var copy = (Array)arr.Clone();
            seen[v] = copy;
            if (!t.GetElementType().IsPrimitive)
                for (int i = 0; i < arr.Length; i++) copy.SetValue(DeepCopy(arr.GetValue(i), map, seen), i);
            return copy;
        }
        if (t.IsValueType)
        {
            if (IsPlainValue(t)) return v;
            if (t.Assembly != EngineAssembly && !(t.IsGenericType && t.Namespace == "System.Collections.Generic")) return v;
            object boxed = RuntimeHelpers.GetUninitializedObject(t);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(boxed, DeepCopy(f.GetValue(v), map, seen));
            return boxed;
        }
        if (t.IsGenericType && t.Namespace == "System.Collections.Generic" && t.GetConstructor(Type.EmptyTypes) != null)
        {
            if (v is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                seen[v] = copy;
                foreach (DictionaryEntry e in dict) copy[DeepCopy(e.Key, map, seen)] = DeepCopy(e.Value, map, seen);
                return copy;
            }
            if (v is IList list)
            {
                var copy = (IList)Activator.CreateInstance(t);
                seen[v] = copy;
                foreach (object e in list) copy.Add(DeepCopy(e, map, seen));
                return copy;
            }
            MethodInfo add = t.GetMethod("Add", new[] { t.GetGenericArguments()[0] });
            if (add != null && v is IEnumerable en && t.GetGenericArguments().Length == 1)
            {
                object copy = Activator.CreateInstance(t);
                seen[v] = copy;
                foreach (object e in en) add.Invoke(copy, new[] { DeepCopy(e, map, seen) });
                return copy;
            }
            return v;
        }
        if (t.Assembly == EngineAssembly)
        {
            object copy = RuntimeHelpers.GetUninitializedObject(t);
            seen[v] = copy;
            for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, DeepCopy(f.GetValue(v), map, seen));
            return copy;
        }
        return v;
    }

    private static readonly Dictionary<Type, bool> s_plain = new();

    // A struct whose fields are all primitives, enums or such structs: a boxed copy is already a full copy.
    private static bool IsPlainValue(Type t)
    {
        lock (s_plain)
        {
            if (s_plain.TryGetValue(t, out bool plain)) return plain;
            s_plain[t] = true; // guards against recursion
            plain = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(decimal)) continue;
                if (ft.IsValueType && ft != t && IsPlainValue(ft)) continue;
                plain = false;
                break;
            }
            return s_plain[t] = plain;
        }
    }

    // ---- user types: only what the engine serializes ----

    private static void CopyUserFields(object src, object dst, Type t, Dictionary<Object, Object> map)
    {
        foreach (FieldInfo f in SerializedFields(t))
        {
            if (!TryCopySerialized(f.GetValue(src), f.FieldType, map, 0, out object value)) continue;
            f.SetValue(dst, value);
        }
    }

    private static FieldInfo[] SerializedFields(Type t)
    {
        lock (s_serializedFields)
        {
            if (s_serializedFields.TryGetValue(t, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
            {
                if (k.Assembly == EngineAssembly && (k == typeof(MonoBehaviour) || k == typeof(Behaviour) || k == typeof(Component)
                    || k == typeof(Object) || k == typeof(ScriptableObject))) break;
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializableType(f.FieldType, allowCollections: true)) continue;
                    list.Add(f);
                }
            }
            return s_serializedFields[t] = list.ToArray();
        }
    }

    private static bool IsSerializableType(Type t, bool allowCollections)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
        if (typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return allowCollections && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            return allowCollections && IsSerializableType(t.GetGenericArguments()[0], false);
        if (t.Assembly == EngineAssembly && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)) return true;
        if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
        if (t.Assembly == typeof(object).Assembly) return false;
        return t.IsSerializable || t.GetCustomAttribute<SerializableAttribute>() != null;
    }

    private static bool TryCopySerialized(object v, Type type, Dictionary<Object, Object> map, int depth, out object result)
    {
        result = null;
        if (type.IsPrimitive || type.IsEnum) { result = v; return true; }
        if (type == typeof(string)) { result = v ?? ""; return true; }
        if (typeof(Object).IsAssignableFrom(type))
        {
            var o = v as Object;
            result = o is null ? null : (map.TryGetValue(o, out var m) ? m : o);
            return true;
        }
        if (depth > MaxDepth) return false;
        if (type.IsArray)
        {
            Type et = type.GetElementType();
            var src = v as Array;
            int n = src?.Length ?? 0;
            var copy = Array.CreateInstance(et, n);
            for (int i = 0; i < n; i++)
                if (TryCopySerialized(src.GetValue(i), et, map, depth + 1, out object e)) copy.SetValue(e, i);
            result = copy;
            return true;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            Type et = type.GetGenericArguments()[0];
            var copy = (IList)Activator.CreateInstance(type);
            if (v is IList src)
                foreach (object item in src)
                    copy.Add(TryCopySerialized(item, et, map, depth + 1, out object e) ? e : null);
            result = copy;
            return true;
        }
        if (type.Assembly == EngineAssembly)
        {
            result = DeepCopy(v, map, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            return true;
        }
        // [Serializable] struct or class: a fresh instance with the serialized fields copied (never null).
        // Like the engine, the declared type is what gets serialized.
        object instance;
        try { instance = CreateLike(type); }
        catch { return false; }
        if (v != null)
            foreach (FieldInfo f in SerializedFields(type))
                if (TryCopySerialized(f.GetValue(v), f.FieldType, map, depth + 1, out object fv)) f.SetValue(instance, fv);
        result = instance;
        return true;
    }

    private static object CreateLike(Type t) => t.IsValueType ? Activator.CreateInstance(t)
        : (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
            ? Activator.CreateInstance(t, nonPublic: true) : RuntimeHelpers.GetUninitializedObject(t));
}
