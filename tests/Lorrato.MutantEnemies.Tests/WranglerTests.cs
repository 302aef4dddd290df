/*
 * Tests the Wrangler's floor strands and its cable. WranglerTraps is a static list shared across
 * tests, so it is cleared first and must be empty at the end. A strand trips only close to its
 * line at floor level, and it is removed once its owner is gone. A WranglerCable is driven by
 * absolute times: it flies out, pins to a surface, reels in and is gone, and it can catch only
 * while it is out.
 */
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class WranglerTests {
        [Fact]
        public void StrandsTripCrowdAndArePrunedWithTheirOwner() {
            WranglerTraps.List.Clear();
            // A strand across a corridor, 0.3 m above the floor, from z = -2 to z = 2.
            WranglerTraps.Add(null, 7, new Vector3(0f, 0.3f, -2f), new Vector3(0f, 0.3f, 2f), null);
            // Same owner and id 7 as before, so the second call is ignored and the first strand,
            // at x = 0, is kept.
            WranglerTraps.Add(null, 7, new Vector3(5f, 0.3f, -2f), new Vector3(5f, 0.3f, 2f), null); // repeated event
            Assert.Equal(1, WranglerTraps.Count);
            WranglerTrap trap = WranglerTraps.Find(null, 7);
            Assert.Equal(new Vector3(0f, 0.3f, 0f), trap.Mid);
            // 0.2 m off the line the player trips; at 0.6 m they pass beside it; 1.5 m up they are
            // on another floor.
            Assert.True(WranglerTraps.Trips(trap, new Vector3(0.2f, 0f, 1f)));   // walking through it
            Assert.False(WranglerTraps.Trips(trap, new Vector3(0.6f, 0f, 1f)));  // beside it
            Assert.False(WranglerTraps.Trips(trap, new Vector3(0f, 1.5f, 0f)));  // on the floor above
            // A strand midpoint 2 m away is within the 3 m radius; 4 m away is not.
            Assert.True(WranglerTraps.Crowded(new Vector3(2f, 0.3f, 0f), 3f));
            Assert.False(WranglerTraps.Crowded(new Vector3(4f, 0.3f, 0f), 3f));
            // Its Wrangler is gone, so the strand goes too.
            WranglerTraps.Prune();
            Assert.Equal(0, WranglerTraps.Count);
        }

        [Fact]
        public void CableFliesPinsReelsInAndCatchesOnTheWay() {
            var mouth = new GameObject("mouth").transform;
            mouth.position = new Vector3(0f, 1f, 0f);
            var whip = new GameObject("whip").AddComponent<SemiTentacle>();
            var cable = new GameObject("cable").AddComponent<WranglerCable>();
            // The cable starts in its tell phase and cannot catch until it is launched.
            cable.Initialize(mouth, 1, new Vector3(0f, 1f, 10f), 0, whip, null, null);
            Assert.False(cable.CanCatch);                                    // still the tell
            cable.Launch(mouth.position, new Vector3(0f, 1f, 6f), Vector3.back, 1.0);
            // 0.15 s after the launch at time 1.0, the tip is halfway to z = 6, at z = 3.
            cable.Pose(null, 1.15);                                          // halfway out
            Assert.Equal(3f, cable.Tip.z, 3);
            Assert.True(cable.CanCatch);
            Assert.True(cable.TouchesPlayer(new Vector3(0.2f, 0f, 2f), new Vector3(0.2f, 1.6f, 2f), out float depth));
            // The depth is measured along the cable from the mouth, so a player at z = 2 comes out
            // at 2.
            Assert.Equal(2f, depth, 2);
            Assert.False(cable.TouchesPlayer(new Vector3(0.2f, 0f, 5f), new Vector3(0.2f, 1.6f, 5f), out _)); // past the tip
            // Each Advance takes an absolute time; the phase durations are added to the launch
            // time of 1.0.
            cable.Advance(1.0 + Wrangler.CastSeconds);
            Assert.Equal(CablePhase.Pinned, cable.Phase);                     // struck a surface
            cable.Advance(1.0 + Wrangler.CastSeconds + Wrangler.AnchorSeconds);
            // Once reeling starts, the cable no longer catches, but it stays until the retract
            // time has also passed.
            Assert.False(cable.CanCatch);                                    // reeling in
            Assert.NotEqual(CablePhase.Gone, cable.Phase);
            cable.Advance(1.0 + Wrangler.CastSeconds + Wrangler.AnchorSeconds + WranglerCable.RetractSeconds);
            Assert.Equal(CablePhase.Gone, cable.Phase);
        }
    }
}
