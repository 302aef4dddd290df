/*
 * Two Harmony patches make an EnemyBirthdayBoy that carries a BoomdayBoyFusion explosive. The
 * OnDeath postfix runs after vanilla death and calls Detonate, but only on the host or in single
 * player. The RemoveBalloon prefix runs before vanilla removal and, when MutationRules allows it,
 * calls ExplodeBalloonAt at the balloon's position. Enemies without the fusion component are left
 * untouched, and both patches catch their own exceptions.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    [HarmonyPatch(typeof(EnemyBirthdayBoy), "OnDeath")]
    internal static class EnemyBirthdayBoy_OnDeath_Patch
    {
        // Host only: a fused Birthday Boy detonates on death.
        private static void Postfix(EnemyBirthdayBoy __instance)
        {
            try
            {
                // Clients return here, so Detonate is called only from the host or single-player
                // instance.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (__instance == null) return;
                BoomdayBoyFusion fusion = __instance.GetComponent<BoomdayBoyFusion>();
                if (fusion != null) fusion.Detonate();
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[BoomdayBoy] OnDeath patch error: {ex}"); }
        }
    }

    // A removed balloon explodes at its position when the mutation rules allow it.
    [HarmonyPatch(typeof(EnemyBirthdayBoy), "RemoveBalloon")]
    internal static class EnemyBirthdayBoy_RemoveBalloon_Patch
    {
        private static void Prefix(EnemyBirthdayBoy __instance, Vector3 _position, bool _manualRemove)
        {
            try
            {
                bool host = SemiFunc.IsMasterClientOrSingleplayer();
                // MutationRules decides from whether the removal was manual and whether this
                // instance is the host; the checks that follow run only if it allows an explosion.
                if (!MutationRules.ShouldExplodeBalloonRemoval(_manualRemove, host)) return;
                if (__instance == null) return;
                BoomdayBoyFusion fusion = __instance.GetComponent<BoomdayBoyFusion>();
                if (fusion == null) return;
                // Only explode a balloon that actually exists
                if (__instance.balloons == null) return;
                // Balloons are looked up by the position passed to RemoveBalloon, so a position
                // with no entry produces no explosion.
                if (!__instance.balloons.TryGetValue(_position, out GameObject balloon)) return;
                if (balloon == null) return;
                Vector3 origin = balloon.transform.position; // capture before vanilla destroys it
                fusion.ExplodeBalloonAt(origin);
            }
            catch { }
        }
    }
}
