using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // The mod's prefabs, the hammer, the prices and the refunds, around x -80, z 20..70.
    [Collection("world")]
    public class PiecesTests
    {
        private readonly Loaded loaded;
        public PiecesTests(Loaded loaded) { this.loaded = loaded; }

        private static Piece PieceOf(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();

        // Every piece is in the scene and on the hammer, under the Railroads tab, with its price.
        [Fact]
        public void EveryPieceIsOnTheHammer()
        {
            var hammer = loaded.World.Player.GetBuildPieces().m_pieces;
            foreach (var spec in Pieces.Specs)
            {
                var piece = PieceOf(spec.prefab);
                Assert.Contains(piece.gameObject, hammer);
                Assert.Equal(BuildTab.Tag, piece.m_usageTags);
                Assert.NotEmpty(piece.m_resources);
            }
            Assert.NotNull(ZNetScene.instance.GetPrefab(TrainName.WorldPrefab));
        }

        // Pieces learned again are counted in one message, not told one by one.
        [Fact]
        public void LearningTellsOnce()
        {
            var player = loaded.World.Player;
            loaded.World.Run("messages");
            foreach (var name in new[] { "bf_wagon", "bf_handcart" }) player.m_knownRecipes.Remove(PieceOf(name).m_name);
            player.UpdateKnownRecipesList();
            var told = loaded.World.Run("messages").Split('\n');
            Assert.Single(told, line => line.StartsWith("Unlock: Railroads"));
            Assert.Contains(PieceOf("bf_wagon").m_name, player.m_knownRecipes);
        }

        // A piece gives back what it was paid, though its price changed since.
        [Fact]
        public void RemovedTrackGivesBackWhatWasPaid()
        {
            var world = loaded.World;
            world.Run("give Wood 20");
            world.Run("give Stone 20");
            Assert.StartsWith("#", world.Run("place bf_track_straight -70 0 60"));
            var track = world.Placed.Last();
            Vector3 at = track.transform.position;
            int was = Settings.TrackCost;
            try
            {
                Settings.TrackCost = 50;
                Pieces.Show();
                Assert.Equal("removed", world.Run("remove #" + world.Placed.Count));
            }
            finally
            {
                Settings.TrackCost = was;
                Pieces.Show();
            }
            var back = Object.FindObjectsOfType<ItemDrop>().Where(d => Vector3.Distance(d.transform.position, at) < 3f)
                .GroupBy(d => Utils.GetPrefabName(d.gameObject)).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
            Assert.Equal(4, back.GetValueOrDefault("Wood") + back.GetValueOrDefault("RoundLog"));
            Assert.Equal(2, back.GetValueOrDefault("Stone"));
        }

        // The file's prices count from the first world it is entered with, though the hammer was set up before the
        // session read the file.
        [Fact]
        public void FilePricesCountFromTheFirstWorld()
        {
            var world = loaded.World;
            string file = Directory.GetFiles(Path.Combine(world.Root, "BepInEx", "config")).Single();
            string before = File.ReadAllText(file);
            int Count(string item) => world.Player.GetInventory().CountItems("$item_" + item.ToLowerInvariant());
            try
            {
                File.WriteAllText(file, before.Replace("\nTrackCost = 100", "\nTrackCost = 50"));
                Assert.Equal("loaded", world.Run("load"));
                int wood = Count("Wood"), stone = Count("Stone");
                Assert.StartsWith("#", world.Run("place bf_track_straight_8 -60 0 40"));
                Assert.Equal((wood - 4, stone - 2), (Count("Wood"), Count("Stone")));
            }
            finally
            {
                File.WriteAllText(file, before);
                world.Run("load");
            }
        }
    }
}
