/*
 * Takes over the ceiling eye's Update while a PeeperFusion is attached and the eye is Active. Only
 * rotation is kept, and on the master the eye drops to Idle once its target is dead or more than
 * 30 units away (squared 900). A Hurt prefix makes the enemy immune while the Peeper eye is
 * closed.
 */
using HarmonyLib;
using UnityEngine;
namespace Lorrato.MergedEnemyMod;
[HarmonyPatch(typeof(EnemyCeilingEye),"Update")]
static class DeathgazeNativeGazePatch{static bool Prefix(EnemyCeilingEye __instance){if(!__instance.GetComponent<PeeperFusion>()||__instance.currentState!=EnemyCeilingEye.State.Active)return true;__instance.RotationAnimation();if(SemiFunc.IsMasterClientOrSingleplayer()){__instance.TargetFailSafe();var t=ReworkAccess.Read<PlayerAvatar>(__instance,"targetPlayer");if(!ReworkAccess.Alive(t)||(t.transform.position-__instance.transform.position).sqrMagnitude>900)ReworkAccess.Call(__instance,"UpdateState",EnemyCeilingEye.State.Idle);}return false;}}
[HarmonyPatch(typeof(EnemyHealth),"Hurt")]
static class DeathgazeImmunityPatch{static bool Prefix(EnemyHealth __instance)=>ReworkAccess.Find<PeeperFusion>(__instance) is not { } p||!p.isActiveAndEnabled||!p.Closed;}
