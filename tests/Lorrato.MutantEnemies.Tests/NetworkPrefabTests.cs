using Lorrato.MutantEnemies.Core;
using REPOLib.Modules;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class NetworkPrefabTests {
        public NetworkPrefabTests(PluginFixture fixture) { }

        // Every peer must know these ids before a host spawns one; those built from game enemies follow the level load.
        [Fact]
        public void TheModsNetworkPrefabsAreRegisteredUnderTheirIds() {
            SceneManager.LoadScene("Level");
            StandInLevel.Start(0);
            Assert.True(RobeActors.EnsureRegistered());
            Assert.True(MeltdownDeathHeads.EnsureRegistered());
            foreach (string id in new[] { "deadeye.field", "meltdown.death-head", "threadwraith.echo", "threadwraith.doll", "kaleidoscope.trap", "silkweaver.web", "silkweaver.head" })
                Assert.True(NetworkPrefabs.TryGetNetworkPrefabRef("lorrato." + id + ".v2", out _), id);
        }
    }
}
