using System.Linq;
using Lorrato.MutantEnemies.Core;
using REPOLib.Modules;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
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

        [Fact]
        public void DrainedBatteryChargeIsBankedUpToItsCapacity() {
            var bank = new LeechEnergyBank();
            bank.Absorb(80f, 50f);
            Assert.Equal(30f, bank.Charge);
            bank.Absorb(150f, 20f);             // no battery holds more than 100
            bank.Absorb(20f, 40f);              // a recharge is no drain
            bank.Absorb(10f, -5f);
            bank.Absorb(float.NaN, 0f);
            Assert.Equal(30f, bank.Charge);
            for (int i = 0; i < 4; i++) bank.Absorb(100f, 0f);
            Assert.Equal(LeechEnergyBank.Capacity, bank.Charge);
            Assert.Equal(0f, bank.Room);
        }

        [Fact]
        public void ShotsSpendAllOrNothingAndTheDropHandsTheChargeOutOncePerLife() {
            var bank = new LeechEnergyBank();
            bank.Absorb(100f, 0f);
            Assert.False(bank.Spend(120f));
            Assert.False(bank.Spend(float.NaN));
            Assert.True(bank.Spend(25f));
            Assert.Equal(75f, bank.TakeDrop());
            Assert.Equal(0f, bank.TakeDrop());
            bank.Absorb(100f, 0f);              // a dead leech drains nothing
            Assert.False(bank.Spend(1f));
            Assert.Equal(0f, bank.Charge);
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
            Assert.Equal(120f, bank.Charge);
            bank.Snapshot(90f, true);           // dropped: nothing left
            Assert.Equal(0f, bank.Charge);
            Assert.True(bank.Dropped);
        }
    }
}
