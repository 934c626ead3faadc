using System.Linq;
using System.Reflection;
using RailHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Belvodex.Tests
{
    // Track support, far track, the drawbridge, the level crossing, the map, the feedback post and VR; all near x -600..-690,
    // z -700..-400 (one station under the fog at x -880 z -880).
    [Collection("world")]
    public class TrackExtrasTests
    {
        private readonly Loaded loaded;
        public TrackExtrasTests(Loaded loaded) { this.loaded = loaded; }

        private World W => loaded.World;
        private string Run(string line) => W.Run(line);
        private GameObject Placed(string answer) => W.Placed[int.Parse(answer.Split(' ')[0].Substring(1)) - 1];
        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        private static void Send(string rpc, params object[] args) => ZRoutedRpc.instance.SendAs(ZDOMan.GetSessionID(), rpc, args);
        private void Materials() { Run("give Wood 300"); Run("give Stone 100"); Run("give Chain 30"); }

        // A piece as the scene makes it from its prefab, not placed by the player
        private static GameObject Make(string prefab, Vector3 at, float yaw = 0) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0, yaw, 0));

        // A creature standing there, on the layer the leaves and arms strike
        private static Character Creature(Vector3 at)
        {
            var body = new GameObject("boar") { layer = LayerMask.NameToLayer("character") };
            body.transform.position = at;
            body.AddComponent<CapsuleCollider>().center = new Vector3(0, 0.9f, 0);
            var creature = body.AddComponent<Character>();
            creature.SetHealth(1000);
            return creature;
        }

        // Raised track reaching 8 m out from the track under it stays strong, a station on it takes its support,
        // and track takes no hits.
        [Fact]
        public void TrackIsStrongAndCarriesAStation()
        {
            W.Player.transform.position = new Vector3(-590, 0, -690);
            var ground = Make("bf_track_straight_8", new Vector3(-600, 0, -700)).GetComponent<WearNTear>();
            var raised = Make("bf_track_straight_8", new Vector3(-600, 0.4f, -684), 180).GetComponent<WearNTear>();
            var station = Make("bf_station", new Vector3(-600, 0.4f, -684), 180).GetComponent<WearNTear>();
            Run("seconds 12");
            // Wood would lose 15% a metre and fall; track loses 4%: 100 less 8 m and 0.06 m up at 4% is 67.8
            Assert.InRange(raised.GetSupport(), 67f, 68.5f);
            Assert.Equal(raised.GetSupport(), station.GetSupport());
            Assert.StartsWith("hit [bf_track_straight_8", Run("hit bf_track_straight_8 500"));
            Run("frames 1");
            Assert.True(raised != null && ground != null && station != null);
            Assert.Equal(raised.GetMaxHealth(), raised.GetHealth());
        }

        // Track placed while far track is on is flagged distant, and the server flags it again when the setting changes.
        [Fact]
        public void FarTrackFollowsTheSetting()
        {
            Materials();
            ZDO track = Zdo(Placed(Run("place bf_track_straight -620 0 -700")));
            Assert.True(track.Distant);
            try
            {
                Settings.SetForTest("FarTrack", "false");
                Run("frames 1");
                Assert.False(track.Distant);
            }
            finally
            {
                Settings.SetForTest("FarTrack", "true");
                Run("frames 1");
            }
            Assert.True(track.Distant);
        }

        // The lever raises the bridge, which holds a train sent over it and tells who sent it; lowered, the train goes on.
        [Fact]
        public void LeverRaisesTheBridgeThatHoldsTheTrain()
        {
            Materials();
            foreach (int z in new[] { -640, -632, -624 }) Run($"place bf_track_straight_8 -600 0 {z}");
            var bridge = Placed(Run("place bf_track_drawbridge -600 0 -616"));
            Run("place bf_track_straight_8 -600 0 -600");
            Run("place bf_track_straight_8 -600 0 -592");
            var station = Placed(Run("place bf_station -600 0 -588"));
            Run("use #" + W.Placed.Count);
            Run("text Lockside");
            ZDO loco = Zdo(Placed(Run("place bf_locomotive -600 0 -634")));
            string lever = $"#{W.Placed.IndexOf(bridge) + 1}/lever_grip";

            Assert.StartsWith("used", Run("use " + lever));
            Run("seconds 9");
            Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, bridge.GetComponent<RailDrawbridge>().m_leaves[0].localRotation), 1);
            Send("bf_coal", loco.m_uid, 50, 0, ZDOMan.GetSessionID(), 0);
            Send("bf_request", loco.m_uid, Zdo(station).m_uid);
            Run("messages");
            Run("seconds 10");
            Assert.Contains("A raised drawbridge holds up", Run("messages"));
            Assert.True(loco.GetPosition().z < -616f && loco.GetBool("bf_moving"));

            Assert.StartsWith("used", Run("use " + lever));
            Run("seconds 30");
            Assert.False(loco.GetBool("bf_moving"));
            Assert.True(loco.GetPosition().z > -592f);
        }

        // A leaf coming down strikes what stands under it once a swing; with a train on the deck the lever will not raise it.
        [Fact]
        public void BridgeStrikesOnceAndStaysDownUnderATrain()
        {
            Materials();
            var bridge = Placed(Run("place bf_track_drawbridge -640 0 -616"));
            string lever = $"#{W.Placed.Count}/lever_grip";
            Run("use " + lever);
            Run("seconds 9");
            var boar = Creature(new Vector3(-640, 0, -612));
            try
            {
                Run("use " + lever);
                Run("seconds 9");
                Assert.Equal(800f, boar.GetHealth());
            }
            finally { Object.Destroy(boar.gameObject); }

            Run("place bf_locomotive -640 0 -608");
            Assert.Contains("A train is on the bridge", Run("use " + lever));
            Assert.False(Zdo(bridge).GetBool(Drawbridge.Up));
        }

        // A locomotive near a level crossing lowers the barrier, flashes the lamps and rings the bell, until it goes.
        [Fact]
        public void CrossingActsWhileATrainIsNear()
        {
            Materials();
            foreach (int z in new[] { -520, -512, -504 }) Run($"place bf_track_straight_8 -600 0 {z}");
            var arm = Placed(Run("place bf_crossing_barrier -597 0 -508")).GetComponent<RailCrossing>().m_arm;
            var lights = Placed(Run("place bf_crossing_lights -603 0 -508")).GetComponent<RailCrossing>();
            string loco = Run("place bf_locomotive -600 0 -516").Split(' ')[0];
            Run("seconds 5");
            Assert.Equal(0f, Quaternion.Angle(Crossing.Arm(0), arm.localRotation), 1);
            Assert.Contains(lights.m_lights, l => l.enabled);
            var bell = lights.GetComponentInChildren<AudioSource>();
            Assert.True(bell.isPlaying);

            Assert.Equal("removed", Run("remove " + loco));
            Run("seconds 5");
            Assert.Equal(0f, Quaternion.Angle(Crossing.Raised, arm.localRotation), 1);
            Assert.DoesNotContain(lights.m_lights, l => l.enabled);
            Assert.False(bell.isPlaying);
        }

        // A crossing watches the tracks over its road too, but not track beside it that does not cross the road.
        [Fact]
        public void CrossingWatchesTheRoadNotOtherTrack()
        {
            Materials();
            Run("place bf_track_straight_8 -680 0 -564");
            Run("place bf_track_straight_8 -692 0 -564");
            Run("place bf_track_straight_8 -655 0 -564");
            var lights = Placed(Run("place bf_crossing_lights -677 0 -560")).GetComponent<RailCrossing>();
            Run("place bf_locomotive -655 0 -560");
            Run("seconds 2");
            Assert.DoesNotContain(lights.m_lights, l => l.enabled);
            Run("place bf_locomotive -692 0 -560");
            Run("seconds 2");
            Assert.Contains(lights.m_lights, l => l.enabled);
        }

        // The map draws the track, and pins the station and the train where they stand.
        [Fact]
        public void MapShowsTrackStationsAndTrains()
        {
            Materials();
            Run("place bf_track_straight_8 -600 0 -440");
            Run("place bf_track_straight_8 -600 0 -432");
            Run("place bf_station -600 0 -436");
            Run("use #" + W.Placed.Count);
            Run("text Mapton");
            ZDO loco = Zdo(Placed(Run("place bf_locomotive -600 0 -438")));
            Run("seconds 8");
            var pins = Minimap.instance.m_pins;
            Assert.Contains(pins, p => p.m_name == "Mapton");
            Assert.Contains(pins, p => p.m_name == Text.Show(TrainName.Packed(loco)) && Vector3.Distance(p.m_pos, loco.GetPosition()) < 1);
            var track = Minimap.instance.m_mapImageLarge.transform.Find("bf_rail_track").GetComponent<RawImage>();
            Assert.True(track.enabled && track.texture != null);
        }

        // A station under the fog gets its pin once its ground is explored.
        [Fact]
        public void StationPinWaitsForExploring()
        {
            var at = new Vector3(-880, 0, -880);
            ZDO station = ZDOMan.instance.CreateNewZDO(at, Station.Hash);
            station.Set("bf_name", "Fogbank");
            try
            {
                Run("seconds 3");
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "Fogbank");
                Minimap.instance.Explore(at, 10);
                Run("frames 2");
                Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Fogbank");
            }
            finally { ZDOMan.instance.DestroyZDO(station); }
        }

        // The feedback post opens the notice, and its button opens the report page.
        [Fact]
        public void FeedbackPostOpensTheSite()
        {
            Run("give Wood 10");
            Run("place bf_feedback_post -600 0 -400");
            Run("use #" + W.Placed.Count);
            Assert.Contains(Text.Get("feedback_retired"), Run("windows"));
            Run("click " + Text.Get("feedback_open_site"));
            Assert.Equal(FeedbackWindow.ReportPage, Application.OpenedUrls.Last());
            Assert.False(FeedbackWindow.IsOpen);
        }

        // Escape closes the notice and opens nothing.
        [Fact]
        public void EscapeClosesTheNoticeOnly()
        {
            Run("give Wood 10");
            Run("place bf_feedback_post -604 0 -400");
            Run("use #" + W.Placed.Count);
            int opened = Application.OpenedUrls.Count;
            Run("key Escape");
            Assert.False(FeedbackWindow.IsOpen);
            Assert.Equal(opened, Application.OpenedUrls.Count);
        }

        // Without the VR mod there is no headset, rays come from the camera and windows show on the screen.
        [Fact]
        public void VrStaysOffWithoutTheVrMod()
        {
            var vr = W.Plugin.GetType("Belvodex.Vr", true);
            const BindingFlags Static = BindingFlags.Static | BindingFlags.Public;
            Assert.False((bool)vr.GetProperty("Headset", Static).GetValue(null));
            Assert.False((bool)vr.GetProperty("HasHands", Static).GetValue(null));
            var ray = (Ray)vr.GetMethod("PlaceRay", Static).Invoke(null, null);
            Assert.Equal(GameCamera.instance.transform.position, ray.origin);
            Run("give Wood 10");
            Run("place bf_feedback_post -608 0 -400");
            Run("use #" + W.Placed.Count);
            Assert.True(FeedbackWindow.IsOpen);
            Run("key Escape");
            Assert.DoesNotContain("rail vr:", loaded.Log);
        }
    }
}
