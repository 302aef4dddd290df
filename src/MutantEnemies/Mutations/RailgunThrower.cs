/*
 * Harmony patches hand an enemy's valuable-throwing behaviour to an attached Railgun component and
 * keep its armed projectiles from hurting players. Each thrower-state prefix looks up Railgun on
 * the same object. When one is found, and for most states is Ready, the prefix runs the matching
 * Railgun action through NativeAction and skips the original; otherwise the original runs
 * unchanged. Impact and hurt-collider patches check RailgunProjectile.Armed, and a postfix lets a
 * Railgun veto enemy hits through Blocks.
 */
namespace Lorrato.MutantEnemies.Mutations;

using System;
using Lorrato.MutantEnemies.Core;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(EnemyValuableThrower), "StateGetValuable")]
internal static class RailgunChoosePatch { private static bool Prefix(EnemyValuableThrower __instance) { var r = __instance.GetComponent<Railgun>(); if (r == null || !r.Ready) return true; r.NativeAction(r.SelectAmmo); return false; } }
[HarmonyPatch(typeof(EnemyValuableThrower), "StateGoToTarget")]
internal static class RailgunApproachPatch { private static bool Prefix(EnemyValuableThrower __instance) { var r = __instance.GetComponent<Railgun>(); if (r == null || !r.Ready) return true; r.NativeAction(r.ApproachAmmo); return false; } }
/// <summary>
/// Unlike the other state patches, this one skips the original whenever a Railgun exists, even when
/// it is not Ready; FollowAmmo then simply does not run.
/// </summary>
[HarmonyPatch(typeof(EnemyValuableThrower), "ValuableTargetFollow")]
internal static class RailgunHoldPatch { private static bool Prefix(EnemyValuableThrower __instance) { var r = __instance.GetComponent<Railgun>(); if (r == null) return true; if (r.Ready) r.NativeAction(r.FollowAmmo); return false; } }
[HarmonyPatch(typeof(EnemyValuableThrower), "StateTargetPlayer")]
internal static class RailgunAimPatch { private static bool Prefix(EnemyValuableThrower __instance) { var r = __instance.GetComponent<Railgun>(); if (r == null || !r.Ready) return true; r.NativeAction(r.Aim); return false; } }
[HarmonyPatch(typeof(EnemyValuableThrower), "PlayerLookAt")]
internal static class RailgunGuardLookPatch { private static bool Prefix(EnemyValuableThrower __instance) { var r = __instance.GetComponent<Railgun>();
        // While preloading, the look-at is skipped entirely. Otherwise faced is read after
        // NativeAction returns, so the original runs unless FaceThreat reported true.
        if (r == null) return true; if (r.Preloading) return false; var faced = false; r.NativeAction(() => faced = r.FaceThreat()); return !faced; } }
/// <summary>
/// With no Railgun, the null-conditional yields null, which is not true, so the original runs.
/// </summary>
[HarmonyPatch(typeof(EnemyValuableThrower), "TargetFailsafe")]
internal static class RailgunPreloadTargetPatch { private static bool Prefix(EnemyValuableThrower __instance) => __instance.GetComponent<Railgun>()?.Preloading != true; }
/// <summary>
/// A void prefix never blocks, so the original vision handling always follows.
/// </summary>
[HarmonyPatch(typeof(EnemyValuableThrower), "OnVisionTriggered")]
internal static class RailgunPreloadVisionPatch { private static void Prefix(EnemyValuableThrower __instance) { var r = __instance.GetComponent<Railgun>(); if (r != null) r.NativeAction(r.NoticeWhileLoaded); } }
/// <summary>
/// Throw is replaced whenever a Railgun is present, regardless of Ready.
/// </summary>
[HarmonyPatch(typeof(EnemyValuableThrower), "Throw")]
internal static class RailgunThrowPatch { private static bool Prefix(EnemyValuableThrower __instance) { var r = __instance.GetComponent<Railgun>(); if (r == null) return true; r.NativeAction(r.RequestThrow); return false; } }

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
internal static class RailgunNativeImpactPatch
{
    private static void Prefix(PhysGrabObjectImpactDetector __instance, out bool? __state)
    {
        // A null state marks that nothing was changed, so the finalizer leaves the field alone.
        __state = null;
        if (__instance.GetComponent<RailgunProjectile>()?.Armed != true) return;
        __state = __instance.playerHurtDisable;
        __instance.playerHurtDisable = true;
    }

    /// <summary>
    /// The finalizer runs even if OnCollisionStay throws, so the saved flag is restored; returning
    /// the exception rethrows it unchanged.
    /// </summary>
    private static Exception? Finalizer(PhysGrabObjectImpactDetector __instance, bool? __state, Exception? __exception)
    {
        if (__state != null) __instance.playerHurtDisable = __state.Value;
        return __exception;
    }
}

[HarmonyPatch(typeof(HurtCollider), "CanHit")]
internal static class RailgunGuardPatch
{
    private static bool Prefix(HurtCollider __instance, HurtCollider.HitType hitType, ref bool __result)
    {
        // Physics-object hits fall through to the original check.
        if (hitType == HurtCollider.HitType.PhysObject) return true;
        if (__instance.GetComponentInParent<RailgunProjectile>()?.Armed == true) { __result = false; return false; }
        return true;
    }

    private static void Postfix(HurtCollider __instance, GameObject hitObject, Vector3 hitPosition, HurtCollider.HitType hitType, ref bool __result)
    {
        // This only turns true results into false, and only for enemy hits.
        if (!__result || hitType != HurtCollider.HitType.Enemy) return;
        // The enemy is taken from an EnemyRigidbody's enemy field first, then from any Enemy up
        // the hierarchy.
        var enemy = hitObject.GetComponentInParent<EnemyRigidbody>()?.enemy ?? hitObject.GetComponentInParent<Enemy>();
        var railgun = enemy?.GetComponent<Railgun>();
        if (railgun == null) return;
        var blocked = false;
        railgun.NativeAction(() => blocked = railgun.Blocks(__instance.transform.position, hitPosition));
        if (blocked) __result = false;
    }
}
