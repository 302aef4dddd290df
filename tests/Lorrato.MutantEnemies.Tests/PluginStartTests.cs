/*
 * Runs the plug-in the way the game would. With the fixture having loaded it, the test checks the
 * written config sections, that Species.Load returns nothing, and the Harmony patch on
 * EnemyParent.SpawnRPC. It then loads the level, spawns one duck and runs 120 frames. The surge
 * level must turn the duck into a Quackback that has not faulted, is named Quackback and has over
 * 100 health.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class PluginStartTests {
        private readonly Plugin plugin;
        public PluginStartTests(PluginFixture fixture) { plugin = fixture.Plugin; }

        // As the start example does: the mod loader adds the plug-in (the fixture), the game loads a level and spawns an enemy.
        [Fact]
        public void StartsAndASurgeLevelTurnsASpawnedEnemyIntoItsMutant() {
            EngineLoop.Reset();

            string cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
            foreach (string section in new[] { "[Mutation]", "[Mutants]", "[PowerLeech]" }) Assert.Contains(section, cfg);
            Assert.Empty(Species.Load());
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(EnemyParent) && m.Name == "SpawnRPC");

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
