/*
 * Tests the thin man's pickpocket mutation, Statues. StatuesCartGrip counts grips per cart
 * rigidbody. The first Hold lifts the X and Z rotation freezes so a gripped cart can tilt, and
 * only the last Release puts back the freezes it lifted. Any constraint changed in between is left
 * as it is. The second test runs a level to check that an unwatched mutant walks to a distant
 * valuable and steals it, recording its price in LastStolenFrom.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class PickpocketTests {
        public PickpocketTests(PluginFixture fixture) { }

        [Fact]
        public void GrippedCartTiltsFreelyUntilItsLastGripLetsGo() {
            var cart = new GameObject("cart").AddComponent<Rigidbody>();
            cart.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezePositionY;
            StatuesCartGrip.Hold(cart);
            // A second hold on the same cart adds a grip but changes no constraint.
            StatuesCartGrip.Hold(cart);
            Assert.Equal(RigidbodyConstraints.FreezePositionY, cart.constraints);
            cart.constraints |= RigidbodyConstraints.FreezeRotationY;    // changed meanwhile: kept
            StatuesCartGrip.Release(cart);
            Assert.Equal(RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezeRotationY, cart.constraints); // one grip left
            StatuesCartGrip.Release(cart);
            // The last release restores X and Z; together with the Y set in between, that makes
            // FreezeRotation.
            Assert.Equal(RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionY, cart.constraints);
            StatuesCartGrip.Release(cart);                               // no grip left: nothing to undo
            Assert.Equal(RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionY, cart.constraints);

            var loose = new GameObject("loose cart").AddComponent<Rigidbody>(); // only freezes it had come back
            loose.constraints = RigidbodyConstraints.FreezeRotationX;
            StatuesCartGrip.Hold(loose);
            StatuesCartGrip.Release(loose);
            // Only X was frozen at the first hold, so release restores X alone and adds no Z
            // freeze the cart never had.
            Assert.Equal(RigidbodyConstraints.FreezeRotationX, loose.constraints);
        }

        // Unwatched, the thin man walks the floor in steps to a loose valuable 6.5 m away and steals it (within 1.6 m).
        [Fact]
        public void AnUnwatchedPickpocketStepsToAFarValuableAndStealsIt() {
            MutantBodies.Level();
            Statues pickpocket = MutantBodies.Build<Statues>(typeof(EnemyThinMan));
            EngineLoop.Run(60);
            // Moved 20 m along x, the mutant has the player 5 m to one side facing away, and the
            // valuable 6.5 m to the other.
            pickpocket.GetComponent<Enemy>().EnemyTeleported(new Vector3(20f, 0f, 0f));
            MutantBodies.Stand(new Vector3(20f, 0f, 5f), Vector3.forward);   // facing the wall, away from it
            Valuable(new Vector3(20f, 0.3f, -6.5f), 300f);
            // Sixteen times the earlier 60 frames are allowed for the walk and the theft.
            EngineLoop.Run(60 * 16);
            Assert.Equal(300f, pickpocket.LastStolenFrom);
        }

        /// <summary>
        /// The object stays inactive until the end, so its components' Awake and OnEnable run only
        /// after the layer, view id, physics and price fields are all set.
        /// </summary>
        private static void Valuable(Vector3 at, float price) {
            var valuable = new GameObject("clock");
            valuable.SetActive(false);
            valuable.layer = LayerMask.NameToLayer("PhysGrabObject");
            valuable.transform.position = at;
            valuable.AddComponent<PhotonView>().ViewID = 5000;
            valuable.AddComponent<Rigidbody>().mass = 2f;
            valuable.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            valuable.AddComponent<PhysGrabObject>();
            valuable.AddComponent<PhysGrabObjectImpactDetector>();
            Traverse value = Traverse.Create(valuable.AddComponent<ValuableObject>());
            value.Field("dollarValueOriginal").SetValue(price);
            value.Field("dollarValueCurrent").SetValue(price);
            value.Field("dollarValueSet").SetValue(true);
            valuable.SetActive(true);
        }
    }
}
