using System;
using Lorrato.MutantEnemies.Core;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class NecromancerTests {
        [Fact]
        public void LootIsWorthItsValuePerRouteAndMassAndWithoutADepositOnlyWhenLightAndNear() {
            Assert.Equal(300d / 18.5d, MimicBotRules.LootUtility(300d, 10d, 3.5d, false, true), 6);   // 300 / (3.5 + 10 * 1.5)
            Assert.Equal(MimicBotRules.LootUtility(150d, 10d, 3.5d, false, true), MimicBotRules.LootUtility(10d, 10d, 3.5d, false, true)); // cheap loot counts as 150
            Assert.Equal(300d / 18.5d / 1.22d, MimicBotRules.LootUtility(300d, 10d, 3.5d, true, true), 6);
            Assert.Equal(300d * 0.65d / 18.5d, MimicBotRules.LootUtility(300d, 10d, 3.5d, false, false), 6);
            Assert.Equal(double.NegativeInfinity, MimicBotRules.LootUtility(300d, 10d, 4.3d, false, false)); // too heavy without a deposit
            Assert.Equal(double.NegativeInfinity, MimicBotRules.LootUtility(300d, 11.5d, 1d, false, false)); // too far without a deposit
            Assert.Equal(double.NegativeInfinity, MimicBotRules.LootUtility(300d, 1d, 6.6d, false, true));   // too heavy to carry at all
        }

        [Theory]
        [InlineData(10, 0, 0.0, false, 7.5, false, 63.0)]    // 22 unseen + 35 fresh + 6 for a teammate at 7.5 m
        [InlineData(10, 0, 0.0, false, 7.5, true, 35.0)]     // a sibling's claim costs 28
        [InlineData(10, 0, 0.0, true, 7.5, false, 105.0)]    // an unwalked doorway adds 42
        [InlineData(10, 0, 10.0, false, 0.8, false, 35.5)]   // a teammate too close, and 10 m of route
        [InlineData(0, 0, 0.0, false, 20.0, false, 26.2)]    // a teammate far away
        [InlineData(0, 40, 0.0, false, 7.5, false, 35.0 / 41.0 - 63.0 + 6.0)] // the visit penalty stops at 30
        [InlineData(-1, 0, 0.0, false, 7.5, false, double.NegativeInfinity)]
        public void FrontierScoreRewardsUnseenGroundAndSpreadsTheBots(int unseen, int visits, double route, bool doorway, double teammate, bool claimed, double score) {
            Assert.Equal(score, MimicBotRules.FrontierScore(unseen, visits, route, doorway, teammate, claimed), 6);
        }

        [Fact]
        public void AFailedTargetIsBlockedUntilItsExpiry() {
            var ledger = new MimicRetryLedger();
            ledger.Block(5, 10d, 2d);
            Assert.True(ledger.IsBlocked(5, 11.9d));
            Assert.False(ledger.IsBlocked(5, 12d));
            ledger.Block(6, 10d, 5d);
            ledger.Block(6, 10d, 1d);                       // blocking again can shorten it
            Assert.False(ledger.IsBlocked(6, 11d));
            ledger.Block(7, 10d, -3d);                      // a negative time expires at once
            Assert.False(ledger.IsBlocked(7, 10d));
            ledger.Block(8, 10d, double.PositiveInfinity);  // would never expire: ignored
            Assert.False(ledger.IsBlocked(8, 10d));
            ledger.Block(9, 10d, 5d);
            ledger.Unblock(9);
            Assert.False(ledger.IsBlocked(9, 10d));
        }

        [Fact]
        public void CursorOnlyMovesForwardAndStopsAtTheLastWaypoint() {
            var cursor = new MimicWaypointCursor();
            Assert.Equal(-1, cursor.Advance(0, _ => true));
            Assert.Equal(2, cursor.Advance(5, index => index < 2));
            Assert.Equal(2, cursor.Advance(5, _ => false));
            Assert.Equal(4, cursor.Advance(5, _ => true));   // never past the last
            Assert.Equal(1, cursor.Advance(2, _ => true));   // the list shrank
            cursor.Reset(-4);
            Assert.Equal(0, cursor.Index);
        }

        [Theory]
        [InlineData(0.6, 0.0, 1.0, 0.0, true, true)]      // within 0.7 m of the first corner
        [InlineData(0.6, 0.0, 1.0, 0.0, false, false)]    // later corners need 0.35 m
        [InlineData(-0.5, 0.3, 1.0, 0.0, false, true)]    // already past it along the next segment
        [InlineData(-0.5, 0.4, 1.0, 0.0, false, false)]   // past it, but too far to the side
        [InlineData(0.5, 0.3, 1.0, 0.0, false, false)]    // not yet past it
        public void ACornerIsReachedCloseByOrWhenPassedWhileTurning(double dx, double dz, double sx, double sz, bool first, bool reached) {
            Assert.Equal(reached, MimicWaypointCursor.ReachedCorner(dx, dz, sx, sz, first));
        }

        [Fact]
        public void AppearancesRotateDeadPlayersFirstAndRestartWhenTheRosterChanges() {
            var cycle = new MimicAppearanceCycle();
            int[] ids = { 3, 0, 1, 2, 1 };
            bool[] dead = { false, true, false, true, true };
            Assert.Equal(2, cycle.Peek(ids, dead));          // the dead first; id 0 is dropped
            cycle.Advance();
            Assert.Equal(3, cycle.Peek(ids, dead));
            cycle.Advance();
            Assert.Equal(1, cycle.Peek(ids, dead));          // the repeated 1 keeps its first, living flag
            cycle.Advance();
            Assert.Equal(2, cycle.Peek(ids, dead));
            cycle.Advance();
            Assert.Equal(1, cycle.Peek(new[] { 3, 1, 2 }, new[] { false, true, true })); // a death restarts the rotation
            Assert.Equal(0, cycle.Peek(new int[0], new bool[0]));
            Assert.Throws<ArgumentException>(() => cycle.Peek(new[] { 1 }, new bool[0]));
        }
    }
}
