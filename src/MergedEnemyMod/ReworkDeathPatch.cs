/*
 * Cancels enemy death while a Peeper eye is closed, keeping health at least 1. Otherwise it lets a
 * NecromancerFusion revive the enemy instead of letting it die.
 */
using HarmonyLib;
using UnityEngine;
namespace Lorrato.MergedEnemyMod;
[HarmonyPatch(typeof(EnemyHealth),"Death")]
static class ReworkDeathPatch
{
    static bool Prefix(EnemyHealth __instance,Vector3 _deathDirection)
    { if(ReworkAccess.Find<PeeperFusion>(__instance) is { } peeper&&peeper.isActiveAndEnabled&&peeper.Closed){FusionShared.SetHealthCurrent(__instance,Mathf.Max(1,FusionShared.GetHealthCurrent(__instance)));return false;}
      return ReworkAccess.Find<NecromancerFusion>(__instance) is not { } n||!n.TryRevive(_deathDirection);
    }
}
