/*
 * Runs the pure BigBangRules checks through tables of cases: health per living player, stage
 * thresholds, damage resistance, shockwave hits and attack damage limits. It then checks
 * BigBangPopulation's single boss claim per level and its removal of a boss from its director's
 * pack.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class BigBangRulesTests {
        [Theory]
        [InlineData(0, 750)]   // nobody alive counts as one
        [InlineData(1, 750)]
        [InlineData(4, 1650)]
        public void HealthGrowsWithLivingPlayers(int alive, int health) {
            // The rows fit 750 plus 300 for each living player beyond the first, so 4 players give
            // 750 + 900 = 1650.
            Assert.Equal(health, BigBangRules.MaxHealth(alive));
        }

        [Theory]
        [InlineData(750, 750, 0)]
        [InlineData(501, 750, 0)]
        [InlineData(500, 750, 1)]
        [InlineData(250, 750, 2)]
        [InlineData(-40, 750, 2)]                       // negative health counts as 0
        [InlineData(5, 0, 0)]                           // no maximum yet
        [InlineData(int.MaxValue, int.MaxValue, 0)]     // no int overflow
        [InlineData(int.MaxValue / 3, int.MaxValue, 2)]
        public void StagesTurnAtTwoThirdsAndOneThirdOfHealth(int current, int max, int stage) {
            // 500 of 750 is exactly two thirds and already stage 1, and 250 is exactly one third
            // and stage 2; the int.MaxValue rows show the ratio is taken without overflowing.
            Assert.Equal(stage, BigBangRules.StageForHealth(current, max));
        }

        [Theory]
        [InlineData(BigBangAction.GroundSlam, true, 0.45f)]    // armour beats an exposed core
        [InlineData(BigBangAction.PhaseShift, false, 0.45f)]
        [InlineData(BigBangAction.Pursue, true, -0.75f)]
        [InlineData(BigBangAction.Stunned, false, -0.75f)]
        [InlineData(BigBangAction.Pursue, false, 0f)]
        public void ArmourAndExposureSetTheDamageResistance(BigBangAction action, bool coreExposed, float resistance) {
            // In these rows, GroundSlam and PhaseShift give 0.45 even when the core is exposed,
            // Pursue with an exposed core and Stunned with a covered one give -0.75, and Pursue
            // with a covered core gives 0.
            Assert.Equal(resistance, BigBangRules.DamageResistanceFor(action, coreExposed));
        }

        [Theory]
        [InlineData(10f, 10f, 1.15f, 0f, true)]
        [InlineData(11.15f, 10f, 1.15f, 0f, true)]
        [InlineData(11.3f, 10f, 1.15f, 0f, false)]   // outside the band
        [InlineData(10f, 10f, 1.15f, 0.95f, true)]
        [InlineData(10f, 10f, 1.15f, 1f, false)]     // jumped over it
        [InlineData(10f, 10f, 1.15f, -0.7f, false)]  // below it
        [InlineData(10f, 10f, 0f, 0f, false)]        // no band
        public void ShockwavesHitOnlyTheirRingBandNearTheFloor(float distance, float ring, float halfWidth, float vertical, bool hit) {
            // The band is inclusive, so around 10 with a half width of 1.15 a distance of 11.15
            // hits and 11.3 misses. A vertical offset of 0.95 still hits while 1 and -0.7 miss,
            // and a zero half width misses even on the ring itself.
            Assert.Equal(hit, BigBangRules.ShockwaveHit(distance, ring, halfWidth, vertical));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        [InlineData(75, true)]
        [InlineData(76, false)]
        public void AttackDamageIsAcceptedUpToTheWallCrash(int damage, bool valid) {
            // Valid damage runs from 1 to 75 inclusive.
            Assert.Equal(valid, BigBangRules.ValidAttackDamage(damage));
        }

        [Fact]
        public void OneBossSlotALevelHeldEightSecondsForAClaimThatNeverGrewABoss() {
            EngineLoop.Reset();
            EnemyParent first = new GameObject("Banger leader").AddComponent<EnemyParent>();
            EnemyParent second = new GameObject("Other Banger leader").AddComponent<EnemyParent>();
            Assert.True(BigBangPopulation.Claim(first));
            Assert.True(BigBangPopulation.Claim(first));    // the owner claims again freely
            Assert.False(BigBangPopulation.Claim(second));
            // 480 frames are eight seconds at 60 frames each, and the 10 extra frames make sure
            // the hold has run out.
            EngineLoop.Run(60 * 8 + 10);
            Assert.True(BigBangPopulation.Claim(second));
        }

        [Fact]
        public void TheBossLeavesItsPackAndTheOthersKeepMatchingPlaces() {
            EngineLoop.Reset();
            var director = new GameObject("Bang Director").AddComponent<EnemyBangDirector>();
            var units = Enumerable.Range(0, 3).Select(i => new GameObject("Banger " + i).AddComponent<EnemyBang>()).ToArray();
            for (int i = 0; i < units.Length; i++) {
                units[i].transform.position = new Vector3(i, 0f, 0f);
                director.SetupSingle(units[i]);
            }
            // Detaching the middle unit closes the gap: units[2] moves to index 1 and the detached
            // unit's directorIndex becomes -1. The destinations keep the x values 0 and 2 of the
            // units that remain.
            BigBangPopulation.Detach(units[1]);
            Assert.Equal(new[] { units[0], units[2] }, director.units);
            Assert.Equal(new[] { 0, 1, -1 }, new[] { units[0], units[2], units[1] }.Select(u => Traverse.Create(u).Field<int>("directorIndex").Value));
            Assert.Equal(new[] { 0f, 2f }, Traverse.Create(director).Field<List<Vector3>>("destinations").Value.Select(d => d.x));
        }
    }
}
