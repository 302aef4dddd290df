/*
 * Harmony hooks tie the native enemy and player damage code to Mirrorbound. One reports each
 * native clap, one lets Mirrorbound veto native damage from its own enemy, and one skips the hurt
 * reaction for a player it counts as already hit.
 */
namespace Lorrato.MutantEnemies.Mutations;

using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

/// <summary>
/// Runs after the native hurt collider logic so NativeClap sees the clap that frame.
/// </summary>
[HarmonyPatch(typeof(EnemyShadow), "HurtColliderLogic")]
internal static class AftershockClapPatch
{
    static void Postfix(EnemyShadow __instance)
    {
        var mirror = __instance.GetComponent<Mirrorbound>();
        if (mirror != null) mirror.NativeAction(mirror.NativeClap);
    }
}

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
internal static class AftershockSingleHitPatch
{
    static bool Prefix(PlayerHealth __instance, int enemyIndex)
    {
        var director = EnemyDirector.instance;
        // Damage without a valid spawned enemy index is left alone.
        if (!director || enemyIndex < 0 || enemyIndex >= director.enemiesSpawned.Count) return true;
        var parent = director.enemiesSpawned[enemyIndex];
        var companion = parent ? parent.GetComponentInChildren<Mirrorbound>(true) : null;
        if (!companion) return true;
        var accept = true;
        // accept starts true, so the damage goes through unless the guarded check runs and returns
        // false.
        companion.NativeAction(() => accept = companion.AcceptNativeDamage(__instance));
        return accept;
    }
}

[HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
internal static class AftershockSingleReactionPatch
{
    static bool Prefix(HurtCollider __instance, PlayerAvatar _player)
    {
        var companion = __instance.enemyHost ? __instance.enemyHost.GetComponent<Mirrorbound>() : null;
        // Returning false skips the native hurt reaction for a player Mirrorbound reports as
        // already hit.
        return !companion || !companion.AlreadyHit(_player);
    }
}
