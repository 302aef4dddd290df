/*
 * Harmony prefix on EnemyBirthdayBoy.RemoveBalloon: for BoomdayBoy enemies, non-manual removals
 * call Pop instead and skip native removal.
 */
using HarmonyLib;
using UnityEngine;
namespace Lorrato.MutantEnemies.Mutations
{
    [HarmonyPatch(typeof(EnemyBirthdayBoy),"RemoveBalloon")]
    internal static class BoomdayBalloonRemovePatch
    {
        static bool Prefix(EnemyBirthdayBoy __instance,Vector3 _position,bool _manualRemove){var owner=__instance.GetComponent<BoomdayBoy>();if(owner==null||_manualRemove)return true;owner.Pop(_position,true);return false;}
    }
}
