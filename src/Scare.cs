/*
 * Records each horn blast as a position and time, and, through prefixes on both AI update methods,
 * acts on the owning peer's untamed creatures that are within reach of a whistle that is still
 * active. Run drops stale whistles, picks the nearest active one and either makes the creature
 * flee, skipping its own update, or, for a big one, alerts it and lets its update go on. Logging
 * is per creature and is reset once no whistle is active.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    // The horn scaring creatures off. A creature that is not tamed and is
    // within reach of a recent whistle runs from it.
    //
    // A boss, or one of at least Big health, is not sent off unless its prefab
    // is listed in the settings; it is alerted instead and, if it is a monster
    // without a target, turned on the nearest player.
    public static class Scare
    {
        /// <summary>
        /// Rebuilt lazily in AlwaysScared, not when the setting is loaded.
        /// </summary>
        private static HashSet<string> scared = new HashSet<string>();
        /// <summary>
        /// The setting text the set was last built from; it starts null, so the first call always
        /// builds the set.
        /// </summary>
        private static string scaredSetting;
        // Where and when each whistle was heard.
        private static readonly List<(Vector3 At, float Heard)> whistles = new List<(Vector3, float)>();
        // Creatures already logged while whistles are heard.
        private static readonly HashSet<ZDOID> logged = new HashSet<ZDOID>();
        public const float DefaultReach = 15f;
        /// <summary>
        /// Seconds that a whistle stays active, checked in both Forget and Near.
        /// </summary>
        private const float Lasts = 6f;
        // The health at which a creature is too big for the horn to send off.
        public const float Big = 500f;
        // How far from the whistle a player is looked for to turn a big one on.
        private const float Turns = 40f;
        public const string DefaultScared = "Bjorn, Unbjorn";

        // Whether the prefab is listed in the settings; the list is rebuilt
        // when the setting changes.
        private static bool AlwaysScared(Character character)
        {
            if (scaredSetting != Settings.HornScaredMobs)
            {
                scaredSetting = Settings.HornScaredMobs;
                // Example: " Bjorn ,,unbjorn" gives {"Bjorn", "unbjorn"}; empty entries are
                // dropped and names match regardless of case.
                scared = new HashSet<string>(scaredSetting.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0), System.StringComparer.OrdinalIgnoreCase);
            }
            return scared.Count > 0 && scared.Contains(Utils.GetPrefabName(character.gameObject));
        }

        // A whistle is heard from where the loco is; a horn with no reach is
        // ignored.
        public static void Heard(ZDOID loco)
        {
            // A reach of zero or less turns the horn's scare off.
            if (Settings.HornScareReach <= 0f || ZDOMan.instance == null) return;
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(loco) : null;
            ZDO zdo = ZDOMan.instance.GetZDO(loco);
            // Uses the instance's position when the loco is loaded, otherwise the position stored
            // on its ZDO.
            if (instance == null && zdo == null) return;
            Forget();
            whistles.Add((instance != null ? instance.transform.position : zdo.GetPosition(), Time.time));
        }

        // Whistles older than Lasts are dropped.
        private static void Forget()
        {
            whistles.RemoveAll(w => Time.time - w.Heard > Lasts);
            // Cleared only when every whistle has expired, so overlapping whistles log each
            // creature once.
            if (whistles.Count == 0) logged.Clear();
        }

        // The nearest recent whistle within reach.
        private static bool Near(Vector3 position, out Vector3 from)
        {
            from = Vector3.zero;
            float reach = Settings.HornScareReach;
            // Distances are compared squared: a reach of 15 gives 225, and a whistle 10 m away
            // (100) is taken and becomes the new bound for the ones after it.
            float nearest = reach * reach;
            bool heard = false;
            foreach ((Vector3 At, float Heard) whistle in whistles)
            {
                Vector3 at = whistle.At;
                float when = whistle.Heard;
                float sqr = (at - position).sqrMagnitude;
                if (Time.time - when > Lasts || sqr > nearest) continue;
                nearest = sqr;
                from = at;
                heard = true;
            }
            return heard;
        }

        // Sends a creature near a whistle running from it and skips the rest of
        // its update.
        private static bool Run(BaseAI ai, float dt, ref bool result)
        {
            // Returns before pruning when there are no whistles, which keeps the common case
            // cheap.
            if (whistles.Count == 0) return true;
            Forget();
            Character character = ai.m_character;
            // Only the owning peer acts; tamed creatures, players and creatures out of reach run
            // their normal update.
            if (character == null || ai.m_nview == null || !ai.m_nview.IsValid() || !ai.m_nview.IsOwner() || character.IsTamed() || character.IsPlayer() || !Near(ai.transform.position, out Vector3 from)) return true;
            // The creature's own ZDO id, used as the key for logging.
            ZDOID creature = ai.m_nview.GetZDO().m_uid;
            // A big one cannot be sent off, so it is alerted instead and a
            // monster without a target is turned on the nearest player.
            if ((character.IsBoss() || character.m_health >= Big) && !AlwaysScared(character))
            {
                ai.SetAlerted(true);
                Player who = null;
                if (ai is MonsterAI monster && monster.m_targetCreature == null)
                {
                    who = Player.GetClosestPlayer(from, Turns);
                    if (who != null && !who.IsDead()) monster.m_targetCreature = who;
                }
                if (logged.Add(creature)) RailPlugin.Log.LogInfo("rail horn: " + character.m_name + " is too big to scare" + (who != null ? " and turns on " + who.GetPlayerName() : ""));
                // Returning true lets the alerted creature run its own update.
                return true;
            }
            if (logged.Add(creature)) RailPlugin.Log.LogInfo($"rail horn: {character.m_name} runs from the whistle {Vector3.Distance(from, ai.transform.position):0.0} m away");
            ai.SetAlerted(true);
            ai.Flee(dt, from);
            result = true;
            // The flight counts as this frame's update; returning false skips the original
            // UpdateAI.
            return false;
        }

        // Both kinds of AI skip their own update while they flee.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        private static class Monsters
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                // The prefix returns Run's result, so returning false skips the monster's own
                // update.
                return Run(__instance, dt, ref __result);
            }
        }

        [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
        private static class Animals
        {
            private static bool Prefix(AnimalAI __instance, float dt, ref bool __result)
            {
                return Run(__instance, dt, ref __result);
            }
        }
    }
}
