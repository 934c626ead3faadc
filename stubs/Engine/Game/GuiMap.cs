// Stand-in for the game's map (the game is the host; written from the mod's callers only).
using System.Collections.Generic;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The map: a square texture of m_textureSize pixels, m_pixelSize metres each, centred
/// on the world's origin; the ground the local player comes near is explored; pins with a UI
/// element each on the large map.</summary>
public class Minimap : MonoBehaviour {
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
        public RectTransform m_uiElement;
    }

    public static Minimap instance;

    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public bool m_hasGenerated;
    public Texture2D m_mapTexture;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public bool[] m_explored;
    public bool[] m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();

    private void Awake() {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        m_exploredOthers = new bool[m_textureSize * m_textureSize];
        if (m_mapImageSmall == null) {
            m_mapImageSmall = GuiKit.Child<RawImage>(transform, "small_map");
            m_mapImageLarge = GuiKit.Child<RawImage>(transform, "large_map");
            m_mapImageSmall.uvRect = new Rect(0f, 0f, 1f, 1f);
            m_mapImageLarge.uvRect = new Rect(0f, 0f, 1f, 1f);
            m_pinRootLarge = GuiKit.Child(m_mapImageLarge.transform, "pin_root");
        }
    }

    private void Start() {
        GenerateWorldMap();
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    /// <summary>Makes the map texture; the map is ready after this.</summary>
    public void GenerateWorldMap() {
        // This stub only allocates a blank texture and marks the map generated; the game's own
        // GenerateWorldMap also colours the map from the world generator's terrain heights and
        // biomes, so any code that reads this texture's pixels sees no terrain here.
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        m_mapImageSmall.texture = m_mapTexture;
        m_mapImageLarge.texture = m_mapTexture;
        m_hasGenerated = true;
    }

    private void Update() {
        Player player = Player.m_localPlayer;
        if (player != null && m_hasGenerated) Explore(player.transform.position, m_exploreRadius);
        foreach (PinData pin in m_pins) PlacePin(pin);
    }

    public void WorldToPixel(Vector3 p, out int px, out int py) {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    /// <summary>The map point of a world point, 0..1 on each axis.</summary>
    public Vector3 WorldToMapPoint(Vector3 p) {
        float size = m_textureSize * m_pixelSize;
        return new Vector3(p.x / size + 0.5f, p.z / size + 0.5f, 0f);
    }

    /// <summary>Explores the pixels within radius metres of a point; true when any was new.</summary>
    public bool Explore(Vector3 p, float radius) {
        WorldToPixel(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool any = false;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++) {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                int at = y * m_textureSize + x;
                if (m_explored[at]) continue;
                m_explored[at] = true;
                any = true;
            }
        return any;
    }

    public bool IsExplored(Vector3 worldPoint) {
        WorldToPixel(worldPoint, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int at = y * m_textureSize + x;
        return m_explored[at] || m_exploredOthers[at];
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default) {
        var pin = new PinData {
            m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked,
            m_ownerID = ownerID, m_author = author
        };
        pin.m_uiElement = GuiKit.Child(m_pinRootLarge, "pin");
        PlacePin(pin);
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) {
        if (pin == null) return;
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        m_pins.Remove(pin);
    }

    private void PlacePin(PinData pin) {
        if (pin.m_uiElement == null) return;
        Vector3 at = WorldToMapPoint(pin.m_pos);
        pin.m_uiElement.anchorMin = pin.m_uiElement.anchorMax = new Vector2(at.x, at.y);
        pin.m_uiElement.anchoredPosition = Vector2.zero;
    }
}
