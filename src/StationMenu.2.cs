/*
 * Builds and drives a modal rail menu on a Unity overlay canvas. The host's list of stations or
 * trains arrives as a ZPackage, is unpacked into rows and turned into entries, and Open lays these
 * out as a scrolling list whose enabled rows send a routed RPC to the server and then close the
 * menu. While the menu is open, Harmony patches zero the scroll wheel, refuse player input, blank
 * hover text and hold back the pause menu. The Player.Update postfix drives gamepad selection
 * through Move, ShowSelected and FollowSelected. Close destroys the canvas and gives back mouse
 * capture only if FreeCursor took it, and input stays blocked for a short time afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Belvodex;

public static class StationMenu
{
    /// <summary>
    /// The most rows shown at once; a longer list scrolls inside a window of this many rows.
    /// </summary>
    private const int VisibleRows = 12;
    private const float RowStep = 56f;    // a row, and the space it takes
    private const float NoteHeight = 50f; // a line of note under the list
    private const float BarWidth = 12f;
    /// <summary>
    /// Seconds after a close during which Blocks still refuses player input, so the key or click
    /// that closed the menu does not also reach the game.
    /// </summary>
    private const float InputAfterClose = 0.3f;
    private const float PanelWidth = 800f;
    private const float RowWidth = 740f;
    private const float CostWidth = 190f;
    /// <summary>
    /// One pair per row, in the same order as the entries, so an index here is an entry index. The
    /// button gives the interactable check and the click, and the image is recoloured for the
    /// gamepad highlight.
    /// </summary>
    private static readonly List<(Button button, Image back)> padRows = new List<(Button, Image)>();
    /// <summary>
    /// Index of the gamepad-highlighted row. It stays -1 when no row is enabled, and then A does
    /// nothing.
    /// </summary>
    private static int selected = -1;
    private static int openedAt = -1; // the frame it opened on: that frame's button is still the button that was pressed
    private static readonly Color RowColor = new Color(0.3f, 0.22f, 0.14f);
    private static readonly Color SelectedColor = new Color(0.62f, 0.42f, 0.2f);

    /// <summary>
    /// Both sentinels are negative, so Show treats a Here row as not clickable as well. It shows
    /// the "menu_here" text in place of a cost.
    /// </summary>
    public const int Unreachable = -1; // the line does not run there
    public const int Here = -2;

    public struct Row
    {
        public ZDOID station;
        public string name;
        public int cost; // coal it takes, or Here / Unreachable
    }

    /// <summary>
    /// Writes the count and then each row's fields in a fixed order; Unpack has to read them back
    /// in exactly this order.
    /// </summary>
    public static ZPackage Pack(List<Row> rows)
    {
        var package = new ZPackage();
        package.Write(rows.Count);
        foreach (var row in rows)
        {
            package.Write(row.station);
            package.Write(row.name);
            package.Write(row.cost);
        }
        return package;
    }

    public static List<Row> Unpack(ZPackage package)
    {
        // The count comes first and sizes the list. A negative count makes the List constructor
        // throw.
        var rows = package.ReadInt();
        var result = new List<Row>(rows);
        for (var i = 0; i < rows; i++)
        {
            result.Add(new Row
            {
                station = package.ReadZDOID(),
                name = package.ReadString(),
                cost = package.ReadInt(),
            });
        }
        return result;
    }

    public struct TrainRow
    {
        public ZDOID loco;
        public string where;
        public int wagons;
        public int cost;
        public int coal; // their pockets as the host knew them, for the reason a choice is disabled
    }

    /// <summary>
    /// Same layout as Pack with five fields per row; UnpackTrains reads them in this order.
    /// </summary>
    public static ZPackage PackTrains(List<TrainRow> rows)
    {
        var package = new ZPackage();
        package.Write(rows.Count);
        foreach (var row in rows)
        {
            package.Write(row.loco);
            package.Write(row.where);
            package.Write(row.wagons);
            package.Write(row.cost);
            package.Write(row.coal);
        }
        return package;
    }

    public static List<TrainRow> UnpackTrains(ZPackage package)
    {
        var rows = package.ReadInt();
        var result = new List<TrainRow>(rows);
        for (var i = 0; i < rows; i++)
        {
            result.Add(new TrainRow
            {
                loco = package.ReadZDOID(),
                where = package.ReadString(),
                wagons = package.ReadInt(),
                cost = package.ReadInt(),
                coal = package.ReadInt(),
            });
        }
        return result;
    }

    /// <summary>
    /// True only while the root object exists and is active.
    /// </summary>
    public static bool IsOpen => root != null && root.activeSelf;

    public static void Show(ZDOID train, List<Row> rows)
    {
        // The click lambda below reads this static field, not the parameter. Open closes any
        // earlier menu, so only the buttons built here can read it.
        loco = train;
        var entries = new List<Entry>();
        foreach (var row in rows)
        {
            // Worked cases: a cost of 7 shows the "menu_coal" text and is clickable; Unreachable
            // (-1) shows "menu_no_track" and gets no click; Here (-2) shows "menu_here" and also
            // gets no click.
            var reachable = row.cost >= 0;
            entries.Add(new Entry
            {
                left = row.name,
                right = row.cost == Here ? Text.Pack("menu_here")
                    : reachable ? Text.Pack("menu_coal", ("coal", row.cost), ("fuel", Fuel.Name))
                    : Text.Pack("menu_no_track"),
                click = reachable ? () =>
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        Network.Server, "bf_request", loco, row.station);
                    Close();
                } : (UnityAction)null,
            });
        }
        // When anything is riding the train, a warning note is passed to Open, which makes the
        // panel taller by NoteHeight.
        bool riders = Riders.AnyOn(train);
        if (riders) RailPlugin.Log.LogInfo("rail menu: warns that what is on the train can fall off");
        Open(Text.Pack("menu_send"), Text.Pack("menu_send_none"), entries,
             riders ? Text.Pack("menu_cargo_falls") : null);
    }

    public static void ShowTrains(ZDOID station, List<TrainRow> rows)
    {
        var entries = new List<Entry>();
        foreach (var row in rows)
        {
            // A train can be called only when its cost is known and the coal the host reported
            // covers it. For example, cost 5 with coal 3 is disabled, and Here (-2) is never
            // enabled.
            var enough = row.cost >= 0 && row.coal >= row.cost;
            entries.Add(new Entry
            {
                left = row.wagons == 0 ? row.where
                     : Text.Pack(row.wagons == 1 ? "menu_where_wagon" : "menu_where_wagons",
                                 ("where", row.where), ("wagons", row.wagons)),
                right = row.cost == Here ? Text.Pack("menu_here")
                     : Text.Pack("menu_coal_has", ("coal", row.cost), ("has", row.coal), ("fuel", Fuel.Name)),
                click = enough ? () =>
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        Network.Server, "bf_call", row.loco, station);
                    Close();
                } : (UnityAction)null,
            });
        }
        Open(Text.Pack("menu_call"), Text.Pack("menu_call_none"), entries, null);
    }

    private struct Entry
    {
        public string left;
        public string right;
        public UnityAction click;
    }

    private static void Open(string title, string empty, List<Entry> rows, string note = null)
    {
        // Closing first keeps a single menu and a single set of pad rows at any time.
        Close();
        root = new GameObject("BelvodexRailMenu");
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        root.AddComponent<GraphicRaycaster>();
        // The window is as tall as its rows, up to the cap. An empty list keeps a
        // window all the same — the line still has to be said.
        var visible = Mathf.Clamp(rows.Count, 1, VisibleRows);
        // The panel grows to hold the note, so every row keeps its place.
        var height = 150f + visible * RowStep + (note != null ? NoteHeight : 0f);
        // With 3 rows and no note: 150 + 3 × 56 = 318; with a note: 368.
        var panel = Box(root.transform, "panel", new Vector2(800, height), new Color(0.08f, 0.06f, 0.05f, 0.94f));
        Label(panel, title, 34, new Vector2(0, height / 2f - 45), new Vector2(760, 50),
            TextAlignmentOptions.Center, new Color(1f, 0.63f, 0.24f));
        if (note != null)
        {
            // The note sits 95 above the bottom edge, above the close button at 40.
            Label(panel, note, 22, new Vector2(0, -height / 2f + 95), new Vector2(760, NoteHeight),
                TextAlignmentOptions.Center, new Color(1f, 0.75f, 0.3f));
        }

        if (rows.Count == 0)
        {
            Label(panel, empty, 24, new Vector2(0, height / 2f - 105), new Vector2(760, 50),
                TextAlignmentOptions.Center, Color.white);
        }

        // The window's top edge is 77 below the panel's top, so its centre is half the window
        // lower. The content is 56 per row, and a wheel step scrolls two rows.
        var list = ScrollList(panel, new Vector2(0, height / 2f - 77 - visible * RowStep / 2f),
                              760, visible * RowStep, rows.Count * RowStep, 2 * RowStep);

        // Resets gamepad state for the new list; FollowSelected uses padList and padWindow to
        // scroll.
        padRows.Clear();
        selected = -1;
        padList = list;
        padWindow = visible * RowStep;
        for (var i = 0; i < rows.Count; i++)
        {
            var entry = rows[i];
            var enabled = entry.click != null;
            // A disabled row gets a do-nothing action in place of a null one.
            var row = StationRow(list, entry.left, entry.right, enabled, entry.click ?? (() => { }));
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 1);
            // Rows hang from the list's top edge: row 0 is centred 28 down (half a row step), row
            // 2 at -140.
            row.anchoredPosition = new Vector2(0, -28 - i * RowStep);
            padRows.Add((row.GetComponent<Button>(), row.GetComponent<Image>()));
            // The first enabled row starts highlighted.
            if (selected < 0 && enabled) selected = i;
        }

        Button(panel, Text.Pack("menu_close"), true, Close).anchoredPosition = new Vector2(0, -height / 2f + 40);
        ShowSelected();
        FollowSelected();
        FreeCursor();
        // Recorded so that the A press which opened the menu is not read as a click on the same
        // frame.
        openedAt = Time.frameCount;
        // When Vr.Show returns false, the menu is closed again at once.
        if (!Vr.Show(canvas)) Close();
    }

    /// <summary>Up/down a list, skipping rows the host has said are no use,
    ///   scrolling the window behind them.</summary>
    private static void Move(int step)
    {
        // Walks from the current row by step and stops at the first interactable one, without
        // wrapping. If none is found, the selection stays where it was.
        for (var i = selected + step; i >= 0 && i < padRows.Count; i += step)
        {
            if (!padRows[i].button.interactable) continue;
            selected = i;
            break;
        }
        ShowSelected();
        FollowSelected();
    }

    private static void ShowSelected()
    {
        var pad = ZInput.IsGamepadActive();
        for (var i = 0; i < padRows.Count; i++)
        {
            // Disabled rows are skipped so they keep their grey.
            if (!padRows[i].button.interactable) continue;
            // The highlight shows only while a gamepad is active; with the mouse every enabled row
            // keeps the plain colour.
            padRows[i].back.color = pad && i == selected ? SelectedColor : RowColor;
        }
    }

    /// <summary>Scrolls the list so the selected row is inside the window.</summary>
    private static void FollowSelected()
    {
        if (selected < 0 || padList == null) return;
        // Worked case with a 12-row window (672) and 20 rows: selected 15 gives top 840. From y 0,
        // Min leaves 0, Max raises it to 840 + 56 - 672 = 224, and the clamp upper bound is 1120 -
        // 672 = 448, so the list moves to 224.
        var top = selected * RowStep;
        var y = padList.anchoredPosition.y;
        y = Mathf.Min(y, top);                   // up to it
        y = Mathf.Max(y, top + RowStep - padWindow); // down to it
        padList.anchoredPosition = new Vector2(
            0, Mathf.Clamp(y, 0, Mathf.Max(0, padRows.Count * RowStep - padWindow)));
    }

    private static GameObject root;

    public static void Close()
    {
        // Does nothing when no menu is open.
        if (root != null)
        {
            Vr.Hide(root.GetComponent<Canvas>());
            UnityEngine.Object.Destroy(root);
            root = null;
            // Starts the InputAfterClose delay that Blocks checks.
            closedTime = Time.time;
            CaptureCursor();
        }
    }

    internal static void FreeCursor()
    {
        var camera = GameCamera.instance;
        // Only takes the cursor when the camera is holding it, and freedCapture remembers that it
        // did.
        if (camera == null || !camera.m_mouseCapture) return;
        camera.m_mouseCapture = false;
        freedCapture = true;
        camera.UpdateMouseCapture();
    }

    internal static void CaptureCursor()
    {
        var camera = GameCamera.instance;
        // Capture is restored only if FreeCursor released it, so a cursor already free before the
        // menu stays free.
        if (freedCapture && camera != null)
        {
            camera.m_mouseCapture = true;
            camera.UpdateMouseCapture();
        }
        freedCapture = false;
    }
    private static bool freedCapture;

    private static ZDOID loco;
    private static RectTransform padList;
    private static float padWindow;
    internal static TMP_FontAsset Font()
    {
        // Prefers the chat output's font, then the first non-null font on any HUD text, including
        // inactive ones. It returns null when there is no Hud.
        var pulled = Chat.instance != null && Chat.instance.m_output != null
            ? Chat.instance.m_output.font : null;
        if (pulled != null) return pulled;
        if (Hud.instance == null) return null;
        return Hud.instance.GetComponentsInChildren<TMP_Text>(true)
            .Select(t => t.font).FirstOrDefault(f => f != null);
    }

    internal static RectTransform Box(Transform parent, string name, Vector2 size, Color color)
    {
        var box = new GameObject(name);
        box.transform.SetParent(parent, false);
        var rect = box.AddComponent<RectTransform>();
        rect.sizeDelta = size;
        box.AddComponent<Image>().color = color;
        return rect;
    }

    internal static TextMeshProUGUI Label(Transform parent, string text, float size, Vector2 at, Vector2 box,
                                          TextAlignmentOptions alignment, Color color)
    {
        var label = new GameObject("label");
        // Kept inactive while it is set up and switched on only at the end.
        label.SetActive(false);
        label.transform.SetParent(parent, false);
        var rect = label.AddComponent<RectTransform>();
        rect.sizeDelta = box;
        rect.anchoredPosition = at;
        var tmp = label.AddComponent<TextMeshProUGUI>();
        tmp.font = Font();
        // Text shrinks from size down to 60% of it (28 gives 16.8) before an ellipsis cuts it, and
        // it never wraps.
        tmp.enableAutoSizing = true;
        tmp.fontSizeMax = size;
        tmp.fontSizeMin = size * 0.6f;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.alignment = alignment;
        tmp.color = color;
        tmp.text = Text.Show(text);
        // Labels do not catch raycasts, so clicks reach the button beneath.
        tmp.raycastTarget = false;
        label.SetActive(true);
        return tmp;
    }

    internal static RectTransform Button(Transform parent, string text, bool enabled, UnityAction click)
    {
        // Fixed at 240×48; a disabled button is drawn grey and cannot be clicked.
        var box = Box(parent, "button", new Vector2(240f, 48f),
            enabled ? RowColor : new Color(0.18f, 0.16f, 0.15f));
        var button = box.gameObject.AddComponent<Button>();
        button.interactable = enabled;
        button.onClick.AddListener(click);
        Label(box, text, 26f, Vector2.zero, new Vector2(220f, 44f), TextAlignmentOptions.Center,
            enabled ? Color.white : new Color(0.6f, 0.6f, 0.6f));
        return box;
    }

    private static RectTransform StationRow(Transform parent, string name, string cost, bool enabled, UnityAction click)
    {
        var row = Box(parent, "row", new Vector2(RowWidth, 48f),
            enabled ? RowColor : new Color(0.18f, 0.16f, 0.15f));
        var button = row.gameObject.AddComponent<Button>();
        button.interactable = enabled;
        button.onClick.AddListener(click);
        var text = enabled ? Color.white : new Color(0.6f, 0.6f, 0.6f);
        const float nameWidth = 510f;
        // In the 740-wide row (edges at ±370), the name spans -355 to 155 and the cost,
        // right-aligned, spans 165 to 355.
        Label(row, name, 28f, new Vector2(-355f + nameWidth / 2f, 0f), new Vector2(nameWidth, 44f),
            TextAlignmentOptions.Left, text);
        Label(row, cost, 24f, new Vector2(260f, 0f), new Vector2(CostWidth, 44f),
            TextAlignmentOptions.Right, enabled ? new Color(1f, 0.8f, 0.5f) : text);
        return row;
    }

    internal static RectTransform TickBox(Transform parent, Vector2 at)
    {
        // The 24-square inside on the 28-square box leaves a 2-unit edge.
        var box = Box(parent, "box", new Vector2(28f, 28f), TickEdge);
        box.anchoredPosition = at;
        Box(box, "inside", new Vector2(24f, 24f), TickInside);
        var check = Box(box, "check", new Vector2(24f, 24f), Color.clear);
        Stroke(check, new Vector2(4f, 10f), new Vector2(-5f, -3f), 45f);   // the short leg
        Stroke(check, new Vector2(4f, 17f), new Vector2(3f, 0f), -40f);    // the tall leg
        // No part of the tick catches raycasts, so it never takes a click meant for what lies
        // under it.
        foreach (var image in box.GetComponentsInChildren<Image>(true)) image.raycastTarget = false;
        return box;
    }

    private static readonly Color TickEdge = new Color(0.8f, 0.65f, 0.42f);
    private static readonly Color TickInside = new Color(0.03f, 0.02f, 0.02f);
    private static readonly Color TickMark = new Color(1f, 0.63f, 0.24f);

    private static void Stroke(RectTransform check, Vector2 size, Vector2 at, float turn)
    {
        var stroke = Box(check, "stroke", size, TickMark);
        stroke.anchoredPosition = at;
        stroke.localRotation = Quaternion.Euler(0, 0, turn);
    }

    internal static RectTransform ScrollList(RectTransform panel, Vector2 at, float width,
                                             float window, float content, float step)
    {
        var viewport = Box(panel, "window", new Vector2(width, window), Color.clear);
        viewport.anchoredPosition = at;
        // RectMask2D clips rows that are scrolled outside the window.
        viewport.gameObject.AddComponent<RectMask2D>();

        var list = new GameObject("list").transform;
        list.SetParent(viewport, false);
        var rows = list.gameObject.AddComponent<RectTransform>();
        // Anchored and pivoted at the top centre, so a larger anchored y means the list is
        // scrolled further down.
        rows.anchorMin = rows.anchorMax = rows.pivot = new Vector2(0.5f, 1);
        rows.sizeDelta = new Vector2(width, content);
        rows.anchoredPosition = Vector2.zero;

        var scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = rows;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 0; // WheelStep does the scrolling

        // One turn of the wheel, one step.
        var wheel = viewport.gameObject.AddComponent<WheelStep>();
        wheel.scroll = scroll;
        wheel.step = step;

        // Only where there is anywhere to scroll to.
        if (content > window + 0.5f)
        {
            var track = Box(panel, "bar", new Vector2(BarWidth, window), new Color(0.18f, 0.16f, 0.15f));
            // Just right of the window.
            track.anchoredPosition = new Vector2(at.x + width / 2f + 2f + 6f, at.y);
            var handle = Box(track, "handle", Vector2.zero, SelectedColor);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;

            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = handle.GetComponent<Image>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            // With no navigation, gamepad movement never lands on the bar.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }
        return rows;
    }

    /// <summary>Steps the list by a fixed step on each turn of the wheel.</summary>
    private class WheelStep : MonoBehaviour, UnityEngine.EventSystems.IScrollHandler
    {
        public ScrollRect scroll;
        public float step;

        public void OnScroll(UnityEngine.EventSystems.PointerEventData data)
        {
            // Only the sign of the wheel delta is used, so each event moves one step whatever its
            // size. For example, with step 112 a downward turn from 0 goes to 112, and an upward
            // turn at 0 stays at 0.
            var turn = data.scrollDelta.y;
            if (scroll == null || Mathf.Approximately(turn, 0)) return;
            var rows = scroll.content;
            var overflow = Mathf.Max(0, rows.rect.height - scroll.viewport.rect.height);
            var at = Mathf.Clamp(rows.anchoredPosition.y - Mathf.Sign(turn) * step, 0, overflow);
            rows.anchoredPosition = new Vector2(rows.anchoredPosition.x, at);
            scroll.StopMovement(); // no momentum left over from a drag
        }
    }

    /// <summary>
    /// Also holds for InputAfterClose seconds after the last close, whether it came from here or
    /// from Closed.
    /// </summary>
    private static bool Blocks =>
        IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen || Time.time - closedTime < InputAfterClose;
    private static float closedTime = -1f;

    private static int closedAt = -1;

    internal static void Closed(bool byKey)
    {
        // Starts the same after-close delay that Blocks checks. A close by key also records the
        // frame, so NoPauseOnEscape holds back the pause menu on that frame.
        closedTime = Time.time;
        if (byKey) closedAt = Time.frameCount;
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    private static class NoWheel
    {
        private static void Postfix(ref float __result)
        {
            // Only while a window is open; the after-close delay does not zero the wheel.
            if (IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    private static class NoInput
    {
        private static void Postfix(ref bool __result)
        {
            if (Blocks) __result = false;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    private static class NoControls
    {
        private static void Postfix(ref bool __result)
        {
            if (Blocks) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Keys
    {
        private static void Postfix(Player __instance)
        {
            // The postfix runs for every player's Update, but it does nothing unless the menu is
            // open.
            if (!IsOpen) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                // A missing or dead local player closes the menu whichever player's Update is
                // running.
                Close();
                closedAt = Time.frameCount;
                return;
            }

            // Keys are handled only from the local player's update, so they act once per frame.
            if (__instance != Player.m_localPlayer) return;
            if (Input.GetKeyDown(KeyCode.Escape) ||
                ZInput.GetButtonDown("JoyButtonB") ||
                ZInput.GetButtonDown("JoyMenu"))
            {
                Close();
                // Marks the frame so that the same Escape or menu press does not also open the
                // pause menu.
                closedAt = Time.frameCount;
            }
            else if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown"))
            {
                Move(1);
            }
            else if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp"))
            {
                Move(-1);
            }
            else if (ZInput.GetButtonDown("JoyButtonA") && selected >= 0 &&
                     openedAt != Time.frameCount)
            {
                // Not on the frame the menu opened: that A press is the one that opened it.
                padRows[selected].button.onClick.Invoke();
            }
            else
            {
                // With no key this frame, the highlight is refreshed so it follows a switch
                // between gamepad and mouse.
                ShowSelected();
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    private static class NoHoverText
    {
        private static void Postfix(Hud __instance)
        {
            if (__instance.m_hoverName == null) return;
            var open = IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen;
            // The hover name stops catching raycasts and is blanked while a window is open.
            __instance.m_hoverName.raycastTarget = !open;
            if (open) __instance.m_hoverName.text = "";
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    private static class NoPauseOnEscape
    {
        /// <summary>
        /// Returning false skips Menu.Show, which holds back the pause menu while a window is open
        /// and on the frame one closed by key.
        /// </summary>
        private static bool Prefix() =>
            !IsOpen && !FeedbackWindow.IsOpen && !DebugMenu.IsOpen &&
            closedAt != Time.frameCount;
    }
}
