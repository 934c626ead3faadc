using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // What a moving train does to what stands on its track and on it: hits, riders, load, the flatbed's deck, and the
    // module's reload; each on its own line of track along z at x 300..440, z -300..-220.
    [Collection("world")]
    public class MovingTests : IDisposable
    {
        private readonly Loaded loaded;
        private readonly Vector3 m_was;
        public MovingTests(Loaded loaded) { this.loaded = loaded; m_was = loaded.World.Player.transform.position; }

        // Up from any seat, and back where the player stood
        public void Dispose()
        {
            Me.StopDoodadControl();
            Me.AttachStop();
            Me.transform.position = m_was;
            W.Frames(1);
        }

        private RailHost.World W => loaded.World;
        private Player Me => W.Player;

        private GameObject Place(string prefab, float x, float z, float y = 0f)
        {
            Assert.StartsWith("#", W.Run(string.Format(CultureInfo.InvariantCulture, "place {0} {1} {2} {3}", prefab, x, y, z)));
            return W.Placed.Last();
        }

        // Ten pieces of straight track along z from -300, a locomotive at -280 with coal, and a car coupled behind it
        private (ZDO loco, GameObject car) Train(float x, string car = "bf_wagon_flat")
        {
            // Up from the seat of the train before
            Me.StopDoodadControl();
            Me.AttachStop();
            foreach (var item in new[] { "Wood 400", "Stone 200", "Chain 40" }) W.Run("give " + item);
            for (int i = 0; i < 10; i++) Place("bf_track_straight_8", x, -300 + 8 * i);
            ZDO loco = Z(Place("bf_locomotive", x, -280));
            loco.Set("bf_coal", 50);
            if (car == null) return (loco, null);
            GameObject wagon = Place(car, x, -287);
            W.Run($"use #{W.Placed.Count} alt");
            Assert.Single(global::Belvodex.Train.WagonIds(loco));
            return (loco, wagon);
        }

        // The placed object of a ZDO, as the commands name it
        private string Of(ZDO zdo) => "#" + (W.Placed.FindIndex(go => go != null && Z(go) == zdo) + 1);

        // The train sent to a station 40 m ahead of it
        private void Send(ZDO loco, float x, string name)
        {
            Place("bf_station", x, -236);
            W.Run($"use #{W.Placed.Count}");
            W.Run("text " + name);
            W.Run("use " + Of(loco));
            Assert.Equal("clicked " + name, W.Run("click " + name));
            // Off the track
            W.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} 0 -280", x + 5f));
        }

        // The driver in the seat, full ahead
        private void Drive(ZDO loco)
        {
            Me.StopDoodadControl();
            Me.AttachStop();
            W.Run($"use {Of(loco)}/seat");
            W.Run("key W");
        }

        private GameObject Spawn(string prefab, float x, float y, float z, string how = "")
        {
            Assert.StartsWith("#", W.Run(string.Format(CultureInfo.InvariantCulture, "spawn {0} {1} {2} {3} {4}", prefab, x, y, z, how)));
            return W.Placed.Last();
        }

        // A boar by a name of its own, for the log
        private Character Boar(string name, float x, float z, float y = 0f, bool tame = false)
        {
            Character boar = Spawn("Boar", x, y, z, tame ? "tame" : "").GetComponent<Character>();
            boar.m_name = name;
            return boar;
        }

        private static ZDO Z(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private static void Near(float expected, float actual, float within = 0.1f) => Assert.InRange(actual, expected - within, expected + within);

        // The horn key in the seat whistles: it plays for the player within the horn's reach and not for one
        // beyond it, and the boar within the scare's reach runs from it while one beyond stays.
        [Fact]
        public void WhistleIsHeardAndScaresWithinItsReach()
        {
            var (loco, _) = Train(460, null);
            Character near = Boar("boar by the whistle", 466, -276), far = Boar("boar out of the scare", 466, -250);
            Vector3 stood = near.transform.position;
            bool Playing() => ZNetScene.instance.FindInstance(loco).GetComponentsInChildren<AudioSource>().Any(a => a.name == Horn.Key && a.isPlaying);
            W.Run($"use {Of(loco)}/seat");
            W.Run("key H");
            Assert.True(Playing());
            W.Run("seconds 1");
            Assert.True(Vector3.Distance(near.transform.position, loco.GetPosition()) > Vector3.Distance(stood, loco.GetPosition()));
            Assert.Contains("boar by the whistle runs from the whistle", loaded.Log);
            Assert.DoesNotContain("boar out of the scare runs", loaded.Log);

            float was = Settings.HornReach;
            Settings.HornReach = 30f;
            try
            {
                W.Run("use");
                W.Run("goto 460 0 -240");
                W.Run("peer 3021");
                W.Run($"send 3021 bf_whistle zdo:{Of(loco)} own");
                Assert.False(Playing());
            }
            finally
            {
                Settings.HornReach = was;
                ZNet.instance.RemovePeer(3021);
            }
        }

        // A driven train hits the boar standing on its track, and its cow catcher breaks the log lying there.
        [Fact]
        public void TrainHitsWhatStandsOnItsTrack()
        {
            var (loco, _) = Train(300, null);
            loco.Set(Upgrades.Key(Upgrades.Catcher), 1);
            Boar("boar 26", 300, -272);
            GameObject log = Spawn("beech_log", 300, 0.3f, -262);
            Drive(loco);
            W.Run("seconds 7");
            Assert.Contains("rail: the train hit boar 26 at", loaded.Log);
            Assert.True(log == null, "the log lies on the track");
        }

        // Only mobs: the tamed boar is spared, the wild one hit. Nothing: no boar is hit, but the catcher still breaks
        // the log.
        [Fact]
        public void HitsAsTheSettingSays()
        {
            var was = Settings.Hits;
            try
            {
                Settings.Hits = Hits.MobsOnly;
                var (first, _) = Train(310, null);
                Boar("tame boar", 310, -272, tame: true);
                Boar("wild boar", 310, -262);
                Drive(first);
                W.Run("seconds 7");
                Assert.DoesNotContain("the train hit tame boar", loaded.Log);
                Assert.Contains("the train hit wild boar", loaded.Log);

                Settings.Hits = Hits.Nothing;
                var (second, _) = Train(320, null);
                second.Set(Upgrades.Key(Upgrades.Catcher), 1);
                Boar("spared boar", 320, -272);
                GameObject log = Spawn("beech_log", 320, 0.3f, -262);
                Drive(second);
                W.Run("seconds 7");
                Assert.DoesNotContain("the train hit spared boar", loaded.Log);
                Assert.True(log == null, "the log lies on the track");
            }
            finally { Settings.Hits = was; }
        }

        // The player, a tamed boar and a dropped item on the flatbed go along with the train.
        [Fact]
        public void RidersGoAlong()
        {
            var (loco, flatbed) = Train(330);
            Vector3 deck = flatbed.transform.position + Vector3.up * Flatbed.Floor;
            Character boar = Boar("riding boar", 330.8f, deck.z + 1f, deck.y, true);
            ItemDrop item = ItemDrop.DropItem(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Wood"), 1, deck + new Vector3(-1f, 0.15f, -1f), Quaternion.identity);
            Send(loco, 330, "Riding");
            W.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1} {2}", deck.x, deck.y, deck.z + 2f));
            W.Frames(1);
            Vector3 train = flatbed.transform.position, player = Me.transform.position, creature = boar.transform.position, thing = item.transform.position;
            W.Run("seconds 15");
            float moved = flatbed.transform.position.z - train.z;
            Assert.True(moved > 30f, "the train moved " + moved);
            Near(moved, Me.transform.position.z - player.z);
            Near(moved, boar.transform.position.z - creature.z);
            Near(moved, item.transform.position.z - thing.z);
        }

        // A train whose wagon holds a full load gathers speed at half the rate and burns twice the coal.
        [Fact]
        public void LoadSlowsTheTrainAndCostsCoal()
        {
            float was = Settings.CoalPer100;
            Settings.CoalPer100 = 15f;
            try
            {
                var (light, _) = Train(350, "bf_wagon");
                var (heavy, wagon) = Train(360, "bf_wagon");
                wagon.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), (int)Upgrades.FullLoad(heavy));
                W.Run("seconds 1.1");
                Assert.Equal(Upgrades.FullLoad(heavy), heavy.GetFloat(Heavy.Load));
                // Each 2 s after it was sent
                Send(light, 350, "Light");
                W.Run("seconds 2");
                float lightSpeed = light.GetFloat("bf_speed");
                Send(heavy, 360, "Heavy");
                W.Run("seconds 2");
                Assert.InRange(heavy.GetFloat("bf_speed") / lightSpeed, 0.4f, 0.6f);
                W.Run("seconds 25");
                Assert.InRange(50 - heavy.GetInt("bf_coal"), 2 * (50 - light.GetInt("bf_coal")) - 1, 2 * (50 - light.GetInt("bf_coal")) + 1);
            }
            finally { Settings.CoalPer100 = was; }
        }

        // A floor and a bed built on the flatbed's deck go with the wagon, weigh on the train, and the player
        // respawns on the bed where the train took it.
        [Fact]
        public void FlatbedCarriesItsDeckAndBed()
        {
            bool was = Settings.DeckBeds;
            Settings.DeckBeds = true;
            try
            {
                var (loco, flatbed) = Train(380);
                Vector3 at = flatbed.transform.position;
                GameObject floor = Place("wood_floor", 380, at.z - 1.5f, Flatbed.Floor);
                GameObject bed = Place("bed", 380, at.z + 1.5f, Flatbed.Floor);
                Assert.NotNull(floor.GetComponentInParent<FlatbedDeck>());
                Assert.Contains("$msg_spawnpointset", W.Run($"use #{W.Placed.Count}"));
                Vector3 local = flatbed.transform.InverseTransformPoint(floor.transform.position);
                Send(loco, 380, "Decked");
                W.Run("seconds 15");
                Assert.True(flatbed.transform.position.z - at.z > 30f);
                Assert.Equal(2 * Heavy.PieceWeight, loco.GetFloat(Heavy.Load));
                Assert.InRange((floor.transform.position - flatbed.transform.TransformPoint(local)).magnitude, 0f, 0.01f);
                Assert.InRange((Z(floor).GetPosition() - flatbed.transform.TransformPoint(local)).magnitude, 0f, 0.01f);

                Game.instance.RequestRespawn(true);
                W.Run("seconds 1");
                Assert.InRange((Me.transform.position - bed.GetComponent<Bed>().GetSpawnPoint()).magnitude, 0f, 0.1f);
            }
            finally
            {
                Settings.DeckBeds = was;
                // Later spawns are at the start again
                Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
            }
        }

        // The deck takes no bed unless beds are allowed there, and nothing while its train moves.
        [Fact]
        public void DeckRefusesBedsWhenOffAndAllWhileMoving()
        {
            var (loco, flatbed) = Train(400);
            Assert.Contains(Text.Get("deck_no_bed"), W.Run($"place bed 400 {Flatbed.Floor} {flatbed.transform.position.z}"));
            Send(loco, 400, "Refusing");
            W.Run("seconds 2");
            Assert.Contains(Text.Get("msg_moving"), W.Run($"place wood_floor 400 {Flatbed.Floor} {flatbed.transform.position.z}"));
        }

        // The reload closes the dispatch window, and the floor on the flatbed sits on its one deck again and
        // goes with it.
        [Fact]
        public void ReloadClosesWindowsAndRestoresTheDeck()
        {
            var (loco, flatbed) = Train(420);
            GameObject floor = Place("wood_floor", 420, flatbed.transform.position.z, Flatbed.Floor);
            W.Run("use " + Of(loco));
            Assert.True(StationMenu.IsOpen);
            Assert.Equal("reloaded", W.Run("reload"));
            Assert.False(StationMenu.IsOpen);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<FlatbedDeck>(true), d => d.Key == Flatbed.KeyOf(Z(flatbed)));
            Assert.NotNull(floor.GetComponentInParent<FlatbedDeck>());
            Vector3 local = flatbed.transform.InverseTransformPoint(floor.transform.position);
            Send(loco, 420, "Reloaded");
            W.Run("seconds 15");
            Assert.InRange((floor.transform.position - flatbed.transform.TransformPoint(local)).magnitude, 0f, 0.01f);
        }
    }
}
