using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    // The plug-in must have started: a mutation reads its enemy through the species it verified.
    [Collection("plugin")]
    public class HerculesThrowClaimTests {
        public HerculesThrowClaimTests(PluginFixture fixture) { }

        [Fact]
        public void AMonsterIsClaimedAndShieldedFromImpactsOnlyWhileCarriedOrThrown() {
            MutantBodies.Level();
            Hercules hercules = MutantBodies.Build<Hercules>(typeof(EnemyValuableThrower));
            Enemy duck = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck").GetComponentInChildren<Enemy>(true);
            Enemy secondDuck = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck").GetComponentInChildren<Enemy>(true);
            EngineLoop.Run(5);

            HerculesThrownMonster claim = HerculesThrownMonster.BeginCarry(hercules, duck);
            Assert.True(HerculesThrownMonster.IsClaimed(duck));
            claim.Launch(new Vector3(0f, 4f, 10f), null);
            Assert.True(HerculesThrownMonster.IsThrowProtected(duck));
            EnemyHealth health = duck.GetComponent<EnemyHealth>();
            Traverse current = Traverse.Create(health).Field("healthCurrent");
            int full = current.GetValue<int>();
            health.LightImpact();   // a thrown monster is not hurt by its own flight
            Assert.Equal(full, current.GetValue<int>());
            claim.AbortCarry();
            health.LightImpact();
            Assert.True(current.GetValue<int>() < full);
            EngineLoop.Run(1);
            Assert.False(HerculesThrownMonster.IsClaimed(duck));

            // A death pit takes the monster out of the claim at once.
            HerculesThrownMonster.BeginCarry(hercules, secondDuck);
            HerculesThrownMonster.ReleaseForPit(secondDuck);
            Assert.False(HerculesThrownMonster.IsThrowProtected(secondDuck));
            EngineLoop.Run(1);
            Assert.False(HerculesThrownMonster.IsClaimed(secondDuck));

            // A kinematic body is never picked up.
            secondDuck.GetComponent<Rigidbody>().isKinematic = true;
            Assert.Null(HerculesThrownMonster.BeginCarry(hercules, secondDuck));
        }
    }
}
