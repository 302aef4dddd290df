using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

internal static class MutantLanguage
{
    /// <summary>
    /// The manager instance that currently holds the RefreshItems callback, kept so a replaced
    /// manager is unsubscribed before the new one is subscribed.
    /// </summary>
    private static LocalizationManager _subscribed;

    internal static bool IsJapanese => LocalizationManager.instance != null && IsJapaneseCode(SemiFunc.LocaleGetCode());
    /// <summary>
    /// Matches "ja", "JA-jp" or "ja_JP" case-insensitively; "jav" or null gives false.
    /// </summary>
    internal static bool IsJapaneseCode(string code) => code != null && (code.Equals("ja", StringComparison.OrdinalIgnoreCase) || code.StartsWith("ja-", StringComparison.OrdinalIgnoreCase) || code.StartsWith("ja_", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Falls back to the key, so English text is the key itself and keys missing from the table
    /// show unchanged in either language.
    /// </summary>
    internal static string Text(string key, bool japanese) => japanese && Japanese.TryGetValue(key, out var text) ? text : key;
    internal static string Text(string key) => Text(key, IsJapanese);
    internal static bool Owns(LocalizedAsset asset) => asset != null && Owned.ContainsKey(asset);
    /// <summary>
    /// Returns false for assets not created by Asset so the caller can run the original lookup; for
    /// owned assets, text is always set.
    /// </summary>
    internal static bool TryText(LocalizedAsset asset, object[] args, out string text)
    {
        text = "";
        if (!Owned.TryGetValue(asset, out var key)) return false;
        bool japanese = IsJapanese;
        // A Locale passed as the last argument overrides the current language. Its type is matched
        // by full name and read through reflection, so a missing Identifier or Code leaves a null
        // code and gives English.
        var locale = args.LastOrDefault();
        if (locale?.GetType().FullName == "UnityEngine.Localization.Locale")
        {
            var identifier = HarmonyLib.AccessTools.Property(locale.GetType(), "Identifier")?.GetValue(locale);
            japanese = IsJapaneseCode(identifier == null ? null : HarmonyLib.AccessTools.Property(identifier.GetType(), "Code")?.GetValue(identifier) as string);
        }
        text = Text(key, japanese);
        return true;
    }

    internal static LocalizedAsset Asset(string key)
    {
        // Cached per key so repeated names share one asset; a destroyed asset compares equal to
        // null under Unity's rules and is replaced.
        if (Assets.TryGetValue(key, out var asset) && asset != null) return asset;
        asset = ScriptableObject.CreateInstance<LocalizedAsset>();
        asset.name = "Mutant Enemies localized " + key;
        // Keeps the runtime-created asset from being released by an unused-asset sweep while only
        // these dictionaries reference it.
        asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Owned[asset] = key;
        return Assets[key] = asset;
    }

    internal static void EnemyName(EnemyParent parent, MutationDefinition definition) => parent.enemyNameLocalized = Asset(definition.Name);

    internal static void ItemName(Item item, string key, string description)
    {
        item.itemNameLocalized = Asset(key);
        // Setting the same item again overwrites its stored text, and RefreshItems applies the
        // current language at once.
        Descriptions[item] = description;
        RefreshItems();
        // Subscribing only when the manager instance changes avoids adding the callback twice to
        // the same instance.
        if (LocalizationManager.instance != null && _subscribed != LocalizationManager.instance)
        {
            if (_subscribed != null) _subscribed.RemoveLocalizationChangedCallback(RefreshItems);
            _subscribed = LocalizationManager.instance;
            _subscribed.AddLocalizationChangedCallback(RefreshItems);
        }
    }

    private static void RefreshItems()
    {
        // Destroyed items are skipped but their entries are kept.
        foreach (var pair in Descriptions)
            if (pair.Key != null) pair.Key.description = Text(pair.Value);
    }

    /// <summary>
    /// These strings serve both as English text and as Japanese table keys, so editing one changes
    /// its lookup key and the table entry must follow.
    /// </summary>
    internal const string CrystalDescription = "Recovered Power Leech charge. Hold and activate next to battery tools to recharge them. Finite charge; cannot be refilled.";
    internal const string LeechWarning = "Shock incoming! Sidestep or take cover";
    internal const string BoomdayThrowWarning = "Grenade incoming! Move away";
    internal const string BoomdayDeathWarning = "Explosions incoming! Back away from balloons and Boomday";
    internal const string QuackbackWarning = "Alarm calling! Leave this spot";

    private static readonly Dictionary<string, string> Japanese = new(StringComparer.Ordinal)
    {
        ["Power Leech"] = "パワーリーチ", ["Deathgaze"] = "デスゲイズ", ["Eye-Stalker"] = "アイストーカー", ["Fenrir"] = "フェンリル", ["Quackback"] = "鳴き返し", ["Fusebell"] = "導火鈴",
        ["Pickpocket"] = "ネコババ", ["Switchblade"] = "返し刃", ["Skullblaster"] = "スカルブラスター", ["Broodspitter"] = "宿り口", ["Mindward"] = "念結界", ["Wrangler"] = "ラングラー",
        ["House Edge"] = "ハウスエッジ", ["Hooligan"] = "フーリガン", ["Abductor"] = "アブダクター", ["Heartbreak"] = "ハートブレイク", ["Necromancer"] = "ネクロマンサー", ["Gravekeeper"] = "墓守",
        ["Railgun"] = "レールガン", ["Hercules"] = "ヘラクレス", ["Mirrorbound"] = "ミラーバウンド", ["Hijacker"] = "ハイジャッカー", ["Threadwraith"] = "影縫い", ["Ringmaster"] = "座長",
        ["Ricochet"] = "跳弾", ["Rupture"] = "ラプチャー", ["Boomday Boy"] = "爆誕ボーイ", ["Dullahan"] = "デュラハン", ["Ambush Bug"] = "待ち伏せ虫", ["Poltergeist"] = "ポルターガイスト",
        ["Blast Crew"] = "爆裂清掃員", ["Meltdown Crew"] = "爆裂清掃員", ["Big Bang"] = "ビッグバン", ["Silkweaver"] = "繭織り", ["Alpha"] = "アルファ", ["Belladonna"] = "ベラドンナ",
        ["Flambe"] = "フランベ", ["Redline"] = "レッドライン", ["Ronin"] = "浪人", ["Singularity"] = "特異点", ["Kaleidoscope"] = "カレイドスコープ", ["Resonance"] = "レゾナンス",
        ["Blackout"] = "ブラックアウト", ["Contagion"] = "コンテイジョン", ["Chatterjaw"] = "チャタージョー", ["Parallax"] = "パララックス", ["Hydroshock"] = "ハイドロショック", ["Flashpoint"] = "フラッシュポイント",
        ["Scrambler"] = "スクランブラー", ["Crossfire"] = "クロスファイア", ["Barrage"] = "バラージュ", ["Effigy"] = "エフィジー", ["Battery Crystal"] = "バッテリー結晶",
        [CrystalDescription] = "パワーリーチから回収した電力。手に持って起動すると、近くのバッテリー式アイテムを充電する。使い切りで、再充電はできない。",
        [LeechWarning] = "電撃が来る！ 横か壁の裏へ", [BoomdayThrowWarning] = "グレネードが来る！ その場を離れろ", [BoomdayDeathWarning] = "爆発が来る！ 風船と本体から離れろ", [QuackbackWarning] = "鳴き声が響く！ 今の場所を離れろ"
    };
    private static readonly Dictionary<string, LocalizedAsset> Assets = new(StringComparer.Ordinal);
    /// <summary>
    /// Reverse map from asset to key; membership here is what Owns and the patches use to tell
    /// these assets from the game's own.
    /// </summary>
    private static readonly Dictionary<LocalizedAsset, string> Owned = new();
    private static readonly Dictionary<Item, string> Descriptions = new();
}

[HarmonyPatch]
internal static class MutantLocalizedStringPatch
{
    /// <summary>
    /// Every declared overload named GetLocalizedString is patched, so each one runs the same
    /// prefix.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() => AccessTools.GetDeclaredMethods(typeof(LocalizedAsset)).Where(method => method.Name == "GetLocalizedString");
    /// <summary>
    /// Returning false skips the original method and uses the supplied text; returning true lets
    /// unowned assets localize normally.
    /// </summary>
    private static bool Prefix(LocalizedAsset __instance, object[] __args, ref string __result)
    {
        if (!MutantLanguage.TryText(__instance, __args, out var text)) return true;
        __result = text;
        return false;
    }
}

[HarmonyPatch(typeof(LocalizedAsset), nameof(global::LocalizedAsset.IsValid))]
internal static class MutantLocalizedAssetValidPatch
{
    /// <summary>
    /// Forces true for owned assets; all others go through the original check.
    /// </summary>
    private static bool Prefix(LocalizedAsset __instance, ref bool __result)
    {
        if (!MutantLanguage.Owns(__instance)) return true;
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(LocalizedAsset), nameof(global::LocalizedAsset.ExistsForLocale))]
internal static class MutantLocalizedAssetExistsPatch
{
    /// <summary>
    /// Owned assets claim to exist for every locale, since their text comes from the
    /// GetLocalizedString prefix.
    /// </summary>
    private static bool Prefix(LocalizedAsset __instance, ref bool __result)
    {
        if (!MutantLanguage.Owns(__instance)) return true;
        __result = true;
        return false;
    }
}
