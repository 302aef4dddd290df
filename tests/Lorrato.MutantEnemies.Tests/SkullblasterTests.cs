using System;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class SkullblasterTests : IDisposable {
        public SkullblasterTests(PluginFixture fixture) { }
        public void Dispose() => MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");

        [Theory]
        [InlineData(float.NaN, 0f)]
        [InlineData(1f, 0f)]
        [InlineData(0.06f, 0.75f)]   // easing in over the first 12%
        [InlineData(0.72f, 1f)]      // held
        [InlineData(0.86f, 0.25f)]   // falling quadratically to 0 at the end
        public void BeamEasesInHoldsAndFadesOut(float time, float strength) {
            Assert.Equal(strength, SkullblasterRules.BeamEnvelope(time), 3);
        }

        [Theory]
        [InlineData(false, true, 0.5f, 48f)]    // open while the beam hurts
        [InlineData(false, true, 0.89f, 24f)]   // closing over the last 0.22
        [InlineData(false, true, 2f, 0f)]
        [InlineData(true, false, -1f, 8f)]      // charging eases out from 8
        [InlineData(true, false, 0.5f, 35f)]
        [InlineData(true, false, 1f, 44f)]      // to 44
        [InlineData(false, false, 0.5f, 0f)]
        public void JawOpensWhileChargingAndClosesAfterTheHurtingPart(bool charging, bool firing, float progress, float degrees) {
            Assert.Equal(degrees, SkullblasterRules.JawAngle(charging, firing, progress), 3);
        }

        [Theory]
        [InlineData(3.2, 0.0, 0.0, false, double.NegativeInfinity)] // too close
        [InlineData(10.6, 0.0, 0.0, false, double.NegativeInfinity)] // too far
        [InlineData(6.2, 10.0, 0.0, true, 12.8)]     // side-on to the last shot is best
        [InlineData(6.2, 10.0, 0.9, true, 3.7)]      // the same line again is penalised
        [InlineData(6.2, 10.0, -0.9, true, 10.6)]    // anything else: a small bonus
        [InlineData(8.2, 0.0, 0.0, false, 9.7)]      // 2 m off the preferred 6.2
        public void StandoffSpotsScoreDistanceTravelAndAFreshAngle(double distance, double travel, double dot, bool previous, double score) {
            Assert.Equal(score, SkullblasterRules.ScoreStandoff(distance, travel, dot, previous), 3);
        }
        // A player 7 m off in sight: the spewer picks its standoff goal on the floor, on one of its rings round the player.
        [Fact]
        public void ItsStandoffGoalLiesOnTheFloorOnARingRoundThePlayer() {
            EnemyParent parent = MutantBodies.Mutant("Skullblaster");
            EngineLoop.Run(120);
            Skullblaster skull = parent.GetComponentInChildren<Skullblaster>(true);
            skull.GetComponent<Enemy>().EnemyTeleported(new Vector3(6f, 0f, 0f));
            PlayerAvatar player = MutantBodies.Stand(new Vector3(-1f, 0f, 0f), Vector3.right);
            Traverse goal = Traverse.Create(skull).Field("_standoffGoal");
            Vector3 old = goal.GetValue<Vector3>();   // it may have picked one round the player's spawn point
            for (int f = 0; f < 300 && goal.GetValue<Vector3>() == old; f++) EngineLoop.Step();
            Vector3 picked = goal.GetValue<Vector3>();
            Assert.Equal(0f, picked.y, 3);
            float distance = Vector3.Distance(picked, player.transform.position);
            Assert.Contains(new[] { 4.8f, 6.2f, 7.8f }, ring => Mathf.Abs(ring - distance) < 0.05f);
        }
    }
}
