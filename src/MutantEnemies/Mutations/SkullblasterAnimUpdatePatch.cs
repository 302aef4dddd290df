namespace Lorrato.MutantEnemies.Mutations;

using HarmonyLib;

/// <summary>
/// After the native animator's Update, lets a Skullblaster pose the jaws and eyes itself.
/// </summary>
[HarmonyPatch(typeof(EnemySlowMouthAnim), "Update")]
internal static class SkullblasterAnimUpdatePatch {
    /// <summary>
    /// Runs after the native Update, so this pose replaces the native one for the frame. A null
    /// owner skips it.
    /// </summary>
    private static void Postfix(EnemySlowMouthAnim __instance) {
        var owner = SkullblasterNative.AnimOwner?.GetValue(__instance) as EnemySlowMouth;
        owner?.GetComponent<Skullblaster>()?.ApplyJawAndEyePose();
    }
}
