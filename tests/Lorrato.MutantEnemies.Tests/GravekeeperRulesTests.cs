using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class GravekeeperRulesTests {
        // A player at the origin looks along +z.
        [Theory]
        [InlineData(0f, 10f, true, true)]     // straight ahead
        [InlineData(10f, 5f, true, true)]     // about 63 degrees off, inside the 65 degree cone
        [InlineData(10f, 3f, true, false)]    // about 73 degrees off
        [InlineData(0f, 10f, false, false)]   // a wall in between
        [InlineData(0f, 15.6f, true, false)]  // beyond the 15.5 m stealth vision
        [InlineData(0f, 0f, true, false)]     // at the eye itself
        public void PlayersSeeOnlyWhatLiesInTheirConeAndReach(float x, float z, bool lineOfSightClear, bool seen) {
            Assert.Equal(seen, GravekeeperRules.IsInsidePlayerView(0f, 1.5f, 0f, 0f, 0f, 1f, x, 1.5f, z, lineOfSightClear));
        }

        [Fact]
        public void APlayerWithoutALookDirectionSeesNothing() {
            Assert.False(GravekeeperRules.IsInsidePlayerView(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 5f, true));
        }

        [Fact]
        public void RitualPlacesWantSeclusionAndHidingPlacesWantClosenessToTheGoal() {
            // Retreat or ritual: a player at 4 m earns 9.6 but loses 36; distance stops paying at 22 m.
            Assert.Equal(-26.4f, GravekeeperRules.ScoreStealthPoint(0f, 4f, false, false, true), 3);
            Assert.Equal(52.8f, GravekeeperRules.ScoreStealthPoint(0f, 30f, false, false, true), 3);
            Assert.Equal(52.8f - 85f + 26f - 4.5f, GravekeeperRules.ScoreStealthPoint(10f, 22f, true, true, true), 3);
            // Otherwise the goal distance weighs 1.85 a metre and a player at 2 m subtracts 18.
            Assert.Equal(-18.5f - 18f, GravekeeperRules.ScoreStealthPoint(10f, 2f, false, false, false), 3);
            Assert.Equal(-18.5f, GravekeeperRules.ScoreStealthPoint(10f, 6f, false, false, false), 3);
        }

        [Fact]
        public void MutantOrbsOutrankEveryTierAndWatchedOrCarriedOrbsFallBehind() {
            Assert.Equal(42f, GravekeeperRules.ScoreOrbCandidate(1, true, 0f, false, false));
            Assert.Equal(34f, GravekeeperRules.ScoreOrbCandidate(5, false, 0f, false, false));   // above 3 counts as 3
            Assert.Equal(22f, GravekeeperRules.ScoreOrbCandidate(2, false, 0f, false, false));
            Assert.Equal(12f, GravekeeperRules.ScoreOrbCandidate(0, false, 0f, false, false));
            Assert.Equal(34f - 32f - 55f - 11.5f, GravekeeperRules.ScoreOrbCandidate(3, false, 10f, true, true), 3);
        }

        // The target at the origin looks along +z.
        [Theory]
        [InlineData(0f, -2f, 2f, true, false, 0.0, true)]    // right behind
        [InlineData(0f, 2f, 2f, true, false, 0.0, false)]    // in front
        [InlineData(2f, 0f, 2f, true, false, 0.0, false)]    // beside, 90 degrees is not yet behind
        [InlineData(0f, -3.5f, 3.5f, true, false, 0.0, false)] // beyond 3.25 m
        [InlineData(0f, -2f, 2f, false, false, 0.0, false)]  // not isolated
        [InlineData(0f, -2f, 2f, true, true, 0.0, false)]    // carrying an orb
        [InlineData(0f, -2f, 2f, true, false, 5.0, false)]   // ambush still cooling down
        public void AmbushesComeOnlyFromBehindAnIsolatedTarget(float toEnemyX, float toEnemyZ, float distance, bool isolated,
            bool carryingOrb, double nextAmbushAt, bool ambush) {
            Assert.Equal(ambush, GravekeeperRules.CanAmbushFromBehind(0f, 1f, toEnemyX, toEnemyZ, distance, isolated, carryingOrb, 1.0, nextAmbushAt));
        }

        [Theory]
        [InlineData(false, false, 25, true)]
        [InlineData(false, false, 24, false)]
        [InlineData(true, false, 0, true)]
        [InlineData(false, true, 0, true)]
        public void ACarryBreaksOnStunDeathOrA25DamageBurst(bool stunned, bool dead, int burst, bool interrupt) {
            Assert.Equal(interrupt, GravekeeperRules.ShouldInterruptCarry(stunned, dead, burst));
        }
    }
}
