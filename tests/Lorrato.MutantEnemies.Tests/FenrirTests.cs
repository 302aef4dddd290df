using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class FenrirTests {
        [Fact]
        public void IceHoldsWhatStandsOnItsSlopeWithinItsBounds() {
            // A ramp rising 0.5 m per metre of x, its tile from x 1 to 3 and z -1 to 1.
            var hit = new RaycastHit { point = new Vector3(2f, 1f, 0f), normal = new Vector3(-0.5f, 1f, 0f).normalized, collider = new GameObject("floor").AddComponent<BoxCollider>() };
            var ice = new IceSurface(hit, 1f, 3f, -1f, 1f);
            Assert.Equal(1.5f, ice.Height(3f, 0.5f), 3);
            Assert.True(ice.Contains(new Vector3(3f, 1.55f, 1f), 0.1f));   // on the edge, just above the ice
            Assert.False(ice.Contains(new Vector3(3f, 1.7f, 1f), 0.1f));   // jumping over it
            Assert.False(ice.Contains(new Vector3(3.1f, 1.55f, 0f), 0.1f)); // beside it
            Assert.False(ice.Contains(new Vector3(2f, 1f, -1.1f), 0.1f));
        }
    }
}
