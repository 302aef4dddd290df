namespace Lorrato.MutantEnemies.Mutations;

using HarmonyLib;
using UnityEngine;

/// <summary>
/// Keeps the native spewer out of the Skullblaster's way. While the component asks for it,
/// these patches suppress:
/// • the idle puke roll and IdlePukeExecute
/// • AttachToPlayer
/// • the native attack state, which is sent back to idle.
/// The chase states are handed to the component, which decides whether to drive them itself.
/// Everything here no-ops on any native enemy without the component.
/// </summary>
[HarmonyPatch(typeof(EnemySlowMouth), "IdlePukeLogic")]
internal static class SkullblasterSuppressIdlePukePatch {
    /// <summary>
    /// Returning false skips the original, and __result = false makes the idle roll report no puke.
    /// With no component, the "!= true" test treats null as not suppressing, so the original runs.
    /// </summary>
    private static bool Prefix(EnemySlowMouth __instance, ref bool __result) {
        if (__instance.GetComponent<Skullblaster>()?.SuppressesNativeSpewer != true) {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(EnemySlowMouth), "IdlePukeExecute")]
internal static class SkullblasterSuppressPukeExecPatch {
    private static bool Prefix(EnemySlowMouth __instance)
        => __instance.GetComponent<Skullblaster>()?.SuppressesNativeSpewer != true;
}

[HarmonyPatch(typeof(EnemySlowMouth), "AttachToPlayer")]
internal static class SkullblasterSuppressAttachPatch {
    private static bool Prefix(EnemySlowMouth __instance)
        => __instance.GetComponent<Skullblaster>()?.SuppressesNativeSpewer != true;
}

[HarmonyPatch(typeof(EnemySlowMouth), "StateAttack")]
internal static class SkullblasterSuppressAttackStatePatch {
    private static bool Prefix(EnemySlowMouth __instance, bool fixedUpdate) {
        if (__instance.GetComponent<Skullblaster>()?.SuppressesNativeSpewer != true) {
            return true;
        }
        // Only the host changes state, and only on the Update pass rather than on both passes. The
        // native attack is still skipped on every call.
        if (!fixedUpdate && SemiFunc.IsMasterClientOrSingleplayer()) {
            SkullblasterNative.SetState?.Invoke(__instance, EnemySlowMouth.State.Idle);
        }
        return false;
    }
}

[HarmonyPatch(typeof(EnemySlowMouth), "StateGoToPlayer")]
internal static class SkullblasterChasePatch {
    /// <summary>
    /// A true result means the component drove the chase itself and the native state is skipped.
    /// False, or no component, lets the native chase run.
    /// </summary>
    private static bool Prefix(EnemySlowMouth __instance, bool fixedUpdate)
        => __instance.GetComponent<Skullblaster>()?.DriveNativeChase(fixedUpdate) != true;
}

[HarmonyPatch(typeof(EnemySlowMouth), "StateGoToPlayerOver")]
internal static class SkullblasterChaseOverPatch {
    private static bool Prefix(EnemySlowMouth __instance, bool fixedUpdate)
        => __instance.GetComponent<Skullblaster>()?.DriveNativeChase(fixedUpdate) != true;
}

[HarmonyPatch(typeof(EnemySlowMouth), "StateGoToPlayerUnder")]
internal static class SkullblasterChaseUnderPatch {
    private static bool Prefix(EnemySlowMouth __instance, bool fixedUpdate)
        => __instance.GetComponent<Skullblaster>()?.DriveNativeChase(fixedUpdate) != true;
}
