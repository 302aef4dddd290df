using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class PhaseRulesTests {
        [Theory]
        [InlineData("EnemyTick", "TumbleEnd", Phase.Hunting)]   // species override beats the Tumble token
        [InlineData("EnemyDuck", "StunStart", Phase.Stunned)]   // Stun beats everything
        [InlineData("EnemyDuck", "PlayerMove", Phase.Attacking)] // PlayerMove is read before Move
        [InlineData("EnemyDuck", "Roam", Phase.Dormant)]
        [InlineData("EnemyDuck", "Whatever", Phase.Unknown)]
        [InlineData("EnemyDuck", "", Phase.Unknown)]
        public void ClassifiesStateNames(string species, string state, Phase expected) {
            Assert.Equal(expected, PhaseRules.Classify(species, state));
        }

        [Fact]
        public void OnlyNoticedHuntingAttackingAreEngaged() {
            Assert.True(PhaseRules.Engaged(Phase.Hunting));
            Assert.False(PhaseRules.Engaged(Phase.Searching));
        }
    }
}
