using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class PluginStartTests {
        // As the start example does: the mod loader adds the plug-in, the game loads a level and spawns an enemy.
        [Fact]
        public void StartsAndASurgeLevelTurnsASpawnedEnemyIntoItsMutant() {
            EngineLoop.Reset();
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "mutant-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            string cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
            foreach (string section in new[] { "[Mutation]", "[Mutants]", "[PowerLeech]" }) Assert.Contains(section, cfg);
            Assert.Empty(Species.Load());
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(EnemyParent) && m.Name == "SpawnRPC");

            Lorrato.MergedEnemyMod.Plugin.MutationSurgeInterval.Value = 1;
            SceneManager.LoadScene("Level");
            StandInLevel.Start(0);
            StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck");
            EngineLoop.Run(120);

            EnemyParent duck = EnemyDirector.instance.enemiesSpawned.Single();
            Quackback mutant = Assert.IsType<Quackback>(duck.GetComponentInChildren<Mutation>(true));
            Assert.False(mutant.Faulted);
            Assert.Equal("Quackback", duck.enemyNameLocalized.GetLocalizedString());
            Assert.True(duck.GetComponentInChildren<EnemyHealth>(true).health > 100);
        }
    }
}
