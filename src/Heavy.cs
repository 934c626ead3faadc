using System.Collections.Generic;
using UnityEngine;

namespace Belvodex
{
    // The weight of the train. A heavier train responds more slowly to the controls, and burns more coal.
    // Slopes add to this: a climb slows acceleration and holds the train back, a descent speeds it up
    // and weakens its brakes.

    public static class Heavy
    {
        // The weight a train was last measured at, and the coal rate fixed for a sent trip.
        public const string Load = "bf_load";
        public const string TripCoal = "bf_trip_coal";

        /// <summary>
        /// What the slope and the load make of the controls. accel and brake are the upgrade rates
        /// scaled down or up, and hold is a factor that stays 1 except on a climb, where it falls
        /// to 0.5 at the steepest.
        /// </summary>
        public struct Feel
        {
            public float accel;
            public float brake;
            public float hold;
        }

        // The weight of every piece riding on a flatbed, besides the items stored in it.
        public const float PieceWeight = 20f;

        /// <summary>
        /// A grade of 0.5, a rise of one in two, counts as the steepest slope, and anything steeper
        /// is clamped to it.
        /// </summary>
        private const float SteepGrade = 0.5f;
        private const float ClimbHold = 0.5f;
        private const float ClimbAccel = 0.5f;
        private const float DownAccel = 1.5f;
        private const float DownBrake = 0.7f;
        public const float ClimbSlow = 1f;
        /// <summary>
        /// Seconds of Time.time between two weighings of the same train.
        /// </summary>
        private const float WeighEvery = 1f;

        private static bool failed;

        public static void Reset()
        {
            // Empties the per-train caches and lets the read failure be logged once more.
            nextWeigh.Clear();
            items.Clear();
            failed = false;
        }

        // The share of a full load a train is carrying, 0 at the start of the haul and 1 at the full mark.
        public static float Share(ZDO loco)
        {
            if (!Settings.HeavyTrains) return 0f;
            // For example, 500 carried of a full load of 2000 gives 0.25. Anything past the full
            // mark still gives 1.
            return Mathf.Clamp01(loco.GetFloat(Load) / Upgrades.FullLoad(loco));
        }

        public static float LoadRate(ZDO loco)
        {
            if (!Settings.HeavyTrains) return 1f;
            // With a share of 0.25 and a HeavyRate of 0.5, this is 1 + (0.5 - 1) × 0.25 = 0.875 of
            // the unloaded rate.
            return Mathf.Lerp(1f, Settings.HeavyRate, Share(loco));
        }

        // What the coal costs rides with the same share of the load, times the train's own coal upgrade.
        public static float CoalRate(ZDO loco)
        {
            if (!Settings.HeavyTrains) return Upgrades.CoalRate(loco);
            return Mathf.Lerp(1f, Settings.HeavyCoal, Share(loco)) * Upgrades.CoalRate(loco);
        }

        // What the coal costs right now: the current rate, or for a sent train the rate fixed for its trip.
        public static float BurnRate(ZDO loco, bool sent)
        {
            if (!sent) return CoalRate(loco);
            // A sent train that was never given a TripCoal burns at 1.
            return loco.GetFloat(TripCoal, 1f);
        }

        // The along-track tilt at the place, -1 straight downhill to +1 straight uphill. The cursor is
        // riding forwards, so the forward vector is the direction the track runs.
        private static float Climb(TrackCursor cursor, float going)
        {
            // A negative going turns a climb into a descent.
            float along = cursor.Forward.y * going;
            // along is the sine of the slope, so along over its cosine is the grade, rise over
            // run, which is then scaled so that SteepGrade is 1. The floor of 0.01 under the root
            // keeps vertical track from dividing by zero. For example, along 0.2 gives 0.2 / 0.98
            // = 0.204, a climb of 0.41.
            return Mathf.Clamp(along / Mathf.Sqrt(Mathf.Max(1f - along * along, 0.01f)) / SteepGrade, -1f, 1f);
        }

        public static Feel At(ZDO loco, TrackCursor cursor, float going)
        {
            Feel feel = new Feel { accel = 2f * Upgrades.AccelRate(loco), brake = 4f * Upgrades.BrakeRate(loco), hold = 1f };
            if (!Settings.HeavyTrains) return feel;
            float rate = LoadRate(loco);
            float climb = Climb(cursor, going);
            // Climbing, accel falls toward half, and descending it rises toward one and a half.
            // For example, a climb of 0.41 at a load rate of 0.875 with an AccelRate of 1 gives 2
            // × 0.875 × 0.795 ≈ 1.39.
            feel.accel *= rate * (climb >= 0f ? Mathf.Lerp(1f, ClimbAccel, climb) : Mathf.Lerp(1f, DownAccel, -climb));
            // The brakes weaken only downhill, to 0.7 of their rate at the steepest.
            feel.brake *= rate * (climb >= 0f ? 1f : Mathf.Lerp(1f, DownBrake, -climb));
            feel.hold = climb > 0f ? Mathf.Lerp(1f, ClimbHold, climb) : 1f;
            return feel;
        }

        // The weakest braking the train can have: at its load, on the steepest descent.
        public static float WeakestBrake(ZDO loco)
        {
            float rate = 4f * Upgrades.BrakeRate(loco);
            if (!Settings.HeavyTrains) return rate;
            // This matches what At gives at a climb of -1.
            return rate * LoadRate(loco) * DownBrake;
        }

        // The train's weight, from what it is carrying.
        private static readonly Dictionary<ZDOID, float> nextWeigh = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, (uint revision, float weight)> items = new Dictionary<ZDOID, (uint, float)>();

        // Weighed again only once it is due and only when the figure moved, because every carriage and
        // every item is a ZDO read that a handful of trains a second would otherwise repeat.
        public static void Weigh(ZDO loco)
        {
            // Handcarts are never weighed.
            if (!Settings.HeavyTrains || loco.GetPrefab() == Handcart.Hash) return;
            // The due time is set before measuring, so a train with an unloaded wagon is retried
            // only after WeighEvery, not on every call.
            if (nextWeigh.TryGetValue(loco.m_uid, out float due) && Time.time < due) return;
            nextWeigh[loco.m_uid] = Time.time + WeighEvery;

            if (!Measure(loco, out float sum)) return;
            float was = loco.GetFloat(Load);
            // Less than a kilogram of difference is not worth writing the ZDO over.
            if (Mathf.Abs(sum - was) < 1f) return;
            loco.Set(Load, sum);
            RailPlugin.Log.LogInfo($"rail load: the train {loco.m_uid} weighs {sum:0}, was {was:0}, of a full load of {Upgrades.FullLoad(loco):0}: rates x{LoadRate(loco):0.00}, coal x{CoalRate(loco):0.00}");
        }

        // The weight of the carriages and of what is on them, or false while any of them is unloaded,
        // in which case the train keeps the figure it already had rather than losing half its load.
        public static bool Measure(ZDO loco, out float sum)
        {
            sum = 0f;
            foreach (ZDOID id in Train.WagonIds(loco))
            {
                ZDO wagon = ZDOMan.instance.GetZDO(id);
                // A single wagon that is not loaded here abandons the whole sum.
                if (wagon == null) return false;
                sum += ItemsOf(wagon);
                foreach (ZDOID rider in Flatbed.Riders(wagon.GetLong("bf_deck_key")))
                {
                    ZDO piece = ZDOMan.instance.GetZDO(rider);
                    // A rider whose ZDO is not loaded still counts its PieceWeight, and only its
                    // items are missed.
                    sum += PieceWeight + (piece != null ? ItemsOf(piece) : 0f);
                }
            }
            return true;
        }

        // Unpacking a stored inventory costs building one, so the weight is kept per data revision,
        // and unpacked again only when the ZDO it comes from has been written.
        private static float ItemsOf(ZDO zdo)
        {
            uint revision = zdo.DataRevision;
            // Cached per ZDO id. The cache is only emptied by Reset.
            if (items.TryGetValue(zdo.m_uid, out (uint revision, float weight) old) && old.revision == revision) return old.weight;
            float weight = 0f;
            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            if (data != null)
            {
                try
                {
                    Inventory inventory = new Inventory("bf_weigh", null, 100, 100);
                    inventory.Load(new ZPackage(data));
                    weight = inventory.GetTotalWeight();
                }
                catch (System.Exception e)
                {
                    // Said once, so the log is not flooded by every container that cannot be read.
                    if (!failed)
                    {
                        // failed stays set until Reset.
                        failed = true;
                        RailPlugin.Log.LogWarning($"rail load: the items of {zdo.m_uid} could not be read, they count as no weight: {e.Message}");
                    }
                }
            }
            // A failed read is cached too, as 0 at that revision, so the same bad data is not
            // unpacked again until the ZDO is written.
            items[zdo.m_uid] = (revision, weight);
            return weight;
        }
    }
}
