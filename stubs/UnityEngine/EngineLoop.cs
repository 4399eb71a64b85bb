// Stand-in for the Unity engine's player loop (see README.md): EngineLoop steps game time and sends Start/FixedUpdate/
// Update/LateUpdate, resumes coroutines and ends destroyed objects; Coroutine and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

// Stand-in only: the player loop. Nothing runs unless a host or a test steps it.
public static class EngineLoop
{
    private static readonly List<GameObject> s_gameObjects = new();
    private static readonly List<MonoBehaviour> s_behaviours = new();
    private static readonly List<Coroutine> s_coroutines = new();
    private static readonly List<(Object obj, double due)> s_pendingDestroy = new();
    private static bool s_needsCompact;

    // Raised once per fixed step BEFORE the behaviours' FixedUpdate (argument: the fixed step length).
    public static event Action<float> FixedStep;
    // Raised once per frame after Update, before coroutines resume (argument: the scaled frame time).
    public static event Action<float> FrameStep;
    // Raised at the very start and the very end of each frame.
    public static event Action BeforeFrame;
    public static event Action AfterFrame;

    // ---- stepping ----

    public static void Step() => Step(Time.fixedDeltaTime);

    public static void Step(float dt)
    {
        if (dt < 0f) dt = 0f;
        Time.BeginFrame(dt);
        Raise(BeforeFrame);

        RunStarts();

        // fixed steps (Time.time/deltaTime report the fixed values meanwhile)
        while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-6)
        {
            Time.s_fixedTime += Time.fixedDeltaTime;
            Time.s_inFixedStep = true;
            try
            {
                Raise(FixedStep, Time.fixedDeltaTime);
                foreach (MonoBehaviour mb in Snapshot())
                    if (mb.m_started && mb.isActiveAndEnabled) Messages.Send(mb, Messages.FixedUpdate);
            }
            finally { Time.s_inFixedStep = false; }
        }

        foreach (MonoBehaviour mb in Snapshot())
            if (mb.m_started && mb.isActiveAndEnabled) Messages.Send(mb, Messages.Update);

        Raise(FrameStep, Time.deltaTime);

        ResumeCoroutines();

        foreach (MonoBehaviour mb in Snapshot())
            if (mb.m_started && mb.isActiveAndEnabled) Messages.Send(mb, Messages.LateUpdate);

        EndOfFrameDestroys();
        Compact();
        Raise(AfterFrame);
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Step();
    }

    // Steps frames until at least `seconds` of game time have passed (unscaled time while timeScale is 0).
    public static void Seconds(float seconds)
    {
        Func<double> clock = Clock();
        double end = clock() + seconds - 1e-6;
        while (clock() < end) Step();
    }

    // Steps frames until cond() holds (checked before each frame) or maxSeconds of game time have passed.
    public static bool RunUntil(Func<bool> cond, float maxSeconds)
    {
        Func<double> clock = Clock();
        double end = clock() + maxSeconds - 1e-6;
        while (!cond())
        {
            if (clock() >= end) return false;
            Step();
        }
        return true;
    }

    private static Func<double> Clock() => Time.timeScale > 0f ? () => Time.s_time : () => Time.s_unscaledTime;

    // Delivers a message with one argument (e.g. "OnCollisionStay" with a Collision) to every enabled
    // behaviour of the object, as the physics would (a test plays that part). Returns how many received it.
    public static int SendMessageTo(GameObject go, string message, object arg)
    {
        if (!Object.IsAlive(go) || !go.IsLiveActive) return 0;
        int n = 0;
        foreach (Component c in go.m_components.ToArray())
        {
            // Behaviours that are disabled are skipped here, unlike Unity, which also delivers
            // collision and trigger messages to disabled MonoBehaviours.
            if (c.m_destroyed || c is not Behaviour b || !b.isActiveAndEnabled) continue;
            if (Messages.Find(c.GetType(), message, arg?.GetType()) == null) continue;
            Messages.Send(c, message, arg, arg?.GetType());
            n++;
        }
        return n;
    }

    // ---- registry ----

    internal static void Register(GameObject go) => s_gameObjects.Add(go);
    internal static void RegisterBehaviour(MonoBehaviour mb) => s_behaviours.Add(mb);
    internal static IEnumerable<GameObject> AllGameObjects() => s_gameObjects.ToArray();
    internal static void AddCoroutine(Coroutine co) => s_coroutines.Add(co);

    private static MonoBehaviour[] Snapshot() => s_behaviours.ToArray();

    private static void RunStarts()
    {
        foreach (MonoBehaviour mb in Snapshot())
        {
            if (mb.m_started || !mb.isActiveAndEnabled || !mb.m_awoken) continue;
            mb.m_started = true;
            object r = Messages.Send(mb, Messages.Start);
            if (r is IEnumerator e && mb.isActiveAndEnabled) mb.StartCoroutine(e);
        }
    }

    private static void ResumeCoroutines()
    {
        foreach (Coroutine co in s_coroutines.ToArray())
        {
            if (co.m_done) continue;
            if (!Object.IsAlive(co.m_owner) || !co.m_owner.gameObject.IsLiveActive) { co.Stop(); continue; }
            if (co.Ready()) co.Advance();
        }
        s_coroutines.RemoveAll(c => c.m_done);
    }

    // ---- destroying ----

    internal static void ScheduleDestroy(Object obj, float t)
    {
        s_pendingDestroy.Add((obj, Time.s_time + Math.Max(0f, t)));
    }

    private static void EndOfFrameDestroys()
    {
        for (int guard = 0; guard < 100; guard++)
        {
            var due = new List<Object>();
            for (int i = s_pendingDestroy.Count - 1; i >= 0; i--)
            {
                if (s_pendingDestroy[i].due <= Time.s_time + 1e-6)
                {
                    due.Add(s_pendingDestroy[i].obj);
                    s_pendingDestroy.RemoveAt(i);
                }
            }
            if (due.Count == 0) return;
            due.Reverse();
            foreach (Object o in due) DestroyNow(o);
        }
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj.m_destroyed) return;
        switch (obj)
        {
            case GameObject go: DestroyGameObject(go); break;
            case Component c: DestroyComponent(c, true); break;
            default:
                obj.m_destroyed = true;
                if (obj is ScriptableObject) { Messages.SendTo(obj, Messages.OnDisable); Messages.SendTo(obj, Messages.OnDestroy); }
                SafeEngineDestroyed(obj);
                break;
        }
    }

    private static void DestroyGameObject(GameObject go)
    {
        if (go.m_destroyed) return;
        bool live = go.IsLiveActive;
        if (live) GameObject.DeactivateHierarchy(go);
        DestroyTree(go);
        go.m_transform.AttachTo(null);
        s_needsCompact = true;
    }

    private static void DestroyTree(GameObject go)
    {
        foreach (Transform child in go.m_transform.m_children.ToArray())
            if (!child.gameObject.m_destroyed) DestroyTree(child.gameObject);
        foreach (Component c in go.m_components.ToArray())
            if (c is not Transform) DestroyComponent(c, false);
        go.m_destroyed = true;
        go.m_transform.m_destroyed = true;
        SafeEngineDestroyed(go.m_transform);
        SafeEngineDestroyed(go);
    }

    private static void DestroyComponent(Component c, bool single)
    {
        if (c.m_destroyed || c is Transform) return;
        if (single) c.Sleep();
        else if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        if (c.m_awoken) Messages.Send(c, Messages.OnDestroy);
        c.m_destroyed = true;
        c.m_enableSent = false;
        c.m_gameObject?.m_components.Remove(c);
        SafeEngineDestroyed(c);
        s_needsCompact = true;
    }

    private static void SafeEngineDestroyed(Object o)
    {
        try { o.OnEngineDestroyed(); }
        catch (Exception ex) { Debug.LogException(ex); }
    }

    private static void Compact()
    {
        if (!s_needsCompact) return;
        s_needsCompact = false;
        s_gameObjects.RemoveAll(g => g.m_destroyed);
        s_behaviours.RemoveAll(b => b.m_destroyed);
    }

    private static void Raise(Action a)
    {
        if (a == null) return;
        foreach (Action h in a.GetInvocationList())
        {
            try { h(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    private static void Raise(Action<float> a, float v)
    {
        if (a == null) return;
        foreach (Action<float> h in a.GetInvocationList())
        {
            try { h(v); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}

public class CustomYieldInstruction : IEnumerator
{
    /// <summary>
    /// keepWaiting is false unless overridden, and this class can be created as it is, unlike
    /// Unity, where both the class and keepWaiting are abstract.
    /// </summary>
    public virtual bool keepWaiting => false;
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public class WaitForSecondsRealtime : CustomYieldInstruction
{
    private double m_until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }

    public override bool keepWaiting
    {
        get
        {
            if (m_until < 0) m_until = Time.s_realtime + waitTime;
            if (Time.s_realtime + 1e-6 < m_until) return true;
            m_until = -1;
            return false;
        }
    }
}

public class AsyncOperation : YieldInstruction
{
    private bool m_isDone;

    // Settable by the engine stand-ins (h3's web requests).
    public virtual bool isDone
    {
        get => m_isDone;
        internal set
        {
            if (value && !m_isDone)
            {
                m_isDone = true;
            }
            else m_isDone = value;
        }
    }
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_owner;
    internal bool m_done;
    private readonly Stack<IEnumerator> m_stack = new();
    private object m_wait;
    private int m_waitFrame;
    private double m_waitUntil;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        m_owner = owner;
        m_stack.Push(routine);
    }

    private List<Coroutine> m_waiters;

    internal void Stop()
    {
        if (m_done) return;
        m_done = true;
        m_stack.Clear();
        m_owner?.m_coroutines.Remove(this);
        // coroutines waiting on this one go on at once
        if (m_waiters != null)
            foreach (Coroutine w in m_waiters.ToArray())
                if (!w.m_done && ReferenceEquals(w.m_wait, this)) w.Advance();
    }

    // True when the awaited thing is over (checked in the coroutine phase of a later frame).
    internal bool Ready()
    {
        switch (m_wait)
        {
            case null: return Time.frameCount > m_waitFrame;
            case WaitForSeconds: return Time.s_time + 1e-6 >= m_waitUntil && Time.frameCount > m_waitFrame;
            case Coroutine c: return c.m_done;
            case AsyncOperation op: return op.isDone;
            case IEnumerator e:
                // CustomYieldInstruction and other enumerators used as waits
                if (Time.frameCount <= m_waitFrame) return false;
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, m_owner); Stop(); return false; }
                return !more;
            default: return Time.frameCount > m_waitFrame;
        }
    }

    // Runs the routine up to its next yield (nested enumerators run at once, as the engine does).
    internal void Advance()
    {
        while (!m_done)
        {
            if (!Object.IsAlive(m_owner)) { Stop(); return; }
            IEnumerator top = m_stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception ex)
            {
                Debug.LogException(ex, m_owner);
                Stop();
                return;
            }
            if (!moved)
            {
                m_stack.Pop();
                if (m_stack.Count == 0) { Stop(); return; }
                continue;
            }
            object y = top.Current;
            if (y is IEnumerator nested && y is not CustomYieldInstruction)
            {
                m_stack.Push(nested);
                continue;
            }
            m_wait = y;
            m_waitFrame = Time.frameCount;
            if (y is WaitForSeconds w) m_waitUntil = Time.s_time + w.m_Seconds;
            if (y is Coroutine c && !c.m_done) (c.m_waiters ??= new List<Coroutine>()).Add(this);
            if (y is CustomYieldInstruction cyi)
            {
                if (!cyi.keepWaiting) continue; // (this first call also starts its clock) already over: go on at once
                m_wait = new CustomWait(cyi);
            }
            return;
        }
    }

    // Wraps a CustomYieldInstruction so Ready() polls keepWaiting.
    private sealed class CustomWait : IEnumerator
    {
        private readonly CustomYieldInstruction m_cyi;
        public CustomWait(CustomYieldInstruction cyi) { m_cyi = cyi; }
        public object Current => null;
        public bool MoveNext() => m_cyi.keepWaiting;
        public void Reset() { }
    }
}
