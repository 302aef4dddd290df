/*
 * Raises an enemy's health once, on the host, and marks the enemy so that later calls leave it
 * alone. MutantHealthRules computes the same kind of value on its own: a standard multiplier,
 * capped at 1.25 for heavy bases, times an extra multiplier of at least 0.1, rounded, with a
 * minimum of 1.
 */
using Lorrato.MergedEnemyMod;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Marks an enemy that has already received the mutant HP multiplier. Idempotent.
/// </summary>
[DisallowMultipleComponent]
public sealed class MutantHealth : MonoBehaviour
{
    internal int OriginalMaxHealth { get; private set; }
    internal int MutantMaxHealth { get; private set; }

    internal static void Apply(EnemyHealth health, float extraMultiplier = 1f)
    {
        // Only the host applies the change; a component already present marks the enemy as done,
        // so repeat calls return early.
        if (!World.Host || health == null) return;
        var marker = health.GetComponent<MutantHealth>();
        if (marker != null) return;

        marker = health.gameObject.AddComponent<MutantHealth>();
        marker.OriginalMaxHealth = health.health;
        var multiplier = Lorrato.MergedEnemyMod.Plugin.CurrentHealthMultiplier(marker.OriginalMaxHealth) * Mathf.Max(0.1f, extraMultiplier);
        // The result is never below 1. For example, base 100 × 1.5 gives 150.
        marker.MutantMaxHealth = Mathf.Max(1, Mathf.RoundToInt(marker.OriginalMaxHealth * multiplier));

        health.health = marker.MutantMaxHealth;
        FusionShared.SetHealthCurrent(health, health.health);
    }
}

/// <summary>Heavy bodies (base HP &gt;= 350) are capped at +25%.</summary>
public static class MutantHealthRules
{
    public const int HeavyBaseHealthThreshold = 350;
    public const float HeavyHealthMultiplier = 1.25f;

    public static float BaseMultiplierFor(int baseHealth, float standardMultiplier) =>
        baseHealth >= HeavyBaseHealthThreshold ? System.Math.Min(standardMultiplier, HeavyHealthMultiplier) : standardMultiplier;

    /// <summary>
    /// Base 400, standard 2: the cap gives 1.25, so 500. Base 10 × 1.25 = 12.5 rounds to even,
    /// giving 12. An extra multiplier of 0 counts as 0.1.
    /// </summary>
    public static int ComputeMaxHealth(int baseHealth, float standardMultiplier, float extraMultiplier = 1f)
    {
        var multiplier = BaseMultiplierFor(baseHealth, standardMultiplier) * System.Math.Max(0.1f, extraMultiplier);
        return System.Math.Max(1, (int)System.Math.Round((double)baseHealth * multiplier, System.MidpointRounding.ToEven));
    }
}
