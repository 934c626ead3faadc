using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex
{
    // Talks only when a train does, so a heavy world stays quiet.
    public static class Watch
    {
        // A new look: nothing kept since the last one.
        public static void Reset()
        {
            seen.Clear();
        }

        public static void Tick()
        {
            // Once one look throws, the watch stays off until reload rather than logging the same
            // failure every frame.
            if (failed) return;
            try { Look(); }
            catch (Exception e) { failed = true; RailPlugin.Log.LogWarning($"rail watch: it failed and is off now: {e}"); }
        }

        // A thing that holds still this many seconds can be worth a word to it.
        const float StandsFor = 3f;
        // Seconds an owner may stay far from the train before it is worth a word.
        const float FarFor = 5f;

        class Seen
        {
            public bool moving;
            public string to = "";
            public long driver;
            public long owner;
            public float left;
            // When the train was first seen standing, -1 if it is not.
            public float stoodSince = -1f;
            public bool toldStands;
            // When the train's owner was first seen far away, -1 if it was not.
            public float farSince = -1f;
            public bool toldFar;
        }

        static readonly Dictionary<ZDOID, Seen> seen = new Dictionary<ZDOID, Seen>();

        static bool failed;

        static void Look()
        {
            var me = ZDOMan.GetSessionID();
            var here = new HashSet<ZDOID>();
            foreach (var z in Train.Trains())
            {
                if (!z.IsValid()) continue;
                var id = z.m_uid;
                here.Add(id);
                var moving = z.GetBool("bf_moving", false);
                var to = z.GetString("bf_dest", "");
                var driver = z.GetLong("bf_driver", 0L);
                var owner = z.GetOwner();

                // A train seen for the first time starts from its own state, so it logs no driver
                // change or trip start on its first look.
                var isNew = !seen.TryGetValue(id, out var old);
                if (isNew)
                {
                    old = new Seen { moving = moving, to = to, driver = driver, owner = owner };
                    seen[id] = old;
                }

                var where = RailAsk.Spot(z.GetPosition());
                if (driver != old.driver)
                    RailPlugin.Log.LogInfo(driver != 0
                        ? $"rail watch: {RailAsk.Who(driver)} drives the train {id} at {where}"
                        : $"rail watch: {RailAsk.Who(old.driver)} no longer drives the train {id} at {where}");

                if (moving)
                {
                    // A new destination while still moving counts as a new trip and is logged
                    // again.
                    if (!old.moving || to != old.to)
                        RailPlugin.Log.LogInfo($"rail watch: the train {id} at {where} is on a trip to {to}, {Train.Left(z):0} m to its stop on this leg, owner {RailAsk.Owner(z)}");
                }
                else if (old.moving)
                {
                    // The distance kept is from the look before, since a stopped train no longer
                    // reports one; 3 m or less counts as at its stop.
                    var held = old.left > 3f ? $"{old.left:0} m before its stop" : "at its stop";
                    var takenOver = driver != 0 ? $", {RailAsk.Who(driver)} took the speed lever" : "";
                    RailPlugin.Log.LogInfo($"rail watch: the trip of the train {id} to {old.to} is over at {where}, {held}{takenOver}");
                }

                // A train on a trip with no driver and no speed stands; after a while it says why.
                if (moving && driver == 0 && z.GetFloat("bf_speed") == 0f)
                {
                    if (old.stoodSince < 0) old.stoodSince = Time.time;
                    else if (!old.toldStands && Time.time - old.stoodSince >= StandsFor)
                    {
                        old.toldStands = true;
                        var line = $"rail watch: the train {id} to {to} stands at {where}, {Train.Left(z):0} m before its stop, owner {RailAsk.Owner(z)}: {RailAsk.Why(z)}";
                        // A stop at a drawbridge is an ordinary wait, so it is only told as info,
                        // not as a warning.
                        Train.FreeAhead(z, out var stopAhead);
                        if (Drawbridge.Is(ZDOMan.instance.GetZDO(stopAhead))) RailPlugin.Log.LogInfo(line);
                        else RailPlugin.Log.LogWarning(line);
                    }
                }
                else
                {
                    if (old.toldStands)
                        RailPlugin.Log.LogInfo($"rail watch: the train {id} {(moving ? "goes on" : "has no trip any more")}, it is at {where}");
                    // Any change out of standing restarts the timer, so a train that stalls again
                    // waits a full three seconds before it is told again.
                    old.stoodSince = -1f;
                    old.toldStands = false;
                }

                float speed = z.GetFloat("bf_speed");
                // An ownership change on an idle train is normal handover and stays quiet; only a
                // moving or rolling train is worth a line.
                if (!isNew && owner != old.owner)
                    if (moving || speed != 0f)
                        RailPlugin.Log.LogInfo($"rail watch: the train {id} at {where} goes from {RailAsk.Who(old.owner)} to {RailAsk.Who(owner)}, {speed:0.0} m/s");

                // An owner that stays far from the train it owns is worth a warning.
                var far = owner != 0 && owner != me && ZNet.instance.GetPeer(owner) is ZNetPeer ownerPeer
                    && !ZNetScene.InActiveArea(z.GetPosition(), ownerPeer.m_refPos);
                // A changed owner never counts as far on that look; the else branch restarts the
                // timer from now if the new owner is far too.
                if (far && owner == old.owner)
                {
                    if (old.farSince < 0) old.farSince = Time.time;
                    else if (!old.toldFar && Time.time - old.farSince >= FarFor)
                    {
                        old.toldFar = true;
                        RailPlugin.Log.LogWarning($"rail watch: the train {id} at {where} keeps a far owner for {FarFor:0} s: {RailAsk.Owner(z)}");
                    }
                }
                else
                {
                    if (old.toldFar)
                        RailPlugin.Log.LogInfo($"rail watch: the train {id} at {where} now has the owner {RailAsk.Owner(z)}");
                    old.farSince = far ? Time.time : -1f;
                    old.toldFar = false;
                }

                old.moving = moving;
                old.to = to;
                old.driver = driver;
                old.owner = owner;
                // Kept only while moving, so a finished trip can say how far short of its stop it
                // ended.
                old.left = moving ? Train.Left(z) : 0f;
            }
            // The list is copied first because the dictionary cannot lose keys while it is being
            // walked; a train that leaves the world is forgotten, and a return counts as new.
            foreach (var id in seen.Keys.Where(id => !here.Contains(id)).ToList()) seen.Remove(id);
        }

    }
}
