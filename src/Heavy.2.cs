using HarmonyLib;
using UnityEngine;

namespace Belvodex;

public static class Heavy
{
    public const string Load = "bf_load"; // the freight a train carries, kept on its locomotive
    public const string TripCoal = "bf_trip_coal";

    public const float PieceWeight = 20f; // what a piece riding a flatbed weighs of its own

    private const float SteepGrade = 0.5f;    // the rise per run that counts as a full climb or fall
    private const float ClimbHold = 0.5f;     // what is left of the hold at the top of a full climb
    private const float ClimbAccel = 0.5f;    // what is left of the acceleration in a full climb
    private const float DownAccel = 1.5f;     // a full downgrade speeds a train up this much more than the level line
    private const float DownBrake = 0.7f;     // and leaves this much of its brakes

    public const float ClimbSlow = 1f;

    private const float WeighEvery = 1f;      // seconds between two weighings of one train

    private static readonly System.Collections.Generic.Dictionary<ZDOID, float> nextWeigh = new();
    private static readonly System.Collections.Generic.Dictionary<ZDOID, (uint revision, float weight)> items = new();
    private static bool failed;

    /// <summary>This session's loads, every train counted afresh from its own inventory.</summary>
    public static void Reset()
    {
        nextWeigh.Clear();
        items.Clear();
        failed = false;
    }

    /// <summary>How far along the full load a train is, nothing at all when there is no load to count by.</summary>
    public static float Share(ZDO loco) => Settings.HeavyTrains ? Mathf.Clamp01(loco.GetFloat(Load, 0f) / Settings.FullLoad) : 0f;

    /// <summary>The factor a train's load puts on its acceleration and braking.</summary>
    public static float LoadRate(ZDO loco) => Mathf.Lerp(1f, Settings.HeavyRate, Share(loco));

    /// <summary>The factor a train's load puts on its coal use.</summary>
    public static float CoalRate(ZDO loco) => Mathf.Lerp(1f, Settings.HeavyCoal, Share(loco));

    /// <summary>What a run burns: a sent trip keeps the rate recorded for it, any other run the one of its load now.</summary>
    public static float BurnRate(ZDO loco, bool sent) => sent ? loco.GetFloat(TripCoal, 1f) : CoalRate(loco);

    /// <summary>How much the grade is to the train, of the tilt of the ground across it: 1 at the top of a climb, -1 at the bottom of a fall, and never more.</summary>
    private static float Climb(TrackCursor cursor, float going)
    {
        var forward = cursor.Forward;
        var rise = forward.y * going; // what this part of the train climbs
        // Rise is the sine of the slope, so rise/sqrt(1-rise²) is the tangent; the floor of 0.01
        // keeps a vertical forward from dividing by zero. A tangent of 0.25 gives 0.25/0.5 = 0.5
        // of a full climb.
        return Mathf.Clamp(rise / Mathf.Sqrt(Mathf.Max(1f - rise * rise, 0.01f)) / SteepGrade, -1f, 1f);
    }

    /// <summary>How the train accelerates, brakes and holds at the cursor, by its load and the grade under it.</summary>
    public static Feel At(ZDO loco, TrackCursor cursor, float going)
    {
        var feel = new Feel { accel = 2f, brake = 4f, hold = 1f };
        if (!Settings.HeavyTrains) return feel;

        var coupled = LoadRate(loco);
        var grade = Climb(cursor, going);
        // The one factor does for both edges: a climb answers harder and holds less, a downgrade the other way round.
        feel.accel *= coupled * (grade >= 0f ? Mathf.Lerp(1f, ClimbAccel, grade) : Mathf.Lerp(1f, DownAccel, -grade));
        feel.brake *= coupled * (grade >= 0f ? 1f : Mathf.Lerp(1f, DownBrake, -grade));
        // Hold only weakens on a climb; a downgrade leaves it at 1.
        feel.hold = grade > 0f ? Mathf.Lerp(1f, ClimbHold, grade) : 1f;
        return feel;
    }

    /// <summary>What the heaviest edge of a train stops at in a second, for a handcart let go on a grade.</summary>
    public static float WeakestBrake(ZDO loco) => Settings.HeavyTrains ? 4f * LoadRate(loco) * DownBrake : 4f;

    /// <summary>Count what a locomotive and everything coupled behind it weighs, often enough that a fresh load tells in a run or two.</summary>
    public static void Weigh(ZDO loco)
    {
        if (!Settings.HeavyTrains || loco.GetPrefab() == Handcart.Hash) return; // a handcart has no freight to count by

        if (nextWeigh.TryGetValue(loco.m_uid, out var when) && Time.time < when) return;
        nextWeigh[loco.m_uid] = Time.time + WeighEvery;

        if (!Measure(loco, out var weight)) return;

        var old = loco.GetFloat(Load, 0f);
        // A change under one unit is not written, so the load value is not rewritten every second
        // while it barely moves.
        if (Mathf.Abs(weight - old) < 1f) return;
        loco.Set(Load, weight);

        RailPlugin.Log.LogInfo(
            $"rail load: the train {loco.m_uid} weighs {weight:0}, was {old:0}, of a full load of {Settings.FullLoad:0}: " +
            $"rates x{LoadRate(loco):0.00}, coal x{CoalRate(loco):0.00}");
    }

    /// <summary>What a train and its wagons weigh now, the pieces riding its flatbeds included: false while a wagon is not loaded.</summary>
    public static bool Measure(ZDO loco, out float sum)
    {
        sum = 0f;
        foreach (var id in Train.WagonIds(loco))
        {
            var wagon = ZDOMan.instance.GetZDO(id);
            // One missing wagon fails the whole weighing, so a partial sum is never stored as the
            // train's load.
            if (wagon == null) return false; // a wagon out of range cannot be weighed: the figure waits for it

            sum += ItemsOf(wagon);
            foreach (var rider in Flatbed.Riders(wagon.GetLong("bf_deck_key", 0L)))
            {
                var piece = ZDOMan.instance.GetZDO(rider);
                // A rider whose object is out of range still counts its own PieceWeight, only its
                // items are left out.
                sum += PieceWeight + (piece != null ? ItemsOf(piece) : 0f);
            }
        }
        return true;
    }

    /// <summary>What the items of one object weigh, counted through the game's own Inventory so whatever a mod changes about an item counts too,
    /// and remembered by its own revision: a wagon weighed every few seconds is not reloaded its whole inventory just to say it did not change.</summary>
    private static float ItemsOf(ZDO zdo)
    {
        var revision = zdo.DataRevision;
        // The cached weight is used only while the object's data revision is unchanged; any write
        // to the object makes it weigh again.
        if (items.TryGetValue(zdo.m_uid, out var known) && known.revision == revision) return known.weight;

        var weight = 0f;
        var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
        if (bytes != null)
            try
            {
                // The inventory's size is only large enough to hold whatever is loaded; it is
                // thrown away after the weight is read.
                var inventory = new Inventory("bf_weigh", null, 100, 100);
                inventory.Load(new ZPackage(bytes));
                weight = inventory.GetTotalWeight();
            }
            catch (System.Exception e)
            {
                // Only the first read failure of a session is logged, so a broken item does not
                // fill the log every second.
                if (!failed)
                {
                    failed = true;
                    RailPlugin.Log.LogWarning($"rail load: the items of {zdo.m_uid} could not be read, they count as no weight: {e.Message}");
                }
            }

        // A failed read is cached as zero for this revision too, so the same bad data is not
        // parsed again until it changes.
        items[zdo.m_uid] = (revision, weight);
        return weight;
    }

    public struct Feel
    {
        public float accel;
        public float brake;
        public float hold;
    }
}
