/*
 * Maps each torch spot's stored kind number to a game piece, and uses that piece's build
 * requirements as the price of putting that light on a spot. A spot's kind is read from the cart's
 * ZDO under a per-index key and defaults to the wooden torch. That kind indexes both the Vanilla
 * table and the Found array of pieces. Lacks, Pay and GiveBack share one shape: they skip
 * everything when building is free, and otherwise walk a requirement list against the player's
 * inventory. A Harmony prefix on Piece.DropResources rewrites a cart's refund list just before the
 * game drops it, combining the spots' kinds with the prices from Upgrades and Looks.
 */
namespace Belvodex
{
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    /// <summary>
    /// Torches on a cart's spots: the kinds a spot can hold, the pieces they
    /// come from, what they cost, and what a cart gives back when it is taken
    /// down. <see cref="Kind"/> tells what a spot has, <see cref="PieceOf"/>
    /// the piece of a kind, <see cref="FireOf"/> its fire, and <see
    /// cref="Found"/> holds the pieces.
    /// </summary>
    public static class Lights
    {
        /// <summary>
        /// Wood is zero, so a spot whose key was never written reads as the wooden torch. None is
        /// the bare spot and has no row in Vanilla, so it has no prefab and no label.
        /// </summary>
        public const int Wood = 0;
        public const int None = 1;
        public const int Wisp = 2;
        public const int Iron = 3;
        public const int Green = 4;
        public const int Blue = 5;
        public const int Dvergr = 6;

        /// <summary>The number of kinds a spot can hold.</summary>
        public const int Kinds = 7;

        /// <summary>The prefab of the wisp torch.</summary>
        public const string WispPiece = "piece_groundtorch_mist";

        /// <summary>The ZDO key of a spot's torch.</summary>
        public static string Key(int index) => "bf_light" + index;

        /// <summary>What a spot has: one of the kinds above.</summary>
        public static int Kind(ZDO zdo, int index) => zdo.GetInt(Key(index), Wood);

        /// <summary>Whether a stored kind is one this mod knows.</summary>
        public static bool Valid(int kind) =>
            kind == None || Vanilla.Any(v => v.Kind == kind);

        /// <summary>The piece a spot's kind comes from, or null.</summary>
        public static Piece PieceOf(int kind) =>
            kind < 0 || kind >= Kinds ? null : Found[kind];

        /// <summary>The wooden torch, a new spot's.</summary>
        public static Piece WoodPiece => Found[Wood];

        /// <summary>The wisp torch.</summary>
        public static Piece WispTorch => Found[Wisp];

        /// <summary>The prefab of a kind, or null for the bare spot.</summary>
        public static string PrefabOf(int kind) =>
            Vanilla.FirstOrDefault(v => v.Kind == kind).Prefab;

        /// <summary>The fire of a kind's piece, null for the bare spot.</summary>
        public static Fireplace FireOf(int kind)
        {
            // Unity's bool test on the piece treats a missing or destroyed piece as absent, so any
            // kind PieceOf finds no piece for gives null here.
            Piece piece = PieceOf(kind);
            return piece ? piece.GetComponent<Fireplace>() : null;
        }

        /// <summary>Whether a kind's light burns fuel down.</summary>
        public static bool Burns(int kind)
        {
            Fireplace fire = FireOf(kind);
            // A light burns only when its fire takes a fuel item and is not set to infinite fuel.
            // Kinds without a piece or without a Fireplace never count as burning.
            return fire != null && fire.m_fuelItem != null && !fire.m_infiniteFuel;
        }

        /// <summary>
        /// What a kind costs to build: its piece's requirements that have an
        /// item and an amount, nothing for the bare spot.
        /// </summary>
        public static Piece.Requirement[] Cost(int kind)
        {
            Piece piece = PieceOf(kind);
            // Requirements without an item or with a zero amount are dropped, so callers can use
            // r.m_resItem without checks. A kind with no piece costs an empty array, which makes
            // Lacks return null and makes Pay and GiveBack do nothing.
            return piece ? piece.m_resources.Where(r => r.m_resItem && r.m_amount > 0).ToArray() : new Piece.Requirement[0];
        }

        /// <summary>The localized name of a kind's light, empty if it has none.</summary>
        public static string Name(int kind)
        {
            string label = Vanilla.FirstOrDefault(v => v.Kind == kind).Label;
            // A kind with no row yields a default tuple whose Label is null, which becomes an
            // empty string instead of a text lookup.
            return label == null ? "" : Text.Get(label);
        }

        /// <summary>A kind's icon, its piece's.</summary>
        public static Sprite Icon(int kind) => PieceOf(kind)?.m_icon;

        /// <summary>Free with the no-cost cheat or in a world without build costs.</summary>
        public static bool Free(Player player) =>
            player.NoCostCheat() ||
            (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));

        /// <summary>What stops a player from paying, null if they can.</summary>
        public static string Lacks(Player player, int kind) => Lacks(player, Cost(kind));

        /// <summary>What stops a player from paying a price, null if they can.</summary>
        public static string Lacks(Player player, Piece.Requirement[] cost)
        {
            // Requirements are checked in order and only the first one short is reported, as its
            // localized item name followed by the full amount needed. For example, needing 2 while
            // holding 1 reports the name and 2, not the shortfall of 1.
            if (Free(player)) return null;
            Inventory inv = player.GetInventory();
            foreach (Piece.Requirement r in cost)
            {
                string item = r.m_resItem.m_itemData.m_shared.m_name;
                if (inv.CountItems(item) < r.m_amount)
                    return Localization.instance.Localize(item) + " " + r.m_amount;
            }
            return null;
        }

        /// <summary>Takes a kind's price.</summary>
        public static void Pay(Player player, int kind) => Pay(player, Cost(kind));

        /// <summary>Takes a price.</summary>
        public static void Pay(Player player, Piece.Requirement[] cost)
        {
            // Skips the same free cases as Lacks. It checks nothing itself, so it removes whatever
            // the inventory holds without testing the amounts first.
            if (Free(player)) return;
            Inventory inv = player.GetInventory();
            foreach (Piece.Requirement r in cost)
                inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }

        /// <summary>Gives a kind's price back, like a piece's own refund.</summary>
        public static void GiveBack(Player player, int kind) => GiveBack(player, Cost(kind));

        /// <summary>Gives a price back, like a piece's own refund.</summary>
        public static void GiveBack(Player player, Piece.Requirement[] cost)
        {
            // Each requirement is handled on its own. One that fits goes into the inventory; one
            // that does not fit as a whole is dropped in full one unit above the player's
            // position. So one price can end up partly held and partly on the ground.
            if (Free(player)) return;
            Inventory inv = player.GetInventory();
            foreach (Piece.Requirement r in cost)
            {
                GameObject item = r.m_resItem.gameObject;
                if (inv.CanAddItem(item, r.m_amount))
                {
                    _ = inv.AddItem(item.name, r.m_amount, 1, 0, 0, "");
                }
                else
                {
                    // The player's inventory is full: drop it at their feet.
                    _ = ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, player.transform.position + Vector3.up, Quaternion.identity);
                    RailPlugin.Log.LogInfo($"rail workshop: the inventory is full, {r.m_amount} {item.name} dropped");
                }
            }
        }

        /// <summary>
        /// Each kind's prefab and label key. The bare spot has none.
        /// </summary>
        public static readonly (int Kind, string Prefab, string Label)[] Vanilla =
        {
            (Wood, "piece_groundtorch_wood", "light_wood"),
            (Wisp, WispPiece, "light_wisp"),
            (Iron, "piece_groundtorch", "light_iron"),
            (Green, "piece_groundtorch_green", "light_green"),
            (Blue, "piece_groundtorch_blue", "light_blue"),
            (Dvergr, "piece_dvergr_lantern_pole", "light_dvergr"),
        };

        /// <summary>The piece of each kind's prefab, by kind.</summary>
        public static readonly Piece[] Found = new Piece[Kinds];

        /// <summary>
        /// Runs before the game's DropResources, so the game drops the rewritten m_resources
        /// instead of the cart's built-in list.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class GiveBackSpots
        {
            /// <summary>
            /// When a cart is taken down, its refund swaps the wooden torches
            /// it was built with for what its spots hold, and adds what its
            /// upgrades and looks cost.
            /// </summary>
            private static void Prefix(Piece __instance)
            {
                // Only pieces of a vehicle prefab with a valid network view are touched; every
                // other piece keeps its normal refund.
                if (!__instance.m_nview || !__instance.m_nview.IsValid() || !Placement.IsVehicle(Utils.GetPrefabName(__instance.gameObject))) return;
                // Inactive children are included, so every spot's ZDO kind is counted even when
                // its torch object is hidden. kinds then holds one entry per spot, in that order.
                RailTorch[] torches = __instance.GetComponentsInChildren<RailTorch>(true);
                ZDO zdo = __instance.m_nview.GetZDO();
                int[] kinds = torches.Select(s => Kind(zdo, s.m_index)).ToArray();
                // torched also counts bare spots, because each of them still had a wooden torch's
                // price in the cart's own list.
                int torched = kinds.Count(k => k != Wood);
                Piece.Requirement[] bought = Upgrades.Refund(zdo).Concat(Looks.Refund(zdo)).ToArray();
                // When every spot is still wooden and nothing was bought, the cart's own list is
                // already right and is left alone.
                if (torched == 0 && bought.Length == 0) return;
                Dictionary<ItemDrop, int> amounts = new Dictionary<ItemDrop, int>();
                // Amounts are summed per item, so the same item from several sources merges into
                // one requirement.
                void Add(ItemDrop item, int amount) => amounts[item] = amounts.TryGetValue(item, out int had) ? had + amount : amount;
                foreach (Piece.Requirement r in __instance.m_resources.Where(r => r.m_resItem))
                    Add(r.m_resItem, r.m_amount);
                // Takes away one wooden torch's price per changed spot. For example, if a cart
                // lists Wood 10 and a wooden torch costs Wood 1, two changed spots bring that down
                // to Wood 8 before the other kinds' prices are added.
                foreach (Piece.Requirement r in Cost(Wood))
                    Add(r.m_resItem, -torched * r.m_amount);
                // Bare spots only subtract, while every other kind adds its own full price back.
                foreach (int kind in kinds.Where(k => k != Wood && k != None))
                    foreach (Piece.Requirement r in Cost(kind))
                        Add(r.m_resItem, r.m_amount);
                foreach (Piece.Requirement r in bought)
                    Add(r.m_resItem, r.m_amount);
                // Items whose sum is zero or below are left out, so a large subtraction can never
                // become a negative drop. Each kept item is marked for recovery.
                __instance.m_resources = amounts.Where(p => p.Value > 0)
                    .Select(p => new Piece.Requirement { m_resItem = p.Key, m_amount = p.Value, m_recover = true })
                    .ToArray();
                RailPlugin.Log.LogInfo($"rail workshop: {__instance.name} gives back {string.Join(", ", amounts.Where(p => p.Value > 0).Select(p => $"{p.Key.name} {p.Value}"))}, {torched} spots without a wood torch, on them {string.Join(", ", kinds.Where(k => k != Wood).Select(k => k == None ? "nothing" : PrefabOf(k)))}, {bought.Length} upgrade prices");
            }
        }
    }
}
