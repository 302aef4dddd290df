/*
 * Lets the host keep one mutated Bang boss slot per scene and keeps these bosses out of the base
 * game's Bang pack coordination. Claim hands the slot to an EnemyParent. Occupied keeps it held
 * while that parent's BigBang component is alive or its death display is unsettled, or for a
 * pending window before the component appears. Suppress marks a parent, pulls its EnemyBang out of
 * the director, hides it and has the host despawn it. The Harmony prefix then skips director setup
 * for such units. BigBangRules holds the boss's tuning numbers and stage math.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

using Lorrato.MutantEnemies.Mutations;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Marker component whose presence on a unit's parent chain makes BigBangPackRegistrationPatch skip
/// that unit.
/// </summary>
public sealed class BigBangPackSuppressed : MonoBehaviour;

[HarmonyPatch(typeof(EnemyBangDirector), nameof(EnemyBangDirector.SetupSingle))]
internal static class BigBangPackRegistrationPatch
{
    /// <summary>
    /// Returning false skips the original SetupSingle, so boss units and suppressed pack members
    /// never join the director; a null unit falls through to the original method.
    /// </summary>
    private static bool Prefix(EnemyBang _unit) => _unit == null ||
                                                   (_unit.GetComponent<BigBang>() == null &&
                                                    _unit.GetComponentInParent<BigBangPackSuppressed>() == null);
}

internal static class BigBangPopulation
{
    internal const int Id = 16, Suppressed = -16;
    /// <summary>
    /// Reflection handles to private director and unit fields, used by Detach to keep the parallel
    /// lists and stored indices consistent.
    /// </summary>
    private static readonly FieldInfo Destinations = AccessTools.Field(typeof(EnemyBangDirector), "destinations");
    private static readonly FieldInfo Index = AccessTools.Field(typeof(EnemyBang), "directorIndex");
    private static EnemyParent _owner;
    private static double _pendingUntil;
    private static int _cachedPackSize;

    /// <summary>
    /// Unity's null check also treats a destroyed owner as null, so this drops the slot once the
    /// owner is gone or its scene has unloaded.
    /// </summary>
    internal static void ResetIfUnloaded()
    {
        if (_owner == null || !_owner.gameObject.scene.isLoaded)
            _owner = null;
    }

    internal static bool Occupied
    {
        get
        {
            if (_owner == null || !_owner.gameObject.scene.isLoaded) return false;
            var bang = _owner.GetComponentInChildren<BigBang>(true);
            // With a BigBang present, the slot stays taken unless it faulted, or it is dead and
            // its death display is settled or missing; before the component exists, the slot is
            // held until _pendingUntil.
            return bang != null
                ? !bang.Faulted && (!bang.Dead || (bang.DeathDisplay != null && !bang.DeathDisplay.Settled))
                : World.Now < _pendingUntil;
        }
    }

    internal static bool Claim(EnemyParent parent)
    {
        if (!World.Host) return false;
        // Re-claiming by the current owner succeeds without extending the pending window.
        if (_owner == parent) return true;
        if (Occupied) return false;
        _owner = parent;
        // Gives the claimed parent eight seconds to produce its BigBang component before Occupied
        // reports the slot free.
        _pendingUntil = World.Now + 8;
        return true;
    }

    /// <summary>
    /// Prefers a setup named "Bang", or one with a "Bang" prefab name, that has an EnemyBang
    /// prefab, and otherwise any setup with one. The result is cached only when a setup was found,
    /// so an empty enemy list returns 1 and retries on the next call.
    /// </summary>
    internal static int PackSize()
    {
        if (_cachedPackSize > 0) return _cachedPackSize;
        EnemySetup setup = null;
        foreach (var candidate in Enemies.AllEnemies)
        {
            if (candidate?.spawnObjects == null) continue;
            var namedBang = !string.IsNullOrEmpty(candidate.name) &&
                            candidate.name.IndexOf("Bang", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!namedBang && !candidate.spawnObjects.Any(p =>
                    !string.IsNullOrEmpty(p?.PrefabName) &&
                    p.PrefabName.IndexOf("Bang", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            if (candidate.spawnObjects.Any(p => p?.Prefab?.GetComponentInChildren<EnemyBang>(true) != null))
            {
                setup = candidate;
                break;
            }
        }

        setup ??= Enemies.AllEnemies.FirstOrDefault(s =>
            s?.spawnObjects != null && s.spawnObjects.Any(p => p?.Prefab?.GetComponentInChildren<EnemyBang>(true) != null));
        // Counts spawn objects carrying an EnemyBang, clamped to 1..32; a setup with 3 such
        // prefabs gives 3, and one with 40 gives 32.
        var size = Mathf.Clamp(setup?.spawnObjects?.Count(p => p?.Prefab?.GetComponentInChildren<EnemyBang>(true) != null) ?? 1, 1, 32);
        if (setup != null) _cachedPackSize = size;
        return size;
    }

    /// <summary>
    /// Removes the unit from units and the same slot of destinations, renumbers every remaining
    /// unit's directorIndex to its new position, then sets the removed unit's index to -1.
    /// </summary>
    internal static void Detach(EnemyBang bang)
    {
        var director = EnemyBangDirector.instance;
        if (bang == null || director == null) return;
        var index = director.units.IndexOf(bang);
        if (index < 0) return;
        director.units.RemoveAt(index);
        if (Destinations.GetValue(director) is List<Vector3> destinations && index < destinations.Count)
            destinations.RemoveAt(index);
        for (var i = 0; i < director.units.Count; i++)
            if (director.units[i] != null) Index.SetValue(director.units[i], i);
        Index.SetValue(bang, -1);
    }

    internal static void Suppress(EnemyParent parent)
    {
        // The marker goes on before detaching and hiding, so any later SetupSingle call for this
        // unit is skipped by the prefix.
        if (parent.GetComponent<BigBangPackSuppressed>() == null)
            parent.gameObject.AddComponent<BigBangPackSuppressed>();
        Detach(parent.GetComponentInChildren<EnemyBang>(true));
        parent.EnableObject.SetActive(false);
        // Only the host despawns, through a routine bound to the parent's scene.
        if (World.Host) MutationSceneRoutines.Run(Despawn(parent), parent.gameObject.scene);
    }

    private static IEnumerator Despawn(EnemyParent parent)
    {
        // After waiting one frame, it rechecks that the parent still exists, this is still the
        // host and the parent is flagged as spawned.
        yield return null;
        if (parent != null && World.Host && Native.Get(Native.ParentSpawned, parent, false))
            parent.Despawn();
    }

}

public static class BigBangRules
{
    public const float Scale = 3.4f, BossMass = 45, CoreExposedSeconds = 3.5f, ArmorDamageResistance = .45f, ExposedDamageResistance = -.75f;
    public const float UltimateRange = 35, BombWarning = 1.65f, StunImmunitySeconds = 12;
    public const int WallCrashSelfDamage = 75;

    /// <summary>
    /// Example: 1 player gives 750 and 3 players give 750 + 600 = 1350; zero players is treated
    /// like one.
    /// </summary>
    public static int MaxHealth(int alivePlayers) => 750 + (300 * Math.Max(0, alivePlayers - 1));
    /// <summary>
    /// Stage 2 at or below a third of max health, 1 at or below two thirds, else 0. With max 1350,
    /// health 450 gives 2, 900 gives 1 and 901 gives 0. Long math keeps the multiplication from
    /// overflowing.
    /// </summary>
    public static int StageForHealth(int current, int max) => max <= 0 ? 0 : Math.Max(0, current) * 3L <= max ? 2 : Math.Max(0, current) * 3L <= max * 2L ? 1 : 0;
    public static float MaxStunSeconds(int stage) => stage switch { 0 => 2f, 1 => 1.4f, _ => 1f };

    public static bool HasSuperArmor(BigBangAction action) =>
        action is BigBangAction.GroundSlam or BigBangAction.BombBarrage or BigBangAction.GunWalk or BigBangAction.Scatter or BigBangAction.Ultimate;

    public static float DamageResistanceFor(BigBangAction action) => DamageResistanceFor(action, false);
    /// <summary>
    /// Armored actions take the armor value even while the core is exposed; otherwise an exposed
    /// core or a stun gives the negative value -0.75.
    /// </summary>
    public static float DamageResistanceFor(BigBangAction action, bool coreExposed) =>
        action is BigBangAction.GroundSlam or BigBangAction.BombBarrage or BigBangAction.PhaseShift
            ? ArmorDamageResistance
            : coreExposed || action == BigBangAction.Stunned ? ExposedDamageResistance : 0f;

    /// <summary>
    /// Stage is clamped to 0..2, so stage 5 gives the same 6.6 as stage 2.
    /// </summary>
    public static float PursueSpeed(int stage) => 5f + (Math.Max(0, Math.Min(2, stage)) * .8f);
    public static float ChargeSpeed(int stage) => 13.5f + (Math.Max(0, Math.Min(2, stage)) * 2f);
    public static int VolleyCount(int stage) => 4 + (Math.Max(0, Math.Min(2, stage)) * 2);
    public static int ScatterCount(int stage) => stage >= 2 ? 10 : 8;
    public static int NovaLaneCount(int stage) => stage >= 2 ? 5 : 3;
    public static float ShockwaveRadius(int stage) => 10f + (Math.Max(0, Math.Min(2, stage)) * 3f);
    /// <summary>
    /// Hits when the horizontal distance lies within bandHalfWidth of the ring radius and the
    /// target is between 0.6 below and 0.95 above the origin.
    /// </summary>
    public static bool ShockwaveHit(float dist, float ringRadius, float bandHalfWidth, float verticalDelta) =>
        dist >= 0 && ringRadius >= 0 && bandHalfWidth > 0 && Math.Abs(dist - ringRadius) <= bandHalfWidth &&
        verticalDelta >= -.6f && verticalDelta <= .95f;

    /// <summary>
    /// Gives 22, 18.5 and 15 seconds for stages 0, 1 and 2.
    /// </summary>
    public static float UltimateCooldown(int stage) => 22f - (Math.Max(0, Math.Min(2, stage)) * CoreExposedSeconds);
    /// <summary>
    /// Accepts damage from 1 through 75.
    /// </summary>
    public static bool ValidAttackDamage(int damage) => damage > 0 && damage <= WallCrashSelfDamage;
}
