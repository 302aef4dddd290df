using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class QuackbackTests {
        [Fact]
        public void QuacksComeFasterUnderPressureAndSpareOnlyTheFollowedPlayer() {
            Assert.Equal(2.4f, QuackbackRules.ActiveCadence(true, false));
            Assert.Equal(2.4f, QuackbackRules.ActiveCadence(false, true));
            Assert.Equal(3.8f, QuackbackRules.ActiveCadence(false, false));
            Assert.True(QuackbackRules.IsPlayerExempt(7, 7, false));
            Assert.False(QuackbackRules.IsPlayerExempt(7, 7, true));   // a predator spares nobody
            Assert.False(QuackbackRules.IsPlayerExempt(0, 0, false));  // nobody followed
        }

        [Fact]
        public void PushWeakensTowardsTheRimAndOnlyCloseBystandersTumble() {
            Assert.Equal(6.6f, QuackbackRules.BystanderPushSpeed(4.75f, 9.5f, false), 3);
            Assert.Equal(6.6f, QuackbackRules.BystanderPushSpeed(4.75f, 0f, false), 3);   // a bad limit is the quack radius
            Assert.Equal(11.2f, QuackbackRules.BystanderPushSpeed(-1f, 9.5f, true), 3);  // a bad distance is the origin
            Assert.Equal(4.8f, QuackbackRules.BystanderPushSpeed(30f, 9.5f, true), 3);
            Assert.True(QuackbackRules.ShouldTumbleBystander(3.6f, false));
            Assert.False(QuackbackRules.ShouldTumbleBystander(4f, false));
            Assert.True(QuackbackRules.ShouldTumbleBystander(4f, true));                // the alarm reaches 4.8
            Assert.False(QuackbackRules.ShouldTumbleBystander(float.NaN, true));        // unlike the push, never the origin
            Assert.False(QuackbackRules.ShouldTumbleBystander(-1f, true));
        }

        [Theory]
        [InlineData(4f, 0f, 2.1f)]       // 4.2 / sqrt(4)
        [InlineData(0.1f, 0f, 5.2f)]     // light props count as 0.6 kg, and the push is capped
        [InlineData(100f, 9.5f, 1.5f)]   // heavy and far: the floor
        public void PropsArePushedLessTheHeavierAndFartherTheyAre(float mass, float distance, float expected) {
            Assert.Equal(expected, QuackbackRules.PropPushSpeed(mass, distance, 9.5f, false), 3);
        }
    }
}
