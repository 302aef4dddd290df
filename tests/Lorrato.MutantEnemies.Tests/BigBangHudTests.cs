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
    }
}
