using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class HouseEdgeTests {
        [Theory]
        [InlineData(29f, 0)]
        [InlineData(31f, 1)]    // slot 0 spans -30 to 30 degrees
        [InlineData(-31f, 5)]   // wraps backwards
        [InlineData(380f, 0)]   // and forwards
        public void WheelAngleLandsInTheSlotAroundIt(float angle, int slot) {
            Assert.Equal(slot, HouseEdgeWheel.IndexAt(angle, 6));
        }

        [Fact]
        public void WheelStopsOnTheSlotTheRouletteChose() {
            for (int count = 1; count <= 9; count++)
                for (int winner = 0; winner < count; winner++)
                    Assert.Equal(winner, HouseEdgeWheel.IndexAt(HouseEdgeWheel.StopAt(winner, count), count));
        }

        [Fact]
        public void TheSummonFindsASafeSpawnOnTheFloorBesideGambit() {
            MutantBodies.Level();
            Vector3 gambit = new Vector3(3f, 0f, 0f);
            Assert.True(HouseEdgeSummon.TryPosition(gambit, Vector3.left, out Vector3 spawn));
            Assert.Equal(0f, spawn.y, 3);
            Assert.InRange(Vector3.Distance(spawn, gambit), 1.45f, 4.8f);
        }
    }
}
