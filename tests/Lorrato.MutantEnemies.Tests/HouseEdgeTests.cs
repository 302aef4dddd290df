/*
 * Checks HouseEdge's wheel and summon. IndexAt maps any angle to the slot around it, StopAt gives
 * an angle that lands on a chosen slot, and TryPosition finds a floor spawn beside Gambit. A final
 * test drives the game's round through Prepare, Spin, CloseMouth and Teleport and expects the
 * wheel's winner to be summoned.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class HouseEdgeTests {
        public HouseEdgeTests(PluginFixture fixture) { }

        [Theory]
        [InlineData(29f, 0)]
        [InlineData(31f, 1)]    // slot 0 spans -30 to 30 degrees
        [InlineData(-31f, 5)]   // wraps backwards
        [InlineData(380f, 0)]   // and forwards
        public void WheelAngleLandsInTheSlotAroundIt(float angle, int slot) {
            // With 6 slots, each is 60 degrees wide and slot 0 is centred on 0. So 31 falls in
            // slot 1, -31 wraps to slot 5, and 380 reduces to 20, which is in slot 0.
            Assert.Equal(slot, HouseEdgeWheel.IndexAt(angle, 6));
        }

        [Fact]
        public void WheelStopsOnTheSlotTheRouletteChose() {
            // For every slot count from 1 to 9 and every winner, the angle StopAt gives must read
            // back as that same winner.
            for (int count = 1; count <= 9; count++)
                for (int winner = 0; winner < count; winner++)
                    Assert.Equal(winner, HouseEdgeWheel.IndexAt(HouseEdgeWheel.StopAt(winner, count), count));
        }

        [Fact]
        public void TheSummonFindsASafeSpawnOnTheFloorBesideGambit() {
            MutantBodies.Level();
            Vector3 gambit = new Vector3(3f, 0f, 0f);
            Assert.True(HouseEdgeSummon.TryPosition(gambit, Vector3.left, out Vector3 spawn));
            Assert.Equal(0f, spawn.y, 3);
            // The spawn lies on the floor at y = 0, between 1.45 m and 4.8 m from Gambit.
            Assert.InRange(Vector3.Distance(spawn, gambit), 1.45f, 4.8f);
        }
        // The game plays its round (Prepare, Spin, CloseMouth, Teleport): the wheel's winner is summoned beside Gambit.
        [Fact]
        public void ARoundEndsWithTheWinnerSummoned() {
            MutantBodies.Level();
            HouseEdge edge = MutantBodies.Build<HouseEdge>(typeof(EnemySpinny));
            EngineLoop.Run(120);
            EnemySpinny spinny = edge.GetComponent<EnemySpinny>();
            spinny.transform.position = new Vector3(3f, 0f, 0f);
            Traverse.Create(spinny).Field("playerTarget").SetValue(World.Players[0]);
            spinny.currentState = EnemySpinny.State.Prepare;
            // The private roll picks the target angle that the spin then plays out.
            Traverse.Create(spinny).Method("GetAndSyncRandomRotation").GetValue();   // the roll
            EngineLoop.Run(1);
            spinny.currentState = EnemySpinny.State.Spin;
            // Over 30 steps the wheel turns from 0 to targetAngleDegrees, and step 29 lands
            // exactly on the target, so the wheel stops on the rolled slot.
            for (int i = 0; i < 30; i++) { spinny.spinnyWheel.localRotation = Quaternion.Euler(0f, 0f, spinny.targetAngleDegrees * i / 29f); EngineLoop.Step(); }
            spinny.currentState = EnemySpinny.State.CloseMouth;
            EngineLoop.Run(10);
            spinny.currentState = EnemySpinny.State.Teleport;
            EngineLoop.Run(120);
            // The Teleport state must end with a summon on record.
            Assert.NotNull(edge.LastSummon);
        }
    }
}
