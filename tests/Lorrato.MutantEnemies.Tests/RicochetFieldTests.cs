/*
 * Tests DeadeyeField, the mine and slug field bound to a Huntsman transform. PlantMine accepts
 * only upward-facing ground at least 2.5 m from other mines, up to eight mines. Launch needs
 * finite values and a non-zero direction, and allows four slugs in flight. FieldEventRPC rejects
 * repeated serials, sends ahead of the clock, wall placements, long lives, non-finite values and
 * unknown kinds without consuming the serial. No rejection sets FaultReason.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class RicochetFieldTests {
        [Fact]
        public void MinesSitOnUpwardGroundApartAndAtMostEightToAField() {
            DeadeyeField field = NewField();
            Assert.False(field.PlantMine(Vector3.zero, Vector3.right));            // a wall
            Assert.True(field.PlantMine(Vector3.zero, Vector3.up));
            // 2 m from the first mine is too close. The loop then plants seven more 3 m apart,
            // reaching the limit of eight.
            Assert.False(field.PlantMine(new Vector3(2f, 0f, 0f), Vector3.up));   // within 2.5 m of the first
            for (int i = 1; i < 8; i++) Assert.True(field.PlantMine(new Vector3(i * 3f, 0f, 0f), Vector3.up));
            // A ninth mine is refused however far away it is.
            Assert.False(field.PlantMine(new Vector3(40f, 0f, 0f), Vector3.up));
            Assert.Equal(8, field.Mines.Count);
            Assert.Null(field.FaultReason);
        }

        [Fact]
        public void FieldEventsMustBeNewTimelyAndWellFormed() {
            DeadeyeField field = NewField();
            double now = Time.timeAsDouble;
            // A mine event carries position and up direction as two points, one id, and a life
            // array whose first value is the lifetime: 60 is accepted and 61 is not.
            Vector3[] upright = { Vector3.zero, Vector3.up };
            float[] life = { 60f, 0f, -1f };
            field.FieldEventRPC(5, DeadeyeField.MineEvent, upright, new[] { 1 }, life, now);
            Assert.True(field.Mines.ContainsKey(1));
            field.FieldEventRPC(5, DeadeyeField.MineEvent, new[] { new Vector3(5f, 0f, 0f), Vector3.up }, new[] { 2 }, life, now);   // serial replayed
            field.FieldEventRPC(6, DeadeyeField.MineEvent, upright, new[] { 3 }, life, now + 2.0);                                  // ahead of our clock
            field.FieldEventRPC(7, DeadeyeField.MineEvent, new[] { Vector3.zero, Vector3.right }, new[] { 4 }, life, now);          // on a wall
            field.FieldEventRPC(8, DeadeyeField.MineEvent, upright, new[] { 5 }, new[] { 61f, 0f, -1f }, now);                      // lives too long
            field.FieldEventRPC(9, DeadeyeField.MineEvent, new[] { new Vector3(float.NaN, 0f, 0f), Vector3.up }, new[] { 6 }, life, now);
            field.FieldEventRPC(10, 99, upright, new[] { 7 }, life, now);                                                           // unknown kind
            // Only mine 1, from serial 5, was taken.
            Assert.Single(field.Mines);
            // A removal after the rejected ones is still taken: a rejected event consumes no serial.
            field.FieldEventRPC(6, DeadeyeField.RemoveMineEvent, new Vector3[0], new[] { 1 }, new float[0], now);
            Assert.Empty(field.Mines);
            Assert.Null(field.FaultReason);
        }

        [Fact]
        public void AtMostFourSlugsFlyAtOnceAndOnlyAlongARealDirection() {
            DeadeyeField field = NewField();
            Assert.False(field.Launch(Vector3.up, Vector3.zero));
            Assert.False(field.Launch(new Vector3(float.NaN, 0f, 0f), Vector3.forward));
            // Four launches fill the limit, so the fifth is refused.
            for (int i = 0; i < 4; i++) Assert.True(field.Launch(Vector3.up, Vector3.forward));
            Assert.False(field.Launch(Vector3.up, Vector3.forward));
            Assert.Equal(4, field.Volleys.Count);
            Assert.Null(field.FaultReason);
        }

        private static DeadeyeField NewField() {
            EngineLoop.Reset();
            var field = new GameObject("Deadeye field").AddComponent<DeadeyeField>();
            // Every test binds its field to a Huntsman transform before using it.
            field.Bind(0, 20, 0, new GameObject("Huntsman").transform);
            return field;
        }
    }
}
