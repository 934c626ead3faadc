using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // Trains that run: sent, called, driven, pumped, coupled, held; each on its own line of track along z at
    // x 600..740.
    [Collection("world")]
    public class TrainTests
    {
        private readonly Loaded loaded;
        public TrainTests(Loaded loaded) { this.loaded = loaded; }

        private RailHost.World W => loaded.World;

        private GameObject Place(string prefab, float x, float z, float yaw = 0f)
        {
            Assert.StartsWith("#", W.Run(string.Format(CultureInfo.InvariantCulture, "place {0} {1} 0 {2} {3}", prefab, x, z, yaw)));
            return W.Placed.Last();
        }

        // Straight track along z from z0, so many pieces of 8 m, and what they and the vehicles take
        private void Track(float x, float z0, int pieces)
        {
            foreach (var item in new[] { "Wood 400", "Stone 200", "Chain 40" }) W.Run("give " + item);
            for (int i = 0; i < pieces; i++) Place("bf_track_straight_8", x, z0 + 8 * i);
        }

        // The object used as the use key does, a /part of it, or with alt
        private string Use(GameObject go, string how = "") => W.Run($"use #{W.Placed.IndexOf(go) + 1}{(how.StartsWith("/") ? how : " " + how)}");

        private void UsePart(GameObject go, string part)
        {
            // Up from whatever seat or handle an earlier test left the player in
            W.Player.StopDoodadControl();
            W.Player.AttachStop();
            Use(go, "/" + part);
        }

        private GameObject Station(float x, float z, string name, float yaw = 0f)
        {
            GameObject station = Place("bf_station", x, z, yaw);
            Use(station);
            W.Run("text " + name);
            return station;
        }

        private static ZDO Z(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private static float StopZ(GameObject station)
        {
            Assert.True(Belvodex.Station.StopPoint(Z(station), out Vector3 stop));
            return stop.z;
        }

        private void Send(GameObject loco, string station)
        {
            Use(loco);
            Assert.Equal("clicked " + station, W.Run("click " + station));
        }

        private static void Near(float expected, float actual, float within = 0.05f) => Assert.InRange(actual, expected - within, expected + within);

        // Sent from its menu without the coal the trip takes, the train stays; with it, it runs to the
        // station burning coal by the metre, warns as it falls to the low mark, and stops there with its wagons behind.
        [Fact]
        public void SentTrainRunsToTheStationBurningCoal()
        {
            Track(600, 0, 12);
            GameObject station = Station(600, 80, "Eighteen");
            GameObject loco = Place("bf_locomotive", 600, 10);
            GameObject[] wagons = { Place("bf_wagon", 600, 5), Place("bf_wagon", 600, 1) };
            foreach (GameObject wagon in wagons) Use(wagon, "alt");
            Assert.Equal(2, Train.WagonIds(Z(loco)).Count);
            Vector3 start = Z(loco).GetPosition();

            float was = Settings.CoalPer100;
            Settings.CoalPer100 = 15f;
            try
            {
                Send(loco, "Eighteen");
                W.Run("seconds 1");
                Assert.False(Z(loco).GetBool("bf_moving"));
                Near(start.z, Z(loco).GetPosition().z, 0.001f);

                Z(loco).Set("bf_coal", 20);
                Send(loco, "Eighteen");
                W.Run("seconds 20");
            }
            finally { Settings.CoalPer100 = was; }

            ZDO zdo = Z(loco);
            Assert.False(zdo.GetBool("bf_moving"));
            Near(StopZ(station), zdo.GetPosition().z);
            Near(StopZ(station) - 5.25f, Z(wagons[0]).GetPosition().z);
            Near(StopZ(station) - 9.35f, Z(wagons[1]).GetPosition().z);
            Assert.Equal(20 - Mathf.FloorToInt((zdo.GetPosition().z - start.z) * 0.15f), zdo.GetInt("bf_coal"));
            Assert.Contains($"rail coal: the train {zdo.m_uid} has 10 left", loaded.Log);
        }

        // A train called from a station's console comes there; one with no track to it is listed so.
        [Fact]
        public void CalledTrainComes()
        {
            Track(620, 0, 10);
            Station(620, 14, "CallFrom");
            GameObject to = Station(620, 60, "CallTo");
            GameObject loco = Place("bf_locomotive", 620, 14);
            Z(loco).Set("bf_coal", 20);
            Place("bf_track_straight_8", 620, 88);
            Place("bf_track_straight_8", 620, 96);
            Place("bf_locomotive", 620, 94);
            UsePart(to, "console");
            Assert.Contains("no track", W.Run("windows"));
            Assert.Equal("clicked at CallFrom", W.Run("click at CallFrom"));
            W.Run("seconds 12");
            Near(StopZ(to), Z(loco).GetPosition().z);
        }

        // A trip keeps to its route at a switch set the other way, and a trip of two legs backs out of the branch and
        // runs on along the main line.
        [Fact]
        public void TripKeepsToItsRouteAndRunsItsLegs()
        {
            Track(640, 0, 3);
            Place("bf_track_switch_right", 640, 24);
            for (int i = 0; i < 5; i++) Place("bf_track_straight_8", 640, 32 + 8 * i);
            for (int i = 0; i < 3; i++) Place("bf_track_straight_8", 641.8269f + 3.0615f * i, 33.1844f + 7.3911f * i, 22.5f);
            GameObject branch = Station(646.4f, 44.27f, "Branch", 22.5f);
            GameObject main = Station(640, 62, "Main");
            GameObject loco = Place("bf_locomotive", 640, 10);
            GameObject wagon = Place("bf_wagon", 640, 5);
            Use(wagon, "alt");
            Z(loco).Set("bf_coal", 20);
            Z(loco).Set("bf_switch", -1);

            Send(loco, "Branch");
            W.Run("seconds 14");
            Assert.True(Belvodex.Station.StopPoint(Z(branch), out Vector3 stop));
            Assert.InRange((Z(loco).GetPosition() - stop).magnitude, 0f, 0.05f);

            Send(loco, "Main");
            W.Run("seconds 40");
            Near(StopZ(main), Z(loco).GetPosition().z);
            Near(640, Z(wagon).GetPosition().x);
            Assert.Contains($"the train {Z(loco).m_uid} to Main turns", loaded.Log);
        }

        // From the seat the driver throws the switch and drives onto the branch, backs onto the main line,
        // and getting up gives up the drive.
        [Fact]
        public void DriverDrivesForwardAndBack()
        {
            Track(660, 0, 3);
            Place("bf_track_switch_right", 660, 24);
            Place("bf_track_straight_8", 661.8269f, 33.1844f, 22.5f);
            Place("bf_track_straight_8", 664.8884f, 40.5755f, 22.5f);
            GameObject loco = Place("bf_locomotive", 660, 10);
            ZDO zdo = Z(loco);
            zdo.Set("bf_coal", 20);
            UsePart(loco, "seat");
            Assert.Equal(ZDOMan.GetSessionID(), zdo.GetLong("bf_driver"));

            W.Run("key D");
            W.Run("key W");
            W.Run("seconds 5");
            Assert.Equal(1, zdo.GetInt("bf_switch"));
            Assert.Equal(1, zdo.GetInt("bf_gear"));
            Assert.True(zdo.GetPosition().x > 661f, "on the branch: " + zdo.GetPosition());

            W.Run("key S");
            W.Run("key S");
            W.Run("seconds 10");
            Assert.True(zdo.GetPosition().z < 12f && Mathf.Abs(zdo.GetPosition().x - 660f) < 0.01f, "back on the main line: " + zdo.GetPosition());

            W.Run("key Space");
            Assert.Equal(0L, zdo.GetLong("bf_driver"));
            Assert.False(Train.Controls.ContainsKey(zdo.m_uid));
            W.Run("seconds 5");
            Assert.Equal(0f, zdo.GetFloat("bf_speed"));
        }

        // Strokes on the handle pump the cart along; letting go gives up the drive.
        [Fact]
        public void HandcartPumpsAlong()
        {
            Track(680, 0, 5);
            GameObject cart = Place("bf_handcart", 680, 12);
            ZDO zdo = Z(cart);
            float start = zdo.GetPosition().z;
            UsePart(cart, "handle front");
            for (int i = 0; i < 4; i++)
            {
                W.Run("hold Space");
                W.Run("seconds 0.6");
                W.Run("release Space");
                W.Run("seconds 0.6");
            }
            Assert.True(zdo.GetPosition().z > start + 2f, "pumped to " + zdo.GetPosition().z);
            // The use key at nothing lets go
            W.Run("look 680 30 40");
            W.Run("use");
            Assert.Equal(0L, zdo.GetLong("bf_driver"));
        }

        // Wagons standing behind the train couple, and one uncoupled takes the one behind it along.
        [Fact]
        public void WagonsCoupleAndUncouple()
        {
            Track(700, 0, 4);
            GameObject loco = Place("bf_locomotive", 700, 20);
            GameObject first = Place("bf_wagon", 700, 15);
            GameObject second = Place("bf_wagon", 700, 11);
            Use(first, "alt");
            Use(second, "alt");
            Assert.Equal(new[] { Z(first).m_uid, Z(second).m_uid }, Train.WagonIds(Z(loco)));
            Assert.Same(Z(loco), Train.Pulling(Z(second).m_uid));

            Use(first, "alt");
            Assert.Empty(Train.WagonIds(Z(loco)));
            Assert.Null(Train.Pulling(Z(second).m_uid));
        }

        // The engine upgrade raises the top speed, the coal upgrade halves the coal burnt.
        [Fact]
        public void UpgradesTakeEffectOnTheRun()
        {
            Track(720, 0, 12);
            GameObject loco = Place("bf_locomotive", 720, 10);
            ZDO zdo = Z(loco);
            zdo.Set(Upgrades.Key(Upgrades.Engine), 3);
            zdo.Set(Upgrades.Key(Upgrades.Coal), 3);
            zdo.Set("bf_coal", 20);
            float start = zdo.GetPosition().z, was = Settings.CoalPer100;
            Settings.CoalPer100 = 10f;
            try
            {
                UsePart(loco, "seat");
                W.Run("key W");
                W.Run("seconds 5.5");
            }
            finally { Settings.CoalPer100 = was; }
            Near(Settings.TopSpeed * 1.3f, zdo.GetFloat("bf_speed"), 0.01f);
            Assert.Equal(20 - Mathf.FloorToInt((zdo.GetPosition().z - start) * 0.05f), zdo.GetInt("bf_coal"));
            W.Run("key Space");
        }

        // A sent train stops short of a wagon standing in its way, and writes what holds it for the server.
        [Fact]
        public void SentTrainWaitsForWhatHoldsTheTrack()
        {
            Track(740, 0, 9);
            Station(740, 66, "Over");
            GameObject standing = Place("bf_wagon", 740, 52);
            GameObject loco = Place("bf_locomotive", 740, 10);
            ZDO zdo = Z(loco);
            zdo.Set("bf_coal", 20);

            Send(loco, "Over");
            W.Run("seconds 20");
            float wagonBack = Z(standing).GetPosition().z - 2.05f;
            Assert.InRange(zdo.GetPosition().z, wagonBack - 3f - 0.75f, wagonBack - 3f - 0.5f);
            Assert.Equal(Z(standing).m_uid, zdo.GetZDOID(Referee.HaltBy));
            Assert.Contains($"the train {zdo.m_uid} to Over stands", loaded.Log);
        }

        // After a restart every object has a new id, and the train still pulls its wagon by the wagon's.
        [Fact]
        public void WagonsStayLinkedAfterARestart()
        {
            Track(780, 0, 3);
            Vector3 train = Z(Place("bf_locomotive", 780, 16)).GetPosition();
            GameObject wagon = Place("bf_wagon", 780, 11);
            Use(wagon, "alt");
            ZDOID was = Z(wagon).m_uid;
            Vector3 car = Z(wagon).GetPosition();
            Assert.Equal("loaded", W.Run("load"));
            W.Run("seconds 2");
            ZDO At(Vector3 at) => ZDOMan.instance.m_objectsByID.Values.Single(z => (z.GetPosition() - at).sqrMagnitude < 0.01f && z.GetPrefab() != "bf_track_straight_8".GetStableHashCode());
            Assert.NotEqual(was, At(car).m_uid);
            Assert.Equal(new[] { At(car).m_uid }, Train.WagonIds(At(train)));
        }

        // The driver of a train sits in its seat again after the module reloads, with the controls he had.
        [Fact]
        public void DriverIsReseatedAfterAReload()
        {
            Track(760, 0, 3);
            GameObject loco = Place("bf_locomotive", 760, 10);
            ZDOID id = Z(loco).m_uid;
            UsePart(loco, "seat");
            W.Run("key D");
            W.Run("key W");
            Assert.Equal("reloaded", W.Run("reload"));
            W.Run("seconds 1");
            Assert.IsType<RailSeat>(W.Player.m_doodadController);
            Assert.Equal(id, ((RailSeat)W.Player.m_doodadController).Loco);
            Assert.Equal((1f, 1), Train.Controls[id]);
            W.Run("key Space");
        }
    }
}
