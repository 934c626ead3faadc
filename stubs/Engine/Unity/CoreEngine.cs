// Stand-in for UnityEngine's player loop, Time and coroutines (the engine is the host; written from the mod's callers only).
// UnityEngine.Engine is host-only (no Unity API): the host drives frames with Engine.Frame(deltaTime) and clears the world with Engine.Reset().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {

public static class Engine {
    internal static bool InFrame;
    static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
    static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();
    static float s_fixedAccumulator;

    internal static void Track(MonoBehaviour mb) => s_behaviours.Add(mb);
    internal static void QueueDestroy(Object obj, float at) => s_destroy.Add((obj, at));

    // One frame: Time advances, pending Starts, FixedUpdate (+ physics step, triggers), Update, Invokes, coroutines,
    // LateUpdate, end-of-frame coroutines, then the objects destroyed with Destroy go.
    public static void Frame(float deltaTime) {
        if (InFrame) throw new InvalidOperationException("Engine.Frame called inside a frame");
        InFrame = true;
        try {
            Time.Advance(deltaTime);
            RunStarts();
            float fdt = Time.fixedDeltaTime, dt = Time.deltaTime;
            s_fixedAccumulator += dt;
            int steps = 0, maxSteps = (int)Math.Ceiling(dt / fdt) + 1;
            while (s_fixedAccumulator >= fdt - 1e-6f && steps < maxSteps) {
                s_fixedAccumulator -= fdt;
                steps++;
                Time.EnterFixed(fdt);
                Each("FixedUpdate");
                Physics.Step(fdt);
                Time.LeaveFixed(dt);
            }
            if (s_fixedAccumulator > fdt) s_fixedAccumulator = 0;
            Each("Update");
            Invokes.Run();
            Coroutines.Run(false);
            Each("LateUpdate");
            Coroutines.Run(true);
            EndOfFrame();
        } finally {
            InFrame = false;
        }
    }

    static void RunStarts() {
        foreach (MonoBehaviour mb in s_behaviours.ToArray()) {
            if (mb.m_started || mb.m_destroyed || !mb.isActiveAndEnabled) continue;
            mb.m_started = true;
            if (Lifecycle.Call(mb, "Start") is IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
        }
    }
    static void Each(string message) {
        foreach (MonoBehaviour mb in s_behaviours.ToArray())
            if (mb.m_started && !mb.m_destroyed && mb.isActiveAndEnabled && Lifecycle.Has(mb, message)) Lifecycle.Call(mb, message);
    }
    static void EndOfFrame() {
        if (s_destroy.Count > 0) {
            var due = new List<Object>();
            for (int i = 0; i < s_destroy.Count; i++)
                if (s_destroy[i].at <= Time.time) { due.Add(s_destroy[i].obj); s_destroy.RemoveAt(i--); }
            foreach (Object o in due) Lifecycle.DestroyNow(o);
        }
        s_behaviours.RemoveAll(b => b.m_destroyed);
        Object.s_live.RemoveAll(o => o.m_destroyed);
    }
}

public static class Time {
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float realtimeSinceStartup { get; private set; }
    public static float fixedTime { get; private set; }
    public static bool inFixedTimeStep { get; private set; }
    public static int frameCount { get; private set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;

    internal static void Advance(float dt) {
        if (dt < 0) dt = 0;
        frameCount++;
        unscaledDeltaTime = dt;
        unscaledTime += dt;
        // realtimeSinceStartup grows only by the deltaTime the host passes to Engine.Frame, unlike
        // Unity, where it follows wall-clock time; WaitForSecondsRealtime is timed by it too.
        realtimeSinceStartup += dt;
        // deltaTime is the host's step times timeScale with no upper cap, unlike Unity, which
        // limits it to Time.maximumDeltaTime.
        deltaTime = dt * timeScale;
        time += deltaTime;
    }
    /// <summary>
    /// During FixedUpdate only deltaTime, fixedTime and inFixedTimeStep change here, and Time.time
    /// keeps the frame's value, unlike Unity, where Time.time reads as fixedTime inside
    /// FixedUpdate.
    /// </summary>
    internal static void EnterFixed(float fdt) { inFixedTimeStep = true; fixedTime += fdt; deltaTime = fdt; }
    internal static void LeaveFixed(float dt) { inFixedTimeStep = false; deltaTime = dt; }
}

// ---- coroutines ----
public class YieldInstruction {}
public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
public sealed class WaitForEndOfFrame : YieldInstruction {}
public abstract class CustomYieldInstruction : IEnumerator {
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() {}
}
public class WaitForSecondsRealtime : CustomYieldInstruction {
    readonly float m_until;
    public float waitTime { get; set; }
    /// <summary>
    /// The deadline is fixed here when the object is made, so setting waitTime afterwards changes
    /// nothing, unlike Unity, which takes waitTime when keepWaiting is first read and starts over
    /// after the wait ends.
    /// </summary>
    public WaitForSecondsRealtime(float time) { waitTime = time; m_until = Time.realtimeSinceStartup + time; }
    public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
}
public sealed class WaitUntil : CustomYieldInstruction {
    readonly Func<bool> m_predicate;
    public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
    public override bool keepWaiting => !m_predicate();
}
public sealed class WaitWhile : CustomYieldInstruction {
    readonly Func<bool> m_predicate;
    public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
    public override bool keepWaiting => m_predicate();
}
// Base of operations a coroutine can wait on (web requests ...); the coroutine resumes once isDone.
public class AsyncOperation : YieldInstruction {
    bool m_done;
    public virtual bool isDone => m_done;
    /// <summary>
    /// A handler added after Finish has run is never called here, unlike Unity, which calls a
    /// handler at once when it is added to an operation that is already done.
    /// </summary>
    public event Action<AsyncOperation> completed;
    protected void Finish() { m_done = true; completed?.Invoke(this); }
}

public sealed class Coroutine : YieldInstruction {
    internal MonoBehaviour m_owner;
    internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
    internal bool m_done;
    internal int m_nextFrame, m_endFrame = -1;
    internal float m_until;
    internal object m_waitOn;
    internal Coroutine() {}
}

static class Coroutines {
    static readonly List<Coroutine> s_all = new List<Coroutine>();

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine) {
        Coroutine c = new Coroutine { m_owner = owner };
        c.m_stack.Push(routine);
        s_all.Add(c);
        Step(c);
        return c;
    }
    static void Step(Coroutine c) {
        c.m_waitOn = null; c.m_until = 0; c.m_endFrame = -1;
        while (!c.m_done) {
            if (c.m_stack.Count == 0) { c.m_done = true; break; }
            IEnumerator top = c.m_stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, c.m_owner); c.m_done = true; break; }
            if (!more) { c.m_stack.Pop(); continue; }
            object y = top.Current;
            c.m_nextFrame = Time.frameCount + 1;
            switch (y) {
                case null: return;
                case WaitForSeconds w: c.m_until = Time.time + w.m_Seconds; return;
                case WaitForEndOfFrame _: c.m_endFrame = Engine.InFrame ? Time.frameCount : Time.frameCount + 1; return;
                case Coroutine other: if (other.m_done) continue; c.m_waitOn = other; return;
                case IEnumerator nested: c.m_stack.Push(nested); continue;
                case AsyncOperation op: if (op.isDone) continue; c.m_waitOn = op; return;
                default:
                    // Any other yielded object with a public bool isDone property is polled each
                    // frame until it turns true; Unity has no such rule and simply waits one frame
                    // for an object it does not know.
                    if (IsDoneProperty(y) != null) { c.m_waitOn = y; return; }
                    return;
            }
        }
        s_all.Remove(c);
    }
    static PropertyInfo IsDoneProperty(object o) {
        PropertyInfo p = o.GetType().GetProperty("isDone", BindingFlags.Instance | BindingFlags.Public);
        return p != null && p.PropertyType == typeof(bool) ? p : null;
    }
    static bool Waiting(Coroutine c, bool endOfFrame) {
        if (endOfFrame) return c.m_endFrame < 0 || c.m_endFrame > Time.frameCount;
        if (c.m_endFrame >= 0) return true;
        if (Time.frameCount < c.m_nextFrame) return true;
        if (c.m_until > 0 && Time.time < c.m_until) return true;
        switch (c.m_waitOn) {
            case null: return false;
            case Coroutine other: return !other.m_done;
            case AsyncOperation op: return !op.isDone;
            default: return !(bool)IsDoneProperty(c.m_waitOn).GetValue(c.m_waitOn);
        }
    }
    internal static void Run(bool endOfFrame) {
        foreach (Coroutine c in s_all.ToArray()) {
            if (c.m_done) continue;
            MonoBehaviour o = c.m_owner;
            if (o == null || o.gameObject == null || !o.gameObject.activeInHierarchy) { Finish(c); continue; }
            if (Waiting(c, endOfFrame)) continue;
            Step(c);
        }
    }
    static void Finish(Coroutine c) { c.m_done = true; s_all.Remove(c); }
    internal static void Stop(Coroutine c) => Finish(c);
    internal static void Stop(MonoBehaviour owner, IEnumerator routine) {
        foreach (Coroutine c in s_all.ToArray()) if (c.m_owner == (object)owner && c.m_stack.Contains(routine)) Finish(c);
    }
    internal static void StopAll(MonoBehaviour owner) {
        if (owner is null) return;
        foreach (Coroutine c in s_all.ToArray()) if (ReferenceEquals(c.m_owner, owner)) Finish(c);
    }
    internal static void StopAll(GameObject go) {
        foreach (Coroutine c in s_all.ToArray()) if (ReferenceEquals(c.m_owner?.m_gameObject, go)) Finish(c);
    }
}

static class Invokes {
    class Entry { public MonoBehaviour mb; public string name; public float at, repeat; public int frame; }
    static readonly List<Entry> s_all = new List<Entry>();

    internal static void Add(MonoBehaviour mb, string name, float time, float repeat) =>
        s_all.Add(new Entry { mb = mb, name = name, at = Time.time + Math.Max(0, time), repeat = repeat, frame = Engine.InFrame ? Time.frameCount : -1 });
    internal static void Cancel(MonoBehaviour mb, string name) {
        if (mb is null) return;
        s_all.RemoveAll(e => ReferenceEquals(e.mb, mb) && (name == null || e.name == name));
    }
    internal static void Run() {
        foreach (Entry e in s_all.ToArray()) {
            if (e.mb.m_destroyed) { s_all.Remove(e); continue; }
            if (e.frame == Time.frameCount || Time.time < e.at || !e.mb.gameObject.activeInHierarchy) continue;
            if (e.repeat > 0) { do e.at += e.repeat; while (e.at <= Time.time); } else if (e.repeat < 0) s_all.Remove(e);
            if (Lifecycle.Find(e.mb.GetType(), e.name) == null) { Debug.LogError("Trying to Invoke method: " + e.mb.GetType().Name + "." + e.name + " couldn't be called."); s_all.Remove(e); continue; }
            Lifecycle.Call(e.mb, e.name);
        }
    }
}
}
