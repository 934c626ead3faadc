/*
 * Lets track pay part of its wood in core wood and gives back exactly what each piece cost. Before
 * the game checks requirements or shows the hover, the wood needs of a track piece are rewritten
 * in place, so core wood covers what plain wood at hand lacks. Plain wood at hand means the
 * backpack plus whatever one container reading offers; that reading is found once by reflection.
 * While a placement runs, the placed piece is kept in placing, and SetCreator writes its cost into
 * the new piece's ZDO. When a piece drops its resources, m_resources is first replaced from those
 * notes, so the game's own drop hands back what was paid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    // Track asks for part of its wood as core wood, Valheim's own
    // RoundLog, when the plain wood at hand falls short. The wood and
    // the core wood are counted in the backpack and in the chests nearby
    // that other mods let crafting draw from.
    //
    // A piece remembers what it was paid when it is placed, and gives
    // that back when it comes down.
    public static class Timber
    {
        /// <summary>
        /// Prefab names, compared with m_resItem.name and passed to ObjectDB.GetItemPrefab; they
        /// are never display names.
        /// </summary>
        private const string Wood = "Wood";
        private const string CoreWood = "RoundLog";
        private const string Stone = "Stone";

        // The piece being placed by hand, noted so its own creation is
        // paid what the make of the piece asks.
        private static Piece placing;

        /// <summary>
        /// Set by the first failure caught in Safely and shared by every patch, so only one warning
        /// is ever logged for all of them together.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Like warned, but only for failures of the boxes count; a failed count adds nothing and
        /// Have returns the backpack alone.
        /// </summary>
        private static bool boxesWarned;
        /// <summary>
        /// The reflection search runs once, in the first call to Have, and its results are kept for
        /// the session; a mod loaded after that first call is not seen.
        /// </summary>
        private static bool looked;

        /// <summary>
        /// Handles of the reading used by the last branch of Have; that branch and Source use them
        /// only when allowed and nearby are both found.
        /// </summary>
        private static Type mod;
        private static MethodInfo allowed;
        private static MethodInfo nearby;

        /// <summary>
        /// Handles of the boxes reading; boxes is set back to null when any of them is missing, so
        /// boxes != null means every handle can be invoked.
        /// </summary>
        private static Type boxes;
        private static MethodInfo prevent;
        private static MethodInfo boxesNearby;
        private static MethodInfo take;
        private static MethodInfo keep;
        private static MethodInfo hold;
        private static MethodInfo containerPrefab;
        private static FieldInfo span;

        /// <summary>
        /// True only when all eight drawers handles below were found; it then wins over the other
        /// two readings.
        /// </summary>
        private static bool drawers;
        private static bool drawersWarned;
        private static MethodInfo drawersCollect;
        private static MethodInfo drawersOrigin;
        private static MethodInfo drawersServes;
        private static FieldInfo drawersSwitch;
        private static MethodInfo drawersGate;
        private static PropertyInfo drawersAlive;
        private static MethodInfo drawersItems;
        private static PropertyInfo drawersLeave;

        /// <summary>
        /// Keys into the piece's ZDO. Paid holds the core wood and is written only when it is above
        /// zero. PaidKnown says the wood and stone notes are valid. PaidChains is read with a
        /// default of -1, to tell a piece with no note from one that paid no chains.
        /// </summary>
        private static readonly int Paid = "bf_corewood".GetStableHashCode();
        private static readonly int PaidWood = "bf_paid_wood".GetStableHashCode();
        private static readonly int PaidStone = "bf_paid_stone".GetStableHashCode();
        private static readonly int PaidKnown = "bf_paid".GetStableHashCode();
        private static readonly int PaidChains = "bf_paid_chains".GetStableHashCode();

        // What was paid, as item and amount pairs, so the piece gives
        // that back when it comes down; "-" when it was built for free.
        internal static readonly int PaidItems = "bf_paid_items".GetStableHashCode();

        /// <summary>
        /// Exceptions are swallowed so the game's own method still runs after a failed prefix or
        /// postfix, with whatever m_resources the failed step left behind.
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
            // A piece counts as track only when it carries a RailTrack component; null is never
            // track.
            return piece != null && piece.GetComponent<RailTrack>() != null;
        }

        private static bool Is(Piece.Requirement need, string item)
        {
            // A requirement with no item matches nothing, so it is kept among the other resources
            // by Split.
            return need.m_resItem != null && need.m_resItem.name == item;
        }

        private static int Amount(Piece piece, string item)
        {
            // Sums every requirement naming the item, so duplicates add up; no match gives 0.
            return piece.m_resources.Where(need => Is(need, item)).Sum(need => need.m_amount);
        }

        // The wood of a roll split in plain wood and the given core wood,
        // the other resources kept as they are.
        private static void Split(Piece piece, int core)
        {
            // Without both prefabs, for example before ObjectDB is loaded, the roll stays as it
            // is.
            ItemDrop wood = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Wood)?.GetComponent<ItemDrop>() : null;
            ItemDrop coreWood = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoreWood)?.GetComponent<ItemDrop>() : null;
            if (wood == null || coreWood == null)
            {
                return;
            }

            // The total counts plain and core wood already in the list, so a roll split earlier is
            // re-split from the same total. Example: 6 wood with core 2 becomes 4 wood and 2 core,
            // and a later core of 0 turns it back into 6 wood.
            int all = Amount(piece, Wood) + Amount(piece, CoreWood);
            // The clamp keeps core within 0..all, so an oversized request cannot leave a negative
            // plain wood amount.
            core = Mathf.Clamp(core, 0, all);
            // When the list already holds that much core wood, the array is left in place, so
            // repeated calls with the same result build nothing new.
            if (Amount(piece, CoreWood) == core)
            {
                return;
            }

            // The new order is plain wood, then core wood, then the other resources in their old
            // order. A zero amount gets no entry, and the array is replaced rather than edited.
            List<Piece.Requirement> split = new List<Piece.Requirement>();
            if (all - core > 0)
            {
                split.Add(new Piece.Requirement { m_resItem = wood, m_amount = all - core, m_recover = true });
            }
            if (core > 0)
            {
                split.Add(new Piece.Requirement { m_resItem = coreWood, m_amount = core, m_recover = true });
            }
            split.AddRange(piece.m_resources.Where(need => !Is(need, Wood) && !Is(need, CoreWood)));
            piece.m_resources = split.ToArray();
        }

        // The core wood covers what the plain wood at hand is short of,
        // as far as there is core wood; with the rule off, wood only.
        private static void Fit(Player player, Piece piece)
        {
            // With the rule off, the roll is set back to plain wood only, undoing any split made
            // while it was on.
            if (!Settings.TrackTakesCoreWood)
            {
                Split(piece, 0);
                return;
            }

            // Example: the roll asks 10 wood, and 7 plain and 5 core wood are at hand. That gives
            // min(10 - 7, 5) = 3, so the roll becomes 7 wood and 3 core. With only 2 core wood it
            // becomes 8 and 2, and the check still fails for lack of plain wood.
            int all = Amount(piece, Wood) + Amount(piece, CoreWood);
            int wood = Have(player, Wood);
            Split(piece, wood >= all ? 0 : Mathf.Min(all - wood, Have(player, CoreWood)));
        }

        // The backpack first, then what the mods that carry other items
        // count in the chests nearby, so a stack in a chest pays for a
        // roll.
        internal static int Have(Player player, string item)
        {
            // ObjectDB.instance is not checked here; the patches in this class reach Have only
            // after checking it. An item with no prefab counts as 0.
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return 0;
            }

            // Inventories count by the shared name of the item, not by its prefab name, so the
            // name is taken from the prefab's ItemDrop.
            string name = drop.m_itemData.m_shared.m_name;
            int total = player.GetInventory().CountItems(name);

            if (!looked)
            {
                looked = true;
                Type boxesMisc = null;
                Type boxesPlugin = null;
                Type boxesContainer = null;
                Type drawersPull = null;
                Type drawersConfig = null;
                Type drawersKey = null;
                Type drawersSource = null;
                Type drawersFlags = null;

                // Each type name is looked for in every loaded assembly, and the first hit is
                // kept; throwOnError false makes a missing type null rather than an error.
                foreach (System.Reflection.Assembly library in AppDomain.CurrentDomain.GetAssemblies())
                {
                    mod = mod ?? library.GetType("CraftFromContainers.BepInExPlugin", throwOnError: false);
                    boxes = boxes ?? library.GetType("AzuCraftyBoxes.Util.Functions.Boxes", throwOnError: false);
                    boxesMisc = boxesMisc ?? library.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", throwOnError: false);
                    boxesPlugin = boxesPlugin ?? library.GetType("AzuCraftyBoxes.AzuCraftyBoxesPlugin", throwOnError: false);
                    boxesContainer = boxesContainer ?? library.GetType("AzuCraftyBoxes.IContainers.IContainer", throwOnError: false);
                    drawersPull = drawersPull ?? library.GetType("CraftFromDrawersAndChests.Pull.PullEngine", throwOnError: false);
                    drawersConfig = drawersConfig ?? library.GetType("CraftFromDrawersAndChests.PluginConfig", throwOnError: false);
                    drawersKey = drawersKey ?? library.GetType("CraftFromDrawersAndChests.Patches.PullKeyPatches", throwOnError: false);
                    drawersSource = drawersSource ?? library.GetType("CraftFromDrawersAndChests.Storage.IStorageSource", throwOnError: false);
                    drawersFlags = drawersFlags ?? library.GetType("CraftFromDrawersAndChests.Logic.FeatureFlags", throwOnError: false);
                }

                // Its engine collects the store sources in reach, each
                // one knowing what it can still give, and takes an item
                // out of them on its own; so the count comes from the
                // same collection, under the same switch and the same
                // allow list.
                if (drawersPull != null && drawersConfig != null && drawersKey != null
                    && drawersSource != null && drawersFlags != null)
                {
                    // AccessTools looks members up by name and gives null when one is missing; the
                    // check below then turns the whole reading off.
                    drawersCollect = AccessTools.Method(drawersPull, "Collect");
                    drawersOrigin = AccessTools.Method(drawersPull, "OriginOf");
                    drawersServes = AccessTools.Method(drawersPull, "CanServeSynchronously");
                    drawersSwitch = AccessTools.Field(drawersConfig, "Flags");
                    drawersGate = AccessTools.Method(drawersKey, "AllowByKey");
                    drawersAlive = AccessTools.Property(drawersSource, "IsValid");
                    drawersItems = AccessTools.Method(drawersSource, "Count");
                    drawersLeave = AccessTools.Property(drawersFlags, "LeaveOne");
                }

                drawers = drawersCollect != null && drawersOrigin != null && drawersServes != null
                    && drawersSwitch != null && drawersGate != null && drawersAlive != null
                    && drawersItems != null && drawersLeave != null;

                // The allow list under the mod's own switch, the
                // AzuCraftyBoxes under the mod's own gate and range, and
                // the reading behind both; absent, only the backpack
                // pays for a roll.
                allowed = mod != null ? AccessTools.Method(mod, "AllowByKey") : null;
                nearby = mod != null ? AccessTools.Method(mod, "GetNearbyContainers") : null;

                if (boxes != null && boxesMisc != null && boxesPlugin != null && boxesContainer != null)
                {
                    prevent = AccessTools.Method(boxesMisc, "ShouldPrevent");
                    // GetNearbyContainers is generic and is closed over Player here; a missing
                    // method stays null through the conditional call.
                    boxesNearby = AccessTools.Method(boxes, "GetNearbyContainers")?.MakeGenericMethod(typeof(Player));
                    take = AccessTools.Method(boxes, "CanItemBePulled");
                    keep = AccessTools.Method(boxes, "CheckAndDecrement");
                    hold = AccessTools.Method(boxesContainer, "ItemCount");
                    containerPrefab = AccessTools.Method(boxesContainer, "GetPrefabName");
                    span = AccessTools.Field(boxesPlugin, "mRange");
                }

                // Every boxes handle must exist; one missing clears boxes, so neither Have nor
                // Source will invoke a null handle.
                bool reads = boxesNearby != null && prevent != null && take != null
                    && keep != null && hold != null && containerPrefab != null && span != null;
                if (!reads)
                {
                    boxes = null;
                }

                // Its own engine first, the way its own pulling draws,
                // the backpack and the chests together; absent, Craft
                // From Containers, then AzuCraftyBoxes, then the
                // backpack only.
                RailPlugin.Log.LogInfo(drawers
                    ? "rail: track and poles count the chests of CraftFromDrawersAndChests"
                    : nearby != null && allowed != null
                        ? "rail: track and poles count the chests of Craft From Containers"
                        : reads
                            ? "rail: track and poles count the chests of AzuCraftyBoxes"
                            : "rail: no Craft From Containers, AzuCraftyBoxes or CraftFromDrawersAndChests, only the backpack pays for track and poles");
            }

            // Only one reading is used, in the order drawers, boxes, mod. When the chosen one
            // throws, the count does not fall back to the next; it stays at the backpack.
            if (drawers)
            {
                // What its engine would offer, never the whole pile of
                // the store sources: the switch, the allow list and the
                // leave one all decide, all by its own code.
                try
                {
                    // total already holds the backpack, so a failure here loses only the chests.
                    total += InDrawers(player, drop);
                }
                catch (Exception error)
                {
                    if (!drawersWarned)
                    {
                        drawersWarned = true;
                        RailPlugin.Log.LogWarning($"rail: the count of the chests of CraftFromDrawersAndChests failed, only the backpack pays for track and poles, said only once: {error}");
                    }
                }
            }
            else if (boxes != null)
            {
                // The read of what one chest safely gives, never the
                // number that sits in it; off or pulling off, the
                // backpack only.
                try
                {
                    total += InBoxes(player, drop);
                }
                catch (Exception error)
                {
                    if (!boxesWarned)
                    {
                        boxesWarned = true;
                        RailPlugin.Log.LogWarning($"rail: the count of the chests of AzuCraftyBoxes failed, only the backpack pays for track and poles, said only once: {error}");
                    }
                }
            }
            else if (allowed != null && nearby != null && Setting(mod, "modEnabled") && (bool)allowed.Invoke(null, null))
            {
                // Its own switch, the allow list and its leave one.
                int leave = Setting(mod, "leaveOne") ? 1 : 0;
                // The chests come from nearby, asked with the player's position. A null chest or a
                // chest with no inventory is skipped.
                foreach (Container chest in (List<Container>)nearby.Invoke(null, new object[] { player.transform.position }))
                {
                    if (chest != null && chest.GetInventory() != null)
                    {
                        // Example: with leaveOne on, a chest holding 5 wood counts 4, and an empty
                        // chest counts 0 rather than -1.
                        total += Mathf.Max(0, chest.GetInventory().CountItems(name) - leave);
                    }
                }
            }

            return total;
        }

        // What is in the backpack only.
        internal static int InBackpack(Player player, string item)
        {
            // Counts without any container reading, for callers that must know what the player
            // carries. An item with no prefab gives 0.
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            return drop != null ? player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name) : 0;
        }

        // What the count the pieces build on uses, for one line when the
        // count comes up short and says so.
        internal static string Source()
        {
            // Follows the same order as Have and asks the gate again on each call, so the text
            // matches the switch as it stands now.
            if (drawers)
            {
                try
                {
                    return (bool)drawersGate.Invoke(null, null)
                        ? "the backpack and the chests of CraftFromDrawersAndChests"
                        : "CraftFromDrawersAndChests, which is off or whose key stops it";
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
                    return (bool)prevent.Invoke(null, null)
                        ? "AzuCraftyBoxes, which is off or whose pulling is off"
                        : "the backpack and the chests of AzuCraftyBoxes";
                }
                catch (Exception)
                {
                    return "the backpack only, the count of AzuCraftyBoxes failed";
                }
            }

            // The switch of this reading is not asked here, which is why the text says it counts
            // only when on.
            return allowed != null && nearby != null
                ? "the backpack and the chests of Craft From Containers, when it is on"
                : "the backpack only";
        }

        // The reading behind AzuCraftyBoxes's own count, under its own
        // switch and its own pulling switch.
        private static int InBoxes(Player player, ItemDrop drop)
        {
            // ShouldPrevent true means no chest gives anything, so only the backpack counts.
            if ((bool)prevent.Invoke(null, null))
            {
                return 0;
            }

            // mRange holds a config entry whose Value is read by reflection on each call, so a
            // change of range counts at once.
            object entry = span.GetValue(null);
            object range = AccessTools.Property(entry.GetType(), "Value").GetValue(entry);

            int total = 0;
            foreach (object chest in (System.Collections.IEnumerable)boxesNearby.Invoke(null, new object[] { player, range }))
            {
                // A chest is skipped when CanItemBePulled refuses its prefab name with this item's
                // prefab name; the empty third argument is passed as it stands.
                if (chest == null || !(bool)take.Invoke(null, new object[] { (string)containerPrefab.Invoke(chest, null), drop.gameObject.name, "" }))
                {
                    continue;
                }

                // The chest is counted by the item's shared name, the same name the backpack is
                // counted by.
                int inside = (int)hold.Invoke(chest, new object[] { drop.m_itemData.m_shared.m_name });
                if (inside > 0)
                {
                    // The raw count goes through CheckAndDecrement, and a negative answer counts
                    // as 0.
                    total += Mathf.Max(0, (int)keep.Invoke(null, new object[] { inside }));
                }
            }

            return total;
        }

        // The reading behind CraftFromDrawersAndChests's own offer: the
        // store sources in reach, its own switch, its own allow list and
        // its own leave one, all of it the engine's own collection.
        private static int InDrawers(Player player, ItemDrop drop)
        {
            // No flags, or a closed gate, gives 0 from the chests.
            object flags = drawersSwitch.GetValue(null);
            if (flags == null || !(bool)drawersGate.Invoke(null, null))
            {
                return 0;
            }

            // The origin of the crafting, as the engine reads it.
            int leave = (bool)drawersLeave.GetValue(flags) ? 1 : 0;
            // leave is 1 when the LeaveOne flag is on. The origin the engine reads is taken for
            // this player and passed to Collect with the same flags.
            object origin = drawersOrigin.Invoke(null, new object[] { player });
            // The argument array is built once and reused for every source.
            object[] args = { drop.gameObject.name };

            int total = 0;
            // Collect yields the store sources in reach of the origin; each one is asked about
            // itself, not about a shared pile.
            foreach (object source in (System.Collections.IEnumerable)drawersCollect.Invoke(null, new object[] { origin, flags }))
            {
                // Only a source that is valid and can serve synchronously counts; any other source
                // is skipped whole.
                if (source != null && (bool)drawersAlive.GetValue(source) && (bool)drawersServes.Invoke(null, new object[] { source }))
                {
                    // Example: with LeaveOne on, a source holding 3 counts 2, and one holding 0
                    // counts 0.
                    total += Mathf.Max(0, (int)drawersItems.Invoke(source, args) - leave);
                }
            }

            return total;
        }

        // The value of a boolean setting, by the mod's own names; absent,
        // off, so a count that cannot be read pays nothing extra.
        private static bool Setting(Type mod, string field)
        {
            // A missing field or a null entry reads as off; otherwise the entry's Value property
            // is read by reflection.
            object entry = AccessTools.Field(mod, field)?.GetValue(null);
            return entry != null && (bool)AccessTools.Property(entry.GetType(), "Value").GetValue(entry);
        }

        // One line of the piece says what a roll of track takes, with the
        // core wood in it, when its own wood is told here.
        private static void Describe(Piece piece)
        {
            // Only prefabs whose name starts with bf_track are touched. The suffix is added once
            // and stripped once, so repeated hovers never stack it. Example: with the rule on, the
            // description gets one copy of the part; turning the rule off removes exactly
            // part.Length characters.
            string part = " " + Text.Word("piece_core_wood");
            if (piece.m_description == null || !Utils.GetPrefabName(piece.gameObject).StartsWith("bf_track"))
            {
                return;
            }

            bool had = piece.m_description.EndsWith(part);
            if (Settings.TrackTakesCoreWood && !had)
            {
                piece.m_description += part;
            }
            else if (!Settings.TrackTakesCoreWood && had)
            {
                piece.m_description = piece.m_description.Substring(0, piece.m_description.Length - part.Length);
            }
        }

        // The other pieces give back what they were paid when that is
        // known, otherwise what their make asks now.
        private static void RefundOther(Piece piece, Piece.Requirement[] now)
        {
            // A piece whose note is "-" yields an empty list through PaidList, so a free piece
            // gives nothing back. An empty note falls back to the price now.
            string list = piece.m_nview.GetZDO().GetString(PaidItems);
            piece.m_resources = list.Length > 0 ? PaidList(list) : now;
        }

        // A roll of track gives back the list it was paid when there is
        // one; otherwise the wood, core wood, stone and chains it noted,
        // or the amounts of its make when it noted none.
        private static void Refund(Piece piece)
        {
            ItemDrop Item(string name)
            {
                return ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            }

            ZDO zdo = piece.m_nview.GetZDO();

            // A paid list, when present, always wins over the separate notes below.
            string items = zdo.GetString(PaidItems);
            if (items.Length > 0)
            {
                piece.m_resources = PaidList(items);
                return;
            }

            // The spec is the fallback for a track piece with no PaidKnown note; with no spec,
            // wood and stone are 0.
            Pieces.Spec spec = Pieces.SpecOf(Utils.GetPrefabName(piece.gameObject));
            bool known = zdo.GetBool(PaidKnown);
            int wood = known ? zdo.GetInt(PaidWood) : spec != null ? spec.wood : 0;
            int stone = known ? zdo.GetInt(PaidStone) : spec != null ? spec.stone : 0;
            // PaidWood already includes the core wood, so core is taken out of it. Example: Paid 3
            // and PaidWood 10 give back 7 wood and 3 core; Paid alone can never exceed the wood.
            int core = Mathf.Min(zdo.GetInt(Paid), wood);
            List<Piece.Requirement> back = new List<Piece.Requirement>();
            // Zero amounts, and items with no prefab, get no entry.
            foreach ((string name, int amount) in new[] { (Wood, wood - core), (CoreWood, core), (Stone, stone) })
            {
                ItemDrop drop = Item(name);
                if (amount > 0 && drop != null)
                {
                    back.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                }
            }

            ItemDrop chain = Item("Chain");
            // -1 means no chains were noted, so the spec decides; a free build wrote 0 and gives
            // no chains.
            int chains = zdo.GetInt(PaidChains, -1);
            if (chains < 0)
            {
                chains = spec != null ? spec.chains : 0;
            }
            if (chains > 0 && chain != null)
            {
                back.Add(new Piece.Requirement { m_resItem = chain, m_amount = chains, m_recover = true });
            }

            // The array is replaced, and the game's drop then hands out this list.
            piece.m_resources = back.ToArray();
        }

        // The items the notes hold, as item and amount pairs separated by
        // commas; unknown items and amounts that are not positive are
        // left out.
        internal static Piece.Requirement[] PaidList(string items)
        {
            // The note reads like "Wood 7, RoundLog 3": split on commas, trimmed, then split on
            // one space. A part without exactly two words, "-" for example, is skipped before
            // words[1] is read.
            List<Piece.Requirement> back = new List<Piece.Requirement>();
            foreach (string part in items.Split(','))
            {
                string[] words = part.Trim().Split(' ');
                ItemDrop drop = words.Length == 2 ? ObjectDB.instance.GetItemPrefab(words[0])?.GetComponent<ItemDrop>() : null;
                if (drop != null && int.TryParse(words[1], out int amount) && amount > 0)
                {
                    back.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                }
            }

            return back.ToArray();
        }

        // Whether a roll of track is known asks for plain wood only;
        // whether it can be built lets the core wood cover what the wood
        // at hand is short of.
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Check
        {
            // Only the local player's checks on track are changed; any other call runs untouched.
            private static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode)
            {
                if (__instance != Player.m_localPlayer || !IsTrack(piece) || ObjectDB.instance == null)
                {
                    return;
                }

                Safely(() =>
                {
                    // The IsKnown mode asks for plain wood only, so track shows as known whatever
                    // core wood is held. Other modes fit the split, and it stays on the piece,
                    // where Remember reads it through placing.
                    if (mode == Player.RequirementMode.IsKnown)
                    {
                        Split(piece, 0);
                    }
                    else
                    {
                        Fit(__instance, piece);
                    }
                });
            }
        }

        // The hover shows what a roll of track takes today, the core wood
        // with it when it is told here.
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static class Shown
        {
            /// <summary>
            /// Fit runs before Describe, so the hover shows the split amounts and the matching
            /// description together.
            /// </summary>
            private static void Prefix(Piece piece)
            {
                if (Player.m_localPlayer != null && IsTrack(piece) && ObjectDB.instance != null)
                {
                    Safely(() =>
                    {
                        Fit(Player.m_localPlayer, piece);
                        Describe(piece);
                    });
                }
            }
        }

        // The make whose piece is being raised is noted, before it comes
        // down; its own creation is then paid what the make of the piece
        // asks.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Place
        {
            /// <summary>
            /// Only a piece for which Pieces.PriceNow gives a list is noted; any other piece leaves
            /// placing null, and Remember then records nothing.
            /// </summary>
            private static void Prefix(Piece piece)
            {
                placing = piece != null && Pieces.PriceNow(Utils.GetPrefabName(piece.gameObject)) != null ? piece : null;
            }

            // The last step of the same attempt, refused or not, so a
            // refusal leaves nothing for the next piece to share.
            private static void Finalizer()
            {
                // A Harmony finalizer runs whether TryPlacePiece returns or throws, so placing is
                // always cleared when the attempt ends.
                placing = null;
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class Remember
        {
            /// <summary>
            /// Runs when the game sets a creator. It records only while placing is set and only for
            /// the same prefab as the piece being placed; the creator is taken to be the local
            /// player.
            /// </summary>
            private static void Postfix(Piece __instance)
            {
                Player creator = Player.m_localPlayer;
                if (placing == null || creator == null || __instance.m_nview == null || !__instance.m_nview.IsValid()
                    || Utils.GetPrefabName(__instance.gameObject) != Utils.GetPrefabName(placing.gameObject))
                {
                    return;
                }

                Safely(() =>
                {
                    // Building is free under the no-cost cheat or the piece's free-build global
                    // key; free pieces note "-" and zero amounts.
                    bool free = creator.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey());
                    // items joins name and amount with ", ", the format PaidList reads back.
                    // Example: a roll split into 7 wood and 3 core gives "Wood 7, RoundLog 3";
                    // items with no prefab or no amount are left out.
                    ZDO zdo = __instance.m_nview.GetZDO();

                    // What was paid: the items of the make, or "-" when
                    // building is free.
                    string items = free ? "-" : string.Join(", ", placing.m_resources
                        .Where(r => r.m_resItem != null && r.m_amount > 0)
                        .Select(r => $"{r.m_resItem.name} {r.m_amount}"));

                    // Pieces other than track keep the list only.
                    if (!IsTrack(__instance))
                    {
                        // Pieces other than track need only the list, which RefundOther reads.
                        zdo.Set(PaidItems, items);
                        return;
                    }

                    // The core wood comes from the split Fit left on placing, so it is what the
                    // check just accepted.
                    int core = free ? 0 : Amount(placing, CoreWood);
                    zdo.Set(PaidKnown, true);
                    // Track keeps the list only when Pieces.Priced says so; otherwise Refund
                    // rebuilds from the wood, stone and chain notes.
                    if (Pieces.Priced(Utils.GetPrefabName(__instance.gameObject)))
                    {
                        zdo.Set(PaidItems, items);
                    }
                    // Plain and core wood are noted together. Example: 7 wood and 3 core note 10,
                    // and Refund takes the 3 back out.
                    zdo.Set(PaidWood, free ? 0 : Amount(placing, Wood) + core);
                    zdo.Set(PaidStone, free ? 0 : Amount(placing, Stone));
                    zdo.Set(PaidChains, free ? 0 : Amount(placing, "Chain"));
                    // Paid is written only when core wood was used, so a piece with none reads 0
                    // in Refund.
                    if (core > 0)
                    {
                        __instance.m_nview.GetZDO().Set(Paid, core);
                        RailPlugin.Log.LogInfo($"rail: {Utils.GetPrefabName(__instance.gameObject)} was paid with {Amount(placing, Wood)} wood and {core} core wood");
                    }
                });
            }
        }

        // What a piece gives back when it comes down is what it was paid.
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class GiveBack
        {
            /// <summary>
            /// Priority.First puts this prefix ahead of lower-priority prefixes on DropResources,
            /// so they already see the replaced list.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Piece __instance)
            {
                // Without a valid network view or ObjectDB, nothing is replaced and the game's own
                // list drops.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || ObjectDB.instance == null)
                {
                    return;
                }

                // Track gives back what it noted; the other priced pieces
                // give back their paid list, or their price now.
                if (IsTrack(__instance))
                {
                    // Track always rebuilds from its notes or its spec.
                    Safely(() => Refund(__instance));
                }
                else
                {
                    // A piece with no price now keeps the game's own refund, even if it holds a
                    // paid list.
                    Piece.Requirement[] now = Pieces.PriceNow(Utils.GetPrefabName(__instance.gameObject));
                    if (now != null)
                    {
                        Safely(() => RefundOther(__instance, now));
                    }
                }
            }
        }
    }
}
