using System;
using System.Linq;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class DeathgazeGrenadeTests : IDisposable {
        public DeathgazeGrenadeTests(PluginFixture fixture) { }
        public void Dispose() => MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");

        // A dead Deathgaze drops a grenade from the ceiling that explodes only on impact: it falls and explodes on the floor.
        [Fact]
        public void TheDeathGrenadeFallsAndExplodesWhenItLands() {
            EnemyParent eye = MutantBodies.Mutant("Deathgaze");
            EngineLoop.Run(120);
            Assert.NotNull(eye.GetComponentInChildren<Deathgaze>(true));
            eye.GetComponentInChildren<Enemy>(true).transform.position = new Vector3(2f, 5.2f, 0f);   // on the start room's ceiling
            eye.GetComponentInChildren<EnemyHealth>(true).Hurt(100000, Vector3.down);
            EngineLoop.Run(30);
            ItemGrenade grenade = UnityEngine.Object.FindObjectsByType<ItemGrenade>(FindObjectsSortMode.None).Single();
            Assert.True(grenade.transform.position.y > 3f);
            float blastHeight = -1f;
            grenade.onDetonate.AddListener(() => blastHeight = grenade.transform.position.y);
            EngineLoop.Run(300);
            Assert.InRange(blastHeight, 0f, 0.3f);
        }
    }
}
