/*
 * Checks how many heads a Blast crew throws when it dies: three while its head has not grown, two
 * once it has, and no more from a second death in the same life, with ResetSpawn starting a new
 * life. The cached head prefab and its registered id are cleared first, so the level built
 * afterward makes the prefab again.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class BlastCrewDeathTests {
        [Fact]
        public void DeathThrowsThreeHeadsOrTwoWithTheHeadGrownOncePerLife() {
            // The head prefab is made once per process; a reset world has destroyed any earlier one.
            Traverse.Create(typeof(MeltdownDeathHeads)).Field("_prefab").SetValue(null);
            Traverse.Create(typeof(REPOLib.Modules.NetworkPrefabs)).Field("prefabs").Method("Remove", MeltdownDeathHeads.Id).GetValue();
            MutantBodies.Level();
            EnemyBombThrower crew = StandInEnemyBody.Build(typeof(EnemyBombThrower), "EnemyBombThrower").GetComponentInChildren<EnemyBombThrower>(true);
            MeltdownCrewDeath death = crew.GetComponent<MeltdownCrewDeath>() ?? crew.gameObject.AddComponent<MeltdownCrewDeath>();
            EngineLoop.Run(5);
            Traverse grown = Traverse.Create(crew).Field("headGrown");

            grown.SetValue(false);
            death.BeginDeath();
            Assert.Equal(3, death.CreatedHeads);
            Assert.True(death.SuppressVolley);
            // A second death in the same life adds no heads, so the count stays at 3.
            death.BeginDeath();
            Assert.Equal(3, death.CreatedHeads);

            death.ResetSpawn();   // a new life
            Assert.False(death.SuppressVolley);
            grown.SetValue(true);
            death.BeginDeath();
            Assert.Equal(2, death.CreatedHeads);
            // The heads from both lives stay in the scene: 3 from the first and 2 from the second
            // make 5.
            Assert.Equal(5, Object.FindObjectsByType<MeltdownDeathHead>(FindObjectsSortMode.None).Length);
        }
    }
}
