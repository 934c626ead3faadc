// Stand-in for UnityEngine.EventSystems (the engine is the host; written from the mod's callers only).
// No input module runs: the host sends pointer events with ExecuteEvents.Execute (or UiDriver in UIKit.cs).
namespace UnityEngine.EventSystems {
public interface IEventSystemHandler {}
public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

public class BaseEventData {
    public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
    public EventSystem eventSystem;
    public bool used;
    public void Use() { used = true; }
}

public class PointerEventData : BaseEventData {
    public enum InputButton { Left, Right, Middle }
    public PointerEventData(EventSystem eventSystem) : base(eventSystem) {}
    public Vector2 scrollDelta;
    public InputButton button;
    public GameObject pointerEnter;
    public GameObject pointerPress;
}

public abstract class UIBehaviour : MonoBehaviour {
    public virtual bool IsActive() => isActiveAndEnabled;
}

public class EventSystem : UIBehaviour {
    public static EventSystem current;
    private void OnEnable() { if (current == null) current = this; }
    /// <summary>
    /// When the current EventSystem is disabled, current becomes null here and stays null until
    /// another one is enabled, unlike Unity, where another enabled EventSystem becomes current.
    /// </summary>
    private void OnDisable() { if (current == this) current = null; }
}

public static class ExecuteEvents {
    public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
    public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
    public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
    public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
    public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);

    // Calls the handler on every active, enabled component of target that implements T; true when one did.
    public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler {
        if (target == null || !target.activeInHierarchy) return false;
        bool any = false;
        foreach (Component component in target.GetComponents<Component>()) {
            if (!(component is T handler)) continue;
            if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
            functor(handler, eventData);
            any = true;
        }
        return any;
    }

    // The nearest object from target up the hierarchy that handles T, as the input module finds it.
    public static GameObject GetEventHandler<T>(GameObject target) where T : IEventSystemHandler {
        for (Transform at = target != null ? target.transform : null; at != null; at = at.parent)
            foreach (Component component in at.GetComponents<Component>())
                if (component is T && (!(component is Behaviour b) || b.isActiveAndEnabled)) return at.gameObject;
        return null;
    }

    public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler {
        GameObject handler = GetEventHandler<T>(root);
        if (handler != null) Execute(handler, eventData, callbackFunction);
        return handler;
    }
}
}
