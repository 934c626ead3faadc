using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex;

public static class WorkshopWindow
{
  static readonly Color TabPicked = new(0.62f, 0.42f, 0.2f, 1f);
  static string shownList;
  static int shownTab;
  static readonly Color Locked = new(0.18f, 0.16f, 0.15f, 1f);
  static readonly UnityEngine.UI.Button[] tabButtons = new UnityEngine.UI.Button[PlayersTab + 1];
  static readonly List<TierSlot> tierSlots = new();
  static readonly List<UpgradeRow> upgradeRows = new();

  static readonly Color Title = new(1f, 0.63f, 0.24f);
  static readonly Color ButtonColor = new(0.3f, 0.22f, 0.14f, 1f);
  static readonly Color ButtonSelected = new(0.62f, 0.42f, 0.2f, 1f);
  static readonly Color SlotColor = new(0.12f, 0.09f, 0.07f, 0.92f);
  static readonly Color SlotPicked = new(0.62f, 0.42f, 0.2f, 0.95f);
  static readonly Color MaterialBack = new(0.05f, 0.04f, 0.03f, 0.9f);
  static readonly Color Grey = new(0.6f, 0.6f, 0.6f);
  static readonly Color Short = new(1, 0.3f, 0.25f);
  static readonly List<ZNetView> vehicles = new();
  static readonly List<Slot> slots = new();
  static int picked = -1;
  static readonly List<UnityEngine.UI.Button> controls = new();
  static int openedAt = -1;

  // Sizes and places, in reference pixels.
  const float Width = 960;
  const float Height = 1000;
  const float PictureWidth = 800;
  const float PictureHeight = 450;
  const float TabsY = 348;
  static UnityEngine.GameObject root;
  static Canvas canvas;

  // Height of the picture's centre.
  const float PictureY = 100;

  // Where the workshop is, which vehicle is shown, and the camera for its picture.
  static Vector3 workshop;
  static int current;
  static Camera camera;
  static RenderTexture texture;

  // What is on show.
  static RectTransform panel;
  static RectTransform picture;
  static TextMeshProUGUI vehicleName;
  static TextMeshProUGUI countLabel;

  // Messages for the player.
  static TextMeshProUGUI note;

  // A lantern slot's size.
  const float SlotSize = 84;

  // The lights to choose from while a spot is picked.
  static RectTransform choices;
  static int selected;
  const int LightsTab = 0;
  const int UpgradesTab = 1;
  const int PlayersTab = 2;

  // The players list and its visible height.
  static RectTransform playerList;
  static float playerWindow;

  // A player button's height and spacing.
  const float PlayerRow = 44;
  const float PlayerStep = 50;

  // Upgrade rows and tier buttons.
  const float RowHeight = 78;
  const float RowGap = 10;
  const float TierWidth = 150;
  const float TierHeight = 66;
  const float TierIcon = 30;
  const int ChoicesPerRow = 3;

  // Light choices and their materials.
  const float ChoiceWidth = 296;
  const float ChoiceHeight = 96;
  const float ChoiceGap = 10;
  const float Material = 50;

  public static bool IsOpen => root != null;


  // Shows the vehicles within reach of the workshop, trains first.
  public static void Open(Vector3 at)
  {
    // Only one panel at a time.
    StationMenu.Close();
    FeedbackWindow.Close(false);
    DebugMenu.Close(false);
    // Clears any earlier window, and with it the vehicle list, before this one is filled.
    Close(false);
    workshop = at;
    FindVehicles();
    RailPlugin.Log.LogInfo($"rail workshop: opened with {vehicles.Count} vehicles within {Settings.WorkshopReach:0} m");
    root = new GameObject("BelvodexRailWorkshop");
    canvas = root.AddComponent<Canvas>();

    // Over the world, like the menu behind it.
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 50;
    var scaler = root.AddComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920, 1080);
    root.AddComponent<GraphicRaycaster>();
    root.AddComponent<Keys>();
    panel = StationMenu.Box(root.transform, "panel", new Vector2(Width, Height), new Color(0.08f, 0.06f, 0.05f, 0.94f));
    StationMenu.Label(panel, Text.Pack("piece_train_workshop"), 34, new Vector2(0, Height / 2 - 40), new Vector2(Width - 40, 50), TextAlignmentOptions.Center, Title);

    // This opening keystroke must not close it again.
    openedAt = Time.frameCount;
    StationMenu.FreeCursor();
    Build();
    if (!Vr.Show(canvas))
    {
      Close(false);
    }
  }

  // -----------------------------------------------------------------
  // Building what is shown
  // -----------------------------------------------------------------

  // Gathers the locomotives and wagons around the workshop, each train together.
  static void FindVehicles()
  {
    vehicles.Clear();
    float reach = Settings.WorkshopReach;

    // Every vehicle with a lantern spot within reach.
    var near = new HashSet<ZNetView>();
    foreach (var torch in Object.FindObjectsByType<RailTorch>(FindObjectsSortMode.None))
    {
      var view = torch.GetComponentInParent<ZNetView>();
      if (view && view.IsValid() && Vector3.Distance(view.transform.position, workshop) <= reach)
        near.Add(view);
    }

    // Wagons are looked up by id, and only those within reach.
    var byId = near.ToDictionary(v => v.GetZDO().m_uid);

    // Whole trains first, so the vehicles left over are loose wagons.
    foreach (var loco in near.Where(v => Utils.GetPrefabName(v.gameObject) == "bf_locomotive").OrderBy(DistanceToWorkshop))
    {
      vehicles.Add(loco);
      foreach (var id in Train.WagonIds(loco.GetZDO()))
        if (byId.TryGetValue(id, out var wagon) && !vehicles.Contains(wagon)) vehicles.Add(wagon);
    }

    // Then the loose ones, nearest first.
    vehicles.AddRange(near.Where(v => !vehicles.Contains(v)).OrderBy(DistanceToWorkshop));
    current = 0;
  }

  // All of the window, for the vehicle on show.
  static void Build()
  {
    if (panel == null) return;

    // A new vehicle needs a new picture and new slots.
    foreach (var child in panel.Cast<Transform>().Where(c => c.name == "part").ToList())
      Object.Destroy(child.gameObject);
    slots.Clear();
    controls.Clear();
    tierSlots.Clear();
    upgradeRows.Clear();
    // Old tab buttons are dropped so Highlight and ShowTab cannot match them.
    System.Array.Clear(tabButtons, 0, tabButtons.Length);
    playerList = null;
    shownList = null;

    // Nothing picked yet.
    picked = -1;
    choices = null;

    // Everything below lives under "part", so it can be rebuilt.
    var part = StationMenu.Box(panel, "part", new Vector2(Width, Height), Color.clear);
    // The transparent cover takes no clicks.
    part.GetComponent<Image>().raycastTarget = false;
    if (vehicles.Count == 0)
    {
      StationMenu.Label(part, Text.Pack("workshop_none", ("meters", Mathf.RoundToInt(Settings.WorkshopReach))), 26,
                                                    new Vector2(0, 40), new Vector2(Width - 60, 60), TextAlignmentOptions.Center, Color.white);
      DropCamera();

      // A controller still has something to press.
      AddClose(part);
      selected = 0;
      Highlight();
      return;
    }

    var vehicle = vehicles[current];

    // At the edges, so the tabs can take the middle.
    var left = StationMenu.Button(part, "<", vehicles.Count > 1, () => Step(-1));
    left.name = "previous";
    left.sizeDelta = new Vector2(70, 48);
    left.anchoredPosition = new Vector2(-420, Height / 2 - 95);
    var right = StationMenu.Button(part, ">", vehicles.Count > 1, () => Step(1));
    right.name = "next";
    right.sizeDelta = new Vector2(70, 48);
    right.anchoredPosition = new Vector2(420, Height / 2 - 95);
    vehicleName = StationMenu.Label(part, NameOf(vehicle), 28,
                                  new Vector2(0, Height / 2 - 88), new Vector2(Width - 220, 40), TextAlignmentOptions.Center, Color.white);
    countLabel = StationMenu.Label(part, Text.Pack("workshop_count", ("index", current + 1), ("count", vehicles.Count)), 20,
                                new Vector2(0, Height / 2 - 118), new Vector2(300, 26), TextAlignmentOptions.Center, Grey);
    // Control order is the pad's order: previous, tabs, the tab's contents, next, then close.
    controls.Add(left.GetComponent<UnityEngine.UI.Button>());

    // Tabs, when the vehicle has more than lights to change.
    var tabs = Tabs(vehicle);
    if (tabs.Length > 1)
    {
      var places = new[] { "workshop_lights", "workshop_upgrades", "workshop_players" };
      var width = 240f;
      // Centres the tabs 250 apart. Three tabs sit at -250, 0 and 250, two at -125 and 125.
      var x = -(tabs.Length - 1) * (width + 10) / 2;
      foreach (var tab in tabs)
      {
        var which = tab;
        var button = StationMenu.Button(part, Text.Pack(places[tab]), true, () => ShowTab(which));
        button.name = places[tab] + " tab";
        button.sizeDelta = new Vector2(width, 40);
        button.anchoredPosition = new Vector2(x, TabsY);
        x += width + 10;
        tabButtons[tab] = button.GetComponent<UnityEngine.UI.Button>();
        controls.Add(tabButtons[tab]);
      }
    }

    if (Shown == PlayersTab)
    {
      DropCamera();
      BuildPlayers(part, vehicle.GetZDO());
    }
    else if (Shown == UpgradesTab)
    {
      // Lines, not a picture.
      DropCamera();
      BuildUpgrades(part);
      controls.AddRange(tierSlots.Select(t => t.button));
    }
    else
    {
      MakeCamera();

      // The vehicle seen through its own camera.
      picture = StationMenu.Box(part, "picture", new Vector2(PictureWidth, PictureHeight), Color.white);
      picture.anchoredPosition = new Vector2(0, PictureY);
      // A GameObject holds only one Graphic, so the Image must be gone at once rather than at the
      // end of the frame, or the RawImage could not be added.
      Object.DestroyImmediate(picture.GetComponent<Image>());

      var image = picture.gameObject.AddComponent<RawImage>();
      image.texture = texture;
      image.raycastTarget = false;

      // One slot per lantern spot, in index order.
      foreach (var torch in vehicle.GetComponentsInChildren<RailTorch>(true).OrderBy(t => t.m_index))
        slots.Add(MakeSlot(part, torch));
      controls.AddRange(slots.Select(s => s.button));
    }

    controls.Add(right.GetComponent<UnityEngine.UI.Button>());

    // Messages for the player.
    note = StationMenu.Label(part, "", 22, new Vector2(0, -Height / 2 + 105), new Vector2(Width - 60, 30), TextAlignmentOptions.Center, new Color(1, 0.75f, 0.3f));
    AddClose(part);
    // The pad starts on the first pressable tier or the first slot. The players tab has none, so
    // it starts at index 0, the previous arrow.
    var first = Shown == UpgradesTab ? tierSlots.FirstOrDefault(t => t.button.interactable)?.button
              : Shown == PlayersTab ? null : slots.FirstOrDefault()?.button;
    selected = first != null ? controls.IndexOf(first) : 0;
    Follow();
    Refresh();
    Highlight();
  }

  // The close button, always last among the controls.
  static void AddClose(RectTransform part)
  {
    var close = StationMenu.Button(part, Text.Pack("menu_close"), true, () => Close(false));
    close.name = "close";
    close.anchoredPosition = new Vector2(0, -Height / 2 + 40);
    controls.Add(close.GetComponent<UnityEngine.UI.Button>());
  }

  // The parts a vehicle may have changed, in the order the tabs are drawn.
  static int[] Tabs(ZNetView vehicle)
  {
    // Only a locomotive has more than lights.
    if (!vehicle || Utils.GetPrefabName(vehicle.gameObject) != "bf_locomotive") return new[] { LightsTab };
    var tabs = new List<int> { LightsTab };
    if (Settings.Upgrades) tabs.Add(UpgradesTab);
    if (Settings.TrainOwners) tabs.Add(PlayersTab);
    return tabs.ToArray();
  }

  // The tab on show, falling back to lights when it is not available.
  static int Shown => vehicles.Count > 0 && Tabs(vehicles[current]).Contains(shownTab) ? shownTab : LightsTab;

  // Switches tab, keeping the pad on the same tab button.
  static void ShowTab(int tab)
  {
    shownTab = tab;
    RailPlugin.Log.LogInfo("rail workshop: the tab " + new[] { "lights", "upgrades", "players" }[tab] + " shows");
    Build();

    // The same button, wherever the new tab put it.
    var again = controls.FindIndex(c => c && c == tabButtons[tab]);
    selected = again >= 0 ? again : 0;
    Highlight();
  }

  // Someone else's train: says whose, and changes nothing.
  static bool Refused(ZNetView vehicle)
  {
    var train = vehicle && vehicle.IsValid() ? Owners.TrainOf(vehicle.GetZDO()) : null;
    // A vehicle with no train of record is never refused.
    if (train == null || Owners.MayHere(train)) return false;
    Say(Text.Pack("msg_owned", ("owner", Owners.OwnerName(train))));
    RailPlugin.Log.LogInfo("rail workshop: refused, the train belongs to " + Owners.OwnerName(train));
    return true;
  }

  // Who owns the train, and the players who may use it.
  static void BuildPlayers(RectTransform part, ZDO loco)
  {
    shownList = loco.GetString("bf_allowed");
    float top = PictureY + PictureHeight / 2;
    StationMenu.Label(part, Text.Pack("workshop_owner", ("owner", Owners.OwnerName(loco))), 24,
                    new Vector2(0, top - 20), new Vector2(PictureWidth, 32), TextAlignmentOptions.Left, Color.white);

    // Only the owner may change the list.
    bool own = Owners.OwnsHere(loco);
    var allowed = Owners.Allowed(loco);

    // Allowed players can be taken off; other players online can be let in.
    var rows = new List<(string text, System.Action press)>();
    foreach (var (who, name) in allowed)
    {
      var remove = who;
      rows.Add((Text.Pack("workshop_take_off", ("name", name)), () => Owners.Ask(loco.m_uid, remove, false)));
    }

    string host = loco.GetString("bf_owner_name");
    foreach (var player in ZNet.instance.GetPlayerList())
    {
      if (player.m_characterID.UserID == ZDOMan.GetSessionID() || player.m_name == host) continue;
      if (allowed.Any(a => a.Item2 == player.m_name)) continue;
      long peer = player.m_characterID.UserID;
      rows.Add((Text.Pack("workshop_allow", ("name", player.m_name)), () => Owners.Ask(loco.m_uid, peer, true)));
    }

    // A scrolling list, so long lists stay in the window.
    playerWindow = 8 * PlayerStep;
    // The content is never shorter than the window. 12 rows give 600 against a 400 window.
    var height = Mathf.Max(playerWindow, rows.Count * 50f);
    playerList = StationMenu.ScrollList(part, new Vector2(0, 75), PictureWidth, playerWindow, height, PlayerStep);
    if (rows.Count == 0)
      StationMenu.Label(playerList, Text.Pack("workshop_no_players"), 22, new Vector2(0, -25), new Vector2(760, 30), TextAlignmentOptions.Center, Grey);
    for (var i = 0; i < rows.Count; i++)
    {
      var (text, press) = rows[i];
      var button = StationMenu.Button(playerList, text, own, () =>
      {
        press();
        RailPlugin.Log.LogInfo($"rail workshop: asked the server, {Text.English(text)}");
      });
      button.name = $"player {i}";
      button.sizeDelta = new Vector2(760, PlayerRow);
      button.anchorMin = button.anchorMax = new Vector2(0.5f, 1);
      button.anchoredPosition = new Vector2(0, -25 - i * PlayerStep);
      if (own) controls.Add(button.GetComponent<UnityEngine.UI.Button>());
    }

    if (!own)
    {
      // Others can only read the list.
      StationMenu.Label(part, Text.Pack("workshop_not_owner"), 20,
                        new Vector2(0, 75 - playerWindow / 2 - 20), new Vector2(PictureWidth, 28), TextAlignmentOptions.Center, Grey);
    }
  }

  // Keeps the selected row on-screen when using right stick to move thru long player lists.
  static void FollowPlayer()
  {
    if (!playerList || selected < 0 || selected >= controls.Count || !controls[selected] || !controls[selected].transform.IsChildOf(playerList)) return;
    // Anchored y is -25 - i * 50, so this is the row's distance from the list top: row 9 gives
    // 450.
    float row = -((RectTransform)controls[selected].transform).anchoredPosition.y - 25;
    float top = playerList.anchoredPosition.y;
    top = Mathf.Min(top, row);
    // Scrolls just enough for the row to fit. Row 450 needs the top at least 450 + 50 - 400 = 100.
    // The clamp below keeps the top within the content.
    top = Mathf.Max(top, row + PlayerStep - playerWindow);
    playerList.anchoredPosition = new Vector2(0, Mathf.Clamp(top, 0, Mathf.Max(0, playerList.sizeDelta.y - playerWindow)));
  }

  // One row per upgrade kind, with its three tiers.
  static void BuildUpgrades(RectTransform part)
  {
    float top = PictureY + PictureHeight / 2;
    for (var i = 0; i < Upgrades.Kinds.Length; i++)
    {
      var kind = Upgrades.Kinds[i];
      var at = top - 39 - i * (RowHeight + RowGap);
      var row = StationMenu.Box(part, "row " + kind, new Vector2(PictureWidth, RowHeight), SlotColor);
      row.anchoredPosition = new Vector2(0, at);
      row.GetComponent<Image>().raycastTarget = false;
      StationMenu.Label(row, Upgrades.Name(kind), 24, new Vector2(-240, 14), new Vector2(290, TierIcon), TextAlignmentOptions.Left, Color.white);
      var line = new UpgradeRow { kind = kind };
      line.effect = StationMenu.Label(row, "", 18, new Vector2(-240, -16), new Vector2(290, 26), TextAlignmentOptions.Left, Grey);
      upgradeRows.Add(line);

      // Tiers from left to right.
      for (var tier = 1; tier <= 3; tier++)
        tierSlots.Add(MakeTier(row, kind, tier, 305 - (3 - tier) * 160));
    }
    RefreshUpgrades();
  }

  // A tier button with its name and price.
  static TierSlot MakeTier(RectTransform row, string kind, int tier, float x)
  {
    var slot = new TierSlot { kind = kind, tier = tier };
    var box = StationMenu.Box(row, $"{kind} {tier}", new Vector2(TierWidth, TierHeight), ButtonColor);
    box.anchoredPosition = new Vector2(x, 0);
    slot.back = box.GetComponent<Image>();
    slot.button = box.gameObject.AddComponent<UnityEngine.UI.Button>();
    slot.button.navigation = new Navigation { mode = Navigation.Mode.None };
    slot.button.onClick.AddListener(() => PressTier(slot));

    StationMenu.Label(box, Text.Get("workshop_tier", ("tier", tier), ("what", Upgrades.Short(kind, tier))), 18, new Vector2(0, 16), new Vector2(TierWidth - 10, 24), TextAlignmentOptions.Center, Color.white);

    // Each material with the amount it costs.
    var cost = Upgrades.Price(kind, tier);
    // Centres the icons 64 apart. Two materials start at -64 + 15 = -49, then 15. Each amount sits
    // 29 right of its icon.
    var x2 = -(cost.Length * 64) / 2 + 15;
    var player = Player.m_localPlayer;
    // When Lights.Free holds, every amount shows white.
    bool free = player && Lights.Free(player);
    foreach (var need in cost)
    {
      var frame = StationMenu.Box(box, "material", new Vector2(TierIcon, TierIcon), Color.white);
      frame.anchoredPosition = new Vector2(x2, -14);
      var icon = frame.GetComponent<Image>();
      icon.sprite = need.m_resItem.m_itemData.GetIcon();
      icon.preserveAspect = true;
      icon.raycastTarget = false;
      int have = player ? player.GetInventory().CountItems(need.m_resItem.m_itemData.m_shared.m_name) : 0;
      StationMenu.Label(box, need.m_amount.ToString(), 18, new Vector2(x2 + 15 + 14, -14), new Vector2(32, 24),
        TextAlignmentOptions.Left, free || have >= need.m_amount ? Color.white : Short);
      x2 += 64;
    }
    return slot;
  }

  // Puts in the next tier, or takes out the top one and gives its price back.
  static void PressTier(TierSlot slot)
  {
    if (vehicles.Count == 0 || slot == null) return;
    var vehicle = vehicles[current];
    var player = Player.m_localPlayer;
    // && binds tighter than ||, so a press is dropped only while a request is pending, its 3
    // seconds are not up, and the tier has not yet reached the requested value. Once the tier
    // arrives or the time runs out, presses go through again.
    if (!player || !vehicle || !vehicle.IsValid() || slot.waitFor >= 0 && Time.time < slot.waitUntil && Upgrades.Tier(vehicle.GetZDO(), slot.kind) != slot.waitFor) return;
    if (Refused(vehicle)) return;
    if (Moving(vehicle))
    {
      Say(Text.Pack("msg_uncouple_moving"));
      return;
    }
    int tier = Upgrades.Tier(vehicle.GetZDO(), slot.kind);
    var price = Upgrades.Price(slot.kind, slot.tier);
    var name = Upgrades.Name(slot.kind);
    // Any other tier does nothing here. The refund below returns the price of the tier being taken
    // out.
    if (slot.tier == tier + 1)
    {
      var lacks = Lights.Lacks(player, price);
      if (lacks != null)
      {
        Say(Text.Pack("workshop_lacks", ("what", lacks)));
        return;
      }
      Lights.Pay(player, price);
      AskTier(vehicle, slot, slot.tier);
      Say(Text.Pack("workshop_tier_up", ("what", name), ("tier", slot.tier)));
      RailPlugin.Log.LogInfo($"rail workshop: {slot.kind} tier {slot.tier} put in");
      return;
    }
    if (slot.tier == tier)
    {
      Lights.GiveBack(player, price);
      AskTier(vehicle, slot, slot.tier - 1);
      Say(Text.Pack("workshop_tier_down", ("what", name), ("tier", slot.tier)));
      RailPlugin.Log.LogInfo($"rail workshop: {slot.kind} tier {slot.tier} taken out");
    }
  }

  // Asks for the new tier, and waits a moment for it to arrive.
  static void AskTier(ZNetView vehicle, TierSlot slot, int tier)
  {
    slot.waitFor = tier;
    slot.waitUntil = Time.time + 3;
    Upgrades.Ask(vehicle, slot.kind, tier);
  }

  // The effect of each upgrade, and which tiers can be pressed.
  static void RefreshUpgrades()
  {
    if (vehicles.Count == 0 || !vehicles[current] || !vehicles[current].IsValid()) return;
    var zdo = vehicles[current].GetZDO();
    bool rolling = Moving(vehicles[current]);
    bool pad = ZInput.IsGamepadActive();
    foreach (var row in upgradeRows)
    {
      int tier = Upgrades.Tier(zdo, row.kind);
      // The effect text is rewritten only when the tier changes.
      if (row.shown != tier)
      {
        row.shown = tier;
        row.effect.text = Upgrades.Effect(row.kind, tier);
      }
    }
    foreach (var slot in tierSlots)
    {
      int tier = Upgrades.Tier(zdo, slot.kind);
      // Only the top tier (to take out) and the next (to buy) can be pressed, and none while
      // rolling. At tier 2 those are tiers 2 and 3. At tier 0 only tier 1 can be pressed.
      slot.button.interactable = !rolling && (slot.tier == tier || slot.tier == tier + 1);
      bool taking = pad && selected >= 0 && selected < controls.Count && controls[selected] == slot.button;
      // Order matters: the pad's button first, then tiers already in, then the next tier, and any
      // other tier is locked.
      slot.back.color = taking ? ButtonSelected : slot.tier <= tier ? SlotPicked : slot.tier == tier + 1 ? ButtonColor : Locked;
    }
  }

  // One lantern spot over the picture: its light, or a plus where none is.
  static Slot MakeSlot(RectTransform part, RailTorch torch)
  {
    var slot = new Slot { torch = torch, rect = StationMenu.Box(part, $"slot{torch.m_index}", new Vector2(SlotSize, SlotSize), SlotColor) };
    slot.back = slot.rect.GetComponent<Image>();
    slot.button = slot.rect.gameObject.AddComponent<UnityEngine.UI.Button>();
    slot.button.navigation = new Navigation { mode = Navigation.Mode.None };
    // Taken before the slot is added, so it is the slot's own index in slots.
    int index = slots.Count;
    slot.button.onClick.AddListener(() => Press(index));
    var icon = StationMenu.Box(slot.rect, "icon", new Vector2(70, 70), Color.white);
    slot.icon = icon.GetComponent<Image>();
    slot.icon.preserveAspect = true;
    slot.icon.raycastTarget = false;
    slot.empty = StationMenu.Label(slot.rect, "+", 44, Vector2.zero, new Vector2(SlotSize, SlotSize), TextAlignmentOptions.Center, Grey);
    var plate = StationMenu.Box(slot.rect, "plate", new Vector2(TierWidth, 28), new Color(0.05f, 0.04f, 0.03f, 0.85f));
    plate.anchoredPosition = new Vector2(0, -59);
    plate.GetComponent<Image>().raycastTarget = false;
    slot.caption = StationMenu.Label(plate, "", 20, Vector2.zero, new Vector2(140, 26), TextAlignmentOptions.Center, Color.white);
    return slot;
  }

  // The vehicle's name, with the train's name for a locomotive.
  static string NameOf(ZNetView vehicle)
  {
    var prefab = Utils.GetPrefabName(vehicle.gameObject);
    // Falls back to the wagon's name when the prefab has no spec.
    var what = Text.Get("piece_" + (Pieces.SpecOf(prefab)?.model ?? "wagon"));
    var zdo = vehicle.GetZDO();
    if (prefab == "bf_locomotive")
      return Text.Pack("workshop_loco", ("what", what), ("train", TrainName.Packed(zdo)));
    return what;
  }

  // Shows the previous or next vehicle, keeping the pad on the arrow pressed.
  static void Step(int step)
  {
    if (vehicles.Count < 2) return;
    // Adding the count keeps the left operand non-negative, so stepping back from 0 of 4 wraps to
    // 3.
    current = (current + step + vehicles.Count) % vehicles.Count;
    RailPlugin.Log.LogInfo($"rail workshop: shows {Utils.GetPrefabName(vehicles[current].gameObject)} {vehicles[current].GetZDO().m_uid}, {current + 1} of {vehicles.Count}");
    Build();
    var again = controls.FindIndex(c => c && c.name == (step < 0 ? "previous" : "next"));
    selected = again >= 0 ? again : 0;
    Highlight();
  }

  // The locomotive a vehicle belongs to, among those shown.
  static ZDO TrainOf(ZNetView vehicle)
  {
    var zdo = vehicle.GetZDO();
    if (Utils.GetPrefabName(vehicle.gameObject) == "bf_locomotive") return zdo;
    // A wagon's locomotive is looked for only among the listed vehicles. A wagon whose locomotive
    // is out of reach has no train here and counts as standing.
    return vehicles.FirstOrDefault(v => Utils.GetPrefabName(v.gameObject) == "bf_locomotive" && Train.WagonIds(v.GetZDO()).Contains(zdo.m_uid))?.GetZDO();
  }

  // Whether the vehicle's train is underway.
  static bool Moving(ZNetView vehicle)
  {
    var train = TrainOf(vehicle);
    return train != null && Train.Rolling(train);
  }

  // -----------------------------------------------------------------
  // Putting a light in
  // -----------------------------------------------------------------

  // An empty spot opens the choices; a lit one gives its light back.
  static void Press(int index)
  {
    if (index < 0 || index >= slots.Count || vehicles.Count == 0) return;
    var slot = slots[index];
    var player = Player.m_localPlayer;
    if (!player || !slot.torch || Waiting(slot)) return;
    if (Refused(vehicles[current])) return;
    if (Moving(vehicles[current]))
    {
      Say(Text.Pack("msg_uncouple_moving"));
      return;
    }
    int kind = slot.torch.Kind;
    // A kind of 1 is the empty spot throughout this window. Pressing the picked spot again unpicks
    // it.
    if (kind == 1)
    {
      picked = picked == index ? -1 : index;
      ShowChoices();
      return;
    }
    Lights.GiveBack(player, kind);
    // Asks for kind 1, which empties the spot after its light has been refunded.
    Ask(slot, 1);
    Say(Text.Pack("workshop_took", ("what", Lights.Name(kind))));
    RailPlugin.Log.LogInfo($"rail workshop: {Lights.Name(kind)} taken off spot {slot.torch.m_index}");
  }

  // Puts the chosen light on the picked spot, paid from the player's inventory.
  static void PutOn(int kind)
  {
    if (picked < 0 || picked >= slots.Count) return;
    var slot = slots[picked];
    var player = Player.m_localPlayer;
    // Only an empty spot takes a new light.
    if (!player || !slot.torch || Waiting(slot) || slot.torch.Kind != 1) return;
    if (Refused(vehicles[current])) return;
    if (Moving(vehicles[current]))
    {
      Say(Text.Pack("msg_uncouple_moving"));
      return;
    }
    var lacks = Lights.Lacks(player, kind);
    if (lacks != null)
    {
      Say(Text.Pack("workshop_lacks", ("what", lacks)));
      return;
    }
    Lights.Pay(player, kind);
    Ask(slot, kind);
    Say(Text.Pack("workshop_put", ("what", Lights.Name(kind))));
    RailPlugin.Log.LogInfo($"rail workshop: {Lights.Name(kind)} put on spot {slot.torch.m_index}");
    picked = -1;
    ShowChoices();
    selected = Mathf.Max(0, controls.IndexOf(slot.button));
    Highlight();
  }

  // Asks for the new light, and waits a moment for it to arrive.
  static void Ask(Slot slot, int kind)
  {
    slot.waitFor = kind;
    slot.waitUntil = Time.time + 3;
    slot.torch.SetLight(kind);
  }

  /// <summary>
  /// Mirrors the tier check: -1 in waitFor means nothing was asked. Otherwise the spot stays locked
  /// until the light arrives or 3 seconds pass, so one press cannot be paid for twice.
  /// </summary>
  static bool Waiting(Slot slot) => slot.waitFor >= 0 && slot.torch.Kind != slot.waitFor && Time.time < slot.waitUntil;

  static void Say(string text)
  {
    if (note != null) note.text = Text.Show(text);
  }

  // The lights that can go on the picked spot, or none when nothing is picked.
  static void ShowChoices()
  {
    // The button under the pad is kept, since removing choices shifts indices.
    var before = selected >= 0 && selected < controls.Count ? controls[selected] : null;
    if (choices != null)
    {
      // Choice buttons leave controls before they are destroyed, so no index points at a dead
      // button.
      controls.RemoveAll(c => c == null || c.transform.IsChildOf(choices));
      Object.Destroy(choices.gameObject);
      choices = null;
    }
    if (picked >= 0)
    {
      var kinds = Lights.Vanilla.Select(v => v.Item1).Where(k => Lights.PieceOf(k) != null).ToArray();
      // At least one row even with no choices. Five choices give 2 rows, 2 * 96 + 10 = 202 high.
      int rows = Mathf.Max(1, Mathf.CeilToInt(kinds.Length / (float)ChoicesPerRow));
      float height = rows * ChoiceHeight + (rows - 1) * ChoiceGap;
      float top = PictureY - PictureHeight / 2 - 12;
      choices = StationMenu.Box(panel.Find("part"), "choices", new Vector2(920, height), Color.clear);
      choices.GetComponent<Image>().raycastTarget = false;
      choices.anchoredPosition = new Vector2(0, top - height / 2);

      // Before the close button.
      int at = controls.Count - 1;
      for (var i = 0; i < kinds.Length; i++)
      {
        int choice = kinds[i];
        int row = i / ChoicesPerRow;
        int column = i % ChoicesPerRow;
        // Cards in the last row are centred on their own. Two cards span 2 * 296 + 10 = 602.
        int inRow = Mathf.Min(ChoicesPerRow, kinds.Length - row * ChoicesPerRow);
        float width = inRow * ChoiceWidth + (inRow - 1) * ChoiceGap;
        var card = Choice(choices, choice, () => PutOn(choice));
        card.anchoredPosition = new Vector2(-width / 2 + ChoiceWidth / 2 + column * (ChoiceWidth + ChoiceGap),
                                            height / 2 - ChoiceHeight / 2 - row * (ChoiceHeight + ChoiceGap));
        controls.Insert(at++, card.GetComponent<UnityEngine.UI.Button>());
      }
      // The pad jumps to the first choice, or to 0 when there are none.
      selected = Mathf.Max(0, controls.FindIndex(c => c != null && c.transform.IsChildOf(choices)));
    }
    else if (before != null && controls.Contains(before))
      selected = controls.IndexOf(before);
    else
      selected = Mathf.Clamp(selected, 0, controls.Count - 1);
    Highlight();
  }

  // A light that can be put on the picked spot, with its cost.
  static RectTransform Choice(RectTransform parent, int kind, UnityEngine.Events.UnityAction click)
  {
    var name = Lights.Vanilla.First(v => v.Item1 == kind).Item3;
    var card = StationMenu.Box(parent, name, new Vector2(ChoiceWidth, ChoiceHeight), ButtonColor);
    var button = card.gameObject.AddComponent<UnityEngine.UI.Button>();
    button.navigation = new Navigation { mode = Navigation.Mode.None };
    button.onClick.AddListener(click);

    // The light's icon on the left, its name and cost beside it.
    const float material = SlotSize;
    var frame = StationMenu.Box(card, "frame", new Vector2(material, material), MaterialBack);
    frame.anchoredPosition = new Vector2(-ChoiceWidth / 2 + 10 + material / 2, 0);
    frame.GetComponent<Image>().raycastTarget = false;
    var icon = StationMenu.Box(frame, "icon", new Vector2(material - 10, material - 10), Color.white).GetComponent<Image>();
    icon.sprite = Lights.Icon(kind);
    icon.preserveAspect = true;
    icon.raycastTarget = false;

    // -148 + 10 + 84 + 10 = -44. The label is centred at 46, and the first material at -19.
    const float labelLeft = -ChoiceWidth / 2 + 10 + material + 10;
    const float labelWidth = 180;
    StationMenu.Label(card, Text.Pack("workshop_put_on", ("what", Lights.Name(kind))), 24, new Vector2(labelLeft + labelWidth / 2, 28),
                      new Vector2(labelWidth, 32), TextAlignmentOptions.Left, Color.white);

    // Amounts turn red where the player has too few.
    var player = Player.m_localPlayer;
    bool free = player && Lights.Free(player);
    var x = labelLeft + 25;
    foreach (var need in Lights.Cost(kind))
    {
      var frame2 = StationMenu.Box(card, "material", new Vector2(Material, Material), MaterialBack);
      frame2.anchoredPosition = new Vector2(x, -18);
      frame2.GetComponent<Image>().raycastTarget = false;

      // The item itself, with its amount where the player reads it.
      var item = StationMenu.Box(frame2, "item", new Vector2(Material - 8, Material - 8), Color.white);
      var icon2 = item.GetComponent<Image>();
      icon2.sprite = need.m_resItem.m_itemData.GetIcon();
      icon2.preserveAspect = true;
      icon2.raycastTarget = false;
      int have = player ? player.GetInventory().CountItems(need.m_resItem.m_itemData.m_shared.m_name) : 0;

      // The amount on a dark backing.
      var amount = StationMenu.Box(frame2, "amount", new Vector2(26, 22), new Color(0, 0, 0, 0.75f));
      amount.anchoredPosition = new Vector2(12, -14);
      amount.GetComponent<Image>().raycastTarget = false;
      StationMenu.Label(amount, need.m_amount.ToString(), 18, Vector2.zero, new Vector2(30, 30), TextAlignmentOptions.Center,
        free || have >= need.m_amount ? Color.white : Short);
      x += Material + 8;
    }
    return card;
  }

  // -----------------------------------------------------------------
  // The lanterns
  // -----------------------------------------------------------------

  // Keeps the shown tab in step with the world.
  static void Refresh()
  {
    if (vehicles.Count == 0) return;
    var vehicle = vehicles[current];

    // The vehicle is gone, so look again.
    if (!vehicle || !vehicle.IsValid())
    {
      FindVehicles();
      Build();
      return;
    }
    Follow();
    if (Shown == UpgradesTab)
    {
      RefreshUpgrades();
      return;
    }

    if (Shown == PlayersTab)
    {
      // The list changed, so it is drawn again.
      if (vehicle.GetZDO().GetString("bf_allowed") != shownList) { int keep = selected; Build(); selected = Mathf.Clamp(keep, 0, controls.Count - 1); Highlight(); }
      return;
    }

    // A moving train cannot be changed.
    bool rolling = Moving(vehicle);
    bool pad = ZInput.IsGamepadActive();
    foreach (var slot in slots)
    {
      if (!slot.torch) continue;
      Vector3 shown;
      if (!camera)
        shown = new Vector3(0.5f, 0.5f, 1);
      else shown = camera.WorldToViewportPoint(slot.torch.transform.position + slot.torch.transform.up * 0.6f);

      // Kept inside the picture, even for a lantern out of view.
      float x = Mathf.Clamp((shown.x - 0.5f) * PictureWidth, -(PictureWidth - SlotSize) / 2, (PictureWidth - SlotSize) / 2);
      // Same for height: ±183 around the picture's centre, then shifted up by PictureY. Viewport y
      // 0.5 lands at 100.
      float y = Mathf.Clamp((shown.y - 0.5f) * PictureHeight, -(PictureHeight - SlotSize) / 2, (PictureHeight - SlotSize) / 2) + PictureY;
      slot.rect.anchoredPosition = new Vector2(x, y);
      int kind = slot.torch.Kind;
      var sprite = Lights.Icon(kind);
      slot.icon.sprite = sprite;
      slot.icon.enabled = sprite != null;
      slot.empty.gameObject.SetActive(kind == 1);

      // The caption changes only with the light.
      if (slot.shown != kind)
      {
        slot.shown = kind;
        var what = kind == 1 ? Text.Get("workshop_empty") : Lights.Name(kind);
        slot.caption.text = Text.Get("workshop_slot", ("index", slot.torch.m_index + 1), ("what", what));
      }

      bool taking = pad && selected >= 0 && selected < controls.Count && controls[selected] == slot.button;
      // The picked spot stays lit while its choices are open.
      slot.back.color = taking || slots.IndexOf(slot) == picked ? SlotPicked : SlotColor;
      // Disabled slots are skipped by Move, so the pad passes over them while the train rolls.
      slot.button.interactable = !rolling;
    }
  }

  // A camera drawing the vehicle into the picture's texture.
  static void MakeCamera()
  {
    if (!camera)
    {
      // Starts from the main camera's settings.
      var main = Utils.GetMainCamera();
      var go = new GameObject("BelvodexWorkshopCamera");
      Object.DontDestroyOnLoad(go);
      camera = go.AddComponent<Camera>();
      if (main != null) camera.CopyFrom(main);

      // A narrower view, close in.
      camera.fieldOfView = 40;
      camera.nearClipPlane = 0.1f;
      camera.farClipPlane = 300;

      // Drawn before the main camera.
      camera.depth = -10;
    }
    if (!texture)
    {
      // Same size as the picture, with a 24-bit depth buffer.
      texture = new RenderTexture(Mathf.RoundToInt(PictureWidth), Mathf.RoundToInt(PictureHeight), 24);
      texture.Create();
    }
    camera.targetTexture = texture;
    camera.enabled = true;
  }

  // Lets go of the camera and its texture when no picture is shown.
  static void DropCamera()
  {
    if (camera)
    {
      camera.targetTexture = null;
      Object.Destroy(camera.gameObject);
      camera = null;
    }
    if (texture)
    {
      texture.Release();
      Object.Destroy(texture);
      texture = null;
    }
  }

  // Points the camera at the vehicle, from the side its lanterns are on.
  static void Follow()
  {
    if (camera == null || vehicles.Count == 0 || vehicles[current] == null) return;
    var body = vehicles[current].transform;
    var middle = body.position + Vector3.up * 1.7f;

    // The side the lanterns are on.
    var lean = Vector3.ProjectOnPlane((slots.Count > 0
      ? slots.Where(s => s.torch).Aggregate(Vector3.zero, (sum, s) => sum + s.torch.transform.position) / Mathf.Max(1, slots.Count(s => s.torch))
      : middle) - body.position, Vector3.up);

    // Without one, look from behind.
    var at = lean.sqrMagnitude > 0.04f ? lean.normalized : -body.forward;
    var side = Vector3.Cross(Vector3.up, at).normalized;
    var look = middle + at * 1.2f;

    // Above and to the side, looking down onto it.
    camera.transform.position = look + at * 4.6f + side * 1.6f + Vector3.up * 2.2f;
    camera.transform.rotation = Quaternion.LookRotation(look - camera.transform.position, Vector3.up);
  }

  // Closes the window and gives the cursor back.
  public static void Close(bool byKey)
  {
    if (root == null) return;
    // The canvas is hidden before root is destroyed.
    Vr.Hide(canvas);
    Object.Destroy(root);
    root = null;
    canvas = null;
    panel = null;
    slots.Clear();
    controls.Clear();
    tierSlots.Clear();
    upgradeRows.Clear();
    vehicles.Clear();
    DropCamera();
    StationMenu.Closed(byKey);
    StationMenu.CaptureCursor();
  }

  // Colours the plain buttons: locked, under the pad, the shown tab, or normal.
  static void Highlight()
  {
    bool pad = ZInput.IsGamepadActive();
    for (var i = 0; i < controls.Count; i++)
    {
      var button = controls[i];
      // Slots and tier buttons are coloured by Refresh and RefreshUpgrades.
      if (button == null || slots.Any(s => s.button == button) || tierSlots.Any(t => t.button == button))
        continue;
      var chosen = button == tabButtons[Shown];
      button.GetComponent<Image>().color = !button.interactable ? Locked : pad && i == selected ? ButtonSelected : chosen ? TabPicked : ButtonColor;
    }
  }

  // How far a vehicle is from the workshop.
  internal static float DistanceToWorkshop(ZNetView v) => Vector3.Distance(v.transform.position, workshop);

  // Moves the pad to the next usable control.
  static void Move(int step)
  {
    if (controls.Count == 0) return;
    // Stops at either end without wrapping. When nothing usable lies that way, selected stays put.
    for (var i = selected + step; i >= 0 && i < controls.Count; i += step)
    {
      if (controls[i] == null || !controls[i].interactable)
        continue;
      selected = i;
      break;
    }
    RailPlugin.Log.LogInfo($"rail workshop: the pad is on {controls[selected]?.name}, {selected + 1} of {controls.Count}");
    FollowPlayer();
    Highlight();
  }

  // A tier button of one upgrade.
  class TierSlot
  {
    public string kind;
    public int tier;
    public UnityEngine.UI.Button button;
    public Image back;
    public float waitUntil;
    public int waitFor = -1;
  }

  // An upgrade row and its effect text.
  class UpgradeRow
  {
    public string kind;
    public TextMeshProUGUI effect;
    public int shown = -1;
  }

  /// <summary>
  /// waitFor -1 means nothing asked. shown -1 forces the first caption.
  /// </summary>
  class Slot
  {
    public RailTorch torch;
    public RectTransform rect;
    public UnityEngine.UI.Button button;
    public Image back;
    public Image icon;
    public TextMeshProUGUI empty;
    public TextMeshProUGUI caption;
    public float waitUntil;
    public int shown = -1;
    public int waitFor = -1;
  }

  /// <summary>
  /// Lives on root, so it stops when the window is destroyed.
  /// </summary>
  class Keys : MonoBehaviour
  {
    void Update()
    {
      // Closes when the player dies, is gone, or walks more than 10 m beyond the workshop's reach.
      if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Vector3.Distance(Player.m_localPlayer.transform.position, workshop) > Settings.WorkshopReach + 10)
      {
        Close(false);
        return;
      }

      // Escape or the pad's back button closes.
      if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu"))
      {
        Close(true);
        return;
      }
      if (ZInput.GetButtonDown("JoyLStickRight") || ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown"))
      {
        Move(1);
        return;
      }
      if (ZInput.GetButtonDown("JoyLStickLeft") || ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp"))
      {
        Move(-1);
        return;
      }
      // Presses only an enabled button, and never in the frame the window opened.
      if (ZInput.GetButtonDown("JoyButtonA") && openedAt != Time.frameCount && selected >= 0 && selected < controls.Count && controls[selected] != null && controls[selected].interactable)
      {
        controls[selected].onClick.Invoke();
        return;
      }
      Highlight();
    }

    void LateUpdate()
    {
      // Refreshed after Update each frame, so slot places follow the moving picture.
      if (IsOpen) Refresh();
    }
  }
}
