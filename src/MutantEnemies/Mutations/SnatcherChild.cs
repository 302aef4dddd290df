/*
 * Harmony patches route an EnemyHidden's vision, rotation, player-carrying states, hurt handling
 * and grab handling through an attached Snatcher when one exists. Each prefix returns true to let
 * the original method run and false to skip it, so an enemy without a Snatcher keeps its native
 * behaviour. The hurt and grab hooks are postfixes, so the Snatcher reacts after the original
 * handling has finished.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
namespace Lorrato.MutantEnemies.Mutations;

[HarmonyLib.HarmonyPatch(typeof(EnemyHidden), "OnVision")]
internal static class SnatcherVisionPatch
{
    private static bool Prefix(EnemyHidden __instance)
    {
        var source = __instance.GetComponent<Snatcher>(); if (source == null || source.Faulted) return true;
        // native stays true unless the Snatcher's vision call sets it. If running that call leaves
        // the Snatcher Faulted, the next line lets the original method run instead.
        var native = true; source.NativeAction(delegate { native = source.NativeVision(); });
        return source.Faulted || native;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHidden), "RotationLogic")]
internal static class SnatcherRotationPatch
{
    private static bool Prefix(EnemyHidden __instance)
    {
        var source = __instance.GetComponent<Snatcher>(); if (source == null || source.Faulted) return true;
        var native = true; source.NativeAction(delegate { native = source.NativeRotation(); });
        return source.Faulted || native;
    }
}

[HarmonyLib.HarmonyPatch] internal static class SnatcherCartStatePatch
{
    /// <summary>
    /// One prefix covers all three player-carrying states, each looked up by name on EnemyHidden.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "StatePlayerGoTo", "StatePlayerPickup", "StatePlayerRelease" })
        yield return HarmonyLib.AccessTools.Method(typeof(EnemyHidden), name);
    }
    private static bool Prefix(EnemyHidden __instance)
        => __instance.GetComponent<Snatcher>()?.NativeCartState() ?? true;
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHidden), "StatePlayerMove")]
internal static class SnatcherPlayerMovePatch
{
    private static bool Prefix(EnemyHidden __instance)
        => __instance.GetComponent<Snatcher>()?.NativePlayerMove() ?? true;
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHidden), "OnHurt")]
internal static class SnatcherHurtPatch
{
    private static void Postfix(EnemyHidden __instance)
    { __instance.GetComponent<Snatcher>()?.OnHurtCounterBlink(); }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHidden), "OnGrabbed")]
internal static class SnatcherGrabPatch
{
    private static void Postfix(EnemyHidden __instance)
    { __instance.GetComponent<Snatcher>()?.OnGrabbedBreakaway(); }
}
