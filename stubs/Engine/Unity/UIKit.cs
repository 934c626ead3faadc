// Stand-in for UnityEngine.UI (the engine is the host; written from the mod's callers only).
// Nothing is drawn and no input module runs: the components keep their values and raise their events,
// and UiDriver (host-only, not a Unity API) finds and presses what an open window shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : UIBehaviour {
    [SerializeField] private Color m_Color = Color.white;
    [SerializeField] private bool m_RaycastTarget = true;
    [SerializeField] private Material m_Material;
    public virtual Color color { get => m_Color; set => m_Color = value; }
    public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    /// <summary>
    /// With no material set this gives null, where Unity gives the graphic's default material.
    /// </summary>
    public virtual Material material { get => m_Material; set => m_Material = value; }
    /// <summary>
    /// A graphic without a texture of its own gives null here. Unity gives its built-in white
    /// texture, and Image and RawImage fall back to it too.
    /// </summary>
    public virtual Texture mainTexture => null;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>();
    public virtual void SetNativeSize() {}
}

public abstract class MaskableGraphic : Graphic {
}

public class Image : MaskableGraphic {
    public enum Type { Simple, Sliced, Tiled, Filled }
    [SerializeField] private Sprite m_Sprite;
    [NonSerialized] private Sprite m_OverrideSprite;
    [SerializeField] private Type m_Type;
    [SerializeField] private bool m_PreserveAspect;
    public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set => m_OverrideSprite = value; }
    public Type type { get => m_Type; set => m_Type = value; }
    public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    /// <summary>
    /// Unity sizes only Simple and Filled images, divides the sprite size by pixels per unit, and
    /// first moves anchorMax onto anchorMin. Here any type takes the raw sprite size and the
    /// anchors stay, so stretched anchors add the parent's span.
    /// </summary>
    public override void SetNativeSize() {
        Sprite shown = overrideSprite;
        if (shown != null && rectTransform != null) rectTransform.sizeDelta = shown.rect.size;
    }
}

public class RawImage : MaskableGraphic {
    [SerializeField] private Texture m_Texture;
    [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
    public Texture texture { get => m_Texture; set => m_Texture = value; }
    public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
    public override Texture mainTexture => m_Texture;
    /// <summary>
    /// Unity first moves anchorMax onto anchorMin before setting the size. Here the anchors stay as
    /// they are.
    /// </summary>
    public override void SetNativeSize() {
        if (m_Texture != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(m_Texture.width * m_UVRect.width, m_Texture.height * m_UVRect.height);
    }
}

public struct Navigation : IEquatable<Navigation> {
    [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
    public Mode mode { get; set; }
    public bool wrapAround { get; set; }
    public Selectable selectOnUp { get; set; }
    public Selectable selectOnDown { get; set; }
    public Selectable selectOnLeft { get; set; }
    public Selectable selectOnRight { get; set; }
    public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    public bool Equals(Navigation other) => mode == other.mode && wrapAround == other.wrapAround && selectOnUp == other.selectOnUp
        && selectOnDown == other.selectOnDown && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
    public override bool Equals(object obj) => obj is Navigation other && Equals(other);
    public override int GetHashCode() => (int)mode;
}

public struct ColorBlock : IEquatable<ColorBlock> {
    public Color normalColor { get; set; }
    public Color highlightedColor { get; set; }
    public Color pressedColor { get; set; }
    public Color selectedColor { get; set; }
    public Color disabledColor { get; set; }
    public float colorMultiplier { get; set; }
    public float fadeDuration { get; set; }
    public static ColorBlock defaultColorBlock => new ColorBlock {
        normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
        selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f };
    public bool Equals(ColorBlock other) => normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
        && selectedColor == other.selectedColor && disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
    public override bool Equals(object obj) => obj is ColorBlock other && Equals(other);
    public override int GetHashCode() => normalColor.GetHashCode();
}

[RequireComponent(typeof(RectTransform))]
public class Selectable : UIBehaviour {
    public enum Transition { None, ColorTint, SpriteSwap, Animation }
    private static readonly List<Selectable> made = new List<Selectable>();
    public Selectable() { if ((made.Count & 255) == 255) made.RemoveAll(s => s == null); made.Add(this); }

    [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
    [SerializeField] private Transition m_Transition = Transition.ColorTint;
    [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
    [SerializeField] private Graphic m_TargetGraphic;
    [SerializeField] private bool m_Interactable = true;

    public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
    public Transition transition { get => m_Transition; set => m_Transition = value; }
    public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
    public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
    public bool interactable { get => m_Interactable; set => m_Interactable = value; }

    private void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }

    // Interactable and not under a CanvasGroup that says otherwise.
    public virtual bool IsInteractable() {
        if (!m_Interactable) return false;
        for (Transform at = transform; at != null; at = at.parent) {
            CanvasGroup group = at.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) {
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
        }
        return true;
    }
}

public class Button : Selectable, IPointerClickHandler {
    public class ButtonClickedEvent : UnityEvent {}
    // Listeners added at run time are not copied by Instantiate, as in the engine.
    [NonSerialized] private ButtonClickedEvent m_OnClick;
    public ButtonClickedEvent onClick { get => m_OnClick ??= new ButtonClickedEvent(); set => m_OnClick = value; }
    /// <summary>
    /// Unity's Button answers only the left pointer button. The button in eventData is not checked
    /// here.
    /// </summary>
    public virtual void OnPointerClick(PointerEventData eventData) {
        if (!IsActive() || !IsInteractable()) return;
        onClick.Invoke();
    }
}

public class Toggle : Selectable, IPointerClickHandler {
    public class ToggleEvent : UnityEvent<bool> {}
    [SerializeField] private bool m_IsOn;
    [NonSerialized] private ToggleEvent m_OnValueChanged;
    public Graphic graphic;
    public ToggleEvent onValueChanged { get => m_OnValueChanged ??= new ToggleEvent(); set => m_OnValueChanged = value; }
    public bool isOn { get => m_IsOn; set => Set(value, true); }
    private void Set(bool value, bool notify) {
        if (m_IsOn == value) return;
        m_IsOn = value;
        // Unity fades the graphic's alpha instead of switching its GameObject on and off.
        if (graphic != null) graphic.gameObject.SetActive(value);
        if (notify) onValueChanged.Invoke(value);
    }
    /// <summary>
    /// As in Button, the pointer button is not checked here, while Unity's Toggle answers only the
    /// left one.
    /// </summary>
    public virtual void OnPointerClick(PointerEventData eventData) {
        if (!IsActive() || !IsInteractable()) return;
        isOn = !isOn;
    }
}

public class Slider : Selectable {
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public class SliderEvent : UnityEvent<float> {}
    [SerializeField] private float m_MinValue;
    [SerializeField] private float m_MaxValue = 1f;
    [SerializeField] private bool m_WholeNumbers;
    [SerializeField] private float m_Value;
    [SerializeField] private Direction m_Direction;
    [SerializeField] private RectTransform m_FillRect;
    [SerializeField] private RectTransform m_HandleRect;
    [NonSerialized] private SliderEvent m_OnValueChanged;
    public SliderEvent onValueChanged { get => m_OnValueChanged ??= new SliderEvent(); set => m_OnValueChanged = value; }
    public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; Place(); } }
    public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; Place(); } }
    public Direction direction { get => m_Direction; set { m_Direction = value; Place(); } }
    public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
    public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
    public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
    public float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
    public float normalizedValue {
        get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
        set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
    }
    public void SetValueWithoutNotify(float input) => Set(input, false);

    private void Set(float input, bool notify) {
        float next = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
        if (m_WholeNumbers) next = Mathf.Round(next);
        if (m_Value == next) return;
        m_Value = next;
        Place();
        if (notify) onValueChanged.Invoke(next);
    }

    // The fill and the handle follow the value along the slider's axis through their anchors.
    private void Place() {
        int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
        float at = normalizedValue;
        // Unity sets fillAmount on a fill Image of type Filled and leaves its anchors full. Here
        // the anchors always move.
        if (m_FillRect != null) {
            Vector2 min = Vector2.zero, max = Vector2.one;
            if (reverse) min[axis] = 1f - at; else max[axis] = at;
            m_FillRect.anchorMin = min;
            m_FillRect.anchorMax = max;
        }
        if (m_HandleRect != null) {
            Vector2 min = Vector2.zero, max = Vector2.one;
            min[axis] = max[axis] = reverse ? 1f - at : at;
            m_HandleRect.anchorMin = min;
            m_HandleRect.anchorMax = max;
        }
    }
}

public class Scrollbar : Selectable {
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public class ScrollEvent : UnityEvent<float> {}
    [SerializeField] private RectTransform m_HandleRect;
    [SerializeField] private Direction m_Direction;
    [SerializeField] private float m_Value;
    [SerializeField] private float m_Size = 0.2f;
    [SerializeField] private int m_NumberOfSteps;
    [NonSerialized] private ScrollEvent m_OnValueChanged;
    public ScrollEvent onValueChanged { get => m_OnValueChanged ??= new ScrollEvent(); set => m_OnValueChanged = value; }
    /// <summary>
    /// The handle is stored but never placed here. Unity moves its anchors from value and size.
    /// </summary>
    public RectTransform handleRect { get => m_HandleRect; set => m_HandleRect = value; }
    public Direction direction { get => m_Direction; set => m_Direction = value; }
    public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
    public float value { get => m_Value; set => Set(value, true); }
    public void SetValueWithoutNotify(float input) => Set(input, false);
    private void Set(float input, bool notify) {
        float next = Mathf.Clamp01(input);
        if (m_NumberOfSteps > 1) next = Mathf.Round(next * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
        if (m_Value == next) return;
        m_Value = next;
        if (notify) onValueChanged.Invoke(next);
    }
}

[RequireComponent(typeof(RectTransform))]
public class ScrollRect : UIBehaviour, IScrollHandler {
    public enum MovementType { Unrestricted, Elastic, Clamped }
    public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
    public class ScrollRectEvent : UnityEvent<Vector2> {}
    [SerializeField] private RectTransform m_Content;
    [SerializeField] private RectTransform m_Viewport;
    [SerializeField] private bool m_Horizontal = true;
    [SerializeField] private bool m_Vertical = true;
    [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
    [SerializeField] private float m_ScrollSensitivity = 1f;
    [SerializeField] private Scrollbar m_HorizontalScrollbar;
    [SerializeField] private Scrollbar m_VerticalScrollbar;
    [SerializeField] private ScrollbarVisibility m_VerticalScrollbarVisibility;
    [NonSerialized] private ScrollRectEvent m_OnValueChanged;
    public RectTransform content { get => m_Content; set => m_Content = value; }
    public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
    public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
    public bool vertical { get => m_Vertical; set => m_Vertical = value; }
    public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
    public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
    /// <summary>
    /// This is only stored. No inertia moves the content by it, unlike Unity's LateUpdate.
    /// </summary>
    public Vector2 velocity { get; set; }
    /// <summary>
    /// Unity's ScrollRect also listens to its scrollbars, so that moving one scrolls the content.
    /// Here a scrollbar's value changes nothing.
    /// </summary>
    public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
    /// <summary>
    /// The visibility is kept but never applied. Unity's AutoHide modes switch the scrollbar's
    /// GameObject on and off.
    /// </summary>
    public ScrollbarVisibility verticalScrollbarVisibility { get => m_VerticalScrollbarVisibility; set => m_VerticalScrollbarVisibility = value; }
    public ScrollRectEvent onValueChanged { get => m_OnValueChanged ??= new ScrollRectEvent(); set => m_OnValueChanged = value; }
    public void StopMovement() { velocity = Vector2.zero; }

    private RectTransform View => m_Viewport != null ? m_Viewport : transform as RectTransform;

    // The content's rect and the view's rect, both in the space of the content's parent.
    private bool Spaces(out Rect content, out Rect view) {
        content = view = default;
        if (m_Content == null || !(m_Content.parent is RectTransform area)) return false;
        Rect outer = area.rect;
        Vector2 anchor = outer.min + Vector2.Scale(outer.size, m_Content.anchorMin);
        Vector2 span = Vector2.Scale(outer.size, m_Content.anchorMax - m_Content.anchorMin);
        Vector2 pivotAt = anchor + Vector2.Scale(span, m_Content.pivot) + m_Content.anchoredPosition;
        Rect own = m_Content.rect;
        content = new Rect(pivotAt + own.position, own.size);
        // The viewport is taken as the content's parent or laid over it.
        RectTransform shown = View;
        view = shown == area || shown == null ? outer : shown.rect;
        return true;
    }

    private float Normalized(int axis) {
        if (!Spaces(out Rect content, out Rect view)) return 0f;
        float hidden = content.size[axis] - view.size[axis];
        if (hidden <= 0f) return content.min[axis] > view.min[axis] ? 1f : 0f;
        return (view.min[axis] - content.min[axis]) / hidden;
    }

    private void SetNormalized(int axis, float value) {
        if (!Spaces(out Rect content, out Rect view)) return;
        float hidden = content.size[axis] - view.size[axis];
        float wanted = view.min[axis] - value * hidden;
        Vector2 position = m_Content.anchoredPosition;
        position[axis] += wanted - content.min[axis];
        Move(position);
    }

    public Vector2 normalizedPosition { get => new Vector2(Normalized(0), Normalized(1)); set { SetNormalized(0, value.x); SetNormalized(1, value.y); } }

    private void Move(Vector2 position) {
        if (m_Content == null || position == m_Content.anchoredPosition) return;
        m_Content.anchoredPosition = position;
        Sync();
        // This fires at once on each move. Unity raises it from LateUpdate when the position or
        // bounds changed since the last frame.
        onValueChanged.Invoke(normalizedPosition);
    }

    // Wheel up shows what is above; Clamped keeps the view inside the content.
    public virtual void OnScroll(PointerEventData data) {
        if (!IsActive() || m_Content == null) return;
        Vector2 delta = data.scrollDelta;
        delta.y *= -1f;
        if (m_Vertical && !m_Horizontal && Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
        if (m_Horizontal && !m_Vertical && Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
        if (!m_Horizontal) delta.x = 0f;
        if (!m_Vertical) delta.y = 0f;
        Vector2 position = m_Content.anchoredPosition + delta * m_ScrollSensitivity;
        // Elastic is clamped at once here, as Clamped is, since nothing springs back. Unity clamps
        // only Clamped during a scroll and lets Elastic overshoot and return in LateUpdate.
        if (m_MovementType != MovementType.Unrestricted && Spaces(out Rect content, out Rect view)) {
            Vector2 moved = position - m_Content.anchoredPosition;
            for (int axis = 0; axis < 2; axis++) {
                float min = content.min[axis] + moved[axis], max = content.max[axis] + moved[axis];
                float fix = 0f;
                // Content smaller than the view is pinned to the view's max edge (top on y, right
                // on x). Unity places such content by its pivot.
                if (content.size[axis] <= view.size[axis]) fix = view.max[axis] - max;
                else if (min > view.min[axis]) fix = view.min[axis] - min;
                else if (max < view.max[axis]) fix = view.max[axis] - max;
                position[axis] += fix;
            }
        }
        Move(position);
    }

    // The scrollbars show where the view is.
    private void Sync() {
        if (!Spaces(out Rect content, out Rect view)) return;
        if (m_VerticalScrollbar != null) {
            m_VerticalScrollbar.size = content.height > 0f ? Mathf.Clamp01(view.height / content.height) : 1f;
            m_VerticalScrollbar.SetValueWithoutNotify(Normalized(1));
        }
        if (m_HorizontalScrollbar != null) {
            m_HorizontalScrollbar.size = content.width > 0f ? Mathf.Clamp01(view.width / content.width) : 1f;
            m_HorizontalScrollbar.SetValueWithoutNotify(Normalized(0));
        }
    }

    private void LateUpdate() => Sync();
}

[RequireComponent(typeof(Canvas))]
public class CanvasScaler : UIBehaviour {
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
    [SerializeField] private ScaleMode m_UiScaleMode;
    [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
    [SerializeField] private ScreenMatchMode m_ScreenMatchMode;
    [SerializeField] private float m_MatchWidthOrHeight;
    [SerializeField] private float m_ScaleFactor = 1f;
    public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
    public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }

    // The canvas scale for the current screen.
    internal float Scale() {
        // ConstantPhysicalSize also gives the stored scale factor here, while Unity works it out
        // from the screen's dpi.
        if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize) return m_ScaleFactor;
        if (Screen.width <= 0 || Screen.height <= 0 || m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f) return 1f;
        float wide = Screen.width / m_ReferenceResolution.x, high = Screen.height / m_ReferenceResolution.y;
        switch (m_ScreenMatchMode) {
            case ScreenMatchMode.Expand: return Mathf.Min(wide, high);
            case ScreenMatchMode.Shrink: return Mathf.Max(wide, high);
            default: return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(wide, 2f), Mathf.Log(high, 2f), m_MatchWidthOrHeight));
        }
    }
}

[RequireComponent(typeof(Canvas))]
public class GraphicRaycaster : UIBehaviour {
}

[RequireComponent(typeof(RectTransform))]
public class RectMask2D : UIBehaviour {
}

/// <summary>
/// Children are not arranged here, so their RectTransform values stay as set, while Unity's layout
/// groups drive them.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public abstract class LayoutGroup : UIBehaviour {}

// Host-only (not a Unity API): what the open windows show, and pressing it the way a click would.
public static class UiDriver {
    // Root canvases that are shown, the one in front first.
    public static List<Canvas> Windows() =>
        Canvas.All.Where(c => c.isActiveAndEnabled && c.isRootCanvas).OrderByDescending(c => c.sortingOrder).ToList();

    // The text a control shows: its active TMP texts joined.
    public static string Label(Component control) =>
        control == null ? "" : string.Join(" ", control.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

    public static List<Button> Buttons(GameObject within = null) {
        IEnumerable<GameObject> roots = within != null ? new[] { within } : Windows().Select(c => c.gameObject);
        return roots.SelectMany(r => r.GetComponentsInChildren<Button>(false)).Where(b => b.isActiveAndEnabled).ToList();
    }

    // An exact label first (case and surrounding space ignored), else one that contains the text.
    public static Button FindButton(string text, GameObject within = null) {
        List<Button> buttons = Buttons(within);
        string wanted = (text ?? "").Trim();
        return buttons.FirstOrDefault(b => string.Equals(Label(b).Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            ?? buttons.FirstOrDefault(b => Label(b).IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // A click: enter, down, up, click on the control; true when it was there and interactable.
    public static bool Click(Selectable control) {
        if (control == null || !control.isActiveAndEnabled || !control.IsInteractable()) return false;
        PointerEventData data = new PointerEventData(EventSystem.current) { pointerPress = control.gameObject, pointerEnter = control.gameObject };
        GameObject at = control.gameObject;
        ExecuteEvents.ExecuteHierarchy(at, data, ExecuteEvents.pointerEnterHandler);
        ExecuteEvents.ExecuteHierarchy(at, data, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.ExecuteHierarchy(at, data, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.ExecuteHierarchy(at, data, ExecuteEvents.pointerClickHandler);
        return true;
    }

    public static bool Click(string text, GameObject within = null) => Click(FindButton(text, within));

    // Every active text under the windows (or within), in hierarchy order.
    public static List<string> Texts(GameObject within = null) {
        IEnumerable<GameObject> roots = within != null ? new[] { within } : Windows().Select(c => c.gameObject);
        return roots.SelectMany(r => r.GetComponentsInChildren<TMP_Text>(false)).Where(t => t.isActiveAndEnabled).Select(t => t.text ?? "").ToList();
    }
}
}
