/*
 * Harmony patches that hand ceiling eye enemies carrying an EyeStalker component over to that
 * component. Prefixes skip the base vision, idle and staring sound logic. Postfixes pass rotation,
 * eye-open animation, damage and respawn to the stalker, and a prefix on the spawn timer can block
 * it for a stalker. Each patch first looks up the component on the patched object or its enemy
 * parent, and leaves enemies without one unchanged.
 */
using BepInEx;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations
{
    [HarmonyPatch(typeof(EnemyCeilingEye), "OnVisionTrigger")]
    static class EyeStalkerVisionPatch
    {
        /// <summary>
        /// Returning false skips the original method, so a stalker never runs the base vision
        /// trigger.
        /// </summary>
        static bool Prefix(EnemyCeilingEye __instance) =>
            __instance.GetComponent<EyeStalker>() == null;
    }

    [HarmonyPatch(typeof(EnemyCeilingEye), "StateIdle")]
    static class EyeStalkerIdlePatch
    {
        static bool Prefix(EnemyCeilingEye __instance) =>
            __instance.GetComponent<EyeStalker>() == null;
    }

    [HarmonyPatch(typeof(EnemyCeilingEye), "RotationAnimation")]
    static class EyeStalkerRotationPatch
    {
        static void Postfix(EnemyCeilingEye __instance) =>
            __instance.GetComponent<EyeStalker>()?.ApplyEyeLook();
    }

    [HarmonyPatch(typeof(EnemyCeilingEyeAnim), "SfxStaringLoop")]
    static class EyeStalkerAnimSilencePatch
    {
        static bool Prefix(EnemyCeilingEyeAnim __instance)
        {
            if (__instance.controller == null ||
                __instance.controller.GetComponent<EyeStalker>() == null) return true;
            // Both loops are played with false in place of the original method, which returning
            // false skips.
            __instance.sfxStareLoop?.PlayLoop(false, 0.25f, 0.25f, 1f, 1f);
            __instance.sfxTwitchLoop?.PlayLoop(false, 0.25f, 0.25f, 1f, 1f);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyCeilingEyeAnim), "Update")]
    static class EyeStalkerAnimOpenPatch
    {
        static void Postfix(EnemyCeilingEyeAnim __instance)
        {
            var stalker = __instance.controller != null
                ? __instance.controller.GetComponent<EyeStalker>()
                : null;
            if (stalker == null) return;
            // This runs after the original Update, so the hasTarget value set here replaces
            // whatever the original set this frame.
            var anim = Native.Read<Animator>(Native.CeilingEyeAnimAnimator, __instance);
            anim?.SetBool("hasTarget", stalker.ShowWideOpenEye);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    static class EyeStalkerHurtPatch
    {
        static void Postfix(EnemyHealth __instance, int _damage)
        {
            // Only the host forwards damage, and only positive amounts.
            if (!World.Host || _damage <= 0) return;
            var parent = __instance.GetComponentInParent<EnemyParent>();
            var stalker = parent != null
                ? parent.GetComponentInChildren<EyeStalker>() : null;
            if (stalker is null) return;
            stalker.OnDamaged(_damage);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
    static class EyeStalkerRespawnPatch
    {
        static void Postfix(EnemyHealth __instance) =>
            __instance.GetComponentInParent<EnemyParent>()
                ?.GetComponentInChildren<EyeStalker>(true)
                ?.NewLife();
    }

    [HarmonyPatch(typeof(EnemyParent), "SpawnedTimerSet")]
    static class EyeStalkerFinalExtractionKeepAlivePatch
    {
        static bool Prefix(EnemyParent __instance, float _time)
        {
            // Positive times always pass through; only zero or negative values reach the checks
            // below.
            if (_time > 0f) return true;
            // Passing false searches only active stalkers.
            var stalker = __instance.GetComponentInChildren<EyeStalker>(false);
            if (stalker == null || stalker.Faulted || stalker.Dead) return true;
            // A live, non-faulted stalker blocks the timer during final extraction or in any mode
            // other than Stalking.
            if (EyeStalker.IsFinalExtractionActive() || stalker.Mode != EyeStalkerMode.Stalking)
                return false;
            return true;
        }
    }
}
