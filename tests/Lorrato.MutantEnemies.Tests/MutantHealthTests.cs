/*
 * Checks MutantHealth.Apply, which raises an enemy's maximum and current health when it becomes a
 * mutant; the mutant also gets a coloured point light on an Aura child. The scale combines three
 * things: the config's health multiplier, a per-level bonus from RunManager.levelsCompleted capped
 * by the maximum multiplier, and the mutation's own factor. Heavy bodies are held to a lower cap.
 * Tests write plugin config entries directly, so Dispose restores them for the next test in the
 * shared plugin collection.
 */
using System;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;
using Settings = Lorrato.MergedEnemyMod.Plugin;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class MutantHealthTests : IDisposable {
        /// <summary>
        /// EngineLoop.Reset clears the world before each test, so no objects carry over from an
        /// earlier one.
        /// </summary>
        public MutantHealthTests(PluginFixture fixture) { EngineLoop.Reset(); }

        /// <summary>
        /// Puts back every config value these tests change, to the values the rest of the
        /// collection expects.
        /// </summary>
        public void Dispose() {
            Settings.MutationHealthMultiplier.Value = 1.5f;
            Settings.MutationHealthBonusPerLevel.Value = 0f;
            Settings.MutationMaxHealthMultiplier.Value = 1.5f;
            Settings.MutationAuraRange.Value = 6f;
            Settings.MutationAuraIntensity.Value = 12f;
        }

        /// <summary>
        /// A bare EnemyHealth on a new GameObject, with no mutation attached, so Apply sees only
        /// the given maximum.
        /// </summary>
        private static EnemyHealth Body(int health) {
            var body = new GameObject("Enemy").AddComponent<EnemyHealth>();
            body.health = health;
            return body;
        }

        [Fact]
        public void AMutantGetsScaledHealthOnceAndItsColouredAura() {
            Settings.MutationAuraRange.Value = 9f;
            Settings.MutationAuraIntensity.Value = 20f;
            GameObject duck = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck");
            GameObject body = duck.GetComponentInChildren<Enemy>(true).gameObject;
            body.SetActive(true);
            // Adding Quackback alone triggers the scaling; no direct Apply call comes before the
            // assertions.
            body.AddComponent<Quackback>();
            EnemyHealth health = body.GetComponent<EnemyHealth>();
            Assert.Equal(225, health.health);                     // 100 × 1.5 (config) × 1.5 (Quackback)
            Assert.Equal(225, HarmonyLib.Traverse.Create(health).Field<int>("healthCurrent").Value);
            // Applied again with factor 3, the result would be 100 × 1.5 × 3 = 450. Staying at 225
            // shows the scaling runs only once per body.
            MutantHealth.Apply(health, 3f);                       // a second call changes nothing
            Assert.Equal(225, health.health);
            Light light = body.GetComponentInChildren<Aura>(true).GetComponent<Light>();
            Assert.Equal((Color)Quackback.Tint, light.color);
            Assert.Equal(LightType.Point, light.type);
            Assert.Equal((9f, 20f), (light.range, light.intensity));   // the .cfg's aura entries
        }

        [Fact]
        public void HeavyBodiesAreHeldToAQuarterMoreButNeverRaisedToIt() {
            // 400 × 1.5 would be 600, and it is held to 400 × 1.25 = 500. The lighter body keeps
            // its full 1.5 and ends above the heavy one.
            EnemyHealth heavy = Body(400), light = Body(349);
            MutantHealth.Apply(heavy);
            MutantHealth.Apply(light);
            Assert.Equal(500, heavy.health);
            Assert.Equal(524, light.health);                      // 349 × 1.5 = 523.5
            Settings.MutationHealthMultiplier.Value = 1.1f;
            // With a 1.1 multiplier, 400 × 1.1 = 440 stays under the 500 hold and is used as it
            // is.
            EnemyHealth mild = Body(400);
            MutantHealth.Apply(mild);
            Assert.Equal(440, mild.health);
        }

        [Fact]
        public void ThePerLevelBonusStopsAtTheMaximumAndTheMutationsOwnScaleHasAFloor() {
            // A RunManager with four completed levels feeds the per-level bonus.
            new GameObject("Run").AddComponent<RunManager>().levelsCompleted = 4;
            Settings.MutationHealthBonusPerLevel.Value = 0.05f;
            EnemyHealth capped = Body(100);
            MutantHealth.Apply(capped);
            Assert.Equal(150, capped.health);                     // 1.5 + 4 × 0.05 = 1.7, capped at 1.5
            // Raising the cap to 2 lets the full 1.7 through: 100 × 1.7 = 170.
            Settings.MutationMaxHealthMultiplier.Value = 2f;
            EnemyHealth raised = Body(100), tiny = Body(100);
            MutantHealth.Apply(raised);
            // A mutation factor of 0 is raised to the 0.1 floor instead of zeroing the health.
            MutantHealth.Apply(tiny, 0f);
            Assert.Equal(170, raised.health);
            Assert.Equal(17, tiny.health);                        // 1.7 × 0.1
        }
    }
}
