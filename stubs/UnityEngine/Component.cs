// Stand-in for the Unity engine's Component, Behaviour, MonoBehaviour and ScriptableObject (see README.md).
//
// Notes for the other engine stand-ins (same assembly):
// - Engine messages are found by reflection (private or public instance methods, cached per type):
//   Awake, OnEnable, OnDisable and OnDestroy are sent to EVERY component type (engine ones too, so an engine
//   component may simply declare `void Awake()`); Start, FixedUpdate, Update, LateUpdate only to MonoBehaviours.
//   Engine components that need per-frame work subscribe to EngineLoop.FixedStep / EngineLoop.FrameStep.
// - Instantiate copies ALL instance fields of engine component types (declared in this assembly, below
//   Component/Behaviour): UnityEngine.Object references are re-pointed into the copy (or shared when outside it),
//   arrays, System.Collections.Generic collections and class instances of engine types are deep-copied, other
//   objects shared. If an engine type needs more, override `internal override void AfterClone(Object source)`
//   (declared on Object; called on each clone after its fields were copied). User types (plug-in, game) get only
//   the fields the engine serializes (public or [SerializeField], of serializable types).
// - `internal virtual void OnEngineDestroyed()` (on Object) runs when an object is really destroyed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject m_gameObject;
    internal bool m_awoken;
    internal bool m_enableSent;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.m_transform;

    internal override string GetObjectName() => m_gameObject != null ? m_gameObject.m_name : m_name;
    internal override void SetObjectName(string value)
    {
        if (m_gameObject != null) m_gameObject.m_name = value ?? ""; else m_name = value ?? "";
    }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);

    internal static Component CreateInstance(Type type)
    {
        Component c;
        try { c = (Component)Activator.CreateInstance(type, nonPublic: true); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
        if (c is MonoBehaviour mb) EngineLoop.RegisterBehaviour(mb);
        return c;
    }

    // Awake (once) then OnEnable when enabled; only called while the object is live and active.
    internal void Wake()
    {
        if (m_destroyed) return;
        if (!m_awoken)
        {
            m_awoken = true;
            Messages.Send(this, Messages.Awake);
            if (m_destroyed || !m_gameObject.IsLiveActive) return;
        }
        if (!m_enableSent && IsEnabledFlag)
        {
            m_enableSent = true;
            Messages.Send(this, Messages.OnEnable);
        }
    }

    // OnDisable when OnEnable was sent; coroutines of a MonoBehaviour stop.
    internal void Sleep()
    {
        if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        if (!m_enableSent) return;
        m_enableSent = false;
        Messages.Send(this, Messages.OnDisable);
    }

    internal virtual bool IsEnabledFlag => true;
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
            if (m_destroyed || m_gameObject == null || !m_gameObject.IsLiveActive) return;
            if (value) Wake();
            else if (m_enableSent)
            {
                m_enableSent = false;
                Messages.Send(this, Messages.OnDisable);
            }
        }
    }

    internal override bool IsEnabledFlag => m_enabled;

    public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.IsLiveActive;
}

public class MonoBehaviour : Behaviour
{
    internal bool m_started;
    internal readonly List<Coroutine> m_coroutines = new();

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_destroyed || m_gameObject == null || !m_gameObject.IsLiveActive)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        var co = new Coroutine(this, routine);
        m_coroutines.Add(co);
        EngineLoop.AddCoroutine(co);
        co.Advance();
        return co;
    }

    public void StopAllCoroutines()
    {
        foreach (Coroutine co in m_coroutines.ToArray()) co.Stop();
        m_coroutines.Clear();
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
        so.SendCreateMessages();
        return so;
    }

    internal void SendCreateMessages()
    {
        Messages.SendTo(this, Messages.Awake);
        Messages.SendTo(this, Messages.OnEnable);
    }
}

// Reflection lookup of engine messages, cached per type.
internal static class Messages
{
    internal const string Awake = "Awake", OnEnable = "OnEnable", OnDisable = "OnDisable", OnDestroy = "OnDestroy",
        Start = "Start", FixedUpdate = "FixedUpdate", Update = "Update", LateUpdate = "LateUpdate";

    private static readonly Dictionary<(Type, string, Type), MethodInfo> s_cache = new();

    internal static MethodInfo Find(Type type, string message, Type argType = null)
    {
        lock (s_cache)
        {
            if (s_cache.TryGetValue((type, message, argType), out var mi)) return mi;
            mi = null;
            for (Type t = type; t != null && t != typeof(object) && mi == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != message || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && argType != null && ps[0].ParameterType.IsAssignableFrom(argType)))
                    {
                        // a parameterless match is kept only if no one-argument match exists on this type
                        if (ps.Length == 1 || mi == null) mi = m;
                    }
                }
            }
            s_cache[(type, message, argType)] = mi;
            return mi;
        }
    }

    // Sends to a component, catching and logging what it throws (as the engine does). Returns the result.
    internal static object Send(Component c, string message, object arg = null, Type argType = null) => SendTo(c, message, arg, argType);

    internal static object SendTo(object target, string message, object arg = null, Type argType = null)
    {
        MethodInfo mi = Find(target.GetType(), message, argType ?? arg?.GetType());
        if (mi == null) return null;
        try
        {
            object[] args = mi.GetParameters().Length == 1 ? new[] { arg } : null;
            return mi.Invoke(target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            Debug.LogException(ex.InnerException, target as Object);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex, target as Object);
        }
        return null;
    }
}
