using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    // The plug-in's Harmony patches and static config entries last for the whole process, so it starts once,
    // as the mod loader adds it; the tests that need it share this collection.
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }

    public sealed class PluginFixture {
        public Plugin Plugin { get; }

        public PluginFixture() {
            EngineLoop.Reset();
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "mutant-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The host freezes its generation settings at their first use in the (one, offline) room, so
            // every level is made a surge level without a cap before any frame runs.
            Lorrato.MergedEnemyMod.Plugin.MutationSurgeInterval.Value = 1;
            Lorrato.MergedEnemyMod.Plugin.MutationMaxMutantsPerLevel.Value = 0;
        }
    }
}
