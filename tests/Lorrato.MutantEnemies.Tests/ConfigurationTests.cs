/*
 * Checks MutationConfiguration, which resets the mod's config file whenever the build recorded in
 * the ".build" file beside it differs from the running build. Before resetting, it copies the old
 * text into a backups folder, and it writes the new build only when Complete is called. Also
 * checks that it refuses a foreign file, a blank build, or a file that already has bindings, and
 * that values edited by hand into the live plug-in's file are clamped on reload.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using Lorrato.MergedEnemyMod;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    /// <summary>
    /// The shared "plugin" collection gives these tests the one PluginFixture and runs them one
    /// after another, because they reload the live plug-in's config.
    /// </summary>
    [Collection("plugin")]
    public class ConfigurationTests {
        private readonly Plugin plugin;
        public ConfigurationTests(PluginFixture fixture) { plugin = fixture.Plugin; }

        private static readonly ManualLogSource Logger = new ManualLogSource("tests");
        /// <summary>
        /// This is the running build string; a ".build" file holding anything else makes the file
        /// count as stale.
        /// </summary>
        private static readonly string Build = MutationConfiguration.Build(Plugin.Version, typeof(Plugin));

        private static string Folder() {
            // Each call makes a fresh folder named by a GUID, so no test sees another's files.
            string folder = Path.Combine(Path.GetTempPath(), "mutant-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Opens the file as the plug-in's Awake does: the section first, then the bindings, then Complete.
        private static float Start(string path, string build, bool complete, out MutationConfiguration section) {
            var config = new ConfigFile(path, true);
            // The section must exist before the first Bind, and disposing it at the end of the
            // using block ends the start whether or not Complete ran.
            using (section = new MutationConfiguration(config, build, Logger)) {
                float chance = config.Bind("Mutation", "ChancePerLevel", 0.05f).Value;
                if (complete) section.Complete();
                return chance;
            }
        }

        [Fact]
        public void ANewBuildBacksTheFileUpAndResetsItTheSameBuildKeepsIt() {
            string path = Path.Combine(Folder(), "com.lorrato.repomutations.cfg");
            string old = "[Mutation]\nChancePerLevel = 0.2\n";
            File.WriteAllText(path, old);
            // The recorded build differs from the running one, so the next start treats the file
            // as coming from an older build.
            File.WriteAllText(path + ".build", "2.1.2/0123\n");

            // The stale file is reset, so the bound default 0.05 replaces the saved 0.2, the old
            // text is kept word for word in the backup, and the ".build" file now holds the
            // running build.
            Assert.Equal(0.05f, Start(path, Build, true, out MutationConfiguration updated));
            Assert.True(updated.Reset);
            Assert.Equal(old, File.ReadAllText(updated.BackupPath));
            Assert.Equal("com.lorrato.repomutations.backups", Path.GetFileName(Path.GetDirectoryName(updated.BackupPath)));
            Assert.Equal(Build, File.ReadAllText(path + ".build").Trim());

            File.WriteAllText(path, old);                                  // the player's own setting
            // With the build unchanged, the player's 0.2 survives, and no backup is made.
            Assert.Equal(0.2f, Start(path, Build, true, out MutationConfiguration same));
            Assert.False(same.Reset);
            Assert.Null(same.BackupPath);
        }

        [Fact]
        public void AStartThatStopsBeforeCompleteResetsAgainNextTime() {
            string path = Path.Combine(Folder(), "com.lorrato.repomutations.cfg");
            // Stopping before Complete leaves no ".build" file, so the next start still sees the
            // file as unrecorded and resets its 0.2 back to 0.05.
            Start(path, Build, false, out _);
            Assert.False(File.Exists(path + ".build"));
            File.WriteAllText(path, "[Mutation]\nChancePerLevel = 0.2\n");
            Assert.Equal(0.05f, Start(path, Build, true, out MutationConfiguration next));
            Assert.True(next.Reset);
        }

        [Fact]
        public void OnlyTheModsOwnUnboundFileMayBeReset() {
            string folder = Folder();
            // Any file name other than the mod's own is refused.
            Assert.Throws<ArgumentException>(() => new MutationConfiguration(new ConfigFile(Path.Combine(folder, "other.cfg"), true), Build, Logger));
            var config = new ConfigFile(Path.Combine(folder, "com.lorrato.repomutations.cfg"), true);
            Assert.Throws<ArgumentException>(() => new MutationConfiguration(config, " ", Logger));
            config.Bind("Mutation", "ChancePerLevel", 0.05f);
            // Once a setting is bound, the section can no longer take over the file, which is why
            // Start builds it before calling Bind.
            Assert.Throws<InvalidOperationException>(() => new MutationConfiguration(config, Build, Logger));
        }

        // The chance rules and the leech reach rest on these ranges: a hand-edited file cannot lift them.
        [Fact]
        public void HandEditedValuesAreHeldToTheirRanges() {
            string path = plugin.Config.ConfigFilePath;
            string saved = File.ReadAllText(path);
            try {
                // Every value appended here lies outside its range: the chance of 0.9 and the
                // maximum of 3 both clamp to 0.5, the radius of 50 clamps to 8, and the drain of
                // -4 clamps to 0.
                File.AppendAllText(path, "\n[Mutation]\nChancePerLevel = 0.9\nMaxChance = 3\n[PowerLeech]\nRadius = 50\nBatteryPercentPerSecond = -4\n");
                plugin.Config.Reload();
                Assert.Equal(0.5f, Lorrato.MergedEnemyMod.Plugin.MutationChancePerLevel.Value);
                Assert.Equal(0.5f, Lorrato.MergedEnemyMod.Plugin.MutationMaxChance.Value);
                Assert.Equal(8f, Plugin.LeechRadius.Value);
                Assert.Equal(0f, Plugin.LeechDrainRate.Value);
            } finally {
                // The saved text is put back and reloaded even when an assertion fails, so later
                // tests see the original values.
                File.WriteAllText(path, saved);
                plugin.Config.Reload();
            }
        }
    }
}
