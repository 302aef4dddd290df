using System;
using System.Linq;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class MutationRollTests : IDisposable {
        public MutationRollTests(PluginFixture fixture) { }

        // Back to the fixture's rules: every level a surge, no cap, nothing disabled.
        public void Dispose() => LobbyRules(0.05f, 0.5f, 0, 1, "");

        // The host freezes its generation settings per room; edits made in the lobby menu are published again.
        internal static void LobbyRules(float chancePerLevel, float maxChance, int maxMutants, int surgeInterval, string disabled) {
            EngineLoop.Reset();
            SceneManager.LoadScene("Lobby Menu");
            var run = new GameObject("Run Manager").AddComponent<RunManager>();
            run.levelCurrent = run.levelLobbyMenu = ScriptableObject.CreateInstance<Level>();
            Lorrato.MergedEnemyMod.Plugin.MutationChancePerLevel.Value = chancePerLevel;
            Lorrato.MergedEnemyMod.Plugin.MutationMaxChance.Value = maxChance;
            Lorrato.MergedEnemyMod.Plugin.MutationMaxMutantsPerLevel.Value = maxMutants;
            Lorrato.MergedEnemyMod.Plugin.MutationSurgeInterval.Value = surgeInterval;
            Lorrato.MergedEnemyMod.Plugin.MutationDisabledMutants.Value = disabled;
            MutationHostSync.RefreshLobbyIfMaster();
        }

        internal static EnemyParent[] Spawn(int levelsCompleted, Type controller, int count) {
            SceneManager.LoadScene("Level");
            StandInLevel.Start(levelsCompleted);
            var enemies = Enumerable.Range(0, count).Select(_ => StandInEnemyBody.Build(controller, controller.Name).GetComponent<EnemyParent>()).ToArray();
            EngineLoop.Run(120);
            return enemies;
        }

        private static int Mutants(EnemyParent[] enemies) => enemies.Count(e => e.GetComponentInChildren<Mutation>(true) != null);

        [Fact]
        public void ASurgeLevelMutatesSpawnsUpToTheLevelCap() {
            LobbyRules(0.05f, 0.5f, 2, 5, "");
            EnemyParent[] ducks = Spawn(4, typeof(EnemyDuck), 3);   // displayed level 5
            Assert.Equal(2, Mutants(ducks));
            Assert.All(ducks.Where(d => d.GetComponentInChildren<Mutation>(true) != null), d => Assert.Equal("Quackback", d.enemyNameLocalized.GetLocalizedString()));
        }

        // "A four-Gnome Hooligan group uses four slots": the second group no longer fits under a cap of 6.
        [Fact]
        public void GnomesMutateInGroupsOfFourThatEachTakeFourSlots() {
            LobbyRules(0.05f, 0.5f, 6, 1, "");
            EnemyParent[] gnomes = Spawn(0, typeof(EnemyGnome), 8);
            Assert.Equal(new[] { true, true, true, true, false, false, false, false },
                gnomes.Select(g => g.GetComponentInChildren<Mutation>(true) != null));
        }

        [Fact]
        public void ADisabledMutantStaysNormalEvenUnderItsJapaneseName() {
            LobbyRules(0.05f, 0.5f, 0, 1, "Fenrir; 鳴き返し");
            Assert.False(Lorrato.MergedEnemyMod.Plugin.IsMutationEnabled("Quackback"));
            Assert.Equal(0, Mutants(Spawn(0, typeof(EnemyDuck), 2)));
        }

        // Ronin still runs on the legacy Redline ability, attached through the old spawn path, but shows its catalogue name.
        [Fact]
        public void ALegacyMutantIsAttachedThroughItsOldPathAndShownUnderItsCatalogueName() {
            LobbyRules(0.05f, 0.5f, 0, 1, "");
            EnemyParent reaper = Spawn(0, typeof(EnemyRunner), 1).Single();
            Assert.NotNull(reaper.GetComponentInChildren<RedlineFusion>(true));
            Assert.Equal("Ronin", reaper.enemyNameLocalized.GetLocalizedString());
        }

        [Fact]
        public void AForcedMutantBypassesTheRollAndTheDisabledList() {
            LobbyRules(0f, 0f, 0, 0, "Quackback");
            SceneManager.LoadScene("Level");
            StandInLevel.Start(0);
            EnemyParent duck = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck").GetComponent<EnemyParent>();
            EnemyParent later = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck").GetComponent<EnemyParent>();
            var at = new Vector3(3f, 0f, 1f);
            MutationSelection selection = MutationSelection.For(duck);
            Assert.True(selection.ForceNextSpawn(MutationCatalog.Find(39), at));
            EngineLoop.Run(120);
            Assert.IsType<Quackback>(duck.GetComponentInChildren<Mutation>(true));
            // It spawned at the summon point, which is used once.
            Assert.Equal(at, duck.GetComponentInChildren<Enemy>(true).transform.position);
            Assert.False(selection.HasFirstSummonPosition);
            // An enemy already decided as "none" takes a forced mutant at once.
            Assert.Null(later.GetComponentInChildren<Mutation>(true));
            Assert.True(MutationSelection.For(later).ForceNextSpawn(MutationCatalog.Find(39), at));
            Assert.IsType<Quackback>(later.GetComponentInChildren<Mutation>(true));
        }

        [Theory]
        [InlineData(7, 5, 0.05f, 0.8f, 0.35f)]   // level × per-level chance
        [InlineData(12, 5, 0.05f, 0.8f, 0.5f)]   // a configured cap never lifts the 50 % ceiling
        [InlineData(12, 5, 0.05f, 0.3f, 0.3f)]   // 60 % is cut to MaxChance
        [InlineData(10, 5, 0.05f, 0.1f, 1f)]     // surge level: certain, whatever the cap
        [InlineData(10, 0, 0.05f, 0.3f, 0.3f)]   // interval 0: no surges
        [InlineData(0, 5, 0.05f, 0.5f, 0f)]      // level 0 is no surge
        public void ChanceGrowsPerLevelUpToItsCapAndSurgeLevelsAreCertain(int level, int interval, float perLevel, float cap, float expected) {
            Assert.Equal(expected, MutationRules.Chance(level, interval, perLevel, cap), 5);
        }

        [Fact]
        public void RollIsTheSameOnEveryClientAndSpreadEvenlyOverZeroToOne() {
            float[] rolls = Enumerable.Range(1000, 4000).Select(id => MutationRules.Roll(id, 0xA1FA0001u)).ToArray();
            Assert.Equal(rolls, Enumerable.Range(1000, 4000).Select(id => MutationRules.Roll(id, 0xA1FA0001u)));
            Assert.All(rolls, r => Assert.InRange(r, 0f, 0.99999995f));
            Assert.InRange(rolls.Count(r => r < 0.25f) / 4000f, 0.22f, 0.28f);
            // Another family's salt rolls the same enemies differently.
            Assert.True(Enumerable.Range(1000, 100).Count(id => MutationRules.Roll(id, 0xDEA70001u) != MutationRules.Roll(id, 0xA1FA0001u)) > 90);
        }

        [Fact]
        public void BudgetChargesEachBodyOnceAndStartsAgainOnANewLevelOrScene() {
            var budget = new MutationBudget();
            budget.BeginLevel(3, 7);
            Assert.True(budget.TryReserve(1, 3, 5));
            Assert.True(budget.TryReserve(2, 2, 5));      // 3 used: two more fit
            Assert.Equal(5, budget.Used);
            Assert.True(budget.TryReserve(2, 2, 5));      // the same enemy again costs nothing
            Assert.Equal(0, budget.Remaining(5));
            budget.BeginLevel(3, 8);                      // same level, new scene
            Assert.True(budget.TryReserve(3, 3, 5));
            Assert.False(budget.TryReserve(4, 3, 5));     // 3 used: three more would pass 5
            Assert.False(budget.TryReserve(5, 6, 5));     // a group larger than the cap
            budget.BeginLevel(3, 8);                      // same level and scene keeps the count
            Assert.Equal(3, budget.Used);
            Assert.True(budget.TryReserve(6, 400, 0));    // 0: no cap
            Assert.Equal(int.MaxValue, budget.Remaining(0));
        }

        [Theory]
        [InlineData("Eye-Stalker", "eye stalker")]
        [InlineData("Redline", "Ronin")]                   // an old name
        [InlineData("Boomday Boy", "ブームデーボーイ")]     // voiced kana, matched before marks are stripped
        public void DisabledNamesFoldSpellingOldNamesAndJapanese(string name, string written) {
            Assert.Equal(Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(name), Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(written));
        }
    }
}
