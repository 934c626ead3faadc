using System.Linq;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // The train workshop, owners, upgrades, looks and lights, each test at its own x along z -700 (x 600..840).
    [Collection("world")]
    public class WorkshopTests
    {
        private readonly Loaded loaded;
        public WorkshopTests(Loaded loaded) { this.loaded = loaded; }

        // A locomotive on track at x, with the workshop 8 m beside it, its window open; gives the locomotive.
        private GameObject Yard(float x)
        {
            var world = loaded.World;
            world.Run("give Wood 200");
            world.Run($"place bf_track_straight_8 {x} 0 -700");
            world.Run($"place bf_track_straight_8 {x} 0 -692");
            Assert.StartsWith("#", world.Run($"place bf_locomotive {x} 0 -696"));
            var loco = world.Placed.Last();
            Assert.StartsWith("#", world.Run($"place bf_train_workshop {x + 8} 0 -696"));
            Assert.StartsWith("used", world.Run("use #" + world.Placed.Count));
            return loco;
        }

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private int Count(string item) => loaded.World.Player.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

        // The workshop piece's use opens the window on the vehicles around it, each with its tabs.
        [Fact]
        public void WorkshopOpensOnTheTrainsAround()
        {
            var world = loaded.World;
            try
            {
                Yard(600);
                Assert.True(WorkshopWindow.IsOpen);
                var shown = world.Run("windows");
                Assert.Contains("Locomotive Train", shown);
                foreach (var tab in new[] { "Lights", "Upgrades", "Look" }) Assert.Contains(tab, shown);
                for (int i = 0; i < 3; i++) world.Run("button JoyDPadDown");
                WorkshopWindow.Close(false);
                // Alone, it says there is nothing in reach, and the pad finds its close button
                world.Run("place bf_train_workshop 600 0 -640");
                world.Run("use #" + world.Placed.Count);
                Assert.Contains("No locomotive or wagon within 20 m", world.Run("windows"));
                world.Run("button JoyDPadDown");
                Assert.Contains("rail workshop: the pad is on close, 1 of 1", loaded.Log);
            }
            finally { WorkshopWindow.Close(false); }
        }

        // The builder's name is kept; a stranger's call is dropped and told msg_owned until the owner
        // lets them on in the workshop's players tab.
        [Fact]
        public void OwnersLockAndTheAllowList()
        {
            var world = loaded.World;
            Settings.TrainOwners = true;
            try
            {
                world.Run("peer 8101 Bjorn");
                var loco = Yard(640);
                var zdo = Zdo(loco);
                Assert.Equal(Game.instance.GetPlayerProfile().GetName(), zdo.GetString(Owners.NameKey));
                world.Run("sent");
                ZRoutedRpc.instance.SendAs(8101, zdo.m_uid, Upgrades.Rpc, Upgrades.Engine, 1);
                world.Run("frames 1");
                Assert.Equal(0, Upgrades.Tier(zdo, Upgrades.Engine));
                Assert.Contains("bf_tell", world.Run("sent"));

                Assert.StartsWith("clicked", world.Run("click Players"));
                Assert.StartsWith("clicked", world.Run("click Let Bjorn use it"));
                Assert.Equal(8101, Assert.Single(Owners.Allowed(zdo)).Item1);
                Assert.Contains("Take Bjorn off", world.Run("windows"));
                ZRoutedRpc.instance.SendAs(8101, zdo.m_uid, Upgrades.Rpc, Upgrades.Engine, 1);
                world.Run("frames 1");
                Assert.Equal(1, Upgrades.Tier(zdo, Upgrades.Engine));
                world.Run("click Take Bjorn off");
                Assert.Empty(Owners.Allowed(zdo));
            }
            finally
            {
                WorkshopWindow.Close(false);
                Settings.TrainOwners = false;
                ZNet.instance.RemovePeer(8101);
            }
        }

        // The owner gate: only the builder (or an admin) changes the list, and a player not on it is refused at
        // the locomotive itself, and may not tear it down.
        [Fact]
        public void OnlyTheOwnerChangesTheList()
        {
            var world = loaded.World;
            Settings.TrainOwners = true;
            try
            {
                world.Run("peer 8102 Sigrun");
                var loco = Yard(680);
                WorkshopWindow.Close(false);
                var zdo = Zdo(loco);
                world.Run("sent");
                ZRoutedRpc.instance.SendAs(8102, Owners.AllowRpc, zdo.m_uid, 8102L, true);
                Assert.Empty(Owners.Allowed(zdo));
                Assert.Contains("bf_tell", world.Run("sent"));

                Owners.HostIsAdmin = false;
                zdo.Set(ZDOVars.s_creator, 8102L);
                var target = "#" + (world.Placed.IndexOf(loco) + 1);
                Assert.Contains("This train belongs to", world.Run("use " + target));
                Assert.StartsWith("not removed", world.Run("remove " + target));
            }
            finally
            {
                Owners.HostIsAdmin = true;
                Settings.TrainOwners = false;
                ZNet.instance.RemovePeer(8102);
            }
        }

        // A tier bought in the workshop is paid, written and felt by the train (not while it moves);
        // pressed again it is given back.
        [Fact]
        public void UpgradesTakeEffect()
        {
            var world = loaded.World;
            try
            {
                var zdo = Zdo(Yard(720));
                float top = Train.TopSpeedOf(zdo);
                int iron = Count("Iron");
                world.Run("click Upgrades");
                // A train on the move takes no change
                zdo.Set("bf_speed", 3f);
                world.Run("click Tier 1: +10%");
                Assert.Contains("Stop the train first", world.Run("windows"));
                zdo.Set("bf_speed", 0f);
                world.Run("frames 2");
                Assert.Equal((0, iron), (Upgrades.Tier(zdo, Upgrades.Engine), Count("Iron")));
                Assert.StartsWith("clicked", world.Run("click Tier 1: +10%"));
                world.Run("frames 2");
                Assert.Equal(1, Upgrades.Tier(zdo, Upgrades.Engine));
                Assert.Equal(iron - 10, Count("Iron"));
                Assert.Equal(top * (1f + Settings.UpgradeSpeed / 300f), Train.TopSpeedOf(zdo), 3);
                world.Run("seconds 3.1");
                world.Run("click Tier 1: +10%");
                world.Run("frames 2");
                Assert.Equal(0, Upgrades.Tier(zdo, Upgrades.Engine));
                Assert.Equal(iron, Count("Iron"));
            }
            finally { WorkshopWindow.Close(false); }
        }

        // A tier moves one step at a time, and the locomotive gives its tiers back when it is taken down.
        [Fact]
        public void TiersStepByOneAndAreRefunded()
        {
            var world = loaded.World;
            var loco = Yard(760);
            WorkshopWindow.Close(false);
            var view = loco.GetComponent<ZNetView>();
            Upgrades.Ask(view, Upgrades.Box, 2);
            world.Run("frames 1");
            Assert.Equal(0, Upgrades.Tier(view.GetZDO(), Upgrades.Box));
            Upgrades.Ask(view, Upgrades.Box, 1);
            world.Run("frames 1");
            // The fire door takes coal past the plain box
            view.GetZDO().Set("bf_coal", Settings.MaxCoal);
            world.Run($"use #{world.Placed.IndexOf(loco) + 1}/fire door");
            world.Run("frames 1");
            Assert.Equal(Settings.MaxCoal + 1, view.GetZDO().GetInt("bf_coal"));
            Vector3 at = loco.transform.position;
            Assert.Equal("removed", world.Run("remove #" + (world.Placed.IndexOf(loco) + 1)));
            Assert.Equal(10, Dropped(at, "Iron"));
        }

        // Paint recolours the model; a new wood is paid and gives the old one back, and the wood is
        // refunded when the vehicle comes down.
        [Fact]
        public void LooksArePaidShownAndRefunded()
        {
            var world = loaded.World;
            try
            {
                var loco = Yard(800);
                var zdo = Zdo(loco);
                int berries = Count("Raspberry"), wood = Count("Wood"), tar = Count("Tar"), iron = Count("Iron");
                world.Run("click Look");
                Assert.StartsWith("clicked", world.Run("click red"));
                world.Run("seconds 1");
                Assert.Equal(1, Looks.Of(zdo, Looks.Paint));
                Assert.Equal(berries - 20, Count("Raspberry"));
                Assert.Contains(loco.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => m == Looks.Variant(0, 1));
                world.Run("click dark wood");
                world.Run("seconds 3.1");
                world.Run("click iron");
                world.Run("frames 2");
                Assert.Equal(2, Looks.Of(zdo, Looks.Wood));
                Assert.Equal((wood, tar, iron - 20), (Count("Wood"), Count("Tar"), Count("Iron")));
                WorkshopWindow.Close(false);
                Vector3 at = loco.transform.position;
                world.Run("remove #" + (world.Placed.IndexOf(loco) + 1));
                Assert.Equal(20, Dropped(at, "Iron"));
            }
            finally { WorkshopWindow.Close(false); }
        }

        // A torch taken off and another put on in the workshop; the lamp burns its fuel and takes more,
        // and the vehicle gives back what its spots hold.
        [Fact]
        public void LightsOnTheSpots()
        {
            var world = loaded.World;
            var wood = Lights.PieceOf(Lights.Wood);
            var iron = Lights.PieceOf(Lights.Iron);
            var had = (wood.m_resources, iron.m_resources);
            Piece.Requirement Of(string item, int n) => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = n, m_recover = true };
            // The game's torches have a price: a wood torch resin, an iron torch iron
            wood.m_resources = new[] { Of("Resin", 1) };
            iron.m_resources = new[] { Of("Iron", 2) };
            Pieces.Show();
            try
            {
                var loco = Yard(840);
                var torch = loco.GetComponentsInChildren<RailTorch>(true).First(t => t.m_index == 0);
                int resin = Count("Resin"), irons = Count("Iron");
                world.Run("click 1: Wood torch");
                Assert.Equal(Lights.None, torch.Kind);
                Assert.Equal(resin + 1, Count("Resin"));
                world.Run("click 1: empty");
                Assert.StartsWith("clicked", world.Run("click Iron torch"));
                world.Run("frames 2");
                Assert.Equal(Lights.Iron, torch.Kind);
                Assert.Equal(irons - 2, Count("Iron"));
                Assert.True(torch.m_copies[Lights.Iron].activeSelf);
                WorkshopWindow.Close(false);

                var zdo = Zdo(loco);
                float fuel = zdo.GetFloat("bf_torch0");
                world.Run("seconds 7");
                Assert.True(zdo.GetFloat("bf_torch0") < fuel);
                fuel = zdo.GetFloat("bf_torch0");
                Assert.StartsWith("used", world.Run($"use #{world.Placed.IndexOf(loco) + 1}/torch0"));
                Assert.Equal(fuel + 1f, zdo.GetFloat("bf_torch0"), 2);

                Vector3 at = loco.transform.position;
                world.Run("remove #" + (world.Placed.IndexOf(loco) + 1));
                Assert.Equal((2, 1), (Dropped(at, "Iron"), Dropped(at, "Resin")));
            }
            finally
            {
                WorkshopWindow.Close(false);
                (wood.m_resources, iron.m_resources) = had;
                Pieces.Show();
            }
        }

        private static int Dropped(Vector3 at, string item) => Object.FindObjectsOfType<ItemDrop>()
            .Where(d => Vector3.Distance(d.transform.position, at) < 3f && Utils.GetPrefabName(d.gameObject) == item).Sum(d => d.m_itemData.m_stack);
    }
}
