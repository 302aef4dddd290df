using System;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class AbductorTests {
        [Theory]
        [InlineData(10, 3)]   // a quarter, 2.5 rounded away from zero
        [InlineData(2, 1)]    // never below 1
        [InlineData(0, 1)]
        public void StrikeIsAQuarterOfTheNativeBlowAtLeastOneAndBelowIt(int vanilla, int scaled) {
            Assert.Equal(scaled, DeathlightRules.ScaledDamage(vanilla));
        }

        // DeathlightRules' own account: with another player alive, 40 % of carries go to an enemy and a fifth each to
        // the pit, the truck and isolation.
        [Fact]
        public void CarryGoalsTakeTheirDocumentedShares() {
            CarryGoal[] goals = Enumerable.Range(0, 1000).Select(i => DeathlightRules.Choose(3, i / 1000d)).ToArray();
            double Share(CarryGoal goal) => goals.Count(g => g == goal) / 1000d;
            Assert.Equal(0.4, Share(CarryGoal.Enemy), 3);
            Assert.Equal(0.2, Share(CarryGoal.Isolation), 3);
            // The last living player goes to an enemy a quarter of the time.
            Assert.Equal(0.25, Enumerable.Range(0, 1000).Count(i => DeathlightRules.Choose(1, i / 1000d) == CarryGoal.Enemy) / 1000d, 3);
        }

        [Fact]
        public void ARollOutsideZeroToOneIsRefusedAndAFailedHandoffFallsBack() {
            Assert.Throws<ArgumentOutOfRangeException>(() => DeathlightRules.Choose(2, 1d));
            Assert.Throws<ArgumentOutOfRangeException>(() => DeathlightRules.Choose(2, double.NaN));
            Assert.Equal(CarryGoal.Isolation, DeathlightRules.WithoutEnemy(2, 0.1));
            Assert.Equal(CarryGoal.Pit, DeathlightRules.WithoutEnemy(1, 0.49));
            Assert.Equal(CarryGoal.Truck, DeathlightRules.WithoutEnemy(1, 0.5));
        }

        [Fact]
        public void ACarryRunsThroughTheDoorwaysToARoomTwoOn() {
            MutantBodies.Level();
            Transform self = new GameObject("Abductor").transform;
            CarryPlan plan = DeathlightRoute.Path(new Vector3(0f, 0f, 0f), new Vector3(32f, 0f, 0f), self, CarryGoal.Truck);
            Assert.NotNull(plan);
            Assert.Equal(32f, plan.Length, 2);
        }
    }
}
