using System;
using System.IO;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class CatalogMutationTests {
        public CatalogMutationTests(PluginFixture fixture) { }

        // Every mutant: on a surge level without a cap a native enemy spawns, becomes its catalogue mutant, is renamed,
        // gets more health, and its mutation runs a few hundred frames without faulting.
        [Theory]
        [InlineData("Power Leech")] [InlineData("Deathgaze")] [InlineData("Eye-Stalker")] [InlineData("Fenrir")]
        [InlineData("Quackback")] [InlineData("Fusebell")] [InlineData("Pickpocket")] [InlineData("Switchblade")]
        [InlineData("Skullblaster")] [InlineData("Broodspitter")] [InlineData("Mindward")] [InlineData("Wrangler")]
        [InlineData("House Edge")] [InlineData("Hooligan")] [InlineData("Abductor")] [InlineData("Heartbreak")]
        [InlineData("Necromancer")] [InlineData("Gravekeeper")] [InlineData("Railgun")] [InlineData("Hercules")]
        [InlineData("Threadwraith")] [InlineData("Ringmaster")] [InlineData("Silkweaver")] [InlineData("Mirrorbound")]
        [InlineData("Hijacker")] [InlineData("Ricochet")] [InlineData("Rupture")] [InlineData("Boomday Boy")]
        [InlineData("Dullahan")] [InlineData("Ambush Bug")] [InlineData("Blast Crew")] [InlineData("Big Bang")]
        [InlineData("Ronin")] [InlineData("Singularity")]
        public void SurgeLevelTurnsTheNativeEnemyIntoItsMutantThatKeepsRunning(string mutant) {
            MutationDefinition definition = MutationCatalog.Definitions.Single(d => d.Name == mutant);
            // Where the enemy has two mutants, the host turns the other one off in the lobby, so this one is the pick.
            string others = string.Join(", ", MutationCatalog.Definitions.Where(d => d.Controller == definition.Controller && d != definition).Select(d => d.Name));
            MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, others);
            SceneManager.LoadScene("Level");
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try {
                StandInLevel.Start(0);
                MutantBodies.PlayerModel(GameDirector.instance.PlayerList[0]);
                GameObject body = StandInEnemyBody.Build(definition.Controller, definition.Controller.Name);
                int nativeHealth = body.GetComponentInChildren<EnemyHealth>(true).health;
                EngineLoop.Run(300);

                EnemyParent parent = body.GetComponent<EnemyParent>();
                Component mutation = parent.GetComponentInChildren(definition.MutationType, true);
                Assert.NotNull(mutation);
                Assert.Equal(mutant, parent.enemyNameLocalized.GetLocalizedString());
                Assert.True(parent.GetComponentInChildren<EnemyHealth>(true).health > nativeHealth);
                string faults = string.Join(Environment.NewLine, log.ToString().Split('\n').Where(line => line.Contains(" stopped (")));
                if (mutation is Mutation current) Assert.False(current.Faulted, faults);
                // The legacy mutants have no fault flag: an exception out of their own methods is logged by the frame loop.
                Assert.DoesNotContain("at " + definition.MutationType.FullName + ".", log.ToString());
            } finally {
                Console.SetOut(console);
                MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");
            }
        }
    }
}
