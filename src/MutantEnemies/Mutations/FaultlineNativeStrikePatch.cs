using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations {
    /// <summary>
    /// The common Big Slow Walker root motion also contains a translation. A fixed animation depth
    /// is the elastic-band effect. We replace that root-relative displacement with the same
    /// path-constrained leap, while native animation, timing, damage and speed stay in control.
    /// </summary>
    [HarmonyPatch(typeof(EnemySlowWalkerAnim), "AttackStart")]
    internal static class FaultlineNativeStrikePatch {
        /// <summary>
        /// Returning false skips native AttackStart; walkers without a Faultline, or faulted ones,
        /// keep the native attack.
        /// </summary>
        private static bool Prefix(EnemySlowWalkerAnim __instance) {
            var fault = __instance.controller.GetComponent<Faultline>();
            if (fault == null || fault.Faulted) return true;
            fault.NativeStrike();
            return false;
        }
    }

    /// <summary>Native leg and lunge forces would continue to drag the body after impact.</summary>
    [HarmonyPatch(typeof(SlowWalkerAttack), "Update")]
    internal static class FaultlineNativeVacuumPatch {
        /// <summary>
        /// Skipping Update stops all native attack forces unless the Faultline is faulted.
        /// </summary>
        private static bool Prefix(SlowWalkerAttack __instance) {
            var fault = __instance.enemy != null ? __instance.enemy.GetComponent<Faultline>() : null;
            return fault == null || fault.Faulted;
        }
    }

    /// <summary>Native StateAttack timeout would return to Idle while the controlled leap is still aloft.</summary>
    [HarmonyPatch(typeof(EnemySlowWalker), "StateAttack")]
    internal static class FaultlineAirStatePatch {
        /// <summary>
        /// A null stage (no Faultline) and stage zero both let native StateAttack run.
        /// </summary>
        private static bool Prefix(EnemySlowWalker __instance) {
            return __instance.GetComponent<Faultline>()?.LeapStage is null or 0;
        }
    }

    /// <summary>
    /// Faultline owns the whole leap. Native jump audio never starts it; native landing audio
    /// remains disabled until the controlled impact is actually complete.
    /// </summary>
    [HarmonyPatch(typeof(EnemySlowWalkerAnim), "SfxJump")]
    internal static class FaultlineJumpAudioPatch {
        private static bool Prefix(EnemySlowWalkerAnim __instance)
            => __instance.controller.GetComponent<Faultline>()?.LeapStage is null or 0;
    }

    [HarmonyPatch(typeof(EnemySlowWalkerAnim), "SfxLand")]
    internal static class FaultlineLandAudioPatch {
        /// <summary>
        /// Comparing with true lets audio play when no Faultline exists, since the propagated value
        /// is null.
        /// </summary>
        private static bool Prefix(EnemySlowWalkerAnim __instance)
            => __instance.controller.GetComponent<Faultline>()?.OwnsImpactAudio != true;
    }

    [HarmonyPatch(typeof(EnemySlowWalkerAnim), "SfxAttackImpact")]
    internal static class FaultlineAirImpactAudioPatch {
        private static bool Prefix(EnemySlowWalkerAnim __instance)
            => __instance.controller.GetComponent<Faultline>()?.OwnsImpactAudio != true;
    }

    /// <summary>
    /// While seismic poise is active, qualifying stuns are blocked; all others pass
    /// through the Faultline's duration filter.
    /// </summary>
    [HarmonyPatch(typeof(EnemyStateStunned), "Set")]
    internal static class FaultlineStunPatch {
        private static bool Prefix(EnemyStateStunned __instance, ref float time) {
            // Only the host filters stuns; clients run native Set unchanged.
            if (!World.Host) return true;
            // Searched from the enemy parent, inactive children included, so the Faultline is
            // found wherever it sits under that parent.
            var fault = __instance.GetComponentInParent<EnemyParent>()?.GetComponentInChildren<Faultline>(true);
            if (fault == null || !fault.Active || fault.Dead) return true;
            // Returning false drops the stun entirely, and only then is the poise block reported.
            if (FaultlineRules.ShouldBlockStun(fault.SeismicPoiseActive, time)) {
                fault.NotifyPoiseBlockedStun();
                return false;
            }
            // The duration is passed by ref, so native Set applies the filtered value.
            time = fault.FilterStunDuration(time);
            return true;
        }
    }
}
