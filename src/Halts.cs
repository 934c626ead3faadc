/*
 * Remembers for each locomotive the last reason it stood, as a kind, a blocking object and a spot,
 * and writes a log line only when that triple changes. A report of None while the train moves
 * logs, once, that it goes on. Forget drops this memory for one train and Reset drops it for all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Belvodex
{
    /// <summary>Logs once why a train stands, and once when it goes on again.</summary>
    public static class Halts
    {
        public const int None = 0;
        public const int NoCoal = 1;
        public const int Gap = 2;
        public const int Body = 3;

        private static readonly Dictionary<ZDOID, (int Kind, ZDOID By, Vector3 At)> known =
            new Dictionary<ZDOID, (int Kind, ZDOID By, Vector3 At)>();

        public static void Reset()
        {
            known.Clear();
        }

        public static void Forget(ZDOID loco)
        {
            known.Remove(loco);
        }

        public static void Note(ZDO loco, int kind, ZDOID by, TrackCursor at, LineQueue route, bool moved)
        {
            known.TryGetValue(loco.m_uid, out var last);
            // A None report is ignored when nothing stood before, or when the train did not move,
            // so a still frame does not clear a stand.
            if (kind == None && (last.Kind == None || !moved))
                return;

            // Only a gap keeps its position and only a body keeps its blocker, so other kinds
            // compare equal from frame to frame and are logged once.
            Vector3 where = kind == Gap ? at.Position : Vector3.zero;
            if (kind != Body)
                by = ZDOID.None;
            if (last.Kind == kind && last.By == by && last.At == where)
                return;
            known[loco.m_uid] = (kind, by, where);

            if (kind == None)
            {
                RailPlugin.Log.LogInfo(string.Format("rail: the train {0} goes on", loco.m_uid));
                return;
            }

            // Building the reason reads other objects and may throw; the catch still logs that the
            // train stands.
            try
            {
                string reason;
                switch (kind)
                {
                    case NoCoal:
                        reason = "it has no coal";
                        break;
                    case Body:
                        reason = string.Format("{0} {1} stands in its way", RailAsk.Kind(by), by);
                        break;
                    default:
                        // The cursor's direction times the stored way gives the sense of travel
                        // along the line, which goes with the next route line, if any, into the
                        // break description.
                        int way = at.dir * loco.GetInt("bf_way", 1);
                        LineId? next = route.Count <= 0 ? (LineId?)null : route.Peek();
                        reason = RailAsk.Break(at.line, way, next);
                        break;
                }
                string message = string.Format("rail: the train {0} to {1} stands at {2}, {3:0} m before its stop: {4}",
                    loco.m_uid, loco.GetString("bf_dest", ""), RailAsk.Spot(loco.GetPosition()), Train.Left(loco), reason);
                // A drawbridge in the way is logged as info rather than as a warning.
                if (kind == Body && Drawbridge.Is(ZDOMan.instance.GetZDO(by)))
                    RailPlugin.Log.LogInfo(message);
                else
                    RailPlugin.Log.LogWarning(message);
            }
            catch (Exception e)
            {
                RailPlugin.Log.LogWarning(string.Format("rail: the train {0} stands, and the reason could not be written: {1}", loco.m_uid, e.Message));
            }
        }
    }
}
