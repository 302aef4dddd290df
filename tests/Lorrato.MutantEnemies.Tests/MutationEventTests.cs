/*
 * Tests how a Mutation carries events from the host to receivers. Broadcast on the host and
 * MutantEventRPC on a receiver both end in OnEvent with a MutationEvent. Before replaying a call,
 * the receiver checks its serial, array sizes, number values and send time. A replay that throws
 * marks the mutation Faulted, switches off what it spawned and blocks any later sending or replay.
 * Recorder is a minimal mutation on a duck's Enemy object, so these paths can be driven directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class MutationEventTests {
        public MutationEventTests(PluginFixture fixture) { }

        // A mutation that only records what reaches it, as a catalogue mutation's OnEvent would replay it.
        private sealed class Recorder : Mutation {
            internal readonly List<MutationEvent> Events = new List<MutationEvent>();
            internal bool Throw;
            internal GameObject Effect;
            public override string MutationName => "Recorder";
            /// <summary>
            /// The child Light made here is what the fault path is expected to switch off.
            /// </summary>
            protected override void Setup() => Effect = Spawn<Light>("effect").gameObject;
            internal void Send(int kind, Vector3[] points = null) => Broadcast(kind, points);
            protected override void OnEvent(in MutationEvent e) {
                if (Throw) throw new InvalidOperationException("replay failed");
                Events.Add(e);
            }
        }

        /// <summary>
        /// The Enemy object is activated before the recorder is added, so the mutation sits on an
        /// active body.
        /// </summary>
        private static Recorder OnADuck() {
            EngineLoop.Reset();
            GameObject duck = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck");
            GameObject body = duck.GetComponentInChildren<Enemy>(true).gameObject;
            body.SetActive(true);
            return body.AddComponent<Recorder>();
        }

        [Fact]
        public void TheHostsEventReachesOnEventWithEmptyArraysForMissingOnes() {
            Recorder mutation = OnADuck();
            mutation.Send(3, new[] { new Vector3(1f, 2f, 3f) });
            // Ids and Values were never sent, yet they arrive as empty arrays, not null.
            MutationEvent e = Assert.Single(mutation.Events);
            Assert.Equal(3, e.Kind);
            Assert.Equal(new Vector3(1f, 2f, 3f), e.Points.Single());
            Assert.Empty(e.Ids);
            Assert.Empty(e.Values);
        }

        [Fact]
        public void MalformedRepeatedOrFutureEventsAreDroppedWithoutBlockingLaterOnes() {
            Recorder mutation = OnADuck();
            Vector3[] none = Array.Empty<Vector3>();
            int[] noIds = Array.Empty<int>();
            float[] noValues = Array.Empty<float>();
            double now = World.Now;
            // The arguments are serial, kind, points, ids, values and send time. Only serial 5
            // with kind 1 and serial 6 with kind 3 get through. After 5, a repeated or older
            // serial is dropped. Each malformed call at serial 6 is dropped without using up that
            // serial, so the last call at 6 is still accepted.
            mutation.MutantEventRPC(5, 1, none, noIds, noValues, now);
            mutation.MutantEventRPC(5, 2, none, noIds, noValues, now);                       // repeated serial
            mutation.MutantEventRPC(4, 2, none, noIds, noValues, now);                       // older serial
            mutation.MutantEventRPC(6, 2, null, noIds, noValues, now);
            mutation.MutantEventRPC(6, 2, new Vector3[65], noIds, noValues, now);            // over 64 items
            mutation.MutantEventRPC(6, 2, none, new int[65], noValues, now);
            mutation.MutantEventRPC(6, 2, new[] { new Vector3(float.NaN, 0f, 0f) }, noIds, noValues, now);
            mutation.MutantEventRPC(6, 2, none, noIds, new[] { float.PositiveInfinity }, now);
            mutation.MutantEventRPC(6, 2, none, noIds, noValues, double.NaN);
            mutation.MutantEventRPC(6, 2, none, noIds, noValues, now + 2d);                  // from the future
            // Exactly 64 items per array and a send time 0.5 s ahead are accepted, while 65 items
            // or 2 s ahead are not.
            mutation.MutantEventRPC(6, 3, new Vector3[64], new int[64], new float[64], now + 0.5d);
            Assert.Equal(new[] { 1, 3 }, mutation.Events.Select(e => e.Kind));
            // The host's next serial follows the highest one received.
            mutation.Send(4);
            // Serial 6 was the highest received, so the host's own send uses a serial after it and
            // is not dropped as a repeat.
            Assert.Equal(4, mutation.Events.Last().Kind);
        }

        [Fact]
        public void AFailingReplayFaultsTheMutationAndClearsItsEffects() {
            Recorder mutation = OnADuck();
            Assert.False(mutation.Faulted);
            mutation.Throw = true;
            mutation.Send(1);
            Assert.True(mutation.Faulted);
            // The Light made in Setup is deactivated once the replay throws.
            Assert.False(mutation.Effect.activeSelf);
            mutation.Throw = false;
            mutation.Send(2);                          // a faulted mutation sends and replays nothing
            // Even a new serial, 99, is ignored once the mutation has faulted.
            mutation.MutantEventRPC(99, 2, Array.Empty<Vector3>(), Array.Empty<int>(), Array.Empty<float>(), World.Now);
            Assert.Empty(mutation.Events);
        }
    }
}
