/*
 * Builds and runs a screen-space window, kept wholly in static state, that shows one nearby
 * vehicle at a time on one of four tabs. Open gathers the vehicles and makes the canvas, then
 * calls Build, which tears down the previous per-vehicle part, lays out the shown tab and fills
 * the ordered controls list that the pad walks. The Keys component on the canvas reads input every
 * frame and calls Refresh in LateUpdate, which places torch slots from a render camera and redraws
 * tiers or the player list. Presses pay or refund materials locally, ask the server for the
 * change, then ignore repeats for up to three seconds until the vehicle's data agrees. Close
 * destroys the canvas and clears the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Belvodex;

/// <summary>The train workshop window. It shows the vehicles near the workshop
/// one at a time: the lights in their torches, the upgrades, who may use the
/// train and its look.</summary>
public static class WorkshopWindow {
  /// <summary>
  /// Panel size in reference pixels of the 1920x1080 canvas scaler, so the window keeps its
  /// proportions on any screen.
  /// </summary>
  private const float Width = 960f;
  private const float Height = 1000f;
  /// <summary>
  /// The picture's size is used both for the RawImage and for the RenderTexture, and Refresh maps
  /// viewport coordinates onto this same area.
  /// </summary>
  private const float PictureWidth = 800f;
  private const float PictureHeight = 450f;
  /// <summary>
  /// PictureY raises the picture, and Refresh adds it to every slot's height so slots stay over the
  /// picture.
  /// </summary>
  private const float PictureY = 100f;
  /// <summary>The tab row, between the picture and the slots and notes.</summary>
  private const float TabsY = 348f;
  /// <summary>
  /// Also trims the clamp in Refresh, so a whole slot of this size stays inside the picture.
  /// </summary>
  private const float SlotSize = 84f;

  /// <summary>
  /// Owns the whole hierarchy; IsOpen tests it, and destroying it in Close takes every child with
  /// it.
  /// </summary>
  private static GameObject root;
  private static Canvas canvas;
  /// <summary>Where the window was opened, to close it when you walk away.</summary>
  private static Vector3 workshop;

  /// <summary>The train on show, and the camera behind the window.</summary>
  private static int current;
  /// <summary>
  /// The camera and texture exist only while the lights or look tab is shown; MakeCamera creates
  /// them and DropCamera destroys them.
  /// </summary>
  private static Camera camera;
  private static RenderTexture texture;
  private static RectTransform panel, picture;
  /// <summary>
  /// These labels are written by Build, and note is made only when there is a vehicle; Say writes
  /// to note only when it is set.
  /// </summary>
  private static TextMeshProUGUI vehicleName, countLabel, note;
  private static RectTransform choices; // what to put into a torch, 3 across
  /// <summary>
  /// Ordered by FindVehicles, indexed by current, and cleared on Close.
  /// </summary>
  private static readonly List<ZNetView> vehicles = new();
  /// <summary>
  /// One entry per torch on the lights tab, in torch number order; Press receives a position in
  /// this list.
  /// </summary>
  private static readonly List<Slot> slots = new();
  /// <summary>Whichever part of the window takes presses, in the order the
  /// pad visits it. Presses and the highlight both read it, so what you see
  /// selected is what A does.</summary>
  private static readonly List<Button> controls = new();
  /// <summary>The slot waiting to be filled, or -1.</summary>
  private static int picked = -1;
  /// <summary>The frame the window opened in, so the press that opened it is
  /// not read as a click on it.</summary>
  private static int openedAt = -1;

  /// <summary>
  /// Marks the open tab and the look a vehicle already has, in Highlight.
  /// </summary>
  private static readonly Color TabPicked = new(0.62f, 0.42f, 0.2f, 1f);
  /// <summary>
  /// Colour of any control that cannot be pressed, and of tiers that are beyond the next one.
  /// </summary>
  private static readonly Color Locked = new(0.18f, 0.16f, 0.15f, 1f);

  /// <summary>The tabs, by number, as they are named in the texts and the log.</summary>
  private static readonly string[] TabNames = ["lights", "upgrades", "players", "look"];
  /// <summary>
  /// These numbers index TabNames and tabButtons, so the three have to stay in step.
  /// </summary>
  private const int LightsTab = 0, UpgradesTab = 1, PlayersTab = 2, LookTab = 3;
  /// <summary>What the window shows: the lights and where they can be changed,
  /// the upgrades that can be bought at the station, or who owns the train and
  /// who may use it.</summary>
  private static int shownTab;

  /// <summary>The head of the allowed list, the part that has to be rebuilt
  /// when the list changes.</summary>
  private static RectTransform playerList;
  /// <summary>How much of the player list the window lets through at once.</summary>
  private static float playerWindow;
  /// <summary>The list of the train on show, for noticing when it changes.</summary>
  private static string shownList;
  /// <summary>One torch: where it stands and what it holds, as the worker sees
  /// it.</summary>
  private class Slot {
    /// <summary>
    /// The torch this slot stands for; Refresh skips a slot whose torch has been destroyed.
    /// </summary>
    public RailTorch torch;
    public RectTransform rect;
    public Button button;
    public Image back;
    public Image icon;
    /// <summary>The plus that stands in the middle of an empty torch.</summary>
    public TextMeshProUGUI empty;
    /// <summary>The card's name and number, which changes with the torch and
    /// is not written every frame.</summary>
    public TextMeshProUGUI caption;
    /// <summary>
    /// waitFor is the kind asked of the server and waitUntil the time the wait runs out; shown is
    /// the kind the caption was last written for, and -1 forces the first write.
    /// </summary>
    public float waitUntil;
    public int shown = -1, waitFor = -1;
  }
  /// <summary>The gap between cards and between tabs.</summary>
  private const float ChoiceGap = 10f;
  /// <summary>
  /// A player row is 44 tall on a pitch of 50, which leaves 6 between rows.
  /// </summary>
  private const float PlayerRow = 44f, PlayerStep = 50f, RowHeight = 66f, RowGap = 8f;
  /// <summary>
  /// Sizes of a tier box and of the material icons under it.
  /// </summary>
  private const float TierWidth = 150f, TierHeight = 60f, TierIcon = 30f;
  /// <summary>
  /// Sizes of a colour or wood button and of its material icons.
  /// </summary>
  private const float LookWidth = 124f, LookHeight = 80f, LookIcon = 26f;
  /// <summary>
  /// Used for the card grid's row count and for a card's row and column.
  /// </summary>
  private const int ChoicesPerRow = 3;
  // The cards that name what one torch may be, three to a line.
  private const float ChoiceWidth = 296f, ChoiceHeight = 96f;
  /// <summary>A material on the card, as it is on a slot.</summary>
  private const float Material = 50f;
  /// <summary>
  /// Backing behind a material icon on a choice card.
  /// </summary>
  private static readonly Color MaterialBack = new(0.05f, 0.04f, 0.03f, 0.9f);
  /// <summary>When the materials carried are not enough.</summary>
  private static readonly Color Short = new(1f, 0.3f, 0.25f);

  /// <summary>Every part of the upgrades tab, built once, so that what is
  /// bought changes a number rather than the window.</summary>
  private class TierSlot {
    /// <summary>
    /// tier runs from 1 to 3 within one kind, as BuildUpgrades makes them.
    /// </summary>
    public string kind;
    public int tier;
    public Button button;
    public Image back;
    /// <summary>
    /// The time the wait for the server runs out, three seconds after the request.
    /// </summary>
    public float waitUntil;
    /// <summary>The tier the train is waiting to have, so a slot that meant to
    /// be bought cannot be taken down by a message that left earlier.</summary>
    public int waitFor = -1;
  }
  /// <summary>One upgrade's seat on the window, with what it currently does.</summary>
  private class UpgradeRow {
    public string kind;
    public TextMeshProUGUI effect;
    /// <summary>
    /// The tier the effect text was last written for; -1 forces the first write.
    /// </summary>
    public int shown = -1;
  }
  /// <summary>
  /// Three tiers per kind, in row order, which is the order Build appends them to controls.
  /// </summary>
  private static readonly List<TierSlot> tierSlots = new();
  private static readonly List<UpgradeRow> upgradeRows = new();

  /// <summary>The buttons the four tabs show, so they can be lit like the rest.</summary>
  private static readonly Button[] tabButtons = new Button[4];
  /// <summary>The buttons the look tab lays out, and what each of them asks
  /// for, so they can be lit and read when the pad moves about the window.</summary>
  private static readonly List<(Button button, string what, int index)> lookButtons = new();
  /// <summary>The restyling one colour or one wood is already on its way for,
  /// and to what, read on screen until the train agrees.</summary>
  private static readonly Dictionary<(ZDOID, string), (int index, float until)> lookWait = new();

  /// <summary>
  /// True from Open until Close, because Close sets root to null.
  /// </summary>
  public static bool IsOpen => root != null;

  /// <summary>
  /// Closes every other window and this one first, so the static state starts fresh; workshop is
  /// recorded before FindVehicles because every distance is measured from it.
  /// </summary>
  public static void Open(Vector3 at) {
    // One window on the screen at a time.
    StationMenu.Close();
    FeedbackWindow.Close(false);
    DebugMenu.Close(false);
    Close(false);
    workshop = at;
    FindVehicles();
    RailPlugin.Log.LogInfo($"rail workshop: opened with {vehicles.Count} vehicles within {Settings.WorkshopReach:0} m");

    // A fresh root for every opening; Close destroys the previous one.
    root = new GameObject("BelvodexRailWorkshop");
    canvas = root.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    // Above the other windows, because a window that can be closed has to be
    // the window in front.
    canvas.sortingOrder = 50;
    // Every size and position below is in reference pixels and scales with the screen.
    var scaler = root.AddComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920, 1080);
    root.AddComponent<GraphicRaycaster>();
    // Keys lives on the root, so it stops reading input when the window is destroyed.
    root.AddComponent<Keys>();

    // The panel lasts for the whole opening; only its children named "part" are replaced on each
    // Build.
    panel = StationMenu.Box(root.transform, "panel", new Vector2(Width, Height),
      new Color(0.08f, 0.06f, 0.05f, 0.94f));
    StationMenu.Label(panel, Text.Pack("piece_train_workshop"),
      34f, new Vector2(0f, 460f), new Vector2(920f, 50f), TextAlignmentOptions.Center,
      Title);

    // The press that opened the window is not read as a press on it.
    openedAt = Time.frameCount;
    // The cursor is freed before the controls are built, so the mouse can reach them at once.
    StationMenu.FreeCursor();
    Build();
    // When Vr.Show refuses the canvas, the window closes at once.
    if (!Vr.Show(canvas)) Close(false);
  }

  /// <summary>Finds the trains near the workshop, and the vehicles on them.</summary>
  private static void FindVehicles() {
    // Every TrainLook within reach counts; the HashSet keeps a view reached through more than one
    // TrainLook only once.
    vehicles.Clear();
    var reach = Settings.WorkshopReach;
    var found = new HashSet<ZNetView>();
    foreach (var look in UnityEngine.Object.FindObjectsByType<TrainLook>(FindObjectsSortMode.None)) {
      var view = look.GetComponent<ZNetView>();
      // Views that are not valid are left out, so GetZDO below has data to read.
      if (view != null && view.IsValid() && Vector3.Distance(view.transform.position, workshop) <= reach) found.Add(view);
    }
    // A train is kept by its locomotive, so each wagon stands next to the one
    // that drives it, and a train left standing on the line still shows.
    var byId = found.ToDictionary(v => v.GetZDO().m_uid);
    // Locomotives come nearest first, each followed by its wagons in WagonIds order. Example: loco
    // A at 5 m with wagons w1 and w2, loco B at 12 m and a loose wagon w3 give A, w1, w2, B, w3.
    // The Contains test lists a wagon named by two locomotives only once.
    foreach (var loco in found.Where(v => Utils.GetPrefabName(v.gameObject) == "bf_locomotive")
                 .OrderBy(v => Vector3.Distance(v.transform.position, workshop))) {
      vehicles.Add(loco);
      foreach (var id in Train.WagonIds(loco.GetZDO()))
        if (byId.TryGetValue(id, out var wagon) && !vehicles.Contains(wagon)) vehicles.Add(wagon);
    }
    // Whatever no locomotive claimed is appended by distance.
    vehicles.AddRange(found.Where(v => !vehicles.Contains(v)).OrderBy(v => Vector3.Distance(v.transform.position, workshop)));
    // A new list always starts on its first vehicle.
    current = 0;
  }

  /// <summary>
  /// Does nothing once Close has cleared panel; otherwise it replaces the whole per-vehicle part.
  /// </summary>
  private static void Build() {
    if (panel == null) return;

    // What the last build made goes.
    foreach (var child in panel.Cast<Transform>().Where(c => c.name == "part").ToList())
      UnityEngine.Object.Destroy(child.gameObject);
    // Every list that points at the old part's controls is emptied, because those objects are
    // being destroyed; picked and choices are reset so no card grid outlives a rebuild.
    slots.Clear();
    controls.Clear();
    tierSlots.Clear();
    upgradeRows.Clear();
    lookButtons.Clear();
    System.Array.Clear(tabButtons, 0, tabButtons.Length);
    playerList = null;
    shownList = null;
    picked = -1;
    choices = null;
    // What the window shows for one vehicle, rebuilt each time.
    var part = StationMenu.Box(panel, "part", new Vector2(Width, Height), Color.clear);
    part.GetComponent<Image>().raycastTarget = false;

    // With nothing in reach, the window shows the reach rounded to whole metres and offers only
    // Close; Refresh also returns early for an empty list.
    if (vehicles.Count == 0) {
      StationMenu.Label(part, Text.Pack("workshop_none", ("meters", Mathf.RoundToInt(Settings.WorkshopReach))),
        26f, new Vector2(0f, 40f), new Vector2(900f, 60f), TextAlignmentOptions.Center, Color.white);
      DropCamera();
      AddClose(part);
      selected = 0;
      Highlight();
      return;
    }

    var vehicle = vehicles[current];

    // Both arrows are disabled with a single vehicle, and Step returns early for fewer than two as
    // well.
    var prev = StationMenu.Button(part, "<", vehicles.Count > 1, () => Step(-1));
    prev.name = "previous";
    prev.sizeDelta = new Vector2(70f, 48f);
    prev.anchoredPosition = new Vector2(-420f, 405f);
    var next = StationMenu.Button(part, ">", vehicles.Count > 1, () => Step(1));
    next.name = "next";
    next.sizeDelta = new Vector2(70f, 48f);
    next.anchoredPosition = new Vector2(420f, 405f);

    vehicleName = StationMenu.Label(part, NameOf(vehicle), 28f, new Vector2(0f, 412f),
      new Vector2(740f, 40f), TextAlignmentOptions.Center, Color.white);
    // The count is shown from 1, so the first of three vehicles reads as 1 of 3.
    countLabel = StationMenu.Label(part, Text.Pack("workshop_count", ("index", current + 1), ("count", vehicles.Count)),
      20f, new Vector2(0f, 382f), new Vector2(300f, 26f), TextAlignmentOptions.Center, Grey);

    // The controls in the order of the pad, which visits them top to bottom,
    // left to right, matching what it looks like.
    controls.Add(prev.GetComponent<Button>());
    // The pad order is previous arrow, tabs, the tab's own controls, next arrow, then Close; Move
    // walks the list by index, so this order is what the pad follows.
    var tabs = Tabs(vehicle);
    // The tab row appears only with more than one tab; since every vehicle has the look tab, a
    // lone tab is always the look tab.
    if (tabs.Length > 1) {
      var labels = TabNames.Select(n => $"workshop_{n}").ToArray();
      var tabW = 200f;
      // Centres the row. Example with four tabs: x starts at -(3 × 210) / 2 = -315, then -105, 105
      // and 315.
      var x = -(tabs.Length - 1) * (tabW + ChoiceGap) / 2f;
      foreach (var tab in tabs) {
        // A copy for the closure, so each button opens its own tab.
        var which = tab;
        var button = StationMenu.Button(part, Text.Pack(labels[tab]), true, () => ShowTab(which));
        button.name = $"{labels[tab]} tab";
        button.sizeDelta = new Vector2(tabW, 40f);
        button.anchoredPosition = new Vector2(x, TabsY);
        x += tabW + ChoiceGap;
        tabButtons[tab] = button.GetComponent<Button>();
        controls.Add(tabButtons[tab]);
      }
    }

    // Uses Shown rather than shownTab, so a vehicle without the stored tab falls back without
    // losing the stored choice for the next vehicle.
    if (Shown == PlayersTab) {
      DropCamera();
      // The player rows add themselves to controls inside BuildPlayers, and only when the local
      // player owns the train.
      BuildPlayers(part, vehicle.GetZDO());
    } else if (Shown == UpgradesTab) {
      DropCamera();
      BuildUpgrades(part);
      // The tiers are appended after they are built, in row order.
      controls.AddRange(tierSlots.Select(t => t.button));
    } else {
      MakeCamera();
      // The box is made with an Image and swapped for a RawImage showing the camera's texture; a
      // GameObject holds only one Graphic, so the Image has to go immediately, before
      // AddComponent.
      picture = StationMenu.Box(part, "picture", new Vector2(PictureWidth, PictureHeight), Color.white);
      picture.anchoredPosition = new Vector2(0f, PictureY);
      UnityEngine.Object.DestroyImmediate(picture.GetComponent<Image>());
      var raw = picture.gameObject.AddComponent<RawImage>();
      raw.texture = texture;
      raw.raycastTarget = false;
      if (Shown == LookTab) {
        BuildLook(part);
        controls.AddRange(lookButtons.Select(l => l.button));
      } else {
        // Inactive torches are included, and ordering by m_index makes the slot order follow the
        // torch numbering.
        foreach (var torch in vehicle.GetComponentsInChildren<RailTorch>(true).OrderBy(t => t.m_index))
          slots.Add(MakeSlot(part, torch));
        controls.AddRange(slots.Select(s => s.button));
      }
    }

    controls.Add(next.GetComponent<Button>());
    note = StationMenu.Label(part, "", 22f, new Vector2(0f, -395f), new Vector2(900f, 30f),
      TextAlignmentOptions.Center, new Color(1f, 0.75f, 0.3f));
    AddClose(part);

    // Start on the first button the tab has.
    var start = Shown == UpgradesTab ? tierSlots.FirstOrDefault(t => t.button.interactable)?.button
      : Shown == PlayersTab ? null
      : Shown == LookTab ? lookButtons.FirstOrDefault().button
      : slots.FirstOrDefault()?.button;
    // The start is the first pressable tier on upgrades, nothing on players (which falls back to
    // 0, the previous arrow), the first look button, or the first slot; a start that is not found
    // also gives 0.
    selected = start != null ? controls.IndexOf(start) : 0;
    // Aims the camera and places the slots before the first draw, then lights the chosen control.
    Follow();
    Refresh();
    Highlight();
  }

  /// <summary>The Close button at the bottom of the window, the last thing the
  /// pad reaches and the one A presses to come away.</summary>
  private static void AddClose(RectTransform part) {
    // Added to controls last, after the next arrow, and it stays last: ShowChoices inserts its
    // cards before it.
    var close = StationMenu.Button(part, Text.Pack("menu_close"), true, () => Close(false));
    close.name = "close";
    close.anchoredPosition = new Vector2(0f, -460f);
    controls.Add(close.GetComponent<Button>());
  }

  /// <summary>What one vehicle's tabs show: the lights when it has some to
  /// change, the upgrades of a locomotive, and its owner and who may take it of
  /// the locomotive that drives them, because the ownership lives on that one.</summary>
  private static int[] Tabs(ZNetView vehicle) {
    // Tabs come in the order lights, upgrades, players, look, which is also the button order.
    // Example: a locomotive with torches and both settings on gives [0, 1, 2, 3], and a wagon
    // without torches gives [3].
    var tabs = new List<int>();
    if (vehicle != null && vehicle.GetComponentInChildren<RailTorch>(true) != null) tabs.Add(LightsTab);
    if (vehicle != null && Utils.GetPrefabName(vehicle.gameObject) == "bf_locomotive") {
      if (Settings.Upgrades) tabs.Add(UpgradesTab);
      if (Settings.TrainOwners) tabs.Add(PlayersTab);
    }
    tabs.Add(LookTab); // the vehicle's colour and wood, on every vehicle
    return tabs.ToArray();
  }

  /// <summary>What the window shows, and the tab a vehicle without it falls to
  /// when another is shown, which makes moving between trains keep one tab.</summary>
  private static int Shown {
    get {
      // With no vehicles this yields the lights tab.
      var tabs = vehicles.Count > 0 ? Tabs(vehicles[current]) : [LightsTab];
      return tabs.Contains(shownTab) ? shownTab : tabs[0];
    }
  }

  /// <summary>Shows another tab, and puts the pad on its first button.</summary>
  private static void ShowTab(int tab) {
    // shownTab survives rebuilds, vehicle changes and even Close, so the next opening shows the
    // same tab when it can.
    shownTab = tab;
    RailPlugin.Log.LogInfo($"rail workshop: the tab {TabNames[tab]} shows");
    Build();
    // Overrides the start Build chose, so the pad stays on the tab that was pressed.
    var first = controls.FindIndex(c => c != null && c == tabButtons[tab]);
    selected = first >= 0 ? first : 0;
    Highlight();
  }

  /// <summary>Whether the vehicle is on a train that is not ours to change,
  /// saying why when it is not. Read again when a change is asked for, because
  /// the window may be older than the train.</summary>
  private static bool Refused(ZNetView vehicle) {
    // Needs no train, or a train the player may change here, to let a change through; every press
    // calls it again.
    var train = vehicle != null && vehicle.IsValid() ? Owners.TrainOf(vehicle.GetZDO()) : null;
    if (train == null || Owners.MayHere(train)) return false;
    Say(Text.Pack("msg_owned", ("owner", Owners.OwnerName(train))));
    RailPlugin.Log.LogInfo($"rail workshop: refused, the train belongs to {Owners.OwnerName(train)}");
    return true;
  }

  /// <summary>The owner of the train and the players who may use it. Takes as
  /// much of the list as the window makes room for and lets the players roll
  /// the rest.</summary>
  private static void BuildPlayers(RectTransform part, ZDO loco) {
    // A snapshot that Refresh compares every frame; any change in the stored list rebuilds the
    // tab.
    shownList = loco.GetString("bf_allowed", "");
    var top = 325f; // the top of the card, where the tabs end
    StationMenu.Label(part, Text.Pack("workshop_owner", ("owner", Owners.OwnerName(loco))),
      24f, new Vector2(0f, top - 20f), new Vector2(PictureWidth, 32f), TextAlignmentOptions.Left, Color.white);

    // Ownership decides whether rows can be pressed and whether they join controls, so a player
    // who is not the owner sees the list greyed and the pad never enters it.
    var owner = Owners.OwnsHere(loco);
    var aboard = Owners.Allowed(loco);
    // Who is on the list to take off and who else joins, the players after the
    // owner and those already on the list left out so they appear once.
    var rows = new List<(string text, Action press)>();
    // Players already allowed come first as removal rows; each press asks the server, with false
    // to take off and true to add.
    foreach (var (id, name) in aboard) {
      var who = id;
      rows.Add((Text.Pack("workshop_take_off", ("name", name)), () => Owners.Ask(loco.m_uid, who, false)));
    }
    var owning = loco.GetString("bf_owner_name", "");
    foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList()) {
      // Skips ourselves by session id, the owner by name, and anyone already allowed by name.
      if (player.m_characterID.UserID == ZDOMan.GetSessionID()) continue; // ourselves
      if (player.m_name == owning) continue; // the owner
      if (aboard.Any(a => a.Item2 == player.m_name)) continue;
      var peer = player.m_characterID.UserID;
      rows.Add((Text.Pack("workshop_allow", ("name", player.m_name)), () => Owners.Ask(loco.m_uid, peer, true)));
    }

    // The view is 400 tall and the content at least that. Example: 10 rows make 10 × 50 = 500,
    // leaving 100 to scroll.
    playerWindow = 400f;
    var content = Mathf.Max(playerWindow, rows.Count * PlayerStep);
    playerList = StationMenu.ScrollList(part, new Vector2(0f, 75f), PictureWidth, playerWindow, content, PlayerStep);
    if (rows.Count == 0) StationMenu.Label(playerList, Text.Pack("workshop_no_players"), 22f,
      new Vector2(0f, -25f), new Vector2(PictureWidth - 40f, 30f), TextAlignmentOptions.Center, Grey);
    // Rows hang from the top of the list: row i is centred at -25 - 50i, so the first sits at -25.
    for (var i = 0; i < rows.Count; i++) {
      var index = i;
      var (text, press) = rows[index];
      var row = StationMenu.Button(playerList, text, owner, () => {
        press();
        // Logs the English form of the row's text, whatever the language shown.
        RailPlugin.Log.LogInfo($"rail workshop: asked the server, {Text.English(text)}");
      });
      row.name = $"player {index}";
      row.sizeDelta = new Vector2(PictureWidth - 40f, PlayerRow);
      row.anchorMin = row.anchorMax = new Vector2(0.5f, 1f);
      row.anchoredPosition = new Vector2(0f, -25f - index * PlayerStep);
      if (owner) controls.Add(row.GetComponent<Button>());
    }
    if (!owner) StationMenu.Label(part, Text.Pack("workshop_not_owner"), 20f,
      new Vector2(0f, -145f), new Vector2(PictureWidth, 28f), TextAlignmentOptions.Center, Grey);
  }

  /// <summary>Keeps the player names the pad is on inside the window.</summary>
  private static void FollowPlayer() {
    // Acts only when the selected control is a row inside the player list.
    if (playerList == null || selected < 0 || selected >= controls.Count
        || controls[selected] == null || !controls[selected].transform.IsChildOf(playerList)) return;
    var rect = (RectTransform)controls[selected].transform;
    // The row's distance from the list top, less half a step. Example: row 3 sits at -175, so top
    // is 150.
    var top = -rect.anchoredPosition.y - 25f;
    var at = playerList.anchoredPosition.y; // 0, the top
    // Scrolls back up when the row lies above the view.
    at = Mathf.Min(at, top);
    // Scrolls down when the row's bottom falls below the view. Example: row 9 gives top 450, so at
    // least 450 + 50 - 400 = 100.
    at = Mathf.Max(at, top + PlayerStep - playerWindow);
    // Clamped between 0 and how far the list's height exceeds the view; with ten rows at 500, that
    // is 0 to 100.
    playerList.anchoredPosition = new Vector2(0f, Mathf.Clamp(at, 0f, Mathf.Max(0f, playerList.sizeDelta.y - playerWindow)));
  }

  /// <summary>The upgrades of the train on show, a row each: what they add,
  /// and the three boxes of tiers under them.</summary>
  private static void BuildUpgrades(RectTransform part) {
    var top = 325f; // below the tabs
    for (var k = 0; k < Upgrades.Kinds.Length; k++) {
      var kind = Upgrades.Kinds[k];
      // Row k is centred at 292 - 74k: 66 tall with an 8 gap, so 292 for the first row and 218 for
      // the second.
      var y = top - RowHeight / 2f - k * (RowHeight + RowGap);
      var row = StationMenu.Box(part, $"row {kind}", new Vector2(PictureWidth, RowHeight), SlotColor);
      row.anchoredPosition = new Vector2(0f, y);
      row.GetComponent<Image>().raycastTarget = false;
      StationMenu.Label(row, Upgrades.Name(kind), 24f, new Vector2(-240f, 14f),
        new Vector2(290f, 30f), TextAlignmentOptions.Left, Color.white);
      var seat = new UpgradeRow { kind = kind };
      seat.effect = StationMenu.Label(row, "", 18f, new Vector2(-240f, -16f),
        new Vector2(290f, 26f), TextAlignmentOptions.Left, Grey);
      upgradeRows.Add(seat);
      // The tier boxes sit right of the name at x = 305 - (3 - tier) × 160, which gives -15, 145
      // and 305 for tiers 1 to 3.
      for (var tier = 1; tier <= 3; tier++)
        tierSlots.Add(MakeTier(row, kind, tier, 305f - (3 - tier) * 160f));
    }
    // Run once so colours and effect texts are right on the first frame.
    RefreshUpgrades();
  }

  /// <summary>One tier of one upgrade, the price under it as torches show theirs.</summary>
  private static TierSlot MakeTier(RectTransform row, string kind, int tier, float x) {
    var slot = new TierSlot { kind = kind, tier = tier };
    var rect = StationMenu.Box(row, $"{kind} {tier}", new Vector2(TierWidth, TierHeight), ButtonColor);
    rect.anchoredPosition = new Vector2(x, 0f);
    slot.back = rect.GetComponent<Image>();
    slot.button = rect.gameObject.AddComponent<Button>();
    // The window moves the pad itself, so Unity's own navigation is off.
    slot.button.navigation = new Navigation { mode = Navigation.Mode.None };
    // The closure captures the slot object itself, so its wait fields are the ones PressTier
    // reads.
    slot.button.onClick.AddListener(() => PressTier(slot));
    StationMenu.Label(rect, Text.Get("workshop_tier", ("tier", tier), ("what", Upgrades.Short(kind, tier))),
      18f, new Vector2(0f, 16f), new Vector2(140f, 24f), TextAlignmentOptions.Center, Color.white);

    var cost = Upgrades.Price(kind, tier);
    // Centres the materials on a pitch of 64. Example: two requirements start at -2 × 32 + 15 =
    // -49, then 15; each amount sits 29 to the right of its icon.
    var materialX = -cost.Length * 64f / 2f + 15f;
    // When Lights.Free holds for the player, every amount is white; otherwise an amount turns red
    // when fewer are carried. The colours are set once, at build.
    var freely = Player.m_localPlayer != null && Lights.Free(Player.m_localPlayer);
    foreach (var requirement in cost) {
      var back = StationMenu.Box(rect, "material", new Vector2(TierIcon, TierIcon), Color.white);
      back.anchoredPosition = new Vector2(materialX, -14f);
      var icon = back.GetComponent<Image>();
      icon.sprite = requirement.m_resItem.m_itemData.GetIcon();
      icon.preserveAspect = true;
      icon.raycastTarget = false;
      var have = Player.m_localPlayer != null
        ? Player.m_localPlayer.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) : 0;
      StationMenu.Label(rect, requirement.m_amount.ToString(), 18f, new Vector2(materialX + 15f + 14f, -14f),
        new Vector2(32f, 24f), TextAlignmentOptions.Left, freely || have >= requirement.m_amount ? Color.white : Short);
      materialX += 64f;
    }
    return slot;
  }

  /// <summary>Pressing a tier's button buys, takes back or does nothing: if the
  /// train has that tier it can be given back, if it has the one before it can
  /// be bought, and the rest are read only.</summary>
  private static void PressTier(TierSlot slot) {
    // Needs a vehicle, a player and a valid network view before anything is read.
    if (vehicles.Count == 0 || slot == null) return;
    var vehicle = vehicles[current];
    var player = Player.m_localPlayer;
    if (player == null || vehicle == null || !vehicle.IsValid()) return;
    // One press, then the window waits for the room.
    if (slot.waitFor >= 0 && Time.time < slot.waitUntil && Upgrades.Tier(vehicle.GetZDO(), slot.kind) != slot.waitFor) return;
    // Ownership and motion are checked before the tier, so a refused press costs nothing.
    if (Refused(vehicle)) return;
    // A train on the move takes no changes until it has stopped.
    if (Moving(vehicle)) { Say(Text.Pack("msg_uncouple_moving")); return; }

    // Decided from the tier the train has now. Example at tier 1: tier 2 buys, tier 1 gives back
    // to 0, and tier 3 does nothing.
    var now = Upgrades.Tier(vehicle.GetZDO(), slot.kind);
    var cost = Upgrades.Price(slot.kind, slot.tier);
    var name = Upgrades.Name(slot.kind);
    if (slot.tier == now + 1) {
      var lacks = Lights.Lacks(player, cost);
      if (lacks != null) { Say(Text.Pack("workshop_lacks", ("what", lacks))); return; }
      // Materials are paid, after Lacks found nothing short, before the server answers.
      Lights.Pay(player, cost);
      AskTier(vehicle, slot, slot.tier);
      Say(Text.Pack("workshop_tier_up", ("what", name), ("tier", slot.tier)));
      RailPlugin.Log.LogInfo($"rail workshop: {slot.kind} tier {slot.tier} put in");
    } else if (slot.tier == now) {
      // Giving back refunds that tier's own price before the lower tier is asked for.
      Lights.GiveBack(player, cost);
      AskTier(vehicle, slot, slot.tier - 1);
      Say(Text.Pack("workshop_tier_down", ("what", name), ("tier", slot.tier)));
      RailPlugin.Log.LogInfo($"rail workshop: {slot.kind} tier {slot.tier} taken out");
    }
  }

  /// <summary>Asks the server for one tier of one upgrade, and waits.</summary>
  private static void AskTier(ZNetView vehicle, TierSlot slot, int tier) {
    // Records what was asked and a three-second wait before the request leaves.
    slot.waitFor = tier;
    slot.waitUntil = Time.time + 3f;
    Upgrades.Ask(vehicle, slot.kind, tier);
  }

  /// <summary>Redraws the tiers when one is bought: what is bought is in
  /// colour, and what builds on a tier that isn't there yet cannot be pressed.</summary>
  private static void RefreshUpgrades() {
    // Called every frame through Refresh; returns when the vehicle is gone.
    if (vehicles.Count == 0 || vehicles[current] == null || !vehicles[current].IsValid()) return;
    var zdo = vehicles[current].GetZDO();
    var moving = Moving(vehicles[current]);
    var pad = ZInput.IsGamepadActive();
    foreach (var seat in upgradeRows) {
      var tier = Upgrades.Tier(zdo, seat.kind);
      // The effect text is rewritten only when the tier has changed since it was last shown.
      if (seat.shown == tier) continue;
      seat.shown = tier;
      seat.effect.text = Upgrades.Effect(seat.kind, tier);
    }
    foreach (var slot in tierSlots) {
      var now = Upgrades.Tier(zdo, slot.kind);
      // Only the tier held (to give back) and the next (to buy) can be pressed, and neither while
      // moving. Example: at 0 only tier 1, at 3 only tier 3.
      slot.button.interactable = !moving && (slot.tier == now || slot.tier == now + 1);
      // Highlight skips tier buttons, so this is their only colouring: pad selection with a
      // gamepad, then bought, then next, then locked.
      var padded = pad && selected >= 0 && selected < controls.Count && controls[selected] == slot.button;
      slot.back.color = padded ? ButtonSelected
        : slot.tier <= now ? SlotPicked
        : slot.tier == now + 1 ? ButtonColor : Locked;
    }
  }

  /// <summary>The look tab of the train on show: its colour, by which only the
  /// painted wagons follow it, over the wood it is made of, which follows it all.</summary>
  private static void BuildLook(RectTransform part) {
    // Paint row first, then wood. Each label sits at y - 14 and its buttons at y - 70, then y
    // drops 122. Example: paint buttons at -205, wood label at -271 and wood buttons at -327.
    var y = -135f;
    foreach (var what in new[] { "paint", "wood" }) {
      StationMenu.Label(part, Text.Pack(what == "paint" ? "look_paint" : "look_made_of"), 22f,
        new Vector2(0f, y - 14f), new Vector2(PictureWidth, 28f), TextAlignmentOptions.Left, Grey);
      var count = Looks.Count(what);
      // Centres the buttons on a pitch of 132. Example: 4 buttons are 520 wide, so the first sits
      // at -260 + 62 = -198.
      var width = count * LookWidth + (count - 1) * 8f;
      for (var i = 0; i < count; i++)
        LookButton(part, what, i).anchoredPosition = new Vector2(
          -width / 2f + LookWidth / 2f + i * (LookWidth + 8f), y - 70f);
      y -= LookHeight + 42f;
    }
  }

  /// <summary>One colour or one wood, the colour a swatch and the name
  /// beside it, under the materials the change is bought with.</summary>
  private static RectTransform LookButton(RectTransform part, string what, int index) {
    var rect = StationMenu.Box(part, $"{what} {index}", new Vector2(LookWidth, LookHeight), ButtonColor);
    // Unity navigation is off; the pad moves through controls instead.
    var button = rect.gameObject.AddComponent<Button>();
    button.navigation = new Navigation { mode = Navigation.Mode.None };
    // Kept in lookButtons too, so Highlight can mark the look the vehicle has.
    button.onClick.AddListener(() => PressLook(what, index));
    lookButtons.Add((button, what, index));

    // Paint entries after the first get a swatch, and their label moves right by 10 and narrows to
    // leave room for it.
    var colored = what == "paint" && index > 0;
    StationMenu.Label(rect, Looks.Name(what, index), 20f,
      new Vector2(colored ? 10f : 0f, 18f), new Vector2(LookWidth - (colored ? 34f : 10f), LookIcon),
      TextAlignmentOptions.Center, Color.white);
    if (colored) {
      var c = Looks.Paints[index].Item2;
      // Channels are clamped to 0..1 for the UI swatch.
      var swatch = StationMenu.Box(rect, "swatch", new Vector2(18f, 18f),
        new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)));
      swatch.anchoredPosition = new Vector2(-LookWidth / 2f + 16f, 18f);
      swatch.GetComponent<Image>().raycastTarget = false;
    }

    var cost = Looks.Price(what, index);
    var player = Player.m_localPlayer;
    var free = player != null && Lights.Free(player);
    // Same layout as the tier prices on a pitch of 56. Example: two requirements start at -43,
    // then 13.
    var x = -cost.Length * 56f / 2f + 13f;
    foreach (var requirement in cost) {
      var back = StationMenu.Box(rect, "material", new Vector2(LookIcon, LookIcon), Color.white);
      back.anchoredPosition = new Vector2(x, -16f);
      var icon = back.GetComponent<Image>();
      icon.sprite = requirement.m_resItem.m_itemData.GetIcon();
      icon.preserveAspect = true;
      icon.raycastTarget = false;
      var have = player != null
        ? player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) : 0;
      StationMenu.Label(rect, requirement.m_amount.ToString(), 18f, new Vector2(x + 13f + 14f, -16f),
        new Vector2(TierIcon, 24f), TextAlignmentOptions.Left, free || have >= requirement.m_amount ? Color.white : Short);
      x += 56f;
    }
    return rect;
  }

  /// <summary>The colour or wood the train on show is now.</summary>
  private static int LookNow(string what) =>
    vehicles.Count > 0 && vehicles[current] != null && vehicles[current].IsValid()
      ? Looks.Of(vehicles[current].GetZDO(), what) : 0;

  /// <summary>Asks the server to paint the vehicle on show or make it of the
  /// wood pressed, or does nothing when it already is. A change of wood gives
  /// back what the old wood cost.</summary>
  private static void PressLook(string what, int index) {
    if (vehicles.Count == 0) return;
    var vehicle = vehicles[current];
    var player = Player.m_localPlayer;
    if (player == null || vehicle == null || !vehicle.IsValid()) return;
    if (Refused(vehicle)) return;
    if (Moving(vehicle)) { Say(Text.Pack("msg_uncouple_moving")); return; }
    var now = Looks.Of(vehicle.GetZDO(), what);
    // Nothing happens when the choice is already on, or while an earlier request for the same
    // vehicle and property is under three seconds old and not yet applied.
    if (index == now || (lookWait.TryGetValue((vehicle.GetZDO().m_uid, what), out var wait)
        && Time.time < wait.until && wait.index != now)) return;
    var cost = Looks.Price(what, index);
    var lacks = Lights.Lacks(player, cost);
    if (lacks != null) { Say(Text.Pack("workshop_lacks", ("what", lacks))); return; }
    Lights.Pay(player, cost);
    // A wood change refunds the price of the wood held; paint refunds nothing. Example: wood 1 to
    // 2 pays the price of 2 and returns the price of 1.
    if (what == "wood") Lights.GiveBack(player, Looks.Price(what, now));
    // Keyed by vehicle id and property; entries stay after expiring and are ignored by the time
    // test.
    lookWait[(vehicle.GetZDO().m_uid, what)] = (index, Time.time + 3f);
    Looks.Ask(vehicle, what, index);
    Say(Text.Pack(what == "paint" ? "workshop_painted" : "workshop_made", ("what", Looks.Name(what, index))));
    RailPlugin.Log.LogInfo($"rail workshop: {what} {index} asked for {Utils.GetPrefabName(vehicle.gameObject)} {vehicle.GetZDO().m_uid}, it had {now}");
  }

  private static Slot MakeSlot(RectTransform part, RailTorch torch) {
    // The slot's box is named after the torch number, and SlotColor is its resting colour.
    var slot = new Slot { torch = torch, rect = StationMenu.Box(part, $"slot{torch.m_index}", new Vector2(SlotSize, SlotSize), SlotColor) };
    slot.back = slot.rect.GetComponent<Image>();
    slot.button = slot.rect.gameObject.AddComponent<Button>();
    // The lamp slots sit on the picture where their torches are, not in a
    // grid, so Unity's own navigation is off.
    slot.button.navigation = new Navigation { mode = Navigation.Mode.None };
    var index = slots.Count;
    // slots.Count is taken before the caller adds this slot, so it equals the slot's position in
    // slots as long as the slot is appended straight after.
    slot.button.onClick.AddListener(() => Press(index));

    var icon = StationMenu.Box(slot.rect, "icon", new Vector2(70f, 70f), Color.white);
    slot.icon = icon.GetComponent<Image>();
    slot.icon.preserveAspect = true;
    slot.icon.raycastTarget = false;
    // The plus and the icon are switched by Refresh according to what the torch holds.
    slot.empty = StationMenu.Label(slot.rect, "+", 44f, Vector2.zero,
      new Vector2(SlotSize, SlotSize), TextAlignmentOptions.Center, Grey);

    // A plate under the slot with the torch's number and what it holds.
    var plate = StationMenu.Box(slot.rect, "plate", new Vector2(150f, 28f), new Color(0.05f, 0.04f, 0.03f, 0.85f));
    // The plate sits 59 below the slot's centre: the slot's half is 42 and the plate's 14, so the
    // plate's top is 3 under the slot.
    plate.anchoredPosition = new Vector2(0f, -59f);
    plate.GetComponent<Image>().raycastTarget = false;
    slot.caption = StationMenu.Label(plate, "", 20f, Vector2.zero,
      new Vector2(140f, 26f), TextAlignmentOptions.Center, Color.white);
    return slot;
  }

  private static string NameOf(ZNetView vehicle) {
    var prefab = Utils.GetPrefabName(vehicle.gameObject);
    // The model from Pieces.SpecOf names the piece, and "wagon" stands in when no spec is found.
    var kind = Text.Get("piece_" + (Pieces.SpecOf(prefab)?.model ?? "wagon"));
    var zdo = vehicle.GetZDO();
    // Locomotives add the train's name to their title.
    if (prefab == "bf_locomotive")
      return Text.Pack("workshop_loco", ("what", kind), ("train", TrainName.Packed(zdo)));
    // A wagon's title line names only the wagon.
    return kind;
  }

  /// <summary>Moves to the next (or previous) vehicle, and keeps the pad on
  /// the arrow that was pressed.</summary>
  private static void Step(int step) {
    if (vehicles.Count < 2) return;
    // Adding Count before the modulo keeps the index non-negative. Example: 3 vehicles, current 0,
    // step -1 gives (0 - 1 + 3) % 3 = 2.
    current = (current + step + vehicles.Count) % vehicles.Count;
    RailPlugin.Log.LogInfo($"rail workshop: shows {Utils.GetPrefabName(vehicles[current].gameObject)} {vehicles[current].GetZDO().m_uid}, {current + 1} of {vehicles.Count}");
    Build();
    // Build made new buttons, so the arrow is found again by name.
    var next = controls.FindIndex(c => c != null && c.name == (step < 0 ? "previous" : "next"));
    selected = next >= 0 ? next : 0;
    Highlight();
  }

  /// <summary>The vehicle that keeps its train: the locomotive it sits behind.</summary>
  private static ZDO TrainOf(ZNetView vehicle) {
    // A locomotive is its own train; a wagon belongs to the listed locomotive whose wagon ids
    // contain it.
    var zdo = vehicle.GetZDO();
    if (Utils.GetPrefabName(vehicle.gameObject) == "bf_locomotive") return zdo;
    foreach (var other in vehicles)
      if (Utils.GetPrefabName(other.gameObject) == "bf_locomotive"
          && Train.WagonIds(other.GetZDO()).Contains(zdo.m_uid)) return other.GetZDO();
    // A wagon whose locomotive is out of reach gets null, and Moving then reports false for it.
    return null;
  }

  /// <summary>Whether the train the vehicle is on is moving, which holds up
  /// changing it.</summary>
  private static bool Moving(ZNetView vehicle) {
    var loco = TrainOf(vehicle);
    // Checked before every change on all three changing tabs.
    return loco != null && Train.Rolling(loco);
  }

  /// <summary>A slot was clicked: a torch that holds a light gives it back
  /// with its materials; an empty one opens the lights to choose from.</summary>
  private static void Press(int index) {
    // Guards against a stale index, as happens after a rebuild.
    if (index < 0 || index >= slots.Count || vehicles.Count == 0) return;
    var slot = slots[index];
    var player = Player.m_localPlayer;
    if (player == null || slot.torch == null) return;
    // Ask once and wait for the server, or until the wait runs out.
    if (Waiting(slot)) return;
    if (Refused(vehicles[current])) return;
    if (Moving(vehicles[current])) { Say(Text.Pack("msg_uncouple_moving")); return; }
    var kind = slot.torch.Kind;
    // Kind 1 is the empty torch, the one Refresh shows with a plus. Any other kind gives its
    // materials back and asks for 1, which empties the torch.
    if (kind != 1) {
      Lights.GiveBack(player, kind);
      Ask(slot, 1);
      Say(Text.Pack("workshop_took", ("what", Lights.Name(kind))));
      RailPlugin.Log.LogInfo($"rail workshop: {Lights.Name(kind)} taken off spot {slot.torch.m_index}");
      return;
    }
    // Pressing the empty slot that is already picked unpicks it, and ShowChoices then removes the
    // cards.
    picked = picked == index ? -1 : index;
    ShowChoices();
  }

  /// <summary>A light was chosen for the picked slot: takes its materials and
  /// sends it to the server, which sets the torch.</summary>
  private static void PutOn(int kind) {
    // Every check is made again, because a card can be pressed after the torch filled or the train
    // started.
    if (picked < 0 || picked >= slots.Count) return;
    var slot = slots[picked];
    var player = Player.m_localPlayer;
    if (player == null || slot.torch == null || Waiting(slot) || slot.torch.Kind != 1) return;
    if (Refused(vehicles[current])) return;
    if (Moving(vehicles[current])) { Say(Text.Pack("msg_uncouple_moving")); return; }
    var missing = Lights.Lacks(player, kind);
    if (missing != null) { Say(Text.Pack("workshop_lacks", ("what", missing))); return; }
    // Pays only after Lacks found nothing missing, then sends the request.
    Lights.Pay(player, kind);
    Ask(slot, kind);
    Say(Text.Pack("workshop_put", ("what", Lights.Name(kind))));
    RailPlugin.Log.LogInfo($"rail workshop: {Lights.Name(kind)} put on spot {slot.torch.m_index}");
    // The cards close after a purchase, and the pad returns to the slot; Max keeps the index at 0
    // when the slot is not found.
    picked = -1;
    ShowChoices();
    selected = Mathf.Max(0, controls.IndexOf(slot.button));
    Highlight();
  }

  /// <summary>Asks the server to put one light in the slot's torch, and waits for it.</summary>
  private static void Ask(Slot slot, int kind) {
    // SetLight on the torch carries the request; the wait lasts three seconds, after which presses
    // are accepted again.
    slot.waitFor = kind;
    slot.waitUntil = Time.time + 3f;
    slot.torch.SetLight(kind);
  }

  /// <summary>Whether we are still waiting for the server about this torch:
  /// it does not show the light asked for yet and the wait has not run out.</summary>
  private static bool Waiting(Slot slot) =>
    slot.waitFor >= 0 && slot.torch.Kind != slot.waitFor && Time.time < slot.waitUntil;

  /// <summary>Puts a line where the messages are.</summary>
  private static void Say(string text) {
    // Writes only when the message line exists, and only the latest message is shown.
    if (note != null) note.text = Text.Show(text);
  }

  /// <summary>Replaces the card of choices with the lights this torch may
  /// get, priced as the torches show theirs, or removes it.</summary>
  private static void ShowChoices() {
    // Remembers the selected control so it can be restored when the cards close.
    var was = selected >= 0 && selected < controls.Count ? controls[selected] : null;
    if (choices != null) {
      // The old cards' buttons leave controls before the grid is destroyed; the null test also
      // drops buttons that are already destroyed.
      controls.RemoveAll(c => c == null || c.transform.IsChildOf(choices));
      UnityEngine.Object.Destroy(choices.gameObject);
      choices = null;
    }
    if (picked >= 0) {
      // The light kinds on offer are those in Lights.Vanilla that have a piece. Example: 7 kinds
      // give 3 rows and a height of 3 × 96 + 2 × 10 = 308, so the grid's centre sits at -137 - 154
      // = -291.
      var kinds = Lights.Vanilla.Select(v => v.Item1).Where(k => Lights.PieceOf(k) != null).ToArray();
      var rows = Mathf.Max(1, Mathf.CeilToInt(kinds.Length / (float)ChoicesPerRow));
      var height = rows * ChoiceHeight + (rows - 1) * ChoiceGap;
      var top = -137f;
      // The grid is placed under the current part, so the next Build removes it with everything
      // else.
      choices = StationMenu.Box(panel.Find("part"), "choices", new Vector2(920f, height), Color.clear);
      choices.GetComponent<Image>().raycastTarget = false;
      choices.anchoredPosition = new Vector2(0f, top - height / 2f);
      // Indexes like this place the cards after the next arrow and before Close.
      var at = controls.Count - 1; // before Close, which stays last
      for (var i = 0; i < kinds.Length; i++) {
        var choice = kinds[i];
        int row = i / ChoicesPerRow, column = i % ChoicesPerRow;
        // A short last row is centred on its own. Example: with 7 kinds the third row holds 1
        // card, 296 wide, at x = 0.
        var inRow = Mathf.Min(ChoicesPerRow, kinds.Length - row * ChoicesPerRow);
        var across = inRow * ChoiceWidth + (inRow - 1) * ChoiceGap;
        var card = Choice(choices, choice, () => PutOn(choice));
        card.anchoredPosition = new Vector2(-across / 2f + ChoiceWidth / 2f + column * (ChoiceWidth + ChoiceGap),
          height / 2f - ChoiceHeight / 2f - row * (ChoiceHeight + ChoiceGap));
        // Inserted one after another, so the cards keep the grid's reading order in the pad's
        // path.
        controls.Insert(at++, card.GetComponent<Button>());
      }
      // The pad jumps to the first card; Max keeps it at 0 if none is found.
      selected = Mathf.Max(0, controls.FindIndex(c => c != null && c.transform.IsChildOf(choices)));
    } else if (was != null && controls.Contains(was)) {
      selected = controls.IndexOf(was);
    } else {
      selected = Mathf.Clamp(selected, 0, controls.Count - 1);
    }
    Highlight();
  }

  /// <summary>One of the lights a torch may be, the light and its price, a
  /// card on the grid of choices.</summary>
  private static RectTransform Choice(RectTransform parent, int kind, UnityAction click) {
    // The third item of the matching Lights.Vanilla entry names the card's object.
    var label = Lights.Vanilla.First(v => v.Item1 == kind).Item3;
    var rect = StationMenu.Box(parent, label, new Vector2(ChoiceWidth, ChoiceHeight), ButtonColor);
    var button = rect.gameObject.AddComponent<Button>();
    // The card grid does not line up with the two buttons below it, so its own
    // cards are stepped through in order rather than picked across.
    button.navigation = new Navigation { mode = Navigation.Mode.None };
    // Invokes the given action; ShowChoices passes PutOn for this kind.
    button.onClick.AddListener(click);

    var back = StationMenu.Box(rect, "frame", new Vector2(SlotSize, SlotSize), MaterialBack);
    back.anchoredPosition = new Vector2(-96f, 0f);
    back.GetComponent<Image>().raycastTarget = false;
    var image = StationMenu.Box(back, "icon", new Vector2(74f, 74f), Color.white).GetComponent<Image>();
    image.sprite = Lights.Icon(kind);
    image.preserveAspect = true;
    image.raycastTarget = false;

    // The label spans -44 to 136, right of the icon frame at -96.
    var labelX = -44f;
    var labelWidth = 180f;
    StationMenu.Label(rect, Text.Pack("workshop_put_on", ("what", Lights.Name(kind))), 24f,
      new Vector2(labelX + labelWidth / 2f, 28f), new Vector2(labelWidth, 32f), TextAlignmentOptions.Left, Color.white);
    var player = Player.m_localPlayer;
    var free = player != null && Lights.Free(player);
    // Materials start at -19 on a pitch of 58, under the label.
    var x = labelX + 25f;
    foreach (var requirement in Lights.Cost(kind)) {
      var item = StationMenu.Box(rect, "material", new Vector2(Material, Material), MaterialBack);
      item.anchoredPosition = new Vector2(x, -18f);
      item.GetComponent<Image>().raycastTarget = false;
      var icon = StationMenu.Box(item, "item", new Vector2(42f, 42f), Color.white).GetComponent<Image>();
      icon.sprite = requirement.m_resItem.m_itemData.GetIcon();
      icon.preserveAspect = true;
      icon.raycastTarget = false;
      // Counted once, when the card is built; the amount turns red when fewer are carried, unless
      // Lights.Free holds.
      var have = player != null ? player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) : 0;
      var amount = StationMenu.Box(item, "amount", new Vector2(26f, 22f), new Color(0f, 0f, 0f, 0.75f));
      amount.anchoredPosition = new Vector2(12f, -14f);
      amount.GetComponent<Image>().raycastTarget = false;
      StationMenu.Label(amount, requirement.m_amount.ToString(), 18f, Vector2.zero,
        new Vector2(30f, 30f), TextAlignmentOptions.Center, free || have >= requirement.m_amount ? Color.white : Short);
      x += Material + 8f;
    }
    return rect;
  }

  /// <summary>
  /// Runs every LateUpdate while the window is open.
  /// </summary>
  private static void Refresh() {
    if (vehicles.Count == 0) return;
    var vehicle = vehicles[current];
    // A vehicle that has gone invalid makes the window scan again and rebuild; the list is rebuilt
    // and the window returns to its first vehicle.
    if (vehicle == null || !vehicle.IsValid()) { FindVehicles(); Build(); return; }
    // Called every frame, so the camera keeps up with a train that moves.
    Follow();
    // The upgrades tab redraws its tiers, the players tab its list when it changes.
    if (Shown == UpgradesTab) { RefreshUpgrades(); return; }
    if (Shown == PlayersTab) {
      // Rebuilds only when the stored list string changes, keeping the pad's index clamped into
      // the new controls.
      if (vehicle.GetZDO().GetString("bf_allowed", "") != shownList) {
        var at = selected;
        Build();
        selected = Mathf.Clamp(at, 0, controls.Count - 1);
        Highlight();
      }
      return;
    }
    // Read once per frame for all slots.
    var moving = Moving(vehicle);
    foreach (var slot in slots) {
      if (slot.torch == null) continue;
      // Each slot aims at a point 0.6 along the torch's up axis; without a camera every slot goes
      // to the centre.
      var screen = camera != null
        ? camera.WorldToViewportPoint(slot.torch.transform.position + slot.torch.transform.up * 0.6f)
        : new Vector3(0.5f, 0.5f, 1f);
      // Viewport 0..1 maps onto the picture's centred area, then is clamped to keep the whole slot
      // inside it. Example: x 0.75 gives 0.25 × 800 = 200, within ±358; y is clamped to ±183
      // before PictureY is added.
      var x = Mathf.Clamp((screen.x - 0.5f) * PictureWidth, -(PictureWidth - SlotSize) / 2f, (PictureWidth - SlotSize) / 2f);
      var y = Mathf.Clamp((screen.y - 0.5f) * PictureHeight, -(PictureHeight - SlotSize) / 2f, (PictureHeight - SlotSize) / 2f) + PictureY;
      slot.rect.anchoredPosition = new Vector2(x, y);

      // The icon hides when the kind has no sprite, and the plus shows only for the empty kind 1.
      var kind = slot.torch.Kind;
      var sprite = Lights.Icon(kind);
      slot.icon.sprite = sprite;
      slot.icon.enabled = sprite != null;
      slot.empty.gameObject.SetActive(kind == 1);
      // The card's caption, a name that is not rebuilt for a torch that did not
      // change: the torch's number and what it holds.
      if (slot.shown != kind) {
        // The caption is rebuilt only when the kind changes, numbered from 1 for the player.
        slot.shown = kind;
        var what = kind == 1 ? Text.Get("workshop_empty") : Lights.Name(kind);
        slot.caption.text = Text.Get("workshop_slot", ("index", slot.torch.m_index + 1), ("what", what));
      }

      // The pad's slot and the picked one are lit.
      var padded = ZInput.IsGamepadActive() && selected >= 0 && selected < controls.Count
        && controls[selected] == slot.button;
      // The pad's slot counts only with a gamepad active; the picked slot stays lit for mouse
      // users too.
      slot.back.color = padded || slots.IndexOf(slot) == picked ? SlotPicked : SlotColor;
      // Only a train standing still can be changed.
      slot.button.interactable = !moving;
    }
  }

  /// <summary>
  /// The camera is made once and kept across rebuilds until DropCamera; DontDestroyOnLoad keeps it
  /// through scene loads.
  /// </summary>
  private static void MakeCamera() {
    if (camera == null) {
      var main = Utils.GetMainCamera();
      var host = new GameObject("BelvodexWorkshopCamera");
      UnityEngine.Object.DontDestroyOnLoad(host);
      camera = host.AddComponent<Camera>();
      // Copied from the main camera, then given its own lens and clip distances.
      if (main != null) camera.CopyFrom(main); // same lens and same fog as the game
      camera.fieldOfView = 40f;
      camera.nearClipPlane = 0.1f;
      camera.farClipPlane = 300f;
      // Low depth, so it renders before the main camera.
      camera.depth = -10f;
    }
    if (texture == null) {
      // Matches the picture's 800 × 450 size, with a 24-bit depth buffer.
      texture = new RenderTexture(Mathf.RoundToInt(PictureWidth), Mathf.RoundToInt(PictureHeight), 24);
      texture.Create();
    }
    // Re-attached on every call, since the camera and texture can be made separately.
    camera.targetTexture = texture;
    camera.enabled = true;
  }

  private static void DropCamera() {
    // Unhooks the texture before destroying the camera, then releases the texture's GPU memory
    // before destroying it.
    if (camera != null) { camera.targetTexture = null; UnityEngine.Object.Destroy(camera.gameObject); camera = null; }
    if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); texture = null; }
  }

  /// <summary>Points the camera at the train on show, from the side the lights
  /// are on, so each slot lands near the torch it stands for.</summary>
  private static void Follow() {
    if (camera == null || vehicles.Count == 0 || vehicles[current] == null) return;
    var tr = vehicles[current].transform;
    // The aim height is 1.7 above the vehicle's origin.
    var aim = tr.position + Vector3.up * 1.7f;
    var toward = aim;
    // With slots, the camera aims toward the average position of the torches that still exist; Max
    // keeps the division from hitting zero.
    if (slots.Count > 0) {
      toward = Vector3.zero;
      foreach (var slot in slots.Where(s => s.torch != null)) toward += slot.torch.transform.position;
      toward /= Mathf.Max(1, slots.Count(s => s.torch != null));
    }
    var offset = Vector3.ProjectOnPlane(toward - tr.position, Vector3.up);
    // outward is the horizontal direction from the vehicle to its torches; when they are within
    // 0.2 m of the origin (squared 0.04), or there are no slots, it falls back to the vehicle's
    // back.
    var outward = offset.sqrMagnitude > 0.04f ? offset.normalized : -tr.forward;
    var side = Vector3.Cross(Vector3.up, outward).normalized;

    // Looks at a point 1.2 outward from the aim height, from 4.6 further out, 1.6 to the side and
    // 2.2 up, so the lit side faces the picture.
    var look = aim + outward * 1.2f;
    camera.transform.position = look + outward * 4.6f + side * 1.6f + Vector3.up * 2.2f;
    camera.transform.rotation = Quaternion.LookRotation(look - camera.transform.position, Vector3.up);
  }

  public static void Close(bool byKey) {
    // Safe to call twice; the second call returns at once.
    if (root == null) return;
    // Vr.Hide runs while canvas is still set.
    Vr.Hide(canvas);
    UnityEngine.Object.Destroy(root);
    root = null;
    canvas = null;
    panel = null;
    slots.Clear();
    controls.Clear();
    tierSlots.Clear();
    upgradeRows.Clear();
    lookButtons.Clear();
    // vehicles is emptied, but shownTab, picked and lookWait are left as they are.
    vehicles.Clear();
    DropCamera();
    // byKey reports whether a key or pad button closed the window.
    StationMenu.Closed(byKey);
    // The cursor is captured again for play.
    StationMenu.CaptureCursor();
  }

  /// <summary>
  /// The pad's position in controls; the callers clamp it or check it against the bounds before
  /// use.
  /// </summary>
  private static int selected;

  /// <summary>Lights the pad's button, the open tab and the look the vehicle
  /// has, and greys what cannot be pressed.</summary>
  private static void Highlight() {
    // Pad lighting only shows with a gamepad active, so mouse users see no moving highlight.
    var lit = ZInput.IsGamepadActive();
    for (var i = 0; i < controls.Count; i++) {
      var button = controls[i];
      if (button == null || slots.Any(s => s.button == button)
          || tierSlots.Any(t => t.button == button)) continue;
      // Disabled comes first, then the pad's button, then the open tab or the look the vehicle
      // holds, then plain.
      var open = button == tabButtons[Shown]
        || lookButtons.Any(l => l.button == button && LookNow(l.what) == l.index);
      button.GetComponent<Image>().color = !button.interactable ? Locked
        : lit && i == selected ? ButtonSelected
        : open ? TabPicked : ButtonColor;
    }
  }

  private static readonly Color ButtonColor = new(0.3f, 0.22f, 0.14f, 1f);
  private static readonly Color ButtonSelected = new(0.62f, 0.42f, 0.2f, 1f);
  private static readonly Color SlotColor = new(0.12f, 0.09f, 0.07f, 0.92f);
  private static readonly Color SlotPicked = new(0.62f, 0.42f, 0.2f, 0.95f);
  private static readonly Color Grey = new(0.6f, 0.6f, 0.6f);
  /// <summary>The title line of the window, above the vehicle's name.</summary>
  private static readonly Color Title = new(1f, 0.63f, 0.24f);

  /// <summary>Moves the pad along the controls in order, passing over the
  /// ones that cannot be pressed.</summary>
  private static void Move(int step) {
    // Steps in one direction, passing over null or disabled controls; it stops at either end
    // without wrapping and leaves selected unchanged when nothing further can be pressed.
    if (controls.Count == 0) return;
    for (var next = selected + step; next >= 0 && next < controls.Count; next += step) {
      if (controls[next] == null || !controls[next].interactable) continue;
      selected = next;
      break;
    }
    RailPlugin.Log.LogInfo($"rail workshop: the pad is on {controls[selected]?.name}, {selected + 1} of {controls.Count}");
    // Scrolls the player list when the pad has landed on one of its rows.
    FollowPlayer();
    Highlight();
  }

  /// <summary>Reads the keys and the pad for the window, and closes it when
  /// you walk away or die.</summary>
  private class Keys : MonoBehaviour {
    private void Update() {
      // The closing checks run before any input, so nothing is pressed in the frame the window
      // closes.
      if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Close(false); return; }
      // Closes when the player is farther than the reach plus ChoiceGap, that is 10 beyond it.
      if (Vector3.Distance(Player.m_localPlayer.transform.position, workshop) > Settings.WorkshopReach + ChoiceGap) {
        Close(false); return; // walked away
      }
      // Escape, B and the menu button close with byKey true; walking away and death pass false.
      if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu")) { Close(true); return; }

      // Right and down both step forward and left and up back, because the controls form one list.
      // A presses the selected control, but not in the frame the window opened, and only while it
      // can be pressed. Idle frames redraw the highlight, so it follows a switch between mouse and
      // gamepad.
      if (ZInput.GetButtonDown("JoyLStickRight") || ZInput.GetButtonDown("JoyDPadRight")
          || ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) Move(+1);
      else if (ZInput.GetButtonDown("JoyLStickLeft") || ZInput.GetButtonDown("JoyDPadLeft")
          || ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) Move(-1);
      else if (ZInput.GetButtonDown("JoyButtonA") && openedAt != Time.frameCount && selected >= 0 && selected < controls.Count
               && controls[selected] != null && controls[selected].interactable) controls[selected].onClick.Invoke();
      else Highlight();
    }

    private void LateUpdate() {
      // Runs after Update's presses, so changes they made show in the same frame.
      if (IsOpen) Refresh();
    }
  }
}
