/*
 * Hooks several EnemyValuableThrower methods with Harmony so that a Trickster component on the
 * same enemy can suppress or extend them. Each prefix returns false, which skips the original,
 * only when the Trickster call reports true. With no Trickster attached, the null-conditional
 * yields null, `!= true` holds, and the original runs unchanged.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations;

[HarmonyPatch(typeof(EnemyValuableThrower), "TargetFailsafe")]
internal static class HooliganPreloadTargetPatch
{
	private static bool Prefix(EnemyValuableThrower __instance) => __instance.GetComponent<Trickster>()?.Scavenging != true;
}

[HarmonyPatch(typeof(EnemyValuableThrower), "PlayerLookAt")]
internal static class HooliganPreloadLookPatch
{
	private static bool Prefix(EnemyValuableThrower __instance) => __instance.GetComponent<Trickster>()?.Scavenging != true;
}

[HarmonyPatch(typeof(EnemyValuableThrower), "StateTargetPlayer")]
internal static class HooliganPreloadRoamPatch
{
	private static bool Prefix(EnemyValuableThrower __instance) => __instance.GetComponent<Trickster>()?.LoadedPatrol() != true;

	/// <summary>
	/// Harmony runs postfixes even when the prefix skipped the original, so this applies after both
	/// normal and suppressed StateTargetPlayer calls.
	/// </summary>
	private static void Postfix(EnemyValuableThrower __instance)
		=> __instance.GetComponent<Trickster>()?.ShortenLoadedAim();
}

[HarmonyPatch(typeof(EnemyValuableThrower), "OnVisionTriggered")]
internal static class HooliganPreloadVisionPatch
{
	private static void Prefix(EnemyValuableThrower __instance)
		=> __instance.GetComponent<Trickster>()?.NoticeWithLoot();
}

[HarmonyPatch(typeof(EnemyValuableThrower), "StateGetValuable")]
internal static class HooliganKeepLootPatch
{
	private static bool Prefix(EnemyValuableThrower __instance) => __instance.GetComponent<Trickster>()?.UseReservedLoot() != true;

	private static void Postfix(EnemyValuableThrower __instance)
		=> __instance.GetComponent<Trickster>()?.ReserveCombatLoot();
}
