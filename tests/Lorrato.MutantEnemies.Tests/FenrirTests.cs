using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class FenrirTests {
        public FenrirTests(PluginFixture fixture) { }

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
        // The Elsa pursues (its chase) across the floor: Fenrir lays ice where it walks.
        [Fact]
        public void FenrirLaysIceWhileTheElsaPursues() {
            MutantBodies.Level();
            Fenrir fenrir = MutantBodies.Build<Fenrir>(typeof(EnemyElsa));
            EngineLoop.Run(120);
            EnemyElsa elsa = fenrir.GetComponent<EnemyElsa>();
            elsa.transform.position = new Vector3(-6f, 0f, -4f);
            EngineLoop.Run(2);
            int before = FenrirIce.Instance.Tiles.Count;
            elsa.currentState = EnemyElsa.State.Pursue;
            for (int i = 0; i < 60; i++) { elsa.transform.position = new Vector3(-6f + i * 0.05f, 0f, -4f); EngineLoop.Step(); }
            Assert.True(FenrirIce.Instance.Tiles.Count > before);
        }
    }
}
