// Stand-in for the game's HUD, build menu, messages, pause menu, inventory, text input and camera (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Small builders for the GUI stand-ins: a child object with a RectTransform, with a component.</summary>
internal static class GuiKit {
    /// <summary>The frame a window was closed by Escape, so the pause menu does not open on that press.</summary>
    public static int EscapeUsedFrame = -1;

    public static RectTransform Child(Transform parent, string name) {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        if (parent != null) rect.SetParent(parent, false);
        return rect;
    }

    public static T Child<T>(Transform parent, string name) where T : Component => Child(parent, name).gameObject.AddComponent<T>();

    public static TextMeshProUGUI Text(Transform parent, string name) {
        var text = Child<TextMeshProUGUI>(parent, name);
        text.text = "";
        return text;
    }

    public static Button Button(Transform parent, string name, string label) {
        var button = Child<Button>(parent, name);
        button.gameObject.AddComponent<Image>();
        var text = Text(button.transform, "Text");
        text.text = label;
        text.gameObject.AddComponent<Localize>();
        return button;
    }
}

/// <summary>The in-game HUD: the hover text under the crosshair and, in build mode, the selected
/// piece's name, description and price row. Update runs each frame: UpdateCrosshair with the
/// local player, and SetupPieceInfo when the player starts building or selects another piece.</summary>
public class Hud : MonoBehaviour {
    public static Hud instance;

    public GameObject m_rootObject;
    public Image m_crosshair;
    public TMP_Text m_hoverName;
    public GameObject m_buildHud;
    public BuildMenu m_buildUi;
    public GameObject m_pieceSelectionWindow;
    public Image m_pieceIcon;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public GameObject[] m_requirementItems;
    private Piece m_shownPiece;
    private bool m_shown;

    private void Awake() {
        instance = this;
        if (m_rootObject == null) Build();
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    private void Build() {
        gameObject.AddComponent<Canvas>();
        m_rootObject = GuiKit.Child(transform, "hudroot").gameObject;
        m_crosshair = GuiKit.Child<Image>(m_rootObject.transform, "crosshair");
        m_hoverName = GuiKit.Text(m_crosshair.transform, "HoverName");
        m_buildHud = GuiKit.Child(m_rootObject.transform, "BuildHud").gameObject;
        m_pieceSelectionWindow = GuiKit.Child(m_buildHud.transform, "PieceSelection").gameObject;
        m_buildUi = m_pieceSelectionWindow.AddComponent<BuildMenu>();
        m_pieceSelectionWindow.SetActive(false);
        var info = GuiKit.Child(m_buildHud.transform, "SelectedInfo");
        m_pieceIcon = GuiKit.Child<Image>(info, "selected_piece");
        m_buildSelection = GuiKit.Text(info, "piece_name");
        m_pieceDescription = GuiKit.Text(info, "piece_description");
        var row = GuiKit.Child(info, "requirements");
        m_requirementItems = new GameObject[6];
        for (int i = 0; i < m_requirementItems.Length; i++) {
            var slot = GuiKit.Child<Image>(row, "req" + i).gameObject;
            ((RectTransform)slot.transform).anchoredPosition = new Vector2(i * 70f, 0f);
            GuiKit.Child<Image>(slot.transform, "res_icon");
            GuiKit.Text(slot.transform, "res_name");
            GuiKit.Text(slot.transform, "res_amount");
            slot.SetActive(false);
            m_requirementItems[i] = slot;
        }
        m_buildHud.SetActive(false);
    }

    public void Update() {
        Player player = Player.m_localPlayer;
        UpdateCrosshair(player);
        bool building = player != null && player.InPlaceMode();
        if (m_buildHud != null && m_buildHud.activeSelf != building) m_buildHud.SetActive(building);
        Piece selected = building ? player.GetSelectedPiece() : null;
        if (building && (selected != m_shownPiece || !m_shown)) SetupPieceInfo(selected);
        m_shown = building;
        m_shownPiece = selected;
    }

    /// <summary>The hover text of what the player looks at, empty when nothing.</summary>
    public void UpdateCrosshair(Player player) {
        if (m_hoverName == null) return;
        string text = "";
        GameObject hover = player != null ? player.m_hovering : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        if (hoverable != null) text = hoverable.GetHoverText() ?? "";
        m_hoverName.text = Localization.instance.Localize(text);
    }

    /// <summary>Name, description and one price slot per requirement (and the crafting station) of the piece.</summary>
    public void SetupPieceInfo(Piece piece) {
        if (piece == null) {
            m_buildSelection.text = Localization.instance.Localize("$hud_nothingtobuild");
            m_pieceDescription.text = "";
            m_pieceIcon.enabled = false;
            foreach (var slot in m_requirementItems) slot.SetActive(false);
            return;
        }
        Player player = Player.m_localPlayer;
        m_buildSelection.text = Localization.instance.Localize(piece.m_name);
        m_pieceDescription.text = Localization.instance.Localize(piece.m_description);
        m_pieceIcon.enabled = true;
        m_pieceIcon.sprite = piece.m_icon;
        var resources = piece.m_resources ?? new Piece.Requirement[0];
        for (int i = 0; i < m_requirementItems.Length; i++) {
            GameObject slot = m_requirementItems[i];
            if (i < resources.Length) {
                slot.SetActive(true);
                InventoryGui.SetupRequirement(slot.transform, resources[i], player, false, 0, 1);
            }
            else if (i == resources.Length && piece.m_craftingStation != null) {
                slot.SetActive(true);
                InventoryGui.HideRequirement(slot.transform);
                var name = slot.transform.Find("res_name");
                name.gameObject.SetActive(true);
                name.GetComponent<TMP_Text>().text = piece.m_craftingStation.name;
            }
            else slot.SetActive(false);
        }
    }

    /// <summary>The build menu: its lists of pieces by usage tab.</summary>
    public class BuildMenu : MonoBehaviour {
        private List<IPieceList> m_pieceLists = new List<IPieceList>();

        private void Awake() {
            Rebuild();
            var button = GuiKit.Child<BuildUiPieceButton>(transform, "piece");
            button.m_favoriteStar = GuiKit.Child<Image>(button.transform, "favorite");
        }

        /// <summary>Makes the lists anew, as the game does when it sets up the build menu.</summary>
        public void Rebuild() {
            m_pieceLists = new List<IPieceList> { new ByUsagePieceList("$hud_buildmenu") };
        }
    }
}

/// <summary>A piece's button in the build menu, with its favourite star.</summary>
public class BuildUiPieceButton : MonoBehaviour {
    public Image m_favoriteStar;
}

/// <summary>A way the build menu splits the pieces into tabs.</summary>
public interface IPieceList {
    string Name { get; }
    int TabCount { get; }
    string TabName(int tab);
    IEnumerable<Piece> InTab(int tab, IEnumerable<Piece> pieces);
}

/// <summary>The build menu's tabs by usage: one tab per usage tag, its display name beside it.</summary>
public class ByUsagePieceList : IPieceList {
    private readonly string m_name;
    private Piece.UsageTagFlags[] m_usageTags;
    private string[] m_usageTagDisplayNames;

    public ByUsagePieceList(string name) {
        m_name = name;
        m_usageTags = Enum.GetValues(typeof(Piece.UsageTagFlags)).Cast<Piece.UsageTagFlags>()
            .Where(tag => tag != 0).Distinct().ToArray();
        m_usageTagDisplayNames = m_usageTags.Select(tag => tag.ToString()).ToArray();
    }

    public string Name => m_name;
    public int TabCount => m_usageTags.Length;
    public string TabName(int tab) => m_usageTagDisplayNames[tab];
    public Piece.UsageTagFlags Tag(int tab) => m_usageTags[tab];

    /// <summary>The pieces whose usage tags have the tab's tag.</summary>
    public IEnumerable<Piece> InTab(int tab, IEnumerable<Piece> pieces) =>
        pieces.Where(piece => piece != null && (piece.m_usageTags & m_usageTags[tab]) != 0);
}

/// <summary>The messages on screen: the centre and top-left lines and the unlock pop-ups. Every
/// message shown is also kept in Shown, for the host to print.</summary>
public class MessageHud : MonoBehaviour {
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    /// <summary>Host-facing: every message as "Center: text", "TopLeft: text" or "Unlock: topic: text", oldest first.</summary>
    public readonly List<string> Shown = new List<string>();
    public float m_messageCenterTimer;

    private void Awake() {
        instance = this;
        if (m_messageText == null) m_messageText = GuiKit.Text(transform, "TopLeftMessage");
        if (m_messageCenterText == null) m_messageCenterText = GuiKit.Text(transform, "CenterMessage");
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    private void Update() {
        if (m_messageCenterTimer > 0f) {
            m_messageCenterTimer -= Time.deltaTime;
            if (m_messageCenterTimer <= 0f) m_messageCenterText.text = "";
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) {
        text = Localization.instance.Localize(text ?? "");
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center) {
            m_messageCenterText.text = text;
            m_messageCenterTimer = 4f;
        }
        else m_messageText.text = text;
        Shown.Add(type + ": " + text);
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description) {
        Shown.Add("Unlock: " + Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description));
    }

    /// <summary>Host-facing: the messages shown since the last call.</summary>
    public List<string> TakeShown() {
        var taken = new List<string>(Shown);
        Shown.Clear();
        return taken;
    }
}

/// <summary>The pause menu, opened and closed with Escape.</summary>
public class Menu : MonoBehaviour {
    public static Menu instance;

    public GameObject m_root;
    public GameObject m_menuDialog;
    public Button m_continueButton;
    public Button m_settingsButton;
    public Button m_logoutButton;

    private void Awake() {
        instance = this;
        if (m_root == null) {
            m_root = GuiKit.Child(transform, "Menu").gameObject;
            m_menuDialog = GuiKit.Child(m_root.transform, "MenuDialog").gameObject;
            m_continueButton = GuiKit.Button(m_menuDialog.transform, "Continue", "$menu_continue");
            m_settingsButton = GuiKit.Button(m_menuDialog.transform, "Settings", "$menu_settings");
            m_logoutButton = GuiKit.Button(m_menuDialog.transform, "Logout", "$menu_logout");
            m_continueButton.onClick.AddListener(Hide);
            m_logoutButton.onClick.AddListener(() => { Hide(); if (Game.instance != null) Game.instance.Logout(); });
            m_root.SetActive(false);
        }
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    private void Update() {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) Hide();
        else if (GuiKit.EscapeUsedFrame != Time.frameCount && !TextInput.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible()) Show();
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    public void Show() {
        m_root.SetActive(true);
        UpdateNavigation();
    }

    public void Hide() {
        m_root.SetActive(false);
    }

    /// <summary>Links the active buttons top to bottom for the gamepad.</summary>
    public void UpdateNavigation() {
        var buttons = m_menuDialog.GetComponentsInChildren<Button>(false).ToList();
        for (int i = 0; i < buttons.Count; i++) {
            buttons[i].navigation = new Navigation {
                mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? buttons[i - 1] : null,
                selectOnDown = i + 1 < buttons.Count ? buttons[i + 1] : null
            };
        }
    }
}

/// <summary>The inventory window, with the open container, and the price slots the HUD uses.</summary>
public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance;

    public GameObject m_inventoryRoot;
    public Container m_currentContainer;

    private void Awake() {
        instance = this;
        if (m_inventoryRoot == null) {
            m_inventoryRoot = GuiKit.Child(transform, "Inventory").gameObject;
            m_inventoryRoot.SetActive(false);
        }
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    private void Update() {
        if (IsVisible() && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) {
            if (Input.GetKeyDown(KeyCode.Escape)) GuiKit.EscapeUsedFrame = Time.frameCount;
            Hide();
        }
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot != null && instance.m_inventoryRoot.activeSelf;

    public void Show(Container container) {
        m_currentContainer = container;
        m_inventoryRoot.SetActive(true);
    }

    public void Hide() {
        CloseContainer();
        m_inventoryRoot.SetActive(false);
    }

    public void CloseContainer() {
        m_currentContainer = null;
    }

    /// <summary>Fills a price slot: the item's icon, its name and the amount, red when the player has too little.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier) {
        var icon = elementRoot.Find("res_icon")?.GetComponent<Image>();
        var name = elementRoot.Find("res_name")?.GetComponent<TMP_Text>();
        var amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (req == null || req.m_resItem == null) {
            HideRequirement(elementRoot);
            return false;
        }
        var shared = req.m_resItem.m_itemData.m_shared;
        int need = req.m_amount * Math.Max(1, craftMultiplier);
        if (icon != null) icon.gameObject.SetActive(true);
        if (name != null) {
            name.gameObject.SetActive(true);
            name.text = Localization.instance.Localize(shared.m_name);
        }
        if (amount != null) {
            amount.gameObject.SetActive(true);
            amount.text = need.ToString();
            bool have = player == null || player.GetInventory().CountItems(shared.m_name) >= need;
            amount.color = have ? Color.white : Color.red;
        }
        return true;
    }

    public static void HideRequirement(Transform elementRoot) {
        foreach (var part in new[] { "res_icon", "res_name", "res_amount" }) {
            var child = elementRoot.Find(part);
            if (child != null) child.gameObject.SetActive(false);
        }
    }
}

/// <summary>The text field a sign or name board asks for. The host types into it with Submit.</summary>
public class TextInput : MonoBehaviour {
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;
    public string m_text = "";
    public int m_charLimit;
    private TextReceiver m_queuedSign;

    private void Awake() {
        instance = this;
        if (m_panel == null) {
            m_panel = GuiKit.Child(transform, "TextInput").gameObject;
            m_topic = GuiKit.Text(m_panel.transform, "topic");
            m_panel.SetActive(false);
        }
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    private void Update() {
        if (IsVisible() && Input.GetKeyDown(KeyCode.Escape)) {
            GuiKit.EscapeUsedFrame = Time.frameCount;
            Hide();
        }
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sign, string topic, int charLimit) {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        m_topic.text = Localization.instance.Localize(topic ?? "");
        m_text = sign?.GetText() ?? "";
        m_panel.SetActive(true);
    }

    /// <summary>Host-facing: types the text and presses Enter; the receiver gets it (cut to the limit).</summary>
    public bool Submit(string text) {
        if (!IsVisible() || m_queuedSign == null) return false;
        text ??= "";
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_text = text;
        TextReceiver receiver = m_queuedSign;
        Hide();
        receiver.SetText(text);
        return true;
    }

    public void Hide() {
        m_queuedSign = null;
        m_panel.SetActive(false);
    }
}

/// <summary>The camera behind the local player, and whether it holds the mouse.</summary>
public class GameCamera : MonoBehaviour {
    public static GameCamera instance;

    /// <summary>How far behind the eye: zoomed all the way in, the player's own view.</summary>
    public float m_distance;
    public bool m_mouseCapture = true;

    private void Awake() {
        instance = this;
        if (GetComponent<Camera>() == null) gameObject.AddComponent<Camera>();
        UpdateMouseCapture();
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    /// <summary>Behind the local player's eye, looking where it looks.</summary>
    private void LateUpdate() {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null) return;
        Transform eye = player.m_eye;
        transform.rotation = eye.rotation;
        transform.position = eye.position - eye.forward * m_distance;
    }

    /// <summary>Host-facing: whether the mouse is held by the camera now.</summary>
    public bool MouseCaptured { get; private set; }

    public void UpdateMouseCapture() {
        MouseCaptured = m_mouseCapture;
    }
}

/// <summary>A label's text as a $word, put through Localization when it wakes.</summary>
public class Localize : MonoBehaviour {
    private void Awake() {
        var text = GetComponent<TMP_Text>();
        if (text != null) text.text = Localization.instance.Localize(text.text);
    }
}

public class Feedback : MonoBehaviour {
}

/// <summary>The start screen, alive before a world is entered.</summary>
public class FejdStartup : MonoBehaviour {
    public static FejdStartup instance;

    private void Awake() { instance = this; }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }
}

/// <summary>The world's random events; a boss fight counts as one.</summary>
public class RandEventSystem : MonoBehaviour {
    public static RandEventSystem instance;

    /// <summary>Host-facing: the name of the running boss event, null when there is none.</summary>
    public string m_bossEvent;

    private void Awake() { instance = this; }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    public string GetBossEvent() => string.IsNullOrEmpty(m_bossEvent) ? null : m_bossEvent;
}
