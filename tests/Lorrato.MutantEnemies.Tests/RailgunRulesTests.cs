using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class RailgunRulesTests {
        [Theory]
        [InlineData(false, true, 13f, true)]
        [InlineData(false, true, 13.1f, false)]  // the nearest player is beyond 13 m
        [InlineData(true, true, 2f, false)]      // still loaded
        [InlineData(false, false, 2f, false)]    // nobody alive to flee from
        public void FleesOnlyEmptyHandedFromANearLivingPlayer(bool hasAmmo, bool playerAlive, float nearest, bool flee) {
            Assert.Equal(flee, RailgunRules.ShouldBurstFlee(hasAmmo, playerAlive, nearest));
        }

        [Fact]
        public void ScavengingPrefersWeaponsFarFromPlayersAndAvoidsHeldOnes() {
            // The documented example: a valuable 5 away, the nearest player 10 away, not held.
            Assert.Equal(10.25f, RailgunRules.ScoreScavengeCandidate(RailgunScavengeKind.Valuable, 5f, 10f, false), 3);
            Assert.Equal(8.5f + 17.6f, RailgunRules.ScoreScavengeCandidate(RailgunScavengeKind.Weapon, 0f, 30f, false), 3);  // separation capped at 16
            Assert.Equal(4.5f + 3.3f, RailgunRules.ScoreScavengeCandidate(RailgunScavengeKind.DetachedDoor, 0f, 3f, false), 3);
            // A cart at a player's feet with the player holding it: 13.5 near-player risk and 12 grapple risk.
            Assert.Equal(2.5f - 13.5f - 12f, RailgunRules.ScoreScavengeCandidate(RailgunScavengeKind.CartOrVehicle, 0f, 0f, true), 3);
        }

        [Fact]
        public void EscapePointsFavourDistanceUpTo22MetresAndMovingAway() {
            Assert.Equal(48.4f - 4f, RailgunRules.ScoreEscapePoint(40f, 10f, false), 3);
            Assert.Equal(22f + 6f, RailgunRules.ScoreEscapePoint(10f, 0f, true), 3);
        }
    }
}
