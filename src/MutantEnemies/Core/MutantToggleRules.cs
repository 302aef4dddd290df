/*
 * Pure text rules for the disabled-mutant list, with the name normalizer passed in. They parse
 * text into a set of keys, merge off toggles into that set at boot, and format the list back to
 * text while keeping tokens that match no known name.
 */
using System;
using System.Collections.Generic;

namespace Lorrato.MutantEnemies.Core {
    /// <summary>Pure parsing rules for the mutant disable list (no REPOLib calls).</summary>
    internal static class MutantToggleRules {
        internal static HashSet<string> ParseDisabledSet(string raw, Func<string, string> normalize) {
            var disabled = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw)) {
                return disabled;
            }

            // Parts go to normalize untrimmed. Null or whitespace input gives an empty set, empty
            // keys are dropped and duplicates collapse.
            string[] parts = raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) {
                string key = normalize(parts[i]);
                if (string.IsNullOrEmpty(key)) {
                    continue;
                }

                disabled.Add(key);
            }

            return disabled;
        }

        /// <summary>
        /// Boot disables are added to Merged Enemy Mod's saved list. Off-toggles are authoritative local
        /// intent; removing them would make Mutation sync re-enable the mutant after restart.
        /// </summary>
        internal static HashSet<string> ReconcileBootDisabled(
            IReadOnlyList<string> canonicalNames,
            Func<string, bool> bootToggleEnabled,
            string bootDisabledRaw,
            Func<string, string> normalize) {
            HashSet<string> reconciled = ParseDisabledSet(bootDisabledRaw, normalize);
            for (int i = 0; i < canonicalNames.Count; i++) {
                string name = canonicalNames[i];
                // Only adds keys, so a name in the saved text stays disabled even when its toggle
                // is on.
                if (bootToggleEnabled(name)) {
                    continue;
                }

                string key = normalize(name);
                if (!string.IsNullOrEmpty(key)) {
                    reconciled.Add(key);
                }
            }

            return reconciled;
        }

        /// <summary>
        /// Known names come first, in canonical order and spelling, one for each name that
        /// isEnabled rejects. Unknown tokens from the previous text follow, trimmed and
        /// deduplicated by key, and everything is joined with a comma and a space.
        /// </summary>
        internal static string FormatDisabledString(
            IReadOnlyList<string> canonicalNames,
            Func<string, bool> isEnabled,
            string previousRaw,
            Func<string, string> normalize) {
            var tokens = new List<string>();
            var knownKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < canonicalNames.Count; i++) {
                string name = canonicalNames[i];
                string key = normalize(name);
                if (!string.IsNullOrEmpty(key)) {
                    knownKeys.Add(key);
                }

                if (!isEnabled(name)) {
                    tokens.Add(name);
                }
            }

            // Example: canonical names A and B, with B disabled and previous text "X;B, X", give
            // "B, X". The B token is known and skipped, and the second X repeats a key already
            // seen.
            if (!string.IsNullOrWhiteSpace(previousRaw)) {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                string[] parts = previousRaw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++) {
                    string token = parts[i].Trim();
                    if (token.Length == 0) {
                        continue;
                    }

                    string key = normalize(token);
                    if (key.Length == 0 || knownKeys.Contains(key)) {
                        continue;
                    }

                    if (!seen.Add(key)) {
                        continue;
                    }

                    tokens.Add(token);
                }
            }

            return string.Join(", ", tokens);
        }
    }
}
