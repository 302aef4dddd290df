/*
 * Checks the Battery Crystal item the plug-in registers, the power leech's drain of nearby
 * batteries and a crystal's half-cost recharging of a tool. It also checks the LeechEnergyBank
 * rules for banking drained charge, spending it, dropping it once per life and accepting client
 * snapshots. The scene tests advance frames through EngineLoop, at 60 frames to a second of game
 * time.
 */
using System.Linq;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    /// <summary>
    /// The plugin collection shares PluginFixture and does not run its tests in parallel; the
    /// constructor only takes the fixture so that it is set up first.
    /// </summary>
    [Collection("plugin")]
    public class BatteryCrystalTests {
        public BatteryCrystalTests(PluginFixture fixture) { }

        // What the plug-in prepares on a level load: a recharge orb turned into a finite, unsellable crystal.
        [Fact]
        public void TheCrystalIsRegisteredAsAFiniteCopyOfTheRechargeOrb() {
            SceneManager.LoadScene("Level");
            StandInLevel.Start(0);
            Assert.True(BatteryCrystalAssets.EnsureRegistered());
            Item crystal = Items.RegisteredItems.Last(item => item.itemName == "Battery Crystal");
            UnityEngine.GameObject prefab = crystal.prefab.Prefab;
            Assert.NotNull(prefab.GetComponent<BatteryCrystal>());
            Assert.NotNull(prefab.GetComponent<ItemOrbBattery>());
            Assert.True(prefab.GetComponent<ItemBattery>().isUnchargable);
            Assert.False(prefab.GetComponent<ItemBattery>().autoDrain);
            Assert.True(crystal.disabled);
            Assert.Equal(0, crystal.maxAmountInShop);
        }

        // BatteryPercentPerSecond (10) is the leech's pull; a lone battery gives half of it each second.
        [Fact]
        public void APowerLeechDrainsABatteryInReachAtItsConfiguredRate() {
            MutantBodies.Level();
            PowerLeech leech = MutantBodies.Build<PowerLeech>(typeof(EnemyTick));
            EngineLoop.Run(60);
            leech.transform.position = new Vector3(2f, 0f, 0f);
            // The battery at (3, 1, 1) sits √3, about 1.73, from the leech at (2, 0, 0).
            ItemBattery battery = Battery(new Vector3(3f, 1f, 1f), 80f);
            EngineLoop.Run(60);
            // Half of 10 percent a second over 60 frames is 5, and the band allows for frame
            // timing.
            Assert.InRange(80f - battery.batteryLife, 4.5f, 5.5f);
        }

        // The game's recharge logic moves charge from a held crystal into a flat tool; the crystal gives half of it.
        [Fact]
        public void ACrystalRechargingAToolLosesHalfOfWhatTheToolTakes() {
            MutantBodies.Level();
            ItemBattery crystal = Battery(Vector3.up, 50f);
            crystal.gameObject.AddComponent<ItemAttributes>();
            crystal.gameObject.AddComponent<BatteryCrystal>();
            ItemBattery tool = Battery(Vector3.right, 20f);
            EngineLoop.Run(2);
            float taken = 0f;
            // The tool ends at 20 plus the sum of what the calls return; for example, a total of
            // 30 would leave the tool at 50 and the crystal at 35.
            for (int i = 0; i < 60; i++) { taken += crystal.TransferCharge(tool, 10f); EngineLoop.Step(); }
            Assert.Equal(20f + taken, tool.batteryLife, 3);
            Assert.Equal(50f - taken / 2f, crystal.batteryLife, 3);
        }

        private static ItemBattery Battery(Vector3 at, float life) {
            var item = new GameObject("battery tool");
            item.layer = LayerMask.NameToLayer("PhysGrabObject");
            item.transform.position = at;
            item.AddComponent<Rigidbody>();
            item.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            item.AddComponent<PhysGrabObject>();
            ItemBattery battery = item.AddComponent<ItemBattery>();
            battery.batteryLife = life;
            // With autoDrain off, only the leech or the transfer under test changes batteryLife.
            battery.autoDrain = false;
            return battery;
        }

        [Fact]
        public void DrainedBatteryChargeIsBankedUpToItsCapacity() {
            var bank = new LeechEnergyBank();
            // Absorb takes a battery's life before and after and banks the drop, so 80 to 50 banks
            // 30.
            bank.Absorb(80f, 50f);
            Assert.Equal(30f, bank.Charge);
            bank.Absorb(150f, 20f);             // no battery holds more than 100
            bank.Absorb(20f, 40f);              // a recharge is no drain
            bank.Absorb(10f, -5f);
            bank.Absorb(float.NaN, 0f);
            Assert.Equal(30f, bank.Charge);
            // Four drains of 100 on top of 30 would make 430, so the bank must stop at Capacity
            // with no Room left.
            for (int i = 0; i < 4; i++) bank.Absorb(100f, 0f);
            Assert.Equal(LeechEnergyBank.Capacity, bank.Charge);
            Assert.Equal(0f, bank.Room);
        }

        [Fact]
        public void ShotsSpendAllOrNothingAndTheDropHandsTheChargeOutOncePerLife() {
            var bank = new LeechEnergyBank();
            bank.Absorb(100f, 0f);
            // Asking for more than the 100 held, or for NaN, fails and takes nothing; spending 25
            // then leaves 75 for the drop.
            Assert.False(bank.Spend(120f));
            Assert.False(bank.Spend(float.NaN));
            Assert.True(bank.Spend(25f));
            Assert.Equal(75f, bank.TakeDrop());
            Assert.Equal(0f, bank.TakeDrop());
            bank.Absorb(100f, 0f);              // a dead leech drains nothing
            Assert.False(bank.Spend(1f));
            Assert.Equal(0f, bank.Charge);
            // NewLife clears the dropped state, so the next drain of 40 is banked again.
            bank.NewLife();
            bank.Absorb(100f, 60f);
            Assert.Equal(40f, bank.Charge);
        }

        [Fact]
        public void ClientsTakeOnlyPlausibleSnapshots() {
            var bank = new LeechEnergyBank();
            bank.Snapshot(120f, false);
            bank.Snapshot(301f, false);         // over capacity
            bank.Snapshot(float.PositiveInfinity, false);
            // Only the first snapshot was taken, so 120 remains.
            Assert.Equal(120f, bank.Charge);
            bank.Snapshot(90f, true);           // dropped: nothing left
            Assert.Equal(0f, bank.Charge);
            Assert.True(bank.Dropped);
        }
    }
}
