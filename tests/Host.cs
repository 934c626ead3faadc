using System;
using System.IO;
using RailHost;
using Xunit;

namespace Belvodex.Tests
{
    // The mod keeps static state and patches once per process: every test shares one world with the plug-in loaded.
    public sealed class Loaded
    {
        public readonly World World;

        public Loaded()
        {
            string root = Path.Combine(Path.GetTempPath(), "rail-tests-" + Guid.NewGuid().ToString("N"));
            World = World.Start(root);
        }

        public string Log => File.ReadAllText(Path.Combine(World.Root, "BepInEx", "LogOutput.log"));
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<Loaded> { }
}
