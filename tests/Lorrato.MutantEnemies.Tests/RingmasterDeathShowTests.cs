using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    // The plug-in must have started: a mutation reads its enemy through the species it verified.
    [Collection("plugin")]
    public class RingmasterDeathShowTests {
        public RingmasterDeathShowTests(PluginFixture fixture) { }

        [Fact]
        public void APlayerInTheBeamsIsHitAtMostEveryOtherVolleyAndTheShowSettles() {
            MutantBodies.Level();
            Ringmaster clown = MutantBodies.Build<Ringmaster>(typeof(EnemyBeamer));
            PlayerAvatar player = World.Players[0];
            Traverse.Create(player.playerHealth).Field("health").SetValue(10000);   // lives through every beam
            EngineLoop.Run(2);

            // The star of beams starts where the player stands, so every lit volley reaches them.
            ClownDeath show = ClownDeath.Create(clown, clown.GetComponent<EnemyBeamer>().anim.transform, ClownPhysics.PlayerPoint(player), Vector3.forward, World.Now);
            EngineLoop.Run(200);

            Assert.Equal(ClownDeath.VolleyCountLimit, show.VolleyCount);
            Assert.InRange(show.DamageHits, 1, 7);   // the 0.35 s cooldown outlasts the 0.19 s between volleys
            Assert.True(show.Settled);
        }

        // The game's kick winds up, lands and is over, so the Clown's own acts go on.
        [Fact]
        public void AfterItsKickTheClownActsAgain() {
            MutantBodies.Level();
            Ringmaster clown = MutantBodies.Build<Ringmaster>(typeof(EnemyBeamer));
            EngineLoop.Run(2);
            EnemyBeamer beamer = clown.GetComponent<EnemyBeamer>();
            ClownNative.Kick(beamer, World.Players[0]);
            EngineLoop.Run(90);
            Assert.NotEqual(EnemyBeamer.State.MeleeStart, beamer.currentState);
            Assert.NotEqual(EnemyBeamer.State.Melee, beamer.currentState);
        }
        // Roaming with no player near, the Clown plants a snare on the floor beside it.
        [Fact]
        public void ARoamingClownPlantsASnareOnTheFloor() {
            // The snare's template is made once per process; a reset world has destroyed any earlier one.
            Traverse.Create(typeof(ClownSnare)).Field("_prefab").SetValue(null);
            Traverse.Create(typeof(REPOLib.Modules.NetworkPrefabs)).Field("prefabs").Method("Remove", ClownSnare.PrefabId).GetValue();
            MutantBodies.Level();
            Ringmaster clown = MutantBodies.Build<Ringmaster>(typeof(EnemyBeamer));
            EngineLoop.Run(120);
            clown.transform.position = new Vector3(29f, 0f, 0f);
            EngineLoop.Run(60 * 13);   // the first plant comes after 7 to 12 s
            ClownSnare snare = Object.FindObjectsByType<ClownSnare>(FindObjectsSortMode.None).Single();
            Assert.Equal(0f, snare.transform.position.y, 3);
        }
    }
}
