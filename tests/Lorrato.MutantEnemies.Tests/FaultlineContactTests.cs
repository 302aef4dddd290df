/*
 * Checks whether a fault-line segment reaches a point within half its width plus ContactMargin. A
 * floor crack misses points beside it or on a ledge above it, while a wall spike reaches higher.
 * Also checks that a leap aimed at a point in the built level lands on the floor beneath it.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class FaultlineContactTests {
        [Fact]
        public void SegmentsReachFeetOnAndBesideThem() {
            var floor = new FaultlineNode(new Vector3(0f, 0f, 0f), Vector3.up, Vector3.forward, 0.3f, 1f, false);
            // The reach runs sideways from the centre of the crack, and the same value is used for
            // the floor node and the wall node.
            float reach = floor.Width * 0.5f + FaultlineWave.ContactMargin;
            Assert.True(FaultlineWave.Reaches(floor, new Vector3(0.9f, 0.1f, 0f), reach));
            Assert.False(FaultlineWave.Reaches(floor, new Vector3(1.2f, 0f, 0f), reach));  // beside the crack
            // A point 1.4 m above a floor node is out of reach, but the same height is within
            // reach of a node whose wall flag is set.
            Assert.False(FaultlineWave.Reaches(floor, new Vector3(0f, 1.4f, 0f), reach));  // on a ledge above
            var wall = new FaultlineNode(Vector3.zero, Vector3.left, Vector3.forward, 0.3f, 1f, true);
            Assert.True(FaultlineWave.Reaches(wall, new Vector3(0f, 1.4f, 0f), reach));   // a wall spike stands higher
        }

        [Fact]
        public void ALeapLandsOnTheFloorUnderThePlayer() {
            MutantBodies.Level();
            Transform walker = new GameObject("walker").transform;
            // The floor found lies at the same x and z as the target, at the level's floor height
            // of 0.
            Assert.True(FaultlinePaths.Landing(new Vector3(20f, 0f, 3f), 0, walker, out Vector3 floor));
            Assert.Equal(new Vector3(20f, 0f, 3f), floor);
        }
    }
}
