/*
 * Covers the Switchblade mutation from its pure rules up to a full dash in a level.
 * SwitchbladeRules gives dash time, flat reflection and the limits on reversal, parry and damage.
 * SwitchbladeRoute and SwitchbladeGeometry give the sweep of a cut about a surface normal and the
 * arc of a flight, with a door hinge carrying the route as it swings. The last test needs the
 * "plugin" collection, because it builds the mutation on a Tumbler and drives the Tumbler's own
 * state change.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class SwitchbladeTests {
        public SwitchbladeTests(PluginFixture fixture) { }

        /// <summary>
        /// Worked cases: 7.4 / 15.5 ≈ 0.477 s stays as it is; 2.4 / 15.5 = 0.155 s is raised to the
        /// 0.18 s floor; for 100 m at 1 m/s the distance is cut to 7.4 m and the speed raised to 4
        /// m/s, giving 1.85 s, which is capped at 0.65 s.
        /// </summary>
        [Theory]
        [InlineData(7.4f, 15.5f, 7.4f / 15.5f)]
        [InlineData(2.4f, 15.5f, 0.18f)]   // 0.155 s rises to 0.18
        [InlineData(100f, 1f, 0.65f)]      // 7.4 m at 4 m/s at least, cut to 0.65
        public void DashLastsItsClampedDistanceOverSpeedWithinBounds(float distance, float speed, float seconds) {
            Assert.Equal(seconds, SwitchbladeRules.ComputeDashDuration(distance, speed), 3);
        }

        /// <summary>
        /// For (1, 1) off normal (0, -3): the normal becomes (0, -1), the dot product is -1, and
        /// (1, 1) + 2·(-1)·(0, 1) = (1, -1), which normalises to (0.707, -0.707).
        /// </summary>
        [Theory]
        [InlineData(1f, 1f, 0f, -3f, 0.7071f, -0.7071f)] // off a wall facing -z
        [InlineData(0.6f, 0.8f, 0f, 0f, -0.6f, -0.8f)]    // no normal: straight back
        [InlineData(0f, 0f, 0f, 2f, 0f, 1f)]             // no direction: along the normal
        public void DashReflectsOffWallsAsAFlatUnitDirection(float inX, float inZ, float normalX, float normalZ, float outX, float outZ) {
            (float x, float z) = SwitchbladeRules.ReflectFlatDirection(inX, inZ, normalX, normalZ);
            Assert.Equal(outX, x, 3);
            Assert.Equal(outZ, z, 3);
        }

        [Fact]
        public void ReversalParryAndDamageFollowTheirLimits() {
            // A stun blocks a reversal even when every other argument allows it.
            Assert.False(SwitchbladeRules.ShouldTriggerReversal(true, true, true, 1f, true));     // stunned
            Assert.False(SwitchbladeRules.ShouldTriggerReversal(true, false, true, 1f, false));   // target dead
            // Just after a wall, a target may be out of sight, and the limit is 11.5 m.
            Assert.True(SwitchbladeRules.ShouldTriggerReversal(true, true, false, 11.5f, false)); // after a wall: unseen, up to 11.5
            Assert.False(SwitchbladeRules.ShouldTriggerReversal(true, true, false, 11.6f, false));
            // In any other case the target must be in sight, and the limit falls to 9.5 m.
            Assert.True(SwitchbladeRules.ShouldTriggerReversal(false, true, true, 9.5f, false));  // otherwise seen, up to 9.5
            Assert.False(SwitchbladeRules.ShouldTriggerReversal(false, true, false, 5f, false));
            Assert.False(SwitchbladeRules.ShouldTriggerReversal(false, true, true, 9.6f, false));

            // A parry needs a light hit of 1 to 30 damage, the cooldown time reached, and no combo
            // in progress.
            Assert.True(SwitchbladeRules.CanParry(true, false, false, 30, 5d, 5d));
            Assert.False(SwitchbladeRules.CanParry(true, false, false, 31, 5d, 5d));  // not a light hit
            Assert.False(SwitchbladeRules.CanParry(true, false, false, 0, 5d, 5d));
            Assert.False(SwitchbladeRules.CanParry(true, false, false, 10, 4.9d, 5d)); // cooling down
            Assert.False(SwitchbladeRules.CanParry(true, false, true, 10, 5d, 5d));    // mid combo
            // Attack damage is valid from above 0 up to 35.
            Assert.True(SwitchbladeRules.ValidAttackDamage(35));
            Assert.False(SwitchbladeRules.ValidAttackDamage(36));
            Assert.False(SwitchbladeRules.ValidAttackDamage(0));
        }

        [Fact]
        public void SweepTurnsAboutTheFlatSurfaceNormalFromOneSideToTheOther() {
            // A route with no hinge; the two points set the flat normal, here +x, and the last
            // argument is taken as given.
            var route = new SwitchbladeRoute(0, null, null, new Vector3(0f, 1f, 0f), new Vector3(2f, 5f, 0f), 1);
            Near(Vector3.right, route.Normal);
            // The outward direction turns half a circle about the normal, from +z through +x to
            // -z, and times past 1 stay at the end.
            Near(Vector3.forward, route.Out(0f));
            Near(Vector3.right, route.Out(0.5f));
            Near(Vector3.back, route.Out(2f));                       // clamped to the end of the sweep
            Near(new Vector3(1.38f, 1.06f, 0f), route.Center(0.5f)); // 0.06 up, 0.54 out, 0.84 along the sweep
            Near(new Vector3(2.05f, 1.06f, 0f), route.Tip(0.5f));
            Assert.True(route.Intact);                               // no door
            // At the midpoint of a 2 m flight the arc stands 0.69 m high; a negative time stays at
            // the start.
            Near(new Vector3(1f, 0.69f, 0f), SwitchbladeGeometry.Flight(Vector3.zero, new Vector3(2f, 0f, 0f), 0.5f));
            Near(Vector3.zero, SwitchbladeGeometry.Flight(Vector3.zero, new Vector3(2f, 0f, 0f), -1f));
        }

        /// <summary>
        /// The given point and normal are in the hinge's frame, so a 90° yaw turns the offset +x
        /// into -z, giving a pivot at (5, 0, -1), and turns +z into +x.
        /// </summary>
        [Fact]
        public void DoorRouteSwingsWithTheDoorAndBreaksWithIt() {
            var door = new GameObject("door");
            door.transform.position = new Vector3(5f, 0f, 0f);
            door.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            PhysGrabHinge hinge = door.AddComponent<PhysGrabHinge>();
            var route = new SwitchbladeRoute(42, hinge, null, Vector3.right, Vector3.forward, 1);
            Near(new Vector3(5f, 0f, -1f), route.Pivot);
            Near(Vector3.right, route.Normal);
            Assert.True(route.Intact);
            // Sets the hinge's private broken flag, which the route reads on every Intact check.
            AccessTools.FieldRefAccess<PhysGrabHinge, bool>("broken")(hinge) = true;
            Assert.False(route.Intact);
        }

        /// <summary>
        /// Compares vectors within 1e-3 in length rather than by exact equality.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) {
            Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");
        }
        // Chasing a player 6 m off in sight, the chef draws a cut, dashes along it and hurts them.
        [Fact]
        public void ADashCutHurtsTheChasedPlayer() {
            MutantBodies.Level();
            Switchblade blade = MutantBodies.Build<Switchblade>(typeof(EnemyTumbler));
            // Lets the Tumbler and its mutation start up before anything is moved.
            EngineLoop.Run(120);
            blade.GetComponent<Enemy>().EnemyTeleported(new Vector3(4f, 0f, 3f));
            PlayerAvatar player = MutantBodies.Stand(new Vector3(-2f, 0f, 3f), Vector3.right);
            Traverse chef = Traverse.Create(blade.GetComponent<EnemyTumbler>());
            chef.Field("targetPlayer").SetValue(player);
            // Calls the Tumbler's private state change so the chase starts with the player already
            // chosen as target.
            chef.Method("UpdateState", EnemyTumbler.State.Chase).GetValue();
            EngineLoop.Run(240);
            // Hp is read through the helper in MutantJobsTests; full health is taken to be 100.
            Assert.True(MutantJobsTests.Hp(player) < 100);
        }
    }
}
