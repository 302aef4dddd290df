/*
 * Keeps one boolean config entry per natural mutation in step with a shared comma-separated
 * disabled list that lives in another plugin's config. Install must run first. It binds the
 * toggles, merges any off toggles into the saved list at boot, and only then subscribes handlers
 * to both sides. After that, a toggle change rewrites the list text and a list change rewrites the
 * toggles, and _syncing stops each write from bouncing back through the other handler. Every
 * completed sync calls NotifyChanged, which refreshes the lobby through MutationHostSync and then
 * raises Changed.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using Lorrato.MergedEnemyMod;

namespace Lorrato.MutantEnemies.Core {
    /// <summary>Per-mutant enable toggles synchronized with Merged Enemy Mod's disable list.</summary>
    internal static class MutantToggleConfig {
        /// <summary>
        /// Holds toggles in catalog order. CanonicalNames is filled in the same order, so known
        /// names are always written to the list in that order.
        /// </summary>
        private static readonly List<MutantToggleEntry> EntryList = new List<MutantToggleEntry>();
        /// <summary>
        /// Keyed by normalized name for lookups from free text. If two definitions normalize to the
        /// same key, only the later one is reachable here, while both stay in EntryList.
        /// </summary>
        private static readonly Dictionary<string, MutantToggleEntry> ByNormalized =
            new Dictionary<string, MutantToggleEntry>(StringComparer.Ordinal);
        private static readonly List<string> CanonicalNames = new List<string>();

        /// <summary>
        /// Null when the other plugin exposes no list entry. In that case Install skips the boot
        /// sync and the list handler, the change handlers return early, and SetAllLocal does
        /// nothing.
        /// </summary>
        private static ConfigEntry<string> _disabledEntry;
        private static bool _installed;
        /// <summary>
        /// Set while this class writes one side from the other, so the resulting SettingChanged
        /// callbacks return without writing back.
        /// </summary>
        private static bool _syncing;

        internal static IReadOnlyList<MutantToggleEntry> Entries => EntryList;

        internal static event System.Action Changed;

        /// <summary>
        /// Counts the values of the local toggle entries only.
        /// </summary>
        internal static int EnabledCountLocal {
            get {
                int n = 0;
                for (int i = 0; i < EntryList.Count; i++) {
                    if (EntryList[i].Entry.Value) {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Runs once; later calls return immediately, even when given a different ConfigFile.
        /// </summary>
        internal static void Install(ConfigFile config) {
            if (_installed) {
                return;
            }

            _installed = true;
            _disabledEntry = Lorrato.MergedEnemyMod.Plugin.MutationDisabledMutants;
            EntryList.Clear();
            ByNormalized.Clear();
            CanonicalNames.Clear();

            // Non-natural definitions get no toggle, so any list token naming them is kept as
            // unknown text.
            foreach (MutationDefinition def in MutationCatalog.Definitions) {
                if (!def.Natural) {
                    continue;
                }

                (string, string) baseEnemy = BaseEnemyPair(def);
                string enLabel = baseEnemy.Item1;
                string jaLabel = baseEnemy.Item2;
                string mutLabel = MutantLanguage.Text(def.Name, true);
                string desc = "Allow " + def.Name + " (" + enLabel + " / " + mutLabel + "・" + jaLabel +
                              ") in natural spawns. Synced with [Mutation] DisabledMutants; lobby host's setting applies.";
                // Bound under section Mutants, with the definition name as the key and true as the
                // default, so a new mutant starts enabled unless the saved list names it.
                ConfigEntry<bool> entry = config.Bind("Mutants", def.Name, true, desc);
                var tog = new MutantToggleEntry(def, entry, enLabel, jaLabel);
                EntryList.Add(tog);
                CanonicalNames.Add(def.Name);
                ByNormalized[Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(def.Name)] = tog;
            }

            if (_disabledEntry != null) {
                _syncing = true;
                try {
                    // Snapshot of the saved list, compared below to decide whether the text needs
                    // rewriting.
                    HashSet<string> beforeReconcile = MutantToggleRules.ParseDisabledSet(_disabledEntry.Value, Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName);
                    // Union of the saved list and every toggle that is off; names without a toggle
                    // count as enabled. For example, with mutants A and B, saved text naming A and
                    // B's toggle off, the result holds the keys of both.
                    HashSet<string> reconciled = MutantToggleRules.ReconcileBootDisabled(
                        CanonicalNames,
                        name => {
                            MutantToggleEntry tog;
                            return !ByNormalized.TryGetValue(Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(name), out tog) || tog.Entry.Value;
                        },
                        _disabledEntry.Value,
                        Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName);
                    // Toggles only move from on to off here, because every off toggle is already
                    // in the reconciled set. A toggle that is on but named in the saved text is
                    // switched off.
                    for (int i = 0; i < EntryList.Count; i++) {
                        MutantToggleEntry tog = EntryList[i];
                        bool enabled = !reconciled.Contains(Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(tog.Definition.Name));
                        if (tog.Entry.Value != enabled) {
                            tog.Entry.Value = enabled;
                        }
                    }

                    // The text is rewritten only when the boot toggles added names, and the
                    // rewrite keeps tokens that match no known mutant.
                    if (!reconciled.SetEquals(beforeReconcile)) {
                        _disabledEntry.Value = MutantToggleRules.FormatDisabledString(
                            CanonicalNames,
                            IsEnabledLocal,
                            _disabledEntry.Value,
                            Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName);
                    }
                } finally {
                    _syncing = false;
                }

                // Subscribed after the boot sync, so that sync cannot trigger this handler.
                _disabledEntry.SettingChanged += (_, __) => OnDisabledTextChanged();
            }

            for (int i = 0; i < EntryList.Count; i++) {
                EntryList[i].Entry.SettingChanged += (_, __) => OnToggleEntryChanged();
            }
        }

        /// <summary>
        /// Rebuilds the toggles from the list text: every mutant not named in it is turned on and
        /// every named one is turned off. Listeners are notified once, after _syncing is cleared.
        /// </summary>
        private static void OnDisabledTextChanged() {
            if (_syncing || _disabledEntry == null) {
                return;
            }

            _syncing = true;
            try {
                HashSet<string> disabled = MutantToggleRules.ParseDisabledSet(_disabledEntry.Value, Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName);
                for (int i = 0; i < EntryList.Count; i++) {
                    MutantToggleEntry tog = EntryList[i];
                    bool enabled = !disabled.Contains(Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(tog.Definition.Name));
                    if (tog.Entry.Value != enabled) {
                        tog.Entry.Value = enabled;
                    }
                }
            } finally {
                _syncing = false;
            }

            NotifyChanged();
        }

        /// <summary>
        /// Rebuilds the list text from all toggles, not just the changed one, and writes only if
        /// the string differs ordinally. It notifies even when nothing was written.
        /// </summary>
        private static void OnToggleEntryChanged() {
            if (_syncing || _disabledEntry == null) {
                return;
            }

            _syncing = true;
            try {
                string formatted = MutantToggleRules.FormatDisabledString(
                    CanonicalNames,
                    IsEnabledLocal,
                    _disabledEntry.Value,
                    Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName);
                if (!string.Equals(_disabledEntry.Value, formatted, StringComparison.Ordinal)) {
                    _disabledEntry.Value = formatted;
                }
            } finally {
                _syncing = false;
            }

            NotifyChanged();
        }

        /// <summary>
        /// The lobby refresh runs first, then the Changed event.
        /// </summary>
        private static void NotifyChanged() {
            MutationHostSync.RefreshLobbyIfMaster();
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns null for blank names and for names whose normalized form has no toggle.
        /// </summary>
        internal static ConfigEntry<bool> GetEntry(string name) {
            if (string.IsNullOrWhiteSpace(name)) {
                return null;
            }

            MutantToggleEntry tog;
            return ByNormalized.TryGetValue(Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(name), out tog) ? tog.Entry : null;
        }

        internal static bool IsEnabledLocal(string name) {
            ConfigEntry<bool> entry = GetEntry(name);
            // Unknown or blank names count as enabled; only a found entry set to false returns
            // false.
            return !(entry != null && !entry.Value);
        }

        /// <summary>
        /// Writes only on a real change. When the list entry exists, the entry's SettingChanged
        /// handler then updates the list text and notifies.
        /// </summary>
        internal static void SetEnabledLocal(string name, bool enabled) {
            ConfigEntry<bool> entry = GetEntry(name);
            if (entry == null || entry.Value == enabled) {
                return;
            }

            entry.Value = enabled;
        }

        /// <summary>
        /// Flips the entry and returns its new value. Unknown names change nothing and report true,
        /// matching IsEnabledLocal.
        /// </summary>
        internal static bool ToggleLocal(string name) {
            ConfigEntry<bool> entry = GetEntry(name);
            if (entry == null) {
                return true;
            }

            bool next = !entry.Value;
            entry.Value = next;
            return next;
        }

        internal static void SetAllLocal(bool enabled) {
            if (_disabledEntry == null) {
                return;
            }

            // All toggles are written under _syncing so their handlers skip. The text is then
            // formatted once, and NotifyChanged fires at most once, only if a toggle or the text
            // changed.
            _syncing = true;
            bool changed = false;
            try {
                for (int i = 0; i < EntryList.Count; i++) {
                    if (EntryList[i].Entry.Value != enabled) {
                        EntryList[i].Entry.Value = enabled;
                        changed = true;
                    }
                }

                string formatted = MutantToggleRules.FormatDisabledString(
                    CanonicalNames,
                    IsEnabledLocal,
                    _disabledEntry.Value,
                    Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName);
                if (!string.Equals(_disabledEntry.Value, formatted, StringComparison.Ordinal)) {
                    _disabledEntry.Value = formatted;
                    changed = true;
                }
            } finally {
                _syncing = false;
            }

            if (changed) {
                NotifyChanged();
            }
        }

        /// <summary>
        /// Picks the second label of the pair when japanese is true, otherwise the first.
        /// </summary>
        internal static string BaseEnemyLabel(MutationDefinition def, bool japanese) {
            (string, string) p = BaseEnemyPair(def);
            return japanese ? p.Item2 : p.Item1;
        }

        /// <summary>
        /// Maps each known base controller type to a fixed label pair by exact type equality,
        /// checked in order, so subclasses of these types do not match.
        /// </summary>
        private static (string en, string ja) BaseEnemyPair(MutationDefinition def) {
            if (def.Controller == typeof(EnemyTick)) {
                return ("Tick", "ダニ");
            }
            if (def.Controller == typeof(EnemyCeilingEye)) {
                return ("Peeper", "のぞき魔");
            }
            if (def.Controller == typeof(EnemyElsa)) {
                return ("Elsa", "エルサ");
            }
            if (def.Controller == typeof(EnemyDuck)) {
                return ("Duck", "アヒル");
            }
            if (def.Controller == typeof(EnemyTricycle)) {
                return ("Bella", "ベラ");
            }
            if (def.Controller == typeof(EnemyThinMan)) {
                return ("Shadow Child", "シャドウチャイルド");
            }
            if (def.Controller == typeof(EnemyTumbler)) {
                return ("Chef", "カエルシェフ");
            }
            if (def.Controller == typeof(EnemySlowMouth)) {
                return ("Spewer", "ゲロ吐き");
            }
            if (def.Controller == typeof(EnemyFloater)) {
                return ("Mentalist", "宇宙人");
            }
            if (def.Controller == typeof(EnemySnatcher)) {
                return ("Pony", "ポニー");
            }
            if (def.Controller == typeof(EnemySpinny)) {
                return ("Gambit", "ギャンビット");
            }
            if (def.Controller == typeof(EnemyGnome)) {
                return ("Gnomes", "ノーム");
            }
            if (def.Controller == typeof(EnemyOogly)) {
                return ("Oogly", "ウーグリー");
            }
            if (def.Controller == typeof(EnemyHeartHugger)) {
                return ("Heart Hugger", "ハートハガー");
            }
            if (def.Controller == typeof(EnemyHeadGrabber)) {
                return ("Headgrab", "ヘッドグラブ");
            }
            if (def.Controller == typeof(EnemyValuableThrower)) {
                return ("Rugrat", "赤ん坊");
            }
            if (def.Controller == typeof(EnemyRobe)) {
                return ("Robe", "ローブ");
            }
            if (def.Controller == typeof(EnemyBeamer)) {
                return ("Clown", "ピエロ");
            }
            if (def.Controller == typeof(EnemyAnimal)) {
                return ("Animal", "アニマル");
            }
            if (def.Controller == typeof(EnemyShadow)) {
                return ("Loom", "ルーム");
            }
            if (def.Controller == typeof(EnemyHidden)) {
                return ("Hidden", "透明人間");
            }
            if (def.Controller == typeof(EnemyHunter)) {
                return ("Huntsman", "狩人");
            }
            if (def.Controller == typeof(EnemySlowWalker)) {
                return ("Trudge", "トラッジ");
            }
            if (def.Controller == typeof(EnemyBirthdayBoy)) {
                return ("Birthday Boy", "バースデーボーイ");
            }
            if (def.Controller == typeof(EnemyBombThrower)) {
                return ("Cleanup Crew", "清掃員");
            }
            if (def.Controller == typeof(EnemyBang)) {
                return ("Banger", "ドクロ");
            }
            if (def.Controller == typeof(EnemyRunner)) {
                return ("Reaper", "カカシ");
            }
            if (def.Controller == typeof(EnemyBowtie)) {
                return ("Bowtie", "蝶ネクタイ");
            }
            if (def.Controller == typeof(EnemyHeadController)) {
                return ("Headman", "ヘッドマン");
            }
            if (def.Controller == typeof(EnemyUpscream)) {
                return ("Upscream", "アップスクリーム");
            }

            // Unlisted controllers fall back to the type's own name for both labels.
            return (def.Controller.Name, def.Controller.Name);
        }
    }
}
