/*
 * Harmony postfixes on the EnemyParent spawn and despawn RPCs: spawning tries to attach a mutation
 * and then refreshes the aura follower, while despawning only refreshes the aura follower.
 */
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;

namespace Lorrato.MergedEnemyMod;

[HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
internal static class EnemyParent_SpawnRPC_Patch
{
    private static void Postfix(EnemyParent __instance, PhotonMessageInfo _info)
    {
        // In multiplayer, work continues only when MasterOnlyRPC accepts the sender; single-player
        // always continues.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
        MutationAttach.TryAttach(__instance);
        MutationAuraFollower.Refresh(__instance);
    }
}

[HarmonyPatch(typeof(EnemyParent), "DespawnRPC")]
internal static class EnemyParent_DespawnAura_Patch
{
    private static void Postfix(EnemyParent __instance, PhotonMessageInfo _info)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
        MutationAuraFollower.Refresh(__instance);
    }
}
