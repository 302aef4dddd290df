/*
 * Tests which physics objects the railgun mutant may carry and how it reaches them. Movable
 * accepts a loose PhysGrabObject that is a valuable or an item. It rejects kinematic bodies,
 * enemies, anything under a player and hinged doors. CanCarry and IsDetachedDoor let a door count
 * once its hinge has broken or lost its joint, but never a dead hinge. Approach finds a walkable
 * floor point beside the loot.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class RailgunCarryTests {
        [Fact]
        public void OnlyLooseLootItemsAndCartsAreAmmo() {
            EngineLoop.Reset();
            Assert.True(RailgunPhysics.Movable(Body<ValuableObject>("vase")));
            Assert.True(RailgunPhysics.Movable(Body<ItemAttributes>("grenade")));
            Assert.False(RailgunPhysics.Movable(Body<Light>("lamp")));                // neither loot nor item nor cart
            PhysGrabObject pinned = Body<ValuableObject>("pinned vase");
            pinned.rb.isKinematic = true;
            Assert.False(RailgunPhysics.Movable(pinned));
            PhysGrabObject monster = Body<ValuableObject>("monster");
            monster.gameObject.AddComponent<EnemyRigidbody>();
            Assert.False(RailgunPhysics.Movable(monster));
            PhysGrabObject held = Body<ValuableObject>("held vase");
            // Placing the vase under a PlayerAvatar makes it held, and anything under a player is
            // refused.
            held.transform.SetParent(new GameObject("player").AddComponent<PlayerAvatar>().transform, false);
            Assert.False(RailgunPhysics.Movable(held));
        }

        [Fact]
        public void ADoorIsAmmoOnlyOnceItHasComeOffItsHinge() {
            EngineLoop.Reset();
            PhysGrabObject door = Body<ValuableObject>("door");
            door.gameObject.AddComponent<HingeJoint>();
            Traverse hinge = Traverse.Create(door.gameObject.AddComponent<PhysGrabHinge>());
            Assert.False(RailgunPhysics.Movable(door));          // a hinged door never counts as loose
            Assert.False(RailgunPhysics.CanCarry(door));          // still on its hinge
            hinge.Field("broken").SetValue(true);
            Assert.True(RailgunPhysics.CanCarry(door));
            hinge.Field("dead").SetValue(true);
            Assert.False(RailgunPhysics.IsDetachedDoor(door));    // destroyed
            hinge.Field("dead").SetValue(false);
            hinge.Field("broken").SetValue(false);
            // With dead and broken cleared, a missing joint alone marks the door as detached.
            hinge.Field("joint").SetValue(null);
            Assert.True(RailgunPhysics.IsDetachedDoor(door));     // its joint is gone
        }

        /// <summary>
        /// Builds a minimal grabbable: a Rigidbody, the component T that marks what kind of object
        /// it is, and a PhysGrabObject, which is returned.
        /// </summary>
        private static PhysGrabObject Body<T>(string name) where T : Component {
            var body = new GameObject(name);
            body.AddComponent<Rigidbody>();
            body.AddComponent<T>();
            return body.AddComponent<PhysGrabObject>();
        }

        [Fact]
        public void TheThrowerFindsAStandingPointBesideLootItCanWalkTo() {
            MutantBodies.Level();
            PhysGrabObject vase = Body<ValuableObject>("vase");
            vase.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            vase.transform.position = new Vector3(6f, 0.25f, 1f);
            // From (2,0,0) to a 0.5 m vase at (6,0.25,1), the stand point must lie on the floor at
            // y 0. Measured at the vase's height, it must be 0.5 to 1.2 m from the vase.
            Assert.True(RailgunPhysics.Approach(new Vector3(2f, 0f, 0f), vase, out Vector3 stand));
            Assert.Equal(0f, stand.y, 3);
            Assert.InRange(Vector3.Distance(new Vector3(stand.x, 0.25f, stand.z), vase.transform.position), 0.5f, 1.2f);
        }
    }
}
