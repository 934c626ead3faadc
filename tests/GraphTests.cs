using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // The track graph, its stations and models; everything here stands near x -400, z 400.
    [Collection("world")]
    public class GraphTests
    {
        private readonly Loaded loaded;
        public GraphTests(Loaded loaded)
        {
            this.loaded = loaded;
            // What the pieces of a test cost, as the tests share one player
            foreach (string item in new[] { "Wood 200", "Stone 100", "Chain 20", "RoundLog 50" }) Run("give " + item);
        }

        private string Run(string line) => loaded.World.Run(line);

        // Placed from beside the point, so the aim does not first meet the track laid before it
        private string Put(string prefab, float x, float z, float yaw = 0)
        {
            loaded.World.Player.transform.position = new Vector3(x + 5, 0, z);
            return Run(FormattableString.Invariant($"place {prefab} {x} 0 {z} {yaw}"));
        }

        // A track piece as the game keeps it, its object not loaded: the graph reads only the ZDO.
        private static ZDOID Lay(string prefab, float x, float z, float yaw)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, z), prefab.GetStableHashCode());
            zdo.SetRotation(Quaternion.Euler(0, yaw, 0));
            Graph.Rebuild();
            return zdo.m_uid;
        }

        private static ZDOID Id(GameObject placed) => placed.GetComponent<ZNetView>().GetZDO().m_uid;

        private GameObject Placed(string answer) => loaded.World.Placed[int.Parse(answer.Split(' ')[0].Substring(1)) - 1];

        private static Line Of(ZDOID piece) => Graph.Lines.First(l => l.piece == piece);

        private static bool Joins(ZDOID from, bool atB, ZDOID to, bool fromA)
            => Graph.Next(Of(from), atB).Any(s => s.line.piece == to && s.fromA == fromA);

        // Ends join when they are within 0.3 m and the way on turns less than 60 degrees, whichever way a piece was laid.
        [Fact]
        public void EndsJoinWhenCloseAndAligned()
        {
            ZDOID a = Lay("bf_track_straight", -1400, 0, 0);
            ZDOID near = Lay("bf_track_straight", -1400, 4.25f, 0);
            ZDOID far = Lay("bf_track_straight", -1400, 8.6f, 0);
            Assert.True(Joins(a, true, near, true) && Joins(near, false, a, false));
            Assert.Empty(Graph.Next(Of(near), true));
            Assert.Empty(Graph.Next(Of(far), false));

            // Laid head to head, B meets B and the train enters the other by its B end.
            ZDOID one = Lay("bf_track_straight", -1410, 0, 0);
            ZDOID other = Lay("bf_track_straight", -1410, 8, 180);
            Assert.True(Joins(one, true, other, false) && Joins(other, true, one, false));

            ZDOID before = Lay("bf_track_straight", -1420, 0, 0);
            Lay("bf_track_straight", -1420, 4, 70);
            ZDOID bent = Lay("bf_track_straight", -1430, 4, 50);
            ZDOID under = Lay("bf_track_straight", -1430, 0, 0);
            Assert.Empty(Graph.Next(Of(before), true));
            Assert.True(Joins(under, true, bent, true));
        }

        // The nearest line to a point, how far along it, and nothing beyond the distance asked.
        [Fact]
        public void NearestFindsTheCloserLineAndItsPlace()
        {
            Lay("bf_track_straight_8", -1397, 100, 0);
            ZDOID line = Lay("bf_track_straight_8", -1400, 100, 0);
            Assert.True(Graph.Nearest(new Vector3(-1398.8f, 0.5f, 103), 2f, out Line found, out float s));
            Assert.Equal(line, found.piece);
            Assert.Equal(3f, s, 2);
            Assert.False(Graph.Nearest(new Vector3(-1402, 0, 103), 1.5f, out _, out _));
        }

        // Two straights and a curve placed end to end are one line a train runs along to the end.
        [Fact]
        public void PlacedTrackJoinsIntoOneLine()
        {
            GameObject first = Placed(Put("bf_track_straight", -400, 400));
            Put("bf_track_straight", -400, 404.05f);
            GameObject curve = Placed(Put("bf_track_curve_left", -400, 408.05f));
            Graph.Update();
            TrackCursor walk = new TrackCursor { line = Of(Id(first)), s = 0, dir = 1 };
            Assert.Equal(0f, walk.Walk(17.4f, (steps, back) => steps[0]), 3);
            Assert.Equal(Id(curve), walk.line.piece);
        }

        // The railask command: track tells why a near end does not join, and route the trip to a named station.
        [Fact]
        public void RailaskTellsTrackEndsAndRoute()
        {
            Put("bf_track_straight_8", -420, 392);
            Put("bf_track_straight_8", -420, 400.05f);
            Put("bf_track_straight_8", -420, 408.6f);
            GameObject station = Placed(Put("bf_station", -420, 405));
            Run("use #" + (loaded.World.Placed.IndexOf(station) + 1));
            Run("text Mill");
            Put("bf_locomotive", -420, 395);
            string track = Run("console railask track -420 408 6");
            Assert.Contains("2 track lines within 6 m", track);
            Assert.Contains("0.60 m away and turned 0 degrees, too far to join, the limit is 0.3 m", track);
            Assert.Contains("to Mill: ", Run("console railask route -420 395 Mill"));
        }

        // Fitted track between two ends is a line joined to both.
        [Fact]
        public void FittedTrackJoinsBothEnds()
        {
            GameObject from = Placed(Run("place bf_track_straight -400 0 440"));
            GameObject to = Placed(Run("place bf_track_straight -398 0 456"));
            Run("place bf_track_fit -400 0 444");
            GameObject fit = Placed(Run("place bf_track_fit -398 0 456"));
            Line line = Of(Id(fit));
            Assert.Contains(Graph.Next(line, false), s => s.line.piece == Id(from));
            Assert.Contains(Graph.Next(line, true), s => s.line.piece == Id(to));
        }

        // A station stands only on a single line, a sign shows the stop beside it, a console needs a sign near.
        [Fact]
        public void StationsStandOnSingleTrack()
        {
            Run("place bf_track_straight_8 -440 0 400");
            Run("place bf_track_switch_left -440 0 420");
            Assert.StartsWith("#", Run("place bf_station -440 0 404"));
            Assert.StartsWith("refused", Run("place bf_station -450 0 404"));
            Assert.StartsWith("refused", Run("place bf_station -440 0 423"));

            Run("place bf_track_straight_8 -460 0 400");
            GameObject sign = Placed(Run("place bf_station_sign -457 0 404"));
            Run("use #" + (loaded.World.Placed.IndexOf(sign) + 1));
            Run("text Iron Gate");
            Assert.Contains("Iron Gate, a sign at x -457 z 404 height 0, stops trains at x -460 z 404 height 0", Run("console railask stations"));
            Assert.StartsWith("#", Run("place bf_train_console -456 0 401"));
            Assert.StartsWith("refused", Run("place bf_train_console -480 0 401"));
        }

        // A placed station gets its own id at once, and one kept without an id gets one when the session settles.
        [Fact]
        public void StationsGetIds()
        {
            Put("bf_track_straight_8", -480, 400);
            ZDO placed = Placed(Put("bf_station", -480, 404)).GetComponent<ZNetView>().GetZDO();
            ZDO kept = ZDOMan.instance.CreateNewZDO(new Vector3(-1480, 0, 400), Station.Hash);
            Mend.NewSession();
            Mend.Settle();
            Assert.NotEqual(0L, placed.GetLong("bf_sid"));
            Assert.NotEqual(0L, kept.GetLong("bf_sid"));
            Assert.NotEqual(placed.GetLong("bf_sid"), kept.GetLong("bf_sid"));
        }

        // With stone poles chosen, a station gets pillars under the corners of its deck and hides its own legs.
        [Fact]
        public void StationStandsOnPoles()
        {
            Legs.Chosen = Legs.Kind.Stone;
            try
            {
                Put("bf_track_straight_8", -500, 440);
                GameObject station = Placed(Put("bf_station", -500, 444));
                Run("frames 2");
                int pillars = ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == "stone_pillar".GetStableHashCode()
                    && Vector3.Distance(z.GetPosition(), station.transform.position) < 6);
                Assert.Equal(8, pillars);
                Assert.False(station.transform.Find("legs").gameObject.activeSelf);
            }
            finally { Legs.Chosen = Legs.Kind.None; }
        }

        // A locomotive placed beside the rail stands on it, facing along it.
        [Fact]
        public void LocomotiveSnapsOntoTheRail()
        {
            GameObject track = Placed(Put("bf_track_straight_8", -520, 400));
            GameObject loco = Placed(Put("bf_locomotive", -519.6f, 404, 10));
            Assert.True(Graph.Distance(Of(Id(track)), loco.transform.position) < 0.01f);
            Assert.Equal(1f, Mathf.Abs(Vector3.Dot(loco.transform.forward, Vector3.forward)), 3);
        }
    }
}
