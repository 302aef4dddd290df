using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class PickpocketTests {
        [Fact]
        public void GrippedCartTiltsFreelyUntilItsLastGripLetsGo() {
            var cart = new GameObject("cart").AddComponent<Rigidbody>();
            cart.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezePositionY;
            StatuesCartGrip.Hold(cart);
            StatuesCartGrip.Hold(cart);
            Assert.Equal(RigidbodyConstraints.FreezePositionY, cart.constraints);
            cart.constraints |= RigidbodyConstraints.FreezeRotationY;    // changed meanwhile: kept
            StatuesCartGrip.Release(cart);
            Assert.Equal(RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezeRotationY, cart.constraints); // one grip left
            StatuesCartGrip.Release(cart);
            Assert.Equal(RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionY, cart.constraints);
            StatuesCartGrip.Release(cart);                               // no grip left: nothing to undo
            Assert.Equal(RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionY, cart.constraints);

            var loose = new GameObject("loose cart").AddComponent<Rigidbody>(); // only freezes it had come back
            loose.constraints = RigidbodyConstraints.FreezeRotationX;
            StatuesCartGrip.Hold(loose);
            StatuesCartGrip.Release(loose);
            Assert.Equal(RigidbodyConstraints.FreezeRotationX, loose.constraints);
        }
    }
}
