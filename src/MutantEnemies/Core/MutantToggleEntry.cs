/*
 * Holds one mutant's natural-spawn toggle: its definition, the boolean config entry whose value
 * MutantSettingsController reads, and the base enemy's English and Japanese names. All fields are
 * readonly and set once in the constructor.
 */
using BepInEx;
using BepInEx.Configuration;
using REPOLib.Modules;
using Photon.Pun;
using UnityEngine;
using Lorrato.MergedEnemyMod;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// 変異体1種ぶんの自然出現設定（定義・設定値・ベース敵の英語名と日本語名）。
    /// </summary>
    internal sealed class MutantToggleEntry
    {
        internal readonly MutationDefinition Definition;
        internal readonly ConfigEntry<bool> Entry;
        internal readonly string BaseEn;
        internal readonly string BaseJa;

        internal MutantToggleEntry(MutationDefinition definition, ConfigEntry<bool> entry,
            string baseEn, string baseJa)
        {
            Definition = definition;
            Entry = entry;
            BaseEn = baseEn;
            BaseJa = baseJa;
        }
    }
}
