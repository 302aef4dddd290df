/*
 * Tests the Snatcher's pure choice of prey, the footprint it works out for a cart, and its walking
 * distance in the test level. The choice splits on a roll only when a player and a cart are both
 * present. The footprint counts only solid colliders listed on the cart and clamps each half
 * extent. The distance follows the walkable path, not the straight line.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class SnatcherRulesTests {
        /// <summary>
        /// With both prey present, rolls below 5000 pick the player and 5000 or more pick the cart;
        /// with one present, the roll is ignored.
        /// </summary>
        [Theory]
        [InlineData(true, true, 4999, SnatchChoice.Player)]
        [InlineData(true, true, 5000, SnatchChoice.Cart)]
        [InlineData(true, false, 9999, SnatchChoice.Player)]
        [InlineData(false, true, 0, SnatchChoice.Cart)]
        [InlineData(false, false, 0, SnatchChoice.None)]
        public void TheRollSplitsOnlyWhenBothPreyAreThere(bool player, bool cart, int roll, SnatchChoice choice) {
            Assert.Equal(choice, SnatcherRules.Choose(player, cart, roll));
        }

        [Fact]
        public void ACartsFootprintComesFromItsOwnSolidCollidersWithinClamps() {
            EngineLoop.Reset();
            var cart = new GameObject("cart").AddComponent<PhysGrabObject>();
            cart.rb = cart.gameObject.AddComponent<Rigidbody>();
            var trigger = Part(cart, "grab zone", new Vector3(9f, 9f, 9f));
            trigger.isTrigger = true;
            // With only a trigger listed, the footprint falls back to 0.3, 0.25, 0.45.
            Assert.Equal(new Vector3(0.3f, 0.25f, 0.45f), SnatcherRoute.HalfSize(cart));   // a trigger does not count
            Part(cart, "basket", new Vector3(3f, 1f, 2f));
            Vector3 half = SnatcherRoute.HalfSize(cart);
            // A 3 m wide basket gives 1.5, which is held at 1.1.
            Assert.Equal(1.1f, half.x, 4);   // 1.5 capped
            Assert.Equal(0.5f, half.y, 4);
            Assert.Equal(1f, half.z, 4);
        }

        /// <summary>
        /// Parents the box without moving it and registers it in the cart's collider list, which is
        /// where the footprint is read from.
        /// </summary>
        private static BoxCollider Part(PhysGrabObject cart, string name, Vector3 size) {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.size = size;
            box.transform.SetParent(cart.transform, false);
            cart.colliders.Add(box.transform);
            return box;
        }

        [Fact]
        public void ADropPointBehindADoorwayWallIsAsFarAsTheWalkRoundIt() {
            MutantBodies.Level();
            float walk = SnatcherRoute.Distance(new Vector3(0f, 0f, 6f), new Vector3(16f, 0f, 6f));
            // The straight line is 16 m; the route has to go round through the doorway, so it
            // comes out longer.
            Assert.InRange(walk, 16.5f, 18f);   // in to the doorway and out again, not through the wall
        }
    }
}
