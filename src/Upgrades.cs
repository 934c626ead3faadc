/*
 * Holds the six locomotive upgrade kinds, their tiers and what each tier is worth and costs. A
 * tier is read from the locomotive's ZDO and turned into a share from 0 to 1, and each rate
 * function scales one setting by that share; when upgrades are switched off, every share is 0.
 * Prices come from bf_upgrade_ entries in the Materials setting, with built-in defaults when those
 * entries are missing. Changes arrive as an RPC on the locomotive's view, and only the owner
 * applies them, one tier at a time. Refund lists the price of every tier a locomotive has bought.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex
{
    /// <summary>
    /// Six upgrades for a locomotive, each at tier 0-3. A tier is a ZDO int on the
    /// locomotive, and only its owner writes it.
    ///
    /// Each pays out as a share of the setting's value times tier / 3, so tier three is
    /// the whole value.
    ///
    /// The prices come from the config's Materials field - "bf_upgrade_2" is the cost of
    /// tier 2 of every kind, and "bf_upgrade_coal_2" only the tier 2 one of "coal".
    /// Left at none, tier one costs ten Iron, tier two ten Silver and tier three ten Black metal.
    /// </summary>
    public static class Upgrades
    {
        public const int Tiers = 3;
        public const string Engine = "engine";
        public const string Coal = "coal";
        public const string Box = "box";
        public const string Brake = "brake";
        public const string Wagons = "wagons";
        public const string Catcher = "catcher";

        /// <summary>
        /// Fixes the order of the kinds for Prices and Refund, and also the set of names OnSet will
        /// accept.
        /// </summary>
        public static readonly string[] Kinds = { Engine, Coal, Box, Brake, Wagons, Catcher };

        public const string Rpc = "bf_upgrade";

        // What a tier costs when the config does not say - ten Iron, Silver, Black metal
        private static readonly string[] DefaultItems = { "Iron", "Silver", "BlackMetal" };
        private const int DefaultAmount = 10;

        /// <summary>
        /// For example, Key("coal") gives "bf_up_coal", the ZDO int that holds that tier.
        /// </summary>
        public static string Key(string kind)
        {
            return "bf_up_" + kind;
        }

        /// <summary>0-3, what a locomotive's ZDO says about a kind</summary>
        public static int Tier(ZDO loco, string kind)
        {
            // A missing locomotive reads as tier 0, and values out of range are held to 0 through
            // 3.
            return loco == null ? 0 : Mathf.Clamp(loco.GetInt(Key(kind)), 0, Tiers);
        }

        /// <summary>The share of a setting's value a tier is worth, 0-1</summary>
        private static float Share(ZDO loco, string kind)
        {
            // Tier 2 gives about 0.667; with upgrades off, every kind is worth nothing whatever
            // the ZDO says.
            return Settings.Upgrades ? Tier(loco, kind) / (float)Tiers : 0f;
        }

        /// <summary>
        /// The same share for a tier given directly, which the menu text uses to describe tiers the
        /// locomotive does not have yet.
        /// </summary>
        private static float Share(int tier)
        {
            return Settings.Upgrades ? Mathf.Clamp(tier, 0, Tiers) / (float)Tiers : 0f;
        }

        /// <summary>
        /// What the tiers do to the numbers the loops count with: how much faster the
        /// wheels may turn, how much speed is gained each second, how much of a second of
        /// coal is spent, the box holds, the brake bites and the train can hold.
        /// Each is the setting's full value at tier three.
        /// </summary>
        public static float SpeedRate(ZDO loco)
        {
            // With UpgradeSpeed at 30 and the engine at tier 2, the rate is 1 + 0.3 × 0.667 = 1.2.
            return 1f + Settings.UpgradeSpeed / 100f * Share(loco, Engine);
        }

        public static float AccelRate(ZDO loco)
        {
            return 1f + Settings.UpgradeAccel / 100f * Share(loco, Engine);
        }

        public static float CoalRate(ZDO loco)
        {
            return CoalAt(Share(loco, Coal));
        }

        private static float CoalAt(float share)
        {
            // The fraction of coal burned never drops below 0.1: with UpgradeCoal at 30 and tier 3
            // it is 0.7, and at 95 it would be 0.05, which is raised to 0.1.
            return Mathf.Max(0.1f, 1f - Settings.UpgradeCoal / 100f * share);
        }

        public static float BrakeRate(ZDO loco)
        {
            return 1f + Settings.UpgradeBrake / 100f * Share(loco, Brake);
        }

        public static int MaxCoal(ZDO loco)
        {
            return BoxAt(Share(loco, Box));
        }

        private static int BoxAt(float share)
        {
            // With MaxCoal at 50 and UpgradeBox at 100, tier 1 holds round(66.7) = 67 and tier 3
            // holds 100.
            return Mathf.RoundToInt(Settings.MaxCoal * (1f + Settings.UpgradeBox / 100f * share));
        }

        public static int MaxWagons(ZDO loco)
        {
            return WagonsAt(Share(loco, Wagons));
        }

        private static int WagonsAt(float share)
        {
            // Extra wagons are added as a whole number: with MaxWagons at 4 and UpgradeWagons at
            // 6, tier 1 allows 4 + 2 = 6.
            return Settings.MaxWagons + Mathf.RoundToInt(Settings.UpgradeWagons * share);
        }

        /// <summary>Any tier of the cow catcher breaks the fallen logs on the track</summary>
        public static bool HasCatcher(ZDO loco)
        {
            // False at tier 0 and false whenever upgrades are off.
            return Share(loco, Catcher) > 0f;
        }

        public static float HitRate(ZDO loco)
        {
            return 1f + Settings.UpgradeCatcher / 100f * Share(loco, Catcher);
        }

        /// <summary>Full load, kept at the same fraction of the grown train</summary>
        public static float FullLoad(ZDO loco)
        {
            // Both wagon counts are at least 1, so nothing divides by zero; a full load of 1000
            // for 4 wagons becomes 1500 when 6 are allowed.
            return Settings.FullLoad / Mathf.Max(1, Settings.MaxWagons) * Mathf.Max(1, MaxWagons(loco));
        }

        /// <summary>What the upgrades menu calls a kind and what a tier is worth</summary>
        public static string Name(string kind)
        {
            return Text.Get("upgrade_" + kind);
        }

        public static string Effect(string kind, int tier)
        {
            // Any tier outside 0 through 3 is clamped before the text is built.
            float share = Share(tier);
            switch (kind)
            {
                case Engine:
                    return Text.Get("upgrade_engine_at",
                        ("speed", Mathf.RoundToInt(Settings.UpgradeSpeed * share)),
                        ("accel", Mathf.RoundToInt(Settings.UpgradeAccel * share)));
                case Coal:
                    return Text.Get("upgrade_coal_at", ("percent", Mathf.RoundToInt(CoalAt(share) * 100f)));
                case Box:
                    return Text.Get("upgrade_box_at", ("coal", BoxAt(share)), ("fuel", Fuel.Name));
                case Brake:
                    return Text.Get("upgrade_brake_at", ("percent", Mathf.RoundToInt(Settings.UpgradeBrake * share)));
                case Catcher:
                    return Text.Get("upgrade_catcher_at", ("percent", Mathf.RoundToInt(Settings.UpgradeCatcher * share)));
                default:
                    // Wagons, and any kind not named above, fall through to the wagon text.
                    return Text.Get("upgrade_wagons_at", ("count", WagonsAt(share)));
            }
        }

        /// <summary>A short form of a tier's value</summary>
        public static string Short(string kind, int tier)
        {
            float share = Share(tier);
            switch (kind)
            {
                // The engine's short form shows only the speed gain, not the acceleration gain.
                case Engine:
                    return "+" + Mathf.RoundToInt(Settings.UpgradeSpeed * share) + "%";
                case Coal:
                    return Mathf.RoundToInt(CoalAt(share) * 100f) + "%";
                case Box:
                    return BoxAt(share).ToString();
                case Brake:
                    return "+" + Mathf.RoundToInt(Settings.UpgradeBrake * share) + "%";
                case Catcher:
                    return "+" + Mathf.RoundToInt(Settings.UpgradeCatcher * share) + "%";
                default:
                    return WagonsAt(share).ToString();
            }
        }

        /// <summary>The cost of a tier - the kind's own entry first, then the one all of them share</summary>
        public static Piece.Requirement[] Price(string kind, int tier)
        {
            // The setting is parsed again on every call, so price changes take effect at once.
            var named = Named();
            string cost;
            Piece.Requirement[] requirements;
            // An entry for this kind and tier comes first; if it does not parse, the search moves
            // on to the shared tier entry.
            if (named.TryGetValue(string.Format("bf_upgrade_{0}_{1}", kind, tier), out cost) && Pieces.ParseCost(cost, out requirements))
                return requirements;
            if (named.TryGetValue(string.Format("bf_upgrade_{0}", tier), out cost) && Pieces.ParseCost(cost, out requirements))
                return requirements;

            // The default needs the item database and a tier from 1 to 3; otherwise, or when the
            // item is missing, the tier costs nothing.
            ItemDrop item = ObjectDB.instance != null && tier >= 1 && tier <= Tiers ? ObjectDB.instance.GetItemPrefab(DefaultItems[tier - 1])?.GetComponent<ItemDrop>() : null;
            return item == null
                ? new Piece.Requirement[0]
                : new[] { new Piece.Requirement { m_resItem = item, m_amount = DefaultAmount, m_recover = true } };
        }

        public static bool IsName(string name)
        {
            return name.StartsWith("bf_upgrade_", StringComparison.Ordinal);
        }

        /// <summary>The bf_upgrade_ entries of the Materials field, by name</summary>
        private static Dictionary<string, string> Named()
        {
            var named = new Dictionary<string, string>();
            // Entries are separated by semicolons, trimmed, and dropped if empty.
            foreach (string entry in Settings.Materials.Split(';').Select(e => e.Trim()).Where(e => e.Length > 0))
            {
                // Only pairs with exactly one equals sign and a bf_upgrade_ name are kept, and a
                // repeated name keeps the last value.
                string[] split = entry.Split('=');
                if (split.Length == 2 && IsName(split[0].Trim()))
                    named[split[0].Trim()] = split[1];
            }
            return named;
        }

        /// <summary>Every kind's price at every tier, on one line</summary>
        public static string Prices()
        {
            // Eighteen entries, one per kind and tier; a tier with no requirements ends in an
            // empty list after the equals sign.
            return string.Join("; ", Kinds.SelectMany(kind => Enumerable.Range(1, Tiers).Select(tier =>
                string.Format("bf_upgrade_{0}_{1} = {2}", kind, tier,
                    string.Join(", ", Price(kind, tier).Select(r => string.Format("{0} {1}", r.m_resItem.name, r.m_amount)))))));
        }

        /// <summary>
        /// The owner of a locomotive decides each tier asked for and sets the key.
        /// </summary>
        public static void Register(ZNetView view)
        {
            // The handler is given the sender's id, so the owner can log who asked.
            view.Register<string, int>(Rpc, (sender, kind, tier) => OnSet(view, sender, kind, tier));
        }

        /// <summary>Asks whoever owns the locomotive to set a kind to a tier</summary>
        public static void Ask(ZNetView view, string kind, int tier)
        {
            view.InvokeRPC(Rpc, kind, tier);
        }

        private static void OnSet(ZNetView view, long sender, string kind, int tier)
        {
            // Only the owner writes the ZDO, so a copy that receives the call without owning it
            // does nothing.
            if (!view.IsValid() || !view.IsOwner())
                return;
            // Unknown kinds, tiers outside 0 through 3 and any request while upgrades are off are
            // dropped without a log entry.
            if (!Kinds.Contains(kind) || tier < 0 || tier > Tiers || !Settings.Upgrades)
                return;

            ZDO zdo = view.GetZDO();
            int current = Tier(zdo, kind);
            // Only one step at a time, up or down
            if (Mathf.Abs(tier - current) != 1)
            {
                // At tier 1, asking for 3 (a jump) or for 1 (no change) is refused and logged;
                // only 0 or 2 would go through.
                RailPlugin.Log.LogInfo(string.Format("rail upgrade: {0} of {1} stays at tier {2}, {3} asked for tier {4}",
                    kind, zdo.m_uid, current, RailAsk.Who(sender), tier));
                return;
            }
            // Written to the ZDO, so every client's Tier reads the new value.
            zdo.Set(Key(kind), tier);
            RailPlugin.Log.LogInfo(string.Format("rail upgrade: {0} of {1} goes from tier {2} to {3}, asked by {4}",
                kind, zdo.m_uid, current, tier, RailAsk.Who(sender)));
        }

        /// <summary>What a locomotive's bought tiers cost, one requirement after another</summary>
        public static IEnumerable<Piece.Requirement> Refund(ZDO loco)
        {
            // Prices are read from the current setting, so a refund follows today's prices rather
            // than what was paid; tier 2 refunds the cost of tiers 1 and 2.
            foreach (string kind in Kinds)
                for (int tier = 1; tier <= Tier(loco, kind); tier++)
                    foreach (Piece.Requirement requirement in Price(kind, tier))
                        yield return requirement;
        }
    }
}
