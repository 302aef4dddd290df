/*
 * Checks ClownDeath's beam fan in an empty world, where every ray runs its full 16.5 m, dips below
 * the origin, and sits 72 degrees from its neighbour. Each new volley turns the whole fan by 37
 * degrees. Also checks that a ClownContact counts as a wall only when it has a normal.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class ClownBeamTests {
        [Fact]
        public void DeathBeamsFanOutDipAndTurnEachVolley() {
            EngineLoop.Reset();                                              // an empty world: no walls
            var death = new GameObject("death show").AddComponent<ClownDeath>();
            var origin = new Vector3(0f, 2f, 0f);
            for (int ray = 0; ray < ClownDeath.RayCount; ray++) {
                Vector3 end = death.BeamEnd(origin, 0, 0f, ray, out bool terrain, out _);
                Assert.False(terrain);                                   // nothing in the way
                Assert.Equal(16.5f, Vector3.Distance(origin, end), 3);   // full range
                Assert.True(end.y < origin.y);                           // every ray dips
                Vector3 a = Flat(ClownDeath.BeamDirection(Vector3.forward, 0, 0f, ray));
                Vector3 b = Flat(ClownDeath.BeamDirection(Vector3.forward, 0, 0f, (ray + 1) % ClownDeath.RayCount));
                // Each pair of neighbouring rays, the last back to the first included, is 72
                // degrees apart on the floor plane.
                Assert.Equal(72f, Vector3.Angle(a, b), 1);
            }
            Vector3 first = Flat(ClownDeath.BeamDirection(Vector3.forward, 0, 0f, 0));
            Vector3 next = Flat(ClownDeath.BeamDirection(Vector3.forward, 1, 0f, 0));
            // Going from volley 0 to volley 1 turns ray 0 by 37 degrees, so no volley repeats the
            // last one's gaps.
            Assert.Equal(37f, Vector3.Angle(first, next), 1);
        }

        [Fact]
        public void OnlyBareSurfacesAreWalls() {
            // A contact with a nonzero normal is a wall, while a zero normal, such as a hit on a
            // player sphere, or a default contact is not.
            Assert.True(new ClownContact(Vector3.zero, Vector3.right, null, null).Wall);
            Assert.False(new ClownContact(Vector3.zero, Vector3.zero, null, null).Wall);   // a player sphere has no normal
            Assert.False(default(ClownContact).Wall);                                       // nothing struck
        }

        /// <summary>
        /// Removes the vertical part so that angles compare headings only and the dip of each ray
        /// does not change them.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;
    }
}
