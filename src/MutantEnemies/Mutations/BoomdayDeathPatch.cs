/*
 * Harmony prefix that calls BeginDeath on any BoomdayBoy before EnemyBirthdayBoy.OnDeath runs.
 */
using HarmonyLib;
namespace Lorrato.MutantEnemies.Mutations
{
    [HarmonyPatch(typeof(EnemyBirthdayBoy),"OnDeath")]
    internal static class BoomdayDeathPatch
    {
        static void Prefix(EnemyBirthdayBoy __instance)=>__instance.GetComponent<BoomdayBoy>()?.BeginDeath();
    }
}
