/*
 * Adds a FenrirIce component to each LevelGenerator when it awakes.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    [HarmonyLib.HarmonyPatch(typeof(LevelGenerator), "Awake")]
    internal static class FenrirLevelPatch
    {
        private static void Postfix(LevelGenerator __instance) => __instance.gameObject.AddComponent<FenrirIce>();
    }
}
