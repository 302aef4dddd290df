/*
 * Checks, through fixed cases, how FaultlineRules shortens and caps stun times, when poise blocks
 * a stun and when the rebound fires.
 */
using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class FaultlineRulesTests {
        /// <summary>
        /// Rows are requested seconds, recent stuns, result: 3 × 0.55 = 1.65, a repeat stops at
        /// 1.25 instead of 2, 0.2 rises to 0.25, and zero or negative stays 0.
        /// </summary>
        [Theory]
        [InlineData(3f, 0, 1.65f)]   // scaled by 0.55
        [InlineData(3f, 1, 1.25f)]   // a repeat stun is capped lower
        [InlineData(10f, 0, 2f)]     // a first stun is capped at 2 s
        [InlineData(0.2f, 0, 0.25f)] // raised to the floor
        [InlineData(0f, 0, 0f)]
        [InlineData(-1f, 2, 0f)]
        public void StunsAreShortenedAndCapped(float requested, int recentStuns, float expected) {
            // Float results are compared to four decimal places.
            Assert.Equal(expected, FaultlineRules.ClampStun(requested, recentStuns), 4);
        }

        [Fact]
        public void PoiseBlocksRealStunsAndTheReboundFiresOnlyWhenALivingTargetBreaksFree() {
            Assert.True(FaultlineRules.ShouldBlockStun(true, 1f));
            // A zero-length stun is not blocked, even with poise.
            Assert.False(FaultlineRules.ShouldBlockStun(true, 0f));
            Assert.False(FaultlineRules.ShouldBlockStun(false, 1f));
            // Only a target that was stunned, is no longer stunned and is alive triggers it.
            Assert.True(FaultlineRules.ShouldTriggerRebound(true, false, false));
            Assert.False(FaultlineRules.ShouldTriggerRebound(true, true, false));   // still stunned
            Assert.False(FaultlineRules.ShouldTriggerRebound(false, false, false)); // never was
            Assert.False(FaultlineRules.ShouldTriggerRebound(true, false, true));   // died
        }
    }
}
