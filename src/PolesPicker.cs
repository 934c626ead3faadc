/*
 * Lets the player pick a rail leg kind from an on-screen list, or cycles to the next kind when the
 * list cannot be displayed. Open builds an overlay canvas with a title, one clickable row per
 * known kind and a Close row, then passes it to Vr.Show; when that returns false, the panel is
 * torn down at once and the kind after the current choice is picked instead. The static fields
 * describe the single open panel, with controls holding the row images in display order and the
 * Close row last. The nested Keys behaviour runs every frame while the panel is open to handle the
 * gamepad, while mouse and tap go through each row's Button. Every exit passes through Close,
 * which destroys the root object and recaptures the cursor.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex;

/// <summary>Player picks a rail leg kind from a panel with one row per known kind. Each row shows the kind's art, its reach and what a pole of it costs here.</summary>
public static class PolesPicker
{
  private const float Width = 680f;
  private const float RowHeight = 52f;
  private const float RowGap = 6f;
  /// <summary>
  /// This leaves 20 units of margin on each side of the 680-wide panel, so rows are 640 wide.
  /// </summary>
  private const float RowWidth = Width - 40f;

  private static readonly Color Grey = new(0.6f, 0.6f, 0.6f);
  private static readonly Color Gold = new(1f, 0.8f, 0.5f);
  private static readonly Color Title = new(1f, 0.63f, 0.24f);
  private static readonly Color RowColor = new(0.3f, 0.22f, 0.14f);
  private static readonly Color RowSelected = new(0.62f, 0.42f, 0.2f);

  private static GameObject? root;
  private static Canvas? canvas;
  private static readonly List<Image> controls = [];
  private static readonly List<Legs.Kind> kinds = [];
  /// <summary>
  /// This is an index into controls, not kinds, so a value equal to kinds.Count means the Close
  /// row.
  /// </summary>
  private static int selected;
  // The frame the press that opened it came on, so that press cannot immediately be counted again.
  private static int openedAt = -1;

  public static bool IsOpen => root != null;

  public static void Open(string by)
  {
    // Any panel already open is removed first, so a second Open replaces it instead of stacking a
    // new one on top.
    Close(byKey: false);
    kinds.Clear();
    // Kinds are listed in enum value order, keeping only those Legs.Known accepts.
    kinds.AddRange(Enumerable.Range(0, Legs.KindCount).Select(k => (Legs.Kind)k).Where(Legs.Known));

    root = new GameObject("BelvodexRailPoles");
    canvas = root.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 50;
    var scaler = root.AddComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920f, 1080f);
    root.AddComponent<GraphicRaycaster>();
    root.AddComponent<Keys>();

    // The height is a 90-unit title band, 58 per row and 70 for the Close row; with 3 kinds that
    // gives 90 + 174 + 70 = 334.
    float height = 90f + (kinds.Count * (RowHeight + RowGap)) + 70f;
    var panel = StationMenu.Box(root.transform, "panel", new Vector2(Width, height), new Color(0.08f, 0.06f, 0.05f, 0.94f));
    panel.anchoredPosition = new Vector2(580f, 0f);
    StationMenu.Label(panel, Text.Get("picker_title"), 32f, new Vector2(0f, (height / 2f) - 42f), new Vector2(RowWidth, 46f), TextAlignmentOptions.Center, Title);

    controls.Clear();
    // The first row's centre sits 116 below the top edge, which is the title band plus half a row;
    // for a height of 334 this is 167 - 116 = 51.
    float y = (height / 2f) - 90f - 26f;
    foreach (var kind in kinds)
    {
      var row = Row(panel, kind);
      row.anchoredPosition = new Vector2(0f, y);
      controls.Add(row.GetComponent<Image>());
      y -= RowHeight + RowGap;
    }

    // Close, as a row under the list.
    var bottom = StationMenu.Button(panel, Text.Get("menu_close"), enabled: true, click: () => Close(byKey: false));
    bottom.anchoredPosition = new Vector2(0f, -(height / 2f) + 40f);
    controls.Add(bottom.GetComponent<Image>());

    // IndexOf returns -1 when the current choice is not listed, and Max turns that into the first
    // row.
    selected = Mathf.Max(0, kinds.IndexOf(Legs.Chosen));
    openedAt = Time.frameCount;
    StationMenu.FreeCursor();
    Show();
    RailPlugin.Log.LogInfo($"rail poles: {by} opens the picker with {kinds.Count} kinds: {string.Join(", ", kinds)}");
    // Where the panel cannot be shown, the press cycles to the next kind instead.
    if (Vr.Show(canvas!))
    {
      return;
    }
    Close(byKey: false);
    // With kinds [A, B, C] and C chosen, (2 + 1) % 3 = 0 picks A; when the choice is not listed,
    // -1 + 1 = 0 also picks the first kind.
    int next = (kinds.IndexOf(Legs.Chosen) + 1) % kinds.Count;
    Legs.Pick(kinds[next], by);
  }

  private static RectTransform Row(RectTransform panel, Legs.Kind kind)
  {
    var row = StationMenu.Box(panel, "row " + kind, new Vector2(RowWidth, RowHeight), RowColor);
    row.gameObject.AddComponent<Button>().onClick.AddListener(() => Choose(kind, by: "the mouse or a tap"));

    // This is the row's left edge in row-local coordinates, -320, and the tick, icon and name are
    // placed from it.
    const float left = -RowWidth / 2f;

    // The tick box, checked on the kind currently chosen.
    var tick = StationMenu.TickBox(row, new Vector2(left + 26f, 0f));
    tick.Find("check").gameObject.SetActive(kind == Legs.Chosen);

    // The kind's own art, where it has one.
    if (Legs.IconOf(kind) is { } icon)
    {
      var iconBox = StationMenu.Box(row, "icon", new Vector2(42f, 42f), Color.white);
      iconBox.anchoredPosition = new Vector2(left + 80f, 0f);
      var image = iconBox.GetComponent<Image>();
      image.sprite = icon;
      image.preserveAspect = true;
      image.raycastTarget = false;
    }

    string name = Legs.NameOf(kind);
    // Only the first character is uppercased, and the rest of the name is kept as it is.
    name = char.ToUpper(name[0]) + name[1..];
    StationMenu.Label(row, name, 26f, new Vector2(left + 115f + 90f, 0f), new Vector2(180f, 44f), TextAlignmentOptions.Left, Color.white);

    // The first kind shows no reach or price; the rest show both, with a kind that cannot be built here greyed out.
    if (kind == default)
    {
      return row;
    }
    StationMenu.Label(row, Text.Get("picker_reach", ("meters", $"{Legs.ReachOf(kind):0}")), 22f, new Vector2(left + 305f + 60f, 0f), new Vector2(120f, 44f), TextAlignmentOptions.Left, Grey);
    var cost = Legs.CostHere(kind);
    // A null cost gives the too-deep text in grey, and an empty cost gives the free text;
    // otherwise each entry shows as its count and localized item name, joined with commas.
    string price = cost == null ? Text.Get("picker_too_deep") :
      cost.Count == 0 ? Text.Get("picker_free") :
      Text.Get("picker_here", ("cost", string.Join(", ", cost.Select(c => $"{c.Value} {Localization.instance.Localize(c.Key.m_itemData.m_shared.m_name)}"))));
    StationMenu.Label(row, price, 22f, new Vector2((RowWidth / 2f) - 115f, 0f), new Vector2(200f, 44f), TextAlignmentOptions.Right, cost == null ? Grey : Gold);
    return row;
  }

  private static void Choose(Legs.Kind kind, string by)
  {
    Close(byKey: false);
    Legs.Pick(kind, by);
  }

  /// <summary>Closes it. <paramref name="byKey"/> means B or Escape, so the game is not also left by that press.</summary>
  public static void Close(bool byKey)
  {
    if (root == null)
    {
      return;
    }
    // Vr.Hide gets the canvas before the root that owns it is destroyed.
    Vr.Hide(canvas);
    Object.Destroy(root);
    root = null;
    canvas = null;
    controls.Clear();
    StationMenu.Closed(byKey);
    StationMenu.CaptureCursor();
  }

  private static void Show()
  {
    // The highlight shows only while a gamepad is active; otherwise every row takes RowColor.
    bool pad = ZInput.IsGamepadActive();
    for (int i = 0; i < controls.Count; i++)
    {
      controls[i].color = pad && i == selected ? RowSelected : RowColor;
    }
  }

  private class Keys : MonoBehaviour
  {
    private void Update()
    {
      var local = Player.m_localPlayer;
      // The picker closes itself once there is no living local player in place mode.
      if (local == null || local.IsDead() || !local.InPlaceMode())
      {
        PolesPicker.Close(byKey: false);
        return;
      }
      if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu"))
      {
        PolesPicker.Close(byKey: true);
        return;
      }

      // Only one of down, up or confirm is handled per frame, checked in that order.
      if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown"))
      {
        PolesPicker.selected = Mathf.Min(PolesPicker.selected + 1, PolesPicker.controls.Count - 1);
      }
      else if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp"))
      {
        PolesPicker.selected = Mathf.Max(PolesPicker.selected - 1, 0);
      }
      else if (ZInput.GetButtonDown("JoyButtonA") && PolesPicker.openedAt != Time.frameCount)
      {
        if (PolesPicker.selected < PolesPicker.kinds.Count)
        {
          PolesPicker.Choose(PolesPicker.kinds[PolesPicker.selected], by: "the pad");
        }
        else
        {
          PolesPicker.Close(byKey: false);
        }
        // This returns without calling Show, because the panel has just been destroyed and
        // controls cleared.
        return;
      }
      // Repainting every frame also updates the highlight when the player switches between gamepad
      // and mouse.
      PolesPicker.Show();
    }
  }
}
