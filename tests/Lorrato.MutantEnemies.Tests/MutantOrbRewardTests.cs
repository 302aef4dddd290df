/*
 * Tests the orb a dead mutant drops. A MutantOrbReward on the orb's ValuableObject carries the
 * mutation id and raises the orb's original dollar value by a per-mutation multiplier. An orb is
 * marked only through tagged instantiation data, which ApplyData checks before it adds the
 * component. Orbs gathers the reward from every valuable in the scene, so a plain valuable shows
 * up as null.
 */
using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class MutantOrbRewardTests {
        public MutantOrbRewardTests(PluginFixture fixture) { }

        private static MutantOrbReward[] Orbs() => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Select(orb => orb.GetComponent<MutantOrbReward>()).ToArray();

        [Fact]
        public void ADeadMutantLeavesOneTaggedOrbWorthHalfAgainAsMuch() {
            // The fixture's surge level mutates this one duck. Its orb must carry id 39 and be
            // worth 150, which at the 1.5 multiplier is 1.5 times 100.
            EnemyParent duck = MutationRollTests.Spawn(0, typeof(EnemyDuck), 1).Single();   // the fixture's surge level
            EnemyHealth health = duck.GetComponentInChildren<EnemyHealth>(true);
            health.Hurt(10000, Vector3.forward);
            EngineLoop.Run(5);
            MutantOrbReward reward = Assert.Single(Orbs());
            Assert.Equal(39, reward.MutationId);
            Assert.Equal(150f, Traverse.Create(reward.GetComponent<ValuableObject>()).Field<float>("dollarValueOriginal").Value);

            // Despawned again in the same life, even with the game's own drop count cleared, it leaves no second orb.
            Traverse spawned = Traverse.Create(health).Field("spawnValuableCurrent");
            // With the game's own counter cleared, the game's count cannot be what stops a second
            // drop. The counter still reads 0 afterwards, so the game dropped nothing either.
            spawned.SetValue(0);
            duck.Despawn();
            Assert.Single(Orbs());
            Assert.Equal(0, spawned.GetValue<int>());
        }

        [Fact]
        public void OnlyBigBangOrbsAreWorthMore() {
            Assert.Equal(2.5f, MutantOrbReward.MultiplierFor(16));
            Assert.Equal(1.5f, MutantOrbReward.MultiplierFor(39));
        }

        [Fact]
        public void OnlyTaggedInstantiationDataMarksAnOrbAndTheFirstMutantKeepsIt() {
            EngineLoop.Reset();
            var orb = new GameObject("Enemy Valuable");
            orb.AddComponent<EnemyValuable>();
            // Each of these is refused: no data, a tagged payload with an extra item, the wrong
            // tag, the id sent as a long instead of an int, and the unknown id 999.
            foreach (object[] data in new[] {
                null, MutantOrbReward.Data(39).Append(1).ToArray(), new object[] { "native", 39 },
                new object[] { MutantOrbReward.DataTag, 39L }, MutantOrbReward.Data(999) })
                MutantOrbReward.ApplyData(orb, data);
            Assert.Null(orb.GetComponent<MutantOrbReward>());
            MutantOrbReward.ApplyData(orb, MutantOrbReward.Data(39));
            // A later tagged payload leaves the first mutant's id in place.
            MutantOrbReward.ApplyData(orb, MutantOrbReward.Data(16));
            Assert.Equal(39, orb.GetComponent<MutantOrbReward>().MutationId);
        }
    }
}
