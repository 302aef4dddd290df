using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // A Flambe grenade's explosion deals no enemy damage, and its hurt collider ignores every spawned enemy's
    // PhysGrabObjects, so the blast never touches the squad.
    [HarmonyPatch(typeof(ParticleScriptExplosion), nameof(ParticleScriptExplosion.Spawn))]
    internal static class ParticleScriptExplosion_Spawn_FlambeImmunity
    {
        /// <summary>
        /// A component counts as a Flambe grenade if a FlambeGrenadeMarker sits on it or a parent,
        /// or if the parent PhotonView's instantiation data holds the "LorratoFlambeGrenade"
        /// string, so a grenade is still recognised without the marker.
        /// </summary>
        internal static bool IsFlambeGrenade(Component c)
        {
            // Null returns false, so callers can pass a destroyed or missing component.
            if (c == null) return false;
            if (c.GetComponentInParent<FlambeGrenadeMarker>() != null) return true;

            PhotonView pv = c.GetComponentInParent<PhotonView>();
            object[] data = pv != null ? pv.InstantiationData : null;
            if (data != null)
                foreach (object o in data)
                    if (o is string s && s == "LorratoFlambeGrenade") return true;
            return false;
        }

        /// <summary>
        /// Runs before Spawn so the zeroed damage is what the explosion gets; any exception is
        /// swallowed and Spawn keeps its original damage.
        /// </summary>
        private static void Prefix(ParticleScriptExplosion __instance, ref int enemyDamage)
        {
            try
            {
                if (IsFlambeGrenade(__instance))
                    enemyDamage = 0;
            }
            catch { }
        }

        private static void Postfix(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
        {
            try
            {
                // This only adds to an existing ignore list and never creates one, so it gives up
                // when any link is missing.
                if (__result == null || __result.HurtCollider == null || __result.HurtCollider.ignoreObjects == null)
                    return;
                if (!IsFlambeGrenade(__instance)) return;

                EnemyDirector ed = EnemyDirector.instance;
                if (ed == null || ed.enemiesSpawned == null) return;

                foreach (var ep in ed.enemiesSpawned)
                {
                    if (ep == null) continue;
                    // Inactive children are included, so enemy parts that are currently disabled
                    // are ignored too.
                    foreach (var pgo in ep.GetComponentsInChildren<PhysGrabObject>(true))
                        __result.HurtCollider.ignoreObjects.Add(pgo);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[Flambe] spawn immunity error: {ex}");
            }
        }
    }

    // Marks a Flambe grenade as a spawned grenade and applies the configured fuse.
    [HarmonyPatch(typeof(ItemGrenade), "Start")]
    internal static class ItemGrenade_Start_FlambeSync
    {
        private static void Postfix(ItemGrenade __instance)
        {
            try
            {
                if (!ParticleScriptExplosion_Spawn_FlambeImmunity.IsFlambeGrenade(__instance)) return;
                // Both fields are set only for a recognised Flambe grenade; other grenades keep
                // their vanilla fuse.
                __instance.isSpawnedGrenade = true;
                __instance.tickTime = Plugin.FlambeGrenadeFuse.Value;
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[Flambe] grenade start-sync error: {ex}"); }
        }
    }
}
