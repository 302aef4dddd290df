/*
 * Hooks the head-grabber enemy so an attached Gravekeeper component can control it. The Update
 * prefix lets the Gravekeeper decide whether native Update runs. On the host, the Hurt postfix
 * passes damage to the Gravekeeper. Animation-event prefixes mute footstep, noise and move events
 * while it reports being silenced.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies.Mutations
{
    [HarmonyPatch(typeof(EnemyHeadGrabber), "Update")]
    internal static class GravekeeperStealthUpdatePatch
    {
        /// <summary>
        /// A false result skips native Update, while enemies without a Gravekeeper fall through to
        /// true and update normally.
        /// </summary>
        private static bool Prefix(EnemyHeadGrabber __instance) => __instance.GetComponent<Gravekeeper>()?.StepNativeStealth() ?? true;
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class GravekeeperHurtPatch
    {
        private static void Postfix(EnemyHealth __instance, int _damage)
        {
            if (!World.Host) return;
            var parent = __instance.GetComponentInParent<EnemyParent>();
            // The Gravekeeper is found through the shared EnemyParent rather than on the health
            // object itself.
            var g = parent != null ? parent.GetComponentInChildren<Gravekeeper>() : null;
            g?.OnDamaged(_damage);
        }
    }

    [HarmonyPatch]
    internal static class GravekeeperFootstepSilencePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "EventFootstepLeftLight", "EventFootstepRightLight", "EventFootstepLeftMedium", "EventFootstepRightMedium", "EventFootstepLeftHeavy", "EventFootstepRightHeavy", "EventNoiseShort", "EventNoiseLong", "EventMoveShort", "EventMoveLong" })
            {
                var method = AccessTools.Method(typeof(EnemyHeadGrabberAnim), name);
                // Names that do not resolve on this type are skipped instead of yielding null
                // targets.
                if (method != null) yield return method;
            }
        }

        private static bool Prefix(EnemyHeadGrabberAnim __instance)
        {
            var root = __instance.controller;
            // The event is blocked only when the controller has a Gravekeeper that reports
            // IsSilenced.
            return root == null || !(root.GetComponent<Gravekeeper>()?.IsSilenced ?? false);
        }
    }
}
