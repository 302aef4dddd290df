/*
 * Checks HerculesRules, the pure rules Hercules uses to choose what to throw. These cover target
 * exclusions, candidate scores, attack mode, ballistic throw velocity with speed and ceiling
 * limits, leap steering, and damage rules. The numbers come straight from the rules, so a change
 * to any weight, band or cap shows up here. Small helpers unpack the nine exclusion flags, compute
 * the speed, and check where a throw lands.
 */
using System;
using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class HerculesRulesTests {
        [Fact]
        public void ExcludedSpeciesAndAnyOneExclusionKeepAMonsterFromBeingThrown() {
            // Three named controllers and a blank name are never targets, even with every flag
            // clear.
            foreach (string controller in new[] { "EnemyCeilingEye", "EnemyOogly", "EnemyThinMan", " " })
                Assert.False(CanTarget(controller, new bool[9]));
            Assert.True(CanTarget("EnemyDuck", new bool[9]));
            // Setting any one of the nine flags alone is enough to stop a duck from being thrown.
            for (int flag = 0; flag < 9; flag++) {
                bool[] f = new bool[9];
                f[flag] = true;
                Assert.False(CanTarget("EnemyDuck", f));
            }
        }

        [Fact]
        public void MonsterScoresFollowTheDocumentedWeightsAndRejectUnreachablePaths() {
            // These scores start from a base of 26, as the worked sums below show.
            Assert.Equal(18.1f, HerculesRules.ScoreMonsterCandidate(6f, 10f, 8f, 3f, false), 3);
            // Unknown player distance counts as 25 m (-4.05), unknown mass as 2 (+2.2); a player's grip costs 2.5.
            Assert.Equal(26f - 4.05f + 2.2f - 2.5f, HerculesRules.ScoreMonsterCandidate(0f, float.NaN, 0f, 0f, true), 3);
            // Heavy monsters lose at most 6, far players cost at most 10.
            Assert.Equal(26f - 10f - 6f, HerculesRules.ScoreMonsterCandidate(0f, 100f, 0f, 100f, false), 3);
            // A third argument of 18.5 or more, or an infinite one, scores negative infinity,
            // which rules the candidate out; so does a negative first argument.
            Assert.Equal(float.NegativeInfinity, HerculesRules.ScoreMonsterCandidate(0f, 5f, 18.5f, 3f, false));
            Assert.Equal(float.NegativeInfinity, HerculesRules.ScoreMonsterCandidate(0f, 5f, float.PositiveInfinity, 3f, false));
            Assert.Equal(float.NegativeInfinity, HerculesRules.ScoreMonsterCandidate(-1f, 5f, 4f, 3f, false));
        }

        [Theory]
        [InlineData(true, false, 5f, true, HerculesAttackMode.Idle)]          // no player: idle even with a monster at hand
        [InlineData(true, true, 50f, false, HerculesAttackMode.ThrowMonster)]
        [InlineData(false, true, 2.2f, true, HerculesAttackMode.LeapSlam)]
        [InlineData(false, true, 13.5f, true, HerculesAttackMode.LeapSlam)]
        [InlineData(false, true, 13.6f, true, HerculesAttackMode.CloseDistance)]
        [InlineData(false, true, 2f, true, HerculesAttackMode.CloseDistance)]
        [InlineData(false, true, 5f, false, HerculesAttackMode.CloseDistance)] // leap cooling down
        [InlineData(false, true, float.NaN, true, HerculesAttackMode.CloseDistance)]
        public void ThrowsBeforeLeapingAndLeapsOnlyInItsBand(bool monster, bool player, float distance, bool leapReady, HerculesAttackMode mode) {
            // With no player, the mode is Idle. A monster at hand means a throw at any distance,
            // even 50 m. Otherwise a ready leap is used only from 2.2 m to 13.5 m inclusive; 2 m,
            // 13.6 m and NaN all mean closing distance instead.
            Assert.Equal(mode, HerculesRules.ChooseAttackMode(monster, player, distance, leapReady));
        }

        [Fact]
        public void AThrowWithinTheSpeedBoundsLandsOnItsTarget() {
            HerculesRules.ComputeBallisticVelocity(10f, 2f, 0f, HerculesRules.ThrowGravity, HerculesRules.MinThrowSpeed,
                HerculesRules.MaxThrowSpeed, 6f, out float vx, out float vy, out float vz, out float t);
            // The throw covers 10 m along x and rises 2 m under a 6 m ceiling, and it must land
            // within the speed limits.
            AssertLands(10f, 2f, 0f, HerculesRules.ThrowGravity, vx, vy, vz, t);
            Assert.InRange(Speed(vx, vy, vz), HerculesRules.MinThrowSpeed, HerculesRules.MaxThrowSpeed);
        }

        [Fact]
        public void UnderALowCeilingTheArcStaysBelowItLandingEarlierWhereItCan() {
            const float g = 9.81f;
            // Rising 1 m under 1.5 m: the throw lands while still on its way up.
            HerculesRules.ComputeBallisticVelocity(8f, 1f, 0f, g, 1f, 40f, 1.5f, out float vx, out float vy, out float vz, out float t);
            AssertLands(8f, 1f, 0f, g, vx, vy, vz, t);
            // At the landing time, vy - g·t is still positive, so the throw arrives before
            // reaching its apex.
            Assert.True(vy - g * t > 0f);
            // The apex height is vy²/2g, and it must stay at least 0.35 m below the 1.5 m ceiling.
            Assert.True(vy * vy / (2f * g) <= 1.5f - 0.35f + 0.001f);   // apex clears the 0.35 m headroom
            // Level under 1.2 m: no earlier landing exists, so the lift is capped.
            HerculesRules.ComputeBallisticVelocity(10f, 0f, 0f, g, HerculesRules.MinThrowSpeed, HerculesRules.MaxThrowSpeed, 1.2f, out _, out vy, out _, out _);
            // A level 10 m throw cannot land on the way up, so its lift is capped, with the apex
            // at 1.2 - 0.35 = 0.85 m at most.
            Assert.True(vy > 0f && vy * vy / (2f * g) <= 1.2f - 0.35f + 0.001f);
        }

        [Fact]
        public void LaunchSpeedIsHeldBetweenTheBoundsWithoutTurningTheThrow() {
            // A short toss is stretched horizontally to the minimum speed, its lift unchanged.
            HerculesRules.ComputeBallisticVelocity(1f, 0f, 0f, HerculesRules.ThrowGravity, 10.5f, 22f, 6f, out float vx, out float vy, out float vz, out float t);
            // A 1 m toss is raised to the minimum of 10.5 m/s by speeding its horizontal part,
            // while vy stays at g·t/2 for a level landing and z stays at 0.
            Assert.Equal(10.5f, Speed(vx, vy, vz), 3);
            Assert.Equal(0.5f * HerculesRules.ThrowGravity * t, vy, 3);
            Assert.Equal(0f, vz);
            // A long throw is scaled down to the maximum, keeping its direction.
            HerculesRules.ComputeBallisticVelocity(0f, 0f, 30f, HerculesRules.ThrowGravity, 10.5f, 22f, 6f, out vx, out vy, out vz, out t);
            // A 30 m throw along z is scaled down to 22 m/s as a whole, so x stays at 0 and both
            // vz and vy stay positive.
            Assert.Equal(22f, Speed(vx, vy, vz), 3);
            Assert.Equal(0f, vx);
            Assert.True(vz > vy && vy > 0f);
        }

        [Fact]
        public void LeapSteeringTurnsTowardThePlayerWithinItsAccelerationAndSpeedCaps() {
            const float dt = 0.02f;
            // From rest toward a player 6 m along x: one step adds at most 11 * 0.02.
            HerculesRules.SteerLeapVelocity(0f, 0f, 6f, 0f, 0.5f, dt, HerculesRules.LeapMaxTrackAccel, HerculesRules.LeapMaxHorizSpeed, true, out float x, out float z);
            // The cap on acceleration is 11 per second, so one 0.02 s step from rest moves x to
            // 0.22 and leaves z at 0.
            Assert.Equal(0.22f, x, 4);
            Assert.Equal(0f, z, 4);
            // Already faster than the cap: the result is held to 13.5.
            HerculesRules.SteerLeapVelocity(0f, 14f, 0.5f, 6f, 0.5f, dt, HerculesRules.LeapMaxTrackAccel, HerculesRules.LeapMaxHorizSpeed, true, out x, out z);
            // Starting from 14 m/s along z, the speed is held at 13.5 while the velocity turns
            // toward the target on x.
            Assert.Equal(HerculesRules.LeapMaxHorizSpeed, (float)Math.Sqrt(x * x + z * z), 3);
            Assert.True(x > 0f);
        }

        [Theory]
        [InlineData(false, 0.3f)]  // no line of sight
        [InlineData(true, 0.7f)]   // past the tracking cutoff
        public void LeapSteeringLetsGoWithoutSightOrLateInTheLeap(bool lineOfSight, float tNorm) {
            // When there is no line of sight, or the leap is 0.7 of the way through, the input
            // velocity (1, 2) comes back unchanged.
            HerculesRules.SteerLeapVelocity(1f, 2f, 6f, 0f, tNorm, 0.02f, 11f, 13.5f, lineOfSight, out float x, out float z);
            Assert.Equal(1f, x);
            Assert.Equal(2f, z);
        }

        [Fact]
        public void ThrownMonstersTakeOnlyPitDamageAndSlamsHitFullyWithinTheirRadius() {
            // When the second flag is clear, damage is always allowed; when it is set, damage is
            // allowed only if the first flag is set too.
            Assert.True(HerculesRules.ShouldAllowMonsterDamage(true, true));
            Assert.False(HerculesRules.ShouldAllowMonsterDamage(false, true));
            Assert.True(HerculesRules.ShouldAllowMonsterDamage(false, false));
            // A slam deals its full damage at exactly SlamRadius and none 0.01 m beyond it. With
            // the second flag set, it deals none even at 1 m.
            Assert.Equal(HerculesRules.SlamDamage, HerculesRules.SlamDamageForTarget(HerculesRules.SlamRadius, false));
            Assert.Equal(0, HerculesRules.SlamDamageForTarget(HerculesRules.SlamRadius + 0.01f, false));
            Assert.Equal(0, HerculesRules.SlamDamageForTarget(1f, true));
        }

        private static bool CanTarget(string controller, bool[] f)
            => HerculesRules.CanTargetMonster(controller, f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], f[8]);

        private static float Speed(float x, float y, float z) => (float)Math.Sqrt(x * x + y * y + z * z);

        /// <summary>
        /// Checks, to two decimals, that the position after t under constant gravity hits the
        /// target: x = vx·t, y = vy·t - g·t²/2, z = vz·t.
        /// </summary>
        private static void AssertLands(float dx, float dy, float dz, float g, float vx, float vy, float vz, float t) {
            Assert.Equal(dx, vx * t, 2);
            Assert.Equal(dy, vy * t - 0.5f * g * t * t, 2);
            Assert.Equal(dz, vz * t, 2);
        }
    }
}
