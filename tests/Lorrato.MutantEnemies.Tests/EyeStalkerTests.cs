using System;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class EyeStalkerTests : IDisposable {
        public EyeStalkerTests(PluginFixture fixture) { }
        public void Dispose() => MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");

        [Theory]
        [InlineData(50f, 2, 0f, false, 2f, 81f)]              // two watchers: 8.5 + 7 a second
        [InlineData(50f, 5, 0f, false, 1f, 86f)]              // five would be 36.5, capped at 36
        [InlineData(50f, 0, 3.9f, false, 1f, 50f)]            // unseen, but not yet four seconds
        [InlineData(50f, 0, 4f, false, 2f, 43f)]              // then it decays 3.5 a second
        [InlineData(50f, 0, float.NaN, false, 1f, 50f)]       // an unknown time never decays
        [InlineData(90f, 0, 10f, true, 1f, 100f)]             // final extraction fills unseen, up to 100
        [InlineData(float.NaN, 1, 0f, false, 1f, 8.5f)]       // a broken gauge restarts at 0
        [InlineData(150f, 1, 0f, false, 0f, 100f)]            // no time passes: only the cap applies
        public void StalkGaugeFillsInSightDecaysLateAndFillsAtFinalExtraction(float current, int visible, float unseen, bool final, float dt, float expected) {
            Assert.Equal(expected, EyeStalkerRules.AdvanceStalk(current, visible, unseen, final, dt), 3);
        }

        [Fact]
        public void HurtCostsItsDamageUpToAFlatPenaltyAndHeavyDamageForcesARelocation() {
            Assert.Equal(35f, EyeStalkerRules.StalkAfterHurt(50f, 15), 3);  // small hits cost their damage
            Assert.Equal(15f, EyeStalkerRules.StalkAfterHurt(50f, 50), 3);  // 20 or more cost a flat 35
            Assert.Equal(0f, EyeStalkerRules.StalkAfterHurt(20f, 30), 3);
            Assert.Equal(100f, EyeStalkerRules.StalkAfterHurt(120f, 0), 3);
            Assert.False(EyeStalkerRules.ShouldForceRelocateOnHurt(39));
            Assert.True(EyeStalkerRules.ShouldForceRelocateOnHurt(40));
        }

        [Fact]
        public void WavePushFadesToTheRimAndScalesWithMassWithinFloors() {
            Assert.Equal(11.5f, EyeStalkerRules.PlayerPushSpeed(0f, 8.5f, false), 3);
            Assert.Equal(8.4f, EyeStalkerRules.PlayerPushSpeed(20f, 8.5f, true), 3);   // at the rim, +1.2 in final extraction
            Assert.Equal(9.35f, EyeStalkerRules.PlayerPushSpeed(4.25f, 0f, false), 3); // a bad limit falls back to the wave radius
            Assert.Equal(7.8f, EyeStalkerRules.PropPushSpeed(2.5f, 0f, 8.5f, true), 3);
            Assert.Equal(10.4f, EyeStalkerRules.PropPushSpeed(0.1f, 0f, 8.5f, true), 3);  // light cart: scale floored at 0.75
            Assert.Equal(3f, EyeStalkerRules.PropPushSpeed(4f, 0f, 8.5f, false), 3);
            Assert.Equal(6f / 0.85f, EyeStalkerRules.PropPushSpeed(0.1f, 0f, 8.5f, false), 3); // light prop: floored at 0.85
        }

        [Theory]
        [InlineData(true, true, 100f, true)]    // never shown while dormant
        [InlineData(false, true, 0f, false)]    // always shown in an ambush
        [InlineData(false, false, 59.9f, true)]
        [InlineData(false, false, 60f, false)]  // shown from 60
        public void AuraShowsInAnAmbushOrFromSixtyPercent(bool dormant, bool ambushing, float stalk, bool suppressed) {
            Assert.Equal(suppressed, EyeStalkerRules.ShouldSuppressAura(dormant, ambushing, stalk));
        }
        // On the start room's ceiling, a player standing 13.5 m off in sight fills the meter while the eye clings there;
        // it moves on to another ceiling and ambushes the player who then comes within 3 m of its spot.
        [Fact]
        public void APlayerInSightFillsTheMeterAndTheEyeAmbushesThem() {
            EnemyParent parent = MutantBodies.Mutant("Eye-Stalker");
            EngineLoop.Run(120);
            EyeStalker stalker = parent.GetComponentInChildren<EyeStalker>(true);
            stalker.transform.SetPositionAndRotation(new Vector3(6f, 5.3f, 0f), Quaternion.LookRotation(Vector3.down, Vector3.forward));
            PlayerAvatar player = MutantBodies.Stand(new Vector3(-7f, 0f, 0f), Vector3.right);
            float lowest = 5.3f;
            for (int f = 0; f < 900 && stalker.transform.position.x < 7f; f++) {
                lowest = Mathf.Min(lowest, stalker.transform.position.y);
                Step(parent);
            }
            Assert.True(lowest > 4.9f);   // clung below the 5.5 m ceiling
            Assert.True(stalker.transform.position.y > 5f);
            Vector3 anchor = Traverse.Create(stalker).Field("_floorAnchor").GetValue<Vector3>();
            MutantBodies.Stand(anchor + new Vector3(-3f, 0f, 0f), Vector3.right);
            for (int f = 0; f < 600; f++) Step(parent);
            Assert.True(MutantJobsTests.Hp(player) < 100);
        }

        private static void Step(EnemyParent parent) {
            parent.SpawnedTimerPause(0.5f);   // the game keeps a watched enemy from despawning
            EngineLoop.Step();
        }
    }
}
