/*
 * Tests the two ways natural mutant spawns are switched off: a toggle entry per mutant and the
 * free-text MutationDisabledMutants list, which stay in step in both directions. MutantToggleRules
 * does the list work with NormalizeMutantName passed in. It parses the list into a set of
 * normalized names, reconciles toggles with the list at boot, and writes the list back.
 */
using System;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using Xunit;
using Settings = Lorrato.MergedEnemyMod.Plugin;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class MutantToggleTests : IDisposable {
        public MutantToggleTests(PluginFixture fixture) { }

        public void Dispose() => Settings.MutationDisabledMutants.Value = "";

        /// <summary>
        /// Catalogue spelling and order for the rule tests; the formatted list follows this order.
        /// </summary>
        private static readonly string[] Names = { "Fenrir", "Quackback", "Eye-Stalker" };

        [Fact]
        public void TogglesAndTheDisabledListFollowEachOther() {
            Settings.MutationDisabledMutants.Value = "";
            MutantToggleConfig.GetEntry("Quackback").Value = false;
            Assert.Equal("Quackback", Settings.MutationDisabledMutants.Value);
            // A typed entry is matched by normalized name, so "fenrir" disables Fenrir. Enabling
            // Fenrir then removes only that name from the list.
            Settings.MutationDisabledMutants.Value = "fenrir; Foo";                   // typed by hand
            Assert.False(MutantToggleConfig.IsEnabledLocal("Fenrir"));
            Assert.True(MutantToggleConfig.IsEnabledLocal("Quackback"));
            MutantToggleConfig.SetEnabledLocal("Fenrir", true);
            Assert.Equal("Foo", Settings.MutationDisabledMutants.Value);             // unknown names are kept
            // There is one toggle entry for each natural catalogue mutation.
            Assert.Equal(MutationCatalog.Definitions.Count(d => d.Natural), MutantToggleConfig.Entries.Count);
        }

        [Fact]
        public void BootTakesTheUnionAndNeverEnablesAMutant() {
            Func<string, bool> onlyQuackbackOff = name => name != "Quackback";
            // Boot disables the union of both sources: Quackback because its toggle is off, and
            // Fenrir and Ronin because the list names them. Ronin is expected back as "redline".
            var disabled = MutantToggleRules.ReconcileBootDisabled(Names, onlyQuackbackOff, "Fenrir, Ronin", Settings.NormalizeMutantName);
            Assert.Equal(new[] { "fenrir", "quackback", "redline" }, disabled.OrderBy(n => n));
        }

        [Fact]
        public void TheListIsWrittenInCatalogueSpellingFollowedByUnknownNamesOnce() {
            Func<string, bool> enabled = name => name == "Fenrir";
            Assert.Equal("Quackback, Eye-Stalker, Foo",
                MutantToggleRules.FormatDisabledString(Names, enabled, "fenrir, Foo; eye stalker\nFoo, ,", Settings.NormalizeMutantName));
            Assert.Empty(MutantToggleRules.ParseDisabledSet(" , ;\n", Settings.NormalizeMutantName));
            // Repeats that differ only in case collapse to one normalized name.
            Assert.Equal(new[] { "fenrir" }, MutantToggleRules.ParseDisabledSet("Fenrir,FENRIR;;fenrir", Settings.NormalizeMutantName));
        }
    }
}
