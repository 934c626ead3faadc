// Stand-in for UnityEngine's Canvas, RectTransform and CanvasGroup (the engine is the host; written from the mod's callers only).
// Nothing is drawn; the layout numbers (rect, offsets) are worked out the way the engine does.
using System;
using System.Collections.Generic;

namespace UnityEngine {
// GameObject.AddComponent (unity-core) adds the listed components first when missing.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute {
    public Type m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public class RectTransform : Transform {
    public enum Axis { Horizontal, Vertical }

    [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
    [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
    [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
    [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
    [SerializeField] private Vector2 m_AnchoredPosition;

    public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
    public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
    public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
    public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
    /// <summary>
    /// anchoredPosition is a field of its own here and moves nothing else, while in Unity it is
    /// tied to the transform's local position.
    /// </summary>
    public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }

    public Vector2 offsetMin {
        get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
        set {
            Vector2 shift = value - offsetMin;
            m_SizeDelta -= shift;
            m_AnchoredPosition += Vector2.Scale(shift, Vector2.one - m_Pivot);
        }
    }
    public Vector2 offsetMax {
        get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
        set {
            Vector2 shift = value - offsetMax;
            m_SizeDelta += shift;
            m_AnchoredPosition += Vector2.Scale(shift, m_Pivot);
        }
    }

    // The size of the area the anchors are laid in: the parent's rect, or the screen for a root canvas.
    private Vector2 ParentSize() {
        if (parent is RectTransform above) return above.rect.size;
        Canvas canvas = GetComponent<Canvas>();
        if (canvas != null && canvas.renderMode != RenderMode.WorldSpace) {
            float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            return new Vector2(Screen.width / scale, Screen.height / scale);
        }
        return Vector2.zero;
    }

    public Rect rect {
        get {
            Vector2 size = ParentSize();
            bool root = !(parent is RectTransform) && size != Vector2.zero;
            // A root canvas covers the screen whatever its own numbers say.
            Vector2 own = root ? size : m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, size);
            return new Rect(-m_Pivot.x * own.x, -m_Pivot.y * own.y, own.x, own.y);
        }
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size) {
        int i = (int)axis;
        Vector2 delta = m_SizeDelta;
        delta[i] = size - ParentSize()[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
        m_SizeDelta = delta;
    }
}

[RequireComponent(typeof(RectTransform))]
public class Canvas : Behaviour {
    private static readonly List<Canvas> made = new List<Canvas>();
    public Canvas() { if ((made.Count & 255) == 255) made.RemoveAll(c => c == null); made.Add(this); }

    // Host-facing: every canvas not destroyed, whatever its state.
    public static List<Canvas> All { get { made.RemoveAll(c => c == null); return new List<Canvas>(made); } }

    [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
    [SerializeField] private int m_SortingOrder;
    [SerializeField] private float m_ScaleFactor = 1f;

    public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
    public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
    public float scaleFactor {
        get {
            if (!isRootCanvas) return rootCanvas.scaleFactor;
            UI.CanvasScaler scaler = GetComponent<UI.CanvasScaler>();
            return scaler != null && scaler.enabled ? scaler.Scale() : m_ScaleFactor;
        }
        set => m_ScaleFactor = value;
    }

    public bool isRootCanvas {
        get {
            for (Transform at = transform.parent; at != null; at = at.parent) {
                Canvas above = at.GetComponent<Canvas>();
                if (above != null && above.enabled) return false;
            }
            return true;
        }
    }

    public Canvas rootCanvas {
        get {
            Canvas top = this;
            for (Transform at = transform.parent; at != null; at = at.parent) {
                Canvas above = at.GetComponent<Canvas>();
                if (above != null && above.enabled) top = above;
            }
            return top;
        }
    }
}

public class CanvasGroup : Behaviour {
    [SerializeField] private bool m_Interactable = true;
    [SerializeField] private bool m_IgnoreParentGroups;
    public bool interactable { get => m_Interactable; set => m_Interactable = value; }
    public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }
}
}
