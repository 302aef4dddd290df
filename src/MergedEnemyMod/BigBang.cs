/*
 * Two Harmony prefixes take over an EnemyBang's death and its explode RPC, but only when the enemy
 * has a BangFusion component and no mutation BigBang component; in every other case they return
 * true and the vanilla method runs. OnDeath plays the death sounds, despawns the enemy on the
 * host, spawns an explosion sized and damaged from the config at the enemy's centre, and plays the
 * death particles. ExplodeRPC first passes the master-only check, then plays the particles and
 * spawns the same explosion. Each step has its own try, so one failure does not stop the rest, and
 * an error outside those steps falls back to vanilla.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Bang fusion: the vanilla death explosion is replaced by one sized and damaged from the config.
    [HarmonyPatch(typeof(EnemyBang), "OnDeath")]
    internal static class EnemyBang_OnDeath_Patch
    {
        /// <summary>
        /// Returning false skips vanilla OnDeath completely, so anything vanilla does there has to
        /// be repeated here.
        /// </summary>
        private static bool Prefix(EnemyBang __instance)
        {
            try
            {
                if (__instance == null || __instance.GetComponent<BangFusion>() == null) return true;
                // A fused Bang that also carries the mutation's BigBang component is handed back
                // to vanilla and to whatever patches that component.
                if (__instance.GetComponent<Lorrato.MutantEnemies.Mutations.BigBang>() != null) return true;

                Enemy enemy = __instance.GetComponent<Enemy>();
                // The centre transform is preferred, and the object's own position is the fallback
                // when there is no Enemy component or no CenterTransform.
                Vector3 pos = enemy != null && enemy.CenterTransform != null ? enemy.CenterTransform.position : __instance.transform.position;

                try
                {
                    __instance.anim?.soundDeathSFX?.Play(pos);
                    __instance.anim?.soundDeathVO?.Play(pos);
                }
                catch { }

                // Only the host or a single player despawns the enemy, while every client still
                // plays the sounds, the explosion and the particles locally.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    EnemyParent parent = __instance.GetComponentInParent<EnemyParent>();
                    try { parent?.Despawn(); } catch { }
                }

                try
                {
                    // The size, player damage and enemy damage come from the config, and the
                    // trailing arguments match the ExplodeRPC call, so both paths produce
                    // identical blasts.
                    __instance.GetComponent<ParticleScriptExplosion>()?.Spawn(
                        pos,
                        Plugin.BigBangExplosionSize.Value,
                        Plugin.BigBangPlayerDamage.Value,
                        Plugin.BigBangEnemyDamage.Value,
                        2f, false, false, 1f, 0f);
                }
                catch { }

                try
                {
                    foreach (ParticleSystem effect in __instance.deathEffects)
                        effect?.Play();
                }
                catch { }

                return false; // replace vanilla OnDeath entirely
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[BigBang] OnDeath patch error: {ex}"); return true; }
        }
    }

    // The explode RPC plays the death effects and the configured explosion locally.
    [HarmonyPatch(typeof(EnemyBang), "ExplodeRPC")]
    internal static class EnemyBang_ExplodeRPC_Patch
    {
        /// <summary>
        /// The same fusion and mutation checks as in OnDeath decide whether vanilla keeps the RPC.
        /// </summary>
        private static bool Prefix(EnemyBang __instance, PhotonMessageInfo _info)
        {
            try
            {
                if (__instance == null || __instance.GetComponent<BangFusion>() == null) return true;
                if (__instance.GetComponent<Lorrato.MutantEnemies.Mutations.BigBang>() != null) return true;

                // MasterOnly — the vanilla RPC's own guard
                if (!SemiFunc.MasterOnlyRPC(_info)) return false;

                try
                {
                    foreach (ParticleSystem effect in __instance.deathEffects)
                        effect?.Play();
                }
                catch { }

                Enemy enemy = __instance.GetComponent<Enemy>();
                // The position is found exactly as in OnDeath, so both patches place the blast at
                // the same point.
                Vector3 pos = enemy != null && enemy.CenterTransform != null ? enemy.CenterTransform.position : __instance.transform.position;

                try
                {
                    __instance.GetComponent<ParticleScriptExplosion>()?.Spawn(
                        pos,
                        Plugin.BigBangExplosionSize.Value,
                        Plugin.BigBangPlayerDamage.Value,
                        Plugin.BigBangEnemyDamage.Value,
                        2f, false, false, 1f, 0f);
                }
                catch { }

                return false; // replace vanilla ExplodeRPC entirely
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[BigBang] ExplodeRPC patch error: {ex}"); return true; }
        }
    }
}
