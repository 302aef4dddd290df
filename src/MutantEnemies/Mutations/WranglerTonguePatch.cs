/*
 * Holds two Harmony patches for the Wrangler mutation. One skips EnemySnatcher's tell methods and
 * makes them return false while the Wrangler reserves the snatcher for its cable. The other wraps
 * HurtCollider's scan coroutine so that, between its steps, eligible enemy-damaging colliders are
 * passed to Wrangler.CheckWeapon. Both patch only the methods that Native resolved.
 */
namespace Lorrato.MutantEnemies.Mutations;

using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Lorrato.MutantEnemies.Core;

[HarmonyPatch]
internal static class WranglerTonguePatch
{
    /// <summary>
    /// Only targets that resolved are patched; if neither resolved, nothing is patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        if (Native.PonyTellPlayer != null) yield return Native.PonyTellPlayer;
        if (Native.PonyTellProp != null) yield return Native.PonyTellProp;
    }
    private static bool Prefix(EnemySnatcher __instance, ref bool __result)
    {
        // ReserveForCable returning true skips the original and forces false; a missing Wrangler
        // or a false result lets the original run.
        if (__instance.GetComponent<Wrangler>()?.ReserveForCable() != true) return true;
        __result = false; return false;
    }
}
[HarmonyPatch]
internal static class WranglerWeaponPatch
{
    /// <summary>
    /// The patch is skipped when the scan method or the CanHit delegate could not be resolved.
    /// </summary>
    private static bool Prepare() => Native.HurtScan != null && CanHit != null;
    private static MethodBase TargetMethod() => Native.HurtScan!;
    private static readonly System.Func<HurtCollider, GameObject, float, bool, Vector3, HurtCollider.HitType, bool>? CanHit =
        Native.HurtCanHit == null ? null
            : AccessTools.MethodDelegate<System.Func<HurtCollider, GameObject, float, bool, Vector3, HurtCollider.HitType, bool>>(Native.HurtCanHit);
    internal static bool Ready { get; private set; }
    /// <summary>
    /// Ready is true only when patching threw no exception and Prepare still holds.
    /// </summary>
    private static void Cleanup(System.Exception? __exception) => Ready = __exception == null && Prepare();
    /// <summary>
    /// Replaces the coroutine with a wrapper that steps the original, runs the weapon check before
    /// each yield, yields the same Current, and disposes the original when the wrapper finishes or
    /// is disposed.
    /// </summary>
    private static IEnumerator Postfix(IEnumerator __result, HurtCollider __instance)
    {
        try
        {
            while (__result.MoveNext())
            {
                // The check runs only on the host, with an armed Wrangler, for an enabled hurt
                // collider with enemy logic and no enemy host, that is not a death pit, that kills
                // or damages enemies, has a positive cooldown and has an enabled Collider.
                if (Wrangler.AnyArmed && World.Host && __instance.isActiveAndEnabled && __instance.enemyLogic &&
                    __instance.enemyHost == null && !__instance.deathPit && (__instance.enemyKill || __instance.enemyDamage > 0) &&
                    __instance.enemyDamageCooldown > 0 && __instance.GetComponent<Collider>() is { } collider && collider && collider.enabled)
                    Wrangler.CheckWeapon(__instance, collider, CanHit);
                yield return __result.Current;
            }
        }
        finally { (__result as System.IDisposable)?.Dispose(); }
    }
}
