/*
 * Harmony patches that let an Abductor component on an EnemyOogly take part in its wrestle,
 * physics, evil-eyes timer, investigate and dive methods. Each patch looks the component up with
 * GetComponent, and without one the original behaviour runs unchanged. A prefix that returns false
 * skips the original method for that call.
 */
using HarmonyLib;
using UnityEngine;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies.Mutations
{
    // ── StateWrestlePlayer ────────────────────────────────────────────────
    [HarmonyPatch(typeof(EnemyOogly), "StateWrestlePlayer")]
    internal static class AbductorWrestlePatch
    {
        /// <summary>
        /// The prefix runs before each call of the original wrestle state and the postfix runs
        /// after it, so ExtendNativeWrestle and NativeWrestle bracket every call.
        /// </summary>
        private static void Prefix(EnemyOogly __instance)
        {
            __instance.GetComponent<Abductor>()?.ExtendNativeWrestle();
        }

        private static void Postfix(EnemyOogly __instance)
        {
            __instance.GetComponent<Abductor>()?.NativeWrestle();
        }
    }

    // ── WrestlePlayerPhysics ──────────────────────────────────────────────
    // Skipped while carrying, unless the Abductor has faulted.
    [HarmonyPatch(typeof(EnemyOogly), "WrestlePlayerPhysics")]
    internal static class AbductorPhysicsPatch
    {
        private static bool Prefix(EnemyOogly __instance)
        {
            var a = __instance.GetComponent<Abductor>();
            // The original physics run when there is no Abductor, when it is not carrying, or when
            // it has faulted.
            return a == null || !a.Carrying || a.Faulted;
        }
    }

    // ── UpdateEvilEyesTimer ───────────────────────────────────────────────
    // While the local target can't be seen, the timer only runs down.
    [HarmonyPatch(typeof(EnemyOogly), "UpdateEvilEyesTimer")]
    internal static class AbductorEvilEyesPatch
    {
        private static bool Prefix(EnemyOogly __instance, ref float ___evilEyesTimer, ref bool ___isEvilMode, PlayerAvatar ___targetPlayer)
        {
            // The original timer logic runs when the timer has already expired, when there is no
            // target, or when the target is not local.
            if (___evilEyesTimer <= 0f || ___targetPlayer == null || !World.IsLocal(___targetPlayer)) return true;
            var a = __instance.GetComponent<Abductor>();
            if (a == null || a.Faulted || a.CanSee(___targetPlayer)) return true;
            // Returning false skips the original, so only this decrement happens. For example, a
            // timer of 2.0 with a deltaTime of 0.02 becomes 1.98.
            ___evilEyesTimer -= Time.deltaTime;
            return false;
        }
    }

    // ── OnInvestigate ─────────────────────────────────────────────────────
    [HarmonyPatch(typeof(EnemyOogly), "OnInvestigate")]
    internal static class AbductorHearingPatch
    {
        private static void Postfix(EnemyOogly __instance)
        {
            // The Abductor is notified only after the original investigate handler has finished.
            __instance.GetComponent<Abductor>()?.Heard();
        }
    }

    // ── StateDive ─────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(EnemyOogly), "StateDive")]
    internal static class AbductorDivePatch
    {
        private static bool Prefix(EnemyOogly __instance)
        {
            // NativeDive's result decides whether the original dive runs. With no Abductor, the
            // null-coalesce yields true and the original dive runs.
            return __instance.GetComponent<Abductor>()?.NativeDive() ?? true;
        }
    }
}
