/*
 * Drives a hunting Fenrir in its Pursue state along a line, then shoves two crates at the same
 * speed, one on that line and one away from it. After 30 steps, the crate on the line keeps most
 * of its speed and the other has nearly stopped.
 */
using System;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class FenrirIceSlideTests : IDisposable {
        public FenrirIceSlideTests(PluginFixture fixture) { }
        /// <summary>
        /// Puts the default lobby rules back after the test, so the mutant spawned here does not
        /// change rules for later tests in the collection.
        /// </summary>
        public void Dispose() => MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");

        static Rigidbody Crate(Vector3 at) {
            var crate = new GameObject("Crate") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            crate.transform.position = at;
            crate.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            return crate.AddComponent<Rigidbody>();
        }

        // A hunting Fenrir leaves ice where it walks: a crate shoved across that ice slides on, one shoved on the bare floor stops.
        [Fact]
        public void ACrateShovedOnTheIceSlidesOnWhereOneOnTheFloorStops() {
            EnemyParent parent = MutantBodies.Mutant("Fenrir");
            EngineLoop.Run(120);
            EnemyElsa elsa = parent.GetComponentInChildren<EnemyElsa>(true);
            elsa.currentState = EnemyElsa.State.Pursue;
            // Over 101 steps, the Fenrir moves in 0.05 m steps from x = -6 to x = -1 along z = 2,
            // which lays the path the first crate will cross. SpawnedTimerPause is called again on
            // every step.
            for (int i = 0; i <= 100; i++) { parent.SpawnedTimerPause(0.5f); elsa.transform.position = new Vector3(-6f + i * 0.05f, 0f, 2f); EngineLoop.Step(); }
            // The Fenrir is moved away from both crates so that only the ground under each crate
            // can explain the difference.
            elsa.transform.position = new Vector3(0f, 0f, -6f);
            Rigidbody onIce = Crate(new Vector3(-4f, 0.2f, 2f)), onFloor = Crate(new Vector3(-4f, 0.2f, -3f));
            // One step lets the new crates enter physics before their speed is set.
            EngineLoop.Step();
            onIce.linearVelocity = onFloor.linearVelocity = new Vector3(3f, 0f, 0f);
            EngineLoop.Run(30);
            // Starting from 3 m/s, the crate on the ice must keep more than 2.5, while the one on
            // the floor must drop below 0.5.
            Assert.True(onIce.linearVelocity.x > 2.5f, "on ice " + onIce.linearVelocity);
            Assert.True(onFloor.linearVelocity.x < 0.5f, "on the floor " + onFloor.linearVelocity);
        }
    }
}
