/*
 * Harmony patches let an attached AmbushBug component take over an EnemyUpscream. While the
 * component reports Controls, prefixes skip the enemy's own idle, roam, idle-break and investigate
 * logic. While it is Active, they skip vision handling unless the enemy is attacking. A postfix on
 * the attack animation impulse then calls Daze.
 */
using HarmonyLib;

namespace Lorrato.MutantEnemies.Mutations;

[HarmonyPatch(typeof(EnemyUpscream))]
internal static class AmbushBugNativePatch
{
    private static bool Free(EnemyUpscream bug)
    {
        var controller = bug.GetComponent<AmbushBug>();
        // Returning false makes Harmony skip the original method, so enemies without the component
        // keep native behavior.
        return controller is null || !controller.Controls;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnemyUpscream.StateIdle))]
    private static bool Idle(EnemyUpscream __instance) => Free(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnemyUpscream.StateRoam))]
    private static bool Roam(EnemyUpscream __instance) => Free(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnemyUpscream.StateIdleBreak))]
    private static bool Break(EnemyUpscream __instance) => Free(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnemyUpscream.StateInvestigate))]
    private static bool Investigate(EnemyUpscream __instance) => Free(__instance);

    [HarmonyPrefix]
    [HarmonyPatch("IdleBreakLogic")]
    private static bool BreakTimer(EnemyUpscream __instance) => Free(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnemyUpscream.OnInvestigate))]
    private static bool Noise(EnemyUpscream __instance) => Free(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnemyUpscream.OnVision))]
    private static bool Vision(EnemyUpscream __instance)
    {
        var controller = __instance.GetComponent<AmbushBug>();
        // Vision reaches the native handler when the component is missing or inactive, or once the
        // enemy is in Attack.
        return controller == null || !controller.Active || __instance.currentState == EnemyUpscream.State.Attack;
    }
}

[HarmonyPatch(typeof(EnemyUpscreamAnim))]
internal static class AmbushBugDazePatch
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(EnemyUpscreamAnim.AttackImpulse))]
    private static void Impulse(EnemyUpscreamAnim __instance)
    {
        var bug = __instance.controller;
        // Daze runs only in single player or on the master client.
        if (bug == null || (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient()))
            return;

        var controller = bug.GetComponent<AmbushBug>();
        controller?.Daze();
    }
}
