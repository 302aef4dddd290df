/*
 * Harmony prefix on BirthdayBoyBalloon.OnTriggerEnter: balloons marked with an owner hand contact
 * to it and skip the native handler.
 */
using HarmonyLib;
using UnityEngine;
namespace Lorrato.MutantEnemies.Mutations
{
    [HarmonyPatch(typeof(BirthdayBoyBalloon),"OnTriggerEnter")]
    internal static class BoomdayBalloonContactPatch
    {
        static bool Prefix(BirthdayBoyBalloon __instance,Collider _other){var marker=__instance.GetComponent<BoomdayBalloon>();if(marker==null||marker.Owner==null)return true;marker.Owner.Contact(__instance,marker.Key,_other);return false;}
    }
}
