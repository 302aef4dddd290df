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
            hinge.Field("joint").SetValue(null);
            Assert.True(RailgunPhysics.IsDetachedDoor(door));     // its joint is gone
        }

        private static PhysGrabObject Body<T>(string name) where T : Component {
            var body = new GameObject(name);
            body.AddComponent<Rigidbody>();
            body.AddComponent<T>();
            return body.AddComponent<PhysGrabObject>();
        }
    }
}
