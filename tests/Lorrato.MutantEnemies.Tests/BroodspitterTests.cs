/*
 * Checks the pure Broodspitter rules: the size of the sac's pulse over its progress, and the drip
 * interval with the count of whole drops after detaching.
 */
using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class BroodspitterTests {
        [Theory]
        [InlineData(0f, 1f)]        // at rest
        [InlineData(0.86f, 1.145f)] // the swell over the last 28%
        [InlineData(1f, 1.34f)]
        public void SacRestsWobblesThenSwells(float progress, float scale) {
            Assert.Equal(scale, BroodspitterRules.SacPulse(progress), 3);
        }

        [Fact]
        public void DripsComeFasterWhileHuntingAndOnlyWholeIntervalsCount() {
            Assert.Equal(4f, BroodspitterRules.PathInterval(true));
            Assert.Equal(6.2f, BroodspitterRules.PathInterval(false));
            // 10 / 4 = 2.5 counts as 2, because only whole intervals produce a drop.
            Assert.Equal(2, BroodspitterRules.ExpectedPostDetachDrops(10f, 4f));
            // A 0.05 s interval would give 200 drops, yet the result is 0, so intervals that small
            // are refused.
            Assert.Equal(0, BroodspitterRules.ExpectedPostDetachDrops(10f, 0.05f));  // no tiny divisor
            Assert.Equal(0, BroodspitterRules.ExpectedPostDetachDrops(float.NaN, 4f));
        }
    }
}
