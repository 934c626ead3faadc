using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

/// <summary>
///   The crank car. Players stand at the ends and work the beam. The car's
///   traction comes from the strokes: while the beam moves, the car is driven
///   toward its gear's top speed, a faster one when two pull together.
/// </summary>
public static class Handcart
{
    public const string Prefab = "bf_handcart";
    /// <summary>How far over the beam is tilted, between -1 and 1.</summary>
    public const string Beam = "bf_beam";
    public const string Front = "bf_front";
    public const string Back = "bf_back";

    public static readonly int Hash =
        Prefab.GetStableHashCode();

    /// <summary>Where the beam turns.</summary>
    public static readonly Vector3 Pivot = new(0f, 2.27f, 0f);

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class JumpPumps
    {
        // No jumping while holding a handle.
        static void Prefix(Player __instance, ref bool jump)
        {
            if (__instance.m_doodadController is CartHandle)
            {
                jump = false;
            }
        }
    }

    public const float OneTop = 6f;
    public const float TwoTop = 10f;

    private const float Push = 1.5f;
    private const float Roll = 0.25f;
    public const float Stroke = 0.6f;
    private const float Share = 0.5f;

    /// <summary>How long a lever may sit without its owner saying so.</summary>
    private const float Stale = 1.5f;
    private const float ReportEvery = 0.5f;

    /// <summary>Half of the beam, each side of Pivot, along the cart.</summary>
    public const float BeamHalf = 1f;

    /// <summary>How far the beam leans at full tilt, in degrees.</summary>
    public const float BeamTilt = 12f;

    /// <summary>How high a standing player's feet are held.</summary>
    public const float Floor = 1.32f;

    /// <summary>The height a grip wants the wand to be held at. The player
    /// stands feet Floor up, and the wand is set down HandleUp above that.</summary>
    public const float Stand = 1.45f;
    public const float HandleUp = 0.09f;

    /// <summary>Where the two levers are, in the cart's own space.</summary>
    public static readonly Vector3 SwitchLever = new(0.68f, 1.62f, 0.55f);
    public static readonly Vector3 WayLever = new(-0.68f, 1.62f, 0.55f);

    /// <summary>How close to a lever the wand has to be to hit it.</summary>
    public const float Grip = 0.22f;

    /// <summary>Where a lever pivots.</summary>
    public const float HandleAt = 0.96f;

    public enum State
    {
        Tired = 0,
        Held = 1,
        Released = -1,
    }

    private static readonly
        Dictionary<ZDOID, Dictionary<long, (int end, int state, float at)>>
        pumpers = new();

    // Seconds of stroke each player has put in, sent to them by Report.
    private static readonly Dictionary<(ZDOID cart, long player), float>
        work = new();
    private static float nextReport;

    // Totals for the stamina log.
    private static float spent, pumped, nextSpentLog;

    public static bool Is(ZDO zdo) =>
        zdo != null && zdo.GetPrefab() == Hash;

    public static void Reset()
    {
        pumpers.Clear();
        work.Clear();
    }

    /// <summary>
    ///   Says where the cart's wheels are going, from the pumping on it.
    /// </summary>
    public static void Drive(ZDO zdo, float speed, bool driven, int gear,
        float dt, out float target, out float rate)
    {
        // A player who logged out, or died, was never told to let go and
        // would leave the cart standing forever.
        int effort = 0, working = 0;
        if (pumpers.TryGetValue(zdo.m_uid, out var list))
        {
            // ToList copies the stale keys first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (long player in list
                .Where(p => Time.time - p.Value.at > Stale)
                .Select(p => p.Key).ToList())
            {
                list.Remove(player);
                Holds(zdo, list);
            }

            foreach (var p in list.Values)
            {
                var (end, state, _) = p;
                // Ends are +1 and -1 and states are 1, 0 or -1, so a front player holding and a
                // back player releasing push the same way. Two pulling together give ±2, and two
                // opposed give 0.
                effort += end * state;
                if (state != 0)
                {
                    working++;
                }
            }
        }

        // The beam rocks toward the side winning and stays where it is
        // when the two sides are even.
        float old = zdo.GetFloat(Beam), tilt;
        if (effort == 0)
        {
            tilt = old;
        }
        else
        {
            // Sweeping the full range of 2 takes Stroke seconds. At dt 0.02 the beam moves 2 / 0.6
            // × 0.02 ≈ 0.067.
            tilt = Mathf.Clamp(
                old + Mathf.Sign(effort) * 2f / Stroke * dt, -1f, 1f);
        }

        // Once the beam is clamped at -1 or 1 this is zero, so players have to reverse their
        // stroke to keep driving.
        float dtilt = tilt - old;
        if (dtilt != 0f)
        {
            zdo.Set(Beam, tilt);

            // The list is set here, since a nonzero dtilt needs nonzero effort, which needs an
            // entry in pumpers.
            foreach (var p in list)
            {
                // Only players whose pull agrees with the way the beam actually moved are credited
                // with work.
                if (p.Value.end * p.Value.state * dtilt > 0f)
                {
                    // A player with no entry yet starts from 0.
                    work.TryGetValue((zdo.m_uid, p.Key), out float was);
                    work[(zdo.m_uid, p.Key)] = was + dt;
                }
            }
        }

        Report();

        if (!driven)
        {
            target = 0f;
            rate = Roll;
        }
        else if (gear == 0)
        {
            target = 0f;
            rate = 4f;
        }
        else if (dtilt == 0f)
        {
            // The beam did not move, so nothing drives the car.
            target = 0f;
            rate = Roll;
        }
        else
        {
            target = gear *
                (Mathf.Abs(effort) >= 2
                    ? Settings.HandcartTopSpeedTwo
                    : Settings.HandcartTopSpeed);
            // If the car is already faster than the target in the same direction, it slows gently
            // at Roll instead of braking at Push.
            rate = Mathf.Sign(target) == Mathf.Sign(speed) &&
                Mathf.Abs(speed) > Mathf.Abs(target)
                ? Roll
                : Push;
        }
    }

    private static void Report()
    {
        if (Time.time < nextReport || work.Count == 0)
        {
            return;
        }

        // At most one report every ReportEvery seconds. The totals are cleared after sending so
        // each second is charged only once.
        nextReport = Time.time + ReportEvery;
        foreach (var p in work)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                p.Key.player, "bf_pump_work", p.Key.cart, p.Value);
        }
        work.Clear();
    }

    /// <summary>
    ///   A player's lever changed.
    /// </summary>
    public static void OnPump(long sender, ZDOID cartId, long player,
        int end, int state, int hops)
    {
        var cart = ZDOMan.instance.GetZDO(cartId);
        if (!Network.Owned(cart, hops, "bf_pump", out _,
            cartId, player, end, state, hops + 1))
        {
            return;
        }

        if (!pumpers.TryGetValue(cartId, out var list))
        {
            list = new();
            pumpers[cartId] = list;
        }

        // A state of 2 means letting go, and the player is dropped rather than stored.
        if (state == 2)
        {
            list.Remove(player);
        }
        else
        {
            // Stamped with the local time, for Stale.
            list[player] = (end, state, Time.time);
        }

        Holds(cart, list);
    }

    /// <summary>
    ///   Stores which players hold the front and back ends in the cart's
    ///   zdo, zero when nobody does.
    /// </summary>
    private static void Holds(ZDO cart,
        Dictionary<long, (int end, int state, float at)> list)
    {
        // FirstOrDefault gives 0 when nobody holds that end. If several players share an end, only
        // one is stored.
        long front = list.Where(p => p.Value.end > 0)
            .Select(p => p.Key).FirstOrDefault();
        long back = list.Where(p => p.Value.end < 0)
            .Select(p => p.Key).FirstOrDefault();
        // The value is written only when it changed, so an unchanged holder is not set again.
        if (cart.GetLong(Front) != front)
        {
            cart.Set(Front, front);
        }
        if (cart.GetLong(Back) != back)
        {
            cart.Set(Back, back);
        }
    }

    /// <summary>The seconds of pumping the cart's owner reports, taken out
    /// of the local player's stamina.</summary>
    public static void OnWork(long sender, ZDOID cartId, float seconds)
    {
        if (!Network.FromOwner(sender, cartId, "bf_pump_work"))
        {
            return;
        }

        var player = Player.m_localPlayer;
        if (player == null || seconds <= 0f)
        {
            return;
        }

        // Running skill lowers the cost, down to half at its top.
        float saved = player.GetSkillFactor(Skills.SkillType.Run);
        // With saved 0 the factor is the full drain, and with saved 1 it is half.
        float factor = player.m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, saved);
        float max = player.m_runSpeed * (1f + saved * Roll);
        // The Max keeps a zero run speed from dividing by zero.
        float cost = factor / Mathf.Max(max, 0.1f);

        // For example, 0.5 s at cost 0.1 with a rate of 1 uses 0.5 × 0.5 × 0.1 × 6 = 0.15 stamina.
        float used = seconds * Share * cost * 6f * Game.m_moveStaminaRate;
        player.UseStamina(used);

        spent += used;
        pumped += seconds;

        if (Time.time >= nextSpentLog)
        {
            nextSpentLog = Time.time + 5f;
            RailPlugin.Log.LogInfo(
                $"handcart: {pumped:0.0} s of pumping cost {spent:0.0} " +
                $"stamina, running costs {cost:0.00} a meter");
            // The totals cover only the time since the last log line.
            spent = pumped = 0f;
        }
    }
}
