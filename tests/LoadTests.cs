using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Belvodex.Tests
{
    [Collection("world")]
    public class LoadTests
    {
        private readonly Loaded loaded;
        public LoadTests(Loaded loaded) { this.loaded = loaded; }

        // BepInEx wakes the plug-in, which patches the game, binds its settings and says it is ready.
        [Fact]
        public void PluginLoads()
        {
            Assert.Matches(new Regex(@"rails ready, version 0\.4\.9-[0-9a-f]{8}"), loaded.Log);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(ZNetScene) && m.Name == "Awake");
            string config = Directory.GetFiles(Path.Combine(loaded.World.Root, "BepInEx", "config")).Single();
            Assert.Contains("TopSpeed", File.ReadAllText(config));
        }
    }
}
