/*
 * Harmony patches on Player.HaveRequirements and Hud.SetupPieceInfo rewrite a track piece's
 * resource array before the game checks or draws it, splitting the wood part between Wood and
 * RoundLog by what the local player holds. Holdings are the backpack, plus the chests of one
 * container mod when reflection finds it on first use. TryPlacePiece leaves the piece being placed
 * in a static field, so the SetCreator postfix can write the paid amounts into the new piece's
 * ZDO. DropResources then rebuilds m_resources from those keys before the drop. Failures inside
 * the patches are caught and logged once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Belvodex
{
  // Track pays its wood cost in wood and makes up what is missing with core wood. What a
  // placement paid is kept on the piece, and the piece gives that back when it is removed.
  public static class Timber
  {
    /// <summary>
    /// Swallows any exception so a failing patch never stops the game's own method. Only the first
    /// failure is logged, since warned is never reset.
    /// </summary>
    private static void Safely(Action work)
    {
      try
      {
        work();
      }
      catch (Exception error)
      {
        if (!warned)
        {
          warned = true;
          RailPlugin.Log.LogWarning($"rail: the core wood rule of track failed, said only once: {error}");
        }
      }
    }

    private static bool IsTrack(Piece piece)
    {
      // Track is any piece with a RailTrack component.
      return piece != null && piece.GetComponent<RailTrack>() != null;
    }

    private static bool Is(Piece.Requirement need, string item)
    {
      // Compares the prefab object name, such as "Wood", not the localized item name.
      return need.m_resItem != null && need.m_resItem.name == item;
    }

    private static int Amount(Piece piece, string item)
    {
      // Sums duplicate entries and gives 0 when the item is absent.
      return piece.m_resources.Where(need => Is(need, item)).Sum(need => need.m_amount);
    }

    /// <summary>
    /// Keeps the total of Wood plus RoundLog the same while making core of it RoundLog. For
    /// example, a cost of 6 Wood with core 2 becomes 4 Wood and 2 RoundLog, and the other
    /// requirements follow.
    /// </summary>
    private static void Split(Piece piece, int core)
    {
      ItemDrop wood = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(Wood)?.GetComponent<ItemDrop>();
      ItemDrop coreWood = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(CoreWood)?.GetComponent<ItemDrop>();
      if (wood == null || coreWood == null)
      {
        return;
      }
      int cost = Amount(piece, Wood) + Amount(piece, CoreWood);

      // Core is clamped to the range 0 to cost. For example, core 9 against a cost of 6 becomes 6,
      // so the whole cost is RoundLog.
      core = Mathf.Clamp(core, 0, cost);
      // Leaves the array alone when it already has this split.
      if (Amount(piece, CoreWood) == core)
      {
        return;
      }

      var list = new List<Piece.Requirement>();
      if (cost - core > 0)
      {
        list.Add(new Piece.Requirement { m_resItem = wood, m_amount = cost - core, m_recover = true });
      }
      if (core > 0)
      {
        list.Add(new Piece.Requirement { m_resItem = coreWood, m_amount = core, m_recover = true });
      }
      // Puts the wood entries first and keeps the other requirements in their old order after
      // them.
      list.AddRange(piece.m_resources.Where(need => !Is(need, Wood) && !Is(need, CoreWood)));

      piece.m_resources = list.ToArray();
    }

    /// <summary>
    /// Plain wood is used first, and core wood covers the shortfall as far as the player has it.
    /// For example, a need of 6 with 4 Wood and 1 RoundLog gives core 1, so the cost becomes 5 Wood
    /// and 1 RoundLog. With 6 or more Wood, the whole cost is Wood.
    /// </summary>
    private static void Fit(Player player, Piece piece)
    {
      int need = Amount(piece, Wood) + Amount(piece, CoreWood);
      int wood = Have(player, Wood);

      Split(piece, wood >= need ? 0 : Mathf.Min(need - wood, Have(player, CoreWood)));
    }

    // what the player has of an item, counting what the container mods say they may take as well
    internal static int Have(Player player, string item)
    {
      ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
      if (drop == null)
      {
        return 0;
      }
      string name = drop.m_itemData.m_shared.m_name;
      // Counts by the item's shared name across the backpack.
      int total = player.GetInventory().CountItems(name, -1, true);

      // The reflection lookup runs only on the first call. Any type or member it does not find
      // stays null.
      if (!looked)
      {
        looked = true;
        Type boxesMisc = null, boxesPlugin = null, boxesContainer = null;
        Type drawersEngine = null, drawersConfig = null, drawersKeys = null, drawersStorage = null, drawersFeatures = null;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
          // The ?? keeps the first assembly that defines each type.
          mod = mod ?? assembly.GetType("CraftFromContainers.BepInExPlugin", false);
          boxes = boxes ?? assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes", false);
          boxesMisc = boxesMisc ?? assembly.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", false);
          boxesPlugin = boxesPlugin ?? assembly.GetType("AzuCraftyBoxes.AzuCraftyBoxesPlugin", false);
          boxesContainer = boxesContainer ?? assembly.GetType("AzuCraftyBoxes.IContainers.IContainer", false);
          drawersEngine = drawersEngine ?? assembly.GetType("CraftFromDrawersAndChests.Pull.PullEngine", false);
          drawersConfig = drawersConfig ?? assembly.GetType("CraftFromDrawersAndChests.PluginConfig", false);
          drawersKeys = drawersKeys ?? assembly.GetType("CraftFromDrawersAndChests.Patches.PullKeyPatches", false);
          drawersStorage = drawersStorage ?? assembly.GetType("CraftFromDrawersAndChests.Storage.IStorageSource", false);
          drawersFeatures = drawersFeatures ?? assembly.GetType("CraftFromDrawersAndChests.Logic.FeatureFlags", false);
        }
        if (drawersEngine != null && drawersConfig != null && drawersKeys != null
          && drawersStorage != null && drawersFeatures != null)
        {
          drawersCollect = AccessTools.Method(drawersEngine, "Collect");
          drawersOrigin = AccessTools.Method(drawersEngine, "OriginOf");
          drawersServes = AccessTools.Method(drawersEngine, "CanServeSynchronously");
          drawersFlags = AccessTools.Field(drawersConfig, "Flags");
          drawersAllowed = AccessTools.Method(drawersKeys, "AllowByKey");
          drawersValid = AccessTools.Property(drawersStorage, "IsValid");
          drawersCount = AccessTools.Method(drawersStorage, "Count");
          drawersLeaveOne = AccessTools.Property(drawersFeatures, "LeaveOne");
        }
        // The drawers mod counts only when all eight of its members were found.
        drawers = drawersCollect != null && drawersOrigin != null && drawersServes != null
          && drawersFlags != null && drawersAllowed != null && drawersValid != null
          && drawersCount != null && drawersLeaveOne != null;
        allowed = mod == null ? null : AccessTools.Method(mod, "AllowByKey");
        nearby = mod == null ? null : AccessTools.Method(mod, "GetNearbyContainers");
        if (boxes != null && boxesMisc != null && boxesPlugin != null && boxesContainer != null)
        {
          prevent = AccessTools.Method(boxesMisc, "ShouldPrevent");
          boxesNearby = AccessTools.Method(boxes, "GetNearbyContainers")?.MakeGenericMethod(typeof(Player));
          pulled = AccessTools.Method(boxes, "CanItemBePulled");
          keep = AccessTools.Method(boxes, "CheckAndDecrement");
          count = AccessTools.Method(boxesContainer, "ItemCount");
          boxName = AccessTools.Method(boxesContainer, "GetPrefabName");
          range = AccessTools.Field(boxesPlugin, "mRange");
        }
        bool boxesPossible = prevent != null && boxesNearby != null
          && pulled != null && keep != null && count != null && boxName != null && range != null;
        // Clearing boxes here means a later boxes != null check implies its full set of members.
        if (!boxesPossible)
        {
          boxes = null;
        }
        RailPlugin.Log.LogInfo(drawers
          ? $"rail: track and poles count the chests of CraftFromDrawersAndChests"
          : nearby != null && allowed != null
          ? $"rail: track and poles count the chests of Craft From Containers"
          : boxesPossible
          ? $"rail: track and poles count the chests of AzuCraftyBoxes"
          : $"rail: no Craft From Containers, AzuCraftyBoxes or CraftFromDrawersAndChests, only the backpack pays for track and poles");
      }
      int kept;
      // Only one source adds to the backpack, in this order: the drawers mod, then AzuCraftyBoxes,
      // then Craft From Containers.
      if (drawers)
      {
        try
        {
          kept = total + InDrawers(player, drop);
        }
        catch (Exception error)
        {
          if (!drawersWarned)
          {
            drawersWarned = true;
            RailPlugin.Log.LogWarning($"rail: the count of the chests of CraftFromDrawersAndChests failed, only the backpack pays for track and poles, said only once: {error}");
          }
          // A failure falls back to the backpack for this call. Since drawers stays true, every
          // later call tries the chests again.
          kept = total;
        }
      }
      else if (boxes != null)
      {
        try
        {
          kept = total + InBoxes(player, drop);
        }
        catch (Exception error)
        {
          if (!boxesWarned)
          {
            boxesWarned = true;
            RailPlugin.Log.LogWarning($"rail: the count of the chests of AzuCraftyBoxes failed, only the backpack pays for track and poles, said only once: {error}");
          }
          kept = total;
        }
      }
      else
      {
        // Craft From Containers counts only while its modEnabled setting is on and its AllowByKey
        // returns true.
        if (allowed == null || nearby == null || !Setting(mod, "modEnabled") || !(bool)allowed.Invoke(null, null))
        {
          return total;
        }
        // What stays in a chest for the allowance stays there, so only the surplus counts.
        int keep = Setting(mod, "leaveOne") ? 1 : 0;
        foreach (var box in (List<Container>)nearby.Invoke(null, new object[] { player.transform.position }))
        {
          if (box != null && box.GetInventory() != null)
          {
            // With leaveOne on, a chest holding 3 adds 2 and a chest holding 0 adds 0, not -1.
            total += Mathf.Max(0, box.GetInventory().CountItems(name, -1, true) - keep);
          }
        }
        return total;
      }
      return kept;
    }

    // the backpack alone
    internal static int InBackpack(Player player, string item)
    {
      ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
      if (drop == null)
      {
        return 0;
      }
      string name = drop.m_itemData.m_shared.m_name;
      return player.GetInventory().CountItems(name, -1, true);
    }

    // what track is paid out of, in words
    internal static string Source()
    {
      if (drawers)
      {
        try
        {
          // AllowByKey returning false means the drawers mod is off or held back by its key.
          return (bool)drawersAllowed.Invoke(null, null) ? "the backpack and the chests of CraftFromDrawersAndChests" : "CraftFromDrawersAndChests, which is off or whose key stops it";
        }
        catch (Exception)
        {
          return "the backpack only, the count of CraftFromDrawersAndChests failed";
        }
      }
      if (boxes != null)
      {
        try
        {
          // ShouldPrevent returning true means AzuCraftyBoxes pulls nothing.
          return (bool)prevent.Invoke(null, null) ? "AzuCraftyBoxes, which is off or whose pulling is off" : "the backpack and the chests of AzuCraftyBoxes";
        }
        catch (Exception)
        {
          return "the backpack only, the count of AzuCraftyBoxes failed";
        }
      }
      return allowed != null && nearby != null ? "the backpack and the chests of Craft From Containers, when it is on" : "the backpack only";
    }

    /// <summary>
    /// Walks the AzuCraftyBoxes containers within its configured range and skips any that
    /// CanItemBePulled rejects for this item. For each container holding some, it adds the count
    /// CheckAndDecrement returns, never below zero.
    /// </summary>
    private static int InBoxes(Player player, ItemDrop drop)
    {
      if ((bool)prevent.Invoke(null, null))
      {
        return 0;
      }
      // mRange is a config entry, so its Value is read by reflection.
      object radius = AccessTools.Property(range.GetValue(null).GetType(), "Value").GetValue(range.GetValue(null));
      string name = drop.gameObject.name;
      int total = 0;
      foreach (object box in (IEnumerable<object>)boxesNearby.Invoke(null, new object[] { player, radius }))
      {
        // CanItemBePulled gets the container's prefab name, the item's prefab object name and an
        // empty string, while ItemCount below takes the shared name.
        if (box == null || !(bool)pulled.Invoke(null, new object[] { (string)boxName.Invoke(box, null), name, "" }))
        {
          continue;
        }
        int stored = (int)count.Invoke(box, new object[] { drop.m_itemData.m_shared.m_name });
        if (stored > 0)
        {
          total += Mathf.Max(0, (int)keep.Invoke(null, new object[] { stored }));
        }
      }
      return total;
    }

    private static int InDrawers(Player player, ItemDrop drop)
    {
      // Returns 0 when the drawers config has no flags or AllowByKey refuses.
      object flags = drawersFlags.GetValue(null);
      if (flags == null || !(bool)drawersAllowed.Invoke(null, null))
      {
        return 0;
      }
      int leave = (bool)drawersLeaveOne.GetValue(flags) ? 1 : 0;
      object origin = drawersOrigin.Invoke(null, new object[] { player });
      object[] item = { drop.gameObject.name };
      int total = 0;
      // Sources come from Collect around the player's origin. A source counts only when it is
      // valid and can serve synchronously, and with LeaveOne on it gives one less, never below
      // zero.
      foreach (object candidate in (System.Collections.IEnumerable)drawersCollect.Invoke(null, new object[] { origin, flags }))
      {
        if (candidate == null || !(bool)drawersValid.GetValue(candidate) || !(bool)drawersServes.Invoke(null, new object[] { candidate }))
        {
          continue;
        }
        total += Mathf.Max(0, (int)drawersCount.Invoke(candidate, item) - leave);
      }
      return total;
    }

    // a switch of another mod, read off its config entry
    private static bool Setting(Type mod, string field)
    {
      // A missing field reads as off.
      object config = AccessTools.Field(mod, field)?.GetValue(null);
      return config != null && (bool)AccessTools.Property(config.GetType(), "Value").GetValue(config);
    }

    // puts what the placement paid on the piece, so the drop gives back that
    private static void Refund(Piece piece)
    {
      ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();

      ZDO zdo = piece.m_nview.GetZDO();
      // Priced pieces store their full paid list. A free placement stores "-", which PaidList
      // turns into an empty array, so nothing is given back.
      string items = zdo.GetString(PaidItems, "");
      if (items.Length > 0)
      {
        piece.m_resources = PaidList(items);
        return;
      }
      // When PaidKnown was never set, wood and stone come from the piece's spec, or are 0 without
      // one.
      Pieces.Spec spec = Pieces.SpecOf(Utils.GetPrefabName(piece.gameObject));
      bool known = zdo.GetBool(PaidKnown, false);
      int wood = known ? zdo.GetInt(PaidWood, 0) : spec != null ? spec.wood : 0;
      int stone = known ? zdo.GetInt(PaidStone, 0) : spec != null ? spec.stone : 0;
      // Core is capped at the wood total. For example, PaidWood 6 with Paid 2 gives back 4 Wood
      // and 2 RoundLog.
      int core = Mathf.Min(zdo.GetInt(Paid, 0), wood);

      var list = new List<Piece.Requirement>();
      // Amounts of zero and item prefabs that cannot be found are skipped.
      foreach ((string name, int amount) in new[] { (Wood, wood - core), (CoreWood, core), (Stone, stone) })
      {
        ItemDrop drop = Item(name);
        if (amount > 0 && drop != null)
        {
          list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
        }
      }
      ItemDrop chain = Item("Chain");
      // The -1 default tells an absent key from a stored 0, so a free placement that stored 0
      // chains gets none back rather than the spec's count.
      int chains = zdo.GetInt(PaidChains, -1);
      if (chains < 0)
      {
        chains = spec != null ? spec.chains : 0;
      }
      if (chains > 0 && chain != null)
      {
        list.Add(new Piece.Requirement { m_resItem = chain, m_amount = chains, m_recover = true });
      }
      piece.m_resources = list.ToArray();
    }

    // reads "Item amount, Item amount" back into requirements
    private static Piece.Requirement[] PaidList(string items)
    {
      var list = new List<Piece.Requirement>();
      foreach (string entry in items.Split(','))
      {
        // "Wood 4" splits into "Wood" and "4". Entries without exactly two parts, with an unknown
        // prefab, or with a non-positive amount are dropped. The drop check runs first, so
        // parts[1] is only read when two parts exist.
        string[] parts = entry.Trim().Split(' ');
        ItemDrop drop = parts.Length == 2 ? ObjectDB.instance.GetItemPrefab(parts[0])?.GetComponent<ItemDrop>() : null;
        if (drop != null && int.TryParse(parts[1], out int amount) && amount > 0)
        {
          list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
        }
      }
      return list.ToArray();
    }

    /// <summary>
    /// These ZDO keys are stable hashes of fixed names, so every client reads the same keys. Paid
    /// holds the core wood count.
    /// </summary>
    private static readonly int Paid = "bf_corewood".GetStableHashCode();
    private static readonly int PaidWood = "bf_paid_wood".GetStableHashCode();
    private static readonly int PaidStone = "bf_paid_stone".GetStableHashCode();
    private static readonly int PaidKnown = "bf_paid".GetStableHashCode();
    private static readonly int PaidChains = "bf_paid_chains".GetStableHashCode();
    private static readonly int PaidItems = "bf_paid_items".GetStableHashCode();

    /// <summary>
    /// Prefab object names. Core wood is the RoundLog prefab.
    /// </summary>
    private const string Wood = "Wood";
    private const string CoreWood = "RoundLog";
    private const string Stone = "Stone";

    /// <summary>
    /// Holds the track piece only while TryPlacePiece runs.
    /// </summary>
    private static Piece placing;
    private static bool warned;
    private static bool boxesWarned;
    private static bool looked;
    private static Type mod;
    private static MethodInfo allowed;
    private static MethodInfo nearby;
    private static Type boxes;
    private static MethodInfo prevent;
    private static MethodInfo boxesNearby;
    private static MethodInfo pulled;
    private static MethodInfo keep;
    private static MethodInfo count;
    private static MethodInfo boxName;
    private static FieldInfo range;

    private static bool drawers;
    private static bool drawersWarned;
    private static MethodInfo drawersCollect;
    private static MethodInfo drawersOrigin;
    private static MethodInfo drawersServes;
    private static FieldInfo drawersFlags;
    private static MethodInfo drawersAllowed;
    private static PropertyInfo drawersValid;
    private static MethodInfo drawersCount;
    private static PropertyInfo drawersLeaveOne;

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    private static class Check
    {
      private static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode)
      {
        // Only the local player's checks of track pieces are changed.
        if (__instance != Player.m_localPlayer || !IsTrack(piece) || ObjectDB.instance == null)
        {
          return;
        }
        Safely(() =>
        {
          // For the IsKnown query the cost goes back to all Wood before the game checks it.
          if (mode == Player.RequirementMode.IsKnown)
          {
            Split(piece, 0);
            return;
          }
          Fit(__instance, piece);
        });
      }
    }

    // Hud.SetupPieceInfo draws the cost it reads from the piece being built.
    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    private static class Shown
    {
      private static void Prefix(Piece piece)
      {
        if (Player.m_localPlayer != null && IsTrack(piece) && ObjectDB.instance != null)
        {
          Safely(() => Fit(Player.m_localPlayer, piece));
        }
      }
    }

    // remembers the track being placed, for SetCreator to read
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static class Place
    {
      /// <summary>
      /// The Finalizer clears the field even when TryPlacePiece throws, so a SetCreator outside a
      /// placement sees null.
      /// </summary>
      private static void Prefix(Piece piece) => placing = IsTrack(piece) ? piece : null;
      private static void Finalizer() => placing = null;
    }

    // keeps on the new piece what its placement paid
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class Remember
    {
      private static void Postfix(Piece __instance)
      {
        Player player = Player.m_localPlayer;
        if (placing == null || player == null || !IsTrack(__instance)
          || __instance.m_nview == null || !__instance.m_nview.IsValid())
        {
          return;
        }
        Safely(() =>
        {
          // A placement is free under the no-cost cheat or the piece's free-build global key. It
          // then stores zeros and "-".
          bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey());
          // The amounts come from placing, whose m_resources Fit last set, not from the new piece.
          int core = free ? 0 : Amount(placing, CoreWood);
          ZDO zdo = __instance.m_nview.GetZDO();

          zdo.Set(PaidKnown, true);
          if (Pieces.Priced(Utils.GetPrefabName(__instance.gameObject)))
          {
            zdo.Set(PaidItems, free ? "-" : string.Join(", ", placing.m_resources
              .Where(need => need.m_resItem != null && need.m_amount > 0)
              .Select(need => $"{need.m_resItem.name} {need.m_amount}")));
          }
          // PaidWood holds Wood plus core wood, the whole wood cost, and Refund takes core back
          // out of it. For example, 4 Wood and 2 RoundLog store PaidWood 6 and Paid 2.
          zdo.Set(PaidWood, free ? 0 : Amount(placing, Wood) + core, false);
          zdo.Set(PaidStone, free ? 0 : Amount(placing, Stone), false);
          zdo.Set(PaidChains, free ? 0 : Amount(placing, "Chain"), false);

          if (core > 0)
          {
            // Paid is written only when core is above zero, and an absent key reads as 0 in
            // Refund.
            __instance.m_nview.GetZDO().Set(Paid, core, false);
            RailPlugin.Log.LogInfo($"rail: {Utils.GetPrefabName(__instance.gameObject)} was paid with {Amount(placing, Wood)} wood and {core} core wood");
          }
        });
      }
    }

    // When track is removed it gives back what was paid for it, core wood included.
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    private static class GiveBack
    {
      /// <summary>
      /// A prefix, so m_resources is replaced before DropResources reads it.
      /// </summary>
      private static void Prefix(Piece __instance)
      {
        if (IsTrack(__instance) && __instance.m_nview != null && __instance.m_nview.IsValid() && ObjectDB.instance != null)
        {
          Safely(() => Refund(__instance));
        }
      }
    }
  }
}
