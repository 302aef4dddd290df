/*
 * Builds a Fusebell on a tricycle 6 m away and walks the player across its view over 480 frames.
 * It records the largest number of charges held in its private list and finally checks that the
 * player's health fell below 100.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class FusebellTests {
        public FusebellTests(PluginFixture fixture) { }

        [Fact]
        public void AFusebellPlantsChargesAheadOfAPlayerInSightAndTheirBlastHurts() {
            MutantBodies.Level();
            Fusebell bell = MutantBodies.Build<Fusebell>(typeof(EnemyTricycle));
            EnemyTricycle tricycle = bell.GetComponent<EnemyTricycle>();
            PlayerAvatar player = World.Players[0];
            EngineLoop.Run(120);
            bell.GetComponent<Enemy>().EnemyTeleported(new Vector3(6f, 0f, 0f));
            int most = 0, spin = 0;
            // The player walks sideways 6 m from the tricycle; the game's spin attack ends after a second.
            for (int f = 0; f < 480; f++) {
                // The player moves along z from -3 to +3 at x = 0, with the avatar and the
                // controller's rigidbody kept at the same point.
                Vector3 at = new Vector3(0f, 0f, -3f + 6f * f / 480f);
                player.transform.position = at;
                PlayerController.instance.rb.position = at;
                EngineLoop.Step();
                most = Mathf.Max(most, Traverse.Create(bell).Field("_charges").GetValue<System.Collections.IList>().Count);
                // A spin attack that lasts more than 60 frames is ended by forcing RoamIdle, so
                // the tricycle keeps roaming and planting charges instead of spinning for the rest
                // of the run.
                if (tricycle.currentState == EnemyTricycle.State.SpinAttack && ++spin > 60) { spin = 0; Traverse.Create(tricycle).Method("SetState", EnemyTricycle.State.RoamIdle).GetValue(); }
            }
            Assert.True(most > 0);
            Assert.True(Traverse.Create(player.playerHealth).Field("health").GetValue<int>() < 100);
        }
    }
}
