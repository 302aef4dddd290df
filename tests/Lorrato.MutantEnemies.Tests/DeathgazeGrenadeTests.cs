using System;
using System.Linq;
using HarmonyLib;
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

        // A Deathgaze that has hung on the ceiling a while, killed above the player's side, drops its grenade; it lands
        // beside the player and the blast hurts them.
        [Fact]
        public void TheDeathGrenadeOfAnEyeOnTheCeilingHurtsThePlayerBelow() {
            EnemyParent eye = MutantBodies.Mutant("Deathgaze");
            EngineLoop.Run(60);
            PlayerAvatar player = GameDirector.instance.PlayerList[0];   // at x = -2
            eye.GetComponentInChildren<Enemy>(true).transform.position = new Vector3(-1f, 5.2f, 0f);
            EngineLoop.Run(60);
            int hp0 = Traverse.Create(player.playerHealth).Field("health").GetValue<int>();
            eye.GetComponentInChildren<EnemyHealth>(true).Hurt(100000, Vector3.down);
            EngineLoop.Run(300);
            Assert.True(Traverse.Create(player.playerHealth).Field("health").GetValue<int>() < hp0);
        }
    }
}
