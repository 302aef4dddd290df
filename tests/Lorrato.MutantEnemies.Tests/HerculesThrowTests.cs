/*
 * Runs a full throw: it builds Hercules beside a duck, points the thrower's AI at the first
 * player, and forces the state in which the AI looks for something to throw. After 300 frames,
 * Hercules must have launched a throw and hit with a thrown monster, and the player's health must
 * be below 100.
 */
using System;
using HarmonyLib;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class HerculesThrowTests : IDisposable {
        public HerculesThrowTests(PluginFixture fixture) { }
        public void Dispose() => MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");

        // Hercules, asked for something to throw by its AI with the player 7 m away, throws a duck beside it: the duck
        // flies, reaches the player and hurts them.
        [Fact]
        public void AThrownMonsterReachesAndHurtsThePlayer() {
            EnemyParent thrower = MutantBodies.Mutant("Hercules", "Quackback");
            EnemyParent duck = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck").GetComponent<EnemyParent>();
            EngineLoop.Run(120);
            Hercules hercules = thrower.GetComponentInChildren<Hercules>(true);
            thrower.GetComponentInChildren<Enemy>(true).transform.position = new Vector3(5f, 0f, 0f);
            // The duck is 0.9 m off along both x and z from Hercules at (5, 0, 0), close enough to
            // be the nearest thing to throw.
            duck.GetComponentInChildren<Enemy>(true).transform.position = new Vector3(5.9f, 0f, 0.9f);
            EnemyValuableThrower ai = thrower.GetComponentInChildren<EnemyValuableThrower>(true);
            // The AI faces along negative x, from x = 5 toward the origin.
            ai.transform.rotation = Quaternion.LookRotation(Vector3.left);
            PlayerAvatar player = GameDirector.instance.PlayerList[0];
            Traverse.Create(ai).Field("playerTarget").SetValue(player);
            // The target is set through reflection first, because the GetValuable state set next
            // acts on that player.
            Traverse.Create(ai).Method("UpdateStateRPC", EnemyValuableThrower.State.GetValuable).GetValue();
            // 300 frames give the search, the pick-up, the flight and the hit time to happen.
            EngineLoop.Run(300);
            Assert.True(hercules.ThrowsLaunchedCount > 0);
            Assert.True(hercules.ThrownMonsterHitsCount > 0);
            Assert.True(Traverse.Create(player.playerHealth).Field("health").GetValue<int>() < 100);
        }
    }
}
