using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Belvodex
{
  public static class StationMenu
  {
    /// <summary>
    /// Both markers are below zero, so every cost &gt;= 0 test treats a row at either one as not
    /// clickable, in the send and the call menu alike.
    /// </summary>
    public const int Unreachable = -1;
    public const int Here = -2;

    private const int VisibleRows = 12;
    private const float RowStep = 56f;
    private const float NoteHeight = 50f;

    private static GameObject root;
    private static ZDOID loco;
    private static RectTransform padList;
    private static float padWindow;

    // what the currently open menu lists, so the star and the sort can draw
    // the menu again and find it still here
    private static List<Row> stations;

    private struct Entry
    {
      public string left;
      public string right;
      public UnityAction click;
      public bool starred;
      public ZDOID station; // set only while the menu is the send one, so the toggle knows its row
    }
    private static readonly List<(Button button, Image image)> padRows = new List<(Button, Image)>();
    private static readonly List<ZDOID> padStations = new List<ZDOID>();
    private static TextMeshProUGUI padHint;
    private static Image orderImage;
    private static bool onOrder;
    private static int selected = -1;
    private static int openedAt = -1;
    private static readonly Color RowColor = new Color(0.3f, 0.22f, 0.14f, 1f);
    private static readonly Color SelectedColor = new Color(0.62f, 0.42f, 0.2f, 1f);
    private static readonly Color TickEdge = new Color(0.8f, 0.65f, 0.42f);
    private static readonly Color TickInside = new Color(0.03f, 0.02f, 0.02f, 1f);
    private static readonly Color TickMark = new Color(1f, 0.63f, 0.24f);
    private static Sprite star;
    private static bool freedCapture;
    private const float BarWidth = 12f;
    private const float InputAfterClose = 0.3f;
    private const float PanelWidth = 800f;
    private const float RowWidth = 740f;
    private const float CostWidth = 190f;
    private const float StarWidth = 44f;
    private const float OrderWidth = 170f;

    private static float closedTime = -1f;
    private static readonly Color StarOn = new Color(1f, 0.63f, 0.24f);
    private static readonly Color StarOff = new Color(0.45f, 0.4f, 0.35f);

    public static ZPackage Pack(List<Row> rows)
    {
      ZPackage package = new ZPackage();
      package.Write(rows.Count);
      foreach (Row row in rows)
      {
        package.Write(row.station);
        package.Write(row.name);
        package.Write(row.cost);
      }
      // Distances follow as one block after every row, then the stored keys; Unpack depends on
      // this order.
      foreach (Row row in rows)
        package.Write(row.meters);
      // the stored keys ride last, so what is missing here reads as not yet stored
      foreach (Row row in rows)
        package.Write(row.sid);
      return package;
    }

    public static List<Row> Unpack(ZPackage package)
    {
      int count = package.ReadInt();
      List<Row> rows = new List<Row>(count);
      for (int i = 0; i < count; i++)
        rows.Add(new Row { station = package.ReadZDOID(), name = package.ReadString(), cost = package.ReadInt(), meters = -1 });
      // Each later block is read only if bytes remain, and in the same order Pack writes them; a
      // block is read whole or not at all.
      if (package.GetPos() < package.Size())
        for (int i = 0; i < count; i++)
        {
          // Row is a struct and the list indexer hands back a copy, so writing it back with
          // rows[i] = row is what stores the change.
          Row row = rows[i];
          row.meters = package.ReadInt();
          rows[i] = row;
        }
      if (package.GetPos() < package.Size())
        for (int i = 0; i < count; i++)
        {
          Row row = rows[i];
          row.sid = package.ReadLong();
          rows[i] = row;
        }
      return rows;
    }

    public static ZPackage PackTrains(List<TrainRow> rows)
    {
      ZPackage package = new ZPackage();
      package.Write(rows.Count);
      foreach (TrainRow row in rows)
      {
        package.Write(row.loco);
        package.Write(row.where);
        package.Write(row.wagons);
        package.Write(row.cost);
        package.Write(row.coal);
      }
      foreach (TrainRow row in rows)
      {
        package.Write(row.locked);
        package.Write(row.owner ?? "");
      }
      return package;
    }

    public static List<TrainRow> UnpackTrains(ZPackage package)
    {
      int count = package.ReadInt();
      List<TrainRow> rows = new List<TrainRow>(count);
      for (int i = 0; i < count; i++)
        rows.Add(new TrainRow { loco = package.ReadZDOID(), where = package.ReadString(), wagons = package.ReadInt(), cost = package.ReadInt(), coal = package.ReadInt() });
      // Without this block locked stays false and owner null.
      if (package.GetPos() < package.Size())
        for (int i = 0; i < count; i++)
        {
          TrainRow row = rows[i];
          row.locked = package.ReadBool();
          row.owner = package.ReadString();
          rows[i] = row;
        }
      return rows;
    }

    /// <summary>
    /// meters is -1 when unknown, cost may be Unreachable or Here, and sid is 0 when the package
    /// carried no keys.
    /// </summary>
    public struct Row
    {
      public ZDOID station;
      public string name;
      public int cost;
      public int meters;
      public long sid;
    }

    public struct TrainRow
    {
      public ZDOID loco;
      public string where;
      public int wagons;
      public int cost;
      public int coal;
      public bool locked;
      public string owner;
    }

    public static bool IsOpen => root != null && root.activeSelf;

    // the order the menu lists stations in: favourites at the top in the chosen
    // order, then every other station in the chosen order, and a station that
    // says it cannot be sent to at the very bottom
    private static List<Row> Sorted(List<Row> rows)
    {
      HashSet<ZDOID> starred = new HashSet<ZDOID>(rows.Where(Settings.IsFavourite).Select(r => r.station));
      StringComparer byName = StringComparer.InvariantCultureIgnoreCase;
      // Every cost below zero sorts into the last group. That includes Here as well as
      // Unreachable, so the row a train stands at also lands at the bottom. OrderBy is stable and
      // the name breaks ties last, so equal keys keep a fixed order.
      IOrderedEnumerable<Row> order = rows.OrderBy(r => r.cost < 0 ? 2 : (starred.Contains(r.station) ? 0 : 1));
      if (Settings.Order == StationOrder.Nearest)
        order = order.ThenBy(r => r.meters >= 0 ? r.meters : r.cost);
      return order.ThenBy(r => r.name, byName).ToList();
    }

    // the stations a train can be sent to, drawn in the way the player sorted them
    public static void Show(ZDOID train, List<Row> rows)
    {
      loco = train;
      stations = rows;
      Settings.CarryStars(rows);
      Fill(false);
    }

    // the send menu: stations from the train, one row under the cursor that
    // clicking presses; drawn again after the favourites or the order change
    private static void Fill(bool again)
    {
      // Taken before Open, which empties padStations and resets selected, onOrder and the scroll;
      // after it these are the only record of where the cursor was.
      ZDOID kept = again && selected >= 0 && selected < padStations.Count ? padStations[selected] : ZDOID.None;
      bool keptOrder = again && onOrder;
      float keptScroll = again && padList != null ? padList.anchoredPosition.y : 0f;
      List<Entry> rows = new List<Entry>();
      foreach (Row row in Sorted(stations))
      {
        bool sendable = row.cost >= 0;
        rows.Add(new Entry
        {
          left = row.name,
          right = row.cost == Here ? Text.Pack("menu_here") : (sendable ? Text.Pack("menu_coal", ("coal", row.cost), ("fuel", Fuel.Name)) : Text.Pack("menu_no_track")),
          click = sendable ? () =>
          {
            // Each foreach pass has its own row, so every button sends its own station.
            ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_request", loco, row.station);
            Close();
          } : (UnityAction)null,
          starred = Settings.IsFavourite(row),
          station = row.station
        });
      }
      // cargo can slide off on a grade or in a drift, and the menu may say it
      bool anyone = Riders.AnyOn(loco);
      // Logged only on the first draw, not on a redraw after a star or order change.
      if (anyone && !again) RailPlugin.Log.LogInfo("rail menu: warns that what is on the train can fall off");
      Open(Text.Pack("menu_send"), Text.Pack("menu_send_none"), rows, anyone ? Text.Pack("menu_cargo_falls") : null, again);
      if (!again) return;
      // the row that was under the cursor, the order switcher and the scroll
      // are put back the way they were
      int back = padStations.IndexOf(kept);
      // If the kept station is gone or no longer clickable, selected stays on the first clickable
      // row Open picked.
      if (back >= 0 && padRows[back].button.interactable) selected = back;
      onOrder = keptOrder;
      ShowSelected();
      // Clamped because the new list may be shorter; e.g. 15 rows in the 672 window allow at most
      // 15 × 56 − 672 = 168.
      padList.anchoredPosition = new Vector2(0f, Mathf.Clamp(keptScroll, 0f, Mathf.Max(0f, padRows.Count * RowStep - padWindow)));
      if (ZInput.IsGamepadActive()) FollowSelected();
    }

    private static void SwitchOrder()
    {
      Settings.Order = Settings.Order == StationOrder.Name ? StationOrder.Nearest : StationOrder.Name;
      RailPlugin.Log.LogInfo($"rail menu: stations by {Settings.Order}");
      Fill(again: true);
    }

    private static void ToggleStar(ZDOID station)
    {
      // Nothing to do in the train menu or for a station no longer listed.
      if (stations == null || !stations.Any(r => r.station == station)) return;
      Row row = stations.First(r => r.station == station);
      Settings.ToggleFavourite(row);
      RailPlugin.Log.LogInfo($"rail menu: star of {row.name}, id {row.sid}, {(Settings.IsFavourite(row) ? "on" : "off")}");
      Fill(again: true);
    }

    // the star the build menu draws, looked up once
    private static Sprite Star()
    {
      if (star == null)
      {
        BuildUiPieceButton button = Resources.FindObjectsOfTypeAll<BuildUiPieceButton>().FirstOrDefault(b => b.m_favoriteStar != null && b.m_favoriteStar.sprite != null);
        star = button != null ? button.m_favoriteStar.sprite : null;
        if (star == null) RailPlugin.Log.LogWarning("rail menu: the game has no favourite star, the rows show a text star");
      }
      return star;
    }

    // the trains that can be called to a station: click a row and it comes here
    public static void ShowTrains(ZDOID station, List<TrainRow> rows)
    {
      List<Entry> list = new List<Entry>();
      foreach (TrainRow row in rows)
      {
        // Calling needs a known cost, 0 or more, and at least that much coal on the train.
        bool affordable = row.cost >= 0 && row.coal >= row.cost;
        // a train you do not own is listed and grey: you can look at who has it,
        // but it cannot be called
        string right = row.cost == Here ? Text.Pack("menu_here") : row.cost == Unreachable ? Text.Pack("menu_no_track") : Text.Pack("menu_coal_has", ("coal", row.cost), ("has", row.coal), ("fuel", Fuel.Name));
        // A locked row shows its owner in place of the cost.
        if (row.locked) right = Text.Pack("workshop_owner", ("owner", string.IsNullOrEmpty(row.owner) ? Text.Get("owner_unknown") : row.owner));
        list.Add(new Entry
        {
          left = row.wagons == 0 ? row.where : Text.Pack(row.wagons == 1 ? "menu_where_wagon" : "menu_where_wagons", ("where", row.where), ("wagons", row.wagons)),
          right = right,
          click = affordable && !row.locked ? () =>
          {
            ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_call", row.loco, station);
            Close();
          } : (UnityAction)null
        });
      }
      // Must be cleared before Open: Open draws the order switcher, the star column and the pad
      // hint only while stations is not null, and ToggleStar and the X button stop on null.
      stations = null; // this picture is a list of trains, not stations
      Open(Text.Pack("menu_call"), Text.Pack("menu_call_none"), list);
    }

    private static void Open(string title, string empty, List<Entry> rows, string note = null, bool again = false)
    {
      // a new picture of the same menu is not a close: the cursor stays free
      // and no pause of the input starts
      if (again) Drop(); else Close();
      root = new GameObject("BelvodexRailMenu");
      Canvas canvas = root.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 50;
      CanvasScaler scaler = root.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920f, 1080f);
      root.AddComponent<GraphicRaycaster>();

      // One row's height is kept even when empty, so the empty message has room; at most twelve
      // show and the rest scroll. Example: 3 rows make 150 + 3 × 56 = 318 high, 20 rows 150 + 672
      // = 822, plus 50 with a note.
      int visible = Mathf.Clamp(rows.Count, 1, VisibleRows);
      float height = 150f + visible * RowStep + (note != null ? NoteHeight : 0f);
      RectTransform panel = Box(root.transform, "panel", new Vector2(PanelWidth, height), new Color(0.08f, 0.06f, 0.05f, 0.94f));
      // True only in the send menu, since ShowTrains clears stations first.
      bool order = stations != null;
      // With the switcher the title narrows to 420, ending at 210, where the 170-wide switcher
      // centred at 295 begins.
      Label(panel, title, 34f, new Vector2(0f, height / 2f - 45f), new Vector2(order ? 420f : 760f, NoteHeight), TextAlignmentOptions.Center, new Color(1f, 0.63f, 0.24f));
      if (order)
      {
        RectTransform switcher = Button(panel, Text.Pack(Settings.Order == StationOrder.Name ? "menu_order_name" : "menu_order_near"), true, SwitchOrder);
        switcher.name = "order";
        orderImage = switcher.GetComponent<Image>();
        switcher.sizeDelta = new Vector2(OrderWidth, 40f);
        switcher.GetComponentInChildren<TextMeshProUGUI>().rectTransform.sizeDelta = new Vector2(OrderWidth - 16f, 36f);
        switcher.GetComponentInChildren<TextMeshProUGUI>().fontSizeMax = 22f;
        switcher.anchoredPosition = new Vector2(295f, height / 2f - 45f);
      }
      if (note != null) Label(panel, note, 22f, new Vector2(0f, -height / 2f + 95f), new Vector2(760f, NoteHeight), TextAlignmentOptions.Center, new Color(1f, 0.75f, 0.3f));
      if (rows.Count == 0) Label(panel, empty, 24f, new Vector2(0f, height / 2f - 105f), new Vector2(760f, NoteHeight), TextAlignmentOptions.Center, Color.white);

      // the rows scroll inside their own window, one notch per click of the
      // wheel, the way the build menu shows its categories, so a line with more
      // stations than twelve keeps every one in reach
      RectTransform list = ScrollList(panel, new Vector2(0f, height / 2f - 77f - visible * RowStep / 2f), 760f, visible * RowStep, rows.Count * RowStep, 112f);
      padRows.Clear();
      padStations.Clear();
      selected = -1;
      onOrder = false;
      padList = list;
      padWindow = visible * RowStep;
      for (int i = 0; i < rows.Count; i++)
      {
        Entry row = rows[i];
        bool clickable = row.click != null;
        // A no-op stands in for a missing click; such a row is not interactable anyway.
        RectTransform line = StationRow(list, row.left, row.right, clickable, row.click ?? (() => { }), order, row.starred);
        line.anchorMin = line.anchorMax = new Vector2(0.5f, 1f);
        // Rows hang from the list's top, centred 28 down and 56 apart, so 48-high rows leave 8
        // between neighbours.
        line.anchoredPosition = new Vector2(0f, -28f - i * RowStep);
        padRows.Add((line.GetComponent<Button>(), line.GetComponent<Image>()));
        padStations.Add(row.station);
        if (order)
        {
          RectTransform mark = (RectTransform)line.transform.Find("star");
          ZDOID station = row.station;
          mark.GetComponent<Button>().onClick.AddListener(() => ToggleStar(station));
        }
        // The pad cursor starts on the first clickable row; with none it stays -1 and A presses
        // nothing.
        if (selected < 0 && clickable) selected = i;
      }
      Button(panel, Text.Pack("menu_close"), true, Close).anchoredPosition = new Vector2(0f, -height / 2f + 40f);
      padHint = order ? Label(panel, Text.Pack("menu_pad_keys"), 22f, new Vector2(-260f, -height / 2f + 40f), new Vector2(240f, StarWidth), TextAlignmentOptions.Left, new Color(0.8f, 0.7f, 0.55f)) : null;
      ShowSelected();
      FollowSelected();
      FreeCursor();
      // Keys compares against this frame so the A press that opened the menu does not also press a
      // row.
      openedAt = Time.frameCount;
      // If Vr.Show refuses the canvas, the menu closes again at once.
      if (!Vr.Show(canvas)) Close();
    }

    // the pad moves a cursor over the rows, jumps to the order switcher above
    // them, and scrolls the list to keep the row under the cursor
    private static void Move(int step)
    {
      if (onOrder)
      {
        // From the switcher, up stays there and down returns to the rows with selected unchanged.
        onOrder = step < 0;
        ShowSelected();
        return;
      }
      int from = selected;
      // Rows that are not interactable are skipped; when none lies that way, selected does not
      // change.
      for (int i = selected + step; i >= 0 && i < padRows.Count; i += step)
        if (padRows[i].button.interactable) { selected = i; break; }
      // above the first row, the cursor reaches the order switcher
      if (step < 0 && selected == from && orderImage != null) onOrder = true;
      ShowSelected();
      FollowSelected();
    }

    private static void ShowSelected()
    {
      bool pad = ZInput.IsGamepadActive();
      if (padHint != null && padHint.gameObject.activeSelf != pad) padHint.gameObject.SetActive(pad);
      for (int i = 0; i < padRows.Count; i++)
        if (padRows[i].button.interactable) padRows[i].image.color = pad && i == selected && !onOrder ? SelectedColor : RowColor;
      if (orderImage != null) orderImage.color = pad && onOrder ? SelectedColor : RowColor;
    }

    // keeps the row under the pad cursor inside the window
    private static void FollowSelected()
    {
      if (selected < 0 || padList == null) return;
      // Example: selected 14 puts top at 784; with a 672 window the scroll ends between 784 + 56 −
      // 672 = 168 and 784.
      float top = selected * RowStep;
      float scroll = padList.anchoredPosition.y;
      scroll = Mathf.Min(scroll, top); // the row may be above the window
      scroll = Mathf.Max(scroll, top + RowStep - padWindow); // or below it
      padList.anchoredPosition = new Vector2(0f, Mathf.Clamp(scroll, 0f, Mathf.Max(0f, padRows.Count * RowStep - padWindow)));
    }

    public static void Close()
    {
      // closedTime keeps Blocks true for InputAfterClose (0.3 s), so the press that closed the
      // menu does not reach the player.
      if (root != null) { Drop(); closedTime = Time.time; CaptureCursor(); }
    }

    // the canvas and the row index go, the gamepad cursor and the scroll stay
    private static void Drop()
    {
      if (root != null)
      {
        Vr.Hide(root.GetComponent<Canvas>());
        UnityEngine.Object.Destroy(root);
        root = null;
        padHint = null;
        orderImage = null;
      }
    }

    // the mouse is let go while the menu is open, so its rows can be clicked
    internal static void FreeCursor()
    {
      GameCamera camera = GameCamera.instance;
      // Only a capture this code turned off is marked; if the mouse was already free, freedCapture
      // is left as it is.
      if (camera != null && camera.m_mouseCapture)
      {
        camera.m_mouseCapture = false;
        freedCapture = true;
        camera.UpdateMouseCapture();
      }
    }

    internal static void CaptureCursor()
    {
      GameCamera camera = GameCamera.instance;
      // Recaptures only what FreeCursor freed, then forgets it, so a second call does nothing.
      if (freedCapture && camera != null)
      {
        camera.m_mouseCapture = true;
        camera.UpdateMouseCapture();
      }
      freedCapture = false;
    }

    // a little tick box, its border and inside and tick laid over it, its
    // Raycast Target off so the window behind can still be clicked
    internal static RectTransform TickBox(Transform parent, Vector2 at)
    {
      RectTransform box = Box(parent, "box", new Vector2(28f, 28f), TickEdge);
      box.anchoredPosition = at;
      Box(box, "inside", new Vector2(24f, 24f), TickInside);
      // a check mark drawn from two strokes
      RectTransform check = Box(box, "check", new Vector2(24f, 24f), Color.clear);
      Stroke(check, new Vector2(4f, 10f), new Vector2(-5f, -3f), 45f);
      Stroke(check, new Vector2(4f, 17f), new Vector2(3f, 0f), -40f);
      foreach (Image graphic in box.GetComponentsInChildren<Image>(true)) graphic.raycastTarget = false;
      return box;
    }

    // one stroke of the tick, a bar turned about the z axis
    private static void Stroke(RectTransform check, Vector2 size, Vector2 at, float turn)
    {
      RectTransform bar = Box(check, "stroke", size, TickMark);
      bar.anchoredPosition = at;
      // A turn of turn degrees about z: (0, 0, sin(turn/2), cos(turn/2)); 45° gives z ≈ 0.383, w ≈
      // 0.924.
      bar.transform.localRotation = new Quaternion(0f, 0f, Mathf.Sin(turn * Mathf.Deg2Rad / 2f), Mathf.Cos(turn * Mathf.Deg2Rad / 2f));
    }

    // a column of entries the wheel scrolls one notch at a time, its content
    // clipped to the window
    internal static RectTransform ScrollList(RectTransform panel, Vector2 at, float width, float window, float content, float step)
    {
      RectTransform clip = Box(panel, "window", new Vector2(width, window), Color.clear);
      clip.anchoredPosition = at;
      clip.gameObject.AddComponent<RectMask2D>();
      GameObject holder = new GameObject("list");
      holder.transform.SetParent(clip, false);
      RectTransform list = holder.AddComponent<RectTransform>();
      list.anchorMin = list.anchorMax = list.pivot = new Vector2(0.5f, 1f);
      list.sizeDelta = new Vector2(width, content);
      list.anchoredPosition = Vector2.zero;
      ScrollRect scroll = clip.gameObject.AddComponent<ScrollRect>();
      scroll.viewport = clip;
      scroll.content = list;
      scroll.horizontal = false;
      scroll.vertical = true;
      scroll.movementType = ScrollRect.MovementType.Clamped;
      // With sensitivity 0 the ScrollRect ignores the wheel, so WheelStep's fixed step is the only
      // wheel movement.
      scroll.scrollSensitivity = 0f; // the wheel is caught below, one notch a click
      WheelStep wheel = clip.gameObject.AddComponent<WheelStep>();
      wheel.scroll = scroll;
      wheel.step = step;
      // The half-unit margin keeps a list that just fits from getting a bar.
      if (content > window + 0.5f)
      {
        RectTransform track = Box(panel, "bar", new Vector2(BarWidth, window), new Color(0.18f, 0.16f, 0.15f, 1f));
        track.anchoredPosition = new Vector2(at.x + width / 2f + 2f + BarWidth / 2f, at.y);
        RectTransform thumb = Box(track, "handle", Vector2.zero, SelectedColor);
        thumb.anchorMin = Vector2.zero;
        thumb.anchorMax = Vector2.one;
        Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = thumb;
        bar.targetGraphic = thumb.GetComponent<Image>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.navigation = new Navigation{mode = Navigation.Mode.None};
        scroll.verticalScrollbar = bar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
      }
      return list;
    }

    // one notch of the list per click of the wheel, like the build menu's lists
    private class WheelStep : MonoBehaviour, IScrollHandler
    {
      public ScrollRect scroll;
      public float step;
      public void OnScroll(PointerEventData data)
      {
        float wheel = data.scrollDelta.y;
        if (scroll == null || Mathf.Approximately(wheel, 0f)) return;
        RectTransform list = scroll.content;
        float scrollable = Mathf.Max(0f, list.rect.height - scroll.viewport.rect.height);
        // The content is pivoted at its top, so a larger y shows lower rows; wheel up lowers y.
        // Kept within 0 to content minus window.
        float moved = Mathf.Clamp(list.anchoredPosition.y - Mathf.Sign(wheel) * step, 0f, scrollable);
        list.anchoredPosition = new Vector2(list.anchoredPosition.x, moved);
        // Stops any ScrollRect movement still under way, so the list rests on the step.
        scroll.StopMovement();
      }
    }

    // while a menu is open the wheel no longer turns the camera, it turns the rows
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    private static class NoWheel
    {
      private static void Postfix(ref float __result)
      {
        if (IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen || WorkshopWindow.IsOpen) __result = 0f;
      }
    }

    /// <summary>
    /// Also true for InputAfterClose seconds after any close.
    /// </summary>
    internal static bool Blocks => IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen || WorkshopWindow.IsOpen || Time.time - closedTime < InputAfterClose;

    // closed by a key or the pad button it shares, the same key does not pause
    // at once or reopen the menu from its own press
    internal static void Closed(bool byKey)
    {
      closedTime = Time.time;
      // Only a close by key marks the frame, and NoPauseOnEscape refuses the game's menu on
      // exactly that frame.
      if (byKey) closedAt = Time.frameCount;
    }
    private static int closedAt = -1;

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    private static class NoInput
    {
      private static void Postfix(ref bool __result)
      {
        if (Blocks) __result = false;
      }
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
    private static class NoControls
    {
      private static void Postfix(ref bool __result)
      {
        if (Blocks) __result = false;
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Keys
    {
      private static void Postfix(Player __instance)
      {
        if (!IsOpen) return;
        // A dead or missing local player closes the menu, and the frame is marked like a key
        // close.
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
        {
          Close();
          closedAt = Time.frameCount;
          return;
        }
        // the server machine's screens run the character's Update too, and its
        // own B must not answer for the one player in front of it
        if (__instance != Player.m_localPlayer) return;
        // Escape works on its own, B is how a controller closes the menus
        if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu"))
        {
          Close();
          closedAt = Time.frameCount;
          return;
        }
        if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) { Move(1); return; }
        if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) { Move(-1); return; }
        // the A press that opened the menu is still within this frame
        if (ZInput.GetButtonDown("JoyButtonA") && onOrder && openedAt != Time.frameCount)
        {
          SwitchOrder();
          return;
        }
        if (ZInput.GetButtonDown("JoyButtonA") && selected >= 0 && openedAt != Time.frameCount)
        {
          padRows[selected].button.onClick.Invoke();
          return;
        }
        // The star toggles only in the send menu and on a row, never on the switcher.
        if (stations != null && ZInput.GetButtonDown("JoyButtonX") && !onOrder && selected >= 0 && selected < padStations.Count)
          ToggleStar(padStations[selected]);
        else ShowSelected();
      }
    }

    // a plain hover line under the cursor belongs to whatever is not the menu,
    // so it is hidden while one of the windows is open, the text and its
    // raycast target together
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    private static class NoHoverText
    {
      private static void Postfix(Hud __instance)
      {
        if (__instance.m_hoverName == null) return;
        bool open = IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen || WorkshopWindow.IsOpen;
        __instance.m_hoverName.raycastTarget = !open;
        if (open) __instance.m_hoverName.text = "";
      }
    }

    // Escape belongs to the open menu while one is up, and on the frame one of
    // the windows was closed by its key the game's menu is refused too
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    private static class NoPauseOnEscape
    {
      private static bool Prefix()
      {
        // closedAt == frameCount refuses the game's menu on the frame a window was closed by its
        // key, so the same press does not also open it.
        return !(IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen || WorkshopWindow.IsOpen || closedAt == Time.frameCount);
      }
    }

    // Fonts follow the language: the Asian and Cyrillic fonts live on whichever
    // HUD the game is using, and a Canvas does not inherit them on its own
    internal static TMP_FontAsset Font()
    {
      // The chat's font first, then the first font on any HUD text, active or not; null when there
      // is no Hud.
      TMP_FontAsset chat = Chat.instance != null && Chat.instance.m_output != null ? Chat.instance.m_output.font : null;
      if (chat != null) return chat;
      return Hud.instance == null ? null : Hud.instance.GetComponentsInChildren<TMP_Text>(true).Select(t => t.font).FirstOrDefault(f => f != null);
    }

    internal static RectTransform Box(Transform parent, string name, Vector2 size, Color color)
    {
      GameObject holder = new GameObject(name);
      holder.transform.SetParent(parent, false);
      RectTransform rect = holder.AddComponent<RectTransform>();
      rect.sizeDelta = size;
      holder.AddComponent<Image>().color = color;
      return rect;
    }

    // before showing, so the asset is in place before the first layout
    internal static TextMeshProUGUI Label(Transform parent, string text, float size, Vector2 at, Vector2 box, TextAlignmentOptions alignment, Color color)
    {
      GameObject holder = new GameObject("label");
      holder.SetActive(false);
      holder.transform.SetParent(parent, false);
      RectTransform rect = holder.AddComponent<RectTransform>();
      rect.sizeDelta = box;
      rect.anchoredPosition = at;
      TextMeshProUGUI label = holder.AddComponent<TextMeshProUGUI>();
      label.font = Font();
      label.enableAutoSizing = true;
      label.fontSizeMax = size;
      label.fontSizeMin = size * 0.6f;
      label.textWrappingMode = TextWrappingModes.NoWrap;
      label.overflowMode = TextOverflowModes.Ellipsis;
      label.alignment = alignment;
      label.color = color;
      label.text = Text.Show(text);
      label.raycastTarget = false;
      holder.SetActive(true);
      return label;
    }

    internal static RectTransform Button(Transform parent, string text, bool enabled, UnityAction click)
    {
      RectTransform rect = Box(parent, "button", new Vector2(240f, 48f), enabled ? RowColor : new Color(0.18f, 0.16f, 0.15f, 1f));
      Button button = rect.gameObject.AddComponent<Button>();
      button.interactable = enabled;
      button.onClick.AddListener(click);
      Label(rect, text, 26f, Vector2.zero, new Vector2(220f, StarWidth), TextAlignmentOptions.Center, enabled ? Color.white : new Color(0.6f, 0.6f, 0.6f));
      return rect;
    }

    // a station's row: name on the left, coal cost on the right, favourites
    // with their coloured star in a column of their own, so the cost keeps one
    // place down the list
    private static RectTransform StationRow(Transform parent, string name, string cost, bool enabled, UnityAction click, bool withStar = false, bool starred = false)
    {
      RectTransform rect = Box(parent, "row", new Vector2(RowWidth, 48f), enabled ? RowColor : new Color(0.18f, 0.16f, 0.15f, 1f));
      Button button = rect.gameObject.AddComponent<Button>();
      button.interactable = enabled;
      button.onClick.AddListener(click);
      Color color = enabled ? Color.white : new Color(0.6f, 0.6f, 0.6f);
      float column = withStar ? StarWidth : 0f;
      // Example with the star: the 44 column leaves a 466 name field centred at −355 + 44 + 233 =
      // −78, spanning −311 to 155; the 190-wide cost at 260 spans 165 to 355 of the 740 row.
      float field = 510f - column;
      if (withStar)
      {
        RectTransform holder = Box(rect, "star", new Vector2(StarWidth, 48f), Color.clear);
        // Centred at −342, the 44-wide star spans −364 to −320, inside the row's left edge at
        // −370.
        holder.anchoredPosition = new Vector2(-342f, 0f);
        // The star's click lands on its own Button; navigation off keeps the pad from stepping
        // onto it.
        holder.gameObject.AddComponent<Button>().navigation = new Navigation{mode = Navigation.Mode.None};
        // the build menu's own favourite star, tinted by the image colour
        Sprite icon = Star();
        if (icon != null)
        {
          Image mark = Box(holder, "mark", new Vector2(30f, 30f), starred ? StarOn : StarOff).GetComponent<Image>();
          mark.sprite = icon;
          mark.preserveAspect = true;
          mark.raycastTarget = false;
        }
        else Label(holder, "*", 34f, Vector2.zero, new Vector2(StarWidth, StarWidth), TextAlignmentOptions.Center, starred ? StarOn : StarOff);
      }
      Label(rect, name, 28f, new Vector2(-355f + column + field / 2f, 0f), new Vector2(field, StarWidth), TextAlignmentOptions.Left, color);
      Label(rect, cost, 24f, new Vector2(260f, 0f), new Vector2(CostWidth, StarWidth), TextAlignmentOptions.Right, enabled ? new Color(1f, 0.8f, 0.5f) : color);
      return rect;
    }
  }
}
