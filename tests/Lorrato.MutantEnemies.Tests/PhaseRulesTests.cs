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
        // Native states that the mutations set or act in (an acting state is engaged).
        [InlineData("EnemyTumbler", "Dash", Phase.Attacking)]          // Switchblade's cut
        [InlineData("EnemyShadow", "Stuck", Phase.Attacking)]          // Mirrorbound's reflected swing
        [InlineData("EnemyHeadGrabber", "Approaching", Phase.Hunting)] // Gravekeeper's walk to an orb
        [InlineData("EnemyHeartHugger", "LookForPlayer", Phase.Hunting)] // Heartbreak's gas
        [InlineData("EnemySpinny", "Teleport", Phase.Hunting)]         // House Edge's summon, not Gone
        [InlineData("EnemyCeilingEye", "Bonk", Phase.Dormant)]         // Eye-Stalker's reset out of it
        [InlineData("EnemyBirthdayBoy", "TargetPlayer", Phase.Hunting)] // Boomday Boy's throws
        [InlineData("EnemySlowMouth", "Leave", Phase.Dormant)]         // Broodspitter's retreat, not Gone
        [InlineData("EnemyElsa", "Pursue", Phase.Hunting)]             // Fenrir's ice in the chase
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
