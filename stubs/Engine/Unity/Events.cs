// Stand-in for UnityEngine.Events (the engine is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);

// Listeners added at run time; Invoke calls them in order, on a copy, so a listener may add or remove others.
public abstract class UnityEventBase {
    public abstract int GetListenerCount();
}

public class UnityEvent : UnityEventBase {
    private readonly List<UnityAction> calls = new List<UnityAction>();
    public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
    public override int GetListenerCount() => calls.Count;
    public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
}

public class UnityEvent<T0> : UnityEventBase {
    private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
    public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
    public override int GetListenerCount() => calls.Count;
    public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
}
}
