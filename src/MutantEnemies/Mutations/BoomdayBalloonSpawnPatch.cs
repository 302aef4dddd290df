/*
 * Harmony postfix on SpawnBalloonRPC: in single player, or when SemiFunc.MasterOnlyRPC accepts the
 * sender, registers the balloon key position with any BoomdayBoy.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace Lorrato.MutantEnemies.Mutations
{
    [HarmonyPatch(typeof(EnemyBirthdayBoy),"SpawnBalloonRPC")]
    internal static class BoomdayBalloonSpawnPatch
    {
        static void Postfix(EnemyBirthdayBoy __instance,Vector3 _keyPos,PhotonMessageInfo _info){if(!SemiFunc.IsMultiplayer()||SemiFunc.MasterOnlyRPC(_info))__instance.GetComponent<BoomdayBoy>()?.RegisterBalloon(_keyPos);}
    }
}
