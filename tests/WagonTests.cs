using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // The restaurant, the wagon's cargo and sign, train names, the trophy stand and the portal wagon,
    // each on its own track at x 800 to 920, z 290 to 380.
    [Collection("world")]
    public class WagonTests : IDisposable
    {
        private readonly Loaded loaded;
        private readonly Vector3 m_was;
        public WagonTests(Loaded loaded) { this.loaded = loaded; m_was = loaded.World.Player.transform.position; }

        // The player goes back, so a peer that joins later stands nowhere near these trains
        public void Dispose()
        {
            Me.StopDoodadControl();
            if (Me.IsAttached()) Me.AttachStop();
            Me.transform.position = m_was;
            W.Run("frames 1");
        }

        private RailHost.World W => loaded.World;
        private Player Me => W.Player;

        // A piece set on 24 m of track laid along z
        private GameObject OnTrack(string prefab, float x, float z)
        {
            W.Run("give Wood 300"); W.Run("give Stone 100"); W.Run("give Chain 30");
            for (int i = -1; i <= 1; i++) W.Run($"place bf_track_straight_8 {x} 0 {z + i * 8 - 4}");
            Assert.StartsWith("#", W.Run($"place {prefab} {x} 0 {z}"));
            return W.Placed.Last();
        }

        private static GameObject Child(GameObject go, string name) =>
            go.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

        // The placed object as the commands name it, or a part of it
        private string Id(GameObject go, string part = "") => $"#{W.Placed.IndexOf(go) + 1}{(part != "" ? "/" + part : "")}";

        // The player goes to a spot of a vehicle, in its own frame
        private void Goto(GameObject go, float x, float y, float z)
        {
            Vector3 at = go.transform.TransformPoint(new Vector3(x, y, z));
            W.Run(FormattableString.Invariant($"goto {at.x} {at.y} {at.z}"));
        }

        // The use key on the object or its part
        private string Use(GameObject go, string part = "", string how = "") => W.Run($"use {Id(go, part)} {how}");

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private void Item(string prefab, int amount = 1) => W.Run($"give {prefab} {amount}");

        // A tag typed on a portal, or on the portal wagon's hull
        private void Tag(GameObject portal, string tag, string part = "")
        {
            Assert.StartsWith("used", Use(portal, part));
            W.Run("text " + tag);
        }

        // The player steps into a portal's trigger
        private void Step(GameObject trigger)
        {
            Vector3 at = trigger.transform.position;
            W.Run(FormattableString.Invariant($"goto {at.x} {at.y} {at.z}"));
            W.Run("frames 2");
        }

        // A game portal, as the scene makes it
        private GameObject Gate(float x, float z)
        {
            Assert.StartsWith("#", W.Run($"spawn portal_wood {x} 0 {z}"));
            return W.Placed.Last();
        }

        private static string[] Boards(GameObject go, string canvas) => go.GetComponentsInChildren<TextMeshProUGUI>(true)
            .Where(t => t.GetComponentInParent<Canvas>(true).name == canvas).Select(t => t.text).ToArray();

        // Coal in the hatch lights the stove, which cooks; a seat by it is comfortable, food on the
        // table shows as dishes, and the sign shows the words written on the wagon.
        [Fact]
        public void RestaurantCooksSeatsServesAndSigns()
        {
            var car = OnTrack("bf_wagon_restaurant", 800, 310);
            Item("Coal");
            Assert.StartsWith("used", Use(car, "stovecoal"));
            Item("RawMeat");
            Assert.StartsWith("used RawMeat", W.Run($"useitem RawMeat {Id(car, "stovetop")}"));
            W.Run("seconds 11");
            Assert.Equal("CookedMeat", Zdo(car).GetString("slot0"));
            Assert.True(Child(car, "stovefire").activeSelf);
            Assert.NotNull(Child(car, "stoveflames"));

            Assert.StartsWith("used", Use(car, "bench"));
            Assert.Equal(Stove.Comfort, SE_Rested.CalculateComfortLevel(Me));
            W.Run("key Space");

            Item("CookedMeat");
            W.Run($"put {Id(car, "table")} CookedMeat");
            W.Run("seconds 1");
            Assert.NotNull(Child(car, "table").transform.Find("dish CookedMeat"));

            // The sign is written at the wagon's side
            Goto(car, 3f, 0f, 0f);
            W.Run(FormattableString.Invariant($"look {car.transform.position.x + 1.2f} 1.2 {car.transform.position.z}"));
            Assert.StartsWith("used [bf_wagon_restaurant", W.Run("use"));
            W.Run("text Dinner Car");
            Assert.All(Boards(car, "cafe sign"), text => Assert.Equal("Dinner Car", text));
        }

        // The stove's rules: a seat is no warmer than anywhere while the stove is cold, the hatch takes only
        // what fits, and the table takes only food.
        [Fact]
        public void RestaurantRules()
        {
            var car = OnTrack("bf_wagon_restaurant", 815, 310);
            Assert.StartsWith("used", Use(car, "bench"));
            Assert.NotEqual(Stove.Comfort, SE_Rested.CalculateComfortLevel(Me));
            W.Run("key Space");

            // On the floor in front of the stove, the hatch below its top
            Goto(car, 0f, 1.3f, -2f);
            Item("Coal", Stove.MaxCoal);
            for (int i = 0; i < Stove.MaxCoal; i++) Assert.StartsWith("used", Use(car, "stovecoal"));
            string full = Use(car, "stovecoal");
            Assert.StartsWith("not used", full);
            Assert.Contains(Text.Get("msg_stove_full"), full);

            Item("RawMeat");
            Assert.StartsWith("0 RawMeat", W.Run($"put {Id(car, "table")} RawMeat"));
            Assert.Equal(0, Child(car, "table").GetComponent<Container>().GetInventory().NrOfItems());
        }

        // A wagon's crates stack up as it fills, its sign shows what is written, and a locomotive
        // is "Train N" on its boards until it is named.
        [Fact]
        public void WagonCargoSignAndTrainName()
        {
            var wagon = OnTrack("bf_wagon", 800, 340);
            foreach (var item in new[] { "Wood", "Stone", "Resin", "Tar", "Copper" }) W.Run($"put {Id(wagon)} {item}");
            W.Run("seconds 1.5");
            // 5 of 18 slots: over 0 and 25 percent
            Assert.Equal(2, W.Run($"components {Id(wagon)}").Split('\n').Count(line => line == "cargo: MeshRenderer"));

            Assert.StartsWith("used", Use(wagon, "sign"));
            W.Run("text Hay for Southgate");
            W.Run("frames 2");
            Assert.All(Boards(wagon, "wagon board"), text => Assert.Equal("Hay for Southgate", text));

            var loco = OnTrack("bf_locomotive", 815, 340);
            W.Run("seconds 1");
            int number = Zdo(loco).GetInt(TrainName.Number);
            Assert.True(number > 0);
            Assert.All(Boards(loco, "train name board"), text => Assert.Equal("Train " + number, text));
            Assert.StartsWith("used", Use(loco, "train name"));
            W.Run("text Northern Star");
            W.Run("frames 2");
            Assert.All(Boards(loco, "train name board"), text => Assert.Equal("Northern Star", text));
        }

        // Numbers come from the world's count: a new locomotive takes the next, and a number is never
        // given twice though its train is gone.
        [Fact]
        public void TrainNumbersAreNeverGivenTwice()
        {
            var first = OnTrack("bf_locomotive", 830, 340);
            W.Run("seconds 1");
            int had = Zdo(first).GetInt(TrainName.Number);
            Assert.Equal("removed", W.Run("remove #" + W.Placed.Count));
            var second = OnTrack("bf_locomotive", 830, 370);
            W.Run("seconds 1");
            Assert.True(Zdo(second).GetInt(TrainName.Number) > had);
        }

        // A trophy set on the locomotive's stand shows there, and falls off when it is taken down.
        [Fact]
        public void TrophyStandHoldsAndDrops()
        {
            var loco = OnTrack("bf_locomotive", 800, 370);
            var stand = Child(loco, "trophy");
            Vector3 drop = Child(stand, "drop").transform.position;
            Item("TrophyDeer");
            // In front of the locomotive, where the stand faces
            Goto(loco, 0f, 0f, 6f);
            Assert.StartsWith("used TrophyDeer", W.Run($"useitem TrophyDeer {Id(loco, "trophy")}"));
            W.Run("frames 1");
            Assert.Equal("TrophyDeer", Zdo(loco).GetString("trophy_item"));
            Assert.Contains(stand.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("TrophyDeer"));
            Assert.Equal("removed", W.Run("remove #" + W.Placed.Count));
            W.Run("frames 2");
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("TrophyDeer") && Vector3.Distance(d.transform.position, drop) < 1f);
        }

        // A portal wagon and a game portal with the same tag are paired; the game's portal asks the
        // server where the wagon stands and lands the player there, and the wagon sends them back; a new tag unpairs.
        [Fact]
        public void PortalWagonPairsAndTeleports()
        {
            var car = OnTrack("bf_wagon_portal", 860, 310);
            var gate = Gate(875, 310);
            Tag(car, "north", "collider");
            Tag(gate, "north");
            W.Run("seconds 4");
            Assert.Equal(Zdo(gate).m_uid, Zdo(car).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

            Step(gate.GetComponentInChildren<TeleportWorldTrigger>().gameObject);
            Assert.True(Vector3.Distance(Me.transform.position, car.transform.position) < 3f);
            Step(Child(car, "TELEPORT"));
            Assert.True(Vector3.Distance(Me.transform.position, gate.transform.position) < 3f);

            // Tagged anew, the wagon is let go of by the game's portal too
            Tag(car, "north7", "collider");
            W.Run("seconds 6");
            Step(gate.GetComponentInChildren<TeleportWorldTrigger>().gameObject);
            Assert.True(Vector3.Distance(Me.transform.position, gate.transform.position) < 3f);
        }

        // A portal wagon paired with another lands the player once at the far wagon, through the server, and not
        // while the far wagon's train moves.
        [Fact]
        public void PortalWagonToWagon()
        {
            var near = OnTrack("bf_wagon_portal", 900, 300);
            var loco = OnTrack("bf_locomotive", 920, 306);
            W.Run("place bf_wagon_portal 920 0 299");
            var far = W.Placed.Last();
            Assert.StartsWith("used", Use(far, "collider", "alt"));
            Tag(near, "east", "collider");
            Tag(far, "east", "collider");
            W.Run("seconds 4");
            Assert.Equal(Zdo(far).m_uid, Zdo(near).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

            Step(Child(near, "TELEPORT"));
            W.Run("seconds 2");
            Assert.True(Vector3.Distance(Me.transform.position, far.transform.position) < 3f);

            Zdo(loco).Set("bf_coal", 20);
            Assert.StartsWith("used", Use(loco, "seat"));
            W.Run("hold W"); W.Run("frames 3"); W.Run("release W"); W.Run("seconds 1");
            W.Run("use");
            W.Run("messages");
            Step(Child(near, "TELEPORT"));
            W.Run("seconds 1");
            Assert.Contains(Text.Get("msg_moving"), W.Run("messages"));
            Assert.True(Vector3.Distance(Me.transform.position, near.transform.position) < 3f);
        }

        // A portal wagon refuses travel while its train moves, both stepping into it and coming to it through
        // the server from the game's portal.
        [Fact]
        public void PortalRefusesWhileItsTrainMoves()
        {
            var loco = OnTrack("bf_locomotive", 885, 340);
            W.Run("place bf_track_straight_8 885 0 356");
            W.Run("place bf_wagon_portal 885 0 332");
            var car = W.Placed.Last();
            var gate = Gate(870, 340);
            Tag(car, "south", "collider");
            Tag(gate, "south");
            Assert.StartsWith("used", Use(car, "collider", "alt"));
            ZRoutedRpc.instance.SendAs(ZDOMan.GetSessionID(), "bf_coal", Zdo(loco).m_uid, 20, 0, ZDOMan.GetSessionID(), 0);
            W.Run("seconds 3");
            Assert.Equal(Zdo(gate).m_uid, Zdo(car).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

            Assert.StartsWith("used", Use(loco, "seat"));
            W.Run("hold W"); W.Run("frames 3"); W.Run("release W"); W.Run("seconds 1");
            W.Run("use");
            W.Run("messages");
            Step(Child(car, "TELEPORT"));
            Assert.Contains(Text.Get("msg_moving"), W.Run("messages"));
            Assert.True(Vector3.Distance(Me.transform.position, gate.transform.position) > 5f);
            Step(gate.GetComponentInChildren<TeleportWorldTrigger>().gameObject);
            Assert.Contains(Text.Get("msg_moving"), W.Run("messages"));
            Assert.True(Vector3.Distance(Me.transform.position, car.transform.position) > 5f);
            Assert.True(Mathf.Abs(Zdo(loco).GetFloat("bf_speed")) > 0.01f);
        }
    }
}
