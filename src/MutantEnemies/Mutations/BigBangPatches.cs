/*
 * Harmony prefixes on EnemyBang hand its update, spawn, hearing, vision and death handling to an
 * attached BigBang component, and fall through to the native method when there is none. A prefix
 * that returns false skips the native method, so each patch decides per instance whether native
 * behaviour runs. A faulted BigBang still takes over the update and death, but spawn, hearing and
 * vision then run natively. Two more patches keep BigBang enemies out of the native suicide
 * explosion and out of the chain reaction triggered when an explosion hits another enemy.
 */
namespace Lorrato.MutantEnemies.Mutations
{
    using HarmonyLib;
    using Lorrato.MutantEnemies.Core;
    using System.Reflection;
    using UnityEngine;

    [HarmonyPatch(typeof(EnemyBang), "Update")]
    static class BigBangNativeAiPatch
    {
        static bool Prefix(EnemyBang __instance)
        {
            BigBang bang = __instance.GetComponent<BigBang>();
            if (bang == null) return true;
            // When faulted, only the host despawns the parent, and only when Native.Get reports it
            // as spawned. The native update stays skipped either way.
            if (bang.Faulted) { EnemyParent parent = __instance.GetComponentInParent<EnemyParent>(); if (World.Host && Native.Get(Native.ParentSpawned, parent, false)) parent.Despawn(); return false; }
            bang.NativePose();
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyBang), nameof(EnemyBang.OnSpawn))]
    static class BigBangNativeSpawnPatch
    {
        static bool Prefix(EnemyBang __instance)
        {
            // This check comes before the BigBang lookup, so a BigBangPackSuppressed ancestor
            // blocks native spawn for any EnemyBang under it, BigBang or not.
            if (__instance.GetComponentInParent<BigBangPackSuppressed>() != null) return false;
            BigBang bang = __instance.GetComponent<BigBang>();
            if (bang == null || bang.Faulted) return true;
            bang.Spawned();
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyBang), nameof(EnemyBang.OnInvestigate))]
    static class BigBangHearingPatch
    {
        static bool Prefix(EnemyBang __instance)
        {
            BigBang bang = __instance.GetComponent<BigBang>();
            if (bang == null || bang.Faulted) return true;
            EnemyStateInvestigate state = __instance.GetComponent<EnemyStateInvestigate>();
            // The investigate position is read by reflection. If that field is missing or holds no
            // Vector3, nothing is heard, yet the native handler is still skipped.
            if (Native.InvestigatePosition?.GetValue(state) is Vector3 position) bang.Hear(position);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyBang), nameof(EnemyBang.OnVision))]
    static class BigBangVisionPatch
    {
        static bool Prefix(EnemyBang __instance)
        {
            // The pattern is true only for a non-null, non-faulted BigBang, so native vision runs
            // when the component is absent or faulted.
            return __instance.GetComponent<BigBang>() is not { Faulted: false };
        }
    }

    [HarmonyPatch(typeof(EnemyBang), nameof(EnemyBang.OnDeath))]
    static class BigBangDeathPatch
    {
        static bool Prefix(EnemyBang __instance)
        {
            BigBang bang = __instance.GetComponent<BigBang>();
            if (bang == null) return true;
            // No Faulted check here: a faulted BigBang still replaces native death.
            bang.FinishDeath();
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyBang), "ExplodeRPC")]
    static class BigBangSuicidePatch
    {
        static bool Prefix(EnemyBang __instance) => __instance.GetComponent<BigBang>() == null;
    }

    [HarmonyPatch(typeof(EnemyBang), "OnExplodeHitEnemy")]
    static class BigBangChainReactionPatch
    {
        static readonly FieldInfo Explosion = AccessTools.Field(typeof(EnemyBang), "explosionScript");
        static readonly FieldInfo ImpactEnemy = AccessTools.Field(typeof(HurtCollider), "onImpactEnemyEnemy");
        static bool Prefix(EnemyBang __instance)
        {
            ParticlePrefabExplosion explosion = Explosion.GetValue(__instance) as ParticlePrefabExplosion;
            // Finds the enemy struck by this bang's explosion hurt collider. The native handler is
            // skipped only when that enemy carries a BigBang.
            Enemy target = explosion?.HurtCollider != null ? ImpactEnemy.GetValue(explosion.HurtCollider) as Enemy : null;
            return target == null || target.GetComponent<BigBang>() == null;
        }
    }
}
