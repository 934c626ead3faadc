/*
 * Builds an overlay panel that lists the server's settings for an admin in debug mode and sends
 * each change back over routed RPC. The shortcut key (patched into Hud.Update) or the pause-menu
 * button calls Ask, and OnValues reads the reply into entries. If the open menu has the same keys,
 * OnValues updates its rows in place; otherwise it rebuilds the panel through Open, which makes
 * one Row per Entry with a slider, tick box or button according to its kind. Slider moves wait in
 * pending until Keys.Update sends them after a pause, while toggles, choices and typed words go
 * out at once through Send. The static state (rows, selected, pending, frame markers) lives until
 * Close destroys the canvas.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Belvodex;

/// The server's settings, shown to an admin in debug mode. Every change asks the server, and the
/// values shown are the ones the server sends back.
public static class DebugMenu
{
    /// <summary>
    /// Sizes are in reference pixels of the 1920x1080 scaler. RowStep is the distance between row
    /// tops and WindowHeight the visible height of the list, and Select uses both to scroll.
    /// SendAfter is in seconds of unscaled time.
    /// </summary>
    private const float Width = 460f;
    private const float Height = 560f;
    private const float RowWidth = 424f;
    private const float RowStep = 34f;
    private const float NameWidth = 180f;
    private const float ValueWidth = 56f;
    private const float ControlWidth = 170f;
    private const float WindowHeight = 340f;
    private const float SendAfter = 0.3f;

    private static readonly Color RowColor = new(0.16f, 0.12f, 0.09f);
    private static readonly Color SelectedColor = new(0.42f, 0.29f, 0.15f);
    private static readonly Color ButtonColor = new(0.30f, 0.22f, 0.14f);
    private static readonly Color Orange = new(1f, 0.63f, 0.24f);
    private static readonly Color Grey = new(0.75f, 0.75f, 0.75f);

    /// <summary>
    /// IsOpen rests only on this, so Close must null it.
    /// </summary>
    private static GameObject? root;
    private static Canvas? canvas;
    private static RectTransform? panel;
    private static RectTransform? list;

    /// <summary>
    /// Rows are in the order the entries arrived, so a row's index is also its Pointed.index and a
    /// value of selected.
    /// </summary>
    private static readonly List<Row> rows = new();

    private static TextMeshProUGUI? about;
    /// <summary>
    /// An index into rows that survives a rebuild and is clamped again in Open.
    /// </summary>
    private static int selected;
    /// <summary>
    /// Set by Ask so the next values package opens the menu; a package that comes unasked only
    /// updates a menu that is already open.
    /// </summary>
    private static bool asked;
    /// A value not yet sent: the slider's value is ours while the player moves it, and the ones
    /// that come in from the server leave it alone until it is sent.
    private static Row? pending;
    private static float pendingSince;
    /// <summary>
    /// A copy of the pause menu's settings button, made once and kept across closes; only Unload
    /// destroys it.
    /// </summary>
    private static Button? pauseButton;
    /// The frame we opened on, so the press that opened the menu does not also press a row, and
    /// the last frame text was typed on, so the keys that closed the text field do nothing here.
    private static int openedAt = -1;
    private static int typedAt = -1;

    public static bool IsOpen => root != null;

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class KeyPress
    {
        /// <summary>
        /// Runs every Hud frame and acts only when the main key goes down this frame while every
        /// modifier is held.
        /// </summary>
        private static void Postfix()
        {
            KeyboardShortcut shortcut = Settings.MenuKey;
            if (Player.m_localPlayer == null || shortcut.MainKey == KeyCode.None) return;
            if (!ZInput.GetKeyDown(shortcut.MainKey, false) || !shortcut.Modifiers.All(m => ZInput.GetKey(m, false))) return;

            if (IsOpen)
            {
                // Killing the field would lose what was typed into it.
                if (!TextInput.IsVisible()) Close(byKey: true);
            }
            else if (!Legs.Typing() && !StationMenu.IsOpen && !FeedbackWindow.IsOpen) Ask();
        }
    }

    /// <summary>
    /// Does nothing unless debug mode is on, the player is admin and routed RPC exists; the answer
    /// arrives in OnValues.
    /// </summary>
    public static void Ask()
    {
        if (!Settings.DebugMode || !Settings.Admin || ZRoutedRpc.instance == null) return;
        asked = true;
        ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_rail_values_ask");
    }

    /// <summary>
    /// Asks again while open without setting asked, because OnValues rebuilds or updates an open
    /// menu anyway.
    /// </summary>
    public static void Refresh()
    {
        if (!IsOpen) return;
        // If the right went while it was open: closing says nothing that could break, leaving would.
        if (!Settings.DebugMode || !Settings.Admin)
        {
            RailPlugin.Log.LogInfo("rail debug: the menu closes, DebugMode went off or this player is no admin now");
            Close(byKey: false);
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_rail_values_ask");
    }

    /// <summary>
    /// Reads, per entry, key, kind as an int, value, min, max, choices joined by '|', then about.
    /// The reads must stay in the order the server writes them.
    /// </summary>
    public static void OnValues(long sender, ZPackage package)
    {
        if (!Network.FromServer(sender, "bf_rail_values")) return;

        List<Entry> entries = new();
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Entry entry = new()
            {
                key = package.ReadString(), kind = (Settings.Kind)package.ReadInt(), value = package.ReadString(),
                min = package.ReadSingle(), max = package.ReadSingle()
            };
            string given = package.ReadString();
            // An empty string gives no choices rather than the single empty choice Split would
            // return.
            entry.choices = given.Length > 0 ? given.Split('|') : new string[0];
            entry.about = package.ReadString();
            entries.Add(entry);
        }

        // Counts as the same only if the open menu has exactly these keys in this order. Then the
        // rows are updated in place, so selection, scroll and a slider being dragged are kept. One
        // key added or moved means a full rebuild.
        bool same = IsOpen && rows.Select(r => r.entry.key).SequenceEqual(entries.Select(e => e.key));
        if (same)
        {
            for (int i = 0; i < rows.Count; i++) Show(rows[i], entries[i]);
            ShowAbout();
            return;
        }

        // Taken over only when it was asked for, or to rebuild the one that is open.
        if (IsOpen || asked) Open(entries);
        // Cleared after every package, so a later unasked one cannot open the menu.
        asked = false;
    }

    /// <summary>
    /// Closes this menu, the station menu and the feedback window before building. When an open
    /// menu is rebuilt, its selection and scroll position are kept.
    /// </summary>
    private static void Open(List<Entry> entries)
    {
        int keep = selected;
        bool reopen = IsOpen;
        // Read before Close, which nulls list.
        float place = list != null ? list.anchoredPosition.y : 0f;
        Close(byKey: false);
        StationMenu.Close();
        FeedbackWindow.Close(byKey: false);

        root = new GameObject("BelvodexRailSettings");
        canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new(1920, 1080);
        root.AddComponent<GraphicRaycaster>();
        // Keys drives input and pending sends each frame and is destroyed with root.
        root.AddComponent<Keys>();

        panel = StationMenu.Box(root.transform, "panel", new(Width, Height), new(0.08f, 0.06f, 0.05f, 0.94f));
        // Pins the panel to the bottom-right corner, 20 px in from both edges.
        panel.anchorMin = panel.anchorMax = panel.pivot = new(1f, 0f);
        panel.anchoredPosition = new(-20f, 20f);
        Vector2 point = Vector2.zero;

        StationMenu.Label(panel, Text.Pack("debug_menu"), 22f, point + new Vector2(0, 258), new(440, 30),
            TextAlignmentOptions.Center, Orange);
        StationMenu.Label(panel, Text.Pack("debug_note"), 13f, point + new Vector2(0, 230), new(440, 20),
            TextAlignmentOptions.Center, Grey);

        // The content height is entries.Count * RowStep, matching the scroll limit Select clamps
        // to.
        list = StationMenu.ScrollList(panel, point + new Vector2(-8, 44), 428, WindowHeight, entries.Count * RowStep, 102);
        rows.Clear();
        for (int i = 0; i < entries.Count; i++) rows.Add(MakeRow(i, entries[i]));
        list.anchoredPosition = new(0, reopen ? place : 0f);

        about = StationMenu.Label(panel, "", 13f, point + new Vector2(0, -185), new(430, 66),
            TextAlignmentOptions.TopLeft, Color.white);
        about.textWrappingMode = TextWrappingModes.Normal;
        about.overflowMode = TextOverflowModes.Truncate;
        about.fontSizeMin = 10f;

        RectTransform close = StationMenu.Button(panel, Text.Pack("menu_close"), true, () => Close(byKey: false));
        close.anchoredPosition = point + new Vector2(0, -254);
        close.sizeDelta = new(150, 32);
        TextMeshProUGUI closeLabel = close.GetComponentInChildren<TextMeshProUGUI>();
        closeLabel.rectTransform.sizeDelta = new(140, 28);
        closeLabel.fontSizeMax = 18f;
        closeLabel.fontSizeMin = 12f;

        // A rebuild with fewer rows pulls the selection back, e.g. keep 7 with 5 rows gives 4;
        // with no rows it is 0.
        selected = Mathf.Clamp(reopen ? keep : 0, 0, Mathf.Max(0, rows.Count - 1));
        ShowSelected();
        openedAt = Time.frameCount;
        if (!reopen) RailPlugin.Log.LogInfo($"rail debug: the menu opens with {rows.Count} settings");

        StationMenu.FreeCursor();
        // If Vr.Show returns false, the menu is closed again at once.
        if (!Vr.Show(canvas)) Close(byKey: false);
    }

    /// <summary>
    /// Places row index at y = -17 - index * 34, so row 2 sits at -85. Pointed carries the index so
    /// hovering or pressing the row selects it.
    /// </summary>
    private static Row MakeRow(int index, Entry entry)
    {
        Row row = new() { entry = entry };
        RectTransform back = StationMenu.Box(list!, "row", new(RowWidth, 30f), RowColor);
        back.anchorMin = back.anchorMax = new(0.5f, 1f);
        back.anchoredPosition = new(0f, -17f - index * RowStep);
        row.back = back.GetComponent<Image>();
        back.gameObject.AddComponent<Pointed>().index = index;

        float left = -204f;
        StationMenu.Label(back, entry.key, 15f, new(left + 90f, 0f), new(NameWidth, 28f), TextAlignmentOptions.Left, Color.white);

        float right = 119f;
        // Whole and Number get a slider with a value label, Toggle gets a tick box, and any other
        // kind gets a button that shows the value.
        if (entry.kind == Settings.Kind.Whole || entry.kind == Settings.Kind.Number)
        {
            row.shown = StationMenu.Label(back, "", 15f, new(right - 85f - 8f - 28f, 0f), new(ValueWidth, 28f),
                TextAlignmentOptions.Right, new Color(1f, 0.8f, 0.5f));
            row.slider = MakeSlider(back, new(right, 0f), entry);
            // Each move updates the label and marks the row pending, restarting the timer; nothing
            // is sent here.
            row.slider.onValueChanged.AddListener(value =>
            {
                row.shown!.text = Format(row, value);
                pending = row;
                pendingSince = Time.unscaledTime;
            });
        }
        else if (entry.kind == Settings.Kind.Toggle)
        {
            RectTransform toggle = StationMenu.Box(back, "toggle", new(ControlWidth, 30f), Color.clear);
            toggle.anchoredPosition = new(right, 0f);
            row.button = toggle.gameObject.AddComponent<Button>();
            row.button.navigation = new Navigation { mode = Navigation.Mode.None };
            row.button.transition = Selectable.Transition.None;
            // Selects without scrolling, then acts as a controller press would.
            row.button.onClick.AddListener(() =>
            {
                Select(index, false);
                Press(row);
            });
            // Show turns this check object on or off to show the value.
            row.check = StationMenu.TickBox(toggle, new Vector2(-71f, 0f)).Find("check").gameObject;
        }
        else
        {
            RectTransform button = StationMenu.Box(back, "button", new(ControlWidth, 26f), ButtonColor);
            button.anchoredPosition = new(right, 0f);
            row.button = button.gameObject.AddComponent<Button>();
            row.button.navigation = new Navigation { mode = Navigation.Mode.None };
            row.button.onClick.AddListener(() =>
            {
                Select(index, false);
                Press(row);
            });
            row.shown = StationMenu.Label(button, "", 14f, Vector2.zero, new(160f, 24f), TextAlignmentOptions.Center, Color.white);
        }

        Show(row, entry);
        return row;
    }

    private static Slider MakeSlider(RectTransform parent, Vector2 at, Entry entry)
    {
        RectTransform box = StationMenu.Box(parent, "slider", new(ControlWidth, 26f), Color.clear);
        box.anchoredPosition = at;
        StationMenu.Box(box, "track", new(ControlWidth, 6f), new Color(0.05f, 0.04f, 0.03f, 1f)).GetComponent<Image>().raycastTarget = false;
        // Stretch gives areas the box's size plus a delta, so the fill area is 20 shorter than the
        // box and the handle area 14 narrower.
        RectTransform fill = StationMenu.Box(Stretch(box, "fill area", new(0f, -20f)), "fill", Vector2.zero, ButtonColor);
        fill.GetComponent<Image>().raycastTarget = false;
        RectTransform handle = StationMenu.Box(Stretch(box, "handle area", new(-14f, 0f)), "handle", new(14f, 0f), Orange);

        Slider slider = box.gameObject.AddComponent<Slider>();
        slider.fillRect = fill;
        slider.handleRect = handle;
        slider.targetGraphic = handle.GetComponent<Image>();
        slider.direction = Slider.Direction.LeftToRight;
        slider.navigation = new Navigation { mode = Navigation.Mode.None };
        slider.minValue = entry.min;
        slider.maxValue = entry.max;
        slider.wholeNumbers = entry.kind == Settings.Kind.Whole;
        return slider;
    }

    /// <summary>
    /// With anchors stretched to the parent, sizeDelta is added to the parent's size, so a negative
    /// value shrinks the area.
    /// </summary>
    private static RectTransform Stretch(Transform parent, string name, Vector2 size)
    {
        GameObject area = new(name);
        area.transform.SetParent(parent, false);
        RectTransform rect = area.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>
    /// Always records the new entry. A pending slider keeps the player's value so an incoming
    /// package does not pull it back. The slider clamps the parsed value to min and max before the
    /// label is formatted from it.
    /// </summary>
    private static void Show(Row row, Entry entry)
    {
        row.entry = entry;
        if (row.slider != null)
        {
            if (row == pending) return;
            row.slider.SetValueWithoutNotify(Parse(entry.value));
            row.shown!.text = Format(row, row.slider.value);
            return;
        }
        if (row.check != null)
        {
            // Only the exact text "true" ticks the box.
            row.check.SetActive(entry.value == "true");
            return;
        }
        row.shown!.text = entry.value.Length == 0 ? Text.Get("debug_empty") : entry.value;
    }

    /// <summary>
    /// Text that does not parse as an invariant float reads as 0.
    /// </summary>
    private static float Parse(string value) =>
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ? parsed : 0f;

    /// <summary>
    /// Number values round to two places without trailing zeros: 2.456 gives "2.46", 3.1 gives
    /// "3.1". Whole values round to an integer: 2.6 gives "3".
    /// </summary>
    private static string Format(Row row, float value)
    {
        if (row.entry.kind != Settings.Kind.Whole)
            return (Mathf.Round(value * 100f) / 100f).ToString("0.##", CultureInfo.InvariantCulture);
        return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Toggle sends the flipped value, Choice moves one forward, and Words opens the text field
    /// with the current value and a limit of 1000. Slider rows do nothing here.
    /// </summary>
    private static void Press(Row row)
    {
        switch (row.entry.kind)
        {
            case Settings.Kind.Toggle:
                Send(row, row.entry.value == "true" ? "false" : "true");
                break;
            case Settings.Kind.Choice:
                Step(row, 1);
                break;
            case Settings.Kind.Words:
                // Marks this frame so Keys ignores the press that opened the field.
                typedAt = Time.frameCount;
                TextInput.instance.RequestText(new Typed(row.entry.key, row.entry.value),
                    Text.Get("debug_input", ("key", row.entry.key)), 1000);
                break;
        }
    }

    /// <summary>
    /// A slider moves a fiftieth of its range. For Whole it is rounded and at least 1: 0 to 200
    /// gives 4, 0 to 30 gives 1. For Number, 0 to 1 gives 0.02. Setting value fires the listener,
    /// so the change goes through pending.
    /// </summary>
    private static void Step(Row row, int way)
    {
        if (row.slider != null)
        {
            float step = row.entry.kind == Settings.Kind.Whole
                ? Mathf.Max(1f, Mathf.Round((row.entry.max - row.entry.min) / 50f))
                : (row.entry.max - row.entry.min) / 50f;
            row.slider.value = Mathf.Clamp(row.slider.value + way * step, row.entry.min, row.entry.max);
            return;
        }
        if (row.entry.kind == Settings.Kind.Toggle)
        {
            Send(row, way > 0 ? "true" : "false");
            return;
        }
        if (row.entry.kind == Settings.Kind.Choice && row.entry.choices.Length != 0)
        {
            int length = row.entry.choices.Length;
            // Wraps both ways: with 3 choices, +1 from index 2 gives 0 and -1 from index 0 gives
            // 2. A value not in the list has index -1, so +1 lands on the first choice.
            int at = ((System.Array.IndexOf(row.entry.choices, row.entry.value) + way) % length + length) % length;
            Send(row, row.entry.choices[at]);
        }
    }

    /// <summary>
    /// Sends nothing if the value equals the one last received. The row's entry is not changed
    /// here, only when a values package arrives.
    /// </summary>
    private static void Send(Row row, string value)
    {
        if (value == row.entry.value) return;
        RailPlugin.Log.LogInfo("rail debug: asks the server to set " + row.entry.key + " to " + value);
        ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_rail_set", row.entry.key, value);
    }

    /// <summary>
    /// Each slider move resets pendingSince, so a drag is sent once, after SendAfter seconds
    /// without a move. Pending is cleared first, so incoming values can move the slider again.
    /// </summary>
    private static void SendPending()
    {
        if (pending == null || Time.unscaledTime - pendingSince < SendAfter) return;
        Row row = pending;
        pending = null;
        Send(row, Format(row, row.slider!.value));
    }

    /// <summary>
    /// With follow, scrolls just enough to keep the row in view. Selecting row 12 from scroll 0:
    /// top is 408, y becomes max(0, 408 + 34 - 340) = 102, then is clamped to the list's range.
    /// </summary>
    private static void Select(int index, bool follow)
    {
        if (index < 0 || index >= rows.Count) return;
        selected = index;
        ShowSelected();
        if (!follow) return;

        float top = selected * RowStep;
        float y = list!.anchoredPosition.y;
        y = Mathf.Min(y, top);
        y = Mathf.Max(y, top + RowStep - WindowHeight);
        list.anchoredPosition = new(0f, Mathf.Clamp(y, 0f, Mathf.Max(0f, rows.Count * RowStep - WindowHeight)));
    }

    private static void ShowSelected()
    {
        for (int i = 0; i < rows.Count; i++) rows[i].back!.color = i == selected ? SelectedColor : RowColor;
        ShowAbout();
    }

    private static void ShowAbout()
    {
        if (about != null) about.text = selected >= 0 && selected < rows.Count ? rows[selected].entry.about : "";
    }

    /// <summary>
    /// Does nothing when already closed. A slider value not yet sent is dropped, and selected is
    /// left for a later rebuild to clamp.
    /// </summary>
    public static void Close(bool byKey)
    {
        if (root == null) return;
        Vr.Hide(canvas);
        UnityEngine.Object.Destroy(root);
        root = null;
        canvas = null;
        panel = null;
        list = null;
        about = null;
        rows.Clear();
        pending = null;
        StationMenu.Closed(byKey);
        StationMenu.CaptureCursor();
    }

    /// <summary>
    /// Also removes the pause-menu button.
    /// </summary>
    public static void Unload()
    {
        Close(byKey: false);
        if (pauseButton != null) UnityEngine.Object.Destroy(pauseButton.gameObject);
        pauseButton = null;
    }

    /// <summary>
    /// Places our button between settings and logout for controller navigation. It is skipped while
    /// the button is hidden, so navigation never lands on it. PauseLinks repeats it after
    /// Menu.UpdateNavigation so these links are applied last.
    /// </summary>
    private static void Link(Menu menu)
    {
        if (pauseButton == null || !pauseButton.gameObject.activeSelf || menu.m_settingsButton == null || menu.m_logoutButton == null) return;

        Button above = menu.m_settingsButton;
        Button below = menu.m_logoutButton;
        Navigation up = above.navigation;
        up.selectOnDown = pauseButton;
        above.navigation = up;
        Navigation down = below.navigation;
        down.selectOnUp = pauseButton;
        below.navigation = down;
        pauseButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = above, selectOnDown = below };
    }

    /// <summary>
    /// Only the fields for its kind are set: slider and shown for Whole and Number, button and
    /// check for Toggle, button and shown otherwise.
    /// </summary>
    private class Row
    {
        public Entry entry;
        public Image? back;
        public TextMeshProUGUI? shown;
        public Slider? slider;
        public Button? button;
        public GameObject? check;
    }

    /// <summary>
    /// One setting as it arrived. The value is always text; min and max matter only to sliders and
    /// choices only to Choice.
    /// </summary>
    public struct Entry
    {
        public string key;
        public Settings.Kind kind;
        public string value;
        public float min;
        public float max;
        public string[] choices;
        public string about;
    }

    /// <summary>
    /// Holds the key, not the row, because the menu may be rebuilt while the field is open. On
    /// submit the row is looked up again by key; if it is gone, the text is dropped, and null is
    /// sent as empty.
    /// </summary>
    private class Typed : TextReceiver
    {
        private readonly string key;
        private readonly string value;

        public Typed(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public string GetText() => value;

        public void SetText(string text)
        {
            Row? row = rows.FirstOrDefault(r => r.entry.key == key);
            if (row != null) Send(row, text ?? "");
        }
    }

    private class Pointed : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler
    {
        public int index;

        public void OnPointerEnter(PointerEventData data) => Select(index, false);

        public void OnPointerDown(PointerEventData data) => Select(index, false);
    }

    private class Keys : MonoBehaviour
    {
        /// <summary>
        /// The order matters. A missing or dead player closes the menu, pending values go out even
        /// while typing, the panel hides while the text field shows, and only then are keys read.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                Close(byKey: false);
                return;
            }

            SendPending();
            bool typing = TextInput.IsVisible();
            panel!.gameObject.SetActive(!typing);
            if (typing)
            {
                typedAt = Time.frameCount;
                return;
            }
            // Skips the frame typing ended on and the one after: with typedAt 100, frames 100 and
            // 101 return and 102 acts.
            if (typedAt >= Time.frameCount - 1) return;

            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu"))
            {
                Close(byKey: true);
                return;
            }
            // Navigation below needs at least one row.
            if (rows.Count == 0) return;

            if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown"))
            {
                Select(Mathf.Min(selected + 1, rows.Count - 1), true);
                return;
            }
            if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp"))
            {
                Select(Mathf.Max(selected - 1, 0), true);
                return;
            }
            if (ZInput.GetButtonDown("JoyLStickRight") || ZInput.GetButtonDown("JoyDPadRight"))
            {
                Step(rows[selected], 1);
                return;
            }
            if (ZInput.GetButtonDown("JoyLStickLeft") || ZInput.GetButtonDown("JoyDPadLeft"))
            {
                Step(rows[selected], -1);
                return;
            }
            // A presses only button rows, never a slider, and not on the frame the menu opened.
            if (ZInput.GetButtonDown("JoyButtonA") && openedAt != Time.frameCount && rows[selected].button != null)
                Press(rows[selected]);
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    private static class PauseButton
    {
        /// <summary>
        /// The first Show clones the settings button and removes children whose type is named
        /// Localize. The copied click listeners are replaced by a new event, so the clone hides the
        /// menu and asks for values instead.
        /// </summary>
        private static void Postfix(Menu __instance)
        {
            Button settings = __instance.m_settingsButton;
            if (settings == null) return;

            if (pauseButton == null)
            {
                GameObject copy = UnityEngine.Object.Instantiate(settings.gameObject, settings.transform.parent);
                copy.name = "BelvodexRailSettings";
                foreach (MonoBehaviour localize in copy.GetComponentsInChildren<MonoBehaviour>(true).Where(p => p.GetType().Name == "Localize"))
                    UnityEngine.Object.DestroyImmediate(localize);
                pauseButton = copy.GetComponent<Button>();
                pauseButton.onClick = new Button.ButtonClickedEvent();
                pauseButton.onClick.AddListener(() =>
                {
                    Menu.instance?.Hide();
                    Ask();
                });
            }

            // On every Show, the button is put right after settings, its label is set again and it
            // is shown only to an admin in debug mode.
            pauseButton.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
            foreach (TMP_Text label in pauseButton.GetComponentsInChildren<TMP_Text>(true)) label.text = Text.Get("debug_menu");
            pauseButton.gameObject.SetActive(Settings.DebugMode && Settings.Admin);
            Link(__instance);
        }
    }

    [HarmonyPatch(typeof(Menu), "UpdateNavigation")]
    private static class PauseLinks
    {
        private static void Postfix(Menu __instance) => Link(__instance);
    }
}
