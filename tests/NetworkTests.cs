using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RailHost;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // The session, the routed calls and the frame driver, driven as peers of the host would. Pieces
    // stand at x 20 to 80, z -40 to -72; where no piece is needed, bare ZDOs are made at x 3000.
    [Collection("world")]
    public class NetworkTests
    {
        private readonly Loaded loaded;
        public NetworkTests(Loaded loaded) { this.loaded = loaded; }

        private World W => loaded.World;
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private Type T(string name) => W.Plugin.GetType("Belvodex." + name, true);
        private object Field(string type, string name) => T(type).GetField(name, Static).GetValue(null);
        private void Field(string type, string name, object value) => T(type).GetField(name, Static).SetValue(null, value);
        private object Call(string type, string name, params object[] args) => T(type).GetMethod(name, Static).Invoke(null, args);

        private static ZDO Made(string prefab, float z) => ZDOMan.instance.CreateNewZDO(new Vector3(3000f, 0f, z), prefab.GetStableHashCode());
        private static void Send(long peer, string rpc, params object[] args) => ZRoutedRpc.instance.SendAs(peer, rpc, args);
        private string Joined(long peer) { W.Run("peer " + peer); return W.Run("sent"); }

        private string Placed(string line) => W.Run(line).Split(' ')[0];

        // What the pieces of a test cost, so the tests before it leave enough
        private void Materials() { W.Run("give Wood 300"); W.Run("give Stone 100"); W.Run("give Chain 30"); }

        private ZDO Zdo(string placed) => W.Target(placed).GetComponent<ZNetView>().GetZDO();

        // A station ahead on the line the train stands on, joined to nothing, is one leg straight on.
        [Fact]
        public void TripWithinOneLine()
        {
            Materials();
            W.Run("place bf_track_straight_8 20 0 -64");
            W.Run("use " + Placed("place bf_station 20 0 -58"));
            W.Run("text Oneline");
            W.Run("place bf_locomotive 20 0 -62");
            Assert.Matches(@"to Oneline: \d+ m in 1 legs", W.Run("console railask route Oneline"));
        }

        // BackUpShare: a station just behind on a ring is backed to at 50 percent, and driven round to at 0.
        [Fact]
        public void SentTrainBacksUpOnlyWithinTheShare()
        {
            Vector3 at = new Vector3(3100f, 0f, 0f);
            ZDOID first = ZDOID.None;
            for (int i = 0; i < 16; i++)
            {
                Quaternion turn = Quaternion.Euler(0f, -22.5f * i, 0f);
                ZDO piece = ZDOMan.instance.CreateNewZDO(at, "bf_track_curve_left".GetStableHashCode());
                piece.SetRotation(turn);
                if (i == 0) first = piece.m_uid;
                at += turn * new Vector3(-1.8269f, 0f, 9.1844f);
            }
            Call("Graph", "Rebuild");
            object line = ((System.Collections.IEnumerable)T("Graph").GetProperty("Lines").GetValue(null)).Cast<object>()
                .First(l => (ZDOID)l.GetType().GetField("piece").GetValue(l) == first);
            object cursor = Activator.CreateInstance(T("TrackCursor"));
            foreach (var (name, value) in new (string, object)[] { ("line", line), ("s", 4.5f), ("dir", 1) })
                cursor.GetType().GetField(name).SetValue(cursor, value);
            ZDO loco = ZDOMan.instance.CreateNewZDO(new Vector3(3100f, 0f, 4.5f), "bf_locomotive".GetStableHashCode());
            Call("Train", "Save", loco, cursor);
            ZDO station = ZDOMan.instance.CreateNewZDO(new Vector3(3100f, 0f, 1f), "bf_station".GetStableHashCode());
            Assert.Equal(-1, FirstWay(loco, station));
            Field("Settings", "BackUpShare", 0);
            try { Assert.Equal(1, FirstWay(loco, station)); }
            finally { Field("Settings", "BackUpShare", 50); }
        }

        private int FirstWay(ZDO loco, ZDO station)
        {
            object trip = Call("Network", "Plan", loco, station);
            object leg = ((System.Collections.IList)trip.GetType().GetField("legs").GetValue(trip))[0];
            return (int)leg.GetType().GetField("way").GetValue(leg);
        }

        // The console of a station sign lists the trains, each where it stands.
        [Fact]
        public void ConsoleListsTrains()
        {
            Materials();
            W.Run("place bf_track_straight_8 50 0 -64");
            W.Run("place bf_track_straight_8 50 0 -56");
            W.Run("use " + Placed("place bf_station_sign 52.5 0 -50"));
            W.Run("text Eastend");
            string console = Placed("place bf_train_console 54 0 -48");
            W.Run("place bf_locomotive 50 0 -62");
            W.Run("use " + console);
            string shown = W.Run("windows");
            Assert.Contains("Call a train", shown);
            Assert.Contains("at Eastend", shown);
            W.Run("click Close");
        }



        // A player who joins gets the server's settings and the map the others have.
        [Fact]
        public void JoiningPeerGetsSettingsAndMap()
        {
            W.Run("sent");
            string sent = Joined(3001);
            Assert.Contains("bf_rail_settings(ZPackage) to 3001", sent);
            Assert.Contains("bf_rail_map(ZPackage) to 3001", sent);
        }

        // A client takes the server's first package: its hammer the prices and switches, its routing the share that backs up.
        [Fact]
        public void FirstPackageSetsTheClientsHammer()
        {
            List<GameObject> hammer = W.Player.GetBuildPieces().m_pieces;
            int Wood() => hammer.Single(p => p.name == "bf_track_straight_8").GetComponent<Piece>().m_resources.Single(r => r.m_resItem.name == "Wood").m_amount;
            int full = Wood();
            Field("Settings", "TrackCost", 50);
            Field("Settings", "FlatbedWagon", false);
            Field("Settings", "BackUpShare", 80);
            var package = (ZPackage)Call("Settings", "Pack", false);
            Field("Settings", "TrackCost", 100);
            Field("Settings", "FlatbedWagon", true);
            Field("Settings", "BackUpShare", 50);
            Joined(3022);
            ZNet.instance.GetPeer(3022).m_server = true;
            ZNet.instance.m_isServer = false;
            try
            {
                Field("Settings", "known", false);
                Send(3022, "bf_rail_settings", package);
                Assert.Equal(full / 2, Wood());
                Assert.DoesNotContain(hammer, p => p.name == "bf_wagon_flat");
                Assert.Equal(80, Field("Settings", "BackUpShare"));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZNet.instance.RemovePeer(3022);
                Call("Settings", "Load");
                Call("Settings", "Applied");
            }
        }

        // An admin in debug mode opens the menu with its key, it lists the server's values, and a press sets one.
        [Fact]
        public void AdminMenuListsAndSets()
        {
            Field("Settings", "DebugMode", true);
            try
            {
                W.Run("key J");
                Assert.Contains("TopSpeed", W.Run("windows"));
                Assert.Equal("clicked Everything", W.Run("click Everything"));
                Assert.Equal("MobsOnly", Field("Settings", "Hits").ToString());
                W.Run("key J");
            }
            finally
            {
                Call("Settings", "SetForTest", "Hits", "Everything");
                Field("Settings", "DebugMode", false);
            }
        }

        // Refused: a player who is no admin asks for the menu, and a peer sends what only the server sends.
        [Fact]
        public void CallsFromTheWrongPeerAreRefused()
        {
            Joined(3002);
            Send(3002, "bf_rail_values_ask");
            string sent = W.Run("sent");
            Assert.Contains("bf_tell(", sent);
            Assert.DoesNotContain("bf_rail_values(", sent);
            Send(3002, "bf_rail_values", new ZPackage());
            Send(3002, "bf_stations", ZDOID.None, new ZPackage());
            Assert.Contains("peer3002 sent bf_rail_values, which only the server sends", loaded.Log);
            Assert.Contains("peer3002 sent bf_stations, which only the server sends", loaded.Log);
        }

        // In debug mode the server reads an edit of its file and sends it to every player.
        [Fact]
        public void ServerFileEditReachesPlayers()
        {
            string file = Directory.GetFiles(Path.Combine(W.Root, "BepInEx", "config")).Single();
            string before = File.ReadAllText(file);
            try
            {
                File.WriteAllText(file, before.Replace("DebugMode = false", "DebugMode = true"));
                Call("Settings", "Load");
                Joined(3003);
                File.WriteAllText(file, File.ReadAllText(file).Replace("\nTopSpeed = 10", "\nTopSpeed = 12"));
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
                W.Run("seconds 3");
                Assert.Equal(12f, (float)Field("Settings", "TopSpeed"));
                Assert.Contains("bf_rail_settings(ZPackage) to 3003", W.Run("sent"));
                File.Delete(file);
                W.Run("seconds 3");
                Assert.Contains($"the changed file {Path.GetFileName(file)} could not be read", loaded.Log);
            }
            finally
            {
                File.WriteAllText(file, before);
                Call("Settings", "Load");
            }
        }

        // The minute line of the health log names the parts of the rail work the frames took.
        [Fact]
        public void HealthLogTimesTheParts()
        {
            W.Run("seconds 61");
            string line = File.ReadAllLines(Path.Combine(W.Root, "BepInEx", "rail-health.log")).Last(l => l.Contains("rail health:"));
            Assert.Contains(", graph ", line);
            Assert.Contains(", server ", line);
        }

        // The railask command is on the console once a world runs.
        [Fact]
        public void RailaskAnswersOnTheConsole()
        {
            Assert.Matches(@"\d+ trains, \d+ track lines and \d+ stations known on the server", W.Run("console railask trains"));
        }

        // The controls go to the first who takes them, back only from that driver, and a train
        // another peer owns is passed on to it.
        [Fact]
        public void DriveClaims()
        {
            ZDO loco = Made("bf_locomotive", 10);
            Joined(3004);
            Joined(3005);
            Send(3004, "bf_drive", loco.m_uid, 3004L, true, 0);
            Send(3005, "bf_drive", loco.m_uid, 3005L, true, 0);
            Assert.Equal(3004L, loco.GetLong("bf_driver"));
            Send(3005, "bf_drive", loco.m_uid, 3005L, false, 0);
            Assert.Equal(3004L, loco.GetLong("bf_driver"));
            Send(3004, "bf_drive", loco.m_uid, 3004L, false, 0);
            Assert.Equal(0L, loco.GetLong("bf_driver"));
            loco.SetOwner(3005);
            Send(3004, "bf_drive", loco.m_uid, 3004L, true, 0);
            Assert.Equal(0L, loco.GetLong("bf_driver"));
            Assert.Contains($"bf_drive({loco.m_uid}, 3004, True, 1) to 3005", W.Run("sent"));
        }

        // Coal goes in up to the box, the paid coal that does not fit goes back to its sender.
        [Fact]
        public void CoalFillsTheBoxAndTheRestGoesBack()
        {
            ZDO loco = Made("bf_locomotive", 20);
            Joined(3006);
            Send(3006, "bf_coal", loco.m_uid, 30, 30, 3006L, 0);
            Assert.Equal(30, loco.GetInt("bf_coal"));
            Send(3006, "bf_coal", loco.m_uid, 80, 80, 3006L, 0);
            Assert.Equal(100, loco.GetInt("bf_coal"));
            Assert.Contains($"bf_coal_back({loco.m_uid}, 10) to 3006", W.Run("sent"));
        }

        // The low coal warning shows to a player within the horn's reach.
        [Fact]
        public void LowCoalWarningShows()
        {
            W.Run("messages");
            string packed = "\u0002msg_coal_low\u001ftrain\u001eTrain 9\u001fcoal\u001e3\u001ffuel\u001eCoal\u001fmeters\u001e30\u0003";
            Send(3015, "bf_coal_low", packed, W.Player.transform.position);
            Assert.Contains("Train 9 is low on Coal", W.Run("messages"));
        }

        // A train another machine owns is drawn easing over the frames toward where its owner's newer data
        // has it, neither jumping there nor staying put.
        [Fact]
        public void OtherMachinesTrainIsFollowed()
        {
            Materials();
            W.Run("place bf_track_straight_8 80 0 -64");
            W.Run("place bf_track_straight_8 80 0 -56");
            string placed = Placed("place bf_locomotive 80 0 -60");
            ZDO loco = Zdo(placed);
            Joined(3016);
            W.Run($"own {placed} 3016");
            Transform drawn = W.Target(placed).transform;
            float from = drawn.position.z;
            W.Run(FormattableString.Invariant($"set 3016 {placed} bf_at float:{loco.GetFloat("bf_at") + 3f}"));
            Assert.InRange(drawn.position.z - from, 0.05f, 1f);
            W.Run("seconds 3");
            Assert.InRange(drawn.position.z - from, 2.9f, 3.1f);
        }

        // A pump reaches the cart's owner, which writes who holds which end.
        [Fact]
        public void PumpReachesTheCart()
        {
            ZDO cart = Made("bf_handcart", 30);
            Send(3007, "bf_pump", cart.m_uid, 3007L, 1, 1, 0);
            Assert.Equal(3007L, cart.GetLong("bf_front"));
            Send(3007, "bf_pump", cart.m_uid, 3007L, 1, 2, 0);
            Assert.Equal(0L, cart.GetLong("bf_front"));
        }

        // The server asks a player for a horn it does not have.
        [Fact]
        public void ServerAsksForAnUnknownHorn()
        {
            Joined(3008);
            Send(3008, "bf_horn_have", "a3008", "wav", 1000);
            Assert.Contains("bf_horn_send(a3008) to 3008", W.Run("sent"));
        }

        // A train held for a body the server has elsewhere gets the body's real data sent to its owner.
        [Fact]
        public void RefereeTellsTheOwner()
        {
            Joined(3009);
            ZDO body = Made("bf_wagon", 100);
            ZDO loco = Made("bf_locomotive", 40);
            loco.Set("bf_halt_by", body.m_uid);
            loco.Set("bf_halt_at", new Vector3(3000f, 0f, 40f));
            loco.SetOwner(3009);
            W.Run("frames 2");
            Assert.Contains($"bf_not_there({loco.m_uid}, {body.m_uid}", W.Run("sent"));
        }

        // On a client, a train the server says is not there is left out of the way until its owner's data
        // comes in.
        [Fact]
        public void DoubtedTrainComesBackWithItsData()
        {
            Materials();
            W.Run("place bf_track_straight_8 60 0 -72");
            string placed = Placed("place bf_locomotive 60 0 -68");
            ZDO loco = Zdo(placed);
            Joined(3018);
            W.Run($"own {placed} 3018");
            ZNet.instance.m_isServer = false;
            try
            {
                Call("RailObjects", "Doubt", loco.m_uid, "the server has it no more");
                Assert.DoesNotContain(loco, (List<ZDO>)Call("RailObjects", "Locomotives"));
                W.Run($"set 3018 {placed} bf_speed float:0");
                Assert.Contains(loco, (List<ZDO>)Call("RailObjects", "Locomotives"));
            }
            finally { ZNet.instance.m_isServer = true; }
        }

        // With owners on a stranger's trip request is dropped and told, and an admin changes the allow list.
        [Fact]
        public void OwnersGateAndList()
        {
            Field("Settings", "TrainOwners", true);
            try
            {
                ZDO loco = Made("bf_locomotive", 50);
                ZDO station = Made("bf_station", 55);
                loco.Set(ZDOVars.s_creator, 999L);
                loco.Set("bf_allowed", "77 bob");
                Joined(3010);
                Send(3010, "bf_request", loco.m_uid, station.m_uid);
                Assert.Contains("bf_tell(", W.Run("sent"));
                Assert.Contains($"dropped bf_request of peer3010 for {loco.m_uid}", loaded.Log);
                // Far from every player the game lets go of it; the list is written by its owner
                loco.SetOwner(ZDOMan.GetSessionID());
                Send(ZDOMan.GetSessionID(), "bf_allow", loco.m_uid, 77L, false);
                Assert.Equal("", loco.GetString("bf_allowed"));
            }
            finally { Field("Settings", "TrainOwners", false); }
        }

        // The server gives a flatbed its deck key, and tells a player where the flatbed of its bed is.
        [Fact]
        public void FlatbedKeyAndDeckBed()
        {
            Materials();
            W.Run("place bf_track_straight_8 30 0 -64");
            ZDO flatbed = Zdo(Placed("place bf_wagon_flat 30 0 -60"));
            W.Run("frames 1");
            long key = flatbed.GetLong("bf_deck_key");
            Assert.NotEqual(0L, key);
            Joined(3011);
            Send(3011, "bf_bed_ask", key);
            Assert.Contains($"bf_bed_at({key}, True,", W.Run("sent"));
        }
    }
}
