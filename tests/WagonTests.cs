using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // The restaurant, the wagon's cargo and sign, train names, the trophy stand and the portal wagon,
    // each on its own track at x 800 to 885, z 300 to 380.
    [Collection("world")]
    public class WagonTests : IDisposable
    {
        private readonly Loaded loaded;
        private readonly Vector3 m_was;
        public WagonTests(Loaded loaded) { this.loaded = loaded; m_was = loaded.World.Player.transform.position; }

        // The player goes back, so a peer that joins later stands nowhere near these trains
        public void Dispose()
        {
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

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private ItemDrop.ItemData Item(string prefab, int amount = 1)
        {
            W.Run($"give {prefab} {amount}");
            return Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);
        }

        // A tag typed on a portal
        private void Tag(GameObject portal, string tag)
        {
            Assert.True(Me.Interact(portal, false, false));
            W.Run("text " + tag);
        }

        // The player steps into a portal's trigger
        private void Step(GameObject trigger)
        {
            Me.transform.position = trigger.transform.position;
            W.Run("frames 3");
        }

        // An item used on a spot, as the hotbar does on what is hovered
        private bool Put(GameObject spot, ItemDrop.ItemData item) => Me.UseItem(Me.GetInventory(), item, false, spot);

        private static string[] Boards(GameObject go, string canvas) => go.GetComponentsInChildren<TextMeshProUGUI>(true)
            .Where(t => t.GetComponentInParent<Canvas>(true).name == canvas).Select(t => t.text).ToArray();

        // Job 37: coal in the hatch lights the stove, which cooks; a seat by it is comfortable, food on the
        // table shows as dishes, and the sign shows the words written on the wagon.
        [Fact]
        public void RestaurantCooksSeatsServesAndSigns()
        {
            var car = OnTrack("bf_wagon_restaurant", 800, 310);
            Item("Coal");
            Assert.True(Me.Interact(Child(car, "stovecoal"), false, false));
            Assert.True(Put(Child(car, "stovetop"), Item("RawMeat")));
            W.Run("seconds 11");
            Assert.Equal("CookedMeat", Zdo(car).GetString("slot0"));
            Assert.True(Child(car, "stovefire").activeSelf);
            Assert.NotNull(Child(car, "stoveflames"));

            Assert.True(Me.Interact(Child(car, "bench"), false, false));
            Assert.Equal(Stove.Comfort, SE_Rested.CalculateComfortLevel(Me));
            Me.AttachStop();

            var table = Child(car, "table");
            table.GetComponent<Container>().GetInventory().MoveItemToThis(Me.GetInventory(), Item("CookedMeat"));
            W.Run("seconds 1");
            Assert.NotNull(table.transform.Find("dish CookedMeat"));

            Assert.True(Me.Interact(car, false, false));
            W.Run("text Dinner Car");
            Assert.All(Boards(car, "cafe sign"), text => Assert.Equal("Dinner Car", text));
        }

        // The stove's rules: a seat is no warmer than anywhere while the stove is cold, the hatch takes only
        // what fits, and the table takes only food.
        [Fact]
        public void RestaurantRules()
        {
            var car = OnTrack("bf_wagon_restaurant", 815, 310);
            Assert.True(Me.Interact(Child(car, "bench"), false, false));
            Assert.NotEqual(Stove.Comfort, SE_Rested.CalculateComfortLevel(Me));
            Me.AttachStop();

            var hatch = Child(car, "stovecoal");
            Item("Coal", Stove.MaxCoal);
            for (int i = 0; i < Stove.MaxCoal; i++) Assert.True(Me.Interact(hatch, false, false));
            W.Run("messages");
            Assert.False(Me.Interact(hatch, false, false));
            Assert.Contains(Text.Get("msg_stove_full"), W.Run("messages"));

            var table = Child(car, "table").GetComponent<Container>().GetInventory();
            table.MoveItemToThis(Me.GetInventory(), Item("RawMeat"));
            Assert.Equal(0, table.NrOfItems());
        }

        // Job 38: a wagon's crates stack up as it fills, its sign shows what is written, and a locomotive
        // is "Train N" on its boards until it is named.
        [Fact]
        public void WagonCargoSignAndTrainName()
        {
            var wagon = OnTrack("bf_wagon", 800, 340);
            var box = wagon.GetComponent<Container>().GetInventory();
            var load = new[] { "Wood", "Stone", "Resin", "Tar", "Copper" };
            for (int i = 0; i < load.Length; i++) box.MoveItemToThis(Me.GetInventory(), Item(load[i]), 1, i, 0);
            W.Run("seconds 1.5");
            // 5 of 18 slots: over 0 and 25 percent
            Assert.Equal(2, wagon.GetComponent<RailCargo>().m_stages.Count(s => s.activeSelf));

            Assert.True(Me.Interact(Child(wagon, "sign"), false, false));
            W.Run("text Hay for Southgate");
            W.Run("frames 2");
            Assert.All(Boards(wagon, "wagon board"), text => Assert.Equal("Hay for Southgate", text));

            var loco = OnTrack("bf_locomotive", 815, 340);
            W.Run("seconds 1");
            int number = Zdo(loco).GetInt(TrainName.Number);
            Assert.True(number > 0);
            Assert.All(Boards(loco, "train name board"), text => Assert.Equal("Train " + number, text));
            Assert.True(Me.Interact(Child(loco, "train name"), false, false));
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

        // Job 39: a trophy set on the locomotive's stand shows there, and falls off when it is taken down.
        [Fact]
        public void TrophyStandHoldsAndDrops()
        {
            var loco = OnTrack("bf_locomotive", 800, 370);
            var stand = Child(loco, "trophy");
            Vector3 drop = Child(stand, "drop").transform.position;
            Assert.True(Put(stand, Item("TrophyDeer")));
            W.Run("frames 2");
            Assert.Equal("TrophyDeer", Zdo(loco).GetString("trophy_item"));
            Assert.Contains(stand.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("TrophyDeer"));
            Assert.Equal("removed", W.Run("remove #" + W.Placed.Count));
            W.Run("frames 2");
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("TrophyDeer") && Vector3.Distance(d.transform.position, drop) < 1f);
        }

        // Job 40: a portal wagon and a game portal with the same tag are paired; the game's portal asks the
        // server where the wagon stands and lands the player there, and the wagon sends them back.
        [Fact]
        public void PortalWagonPairsAndTeleports()
        {
            var car = OnTrack("bf_wagon_portal", 860, 310);
            var gate = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), new Vector3(875, 0, 310), Quaternion.identity);
            Tag(car.GetComponentInChildren<RailPortalBody>().gameObject, "north");
            Tag(gate, "north");
            W.Run("seconds 4");
            Assert.Equal(Zdo(gate).m_uid, Zdo(car).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

            Step(gate.GetComponentInChildren<TeleportWorldTrigger>().gameObject);
            Assert.True(Vector3.Distance(Me.transform.position, car.transform.position) < 3f);
            Step(Child(car, "TELEPORT"));
            Assert.True(Vector3.Distance(Me.transform.position, gate.transform.position) < 3f);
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
            var gate = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), new Vector3(870, 0, 340), Quaternion.identity);
            Tag(car.GetComponentInChildren<RailPortalBody>().gameObject, "south");
            Tag(gate, "south");
            Assert.True(Me.Interact(car.GetComponentInChildren<RailPortalBody>().gameObject, false, true));
            ZRoutedRpc.instance.SendAs(ZDOMan.GetSessionID(), "bf_coal", Zdo(loco).m_uid, 20, 0, ZDOMan.GetSessionID(), 0);
            W.Run("seconds 3");
            Assert.Equal(Zdo(gate).m_uid, Zdo(car).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

            Assert.True(Me.Interact(loco.GetComponentInChildren<RailSeat>().gameObject, false, false));
            W.Run("hold W"); W.Run("frames 3"); W.Run("release W"); W.Run("seconds 1");
            Me.StopDoodadControl();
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
