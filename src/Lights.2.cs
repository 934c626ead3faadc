/*
 * Each lamp spot on a wagon stores a kind number, and the kind maps to a vanilla torch piece
 * through Found, which every piece lookup here reads. A torch's price is that piece's own resource
 * list with empty entries removed. Lacks, Pay and GiveBack check, take or refund that price, and
 * do nothing for a player who builds for free. When a vehicle is torn down, a prefix rewrites its
 * resource list before the drop, so the drop reflects the torches in its spots and its upgrade
 * prices.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

// The lamp at each spot of a wagon is one of the vanilla ground torches, kind per spot saved on the wagon. A
// driver swaps a spot's torch, pays the materials the new torch costs and gets back what the old one was worth.
public static class Lights
{
    public const int Wood = 0;
    /// <summary>
    /// None is an empty spot. It has no Vanilla entry, so Valid has to accept it by name, PrefabOf
    /// gives null and Name gives an empty string.
    /// </summary>
    public const int None = 1;
    public const int Wisp = 2;
    public const int Iron = 3;
    public const int Green = 4;
    public const int Blue = 5;
    public const int Dvergr = 6;
    /// <summary>
    /// Kinds is the size of Found and the upper bound PieceOf checks, so any new kind must stay
    /// below it.
    /// </summary>
    public const int Kinds = 7;

    // (kind, vanilla piece prefab, name)
    public static readonly (int kind, string prefab, string name)[] Vanilla =
    {
		(Wood, "piece_groundtorch_wood", "light_wood"),
        (Wisp, "piece_groundtorch_mist", "light_wisp"),
        (Iron, "piece_groundtorch", "light_iron"),
        (Green, "piece_groundtorch_green", "light_green"),
        (Blue, "piece_groundtorch_blue", "light_blue"),
        (Dvergr, "piece_dvergr_lantern_pole", "light_dvergr"),
    };

    public const string WispPiece = "piece_groundtorch_mist";

    public static string Key(int index) { return "bf_light" + index; }
    /// <summary>
    /// A spot with nothing saved under its key counts as a wood torch.
    /// </summary>
    public static int Kind(ZDO zdo, int index) { return zdo.GetInt(Key(index), Wood); }

    public static bool Valid(int kind)
    {
        return kind == None || Vanilla.Any(v => v.kind == kind);
    }

    public static Piece PieceOf(int kind)
    {
        // An out-of-range kind yields null instead of an index error, and FireOf, Cost and Icon
        // then return their empty results.
        return kind >= 0 && kind < Kinds ? Found[kind] : null;
    }
    public static Piece WoodPiece { get { return Found[Wood]; } }
    public static Piece WispTorch { get { return Found[Wisp]; } }

    public static string PrefabOf(int kind)
    {
        // For an unknown kind, FirstOrDefault gives the default tuple, whose prefab is null.
        return Vanilla.FirstOrDefault(v => v.kind == kind).prefab;
    }

    public static Fireplace FireOf(int kind)
    {
        var piece = PieceOf(kind);
        return piece != null ? piece.GetComponent<Fireplace>() : null;
    }

    public static bool Burns(int kind)
    {
        var fire = FireOf(kind);
        // A torch only burns when its fireplace takes a fuel item and does not have infinite fuel.
        return fire != null && fire.m_fuelItem != null && !fire.m_infiniteFuel;
    }

    public static Piece.Requirement[] Cost(int kind)
    {
        var piece = PieceOf(kind);
        // Entries without an item or with a zero amount are removed here, so Lacks, Pay and
        // GiveBack can use m_resItem without null checks.
        return piece == null ? new Piece.Requirement[0]
            : piece.m_resources.Where(r => r.m_resItem != null && r.m_amount > 0).ToArray();
    }

    public static string Name(int kind)
    {
        var name = Vanilla.FirstOrDefault(v => v.kind == kind).name;
        return name != null ? Text.Get(name) : "";
    }

    public static Sprite Icon(int kind)
    {
        var piece = PieceOf(kind);
        return piece != null ? piece.m_icon : null;
    }

    public static bool Free(Player player)
    {
        return player.NoCostCheat()
            || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
    }

    // the first material that is short, with the amount needed, null when there is enough
    public static string Lacks(Player player, int kind) { return Lacks(player, Cost(kind)); }
    public static string Lacks(Player player, Piece.Requirement[] cost)
    {
        if (Free(player)) return null;
        var inventory = player.GetInventory();
        foreach (var need in cost)
        {
            var item = need.m_resItem.m_itemData.m_shared.m_name;
            // Only the first short material is reported, with the full amount the torch needs
            // rather than the missing part.
            if (inventory.CountItems(item, -1, true) < need.m_amount) return Localization.instance.Localize(item) + " " + need.m_amount;
        }
        return null;
    }

    public static void Pay(Player player, int kind) { Pay(player, Cost(kind)); }
    public static void Pay(Player player, Piece.Requirement[] cost)
    {
        if (Free(player)) return;
        var inventory = player.GetInventory();
        foreach (var need in cost)
            inventory.RemoveItem(need.m_resItem.m_itemData.m_shared.m_name, need.m_amount, -1, true);
    }

    public static void GiveBack(Player player, int kind) { GiveBack(player, Cost(kind)); }
    public static void GiveBack(Player player, Piece.Requirement[] cost)
    {
        if (Free(player)) return;
        var inventory = player.GetInventory();
        foreach (var refund in cost)
        {
            var item = refund.m_resItem.gameObject;
            // An item that does not fit is dropped one unit above the player instead of being
            // lost.
            if (inventory.CanAddItem(item, refund.m_amount)) inventory.AddItem(item.name, refund.m_amount, 1, 0, 0, "");
            else
            {
                ItemDrop.DropItem(refund.m_resItem.m_itemData, refund.m_amount, player.transform.position + Vector3.up, Quaternion.identity);
                RailPlugin.Log.LogInfo("rail workshop: the inventory is full, " + refund.m_amount + " " + item.name + " dropped");
            }
        }
    }

    // the vanilla pieces per kind, indexed like the kinds above
    public static readonly Piece[] Found = new Piece[Kinds];

    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    static class GiveBackSpots
    {
        /// <summary>
        /// As a prefix, this runs before the drop, so the list it writes here is what the vehicle
        /// leaves behind.
        /// </summary>
        static void Prefix(Piece __instance)
        {
            var view = __instance.m_nview;
            if (view == null || !view.IsValid() || !Placement.IsVehicle(Utils.GetPrefabName(__instance.gameObject))) return;
            var spots = __instance.GetComponentsInChildren<RailTorch>(true);
            var zdo = view.GetZDO();
            // a spot without its wood torch takes the wood torch's price off, another torch in it adds its own price
            var kinds = spots.Select(s => Kind(zdo, s.m_index)).ToArray();
            // Despite its name, this counts the spots that do not hold a wood torch, empty spots
            // included.
            var wood = kinds.Count(k => k != Wood);
            var upgrades = Upgrades.Refund(zdo).ToArray();
            // When every spot holds wood and there are no upgrades, the vehicle's own list stays
            // as it is.
            if (wood == 0 && upgrades.Length == 0) return;
            var amounts = new System.Collections.Generic.Dictionary<ItemDrop, int>();
            // Amounts are summed per item and may go negative on the way. Only the positive totals
            // are kept at the end.
            void add(ItemDrop item, int amount) { int old; amounts[item] = amounts.TryGetValue(item, out old) ? old + amount : amount; }
            foreach (var each in __instance.m_resources)
                if (each.m_resItem != null) add(each.m_resItem, each.m_amount);
            // For example, take four spots holding Wood, Wood, None and Iron. Then wood is 2,
            // twice the wood torch's price is subtracted, and the line below adds the iron torch's
            // price. The empty spot adds nothing.
            foreach (var need in Cost(Wood)) add(need.m_resItem, -wood * need.m_amount);
            foreach (var kind in kinds.Where(k => k != Wood && k != None))
                foreach (var need in Cost(kind)) add(need.m_resItem, need.m_amount);
            foreach (var each in upgrades) add(each.m_resItem, each.m_amount);
            // Items whose total ends at zero or below drop out entirely, and each remaining entry
            // is marked m_recover.
            __instance.m_resources = amounts.Where(p => p.Value > 0)
                .Select(p => new Piece.Requirement { m_resItem = p.Key, m_amount = p.Value, m_recover = true }).ToArray();
            RailPlugin.Log.LogInfo("rail workshop: " + __instance.name + " gives back "
                + string.Join(", ", amounts.Where(p => p.Value > 0).Select(p => p.Key.name + " " + p.Value))
                + ", " + wood + " spots without a wood torch, on them "
                + string.Join(", ", kinds.Where(k => k != Wood).Select(k => k == None ? "nothing" : PrefabOf(k)))
                + ", " + upgrades.Length + " upgrade prices");
        }
    }
}
