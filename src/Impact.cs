/*
 * Lets a moving train strike the characters and logs on its track. Find picks, once per world, the
 * rolling-log ImpactEffect whose damages and hit effect are borrowed. Clear forgets that log and
 * the hit and break times, so Clear must run before Find can pick again. Each Hit call reads the
 * loco's speed and lets a forward loco with the catcher break logs in its box. It then tests every
 * character near the train against each body's zone and hands the first match to Throw. Throw and
 * BreakLogs record times in shared dictionaries, so a character or log is struck at most once per
 * Interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex
{
    // What the train does to things standing across its path.
    //
    // A character inside the train's zone, between the ground and the deck, is
    // pushed aside and hurt with the damages and hit effect of a rolling log.
    // The faster the train, the harder the hit.
    public static class Impact
    {
        // Too slow hurts nobody.
        public const float MinSpeed = 2f;

        // The multiplier the log's damages get at full speed.
        private const float TopFactor = 2f;

        // A character is hurt at most once every this long.
        private const float Interval = 0.5f;

        // The height of the deck above a body's origin.
        private const float Deck = 0.9f;

        // Half the width of the zone.
        private const float Side = 1.2f;

        // Slack added around every zone.
        private const float Reach = 0.4f;

        // The push at the slowest and at the fastest hit.
        private const float SlowThrow = 18f;
        private const float FastThrow = 30f;

        /// <summary>
        /// The chosen log's ImpactEffect, null until Find succeeds and again after Clear; while it
        /// is null, Throw only pushes and staggers, adding no log damage or hit effect.
        /// </summary>
        private static ImpactEffect log;

        /// <summary>
        /// Searches only once: after a log is found, later calls return at once until Clear resets
        /// it.
        /// </summary>
        public static void Find(IEnumerable<GameObject> vanilla)
        {
            if (log != null) return;

            // Of all the log prefabs, the known ones come first in their order,
            // and the first one with a damaging hit effect wins.
            var prefabs = vanilla.Where(go => go != null).ToList();
            log = prefabs
                .Where(go => go.name.EndsWith("_log", StringComparison.OrdinalIgnoreCase))
                .OrderBy(go =>
                {
                    // Names not in Logs share the key Logs.Length, and since OrderBy is stable
                    // they keep their given order after the known ones; e.g. Oak_log gets 4 and
                    // any other log name gets 5.
                    var index = Array.IndexOf(Logs, go.name);
                    return index < 0 ? Logs.Length : index;
                })
                .Select(go => go.GetComponentInChildren<ImpactEffect>(true))
                .FirstOrDefault(e => e != null && e.m_damages.HaveDamage());

            if (log != null)
            {
                var damages = log.m_damages;
                RailPlugin.Log.LogInfo($"train hits like {log.name} x{TopFactor}: blunt {damages.m_blunt}, slash {damages.m_slash}, pierce {damages.m_pierce}, chop {damages.m_chop}, pickaxe {damages.m_pickaxe}, log speeds {log.m_minVelocity} to {log.m_maxVelocity}");
            }
            else if (prefabs.Count > 500)
            {
                // Reported only when more than 500 prefabs were passed in; with fewer, a miss is
                // silent.
                RailPlugin.Log.LogError("no rolling log with damage found, trains only throw characters aside");
            }
        }

        // A new world brings new prefabs.
        public static void Clear()
        {
            log = null;
            lastHit.Clear();
            lastBreak.Clear();
        }

        /// <summary>
        /// Treats bodies[0] as the front and the last body as the back, and does nothing on an
        /// empty list.
        /// </summary>
        public static void Hit(ZDO loco, List<Train.Body> bodies)
        {
            // Signed speed from the loco's ZDO, 0 when unset: the sign gives the travel direction
            // and the size gives the strength of the hit.
            var speed = loco.GetFloat("bf_speed", 0f);
            if (bodies.Count == 0) return;

            var catcher = Upgrades.HasCatcher(loco);

            // The cow catcher breaks the logs in front of a train driving forward.
            if (catcher && speed >= MinSpeed && bodies[0].id == loco.m_uid)
                BreakLogs(bodies[0]);

            // Log breaking comes before this return, so the catcher still breaks logs when
            // Settings turns hits off.
            if (Mathf.Abs(speed) < MinSpeed || Settings.Hits == Hits.Nothing) return;

            var mobsOnly = Settings.Hits == Hits.MobsOnly;

            // 0 at the slowest speed that hurts, 1 at 10 m/s and above
            var factor = Mathf.InverseLerp(MinSpeed, 10f, Mathf.Abs(speed));

            // only characters near enough to the whole train are looked at
            Vector3 front = bodies[0].position, back = bodies[bodies.Count - 1].position;
            Vector3 centre = (front + back) * 0.5f;
            // The radius around the train's midpoint is half its length plus the loco's 3.2 back
            // reach, the side, the slack and one metre; e.g. ends 20 m apart give 10 + 5.8 = 15.8.
            float reach = (Vector3.Distance(front, back) * 0.5f) + 3.2f + Side + Reach + 1f;

            var all = Character.GetAllCharacters();
            for (var i = all.Count - 1; i >= 0; --i)
            {
                var character = all[i];
                if (character == null || (character.transform.position - centre).sqrMagnitude > reach * reach) continue;
                if (mobsOnly && (character.IsPlayer() || character.IsTamed())) continue;
                if (character.IsDead()) continue;
                // Throw writes this time, so a character still inside a zone on the next calls
                // stays unharmed for Interval.
                if (lastHit.TryGetValue(character, out var hit) && Time.time - hit < Interval) continue;

                foreach (var body in bodies)
                {
                    if (!Inside(body, loco, catcher, character.transform.position, out var local)) continue;

                    // The catcher's rate applies only when the train drives forward and the
                    // character is on the loco ahead of the catcher's back edge; every other hit
                    // uses rate 1.
                    var kill = catcher && speed > 0f && body.id == loco.m_uid && local.z > CatcherBack;
                    Throw(character, body, local, speed, factor, kill ? Upgrades.HitRate(loco) : 1f);
                    break;
                }
            }

            // Pruning starts only above 64 entries and drops destroyed characters and times older
            // than Interval.
            if (lastHit.Count > 64)
                foreach (var stale in lastHit.Where(p => p.Key == null || Time.time - p.Value > Interval).Select(p => p.Key).ToList())
                    lastHit.Remove(stale);
        }

        // The back edge of the catcher in the loco's local z.
        private static float CatcherBack => LocoLayout.CatcherCenter.z - LocoLayout.CatcherSize.z / 2f - Reach;

        // The front edge of the catcher in the loco's local z.
        private static float CatcherFront => LocoLayout.CatcherCenter.z + LocoLayout.CatcherSize.z / 2f;

        // Logs in the cow catcher's box are broken.
        private static void BreakLogs(Train.Body body)
        {
            // The catcher box is moved from the loco's local frame into world space, and its half
            // extents grow by Reach on every axis.
            var centre = body.position + body.rotation * LocoLayout.CatcherCenter;
            var half = LocoLayout.CatcherSize / 2f + Vector3.one * Reach;

            // Tests all layers and ignores triggers; the shared 32-slot buffer caps how many
            // colliders one call sees.
            var count = Physics.OverlapBoxNonAlloc(centre, half, touching, body.rotation, ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                // A collider counts when it or a parent has a TreeLog, so a log with several
                // colliders is met several times.
                var tree = touching[i] != null ? touching[i].GetComponentInParent<TreeLog>() : null;
                if (tree == null) continue;

                var instance = tree.GetInstanceID();
                // The per-log time stops a log's repeat colliders, and the same log on later
                // calls, from being struck again within Interval.
                if (lastBreak.TryGetValue(instance, out var at) && Time.time - at < Interval) continue;
                lastBreak[instance] = Time.time;

                var hit = new HitData();
                hit.m_point = touching[i].ClosestPoint(centre);
                hit.m_dir = body.rotation * Vector3.forward;
                hit.m_hitType = HitData.HitType.Impact;
                // The tool tier is the largest short value, and the world level is clamped to a
                // byte's range.
                hit.m_toolTier = short.MaxValue;
                hit.m_itemWorldLevel = (byte)Mathf.Clamp(Game.m_worldLevel, 0, 255);
                hit.m_damage.m_chop = LogBreak;
                tree.Damage(hit);
                RailPlugin.Log.LogInfo("rail: the cow catcher breaks " + Utils.GetPrefabName(tree.gameObject));
            }

            // Prune stale entries
            if(lastBreak.Count > 64)
                foreach (var stale in lastBreak.Where(p => Time.time - p.Value > Interval).Select(p => p.Key).ToList())
                    lastBreak.Remove(stale);
        }
        /// <summary>
        /// Chop damage the catcher deals to each log it breaks.
        /// </summary>
        private const float LogBreak = 100000f;
        /// <summary>
        /// Tests the character's feet against one body's box in that body's own frame, and passes
        /// the local point back to the caller.
        /// </summary>
        private static bool Inside(Train.Body body, ZDO loco, bool catcher, Vector3 feet, out Vector3 local)
        {
            local = Quaternion.Inverse(body.rotation) * (feet - body.position);
            var engine = body.id == loco.m_uid;

            // the loco reaches to the catcher's front when it has one, every other
            // car reaches half its length both ways
            var ahead = engine ? (catcher ? CatcherFront : 3f) : Train.Half(body.id);
            var behind = engine ? 3.2f : Train.Half(body.id);
            // Example: a loco without a catcher covers z from -3.6 to 3.4, |x| under 1.2, and
            // heights from 1 below its origin up to the deck at 0.9.
            return local.y > -1f && local.y < Deck &&
                   Mathf.Abs(local.x) < Side && local.z < ahead + Reach && local.z > -(behind + Reach);
        }

        /// <summary>
        /// factor is the 0 to 1 speed weight from Hit, and rate is the catcher's multiplier, 1 when
        /// it doesn't apply.
        /// </summary>
        private static void Throw(Character character, Train.Body body, Vector3 local, float speed, float factor, float rate)
        {
            lastHit[character] = Time.time;

            // out to the side the character stood on, and a little along the way
            // the train goes
            var sign = Mathf.Abs(local.x) > 0.05f ? Mathf.Sign(local.x) : UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // A character within 5 cm of the centreline gets a random side. Since x is always ±1,
            // normalizing is never done on a zero vector; e.g. the right side moving forward gives
            // (1, 0, 0.5), about (0.89, 0, 0.45).
            var dir = (body.rotation * new Vector3(sign, 0f, 0.5f * Mathf.Sign(speed))).normalized;
            // A character without a rigidbody counts as mass 1.
            var mass = character.m_body != null ? character.m_body.mass : 1f;

            var data = new HitData();
            data.m_point = character.GetCenterPoint();
            data.m_dir = dir;
            data.m_hitType = HitData.HitType.Impact;
            // The push grows linearly with speed; e.g. factor 0.5 gives 24, mass 2.5 keeps it at
            // 24 and mass 5 doubles it to 48.
            data.m_pushForce = Mathf.Lerp(SlowThrow, FastThrow, factor) * mass / 2.5f;
            data.m_staggerMultiplier = 100f;

            // The log's damages, scaled by speed and the catcher's rate, and doubled
            // again for a character that takes double impact damage.
            if (log != null)
            {
                // The log's damages are scaled from 0 to 2 by speed, so a hit at MinSpeed deals no
                // log damage; e.g. at 6 m/s, factor 0.5 with rate 1 gives exactly the log's
                // damage.
                var multiplier = 2f * factor * rate;
                if (character.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.DoubleImpactDamage)) multiplier *= 2f;
                data.m_toolTier = (short)log.m_toolTier;
                // Cloned, so the scaling never changes the prefab's own damages.
                data.m_damage = log.m_damages.Clone();
                data.m_damage.Modify(multiplier);

                // the log's own hit effect, where the hit landed
                log.m_hitEffect.Create(data.m_point, Quaternion.LookRotation(dir));
            }

            // At speed the hit kills whatever its health. Players have their own switch.
            var sure = Mathf.Abs(speed) >= KillSpeed && (character.IsPlayer() ? Settings.SureKillPlayers : Settings.SureKill);
            var gore = "";
            if (sure)
            {
                // Sets the generic damage on top of the log's; without a log it is the only
                // damage.
                data.m_damage.m_damage = Kill;
                gore = Gore(character);
            }

            character.Damage(data);

            RailPlugin.Log.LogInfo(sure
                ? $"rail: the train ran over {character.m_name} at {Mathf.Abs(speed):0.0} m/s, it dies whatever its health, {gore}"
                : $"rail: the train hit {character.m_name} at {Mathf.Abs(speed):0.0} m/s for {data.GetTotalPhysicalDamage():0} before armor and resistances{(rate > 1f ? $", the cow catcher x{rate:0.##}" : "")}");
        }

        // From this speed a hit kills.
        private const float KillSpeed = 9.5f;

        // far more than any character's health
        private const float Kill = 10000000f;

        // how many times the character's hit effect is sprayed
        private const int Splashes = 5;

        private static string Gore(Character character)
        {
            var point = character.GetCenterPoint();
            // At least 0.3 m, so small characters still get visible spread.
            var radius = Mathf.Max(character.GetRadius(), 0.3f);
            // Critical hit effects are used when the character has any.
            var effects = character.m_critHitEffects.HasEffects() ? character.m_critHitEffects : character.m_hitEffects;
            for (var i = 0; i < Splashes; i++)
            {
                var offset = UnityEngine.Random.insideUnitSphere * radius;
                // Each splash faces outward from the centre; a near-zero offset has no direction,
                // so up is used instead.
                effects.Create(point + offset, Quaternion.LookRotation(offset.sqrMagnitude > 0.0001f ? offset : Vector3.up));
            }

            // Effects with a ZNetView are seen by every player, the others only here.
            var prefabs = effects.m_effectPrefabs.Where(effect => effect != null && effect.m_prefab != null).Select(effect => effect.m_prefab);
            // Returns, for the log line, each effect prefab's name and whether it has a ZNetView.
            return "splashes " + string.Join(", ", prefabs.Select(part => part.name + " " + (part.GetComponent<ZNetView>() != null ? "for all players" : "only on this machine")));
        }

        // The log prefabs tried first, in this order.
        private static readonly string[] Logs = { "beech_log", "Pinetree_log", "FirTree_log", "Birch_log", "Oak_log" };

        /// <summary>
        /// Last hit time per character, written by Throw and pruned in Hit.
        /// </summary>
        private static readonly Dictionary<Character, float> lastHit = new Dictionary<Character, float>();
        /// <summary>
        /// Last break time per log, keyed by Unity instance ID.
        /// </summary>
        private static readonly Dictionary<int, float> lastBreak = new Dictionary<int, float>();

        /// <summary>
        /// Reused by every BreakLogs call instead of allocating a new array.
        /// </summary>
        private static readonly Collider[] touching = new Collider[32];
    }
}
