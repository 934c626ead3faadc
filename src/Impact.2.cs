/*
 * Lets a moving train damage and shove characters near its cars, using the damage profile of a
 * rolling-log prefab. Find picks that prefab once and Clear forgets it along with the hit timers.
 * Hit takes the locomotive's ZDO and the train's bodies. It culls characters by a sphere around
 * the train, tests each remaining one against every body's local box, and passes the first match
 * to Throw. Throw builds one impact scaled by speed and may turn it into a certain kill with Gore
 * splashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

public static class Impact
{
    /// <summary>
    /// Below this absolute "bf_speed", Hit does nothing; it is also the low end of the 0 to 1 speed
    /// factor.
    /// </summary>
    public const float MinSpeed = 2f;

    /// <summary>
    /// Log damage is multiplied by up to this at full speed factor.
    /// </summary>
    private const float TopFactor = 2f;
    /// <summary>
    /// Seconds a character is skipped after a hit, so one pass across it does not hit it every
    /// call.
    /// </summary>
    private const float Interval = 0.5f;

    /// <summary>
    /// Each body's local box: deck height above the body origin, half-width, and reach added to
    /// both ends.
    /// </summary>
    private const float Deck = 0.9f;
    private const float Side = 1.2f;
    private const float Reach = 0.4f;
    /// <summary>
    /// Push force range before the mass scaling in Throw.
    /// </summary>
    private const float SlowThrow = 18f;
    private const float FastThrow = 30f;

    /// <summary>
    /// At or above this absolute speed the kill settings apply and damage becomes Kill.
    /// </summary>
    private const float KillSpeed = 9.5f;
    private const float Kill = 10000000f;
    private const int Splashes = 5;
    /// <summary>
    /// Preferred prefab names, earliest first; other "_log" prefabs rank after all of these.
    /// </summary>
    private static readonly string[] Logs = { "beech_log", "Pinetree_log", "FirTree_log", "Birch_log", "Oak_log" };

    private static ImpactEffect log;
    /// <summary>
    /// Time of each character's last hit, read by Hit for the Interval check and pruned there.
    /// </summary>
    private static readonly Dictionary<Character, float> lastHit = new();

    public static void Find(IEnumerable<GameObject> vanilla)
    {
        // The search runs once; only Clear allows another.
        if (log != null)
        {
            return;
        }

        List<GameObject> all = vanilla.Where(go => go != null).ToList();
        // Names missing from Logs get index Logs.Length, so they sort last; the first ImpactEffect
        // with nonzero damage wins.
        log = all.Where(go => go.name.EndsWith("_log", StringComparison.OrdinalIgnoreCase))
            .OrderBy(go => Array.IndexOf(Logs, go.name) is var i and >= 0 ? i : Logs.Length)
            .Select(go => go.GetComponentInChildren<ImpactEffect>(true))
            .FirstOrDefault(e => e != null && e.m_damages.HaveDamage());

        if (log != null)
        {
            HitData.DamageTypes count = log.m_damages;
            RailPlugin.Log.LogInfo(
                $"train hits like {log.name} x{TopFactor}: blunt {count.m_blunt}, slash {count.m_slash}, pierce {count.m_pierce}, chop {count.m_chop}, pickaxe {count.m_pickaxe}, log speeds {log.m_minVelocity} to {log.m_maxVelocity}");
        }
        else if (all.Count > 500)
        {
            // Logged only when more than 500 objects were passed; smaller lists fail silently.
            RailPlugin.Log.LogError("no rolling log with damage found, trains only throw characters aside");
        }
    }

    public static void Clear()
    {
        log = null;
        lastHit.Clear();
    }

    public static void Hit(ZDO loco, List<Train.Body> bodies)
    {
        float speed = loco.GetFloat("bf_speed");
        if (Mathf.Abs(speed) < MinSpeed || bodies.Count == 0 || Settings.Hits == Hits.Nothing)
        {
            return;
        }

        bool mobs = Settings.Hits == Hits.MobsOnly;
        // Clamped to 0 at MinSpeed and 1 at 10 or more; 6 gives 0.5.
        float factor = Mathf.InverseLerp(MinSpeed, 10f, Mathf.Abs(speed));
        Vector3 head = bodies[0].position;
        Vector3 tail = bodies[^1].position;
        Vector3 mid = (head + tail) * 0.5f;
        // Half the head-to-tail distance plus 5.8 of margin, a cheap sphere cull before the
        // per-body box test.
        float box = Vector3.Distance(head, tail) * 0.5f + 3.2f + Side + Reach + 1f;
        List<Character> characters = Character.GetAllCharacters();
        for (int i = characters.Count - 1; i >= 0; i--)
        {
            Character character = characters[i];
            if (character == null)
            {
                continue;
            }

            if ((character.transform.position - mid).sqrMagnitude > box * box)
            {
                continue;
            }

            if (mobs && (character.IsPlayer() || character.IsTamed()))
            {
                continue;
            }

            // && binds tighter than ||, so this skips dead characters and those hit within
            // Interval.
            if (character.IsDead() || lastHit.TryGetValue(character, out float got) && Time.time - got < Interval)
            {
                continue;
            }

            foreach (Train.Body body in bodies)
            {
                if (!Inside(body, loco, character.transform.position, out Vector3 local))
                {
                    continue;
                }

                Throw(character, body, local, speed, factor);
                // Only the first body containing the character hits it.
                break;
            }
        }

        // Past 64 entries, drops destroyed characters and entries older than Interval.
        if (lastHit.Count > 64)
        {
            foreach (Character gone in lastHit.Where(p => p.Key == null || Time.time - p.Value > Interval).Select(p => p.Key)
                         .ToList())
            {
                lastHit.Remove(gone);
            }
        }
    }

    private static bool Inside(Train.Body body, ZDO loco, Vector3 feet, out Vector3 local)
    {
        // Feet in the body's frame: x across, y up, z along.
        local = Quaternion.Inverse(body.rotation) * (feet - body.position);
        bool engine = body.id == loco.m_uid;
        // The engine box is fixed: with Reach, z runs from -3.6 to 3.4.
        float ahead = (engine ? 3f : Train.Half(body.id)) + Reach;
        float behind = (engine ? 3.2f : Train.Half(body.id)) + Reach;
        return local.y > -1f && local.y < Deck && Mathf.Abs(local.x) < Side && local.z < ahead &&
               local.z > -behind;
    }

    private static void Throw(Character character, Train.Body body, Vector3 local, float speed, float factor)
    {
        // Stamped before damage, so this character is skipped for Interval.
        lastHit[character] = Time.time;
        // Pushed toward the side it stands on; within 0.05 of the centre line the side is random.
        float side = Mathf.Abs(local.x) > 0.05f ? Mathf.Sign(local.x) : UnityEngine.Random.value < 0.5f ? -1f : 1f;
        // Sideways plus half a unit along the travel sign, rotated to world.
        Vector3 dir = (body.rotation * new Vector3(side, 0f, 0.5f * Mathf.Sign(speed))).normalized;
        float mass = character.m_body != null ? character.m_body.mass : 1f;
        // At factor 0.5 push is 24 times mass/2.5, so mass 2.5 gets 24; a character without a body
        // counts as mass 1.
        HitData hit = new()
        {
            m_point = character.GetCenterPoint(),
            m_dir = dir,
            m_hitType = HitData.HitType.Impact,
            m_pushForce = Mathf.Lerp(SlowThrow, FastThrow, factor) * mass / 2.5f,
            m_staggerMultiplier = 100f
        };
        if (log != null)
        {
            // At factor 0.5 this is 1x the log's damage, doubled under DoubleImpactDamage.
            float count = TopFactor * factor;
            if (character.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.DoubleImpactDamage))
            {
                count *= 2f;
            }

            hit.m_toolTier = (short)log.m_toolTier;
            // Cloned so Modify scales only this hit, not the prefab's damages.
            hit.m_damage = log.m_damages.Clone();
            hit.m_damage.Modify(count);
            log.m_hitEffect.Create(hit.m_point, Quaternion.LookRotation(dir));
        }

        // Players follow SureKillPlayers, all others SureKill.
        bool kill = Mathf.Abs(speed) >= KillSpeed && (character.IsPlayer() ? Settings.SureKillPlayers : Settings.SureKill);
        string note = "";
        if (kill)
        {
            // Set whether or not log damage was applied.
            hit.m_damage.m_damage = Kill;
            note = Gore(character);
        }

        character.Damage(hit);
        RailPlugin.Log.LogInfo(kill
            ? $"rail: the train ran over {character.m_name} at {Mathf.Abs(speed):0.0} m/s, it dies whatever its health, {note}"
            : $"rail: the train hit {character.m_name} at {Mathf.Abs(speed):0.0} m/s for {hit.GetTotalPhysicalDamage():0} before armor and resistances");
    }

    private static string Gore(Character character)
    {
        Vector3 point = character.GetCenterPoint();
        float size = Mathf.Max(character.GetRadius(), 0.3f);
        // Critical-hit effects if the character has any, else its normal hit effects.
        EffectList splashes = character.m_critHitEffects.HasEffects() ? character.m_critHitEffects : character.m_hitEffects;
        for (int i = 0; i < Splashes; i++)
        {
            Vector3 spot = UnityEngine.Random.insideUnitSphere * size;
            // A zero offset falls back to up, since LookRotation needs a nonzero direction.
            splashes.Create(point + spot, Quaternion.LookRotation(spot.sqrMagnitude > 0.0001f ? spot : Vector3.up));
        }

        // The note lists each prefab and whether it has a ZNetView.
        IEnumerable<GameObject> made = splashes.m_effectPrefabs
            .Where(effect => effect != null && effect.m_prefab != null).Select(effect => effect.m_prefab);
        return "splashes " + string.Join(", ", made.Select(part => part.name + " " +
                                                                   (part.GetComponent<ZNetView>() != null
                                                                       ? "for all players"
                                                                       : "only on this machine")));
    }
}
