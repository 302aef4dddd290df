/*
 * Checks that mutant names and texts follow the game's language. The localized asset from
 * MutantLanguage.Asset is resolved each time its string is read. IsJapaneseCode accepts Japanese
 * locale codes in any letter case and with either separator. Text falls back to its key when it
 * has no translation.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class MutantLanguageTests {
        public MutantLanguageTests(PluginFixture fixture) { }

        [Fact]
        public void MutantNamesFollowTheGamesLanguage() {
            EngineLoop.Reset();
            var localization = new GameObject("Localization").AddComponent<LocalizationManager>();
            LocalizedAsset name = MutantLanguage.Asset("Quackback");
            // The same asset object is read again after each locale change, so the name has to be
            // looked up when it is read, not fixed when the asset is built.
            Locale(localization, "ja-JP");
            Assert.Equal("鳴き返し", name.GetLocalizedString());
            Locale(localization, "en");
            Assert.Equal("Quackback", name.GetLocalizedString());
        }

        // The game's language setting (kept privately by its localization manager).
        private static void Locale(LocalizationManager localization, string code) => HarmonyLib.Traverse.Create(localization).Field("localeCode").SetValue(code);

        [Theory]
        [InlineData("ja", true)]
        [InlineData("JA-jp", true)]
        [InlineData("ja_JP", true)]
        [InlineData("jam", false)]
        [InlineData(null, false)]
        public void OnlyJapaneseLocaleCodesCount(string? code, bool japanese) {
            Assert.Equal(japanese, MutantLanguage.IsJapaneseCode(code));
        }

        [Fact]
        public void TextWithoutATranslationShowsItsKey() {
            Assert.Equal("バッテリー結晶", MutantLanguage.Text("Battery Crystal", true));
            Assert.Equal("Battery Crystal", MutantLanguage.Text("Battery Crystal", false));
            Assert.Equal("Unknown Mutant", MutantLanguage.Text("Unknown Mutant", true));
        }
    }
}
