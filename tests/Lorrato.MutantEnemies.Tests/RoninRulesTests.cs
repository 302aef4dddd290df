using System.Linq;
using Lorrato.MergedEnemyMod;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    // Ronin (the legacy Redline fusion) charges and leaves its trail by these rules; the host sends them along with
    // each event, and peers adopt them only whole.
    public class RoninRulesTests {
        [Theory]
        [InlineData(0.5, 0.1f, 0f)]     // still warning
        [InlineData(2.0, 0.1f, 1.3f)]   // 13 units a second
        [InlineData(2.45, 0.1f, 0.65f)] // only the time left before the 1.5 s charge ends
        [InlineData(2.6, 0.1f, 0f)]
        [InlineData(1.5, -1f, 0f)]      // a negative step moves nothing
        public void TheChargeMovesOnlyAfterItsWarningAndForAtMostOneAndAHalfSeconds(double age, float step, float distance) {
            Assert.Equal(1f, ReworkRules.ChargeWarning);
            Assert.Equal(distance, ReworkRules.ChargeDistance(age, step), 4);
            Assert.Equal(age >= 2.5, ReworkRules.ChargeFinished(age));
        }

        [Fact]
        public void ASentRuleSetIsAdoptedWholeOrNotAtAll() {
            float[] original = ReworkRules.Snapshot();
            try {
                float[] sent = ReworkRules.Snapshot();
                sent[4] = 40.9f;   // ChargeDamage, truncated
                sent[7] = 3f;      // TrailDelay
                Assert.True(ReworkRules.ApplySnapshot(sent));
                Assert.Equal(40, ReworkRules.ChargeDamage);
                Assert.Equal(3f, ReworkRules.TrailDelay);

                foreach (float[] bad in new[] {
                    null, original.Take(21).ToArray(), original.Append(1f).ToArray(), With(original, 5, float.NaN), With(original, 5, 501f), With(original, 0, -1f),
                    With(original, 6, 0.05f), With(original, 16, 7f), With(original, 17, 0.5f), With(original, 21, 0.01f) }) {
                    Assert.False(ReworkRules.ApplySnapshot(bad));
                    Assert.Equal(40, ReworkRules.ChargeDamage);
                    Assert.Equal(3f, ReworkRules.TrailDelay);
                }
            } finally {
                Assert.True(ReworkRules.ApplySnapshot(original));
            }
        }

        [Theory]
        [InlineData(5, 4, 0, 0, true)]
        [InlineData(4, 4, 0, 0, false)]     // a repeat
        [InlineData(3, 4, 0, 0, false)]     // a late arrival
        [InlineData(5, 4, 257, 0, false)]   // too many points
        [InlineData(5, 4, 256, 129, false)] // too many ids
        public void EventsMustBeNewerAndWithinTheirSizeLimits(int serial, int received, int points, int ids, bool valid) {
            Assert.Equal(valid, ReworkRules.ValidEvent(serial, received, points, ids));
        }

        [Fact]
        public void EachPlayerIsHitOncePerChargeUntilTheGateIsCleared() {
            var gate = new ReworkHitGate();
            Assert.True(gate.Take(1, 0.0));
            Assert.False(gate.Take(1, 100.0));
            Assert.True(gate.Take(2, 0.1));
            gate.Clear();
            Assert.True(gate.Take(1, 0.2));
            // With a cooldown the same player is hit again once it has passed.
            Assert.True(gate.Take(3, 0.0, 0.5));
            Assert.False(gate.Take(3, 0.4, 0.5));
            Assert.True(gate.Take(3, 0.5, 0.5));
        }

        private static float[] With(float[] values, int index, float value) {
            float[] copy = (float[])values.Clone();
            copy[index] = value;
            return copy;
        }
    }
}
