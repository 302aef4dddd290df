/*
 * Tests the MUTANTS tab that a MutantSettingsController adds to the game's settings page. Its
 * chips, tab label and All On / All Off buttons read and write the MutationDisabledMutants
 * setting. OpenSettingsPage and Dispose both clear that setting, so each test starts and ends with
 * every mutant enabled.
 */
using System;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;
using Settings = Lorrato.MergedEnemyMod.Plugin;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class MutantSettingsPanelTests : IDisposable {
        public MutantSettingsPanelTests(PluginFixture fixture) { }

        public void Dispose() => Settings.MutationDisabledMutants.Value = "";

        private static MenuPageSettings OpenSettingsPage() {
            EngineLoop.Reset();
            Settings.MutationDisabledMutants.Value = "";
            var page = new GameObject("Menu Page Settings", typeof(RectTransform));
            page.AddComponent<MenuPage>();
            var settings = page.AddComponent<MenuPageSettings>();
            // The controller is looked up only after this one step, so it is expected to be
            // attached by then, not at AddComponent.
            EngineLoop.Step();
            return settings;
        }

        [Fact]
        public void TheMutantsTabTogglesNaturalSpawnsAndCountsThem() {
            MutantSettingsController panel = OpenSettingsPage().GetComponent<MutantSettingsController>();
            int all = MutantToggleConfig.Entries.Count;
            Assert.Equal(all, panel.MutantChips.Count);
            // The label shows enabled over total. With every mutant on it reads all/all, and one
            // click on a chip lowers the first number by one.
            Assert.Equal($"MUTANTS ({all}/{all})", panel.TabButtonRect.GetComponent<MutantUiChip>().Label.text);
            panel.OpenPanel();
            Assert.True(panel.ClickMutant("Quackback"));
            Assert.Equal("Quackback", Settings.MutationDisabledMutants.Value);
            Assert.Equal($"MUTANTS ({all - 1}/{all})", panel.TabButtonRect.GetComponent<MutantUiChip>().Label.text);
            // All Off leaves no mutant enabled, and All On writes the disabled list back to an
            // empty string.
            panel.ClickAllOff();
            Assert.Equal(0, MutantToggleConfig.EnabledCountLocal);
            panel.ClickAllOn();
            Assert.Equal("", Settings.MutationDisabledMutants.Value);
        }

        [Fact]
        public void OpeningASubPageOrGoingBackClosesThePanelFirst() {
            MenuPageSettings settings = OpenSettingsPage();
            MutantSettingsController panel = settings.GetComponent<MutantSettingsController>();
            panel.OpenPanel();
            settings.ButtonEventGraphics();
            Assert.False(panel.IsOpen);
            panel.OpenPanel();
            settings.ButtonEventBack();                 // no Back key: the panel closes, then the page goes
            Assert.False(panel.IsOpen);
            // The page itself is also deactivated, so Back still does its own job after the panel
            // closes.
            Assert.False(settings.gameObject.activeSelf);
        }
    }
}
