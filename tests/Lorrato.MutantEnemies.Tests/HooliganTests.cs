using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]   // a mutant's aura reads the plug-in's settings
    public class HooliganTests {
        public HooliganTests(PluginFixture fixture) { }

        [Fact]
        public void LootReservedByOneHooliganIsLeftToIt() {
            Species.Load();
            // The plug-in reroutes the Rugrat state RPC before any Hooligan can run.
            if (!TricksterStatePatch.Ready) new Harmony("tests.hooligan").CreateClassProcessor(typeof(TricksterStatePatch)).Patch();
            Trickster first = Hooligan("first"), second = Hooligan("second");
            Assert.True(first.Ready);
            Assert.Same(first.GetComponent<EnemyValuableThrower>(), first.Controller);
            first.Controller.currentState = second.Controller.currentState = EnemyValuableThrower.State.Idle;
            EngineLoop.Step();                                              // both brains read the Rugrat state

            var vase = new GameObject("vase");
            vase.AddComponent<Rigidbody>();
            vase.AddComponent<ValuableObject>();
            var loot = vase.AddComponent<PhysGrabObject>();
            Native.RugratValuable.SetValue(first.Controller, loot);        // the native search chose the vase
            first.ReserveCombatLoot();
            Assert.True(Trickster.ReservedByHooligan(loot));
            Native.RugratValuable.SetValue(second.Controller, loot);       // and chose it again for the other one
            second.ReserveCombatLoot();
            Assert.Null(Native.Read<PhysGrabObject>(Native.RugratValuable, second.Controller));
            first.ClearOwnThrow(loot);                                     // thrown: free again
            Assert.False(Trickster.ReservedByHooligan(loot));
        }

        private static Trickster Hooligan(string name) {
            var gnome = new GameObject(name);
            gnome.AddComponent<Enemy>();
            gnome.AddComponent<EnemyGnome>();
            return gnome.AddComponent<Trickster>();
        }
    }
}
