/*
 * Checks the Mindward rules in MindwardRules as pure functions, then once in a running level.
 * ResolveMode picks Collapsed, Expanded or Personal from the body's state. The chosen mode sets a
 * target radius that StepRadius approaches frame by frame, and it also decides which hits, effects
 * and grabs get through. IsInside and TrySegmentSphereEntry test points and thrown paths against
 * that sphere, and KnockbackImpulse sizes the push. MindwardWardTests builds a floater carrying
 * the ward and checks that a hit refused while it roams lands once it is stunned.
 */
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;
using Mode = Lorrato.MutantEnemies.Core.MindwardBarrierMode;

namespace Lorrato.MutantEnemies.Tests {
    public class MindwardTests {
        /// <summary>
        /// The arguments run alive, stunned, gone, attacking, telekinesis. Collapse wins over the
        /// attack flags: dead, stunned or gone each collapse the ward. Otherwise either attack flag
        /// expands it, and with neither it stays Personal.
        /// </summary>
        [Theory]
        [InlineData(false, false, false, true, true, Mode.Collapsed)]  // dead: collapse beats attacking
        [InlineData(true, true, false, false, false, Mode.Collapsed)]  // stunned
        [InlineData(true, false, true, false, false, Mode.Collapsed)]  // gone or unknown
        [InlineData(true, false, false, true, false, Mode.Expanded)]   // attacking
        [InlineData(true, false, false, false, true, Mode.Expanded)]   // telekinesis
        [InlineData(true, false, false, false, false, Mode.Personal)]
        public void WardCollapsesExpandsForAttacksOrStaysPersonal(bool alive, bool stunned, bool gone, bool attacking, bool telekinesis, Mode mode) {
            Assert.Equal(mode, MindwardRules.ResolveMode(alive, stunned, gone, attacking, telekinesis));
        }

        [Fact]
        public void RadiusFollowsTheModeAndGrowsFasterThanItShrinks() {
            // Collapsed always gives 0 and Personal a fixed 1.65, whatever the range passed.
            Assert.Equal(0f, MindwardRules.TargetRadius(Mode.Collapsed, 10f));
            Assert.Equal(1.65f, MindwardRules.TargetRadius(Mode.Personal, 10f));
            // Expanded scales the range by 1.08 in these cases: the NaN range is taken as 4, and 4
            // × 1.08 = 4.32.
            Assert.Equal(4.32f, MindwardRules.TargetRadius(Mode.Expanded, float.NaN), 3);  // a bad range counts as 4
            // 3 × 1.08 = 3.24 would fall below the floor the rules apply, so 3.9 comes back
            // instead.
            Assert.Equal(3.9f, MindwardRules.TargetRadius(Mode.Expanded, 3f), 3);          // lifted to the minimum
            Assert.Equal(10.8f, MindwardRules.TargetRadius(Mode.Expanded, 10f), 3);

            Assert.Equal(0f, MindwardRules.StepRadius(4f, 0f, 0.02f));         // a collapse snaps
            // Growing moves 0.28 in a 0.02 step (1.65 → 1.93), while shrinking moves only 0.18
            // (4.32 → 4.14).
            Assert.Equal(1.93f, MindwardRules.StepRadius(1.65f, 4.32f, 0.02f), 3);
            Assert.Equal(4.14f, MindwardRules.StepRadius(4.32f, 1.65f, 0.02f), 3);
            // 4.2 lies within one 0.28 growth step of 4.32, so the result stops at the target.
            Assert.Equal(4.32f, MindwardRules.StepRadius(4.2f, 4.32f, 0.02f)); // within one step: no overshoot
            Assert.Equal(2f, MindwardRules.StepRadius(2f, 4.32f, float.NaN));  // a bad step keeps it
            // A NaN current radius is treated as 0 and grows one step, to 0.28.
            Assert.Equal(0.28f, MindwardRules.StepRadius(float.NaN, 4.32f, 0.02f), 3);
        }

        [Fact]
        public void InsideIncludesTheSurfaceAndNeedsAWard() {
            // The offset (3, 0, 4) has length 5, equal to the radius 5, so a point on the surface
            // counts as inside. At z = 4.1 the length is about 5.08, which falls outside.
            Assert.True(MindwardRules.IsInside(3f, 0f, 4f, 5f));
            Assert.False(MindwardRules.IsInside(3f, 0f, 4.1f, 5f));
            // The optional fifth argument widens the radius, here to 5.2, which covers the 5.08
            // offset.
            Assert.True(MindwardRules.IsInside(3f, 0f, 4.1f, 5f, 0.2f));  // with the body margin
            // A zero radius contains nothing, not even its own centre.
            Assert.False(MindwardRules.IsInside(0f, 0f, 0f, 0f));         // no ward
            Assert.False(MindwardRules.IsInside(0f, 0f, 0f, 1f, -1f));    // margin shrinks it to nothing
        }

        [Fact]
        public void PersonalWardShieldsEverythingExpandedOnlyFromOutsiders() {
            // The second flag marks a pit and lets the hit through in every mode. The third flag
            // tells whether the source is inside: Personal refuses even an inside source, Expanded
            // refuses only sources from outside, and Collapsed refuses nothing.
            Assert.True(MindwardRules.CanDamageOrStunWard(Mode.Personal, true, false));    // pits always land
            Assert.True(MindwardRules.CanDamageOrStunWard(Mode.Collapsed, false, false));
            Assert.False(MindwardRules.CanDamageOrStunWard(Mode.Personal, false, true));
            Assert.True(MindwardRules.CanDamageOrStunWard(Mode.Expanded, false, true));
            Assert.False(MindwardRules.CanDamageOrStunWard(Mode.Expanded, false, false));

            // With the target inside, Personal blocks every effect, while Expanded blocks only an
            // effect whose source is outside.
            Assert.True(MindwardRules.CanAffectInteriorTarget(Mode.Personal, false, false)); // outside: never shielded
            Assert.False(MindwardRules.CanAffectInteriorTarget(Mode.Personal, true, true));
            Assert.True(MindwardRules.CanAffectInteriorTarget(Mode.Expanded, true, true));
            Assert.False(MindwardRules.CanAffectInteriorTarget(Mode.Expanded, true, false));

            // A collapsed ward blocks no grab, even with every flag set.
            Assert.False(MindwardRules.IsGrabBlocked(Mode.Collapsed, true, true, true, false));
            Assert.True(MindwardRules.IsGrabBlocked(Mode.Personal, false, false, true, true));  // even from inside
            Assert.False(MindwardRules.IsGrabBlocked(Mode.Personal, false, false, false, false));
            Assert.False(MindwardRules.IsGrabBlocked(Mode.Expanded, true, true, true, true));   // a player inside grabs freely
            Assert.True(MindwardRules.IsGrabBlocked(Mode.Expanded, false, true, false, false));
        }

        /// <summary>
        /// The first two rows match because NaN inputs fall back to the first row's values. The
        /// last two rows land on the two ends of the allowed range.
        /// </summary>
        [Theory]
        [InlineData(20f, 1f, 5.5f)]
        [InlineData(float.NaN, float.NaN, 5.5f)] // bad force is 20, bad mass is 1
        [InlineData(1f, 0.25f, 2.4f)]            // clamped to 2.4..10.5
        [InlineData(200f, 5f, 10.5f)]
        public void KnockbackScalesForceAndMassWithinBounds(float force, float mass, float impulse) {
            Assert.Equal(impulse, MindwardRules.KnockbackImpulse(force, mass), 3);
        }

        [Fact]
        public void ThrowEntersTheWardAtTheNearSurface() {
            // The segment runs from (5, 0, 0) to the centre at the origin, against radius 2. It
            // meets the surface at x = 2 after 3 of its 5 units, so t = 0.6, with the outward
            // normal along +x.
            Assert.True(MindwardRules.TrySegmentSphereEntry(5f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 2f,
                out float t, out float hx, out float hy, out float hz, out float nx, out float ny, out float nz));
            Assert.Equal(0.6f, t, 3);
            Assert.Equal(2f, hx, 3);
            Assert.Equal(1f, nx, 3);
            Assert.Equal(0f, hy * hy + hz * hz + ny * ny + nz * nz, 3);
            Assert.False(Enters(1f, 0f, 0f, -5f, 0f, 0f));   // starts inside
            Assert.False(Enters(5f, 0f, 0f, 9f, 0f, 0f));    // heads away
            Assert.False(Enters(5f, 3f, 0f, -5f, 3f, 0f));   // passes by
            Assert.False(Enters(5f, 0f, 0f, 4f, 0f, 0f));    // ends before the sphere
            // This segment reaches the centre, yet a 0.01 radius yields no entry.
            Assert.False(MindwardRules.TrySegmentSphereEntry(5f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.01f,
                out _, out _, out _, out _, out _, out _, out _));
        }

        /// <summary>
        /// Tests a segment against the radius-2 sphere at the origin and keeps only the hit flag.
        /// </summary>
        private static bool Enters(float ox, float oy, float oz, float ex, float ey, float ez) =>
            MindwardRules.TrySegmentSphereEntry(ox, oy, oz, ex, ey, ez, 0f, 0f, 0f, 2f, out _, out _, out _, out _, out _, out _, out _);
    }

    [Collection("plugin")]
    public class MindwardWardTests {
        /// <summary>
        /// Takes the shared fixture only so the plugin collection is set up first; nothing is kept
        /// from it.
        /// </summary>
        public MindwardWardTests(PluginFixture fixture) { }

        // A roaming floater's personal ward refuses a hit; once stunned the ward has collapsed and it lands.
        [Fact]
        public void AStunnedMindwardTakesTheHitItsWardRefusedWhileRoaming() {
            MutantBodies.Level();
            Mindward ward = MutantBodies.Build<Mindward>(typeof(EnemyFloater));
            // 120 frames let the built mutant finish starting before its parts are looked up.
            EngineLoop.Run(120);
            EnemyParent parent = ward.GetComponentInParent<EnemyParent>();
            EnemyFloater floater = parent.GetComponentInChildren<EnemyFloater>(true);
            EnemyHealth health = parent.GetComponentInChildren<EnemyHealth>(true);
            // healthCurrent is not public, so a Harmony field accessor reads it. The accessor
            // stays bound to this health component and re-reads on each Value.
            HarmonyLib.Traverse<int> current = HarmonyLib.Traverse.Create(health).Field<int>("healthCurrent");
            // A few frames after the state change let the ward settle into its personal mode
            // before the hit.
            floater.currentState = EnemyFloater.State.Roam; EngineLoop.Run(5);
            int before = current.Value;
            health.Hurt(10, Vector3.forward);
            Assert.Equal(before, current.Value);
            // Three frames are enough here because a collapse snaps the radius to 0 in one step
            // instead of shrinking.
            floater.currentState = EnemyFloater.State.Stunned; EngineLoop.Run(3);
            health.Hurt(10, Vector3.forward);
            Assert.Equal(before - 10, current.Value);
        }
    }
}
