/*
 * Harmony postfix that calls ResetSpawn on any BoomdayBoy after EnemyBirthdayBoy.OnSpawn finishes.
 */
using HarmonyLib;
namespace Lorrato.MutantEnemies.Mutations
{
    [HarmonyPatch(typeof(EnemyBirthdayBoy),"OnSpawn")]
    internal static class BoomdaySpawnPatch
    {
        static void Postfix(EnemyBirthdayBoy __instance)=>__instance.GetComponent<BoomdayBoy>()?.ResetSpawn();
    }
}
