/*
 * Checks that a running meltdown warns positions within its reach while a settled one warns no
 * one. It also checks the HUD status text, and that a floor marker fills over its duration and
 * then destroys itself.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class BigBangHudTests {
        [Fact]
        public void MeltdownWarnsThoseInReachWhileItRuns() {
            var floor = new Vector3(10f, 0f, 10f);
            BigBangHud.NotifyMeltdown(floor, 6.5f);
            Assert.True(BigBangHud.MeltdownNear(floor + new Vector3(12f, 0f, 0f)));
            Assert.False(BigBangHud.MeltdownNear(floor + new Vector3(30f, 0f, 0f)));
            // A last stand that has already settled warns nobody.
            BigBangHud.NotifyMeltdown(floor, 0f);
            Assert.False(BigBangHud.MeltdownNear(floor));
            Assert.Equal("Big Bang  1200 / 5000  Phase 2", BigBangHud.Status(1200, 5000, 1));
        }

        [Fact]
        public void AFloorWarningFillsUntilTheHitLandsThenRemovesItself() {
            EngineLoop.Reset();
            var marker = new GameObject("danger model").AddComponent<BigBangMarker>();
            // With a start of World.Now and a duration of 1 second, 30 frames reach about half and
            // 70 frames pass the end, after which the destroyed marker compares equal to null.
            marker.Configure(new Vector3(1f, 0f, 2f), 3f, World.Now, 1f, Vector3.forward, skyDrop: true);
            Assert.Equal(16 + 3, marker.transform.childCount);           // the ring, the fill disc, an arrow, a sky beam
            EngineLoop.Run(30);                                           // half of its second
            Assert.InRange(marker.Progress, 0.4f, 0.6f);
            EngineLoop.Run(40);
            Assert.True(marker == null);
        }
    }
}
